// Stand-in for the Unity engine: UnityEvent / UnityAction.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> Listeners = new List<Delegate>();

        protected void Add(Delegate d) { if (d != null) Listeners.Add(d); }
        protected void Remove(Delegate d) { var i = Listeners.LastIndexOf(d); if (i >= 0) Listeners.RemoveAt(i); }
        public void RemoveAllListeners() => Listeners.Clear();

        /// <summary>The calls set up on the asset (the inspector's list): target object and method; a copy of the
        /// object re-targets those on the object's own copy.</summary>
        internal readonly List<(Object Target, System.Reflection.MethodInfo Method)> Persistent = new List<(Object, System.Reflection.MethodInfo)>();
        public int GetPersistentEventCount() => Persistent.Count;
        protected void CallPersistent(object[] arguments)
        {
            foreach (var (target, method) in Persistent.ToArray())
                if (target != null) Call(() => method.Invoke(target, arguments));
        }
        // As in the engine, a listener whose target object was destroyed is skipped.
        protected Delegate[] Snapshot() => Listeners.FindAll(d => !(d.Target is Object o) || o != null).ToArray();

        /// <summary>A listener's exception is logged and the rest still run, as in the engine.</summary>
        protected static void Call(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { CallPersistent(null); foreach (UnityAction d in Snapshot()) Call(() => d()); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        /// <summary>
        /// Unlike Unity, which also runs an event's persistent calls set up in the inspector when
        /// one of its argument-taking events is invoked, this stub's Invoke runs only the listeners
        /// added at runtime and skips Persistent; the two- and three-argument events below do the
        /// same.
        /// </summary>
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> d in Snapshot()) Call(() => d(arg0)); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> d in Snapshot()) Call(() => d(arg0, arg1)); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (UnityAction<T0, T1, T2> d in Snapshot()) Call(() => d(arg0, arg1, arg2)); }
    }
}
