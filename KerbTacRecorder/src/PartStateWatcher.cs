/*
 * Detects landing-gear and engine on/off flips by polling each part's module state through cached
 * reflection readers and comparing it with the value stored at the previous Poll. Poll checks the
 * Gear action group first, then walks every part. Gear state comes from the first gear-like module
 * whose value can be read, and engine state from each engine-like module. The first Poll after
 * construction or Reset only records values; later polls add one PartStateChange per flip to the
 * caller's lists. Readers are built once per module Type and cached, null included, so the
 * reflection lookup runs only the first time a type is seen.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace KerbTac.Recorder
{
    /// <summary>
    /// Spots gear and engine toggles by reading each part's module state on every poll.
    /// </summary>
    internal sealed class PartStateWatcher
    {
        /// <summary>
        /// Holds a delegate that turns a module object into a bool. A null cache entry means the
        /// type has no usable member.
        /// </summary>
        private sealed class Accessor
        {
            public Func<object, bool> Read;
        }

        /// <summary>
        /// False until the first full Poll ends; it keeps that poll from reporting anything.
        /// </summary>
        private bool _seeded;
        /// <summary>
        /// The action group is seeded on its own, since PollGearActionGroup can succeed or fail
        /// apart from the part walk.
        /// </summary>
        private bool _gearGroupSeeded;
        private bool _gearGroupState;

        /// <summary>
        /// Keyed by the Part and PartModule objects themselves; entries stay until Reset.
        /// </summary>
        private readonly Dictionary<Part, bool> _gearState = new Dictionary<Part, bool>();
        private readonly Dictionary<PartModule, bool> _engineState = new Dictionary<PartModule, bool>();
        /// <summary>
        /// Reader caches keyed by the module's exact runtime Type; they survive Reset.
        /// </summary>
        private readonly Dictionary<Type, Accessor> _gearAccessors = new Dictionary<Type, Accessor>();
        private readonly Dictionary<Type, Accessor> _engineAccessors = new Dictionary<Type, Accessor>();

        /// <summary>Forget every remembered state; the next <see cref="Poll"/> re-seeds and reports nothing.</summary>
        public void Reset()
        {
            // The reader caches are kept, since a type's members do not change between recordings.
            _gearState.Clear();
            _engineState.Clear();
            _seeded = false;
            _gearGroupSeeded = false;
        }

        /// <summary>
        /// Compares the vessel's parts against the previous poll and appends one change per
        /// flip.
        /// </summary>
        public void Poll(Vessel vessel, List<PartStateChange> gearChanges, List<PartStateChange> engineChanges)
        {
            // A null vessel or parts list does nothing, and nothing is seeded.
            if (vessel == null || vessel.parts == null)
                return;

            // When the group flipped this poll, flips of single parts are not reported, so one
            // group toggle yields a single "Gear" entry rather than one per leg. The parts' new
            // states are still stored below, so they do not report on the next poll either.
            bool gearGroupChanged = PollGearActionGroup(vessel, gearChanges);

            for (int i = 0; i < vessel.parts.Count; i++)
            {
                Part part = vessel.parts[i];
                if (part == null || part.Modules == null)
                    continue;

                bool gearState;
                if (TryReadGearState(part, out gearState))
                {
                    bool previous;
                    // A change is reported only for a part seen before whose value differs, after
                    // seeding, and with no group change this poll; a part seen for the first time
                    // only stores its value.
                    if (_gearState.TryGetValue(part, out previous) && previous != gearState && _seeded
                        && !gearGroupChanged)
                    {
                        // EngineIndex -1 marks a gear entry.
                        gearChanges.Add(new PartStateChange
                        {
                            PartName = VesselSampler.PartName(part),
                            PartId = PartId(part),
                            EngineIndex = -1,
                            State = gearState,
                        });
                    }
                    // Stored on every successful read, reported or not, so the next poll compares
                    // against this value.
                    _gearState[part] = gearState;
                }

                for (int m = 0; m < part.Modules.Count; m++)
                {
                    PartModule module = part.Modules[m];
                    if (module == null)
                        continue;

                    Type type = module.GetType();
                    string typeName = type.Name;
                    // Engine modules are recognised by a type name containing "ModuleEngines" in
                    // any case, which also matches longer names built on it.
                    if (typeName.IndexOf("ModuleEngines", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    Accessor accessor;
                    if (!_engineAccessors.TryGetValue(type, out accessor))
                    {
                        accessor = BuildEngineAccessor(type);
                        _engineAccessors[type] = accessor;
                    }
                    // Types without a usable member are skipped on every poll, with no new lookup.
                    if (accessor == null)
                        continue;

                    bool state;
                    try
                    {
                        // A read that throws is logged and skipped, and the stored value stays as
                        // it was.
                        state = accessor.Read(module);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Reading " + typeName + " state failed: " + ex.Message);
                        continue;
                    }

                    bool previous;
                    if (_engineState.TryGetValue(module, out previous) && previous != state && _seeded)
                    {
                        engineChanges.Add(new PartStateChange
                        {
                            PartName = VesselSampler.PartName(part),
                            PartId = PartId(part),
                            EngineIndex = m,
                            State = state,
                        });
                    }
                    _engineState[module] = state;
                }
            }

            // Set only after the whole walk, so every value gathered on the first poll is recorded
            // without being reported.
            _seeded = true;
        }

        /// <summary>
        /// Returns whether the Gear group flipped since the previous call; the first call only
        /// stores the state. A flip adds one entry named "Gear".
        /// </summary>
        private bool PollGearActionGroup(Vessel vessel, List<PartStateChange> gearChanges)
        {
            try
            {
                ActionGroupList actionGroups = vessel.ActionGroups;
                if (actionGroups == null)
                    return false;

                bool state = actionGroups[KSPActionGroup.Gear];
                bool changed = _gearGroupSeeded && state != _gearGroupState;
                _gearGroupState = state;
                _gearGroupSeeded = true;

                if (changed)
                {
                    gearChanges.Add(new PartStateChange
                    {
                        PartName = "Gear",
                        PartId = "Gear",
                        EngineIndex = -1,
                        State = state,
                    });
                }
                return changed;
            }
            catch (Exception ex)
            {
                Log.Warn("Reading the Gear action group failed: " + ex.Message);
                // On failure the result is false, so flips of single parts are still reported.
                return false;
            }
        }

        /// <summary>
        /// Returns the value of the first gear module whose reader succeeds. A reader that throws
        /// is logged and the next module is tried; false means no module gave a value, and the part
        /// then gets no stored state.
        /// </summary>
        private bool TryReadGearState(Part part, out bool value)
        {
            value = false;
            foreach (PartModule module in part.Modules)
            {
                if (module == null)
                    continue;

                Type type = module.GetType();
                string typeName = type.Name;
                if (!IsGearModule(typeName))
                    continue;

                Accessor accessor;
                if (!_gearAccessors.TryGetValue(type, out accessor))
                {
                    accessor = BuildGearAccessor(type);
                    _gearAccessors[type] = accessor;
                }
                if (accessor == null)
                    continue;

                try
                {
                    value = accessor.Read(module);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warn("Reading " + typeName + " state failed: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// The part's flightID as text, or an empty string for a null part or a failed read.
        /// </summary>
        private static string PartId(Part part)
        {
            try
            {
                return part != null ? part.flightID.ToString() : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Gear modules are recognised by any of three name fragments, in any case.
        /// </summary>
        private static bool IsGearModule(string typeName)
        {
            return typeName.IndexOf("LandingGear", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("LandingLeg", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("WheelDeployment", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Accessor BuildGearAccessor(Type type)
        {
            // Prefer a boolean `deployed` or `gearDeployed` member, then fall back to a
            // `stateString` or `State` member whose text says the gear is deployed.
            Accessor deployed = BuildBoolAccessor(type, "deployed")
                ?? BuildBoolAccessor(type, "gearDeployed");
            if (deployed != null)
                return deployed;

            // Looked up only when neither bool member exists; stateString is tried before State.
            MemberInfo member = FindMember(type, "stateString") ?? FindMember(type, "State");
            if (member == null)
                return null;

            // FindMember returns only a PropertyInfo or a FieldInfo, so the cast in the else
            // branch holds.
            Type memberType = member is PropertyInfo ? ((PropertyInfo)member).PropertyType : ((FieldInfo)member).FieldType;
            if (memberType == typeof(string))
            {
                return new Accessor
                {
                    Read = target => IsDeployedText(ReadMember(target, member) as string),
                };
            }
            if (memberType.IsEnum)
            {
                return new Accessor
                {
                    Read = target => IsDeployedText(ReadMember(target, member).ToString()),
                };
            }
            // Any other member type gives null, and that null is cached for the type.
            return null;
        }

        private static bool IsDeployedText(string text)
        {
            return !string.IsNullOrEmpty(text) && text.IndexOf("Deployed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Logs the distinct gear/deploy PartModule types present on the vessel, so the log
        /// shows which wheel/landing-leg modules this save actually contains.
        /// </summary>
        public static void LogRelevantModules(Vessel vessel)
        {
            // Besides gear modules, this also lists any type whose name contains "Deploy", a wider
            // set than Poll reads.
            if (vessel == null || vessel.parts == null)
                return;

            HashSet<string> names = new HashSet<string>();
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                Part part = vessel.parts[i];
                if (part == null || part.Modules == null)
                    continue;
                for (int m = 0; m < part.Modules.Count; m++)
                {
                    PartModule module = part.Modules[m];
                    if (module == null)
                        continue;
                    string typeName = module.GetType().Name;
                    if (IsGearModule(typeName)
                        || typeName.IndexOf("Deploy", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        names.Add(typeName);
                    }
                }
            }

            if (names.Count == 0)
            {
                Log.Info("No gear/deploy modules found on vessel");
                return;
            }

            List<string> sorted = new List<string>(names);
            // An ordinal sort makes the log line read the same for the same set of modules.
            sorted.Sort(StringComparer.Ordinal);
            Log.Info("Gear/deploy modules: " + string.Join(", ", sorted.ToArray()));
        }

        /// <summary>
        /// EngineIgnited is preferred. isFlamedOut is used only when EngineIgnited is missing or
        /// not a bool, and is inverted, since a flamed-out engine is not running.
        /// </summary>
        private static Accessor BuildEngineAccessor(Type type)
        {
            Accessor ignited = BuildBoolAccessor(type, "EngineIgnited");
            if (ignited != null)
                return ignited;
            Accessor flamedOut = BuildBoolAccessor(type, "isFlamedOut");
            if (flamedOut == null)
                return null;
            // Inverted, so that true means running for both members.
            return new Accessor { Read = target => !flamedOut.Read(target) };
        }

        /// <summary>
        /// Returns null when the member is missing or not a bool, so the caller can try its next
        /// choice.
        /// </summary>
        private static Accessor BuildBoolAccessor(Type type, string name)
        {
            MemberInfo member = FindMember(type, name);
            if (member == null)
                return null;

            Type memberType = member is PropertyInfo ? ((PropertyInfo)member).PropertyType : ((FieldInfo)member).FieldType;
            if (memberType != typeof(bool))
                return null;

            return new Accessor
            {
                Read = target => (bool)ReadMember(target, member),
            };
        }

        /// <summary>
        /// Public member by that name anywhere in the type hierarchy. Accessor keys are the
        /// Type, so two subclasses of one engine module each get their own cached entry.
        /// </summary>
        private static MemberInfo FindMember(Type type, string name)
        {
            // Walks from the exact type up to its base types, checking a property before a field
            // at each level; the most derived match wins.
            for (Type current = type; current != null; current = current.BaseType)
            {
                PropertyInfo property = current.GetProperty(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                // A property that cannot be read is passed over, and a field of the same name may
                // still match.
                if (property != null && property.CanRead)
                    return property;

                FieldInfo field = current.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Handles a property or a field, the two kinds FindMember can return.
        /// </summary>
        private static object ReadMember(object target, MemberInfo member)
        {
            PropertyInfo property = member as PropertyInfo;
            if (property != null)
                return property.GetValue(target, null);
            return ((FieldInfo)member).GetValue(target);
        }
    }
}
