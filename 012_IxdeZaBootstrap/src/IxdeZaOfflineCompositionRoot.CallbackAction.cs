using System;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        public sealed partial class OfflineAgentSession
        {
            /// <summary>
            /// A step of an agent's behaviour tree run by a callback each tick, with a cancel run on
            /// every Reset (as BehaviorAction); Then chains the next step after it in sequence.
            /// </summary>
            private sealed class CallbackAction : BehaviorNode
            {
                private readonly Func<double, BehaviorStatus> _tick;
                private readonly Action _cancel;

                public CallbackAction(Func<double, BehaviorStatus> tick, Action cancel)
                {
                    _tick = tick ?? throw new ArgumentNullException(nameof(tick));
                    _cancel = cancel;
                }

                protected override BehaviorStatus Execute(double seconds) => _tick(seconds);

                public override void Reset()
                {
                    _cancel?.Invoke();
                    base.Reset();
                }

                /// <summary>This step, then <paramref name="next"/> once this one succeeds.</summary>
                public CallbackAction Then(BehaviorNode next)
                {
                    var sequence = new BehaviorSequence(this, next);
                    return new CallbackAction(sequence.Tick, sequence.Reset);
                }
            }
        }
    }
}
