/*
 * Wraps one sealable voxel mutation and moves it one way through its phases: Apply, then Seal,
 * then Accept, Rollback or Quarantine. Every call checks the thread and Unity frame stamped at
 * construction, and Apply, Seal, Accept and Rollback also check the deadline, disposing the
 * mutation when it has expired. Accept records a publication failure instead of throwing it.
 * Dispose rolls back a Prepared or Applied mutation, quarantines a Sealed one, and does nothing in
 * a terminal phase, so it can be called after any outcome.
 */
using System;
using System.Threading;
using UnityEngine;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Stable worker state for one native mutation. Its owner and deadline are
    /// established at construction, every phase is monotonic, and resource ownership is
    /// immediately explicit: Sealed + Dispose is quarantine, while any earlier
    /// pending phase can roll back without seal authority.
    /// </summary>
    public sealed class NativeWorkerTransactionState : IDisposable
    {
        private readonly ISealableVoxelMutation _mutation;
        private readonly NativeDeadline _deadline;
        /// <summary>
        /// Set only by Seal. Once present, rollback disposes the seal instead of calling the
        /// mutation's own Rollback.
        /// </summary>
        private IVoxelMutationCompletionSeal _seal;

        public NativeWorkerTransactionState(
            ISealableVoxelMutation mutation,
            NativeDeadline deadline)
        {
            _mutation = mutation ?? throw new ArgumentNullException(nameof(mutation));
            _deadline = deadline ?? throw new ArgumentNullException(nameof(deadline));
            OwnerStamp = new NativeOwnerStamp(
                Thread.CurrentThread.ManagedThreadId,
                Time.frameCount);
        }

        /// <summary>
        /// The constructor never assigns this, so it starts at the enum's default value, and Apply
        /// requires it to be Prepared.
        /// </summary>
        public NativeWorkerTransactionPhase Phase { get; private set; }
        public NativeOwnerStamp OwnerStamp { get; }
        public Exception LastFailure { get; private set; }

        /// <summary>
        /// The provider returns a recoverable typed result before it publishes a
        /// successful generation; this must remain faithful and not coerce a
        /// failed apply to success.
        /// </summary>
        public VoxelBackendResult Apply()
        {
            // A thrown error or a failed result disposes the mutation at once, which rolls it
            // back. The failed result is still returned unless the deadline has also expired, and
            // a success that finishes past the deadline is rolled back inside RequireActive, which
            // then throws.
            RequirePhase(NativeWorkerTransactionPhase.Prepared);
            RequireActive();
            VoxelBackendResult result;
            try
            {
                result = _mutation.Apply();
            }
            catch
            {
                Dispose();
                throw;
            }

            if (result.IsSuccess)
            {
                Phase = NativeWorkerTransactionPhase.Applied;
            }
            else
            {
                Dispose();
            }

            RequireActive();
            return result;
        }

        public void Seal()
        {
            // If the seal is null, the phase is still Applied, so the catch rolls the mutation
            // back. If the deadline expires after the phase becomes Sealed, RequireActive
            // quarantines it, and the catch's second Dispose does nothing.
            RequirePhase(NativeWorkerTransactionPhase.Applied);
            RequireActive();
            try
            {
                _seal = _mutation.PrepareCompletion();
                if (_seal == null)
                {
                    throw new InvalidOperationException(
                        "Native mutation returned no completion seal.");
                }

                Phase = NativeWorkerTransactionPhase.Sealed;
                RequireActive();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// A recoverable publication fault is unknown durability, not rollback.
        /// </summary>
        public Boolean Accept()
        {
            // The phase moves to Accepted before the seal's Accept runs, so any failure lands in
            // AcceptedPublicationFault, which is not pending, and acceptance is never rolled back.
            // A success that arrives late still fails with a recorded TimeoutException, which the
            // loop maps to a deadline fault.
            RequirePhase(NativeWorkerTransactionPhase.Sealed);
            RequireActive();
            Phase = NativeWorkerTransactionPhase.Accepted;
            try
            {
                _seal.Accept();
                RequireOwner();
                if (_deadline.IsExpired)
                {
                    throw new TimeoutException(
                        "Native publication completed after the transaction deadline.");
                }

                return true;
            }
            catch (Exception exception)
            {
                LastFailure = exception;
                Phase = NativeWorkerTransactionPhase.AcceptedPublicationFault;
                return false;
            }
        }

        public void Rollback()
        {
            // Allowed in any pending phase, including Sealed. If the deadline has expired,
            // RequireActive disposes first, which quarantines a sealed mutation rather than
            // rolling it back, and then throws.
            RequirePending();
            RequireActive();
            RollbackCore();
        }

        public void Quarantine()
        {
            // Only phase and owner are checked, not the deadline, so a sealed mutation can still
            // be quarantined after time has run out.
            RequirePhase(NativeWorkerTransactionPhase.Sealed);
            RequireOwner();
            QuarantineCore();
        }

        public void Dispose()
        {
            // Terminal phases return at once, so repeated calls are harmless. A call from another
            // thread or a later frame throws before touching the mutation.
            if (!IsPending)
            {
                return;
            }

            RequireOwner();
            if (Phase == NativeWorkerTransactionPhase.Sealed)
            {
                QuarantineCore();
            }
            else
            {
                RollbackCore();
            }
        }

        private Boolean IsPending =>
            Phase == NativeWorkerTransactionPhase.Prepared ||
            Phase == NativeWorkerTransactionPhase.Applied ||
            Phase == NativeWorkerTransactionPhase.Sealed;

        private void RollbackCore()
        {
            // If rollback or dispose fails, the phase is left Faulted, which is terminal, so no
            // later Dispose tries again.
            try
            {
                if (_seal != null)
                {
                    _seal.Dispose();
                }
                else
                {
                    _mutation.Rollback();
                }
                _mutation.Dispose();
                Phase = NativeWorkerTransactionPhase.RolledBack;
            }
            catch (Exception exception)
            {
                LastFailure = exception;
                Phase = NativeWorkerTransactionPhase.Faulted;
                throw;
            }
        }

        private void QuarantineCore()
        {
            try
            {
                _seal.Quarantine();
                Phase = NativeWorkerTransactionPhase.Quarantined;
            }
            catch (Exception exception)
            {
                LastFailure = exception;
                Phase = NativeWorkerTransactionPhase.Faulted;
                throw;
            }
        }

        private void RequireActive()
        {
            // On expiry the mutation is disposed before the timeout is thrown, so a caller that
            // catches it never holds a pending mutation.
            RequireOwner();
            if (!_deadline.IsExpired)
            {
                return;
            }

            Dispose();
            throw new TimeoutException(
                "Native transaction inherited deadline expired.");
        }

        private void RequireOwner()
        {
            if (Thread.CurrentThread.ManagedThreadId != OwnerStamp.ThreadId)
            {
                throw new InvalidOperationException(
                    "Native transaction must remain on its owning thread.");
            }

            if (Time.frameCount != OwnerStamp.Frame)
            {
                throw new InvalidOperationException(
                    "Native transaction cannot continue in a later frame.");
            }
        }

        private void RequirePending()
        {
            if (!IsPending)
            {
                throw new InvalidOperationException(
                    "Native transaction is already terminal.");
            }
        }

        private void RequirePhase(NativeWorkerTransactionPhase expected)
        {
            if (Phase != expected)
            {
                throw new InvalidOperationException(
                    "Native transaction phase is out of order.");
            }
        }
    }
}
