// Stand-in for UnityEngine.Events.UnityEventBase (listeners added in code; no persistent calls).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract partial class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> m_Listeners = new List<Delegate>();

        public int GetPersistentEventCount() => 0;
        public string GetPersistentMethodName(int index) => "";
        public Object GetPersistentTarget(int index) => null;
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }

        public void RemoveAllListeners() => Listeners.Clear();

        internal List<Delegate> Listeners => m_Listeners ?? (m_Listeners = new List<Delegate>());

        internal void Add(Delegate d)
        {
            if (d != null) Listeners.Add(d);
        }

        internal void Remove(Delegate d)
        {
            // Removes only the last matching listener, while Unity's RemoveListener removes every
            // runtime listener with the same target and method.
            int i = Listeners.LastIndexOf(d);
            if (i >= 0) Listeners.RemoveAt(i);
        }

        internal void Raise(Action<Delegate> call)
        {
            foreach (Delegate d in Listeners.ToArray())
            {
                try { call(d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public override string ToString() => base.ToString() + " " + GetType().FullName;
    }
}
