/*
 * Field-only struct pairing a vessel id and time with a float health.
 */
using KerbTac;

namespace KerbTac.Core {
    public struct HealthInput {
        public string VesselId;
        public double Ut;
        public float Health;
    }
}
