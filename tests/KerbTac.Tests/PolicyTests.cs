/*
 * Checks the pure policy functions that classify vessels, roles, stages, crashes and parts, pick
 * threat and radar ranges, resolve recording modes, build colors and file names, decide track
 * sampling, and convert between body-fixed and geographic coordinates. Each test calls static
 * functions or small objects with chosen inputs and compares exact outputs, mostly through theory
 * rows. The Has helper turns a comma list of flag names into the booleans the classifiers take, so
 * a row's flag string names the capabilities that are switched on.
 */
using System;
using System.IO;
using KerbTac.Core;
using KerbTac.Core.Sampling;
using Xunit;

namespace KerbTac.Tests
{
    public class PolicyTests
    {
        [Theory]
        [InlineData(" Plane ", "rotor", "air/rotary")]
        [InlineData("SpaceObject", "rotor", "unknown")]
        [InlineData("Unknown", "rotor,wheel", "air/rotary")]
        [InlineData(null, "wheel,lift", "ground/vehicle")]
        [InlineData("Other", "ai", "air/fixedwing")]
        [InlineData("Other", "", "unknown")]
        public void VesselKindFollowsTypeThenCapabilities(string type, string flags, string expected)
        {
            // Flags map in order to rotor, wheel, lift, fc and ai. The padded " Plane " with a
            // rotor gives air/rotary, SpaceObject stays unknown even with a rotor, a rotor beats a
            // wheel, a wheel with lift gives ground/vehicle, ai alone gives air/fixedwing, and no
            // flags give unknown.
            Assert.Equal(expected, VesselKindClassifier.Classify(type, Has(flags, "rotor"), Has(flags, "wheel"),
                Has(flags, "lift"), Has(flags, "fc"), Has(flags, "ai")));
        }

        [Theory]
        [InlineData("Debris", "fairing,stage", null, false, "space.fairing")]
        [InlineData("Ship", "fairing,stage", null, false, "space.stage")]
        [InlineData("Probe", "wheel", null, true, "ground.vehicle")]
        [InlineData("Probe", "rocket,decoupler", "LaunchPad", false, "space.rocket")]
        [InlineData("Plane", "splashed,weapon", null, false, "sea.ship")]
        [InlineData("Lander", "rocket,decoupler", null, false, null)]
        [InlineData("Ship", "rocket", "Launch Pad", false, "space.rocket")]
        [InlineData("Plane", "launcher", null, false, "air.fighter")]
        [InlineData("Rover", "radar,launcher", null, false, "ground.sam")]
        [InlineData("Rover", null, null, false, "ground.vehicle")]
        [InlineData("Other", "rotor,weapon", null, false, "air.support")]
        public void ObjectRoleFollowsTheRuleOrder(string type, string flags, string landedAt, bool onLand, string expected)
        {
            // A null flag string passes null features, which still classifies a Rover as
            // ground.vehicle.
            RoleFeatures features = flags == null ? null : new RoleFeatures
            {
                IsFairing = Has(flags, "fairing"), IsStage = Has(flags, "stage"), HasRadar = Has(flags, "radar"),
                HasLauncher = Has(flags, "launcher"), HasWeapon = Has(flags, "weapon"), HasWheel = Has(flags, "wheel"),
                HasRotor = Has(flags, "rotor"), HasRocketEngine = Has(flags, "rocket"), HasDecoupler = Has(flags, "decoupler"),
                StartedSplashed = Has(flags, "splashed")
            };
            // Fairing beats stage on Debris, but stage wins on Ship; a rocket with a decoupler is
            // space.rocket only when landed at "LaunchPad" or "Launch Pad", otherwise null; a
            // splashed start gives sea.ship even for a Plane; radar with a launcher on a Rover
            // gives ground.sam; a rotor with a weapon gives air.support.
            Assert.Equal(expected, ObjectRoleClassifier.Classify(type, features, landedAt, onLand));
        }

