// Stand-in for the optional combat add-on's part modules, not the real add-on. The recorder finds
// these types by simple name and reads their members by name, so each holds only the members it
// reads, as plain public data that a test or the example sets as the add-on would in play.
using UnityEngine;

namespace CombatAddon
{
    /// <summary>A gun.</summary>
    public class ModuleWeapon : PartModule
    {
        /// <summary>Game time of the last shot; negative before the first.</summary>
        public float timeFired = -1f;
        /// <summary>Rounds left in the magazine; each shot lowers it.</summary>
        public int RoundsRemaining;
        public float roundsPerMinute;
        public bool isReloading;
        public string weaponType;
        public string ammoName;
        /// <summary>Millimetres.</summary>
        public float caliber;
        /// <summary>Muzzle speed in m/s.</summary>
        public float bulletVelocity;
        public Color tracerColor;
        public Transform[] fireTransforms;
    }

    /// <summary>A chaff, flare or smoke dispenser.</summary>
    public class CMDropper : PartModule
    {
        /// <summary>Countermeasures left; each release lowers it.</summary>
        public int cmCount;
        /// <summary>"chaff", "flare" or "smoke".</summary>
        public string countermeasureType;
        public float ejectVelocity;
        /// <summary>Name of the transform in the part's model that releases point along.</summary>
        public string ejectTransformName;
    }

    /// <summary>
    /// The add-on's own weapon kinds; the recorder reads them by name.
    /// </summary>
    public enum WeaponClasses
    {
        Missile,
        Bomb,
        Rocket,
        Gun,
        DefenseLaser,
        SLW,
    }

    /// <summary>A guided or unguided store, on the craft that flies once it is released.</summary>
    public class MissileBase : PartModule
    {
        public Vessel SourceVessel;
        public Vessel TargetVessel;
        public string shortName;
        public WeaponClasses weaponClass;
        /// <summary>Explosive mass in kg.</summary>
        public float tntMass;
        public string warheadType;
        public bool HasExploded;
        public bool HasMissed;

        public WeaponClasses GetWeaponClass()
        {
            return weaponClass;
        }
    }

    public class MissileLauncher : MissileBase
    {
        /// <summary>Metres.</summary>
        public float engageRangeMax;
    }

    /// <summary>The craft's weapon manager: its team, chosen weapon and target.</summary>
    public class MissileFire : PartModule
    {
        public string teamString;
        public MissileBase CurrentMissile;
        public int firedMissiles;
        public Vessel guardTarget;
        /// <summary>Metres.</summary>
        public float selectedWeaponsEngageRangeMax;
    }

    /// <summary>The AI pilot; the recorder only looks for its presence.</summary>
    public class BDModulePilotAI : PartModule
    {
    }

    /// <summary>The craft's combined radar picture.</summary>
    public class VesselRadarData : PartModule
    {
        public bool locked;
        public TargetSignatureData lockedTargetData;
    }

    /// <summary>What a radar knows of one contact.</summary>
    public class TargetSignatureData
    {
        public Vessel vessel;
    }

    /// <summary>A part's structural health.</summary>
    public class HitpointTracker : PartModule
    {
        public float Hitpoints;
        public float maxHitPoints;
    }

    public class ModuleRadar : PartModule
    {
        /// <summary>Kilometres.</summary>
        public float radarMaxDistanceDetect;
        /// <summary>Metres.</summary>
        public float radarMaxDistance;
        public bool canScan;
        public bool canLock;
    }
}
