// Stand-in for the Unity player loop: coroutines (nested enumerators and yield instructions) and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        enum CoroutinePhase { FixedUpdate, Update, EndOfFrame }

        sealed class PendingInvoke
        {
            public MonoBehaviour owner;
            public string method;
            public double due;
            public float repeat;
            public bool cancelled;
        }

        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        // Runs the coroutine until its next wait.
        static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0) { c.m_Done = true; s_Dirty = true; return; }
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    c.m_Done = true;
                    s_Dirty = true;
                    return;
                }
                if (c.m_Done) return;
                if (!moved) { c.m_Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                if (y is Coroutine other && other.m_Done) continue;
                if (y is AsyncOperation op && op.isDone) continue;
                c.m_Wait = y;
                c.m_YieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) c.m_ResumeAt = Time.s_Time + w.m_Seconds;
                return;
            }
        }

        static bool ReadyIn(Coroutine c, CoroutinePhase phase)
        {
            object w = c.m_Wait;
            switch (phase)
            {
                case CoroutinePhase.FixedUpdate:
                    return w is WaitForFixedUpdate;
                case CoroutinePhase.EndOfFrame:
                    return w is WaitForEndOfFrame;
                default:
                    if (w is WaitForFixedUpdate || w is WaitForEndOfFrame) return false;
                    if (w is WaitForSeconds) return Time.s_Time >= c.m_ResumeAt - 1e-9 && c.m_YieldFrame < Time.frameCount;
                    if (w is Coroutine other) return other.m_Done;
                    if (w is AsyncOperation op) return op.isDone;
                    return c.m_YieldFrame < Time.frameCount;
            }
        }

        static void ResumeCoroutines(CoroutinePhase phase)
        {
            if (s_Coroutines.Count == 0) return;
            Coroutine[] batch = s_Coroutines.ToArray();
            foreach (Coroutine c in batch)
            {
                if (c.m_Done) continue;
                if (c.m_Owner.m_Destroyed) { c.m_Done = true; s_Dirty = true; continue; }
                if (!ReadyIn(c, phase)) continue;
                c.m_Wait = null;
                Step(c);
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if (c.m_Done || !ReferenceEquals(c.m_Owner, owner) || !match(c)) continue;
                c.m_Done = true;
                s_Dirty = true;
            }
        }

        // ---- Invoke / InvokeRepeating ----

        internal static void ScheduleInvoke(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            // A negative repeat rate gives a single call here, while Unity's InvokeRepeating
            // throws for any rate at or below 0.00001 other than zero.
            s_Invokes.Add(new PendingInvoke { owner = owner, method = methodName, due = Time.s_Time + Math.Max(0f, time), repeat = repeatRate });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string methodName)
        {
            foreach (PendingInvoke p in s_Invokes)
                if (ReferenceEquals(p.owner, owner) && (methodName == null || p.method == methodName)) p.cancelled = true;
        }

        internal static bool IsInvoking(MonoBehaviour owner, string methodName)
        {
            foreach (PendingInvoke p in s_Invokes)
                if (!p.cancelled && ReferenceEquals(p.owner, owner) && (methodName == null || p.method == methodName)) return true;
            return false;
        }

        static void RunInvokes()
        {
            if (s_Invokes.Count == 0) return;
            foreach (PendingInvoke p in s_Invokes.ToArray())
            {
                if (p.cancelled || p.owner.m_Destroyed) { p.cancelled = true; continue; }
                if (p.due > Time.s_Time + 1e-9) continue;
                if (p.repeat > 0f) p.due += p.repeat;
                else p.cancelled = true;
                // A method name that matches nothing is dropped without a word here, while Unity
                // logs an error that the invoked method couldn't be called.
                if (p.owner.m_GameObject.activeInHierarchy) InvokeMessage(p.owner, p.method, null);
            }
            s_Invokes.RemoveAll(p => p.cancelled);
        }
    }
}
