/*
 * Groups field-only structs, string constant tables and small enums with no behavior. ActorInput
 * and the three Bda snapshot structs carry ids, positions, times and flags as public fields.
 * EventTypes and SegmentKinds hold fixed lowercase snake_case identifiers, and KerbTacVersion
 * holds the recorder and format version constants.
 */
using System;

namespace KerbTac.Core {
    /// <summary>
    /// As a struct, a default ActorInput has null strings, zero coordinates and times, both flags
    /// false, and ActorClass set to Unknown, because Unknown is the enum's zero member.
    /// </summary>
    public struct ActorInput {
        public string ActorId;
        public string Name;
        public BdaActorClass ActorClass;
        public string Side;
        public string ParentId;
        public string TargetId;
        public string Weapon;
        public string Body;
        public double Lat;
        public double Lon;
        public double Alt;
        public double Ut;
        public bool HasExploded;
        public bool HasMissed;
        public double TntMass;
        public string Warhead;
        public string ExplosionSource;
    }

    /// <summary>
    /// These are compile-time constants, so any assembly that reads them embeds the literal text.
    /// Changing a value means rebuilding those callers. String == comparisons against them are
    /// ordinal and case-sensitive.
    /// </summary>
    public static class EventTypes {
        public const string FlightStart = "flight_start";
        public const string FlightEnd = "flight_end";
        public const string Takeoff = "takeoff";
        public const string Touchdown = "touchdown";
        public const string Landing = "landing";
        public const string GearUp = "gear_up";
        public const string GearDown = "gear_down";
        public const string Stage = "stage";
        public const string EngineIgnition = "engine_ignition";
        public const string EngineShutdown = "engine_shutdown";
        public const string EngineModeChange = "engine_mode_change";
        public const string Crash = "crash";
        public const string Destroyed = "destroyed";
        public const string SoiChange = "soi_change";
        public const string SceneExit = "scene_exit";
        public const string Note = "note";
        public const string Impact = "impact";
        public const string WeaponRelease = "weapon_release";
        public const string Hit = "hit";
        public const string ProximityDetonation = "proximity_detonation";
        public const string Gunfire = "gunfire";
        public const string Countermeasure = "countermeasure";
        public const string TargetLock = "target_lock";
        public const string Miss = "miss";
        public const string Kill = "kill";
        public const string Chaff = "chaff";
        public const string Flare = "flare";
        public const string Shrapnel = "shrapnel";
        public const string TeamChange = "team_change";
    }

    /// <summary>
    /// Null is the zero member, so an unset EventValueKind field reads as Null.
    /// </summary>
    public enum EventValueKind { Null, String, Number, Bool }

    /// <summary>
    /// Both the integer and the string constants are inlined at compile time, just like the
    /// EventTypes values.
    /// </summary>
    public static class KerbTacVersion {
        public const string RecorderVersion = "0.1.1";
        public const int FormatVersion = 1;
        public const int FormatRevision = 4;
        public const string FormatName = "kerbtac";
    }

    /// <summary>
    /// These are lowercase identifiers, matched exactly like the event type strings.
    /// </summary>
    public static class SegmentKinds {
        public const string Flight = "flight";
        public const string Surface = "surface";
        public const string Orbit = "orbit";
        public const string Static = "static";
    }
}

namespace KerbTac {
    /// <summary>
    /// A lock is described by its source and target ids plus a StartUt to EndUt span. Nothing here
    /// requires EndUt to be at least StartUt.
    /// </summary>
    public struct BdaLockSnapshot {
        public string SourceId;
        public string TargetId;
        public string Sensor;
        public string Mode;
        public double StartUt;
        public double EndUt;
    }

    /// <summary>
    /// Health is a float here, while the coordinates and times in the other structs are doubles.
    /// </summary>
    public struct BdaVesselSnapshot {
        public string Team;
        public string Side;
        public float Health;
        public string PrimaryWeapon;
        public string LockedTargetId;
        public int FiredMissiles;
    }

    /// <summary>
    /// A single struct covers many effect kinds, so the velocity, spread, life, count and seed
    /// fields may each stay at zero for kinds that do not use them.
    /// </summary>
    public struct BdaEffectSnapshot {
        public double Ut;
        public string Kind;
        public string Body;
        public string SourceId;
        public string TargetId;
        public double Lat;
        public double Lon;
        public double Alt;
        public int Count;
        public int Seed;
        public double Vx;
        public double Vy;
        public double Vz;
        public double Spread;
        public double Life;
    }
}
