/*
 * Gives callers handles to one detonation output slot inside a ProjectileCapturePool. Each handle
 * stores the pool, a slot index and a lease value, and each of its calls is forwarded to a pool
 * method together with those three values, so the pool decides whether the handle still applies. A
 * default handle has a null pool: its calls return CoreMemoryStatus.Invalid and its Dispose does
 * nothing. The output hands out a writer or a reader, which carries an extra operation value that
 * the pool receives on every publish or take and again on Dispose.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    public readonly struct ProjectileDetonationOutput
    {
        private readonly ProjectileCapturePool _pool;
        private readonly int _slot;
        private readonly ulong _lease;

        internal ProjectileDetonationOutput(ProjectileCapturePool pool, int slot, ulong lease)
        {
            _pool = pool;
            _slot = slot;
            _lease = lease;
        }

        /// <summary>
        /// True only for a handle built by the internal constructor with a non-null pool; it does
        /// not check whether the lease still holds.
        /// </summary>
        public bool IsAssigned => _pool != null;

        public CoreMemoryStatus TryBindProducer(TimedProjectileItemAuthority producer)
            => _pool == null ? CoreMemoryStatus.Invalid : _pool.BindDetonationProducer(_slot, _lease, producer);

        public CoreMemoryStatus TryGetState(out int count, out bool closing)
        {
            // Cleared first so callers still see zero and false when Invalid is returned without
            // reaching the pool.
            count = 0;
            closing = false;
            return _pool == null ? CoreMemoryStatus.Invalid : _pool.GetDetonationState(_slot, _lease, out count, out closing);
        }

        public CoreMemoryStatus TryBeginWrite(
            in ProjectileCaptureView capture,
            TimedProjectileItemAuthority producer,
            FrozenContentRegistry registry,
            out ProjectileDetonationWriter writer)
        {
            // On Invalid the caller gets a default writer, whose TryPublish returns Invalid and
            // whose Dispose does nothing, so a using block around it stays harmless.
            writer = default;
            return _pool == null
                ? CoreMemoryStatus.Invalid
                : _pool.BeginDetonationWrite(_slot, _lease, in capture, producer, registry, out writer);
        }

        public CoreMemoryStatus TryBeginRead(FrozenContentRegistry registry, out ProjectileDetonationReader reader)
        {
            reader = default;
            return _pool == null ? CoreMemoryStatus.Invalid : _pool.BeginDetonationRead(_slot, _lease, registry, out reader);
        }

        public CoreMemoryStatus TryClose()
            => _pool == null ? CoreMemoryStatus.Invalid : _pool.CloseDetonationOutput(_slot, _lease);
    }

    public readonly struct ProjectileDetonationWriter : IDisposable
    {
        private readonly ProjectileCapturePool _pool;
        private readonly int _slot;
        private readonly ulong _lease;
        /// <summary>
        /// The operation value given by the pool when the write began, sent back with each publish
        /// and at Dispose.
        /// </summary>
        private readonly ulong _operation;

        internal ProjectileDetonationWriter(ProjectileCapturePool pool, int slot, ulong lease, ulong operation)
        {
            _pool = pool;
            _slot = slot;
            _lease = lease;
            _operation = operation;
        }

        public CoreMemoryStatus TryPublish(in TimedProjectileDetonationProjection row)
            => _pool == null ? CoreMemoryStatus.Invalid : _pool.PublishDetonation(_slot, _lease, _operation, in row);

        /// <summary>
        /// Disposing is what ends the write, so the writer should be disposed once publishing is
        /// done.
        /// </summary>
        public void Dispose()
        {
            if (_pool != null)
                _pool.EndDetonationWrite(_slot, _lease, _operation);
        }
    }

    public readonly struct ProjectileDetonationReader : IDisposable
    {
        private readonly ProjectileCapturePool _pool;
        private readonly int _slot;
        private readonly ulong _lease;
        private readonly ulong _operation;

        internal ProjectileDetonationReader(ProjectileCapturePool pool, int slot, ulong lease, ulong operation)
        {
            _pool = pool;
            _slot = slot;
            _lease = lease;
            _operation = operation;
        }

        /// <summary>
        /// When Invalid is returned without reaching the pool, present stays false and row stays
        /// default.
        /// </summary>
        public CoreMemoryStatus TryTake(out bool present, out TimedProjectileDetonationProjection row)
        {
            present = false;
            row = default;
            return _pool == null
                ? CoreMemoryStatus.Invalid
                : _pool.TakeDetonation(_slot, _lease, _operation, out present, out row);
        }

        public void Dispose()
        {
            if (_pool != null)
                _pool.EndDetonationRead(_slot, _lease, _operation);
        }
    }
}
