/*
 * Stores health on the sample only when hasBda is set and health lies in 0..1; otherwise null.
 */
using KerbTac.Core;

namespace KerbTac
{
    public static class BdaSampleHealth
    {
        public static void Apply(ref VesselSample sample, bool hasBda, double health)
        {
            sample.Health = hasBda && health >= 0.0 && health <= 1.0
                ? health
                : (double?)null;
        }
    }
}
