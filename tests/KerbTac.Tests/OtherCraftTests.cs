using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using KerbTac.Core;
using Xunit;

namespace KerbTac.Tests
{
    /// <summary>Craft beside the active one, recorded through the stand-in game, then the tracking rules.</summary>
    public class OtherCraftTests
    {
        /// <summary>
        /// A loaded craft nearby, an unloaded one landed 300 km away, one in orbit overhead and one
        /// landed 900 km away, with the range at 500 km: the first three get tracks, the landed one a
        /// single static sample however long the flight, the orbiting one its orbit and positions
        /// every 10 s; the fourth is left out, as is one 50 km over the Mun, 12,000 km away.
        /// </summary>
        [Fact]
        public void CraftWithinTheRangeAreRecorded()
        {
            using (StandInGame game = new StandInGame())
            {
                Vessel[] craft = Neighbourhood(game);
                CelestialBody mun = new CelestialBody { bodyName = "Mun", name = "Mun", Radius = 200000.0, gravParameter = 6.5138e10,
                    orbit = new Orbit(0.0, 0.0, 12000000.0, 0.0, 0.0, 0.0, 0.0, game.Kerbin) };
                FlightGlobals.Bodies.Add(mun);
                Vessel munStation = game.AddCraft("Mun Station", VesselType.Station);
                munStation.mainBody = mun;
                munStation.orbit = new Orbit(0.0, 0.0, 250000.0, 0.0, 0.0, 0.0, 0.0, mun);
                munStation.situation = Vessel.Situations.ORBITING;
                munStation.loaded = false;
                game.Addon.Settings.UnloadedRangeKm = 500;
                string archive = CraftArchive.Record(game, 21.0);

                Assert.NotNull(CraftArchive.Listed(archive, craft[0]));
                Assert.NotNull(CraftArchive.Listed(archive, craft[1]));
                Assert.NotNull(CraftArchive.Listed(archive, craft[2]));
                Assert.Null(CraftArchive.Listed(archive, craft[3]));
                Assert.Null(CraftArchive.Listed(archive, munStation));
                Assert.InRange(CraftArchive.Times(archive, craft[0], "loaded").Count, 205, 211);

                JsonElement outpost = CraftArchive.Segments(archive, craft[1]).Single();
                Assert.Equal("static", outpost.GetProperty("kind").GetString());
                Assert.Equal(1, outpost.GetProperty("samples").GetProperty("t").GetArrayLength());

                List<JsonElement> segments = CraftArchive.Segments(archive, craft[2]);
                JsonElement orbit = segments.Single(s => s.GetProperty("kind").GetString() == "orbit");
                Assert.False(orbit.TryGetProperty("samples", out _));
                JsonElement elements = orbit.GetProperty("orbit");
                Assert.Equal(700000.0, elements.GetProperty("semiMajorAxis").GetDouble());
                Assert.Equal(0.0, elements.GetProperty("eccentricity").GetDouble());
                Assert.True(elements.TryGetProperty("bfRotation", out _));
                List<double> positions = CraftArchive.Times(archive, craft[2], "unloaded");
                Assert.Equal(3, positions.Count);
                Assert.Equal(10.0, positions[1] - positions[0], 6);
                Assert.Equal(10.0, positions[2] - positions[1], 6);
            }
        }

        /// <summary>With the range at "Only loaded", of the same craft only the loaded one is added.</summary>
        [Fact]
        public void OnlyLoadedRecordsLoadedCraftOnly()
        {
            using (StandInGame game = new StandInGame())
            {
                Vessel[] craft = Neighbourhood(game);
                game.Addon.Settings.UnloadedRangeKm = 0;
                string archive = CraftArchive.Record(game, 2.0);

                JsonElement vessels = StandInGame.Json(archive, "manifest.json").GetProperty("vessels");
                Assert.Equal(new[] { game.Craft.id.ToString(), craft[0].id.ToString() },
                    vessels.EnumerateArray().Select(v => v.GetProperty("id").GetString()));
            }
        }

        /// <summary>
        /// After a switch to a loaded rover, the rover is recorded as the active craft and the
        /// previous craft goes on as a loaded one; the manifest describes both from their parts.
        /// </summary>
        [Fact]
        public void SwitchOfTheActiveCraftKeepsBothTracks()
        {
            using (StandInGame game = new StandInGame())
            {
                Vessel rover = game.AddCraft("Rover", VesselType.Rover);
                rover.parts[0].protoModuleCrew.Add(new ProtoCrewMember { name = "Jebediah" });
                CraftArchive.PlaceAway(game, rover, 0.2);
                double switchUt = 0.0;
                string archive = CraftArchive.Record(game, 4.0, frame =>
                {
                    if (frame != 100)
                        return;
                    switchUt = Planetarium.GetUniversalTime();
                    FlightGlobals.SetActiveVessel(rover);
                });

                Assert.Equal("Rover", game.Session.VesselName);
                Assert.InRange(CraftArchive.Times(archive, game.Craft, null).Count(t => t > switchUt), 18, 21);
                List<double> roverTimes = CraftArchive.Times(archive, rover, null);
                Assert.InRange(roverTimes.Count(t => t <= switchUt), 18, 21);
                Assert.InRange(roverTimes.Count(t => t > switchUt), 18, 21);
                Assert.Equal("Ship|Kerbin|sea/ship|space.rocket|4|0|mk1pod", Description(archive, game.Craft));
                Assert.Equal("Rover|Kerbin|ground/vehicle|ground.vehicle|4|1|mk1pod", Description(archive, rover));
            }
        }

