using System;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Issues entity IDs from the durable allocator: each ID is published to CURRENT before it is
    /// returned, so an ID handed out is never handed out again after a crash.
    /// </summary>
    public sealed class DurableWorldEntityIdAllocator : IEntityIdAllocator
    {
        private readonly LeasedWorldEntityAllocatorStore _store;
        private readonly object _gate = new object();

        public DurableWorldEntityIdAllocator(LeasedWorldEntityAllocatorStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public EntityId Allocate()
        {
            lock (_gate)
            {
                WorldEntityAllocatorState current = _store.Load();
                if (!current.TryPrepareNext(out WorldEntityAllocatorState candidate, out EntityId id))
                    throw new InvalidOperationException("The world entity ID space is exhausted.");
                _store.Publish(current, candidate);
                return id;
            }
        }
    }
}
