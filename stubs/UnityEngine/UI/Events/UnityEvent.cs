// Stand-in for Unity's UnityAction and UnityEvent (UnityEngine.Events): runtime listeners kept outside the serialized state, so Instantiate does not copy them.
// Inspector listeners (persistent calls) are serialized with the event: in a view's JSON, e.g. a Button's
// "m_OnClick": {"m_PersistentCalls": [{"m_Target": "./", "m_MethodName": "NextLevel"}]}; a UnityEvent without arguments
// calls them (parameterless methods; on a GameObject target, the first of its components that has the method), then the runtime listeners.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    /// <summary>The runtime listeners of one event (not serialized, not copied by Instantiate).</summary>
    sealed class InvokableCallList
    {
        readonly List<Delegate> _calls = new List<Delegate>();
        Delegate[] _snapshot;

        public int Count => _calls.Count;
        public void Add(Delegate d) { if (d == null) return; _calls.Add(d); _snapshot = null; }
        public void Remove(Delegate d)
        {
            if (d == null) return;
            // Unity removes every call with the same target and method.
            if (_calls.RemoveAll(c => Equals(c.Target, d.Target) && c.Method == d.Method) > 0) _snapshot = null;
        }
        public void Clear() { _calls.Clear(); _snapshot = null; }
        /// <summary>The listeners as they were when the invocation began (adds and removes during it take effect next time).</summary>
        public Delegate[] Prepare() => _snapshot ??= _calls.ToArray();
    }

    /// <summary>A listener set in the inspector: a parameterless method of the target.</summary>
    [Serializable]
    sealed class PersistentCall
    {
        public Object m_Target;
        public string m_MethodName;

        public void Invoke()
        {
            if (m_Target == null) return;
            var targets = m_Target is GameObject go ? go.GetComponents<Component>() : new[] { m_Target };
            foreach (var target in targets)
            {
                var method = target.GetType().GetMethod(m_MethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException e) { Engine.ReportException(e.InnerException ?? e, target); }
                return;
            }
            Debug.LogWarning($"[UnityEvent] {m_Target.name} has no method '{m_MethodName}'");
        }
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] readonly InvokableCallList _calls = new InvokableCallList();
        internal InvokableCallList Calls => _calls;
        List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        internal void InvokePersistent() { foreach (var call in m_PersistentCalls.ToArray()) call.Invoke(); }
        public void RemoveAllListeners() => _calls.Clear();

        /// <summary>Runs each listener; an exception in one is logged and the others still run.</summary>
        protected void InvokeEach(Action<Delegate> call)
        {
            foreach (var d in _calls.Prepare())
            {
                try { call(d); }
                catch (Exception e) { Engine.ReportException(e, d.Target); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => Calls.Add(call);
        public void RemoveListener(UnityAction call) => Calls.Remove(call);
        public void Invoke() { InvokePersistent(); InvokeEach(d => ((UnityAction)d)()); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Calls.Remove(call);
        public void Invoke(T0 arg0) => InvokeEach(d => ((UnityAction<T0>)d)(arg0));
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1> call) => Calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Calls.Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeEach(d => ((UnityAction<T0, T1>)d)(arg0, arg1));
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2> call) => Calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Calls.Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeEach(d => ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2));
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => Calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => Calls.Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) => InvokeEach(d => ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3));
    }
}
