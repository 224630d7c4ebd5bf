// Stand-in for UnityEngine.Coroutine: a running coroutine of a MonoBehaviour (a stack of nested enumerators).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        // What the coroutine waits for: null (next frame), WaitForSeconds, WaitForEndOfFrame,
        // WaitForFixedUpdate, Coroutine or AsyncOperation.
        internal object m_Wait;
        internal double m_ResumeAt;
        internal int m_YieldFrame;

        internal Coroutine() { }
    }
}
