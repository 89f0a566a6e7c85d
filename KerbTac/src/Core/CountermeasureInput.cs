/*
 * Field-only structs with no behavior. CountermeasureInput groups ids, a time, a count, a type
 * string, an eject velocity and three Vec3d vectors. CombatAttacker groups three strings and a
 * time.
 */
using KerbTac;

namespace KerbTac.Core {
    public struct CountermeasureInput {
        public string VesselId;
        public string PartId;
        public int ModuleIndex;
        public double Ut;
        public int Count;
        public string CountermeasureType;
        public double EjectVelocity;
        public Vec3d PositionBf;
        public Vec3d DirectionBf;
        public Vec3d VesselVelocityBf;
    }

    public struct CombatAttacker {
        public string AttackerId;
        public string Weapon;
        public string ActorId;
        public double Ut;
    }
}