        [Theory]
        [InlineData(true, true, true, true, 0, "payload")]
        [InlineData(true, true, false, false, 0, "fairing")]
        [InlineData(false, true, false, false, 0, "stage.et")]
        [InlineData(false, false, false, false, 0, "stage.booster")]
        [InlineData(false, false, false, false, 1, "stage.upper")]
        public void StageRoleTakesTheFirstMatchingRule(bool fairing, bool tank, bool docked, bool payload, int prior, string expected)
        {
            // Arguments are fairing, tank, docked, payload and a prior count. The payload flag
            // wins over fairing, a tank without fairing gives stage.et, and with nothing set a
            // prior of 0 gives stage.booster and 1 gives stage.upper.
            Assert.Equal(expected, StageRoleAssigner.Assign(fairing, tank, docked, payload, prior));
        }

        [Fact]
        public void CrashSeparationAndSizeRules()
        {
            // With the first flag false the result is impact, with the second false it is
            // destroyed, and both true with 0 give crash.
            Assert.Equal("impact", CrashClassifier.Classify(false, true, 100));
            Assert.Equal("destroyed", CrashClassifier.Classify(true, false, 100));
            Assert.Equal("crash", CrashClassifier.Classify(true, true, 0));

            // Times 3 s apart count as one separation event, while 3.01 s apart do not.
            Assert.True(SeparationHierarchy.IsSameSeparationEvent(13, 10));
            Assert.False(SeparationHierarchy.IsSameSeparationEvent(10, 13.01));
            // Promotion holds for a null first role, matching ids and 4999 against 10000; a
            // non-null first role, differing ids, or 5000 against 10000 each give false.
            Assert.True(SeparationHierarchy.ShouldPromotePayload(null, "stage.upper", "p", "p", 4999, 10000));
            Assert.False(SeparationHierarchy.ShouldPromotePayload(null, "payload", "p", "p", 5000, 10000));
            Assert.False(SeparationHierarchy.ShouldPromotePayload("stage.booster", "payload", "p", "p", 1, 10000));
            Assert.False(SeparationHierarchy.ShouldPromotePayload(null, "payload", "q", "p", 1, 10000));
            // The first flag blocks lineage unless the third one is set.
            Assert.True(StageLineagePolicy.IsEligibleForLineage(false, true, false));
            Assert.False(StageLineagePolicy.IsEligibleForLineage(true, true, false));
            Assert.True(StageLineagePolicy.IsEligibleForLineage(true, true, true));

            // 500 is large by itself, 300 passes only with 3 and both flags set, and 499 fails
            // even with 7 and one flag.
            Assert.True(LargePartPolicy.IsLarge(500, 1, false, false));
            Assert.True(LargePartPolicy.IsLarge(300, 3, true, true));
            Assert.False(LargePartPolicy.IsLarge(499, 7, true, false));
            // For separated parts the last flag alone makes a part large and 2000 with no flags is
            // not large; with the third flag set, 600 passes while 10 does not.
            Assert.False(LargePartPolicy.IsSeparatedPartLarge(2000, 20, false, false, false));
            Assert.True(LargePartPolicy.IsSeparatedPartLarge(1, 1, false, false, true));
            Assert.False(LargePartPolicy.IsSeparatedPartLarge(10, 1, true, false, false));
            Assert.True(LargePartPolicy.IsSeparatedPartLarge(600, 1, true, false, false));
        }

