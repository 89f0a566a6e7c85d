// Stand-in for the game's event hub (GameEvents) and its event types. It is not the real game:
// only the events the plug-in binds, each with Add, Remove and Fire that work as the game's do.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EventVoid
{
    public delegate void OnEvent();

    private readonly string _name;
    private readonly List<OnEvent> _handlers = new List<OnEvent>();

    public EventVoid(string name)
    {
        _name = name;
    }

    public void Add(OnEvent evt)
    {
        _handlers.Add(evt);
    }

    public void Remove(OnEvent evt)
    {
        _handlers.Remove(evt);
    }

    /// <summary>
    /// Runs over a copy, so handlers may add or remove themselves; like the game, a throwing
    /// handler is logged and the rest still run.
    /// </summary>
    public void Fire()
    {
        foreach (OnEvent handler in _handlers.ToArray())
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Debug.LogError("Exception handling event " + _name + ": " + e);
            }
        }
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    private readonly string _name;
    private readonly List<OnEvent> _handlers = new List<OnEvent>();

    public EventData(string name)
    {
        _name = name;
    }

    public void Add(OnEvent evt)
    {
        _handlers.Add(evt);
    }

    public void Remove(OnEvent evt)
    {
        _handlers.Remove(evt);
    }

    /// <summary>
    /// Same rules as <see cref="EventVoid.Fire"/>.
    /// </summary>
    public void Fire(T data)
    {
        foreach (OnEvent handler in _handlers.ToArray())
        {
            try
            {
                handler(data);
            }
            catch (Exception e)
            {
                Debug.LogError("Exception handling event " + _name + ": " + e);
            }
        }
    }
}

/// <summary>
/// What happened in a flight event such as a crash: the part it started from and the other
/// party, by name.
/// </summary>
public class EventReport
{
    public Part origin;
    public string other;
    public string msg;
}

public static class GameEvents
{
    public struct HostedFromToAction<A, B>
    {
        public A host;
        public B from;
        public B to;

        public HostedFromToAction(A host, B from, B to)
        {
            this.host = host;
            this.from = from;
            this.to = to;
        }
    }

    public static readonly EventVoid onFlightReady = new EventVoid("onFlightReady");
    public static readonly EventVoid onGamePause = new EventVoid("onGamePause");
    public static readonly EventVoid onGameUnpause = new EventVoid("onGameUnpause");
    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>("onVesselChange");
    public static readonly EventData<Vessel> onVesselWillDestroy = new EventData<Vessel>("onVesselWillDestroy");
    public static readonly EventData<EventReport> onCrash = new EventData<EventReport>("onCrash");
    public static readonly EventData<int> onStageActivate = new EventData<int>("onStageActivate");
    public static readonly EventData<HostedFromToAction<Vessel, CelestialBody>> onVesselSOIChanged =
        new EventData<HostedFromToAction<Vessel, CelestialBody>>("onVesselSOIChanged");
}
