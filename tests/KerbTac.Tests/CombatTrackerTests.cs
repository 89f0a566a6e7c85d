/*
 * Exercises the combat trackers that turn repeated polls of raw game state into discrete signals:
 * actor spawns and ends, gunfire bursts, countermeasure releases and bursts, health drops,
 * attacker attribution and flight phase events. Each test builds one tracker, feeds it polls with
 * rising times and asserts exactly which signals each poll returns, so the order of calls is part
 * of what is checked. Small helpers at the end build inputs that share one vessel and part, so the
 * trackers treat them as the same source.
 */
using System.Collections.Generic;
using System.Linq;
using KerbTac.Core;
using Xunit;

namespace KerbTac.Tests
{
    public class CombatTrackerTests
    {
        [Fact]
        public void ActorTrackerSpawnsEndsAndNeverRespawns()
        {
            // One tracker keeps state across every poll below, so each later assert depends on
            // what the earlier polls left behind.
            var tracker = new ActorTracker();
            var missile = new ActorInput { ActorId = "m1", ActorClass = BdaActorClass.Missile, Ut = 9.9 };
            var shell = new ActorInput { ActorId = "m2", ActorClass = BdaActorClass.Gun, Body = "Kerbin", Lat = 3 };
            // dud is already missed when first seen, so it spawns and ends within the same poll.
            var dud = new ActorInput { ActorId = "m3", ActorClass = BdaActorClass.Bomb, HasMissed = true };

            ActorPollResult result = tracker.Poll(new[] { missile, shell, dud }, 10);
            Assert.Equal(new[] { "m1", "m2", "m3" }, result.Spawns.Select(s => s.ActorId));
            Assert.Equal("weapon/missile", result.Spawns[0].Kind);
            // The spawn time comes from the input's own Ut of 9.9, not from the poll time of 10.
            Assert.Equal(9.9, result.Spawns[0].Ut);
            Assert.Equal("missed", Assert.Single(result.Ends).Reason);

            missile.HasExploded = true;
            // With both flags set the end reason is "exploded", so an explosion ranks above a
            // miss.
            missile.HasMissed = true;
            result = tracker.Poll(new[] { missile }, 11);
            Assert.Empty(result.Spawns);
            Assert.Equal("exploded", Assert.Single(result.Ends).Reason);

            // Exactly 2 s unseen keeps the actor; a moment more ends it with its last snapshot.
            Assert.Empty(tracker.Poll(null, 12).Ends);
            // The null list at 12 acts as an empty poll; m2, last seen at 10, is 2.01 s unseen at
            // 12.01 and ends with the poll time as Ut and its last latitude of 3.
            ActorEndSignal lost = Assert.Single(tracker.Poll(new ActorInput[0], 12.01).Ends);
            Assert.Equal(new object[] { "m2", "lost", 12.01, 3.0 }, new object[] { lost.ActorId, lost.Reason, lost.Ut, lost.Lat });

            missile.HasExploded = false;
            missile.HasMissed = false;
            // m1 and m3 ended and m2 was lost, so seeing all three again with the flags cleared
            // raises neither spawns nor ends; ended ids are remembered without staying in the
            // tracked set, as Contains shows.
            result = tracker.Poll(new[] { missile, shell, dud }, 13);
            Assert.Empty(result.Spawns);
            Assert.Empty(result.Ends);
            Assert.False(tracker.Contains("m1"));
        }

