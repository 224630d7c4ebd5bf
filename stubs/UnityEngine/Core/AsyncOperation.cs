// Stand-in for UnityEngine.AsyncOperation (an operation that finishes on a later frame).
using System;

namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;

        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            try { m_Completed?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
