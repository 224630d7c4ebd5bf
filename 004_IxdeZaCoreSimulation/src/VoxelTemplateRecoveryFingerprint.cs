/*
 * Computes SHA-256 fingerprints of an inventory snapshot and of a template-placement ledger, which
 * is a set of receipts plus a sequence number per entity, after reserving a scratch budget sized
 * by ScratchModelBytes. Capture and CapturePair build a Workspace whose arrays are preallocated to
 * the largest receipt, sequence and cost counts. They then call Workspace.Capture, which streams a
 * canonical binary encoding through HashSink, with receipts sorted by Id, sequence keys sorted,
 * and costs sorted ordinally by key. VoxelTemplateRecoveryImages keeps copies of the before and
 * after sides under its own reservation. Its Capture recomputes one side's fingerprint and checks
 * it, together with content hashes and owner epoch, against the witness given at creation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

/// <summary>Bound scratch storage for committed receipt authority proofs.</summary>
public static class VoxelTemplateRecoveryFingerprint
{
    /// <summary>
    /// Returns the reservation size for a Workspace: a fixed 66560, plus one pointer-sized slot per
    /// receipt, 8 bytes per sequence and 32 per cost, plus 512 and 16 per slot only when
    /// copiedInventorySlots is nonzero. Example on a 64-bit process with 10 receipts, 5 sequences
    /// and 3 costs: 66560 + 80 + 40 + 96 = 66776.
    /// </summary>
    public static long ScratchModelBytes(int receipts, int sequences, int costs,
        int copiedInventorySlots = 0)
    {
        // The uint casts make negative counts exceed the caps too, so receipts and sequences must
        // lie in 0..4096 and costs in 0..65537; copiedInventorySlots is only checked for being
        // negative.
        if ((uint)receipts > 4096U ||
            (uint)sequences > 4096U ||
            (uint)costs > 65537U || copiedInventorySlots < 0)
        {
            throw new ArgumentOutOfRangeException("Bounded authority inventories required.");
        }
        return checked(66560L + receipts * (long)IntPtr.Size + sequences * 8L + costs * 32L +
            (copiedInventorySlots == 0 ? 0L : 512L + copiedInventorySlots * 16L));
    }

    /// <summary>
    /// Gives the largest Costs.Count over all receipts, or 0 when there are none; Workspace.Capture
    /// reuses one cost buffer of this length for every receipt, and a receipt with more costs makes
    /// it throw.
    /// </summary>
    internal static int MaximumCosts(IEnumerable<TemplatePlacementReceipt> receipts)
    {
        var maximum = 0;
        foreach (var receipt in receipts) maximum = Math.Max(maximum, receipt.Costs.Count);
        return maximum;
    }

    /// <summary>
    /// The null check leaves budget to the Workspace constructor, which throws
    /// ArgumentNullException for it; the workspace and its reservation are released when this
    /// method returns.
    /// </summary>
    public static VoxelAuthorityRecoveryState Capture(InventorySnapshot inventory, FrozenContentRegistry content,
        VoxelTemplateCheckpoint checkpoint, IVoxelAuthorityProofBudget budget)
    {
        if (inventory is null || content is null || checkpoint is null) throw new ArgumentNullException("Authority state is required.");
        using var scratch = new Workspace(checkpoint.Receipts.Count, checkpoint.Sequences.Count,
            MaximumCosts(checkpoint.Receipts), budget);
        return scratch.Capture(inventory, content, checkpoint.ConfigurationHash, checkpoint.ChunkEdge,
            checkpoint.Receipts, checkpoint.Receipts.Count, checkpoint.Sequences);
    }

    /// <summary>
    /// One workspace sized to the larger of each before/after count serves both captures;
    /// Workspace.Capture clears its receipt and sequence buffers at the end, so the after capture
    /// starts from empty arrays.
    /// </summary>
    internal static VoxelAuthorityRecoveryWitness CapturePair(InventorySnapshot before,
        InventorySnapshot after, FrozenContentRegistry content, Hash256 configuration, int edge,
        Guid ownerEpoch, IReadOnlyDictionary<EntityId, TemplatePlacementReceipt> beforeReceipts,
        IReadOnlyDictionary<EntityId, ulong> beforeSequences,
        IReadOnlyDictionary<EntityId, TemplatePlacementReceipt> afterReceipts,
        IReadOnlyDictionary<EntityId, ulong> afterSequences,
        IVoxelAuthorityProofBudget budget)
    {
        using var scratch = new Workspace(Math.Max(beforeReceipts.Count, afterReceipts.Count),
            Math.Max(beforeSequences.Count, afterSequences.Count),
            Math.Max(MaximumCosts(beforeReceipts.Values), MaximumCosts(afterReceipts.Values)), budget);
        return new VoxelAuthorityRecoveryWitness(ownerEpoch,
            scratch.Capture(before, content, configuration, edge, beforeReceipts.Values,
                beforeReceipts.Count, beforeSequences),
            scratch.Capture(after, content, configuration, edge, afterReceipts.Values,
                afterReceipts.Count, afterSequences));
    }

    /// <summary>
    /// Owns a budget reservation and fixed-size buffers that Capture can reuse any number of times;
    /// once Dispose has nulled _storage, Capture throws ObjectDisposedException.
    /// </summary>
    internal sealed class Workspace : IDisposable
    {
        private IDisposable? _storage;
        private TemplatePlacementReceipt[]? _receipts;
        private EntityId[]? _sequences;
        private KeyValuePair<ContentKey, int>[]? _costs;
        private byte[]? _key;
        private UTF8Encoding? _utf8;
        private IComparer<TemplatePlacementReceipt>? _receiptComparer;
        private IComparer<KeyValuePair<ContentKey, int>>? _costComparer;

        internal Workspace(int receipts, int sequences, int costs, IVoxelAuthorityProofBudget budget,
            int copiedInventorySlots = 0)
        {
            if (budget is null) throw new ArgumentNullException(nameof(budget));
            // The reservation is taken before any array is allocated, and a null reservation is an
            // error rather than an unbounded workspace; if ScratchModelBytes throws, nothing has
            // been reserved.
            _storage = budget.ReserveAuthorityProof(ScratchModelBytes(receipts, sequences, costs,
                copiedInventorySlots)) ?? throw new InvalidOperationException(
                    "Authority proof requires an owned scratch reservation.");
            try
            {
                _receipts = new TemplatePlacementReceipt[receipts];
                _sequences = new EntityId[sequences];
                _costs = new KeyValuePair<ContentKey, int>[costs];
                // Holds the UTF-8 bytes of one key during WriteKey, which rejects any key whose
                // encoding is longer than this 1024-byte buffer.
                _key = new byte[1 + 0x3ff];
                // No byte-order mark, and throwOnInvalidBytes makes invalid text such as a lone
                // surrogate throw instead of being replaced, so two distinct keys cannot encode to
                // the same bytes.
                _utf8 = new UTF8Encoding(false, true);
                // Sorting receipts by Id makes the ledger hash independent of the order the
                // caller's collection enumerates in.
                _receiptComparer = Comparer<TemplatePlacementReceipt>.Create((a, b) => a.Id.CompareTo(b.Id));
                // Ordinal comparison keeps cost order independent of the current culture.
                _costComparer = Comparer<KeyValuePair<ContentKey, int>>.Create(
                    (a, b) => StringComparer.Ordinal.Compare(a.Key.Value, b.Key.Value));
            }
            catch
            {
                // If an allocation fails after the reservation succeeded, Dispose releases the
                // reservation before the exception propagates.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Produces two hashes, inventory first and ledger second; receiptCount must equal the
        /// number of receipts enumerated, which detects a collection that changed after the
        /// workspace was sized.
        /// </summary>
        internal VoxelAuthorityRecoveryState Capture(InventorySnapshot inventory,
            FrozenContentRegistry content, Hash256 configuration, int edge,
            IEnumerable<TemplatePlacementReceipt> receipts, int receiptCount,
            IReadOnlyDictionary<EntityId, ulong> sequences)
        {
            if (_storage is null) throw new ObjectDisposedException(nameof(Workspace));
            Hash256 inventoryHash;
            // The inventory stream has no practical byte limit, unlike the ledger stream below,
            // which is capped.
            using (var sink = new HashSink(long.MaxValue))
            using (var writer = new BinaryWriter(sink, _utf8!, leaveOpen: true))
            {
                // A fixed header constant and a format version lead each stream; the ledger uses a
                // different constant, so the two encodings never share a prefix.
                writer.Write(0x49584E57U);
                writer.Write((ushort)1);
                writer.Write(inventory.Owner.Value);
                writer.Write(inventory.Revision);
                writer.Write(inventory.HotbarSlotCount);
                writer.Write(inventory.SelectedHotbarSlot);
                writer.Write(inventory.SlotCount);
                for (var i = 0; i < inventory.SlotCount; i++)
                {
                    var stack = inventory.GetSlot(i);
                    // Each slot is written as a presence byte, then the item key only when the
                    // slot is occupied, then the quantity.
                    writer.Write(stack.IsEmpty ? (byte)0 : (byte)1);
                    if (stack.IsEmpty)
                    {
                        // An empty slot must also carry an invalid item and zero quantity; any
                        // other empty form throws rather than being hashed.
                        if (stack.Item.IsValid || stack.Quantity != 0) throw new ArgumentException("Noncanonical empty inventory stack.");
                    }
                    else
                    {
                        // The item is written as its stable content key looked up in the registry,
                        // not as the runtime handle.
                        WriteKey(writer, content.GetDeclaration(stack.Item).Key);
                    }
                    writer.Write(stack.Quantity);
                }
                writer.Flush();
                inventoryHash = sink.Finish();
            }

            var receiptLength = 0;
            foreach (var receipt in receipts)
            {
                // Throws if there are more receipts than the buffer was sized for or if any
                // receipt is null.
                if (receiptLength == _receipts!.Length || receipt is null)
                    throw new ArgumentException("Authority receipt inventory changed.");
                _receipts![receiptLength++] = receipt;
            }
            if (receiptLength != receiptCount || sequences.Count > _sequences!.Length)
                throw new ArgumentException("Authority inventory changed.");
            Array.Sort(_receipts!, 0, receiptLength, _receiptComparer);
            var sequenceLength = 0;
            // Only the keys are buffered and sorted; each value is looked up again from the
            // dictionary while writing.
            foreach (var pair in sequences) _sequences![sequenceLength++] = pair.Key;
            Array.Sort(_sequences!, 0, sequenceLength);

            Hash256 ledger;
            // The ledger encoding may not exceed 4,194,304 bytes; HashSink throws
            // InvalidDataException beyond that.
            using (var sink = new HashSink(4_194_304L))
            using (var writer = new BinaryWriter(sink, _utf8!, leaveOpen: true))
            {
                writer.Write(0x54584E57U);
                writer.Write((ushort)1);
                // BinaryWriter writes the byte array raw with no length prefix, so the
                // configuration hash contributes exactly its own bytes.
                writer.Write(configuration.ToByteArray());
                writer.Write(edge);
                // Counts precede the sequence list and the receipt list so their boundaries are
                // unambiguous in the hashed stream.
                writer.Write(sequenceLength);
                for (var i = 0; i < sequenceLength; i++)
                {
                    writer.Write(_sequences![i].Value);
                    writer.Write(sequences[_sequences[i]]);
                }
                writer.Write(receiptLength);
                for (var i = 0; i < receiptLength; i++)
                {
                    var receipt = _receipts![i];
                    writer.Write(receipt.Id.Value);
                    writer.Write(receipt.Actor.Value);
                    writer.Write(receipt.Sequence);
                    WriteKey(writer, receipt.Profile);
                    WriteKey(writer, receipt.Item);
                    writer.Write(receipt.Anchor.Chunk.X);
                    writer.Write(receipt.Anchor.Chunk.Y);
                    writer.Write(receipt.Anchor.Chunk.Z);
                    writer.Write(receipt.Anchor.LocalIndex);
                    writer.Write((byte)receipt.QuarterTurns);
                    writer.Write(receipt.Creative ? (byte)1 : (byte)0);
                    // Costs go into the shared buffer, are sorted by key, written, and then
                    // cleared, so the next receipt starts with an empty buffer.
                    var costCount = 0;
                    foreach (var cost in receipt.Costs)
                    {
                        if (costCount == _costs!.Length) throw new ArgumentException("Authority cost inventory changed.");
                        _costs![costCount++] = cost;
                    }
                    Array.Sort(_costs!, 0, costCount, _costComparer);
                    writer.Write(costCount);
                    for (var c = 0; c < costCount; c++)
                    {
                        WriteKey(writer, _costs![c].Key);
                        writer.Write(_costs![c].Value);
                    }
                    Array.Clear(_costs!, 0, costCount);
                }
                writer.Flush();
                ledger = sink.Finish();
            }
            // The whole buffers are cleared, not just the used prefix, so no receipt references
            // are kept between captures.
            Array.Clear(_receipts!, 0, _receipts!.Length);
            Array.Clear(_sequences!, 0, _sequences!.Length);
            return new VoxelAuthorityRecoveryState(inventory.Owner, inventory.Revision,
                inventoryHash, ledger);
        }

        /// <summary>
        /// Writes a key as its UTF-8 byte count followed by the bytes; for example, "stone" is
        /// written as the int 5 followed by 5 bytes. Invalid keys, empty encodings and encodings
        /// over 1024 bytes throw.
        /// </summary>
        private void WriteKey(BinaryWriter writer, ContentKey key)
        {
            var count = _utf8!.GetByteCount(key.Value);
            if (!key.IsValid || count == 0 || count > _key!.Length)
                throw new InvalidDataException("Authority stable key exceeds canonical encoding bounds.");
            writer.Write(count);
            _utf8.GetBytes(key.Value, 0, key.Value.Length, _key!, 0);
            writer.Write(_key, 0, count);
        }

        /// <summary>
        /// Zeroes every buffer, drops all references and releases the reservation; calling it again
        /// finds only nulls and does nothing further.
        /// </summary>
        public void Dispose()
        {
            if (_receipts is not null) Array.Clear(_receipts, 0, _receipts.Length);
            if (_sequences is not null) Array.Clear(_sequences, 0, _sequences.Length);
            if (_costs is not null) Array.Clear(_costs, 0, _costs.Length);
            if (_key is not null) Array.Clear(_key, 0, _key.Length);
            _receipts = null;
            _sequences = null;
            _costs = null;
            _key = null;
            _utf8 = null;
            _receiptComparer = null;
            _costComparer = null;
            _storage?.Dispose();
            _storage = null;
        }
    }

    /// <summary>Constant-slot incremental SHA-256 with an exact byte limit.</summary>
    private sealed class HashSink : Stream
    {
        /// <summary>
        /// Total number of bytes the stream accepts across all writes.
        /// </summary>
        private readonly long _maximum;
        private long _written;
        private readonly SHA256 _hash = SHA256.Create();
        private readonly byte[] _single = new byte[1];

        internal HashSink(long maximum) => _maximum = maximum;

        /// <summary>
        /// Routed through Write so that single bytes count against the same limit.
        /// </summary>
        public override void WriteByte(byte value)
        {
            _single[0] = value;
            Write(_single, 0, 1);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The check compares against the remaining capacity, so exactly _maximum bytes are
            // accepted, and writing the sum _written + count is never computed.
            if (count > _maximum - _written)
                throw new InvalidDataException("Authority checkpoint exceeds canonical payload bounds.");
            // Feeds the bytes into the running hash incrementally; nothing is buffered in the
            // stream itself.
            _hash.TransformBlock(buffer, offset, count, buffer, offset);
            _written += count;
        }

        /// <summary>
        /// Called once, after writer.Flush, so that every encoded byte has reached the hash before
        /// it is finalised.
        /// </summary>
        internal Hash256 Finish()
        {
            _hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return Hash256.FromBytes(_hash.Hash!);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _hash.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _written;
        /// <summary>
        /// Reading the position reports the bytes written so far; setting it is unsupported because
        /// the stream cannot seek.
        /// </summary>
        public override long Position { get => _written; set => throw new NotSupportedException(); }
        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

/// <summary>
/// Keeps private copies of a mutation's before and after inventories and ledgers under one budget
/// reservation, together with the content hashes and authority evidence needed to recheck them
/// later.
/// </summary>
internal sealed class VoxelTemplateRecoveryImages : IDisposable
{
    private IDisposable? _storage;
    private InventorySnapshot? _beforeInventory;
    private InventorySnapshot? _afterInventory;
    private Dictionary<EntityId, TemplatePlacementReceipt>? _beforeReceipts;
    private Dictionary<EntityId, TemplatePlacementReceipt>? _afterReceipts;
    private Dictionary<EntityId, ulong>? _beforeSequences;
    private Dictionary<EntityId, ulong>? _afterSequences;
    private readonly Hash256 _mappingHash;
    private readonly Hash256 _contentHash;
    internal VoxelMutationRecoveryEvidence Evidence { get; private set; }

    internal static VoxelTemplateRecoveryImages Create(
        InventorySnapshot before, InventorySnapshot after,
        Dictionary<EntityId, TemplatePlacementReceipt> beforeReceipts,
        Dictionary<EntityId, ulong> beforeSequences,
        Dictionary<EntityId, TemplatePlacementReceipt> afterReceipts,
        Dictionary<EntityId, ulong> afterSequences,
        IVoxelAuthorityProofBudget budget,
        FrozenContentRegistry content,
        VoxelMutationReceiptKey receipt, VoxelAuthorityRecoveryWitness witness)
    {
        // Reservation size is 2048 plus each inventory's estimate plus each ledger's estimate; for
        // example, two 40-slot inventories contribute 2 × (512 + 640) = 2304.
        var bytes = checked(2048L + InventoryBytes(before) + InventoryBytes(after) +
            LedgerModelBytes(beforeReceipts, beforeSequences.Count) +
            LedgerModelBytes(afterReceipts, afterSequences.Count));
        // If construction throws, the reservation is disposed here before the exception
        // propagates.
        var storage = budget.ReserveAuthorityProof(bytes)
            ?? throw new InvalidOperationException("Core recovery images require owned storage.");
        try
        {
            return new VoxelTemplateRecoveryImages(before, after, beforeReceipts, beforeSequences,
                afterReceipts, afterSequences, storage, content, receipt, witness);
        }
        catch
        {
            storage.Dispose();
            throw;
        }
    }

    private VoxelTemplateRecoveryImages(
        InventorySnapshot before, InventorySnapshot after,
        Dictionary<EntityId, TemplatePlacementReceipt> beforeReceipts,
        Dictionary<EntityId, ulong> beforeSequences,
        Dictionary<EntityId, TemplatePlacementReceipt> afterReceipts,
        Dictionary<EntityId, ulong> afterSequences, IDisposable storage,
        FrozenContentRegistry content,
        VoxelMutationReceiptKey receipt, VoxelAuthorityRecoveryWitness witness)
    {
        // Evidence starts with the given receipt and witness and default values in between;
        // BindEvidence later replaces it with evidence that carries the same receipt and witness.
        Evidence = new VoxelMutationRecoveryEvidence(receipt, default,
            default, witness);
        // The registry hashes are recorded now so that Capture can reject an owner whose content
        // has changed since creation.
        _mappingHash = content.MappingHash;
        _contentHash = content.ContentHash;
        _storage = storage;
        try
        {
            _beforeInventory = Copy(before);
            _afterInventory = Copy(after);
            // The dictionaries are new copies of the entries, but the receipt objects they hold
            // are the caller's references.
            _beforeReceipts = new Dictionary<EntityId, TemplatePlacementReceipt>(beforeReceipts);
            _afterReceipts = new Dictionary<EntityId, TemplatePlacementReceipt>(afterReceipts);
            _beforeSequences = new Dictionary<EntityId, ulong>(beforeSequences);
            _afterSequences = new Dictionary<EntityId, ulong>(afterSequences);
        }
        catch
        {
            // The catch block drops the copies and forgets the storage without disposing it,
            // leaving Create to release it.
            Clear();
            _storage = null;
            throw;
        }
    }

    private static InventorySnapshot Copy(InventorySnapshot value) => new(
        value.Owner, value.Revision, value.HotbarSlotCount, value.SelectedHotbarSlot, value.Slots);

    /// <summary>
    /// Estimates 512 bytes plus 16 per slot; KeyBytes estimates 128 bytes plus 2 per character, so
    /// "stone" counts as 138.
    /// </summary>
    private static long InventoryBytes(InventorySnapshot value) => checked(512L + value.SlotCount * 16L);
    private static long KeyBytes(ContentKey key) => checked(128L + key.Value.Length * 2L);

    /// <summary>
    /// Estimates 1024 bytes, plus 128 for each receipt and each sequence, plus, for every receipt,
    /// 1024, its profile and item keys, 128 per cost and each cost key. All sums are checked for
    /// overflow.
    /// </summary>
    internal static long LedgerModelBytes(Dictionary<EntityId, TemplatePlacementReceipt> receipts, int sequences)
    {
        var bytes = checked(1024L + receipts.Count * 128L + sequences * 128L);
        foreach (var pair in receipts)
        {
            var receipt = pair.Value;
            bytes = checked(bytes + 1024L + KeyBytes(receipt.Profile) + KeyBytes(receipt.Item) + receipt.Costs.Count * 128L);
            foreach (var cost in receipt.Costs) bytes = checked(bytes + KeyBytes(cost.Key));
        }
        return bytes;
    }

    /// <summary>
    /// Hands out the stored instances themselves, not copies; anything a caller changes in them
    /// will be hashed by a later Capture and will then fail the witness comparison.
    /// </summary>
    internal void BorrowSide(bool proposed, out InventorySnapshot inventory,
        out Dictionary<EntityId, TemplatePlacementReceipt> receipts,
        out Dictionary<EntityId, ulong> sequences)
    {
        if (_storage is null) throw new ObjectDisposedException(nameof(VoxelTemplateRecoveryImages));
        inventory = proposed ? _afterInventory! : _beforeInventory!;
        receipts = proposed ? _afterReceipts! : _beforeReceipts!;
        sequences = proposed ? _afterSequences! : _beforeSequences!;
    }

    /// <summary>
    /// Accepts only valid evidence whose receipt and authority witness equal the ones given at
    /// creation; only its other fields may differ from the current Evidence.
    /// </summary>
    internal void BindEvidence(VoxelMutationRecoveryEvidence evidence)
    {
        if (_storage is null || !evidence.AuthorityWitness.IsValid ||
            !evidence.Receipt.IsValid || !evidence.Receipt.Equals(Evidence.Receipt) ||
            !evidence.AuthorityWitness.Equals(Evidence.AuthorityWitness))
        {
            throw new InvalidOperationException("Core recovery requires its exact authority evidence.");
        }
        Evidence = evidence;
    }

    /// <summary>
    /// Hashes the chosen side with a fresh Workspace sized to that side, then checks the owner's
    /// current content hashes, owner epoch and the matching Before or After state of the witness;
    /// any mismatch throws.
    /// </summary>
    internal VoxelAuthorityRecoveryState Capture(bool proposed,
        VoxelTemplateAuthority owner, IVoxelAuthorityProofBudget budget,
        Hash256 configuration, int edge)
    {
        if (_storage is null) throw new ObjectDisposedException(nameof(VoxelTemplateRecoveryImages));
        var inventory = proposed ? _afterInventory! : _beforeInventory!;
        var receipts = proposed ? _afterReceipts! : _beforeReceipts!;
        var sequences = proposed ? _afterSequences! : _beforeSequences!;
        using var scratch = new VoxelTemplateRecoveryFingerprint.Workspace(receipts.Count,
            sequences.Count, VoxelTemplateRecoveryFingerprint.MaximumCosts(receipts.Values), budget);
        var state = scratch.Capture(inventory, owner.Content, configuration, edge, receipts.Values, receipts.Count, sequences);
        var witness = Evidence.AuthorityWitness;
        if (_mappingHash != owner.Content.MappingHash || _contentHash != owner.Content.ContentHash ||
            witness.OwnerEpoch != owner.RecoveryOwnerEpoch ||
            !state.Equals(proposed ? witness.After : witness.Before))
            throw new InvalidOperationException("Retained Core data differs from its exact original witness.");
        return state;
    }

    /// <summary>
    /// Drops the retained data first and releases the storage once; later calls to BorrowSide,
    /// BindEvidence or Capture fail because _storage is null.
    /// </summary>
    public void Dispose()
    {
        Clear();
        var storage = _storage;
        _storage = null;
        storage?.Dispose();
    }

    private void Clear()
    {
        _beforeInventory = null;
        _afterInventory = null;
        _beforeReceipts = null;
        _afterReceipts = null;
        _beforeSequences = null;
        _afterSequences = null;
        Evidence = default;
    }
}
