/*
 * Checks SummaryBuilder.Build's totals. Per-vessel distance and fuel come from walking the
 * samples, or from VesselSummaryStats when a vessel has them, and are rolled up into session
 * maxima. Shots, hits and kills are counted per vessel and per side from the event list.
 */
using System;
using System.Collections.Generic;
using KerbTac.Core;
using Xunit;

namespace KerbTac.Tests
{
    public class SummaryTests
    {
        [Fact]
        public void TotalsWalkSamplesUnlessStatsArePrecomputed()
        {
            // The Kerbin leg moves one degree of longitude and climbs from 100 m to 5000 m, while
            // fuel drops by 40 liquid and 50 oxidizer.
            var kerbin = new TrackSegment { Body = "Kerbin" };
            kerbin.Samples.Add(new VesselSample { Altitude = 100, SurfaceSpeed = 200, Mach = 0.6, GeeForce = 3, LiquidFuel = 100, Oxidizer = 120 });
            // Velocity (300, 400, 0) has magnitude 500, above the first sample's surface speed of
            // 200, and so sets MaxSpeed.
            kerbin.Samples.Add(new VesselSample { Longitude = 1, Altitude = 5000, VelocityX = 300, VelocityY = 400, VelocityZ = 0, LiquidFuel = 60, Oxidizer = 70 });
            // The step onto another body adds nothing; the Mun leg uses the Mun's radius.
            var mun = new TrackSegment { Body = "Mun" };
            mun.Samples.Add(new VesselSample { Longitude = 50 });
            mun.Samples.Add(new VesselSample { Longitude = 51 });
            var walked = new VesselInfo { Id = "a", Name = "A" };
            walked.Segments.Add(kerbin);
            walked.Segments.Add(mun);
            // Vessel b shares the Kerbin segment, but its precomputed stats replace the walk.
            var precomputed = new VesselInfo { Id = "b", Name = "B" };
            precomputed.Segments.Add(kerbin);
            var bodies = new Dictionary<string, BodyDef>
            {
                { "Kerbin", new BodyDef { Name = "Kerbin", Radius = 600000 } },
                { "Mun", new BodyDef { Name = "Mun", Radius = 200000 } }
            };
            var stats = new Dictionary<string, VesselSummaryStats>
            {
                { "b", new VesselSummaryStats { DistanceMeters = 2000, MaxAltitude = 9000, MaxG = 7 } }
            };

            SummaryInfo summary = SummaryBuilder.Build(new SessionInfo { Duration = 42 },
                new List<VesselInfo> { walked, precomputed }, null, null, bodies, stats);

            // Distance is radius × angle with altitude ignored: 600000 × π/180 ≈ 10472 m on Kerbin
            // plus 200000 × π/180 ≈ 3491 m on the Mun, about 13.96 km.
            double walkedKm = (600000 + 200000) * Math.PI / 180.0 / 1000.0;
            Assert.Equal(walkedKm, summary.Vessels[0].DistanceKm, 6);
            // Fuel used is the drop in liquid fuel plus oxidizer: (100 − 60) + (120 − 70) = 90.
            Assert.Equal(90, summary.Vessels[0].FuelUsed, 9);
            // Stats give 2000 m, which is 2 km, and no fuel, so FuelUsed is 0 even though the
            // samples would give 90.
            Assert.Equal(2, summary.Vessels[1].DistanceKm, 9);
            Assert.Equal(0, summary.Vessels[1].FuelUsed);
            SummarySession session = summary.Session;
            Assert.Equal(42, session.Duration);
            Assert.Equal(walkedKm + 2, session.DistanceKm, 6);
            // Session maxima take the larger of walked and precomputed values: altitude 9000 and G
            // 7 from stats beat 5000 and 3 from the samples.
            Assert.Equal(9000, session.MaxAltitude);
            Assert.Equal(500, session.MaxSpeed, 9);
            Assert.Equal(0.6, session.MaxMach);
            Assert.Equal(7, session.MaxG);
        }

        [Fact]
        public void SideTotalsFollowTheSourceRules()
        {
            var vessels = new List<VesselInfo>
            {
                new VesselInfo { Id = "a", Side = "blue" },
                new VesselInfo { Id = "b", Side = "red" },
                new VesselInfo { Id = "c" },
                new VesselInfo { Id = "d", Side = "green" }
            };
            var events = new List<KerbTacEvent>
            {
                new KerbTacEvent { Type = "weapon_release", VesselId = "a" },
                new KerbTacEvent { Type = "weapon_release", VesselId = "c" },
                new KerbTacEvent { Type = "weapon_release", SourceId = "stranger" },
                new KerbTacEvent { Type = "hit", VesselId = "a" },
                new KerbTacEvent { Type = "hit", SourceId = "c" },
                new KerbTacEvent { Type = "kill", SourceId = "b" },
                new KerbTacEvent { Type = "Kill", SourceId = "b" }
            };

            // A weapon_release counts for its shooter, while a hit counts only through SourceId,
            // so a's hit under VesselId gives a no hit and c's counts; the kill typed Kill with a
            // capital K adds nothing, so b has one.
            SummaryInfo summary = SummaryBuilder.Build(null, vessels, events, null);

            Assert.Equal(new[] { 1, 0, 0 }, Counts(summary.Vessels[0]));
            Assert.Equal(new[] { 0, 0, 1 }, Counts(summary.Vessels[1]));
            Assert.Equal(new[] { 1, 1, 0 }, Counts(summary.Vessels[2]));
            // A vessel with no Side and an unknown source both fall under neutral, so c's shot and
            // the stranger's make 2; green appears with zeros because d has no events.
            Assert.Equal(new[] { "blue", "green", "neutral", "red" }, Sorted(summary.Sides.Keys));
            Assert.Equal(new[] { 1, 0, 0 }, Counts(summary.Sides["blue"]));
            Assert.Equal(new[] { 0, 0, 1 }, Counts(summary.Sides["red"]));
            Assert.Equal(new[] { 2, 0, 0 }, Counts(summary.Sides["neutral"]));
            Assert.Equal(new[] { 0, 0, 0 }, Counts(summary.Sides["green"]));
        }

        private static int[] Counts(SummaryVessel v) { return new[] { v.Shots, v.Hits, v.Kills }; }

        private static int[] Counts(SummarySide s) { return new[] { s.Shots, s.Hits, s.Kills }; }

        private static string[] Sorted(IEnumerable<string> keys)
        {
            var list = new List<string>(keys);
            // An ordinal sort fixes the key order regardless of dictionary order or culture.
            list.Sort(StringComparer.Ordinal);
            return list.ToArray();
        }
    }
}
