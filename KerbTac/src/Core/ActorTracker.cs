/*
 * Turns repeated snapshots of combat state into discrete signals. Weapon actors get spawn and end
 * signals, falling countermeasure counts become releases that are merged into bursts, gun shots
 * are grouped into bursts for each weapon module, and health losses become drop signals.
 * CombatAttribution keeps recent attacks so a later event can be tied to whoever last hit a
 * target. Every tracker keeps state for each key between calls and is driven by repeated Poll
 * calls carrying a time ut. The burst, release and drop trackers return one list that the next
 * call clears, so callers must copy results before polling again.
 */
using System;
using System.Collections.Generic;

namespace KerbTac.Core
{
    /// <summary>
    /// Follows actors by id across polls. An actor ends once, when it explodes, misses, or goes
    /// unseen for more than MissingTimeoutSeconds, and its id is not tracked again until Reset.
    /// </summary>
    public sealed class ActorTracker
    {
        /// <summary>
        /// The test is strict, so an actor unseen for exactly 2.0 seconds of ut is still kept.
        /// </summary>
        public const double MissingTimeoutSeconds = 2.0;

        /// <summary>
        /// Holds live actors with their last input, which supplies the position and details of a
        /// later lost end signal.
        /// </summary>
        private readonly Dictionary<string, State> _states = new Dictionary<string, State>();
        /// <summary>
        /// Holds ended ids, so an actor that reappears does not spawn or end a second time.
        /// </summary>
        private readonly HashSet<string> _ended = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Forgets ended ids too, so any earlier actor may spawn again.
        /// </summary>
        public void Reset()
        {
            _states.Clear();
            _ended.Clear();
        }

        /// <summary>
        /// Handles inputs in order, then sweeps for timeouts. Spawn signals carry the input's own
        /// Ut, while end signals carry this poll's ut.
        /// </summary>
        public ActorPollResult Poll(IEnumerable<ActorInput> inputs, double ut)
        {
            var result = new ActorPollResult();

            if (inputs != null)
            {
                foreach (ActorInput input in inputs)
                {
                    // Empty ids cannot be keyed, and ended ids stay ended, so a duplicate input
                    // that follows an explosion in the same poll is ignored.
                    if (string.IsNullOrEmpty(input.ActorId) || _ended.Contains(input.ActorId))
                    {
                        continue;
                    }

                    State state;
                    // The first sighting of an id emits a spawn signal.
                    if (!_states.TryGetValue(input.ActorId, out state))
                    {
                        state = new State { Last = input, LastSeenUt = ut };
                        _states[input.ActorId] = state;
                        result.Spawns.Add(new ActorSpawnSignal
                        {
                            ActorId = input.ActorId,
                            Name = input.Name,
                            Kind = BdaCombatKinds.ActorKind(input.ActorClass),
                            Side = input.Side,
                            ParentId = input.ParentId,
                            TargetId = input.TargetId,
                            Weapon = input.Weapon,
                            Ut = input.Ut,
                            ActorClass = input.ActorClass
                        });
                    }
                    else
                    {
                        state.Last = input;
                        state.LastSeenUt = ut;
                    }

                    // An actor that spawns and explodes in one poll yields both a spawn and an end
                    // in this result. If both flags are set, exploded wins over missed.
                    if (input.HasExploded || input.HasMissed)
                    {
                        Finish(input, ut, input.HasExploded ? "exploded" : "missed", result);
                    }
                }
            }

            // Ids are gathered first because Finish removes entries from _states, which cannot
            // change while it is enumerated. Actors seen in this poll have LastSeenUt equal to ut
            // and so never qualify.
            var lost = new List<string>();
            foreach (KeyValuePair<string, State> pair in _states)
            {
                // Example with ut 10.0: an actor last seen at 7.9 (2.1 seconds ago) is lost, one
                // seen at 8.0 (exactly 2.0) is kept.
                if (ut - pair.Value.LastSeenUt > MissingTimeoutSeconds)
                {
                    lost.Add(pair.Key);
                }
            }

            for (int i = 0; i < lost.Count; i++)
            {
                // The end signal takes its position from the final sighting but its time from this
                // poll.
                Finish(_states[lost[i]].Last, ut, "lost", result);
            }

            return result;
        }

