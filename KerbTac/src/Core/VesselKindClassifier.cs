/*
 * Sorts vessels and crashes into category strings and turns a stream of situations and speeds into
 * takeoff, touchdown, landing and auto_stop events. It also decides when a time gap is worth
 * noting and defines small JSON value and named-field types. FlightPhaseDetector is the stateful
 * part. Its first Observe call only seeds the situation, and later calls compare against the
 * stored situation and timers, where -1 means a timer is stopped. Events are appended to a list
 * the caller supplies.
 */
using System;

namespace KerbTac.Core
{
    public static class VesselKindClassifier
    {
        /// <summary>
        /// Known vesselType names win over capability flags, matched after trimming and
        /// lowercasing, so " Plane " with hasRotor gives air/rotary. Other names fall through to
        /// the flag checks in order.
        /// </summary>
        public static string Classify(
            string vesselType,
            bool hasRotor,
            bool hasWheel,
            bool hasLiftingSurface,
            bool hasFireControl,
            bool hasPilotAi)
        {
            switch ((vesselType ?? string.Empty).Trim().ToLowerInvariant())
            {
                // Canonical KSP 1 vesselType values.
                case "plane":
                    return hasRotor ? "air/rotary" : "air/fixedwing";
                case "rover":
                    return "ground/vehicle";
                case "ship":
                    return "sea/ship";
                case "base":
                case "flag":
                    return "ground/structure";
                case "probe":
                case "relay":
                case "station":
                case "lander":
                    return "space/vessel";
                case "debris":
                    return "debris";
                case "eva":
                    return "eva";
                // spaceobject gives unknown directly, without reaching the flag checks.
                case "spaceobject":
                    return "unknown";
            }

            // Fallback: capability heuristics for any other vesselType.
            if (hasRotor) return "air/rotary";
            if (hasWheel) return "ground/vehicle";
            if (hasLiftingSurface) return "air/fixedwing";
            // Fire control or a pilot AI alone is treated as fixed-wing.
            if (hasFireControl || hasPilotAi) return "air/fixedwing";
            return "unknown";
        }
    }

    public static class CrashClassifier
    {
        /// <summary>
        /// A surviving vessel reports impact. A destroyed one reports crash when it was the active
        /// vessel, and destroyed otherwise.
        /// </summary>
        public static string Classify(bool vesselDestroyed, bool isActiveVessel, double impactSpeed)
        {
            if (!vesselDestroyed) return "impact";
            if (!isActiveVessel) return "destroyed";
            return "crash";
        }
    }

    public sealed class FlightPhaseEvent
    {
        public string Type;
        public double Ut;
        public double Speed;
        public double VerticalSpeed;
    }

    public sealed class FlightPhaseDetector
    {
        public const string AutoStopEvent = "auto_stop";

        /// <summary>
        /// A surface speed at or below this counts as stopped.
        /// </summary>
        private const double LandingSpeedThreshold = 0.5;
        /// <summary>
        /// Touchdown must last at least this long before landing is reported.
        /// </summary>
        private const double LandingMinimumDelay = 0.3;
        /// <summary>
        /// A vessel must stay stopped on the ground for more than this many seconds before
        /// auto_stop.
        /// </summary>
        private const double AutoStopDelay = 30.0;

        /// <summary>
        /// Stays false until the first Observe or Reset; before that there is no situation to
        /// compare against.
        /// </summary>
        private bool _seeded;
        /// <summary>
        /// Lets auto_stop fire at most once between resets.
        /// </summary>
        private bool _autoStopEmitted;
        private string _situation = string.Empty;

        public FlightPhaseDetector()
        {
            TouchdownPendingSince = -1;
            LandedSince = -1;
        }

        public string Situation
        {
            get { return _situation; }
        }

        public double TouchdownPendingSince { get; private set; }
        public double LandedSince { get; private set; }

        /// <summary>
        /// Sets the situation without emitting events, stops both timers and re-arms auto_stop.
        /// </summary>
        public void Reset(string situation, double ut)
        {
            _situation = situation ?? string.Empty;
            _seeded = true;
            TouchdownPendingSince = -1;
            LandedSince = -1;
            _autoStopEmitted = false;
        }

        public void Observe(
            string situation,
            double ut,
            double surfaceSpeed,
            double verticalSpeed,
            bool autoStopEnabled,
            System.Collections.Generic.List<FlightPhaseEvent> events)
        {
            if (events == null) throw new ArgumentNullException("events");

            string next = situation ?? string.Empty;
            if (!_seeded)
            {
                Reset(next, ut);
                return;
            }

            // Order matters: the situation update may start the touchdown timer at this ut, which
            // CheckLanding then sees but cannot satisfy until LandingMinimumDelay has passed.
            UpdateSituation(next, ut, surfaceSpeed, verticalSpeed, events);
            CheckLanding(next, ut, surfaceSpeed, events);
            CheckAutoStop(next, ut, surfaceSpeed, autoStopEnabled, events);
        }