        [Fact]
        public void GunfireGroupsShotsIntoOneBurstUntilStale()
        {
            var tracker = new GunfireBurstTracker();
            // The first sighting seeds the counters even though the weapon has fired before.
            Assert.Empty(tracker.Poll(new[] { Shot(0, 5, 10, 0) }));
            // With no shot after the seed there is no open burst, so even a flush a full second
            // later returns nothing.
            Assert.Empty(tracker.FlushStale(1));

            // The fired time moves from 5 to 5.1 and rounds fall from 10 to 8, opening a burst at
            // Ut 0.1 with 2 rounds.
            Assert.Empty(tracker.Poll(new[] { Shot(0.1, 5.1, 8, 0) }));
            // An unchanged fired time and count add nothing to the burst.
            Assert.Empty(tracker.Poll(new[] { Shot(0.2, 5.1, 8, 0) }));
            // A new fired time and one more round make 3; the 5° direction becomes the end
            // direction while the start direction stays the 0° of the first counted shot.
            Assert.Empty(tracker.Poll(new[] { Shot(0.3, 5.3, 7, 5) }));
            // A flush at 0.7 keeps the burst from 0.3 open; at 0.71 it is stale and is returned
            // once.
            Assert.Empty(tracker.FlushStale(0.7));

            GunfireBurstSignal burst = Assert.Single(tracker.FlushStale(0.71));
            Assert.Equal(0.1, burst.StartUt);
            Assert.Equal(0.3, burst.EndUt);
            Assert.Equal(3, burst.Rounds);
            Assert.Equal(0, burst.DirectionBf.AngleDegrees(Direction(0)), 9);
            Assert.Equal(5, burst.EndDirectionBf.AngleDegrees(Direction(0)), 9);
        }

        [Theory]
        [InlineData(new[] { 0.1, 0.4 }, 0.0, false, 0)]
        [InlineData(new[] { 0.1, 0.51 }, 0.0, false, 1)]
        [InlineData(new[] { 0.1, 0.4 }, 9.0, false, 1)]
        [InlineData(new[] { 0.1, 0.4 }, 0.0, true, 1)]
        [InlineData(new[] { 0.25, 0.5, 0.75, 1.0 }, 0.0, false, 1)]
        public void GunfireSplitsBurstsOnGapTurnReloadOrLength(double[] shotTimes, double lastAngle, bool lastReloading, int splits)
        {
            var tracker = new GunfireBurstTracker();
            // Seeds the counters at 100 rounds, so each shot below is a one-round drop whose fired
            // time equals its Ut; only the last shot carries the turn or reload under test.
            tracker.Poll(new[] { Shot(0, 0, 100, 0) });
            int completed = 0;
            for (int i = 0; i < shotTimes.Length; i++)
            {
                bool last = i == shotTimes.Length - 1;
                GunfireInput input = Shot(shotTimes[i], shotTimes[i], 99 - i, last ? lastAngle : 0);
                input.IsReloading = last && lastReloading;
                completed += tracker.Poll(new[] { input }).Count;
            }
            // Rows: a 0.3 s gap stays one burst while 0.41 s splits; a 9° turn or reloading on the
            // last shot splits; four shots 0.25 s apart split once on length alone. Poll returns
            // only completed bursts, and FlushAll then finds exactly one still open in every row.
            Assert.Equal(splits, completed);
            Assert.Single(tracker.FlushAll());
        }