        /// <summary>
        /// Only live actors count; ended ids return false.
        /// </summary>
        public bool Contains(string actorId)
        {
            return actorId != null && _states.ContainsKey(actorId);
        }

        /// <summary>
        /// Moves the id from live to ended and appends the end signal, so each actor ends at most
        /// once.
        /// </summary>
        private void Finish(ActorInput input, double ut, string reason, ActorPollResult result)
        {
            _states.Remove(input.ActorId);
            _ended.Add(input.ActorId);
            result.Ends.Add(EndOf(input, ut, reason));
        }

        /// <summary>
        /// Copies the input's details but stamps the given ut and reason instead of the input's Ut.
        /// </summary>
        private static ActorEndSignal EndOf(ActorInput input, double ut, string reason)
        {
            return new ActorEndSignal
            {
                ActorId = input.ActorId,
                ParentId = input.ParentId,
                TargetId = input.TargetId,
                Weapon = input.Weapon,
                Body = input.Body,
                Lat = input.Lat,
                Lon = input.Lon,
                Alt = input.Alt,
                Ut = ut,
                Reason = reason,
                ActorClass = input.ActorClass,
                TntMass = input.TntMass,
                Warhead = input.Warhead,
                ExplosionSource = input.ExplosionSource
            };
        }

        private sealed class State
        {
            public ActorInput Last;
            public double LastSeenUt;
        }
    }

    /// <summary>
    /// Maps actor classes and countermeasure type strings to the kind strings and enums used in
    /// signals.
    /// </summary>
    public static class BdaCombatKinds
    {
        /// <summary>
        /// Missile and Slw both give weapon/missile. Any unlisted value, including one outside the
        /// enum, gives weapon/unknown.
        /// </summary>
        public static string ActorKind(BdaActorClass actorClass)
        {
            switch (actorClass)
            {
                case BdaActorClass.Missile: return "weapon/missile";
                case BdaActorClass.Bomb: return "weapon/bomb";
                case BdaActorClass.Rocket: return "weapon/rocket";
                case BdaActorClass.Gun: return "weapon/shell";
                case BdaActorClass.DefenseLaser: return "weapon/beam";
                case BdaActorClass.Slw: return "weapon/missile";
                default: return "weapon/unknown";
            }
        }

        /// <summary>
        /// Matches substrings after trimming and lowercasing, and the first match in the order
        /// shown wins. For example, " IR Flare Pod " gives Flare, and a type containing both chaff
        /// and flare gives Chaff.
        /// </summary>
        public static BdaCountermeasureKind CountermeasureKind(string type)
        {
            if (string.IsNullOrEmpty(type)) return BdaCountermeasureKind.Unknown;
            string value = type.Trim().ToLowerInvariant();
            if (value.Contains("chaff")) return BdaCountermeasureKind.Chaff;
            if (value.Contains("flare")) return BdaCountermeasureKind.Flare;
            if (value.Contains("smoke")) return BdaCountermeasureKind.Smoke;
            if (value.Contains("decoy")) return BdaCountermeasureKind.Decoy;
            if (value.Contains("bubble")) return BdaCountermeasureKind.Bubble;
            return BdaCountermeasureKind.Unknown;
        }

        /// <summary>
        /// Unknown and any other unlisted kind give the generic name countermeasure.
        /// </summary>
        public static string CountermeasureName(BdaCountermeasureKind kind)
        {
            switch (kind)
            {
                case BdaCountermeasureKind.Chaff: return "chaff";
                case BdaCountermeasureKind.Flare: return "flare";
                case BdaCountermeasureKind.Smoke: return "smoke";
                case BdaCountermeasureKind.Decoy: return "decoy";
                case BdaCountermeasureKind.Bubble: return "bubble";
                default: return "countermeasure";
            }
        }
    }

