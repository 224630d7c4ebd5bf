/*
 * Forwards every count, read and damage-request call to the pool, passing the slot, loan
 * generation, source generation and parent view so the pool can check them on each call. A default
 * instance has a null pool, so each call reports Disposed instead of throwing. The two
 * damage-request readers also compare the caller's parent with the captured one. Dispose closes
 * the slot through the pool.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    // Loan-bound read view over a captured actor resource set. Every call is checked
    // against the pool with the loan and source generations it was created with.
    public readonly ref struct AbilityActorResourceReadSetView
    {
        private readonly ProjectileCapturePool _pool;
        private readonly int _slot;
        private readonly ulong _loanGeneration;
        private readonly ulong _sourceGeneration;
        private readonly ProjectileCaptureView _parent;

        internal AbilityActorResourceReadSetView(ProjectileCapturePool pool, int slot, ulong loan, ulong source, scoped in ProjectileCaptureView parent)
        {
            _pool = pool;
            _slot = slot;
            _loanGeneration = loan;
            _sourceGeneration = source;
            _parent = parent;
        }

        public CoreMemoryStatus TryGetCount(out int count)
        {
            count = 0;
            // Null only for a default instance that never ran the constructor, so the call reports
            // Disposed before touching any pool state.
            if (_pool == null) { return CoreMemoryStatus.Disposed; }
            return _pool.TryGetActorCount(_slot, _loanGeneration, _sourceGeneration, in _parent, out count);
        }

        public CoreMemoryStatus TryRead(int index, out AbilityActorResourceSnapshot row)
        {
            row = default(AbilityActorResourceSnapshot);
            if (_pool == null) { return CoreMemoryStatus.Disposed; }
            return _pool.TryReadActor(_slot, _loanGeneration, _sourceGeneration, in _parent, index, out row);
        }

        internal CoreMemoryStatus TryAppendDamageRequest(DirectDamageRequest request)
        {
            if (_pool == null) { return CoreMemoryStatus.Disposed; }
            return _pool.TryAppendDamageRequest(_slot, _loanGeneration, _sourceGeneration, in _parent, request);
        }

        internal CoreMemoryStatus TrySealDamageRequests()
        {
            if (_pool == null) { return CoreMemoryStatus.Disposed; }
            return _pool.TrySealDamageRequests(_slot, _loanGeneration, _sourceGeneration, in _parent);
        }

        internal CoreMemoryStatus TryGetDamageRequestCount(in ProjectileCaptureView expectedParent, out int count)
        {
            count = 0;
            // The caller must pass a parent view of the same loan as the one captured here; a view
            // reached through another loan reads nothing and reports Disposed.
            if (_pool == null || !_parent.IsSameLoan(in expectedParent)) { return CoreMemoryStatus.Disposed; }
            return _pool.TryGetDamageRequestCount(_slot, _loanGeneration, _sourceGeneration, in _parent, out count);
        }

        internal CoreMemoryStatus TryReadDamageRequest(in ProjectileCaptureView expectedParent, int index, out DirectDamageRequest request)
        {
            request = default(DirectDamageRequest);
            if (_pool == null || !_parent.IsSameLoan(in expectedParent)) { return CoreMemoryStatus.Disposed; }
            return _pool.TryReadDamageRequest(_slot, _loanGeneration, _sourceGeneration, in _parent, index, out request);
        }

        public void Dispose()
        {
            if (_pool != null)
            {
                // Closing passes only the slot and loan generation, not the source generation; on
                // a default view Dispose does nothing.
                _pool.TryClose(_slot, _loanGeneration);
            }
        }
    }
}
