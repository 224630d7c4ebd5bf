using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// A configuration-scoped snapshot published only after a successful
    /// fail-closed ledger projection. Tombstones are retained but never usable
    /// for authentication or new-actor admission.
    /// </summary>
    public sealed class PlayerIdentityDirectorySnapshot
    {
        private readonly ReadOnlyCollection<PlayerBindingRecord> _records;

        public PlayerIdentityDirectorySnapshot(
            ulong publicationRevision,
            IEnumerable<PlayerBindingRecord> records)
        {
            // A null sequence throws, and an empty one gives an empty snapshot.
            // PublicationRevision is stored unchecked, so zero is accepted.
            if (records == null)
                throw new ArgumentNullException(nameof(records));

            PublicationRevision = publicationRevision;
            // The input is enumerated once and copied, so later changes to the caller's collection
            // cannot alter the snapshot.
            List<PlayerBindingRecord> copy = new List<PlayerBindingRecord>();
            foreach (PlayerBindingRecord record in records)
                copy.Add(record);
            _records = Array.AsReadOnly(copy.ToArray());
        }

        public ulong PublicationRevision { get; }

        public IReadOnlyList<PlayerBindingRecord> Records => _records;
    }
}
