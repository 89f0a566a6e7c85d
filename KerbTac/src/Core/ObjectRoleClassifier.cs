/*
 * Decides a role id by checking rules in a fixed order, so earlier rules override later ones. The
 * order is: fairings whose type is debris and stages first, then probes, relays and stations, then
 * anything that started splashed, then rocket-engine vessels, and finally a switch on the vessel
 * type. Space mode is the auto setting resolved against the landing place, so only a launch-pad
 * location makes it true.
 */
using System;

namespace KerbTac.Core
{
    /// <summary>
    /// Maps a vessel type and its module features to an object role id;
    /// returns null where the role is left undecided.
    /// </summary>
    public static class ObjectRoleClassifier
    {
        public static string Classify(string vesselType, RoleFeatures features, string landedAt = null, bool onLand = false)
        {
            // A null features object is treated as all flags false, and the vessel type is
            // compared trimmed and lower-case.
            var f = features ?? new RoleFeatures();
            var t = (vesselType ?? string.Empty).Trim().ToLowerInvariant();

            if (f.IsFairing && t == "debris") return "space.fairing";
            if (f.IsStage) return "space.stage";

            var spaceMode = RecordingModeResolver.Resolve(RecordingModeResolver.Auto, landedAt) == RecordingModeResolver.Space;

            if (t == "probe" || t == "relay" || t == "station")
            {
                // Wheeled probes on land are ground vehicles.
                if (t == "probe" && onLand && !f.StartedSplashed && f.HasWheel)
                    return Ground(f);
                if (t == "probe" && spaceMode && !f.StartedSplashed && f.HasRocketEngine && f.HasDecoupler)
                    return "space.rocket";
                return null;
            }

            if (f.StartedSplashed) return "sea.ship";
            if (t == "lander") return null;

            if (f.HasRocketEngine)
            {
                // A rocket engine alone is not enough: the vessel also needs a decoupler, or it
                // must be a ship type at a launch pad. Otherwise the type switch decides.
                if (f.HasDecoupler || (t == "ship" && spaceMode))
                    return "space.rocket";
            }

            switch (t)
            {
                case "ship":   return "sea.ship";
                case "plane":
                    if (!f.HasWeapon && !f.HasLauncher) return "air.support";
                    return "air.fighter";
                case "base":
                case "rover":
                    return Ground(f);
                case "probe":
                case "relay":
                case "station":
                    return null;
                case "debris":
                    return "debris";
                default:
                    // For unlisted types, wheels take precedence over rotors, and rotors over
                    // armament, so a wheeled armed vessel becomes ground.vehicle.
                    if (f.HasWheel) return "ground.vehicle";
                    if (f.HasRotor) return "air.support";
                    if (f.HasWeapon || f.HasLauncher) return "air.fighter";
                    return "unknown";
            }
        }

        private static string Ground(RoleFeatures f)
        {
            // ground.sam: a radar together with a missile launcher.
            if (f.HasRadar && f.HasLauncher) return "ground.sam";
            if (f.HasRadar) return "ground.radar";
            if (f.HasLauncher) return "ground.launcher";
            return "ground.vehicle";
        }
    }
}
