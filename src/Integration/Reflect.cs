#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;
using BelviNo.Core;

namespace BelviNo.Integration
{
    /// <summary>Minimal reflection helpers: everything the game's builds do not expose is probed by signature,
    /// so the mod still loads with the related feature disabled when methods move or are renamed.</summary>
    internal static class Reflect
    {
        /// <summary>
        /// DeclaredOnly excludes inherited members, so a method declared on a base type is not
        /// found on the derived type.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Candidate method overloads on a type, by name. Logs when nothing is found so a changed build degrades loudly but safely.</summary>
        public static IEnumerable<MethodBase> Methods(Type type, string name, Func<MethodInfo, bool>? filter = null)
        {
            var found = new List<MethodBase>();
            foreach (var m in type.GetMethods(All))
            {
                // Abstract and open generic methods are dropped because they cannot be patched or
                // invoked directly.
                if (m.Name != name || m.IsAbstract || m.IsGenericMethodDefinition) continue;
                if (filter == null || filter(m)) found.Add(m);
            }
            // An empty result is still returned, so callers simply iterate nothing and the feature
            // stays off.
            if (found.Count == 0) Log.Warn($"{type.Name}.{name} not found in this game version; related feature disabled.");
            return found;
        }

        /// <summary>True when the first parameter is exactly of type T.</summary>
        public static bool FirstParamIs<T>(MethodInfo m)
        {
            var p = m.GetParameters();
            return p.Length > 0 && p[0].ParameterType == typeof(T);
        }

        /// <summary>Index of a parameter of exact type <paramref name="type"/> whose name matches one of the
        /// hints (checked in hint order); -1 when absent.</summary>
        public static int ParamIndex(MethodBase m, Type type, params string[] names)
        {
            var ps = m.GetParameters();
            foreach (var hint in names)
                for (int i = 0; i < ps.Length; i++)
                    if (ps[i].ParameterType == type && string.Equals(ps[i].Name, hint, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public static int ParamIndexOfType(MethodBase m, Type type)
        {
            var ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++) if (ps[i].ParameterType == type) return i;
            return -1;
        }

        /// <summary>Fast open delegate for an argument-less instance method (falls back to reflection invoke).</summary>
        public static Action<T>? InstanceAction<T>(string name)
        {
            // Matches only the overload with no parameters.
            var mi = typeof(T).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (mi == null) return null;
            // Open-instance delegate binding can fail, for example on value-type targets; the
            // reflective fallback is slower but still works.
            try { return (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), mi); }
            catch { return t => mi.Invoke(t, null); }
        }

        /// <summary>Fast open delegate for a single-argument instance method (falls back to reflection invoke).</summary>
        public static Func<T, TArg, TResult>? InstanceFunc<T, TArg, TResult>(string name)
        {
            var mi = typeof(T).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(TArg) }, null);
            // A return-type mismatch is treated like a missing method so the cast on the fallback
            // path cannot fail.
            if (mi == null || mi.ReturnType != typeof(TResult))
            {
                Log.Warn($"{typeof(T).Name}.{name}({typeof(TArg).Name}) not found in this game version.");
                return null;
            }
            try { return (Func<T, TArg, TResult>)Delegate.CreateDelegate(typeof(Func<T, TArg, TResult>), mi); }
            catch { return (t, a) => (TResult)mi.Invoke(t, new object[] { a })!; }
        }

        /// <summary>Reads one instance field (public or not) out of a type; null when missing.</summary>
        public static Func<T, TField>? FieldGetter<T, TField>(string name)
        {
            var fi = typeof(T).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The field type only needs to be assignable to TField, so a field of a derived type
            // also qualifies.
            if (fi == null || !typeof(TField).IsAssignableFrom(fi.FieldType))
            {
                Log.Warn($"{typeof(T).Name}.{name} not found in this game version.");
                return null;
            }
            return t => (TField)fi.GetValue(t)!;
        }
    }
}
