// Stand-in for UnityEngine.Events.UnityEvent<T0, T1, T2, T3> (an event with 4 argument(s)).
using System;

namespace UnityEngine.Events
{
    [Serializable]
    public partial class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) => Raise(d => ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3));
    }
}
