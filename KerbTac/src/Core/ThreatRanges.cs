/*
 * Builds threat records from missile and radar ranges in metres, returning null unless every range
 * used is positive and finite.
 */
using System;

namespace KerbTac.Core
{
    public static class ThreatRanges
    {
        public static ThreatInfo From(double missileRangeM, double radarRangeM)
        {
            if (missileRangeM <= 0 || radarRangeM <= 0 ||
                double.IsNaN(missileRangeM) || double.IsNaN(radarRangeM) ||
                double.IsInfinity(missileRangeM) || double.IsInfinity(radarRangeM))
                return null;
            // The threat radius is the smaller range, so a missile range of 8000 with a radar
            // range of 12000 gives 8000.
            return new ThreatInfo {
                MissileRangeM = missileRangeM,
                RadarRangeM = radarRangeM,
                ThreatRadiusM = Math.Min(missileRangeM, radarRangeM)
            };
        }

        /// <summary>A radar without a launcher covers its own range.</summary>
        public static ThreatInfo RadarCoverage(double radarRangeM)
        {
            if (radarRangeM <= 0 || double.IsNaN(radarRangeM) || double.IsInfinity(radarRangeM))
                return null;
            return new ThreatInfo {
                MissileRangeM = 0,
                RadarRangeM = radarRangeM,
                ThreatRadiusM = radarRangeM
            };
        }
    }
}