        [Fact]
        public void ModuleSignaturesAndThreatRanges()
        {
            // IsRadar is case-sensitive, yet a decoupler name in mixed case still matches.
            Assert.True(ModuleSignatures.IsRadar("ModuleRadar"));
            Assert.False(ModuleSignatures.IsRadar("moduleradar"));
            Assert.True(ModuleSignatures.IsMissileLauncher("BDModularMissileLauncher"));
            Assert.True(ModuleSignatures.IsDecoupler("ModuleAnchoredDECOUPLER"));
            // The first flag with a range of 0 is enough for an active radar, while no flags fail
            // even at infinite range.
            Assert.True(ModuleSignatures.IsActiveRadar(true, false, 0));
            Assert.False(ModuleSignatures.IsActiveRadar(false, false, double.PositiveInfinity));
            // With a first value of 0 the second, 12, is taken as kilometres and gives 12000 m; a
            // NaN there falls back to the default 5000.
            Assert.Equal(12000, ModuleSignatures.PickRadarRange(0, 12, 5000));
            Assert.Equal(5000, ModuleSignatures.PickRadarRange(0, double.NaN, 5000));
            // The flag chooses between the two missile ranges.
            Assert.Equal(100, ModuleSignatures.PickMissileRange(false, 100, 500));
            Assert.Equal(500, ModuleSignatures.PickMissileRange(true, 100, 500));

            // The threat radius follows the missile range of 8000 rather than the larger radar
            // range of 20000; a NaN radar range gives no ThreatInfo at all.
            ThreatInfo threat = ThreatRanges.From(8000, 20000);
            Assert.Equal(new[] { 8000.0, 20000, 8000 }, new[] { threat.MissileRangeM, threat.RadarRangeM, threat.ThreatRadiusM });
            Assert.Null(ThreatRanges.From(8000, double.NaN));
            // Radar coverage alone has a missile range of 0 and a radius equal to the radar range;
            // an infinite range gives null.
            ThreatInfo radar = ThreatRanges.RadarCoverage(5000);
            Assert.Equal(new[] { 0, 5000.0, 5000 }, new[] { radar.MissileRangeM, radar.RadarRangeM, radar.ThreatRadiusM });
            Assert.Null(ThreatRanges.RadarCoverage(double.PositiveInfinity));
        }

        [Theory]
        [InlineData(" SPACE ", null, "space", "space")]
        [InlineData("Combat", "LaunchPad", "combat", "combat")]
        [InlineData("bogus", "Launch Pad", "auto", "space")]
        [InlineData(null, "Runway", "auto", "combat")]
        public void RecordingModeResolvesAutoByLandingPlace(string setting, string landedAt, string normalized, string resolved)
        {
            // Normalize trims and lower-cases known modes and turns anything else, null included,
            // into auto; Resolve then maps auto to space when landed at "Launch Pad" and to combat
            // on "Runway".
            Assert.Equal(normalized, RecordingModeResolver.Normalize(setting));
            Assert.Equal(resolved, RecordingModeResolver.Resolve(setting, landedAt));
        }

        [Fact]
        public void ColorsAndFileNames()
        {
            // -5 gives the same color as 0, and 12 the same as 2.
            Assert.Equal(ColorPalette.Get(0), ColorPalette.Get(-5));
            Assert.Equal(ColorPalette.Get(2), ColorPalette.Get(12));
            Assert.Equal("#4fc3f7", ColorPalette.ForId(null));
            // A null id and "abc" each get a fixed color; int.MinValue has no positive int
            // counterpart, so the next assert checks that such a hash still lands on slot 8.
            Assert.Equal("#ffd54f", ColorPalette.ForId("abc"));
            // This vessel id hashes to int.MinValue.
            Assert.Equal(ColorPalette.Get(8), ColorPalette.ForId("00000000-0000-0000-0000-00015c33621f"));

            // Characters not allowed in file names become underscores, a name of only spaces and
            // dots falls back to "recording", and a limit of 7 turns "abcdef ghij" into "abcdef"
            // with no trailing space.
            Assert.Equal("My_Ship_", FileNameUtil.Sanitize("My:Ship?"));
            Assert.Equal("recording", FileNameUtil.Sanitize(" ... "));
            Assert.Equal("abcdef", FileNameUtil.Sanitize("abcdef ghij", 7));
            // A null prefix becomes KSP, the slash in the vessel name becomes an underscore, and
            // the UTC time is written as yyyyMMdd-HHmmss; a 26-letter prefix is cut to 24 letters
            // and an empty name becomes vessel.
            Assert.Equal("KSP_F_A-18_20240506-070809.kerbtac", FileNameUtil.BuildRecordingFileName(
                null, "F/A-18", new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc)));
            Assert.StartsWith("abcdefghijklmnopqrstuvwx_vessel_", FileNameUtil.BuildRecordingFileName("abcdefghijklmnopqrstuvwxyz", "", DateTime.UtcNow));

