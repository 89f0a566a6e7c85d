/*
 * Scans every module on every part of a vessel and reads range values through reflection. It works
 * on modules that ModuleSignatures picks out by type name as missile launchers, MissileFire or
 * radars, and keeps a running pick for each kind. After the scan, the missile range goes through
 * PickMissileRange together with the MissileFire range. ThreatRanges.From turns the missile and
 * radar ranges into a ThreatInfo, and when that gives null, radar-only coverage is tried instead.
 * The result, which may be null, is logged and returned.
 */
using System;
using KerbTac.Core;
using KerbTac.Core.Bda;

namespace KerbTac.Recorder
{
    // Snapshots combat-AI sensor/weapon detection ranges. Pure data
    // reading: every number comes from the modules themselves, so the replay
    // draws whatever ranges the installed content actually has.
    internal static class ThreatRangeReader
    {
        public static ThreatInfo Read(Vessel vessel)
        {
            // A null vessel or parts list returns null without logging.
            if (vessel == null || vessel.parts == null)
            {
                return null;
            }

            double missileRange = 0.0, radarRange = 0.0, gunRange = 0.0;
            bool hasMissile = false;

            for (int p = 0; p < vessel.parts.Count; p++)
            {
                Part part = vessel.parts[p];
                if (part == null || part.Modules == null)
                {
                    continue;
                }

                for (int m = 0; m < part.Modules.Count; m++)
                {
                    PartModule module = part.Modules[m];
                    if (module == null)
                    {
                        continue;
                    }

                    // Matching on the runtime type's short name lets modules be recognised without
                    // referencing their types directly.
                    string typeName = module.GetType().Name;
                    if (ModuleSignatures.IsMissileLauncher(typeName))
                    {
                        hasMissile = true;
                        double range = ToRange(BdaReflectionCache.Get(
                            module, ModuleSignatures.MissileRangeMembers));
                        // When the named members give no positive range, the range is taken from
                        // GetEngagementRangeMax.
                        if (range <= 0.0)
                        {
                            range = ToRange(BdaReflectionCache.Invoke(module, "GetEngagementRangeMax"));
                        }

                        missileRange = ModuleSignatures.PickRange(missileRange, range);
                    }
                    else if (ModuleSignatures.IsMissileFire(typeName))
                    {
                        // The MissileFire engage range is kept as gunRange and only feeds
                        // PickMissileRange after the scan.
                        gunRange = ModuleSignatures.PickRange(gunRange, ToRange(
                            BdaReflectionCache.Get(module, "selectedWeaponsEngageRangeMax")));
                    }
                    else if (ModuleSignatures.IsRadar(typeName))
                    {
                        double range = ModuleSignatures.PickRadarRange(0.0,
                            ToRange(BdaReflectionCache.Get(module, "radarMaxDistanceDetect")),
                            ToRange(BdaReflectionCache.Get(module, "radarMaxDistance", "maxRange")));
                        bool canScan = ToBool(BdaReflectionCache.Get(module, "canScan"));
                        bool canLock = ToBool(BdaReflectionCache.Get(module, "canLock"));
                        // A radar adds to radarRange only if IsActiveRadar accepts its scan flag,
                        // lock flag and range.
                        if (ModuleSignatures.IsActiveRadar(canScan, canLock, range))
                        {
                            radarRange = ModuleSignatures.PickRange(radarRange, range);
                        }
                    }
                }
            }

            // hasMissile is passed even when every launcher reported 0, so PickMissileRange can
            // tell "launcher with no range" apart from "no launcher".
            missileRange = ModuleSignatures.PickMissileRange(hasMissile, missileRange, gunRange);

            ThreatInfo info = ThreatRanges.From(missileRange, radarRange);
            if (info == null)
            {
                info = ThreatRanges.RadarCoverage(radarRange);
            }

            Log.Info("Threat ranges " + vessel.vesselName + ": missile=" + missileRange.ToString("F0")
                + " m radar=" + radarRange.ToString("F0") + " m"
                + (info == null ? " (no circle)" : " radius=" + info.ThreatRadiusM.ToString("F0") + " m"
                    + (info.MissileRangeM <= 0.0 ? " (radar coverage)" : "")));
            return info;
        }

        private static bool ToBool(object value)
        {
            try
            {
                // Null, or a value Convert cannot turn into a bool, counts as false.
                return value != null && Convert.ToBoolean(value);
            }
            catch (Exception) { return false; }
        }

        private static double ToRange(object value)
        {
            if (value == null)
            {
                return 0.0;
            }

            try
            {
                double range = Convert.ToDouble(value);
                // Any non-positive, infinite or NaN value becomes 0, so 0 means "no range"
                // everywhere above; -5 gives 0, and a failed conversion also gives 0.
                return (range > 0.0 && !double.IsInfinity(range) && !double.IsNaN(range)) ? range : 0.0;
            }
            catch (Exception) { return 0.0; }
        }
    }
}
