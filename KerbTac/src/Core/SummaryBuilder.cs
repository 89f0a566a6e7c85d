/*
 * Reduces a recording's vessels and events into a summary: session duration, per-vessel distance
 * and fuel use, session-wide totals and peaks, and shot, hit and kill counts per vessel and per
 * side. Build first indexes vessels by id and registers their sides. It then gathers track
 * statistics for each vessel, taking them from the precomputed map when present and otherwise
 * collecting them from segment samples. Finally it attributes each counted event to its source
 * vessel and side. VesselSummaryStats is the accumulator fed one sample at a time, measuring
 * great-circle distance between consecutive samples on the same body.
 */
using System;
using System.Collections.Generic;

namespace KerbTac.Core
{
    public static class SummaryBuilder
    {
        internal const double KerbinRadius = 600000;

        public static SummaryInfo Build(
            SessionInfo session,
            IList<VesselInfo> vessels,
            IList<KerbTacEvent> events,
            IList<ActorInfo> actors)
        {
            // The shorter overloads pass null for the body table and the precomputed stats, so
            // every vessel uses the default radius and is collected from its samples.
            return Build(session, vessels, events, actors, null);
        }

        public static SummaryInfo Build(
            SessionInfo session,
            IList<VesselInfo> vessels,
            IList<KerbTacEvent> events,
            IList<ActorInfo> actors,
            IDictionary<string, BodyDef> bodies)
        {
            return Build(session, vessels, events, actors, bodies, null);
        }

        public static SummaryInfo Build(
            SessionInfo session,
            IList<VesselInfo> vessels,
            IList<KerbTacEvent> events,
            IList<ActorInfo> actors,
            IDictionary<string, BodyDef> bodies,
            IDictionary<string, VesselSummaryStats> precomputed)
        {
            var summary = new SummaryInfo();
            summary.Session.Duration = session != null ? session.Duration : 0;

            var vesselById = new Dictionary<string, VesselInfo>();
            if (vessels != null)
            {
                for (var i = 0; i < vessels.Count; i++)
                {
                    var vessel = vessels[i];
                    if (vessel == null || vessel.Id == null) continue;
                    // When ids repeat, events are attributed to the first vessel, though each
                    // repeated vessel still gets its own summary row below.
                    if (!vesselById.ContainsKey(vessel.Id)) vesselById.Add(vessel.Id, vessel);
                    if (!string.IsNullOrEmpty(vessel.Side) && !summary.Sides.ContainsKey(vessel.Side))
                        summary.Sides[vessel.Side] = new SummarySide();
                }
            }

            if (vessels != null)
            {
                for (var i = 0; i < vessels.Count; i++)
                {
                    var vessel = vessels[i];
                    if (vessel == null) continue;

                    var summaryVessel = new SummaryVessel
                    {
                        Id = vessel.Id,
                        Name = vessel.Name
                    };

                    VesselSummaryStats stats = null;
                    if (precomputed != null && vessel.Id != null)
                        precomputed.TryGetValue(vessel.Id, out stats);
                    // Stats are computed from samples only when no precomputed entry exists for
                    // the id or the vessel has no id.
                    if (stats == null)
                        stats = Collect(vessel, bodies);

                    summaryVessel.DistanceKm = stats.DistanceKm;
                    summaryVessel.FuelUsed = stats.FuelUsed;
                    summary.Vessels.Add(summaryVessel);
                    // Session distance is the sum of vessel distances; the other session figures
                    // keep the largest vessel value.
                    summary.Session.DistanceKm += stats.DistanceKm;
                    if (stats.MaxAltitude > summary.Session.MaxAltitude) summary.Session.MaxAltitude = stats.MaxAltitude;
                    if (stats.MaxSpeed > summary.Session.MaxSpeed) summary.Session.MaxSpeed = stats.MaxSpeed;
                    if (stats.MaxMach > summary.Session.MaxMach) summary.Session.MaxMach = stats.MaxMach;
                    if (stats.MaxG > summary.Session.MaxG) summary.Session.MaxG = stats.MaxG;
                }
            }

            if (events != null)
            {
                for (var i = 0; i < events.Count; i++)
                {
                    var evt = events[i];
                    if (evt == null) continue;
                    var kind = CountKind(evt.Type);
                    if (kind == 0) continue;

                    // Events without a source id fall back to their vessel id only for weapon
                    // releases, so hits and kills with no source stay unattributed.
                    var sourceId = !string.IsNullOrEmpty(evt.SourceId)
                        ? evt.SourceId
                        : (evt.Type == "weapon_release" ? evt.VesselId : null);
                    VesselInfo ownerVessel;
                    string side = null;
                    if (sourceId != null && vesselById.TryGetValue(sourceId, out ownerVessel))
                    {
                        side = ownerVessel.Side;
                        var summaryVessel = FindSummaryVessel(summary.Vessels, sourceId);
                        if (summaryVessel != null) Increment(summaryVessel, kind);
                    }

                    // An event whose owner is unknown or has no side is dropped unless it is a
                    // weapon release, which is counted under "neutral". Its vessel counter may
                    // already have been incremented above.
                    if (string.IsNullOrEmpty(side))
                    {
                        if (evt.Type != "weapon_release") continue;
                        side = "neutral";
                    }
                    SummarySide summarySide;
                    // Sides not seen among the vessels, such as neutral, are created on first use.
                    if (!summary.Sides.TryGetValue(side, out summarySide))
                    {
                        summarySide = new SummarySide();
                        summary.Sides[side] = summarySide;
                    }
                    Increment(summarySide, kind);
                }
            }

            return summary;
        }

