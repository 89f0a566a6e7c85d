/*
 * Field-only struct grouping a weapon part's ids, firing times, ammunition state, two Vec3d
 * vectors and projectile properties.
 */
using KerbTac;

namespace KerbTac.Core {
    public struct GunfireInput {
        public string VesselId;
        public string PartId;
        public int ModuleIndex;
        public double Ut;
        public double TimeFired;
        public int RoundsRemaining;
        public double RoundsPerMinute;
        public bool IsReloading;
        public Vec3d PositionBf;
        public Vec3d DirectionBf;
        public string WeaponType;
        public string Ammo;
        public double Caliber;
        public double MuzzleSpeed;
        public string TracerColor;
    }
}
