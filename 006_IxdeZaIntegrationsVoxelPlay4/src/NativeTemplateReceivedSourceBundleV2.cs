/*
 * Receives one session's source transfer: a fixed manifest of chunk rows plus a preparation
 * record. Each record is checked against its declared length and hash, then served once to decode
 * and afterwards to worker image copies. Create validates the inventory, computes a manifest
 * digest and reserves every payload buffer against the shared budget. Callers must then pass
 * AcceptRecord index 0 (the preparation) and each source row in order, and finally call Complete.
 * After that, DecodePreparation may run once, and only its success unlocks CopySourceImages. All
 * state sits behind one lock, and failures while receiving, completing or decoding dispose the
 * whole receiver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    internal sealed class NativeTemplateReceivedSourceBundleV2 : IDisposable
    {
        private readonly NativeTemplateSessionIdentityV2 _identity;
        private readonly NativeDeadline _deadline;
        private readonly Hash256 _preparationDigest;
        private readonly Hash256 _manifestDigest;
        private readonly object _gate = new object();
        /// <summary>
        /// Metadata reservation for the receiver's lifetime; null means disposed, and every method
        /// tests it before touching the buffers.
        /// </summary>
        private IDisposable _metadata;
        /// <summary>
        /// Manifest source rows in strictly increasing coordinate order; _lengths, _payloads and
        /// _allocations have one extra slot, where index 0 is the preparation record and index i+1
        /// belongs to _rows[i].
        /// </summary>
        private NativeChunkHash[] _rows;
        private int[] _lengths;
        private byte[][] _payloads;
        private NativeStorageBudget.PayloadAllocation[] _allocations;
        /// <summary>
        /// Index of the next record AcceptRecord will take; it equals _payloads.Length once every
        /// record has arrived.
        /// </summary>
        private int _next;
        /// <summary>
        /// Lifecycle flags: _complete is set by Complete, _decodeStarted by the first
        /// DecodePreparation call whether or not it succeeds, and _dataDecoded only by a successful
        /// decode.
        /// </summary>
        private bool _complete;
        private bool _decodeStarted;
        private bool _dataDecoded;
        /// <summary>
        /// Compared by reference so decode and copy use the very budget that paid for the buffers;
        /// cleared on dispose.
        /// </summary>
        private NativeStorageBudget _budget;

        /// <summary>
        /// Identifies a completed transfer by session, epoch, manifest digest and preparation
        /// digest; Sequence is the constant 2, the same value written into the manifest and
        /// required of every record.
        /// </summary>
        internal readonly struct Receipt
        {
            internal readonly Hash256 Session, Manifest, Preparation; internal readonly ulong Epoch;
            internal Receipt(Hash256 session, ulong epoch, Hash256 manifest, Hash256 preparation)
            { Session = session; Epoch = epoch; Manifest = manifest; Preparation = preparation; }
            internal ulong Sequence { get { return 2UL; } }
        }

        /// <summary>
        /// Takes ownership of the metadata reservation; the payload and allocation arrays start
        /// empty and Create fills them.
        /// </summary>
        private NativeTemplateReceivedSourceBundleV2(NativeTemplateSessionIdentityV2 identity, NativeDeadline deadline,
            Hash256 preparationDigest, NativeChunkHash[] rows, int[] lengths, Hash256 manifestDigest, IDisposable metadata,
            NativeStorageBudget budget)
        {
            _identity = identity; _deadline = deadline; _preparationDigest = preparationDigest; _rows = rows; _lengths = lengths;
            _manifestDigest = manifestDigest; _metadata = metadata; _budget = budget;
            _payloads = new byte[lengths.Length][]; _allocations = new NativeStorageBudget.PayloadAllocation[lengths.Length];
        }

        internal static NativeTemplateReceivedSourceBundleV2 Create(
            NativeTemplateSessionIdentityV2 identity, int preparationLength,
            Hash256 preparationDigest, NativeChunkHash[] sources, int[] sourceLengths, NativeStorageBudget budget,
            NativeDeadline deadline)
        {
            if (identity == null || sources == null || sourceLengths == null || budget == null || deadline == null)
                throw new ArgumentNullException();
            if (deadline.IsExpired) throw new TimeoutException("V2 source transfer expired.");
            int count = sources.Length;
            // Requires between 1 and 256 source rows, one length per row, and a non-zero
            // preparation digest.
            if (count == 0 || count > 256 || sourceLengths.Length != count ||
                preparationDigest.IsZero)
                throw new InvalidDataException("V2 source manifest inventory is invalid.");
            NativeTemplateSourceRecordLayoutV2.PhysicalBytes(preparationLength);
            IDisposable meta;
            // Metadata cost is 2048 + 256 bytes per row, e.g. 10 rows reserve 4608; a refused
            // reservation throws immediately.
            if (!budget.TryReserve(checked(2048L + 256L * count), out meta))
                throw new InvalidOperationException("V2 source receiver metadata capacity exhausted.");
            NativeTemplateReceivedSourceBundleV2 bundle = null;
            try
            {
                NativeChunkHash[] rows = new NativeChunkHash[count];
                // count+1 slots so record 0 is the preparation and record i+1 is source row i;
                // e.g. three sources give four records.
                int[] lengths = new int[count + 1]; lengths[0] = preparationLength;
                long total = 0;
                for (int i = 0; i < count; i++)
                {
                    NativeChunkHash source = sources[i]; int length = sourceLengths[i];
                    NativeTemplateSourceRecordLayoutV2.PhysicalBytes(length);
                    // checked addition throws on overflow before the cap test; the 64 MiB cap
                    // (67108864 bytes) covers source lengths only, not the preparation length.
                    total = checked(total + length);
                    // Requiring each coordinate to compare greater than the previous one rejects
                    // both misordered and duplicate rows.
                    if (source == null || source.PayloadHash.IsZero ||
                        total > 67108864L || (i > 0 && rows[i - 1].Coordinate.CompareTo(source.Coordinate) >= 0))
                        throw new InvalidDataException("V2 source manifest rows must be bounded and strictly ordered.");
                    // Rows are rebuilt as new instances in a new array, so the manifest doesn't
                    // share the caller's row objects.
                    rows[i] = new NativeChunkHash(source.Coordinate, source.PayloadHash);
                    lengths[i + 1] = length;
                }
                // The manifest body is 96 header bytes plus 48 per row, e.g. 3 rows give 240
                // bytes; the position check after writing throws if the serialized fields don't
                // fill it exactly.
                byte[] body = new byte[checked(96 + 48 * count)];
                Hash256 manifestDigest;
                // The body is zeroed in finally whether or not hashing succeeds; only the manifest
                // digest outlives this block.
                try
                {
                    using (MemoryStream stream = new MemoryStream(body, true))
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        // Field order here fixes the manifest digest: a constant 32-bit value, two
                        // 16-bit values, session digest, epoch, sequence 2, preparation length and
                        // digest, row count, then per row X, Y, Z, length and payload hash.
                        writer.Write(844320343u);
                        writer.Write((ushort)2);
                        writer.Write((ushort)0);
                        writer.Write(identity.SessionDigest.ToByteArray());
                        writer.Write(identity.Epoch);
                        writer.Write(2UL);
                        writer.Write(preparationLength);
                        writer.Write(preparationDigest.ToByteArray());
                        writer.Write(count);
                        for (int i = 0; i < count; i++)
                        {
                            writer.Write(rows[i].Coordinate.X); writer.Write(rows[i].Coordinate.Y); writer.Write(rows[i].Coordinate.Z);
                            writer.Write(lengths[i + 1]); writer.Write(rows[i].PayloadHash.ToByteArray());
                        }
                        writer.Flush();
                        if (stream.Position != body.Length) throw new InvalidDataException("V2 manifest layout changed.");
                        manifestDigest = Hash256.Compute(body);
                    }
                }
                finally { Array.Clear(body, 0, body.Length); }
                // Ownership of meta moves into the bundle; nulling the local stops the outer
                // finally from releasing it a second time, since bundle.Dispose now does that.
                bundle = new NativeTemplateReceivedSourceBundleV2(identity, deadline, preparationDigest, rows, lengths,
                    manifestDigest, meta, budget); meta = null;
                // Every allocation is reserved before any buffer is created, and the deadline is
                // rechecked after each phase; if anything throws, the outer finally disposes the
                // partly filled bundle, releasing whatever allocations exist.
                for (int i = 0; i < lengths.Length; i++) bundle._allocations[i] = budget.ReservePayloadAllocation(lengths[i]);
                if (deadline.IsExpired) throw new TimeoutException("V2 source transfer expired.");
                for (int i = 0; i < lengths.Length; i++) bundle._payloads[i] = bundle._allocations[i].CreateBuffer();
                if (deadline.IsExpired) throw new TimeoutException("V2 source transfer expired.");
                // Nulling bundle before returning hands ownership to the caller so the finally
                // doesn't dispose it.
                NativeTemplateReceivedSourceBundleV2 result = bundle; bundle = null; return result;
            }
            finally { if (bundle != null) bundle.Dispose(); if (meta != null) meta.Dispose(); }
        }

        /// <summary>
        /// Gate for the receiving phase: throws after disposal or completion, and once the transfer
        /// deadline has passed.
        /// </summary>
        private void RequireReceiving()
        {
            if (_metadata == null || _complete) throw new InvalidOperationException("V2 source receiver is terminal.");
            if (_deadline.IsExpired) throw new TimeoutException("V2 source transfer expired.");
        }

        /// <summary>
        /// Expected record count including the preparation (source rows + 1); readable only while
        /// receiving.
        /// </summary>
        internal int RecordCount { get { lock (_gate) { RequireReceiving(); return _payloads.Length; } } }

        /// <summary>
        /// Records must arrive strictly by index with matching session, epoch, sequence 2 and exact
        /// length; e.g. with 2 sources the valid calls are index 0, 1, then 2. Any failure,
        /// deadline expiry included, disposes the entire receiver before rethrowing, so one bad
        /// record ends the transfer.
        /// </summary>
        internal void AcceptRecord(Hash256 session, ulong epoch, ulong sequence, int index, byte[] body)
        {
            lock (_gate)
            try
            {
                RequireReceiving();
                if (session != _identity.SessionDigest || epoch != _identity.Epoch ||
                    sequence != 2UL || index != _next ||
                    index >= _payloads.Length || body == null || body.Length != _lengths[index])
                    throw new InvalidDataException("V2 source record envelope or ordered length mismatched.");
                // The body is copied into the reserved buffer first and the hash is taken over
                // that retained copy, so the verified bytes are exactly the stored bytes.
                Buffer.BlockCopy(body, 0, _payloads[index], 0, body.Length);
                // Index 0 is checked against the preparation digest; index i against the payload
                // hash of row i-1.
                Hash256 expected = index == 0 ? _preparationDigest : _rows[index - 1].PayloadHash;
                if (Hash256.Compute(_payloads[index]) != expected)
                    throw new InvalidDataException("V2 source record payload hash mismatched.");
                // Rechecking after hashing rejects a record that finishes validation past the
                // deadline, so _next advances only for records accepted in time.
                RequireReceiving(); _next++;
            }
            catch { DisposeCore(); throw; }
        }

        /// <summary>
        /// Succeeds only after every record is accepted; setting _complete ends the receiving
        /// phase, so AcceptRecord and RecordCount throw afterwards. Calling it early disposes the
        /// receiver.
        /// </summary>
        internal Receipt Complete()
        {
            lock (_gate)
            try
            {
                RequireReceiving();
                if (_next != _payloads.Length) throw new InvalidOperationException("V2 source records are incomplete.");
                _complete = true;
                return new Receipt(_identity.SessionDigest, _identity.Epoch, _manifestDigest, _preparationDigest);
            }
            catch { DisposeCore(); throw; }
        }
        /// <summary>
        /// Confirms that decode could start now with this session and the same budget instance, and
        /// returns the original deadline; it changes no state and, unlike the decode, doesn't
        /// dispose on failure.
        /// </summary>
        internal NativeDeadline RequireDecodeContext(NativeTemplateSessionIdentityV2 identity, NativeStorageBudget budget)
        {
            lock (_gate)
            {
                if (_metadata == null) throw new ObjectDisposedException("NativeTemplateReceivedSourceBundleV2");
                if (!_complete || _decodeStarted) throw new InvalidOperationException("V2 decode input is not available.");
                if (identity == null || identity.SessionDigest != _identity.SessionDigest || identity.Epoch != _identity.Epoch)
                    throw new InvalidDataException("V2 decode borrow changed its session.");
                if (!ReferenceEquals(budget, _budget)) throw new ArgumentException("V2 decode borrow changed its budget.");
                if (_deadline.IsExpired) throw new TimeoutException("V2 original source deadline expired.");
                return _deadline;
            }
        }
        internal NativeTemplatePreparationV2 DecodePreparation(NativeTemplateSessionIdentityV2 identity,
            FrozenContentRegistry content, NativeStorageBudget budget, CancellationToken cancellation)
        {
            lock (_gate)
            {
                NativeTemplatePreparationV2 result = null;
                try
                {
                    if (_metadata == null) throw new ObjectDisposedException("NativeTemplateReceivedSourceBundleV2");
                    if (!_complete || _decodeStarted) throw new InvalidOperationException("V2 receipt decode requires one completed input.");
                    // Set before the argument checks, so even a call that fails validation uses up
                    // the single decode attempt, and the catch then disposes the receiver.
                    _decodeStarted = true;
                    if (identity == null || content == null || budget == null) throw new ArgumentNullException();
                    if (!ReferenceEquals(budget, _budget))
                        throw new ArgumentException("V2 receipt decode requires its original shared budget.");
                    // The content registry must match the session's stored world context by
                    // mapping hash and content hash, as well as session and epoch.
                    if (identity.SessionDigest != _identity.SessionDigest || identity.Epoch != _identity.Epoch ||
                        content.MappingHash != _identity.WorldContext.MappingHash || content.ContentHash != _identity.WorldContext.ContentHash)
                        throw new InvalidDataException("V2 receipt decode differs from its stored session/content context.");
                    CheckDecodeActive(cancellation);
                    // The retained preparation bytes are re-hashed so decode only sees bytes still
                    // matching the receipt.
                    if (Hash256.Compute(_payloads[0]) != _preparationDigest)
                        throw new InvalidDataException("V2 retained preparation hash changed before decode.");
                    CheckDecodeActive(cancellation);
                    result = NativeTemplatePreparationV2Codec.Decode(_payloads[0], content, budget);
                    // The decoded read targets must equal the manifest rows in count, order,
                    // coordinate and hash, tying the preparation to the sources actually received.
                    IReadOnlyList<NativeChunkHash> targets = result.Intent.ReadTargets;
                    if (targets.Count != _rows.Length) throw new InvalidDataException("V2 preparation ReadTargets differ from the complete source manifest.");
                    for (int i = 0; i < _rows.Length; i++)
                        if (targets[i].Coordinate != _rows[i].Coordinate || targets[i].PayloadHash != _rows[i].PayloadHash)
                            throw new InvalidDataException("V2 preparation ReadTargets changed source order, coordinate or hash.");
                    CheckDecodeActive(cancellation);
                    // Set only after every check passes; CopySourceImages requires it.
                    _dataDecoded = true;
                    NativeTemplatePreparationV2 decoded = result; result = null; return decoded;
                }
                catch
                {
                    // A partly built result is disposed first, and the receiver is disposed in
                    // finally even if that disposal throws.
                    try { if (result != null) result.Dispose(); }
                    finally { DisposeCore(); }
                    throw;
                }
            }
        }

        /// <summary>
        /// Copies every source payload (not the preparation) into separately budgeted buffers for a
        /// worker. Each call after a successful decode makes a fresh copy, and a failure releases
        /// only this call's partial copy, leaving the receiver intact.
        /// </summary>
        internal NativeTemplateWorkerSourceImagesV2 CopySourceImages(NativeTemplateSessionIdentityV2 identity,
            NativeStorageBudget budget, CancellationToken cancellation)
        {
            lock (_gate)
            {
                if (_metadata == null) throw new ObjectDisposedException("NativeTemplateReceivedSourceBundleV2");
                if (!_complete || !_dataDecoded)
                    throw new InvalidOperationException("V2 source images require completed successful data decode.");
                if (identity == null || identity.SessionDigest != _identity.SessionDigest || identity.Epoch != _identity.Epoch)
                    throw new InvalidDataException("V2 source image copy changed its session.");
                if (!ReferenceEquals(budget, _budget)) throw new ArgumentException("V2 source image copy changed its shared budget.");
                CheckCopyActive(cancellation);
                int count = _rows.Length;
                IDisposable metadata;
                // Copy metadata costs 1024 + 160 bytes per row, e.g. 4 rows reserve 1664.
                if (!budget.TryReserve(checked(1024L + (long)count * 160L), out metadata))
                    throw new InvalidOperationException("V2 copied image metadata capacity exhausted.");
                NativeStorageBudget.PayloadAllocation[] allocations = null;
                byte[][] payloads = null;
                NativeChunkHash[] rows = null;
                try
                {
                    allocations = new NativeStorageBudget.PayloadAllocation[count];
                    payloads = new byte[count][];
                    rows = new NativeChunkHash[count];
                    // Reserving all destination allocations first means a budget refusal throws
                    // before any bytes are copied.
                    for (int i = 0; i < count; i++)
                        allocations[i] = budget.ReservePayloadAllocation(_lengths[i + 1]);
                    for (int i = 0; i < count; i++)
                    {
                        CheckCopyActive(cancellation);
                        NativeChunkHash source = _rows[i];
                        byte[] sourcePayload = _payloads[i + 1];
                        // The retained source is re-hashed before copying and the copy re-hashed
                        // after, so a changed buffer or a bad copy throws.
                        if (sourcePayload == null || sourcePayload.Length != _lengths[i + 1] ||
                            Hash256.Compute(sourcePayload) != source.PayloadHash)
                            throw new InvalidDataException("V2 retained source image changed before copy.");
                        CheckCopyActive(cancellation);
                        byte[] destination = allocations[i].CreateBuffer(); payloads[i] = destination;
                        Buffer.BlockCopy(sourcePayload, 0, destination, 0, destination.Length);
                        if (Hash256.Compute(destination) != source.PayloadHash)
                            throw new InvalidDataException("V2 source image changed while copied.");
                        CheckCopyActive(cancellation);
                        rows[i] = new NativeChunkHash(source.Coordinate, source.PayloadHash);
                    }
                    CheckCopyActive(cancellation);
                    // TakeCopied receives metadata, allocations, payloads and rows; nulling the
                    // locals keeps the finally from zeroing or releasing what it now owns.
                    NativeTemplateWorkerSourceImagesV2 copied = NativeTemplateWorkerSourceImagesV2.TakeCopied(
                        budget, _deadline, metadata, allocations, payloads, rows);
                    metadata = null; allocations = null; payloads = null; rows = null; return copied;
                }
                finally
                {
                    // On failure, partial copies are zeroed and their allocations and the metadata
                    // reservation released.
                    if (payloads != null)
                    {
                        foreach (byte[] payload in payloads) if (payload != null) Array.Clear(payload, 0, payload.Length);
                        Array.Clear(payloads, 0, payloads.Length);
                    }
                    if (allocations != null)
                    {
                        foreach (NativeStorageBudget.PayloadAllocation allocation in allocations) if (allocation != null) allocation.Dispose();
                        Array.Clear(allocations, 0, allocations.Length);
                    }
                    if (rows != null) Array.Clear(rows, 0, rows.Length);
                    if (metadata != null) metadata.Dispose();
                }
            }
        }
        /// <summary>
        /// Runs between copy steps: cancellation, disposal or expiry of the original transfer
        /// deadline each stop the copy.
        /// </summary>
        private void CheckCopyActive(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (_metadata == null) throw new ObjectDisposedException("NativeTemplateReceivedSourceBundleV2");
            if (_deadline.IsExpired) throw new TimeoutException("V2 original source deadline expired during image copy.");
            cancellation.ThrowIfCancellationRequested();
            if (_metadata == null) throw new ObjectDisposedException("NativeTemplateReceivedSourceBundleV2");
        }
        /// <summary>
        /// Runs between decode steps: cancellation or expiry of the original transfer deadline
        /// stops the decode.
        /// </summary>
        private void CheckDecodeActive(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (_deadline.IsExpired) throw new TimeoutException("V2 original source deadline expired during decode.");
            cancellation.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Taking the lock keeps disposal from interleaving with receiving, decode or copy.
        /// </summary>
        public void Dispose() { lock (_gate) DisposeCore(); }

        /// <summary>
        /// Repeat calls return at once because _metadata is null. Buffers are zeroed before their
        /// allocations are released, and the metadata reservation is released in finally even if an
        /// allocation's Dispose throws. Every caller already holds _gate.
        /// </summary>
        private void DisposeCore()
        {
            if (_metadata == null) return;
            IDisposable metadata = _metadata; _metadata = null; _budget = null;
            try
            {
                for (int i = 0; i < _payloads.Length; i++)
                {
                    if (_payloads[i] != null) Array.Clear(_payloads[i], 0, _payloads[i].Length);
                    if (_allocations[i] != null) _allocations[i].Dispose();
                }
                Array.Clear(_payloads, 0, _payloads.Length); Array.Clear(_allocations, 0, _allocations.Length);
                Array.Clear(_rows, 0, _rows.Length); Array.Clear(_lengths, 0, _lengths.Length);
            }
            finally { metadata.Dispose(); }
        }
    }
}
