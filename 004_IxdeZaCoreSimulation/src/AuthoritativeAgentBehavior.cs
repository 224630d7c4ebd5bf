/*
 * Drives one behavior tree for one actor held by an ability authority, syncing the actor's
 * position to the motor's feet before each tree tick. All public calls must come from the creating
 * thread, and Tick and Reset refuse to nest: a counter marks an operation in progress, and a
 * Dispose issued inside one is deferred until that operation unwinds normally. A failure resets
 * the tree and stops the motor. Retirement does both again and drops its references only after
 * both have succeeded, so a throwing step can be retried by calling Dispose again.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    public sealed class AuthoritativeAgentBehavior : IDisposable
    {
        private AbilityAuthority _authority;
        private readonly EntityId _actor;
        private IAgentMotor _motor;
        private BehaviorNode _tree;
        private Func<bool> _maySimulate;
        private readonly AbilityVector _originOffset;
        private bool _failed;
        private bool _disposed;
        /// <summary>
        /// Captured at construction; every public member except the properties compares the calling
        /// thread against it.
        /// </summary>
        private readonly int _ownerThread = Thread.CurrentThread.ManagedThreadId;
        private bool _drainRequested;
        private bool _retiring;
        private bool _resetDone;
        private bool _stopDone;
        /// <summary>
        /// Non-zero while Tick or Reset runs; both the reentry check and deferred retirement read
        /// it.
        /// </summary>
        private int _operationDepth;

        public AuthoritativeAgentBehavior(AbilityAuthority authority, EntityId actor,
            IAgentMotor motor, BehaviorNode tree, Func<bool> maySimulate,
            AbilityVector originOffset = default(AbilityVector))
        {
            _authority = authority ?? throw new ArgumentNullException("authority");
            AbilityActorRuntimeSnapshot snapshot;
            if (!actor.IsValid || !authority.TryGetActor(actor, out snapshot))
                throw new ArgumentException("An existing authoritative actor is required.", "actor");
            if (!originOffset.IsFinite) throw new ArgumentException("Finite offset required.", "originOffset");
            _actor = actor; _motor = motor ?? throw new ArgumentNullException("motor");
            _tree = tree ?? throw new ArgumentNullException("tree");
            _maySimulate = maySimulate ?? throw new ArgumentNullException("maySimulate");
            _originOffset = originOffset;
        }

        public string FailureReason { get; private set; }
        public bool IsRetired { get { return _authority == null; } }
        public Exception RetirementFailure { get; private set; }
        private BehaviorStatus Fail()
        {
            if (_failed) return BehaviorStatus.Failure;
            _failed = true; CancelAndStop(); return BehaviorStatus.Failure;
        }

        public void Reset()
        {
            RequireOpenOperation();
            _operationDepth++;
            bool unwinding = false;
            // The behavior is marked failed first, so if cleanup throws it stays failed and Tick
            // keeps returning Failure; the flag clears only if no retirement was requested during
            // the reset.
            _failed = true;
            try
            {
                CancelAndStop();
                if (!_disposed) _failed = false;
            }
            catch { unwinding = true; throw; }
            finally
            {
                _operationDepth--;
                if (_drainRequested && !unwinding) CompleteRetirement();
            }
        }

        /// <summary>
        /// Advances the tree by one tick. The actor's authoritative position first follows the
        /// motor's feet plus the origin offset. A lost simulation permission, a missing actor or a
        /// failing tree fails the behavior for good; a throwing tree fails it and rethrows.
        /// </summary>
        public BehaviorStatus Tick(double seconds)
        {
            RequireOpenOperation();
            _operationDepth++;
            bool unwinding = false;
            try
            {
                if (_failed) return BehaviorStatus.Failure;
                if (!_maySimulate())
                {
                    FailureReason = "The agent may no longer simulate.";
                    return Fail();
                }
                var feet = _motor.FootPosition;
                var position = new AbilityVector(feet.X + _originOffset.X, feet.Y + _originOffset.Y, feet.Z + _originOffset.Z);
                // The actor must still exist; a non-finite position skips synchronizing but not
                // this check.
                if (!_authority.TryGetActor(_actor, out _) ||
                    (position.IsFinite && !_authority.TrySynchronizePosition(_actor, position, out _)))
                {
                    FailureReason = "The authoritative actor is unavailable.";
                    return Fail();
                }
                BehaviorStatus status;
                try { status = _tree.Tick(seconds); }
                catch (Exception exception)
                {
                    FailureReason = exception.Message;
                    // The tree's exception is rethrown after cleanup, and the outer catch then
                    // stops the finally from completing retirement.
                    Fail();
                    throw;
                }
                if (status == BehaviorStatus.Failure)
                {
                    if (FailureReason == null) FailureReason = "The behavior tree failed.";
                    return Fail();
                }
                return status;
            }
            catch { unwinding = true; throw; }
            finally
            {
                _operationDepth--;
                // A Dispose issued from a callback during the tick is finished here, as in Reset.
                if (_drainRequested && !unwinding) CompleteRetirement();
            }
        }

        private void CancelAndStop()
        {
            bool tree = false, motor = false;
            // Both steps are attempted even if the first throws, and the first exception is
            // rethrown with its original stack.
            ExceptionDispatchInfo failure = null;
            try { _tree.Reset(); tree = true; } catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
            try { _motor.Stop(); motor = true; } catch (Exception exception) { if (failure == null) failure = ExceptionDispatchInfo.Capture(exception); }
            // Once retirement is requested, each step's outcome is recorded so that retirement
            // doesn't repeat a step that already succeeded.
            if (_disposed) { _resetDone = tree; _stopDone = motor; }
            if (failure != null) failure.Throw();
        }

        private void RequireOwnerThread()
        {
            if (_ownerThread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Agent behavior belongs to its authority thread.");
        }

        private void RequireOpenOperation()
        {
            RequireOwnerThread();
            if (_disposed) throw new ObjectDisposedException("AuthoritativeAgentBehavior");
            // Also rejects calls made from the tree or motor while retirement is resetting or
            // stopping them.
            if (_operationDepth != 0 || _retiring) throw new InvalidOperationException(
                "Agent behavior operations cannot be reentered.");
        }

        /// <summary>
        /// Only marks the behavior disposed, so later Tick and Reset calls throw; references are
        /// kept until Dispose completes retirement.
        /// </summary>
        public void RequestRetirement() { RequireOwnerThread(); _disposed = true; }

        public void Dispose()
        {
            RequireOwnerThread();
            if (IsRetired) return;
            // Inside a running Tick or Reset this returns at once, and that operation's finally
            // finishes the work.
            _disposed = true; _drainRequested = true; CompleteRetirement();
        }

        private void CompleteRetirement()
        {
            // Also ignores a Dispose made from the tree's Reset or the motor's Stop below.
            if (IsRetired || _operationDepth != 0 || _retiring) return;
            _retiring = true; ExceptionDispatchInfo failure = null;
            try
            {
                if (!_resetDone)
                {
                    // A retried tree reset forces the motor to be stopped again after it, keeping
                    // the order reset first, then stop.
                    _stopDone = false;
                    try { _tree.Reset(); _resetDone = true; }
                    catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
                }
                if (!_stopDone)
                {
                    try { _motor.Stop(); _stopDone = true; }
                    catch (Exception exception) { if (failure == null) failure = ExceptionDispatchInfo.Capture(exception); }
                }
                // References are released only when both steps have succeeded; otherwise the first
                // failure is exposed and rethrown, and IsRetired stays false so Dispose can retry.
                if (_resetDone && _stopDone) { _authority = null; _motor = null;
                    _tree = null; _maySimulate = null; RetirementFailure = null; }
                else RetirementFailure = failure == null ? null : failure.SourceException;
                if (failure != null) failure.Throw();
            }
            finally { _retiring = false; }
        }
    }
}