        /// <summary>
        /// These kind codes are shared with both Increment overloads: 1 is a shot, 2 a hit, 3 a
        /// kill, and 0 means not counted.
        /// </summary>
        private static int CountKind(string type)
        {
            if (type == "weapon_release") return 1;
            if (type == "hit") return 2;
            if (type == "kill") return 3;
            return 0;
        }

        private static void Increment(SummaryVessel vessel, int kind)
        {
            if (kind == 1) vessel.Shots++;
            else if (kind == 2) vessel.Hits++;
            else if (kind == 3) vessel.Kills++;
        }

        private static void Increment(SummarySide side, int kind)
        {
            if (kind == 1) side.Shots++;
            else if (kind == 2) side.Hits++;
            else if (kind == 3) side.Kills++;
        }

        private static SummaryVessel FindSummaryVessel(List<SummaryVessel> vessels, string id)
        {
            for (var i = 0; i < vessels.Count; i++)
            {
                if (vessels[i].Id == id) return vessels[i];
            }
            return null;
        }

        private static VesselSummaryStats Collect(VesselInfo vessel, IDictionary<string, BodyDef> bodies)
        {
            var stats = new VesselSummaryStats();
            if (vessel.Segments == null) return stats;
            for (var s = 0; s < vessel.Segments.Count; s++)
            {
                var segment = vessel.Segments[s];
                if (segment == null || segment.Samples == null) continue;
                // Each segment resolves its own radius, so a track spanning several bodies
                // measures each part against that body's size.
                var radius = Radius(segment.Body, bodies);
                for (var i = 0; i < segment.Samples.Count; i++)
                {
                    stats.Observe(segment.Samples[i], segment.Body, radius);
                }
            }
            return stats;
        }

        private static double Radius(string body, IDictionary<string, BodyDef> bodies)
        {
            BodyDef def;
            // Falls back to the default radius when the body is null, unknown, mapped to null or
            // given a non-positive radius.
            if (bodies != null && body != null &&
                bodies.TryGetValue(body, out def) && def != null && def.Radius > 0)
                return def.Radius;
            return KerbinRadius;
        }

