// Stand-in for UnityEngine.Events.UnityEvent<T0> (an event with 1 argument(s)).
using System;

namespace UnityEngine.Events
{
    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) => Raise(d => ((UnityAction<T0>)d)(arg0));
    }
}
