// Stand-in for the game's craft model: Vessel, Part, PartModule with a few stock modules,
// resources, control state and action groups. It is not the real game: plain classes with public
// fields that drivers fill in (new Vessel { ... }), holding only what the plug-in reads.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum VesselType
{
    Debris,
    SpaceObject,
    Unknown,
    Probe,
    Relay,
    Rover,
    Lander,
    Ship,
    Plane,
    Station,
    Base,
    EVA,
    Flag,
}

/// <summary>
/// A craft. Position fields are kept current by the driver for a craft it flies, and by the game
/// loop (UpdatePosition) for a craft on rails.
/// </summary>
public class Vessel
{
    public enum Situations
    {
        LANDED = 1,
        SPLASHED = 2,
        PRELAUNCH = 4,
        FLYING = 8,
        SUB_ORBITAL = 16,
        ORBITING = 32,
        ESCAPING = 64,
        DOCKED = 128,
    }

    private Transform _referenceTransform;

    public Guid id = Guid.NewGuid();
    public string vesselName;
    public VesselType vesselType = VesselType.Unknown;
    public Situations situation = Situations.PRELAUNCH;
    public bool loaded;
    public bool packed;
    public string landedAt = "";
    public double launchTime;
    public CelestialBody mainBody;
    public Orbit orbit;
    public double latitude;
    public double longitude;
    public double altitude;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    /// <summary>Surface-relative velocity in the world frame.</summary>
    public Vector3d srf_velocity;
    public double srfSpeed;
    public double verticalSpeed;
    public double geeForce;
    public double mach;
    public double indicatedAirSpeed;
    public double radarAltitude;
    public double dynamicPressurekPa;
    public int currentStage;
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public ActionGroupList ActionGroups = new ActionGroupList();
    public Transform transform = new Transform();

    /// <summary>
    /// The control point; the vessel's own transform until a driver sets another one.
    /// </summary>
    public Transform ReferenceTransform
    {
        get { return _referenceTransform ?? transform; }
        set { _referenceTransform = value; }
    }

    public int GetCrewCount()
    {
        int count = 0;
        for (int i = 0; i < parts.Count; i++)
            count += parts[i].protoModuleCrew.Count;
        return count;
    }

    /// <summary>
    /// Dry mass plus resource mass of every part, in tonnes.
    /// </summary>
    public float GetTotalMass()
    {
        double total = 0.0;
        for (int i = 0; i < parts.Count; i++)
            total += parts[i].mass + parts[i].GetResourceMass();
        return (float)total;
    }

    /// <summary>
    /// Sets latitude, longitude and altitude from the orbit at this UT and the body's rotation
    /// then, as the game does for a craft on rails.
    /// </summary>
    public void UpdatePosition(double ut)
    {
        if (orbit == null || mainBody == null)
            return;

        Vector3d relative = orbit.getRelativePositionAtUT(ut);
        // The orbit's z-up frame maps to the world as (x, z, y).
        double wx = relative.x, wy = relative.z, wz = relative.y;
        // The body turns about world +Y; undoing that turn gives body-fixed coordinates.
        double angle = mainBody.RotationDegreesAt(ut) * Math.PI / 180.0;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        double fx = wx * cos - wz * sin;
        double fy = wy;
        double fz = wx * sin + wz * cos;

        double r = Math.Sqrt(fx * fx + fy * fy + fz * fz);
        if (r <= 0.0)
            return;
        latitude = Math.Asin(fy / r) * 180.0 / Math.PI;
        longitude = Math.Atan2(fz, fx) * 180.0 / Math.PI;
        altitude = r - mainBody.Radius;
    }
}

public class Part
{
    private static uint _lastFlightId;

    /// <summary>
    /// Tonnes per unit of the stock resources; anything else weighs nothing.
    /// </summary>
    private static readonly Dictionary<string, double> Densities = new Dictionary<string, double>
    {
        { "LiquidFuel", 0.005 },
        { "Oxidizer", 0.005 },
        { "MonoPropellant", 0.004 },
        { "SolidFuel", 0.0075 },
        { "XenonGas", 0.0001 },
        { "Ore", 0.01 },
    };

    public AvailablePart partInfo;
    public string name;
    /// <summary>Unique per part, as the game hands out at spawn.</summary>
    public uint flightID = ++_lastFlightId;
    public PartModuleList Modules = new PartModuleList();
    public PartResourceList Resources = new PartResourceList();
    /// <summary>Dry mass in tonnes.</summary>
    public float mass;
    public Vessel vessel;
    public Transform transform = new Transform();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();

    /// <summary>
    /// Searches the part's model (the transforms under its own) for the first one with this name.
    /// </summary>
    public Transform FindModelTransform(string childName)
    {
        return Find(transform, childName);
    }

    internal double GetResourceMass()
    {
        double total = 0.0;
        foreach (PartResource resource in Resources)
        {
            double density;
            if (resource != null && resource.resourceName != null && Densities.TryGetValue(resource.resourceName, out density))
                total += resource.amount * density;
        }
        return total;
    }

    private static Transform Find(Transform parent, string childName)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == childName)
                return child;
            Transform deeper = Find(child, childName);
            if (deeper != null)
                return deeper;
        }
        return null;
    }
}

/// <summary>The part's definition in the parts catalogue.</summary>
public class AvailablePart
{
    public string name;
    public string title;
}

public class ProtoCrewMember
{
    public string name;
}

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;
}

public class PartModuleList : List<PartModule>
{
}

public class PartResourceList : List<PartResource>
{
}

/// <summary>
/// Base of all part modules; game modules and add-on modules subclass it.
/// </summary>
public class PartModule
{
}

public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
}

public class ModuleWheelDeployment : PartModule
{
    /// <summary>"Deployed" or "Retracted".</summary>
    public string stateString;
}

public class ModuleDecouple : PartModule
{
    public bool isDecoupled;
}

public class ModuleCommand : PartModule
{
}

public class ModuleProceduralFairing : PartModule
{
}

public class ModuleDockingNode : PartModule
{
}

/// <summary>The pilot's inputs: throttle 0..1, axes -1..1.</summary>
public class FlightCtrlState
{
    public float mainThrottle;
    public float pitch;
    public float roll;
    public float yaw;
}

[Flags]
public enum KSPActionGroup
{
    None = 0,
    Stage = 1,
    Gear = 2,
    Light = 4,
    RCS = 8,
    SAS = 16,
    Brakes = 32,
    Abort = 64,
    Custom01 = 128,
    Custom02 = 256,
    Custom03 = 512,
    Custom04 = 1024,
    Custom05 = 2048,
    Custom06 = 4096,
    Custom07 = 8192,
    Custom08 = 16384,
    Custom09 = 32768,
    Custom10 = 65536,
}

/// <summary>
/// On/off state of each action group; drivers set groups through the indexer.
/// </summary>
public class ActionGroupList
{
    private KSPActionGroup _on;

    public bool this[KSPActionGroup group]
    {
        get { return group != KSPActionGroup.None && (_on & group) == group; }
        set
        {
            if (value)
                _on |= group;
            else
                _on &= ~group;
        }
    }
}