    /// <summary>
    /// One finished burst: StartUt and EndUt are the first and last shot times, DirectionBf is the
    /// first aim and EndDirectionBf the last.
    /// </summary>
    public sealed class GunfireBurstSignal
    {
        public string VesselId;
        public string PartId;
        public int ModuleIndex;
        public double StartUt;
        public double EndUt;
        public int Rounds;
        public Vec3d PositionBf;
        public Vec3d DirectionBf;
        public Vec3d EndDirectionBf;
        public double RoundsPerMinute;
        public string WeaponType;
        public string Ammo;
        public double Caliber;
        public double MuzzleSpeed;
        public string TracerColor;
    }

    /// <summary>
    /// From CountermeasureTracker, Ut equals EndUt. CountermeasureBurstTracker sums Count and
    /// widens EndUt as releases merge.
    /// </summary>
    public sealed class CountermeasureReleaseSignal
    {
        public string VesselId;
        public string PartId;
        public int ModuleIndex;
        public double Ut;
        public double EndUt;
        public int Count;
        public BdaCountermeasureKind Kind;
        public string CountermeasureType;
        public double EjectVelocity;
        public Vec3d PositionBf;
        public Vec3d DirectionBf;
        public Vec3d VelocityBf;
    }

    public sealed class ActorSpawnSignal
    {
        public string ActorId;
        public string Name;
        public string Kind;
        public string Side;
        public string ParentId;
        public string TargetId;
        public string Weapon;
        public double Ut;
        public BdaActorClass ActorClass;
    }

    /// <summary>
    /// Reason is exploded, missed or lost, as set by ActorTracker.
    /// </summary>
    public sealed class ActorEndSignal
    {
        public string ActorId;
        public string ParentId;
        public string TargetId;
        public string Weapon;
        public string Body;
        public double Lat;
        public double Lon;
        public double Alt;
        public double Ut;
        public string Reason;
        public BdaActorClass ActorClass;
        public double TntMass;
        public string Warhead;
        public string ExplosionSource;
    }

    /// <summary>
    /// Each ActorTracker.Poll call builds new lists, so these results survive later polls.
    /// </summary>
    public sealed class ActorPollResult
    {
        public readonly List<ActorSpawnSignal> Spawns = new List<ActorSpawnSignal>();
        public readonly List<ActorEndSignal> Ends = new List<ActorEndSignal>();
    }

    /// <summary>
    /// Damage is Before minus After, both clamped to 0..1 by HealthDropTracker.
    /// </summary>
    public sealed class HealthDropSignal
    {
        public string VesselId;
        public double Ut;
        public float Before;
        public float After;
        public float Damage;
    }

    /// <summary>
    /// Keeps recent attacker and target pairs, so an event on a target can be tied to its latest
    /// attack within WindowSeconds.
    /// </summary>
    public sealed class CombatAttribution
    {
        /// <summary>
        /// Records older than this, measured from the ut of the latest Record or Prune, are
        /// dropped, and TryFind also ignores them.
        /// </summary>
        public const double WindowSeconds = 30.0;
        /// <summary>
        /// Beyond this cap, the records added earliest are dropped.
        /// </summary>
        public const int MaxRecords = 256;

        private readonly List<AttackRecord> _records = new List<AttackRecord>();

        public void Record(string attackerId, string targetId, string weapon, string actorId, double ut)
        {
            // A record needs both an attacker and a target; anything else is ignored.
            if (string.IsNullOrEmpty(attackerId) || string.IsNullOrEmpty(targetId))
            {
                return;
            }

            _records.Add(new AttackRecord
            {
                AttackerId = attackerId,
                TargetId = targetId,
                Weapon = weapon,
                ActorId = actorId,
                Ut = ut
            });
            // Pruning on every add ages records against the new ut and caps the list at
            // MaxRecords.
            Prune(ut);
        }

