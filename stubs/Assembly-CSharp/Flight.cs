// Stand-in for the game's flight state: the clock (Planetarium), time warp, pause, and the
// craft and bodies in play (FlightGlobals). It is not the real game: the clock runs off the
// engine's frames, craft on rails move along their orbits, and drivers set everything else.
using System.Collections.Generic;
using UnityEngine;

public static class Planetarium
{
    private static double _ut;

    static Planetarium()
    {
        GameLoop.Attach();
    }

    public static double GetUniversalTime()
    {
        return _ut;
    }

    public static void SetUniversalTime(double ut)
    {
        _ut = ut;
    }

    internal static void Advance(double seconds)
    {
        _ut += seconds;
    }
}

public static class TimeWarp
{
    /// <summary>HIGH: on-rails warp. LOW: physics warp.</summary>
    public enum Modes
    {
        HIGH,
        LOW,
    }

    static TimeWarp()
    {
        GameLoop.Attach();
    }

    /// <summary>Game seconds per real second; 1 is no warp. Drivers set it.</summary>
    public static float CurrentRate { get; set; } = 1f;

    public static Modes WarpMode { get; set; }
}

public static class FlightDriver
{
    static FlightDriver()
    {
        GameLoop.Attach();
    }

    public static bool Pause { get; private set; }

    /// <summary>
    /// Stops or restarts the game clock; the pause events fire only on an actual change.
    /// </summary>
    public static void SetPause(bool pause)
    {
        if (Pause == pause)
            return;
        Pause = pause;
        if (pause)
            GameEvents.onGamePause.Fire();
        else
            GameEvents.onGameUnpause.Fire();
    }
}

public static class FlightGlobals
{
    private static readonly List<Vessel> AllVessels = new List<Vessel>();
    private static readonly List<CelestialBody> AllBodies = new List<CelestialBody>();

    static FlightGlobals()
    {
        GameLoop.Attach();
    }

    /// <summary>Every craft in the game, loaded or not.</summary>
    public static List<Vessel> Vessels { get { return AllVessels; } }

    public static List<Vessel> VesselsLoaded
    {
        get
        {
            List<Vessel> loaded = new List<Vessel>();
            for (int i = 0; i < AllVessels.Count; i++)
            {
                if (AllVessels[i].loaded)
                    loaded.Add(AllVessels[i]);
            }
            return loaded;
        }
    }

    /// <summary>Drivers add the bodies in play here.</summary>
    public static List<CelestialBody> Bodies { get { return AllBodies; } }

    public static Vessel ActiveVessel { get; private set; }

    public static void SetActiveVessel(Vessel vessel)
    {
        ActiveVessel = vessel;
        GameEvents.onVesselChange.Fire(vessel);
    }

    /// <summary>
    /// Driver: puts a craft into play. Its parts are given to it, and its first part becomes the
    /// root unless one is set.
    /// </summary>
    public static void AddVessel(Vessel vessel)
    {
        if (AllVessels.Contains(vessel))
            return;
        for (int i = 0; i < vessel.parts.Count; i++)
            vessel.parts[i].vessel = vessel;
        if (vessel.rootPart == null && vessel.parts.Count > 0)
            vessel.rootPart = vessel.parts[0];
        AllVessels.Add(vessel);
    }

    /// <summary>
    /// Driver: destroys a craft. onVesselWillDestroy fires while it is still in play.
    /// </summary>
    public static void RemoveVessel(Vessel vessel)
    {
        if (!AllVessels.Contains(vessel))
            return;
        GameEvents.onVesselWillDestroy.Fire(vessel);
        AllVessels.Remove(vessel);
        if (ActiveVessel == vessel)
            ActiveVessel = null;
    }
}

/// <summary>
/// The game's share of each engine frame: advance the clock and move craft on rails.
/// </summary>
internal static class GameLoop
{
    private static bool _attached;

    internal static void Attach()
    {
        if (_attached)
            return;
        _attached = true;
        EngineLoop.BeforeFrame += Advance;
    }

    private static void Advance(float deltaTime)
    {
        if (FlightDriver.Pause)
            return;

        // The frame length is 0.02 s; rounding drops the float's representation error so the
        // clock reads whole frames.
        double step = System.Math.Round(deltaTime, 6);
        Planetarium.Advance(step * TimeWarp.CurrentRate);

        double ut = Planetarium.GetUniversalTime();
        for (int i = 0; i < FlightGlobals.Vessels.Count; i++)
        {
            Vessel vessel = FlightGlobals.Vessels[i];
            if (IsOnRails(vessel))
                vessel.UpdatePosition(ut);
        }
    }

    /// <summary>
    /// Unloaded or packed craft coast along their orbit; craft at rest on the surface stay put.
    /// </summary>
    private static bool IsOnRails(Vessel vessel)
    {
        if (vessel.orbit == null || vessel.mainBody == null || (vessel.loaded && !vessel.packed))
            return false;
        return vessel.situation != Vessel.Situations.LANDED
            && vessel.situation != Vessel.Situations.SPLASHED
            && vessel.situation != Vessel.Situations.PRELAUNCH;
    }
}
