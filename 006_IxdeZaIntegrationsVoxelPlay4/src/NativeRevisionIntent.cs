/*
 * Validated, caller-supplied journal intents. Each revision intent pairs a chunk coordinate,
 * bounds-checked on construction, with a before and an accepted revision. A journal intent groups
 * such targets, copied through CopyBounded with a bound of 256, together with a session identity,
 * a transaction id and an image size limit. Targets are sorted by coordinate and exposed
 * read-only.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using System.Linq;

namespace IxdeZa.Integrations.VoxelPlay4 {
    /// <summary>One preserved sparse-target revision pair supplied by the caller.</summary>
    public sealed class NativeRevisionIntent {
        /// <summary>
        /// The bounds check runs before any property is set, so an out-of-range coordinate throws
        /// and no instance is created. The two revisions are not compared with each other.
        /// </summary>
        public NativeRevisionIntent(ChunkCoord coordinate, uint beforeRevision, uint acceptedRevision) { NativeChunkTopology.ValidateCoordinateBounds(coordinate); Coordinate = coordinate; BeforeRevision = beforeRevision; AcceptedRevision = acceptedRevision; }
        public ChunkCoord Coordinate { get; }
        public uint BeforeRevision { get; }
        public uint AcceptedRevision { get; }
    }

    public sealed class NativeJournalIntent {
        /// <summary>
        /// Transaction id 0 is rejected, and maximumImageBytes must lie in 1..67,108,864.
        /// </summary>
        public NativeJournalIntent(NativeSessionIdentity identity, ulong transactionId,
            IEnumerable<NativeRevisionIntent> targets,
            int maximumImageBytes) {
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
            if (transactionId == 0UL) throw new ArgumentOutOfRangeException(nameof(transactionId));
            if (maximumImageBytes <= 0 || maximumImageBytes > 67108864)
                throw new ArgumentOutOfRangeException(nameof(maximumImageBytes));
            NativeRevisionIntent[] copy = NativeProcessCanonical.CopyBounded(targets,
                256, nameof(targets));
            // An empty target list or any null entry fails after the copy.
            if (copy.Length == 0 || copy.Any(row => row == null))
                throw new ArgumentException("A journal intent requires non-null target revisions.", nameof(targets));
            // Sorting gives Targets one canonical order whatever order the caller used; the sorted
            // coordinates then go to EnsureUnique.
            copy = copy.OrderBy(row => row.Coordinate).ToArray();
            NativeProcessCanonical.EnsureUnique(copy.Select(row => row.Coordinate), nameof(targets));
            TransactionId = transactionId;
            // Wraps the sorted private copy, so later changes to the caller's sequence do not
            // reach Targets.
            Targets = new System.Collections.ObjectModel.ReadOnlyCollection<NativeRevisionIntent>(copy);
            MaximumImageBytes = maximumImageBytes;
        }
        public NativeSessionIdentity Identity { get; }
        public ulong TransactionId { get; }
        public IReadOnlyList<NativeRevisionIntent> Targets { get; }
        public int MaximumImageBytes { get; }
    }
}
