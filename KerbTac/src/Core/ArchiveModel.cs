using System;
using System.Collections.Generic;
using System.Globalization;

namespace KerbTac.Core
{
    /// <summary>
    /// One chunk of a vessel track. Chunks of one logical segment share LogicalIndex and are
    /// ordered by ChunkIndex, so a long track can be spilled in pieces.
    /// </summary>
    public sealed class TrackSegment
    {
        public int Index;
        public int LogicalIndex;
        public int ChunkIndex;
        public string Kind;
        public string Body;
        public string Source;
        public double StartUt;
        public double EndUt;
        /// <summary>Marks a position jump, so readers must not interpolate across it.</summary>
        public bool Boundary;
        /// <summary>Unloaded vessels only have positions, so the optional columns are skipped.</summary>
        public bool PositionOnly;
        /// <summary>Elements written instead of samples when an orbit segment has none.</summary>
        public OrbitDef Orbit;
        public List<VesselSample> Samples = new List<VesselSample>();
    }

    /// <summary>A recorded craft, as listed in the manifest and its track document.</summary>
    public sealed class VesselInfo
    {
        public string Id;
        public string Name;
        public string Type;
        public string Body;
        public string Color;
        public string Team;
        public string RootPart;
        public string Callsign;
        public string Side;
        public string Kind;
        public string Role;
        public string ParentId;
        public string ModelRole;
        /// <summary>Negative means none, because stage 0 is a real stage.</summary>
        public int StageIndex = -1;
        public double? SeparatedUt;
        /// <summary>Starts at full health, the value the manifest leaves out.</summary>
        public double Health = 1.0;
        public List<string> Loadout;
        public int PartCount;
        public int CrewCount;
        public ThreatInfo Threat;
        public List<TrackSegment> Segments = new List<TrackSegment>();
    }

    /// <summary>Threat circle radii in meters; zero means that range is absent.</summary>
    public sealed class ThreatInfo
    {
        public double MissileRangeM;
        public double RadarRangeM;
        public double ThreatRadiusM;

        /// <summary>The manifest writes the threat block only when some circle can be drawn.</summary>
        public bool HasAny
        {
            get { return MissileRangeM > 0 || RadarRangeM > 0 || ThreatRadiusM > 0; }
        }
    }

    /// <summary>Keplerian elements, angles in degrees, so readers need no unit guessing.</summary>
    public sealed class OrbitDef
    {
        public double Epoch;
        public double SemiMajorAxis;
        public double Eccentricity;
        public double InclinationDeg;
        public double LanDeg;
        public double ArgPeDeg;
        public double MeanAnomalyDeg;
        public OrbitBodyRotationDef BodyFixedRotation;
    }

    /// <summary>Body spin that turns orbit positions into the body-fixed frame of the samples.</summary>
    public sealed class OrbitBodyRotationDef
    {
        public double EpochUt;
        public double AngleDeg;
        public double RateDegPerSec;
    }

    /// <summary>A reference body entry of bodies.json.</summary>
    public sealed class BodyDef
    {
        public string Name;
        public string Parent;
        public double Radius;
        public double GravParameter;
        public double AtmosphereDepth;
        public double SphereOfInfluence;
        public string Style;
        public BodyRotationDef Rotation;
        public OrbitDef Orbit;
    }

    /// <summary>Body orientation anchored at EpochUt, so readers can spin it to any UT.</summary>
    public sealed class BodyRotationDef
    {
        public double EpochUt;
        public double[] Q0;
        public double[] Axis;
        public double RateDegPerSec;
    }

    /// <summary>A non-vessel entity such as a missile, tracked with the same sample rows.</summary>
    public sealed class ActorInfo
    {
        public string Id;
        public string Name;
        public string Kind;
        public string Side;
        public string ParentId;
        public string TargetId;
        public string Weapon;
        public string Body;
        /// <summary>Used only when there are no samples to take the times from.</summary>
        public double StartUt;
        public double EndUt;
        public List<VesselSample> Samples = new List<VesselSample>();
    }

    /// <summary>A short-lived visual effect the replay redraws from its seed.</summary>
    public sealed class EffectInfo
    {
        public double Ut;
        public string Kind;
        public string Body;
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
        public string SourceId;
        public string TargetId;
    }

    /// <summary>A completed radar lock interval.</summary>
    public sealed class RadarLockInfo
    {
        public string SourceId;
        public string TargetId;
        public string Sensor;
        public string Mode;
        public double StartUt;
        public double EndUt;
    }

    /// <summary>The after-action summary; collections start empty so builders can add directly.</summary>
    public sealed class SummaryInfo
    {
        public SummarySession Session = new SummarySession();
        public List<SummaryVessel> Vessels = new List<SummaryVessel>();
        public Dictionary<string, SummarySide> Sides = new Dictionary<string, SummarySide>();
    }

    public sealed class SummarySession
    {
        public double Duration;
        public double DistanceKm;
        public double MaxAltitude;
        public double MaxSpeed;
        public double MaxMach;
        public double MaxG;
    }

    public sealed class SummaryVessel
    {
        public string Id;
        public string Name;
        public int Shots;
        public int Hits;
        public int Kills;
        public double FuelUsed;
        public double DistanceKm;
    }

    public sealed class SummarySide
    {
        public int Shots;
        public int Hits;
        public int Kills;
    }

    /// <summary>Session header of the manifest.</summary>
    public sealed class SessionInfo
    {
        public string Id;
        public string Name;
        public string GeneratorName;
        public string GeneratorVersion;
        public string KspVersion;
        public string UnityVersion;
        public string SaveName;
        public string Scene;
        public string RecordingMode;
        public MissionInfo Mission;
        public double StartUt;
        public double EndUt;
        /// <summary>Zero means unset, so readers count T+ from StartUt.</summary>
        public double Ut0;
        public double Duration;
        public DateTime StartWallUtc;
        public DateTime EndWallUtc;
        public List<SessionGap> Gaps = new List<SessionGap>();
        public List<ChapterInfo> Chapters = new List<ChapterInfo>();

        /// <summary>
        /// Wall times must read the same on every machine. Unspecified kinds are taken as UTC
        /// already, since converting them would apply the local offset.
        /// </summary>
        public static string FormatIsoUtc(DateTime value)
        {
            DateTime utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Optional briefing data; null fields are left out of the manifest.</summary>
    public sealed class MissionInfo
    {
        public string Title;
        public string Category;
        public string Briefing;
        public string Debriefing;
        public string Theater;
        public string Author;
        public string Notes;
        public List<string> Tags = new List<string>();
    }

    /// <summary>A named time range of the session.</summary>
    public sealed class ChapterInfo
    {
        public string Id;
        public string Name;
        public double StartUt;
        public double EndUt;
        public string Reason;
    }

    /// <summary>A stretch of UT with no samples, such as time warp, so readers do not interpolate it.</summary>
    public sealed class SessionGap
    {
        public double StartUt;
        public double EndUt;
        public string Reason;
    }
}
