// Stand-in for Unity's UnityEngine.Events (the engine is not available here): UnityEvent and its listener delegates, invoked in the order they were added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract partial class UnityEventBase
    {
        public readonly List<Delegate> listeners = new List<Delegate>();
        public void Add(Delegate call) { if (call != null) listeners.Add(call); }
        public void Remove(Delegate call) => listeners.Remove(call);
        public Delegate[] Snapshot() => listeners.ToArray();
    }

    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        /// <summary>
        /// Runs only the listeners added in code. Unity's UnityEvent also invokes the persistent
        /// calls set up in the Inspector.
        /// </summary>
        public void Invoke() { foreach (var call in Snapshot()) ((UnityAction)call)(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (var call in Snapshot()) ((UnityAction<T0>)call)(arg0); }
    }
}
