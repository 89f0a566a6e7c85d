/*
 * Reads fields or properties and calls methods by name on objects whose types are only known at
 * run time, using reflection. Each lookup result is cached per type and name, so the member search
 * runs once. Get tries its candidate names in order and returns the first value it can read.
 * Invoke finds a method by name and argument count. A single lock guards both caches, and failed
 * lookups are stored as null, so a missing name is never searched again. Every reflection error is
 * swallowed and returned as null, so a caller cannot tell a missing member from one that holds
 * null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace KerbTac.Core.Bda {
    public static class BdaReflectionCache {
        /// <summary>
        /// This one lock serializes access to both plain Dictionary caches, which are not safe for
        /// concurrent use on their own.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// An Entry is stored even when Find returns null, so misses are cached as well as hits.
        /// </summary>
        private static readonly Dictionary<Key, Entry> Cache = new Dictionary<Key, Entry>();
        /// <summary>
        /// Method keys embed the name and argument count, for example "method:Fire/2". Overloads
        /// that differ in parameter count therefore get separate entries.
        /// </summary>
        private static readonly Dictionary<Key, MethodInfo> MethodCache = new Dictionary<Key, MethodInfo>();

        /// <summary>
        /// Type is compared by reference, which is enough because the runtime keeps one Type object
        /// per type. Names are compared ordinally, so cache keys are case-sensitive even though
        /// Find may match case-insensitively.
        /// </summary>
        private struct Key : IEquatable<Key> {
            public readonly Type Type;
            public readonly string Name;

            public Key(Type type, string name) {
                Type = type;
                Name = name;
            }

            public bool Equals(Key other) {
                return ReferenceEquals(Type, other.Type)
                    && string.Equals(Name, other.Name, StringComparison.Ordinal);
            }

            public override bool Equals(object obj) {
                return obj is Key && Equals((Key)obj);
            }

            public override int GetHashCode() {
                unchecked {
                    return ((Type != null ? Type.GetHashCode() : 0) * 397)
                        ^ (Name != null ? Name.GetHashCode() : 0);
                }
            }
        }

        private sealed class Entry {
            public MemberInfo Member;
            public bool Resolved;
        }

        /// <summary>
        /// Example: Get(obj, "hp", "Health") skips "hp" if it does not resolve and returns the
        /// value of Health. If reading a resolved member throws, or the member is an indexed
        /// property, the loop moves on to the next name instead of stopping.
        /// </summary>
        public static object Get(object instance, params string[] names) {
            if (instance == null || names == null || names.Length == 0) {
                return null;
            }

            Type type = instance.GetType();
            for (int i = 0; i < names.Length; i++) {
                string name = names[i];
                if (string.IsNullOrEmpty(name)) {
                    continue;
                }

                MemberInfo member = Resolve(type, name);
                if (member == null) {
                    continue;
                }

                try {
                    FieldInfo field = member as FieldInfo;
                    if (field != null) {
                        return field.GetValue(instance);
                    }
                    PropertyInfo prop = member as PropertyInfo;
                    // Indexers need arguments that Get cannot supply, so they are skipped.
                    if (prop != null && prop.GetIndexParameters().Length == 0) {
                        return prop.GetValue(instance, null);
                    }
                } catch {
                }
            }

            return null;
        }

        /// <summary>
        /// Invokes an instance method by name with the supplied arguments.
        /// </summary>
        public static object Invoke(object instance, string name, params object[] args) {
            if (instance == null || string.IsNullOrEmpty(name)) {
                return null;
            }

            // A null args array is treated as zero arguments, so it resolves a parameterless
            // method.
            MethodInfo method = ResolveMethod(instance.GetType(), name, args == null ? 0 : args.Length);
            if (method == null) {
                return null;
            }

            // Failures inside the target method, and argument type mismatches, both come back as
            // null.
            try {
                return method.Invoke(instance, args);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// The lock is held while FindMethod runs, so concurrent first-time lookups wait. Later
        /// calls only pay for a dictionary hit.
        /// </summary>
        private static MethodInfo ResolveMethod(Type type, string name, int argCount) {
            var key = new Key(type, "method:" + name + "/" + argCount);
            lock (Gate) {
                MethodInfo method;
                if (MethodCache.TryGetValue(key, out method)) {
                    return method;
                }
                method = FindMethod(type, name, argCount);
                MethodCache[key] = method;
                return method;
            }
        }

        /// <summary>
        /// Methods are matched on name and parameter count only, never on parameter types. The
        /// search tries public exact case, then public ignoring case, then non-public ignoring
        /// case. Among same-count overloads, the first one GetMethods returns wins, and GetMethods
        /// has no guaranteed order. Static methods are never considered.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, int argCount) {
            try {
                MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < methods.Length; i++) {
                    if (methods[i].GetParameters().Length == argCount
                        && string.Equals(methods[i].Name, name, StringComparison.Ordinal)) {
                        return methods[i];
                    }
                }
                for (int i = 0; i < methods.Length; i++) {
                    if (methods[i].GetParameters().Length == argCount
                        && string.Equals(methods[i].Name, name, StringComparison.OrdinalIgnoreCase)) {
                        return methods[i];
                    }
                }

                methods = type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++) {
                    if (methods[i].GetParameters().Length == argCount
                        && string.Equals(methods[i].Name, name, StringComparison.OrdinalIgnoreCase)) {
                        return methods[i];
                    }
                }
            } catch {
            }
            return null;
        }

        /// <summary>
        /// Cache keys use the requested spelling, so "health" and "Health" are resolved and cached
        /// separately, even if both end at the same member.
        /// </summary>
        private static MemberInfo Resolve(Type type, string name) {
            var key = new Key(type, name);
            lock (Gate) {
                Entry entry;
                if (Cache.TryGetValue(key, out entry)) {
                    return entry.Member;
                }
                entry = new Entry { Resolved = true };
                entry.Member = Find(type, name);
                Cache[key] = entry;
                return entry.Member;
            }
        }

        /// <summary>
        /// Search order: exact-case public field, public property, then non-public field, then
        /// case-insensitive public fields, non-indexed public properties and non-public fields.
        /// Non-public properties are never found.
        /// </summary>
        private static MemberInfo Find(Type type, string name) {
            try {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public);
                if (field != null) return field;
                // GetProperty throws when several properties share the name, for example one
                // hidden with new. The catch below turns that into a cached null.
                PropertyInfo prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (prop != null) return prop;
                field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) return field;
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < fields.Length; i++) {
                    if (string.Equals(fields[i].Name, name, StringComparison.OrdinalIgnoreCase)) {
                        return fields[i];
                    }
                }
                PropertyInfo[] props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < props.Length; i++) {
                    if (string.Equals(props[i].Name, name, StringComparison.OrdinalIgnoreCase)
                        && props[i].GetIndexParameters().Length == 0) {
                        return props[i];
                    }
                }
                fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++) {
                    if (string.Equals(fields[i].Name, name, StringComparison.OrdinalIgnoreCase)) {
                        return fields[i];
                    }
                }
            } catch {
            }
            return null;
        }
    }
}
