// Stand-in for UnityEngine.MonoBehaviour: a scripted component run by the player loop (Awake, OnEnable,
// Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy) that can run coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_StartPending;
        internal bool m_EnableCalled;
        internal int m_ExecutionOrder;
        internal long m_Sequence;
        internal EngineLoop.Messages m_Messages;

        public bool useGUILayout { get; set; } = true;

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine, null);

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            IEnumerator routine = EngineLoop.InvokeRoutine(this, methodName, value);
            if (routine == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine, methodName);
        }

        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutines(this, c => c.m_Root == routine);
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutines(this, c => c == routine);
        public void StopCoroutine(string methodName) => EngineLoop.StopCoroutines(this, c => c.m_MethodName == methodName);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this, c => true);

        public void Invoke(string methodName, float time)
            => EngineLoop.ScheduleInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
            => EngineLoop.ScheduleInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);

        public System.Threading.CancellationToken destroyCancellationToken => EngineLoop.DestroyToken(this);
    }
}
