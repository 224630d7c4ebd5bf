/*
 * Prepares everything a native process phase request needs before it is sent, and defines
 * validated, canonically encoded content identities. NativePreparedCompletion encodes the request
 * and its expected reply once, checks that the reply decodes as a valid answer to that request,
 * reserves queue budget, and allocates receive buffers with the same frame lengths. All of this
 * must finish on one thread and within one Unity frame. NativeProcessCanonical supplies a bounded
 * little-endian writer that can either measure or write bytes, plus key, collection and coordinate
 * checks. The recipe, declaration, profile and overlay types use these helpers to reject bad input
 * at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>Owns one preallocated write through completion of a phase request.</summary>
    public sealed class NativePreparedCompletion : IDisposable
    {
        private readonly NativeDeadline _deadline;
        private readonly CancellationToken _cancellation;
        /// <summary>
        /// Managed thread id captured at construction; RequireOwner compares against it, so
        /// reservation transfer and disposal must happen on the constructing thread.
        /// </summary>
        private readonly int _ownerThread;
        /// <summary>
        /// Unity frame captured at construction; the constructor fails if the frame advances before
        /// preparation completes.
        /// </summary>
        private readonly int _ownerFrame;
        /// <summary>
        /// Held until TakeQueueReservation hands it out; Dispose releases it only while it is still
        /// held here.
        /// </summary>
        private NativeFrameQueueReservation _queueReservation;
        private byte[][] _requestFrames;
        private byte[][] _expectedReply;
        /// <summary>
        /// Allocated frame-for-frame with the same lengths as the expected reply, so a matching
        /// reply can be copied in without allocating.
        /// </summary>
        private byte[][] _receivedReply;
        private bool _consumed;
        private bool _disposed;

        /// <summary>
        /// Both properties expose the internal arrays directly rather than copies, and return null
        /// after Dispose clears them.
        /// </summary>
        internal byte[][] ExpectedReplyFramesOwned => _expectedReply;
        internal byte[][] ReceiveFramesOwned => _receivedReply;

        /// <summary>
        /// Transfers the reservation exactly once; the caller then owns its disposal. A second
        /// call, or a call after Dispose, throws.
        /// </summary>
        internal NativeFrameQueueReservation TakeQueueReservation()
        {
            RequireOwner();
            if (_disposed || _queueReservation == null)
                throw new InvalidOperationException("Completion queue reservation was already transferred.");
            NativeFrameQueueReservation reservation = _queueReservation;
            _queueReservation = null;
            return reservation;
        }

        /// <summary>
        /// Delegates with a null storage budget; ExpectedAccept derives the reply, so only an
        /// Accept request for this session gets through.
        /// </summary>
        public NativePreparedCompletion(
            NativeSessionIdentity identity,
            NativeRequest acceptRequest,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeProcessBudget.QueueBudget queue)
            : this(identity, acceptRequest, deadline, cancellation, queue, null)
        {
        }

        public NativePreparedCompletion(
            NativeSessionIdentity identity,
            NativeRequest acceptRequest,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeProcessBudget.QueueBudget queue,
            NativeStorageBudget storageBudget)
            : this(identity, acceptRequest, ExpectedAccept(identity, acceptRequest), deadline, cancellation, queue,
                storageBudget)
        {
        }

        /// <summary>
        /// The order matters: cheap argument and deadline checks come first, then encoding, the
        /// reply proof, the budget reservation, buffer allocation, and finally the boundary
        /// recheck.
        /// </summary>
        internal NativePreparedCompletion(
            NativeSessionIdentity identity,
            NativeRequest request,
            NativeReply expectedReply,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeProcessBudget.QueueBudget queue,
            NativeStorageBudget storageBudget = null)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            if (queue == null) throw new ArgumentNullException(nameof(queue));
            _deadline = deadline ?? throw new ArgumentNullException(nameof(deadline));
            _cancellation = cancellation;
            // Cancellation and expiry are checked before any encoding work or budget reservation
            // takes place.
            cancellation.ThrowIfCancellationRequested();
            if (deadline.IsExpired) throw new TimeoutException("Completion storage preparation inherited an expired deadline.");
            // The request must carry this session's digest and epoch and be one of the five
            // mutation kinds; any other kind is rejected.
            if (request == null || request.SessionDigest != identity.SessionDigest || request.Epoch != identity.Epoch ||
                (request.Kind != NativeRequestKind.Apply && request.Kind != NativeRequestKind.ApplyWrites &&
                 request.Kind != NativeRequestKind.Seal &&
                 request.Kind != NativeRequestKind.Accept && request.Kind != NativeRequestKind.Rollback))
                throw new ArgumentException("Phase storage requires this session's exact mutation request.", nameof(request));
            // Owner is captured before anything can fail after reservation, so the Dispose call in
            // the final check passes RequireOwner.
            _ownerThread = Thread.CurrentThread.ManagedThreadId;
            _ownerFrame = Time.frameCount;
            // One read context, holding the deadline, token and optional storage budget, governs
            // both encodings and the decode proof.
            var readContext = new NativeProtocolReadContext(deadline, cancellation, storageBudget);
            _requestFrames = NativeProcessProtocol.Encode(request, readContext).ToArray();
            _expectedReply = NativeProcessProtocol.EncodeReply(expectedReply, readContext).ToArray();
            // Round-trip proof: the encoded expected reply must decode as a valid reply to this
            // exact request. The decoded result is disposed at once because only the check is
            // needed.
            if (!NativeProcessProtocol.TryDecodeReplyOwned(_expectedReply, identity, request, readContext,
                    out NativeDecodedReply replyProof, out string replyReason))
                throw new ArgumentException("Preowned phase reply does not match its exact request: " + replyReason,
                    nameof(expectedReply));
            replyProof.Dispose();
            // The total of both frame sets is checked for overflow. For example, request frames of
            // 100 and 200 bytes plus a 40-byte reply frame give 340.
            int wireLength = checked(_requestFrames.Sum(frame => unchecked(frame.Length)) +
                _expectedReply.Sum(frame => unchecked(frame.Length)));
            // Accept and Rollback pass 0 as the first amount and 48 plus the wire length as the
            // second; other kinds pass the wire length first and 48 second. With 340 bytes, Apply
            // reserves (340, 48) and Accept reserves (0, 388).
            bool inline = request.Kind == NativeRequestKind.Accept || request.Kind == NativeRequestKind.Rollback;
            _queueReservation = NativeFrameQueueReservation.Reserve(queue,
                inline ? 0 : wireLength, checked(48 + (inline ? wireLength : 0)));
            // If buffer allocation throws, the reservation is released here, because the
            // half-built object is never returned and nothing else could dispose it.
            try
            {
                _receivedReply = new byte[_expectedReply.Length][];
                for (int i = 0; i < _receivedReply.Length; i++)
                    _receivedReply[i] = new byte[_expectedReply[i].Length];
            }
            catch
            {
                _queueReservation.Dispose();
                throw;
            }
            // Final boundary check: if preparation ran past the deadline, saw cancellation, or
            // crossed into a new Unity frame, everything is released and construction fails.
            if (deadline.IsExpired || cancellation.IsCancellationRequested || Time.frameCount != _ownerFrame)
            {
                Dispose();
                throw new InvalidOperationException("Phase storage exceeded its original preparation boundary.");
            }
        }

        /// <summary>
        /// Builds the reply a successful Accept should produce. It echoes the seal digest, the
        /// expected coordinates, each paired with an attempt flagged true, and the owner stamp,
        /// with no fault, an empty message, and the request and transaction sequences. The body
        /// must be a disposition body whose disposition is Accept.
        /// </summary>
        internal static NativeReply ExpectedAccept(NativeSessionIdentity identity, NativeRequest acceptRequest)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            if (acceptRequest == null || acceptRequest.Kind != NativeRequestKind.Accept ||
                acceptRequest.SessionDigest != identity.SessionDigest || acceptRequest.Epoch != identity.Epoch ||
                !(acceptRequest.Body is NativeDispositionBody body) ||
                body.Disposition != NativeDisposition.Accept)
                throw new ArgumentException("Completion storage requires this session's exact Accept request.",
                    nameof(acceptRequest));
            var receipt = new NativeFinalizationReceipt(body.SealDigest, NativeDisposition.Accept,
                NativeFinalizationOutcome.Accepted, body.ExpectedNotificationCoordinates,
                body.ExpectedNotificationCoordinates.Select(coordinate =>
                    new NativeNotificationAttempt(coordinate, true)),
                body.ExpectedOwnerStamp, NativeFinalizationFaultCode.None, string.Empty);
            return new NativeReply(NativeReplyKind.Accepted, identity.SessionDigest, identity.Epoch,
                acceptRequest.RequestSequence, acceptRequest.TransactionSequence,
                new NativeFinalizedReplyBody(receipt));
        }

        /// <summary>
        /// Idempotent but owner-only: a call from another thread throws even if the object was
        /// already disposed. Clearing the arrays makes the owned-frame properties return null
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            RequireOwner();
            if (_disposed) return;
            _disposed = true;
            _queueReservation?.Dispose();
            _requestFrames = null;
            _expectedReply = null;
            _receivedReply = null;
        }

        private void RequireOwner()
        {
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
                throw new InvalidOperationException("Completion storage belongs to its authority thread.");
        }
    }

    internal static class NativeProcessCanonical
    {
        /// <summary>
        /// 64 MiB, or 67,108,864 bytes. The writer, BuildExact, image totals and overlay payloads
        /// all share this cap.
        /// </summary>
        internal const int MaxBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Strict UTF-8 throws on invalid surrogates, so malformed keys fail instead of being
        /// measured with replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Length is counted in UTF-8 bytes, not chars: 200 three-byte characters are 600 bytes and
        /// are rejected.
        /// </summary>
        internal static void ValidateKey(string value, string parameter)
        {
            if (value == null || value.Length == 0)
                throw new ArgumentException("Stable key is required.", parameter);
            if (StrictUtf8.GetByteCount(value) > 512)
                throw new ArgumentException("Stable keys may not exceed 512 UTF-8 bytes.", parameter);
        }

        /// <summary>
        /// Enumerates once and throws as soon as element maximum+1 appears, so an oversized
        /// sequence is never fully buffered. The initial capacity is capped at 256, and null
        /// elements are kept.
        /// </summary>
        internal static T[] CopyBounded<T>(IEnumerable<T> values, int maximum, string parameter)
        {
            if (values == null) throw new ArgumentNullException(parameter);
            var copied = new List<T>(Math.Min(maximum, 256));
            foreach (T value in values)
            {
                if (copied.Count == maximum)
                    throw new ArgumentException("Collection exceeds its protocol bound.", parameter);
                copied.Add(value);
            }
            return copied.ToArray();
        }

        /// <summary>
        /// Writes into a growable stream and returns its contents; the 64 MiB cap is enforced by
        /// the writer's Reserve, not here.
        /// </summary>
        internal static byte[] Build(Action<Writer> write)
        {
            using (var stream = new MemoryStream())
            using (var writer = new Writer(stream))
            {
                write(writer);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Meant to pair with Measure using the same delegate. The fixed-size stream rejects writes
        /// past the array, and the length check catches output that falls short of the measured
        /// size.
        /// </summary>
        internal static byte[] BuildExact(int length, Action<Writer> write)
        {
            if (length <= 0 || length > MaxBytes) throw new ArgumentOutOfRangeException(nameof(length));
            var bytes = new byte[length];
            using (var stream = new MemoryStream(bytes, true))
            using (var writer = new Writer(stream))
            {
                write(writer);
                if (writer.Length != length || stream.Position != length)
                    throw new InvalidDataException("Measured canonical body length changed during encoding.");
                return bytes;
            }
        }

        /// <summary>
        /// A writer with no stream only counts bytes, so oversized output fails here under the same
        /// cap before any buffer is allocated.
        /// </summary>
        internal static int Measure(Action<Writer> write)
        {
            using (var writer = new Writer(null)) { write(writer); return writer.Length; }
        }

        internal static Hash256 Digest(byte[] bytes) => Hash256.Compute(bytes ?? throw new ArgumentNullException(nameof(bytes)));

        /// <summary>
        /// Field order is fixed: coordinate, payload hash, length-prefixed payload, the six faces
        /// in order, then the observation fields. Reordering any of them changes the canonical
        /// bytes and every hash taken over them.
        /// </summary>
        internal static void WriteImage(Writer writer, NativeChunkImage image)
        {
            writer.Coord(image.Coordinate);
            writer.Hash(image.PayloadHash);
            writer.Bytes(image.PayloadOwned);
            NativeChunkTopology topology = image.Topology;
            WriteFace(writer, topology.Top);
            WriteFace(writer, topology.Bottom);
            WriteFace(writer, topology.Left);
            WriteFace(writer, topology.Right);
            WriteFace(writer, topology.Forward);
            WriteFace(writer, topology.Back);
            NativeLiveChunkObservation live = image.Observation;
            writer.Bool(live.Populated);
            writer.Bool(live.IsAboveSurface);
            writer.Bool(live.IsExterior);
            writer.Bool(live.LightmapIsClear);
            writer.Byte(live.LastLight);
            writer.Byte(live.LastTorch);
            writer.Bool(live.NeedsLightmapRebuild);
            writer.Bool(live.NeedsMeshRebuild);
            writer.Bool(live.InQueue);
            writer.Byte(live.RenderState);
            writer.Bool(live.IgnoreFrustum);
            writer.Int32(live.RenderingFrame);
            writer.Bool(live.VisibleInFrustum);
            writer.Int32(live.FrustumCheckIteration);
            writer.UInt32(live.RequestedGeometryRevision);
            writer.UInt32(live.AppliedGeometryRevision);
            writer.Bool(live.UserEditPending);
            writer.Bool(live.UserEditAwaitingUpload);
        }

        /// <summary>
        /// A presence byte, then the coordinate when present: 1 byte for an absent face, 13 bytes
        /// for a present one.
        /// </summary>
        internal static void WriteFace(Writer writer, ChunkCoord? face)
        {
            writer.Bool(face.HasValue);
            if (face.HasValue) writer.Coord(face.Value);
        }

        /// <summary>
        /// Sums in a long so the total cannot overflow, and fails at the first image that pushes
        /// the total past 64 MiB.
        /// </summary>
        internal static void RequireImageBytes(IEnumerable<NativeChunkImage> images, string parameter)
        {
            long bytes = 0;
            foreach (NativeChunkImage image in images)
            {
                bytes += image.PayloadLength;
                if (bytes > MaxBytes) throw new ArgumentException("Image payloads exceed the 64 MiB logical limit.", parameter);
            }
        }

        /// <summary>
        /// Compares only neighbours, so the input must already be ordered with equal coordinates
        /// adjacent.
        /// </summary>
        internal static void EnsureUnique(IEnumerable<ChunkCoord> coordinates, string parameter)
        {
            ChunkCoord[] ordered = coordinates.ToArray();
            for (int index = 1; index < ordered.Length; index++)
                if (ordered[index - 1] == ordered[index])
                    throw new ArgumentException("Coordinates must be unique.", parameter);
        }

        /// <summary>
        /// Copies within the bound, sorts by ChunkCoord's ordering, rejects duplicates and an empty
        /// set when required, then bounds-checks each coordinate; the result is sorted.
        /// </summary>
        internal static ChunkCoord[] SortedCoordinates(IEnumerable<ChunkCoord> coordinates, int maximum, string parameter, bool requireNonEmpty)
        {
            ChunkCoord[] ordered = CopyBounded(coordinates, maximum, parameter)
                .OrderBy(x => x).ToArray();
            if ((requireNonEmpty && ordered.Length == 0) || ordered.Distinct().Count() != ordered.Length)
                throw new ArgumentException("Coordinate set must be non-empty when required and contain no duplicates.", parameter);
            foreach (ChunkCoord coordinate in ordered) NativeChunkTopology.ValidateCoordinateBounds(coordinate);
            return ordered;
        }

        /// <summary>
        /// Counts every byte through Reserve before writing it, so Length never exceeds MaxBytes.
        /// With a null stream it only counts.
        /// </summary>
        internal sealed class Writer : IDisposable
        {
            private readonly MemoryStream _stream;
            private readonly BinaryWriter _writer;
            private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

            internal Writer(MemoryStream stream)
            {
                _stream = stream;
                // leaveOpen keeps the caller's stream usable after the writer is disposed; the
                // stream's own using closes it.
                if (stream != null) _writer = new BinaryWriter(stream, Utf8, true);
            }

            internal int Length { get; private set; }
            private void Reserve(int bytes)
            {
                // The check is written as Length > MaxBytes - bytes to avoid int overflow. Length
                // 67,108,860 plus 8 bytes gives 67,108,860 > 67,108,856, which throws.
                if (bytes < 0 || Length > MaxBytes - bytes)
                    throw new InvalidDataException("Canonical native body exceeds 64 MiB.");
                Length += bytes;
            }
            internal void Byte(byte value) { Reserve(1); _writer?.Write(value); }
            internal void Bool(bool value) => Byte(value ? (byte)1 : (byte)0);
            internal void UInt16(ushort value) { Reserve(2); _writer?.Write(value); }
            internal void Int32(int value) { Reserve(4); _writer?.Write(value); }
            internal void UInt32(uint value) { Reserve(4); _writer?.Write(value); }
            internal void UInt64(ulong value) { Reserve(8); _writer?.Write(value); }
            internal void Single(float value) { Reserve(4); _writer?.Write(value); }
            internal void Double(double value) { Reserve(8); _writer?.Write(value); }
            internal void Hash(Hash256 value) { Reserve(32); _writer?.Write(value.ToByteArray()); }
            /// <summary>
            /// Always 12 bytes: X, Y, then Z as Int32 values.
            /// </summary>
            internal void Coord(ChunkCoord value) { Int32(value.X); Int32(value.Y); Int32(value.Z); }
            /// <summary>
            /// A 4-byte length prefix followed by the content; an empty array writes just the
            /// 4-byte zero prefix.
            /// </summary>
            internal void Bytes(byte[] value)
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                Int32(value.Length);
                Reserve(value.Length);
                _writer?.Write(value);
            }

            /// <summary>
            /// No prefix is written, so a reader must already know the length.
            /// </summary>
            internal void RawBytes(byte[] value)
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                Reserve(value.Length);
                _writer?.Write(value);
            }
            /// <summary>
            /// Key strings must be 1 to 512 UTF-8 bytes. "ab" encodes as a 4-byte prefix of 2
            /// followed by 2 bytes, 6 bytes in all.
            /// </summary>
            internal void String(string value)
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                int length = Utf8.GetByteCount(value);
                if (length == 0 || length > 512)
                    throw new ArgumentException("Canonical keys must contain 1 to 512 UTF-8 bytes.", nameof(value));
                Int32(length);
                Reserve(length);
                _writer?.Write(Utf8.GetBytes(value));
            }
            /// <summary>
            /// Only valid for writers created with a stream; it flushes the BinaryWriter before
            /// copying the bytes out.
            /// </summary>
            internal byte[] Finish()
            {
                _writer.Flush();
                return _stream.ToArray();
            }
            public void Dispose() => _writer?.Dispose();
        }
    }

    /// <summary>Validated stable tag/definition/profile row with source identity but no Unity asset reference.</summary>
    public sealed class NativeContentDeclaration
    {
        public NativeContentDeclaration(ContentKey key, ContentKind kind, ushort schemaVersion, Hash256 sourceHash)
        {
            if (!key.IsValid) throw new ArgumentException("Stable declaration key is required.", nameof(key));
            NativeProcessCanonical.ValidateKey(key.Value, nameof(key));
            // Undefined enum values cast from integers are rejected, as is Unknown.
            if (!Enum.IsDefined(typeof(ContentKind), kind) || kind == ContentKind.Unknown) throw new ArgumentOutOfRangeException(nameof(kind));
            if (schemaVersion == 0) throw new ArgumentOutOfRangeException(nameof(schemaVersion));
            if (sourceHash.IsZero) throw new ArgumentException("Source hash is required.", nameof(sourceHash));
            Key = key; Kind = kind; SchemaVersion = schemaVersion; SourceHash = sourceHash;
        }
        public ContentKey Key { get; }
        public ContentKind Kind { get; }
        public ushort SchemaVersion { get; }
        public Hash256 SourceHash { get; }
    }

    /// <summary>Immutable ordered frozen recipe identity. It contains no mutable Unity or decoded tag cache.</summary>
    public sealed class NativeFrozenRecipe
    {
        private readonly byte[] _canonical;
        private readonly Hash256 _digest;

        /// <summary>
        /// Pack keys keep the caller's order, so their order is part of the identity, and they must
        /// be unique. Declarations are sorted, and their keys must be unique across all kinds. The
        /// descriptor digest must equal the V1 contract's digest.
        /// </summary>
        public NativeFrozenRecipe(IEnumerable<ContentKey> activePackKeys, ContentKey presetKey, Hash256 configHash,
            Hash256 descriptorDigest, IEnumerable<NativeContentDeclaration> declarations)
        {
            if (!presetKey.IsValid) throw new ArgumentException("Stable preset key is required.", nameof(presetKey));
            NativeProcessCanonical.ValidateKey(presetKey.Value, nameof(presetKey));
            if (configHash.IsZero) throw new ArgumentException("Preset config hash is required.", nameof(configHash));
            if (descriptorDigest != NativeExecutionContractV1.Instance.Digest) throw new ArgumentException("Unsupported native execution descriptor.", nameof(descriptorDigest));
            ContentKey[] packs = NativeProcessCanonical.CopyBounded(activePackKeys, 100000, nameof(activePackKeys));
            var packIdentities = new HashSet<ContentKey>();
            for (int index = 0; index < packs.Length; index++)
            {
                if (!packs[index].IsValid) throw new ArgumentException("Active pack key is invalid.", nameof(activePackKeys));
                NativeProcessCanonical.ValidateKey(packs[index].Value, nameof(activePackKeys));
                if (!packIdentities.Add(packs[index]))
                    throw new ArgumentException("Active pack keys must be unique.", nameof(activePackKeys));
            }
            ActivePackKeys = new System.Collections.ObjectModel.ReadOnlyCollection<ContentKey>(packs); PresetKey = presetKey;
            ConfigHash = configHash; DescriptorDigest = descriptorDigest;
            NativeContentDeclaration[] rows = NativeProcessCanonical.CopyBounded(declarations, 100000, nameof(declarations));
            if (rows.Any(x => x == null)) throw new ArgumentException("Content declaration rows cannot be null.", nameof(declarations));
            // Sorting makes the digest independent of the order in which declarations were
            // supplied.
            rows = rows.OrderBy(x => x.Key).ThenBy(x => x.Kind).ThenBy(x => x.SchemaVersion)
                .ThenBy(x => x.SourceHash).ToArray();
            for (int index = 1; index < rows.Length; index++)
                if (rows[index - 1].Key == rows[index].Key)
                    throw new ArgumentException("Content declaration keys must be unique.", nameof(declarations));
            Declarations = new System.Collections.ObjectModel.ReadOnlyCollection<NativeContentDeclaration>(rows);
            // Built last because BuildCanonicalBytes reads the properties assigned above.
            _canonical = BuildCanonicalBytes(); _digest = Hash256.Compute(_canonical);
        }

        public IReadOnlyList<ContentKey> ActivePackKeys { get; }
        public ContentKey PresetKey { get; }
        public Hash256 ConfigHash { get; }
        public Hash256 DescriptorDigest { get; }
        public IReadOnlyList<NativeContentDeclaration> Declarations { get; }
        public Hash256 Digest => _digest;
        /// <summary>
        /// Returns a copy so callers cannot alter the bytes behind Digest; CanonicalBytesOwned
        /// shares the array instead.
        /// </summary>
        public byte[] CanonicalBytes() => (byte[])_canonical.Clone();
        internal byte[] CanonicalBytesOwned => _canonical;

        /// <summary>
        /// Layout: a version tag string, the pack count and keys, the preset key, config hash and
        /// descriptor digest, then the declaration count and for each row its key, kind as UInt16,
        /// schema version and source hash.
        /// </summary>
        private byte[] BuildCanonicalBytes() => NativeProcessCanonical.Build(w =>
        {
            w.String("ixdeza.native-recipe.v1"); w.Int32(ActivePackKeys.Count);
            foreach (ContentKey key in ActivePackKeys) w.String(key.Value);
            w.String(PresetKey.Value); w.Hash(ConfigHash); w.Hash(DescriptorDigest); w.Int32(Declarations.Count);
            foreach (NativeContentDeclaration row in Declarations)
            {
                w.String(row.Key.Value); w.UInt16((ushort)row.Kind); w.UInt16(row.SchemaVersion); w.Hash(row.SourceHash);
            }
        });
    }

    public sealed class NativePublicationProfile
    {
        /// <summary>
        /// Sun attenuation must lie between 1 and 5 inclusive; any byte is accepted for the
        /// no-light value.
        /// </summary>
        public NativePublicationProfile(ContentKey profileKey, bool globalIllumination,
            int lightSunAttenuation, bool lightSunAttenUnderground, byte noLightValue)
        {
            if (!profileKey.IsValid)
                throw new ArgumentException("Stable publication profile key is required.", nameof(profileKey));
            NativeProcessCanonical.ValidateKey(profileKey.Value, nameof(profileKey));
            if (lightSunAttenuation < 1 || lightSunAttenuation > 5)
                throw new ArgumentOutOfRangeException(nameof(lightSunAttenuation));
            ProfileKey = profileKey;
            GlobalIllumination = globalIllumination;
            LightSunAttenuation = lightSunAttenuation;
            LightSunAttenUnderground = lightSunAttenUnderground;
            NoLightValue = noLightValue;
        }
        public ContentKey ProfileKey { get; }
        public bool GlobalIllumination { get; }
        public int LightSunAttenuation { get; }
        public bool LightSunAttenUnderground { get; }
        public byte NoLightValue { get; }
    }

    /// <summary>Canonical persisted overlay; payload bytes are exact fixed-format chunk words.</summary>
    public sealed class NativeSavedOverlay
    {
        private readonly byte[] _payload;
        /// <summary>
        /// Shares the image's payload array and performs none of the public constructor's copy,
        /// hash or decode checks.
        /// </summary>
        internal static NativeSavedOverlay BorrowImage(NativeChunkImage image)
        {
            return new NativeSavedOverlay(image);
        }
        private NativeSavedOverlay(NativeChunkImage image)
        {
            Coordinate = image.Coordinate; ExpectedPayloadHash = image.PayloadHash; _payload = image.PayloadOwned;
        }
        /// <summary>
        /// The payload is cloned before hashing, so later changes to the caller's array cannot make
        /// it disagree with the stored hash. It then goes through the contract's stable decode
        /// before any property is assigned.
        /// </summary>
        public NativeSavedOverlay(ChunkCoord coordinate, byte[] stablePayload, Hash256 expectedPayloadHash)
        {
            if (stablePayload == null) throw new ArgumentNullException(nameof(stablePayload));
            NativeChunkTopology.ValidateCoordinateBounds(coordinate);
            if (stablePayload.Length == 0 || stablePayload.Length > NativeProcessCanonical.MaxBytes)
                throw new ArgumentException("Overlay payload length is outside the allowed range.", nameof(stablePayload));
            if (expectedPayloadHash.IsZero) throw new ArgumentException("Overlay payload hash is required.", nameof(expectedPayloadHash));
            _payload = (byte[])stablePayload.Clone();
            if (Hash256.Compute(_payload) != expectedPayloadHash) throw new ArgumentException("Overlay payload hash does not match its bytes.", nameof(expectedPayloadHash));
            NativeExecutionContractV1.Instance.DecodeStable("VoxelPlayNative", "WNXC/1", 1u, _payload);
            Coordinate = coordinate; ExpectedPayloadHash = expectedPayloadHash;
        }
        /// <summary>
        /// Writes the coordinate, the length-prefixed payload, then the hash.
        /// </summary>
        internal void WriteCanonical(NativeProcessCanonical.Writer writer)
        {
            writer.Coord(Coordinate); writer.Bytes(_payload); writer.Hash(ExpectedPayloadHash);
        }
        public ChunkCoord Coordinate { get; }
        /// <summary>
        /// Each read returns a fresh copy; PayloadOwned shares the stored array.
        /// </summary>
        public byte[] StablePayload => (byte[])_payload.Clone();
        internal byte[] PayloadOwned => _payload;
        public Hash256 ExpectedPayloadHash { get; }
        public int PayloadLength => _payload.Length;
    }
}