        /// <summary>
        /// Haversine distance on a sphere of the given radius, with inputs in degrees. Example:
        /// from latitude 0, longitude 0 to latitude 0, longitude 90 with radius 600000, a is 0.5, c
        /// is pi/2, and the result is about 942478 m.
        /// </summary>
        public static double GreatCircleMeters(double lat1, double lon1, double lat2, double lon2, double radius)
        {
            var phi1 = lat1 * Math.PI / 180.0;
            var phi2 = lat2 * Math.PI / 180.0;
            var dPhi = (lat2 - lat1) * Math.PI / 180.0;
            var dLambda = (lon2 - lon1) * Math.PI / 180.0;
            var sPhi = Math.Sin(dPhi / 2.0);
            var sLambda = Math.Sin(dLambda / 2.0);
            var a = sPhi * sPhi + Math.Cos(phi1) * Math.Cos(phi2) * sLambda * sLambda;
            // Rounding can push a slightly outside 0..1 for nearly identical or antipodal points,
            // which would make Sqrt return NaN.
            if (a < 0) a = 0;
            if (a > 1) a = 1;
            var c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));
            return radius * c;
        }
    }

    /// <summary>Per-vessel distance, fuel use and peak values gathered from track samples.</summary>
    public sealed class VesselSummaryStats
    {
        public double DistanceMeters;
        public double MaxAltitude;
        public double MaxSpeed;
        public double MaxMach;
        public double MaxG;
        public bool HasSample;

        /// <summary>
        /// These hold the previous sample's position, radius and body, used to measure the next
        /// step.
        /// </summary>
        private double _lastLat;
        private double _lastLon;
        private double _radius;
        private string _body;
        private FuelRange _liquidFuel;
        private FuelRange _oxidizer;

        /// <summary>
        /// Remembers the first and the latest finite reading of one resource and ignores readings
        /// in between, so refuelling mid-track lowers the reported use.
        /// </summary>
        private struct FuelRange
        {
            private double? _first;
            private double _last;

            public void Observe(double? value)
            {
                if (!value.HasValue || !Vec3d.IsFiniteNumber(value.Value)) return;
                if (_first == null) _first = value;
                _last = value.Value;
            }

            public double Difference
            {
                // With no reading both sides are zero, and with one reading the difference is
                // zero.
                get { return (_first ?? 0) - _last; }
            }
        }

        public double DistanceKm
        {
            get { return DistanceMeters / 1000.0; }
        }

        public double FuelUsed
        {
            // Example: liquid fuel 400 to 150 and oxidizer 500 to 200 gives 250 + 300 = 550, and a
            // net gain is reported as 0.
            get { return Math.Max(0, _liquidFuel.Difference + _oxidizer.Difference); }
        }

        public void Observe(VesselSample sample, string body, double radius)
        {
            UpdatePosition(sample, body, radius);
            _liquidFuel.Observe(sample.LiquidFuel);
            _oxidizer.Observe(sample.Oxidizer);
            // Peak speed takes the larger of the reported surface speed and the velocity vector's
            // magnitude; the magnitude is used only when all three components are present.
            if (sample.SurfaceSpeed > MaxSpeed) MaxSpeed = (double)sample.SurfaceSpeed;
            if (sample.Mach > MaxMach) MaxMach = (double)sample.Mach;
            if (sample.GeeForce > MaxG) MaxG = (double)sample.GeeForce;
            if (sample.VelocityX.HasValue && sample.VelocityY.HasValue && sample.VelocityZ.HasValue)
            {
                var vx = sample.VelocityX.Value;
                var vy = sample.VelocityY.Value;
                var vz = sample.VelocityZ.Value;
                var vmag = Math.Sqrt(vx * vx + vy * vy + vz * vz);
                if (vmag > MaxSpeed) MaxSpeed = vmag;
            }
        }

        /// <summary>
        /// Updates distance and peak altitude only, leaving fuel and speed peaks untouched.
        /// </summary>
        public void ObservePosition(VesselSample sample, string body, double radius)
        {
            UpdatePosition(sample, body, radius);
        }

        private void UpdatePosition(VesselSample sample, string body, double radius)
        {
            if (radius <= 0) radius = SummaryBuilder.KerbinRadius;
            // The first sample only sets the starting point. Later samples add distance only when
            // they are on the same body as the previous one, so a body change contributes nothing
            // for that step.
            if (!HasSample)
            {
                HasSample = true;
            }
            else if (string.Equals(body, _body, StringComparison.Ordinal))
            {
                DistanceMeters += SummaryBuilder.GreatCircleMeters(
                    _lastLat, _lastLon, sample.Latitude, sample.Longitude, _radius);
            }
            _lastLat = sample.Latitude;
            _lastLon = sample.Longitude;
            _radius = radius;
            _body = body;
            if (sample.Altitude > MaxAltitude) MaxAltitude = sample.Altitude;
        }
    }
}
