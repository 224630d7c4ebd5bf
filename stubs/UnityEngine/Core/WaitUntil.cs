// Stand-in for UnityEngine.WaitUntil (waits until the predicate is true).
using System;

namespace UnityEngine
{
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
}
