/*
 * Splits one V2 source-transfer body into numbered fragments, each behind a fixed header, and
 * rebuilds and verifies a body from received fragments. EncodeForQueue reserves queue space for
 * the physical size before any frame is built. DecodeBounded reserves storage for the logical size
 * before allocating the body. Each hands its charge to the returned Encoded or Decoded, which
 * clears its bytes and releases the charge on Dispose. EncodeReceipt and DecodeReceipt wrap a
 * fixed 112-byte receipt as a kind-5 record at index 0, and every fragment step checks
 * cancellation and the deadline first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Frames of the V2 source transfer: kind 3 the manifest, 4 a record, 5 the input receipt.
    /// Header (little-endian): magic 0, version 4, direction 6, kind 7, flags 8, header length 12,
    /// session 16 to 47, epoch 48, record index 56, fragment index 60, fragment count 64, logical
    /// length 68, fragment length 72, zero 76 to 87, body hash 88 to 119.
    /// </summary>
    internal static class NativeTemplateTransferFramesV2
    {
        private const uint Magic = 0x32545857u; // "WXT2" on little-endian storage.
        private const int HeaderBytes = NativeTemplateSourceRecordLayoutV2.HeaderBytes;
        /// <summary>
        /// Session 32, epoch 8, sequence 8, manifest 32 and preparation 32 bytes, laid out in that
        /// order by EncodeReceipt.
        /// </summary>
        private const int ReceiptBytes = 112;

        /// <summary>Outgoing frames; they hold their queue charge until disposed.</summary>
        internal sealed class Encoded : IDisposable
        {
            private byte[][] _frames;
            private NativeFrameQueueReservation _queue;
            internal Encoded(byte[][] frames, NativeFrameQueueReservation queue) { _frames = frames; _queue = queue; }
            internal IReadOnlyList<byte[]> Frames
            { get { return _frames ?? throw new ObjectDisposedException(nameof(Encoded)); } }
            /// <summary>
            /// Exchanging the array for null makes a second Dispose return early, and a disposed
            /// instance fails on Frames; the frame bytes are zeroed before the queue charge is
            /// released.
            /// </summary>
            public void Dispose()
            {
                byte[][] frames = Interlocked.Exchange(ref _frames, null);
                if (frames == null) return;
                foreach (byte[] frame in frames) Array.Clear(frame, 0, frame.Length);
                _queue.Dispose();
            }
        }

        /// <summary>A verified record body; it holds its storage charge until disposed.</summary>
        internal sealed class Decoded : IDisposable
        {
            private byte[] _body;
            private IDisposable _storage;
            internal Decoded(byte[] body, IDisposable storage) { _body = body; _storage = storage; }
            internal byte[] Body { get { return _body ?? throw new ObjectDisposedException(nameof(Decoded)); } }
            /// <summary>
            /// The same single-release pattern as Encoded: only the first Dispose zeroes the body
            /// and releases the storage charge.
            /// </summary>
            public void Dispose()
            {
                byte[] body = Interlocked.Exchange(ref _body, null);
                if (body == null) return;
                Array.Clear(body, 0, body.Length);
                _storage.Dispose();
            }
        }

        internal static Encoded EncodeForQueue(NativeProcessBudget.QueueBudget queue, NativeTemplateSessionIdentityV2 identity,
            byte kind, int index, byte[] body, NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation)
        {
            if (queue == null || identity == null || body == null || budget == null || deadline == null)
                throw new ArgumentNullException();
            // Only kinds 3 to 5 and non-negative record indexes are accepted.
            if (kind < 3 || kind > 5 || index < 0) throw new ArgumentOutOfRangeException("kind");
            Check(deadline, cancellation);
            // PhysicalBytes refuses an empty or over-64 MiB body before anything is reserved; for
            // a 70,000-byte body it gives 70,000 + 2 × 120 = 70,240 bytes to charge against the
            // queue.
            int physical = NativeTemplateSourceRecordLayoutV2.PhysicalBytes(body.Length);
            NativeFrameQueueReservation reservation = NativeFrameQueueReservation.Reserve(queue, physical, 0);
            try
            {
                int count = NativeTemplateSourceRecordLayoutV2.FragmentCount(body.Length);
                byte[] hash = Hash256.Compute(body).ToByteArray();
                byte[] session = identity.SessionDigest.ToByteArray();
                var frames = new byte[count][];
                for (int fragment = 0; fragment < count; fragment++)
                {
                    Check(deadline, cancellation);
                    int offset = fragment * NativeTemplateSourceRecordLayoutV2.MaxFragmentBytes;
                    // Every fragment but the last is full: 70,000 bytes split as 65,416 at offset
                    // 0 and 4,584 at offset 65,416.
                    int length = Math.Min(NativeTemplateSourceRecordLayoutV2.MaxFragmentBytes, body.Length - offset);
                    byte[] frame = new byte[HeaderBytes + length];
                    // Version byte 2 goes at offset 4, and direction 1 marks the receipt while 0
                    // marks the manifest and records. Bytes 5, 8 to 11 and 76 to 87 stay zero from
                    // allocation, which the decoder requires.
                    Write32(frame, 0, Magic); frame[4] = 2; frame[6] = (byte)(kind == 5 ? 1 : 0); frame[7] = kind;
                    Write32(frame, 12, HeaderBytes);
                    Buffer.BlockCopy(session, 0, frame, 16, 32);
                    // The 64-bit epoch is written as its low half at 48 and its high half at 52.
                    Write32(frame, 48, (uint)identity.Epoch); Write32(frame, 52, (uint)(identity.Epoch >> 32));
                    Write32(frame, 56, (uint)index); Write32(frame, 60, (uint)fragment); Write32(frame, 64, (uint)count);
                    Write32(frame, 68, (uint)body.Length); Write32(frame, 72, (uint)length);
                    // Every fragment carries the hash of the whole body, not of its own slice.
                    Buffer.BlockCopy(hash, 0, frame, 88, 32);
                    Buffer.BlockCopy(body, offset, frame, HeaderBytes, length);
                    frames[fragment] = frame;
                }
                // Ownership of the reservation moves into the result and the local is cleared, so
                // the finally releases the charge only when building failed.
                var result = new Encoded(frames, reservation); reservation = null; return result;
            }
            finally { reservation?.Dispose(); }
        }

        internal static Encoded EncodeReceipt(NativeProcessBudget.QueueBudget queue, NativeTemplateSessionIdentityV2 identity,
            NativeTemplateReceivedSourceBundleV2.Receipt receipt, NativeStorageBudget budget, NativeDeadline deadline,
            CancellationToken cancellation)
        {
            var body = new byte[ReceiptBytes];
            Buffer.BlockCopy(receipt.Session.ToByteArray(), 0, body, 0, 32);
            Write32(body, 32, (uint)receipt.Epoch); Write32(body, 36, (uint)(receipt.Epoch >> 32));
            Write32(body, 40, (uint)receipt.Sequence); Write32(body, 44, (uint)(receipt.Sequence >> 32));
            Buffer.BlockCopy(receipt.Manifest.ToByteArray(), 0, body, 48, 32);
            Buffer.BlockCopy(receipt.Preparation.ToByteArray(), 0, body, 80, 32);
            // The receipt goes out as a kind-5 record at index 0, the same kind and index
            // DecodeReceipt asks for.
            return EncodeForQueue(queue, identity, 5, 0, body, budget, deadline, cancellation);
        }

        internal static Decoded Decode(NativeReceivedFrames frames, NativeTemplateSessionIdentityV2 identity, byte kind,
            int index, NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation)
        {
            // The one deadline serves as both the per-record and the whole-transfer limit.
            return DecodeBounded(frames, identity, kind, index, budget, deadline, deadline, cancellation);
        }

        /// <summary>
        /// Admits only the exact session, epoch, kind and record index, fragments in order that
        /// agree on one logical length and body hash, and a body that hashes to it.
        /// </summary>
        internal static Decoded DecodeBounded(NativeReceivedFrames frames, NativeTemplateSessionIdentityV2 identity,
            byte kind, int index, NativeStorageBudget budget, NativeDeadline recordDeadline, NativeDeadline whole,
            CancellationToken cancellation)
        {
            if (frames == null || identity == null || budget == null || recordDeadline == null || whole == null)
                throw new ArgumentNullException();
            Check(whole, cancellation); Check(recordDeadline, cancellation);
            int count = frames.Count;
            byte[] first = frames[0];
            if (first.Length < HeaderBytes) throw new InvalidDataException("V2 transfer frame is truncated.");
            int logical = (int)Read32(first, 68);
            // The logical length in the first frame fixes the fragment count: 70,000 bytes demands
            // exactly 2 received frames.
            if (logical <= 0 || NativeTemplateSourceRecordLayoutV2.FragmentCount(logical) != count)
                throw new InvalidDataException("V2 transfer length or fragment count is noncanonical.");
            byte[] session = identity.SessionDigest.ToByteArray();
            // The first frame's body hash becomes the value every later fragment must repeat and
            // the rebuilt body must match.
            byte[] hash = new byte[32]; Buffer.BlockCopy(first, 88, hash, 0, 32);
            // Storage for the logical length is charged before the body array is allocated; the
            // finally releases it if anything below throws.
            IDisposable storage = budget.ReserveGrowing(logical);
            byte[] body = new byte[logical];
            try
            {
                int offset = 0;
                for (int fragment = 0; fragment < count; fragment++)
                {
                    Check(whole, cancellation); Check(recordDeadline, cancellation);
                    byte[] frame = frames[fragment];
                    int length = frame.Length - HeaderBytes;
                    // Only the final fragment may be shorter than 65,416 bytes. Every header field
                    // must equal what this session, record and position imply, so out-of-order,
                    // foreign or mixed frames are refused.
                    int expected = Math.Min(NativeTemplateSourceRecordLayoutV2.MaxFragmentBytes, logical - offset);
                    if (length != expected || Read32(frame, 0) != Magic || frame[4] != 2 || frame[5] != 0 || frame[7] != kind ||
                        Read32(frame, 8) != 0 || Read32(frame, 12) != HeaderBytes || !Same(frame, 16, session) ||
                        ((ulong)Read32(frame, 48) | (ulong)Read32(frame, 52) << 32) != identity.Epoch ||
                        Read32(frame, 56) != (uint)index || Read32(frame, 60) != (uint)fragment ||
                        Read32(frame, 64) != (uint)count || Read32(frame, 68) != (uint)logical ||
                        Read32(frame, 72) != (uint)length || !Same(frame, 88, hash))
                        throw new InvalidDataException("V2 transfer frame differs from its exact session record.");
                    for (int zero = 76; zero < 88; zero++)
                        if (frame[zero] != 0) throw new InvalidDataException("V2 transfer frame reserved bytes are set.");
                    Buffer.BlockCopy(frame, HeaderBytes, body, offset, length);
                    offset += length;
                }
                // Agreement of the per-fragment hash fields does not prove the payload, so the
                // reassembled body is hashed and compared once all fragments are copied.
                if (Hash256.Compute(body) != Hash256.FromBytes(hash))
                    throw new InvalidDataException("V2 transfer body differs from its hash.");
                // Clearing the locals hands body and storage to the result; on any throw the
                // finally zeroes the partial body and releases the charge.
                var result = new Decoded(body, storage); body = null; storage = null; return result;
            }
            finally
            {
                if (body != null) Array.Clear(body, 0, body.Length);
                storage?.Dispose();
            }
        }

        internal static NativeTemplateReceivedSourceBundleV2.Receipt DecodeReceipt(NativeReceivedFrames frames,
            NativeTemplateSessionIdentityV2 identity, NativeStorageBudget budget, NativeDeadline deadline,
            CancellationToken cancellation)
        {
            // The using disposes the decoded body, zeroing it and releasing its storage, once the
            // fields are copied out.
            using (Decoded decoded = Decode(frames, identity, 5, 0, budget, deadline, cancellation))
            {
                byte[] body = decoded.Body;
                if (body.Length != ReceiptBytes) throw new InvalidDataException("V2 input receipt length is noncanonical.");
                byte[] part = new byte[32];
                Buffer.BlockCopy(body, 0, part, 0, 32); Hash256 session = Hash256.FromBytes(part);
                ulong epoch = Read32(body, 32) | (ulong)Read32(body, 36) << 32;
                ulong sequence = Read32(body, 40) | (ulong)Read32(body, 44) << 32;
                Buffer.BlockCopy(body, 48, part, 0, 32); Hash256 manifest = Hash256.FromBytes(part);
                Buffer.BlockCopy(body, 80, part, 0, 32); Hash256 preparation = Hash256.FromBytes(part);
                var receipt = new NativeTemplateReceivedSourceBundleV2.Receipt(session, epoch, manifest, preparation);
                // The sequence read from bytes 40 to 47 must equal the Sequence that the rebuilt
                // Receipt reports.
                if (sequence != receipt.Sequence) throw new InvalidDataException("V2 input receipt sequence is invalid.");
                return receipt;
            }
        }

        private static void Check(NativeDeadline deadline, CancellationToken cancellation)
        {
            // Cancellation is tested before the deadline, so a cancelled token throws
            // OperationCanceledException even after expiry.
            cancellation.ThrowIfCancellationRequested();
            if (deadline.IsExpired) throw new TimeoutException("V2 transfer framing expired.");
        }

        private static bool Same(byte[] frame, int offset, byte[] expected)
        {
            int difference = 0;
            // Differences are ORed over every byte instead of returning at the first mismatch.
            for (int i = 0; i < expected.Length; i++) difference |= frame[offset + i] ^ expected[i];
            return difference == 0;
        }

        private static void Write32(byte[] target, int offset, uint value)
        {
            // Little-endian: 0x01020304 is stored as 04 03 02 01.
            for (int i = 0; i < 4; i++) target[offset + i] = (byte)(value >> (8 * i));
        }

        private static uint Read32(byte[] source, int offset)
        {
            // The inverse of Write32, assembling the four bytes from low to high.
            return (uint)(source[offset] | source[offset + 1] << 8 | source[offset + 2] << 16 | source[offset + 3] << 24);
        }
    }
}
