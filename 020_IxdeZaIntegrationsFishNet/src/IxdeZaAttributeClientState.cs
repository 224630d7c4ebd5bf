/*
 * Keeps a client-side copy of one owner's progression snapshot, accepting only snapshots for that
 * owner and ignoring any with a lower revision than the one held. Result packets are decoded
 * against the same owner and then go through the same snapshot path. After a result is accepted,
 * the Completed event fires with the result and the snapshot now held. IxdeZaAttributeClientState
 * wraps one cache and forwards its calls to it.
 */
using System;

using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.FishNet
{
    public sealed class IxdeZaAttributeClientCache
    {
        /// <summary>
        /// Fixed at construction; every incoming snapshot and result is checked against this owner.
        /// </summary>
        private readonly EntityId _owner;

        public IxdeZaAttributeClientCache(EntityId owner)
        {
            if (!owner.IsValid)
            {
                throw new ArgumentException("Owner must be valid.", nameof(owner));
            }

            _owner = owner;
        }

        public event Action<IxdeZaAttributeResultWire, ProgressionSnapshot> Completed;

        /// <summary>
        /// Null until the first accepted snapshot, then replaced only by snapshots with an equal or
        /// higher revision.
        /// </summary>
        public ProgressionSnapshot Snapshot { get; private set; }

        /// <summary>
        /// Returns false only for null or another owner's snapshot; an older revision returns true
        /// but keeps Snapshot, so holding revision 5, a revision 3 reports success while Snapshot
        /// stays 5, and an equal revision replaces it.
        /// </summary>
        public bool TryApplySnapshot(ProgressionSnapshot snapshot)
        {
            if (snapshot is null || snapshot.Owner != _owner)
            {
                return false;
            }

            // A stale snapshot must never regress UI state.
            if (Snapshot is not null && snapshot.Revision < Snapshot.Revision)
            {
                return true;
            }

            Snapshot = snapshot;
            return true;
        }

        public bool TryApplyResult(IxdeZaAttributeResultWire result)
        {
            if (!IxdeZaAttributeWireCodec.TryDecodeResult(result, _owner, out ProgressionSnapshot decodedSnapshot)
                || decodedSnapshot is null)
            {
                return false;
            }

            if (!TryApplySnapshot(decodedSnapshot))
            {
                return false;
            }

            // Passes the held Snapshot, not the decoded one, so after a stale result listeners see
            // the newer state.
            Completed?.Invoke(result, Snapshot);
            return true;
        }
    }

public sealed class IxdeZaAttributeClientState
    {
        private readonly IxdeZaAttributeClientCache _cache;

        public IxdeZaAttributeClientState(EntityId owner)
        {
            _cache = new IxdeZaAttributeClientCache(owner);
        }

        public ProgressionSnapshot Snapshot => _cache.Snapshot;

        public bool TryApplyProgressionSnapshot(ProgressionSnapshot snapshot)
        {
            return _cache.TryApplySnapshot(snapshot);
        }

        public bool TryApplyAttributeResult(IxdeZaAttributeResultWire result)
        {
            return _cache.TryApplyResult(result);
        }
    }
}
