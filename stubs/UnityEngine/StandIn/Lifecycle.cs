// Part of the Unity stand-in: finds and calls the message methods (Awake, Start, Update, ...) that Unity calls by name.
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Lifecycle
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> Cache = new ConcurrentDictionary<(Type, string), MethodInfo>();

        /// <summary>The most derived method of that name on the type or its bases (Unity finds private ones too).</summary>
        public static MethodInfo Find(Type type, string name) => Cache.GetOrAdd((type, name), k =>
        {
            for (var t = k.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(Flags))
                    if (m.Name == k.Item2 && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        });

        public static bool Has(object target, string name) => target != null && Find(target.GetType(), name) != null;

        /// <summary>Calls the message; an exception is logged as Unity logs it, and the frame goes on.</summary>
        public static object Call(object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                var ps = m.GetParameters();
                return m.Invoke(target, ps.Length == 0 ? null : new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) });
            }
            catch (TargetInvocationException e)
            {
                Engine.ReportException(e.InnerException ?? e, target);
                return null;
            }
        }
    }
}
