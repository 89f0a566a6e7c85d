/*
 * Reads a vessel's combat state by reflection, over whichever loaded assemblies define types named
 * MissileFire, VesselRadarData or HitpointTracker. Snapshot scans the vessel's parts for modules
 * of those types and reads team, health, primary weapon and the locked target through
 * BdaReflectionCache. Each call also updates the locks kept per source vessel in _activeLocks; a
 * lock that ends moves to _closedLocks until DrainClosedLocks hands it out. Stop closes every open
 * lock and blocks new ones until Reset, so a recording calls Stop and then drains once more.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using KerbTac.Core.Bda;

namespace KerbTac.Recorder.Bda
{
    public sealed class BdaReflectionAdapter : IBdaAdapter
    {
        /// <summary>
        /// Shared empty results, so a drain with nothing to report allocates nothing.
        /// </summary>
        private static readonly BdaEffectSnapshot[] NoEffects = new BdaEffectSnapshot[0];
        private static readonly BdaLockSnapshot[] NoLocks = new BdaLockSnapshot[0];

        /// <summary>
        /// Each of the three types is null when no loaded assembly has a type of that name.
        /// </summary>
        private readonly Type _missileFireType;
        private readonly Type _radarType;
        private readonly Type _hitpointType;
        /// <summary>
        /// Game-time source for lock start and end; without it every lock time is 0.
        /// </summary>
        private readonly Func<double> _utProvider;
        /// <summary>
        /// Receives warnings; when null, nothing is reported.
        /// </summary>
        private readonly Action<string> _warn;

        /// <summary>
        /// Open lock per source vessel id, so each source holds at most one.
        /// </summary>
        private readonly Dictionary<string, ActiveLock> _activeLocks = new Dictionary<string, ActiveLock>();
        /// <summary>
        /// Ended locks waiting for DrainClosedLocks.
        /// </summary>
        private readonly List<BdaLockSnapshot> _closedLocks = new List<BdaLockSnapshot>();
        /// <summary>
        /// Keys already warned about; Reset keeps them, so each warning shows once per adapter.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Set by Stop, cleared by Reset; while set, Snapshot opens no lock.
        /// </summary>
        private bool _stopped;

        /// <summary>
        /// Without a clock or warning sink, lock times are 0 and failures are silent.
        /// </summary>
        public BdaReflectionAdapter(IEnumerable<Assembly> assemblies)
            : this(assemblies, null, null)
        {
        }

        public BdaReflectionAdapter(IEnumerable<Assembly> assemblies, Func<double> utProvider, Action<string> warn)
        {
            _utProvider = utProvider;
            _warn = warn;
            // Types are matched by simple name only; the first match across the assemblies wins.
            _missileFireType = FindType(assemblies, "MissileFire");
            _radarType = FindType(assemblies, "VesselRadarData");
            _hitpointType = FindType(assemblies, "HitpointTracker");
        }

        public bool IsAvailable
        {
            // One found type is enough; Snapshot reads what it can and leaves the rest at their
            // fallbacks.
            get { return _missileFireType != null || _radarType != null || _hitpointType != null; }
        }

        public BdaVesselSnapshot Snapshot(Vessel vessel)
        {
            // An unavailable adapter or a null vessel gets the neutral snapshot with full health.
            BdaVesselSnapshot snapshot = Neutral();
            if (!IsAvailable || vessel == null)
                return snapshot;
            // From here Health starts as NaN, so a failure before ReadHealth leaves it NaN, and
            // RecordingSession.ObserveCombatState then keeps the craft's last health and loadout.
            snapshot.Health = float.NaN;

            try
            {
                object missileFire = FindModule(vessel, _missileFireType);
                object team = BdaReflectionCache.Get(missileFire, "teamString", "TeamName", "team", "Team");
                // The team member may be a plain string or an object whose name is read instead.
                string teamText = AsString(team) ?? NameOf(team);
                snapshot.Team = teamText;
                snapshot.Side = NormalizeSide(teamText);
                snapshot.Health = ReadHealth(vessel);
                object primary = BdaReflectionCache.Get(missileFire, "CurrentMissile", "currentWeapon", "selectedWeapon", "weaponName");
                snapshot.PrimaryWeapon = NameOf(primary);
                // A fractional count is truncated; a missing one stays -1, meaning unknown.
                snapshot.FiredMissiles = (int)ToDouble(BdaReflectionCache.Get(missileFire, "firedMissiles", "FiredMissiles"), -1.0);

                object radar = FindModule(vessel, _radarType);
                string lockedTargetId = null;
                bool stt = false;
                // A radar lock takes precedence; it counts as "stt" only when a target id is
                // actually resolved from lockedTargetData.
                if (radar != null && ToBool(BdaReflectionCache.Get(radar, "locked", "Locked"), false))
                {
                    lockedTargetId = TargetIdOf(BdaReflectionCache.Get(BdaReflectionCache.Get(radar, "lockedTargetData", "LockedTargetData"), "vessel", "Vessel"));
                    stt = lockedTargetId != null;
                }
                // Without a radar lock, the weapon manager's own target members are tried, and any
                // target found counts as "track".
                if (lockedTargetId == null)
                    lockedTargetId = TargetIdOf(BdaReflectionCache.Get(missileFire, "guardTarget", "currentTarget", "targetOverride", "lockedVessel", "lockedTarget"));
                snapshot.LockedTargetId = lockedTargetId;

                if (!_stopped)
                    UpdateLock(IdOf(vessel), lockedTargetId, Now(), stt ? "stt" : "track");
            }
            catch (Exception exception)
            {
                // The snapshot keeps whatever was filled in before the exception.
                WarnOnce("snapshot", "snapshot failed: " + exception.Message);
            }

            return snapshot;
        }

        public void Reset()
        {
            _stopped = false;
            _activeLocks.Clear();
            _closedLocks.Clear();
        }

        /// <summary>
        /// Every open lock is closed at the same time, so all of them share one end time.
        /// </summary>
        public void Stop()
        {
            if (_stopped)
                return;
            double now = Now();
            // The keys are copied first because CloseLock removes entries from the dictionary
            // being walked.
            var sources = new List<string>(_activeLocks.Keys);
            for (int i = 0; i < sources.Count; i++)
                CloseLock(sources[i], now);
            _stopped = true;
        }

        /// <summary>
        /// Each closed lock is returned exactly once; the list is copied before it is cleared.
        /// </summary>
        public IReadOnlyList<BdaLockSnapshot> DrainClosedLocks()
        {
            if (_closedLocks.Count == 0)
                return NoLocks;
            BdaLockSnapshot[] values = _closedLocks.ToArray();
            _closedLocks.Clear();
            return values;
        }

        public IReadOnlyList<BdaEffectSnapshot> DrainEffects()
        {
            // This adapter never produces effects.
            return NoEffects;
        }

        /// <summary>
        /// Example: source "A" locks "B" at UT 10 and switches to "C" at 15; the A→B lock closes
        /// with end 15 and A→C opens with start 15. The same target again changes nothing, and a
        /// null target only closes.
        /// </summary>
        private void UpdateLock(string sourceId, string targetId, double now, string mode)
        {
            // A vessel that reports itself as its own target holds no lock. A null source skips
            // CloseLock, because a dictionary key cannot be null.
            if (string.IsNullOrEmpty(sourceId) || sourceId == targetId)
            {
                if (sourceId != null)
                    CloseLock(sourceId, now);
                return;
            }

            ActiveLock current;
            _activeLocks.TryGetValue(sourceId, out current);
            if (current != null && string.Equals(current.TargetId, targetId, StringComparison.Ordinal))
                return;
            if (current != null)
                CloseLock(sourceId, now);
            if (targetId == null || _stopped)
                return;

            _activeLocks[sourceId] = new ActiveLock
            {
                TargetId = targetId,
                Sensor = "radar",
                Mode = mode,
                StartUt = now
            };
        }

        /// <summary>
        /// EndUt never precedes StartUt; a lock started at 12 and closed while the clock reads 0
        /// ends at 12.
        /// </summary>
        private void CloseLock(string sourceId, double now)
        {
            ActiveLock current;
            if (!_activeLocks.TryGetValue(sourceId, out current))
                return;
            _activeLocks.Remove(sourceId);
            _closedLocks.Add(new BdaLockSnapshot
            {
                SourceId = sourceId,
                TargetId = current.TargetId,
                Sensor = current.Sensor,
                Mode = current.Mode,
                StartUt = current.StartUt,
                EndUt = Math.Max(current.StartUt, now)
            });
        }

        /// <summary>
        /// When the provider is missing or throws, the time is 0.
        /// </summary>
        private double Now()
        {
            if (_utProvider == null)
                return 0.0;
            try { return _utProvider(); }
            catch { return 0.0; }
        }

        /// <summary>
        /// FiredMissiles -1 stands for an unknown count.
        /// </summary>
        private static BdaVesselSnapshot Neutral()
        {
            return new BdaVesselSnapshot
            {
                Team = null,
                Side = "neutral",
                Health = 1.0f,
                PrimaryWeapon = null,
                LockedTargetId = null,
                FiredMissiles = -1
            };
        }

        /// <summary>
        /// Returns the first module, in part order, whose type is moduleType or derives from it. A
        /// failed scan warns once under "modules" and yields null.
        /// </summary>
        private object FindModule(Vessel vessel, Type moduleType)
        {
            if (vessel == null || moduleType == null) return null;
            try
            {
                IEnumerable parts = BdaReflectionCache.Get(vessel, "parts", "Parts") as IEnumerable;
                if (parts == null) return null;
                foreach (object part in parts)
                {
                    if (part == null) continue;
                    IEnumerable modules = BdaReflectionCache.Get(part, "Modules", "modules") as IEnumerable;
                    if (modules == null) continue;
                    foreach (object module in modules)
                    {
                        if (module != null && moduleType.IsAssignableFrom(module.GetType()))
                            return module;
                    }
                }
            }
            catch (Exception exception) { WarnOnce("modules", "module scan failed: " + exception.Message); }
            return null;
        }

        /// <summary>
        /// Sums current and maximum hitpoints over every hitpoint module, skipping any whose values
        /// are NaN, infinite or have a maximum of 0 or less. Example: parts at 50/100 and -10/200
        /// give (50+0)/300 ≈ 0.167. A part reading 120/100 alone clamps to 1.0. With no valid
        /// module, the result is NaN.
        /// </summary>
        private float ReadHealth(Vessel vessel)
        {
            if (vessel == null || _hitpointType == null) return float.NaN;
            double current = 0.0;
            double max = 0.0;
            bool found = false;
            try
            {
                IEnumerable parts = BdaReflectionCache.Get(vessel, "parts", "Parts") as IEnumerable;
                if (parts == null) return float.NaN;
                foreach (object part in parts)
                {
                    if (part == null) continue;
                    IEnumerable modules = BdaReflectionCache.Get(part, "Modules", "modules") as IEnumerable;
                    if (modules == null) continue;
                    foreach (object module in modules)
                    {
                        if (module == null || !_hitpointType.IsAssignableFrom(module.GetType())) continue;
                        double hp = ToDouble(Get(module, "Hitpoints", "hitPoints", "hitpoints"), double.NaN);
                        double maxHp = ToDouble(Get(module, "maxHitPoints", "maxHitpoints", "MaxHitpoints"), double.NaN);
                        if (double.IsNaN(hp) || double.IsInfinity(hp) || double.IsNaN(maxHp) || double.IsInfinity(maxHp) || maxHp <= 0.0)
                            continue;
                        current += Math.Max(0.0, hp);
                        max += maxHp;
                        found = true;
                    }
                }
            }
            catch (Exception exception)
            {
                WarnOnce("health", "health scan failed: " + exception.Message);
                return float.NaN;
            }
            if (!found || max <= 0.0) return float.NaN;
            double value = current / max;
            return value < 0.0 ? 0.0f : value > 1.0 ? 1.0f : (float)value;
        }

        /// <summary>
        /// Warnings are keyed by the first name only, so one missing field name warns once whatever
        /// type lacks it.
        /// </summary>
        private object Get(object instance, params string[] names)
        {
            object value = BdaReflectionCache.Get(instance, names);
            if (value == null && instance != null)
                WarnOnce("field:" + names[0], "field '" + names[0] + "' not found on " + instance.GetType().Name);
            return value;
        }

        private static double ToDouble(object value, double fallback)
        {
            if (value == null) return fallback;
            // Convert handles boxed numbers and numeric strings; anything it rejects gives the
            // fallback.
            try { return Convert.ToDouble(value); } catch { return fallback; }
        }

        private static string AsString(object value)
        {
            return value as string;
        }

        private static bool ToBool(object value, bool fallback)
        {
            if (value == null) return fallback;
            if (value is bool) return (bool)value;
            bool parsed;
            // Strings "true" or "false", in any case, parse; anything else gives the fallback.
            return bool.TryParse(value.ToString(), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Tries the value as a string, then its name-like members, then ToString.
        /// </summary>
        private static string NameOf(object value)
        {
            if (value == null) return null;
            string text = value as string;
            if (text != null) return text;
            string fromMember = BdaReflectionCache.Get(value, "name", "Name", "DisplayName", "shortName", "weaponName") as string;
            if (fromMember != null) return fromMember;
            try { return value.ToString(); } catch { return null; }
        }

        /// <summary>
        /// The value may be the target itself or an object that wraps it in a Vessel member.
        /// </summary>
        private static string TargetIdOf(object value)
        {
            if (value == null) return null;
            string direct = IdOf(value);
            if (direct != null) return direct;
            return IdOf(BdaReflectionCache.Get(value, "Vessel", "vessel"));
        }

        /// <summary>
        /// A string is taken as the id itself; otherwise the first id member found is turned into
        /// text.
        /// </summary>
        private static string IdOf(object value)
        {
            if (value == null) return null;
            string text = value as string;
            if (text != null) return text;
            object raw = BdaReflectionCache.Get(value, "id", "Id", "flightID", "FlightID");
            if (raw == null) return null;
            return raw.ToString();
        }

        /// <summary>
        /// Example: " Enemy Forces " becomes "enemy forces", which is red. The single letters "a"
        /// and "b" map to blue and red. Blue words are tested first, so a team naming both colours
        /// is blue.
        /// </summary>
        private static string NormalizeSide(string team)
        {
            if (string.IsNullOrEmpty(team)) return "neutral";
            string value = team.Trim().ToLowerInvariant();
            if (value == "a") return "blue";
            if (value == "b") return "red";
            if (value.Contains("blue") || value.Contains("friendly") || value.Contains("ally") || value.Contains("allied")) return "blue";
            if (value.Contains("red") || value.Contains("enemy") || value.Contains("hostile")) return "red";
            return "neutral";
        }

        private void WarnOnce(string key, string message)
        {
            // HashSet.Add is false for a key already seen, which keeps repeats out; an exception
            // from the sink is swallowed.
            if (_warn == null || !_warned.Add(key))
                return;
            try { _warn("BDA " + message); } catch { }
        }

        private static Type FindType(IEnumerable<Assembly> assemblies, string name)
        {
            if (assemblies == null) return null;
            foreach (Assembly assembly in assemblies)
            {
                if (assembly == null) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException exception) { types = exception.Types; }
                catch { continue; }
                if (types == null) continue;
                for (int i = 0; i < types.Length; i++)
                {
                    Type type = types[i];
                    if (type != null && string.Equals(type.Name, name, StringComparison.Ordinal))
                        return type;
                }
            }
            return null;
        }

        /// <summary>
        /// A lock still open; CloseLock copies it into a BdaLockSnapshot with its end time.
        /// </summary>
        private sealed class ActiveLock
        {
            public string TargetId;
            public string Sensor;
            public string Mode;
            public double StartUt;
        }
    }
}