            // A fresh GUID-named folder under the temp path keeps other files out of the
            // uniqueness check, and the finally block deletes it even when an assert fails.
            string dir = Path.Combine(Path.GetTempPath(), "kerbtac-names-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // A free name comes back joined to the folder; once that file exists, _2 goes
                // before the extension.
                Assert.Equal(Path.Combine(dir, "a.kerbtac"), FileNameUtil.EnsureUnique(dir, "a.kerbtac"));
                File.WriteAllText(Path.Combine(dir, "a.kerbtac"), "");
                Assert.Equal(Path.Combine(dir, "a_2.kerbtac"), FileNameUtil.EnsureUnique(dir, "a.kerbtac"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TrackPolicyRangeFilterAndCap()
        {
            // Only the active craft under warp drops to positions, unless the warp is physics warp.
            Assert.Equal(TrackSampleMode.Full, TrackPolicy.Decide(true, false, true, 4, 1e9, 0, false, false, TrackSampleMode.Full, true).Mode);
            // The same active craft without the third flag drops to positions with source
            // "active", and leaving Full starts a new segment.
            TrackDecision warped = TrackPolicy.Decide(true, false, false, 4, 1e9, 0, false, false, TrackSampleMode.Full);
            Assert.Equal(new object[] { TrackSampleMode.Position, "active", true }, new object[] { warped.Mode, warped.Source, warped.StartNewSegment });
            // A loaded craft stays Full, and keeping the previous mode needs no new segment.
            TrackDecision loaded = TrackPolicy.Decide(false, true, true, 4, 1e9, 0, false, false, TrackSampleMode.Full);
            Assert.Equal(new object[] { TrackSampleMode.Full, "loaded", false }, new object[] { loaded.Mode, loaded.Source, loaded.StartNewSegment });
            // An unloaded craft 500001 m away against a 500 km range is not sampled and has no
            // source.
            TrackDecision far = TrackPolicy.Decide(false, false, true, 1, 500001, 500, false, false, TrackSampleMode.Position);
            Assert.Equal(new object[] { TrackSampleMode.None, null, false }, new object[] { far.Mode, far.Source, far.StartNewSegment });
            // With both extra flags set, 550000 m against 500 km is still tracked as Static from
            // unloaded, starting a new segment after None; ShouldTrack puts 550001 m just outside.
            TrackDecision kept = TrackPolicy.Decide(false, false, true, 1, 550000, 500, true, true, TrackSampleMode.None);
            Assert.Equal(new object[] { TrackSampleMode.Static, "unloaded", true }, new object[] { kept.Mode, kept.Source, kept.StartNewSegment });
            Assert.False(UnloadedRange.ShouldTrack(550001, 500, true));
            Assert.Equal(10, TrackPolicy.PositionInterval(false));

            // There are 202 range options; Snap clamps -3 to 0, maps 200000 to 100000, and moves
            // other values onto an option: 50 up to 100, 300 to 500 and 760 to 1000.
            Assert.Equal(202, UnloadedRange.OptionsKm.Count);
            Assert.Equal(new[] { 0, 100, 500, 1000, 100000 }, new[]
            {
                UnloadedRange.Snap(-3), UnloadedRange.Snap(50), UnloadedRange.Snap(300), UnloadedRange.Snap(760), UnloadedRange.Snap(200000)
            });
            // Labels use a thousands separator and the km unit.
            Assert.Equal("1,500 km", UnloadedRange.Label(1500));

            // The type match is case-sensitive, and a null active type is allowed.
            Assert.True(VesselTrackFilter.IsIgnoredType("Debris"));
            Assert.False(VesselTrackFilter.IsIgnoredType("debris"));
            Assert.True(VesselTrackFilter.IsActiveAllowed(null));

            // Ties keep the first index; entries marked not evictable, infinite or NaN distances
            // and entries past the end of the flag array are passed over, and 5 is never chosen
            // against the 6 given last, so the third row finds nothing.
            Assert.Equal(1, TrackCapPolicy.FindFarthestEvictable(new[] { 5.0, 9, 9 }, new[] { true, true, true }, 6));
            Assert.Equal(2, TrackCapPolicy.FindFarthestEvictable(new[] { 5.0, 9, 7, double.PositiveInfinity }, new[] { true, false, true, true }, 6));
            Assert.Equal(-1, TrackCapPolicy.FindFarthestEvictable(new[] { 5.0, double.NaN, 50 }, new[] { true, true }, 6));

            // Sample times 1 s apart need no gap, while 1.01 s apart add one.
            var gaps = new GapDetector();
            Assert.False(gaps.ShouldAddGap(10, 11));
            Assert.True(gaps.ShouldAddGap(10, 11.01));
        }

        [Theory]
        [InlineData(0, 0, 0)]
        [InlineData(45, -120, 1500)]
        [InlineData(-89.5, 179, -200)]
        public void BodyFixedPositionsRoundTrip(double lat, double lon, double alt)
        {
            // Converting to body-fixed coordinates on a radius of 600000 and back returns the same
            // latitude, longitude and altitude, also near the pole, near longitude 180 and below
            // the surface.
            Vec3d p = BodyFixed.FromLatLonAlt(lat, lon, alt, 600000);
            double lat2, lon2, alt2;
            BodyFixed.ToLatLonAlt(p, 600000, out lat2, out lon2, out alt2);
            Assert.Equal(lat, lat2, 9);
            Assert.Equal(lon, lon2, 9);
            Assert.Equal(alt, alt2, 6);

            // A craft at rest has its nose to local north, its top up and a heading of 0.
            Quatd rest = BodyFixed.SurfaceAttitude(lat, lon);
            // A point at zero altitude on a unit radius is the local up direction, onto which the
            // rest attitude must map the craft's +Y.
            Vec3d up = BodyFixed.FromLatLonAlt(lat, lon, 0, 1);
            Assert.Equal(0, rest.Rotate(new Vec3d(0, 1, 0)).AngleDegrees(up), 6);
            // The heading may come back just under 360 instead of 0, so both ends are accepted.
            double heading = rest.HeadingDegrees(lat, lon);
            Assert.True(heading < 1e-6 || heading > 360 - 1e-6, heading.ToString());
        }

        [Fact]
        public void FlightAnglesUseTheCraftFrameAndOrbitVectorsSwapYZ()
        {
            // With no rotation, a velocity along +Z with an equal -Y part gives an angle of attack
            // of 45°.
            Assert.Equal(45, FlightAngles.Compute(new Vec3d(0, -1, 1), Quatd.Identity).Aoa, 9);
            // A quarter turn about +Y puts the nose on world +X and the craft's right on world -Z.
            var quarterTurnY = new Quatd(0, Math.Sin(Math.PI / 4), 0, Math.Cos(Math.PI / 4));
            // The world velocity (1, 0, -1) is half along the nose and half along the right, so
            // all of the angle shows as sideslip and none as attack.
            FlightAngles turned = FlightAngles.Compute(new Vec3d(1, 0, -1), quarterTurnY);
            Assert.Equal(0, turned.Aoa, 9);
            Assert.Equal(45, turned.Aos, 9);
            // With no rotation FromRelative only swaps Y and Z, so (1, 2, 3) becomes (1, 3, 2).
            Vec3d swapped = BodyFixed.FromRelative(new Vec3d(1, 2, 3), Quatd.Identity);
            Assert.Equal(new[] { 1.0, 3, 2 }, new[] { swapped.X, swapped.Y, swapped.Z });
        }

        private static bool Has(string flags, string flag)
        {
            // Exact, case-sensitive match on comma-separated names; null flags give false, and an
            // empty string splits into one empty name that matches no flag.
            return flags != null && Array.IndexOf(flags.Split(','), flag) >= 0;
        }
    }
}
