/*
 * Chooses a sampling mode for a vessel's track and the interval between position samples. Decide
 * checks the active case first, then loaded, then the unloaded distance range. It returns a mode,
 * a source label and whether the mode differs from the previous one, meaning a new segment starts.
 * UnloadedRange builds the range option list, snaps arbitrary values onto it, and widens the limit
 * by 10% for vessels already tracked. VesselTrackFilter holds the vessel type strings that are
 * excluded.
 */
namespace KerbTac.Core.Sampling {
    public sealed class TrackDecision {
        public TrackDecision(TrackSampleMode mode, string source, bool startNewSegment) {
            Mode = mode;
            Source = source;
            StartNewSegment = startNewSegment;
        }

        public TrackSampleMode Mode { get; }
        public string Source { get; }
        public bool StartNewSegment { get; }
    }

    public static class TrackPolicy {
        /// <summary>
        /// A 10 s spacing is used normally, and 0.5 s when PositionInterval is asked for the active
        /// or recently active case.
        /// </summary>
        public const double PositionIntervalSeconds = 10.0;
        public const double RecentActivePositionIntervalSeconds = 0.5;
        public const double RecentActiveWindowSeconds = 30.0;

        public static TrackDecision Decide(
            bool active, bool loaded, bool packed, double warpRate,
            double distanceMeters, int rangeKm, bool wasTracked,
            bool staticSituation, TrackSampleMode previousMode,
            bool physicsWarp = false) {

            if (active) {
                // Example: at warpRate 4 without physics warp, the vessel drops to Position. At
                // physics warp 4, or at rate 1.0, it stays Full. The 1.01 threshold lets rates at
                // or just above 1 count as unwarped.
                var mode = (packed || warpRate > 1.01) && !physicsWarp
                    ? TrackSampleMode.Position
                    : TrackSampleMode.Full;
                // Any change of mode, including the first decision after None, asks for a new
                // segment.
                return new TrackDecision(mode, "active", mode != previousMode);
            }

            if (loaded) {
                // Loaded vessels always get Full, whatever their packed or warp state.
                return new TrackDecision(TrackSampleMode.Full, "loaded", TrackSampleMode.Full != previousMode);
            }

            if (!UnloadedRange.ShouldTrack(distanceMeters, rangeKm, wasTracked)) {
                // Out of range returns None with a null source and never requests a new segment,
                // even when the vessel was tracked before.
                return new TrackDecision(TrackSampleMode.None, null, false);
            }

            var m = staticSituation ? TrackSampleMode.Static : TrackSampleMode.Position;
            return new TrackDecision(m, "unloaded", m != previousMode);
        }

        public static double PositionInterval(bool recentlyActive) {
            return PositionInterval(false, recentlyActive);
        }

        public static double PositionInterval(bool active, bool recentlyActive) {
            return active || recentlyActive
                ? RecentActivePositionIntervalSeconds
                : PositionIntervalSeconds;
        }
    }

    public static class UnloadedRange {
        public const int StepKm = 500;
        public const int MaxKm = 100000;

        public static readonly System.Collections.Generic.IReadOnlyList<int> OptionsKm = BuildOptions();

        private static System.Collections.Generic.IReadOnlyList<int> BuildOptions() {
            // Produces 0, 100, 500, 1000, and so on up to 100000: 202 entries in ascending order.
            var list = new System.Collections.Generic.List<int> { 0, 100 };
            for (int km = StepKm; km <= MaxKm; km += StepKm) {
                list.Add(km);
            }
            return list.AsReadOnly();
        }

        /// <summary>
        /// Because the comparison is &lt;= over an ascending list, ties go to the larger option.
        /// For example, Snap(300) is equidistant from 100 and 500 and returns 500, and Snap(50)
        /// returns 100.
        /// </summary>
        public static int Snap(int km) {
            if (km <= 0) {
                return 0;
            }
            if (km >= MaxKm) {
                return MaxKm;
            }

            int best = 0;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < OptionsKm.Count; i++) {
                int v = OptionsKm[i];
                int distance = System.Math.Abs(v - km);
                if (distance <= bestDistance) {
                    bestDistance = distance;
                    best = v;
                }
            }
            return best;
        }

        /// <summary>
        /// Snap only returns list values, so this finds an index. For example, IndexOf(1000) is 3
        /// and IndexOf(-5) is 0.
        /// </summary>
        public static int IndexOf(int km) {
            int snapped = Snap(km);
            for (int i = 0; i < OptionsKm.Count; i++) {
                if (OptionsKm[i] == snapped) {
                    return i;
                }
            }
            return 0;
        }

        public static string Label(int km) {
            // For example, 1500 becomes "1,500 km", using invariant grouping so the label does not
            // depend on the machine's culture.
            return km <= 0 ? "Only loaded" : km.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " km";
        }

        public static bool ShouldTrack(double distanceMeters, int rangeKm, bool wasTracked) {
            if (rangeKm <= 0) {
                return false;
            }

            // Hysteresis: with rangeKm 500, a new vessel must be within 500000 m, but an already
            // tracked one stays until 550000 m. This stops a vessel near the edge from toggling on
            // and off.
            double limit = wasTracked ? rangeKm * 1100.0 : rangeKm * 1000.0;
            return distanceMeters <= limit;
        }
    }

    public static class VesselTrackFilter {
        public static bool IsIgnoredType(string vesselType) {
            // Matches are exact and case-sensitive, so "debris" is not ignored.
            return vesselType == "Debris"
                || vesselType == "Flag"
                || vesselType == "SpaceObject"
                || vesselType == "Asteroid"
                || vesselType == "EVA";
        }

        public static bool IsActiveAllowed(string vesselType) {
            return !IsIgnoredType(vesselType);
        }
    }
}
