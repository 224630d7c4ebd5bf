/*
 * Request-side types for stable voxel writes and the journal reservation contract.
 * NativeStableVoxelWrite checks one address and an optional content key, where an invalid key
 * stands for an empty cell. NativeApplyWritesBody collects writes under duplicate, count, chunk
 * and byte limits, sorts them by chunk then index, exposes their distinct chunks in ascending
 * order, and can check decoded applied images against them. NativeJournalReservation declares the
 * reservation lifecycle, and its optional capabilities throw NotSupportedException unless
 * overridden. NativePreparedChunkPayload pairs before and prepared payloads and copies them on
 * every read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Explicit stable value for one VoxelAddress before process encoding.  This avoids leaking implementation
    /// handles while preserving deterministic empty-versus-content distinction.
    /// </summary>
    public sealed class NativeStableVoxelWrite
    {
        public NativeStableVoxelWrite(VoxelAddress address, ContentKey contentKey)
        {
            NativeChunkTopology.ValidateCoordinateBounds(address.Chunk);
            if (address.LocalIndex < 0 || address.LocalIndex >= 4096)
                throw new ArgumentOutOfRangeException(nameof(address));
            // Only valid keys are checked; an invalid key is kept and means the write targets an
            // empty cell.
            if (contentKey.IsValid)
                NativeProcessCanonical.ValidateKey(contentKey.Value, nameof(contentKey));
            Address = address;
            ContentKey = contentKey;
        }

        public VoxelAddress Address { get; }
        public ContentKey ContentKey { get; }
    }

    /// <summary>
    /// Request-scoped value-equality ordering.  Two stable values targeting the same address are rejected rather than
    /// ranked by thread, heap allocation, scheduler order, or previous submission order.
    /// </summary>
    public sealed class NativeApplyWritesBody : NativeRequestBody
    {
        public const int MaximumWrites = 1048576;

        public NativeApplyWritesBody(
            IEnumerable<NativeStableVoxelWrite> writes,
            NativeOwnerStamp expectedOwnerStamp)
        {
            if (writes == null) throw new ArgumentNullException(nameof(writes));
            if (expectedOwnerStamp == null) throw new ArgumentNullException(nameof(expectedOwnerStamp));
            ExpectedOwnerStamp = expectedOwnerStamp;
            List<NativeStableVoxelWrite> ordered = new List<NativeStableVoxelWrite>();
            HashSet<VoxelAddress> addresses = new HashSet<VoxelAddress>();
            SortedSet<ChunkCoord> chunks = new SortedSet<ChunkCoord>();
            long logicalBytes = 12L; // versions plus write count are protocol overhead, not array capacity.
            foreach (NativeStableVoxelWrite write in writes)
            {
                if (write == null) throw new ArgumentException("Stable writes cannot be null.", nameof(writes));
                // The check runs before adding, so exactly MaximumWrites writes are accepted.
                if (ordered.Count == MaximumWrites) throw new ArgumentException("Stable writes exceed their cell bound.", nameof(writes));
                // A repeated address is rejected even when both writes carry the same key.
                if (!addresses.Add(write.Address)) throw new ArgumentException("Stable writes cannot repeat an address.", nameof(writes));
                chunks.Add(write.Address.Chunk);
                // A SortedSet, so Coordinates come out ascending, in the same chunk order as the
                // sorted Writes.
                if (chunks.Count > 256)
                    throw new ArgumentException("Stable writes exceed their target chunk bound.", nameof(writes));
                // Each write costs 17 bytes, plus 4 and the key's UTF-8 length when a key is
                // present. A "stone" key adds 26 bytes and an empty write adds 17.
                logicalBytes += 17L + (write.ContentKey.IsValid
                    ? 4L + Encoding.UTF8.GetByteCount(write.ContentKey.Value)
                    : 0L);
                if (logicalBytes > 67108864L)
                    throw new ArgumentException("Stable writes exceed their logical byte bound.", nameof(writes));
                ordered.Add(write);
            }
            if (ordered.Count == 0)
                throw new ArgumentException("At least one stable write is required.", nameof(writes));
            ordered.Sort((left, right) => CompareAddresses(left.Address, right.Address));
            Writes = new ReadOnlyCollection<NativeStableVoxelWrite>(ordered);
            Coordinates = new ReadOnlyCollection<ChunkCoord>(chunks.ToArray());
        }

        public IReadOnlyList<NativeStableVoxelWrite> Writes { get; }
        public IReadOnlyList<ChunkCoord> Coordinates { get; }
        public NativeOwnerStamp ExpectedOwnerStamp { get; }

        internal static int CompareAddresses(VoxelAddress left, VoxelAddress right)
        {
            int order = left.Chunk.CompareTo(right.Chunk);
            return order == 0 ? left.LocalIndex.CompareTo(right.LocalIndex) : order;
        }

        /// <summary>
        /// Images must list exactly the target chunks in ascending order. Each written cell must
        /// then decode to Content with an equal key, or to the Empty tag when the write carries no
        /// key.
        /// </summary>
        internal void RequireAppliedContents(IReadOnlyList<NativeChunkImage> images)
        {
            if (images == null || !Coordinates.SequenceEqual(images.Select(image => image.Coordinate)))
                throw new InvalidDataException("Applied write images differ from the exact target set.");
            Dictionary<ChunkCoord, VoxelPlay4ChunkCodec.StableChunkImage> decoded = images.ToDictionary(
                image => image.Coordinate,
                image => VoxelPlay4ChunkCodec.DecodeStable(image.PayloadOwned));
            foreach (NativeStableVoxelWrite write in Writes)
            {
                VoxelPlay4ChunkCodec.CellRecord cell = decoded[write.Address.Chunk].Cells[write.Address.LocalIndex];
                bool content = cell.Tag == VoxelPlay4ChunkCodec.CellTag.Content;
                if (write.ContentKey.IsValid ? !content || cell.ContentKey != write.ContentKey
                    : (byte)cell.Tag != (byte)VoxelPlay4ChunkCodec.CellTag.Empty)
                    throw new InvalidDataException("Applied write image does not contain the requested stable voxel value.");
            }
        }
    }

    /// <summary>
    /// Only RecordUnverifiedRollback has a working default, which forwards to RecordQuarantined.
    /// DurableEvidence defaults to the default value, and the other virtual members throw
    /// NotSupportedException.
    /// </summary>
    public abstract class NativeJournalReservation : IDisposable
    {
        public abstract NativeJournalIntent Intent { get; }
        public abstract bool IsAccepted { get; }
        public abstract bool IsQuarantined { get; }
        public virtual VoxelMutationRecoveryEvidence DurableEvidence => default;
        public abstract void StageAcceptedImages(IReadOnlyList<NativeChunkImage> images);
        public abstract void RecordAccepted(IReadOnlyList<NativeChunkImage> images);
        public abstract void RecordQuarantined(IReadOnlyList<NativeChunkImage> images);
        public abstract void RecordPublicationOutcome(bool published);
        public abstract void FinalizeRevision(ChunkCoord chunk, uint revision);
        public virtual VoxelDurablePublicationDecision BindRecoveryReceipt(VoxelMutationReceiptKey receipt)
            => throw new NotSupportedException("This reservation cannot retain owning durable correlation.");
        public virtual void MarkApplyAttempted() => throw new NotSupportedException(
            "This reservation cannot retain apply uncertainty.");
        public virtual void BindAuthorityWitness(VoxelAuthorityRecoveryWitness witness) => throw new NotSupportedException(
            "This reservation cannot retain semantic authority witnesses.");
        public virtual void RecordVerifiedRollback() => throw new NotSupportedException(
            "This reservation cannot verify rollback disposition.");
        public virtual void RecordUnverifiedRollback(IReadOnlyList<NativeChunkImage> images) => RecordQuarantined(images);
        public virtual void StageBeforeImages(IReadOnlyList<NativeChunkImage> images)
            => throw new NotSupportedException("This reservation cannot retain root before-image provenance.");
        public abstract void Dispose();
    }

    /// <summary>
    /// The internal constructor stores both arrays without copying. The Copy methods return fresh
    /// clones, so callers never hold the stored arrays.
    /// </summary>
    public sealed class NativePreparedChunkPayload
    {
        private readonly byte[] _before;
        private readonly byte[] _prepared;

        internal NativePreparedChunkPayload(ChunkCoord coordinate, int beforeVersion, byte[] before, byte[] prepared)
        {
            Coordinate = coordinate;
            BeforeVersion = beforeVersion;
            _before = before;
            _prepared = prepared;
        }

        public ChunkCoord Coordinate { get; }
        public int BeforeVersion { get; }

        public byte[] CopyBeforePayload() => (byte[])_before.Clone();
        public byte[] CopyPreparedPayload() => (byte[])_prepared.Clone();
    }
}