        [Fact]
        public void CountermeasureDropsBecomeReleasesThatMergeIntoBursts()
        {
            var launcher = new CountermeasureTracker();
            var bursts = new CountermeasureBurstTracker();
            // The first reading of a pod only seeds its count of 10.
            Assert.Empty(launcher.Poll(new[] { Pod("p1", 0, 10) }));
            // 10 to 8 gives one release of 2; the vessel velocity (100, 0, 0) plus the direction
            // (0, 0, -2) with the eject speed 30 gives (100, 0, -30), and the padded type string
            // still reads as a flare.
            CountermeasureReleaseSignal release = Assert.Single(launcher.Poll(new[] { Pod("p1", 10, 8) }));
            Assert.Equal(2, release.Count);
            Assert.Equal(BdaCountermeasureKind.Flare, release.Kind);
            Assert.Equal(new[] { 100.0, 0, -30 }, new[] { release.VelocityBf.X, release.VelocityBf.Y, release.VelocityBf.Z });
            // The first release opens a burst at 10; the burst tracker returns bursts only once
            // they close.
            Assert.Empty(bursts.Poll(new[] { release }, 10));
            // A reload only moves the baseline; the drop after it counts from the new count.
            Assert.Empty(launcher.Poll(new[] { Pod("p1", 11, 20) }));
            // 19 is one below the reloaded 20, so a single flare joins the open burst at 12.
            Assert.Empty(bursts.Poll(launcher.Poll(new[] { Pod("p1", 12, 19) }), 12));
            // A drop of more than 128 in one poll counts as a single release.
            Assert.Equal(1, Assert.Single(launcher.Poll(new[] { Pod("p2", 0, 400), Pod("p2", 1, 100) })).Count);

            // Another launcher of the same kind on the same vessel merges; the burst closes at 8 s.
            Assert.Empty(bursts.Poll(new[] { Release("p2", 14), Release("p1", 16), Release("p2", 18) }, 18));
            // The burst opened at 10 takes releases up to 18, 8 s later, giving 2 + 1 + 1 + 1 + 1
            // = 6; 18.5 falls outside, so it closes the burst and starts a new one.
            CountermeasureReleaseSignal merged = Assert.Single(bursts.Poll(new[] { Release("p1", 18.5) }, 18.5));
            Assert.Equal(10, merged.Ut);
            Assert.Equal(18, merged.EndUt);
            Assert.Equal(6, merged.Count);

            var chaff = Release("p3", 19);
            chaff.Kind = BdaCountermeasureKind.Chaff;
            // Chaff on the same vessel opens its own burst beside the flare burst from 18.5.
            Assert.Empty(bursts.Poll(new[] { chaff }, 19));
            // The null list at 21.1 closes both open bursts, 2.6 s and 2.1 s after their last
            // release; the assert sorts their times, so return order is not checked.
            List<CountermeasureReleaseSignal> stale = bursts.Poll(null, 21.1).ToList();
            Assert.Equal(new[] { 18.5, 19.0 }, stale.Select(r => r.Ut).OrderBy(t => t));
        }

        [Fact]
        public void HealthDropsAccumulateAndRepairsMoveTheBaseline()
        {
            var tracker = new HealthDropTracker();
            // 1.5 gives no signal, and the later drop reports Before 1, so the baseline is capped
            // at 1.
            Assert.Empty(tracker.Poll(new[] { Health(1.5f) }, 0));
            // A 0.001 loss gives no signal, and neither does the NaN reading.
            Assert.Empty(tracker.Poll(new[] { Health(0.999f), Health(float.NaN) }, 1));
            // The loss is measured from the baseline 1, not from the 0.999 reading, so 0.997
            // reports 0.003.
            HealthDropSignal drop = Assert.Single(tracker.Poll(new[] { Health(0.997f) }, 2));
            Assert.Equal(1f, drop.Before);
            Assert.Equal(0.003f, drop.Damage, 5);
            // Too soon after the last drop; the loss is kept for the next one.
            Assert.Empty(tracker.Poll(new[] { Health(0.99f) }, 2.2));
            // 0.6 s after the last drop the held loss is reported, starting from 0.997.
            Assert.Equal(0.997f, Assert.Single(tracker.Poll(new[] { Health(0.99f) }, 2.6)).Before);
            // Rising back to 1 resets the baseline without a signal.
            Assert.Empty(tracker.Poll(new[] { Health(1f) }, 3));
            // -0.2 reports After 0, so readings are clamped at zero.
            drop = Assert.Single(tracker.Poll(new[] { Health(-0.2f) }, 4));
            Assert.Equal(1f, drop.Before);
            Assert.Equal(0f, drop.After);
        }

        [Fact]
        public void AttributionPicksTheNewestAttackInsideTheWindow()
        {
            var attribution = new CombatAttribution();
            attribution.Record("a1", "t", "gun", null, 100);
            attribution.Record("a2", "t", "aim9", "m1", 105);
            attribution.Record("a3", "t", "gun", null, 105);
            // The empty attacker id at 106 and a4, which hit target "other", never appear in the
            // finds below.
            attribution.Record("", "t", "gun", null, 106);
            attribution.Record("a4", "other", "gun", null, 106);

            CombatAttacker found;
            // At 110 the attacks at 105 are newest; of the tie between a2 and a3, a2 is returned.
            Assert.True(attribution.TryFind("t", 110, out found));
            Assert.Equal("a2", found.AttackerId);
            // A query at 104.2 still finds a2 recorded 0.8 s later, but at 103.9, 1.1 s before it,
            // only a1 fits; 135, 30 s after 105, is the last time a2 is found.
            Assert.True(attribution.TryFind("t", 104.2, out found));
            Assert.Equal("a2", found.AttackerId);
            Assert.True(attribution.TryFind("t", 103.9, out found));
            Assert.Equal("a1", found.AttackerId);
            Assert.True(attribution.TryFind("t", 135, out found));
            Assert.Equal("a2", found.AttackerId);
            Assert.False(attribution.TryFind("t", 135.1, out found));
        }