        private void UpdateSituation(
            string situation, double ut, double surfaceSpeed, double verticalSpeed,
            System.Collections.Generic.List<FlightPhaseEvent> events)
        {
            // Situations are compared exactly, so case must match FLYING, LANDED, SPLASHED and
            // PRELAUNCH.
            if (situation == _situation) return;

            string previous = _situation;
            _situation = situation;
            bool airborneSource = IsAirborneTransitionSource(previous);
            bool grounded = IsGrounded(situation);

            // Takeoff needs a move to FLYING from LANDED, SPLASHED or PRELAUNCH, and it cancels a
            // pending landing. A move from any other source changes the situation without an
            // event.
            if (situation == "FLYING" && airborneSource)
            {
                TouchdownPendingSince = -1;
                events.Add(new FlightPhaseEvent
                {
                    Type = "takeoff", Ut = ut, Speed = surfaceSpeed
                });
                return;
            }

            // Touchdown counts only from FLYING. Setting LandedSince here makes auto_stop count
            // from touchdown when the vessel is already slow.
            if (grounded && previous == "FLYING")
            {
                TouchdownPendingSince = ut;
                LandedSince = ut;
                events.Add(new FlightPhaseEvent
                {
                    Type = "touchdown",
                    Ut = ut,
                    Speed = surfaceSpeed,
                    VerticalSpeed = verticalSpeed
                });
            }
        }

        private void CheckLanding(
            string situation, double ut, double surfaceSpeed,
            System.Collections.Generic.List<FlightPhaseEvent> events)
        {
            // Example: touchdown at 100.0. A poll at 100.2 is too soon; one at 100.4 with speed
            // 0.3 emits landing. Leaving the ground first cancels it.
            if (TouchdownPendingSince < 0) return;
            if (!IsGrounded(situation))
            {
                TouchdownPendingSince = -1;
                return;
            }
            // While the vessel rolls above the threshold, the landing stays pending with no time
            // limit.
            if (surfaceSpeed > LandingSpeedThreshold ||
                ut - TouchdownPendingSince < LandingMinimumDelay)
            {
                return;
            }

            TouchdownPendingSince = -1;
            events.Add(new FlightPhaseEvent
            {
                Type = "landing", Ut = ut, Speed = surfaceSpeed
            });
        }

        private void CheckAutoStop(
            string situation, double ut, double surfaceSpeed, bool enabled,
            System.Collections.Generic.List<FlightPhaseEvent> events)
        {
            // Any airborne poll, or any poll faster than the threshold, stops the timer.
            if (!IsGrounded(situation) || surfaceSpeed > LandingSpeedThreshold)
            {
                LandedSince = -1;
                return;
            }

            // The first still poll starts the timer and cannot emit.
            if (LandedSince < 0)
            {
                LandedSince = ut;
                return;
            }

            // The test is strict: a vessel still since 200.0 emits at its first poll after 230.0.
            // Disabled polls keep the timer running, so enabling later can emit at once.
            if (enabled && !_autoStopEmitted && ut - LandedSince > AutoStopDelay)
            {
                _autoStopEmitted = true;
                events.Add(new FlightPhaseEvent
                {
                    Type = AutoStopEvent,
                    Ut = ut,
                    Speed = surfaceSpeed
                });
            }
        }

        private static bool IsGrounded(string situation)
        {
            return situation == "LANDED" ||
                   situation == "SPLASHED";
        }

        /// <summary>
        /// PRELAUNCH counts as a takeoff source but not as grounded, so landing and auto_stop
        /// checks do not run there.
        /// </summary>
        private static bool IsAirborneTransitionSource(string situation)
        {
            return situation == "LANDED" ||
                   situation == "SPLASHED" ||
                   situation == "PRELAUNCH";
        }
    }

    /// <summary>
    /// Only gaps over one second count: 10.0 to 11.0 does not, 10.0 to 11.5 does, and a backwards
    /// step never does.
    /// </summary>
    public sealed class GapDetector
    {
        public const double MinimumGapSeconds = 1.0;

        public bool ShouldAddGap(double previousUt, double currentUt)
        {
            return currentUt - previousUt > MinimumGapSeconds;
        }
    }

    /// <summary>
    /// Only the field that matches Kind is meaningful. Write emits that field, and any other Kind
    /// writes JSON null.
    /// </summary>
    public struct JsonValue
    {
        public EventValueKind Kind;
        public string StringValue;
        public double NumberValue;
        public bool BoolValue;

        public static JsonValue Null { get { return new JsonValue { Kind = EventValueKind.Null }; } }

        public static JsonValue Str(string value) { return new JsonValue { Kind = EventValueKind.String, StringValue = value }; }
        public static JsonValue Num(double value) { return new JsonValue { Kind = EventValueKind.Number, NumberValue = value }; }
        public static JsonValue Bool(bool value) { return new JsonValue { Kind = EventValueKind.Bool, BoolValue = value }; }

        public void Write(JsonWriter writer)
        {
            switch (Kind)
            {
                case EventValueKind.String: writer.Value(StringValue); break;
                case EventValueKind.Number: writer.Value(NumberValue); break;
                case EventValueKind.Bool: writer.Value(BoolValue); break;
                default: writer.Null(); break;
            }
        }
    }

    public struct EventField
    {
        public string Name;
        public JsonValue Value;

        public EventField(string name, JsonValue value) { Name = name; Value = value; }
    }
}
