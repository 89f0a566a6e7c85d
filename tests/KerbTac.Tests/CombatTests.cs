/*
 * Runs scripted engagements through StandInGame frame by frame, with the CombatAddon assembly
 * either registered with AddonLoader or not. Each test then reads the saved archive's events,
 * actors, effects, locks, manifest and summary as JSON. Engage builds the two-craft fight shared
 * by three tests. Prepare, Fighter, Craft, Begin, Frames and End share the setup and the start and
 * stop of recording. Of pulls events by type and Text joins fields for compact comparisons.
 * Registration is global, so every test that registers the assembly unregisters it in finally, and
 * the test without the add-on unregisters it first.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using CombatAddon;
using KerbTac.Recorder;
using Xunit;

namespace KerbTac.Tests
{
    /// <summary>
    /// Combat recorded through the stand-in game with the combat add-on's stand-in installed, and
    /// the same flight without it; then the rules by which attacks are credited and settings gate
    /// what is written.
    /// </summary>
    public class CombatTests
    {
        /// <summary>
        /// The assembly that holds ModuleWeapon. Registering or unregistering it switches combat
        /// support on or off.
        /// </summary>
        private static readonly Assembly Addon = typeof(ModuleWeapon).Assembly;
        /// <summary>
        /// Every combat event type, used to prove that none appears when the add-on is absent.
        /// </summary>
        private static readonly string[] CombatTypes =
        {
            "gunfire", "flare", "chaff", "countermeasure", "target_lock", "weapon_release", "hit",
            "proximity_detonation", "miss", "kill", "team_change",
        };

        /// <summary>
        /// A of team A guns B down to a missile: B drops flares and chaff, A's radar locks B, the
        /// missile flies and explodes at B, B's hitpoints fall to 0 and B is destroyed.
        /// </summary>
        [Fact]
        public void CombatRunWritesTheCombatSectionsAndEvents()
        {
            AddonLoader.Register(Addon);
            try
            {
                using (StandInGame game = new StandInGame())
                {
                    Fight fight = Engage(game);
                    // Ids are compared as strings because the archive stores id.ToString().
                    string archive = fight.Archive, a = fight.A.id.ToString(), b = fight.B.id.ToString();
                    string missile = fight.Missile.id.ToString();
                    Assert.Contains("BDA: active", fight.Window);

                    // Flares and chaff are credited to B and everything else to A. Every type here
                    // except target_lock carries a weapon key.
                    foreach (string type in new[] { "gunfire", "flare", "chaff", "target_lock", "weapon_release", "hit", "kill" })
                        foreach (JsonElement evt in Of(archive, type))
                        {
                            Assert.Equal(type == "flare" || type == "chaff" ? b : a, evt.GetProperty("source").GetString());
                            Assert.Equal(type != "target_lock", evt.TryGetProperty("weapon", out _));
                        }
                    Assert.Equal("ballistic " + b, Text(Assert.Single(Of(archive, "gunfire")), "weapon", "target"));
                    // Flares are dropped three times and chaff twice, yet each yields a single
                    // event carrying the counts 3 and 2.
                    Assert.Equal("3 2", Text(Assert.Single(Of(archive, "flare")).GetProperty("data"), "count") + " "
                        + Text(Assert.Single(Of(archive, "chaff")).GetProperty("data"), "count"));
                    JsonElement targetLock = Assert.Single(Of(archive, "target_lock"));
                    Assert.Equal(b + " stt", Text(targetLock, "target") + " " + Text(targetLock.GetProperty("data"), "mode"));
                    JsonElement release = Assert.Single(Of(archive, "weapon_release"));
                    Assert.Equal(b + " " + missile, Text(release, "target") + " " + Text(release.GetProperty("data"), "actorId"));
                    // The missile's detonation at B, then B's two health drops, all from A's missile.
                    JsonElement[] hits = Of(archive, "hit");
                    // The detonation plus B's two drops, from 100 to 40 and from 40 to 0
                    // hitpoints. With 100 maximum these give damages of 0.6 and 0.4.
                    Assert.Equal(3, hits.Length);
                    Assert.All(hits, hit => Assert.Equal("AIM-9", hit.GetProperty("weapon").GetString()));
                    Assert.Equal("Kerbin", hits[0].GetProperty("body").GetString());
                    Assert.Equal(new[] { 0.6, 0.4 }, hits.Skip(1).Select(h => Math.Round(h.GetProperty("damage").GetDouble(), 3)));
                    Assert.Equal(b + " AIM-9", Text(Assert.Single(Of(archive, "kill")), "vessel", "weapon"));
                    // The missile exploded at B, so it records neither a miss nor a proximity
                    // detonation.
                    Assert.Empty(Of(archive, "miss").Concat(Of(archive, "proximity_detonation")));

                    JsonElement actor = Assert.Single(StandInGame.Json(archive, "actors.json").GetProperty("actors").EnumerateArray());
                    Assert.Equal(missile, actor.GetProperty("id").GetString());
                    Assert.Equal(a + " " + b + " AIM-9 weapon/missile blue", Text(actor, "parent", "target", "weapon", "kind", "side"));
                    JsonElement alts = actor.GetProperty("samples").GetProperty("alt");
                    // The missile is added at frame 175, climbs 3.95 m a frame until 275, and is
                    // removed at 285. That is 100 × 3.95 = 395 m of climb, hence more than 300.
                    Assert.InRange(alts.GetArrayLength(), 18, 22);
                    Assert.True(alts[alts.GetArrayLength() - 1].GetDouble() > alts[0].GetDouble() + 300.0);
                    JsonElement radarLock = Assert.Single(StandInGame.Json(archive, "locks.json").GetProperty("locks").EnumerateArray());
                    Assert.Equal(a + " " + b, Text(radarLock, "source", "target"));
                    // The lock runs from frame 25 to 150, which is 125 frames and 2.5 s, so each
                    // frame is 0.02 s.
                    Assert.Equal(2.5, radarLock.GetProperty("endUt").GetDouble() - radarLock.GetProperty("startUt").GetDouble(), 1);
                    JsonElement[] effects = StandInGame.Json(archive, "effects.json").GetProperty("effects").EnumerateArray().ToArray();
                    // One effect per drop, in frame order: flare at 100, chaff at 105, flare at
                    // 110, chaff at 115, flare at 120.
                    Assert.Equal(new[] { "flare", "chaff", "flare", "chaff", "flare" }, effects.Select(e => e.GetProperty("kind").GetString()));
                    Assert.All(effects, e => Assert.Equal(b, e.GetProperty("source").GetString()));

                    JsonElement manifest = StandInGame.Json(archive, "manifest.json");
                    Assert.Equal("actors.json effects.json locks.json", Text(manifest, "actors", "effects", "locks"));
                    JsonElement[] vessels = manifest.GetProperty("vessels").EnumerateArray().ToArray();
                    // Only A and B are listed; the missile appears as an actor, not a vessel.
                    Assert.Equal(new[] { a, b }, vessels.Select(v => v.GetProperty("id").GetString()));
                    Assert.Equal(new[] { "A blue", "B red" }, vessels.Select(v => Text(v, "team", "side")));
                    // A was set to 90 of 100 hitpoints, which gives 0.9.
                    Assert.Equal(0.9, vessels[0].GetProperty("health").GetDouble(), 3);
                    Assert.Equal(0.0, vessels[1].GetProperty("health").GetDouble());
                    Assert.Equal("AIM-9", vessels[0].GetProperty("loadout")[0].GetString());
                    // missileRangeM is the rail's engageRangeMax of 8000. B's
                    // radarMaxDistanceDetect of 10 comes back as 10000.
                    Assert.Equal(8000.0, vessels[0].GetProperty("threat").GetProperty("missileRangeM").GetDouble());
                    Assert.Equal(10000.0, vessels[1].GetProperty("threat").GetProperty("radarRangeM").GetDouble());

                    JsonElement summary = StandInGame.Json(archive, "summary.json");
                    Assert.Equal(new[] { a, b }, summary.GetProperty("vessels").EnumerateArray().Select(v => v.GetProperty("id").GetString()));
                    // A has one shot, three hits and one kill, the same totals as side blue; red
                    // has none.
                    Assert.Equal("1 3 1", Text(summary.GetProperty("vessels")[0], "shots", "hits", "kills"));
                    Assert.Equal("1 3 1", Text(summary.GetProperty("sides").GetProperty("blue"), "shots", "hits", "kills"));
                    Assert.Equal("0 0 0", Text(summary.GetProperty("sides").GetProperty("red"), "shots", "hits", "kills"));
                }
            }
            finally
            {
                AddonLoader.Unregister(Addon);
            }
        }

        /// <summary>
        /// Without the add-on the same flight records both craft plainly: no combat sections or
        /// events, no team or side, and the window says the add-on is absent.
        /// </summary>
        [Fact]
        public void WithoutTheAddonTheFlightIsRecordedWithoutCombat()
        {
            // Unregistering here guards against a registration left behind by another test.
            AddonLoader.Unregister(Addon);
            using (StandInGame game = new StandInGame())
            {
                Fight fight = Engage(game);
                Assert.Contains("BDA: absent", fight.Window);
                Assert.Equal(RecorderState.Idle, game.Session.State);

                string archive = fight.Archive;
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                    Assert.DoesNotContain(zip.Entries, e => e.FullName == "actors.json" || e.FullName == "effects.json" || e.FullName == "locks.json");
                JsonElement manifest = StandInGame.Json(archive, "manifest.json");
                Assert.False(manifest.TryGetProperty("actors", out _) || manifest.TryGetProperty("effects", out _) || manifest.TryGetProperty("locks", out _));
                JsonElement[] vessels = manifest.GetProperty("vessels").EnumerateArray().ToArray();
                Assert.Equal(new[] { fight.A.id.ToString(), fight.B.id.ToString() }, vessels.Select(v => v.GetProperty("id").GetString()));
                Assert.All(vessels, v => Assert.Equal(JsonValueKind.Null, v.GetProperty("team").ValueKind));
                Assert.All(vessels, v => Assert.False(v.TryGetProperty("side", out _) || v.TryGetProperty("health", out _)));
                Assert.Empty(StandInGame.Events(archive).Intersect(CombatTypes));
                // B's removal at frame 375 still appears, as a plain destruction without a kill.
                Assert.Contains("destroyed:vessel_destroyed", StandInGame.Events(archive));
                Assert.All(StandInGame.Json(archive, "summary.json").GetProperty("sides").EnumerateObject(),
                    side => Assert.Equal("0 0 0", Text(side.Value, "shots", "hits", "kills")));
            }
        }

        /// <summary>
        /// Damage and the kill go to the last craft that engaged the target, with its weapon, and
        /// not to a climbing craft that drops a flare after; gunfire and the flare are placed where
        /// they happened. A craft damaged and destroyed with no attacker gets hits without a source
        /// and no kill, and its change of team is an event.
        /// </summary>
        [Fact]
        public void AttacksAreCreditedToTheLastAttackerAndTeamChangesNoted()
        {
            AddonLoader.Register(Addon);
            try
            {
                using (StandInGame game = new StandInGame())
                {
                    Prepare(game);
                    // B and D are on team B, at 1400 and 2000 m. A and C on team A both guard B,
                    // and only A has flares.
                    Vessel b = Fighter(game, "Bandit", "B", 1400.0);
                    Vessel d = Fighter(game, "Drone", "B", 2000.0);
                    CMDropper flares = new CMDropper { countermeasureType = "flare", cmCount = 10, ejectVelocity = 30f };
                    Vessel a = Fighter(game, "Falcon", "A", 1000.0, new ModuleWeapon { weaponType = "ballistic", roundsPerMinute = 3000f, RoundsRemaining = 500 }, flares);
                    Vessel c = Fighter(game, "Kestrel", "A", 1200.0, new ModuleWeapon { weaponType = "laser", roundsPerMinute = 3000f, RoundsRemaining = 500 });
                    Module<MissileFire>(a).guardTarget = b;
                    Module<MissileFire>(c).guardTarget = b;
                    Begin(game, a);
                    // A climbs 1 m a frame. A fires at frames 25 to 39 and C at 75 to 89, then A
                    // drops a flare at 95, which must not take the credit. D changes team at 100,
                    // B and D are halved at 150, and both are removed at 200.
                    Frames(250, i =>
                    {
                        a.altitude = 1000.0 + i;
                        if (i == 95)
                            flares.cmCount--;
                        if (i >= 25 && i < 40)
                            Fire(Module<ModuleWeapon>(a));
                        if (i >= 75 && i < 90)
                            Fire(Module<ModuleWeapon>(c));
                        if (i == 100)
                            Module<MissileFire>(d).teamString = "Red team";
                        if (i == 150)
                        {
                            Module<HitpointTracker>(b).Hitpoints = 50f;
                            Module<HitpointTracker>(d).Hitpoints = 50f;
                        }
                        if (i == 200)
                        {
                            FlightGlobals.RemoveVessel(b);
                            FlightGlobals.RemoveVessel(d);
                        }
                    });
                    string archive = End(game);

                    string bId = b.id.ToString(), dId = d.id.ToString(), cId = c.id.ToString();
                    JsonElement[] hits = Of(archive, "hit");
                    // One hit each on B and D. OrderBy puts B first because false sorts before
                    // true.
                    Assert.Equal(new[] { bId, dId }, hits.Select(h => h.GetProperty("vessel").GetString()).OrderBy(id => id == dId));
                    JsonElement bHit = hits.Single(h => h.GetProperty("vessel").GetString() == bId);
                    Assert.Equal(cId + " laser", Text(bHit, "source", "weapon"));
                    // A's first round is at frame 25, altitude 1025; the range allows a frame
                    // either way.
                    Assert.InRange(Assert.Single(Of(archive, "gunfire").Where(g => Text(g, "source") == a.id.ToString())).GetProperty("alt").GetDouble(), 1025.0, 1027.0);
                    // The flare drop at frame 95 is placed at A's altitude then, 1000 + 95.
                    Assert.Equal(1095.0, Assert.Single(Of(archive, "flare")).GetProperty("alt").GetDouble(), 6);
                    // D had no attacker, so its hit has no source key at all rather than a null.
                    Assert.False(hits.Single(h => h.GetProperty("vessel").GetString() == dId).TryGetProperty("source", out _));
                    JsonElement kill = Assert.Single(Of(archive, "kill"));
                    Assert.Equal(bId + " " + cId + " laser", Text(kill, "vessel", "source", "weapon"));
                    // Both removals count as destructions, but only B, which had an attacker, has
                    // a kill.
                    Assert.Equal(2, StandInGame.Events(archive).Count(e => e == "destroyed:vessel_destroyed"));
                    JsonElement change = Assert.Single(Of(archive, "team_change"));
                    // D's team changed from "B" to "Red team".
                    Assert.Equal(dId + " B>Red team", Text(change, "vessel") + " " + Text(change.GetProperty("data"), "from") + ">" + Text(change.GetProperty("data"), "to"));
                }
            }
            finally
            {
                AddonLoader.Unregister(Addon);
            }
        }

        /// <summary>
        /// RecordGunfire off drops the gunfire events and keeps countermeasures; RecordCombatDetail
        /// off drops the chaff and flare events and the effects and keeps gunfire.
        /// </summary>
        [Fact]
        public void GunfireAndCombatDetailSettingsGateTheirRecords()
        {
            AddonLoader.Register(Addon);
            try
            {
                using (StandInGame game = new StandInGame())
                {
                    // Both runs use the same game. Engage calls Prepare, which clears the first
                    // run's craft.
                    game.Addon.Settings.RecordGunfire = false;
                    string noGunfire = Engage(game).Archive;
                    Assert.Empty(Of(noGunfire, "gunfire"));
                    Assert.Single(Of(noGunfire, "flare"));
                    Assert.Single(Of(noGunfire, "chaff"));
                    // With gunfire off, all five countermeasure effects are still written.
                    Assert.Equal(5, StandInGame.Json(noGunfire, "effects.json").GetProperty("effects").GetArrayLength());

                    game.Addon.Settings.RecordGunfire = true;
                    game.Addon.Settings.RecordCombatDetail = false;
                    string noDetail = Engage(game).Archive;
                    Assert.Single(Of(noDetail, "gunfire"));
                    Assert.Empty(Of(noDetail, "flare").Concat(Of(noDetail, "chaff")).Concat(Of(noDetail, "countermeasure")));
                    Assert.False(StandInGame.Json(noDetail, "manifest.json").TryGetProperty("effects", out _));
                }
            }
            finally
            {
                AddonLoader.Unregister(Addon);
            }
        }

        private sealed class Fight
        {
            public Vessel A;
            public Vessel B;
            public Vessel Missile;
            public string Window;
            public string Archive;
        }

        /// <summary>
        /// A (radar, gun, missile rail) engages B (flares, chaff, radar) 400 m above it over eight
        /// seconds of play, as the add-on would set its modules; then the recording is saved.
        /// </summary>
        private static Fight Engage(StandInGame game)
        {
            // Over 400 frames, or 8 s: A locks B at frame 25 and unlocks it at 150, and the gun
            // fires at 50 to 74. Flares drop at 100, 110 and 120 and chaff at 105 and 115. The
            // missile flies from 175 and explodes at 275. B falls to 40 at 300 and 0 at 350, and
            // is removed at 375.
            Prepare(game);
            MissileLauncher rail = new MissileLauncher { shortName = "AIM-9", engageRangeMax = 8000f };
            VesselRadarData radar = new VesselRadarData();
            ModuleWeapon gun = new ModuleWeapon { weaponType = "ballistic", ammoName = "20x102Ammo", roundsPerMinute = 3000f, RoundsRemaining = 500 };
            CMDropper flares = new CMDropper { countermeasureType = "flare", cmCount = 10, ejectVelocity = 30f };
            CMDropper chaff = new CMDropper { countermeasureType = "chaff", cmCount = 10, ejectVelocity = 30f };
            Fight fight = new Fight();
            fight.A = Fighter(game, "Falcon", "A", 1000.0, rail, radar, gun,
                new ModuleRadar { radarMaxDistanceDetect = 20f, canScan = true, canLock = true });
            fight.B = Fighter(game, "Bandit", "B", 1400.0, flares, chaff, new ModuleRadar { radarMaxDistanceDetect = 10f, canScan = true });
            // Setting the current missile is what puts AIM-9 in A's loadout.
            Module<MissileFire>(fight.A).CurrentMissile = rail;
            Module<HitpointTracker>(fight.A).Hitpoints = 90f;
            MissileLauncher missile = new MissileLauncher
            {
                SourceVessel = fight.A, TargetVessel = fight.B, shortName = "AIM-9", weaponClass = WeaponClasses.Missile,
            };
            // The missile craft is built now but enters the world only at frame 175.
            fight.Missile = Craft(game, "AIM-9 Missile", VesselType.Unknown, 1000.0, missile);
            Begin(game, fight.A);
            // The window text is taken right after recording starts.
            fight.Window = game.Window;
            Frames(400, i =>
            {
                if (i == 25 || i == 150)
                {
                    // Frame 25 sets the lock on B. Frame 150 clears both the flag and the target
                    // data.
                    radar.locked = i == 25;
                    radar.lockedTargetData = i == 25 ? new TargetSignatureData { vessel = fight.B } : null;
                }
                if (i >= 50 && i < 75)
                    Fire(gun);
                if (i == 100 || i == 110 || i == 120)
                    flares.cmCount--;
                if (i == 105 || i == 115)
                    chaff.cmCount--;
                if (i == 175)
                    FlightGlobals.AddVessel(fight.Missile);
                if (i > 175 && i <= 275)
                    fight.Missile.altitude = 1000.0 + (i - 175) * 3.95;
                // Set on every frame, so the missile reads as unexploded until frame 275 and
                // exploded from then on.
                missile.HasExploded = i >= 275;
                if (i == 285)
                    FlightGlobals.RemoveVessel(fight.Missile);
                if (i == 300 || i == 350)
                    Module<HitpointTracker>(fight.B).Hitpoints = i == 300 ? 40f : 0f;
                if (i == 375)
                    FlightGlobals.RemoveVessel(fight.B);
            });
            fight.Archive = End(game);
            return fight;
        }

        /// <summary>Clears the craft of an earlier flight and leaves starting to the test.</summary>
        private static void Prepare(StandInGame game)
        {
            // With auto-start off, recording begins only through Begin's click.
            game.Addon.Settings.AutoStart = false;
            // ToArray copies the list because RemoveVessel changes it during the loop.
            foreach (Vessel vessel in FlightGlobals.Vessels.ToArray())
                FlightGlobals.RemoveVessel(vessel);
        }

        /// <summary>A flying craft with fire control of its team, full hitpoints and the given modules.</summary>
        private static Vessel Fighter(StandInGame game, string name, string team, double altitude, params PartModule[] modules)
        {
            // Every fighter carries fire control for its team and 100 of 100 hitpoints ahead of
            // the extra modules.
            Vessel craft = Craft(game, name, VesselType.Plane, altitude, new MissileFire { teamString = team, selectedWeaponsEngageRangeMax = 3000f },
                new HitpointTracker { Hitpoints = 100f, maxHitPoints = 100f });
            foreach (PartModule module in modules)
                craft.parts.Add(NewPart(module));
            FlightGlobals.AddVessel(craft);
            return craft;
        }

        /// <summary>A loaded flying craft above the pad, one part per module, not yet in play.</summary>
        private static Vessel Craft(StandInGame game, string name, VesselType type, double altitude, params PartModule[] modules)
        {
            // All craft share one position and differ only in altitude.
            Vessel craft = new Vessel
            {
                vesselName = name, vesselType = type, situation = Vessel.Situations.FLYING, loaded = true,
                mainBody = game.Kerbin, latitude = -0.0972, longitude = -74.5577, altitude = altitude,
            };
            foreach (PartModule module in modules)
                craft.parts.Add(NewPart(module));
            return craft;
        }

        private static Part NewPart(PartModule module)
        {
            string name = module.GetType().Name;
            Part part = new Part { name = name, partInfo = new AvailablePart { name = name, title = name }, mass = 0.5f };
            part.Modules.Add(module);
            return part;
        }

        private static T Module<T>(Vessel vessel) where T : PartModule
        {
            // Returns the first module of type T across all parts; First throws if the craft has
            // none.
            return vessel.parts.SelectMany(p => p.Modules).OfType<T>().First();
        }

        /// <summary>One round fired now, one fewer left in the magazine.</summary>
        private static void Fire(ModuleWeapon gun)
        {
            // The shot time is the current universal time, narrowed to float.
            gun.timeFired = (float)Planetarium.GetUniversalTime();
            gun.RoundsRemaining--;
        }

        private static void Begin(StandInGame game, Vessel active)
        {
            // The active vessel is set before Start is clicked, and recording must have begun by
            // the time the click returns.
            FlightGlobals.SetActiveVessel(active);
            game.Click("Start");
            Assert.Equal(RecorderState.Recording, game.Session.State);
        }

        private static void Frames(int count, Action<int> each)
        {
            for (int i = 0; i < count; i++)
            {
                // The callback runs before the frame, so a change made at step i is seen in frame
                // i.
                each(i);
                UnityEngine.EngineLoop.Frame();
            }
        }

        private static string End(StandInGame game)
        {
            game.Click("Stop");
            // The path is read only after the save has finished and the session is back to Idle.
            game.WaitForSave();
            Assert.Equal(RecorderState.Idle, game.Session.State);
            return game.Session.LastFilePath;
        }

        /// <summary>The named members' values, space-separated, to compare several at once.</summary>
        private static string Text(JsonElement element, params string[] names)
        {
            // ToString yields a string's value or a number's raw text.
            return string.Join(" ", names.Select(name => element.GetProperty(name).ToString()));
        }

        private static JsonElement[] Of(string archive, string type)
        {
            // Re-reads events.json on every call and keeps events of the given type in file order.
            return StandInGame.Json(archive, "events.json").EnumerateArray()
                .Where(e => e.GetProperty("type").GetString() == type).ToArray();
        }
    }
}
