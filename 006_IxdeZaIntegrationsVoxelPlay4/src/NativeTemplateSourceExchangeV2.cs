/*
 * Builds the canonical identity of a template session and moves a manifest-first set of source
 * records between two sides. The identity binds a world context to one of two fixed execution
 * contracts, and a strict re-encoding round trip gates decoding. The sender encodes a manifest of
 * sorted chunk sources, sends it, and then sends the preparation record followed by each source
 * record before it awaits a receipt. The receiver decodes that manifest into a bundle owner and
 * feeds it one record per index under a whole-exchange deadline and a per-record deadline. It then
 * hands the completed owner to a disposable wrapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// There are exactly two instances, and the private constructor allows no others, so callers
    /// can compare contracts by reference.
    /// </summary>
    public sealed class NativeTemplateExecutionContractV2
    {
        /// <summary>
        /// Holds the UTF-8 bytes of the descriptor; Digest is computed over exactly these bytes, so
        /// two contracts differ in digest whenever their descriptors differ.
        /// </summary>
        private readonly byte[] _canonical;
        private NativeTemplateExecutionContractV2(string descriptor, string launchSelector)
        {
            _canonical = System.Text.Encoding.UTF8.GetBytes(descriptor);
            Digest = Hash256.Compute(_canonical);
            LaunchSelector = launchSelector;
        }
        /// <summary>
        /// The two descriptors differ only in their source line, which gives each contract a
        /// distinct Digest while every other field stays the same.
        /// </summary>
        public static NativeTemplateExecutionContractV2 Instance { get; } = new NativeTemplateExecutionContractV2(
            "NativeTemplateExecutionContractV2\nprivate-protocol=4\nhello=template-v2\nsource=receipt-only-v2\nexecution=closed\n",
            "NativeTemplateExecutionContractV2");
        public static NativeTemplateExecutionContractV2 OwnerDecodedReceipt { get; } = new NativeTemplateExecutionContractV2(
            "NativeTemplateExecutionContractV2\nprivate-protocol=4\nhello=template-v2\nsource=owner-decoded-receipt-v1\nexecution=closed\n",
            "NativeTemplateOwnerDecodedReceiptV2");
        public string LaunchSelector { get; }
        public Hash256 Digest { get; }
        /// <summary>
        /// Returns a copy so that a caller cannot alter the bytes behind Digest.
        /// </summary>
        public byte[] CanonicalBytes() { return (byte[])_canonical.Clone(); }

        /// <summary>
        /// Uses reference identity, so a contract is known only if it is one of the two static
        /// instances.
        /// </summary>
        internal static bool IsKnown(NativeTemplateExecutionContractV2 value)
        {
            return ReferenceEquals(value, Instance) || ReferenceEquals(value, OwnerDecodedReceipt);
        }
        /// <summary>
        /// Maps a digest read from the wire back to the matching singleton, and returns null for
        /// any other digest so that decoders can reject it.
        /// </summary>
        internal static NativeTemplateExecutionContractV2 Resolve(Hash256 digest)
        {
            if (digest == Instance.Digest) return Instance;
            if (digest == OwnerDecodedReceipt.Digest) return OwnerDecodedReceipt;
            return null;
        }
    }

    /// <summary>
    /// The canonical layout is an Int32 domain length, the domain bytes, an Int32 context length,
    /// the context bytes and a 32-byte execution digest; SessionDigest is the hash of that whole
    /// buffer.
    /// </summary>
    public sealed class NativeTemplateSessionIdentityV2
    {
        // Outer-byte admission bounds the domain, context, execution, and
        // length prefixes before allocating the exact decode buffer.
        public const int MaximumCanonicalBytes = 8192;
        /// <summary>
        /// The domain prefix separates these canonical bytes from other encodings that the same
        /// hash might cover.
        /// </summary>
        private static readonly byte[] Domain = System.Text.Encoding.UTF8.GetBytes(
            "ixdeza.native-template-session.v2");
        private readonly byte[] _canonical;
        private readonly NativeSessionIdentity _context;
        private readonly NativeTemplateExecutionContractV2 _execution;

        public NativeTemplateSessionIdentityV2(NativeSessionIdentity context)
            : this(context, NativeTemplateExecutionContractV2.Instance)
        {
        }
        public NativeTemplateSessionIdentityV2(
            NativeSessionIdentity context,
            NativeTemplateExecutionContractV2 execution)
        {
            // Rejects any contract that is not one of the two singletons, even if its digest would
            // match.
            if (!NativeTemplateExecutionContractV2.IsKnown(execution))
                throw new ArgumentException("A known locally selected V2 contract is required.", "execution");
            _execution = execution;
            _context = context ?? throw new ArgumentNullException(nameof(context));
            // The context must be 1 to 4096 bytes long; TryDecodeCanonical applies the same range,
            // so every identity it builds fits these bounds.
            byte[] worldContext = context.CanonicalBytesOwned;
            if (worldContext.Length == 0 || worldContext.Length > 4096)
                throw new InvalidDataException("V2 world context exceeds its bound.");
            // BinaryWriter writes each Int32 prefix little-endian, and TryDecodeCanonical reads
            // them back with BinaryReader in the same order.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write(Domain.Length); writer.Write(Domain);
                writer.Write(worldContext.Length); writer.Write(worldContext);
                writer.Write(_execution.Digest.ToByteArray());
                writer.Flush();
                _canonical = stream.ToArray();
                // This check rejects the result after encoding, so the constant is a ceiling on
                // the whole layout and not only on the context.
                if (_canonical.Length > MaximumCanonicalBytes)
                    throw new InvalidDataException("V2 identity exceeds its bound.");
                SessionDigest = Hash256.Compute(_canonical);
            }
        }
        public Hash256 SessionDigest { get; }
        public NativeSessionIdentity WorldContext { get { return _context; } }
        public Hash256 ExecutionDigest { get { return _execution.Digest; } }
        public Hash256 BuildManifestDigest { get { return _context.BuildManifestDigest; } }
        public Guid Nonce { get { return _context.Nonce; } }
        public ulong Epoch { get { return _context.Epoch; } }
        public byte[] CanonicalBytes() { return (byte[])_canonical.Clone(); }

        /// <summary>
        /// Returns false rather than throwing for malformed input, and leaves identity null on
        /// every false path.
        /// </summary>
        public static bool TryDecodeCanonical(
            byte[] bytes,
            out NativeTemplateSessionIdentityV2 identity)
        {
            identity = null;
            // The floor is the domain bytes plus two 4-byte prefixes and the 32-byte digest, which
            // is 40 bytes, plus 4 more; shorter buffers are refused before any read.
            if (bytes == null || bytes.Length < Domain.Length + 44
                || bytes.Length > MaximumCanonicalBytes)
                return false;
            // The filter turns stream, argument and overflow failures into false; exceptions of
            // other types still propagate to the caller.
            try
            {
                using (var stream = new MemoryStream(bytes, false))
                using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
                {
                    int domainLength = reader.ReadInt32();
                    // ReadBytes can return fewer bytes than asked for, and Equal then fails on the
                    // length check, so a truncated domain is rejected.
                    if (domainLength != Domain.Length || !Equal(reader.ReadBytes(domainLength), Domain))
                        return false;
                    int contextLength = reader.ReadInt32();
                    // Requires that exactly the context plus the 32-byte digest remain, so
                    // trailing or missing bytes fail here before the context is parsed.
                    if (contextLength <= 0 || contextLength > 4096
                        || stream.Length - stream.Position != contextLength + 32)
                        return false;
                    byte[] contextBytes = reader.ReadBytes(contextLength);
                    NativeSessionIdentity context;
                    // The context is also decoded by its own canonical decoder, which rejects
                    // context bytes that it cannot parse.
                    if (contextBytes.Length != contextLength
                        || !NativeSessionIdentity.TryDecodeCanonical(contextBytes, out context))
                        return false;
                    byte[] executionBytes = reader.ReadBytes(32);
                    if (executionBytes.Length != 32) return false;
                    NativeTemplateExecutionContractV2 execution =
                        NativeTemplateExecutionContractV2.Resolve(Hash256.FromBytes(executionBytes));
                    if (execution == null) return false;
                    // Rebuilding through the public constructor repeats its bound checks and
                    // yields a fresh SessionDigest from the rebuilt bytes.
                    var typed = new NativeTemplateSessionIdentityV2(context, execution);
                    // The rebuilt bytes must match the input byte for byte, so only input that the
                    // constructor would itself produce is accepted.
                    if (!Equal(typed._canonical, bytes)) return false;
                    identity = typed; return true;
                }
            }
            catch (Exception exception) when (
                exception is EndOfStreamException || exception is IOException
                || exception is ArgumentException || exception is OverflowException)
            { return false; }
        }
        /// <summary>
        /// Once the lengths match, it folds every byte difference into one value, so the loop runs
        /// the full length whether the arrays differ early or late.
        /// </summary>
        private static bool Equal(byte[] left, byte[] right)
        {
            if (left.Length != right.Length) return false;
            int difference = 0;
            for (int i = 0; i < left.Length; i++) difference |= left[i] ^ right[i];
            return difference == 0;
        }
    }

    /// <summary>
    /// Receives one source exchange. It decodes the manifest from the first frames, collects one
    /// record per manifest index into a bundle owner, and returns the owner inside a wrapper.
    /// </summary>
    internal static class NativeTemplateSourceExchangeV2
    {
        /// <summary>
        /// The first frames belong to this method and are disposed on every path. On success the
        /// bundle owner passes to the returned Received; on failure the owner is disposed here.
        /// </summary>
        internal static async Task<Received> ReceiveAsync(
            NativeReceivedFrames first,
            NativeTemplateSessionIdentityV2 identity,
            NativeStorageBudget budget,
            CancellationToken cancellation,
            Func<NativeDeadline, CancellationToken, Task<NativeReceivedFrames>> receiveRecord)
        {
            NativeTemplateReceivedSourceBundleV2 owner = null;
            try
            {
                // The bare ArgumentNullException carries no parameter name; null arguments fail
                // before any decoding begins.
                if (first == null || identity == null || budget == null || receiveRecord == null)
                    throw new ArgumentNullException();
                // The deadline attached to the first frames bounds the whole exchange, and the
                // manifest and every record are checked against it.
                NativeDeadline whole = first.Deadline ?? throw new InvalidDataException(
                    "V2 manifest lacks its inherited deadline.");
                Check(whole, cancellation);
                // The manifest is decoded as kind 3 at index 0, and its body is turned into the
                // bundle owner that fixes how many records are expected.
                using (first)
                using (NativeTemplateTransferFramesV2.Decoded manifest = 
                    NativeTemplateTransferFramesV2.Decode(first, identity, 3, 0,
                        budget, whole, cancellation))
                    owner = NativeTemplateSourceManifestV2.Decode(manifest.Body, identity, budget, whole);
                Received result;
                // The count comes from the decoded manifest, so the peer cannot stretch the loop
                // past what the manifest announced.
                int recordCount = owner.RecordCount;
                for (int index = 0; index < recordCount; index++)
                {
                    Check(whole, cancellation);
                    using (NativeReceivedFrames frames = await receiveRecord(
                        whole, cancellation).ConfigureAwait(false))
                    {
                        if (frames == null) throw new InvalidDataException(
                            "V2 source stream returned no record.");
                        Check(whole, cancellation);
                        // Each record carries its own deadline. Both that deadline and the
                        // whole-exchange deadline are passed to DecodeBounded and checked around
                        // AcceptRecord.
                        NativeDeadline recordDeadline = frames.Deadline ?? throw new InvalidDataException(
                            "V2 record lacks its inherited deadline.");
                        // Records use kind 4 with their loop index, so a record decodes only at
                        // the position the receiver expects.
                        using (NativeTemplateTransferFramesV2.Decoded record = 
                            NativeTemplateTransferFramesV2.DecodeBounded(frames, identity, 4, index,
                                budget, recordDeadline, whole, cancellation))
                        {
                            Check(whole, cancellation);
                            Check(recordDeadline, cancellation);
                            // The owner receives the session digest, the epoch, the fixed value 2
                            // and the index together with the decoded body; a mismatch there
                            // throws and aborts the exchange.
                            owner.AcceptRecord(identity.SessionDigest,
                                identity.Epoch, 2, index, record.Body);
                            Check(whole, cancellation);
                            Check(recordDeadline, cancellation);
                        }
                    }
                }
                Check(whole, cancellation);
                // Complete produces the receipt only after every announced record has been
                // accepted.
                NativeTemplateReceivedSourceBundleV2.Receipt completed=owner.Complete();
                Check(whole, cancellation);
                // Clearing owner after it is wrapped keeps the finally block from disposing a
                // bundle that now belongs to result.
                result=new Received(owner, completed);
                owner = null;
                return result;
            }
            finally
            {
                // On failure this releases a partly filled owner. It also disposes first if an
                // exception was raised before the using block took it.
                owner?.Dispose();
                first?.Dispose();
            }
        }
        /// <summary>
        /// Cancellation is tested first, so a cancelled token raises OperationCanceledException
        /// even when the deadline has also passed.
        /// </summary>
        private static void Check(NativeDeadline deadline, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (deadline.IsExpired) throw new TimeoutException("V2 whole source exchange expired.");
        }
        /// <summary>
        /// Owns the completed bundle. Each forwarding method reads the owner with Volatile.Read and
        /// throws ObjectDisposedException once Dispose has cleared it.
        /// </summary>
        internal sealed class Received : IDisposable
        {
            private NativeTemplateReceivedSourceBundleV2 _owner;
            internal readonly NativeTemplateReceivedSourceBundleV2.Receipt Receipt;
            internal Received(NativeTemplateReceivedSourceBundleV2 owner,
                NativeTemplateReceivedSourceBundleV2.Receipt receipt)
            {
                _owner = owner; Receipt = receipt;
            }
            /// <summary>
            /// Forwards to the owner; the identity and budget are checked there, not in this
            /// wrapper.
            /// </summary>
            internal NativeDeadline RequireDecodeContext(
                NativeTemplateSessionIdentityV2 identity, NativeStorageBudget budget)
            {
                return (Volatile.Read(ref _owner) ?? throw new ObjectDisposedException(
                    nameof(Received))).RequireDecodeContext(identity, budget);
            }
            internal NativeTemplatePreparationV2 DecodePreparation(
                NativeTemplateSessionIdentityV2 identity, FrozenContentRegistry content,
                NativeStorageBudget budget, CancellationToken cancellation)
            {
                return (Volatile.Read(ref _owner) ?? throw new ObjectDisposedException(
                    nameof(Received))).DecodePreparation(identity, content, budget, cancellation);
            }
            internal NativeTemplateWorkerSourceImagesV2 CopySourceImages(
                NativeTemplateSessionIdentityV2 identity, NativeStorageBudget budget,
                CancellationToken cancellation)
            {
                return (Volatile.Read(ref _owner) ?? throw new ObjectDisposedException(
                    nameof(Received))).CopySourceImages(identity, budget, cancellation);
            }
            /// <summary>
            /// Interlocked.Exchange clears the field atomically, so repeated or concurrent Dispose
            /// calls dispose the owner at most once.
            /// </summary>
            public void Dispose()
            { Interlocked.Exchange(ref _owner, null)?.Dispose(); }
        }
    }

    /// <summary>
    /// Writes and parses the fixed-layout manifest. A 96-byte header holds the magic, the two
    /// 16-bit values, the session digest, the epoch, a 64-bit 2, the preparation length and digest,
    /// and the count; a 48-byte entry follows for each source.
    /// </summary>
    internal static class NativeTemplateSourceManifestV2
    {
        private const uint Magic = 0x32534E57u; // "WNS2" on little-endian storage.
        /// <summary>
        /// Either returns an encoding that owns both the buffer and the budget reservation, or
        /// clears the buffer and releases the reservation before it throws.
        /// </summary>
        internal static NativeTemplateV2Encoding Encode(
            NativeTemplateSessionIdentityV2 identity,
            NativeTemplateOutboundSourceBundleV2 bundle,
            NativeStorageBudget budget,
            NativeDeadline deadline)
        {
            if (identity == null || bundle == null || budget == null || deadline == null)
                throw new ArgumentNullException();
            if (deadline.IsExpired) throw new TimeoutException("V2 manifest encoding expired.");
            // Between 1 and 256 sources are allowed; the decoder enforces the same range.
            int count = bundle.SourceCount;
            if (count == 0 || count > 256)
                throw new InvalidDataException("V2 manifest count is invalid.");
            // For example, 3 sources give 96 + 48 * 3 = 240 bytes, and the reservation below is
            // then 4096 + 240 * 4 = 5056.
            int bodyLength = checked(96 + 48 * count);
            NativeStorageBudget.GrowingReservation reservation = budget.ReserveGrowing(
                checked(4096L + bodyLength * 4L));
            byte[] encoded = null;
            try
            {
                int preparationLength = bundle.PreparationLength;
                // The result is discarded; the call only validates the preparation length and
                // throws if the length is outside the record layout bounds.
                NativeTemplateSourceRecordLayoutV2.PhysicalBytes(preparationLength);
                Hash256 preparationDigest = bundle.PreparationDigest;
                if (preparationDigest.IsZero) throw new InvalidDataException(
                    "V2 preparation hash is empty.");
                // BuildExact is given the exact body length, so the writes below must add up to 96
                // + 48 * count.
                encoded = NativeProcessCanonical.BuildExact(bodyLength, writer =>
                {
                    writer.UInt32(Magic); writer.UInt16(2); writer.UInt16(0);
                    writer.Hash(identity.SessionDigest); writer.UInt64(identity.Epoch);
                    writer.UInt64(2ul);
                    writer.Int32(preparationLength); writer.Hash(preparationDigest);
                    writer.Int32(count);
                    long totalSource = 0;
                    // Coordinates must strictly increase, so duplicates and out-of-order sources
                    // are rejected; the first entry is exempt through the i > 0 test.
                    ChunkCoord previous = default(ChunkCoord);
                    for (int i = 0; i < count; i++)
                    {
                        if (deadline.IsExpired) throw new TimeoutException(
                            "V2 manifest encoding expired.");
                        NativeChunkHash chunk = bundle.SourceAt(i);
                        int length = bundle.SourceLengthAt(i);
                        NativeTemplateSourceRecordLayoutV2.PhysicalBytes(length);
                        totalSource = checked(totalSource + length);
                        // The running total uses checked addition and is capped at 67108864 bytes,
                        // and each payload hash must be nonzero.
                        if (chunk == null || chunk.PayloadHash.IsZero
                            || totalSource > 67108864L
                            || (i > 0 && previous.CompareTo(chunk.Coordinate) >= 0))
                            throw new InvalidDataException("V2 manifest source inventory is invalid.");
                        writer.Coord(chunk.Coordinate); writer.Int32(length); writer.Hash(chunk.PayloadHash);
                        previous = chunk.Coordinate;
                    }
                });
                if (deadline.IsExpired) throw new TimeoutException(
                    "V2 manifest encoding expired.");
                // Setting the locals to null hands the buffer and the reservation to the result,
                // so the finally block neither clears nor releases them.
                var result = new NativeTemplateV2Encoding(encoded, Hash256.Compute(encoded),
                    reservation); encoded = null; reservation = null; return result;
            }
            finally
            {
                // Reached with a live buffer only on failure; the buffer is zeroed before the
                // reservation is released.
                if (encoded != null) Array.Clear(encoded, 0, encoded.Length);
                reservation?.Dispose();
            }
        }
        /// <summary>
        /// Reverses Encode. It checks the header against the expected identity and builds a
        /// received bundle from the entries; structural failures surface as InvalidDataException
        /// and expiry as TimeoutException.
        /// </summary>
        internal static NativeTemplateReceivedSourceBundleV2 Decode(
            byte[] body, NativeTemplateSessionIdentityV2 expected,
            NativeStorageBudget budget, NativeDeadline deadline)
        {
            if (body == null || expected == null || budget == null || deadline == null)
                throw new ArgumentNullException();
            if (deadline.IsExpired) throw new TimeoutException("V2 manifest decoding expired.");
            // The smallest valid manifest is 96 + 48 = 144 bytes and the largest is 96 + 48 * 256
            // = 12384; any length not of the form 96 + 48n is refused before allocation.
            if (body.Length < 144 || body.Length > 96 + 48 * 256
                || (body.Length - 96) % 48 != 0)
                throw new InvalidDataException("V2 manifest length is noncanonical.");
            // Reserves 4096 plus eight times the body length for the parse, and releases the
            // reservation on every exit.
            using (budget.ReserveGrowing(checked(4096L + checked((long)body.Length) * 8L)))
            {
                // Parsing reads from a private copy, so changes made to body after the copy cannot
                // affect the checks.
                byte[] canonical = new byte[body.Length];
                NativeChunkHash[] manifest = null;
                int[] lengths = null;
                try
                {
                    Buffer.BlockCopy(body, 0, canonical, 0, body.Length);
                    using (var stream = new MemoryStream(canonical, false))
                    using (var reader = new BinaryReader(stream))
                    {
                        // A manifest encoded for another session digest or another epoch fails
                        // here, before any entry is read.
                        if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != 2
                            || reader.ReadUInt16() != 0
                            || ReadHash(reader) != expected.SessionDigest
                            || reader.ReadUInt64() != expected.Epoch
                            || reader.ReadUInt64() != 2ul)
                            throw new InvalidDataException("V2 manifest domain or exact context mismatched.");
                        int preparationLength = reader.ReadInt32();
                        Hash256 preparationDigest = ReadHash(reader);
                        RequirePhysicalLength(preparationLength);
                        int count = reader.ReadInt32();
                        // The stated count must match the body length exactly, which also rules
                        // out extra entries hidden after the last one.
                        if (count <= 0 || count > 256
                            || canonical.Length != 96 + 48 * count)
                            throw new InvalidDataException("V2 manifest count or trailing bytes mismatched.");
                        manifest = new NativeChunkHash[count]; lengths = new int[count];
                        for (int i = 0; i < count; i++)
                        {
                            if (deadline.IsExpired) throw new TimeoutException(
                                "V2 manifest decoding expired.");
                            // Each entry is three Int32 coordinates, an Int32 length and a 32-byte
                            // hash, which is 48 bytes.
                            var coord = new ChunkCoord(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                            int length = reader.ReadInt32();
                            RequirePhysicalLength(length);
                            Hash256 hash = ReadHash(reader);
                            if (hash.IsZero) throw new InvalidDataException("V2 source manifest hash is empty.");
                            manifest[i] = new NativeChunkHash(coord, hash); lengths[i] = length;
                        }
                        // The length checks above should already make this hold; it confirms that
                        // the reader consumed the buffer exactly.
                        if (stream.Position != stream.Length)
                            throw new InvalidDataException("V2 manifest has trailing bytes.");
                        return NativeTemplateReceivedSourceBundleV2.Create(expected,
                            preparationLength, preparationDigest, manifest, lengths,
                            budget, deadline);
                    }
                }
                catch (EndOfStreamException exception)
                { throw new InvalidDataException("V2 manifest is truncated.", exception); }
                finally
                {
                    // These run on every exit, success included, and zero the working copy and
                    // both inventory arrays.
                    Array.Clear(canonical, 0, canonical.Length);
                    if (manifest != null) Array.Clear(manifest, 0, manifest.Length);
                    if (lengths != null) Array.Clear(lengths, 0, lengths.Length);
                }
            }
        }
        private static Hash256 ReadHash(BinaryReader reader) { return Hash256.FromBytes(reader.ReadBytes(32)); }
        /// <summary>
        /// Turns the layout's InvalidOperationException into InvalidDataException, so bad peer
        /// lengths fail in the same way as other manifest errors.
        /// </summary>
        private static void RequirePhysicalLength(int length)
        {
            try { NativeTemplateSourceRecordLayoutV2.PhysicalBytes(length); }
            catch (InvalidOperationException exception)
            { throw new InvalidDataException("V2 manifest record length exceeds transfer bounds.", exception); }
        }
    }
    /// <summary>
    /// Sends one source exchange in order: the manifest, then record 0 with the preparation, then
    /// one record for each source, then it waits for the peer's receipt.
    /// </summary>
    internal static class NativeTemplateSourceSenderV2
    {
        /// <summary>
        /// Any failure, including a null argument, closes the channel state before the exception is
        /// rethrown unchanged.
        /// </summary>
        internal static async Task<NativeTemplateReceivedSourceBundleV2.Receipt> SendAsync(
            NativeTemplateSessionIdentityV2 identity,
            NativeTemplateOutboundSourceBundleV2 bundle,
            NativeStorageBudget budget,
            NativeProcessBudget.QueueBudget queue,
            NativeTemplateChannelStateV2 state,
            NativeDeadline deadline,
            CancellationToken cancellation,
            Func<NativeTemplateTransferFramesV2.Encoded, NativeDeadline, CancellationToken,
                Task> sendAdmitted,
            Func<NativeDeadline, CancellationToken, Task<NativeReceivedFrames>> receiveReceipt)
        {
            // The catch block also covers a null state, which is why it uses state?.Close().
            try
            {
                if (identity == null || bundle == null || budget == null || queue == null
                    || state == null || deadline == null || sendAdmitted == null
                    || receiveReceipt == null) throw new ArgumentNullException();
                // The bundle must fit the given budget before the manifest is built.
                bundle.RequireBudget(budget); Check(deadline, cancellation);
                NativeTemplateTransferFramesV2.Encoded manifest;
                using (NativeTemplateV2Encoding encoding = NativeTemplateSourceManifestV2.Encode(
                    identity, bundle, budget, deadline))
                {
                    // The state records the manifest digest and the preparation digest before any
                    // frame is produced for sending.
                    state.BeginTransfer(encoding.Digest, bundle.PreparationDigest);
                    // Prepare copies the encoding into its own buffer, so the encoding can be
                    // disposed when this using block ends, before the send.
                    manifest = Prepare(encoding.Length, bytes => encoding.CopyTo(bytes, 0),
                        3, 0, identity, budget, queue, deadline, cancellation);
                }
                using (manifest)
                {
                    Check(deadline, cancellation);
                    await sendAdmitted(manifest, deadline, cancellation).ConfigureAwait(false);
                    Check(deadline, cancellation);
                }
                // One record more than the source count, because index 0 carries the preparation
                // and index i carries source i - 1.
                int recordCount = checked(bundle.SourceCount + 1);
                for (int index = 0; index < recordCount; index++)
                {
                    Check(deadline, cancellation);
                    // A copy of the loop index for the fill lambda, which Prepare calls before
                    // this iteration ends.
                    int current = index;
                    // For example, with two sources the lengths sent are the preparation, source 0
                    // and source 1, at indices 0, 1 and 2.
                    int length = index == 0 ? bundle.PreparationLength
                        : bundle.SourceLengthAt(index - 1);
                    using (NativeTemplateTransferFramesV2.Encoded frames = Prepare(length,
                        bytes => { if (current == 0) bundle.CopyPreparation(bytes, 0);
                                   else bundle.CopySourceAt(current - 1, bytes, 0); },
                        4, index, identity, budget, queue, deadline, cancellation))
                    {
                        await sendAdmitted(frames, deadline, cancellation).ConfigureAwait(false);
                        Check(deadline, cancellation);
                    }
                }
                Check(deadline, cancellation);
                // The state is told that all records are out before the receipt is awaited.
                state.FinishRecords();
                Check(deadline, cancellation);
                // The receipt is decoded against the same identity, budget and deadline as the
                // send, and passes to the state before it is returned.
                using (NativeReceivedFrames receipt = await receiveReceipt(deadline,
                    cancellation).ConfigureAwait(false))
                {
                    if (receipt == null) throw new InvalidDataException(
                        "V2 source peer returned no input receipt.");
                    Check(deadline, cancellation);
                    NativeTemplateReceivedSourceBundleV2.Receipt decoded =
                        NativeTemplateTransferFramesV2.DecodeReceipt(receipt, identity,
                            budget, deadline, cancellation);
                    state.InputReceived(decoded);
                    Check(deadline, cancellation);
                    return decoded;
                }
            }
            catch { state?.Close(); throw; }
        }
        /// <summary>
        /// Reserves a payload buffer, fills it through the callback, and encodes it as a frame of
        /// the given kind and index for the queue.
        /// </summary>
        private static NativeTemplateTransferFramesV2.Encoded Prepare(int length,
            Action<byte[]> fill, byte kind, int index, NativeTemplateSessionIdentityV2 identity,
            NativeStorageBudget budget, NativeProcessBudget.QueueBudget queue,
            NativeDeadline deadline, CancellationToken cancellation)
        {
            Check(deadline, cancellation);
            // The allocation's using block releases the reservation after the buffer has been
            // zeroed in the inner finally block.
            using (NativeStorageBudget.PayloadAllocation allocation=budget.ReservePayloadAllocation(length))
            {
                byte[] bytes=allocation.CreateBuffer();
                try
                {
                    // The deadline is checked again after the fill, because copying a large source
                    // can take time.
                    fill(bytes); Check(deadline,cancellation);
                    return NativeTemplateTransferFramesV2.EncodeForQueue(queue,identity,kind,index,bytes,budget,deadline,cancellation);
                }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
        }
        /// <summary>
        /// Same order as the receiver's check: cancellation first, then the deadline.
        /// </summary>
        private static void Check(NativeDeadline deadline, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (deadline.IsExpired) throw new TimeoutException("V2 source sender expired.");
        }
    }
}