        /// <summary>
        /// Returns the latest matching record timed from 30 s before ut to 1 s after it. On equal
        /// times the one added first wins, because the comparison is strict. Example with ut 100:
        /// records at 69 (too old), 95 and 100.5 match, and 100.5 is returned.
        /// </summary>
        public bool TryFind(string targetId, double ut, out CombatAttacker attacker)
        {
            attacker = default(CombatAttacker);
            if (string.IsNullOrEmpty(targetId))
            {
                return false;
            }

            AttackRecord best = null;
            for (int i = 0; i < _records.Count; i++)
            {
                AttackRecord r = _records[i];
                // past (inside the window) and not future (short clock-skew tolerance)
                if (!string.Equals(r.TargetId, targetId, StringComparison.Ordinal) ||
                    ut - r.Ut > WindowSeconds || r.Ut - ut > 1.0)
                {
                    continue;
                }
                if (best == null || r.Ut > best.Ut)
                {
                    best = r;
                }
            }

            if (best == null)
            {
                return false;
            }

            attacker = new CombatAttacker
            {
                AttackerId = best.AttackerId,
                Weapon = best.Weapon,
                ActorId = best.ActorId,
                Ut = best.Ut
            };
            return true;
        }

        public void Prune(double ut)
        {
            if (_records.Count == 0)
            {
                return;
            }

            // The list stays in insertion order, so RemoveRange drops the earliest added, which
            // need not be the earliest by ut.
            _records.RemoveAll(record => ut - record.Ut > WindowSeconds);
            if (_records.Count > MaxRecords)
            {
                _records.RemoveRange(0, _records.Count - MaxRecords);
            }
        }

        public void Clear()
        {
            _records.Clear();
        }

        private sealed class AttackRecord
        {
            public string AttackerId;
            public string TargetId;
            public string Weapon;
            public string ActorId;
            public double Ut;
        }
    }

    /// <summary>
    /// Merges release signals with the same vessel and kind into one burst. A release joins while
    /// it comes within BurstGapSeconds of the burst's end and MaxBurstSeconds of its start.
    /// </summary>
    public sealed class CountermeasureBurstTracker
    {
        public const double BurstGapSeconds = 2.0;
        public const double MaxBurstSeconds = 8.0;

        private readonly Dictionary<string, CountermeasureReleaseSignal> _pending =
            new Dictionary<string, CountermeasureReleaseSignal>();
        private readonly List<CountermeasureReleaseSignal> _completed = new List<CountermeasureReleaseSignal>();

        /// <summary>
        /// Returns bursts completed in this call, either broken by a new release or gone stale by
        /// ut. The first release of a burst is stored and changed in place, so the caller's object
        /// grows as later releases merge into it.
        /// </summary>
        public IReadOnlyList<CountermeasureReleaseSignal> Poll(
            IEnumerable<CountermeasureReleaseSignal> releases, double ut)
        {
            _completed.Clear();
            if (releases != null)
            {
                foreach (CountermeasureReleaseSignal release in releases)
                {
                    // Null releases and releases with no count are skipped.
                    if (release == null || release.Count <= 0)
                    {
                        continue;
                    }

                    string key = KeyOf(release);
                    CountermeasureReleaseSignal existing;
                    if (_pending.TryGetValue(key, out existing))
                    {
                        // Example: a burst from 10.0 to 11.0 takes a release at 12.5 (gap 1.5, age
                        // 2.5). A release at 13.5 has gap 2.5, so the old burst completes and a
                        // new one starts.
                        double gap = release.Ut - existing.EndUt;
                        double age = release.Ut - existing.Ut;
                        if (gap <= BurstGapSeconds && age <= MaxBurstSeconds)
                        {
                            existing.Count += release.Count;
                            existing.EndUt = Math.Max(existing.EndUt, release.Ut);
                            continue;
                        }
                        // The old burst is emitted before the new release takes its key.
                        Complete(key);
                    }
                    _pending[key] = release;
                }
            }

            // Runs after the inputs, so a burst extended in this call is judged by its new EndUt.
            FlushStale(ut);
            return _completed;
        }

        /// <summary>
        /// Emits every pending burst whatever its age and leaves none pending; this shares the list
        /// Poll returns.
        /// </summary>
        public IReadOnlyList<CountermeasureReleaseSignal> FlushAll()
        {
            _completed.Clear();
            // Keys are copied because Complete removes from _pending inside the loop.
            foreach (string key in new List<string>(_pending.Keys))
            {
                Complete(key);
            }
            return _completed;
        }

