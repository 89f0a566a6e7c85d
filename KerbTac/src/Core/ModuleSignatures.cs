/*
 * Recognises radar, missile, weapon and decoupler modules by exact or substring matches on their
 * type names. Candidate ranges are folded into a running maximum that ignores zero, negative, NaN
 * and infinite values. Radar ranges may arrive in kilometres or metres, and the kilometre value
 * wins when it is usable.
 */
using System;

namespace KerbTac.Core
{
    /// <summary>Module type-name checks and range selection.</summary>
    public static class ModuleSignatures
    {
        public static bool IsRadar(string typeName)
        {
            // Only the exact name matches here, unlike the substring checks below, and a null name
            // returns false.
            return typeName == "ModuleRadar";
        }

        /// <summary>
        /// A radar is active when it can scan or lock, or reports a finite positive range.
        /// </summary>
        public static bool IsActiveRadar(bool canScan, bool canLock, double maxRangeM)
        {
            if (canScan || canLock) return true;
            return maxRangeM > 0 && !double.IsNaN(maxRangeM) && !double.IsInfinity(maxRangeM);
        }

        public static double PickRadarRange(double current, double rangeKm, double rangeM)
        {
            // Example: rangeKm 12 gives a candidate of 12000 m whatever rangeM says, while a
            // rangeKm of 0 or NaN uses rangeM as given.
            var candidate = rangeKm > 0 && !double.IsNaN(rangeKm) && !double.IsInfinity(rangeKm) ? rangeKm * 1000.0 : rangeM;
            return PickRange(current, candidate);
        }

        public static bool IsMissileLauncher(string typeName)
        {
            // This is an ordinal, case-sensitive substring match, so any type name containing the
            // fragment counts.
            return typeName != null && typeName.IndexOf("MissileLauncher", StringComparison.Ordinal) >= 0;
        }

        public static bool IsMissileFire(string typeName)
        {
            return typeName != null && typeName.IndexOf("MissileFire", StringComparison.Ordinal) >= 0;
        }

        public static bool IsWeapon(string typeName)
        {
            return typeName != null && typeName.IndexOf("ModuleWeapon", StringComparison.Ordinal) >= 0;
        }

        /// <summary>Any module whose type name contains "Decouple" (any case) separates parts.</summary>
        public static bool IsDecoupler(string typeName)
        {
            return typeName != null && typeName.IndexOf("Decouple", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // A finite positive candidate raises the current range; anything else keeps it.
        public static double PickRange(double current, double candidate)
        {
            // Example: with current 5000, a candidate of 8000 returns 8000, a candidate of 3000
            // returns 5000, and infinity returns 5000.
            if (candidate > 0 && !double.IsNaN(candidate) && !double.IsInfinity(candidate))
            {
                return Math.Max(current, candidate);
            }
            return current;
        }

        public static readonly string[] MissileRangeMembers =
        {
            "engageRangeMax",
            "engagementRangeMax",
            "maxRange",
            "range"
        };

        public static double PickMissileRange(bool hasLauncher, double launcherRange, double missileFireRange)
        {
            // Without a launcher the missile-fire range is not considered.
            if (!hasLauncher) return launcherRange;
            return PickRange(launcherRange, missileFireRange);
        }
    }
}
