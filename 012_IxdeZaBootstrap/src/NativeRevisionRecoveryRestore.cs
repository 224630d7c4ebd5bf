/*
 * Wraps one revision store restore for a single source and replay selection, confined to the
 * creating thread. It drives the restore through apply, aggregate enrollment, validation, then
 * retain or abort, and finally cleanup. Apply and EnrollAggregate first ask the source to confirm
 * this restore matches the selection. Once retained, only CleanupAggregate can finish it, and
 * Dispose or Discard refuse. Every finishing path goes through Finish, which frees the metadata,
 * tells the source the restore ended and clears all references.
 */
using System;
using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    internal sealed class NativeRevisionRecoveryRestore : IDisposable
    {
        private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        private NativeRecoverySource _source;
        private NativeResolvedReplayPlan _selection;
        private ChunkRevisionStore.RecoveryRestore _restore;
        private IDisposable _metadata;
        /// <summary>
        /// _finished is terminal. _applied is set only after the store's Apply returns.
        /// </summary>
        private bool _finished, _applied;
        /// <summary>
        /// Set once by EnrollAggregate. Every later aggregate call must pass this same reference.
        /// </summary>
        private object _aggregateOwner;
        private bool _aggregateRetained;
        private bool _aggregateCleaning;
        private bool _finishing;
        internal IVoxelAuthorityProofBudgetScope MetadataScope { get; private set; }
        /// <summary>
        /// Becomes false again once the restore is finished.
        /// </summary>
        internal bool IsApplied => _applied && !_finished;

        internal NativeRevisionRecoveryRestore(NativeRecoverySource source,
            NativeResolvedReplayPlan selection, ChunkRevisionStore.RecoveryRestore restore,
            IDisposable metadata, IVoxelAuthorityProofBudgetScope metadataScope)
        {
            _source = source; _selection = selection; _restore = restore; _metadata = metadata;
            MetadataScope = metadataScope;
        }

        private void RequireThread()
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != _thread)
                throw new InvalidOperationException("Native revision restoration belongs to its original source thread.");
        }

        public bool IsReady => false;

        /// <summary>
        /// The source checks the restore first. If _restore.Apply throws, _applied stays false.
        /// </summary>
        public void Apply()
        {
            RequireThread();
            if (_finished) throw new ObjectDisposedException(nameof(NativeRevisionRecoveryRestore));
            _source.RequireRevisionRestore(this, _selection);
            _restore.Apply();
            _applied = true;
        }

        internal void ValidateForTransfer(NativeRecoverySource source,
            NativeResolvedReplayPlan selection)
        {
            RequireThread();
            if (_finished || !ReferenceEquals(_source, source) || !ReferenceEquals(_selection, selection))
                throw new InvalidOperationException("Applied revision proof belongs to another source/selection.");
            _restore.ValidateApplied();
        }

        internal bool HasAggregateEnrollment { get { RequireThread(); return _aggregateOwner != null; } }
        internal void EnrollAggregate(object owner)
        {
            RequireThread();
            if (_finished || _aggregateOwner != null)
                throw new InvalidOperationException("Native revisions already finalized or enrolled.");
            _source.RequireAppliedRevisionRestore(this, _selection);
            _restore.EnrollAggregate(owner);
            _aggregateOwner = owner;
        }
        private void RequireAggregateOwner(object owner)
        {
            RequireThread();
            if (owner == null || !ReferenceEquals(owner, _aggregateOwner))
                throw new InvalidOperationException("Native revision finalization belongs to another aggregate owner.");
        }
        internal void ValidateAggregate(object owner)
        {
            RequireAggregateOwner(owner);
            if (_finished) throw new ObjectDisposedException(nameof(NativeRevisionRecoveryRestore));
            _source.RequireAppliedRevisionRestore(this, _selection);
            _restore.ValidateAggregate(owner);
        }
        /// <summary>
        /// Allowed only before retention. After the restore is finished it does nothing.
        /// </summary>
        internal void AbortAggregate(object owner)
        {
            RequireAggregateOwner(owner);
            if (_aggregateRetained) throw new InvalidOperationException("Retained native revisions cannot abort.");
            if (!_finished) _restore.AbortAggregate(owner);
        }
        internal void RetainAggregate(object owner)
        {
            RequireAggregateOwner(owner);
            if (_finished) throw new ObjectDisposedException(nameof(NativeRevisionRecoveryRestore));
            _restore.RetainAggregate(owner);
            _aggregateRetained = true;
        }
        /// <summary>
        /// Requires retained ownership, and the cleaning flag blocks reentry. If the store's
        /// cleanup throws, Finish is skipped and the flag is reset, so cleanup can be tried again.
        /// </summary>
        internal void CleanupAggregate(object owner)
        {
            RequireAggregateOwner(owner);
            if (_finished) return;
            if (!_aggregateRetained || _aggregateCleaning) throw new InvalidOperationException(
                "Native revision cleanup requires retained ownership without reentrancy.");
            _aggregateCleaning = true;
            try { _restore.CleanupAggregate(owner); Finish(); }
            finally { _aggregateCleaning = false; }
        }

        /// <summary>
        /// Rolls the store back before finishing. It is refused once retained or while finishing or
        /// cleaning.
        /// </summary>
        public void Dispose()
        {
            RequireThread();
            if (_finished) return;
            if (_aggregateRetained || _finishing || _aggregateCleaning)
                throw new InvalidOperationException(
                    "Native revision retention/cleanup cannot roll back or reenter.");
            _restore.Dispose();
            Finish();
        }

        /// <summary>
        /// Allowed only after the source is no longer held, and not once the restore is retained.
        /// </summary>
        internal void Discard()
        {
            RequireThread();
            if (_finished) return;
            if (_aggregateRetained || _finishing || _aggregateCleaning)
                throw new InvalidOperationException(
                    "Retained native revisions require aggregate cleanup before terminal discard.");
            if (_source.IsHeld) throw new InvalidOperationException(
                "A live source cannot discard its held revision store.");
            _restore.Discard();
            Finish();
        }

        /// <summary>
        /// Metadata is freed before the source is told the restore ended. If EndRevisionRestore
        /// throws, the references stay set and _finished stays false, and the guard flag is still
        /// reset.
        /// </summary>
        private void Finish()
        {
            if (_finishing) throw new InvalidOperationException(
                "Native revision cleanup is reentrant.");
            _finishing = true;
            try
            {
                if (_metadata != null) _metadata.Dispose();
                _metadata = null;
                _source.EndRevisionRestore(this);
                _finished = true; _applied = false; _restore = null; _source = null;
                _selection = null; MetadataScope = null;
            }
            finally { _finishing = false; }
        }
    }
}
