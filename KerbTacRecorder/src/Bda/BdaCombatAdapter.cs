/*
 * Resolves BD Armory types by simple name from the supplied assemblies, then reads their modules
 * on live vessels by reflection and turns what it reads into tracker inputs. PollCombat walks the
 * given vessels, takes weapon and countermeasure modules from a per-vessel cache, converts muzzle
 * and ejector data into body-fixed position and direction using the last rotation passed to
 * SetBodyRotation, and appends whatever bursts or releases the trackers report as complete.
 * PollActors scans loaded vessels for missile modules on craft without fire control or pilot AI
 * and hands the whole batch to the actor tracker. Stop halts polling and flushes open bursts;
 * Reset clears all state so polling can resume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KerbTac.Core;
using KerbTac.Core.Bda;
using UnityEngine;

namespace KerbTac.Recorder.Bda
{
    /// <summary>
    /// Reflective bridge to BD Armory modules. The game assemblies are
    /// optional and their version can differ, so this class never touches a BDA
    /// type directly and simply no-ops when it is absent.
    /// </summary>
    public sealed class BdaCombatAdapter
    {
        /// <summary>
        /// Each type is resolved once here and stays null when no assembly defines a type with that
        /// exact simple name; every use below checks for null before calling IsAssignableFrom.
        /// </summary>
        private readonly Type _weaponType;
        private readonly Type _cmType;
        private readonly Type _missileBaseType;
        private readonly Type _missileLauncherType;
        private readonly Type _fireControlType;
        private readonly Type _pilotAiType;
        /// <summary>
        /// The three trackers keep state across polls, and only Reset clears all of them.
        /// </summary>
        private readonly GunfireBurstTracker _gunfire = new GunfireBurstTracker();
        private readonly CountermeasureTracker _countermeasures = new CountermeasureTracker();
        private readonly ActorTracker _actors = new ActorTracker();
        /// <summary>
        /// Keyed by the vessel's Guid string. An entry is rebuilt when it is 2 or more UT seconds
        /// old or the part count changes. Entries for vessels no longer polled stay until Stop or
        /// Reset.
        /// </summary>
        private readonly Dictionary<string, VesselModules> _modules = new Dictionary<string, VesselModules>();
        /// <summary>
        /// Set by Stop and cleared only by Reset; while it is set, both poll methods return without
        /// output.
        /// </summary>
        private bool _stopped;
        /// <summary>
        /// Starts at identity, so directions pass through unrotated until a finite rotation is
        /// supplied.
        /// </summary>
        private Quatd _bodyRotation = Quatd.Identity;

        public BdaCombatAdapter(IEnumerable<Assembly> assemblies)
        {
            // Only the simple name is matched, ignoring namespace, and the first match in assembly
            // enumeration order wins.
            _weaponType = FindType(assemblies, "ModuleWeapon");
            _cmType = FindType(assemblies, "CMDropper");
            _missileBaseType = FindType(assemblies, "MissileBase");
            _missileLauncherType = FindType(assemblies, "MissileLauncher");
            _fireControlType = FindType(assemblies, "MissileFire");
            _pilotAiType = FindType(assemblies, "BDModulePilotAI");
        }

        /// <summary>
        /// Launcher, fire control and pilot AI types alone do not make the adapter available, but
        /// HasActors accepts MissileLauncher even without MissileBase.
        /// </summary>
        public bool IsAvailable => _weaponType != null || _cmType != null || _missileBaseType != null;
        public bool HasGuns => _weaponType != null;
        public bool HasCountermeasures => _cmType != null;
        public bool HasActors => _missileBaseType != null || _missileLauncherType != null;

        public void SetBodyRotation(Quatd rotation)
        {
            // A non-finite rotation is dropped and the previous value is kept.
            if (rotation.IsFinite) _bodyRotation = rotation;
        }

        /// <summary>
        /// Results are appended to the caller's lists, which are never cleared here; a null vessel
        /// sequence returns before stale bursts are flushed.
        /// </summary>
        public void PollCombat(IEnumerable<Vessel> vessels, double ut, List<GunfireBurstSignal> gunfire, List<CountermeasureReleaseSignal> countermeasures)
        {
            if (_stopped || vessels == null) return;
            foreach (Vessel vessel in vessels)
            {
                if (vessel == null) continue;
                // May return cached module lists, so a module added less than 2 UT seconds ago
                // without a part-count change is not seen yet.
                VesselModules modules = GetModules(vessel, ut);
                for (int i = 0; i < modules.Weapons.Count; i++) PollWeapon(vessel, modules.Weapons[i], ut, gunfire);
                for (int i = 0; i < modules.Countermeasures.Count; i++) PollCountermeasure(vessel, modules.Countermeasures[i], ut, countermeasures);
            }
            // Stale bursts are collected once per call, after every vessel has been polled, and
            // added alongside bursts completed during the walk.
            IReadOnlyList<GunfireBurstSignal> stale = _gunfire.FlushStale(ut);
            for (int i = 0; i < stale.Count; i++) gunfire.Add(stale[i]);
        }

        public ActorPollResult PollActors(double ut)
        {
            if (_stopped || !HasActors) return new ActorPollResult();
            List<ActorInput> inputs = new List<ActorInput>();
            // Uses every loaded vessel, not the sequence given to PollCombat.
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel vessel = vessels[i];
                if (vessel == null || vessel.mainBody == null || IsDebrisLike(vessel)) continue;
                // A MissileBase module is preferred; the launcher type is searched only when none
                // is found.
                object module = FindModule(vessel, _missileBaseType) ?? FindModule(vessel, _missileLauncherType);
                // A vessel holding a MissileFire or BDModulePilotAI module is skipped even if it
                // has a missile module, so only vessels without them become actors.
                if (module == null || HasFireControl(vessel)) continue;
                inputs.Add(BuildActorInput(vessel, module, ut));
            }
            // The tracker receives every candidate from this poll in one list.
            return _actors.Poll(inputs, ut);
        }

        public Vessel FindLoadedVessel(string id)
        {
            // Compares against the Guid's default string form ordinally, so the id must be in
            // lowercase hyphenated form to match.
            if (string.IsNullOrEmpty(id)) return null;
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < vessels.Count; i++)
                if (vessels[i] != null && string.Equals(vessels[i].id.ToString(), id, StringComparison.Ordinal))
                    return vessels[i];
            return null;
        }

        private static Vessel FindLoadedVesselByName(string name)
        {
            // Matching is exact and case-sensitive; with duplicate names, the vessel with the
            // lowest index in the loaded list wins.
            if (string.IsNullOrEmpty(name)) return null;
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < vessels.Count; i++)
                if (vessels[i] != null && string.Equals(vessels[i].vesselName, name, StringComparison.Ordinal))
                    return vessels[i];
            return null;
        }

        /// <summary>
        /// Debris is detected by type or name containing "debris", or by a Probe, Relay or Station
        /// whose name ends in an underscore and digits. Example: type Probe, name "Sat_12" gives
        /// true; "Sat_" or "Sat_1a" gives false; type Ship, name "Sat_12" gives false.
        /// </summary>
        private static bool IsDebrisLike(Vessel vessel)
        {
            string type = vessel.vesselType.ToString();
            if (type.IndexOf("debris", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string name = vessel.vesselName ?? string.Empty;
            if (name.IndexOf("debris", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (type != "Probe" && type != "Relay" && type != "Station") return false;
            int separator = name.LastIndexOf('_');
            if (separator < 0 || separator == name.Length - 1) return false;
            for (int i = separator + 1; i < name.Length; i++)
                if (!char.IsDigit(name[i])) return false;
            return true;
        }

        /// <summary>
        /// Only the gunfire tracker is flushed; the countermeasure and actor trackers keep their
        /// state until Reset.
        /// </summary>
        public IReadOnlyList<GunfireBurstSignal> Stop()
        {
            _stopped = true;
            _modules.Clear();
            return _gunfire.FlushAll();
        }

        /// <summary>
        /// Open bursts are discarded here, not returned, unlike in Stop.
        /// </summary>
        public void Reset()
        {
            _stopped = false;
            _modules.Clear();
            _gunfire.Reset();
            _countermeasures.Reset();
            _actors.Reset();
        }

        private ActorInput BuildActorInput(Vessel vessel, object missile, double ut)
        {
            // The source vessel comes from a direct reference when present; otherwise it is looked
            // up by name among loaded vessels.
            Vessel source = BdaReflectionCache.Get(missile, "SourceVessel", "sourceVessel") as Vessel;
            if (source == null)
                source = FindLoadedVesselByName(AsString(BdaReflectionCache.Get(missile, "SourceVesselName", "sourceVesselName")));
            // The target member may hold a Vessel or a wrapper object; the second read treats a
            // non-Vessel value as a wrapper and takes its Vessel member.
            Vessel target = BdaReflectionCache.Get(missile, "targetVessel", "TargetVessel") as Vessel;
            if (target == null)
            {
                object targetInfo = BdaReflectionCache.Get(missile, "targetVessel", "TargetVessel");
                if (targetInfo != null) target = BdaReflectionCache.Get(targetInfo, "Vessel", "vessel") as Vessel;
            }
            if (target == null)
                target = FindLoadedVesselByName(AsString(BdaReflectionCache.Get(missile, "TargetVesselName", "targetVesselName")));
            // This value serves as the Weapon field and as the display name when the vessel name
            // is empty.
            string shortName = AsString(BdaReflectionCache.Get(missile, "shortName", "WeaponName", "weaponName", "missileName", "displayName", "name"));
            // The weapon class is matched by its string form, so an enum value such as Missile
            // maps directly.
            BdaActorClass actorClass = ParseActorClass(BdaReflectionCache.Invoke(missile, "GetWeaponClass"));
            // Prefers the method result and falls back to a member; a value that cannot convert
            // becomes 0.
            object tnt = BdaReflectionCache.Invoke(missile, "GetTntMass");
            if (tnt == null) tnt = BdaReflectionCache.Get(missile, "tntMass", "TntMass");
            object warhead = BdaReflectionCache.Get(missile, "warheadType", "WarheadType");
            // ParentId and TargetId stay null when no vessel was resolved.
            return new ActorInput
            {
                ActorId = vessel.id.ToString(), Name = string.IsNullOrEmpty(vessel.vesselName) ? shortName : vessel.vesselName,
                ActorClass = actorClass, ParentId = source != null ? source.id.ToString() : null,
                TargetId = target != null ? target.id.ToString() : null, Weapon = shortName,
                Body = BodyCatalog.BodyName(vessel.mainBody), Lat = vessel.latitude, Lon = vessel.longitude,
                Alt = vessel.altitude, Ut = ut, HasExploded = ToBool(BdaReflectionCache.Get(missile, "HasExploded", "hasExploded"), false),
                HasMissed = ToBool(BdaReflectionCache.Get(missile, "HasMissed", "hasMissed"), false),
                TntMass = ToFloat(tnt, 0f), Warhead = AsString(warhead), ExplosionSource = ActorExplosionSource(actorClass)
            };
        }

        /// <summary>
        /// Skips the weapon when timeFired is missing, cannot convert, or is negative. The muzzle
        /// comes from the first fire transform, then the named model transform, then the part's
        /// root transform.
        /// </summary>
        private void PollWeapon(Vessel vessel, ModuleRef module, double ut, List<GunfireBurstSignal> output)
        {
            object timeFiredValue = BdaReflectionCache.Get(module.Module, "timeFired", "TimeFired");
            if (timeFiredValue == null) return;
            float timeFired = ToFloat(timeFiredValue, -1f);
            if (timeFired < 0f) return;
            Transform muzzle = FirstTransform(BdaReflectionCache.Get(module.Module, "fireTransforms"));
            if (muzzle == null) muzzle = FindModelTransform(module.Part, AsString(BdaReflectionCache.Get(module.Module, "muzzleTransformName")));
            if (muzzle == null && module.Part != null) muzzle = module.Part.transform;
            if (muzzle == null) return;
            Quatd rotation = _bodyRotation;
            // Position is the vessel's, not the muzzle's, so all weapons on one vessel report the
            // same position.
            Vec3d bodyPosition = BodyFixed.FromLatLonAlt(vessel.latitude, vessel.longitude, vessel.altitude, vessel.mainBody.Radius);
            // The muzzle's world forward vector is mapped into the body-fixed frame with the
            // current body rotation.
            Vec3d bodyDirection = BodyFixed.DirectionFromWorld(ToVec3d(muzzle.forward), rotation);
            GunfireInput input = new GunfireInput
            {
                VesselId = vessel.id.ToString(), PartId = module.Part != null ? module.Part.flightID.ToString() : null,
                ModuleIndex = module.Index, Ut = ut, TimeFired = timeFired,
                RoundsRemaining = ToInt(BdaReflectionCache.Get(module.Module, "RoundsRemaining", "roundsRemaining"), -1),
                RoundsPerMinute = ToFloat(BdaReflectionCache.Get(module.Module, "roundsPerMinute", "RoundsPerMinute"), 0f),
                IsReloading = ToBool(BdaReflectionCache.Get(module.Module, "isReloading", "IsReloading"), false),
                PositionBf = bodyPosition, DirectionBf = bodyDirection,
                WeaponType = AsString(BdaReflectionCache.Get(module.Module, "weaponType", "WeaponType")),
                Ammo = AsString(BdaReflectionCache.Get(module.Module, "ammoName", "AmmoName")),
                Caliber = ToFloat(BdaReflectionCache.Get(module.Module, "caliber", "Caliber"), 0f),
                MuzzleSpeed = ToFloat(BdaReflectionCache.Get(module.Module, "bulletVelocity", "BulletVelocity"), 0f),
                TracerColor = ColorHex(BdaReflectionCache.Get(module.Module, "tracerColor", "TracerColor"))
            };
            // One input per call; the tracker returns any bursts it considers finished.
            IReadOnlyList<GunfireBurstSignal> completed = _gunfire.Poll(new[] { input });
            for (int i = 0; i < completed.Count; i++) output.Add(completed[i]);
        }

        private void PollCountermeasure(Vessel vessel, ModuleRef module, double ut, List<CountermeasureReleaseSignal> output)
        {
            // A missing or non-convertible count gives -1 and skips the module; a count of zero is
            // still reported.
            int count = ToInt(BdaReflectionCache.Get(module.Module, "cmCount", "CmCount"), -1);
            if (count < 0) return;
            Transform eject = FindModelTransform(module.Part, AsString(BdaReflectionCache.Get(module.Module, "ejectTransformName")));
            if (eject == null && module.Part != null) eject = module.Part.transform;
            if (eject == null) return;
            Quatd rotation = _bodyRotation;
            Vec3d position = BodyFixed.FromLatLonAlt(vessel.latitude, vessel.longitude, vessel.altitude, vessel.mainBody.Radius);
            Vec3d direction = BodyFixed.DirectionFromWorld(ToVec3d(eject.forward), rotation);
            // Surface velocity goes through the same world-to-body conversion as the eject
            // direction.
            Vec3d velocity = BodyFixed.DirectionFromWorld(ToVec3d(vessel.srf_velocity), rotation);
            CountermeasureInput input = new CountermeasureInput
            {
                VesselId = vessel.id.ToString(), PartId = module.Part != null ? module.Part.flightID.ToString() : null,
                ModuleIndex = module.Index, Ut = ut, Count = count,
                CountermeasureType = AsString(BdaReflectionCache.Get(module.Module, "countermeasureType", "CountermeasureType")),
                EjectVelocity = ToFloat(BdaReflectionCache.Get(module.Module, "ejectVelocity", "EjectVelocity"), 0f),
                PositionBf = position, DirectionBf = direction, VesselVelocityBf = velocity
            };
            IReadOnlyList<CountermeasureReleaseSignal> completed = _countermeasures.Poll(new[] { input });
            for (int i = 0; i < completed.Count; i++) output.Add(completed[i]);
        }

        /// <summary>
        /// Example: cached at UT 100 with 12 parts; at 101.5 with 12 parts the cache is reused; at
        /// 102, or at 101 with 11 parts, the lists are rebuilt. A vessel with null parts caches
        /// empty lists with part count 0.
        /// </summary>
        private VesselModules GetModules(Vessel vessel, double ut)
        {
            string vesselId = vessel.id.ToString();
            VesselModules modules;
            int partCount = vessel.parts != null ? vessel.parts.Count : 0;
            if (_modules.TryGetValue(vesselId, out modules) && ut - modules.RefreshedUt < 2d && modules.PartCount == partCount) return modules;
            modules = new VesselModules { RefreshedUt = ut, PartCount = partCount };
            if (vessel.parts != null)
            {
                for (int p = 0; p < vessel.parts.Count; p++)
                {
                    Part part = vessel.parts[p];
                    if (part == null || part.Modules == null) continue;
                    for (int m = 0; m < part.Modules.Count; m++)
                    {
                        PartModule module = part.Modules[m];
                        if (module == null) continue;
                        Type type = module.GetType();
                        // A module matching both types is listed in both. Index is its position in
                        // part.Modules.
                        if (_weaponType != null && _weaponType.IsAssignableFrom(type)) modules.Weapons.Add(new ModuleRef { Module = module, Part = part, Index = m });
                        if (_cmType != null && _cmType.IsAssignableFrom(type)) modules.Countermeasures.Add(new ModuleRef { Module = module, Part = part, Index = m });
                    }
                }
            }
            _modules[vesselId] = modules;
            return modules;
        }

        private bool HasFireControl(Vessel vessel)
        {
            // May scan every part twice, once for each type.
            return FindModule(vessel, _fireControlType) != null || FindModule(vessel, _pilotAiType) != null;
        }

        private static object FindModule(Vessel vessel, Type type)
        {
            if (vessel == null || type == null || vessel.parts == null) return null;
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                Part part = vessel.parts[i];
                if (part == null || part.Modules == null) continue;
                for (int j = 0; j < part.Modules.Count; j++)
                {
                    PartModule module = part.Modules[j];
                    // Returns the first match in part then module order; subclasses match too.
                    if (module != null && type.IsAssignableFrom(module.GetType())) return module;
                }
            }
            return null;
        }

        /// <summary>
        /// Handles a Transform array directly, then any other array whose first element is a
        /// Transform; lists and other collections give null.
        /// </summary>
        private static Transform FirstTransform(object value)
        {
            Transform[] transforms = value as Transform[];
            if (transforms != null && transforms.Length > 0) return transforms[0];
            Array array = value as Array;
            if (array != null && array.Length > 0) return array.GetValue(0) as Transform;
            return null;
        }

        private static Transform FindModelTransform(Part part, string name)
        {
            if (part == null || string.IsNullOrEmpty(name)) return null;
            // Called through the reflection cache with the name as its argument; a non-Transform
            // result gives null.
            return BdaReflectionCache.Invoke(part, "FindModelTransform", name) as Transform;
        }

        private static Vec3d ToVec3d(UnityEngine.Vector3 value) { return new Vec3d(value.x, value.y, value.z); }
        private static Vec3d ToVec3d(Vector3d value) { return new Vec3d(value.x, value.y, value.z); }

        /// <summary>
        /// Exact, case-insensitive match; for example "slw" maps to Slw, and any other text maps to
        /// Unknown.
        /// </summary>
        private static BdaActorClass ParseActorClass(object value)
        {
            if (value == null) return BdaActorClass.Unknown;
            string text = value.ToString();
            if (string.Equals(text, "Missile", StringComparison.OrdinalIgnoreCase)) return BdaActorClass.Missile;
            if (string.Equals(text, "Bomb", StringComparison.OrdinalIgnoreCase)) return BdaActorClass.Bomb;
            if (string.Equals(text, "Rocket", StringComparison.OrdinalIgnoreCase)) return BdaActorClass.Rocket;
            if (string.Equals(text, "Gun", StringComparison.OrdinalIgnoreCase)) return BdaActorClass.Gun;
            if (string.Equals(text, "DefenseLaser", StringComparison.OrdinalIgnoreCase)) return BdaActorClass.DefenseLaser;
            if (string.Equals(text, "SLW", StringComparison.OrdinalIgnoreCase)) return BdaActorClass.Slw;
            return BdaActorClass.Unknown;
        }

        /// <summary>
        /// SLW is reported as a missile explosion; Gun, DefenseLaser and Unknown map to "other".
        /// </summary>
        private static string ActorExplosionSource(BdaActorClass actorClass)
        {
            switch (actorClass)
            {
            case BdaActorClass.Bomb: return "bomb";
            case BdaActorClass.Rocket: return "rocket";
            case BdaActorClass.Missile:
            case BdaActorClass.Slw: return "missile";
            default: return "other";
            }
        }

        /// <summary>
        /// Alpha is dropped and each channel is clamped and then truncated. Example: r=1, g=0.5,
        /// b=0 gives 255, 127, 0, which is "#FF7F00". A non-Color value passes through only if it
        /// is a string.
        /// </summary>
        private static string ColorHex(object value)
        {
            if (value is UnityEngine.Color)
            {
                UnityEngine.Color c = (UnityEngine.Color)value;
                return "#" +
                    ((int)(UnityEngine.Mathf.Clamp01(c.r) * 255f)).ToString("X2") +
                    ((int)(UnityEngine.Mathf.Clamp01(c.g) * 255f)).ToString("X2") +
                    ((int)(UnityEngine.Mathf.Clamp01(c.b) * 255f)).ToString("X2");
            }
            return AsString(value);
        }

        /// <summary>
        /// Returns null for any non-string value; ToString is not called.
        /// </summary>
        private static string AsString(object value) { return value as string; }
        private static float ToFloat(object value, float fallback)
        {
            if (value == null) return fallback;
            // Conversion failures, including overflow, return the fallback; for example 3e9 as a
            // double passed to ToInt gives -1.
            try { return Convert.ToSingle(value); } catch { return fallback; }
        }
        private static int ToInt(object value, int fallback)
        {
            if (value == null) return fallback;
            try { return Convert.ToInt32(value); } catch { return fallback; }
        }
        private static bool ToBool(object value, bool fallback)
        {
            if (value == null) return fallback;
            // Strings are parsed case-insensitively, so "false" and "True" both work; anything
            // else gives the fallback.
            if (value is bool) return (bool)value;
            bool parsed;
            return bool.TryParse(value.ToString(), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Index is used as ModuleIndex to tell apart several matching modules on one part.
        /// </summary>
        private sealed class ModuleRef
        {
            public object Module; public Part Part; public int Index;
        }

        private sealed class VesselModules
        {
            /// <summary>
            /// RefreshedUt and PartCount decide whether GetModules can reuse this entry.
            /// </summary>
            public double RefreshedUt; public int PartCount;
            public readonly List<ModuleRef> Weapons = new List<ModuleRef>();
            public readonly List<ModuleRef> Countermeasures = new List<ModuleRef>();
        }

        /// <summary>
        /// When GetTypes partly fails, the loaded types from the exception are still searched, and
        /// null entries are skipped. Any other failure skips that assembly.
        /// </summary>
        private static Type FindType(IEnumerable<Assembly> assemblies, string name)
        {
            if (assemblies == null) return null;
            foreach (Assembly assembly in assemblies)
            {
                if (assembly == null) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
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
    }
}