        [Fact]
        public void FlightPhasesFollowSituationChanges()
        {
            var detector = new FlightPhaseDetector();
            var events = new List<FlightPhaseEvent>();
            // Each Observe appends its events to the list passed in, so one list gathers events
            // across calls.
            detector.Observe("PRELAUNCH", 0, 0, 0, true, events);
            detector.Observe("FLYING", 1, 50, 5, true, events);
            // The switch from FLYING to LANDED at 10 gives touchdown; landing is reported later,
            // at 10.5, not at 10.2, even though the third value already read 0.4 there.
            detector.Observe("LANDED", 10, 5, -2, true, events);
            detector.Observe("LANDED", 10.2, 0.4, 0, true, events);
            detector.Observe("LANDED", 10.4, 0.6, 0, true, events);
            detector.Observe("LANDED", 10.5, 0.3, 0, true, events);
            Assert.Equal(new[] { "takeoff", "touchdown", "landing" }, events.Select(e => e.Type));
            Assert.Equal(10.5, events[2].Ut);

            // Rest since 10.5: exactly 30 s is not enough, and a disabled stop waits.
            events.Clear();
            // 40.5 is exactly 30 s after the landing and gives nothing; 40.6 has the stop
            // disabled; the calls at 41 and 80 then yield a single auto-stop event between them,
            // not one each.
            detector.Observe("LANDED", 40.5, 0, 0, true, events);
            detector.Observe("LANDED", 40.6, 0, 0, false, events);
            Assert.Empty(events);
            detector.Observe("LANDED", 41, 0, 0, true, events);
            detector.Observe("LANDED", 80, 0, 0, true, events);
            Assert.Equal(FlightPhaseDetector.AutoStopEvent, Assert.Single(events).Type);
        }

        /// <summary>
        /// Unit vector in the X-Z plane with 0° along +Z and 90° along +X, so the angle between two
        /// results equals their difference in degrees.
        /// </summary>
        private static Vec3d Direction(double degrees)
        {
            double r = degrees * System.Math.PI / 180.0;
            return new Vec3d(System.Math.Sin(r), 0, System.Math.Cos(r));
        }

        /// <summary>
        /// All shots share vessel v1 and part "gun" at 600 rounds per minute, so the tracker sees
        /// them as one weapon.
        /// </summary>
        private static GunfireInput Shot(double ut, double timeFired, int rounds, double angle)
        {
            return new GunfireInput
            {
                VesselId = "v1", PartId = "gun", Ut = ut, TimeFired = timeFired, RoundsRemaining = rounds,
                RoundsPerMinute = 600, DirectionBf = Direction(angle)
            };
        }

        /// <summary>
        /// Flare pods on v1 with a padded type name, ejecting along -Z at speed 30 from a vessel
        /// moving at 100 along X.
        /// </summary>
        private static CountermeasureInput Pod(string part, double ut, int count)
        {
            return new CountermeasureInput
            {
                VesselId = "v1", PartId = part, Ut = ut, Count = count, CountermeasureType = " Flare ",
                EjectVelocity = 30, DirectionBf = new Vec3d(0, 0, -2), VesselVelocityBf = new Vec3d(100, 0, 0)
            };
        }

        private static CountermeasureReleaseSignal Release(string part, double ut)
        {
            // A ready-made single-flare release on v1 whose EndUt equals its Ut.
            return new CountermeasureReleaseSignal { VesselId = "v1", PartId = part, Ut = ut, EndUt = ut, Count = 1, Kind = BdaCountermeasureKind.Flare };
        }

        private static HealthInput Health(float health)
        {
            return new HealthInput { VesselId = "v1", Health = health };
        }
    }
}
