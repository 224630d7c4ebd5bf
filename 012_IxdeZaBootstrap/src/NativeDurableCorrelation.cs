/*
 * Reference-counted holder of a durable publication decision for one mutation receipt and world,
 * charged to an optional storage budget. Create reserves the modelled bytes before construction;
 * Retain and Release count owners, and the final Release drops the decision owner and frees the
 * reservation, after which Decision and Evidence are unusable.
 */
using System;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
namespace IxdeZa.Bootstrap
{
    internal sealed class NativeDurableCorrelation
    {
        private IDisposable _storage;
        private bool _releaseStarted;
        private bool _releasing;
        private VoxelDurablePublicationOwner _decisionOwner;
        public VoxelDurablePublicationDecision Decision
            => _decisionOwner.Decision;
        public VoxelMutationRecoveryEvidence Evidence => Decision.Evidence;
        /// <summary>
        /// Example: with 8-byte pointers and 4 targets the model is 1024 + 8 + 128 = 1160 bytes.
        /// </summary>
        internal static long ModelBytes(int targets) =>
            checked(1024L + IntPtr.Size + (long)targets * 32);

        /// <summary>
        /// Starts at 1 for the creator returned by Create.
        /// </summary>
        private int _owners = 1;
        private NativeDurableCorrelation(VoxelMutationReceiptKey receipt,
            Guid world, IDisposable storage)
        {
            _storage = storage;
            _decisionOwner = new VoxelDurablePublicationOwner(receipt, world);
        }
        internal void Freeze() => _decisionOwner.Freeze();
        internal void BindAuthorityWitness(
            VoxelAuthorityRecoveryWitness witness)
            => _decisionOwner.BindAuthorityWitness(witness);
        internal static NativeDurableCorrelation Create(
            VoxelMutationReceiptKey receipt, Guid world, int targets,
            NativeStorageBudget budget)
        {
            IDisposable storage = null;
            // A null budget skips the reservation; a refused reservation throws before anything is
            // built.
            if (budget != null && !budget.TryReserve(ModelBytes(targets),
                out storage))
                throw new InvalidOperationException(
                    "Durable correlation capacity exhausted before Apply.");
            try { return new NativeDurableCorrelation(receipt, world, storage); }
            catch { storage?.Dispose(); throw; }
        }
        internal NativeDurableCorrelation Retain()
        {
            // Retaining is refused once the final release has begun or the count reached zero; the
            // upper guard stops the count from overflowing.
            if (_releaseStarted || _owners <= 0)
                throw new ObjectDisposedException(nameof(NativeDurableCorrelation));
            if (_owners == int.MaxValue)
                throw new InvalidOperationException(
                    "Correlation owner capacity exhausted.");
            _owners++;
            return this;
        }
        internal void Release()
        {
            // Guards against a release reached from within the storage disposal below.
            if (_releasing)
                throw new InvalidOperationException(
                    "Correlation storage cleanup is reentrant.");
            if (_owners <= 0)
                throw new ObjectDisposedException(nameof(NativeDurableCorrelation));
            // Non-final owners only decrement; the last one frees storage and sets the count to 0,
            // so later Retain or Release calls throw.
            if (_owners > 1) { _owners--; return; }
            _releaseStarted = true;
            _releasing = true;
            try {
                _decisionOwner = null;
                _storage?.Dispose(); _storage = null; _owners = 0;
            } finally { _releasing = false; }
        }
    }
}