        /// <summary>
        /// A tracked craft that drifts to 105% of the range stays tracked, a craft first seen there
        /// is not taken, and past 110% the tracked one is dropped.
        /// </summary>
        [Fact]
        public void TrackedCraftIsHeldToTenPercentPastTheRange()
        {
            using (StandInGame game = new StandInGame())
            {
                Vessel kept = Landed(game, "Kept", 400.0);
                Vessel outside = Landed(game, "Outside", 525.0);
                game.Addon.Settings.UnloadedRangeKm = 500;
                game.Click("Start");
                game.Seconds(0.5);
                Assert.True(game.Session.IsTracking(kept));
                Assert.False(game.Session.IsTracking(outside));

                CraftArchive.PlaceAway(game, kept, 525.0);
                game.Seconds(0.5);
                Assert.True(game.Session.IsTracking(kept));
                Assert.False(game.Session.IsTracking(outside));
                CraftArchive.PlaceAway(game, kept, 560.0);
                game.Seconds(0.5);
                Assert.False(game.Session.IsTracking(kept));
            }
        }

        /// <summary>
        /// Positions come every 0.5 s from the craft left within the last 30 s, then every 10 s; a
        /// craft never active gets them every 10 s throughout.
        /// </summary>
        [Fact]
        public void RecentlyActiveCraftIsSampledEveryHalfSecond()
        {
            using (StandInGame game = new StandInGame())
            {
                Vessel rover = game.AddCraft("Rover", VesselType.Rover);
                CraftArchive.PlaceAway(game, rover, 0.2);
                Vessel station = game.AddCraft("Station", VesselType.Station);
                CraftArchive.PutInOrbit(game, station, 0.0);
                game.Addon.Settings.UnloadedRangeKm = 500;
                double switchUt = 0.0;
                string archive = CraftArchive.Record(game, 46.0, frame =>
                {
                    if (frame != 50)
                        return;
                    switchUt = Planetarium.GetUniversalTime();
                    FlightGlobals.SetActiveVessel(rover);
                    CraftArchive.PutInOrbit(game, game.Craft, -10.0);
                });

                List<double> left = CraftArchive.Times(archive, game.Craft, "unloaded");
                double[] gaps = Gaps(left);
                Assert.All(gaps.Take(gaps.Length - 1), gap => Assert.Equal(0.5, gap, 6));
                Assert.Equal(10.0, gaps.Last(), 6);
                Assert.InRange(left[left.Count - 2] - switchUt, 29.5, 30.0);
                Assert.All(Gaps(CraftArchive.Times(archive, station, "unloaded")), gap => Assert.Equal(10.0, gap, 6));
            }
        }

        /// <summary>
        /// Debris, flags and kerbals on EVA are left out, unloaded or loaded, present from the start
        /// or appearing beside the craft with no separation.
        /// </summary>
        [Fact]
        public void IgnoredTypesAreNotRecorded()
        {
            using (StandInGame game = new StandInGame())
            {
                Landed(game, "Junk", 100.0).vesselType = VesselType.Debris;
                CraftArchive.PlaceAway(game, game.AddCraft("Flag", VesselType.Flag), 0.1);
                game.Addon.Settings.UnloadedRangeKm = 500;
                string archive = CraftArchive.Record(game, 3.0, frame =>
                {
                    if (frame == 50)
                        game.AddCraft("Bill Kerman", VesselType.EVA);
                });

                JsonElement vessels = StandInGame.Json(archive, "manifest.json").GetProperty("vessels");
                Assert.Equal(new[] { "Hopper" }, vessels.EnumerateArray().Select(v => v.GetProperty("name").GetString()));
            }
        }

