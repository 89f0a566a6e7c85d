/*
 * Collects replay events in an in-memory list, in the order they arrive. The typed helpers for
 * impact, destruction and kill events build on Add(type, ut, vessel), which stamps the vessel id
 * and, when the vessel has a main body, a body-relative position. If the position cannot be read,
 * the failure is logged and the event is still kept. NormalizeCombat is a later pass that rewrites
 * the list in place: it drops misses, reorders by Ut and collapses engine bursts. Sorted hands out
 * a time-ordered copy instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KerbTac.Core;

namespace KerbTac.Recorder
{
    internal sealed class EventRecorder
    {
        /// <summary>
        /// Holds arrival order until NormalizeCombat replaces the contents with time-ordered,
        /// merged events.
        /// </summary>
        private readonly List<KerbTacEvent> _events = new List<KerbTacEvent>();

        public int Count { get { return _events.Count; } }

        public void Clear() { _events.Clear(); }

        public void Add(KerbTacEvent evt)
        {
            // Null is dropped silently, so Count only counts real events.
            if (evt == null)
            {
                return;
            }

            _events.Add(evt);
        }

        public KerbTacEvent Add(string type, double ut, Vessel vessel)
        {
            // VesselId is the vessel's Guid as a string, or null without a vessel; a null vessel
            // also gets no position.
            KerbTacEvent evt = new KerbTacEvent { Ut = ut, Type = type, VesselId = vessel != null ? vessel.id.ToString() : null };
            if (vessel != null && vessel.mainBody != null)
            {
                try
                {
                    evt.WithPosition(BodyCatalog.BodyName(vessel.mainBody), vessel.latitude, vessel.longitude, vessel.altitude);
                }
                catch (Exception e)
                {
                    Log.Warn("Could not capture event position: " + e.Message);
                }
            }
            _events.Add(evt);
            return evt;
        }

        /// A freeform note (pause start/resume, manual markers).
        public KerbTacEvent AddNote(string text, double ut)
        {
            // Notes carry no vessel id or position; the text is stored only as the "text" data
            // entry.
            KerbTacEvent evt = new KerbTacEvent { Ut = ut, Type = "note" };
            evt.WithData("text", JsonValue.Str(text));
            _events.Add(evt);
            return evt;
        }

        public KerbTacEvent RecordImpact(Vessel vessel, double impactSpeed, string partId)
        {
            KerbTacEvent evt = Add("impact", Planetarium.GetUniversalTime(), vessel);
            evt.WithData("speed", JsonValue.Num(impactSpeed));
            if (!string.IsNullOrEmpty(partId))
            {
                evt.WithData("partId", JsonValue.Str(partId));
            }
            return evt;
        }

        /// Classifies once and stores the result as the event type.
        public KerbTacEvent RecordDestroyed(Vessel vessel, bool active, string reason)
        {
            // Surface speed falls back to 0 for a null vessel, so classification still runs and
            // Add records an event with no vessel id.
            string type = CrashClassifier.Classify(true, active, vessel != null ? vessel.srfSpeed : 0.0);
            KerbTacEvent evt = Add(type, Planetarium.GetUniversalTime(), vessel);
            evt.WithData("reason", JsonValue.Str(reason));
            return evt;
        }

        public KerbTacEvent RecordKill(Vessel vessel, string attackerId, string weapon, string actorId)
        {
            // Source and weapon are set only when non-empty, and the outcome is always "killed".
            // The actorId stored here is what NormalizeCombat matches misses against.
            KerbTacEvent evt = Add("kill", Planetarium.GetUniversalTime(), vessel);
            if (!string.IsNullOrEmpty(attackerId))
            {
                evt.WithSource(attackerId);
            }

            if (!string.IsNullOrEmpty(weapon))
            {
                evt.WithWeapon(weapon);
            }

            evt.WithOutcome("killed");
            if (!string.IsNullOrEmpty(actorId))
            {
                evt.WithData("actorId", JsonValue.Str(actorId));
            }

            return evt;
        }

        /// Combat readability pass: drops 'miss' events of actors that also
        /// scored a kill, then merges engine ignition/shutdown bursts of the
        /// same vessel (within 2 s) into single markers.
        public void NormalizeCombat()
        {
            // Holds the ordinal actor ids taken from the "actorId" string data of kill events; a
            // kill without one adds nothing.
            HashSet<string> killedActors = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < _events.Count; i++)
            {
                KerbTacEvent evt = _events[i];
                if (evt.Type != "kill")
                {
                    continue;
                }

                string actor = DataText(evt, "actorId");
                if (!string.IsNullOrEmpty(actor))
                {
                    killedActors.Add(actor);
                }
            }

            // Walks backwards so that RemoveAt never shifts an index that has not been visited
            // yet; a miss with no actorId is always kept.
            for (int i = _events.Count - 1; i >= 0; i--)
            {
                KerbTacEvent evt = _events[i];
                if (evt.Type != "miss")
                {
                    continue;
                }

                string actor = DataText(evt, "actorId");
                if (!string.IsNullOrEmpty(actor) && killedActors.Contains(actor))
                {
                    _events.RemoveAt(i);
                }
            }

            // The merge below needs time order so each vessel's engine bursts sit next to each
            // other; Sorted keeps events of one Ut in the order they came.
            List<KerbTacEvent> ordered = Sorted();
            // The contents are replaced rather than the field reassigned, because _events is
            // readonly.
            _events.Clear();
            _events.AddRange(ordered);

            List<KerbTacEvent> merged = new List<KerbTacEvent>(_events.Count);
            List<KerbTacEvent> group = new List<KerbTacEvent>();
            // The group key is the vessel key of the group's first event, and groupStart is that
            // event's Ut; the 2 s window is measured from it.
            string groupKey = null;
            double groupStart = 0.0;

            // Emits one event per group and drops the rest. The first event is mutated in place:
            // with both kinds present it becomes engine_mode_change with totals, otherwise it
            // keeps its type and gets the group size as count. For example, an ignition at 10.0, a
            // shutdown at 10.5 and an ignition at 11.9 on one vessel give one engine_mode_change
            // at 10.0 with count 3, ignitions 2 and shutdowns 1.
            Action flush = delegate
            {
                if (group.Count == 0)
                {
                    return;
                }

                int ignitions = 0, shutdowns = 0;
                for (int g = 0; g < group.Count; g++)
                {
                    if (group[g].Type == "engine_ignition")
                    {
                        ignitions++;
                    }
                    else if (group[g].Type == "engine_shutdown")
                    {
                        shutdowns++;
                    }
                }

                if (ignitions > 0 && shutdowns > 0)
                {
                    KerbTacEvent mode = group[0];
                    mode.Type = "engine_mode_change";
                    mode.WithData("count", JsonValue.Num(ignitions + shutdowns));
                    mode.WithData("ignitions", JsonValue.Num(ignitions));
                    mode.WithData("shutdowns", JsonValue.Num(shutdowns));
                    merged.Add(mode);
                }
                else
                {
                    KerbTacEvent single = group[0];
                    single.WithData("count", JsonValue.Num(group.Count));
                    merged.Add(single);
                }

                // Clearing the group here makes the next engine event open a fresh group with its
                // own key and start time.
                group.Clear();
                groupKey = null;
            };

            for (int i = 0; i < _events.Count; i++)
            {
                KerbTacEvent evt = _events[i];
                bool isEngine = evt.Type == "engine_ignition" || evt.Type == "engine_shutdown";
                if (!isEngine)
                {
                    // Any non-engine event closes the open group, so a group never spans another
                    // event even inside 2 s.
                    flush();
                    merged.Add(evt);
                    continue;
                }

                // Engine events with no vessel id all share the empty key and can group together.
                string key = evt.VesselId ?? "";
                // The gap is measured from the group's first event, not the previous one. Events
                // at 0, 1.5 and 2.5 put the first two together, while 2.5 starts a new group; a
                // gap of exactly 2.0 stays in the group.
                if (group.Count > 0
                    && (!string.Equals(groupKey, key, StringComparison.Ordinal)
                        || evt.Ut - groupStart > 2.0))
                {
                    flush();
                }

                if (group.Count == 0)
                {
                    groupKey = key;
                    groupStart = evt.Ut;
                }

                group.Add(evt);
            }

            // Emits the trailing group, which no later non-engine event would close.
            flush();
            _events.Clear();
            _events.AddRange(merged);
        }

        /// <summary>
        /// Returns the first entry with that name whose value is a string; entries of the same name
        /// with other kinds are skipped, and the result is null when nothing matches.
        /// </summary>
        private static string DataText(KerbTacEvent evt, string name)
        {
            for (int i = 0; i < evt.Data.Count; i++)
            {
                if (string.Equals(evt.Data[i].Name, name, StringComparison.Ordinal)
                    && evt.Data[i].Value.Kind == EventValueKind.String)
                {
                    return evt.Data[i].Value.StringValue;
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup as DataText but for number-kind values, returning null when nothing matches.
        /// </summary>
        private static double? DataNumber(KerbTacEvent evt, string name)
        {
            for (int i = 0; i < evt.Data.Count; i++)
            {
                if (string.Equals(evt.Data[i].Name, name, StringComparison.Ordinal)
                    && evt.Data[i].Value.Kind == EventValueKind.Number)
                {
                    return evt.Data[i].Value.NumberValue;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a copy sorted by Ut, events of one Ut in the order they came, and leaves the
        /// internal list order untouched.
        /// </summary>
        public List<KerbTacEvent> Sorted()
        {
            return _events.OrderBy(e => e.Ut).ToList();
        }
    }
}