        public void Reset()
        {
            _pending.Clear();
            _completed.Clear();
        }

        private void FlushStale(double ut)
        {
            if (_pending.Count == 0) return;
            List<string> stale = null;
            foreach (KeyValuePair<string, CountermeasureReleaseSignal> pair in _pending)
            {
                // Uses the same limits as merging: more than BurstGapSeconds since the last
                // release, or more than MaxBurstSeconds since the first.
                if (ut - pair.Value.EndUt > BurstGapSeconds || ut - pair.Value.Ut > MaxBurstSeconds)
                {
                    if (stale == null) stale = new List<string>();
                    stale.Add(pair.Key);
                }
            }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++)
            {
                Complete(stale[i]);
            }
        }

        private void Complete(string key)
        {
            CountermeasureReleaseSignal value;
            if (!_pending.TryGetValue(key, out value))
            {
                return;
            }
            _pending.Remove(key);
            _completed.Add(value);
        }

        /// <summary>
        /// Part and module are not in the key, so same-kind releases from different dispensers on
        /// one vessel join one burst, which keeps the first release's part and position.
        /// </summary>
        private static string KeyOf(CountermeasureReleaseSignal release)
        {
            return release.VesselId + "|" + release.Kind.ToString();
        }
    }

    /// <summary>
    /// Detects releases by watching each dispenser's remaining count fall between polls. The key is
    /// vessel, part and module index.
    /// </summary>
    public sealed class CountermeasureTracker
    {
        private readonly Dictionary<string, State> _states = new Dictionary<string, State>();
        private readonly List<CountermeasureReleaseSignal> _released = new List<CountermeasureReleaseSignal>();

        /// <summary>
        /// The next poll reseeds every count, so changes across a reset are not reported.
        /// </summary>
        public void Reset()
        {
            _states.Clear();
        }

        public IReadOnlyList<CountermeasureReleaseSignal> Poll(IEnumerable<CountermeasureInput> inputs)
        {
            _released.Clear();
            // The returned list is reused and cleared on the next Poll.
            if (inputs == null) return _released;

            foreach (CountermeasureInput input in inputs)
            {
                string key = input.VesselId + "|" + input.PartId + "|" + input.ModuleIndex;
                State state;
                // The first sighting only records a baseline, so nothing is released on the poll
                // where a dispenser first appears.
                if (!_states.TryGetValue(key, out state))
                {
                    state = new State { Initialized = true, LastCount = input.Count };
                    _states[key] = state;
                    continue;
                }

                int previous = state.LastCount;
                state.LastCount = input.Count;
                // A rising or unchanged count updates the baseline without a release.
                if (input.Count >= previous) continue;

                int released = previous - input.Count;
                // A drop larger than 128 in one poll is reported as a single release. For example,
                // 200 to 50 gives Count 1, while 10 to 7 gives 3.
                if (released > 128) released = 1;

                BdaCountermeasureKind kind = BdaCombatKinds.CountermeasureKind(input.CountermeasureType);
                // The release velocity adds the eject velocity, along the normalized direction, to
                // the vessel's velocity.
                _released.Add(new CountermeasureReleaseSignal
                {
                    VesselId = input.VesselId,
                    PartId = input.PartId,
                    ModuleIndex = input.ModuleIndex,
                    Ut = input.Ut,
                    EndUt = input.Ut,
                    Count = released,
                    Kind = kind,
                    CountermeasureType = input.CountermeasureType,
                    EjectVelocity = input.EjectVelocity,
                    PositionBf = input.PositionBf,
                    DirectionBf = input.DirectionBf,
                    VelocityBf = input.VesselVelocityBf +
                                 input.DirectionBf.Normalized() * input.EjectVelocity
                });
            }

            return _released;
        }

        private sealed class State
        {
            public bool Initialized;
            public int LastCount;
        }
    }

    /// <summary>
    /// Groups each weapon module's shots into bursts. A burst is split by a pause longer than
    /// GapSeconds, a length reaching MaxBurstSeconds, an aim change beyond MaxDirectionChangeDeg, a
    /// reload, or a rise in remaining rounds.
    /// </summary>
    public sealed class GunfireBurstTracker
    {
        public const double GapSeconds = 0.4;
        public const double MaxBurstSeconds = 0.75;
        public const double MaxDirectionChangeDeg = 8.0;

        private readonly Dictionary<string, WeaponState> _states = new Dictionary<string, WeaponState>();
        private readonly List<GunfireBurstSignal> _completed = new List<GunfireBurstSignal>();

        /// <summary>
        /// Drops active bursts without emitting them.
        /// </summary>
        public void Reset()
        {
            _states.Clear();
        }

        /// <summary>
        /// Returns only bursts closed by later shots in this call; quiet bursts close through
        /// FlushStale or FlushAll. All three share one result list, and each clears it.
        /// </summary>
        public IReadOnlyList<GunfireBurstSignal> Poll(IEnumerable<GunfireInput> inputs)
        {
            _completed.Clear();
            if (inputs != null)
            {
                foreach (GunfireInput input in inputs)
                {
                    Observe(input);
                }
            }
            return _completed;
        }

        /// <summary>
        /// Closes bursts whose last shot is more than GapSeconds before ut. The weapon state stays,
        /// so shot detection carries on from the stored values.
        /// </summary>
        public IReadOnlyList<GunfireBurstSignal> FlushStale(double ut)
        {
            _completed.Clear();
            List<string> keys = new List<string>(_states.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                WeaponState state;
                if (_states.TryGetValue(keys[i], out state) &&
                    state.Active != null && ut - state.Active.LastShotUt > GapSeconds)
                {
                    Flush(state);
                }
            }
            return _completed;
        }

        /// <summary>
        /// Closes every active burst regardless of age.
        /// </summary>
        public IReadOnlyList<GunfireBurstSignal> FlushAll()
        {
            _completed.Clear();
            List<string> keys = new List<string>(_states.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                WeaponState state;
                if (_states.TryGetValue(keys[i], out state))
                {
                    Flush(state);
                }
            }
            return _completed;
        }

        /// <summary>
        /// A shot is detected when the weapon's TimeFired changes between polls; the first poll of
        /// a weapon only seeds the stored values.
        /// </summary>
        private void Observe(GunfireInput input)
        {
            string key = input.VesselId + "|" + input.PartId + "|" + input.ModuleIndex;
            WeaponState state;
            if (!_states.TryGetValue(key, out state))
            {
                state = new WeaponState();
                _states[key] = state;
            }

            if (!state.Initialized)
            {
                state.Initialized = true;
                state.LastTimeFired = input.TimeFired;
                state.LastRoundsRemaining = input.RoundsRemaining;
                state.LastSeenUt = input.Ut;
                return;
            }

            // deltaTime spans the polls of this weapon, not the shots, and feeds the rate-based
            // round estimate.
            double deltaTime = input.Ut - state.LastSeenUt;
            state.LastSeenUt = input.Ut;
            // A change under 0.0001 counts as no shot. LastRoundsRemaining is then kept, so any
            // drop across quiet polls is added to the next detected shot.
            if (Math.Abs(input.TimeFired - state.LastTimeFired) < 0.0001)
            {
                return;
            }

            // A backwards clock gives dt 0, which pushes the estimate down to its floor of 1.
            if (deltaTime < 0) deltaTime = 0;
            int rounds = EstimateRounds(input, state.LastRoundsRemaining, deltaTime);
            // Reloading, or a remaining count above the last one (a refill), ends the current
            // burst, and this shot opens a new one of one round.
            if (input.IsReloading || input.RoundsRemaining > state.LastRoundsRemaining)
            {
                Flush(state);
                rounds = 1;
            }

            if (state.Active == null)
            {
                state.Active = Start(input, rounds);
            }
            else
            {
                // tooLong uses >=, so a shot exactly MaxBurstSeconds after the start opens a new
                // burst. Example: a burst starts at 10.0 with its last shot at 10.5. A shot at
                // 10.7 joins it, but one at 10.75 (length 0.75) or 10.95 (gap 0.45) starts a new
                // burst.
                bool tooLong = input.Ut - state.Active.StartUt >= MaxBurstSeconds;
                bool gap = input.Ut - state.Active.LastShotUt > GapSeconds;
                // Aim is compared with the burst's first direction, not its latest, so a slow
                // sweep splits once its total drift passes 8 degrees.
                bool changed = state.Active.DirectionBf.AngleDegrees(input.DirectionBf) >
                               MaxDirectionChangeDeg;
                if (tooLong || gap || changed)
                {
                    Flush(state);
                    state.Active = Start(input, rounds);
                }
                else
                {
                    // Position and weapon details stay from the first shot; only the count, last
                    // time, end direction and rate change.
                    state.Active.Rounds += rounds;
                    state.Active.LastShotUt = input.Ut;
                    state.Active.EndDirectionBf = input.DirectionBf;
                    state.Active.RoundsPerMinute = input.RoundsPerMinute;
                }
            }

            // Baselines move forward only after a detected shot.
            state.LastTimeFired = input.TimeFired;
            state.LastRoundsRemaining = input.RoundsRemaining;
        }

        /// <summary>
        /// Trusts the drop in remaining rounds when it is positive and no more than three times the
        /// rate-expected count plus 2. Otherwise it returns the rate estimate, rounded and at least
        /// 1. Example: 600 rpm over 0.1 s expects 1 round and allows up to 5, so a drop of 4
        /// returns 4 and a drop of 0 returns 1.
        /// </summary>
        private static int EstimateRounds(GunfireInput input, int lastRounds, double dt)
        {
            if (input.IsReloading || input.RoundsRemaining > lastRounds)
            {
                return 1;
            }

            // Each shot lowers the remaining count, so the rounds fired are the drop since the last one.
            int delta = lastRounds - input.RoundsRemaining;
            // With no positive rate, one round per poll is expected.
            double expectedMax = input.RoundsPerMinute > 0
                ? input.RoundsPerMinute * dt / 60.0
                : 1.0;
            int maxReasonable = (int)Math.Ceiling(expectedMax * 3.0) + 2;
            if (delta > 0 && delta <= maxReasonable)
            {
                return delta;
            }

            int estimated = (int)Math.Round(expectedMax);
            return estimated < 1 ? 1 : estimated;
        }

        /// <summary>
        /// Rounds are clamped to at least 1, so every burst counts its opening shot.
        /// </summary>
        private static Burst Start(GunfireInput input, int rounds)
        {
            return new Burst
            {
                VesselId = input.VesselId,
                PartId = input.PartId,
                ModuleIndex = input.ModuleIndex,
                StartUt = input.Ut,
                LastShotUt = input.Ut,
                Rounds = rounds < 1 ? 1 : rounds,
                PositionBf = input.PositionBf,
                DirectionBf = input.DirectionBf,
                EndDirectionBf = input.DirectionBf,
                RoundsPerMinute = input.RoundsPerMinute,
                WeaponType = input.WeaponType,
                Ammo = input.Ammo,
                Caliber = input.Caliber,
                MuzzleSpeed = input.MuzzleSpeed,
                TracerColor = input.TracerColor
            };
        }

        /// <summary>
        /// Does nothing without an active burst; the last shot time becomes the signal's EndUt.
        /// </summary>
        private void Flush(WeaponState state)
        {
            Burst burst = state.Active;
            if (burst == null) return;
            state.Active = null;

            _completed.Add(new GunfireBurstSignal
            {
                VesselId = burst.VesselId,
                PartId = burst.PartId,
                ModuleIndex = burst.ModuleIndex,
                StartUt = burst.StartUt,
                EndUt = burst.LastShotUt,
                Rounds = burst.Rounds,
                PositionBf = burst.PositionBf,
                DirectionBf = burst.DirectionBf,
                EndDirectionBf = burst.EndDirectionBf,
                RoundsPerMinute = burst.RoundsPerMinute,
                WeaponType = burst.WeaponType,
                Ammo = burst.Ammo,
                Caliber = burst.Caliber,
                MuzzleSpeed = burst.MuzzleSpeed,
                TracerColor = burst.TracerColor
            });
        }

        /// <summary>
        /// LastTimeFired and LastRoundsRemaining hold the values at the last detected shot;
        /// LastSeenUt holds the last poll of this weapon.
        /// </summary>
        private sealed class WeaponState
        {
            public bool Initialized;
            public double LastTimeFired;
            public int LastRoundsRemaining;
            public double LastSeenUt;
            public Burst Active;
        }

        private sealed class Burst
        {
            public string VesselId;
            public string PartId;
            public int ModuleIndex;
            public double StartUt;
            public double LastShotUt;
            public int Rounds;
            public Vec3d PositionBf;
            public Vec3d DirectionBf;
            public Vec3d EndDirectionBf;
            public double RoundsPerMinute;
            public string WeaponType;
            public string Ammo;
            public double Caliber;
            public double MuzzleSpeed;
            public string TracerColor;
        }
    }

    /// <summary>
    /// Reports falls in vessel health against a baseline. The baseline rises with repairs and drops
    /// only when a signal is emitted, so small losses add up until they pass MinimumDrop.
    /// </summary>
    public sealed class HealthDropTracker
    {
        /// <summary>
        /// A smaller fall, on the 0..1 scale, is held back and keeps adding up against the same
        /// baseline.
        /// </summary>
        public const float MinimumDrop = 0.002f;
        /// <summary>
        /// At most one signal per vessel in this many seconds. Damage taken between signals is
        /// reported with the next allowed one.
        /// </summary>
        public const double MinimumIntervalSeconds = 0.5;

        private readonly Dictionary<string, State> _states =
            new Dictionary<string, State>();
        private readonly List<HealthDropSignal> _drops = new List<HealthDropSignal>();

        /// <summary>
        /// The next poll reseeds every vessel, so damage across a Clear is not reported.
        /// </summary>
        public void Clear()
        {
            _states.Clear();
        }

        public IReadOnlyList<HealthDropSignal> Poll(IEnumerable<HealthInput> inputs, double ut)
        {
            _drops.Clear();
            if (inputs == null)
            {
                return _drops;
            }

            foreach (HealthInput input in inputs)
            {
                // Vessels with no id or with non-finite health are skipped and keep their state.
                if (input.VesselId == null ||
                    float.IsNaN(input.Health) || float.IsInfinity(input.Health))
                {
                    continue;
                }

                float health = Clamp01(input.Health);
                State state;
                if (!_states.TryGetValue(input.VesselId, out state))
                {
                    // LastEmitUt starts at negative infinity, so the interval does not hold back
                    // the first real drop.
                    _states[input.VesselId] = new State
                    {
                        Initialized = true,
                        Baseline = health,
                        LastEmitUt = double.NegativeInfinity
                    };
                    continue;
                }

                if (health > state.Baseline)
                {
                    // Repair is not damage. Start the next drop from the repaired health.
                    state.Baseline = health;
                    continue;
                }

                // Example: baseline 0.80 and health 0.799 give damage 0.001, which is held back. A
                // later 0.79 gives about 0.01 and emits Before 0.80, After 0.79.
                float damage = state.Baseline - health;
                if (damage < MinimumDrop || ut - state.LastEmitUt < MinimumIntervalSeconds)
                {
                    continue;
                }

                _drops.Add(new HealthDropSignal
                {
                    VesselId = input.VesselId,
                    Ut = ut,
                    Before = state.Baseline,
                    After = health,
                    Damage = damage
                });
                // The next drop is measured from this health.
                state.Baseline = health;
                state.LastEmitUt = ut;
            }

            return _drops;
        }

        public void Remove(string vesselId)
        {
            if (vesselId != null) _states.Remove(vesselId);
        }

        private static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            return value > 1f ? 1f : value;
        }

        private sealed class State
        {
            public bool Initialized;
            public float Baseline;
            public double LastEmitUt;
        }
    }
}