        /// <summary>
        /// With the smallest ring (50 samples), an unloaded craft closing in keeps 50 samples: each
        /// new one drops the farthest retained one, which is the oldest after the kept first.
        /// </summary>
        [Fact]
        public void FullUnloadedTrackDropsItsFarthestSample()
        {
            using (StandInGame game = new StandInGame())
            {
                Vessel rover = game.AddCraft("Rover", VesselType.Rover);
                CraftArchive.PlaceAway(game, rover, 0.2);
                game.Addon.Settings.UnloadedRangeKm = 500;
                game.Addon.Settings.SampleRateHz = 1;
                game.Addon.Settings.RingBufferSeconds = 1;
                double switchUt = 0.0;
                string archive = CraftArchive.Record(game, 32.0, frame =>
                {
                    if (frame != 25)
                        return;
                    switchUt = Planetarium.GetUniversalTime();
                    FlightGlobals.SetActiveVessel(rover);
                    CraftArchive.PutInOrbit(game, game.Craft, -20.0);
                });

                List<double> times = CraftArchive.Times(archive, game.Craft, "unloaded");
                Assert.Equal(50, times.Count);
                double[] gaps = Gaps(times);
                Assert.InRange(gaps[0], 5.0, 6.0);
                Assert.All(gaps.Skip(1), gap => Assert.Equal(0.5, gap, 6));
                Assert.InRange(times.Last() - switchUt, 29.5, 30.0);
            }
        }

        /// <summary>
        /// Under time warp the active craft passes from Kerbin's sphere of influence to the Mun's:
        /// its positions there lie where its new orbit puts it, in one segment.
        /// </summary>
        [Fact]
        public void PositionsAfterAnSoiChangeUnderWarpFollowTheNewOrbit()
        {
            using (StandInGame game = new StandInGame())
            {
                CelestialBody mun = new CelestialBody { bodyName = "Mun", name = "Mun", Radius = 200000.0, gravParameter = 6.5138e10, rotationPeriod = 138984.4 };
                FlightGlobals.Bodies.Add(mun);
                CraftArchive.PutInOrbit(game, game.Craft, 0.0);
                game.Craft.loaded = game.Craft.packed = true;
                string archive = CraftArchive.Record(game, 2.0, frame =>
                {
                    TimeWarp.CurrentRate = frame < 2 ? 1f : 50f;
                    if (frame != 50)
                        return;
                    game.Craft.mainBody = mun;
                    game.Craft.orbit = new Orbit(0.0, 0.0, 250000.0, 0.0, 0.0, 0.0, Planetarium.GetUniversalTime(), mun);
                    GameEvents.onVesselSOIChanged.Fire(new GameEvents.HostedFromToAction<Vessel, CelestialBody>(game.Craft, game.Kerbin, mun));
                });

                JsonElement onMun = CraftArchive.Segments(archive, game.Craft).Single(s => s.GetProperty("body").GetString() + s.GetProperty("kind").GetString() == "Munflight");
                JsonElement samples = onMun.GetProperty("samples");
                Vessel expected = new Vessel { mainBody = mun, orbit = game.Craft.orbit };
                Assert.InRange(samples.GetProperty("t").GetArrayLength(), 90, 110);
                for (int i = 0; i < samples.GetProperty("t").GetArrayLength(); i++)
                {
                    expected.UpdatePosition(samples.GetProperty("t")[i].GetDouble());
                    Assert.Equal(expected.longitude, samples.GetProperty("lon")[i].GetDouble(), 2);
                }
            }
        }

        /// <summary>A loaded craft 1 km away, unloaded ones landed 300 km and 900 km away, and one in orbit overhead.</summary>
        private static Vessel[] Neighbourhood(StandInGame game)
        {
            Vessel neighbour = game.AddCraft("Neighbour", VesselType.Ship);
            CraftArchive.PlaceAway(game, neighbour, 1.0);
            Vessel station = game.AddCraft("Station", VesselType.Station);
            CraftArchive.PutInOrbit(game, station, 0.0);
            return new[] { neighbour, Landed(game, "Outpost", 300.0), station, Landed(game, "Far Outpost", 900.0) };
        }

        private static Vessel Landed(StandInGame game, string name, double km)
        {
            Vessel craft = game.AddCraft(name, VesselType.Base);
            craft.loaded = false;
            craft.situation = Vessel.Situations.LANDED;
            craft.landedAt = "";
            CraftArchive.PlaceAway(game, craft, km);
            return craft;
        }

        private static string Description(string archive, Vessel craft)
        {
            JsonElement v = CraftArchive.Listed(archive, craft).Value;
            Assert.Equal(ColorPalette.ForId(craft.id.ToString()), v.GetProperty("color").GetString());
            return string.Join("|", v.GetProperty("type").GetString(), v.GetProperty("body").GetString(),
                v.GetProperty("kind").GetString(), v.GetProperty("modelRole").GetString(), v.GetProperty("partCount").GetInt32(),
                v.GetProperty("crewCount").GetInt32(), v.GetProperty("rootPart").GetString());
        }

        private static double[] Gaps(List<double> times)
        {
            double[] gaps = new double[times.Count - 1];
            for (int i = 1; i < times.Count; i++)
                gaps[i - 1] = times[i] - times[i - 1];
            return gaps;
        }
    }
}
