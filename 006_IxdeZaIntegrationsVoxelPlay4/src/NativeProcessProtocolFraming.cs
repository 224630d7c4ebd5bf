/*
 * Splits encoded request and reply bodies for the native process protocol into fixed-layout
 * frames, and rebuilds and checks them on the way back. Encoding measures a body through
 * NativeProcessBodyCodec, reserves that many logical bytes on a NativeProtocolReadContext, encodes
 * it, and cuts it into chunks of at most MaxPayloadBytes. Each chunk sits behind a 120-byte
 * little-endian header that carries session, epoch, sequences, fragment coordinates, logical
 * length and a SHA-256 of the whole body. Decoding goes through TryReadLogicalBody, which checks
 * fragment 0 against the expectations and every later fragment against fragment 0, reserves the
 * body size, reassembles and hashes the body, and hands the reservation to the caller, which then
 * decodes the typed body. Each public entry that takes a context claims it through
 * TryEnterOperation for its whole run and polls cancellation and deadline between steps.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4 {
    /// <summary>
    /// Bounded, checksummed request/reply framing for the native process protocol.
    /// </summary>
    public static class NativeProcessProtocol {
        /// <summary>
        /// The fixed header ends where the 32-byte body hash at offset 88 stops, and TryParseHeader
        /// also requires the header-length field at offset 12 to equal this value.
        /// </summary>
        public const int HeaderBytes = 120;
        /// <summary>
        /// Per-frame payload cap: 120 + 65416 makes a full frame exactly 65536 bytes, and
        /// TryParseHeader rejects any FragmentBytes above it.
        /// </summary>
        public const int MaxPayloadBytes = 65416;
        /// <summary>
        /// Upper bound on frames per message, checked on the list size and on each header's
        /// FragmentCount. The 67108864-byte logical cap needs at most 1026 frames of 65416 bytes,
        /// so the logical cap binds first.
        /// </summary>
        public const int MaxFragments = 2048;
        /// <summary>
        /// Compared against the little-endian uint at offset 0 of every frame.
        /// </summary>
        const uint Magic = 0x50494E57; // WNIP
        /// <summary>
        /// Must match exactly; a frame with any other value at offset 4 is rejected, so no range of
        /// versions is accepted.
        /// </summary>
        const ushort Version = 3;

        /// <summary>
        /// In-memory copy of one frame header. HeadersEqual compares every field, and
        /// TryParseHeader and EncodeFrames fix the byte offsets.
        /// </summary>
        struct Header {
            public byte Direction;
            public byte Kind;
            public Hash256 Session;
            public ulong Epoch;
            public ulong RequestSequence;
            public ulong TransactionSequence;
            public uint FragmentIndex;
            public uint FragmentCount;
            public uint LogicalBytes;
            public uint FragmentBytes;
            public Hash256 BodyHash;
        }

        /// <summary>
        /// Builds request frames with direction 0 and no budget or deadline checks: the body comes
        /// straight from NativeProcessBodyCodec.EncodeRequest, and EncodeFrames is called without a
        /// context.
        /// </summary>
        public static IReadOnlyList<byte[]> Encode(NativeRequest request) {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Compatibility overload without an adversarial-decoder context.  Use the context-aware
            // overload at every untrusted/transport boundary so frames, logical bytes, deadlines and
            // graph work are charged against one shared budget before this low-level copy proceeds.
            var body = EncodeRequestBody(request);
            return EncodeFrames(0, (byte)request.Kind, request.SessionDigest, request.Epoch,
                request.RequestSequence, request.TransactionSequence, body);
        }

        /// <summary>
        /// Context-aware request encoding. The body is measured first so that its exact size can be
        /// reserved before any allocation; if the reservation fails, nothing has been encoded. The
        /// lease covers the body only while it is built and framed, and it is released before the
        /// frames are returned.
        /// </summary>
        public static IReadOnlyList<byte[]> Encode(NativeRequest request, NativeProtocolReadContext context) {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Claims the context for this call; while another operation holds the context, this
            // call throws instead of running.
            if (!context.TryEnterOperation(out var operation))
                throw new InvalidOperationException("Protocol context is already in use.");
            using (operation) {
                // CheckActive throws OperationCanceledException between steps, so a cancel or an
                // expired deadline stops the work at the next step boundary.
                CheckActive(context);
                int required = NativeProcessBodyCodec.MeasureRequest(request);
                CheckActive(context);
                if (!context.TryReserveLogicalBytes(required, out var bodyLease))
                    throw new InvalidOperationException("Logical encoding body budget is unavailable.");
                using (bodyLease) {
                    CheckActive(context);
                    // Encoding is given the same measured size that was reserved, so the
                    // reservation and the encoded body rest on one measurement.
                    var body = NativeProcessBodyCodec.EncodeRequest(request, required);
                    // Recorded only after the body is built, so a codec exception leaves the
                    // allocation count unchanged.
                    context.RecordLogicalAllocation();
                    CheckActive(context);
                    // Passing the context makes EncodeFrames poll it before each frame is built.
                    var frames = EncodeFrames(0, (byte)request.Kind, request.SessionDigest, request.Epoch,
                        request.RequestSequence, request.TransactionSequence, body, context);
                    CheckActive(context);
                    return frames;
                }
            }
        }

        /// <summary>
        /// Returns the frames wrapped in an owner that holds its own reservation of the measured
        /// size. NativeEncodedFrames.Reserve is taken before Encode enters its operation. If
        /// encoding throws, the owner is disposed before the exception propagates, so a caller only
        /// ever receives a completed owner.
        /// </summary>
        public static NativeEncodedFrames EncodeOwned(NativeRequest request, NativeProtocolReadContext context) {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (context == null) throw new ArgumentNullException(nameof(context));
            CheckActive(context);
            // The request is measured here for the owner's reservation and again inside Encode for
            // the body lease, so both reservations are live while encoding runs.
            int required = NativeProcessBodyCodec.MeasureRequest(request);
            var owned = NativeEncodedFrames.Reserve(context, required);
            try { owned.Complete(Encode(request, context)); return owned; }
            catch { owned.Dispose(); throw; }
        }

        /// <summary>
        /// Reply counterpart of EncodeOwned, with the same reserve, complete-or-dispose order
        /// around EncodeReply.
        /// </summary>
        public static NativeEncodedFrames EncodeReplyOwned(NativeReply reply, NativeProtocolReadContext context) {
            if (reply == null) throw new ArgumentNullException(nameof(reply));
            if (context == null) throw new ArgumentNullException(nameof(context));
            CheckActive(context);
            int required = NativeProcessBodyCodec.MeasureReply(reply);
            var owned = NativeEncodedFrames.Reserve(context, required);
            try { owned.Complete(EncodeReply(reply, context)); return owned; }
            catch { owned.Dispose(); throw; }
        }

        /// <summary>
        /// Decodes a request with a fresh DefaultContext and no sequence expectations, so the
        /// header check pins only the session digest and epoch.
        /// </summary>
        public static bool TryDecode(IReadOnlyList<byte[]> frames, NativeSessionIdentity expected, out NativeRequest request,
            out string failure) {
            return TryDecodeWithContext(frames, expected, null, null, DefaultContext(), out request, out failure);
        }

        /// <summary>
        /// Like the overload above, but the first frame must carry exactly these request and
        /// transaction sequences; a mismatch fails before any body bytes are assembled.
        /// </summary>
        public static bool TryDecode(IReadOnlyList<byte[]> frames, NativeSessionIdentity expected,
            ulong expectedRequestSequence, ulong expectedTransactionSequence, out NativeRequest request, out string failure) {
            return TryDecodeWithContext(frames, expected, expectedRequestSequence, expectedTransactionSequence,
                DefaultContext(), out request, out failure);
        }

        public static bool TryDecode(IReadOnlyList<byte[]> frames, NativeSessionIdentity expected,
            NativeProtocolReadContext context, out NativeRequest request, out string failure) {
            return TryDecodeWithContext(frames, expected, null, null, context, out request, out failure);
        }

        public static bool TryDecode(IReadOnlyList<byte[]> frames, NativeSessionIdentity expected,
            ulong expectedRequestSequence, ulong expectedTransactionSequence, NativeProtocolReadContext context,
            out NativeRequest request, out string failure) {
            return TryDecodeWithContext(frames, expected, expectedRequestSequence, expectedTransactionSequence,
                context, out request, out failure);
        }

        /// <summary>
        /// Shared entry for the request decoders. It claims the context, rejects a context that is
        /// already canceled or expired, and runs TryDecodeCore while holding the operation, so the
        /// whole decode counts as one use.
        /// </summary>
        static bool TryDecodeWithContext(IReadOnlyList<byte[]> frames, NativeSessionIdentity expected,
            ulong? expectedRequestSequence, ulong? expectedTransactionSequence,
            NativeProtocolReadContext context, out NativeRequest request, out string failure) {
            request = null;
            if (context == null) return Fail("Read context is required.", out failure);
            if (!context.TryEnterOperation(out var operation))
                return Fail("Protocol context is already in use.", out failure);
            using (operation) {
                if (context.IsCanceledOrExpired(out failure)) return false;
                return TryDecodeCore(frames, expected, expectedRequestSequence, expectedTransactionSequence,
                    context, out request, out failure);
            }
        }

        /// <summary>
        /// Decodes the Hello request with a fresh DefaultContext and without claiming an operation.
        /// All three expectations must be set: an empty nonce, a zero epoch or a zero manifest
        /// digest fails before any frame is read.
        /// </summary>
        public static bool TryDecodeHello(IReadOnlyList<byte[]> frames, Guid expectedNonce,
            ulong expectedEpoch, Hash256 expectedBuildManifestDigest, out NativeRequest request, out string failure) {
            request = null;
            if (expectedNonce == Guid.Empty || expectedEpoch == 0 || expectedBuildManifestDigest.IsZero)
                return Fail("Authenticated Hello expectations are invalid.", out failure);
            if (!TryDecodeHelloCore(frames, expectedNonce, expectedEpoch, expectedBuildManifestDigest,
                    DefaultContext(), out request, out failure)) return false;
            return true;
        }

        /// <summary>
        /// Hello frames are read without a session or epoch pin, because this path takes no
        /// expected session. Instead the request sequence must be 1, the transaction sequence 0 and
        /// the kind Hello, and the session digest and epoch are checked afterwards against the
        /// identity decoded from the body. The expectation check is repeated here so the context
        /// overload keeps it too.
        /// </summary>
        static bool TryDecodeHelloCore(IReadOnlyList<byte[]> frames, Guid expectedNonce,
            ulong expectedEpoch, Hash256 expectedBuildManifestDigest,
            NativeProtocolReadContext context, out NativeRequest request, out string failure) {
            request = null;
            if (expectedNonce == Guid.Empty || expectedEpoch == 0 || expectedBuildManifestDigest.IsZero)
                return Fail("Authenticated Hello expectations are invalid.", out failure);
            Header first; byte[] body;
            // allowGenericReply is false and direction is 0, so any kind other than Hello fails in
            // the first fragment's checks.
            if (!TryReadLogicalBody(frames, 0, null, null, 1, 0, (byte)NativeRequestKind.Hello,
                    context, false, out first, out body, out var reservation, out failure)) return false;
            using (reservation) {
                if (context.IsCanceledOrExpired(out failure)) return false;
                if (!NativeSessionIdentity.TryDecodeCanonical(body, out var hello))
                    return Fail("Hello session identity is malformed or noncanonical.", out failure);
                // Binds the body to the envelope and to the launch values: the decoded digest must
                // equal the header session, and both the decoded epoch and the header epoch must
                // equal expectedEpoch, so a header from one session cannot be paired with another
                // session's identity.
                if (hello.SessionDigest != first.Session || hello.Nonce != expectedNonce ||
                    hello.Epoch != expectedEpoch || hello.BuildManifestDigest != expectedBuildManifestDigest ||
                    first.Epoch != expectedEpoch)
                    return Fail("Hello identity does not match the authenticated launch expectations.", out failure);
                // Rechecked after the identity work, so an expiry during decoding returns false
                // instead of producing a request.
                if (context.IsCanceledOrExpired(out failure)) return false;
                // The sequences come from the header, which TryReadLogicalBody has already pinned
                // to 1 and 0.
                request = new NativeRequest(NativeRequestKind.Hello, first.Session, first.Epoch,
                    first.RequestSequence, first.TransactionSequence, new NativeHelloBody(hello));
                failure = null; return true;
            }
        }

        /// <summary>
        /// Context overload of the Hello decode; the operation is held around the core, so the
        /// caller's budget and deadline cover the whole read.
        /// </summary>
        public static bool TryDecodeHello(IReadOnlyList<byte[]> frames, Guid expectedNonce,
            ulong expectedEpoch, Hash256 expectedBuildManifestDigest, NativeProtocolReadContext context,
            out NativeRequest request, out string failure) {
            request = null;
            if (context == null) return Fail("Read context is required.", out failure);
            if (!context.TryEnterOperation(out var operation))
                return Fail("Protocol context is already in use.", out failure);
            using (operation) {
                if (context.IsCanceledOrExpired(out failure)) return false;
                return TryDecodeHelloCore(frames, expectedNonce, expectedEpoch, expectedBuildManifestDigest,
                    context, out request, out failure);
            }
        }

        /// <summary>
        /// Reply counterpart of the context-free Encode: direction 1, body from
        /// NativeProcessBodyCodec.EncodeReply, and no budget or deadline polling.
        /// </summary>
        public static IReadOnlyList<byte[]> EncodeReply(NativeReply reply) {
            if (reply == null) throw new ArgumentNullException(nameof(reply));
            // Compatibility overload without an adversarial-decoder context.  Use the context-aware
            // overload at every untrusted/transport boundary so frames, logical bytes, deadlines and
            // graph work are charged against one shared budget before this low-level copy proceeds.
            var body = EncodeReplyBody(reply);
            return EncodeFrames(1, (byte)reply.Kind, reply.SessionDigest, reply.Epoch,
                reply.RequestSequence, reply.TransactionSequence, body);
        }

        /// <summary>
        /// Same measure, reserve, encode and frame order as the context-aware Encode, with
        /// direction 1 and the reply codec.
        /// </summary>
        public static IReadOnlyList<byte[]> EncodeReply(NativeReply reply, NativeProtocolReadContext context) {
            if (reply == null) throw new ArgumentNullException(nameof(reply));
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (!context.TryEnterOperation(out var operation))
                throw new InvalidOperationException("Protocol context is already in use.");
            using (operation) {
                CheckActive(context);
                int required = NativeProcessBodyCodec.MeasureReply(reply);
                CheckActive(context);
                if (!context.TryReserveLogicalBytes(required, out var bodyLease))
                    throw new InvalidOperationException("Logical encoding body budget is unavailable.");
                using (bodyLease) {
                    CheckActive(context);
                    var body = NativeProcessBodyCodec.EncodeReply(reply, required);
                    context.RecordLogicalAllocation();
                    CheckActive(context);
                    var frames = EncodeFrames(1, (byte)reply.Kind, reply.SessionDigest, reply.Epoch,
                        reply.RequestSequence, reply.TransactionSequence, body, context);
                    CheckActive(context);
                    return frames;
                }
            }
        }

        /// <summary>
        /// Decodes a reply with a fresh DefaultContext and passes no decoded storage to the codec.
        /// </summary>
        public static bool TryDecodeReply(IReadOnlyList<byte[]> frames, NativeSessionIdentity expected,
            NativeRequest originalRequest, out NativeReply reply, out string failure) {
            return TryDecodeReplyCore(frames, expected, originalRequest, DefaultContext(), out reply, out failure);
        }

        /// <summary>
        /// Validates a reply against the request it answers. The original request must belong to
        /// the expected session, and its kind must have a mapped reply kind. The frames must carry
        /// direction 1, the expected session and epoch, and the original request and transaction
        /// sequences. A reply may carry the mapped kind or the generic Rejected or Unavailable
        /// kinds; any other kind fails.
        /// </summary>
        static bool TryDecodeReplyCore(IReadOnlyList<byte[]> frames, NativeSessionIdentity expected,
            NativeRequest originalRequest, NativeProtocolReadContext context, out NativeReply reply,
            out string failure, NativeDecodedStorage storage = null) {
            reply = null;
            if (expected == null) return Fail("Expected session identity is required.", out failure);
            if (originalRequest == null) return Fail("Original request is required to validate a reply.", out failure);
            // Checked before any frame is read, so a request from another session or epoch cannot
            // set the expectations used for the reply.
            if (originalRequest.SessionDigest != expected.SessionDigest || originalRequest.Epoch != expected.Epoch)
                return Fail("Original request does not belong to the expected session.", out failure);
            // A request kind with no mapping in TryExpectedReplyKind cannot be answered, so
            // decoding stops before any frame is read.
            if (!TryExpectedReplyKind(originalRequest.Kind, out var expectedKind))
                return Fail("Original request kind is unsupported.", out failure);
            Header header; byte[] body;
            if (!TryReadLogicalBody(frames, 1, expected.SessionDigest, expected.Epoch,
                    originalRequest.RequestSequence, originalRequest.TransactionSequence, (byte)expectedKind,
                    context, true, out header, out body, out var reservation, out failure)) return false;
            // The reservation from TryReadLogicalBody stays held until the typed body is built,
            // and this using releases it on every return path.
            using (reservation) {
                if (context.IsCanceledOrExpired(out failure)) return false;
                var kind = (NativeReplyKind)header.Kind;
                // Already enforced while the frames were read; checked again because the cast
                // comes from a raw header byte.
                if (!Enum.IsDefined(typeof(NativeReplyKind), kind)) return Fail("Unknown reply kind.", out failure);
                NativeReply decodedReply;
                try {
                    // Body decoding runs inside a stable decode scope tied to the context's
                    // storage budget; a return from inside the scope still disposes it.
                    using (var decodeScope = NativeStableDecodeScope.Enter(context.StorageBudget, context)) {
                        // Repeats the kind rule from TryReadLogicalBody: the mapped kind, Rejected
                        // or Unavailable.
                        if (kind != expectedKind && kind != NativeReplyKind.Rejected && kind != NativeReplyKind.Unavailable)
                            return Fail("Reply kind does not match the original request kind.", out failure);
                        // The codec receives the expected identity, the original request and the
                        // header's transaction sequence, plus optional storage that only
                        // TryDecodeReplyOwned supplies.
                        var bodyValue = NativeProcessBodyCodec.DecodeReply(kind, body, expected, originalRequest, header.TransactionSequence, storage);
                        // Rejects a body whose decoded type does not belong to the header kind.
                        if (!NativeProcessBodies.MatchesReply(kind, bodyValue))
                            return Fail("Reply kind and decoded typed body do not match.", out failure);
                        if (context.IsCanceledOrExpired(out failure)) return false;
                        decodedReply = new NativeReply(kind, header.Session, header.Epoch, header.RequestSequence,
                            header.TransactionSequence, bodyValue);
                    }
                } catch (Exception ex) when (IsProtocolException(ex)) {
                    return Fail("Reply body is malformed: " + ex.Message, out failure);
                }
                // Checked once more after the scope is disposed, so a late expiry still returns
                // false with no reply.
                if (context.IsCanceledOrExpired(out failure)) return false;
                reply = decodedReply; failure = null; return true;
            }
        }

        /// <summary>
        /// Context overload; the operation is held across the whole reply decode.
        /// </summary>
        public static bool TryDecodeReply(IReadOnlyList<byte[]> frames, NativeSessionIdentity expected,
            NativeRequest originalRequest, NativeProtocolReadContext context, out NativeReply reply, out string failure) {
            reply = null;
            if (context == null) return Fail("Read context is required.", out failure);
            if (!context.TryEnterOperation(out var operation))
                return Fail("Protocol context is already in use.", out failure);
            using (operation) {
                if (context.IsCanceledOrExpired(out failure)) return false;
                return TryDecodeReplyCore(frames, expected, originalRequest, context, out reply, out failure);
            }
        }

        /// <summary>
        /// Like TryDecodeReply, but backs the decoded body with NativeDecodedStorage tied to the
        /// context and returns both together in a NativeDecodedReply.
        /// </summary>
        public static bool TryDecodeReplyOwned(IReadOnlyList<byte[]> frames, NativeSessionIdentity expected,
            NativeRequest originalRequest, NativeProtocolReadContext context,
            out NativeDecodedReply reply, out string failure) {
            reply = null;
            if (context == null) return Fail("Read context is required.", out failure);
            if (!context.TryEnterOperation(out var operation))
                return Fail("Protocol context is already in use.", out failure);
            using (operation) {
                // Starts null, so the finally disposes the storage on a false return or an
                // exception and does nothing once the reply has taken it.
                NativeDecodedStorage storage = null;
                try {
                    storage = new NativeDecodedStorage(context);
                    if (!TryDecodeReplyCore(frames, expected, originalRequest, context, out var decoded,
                            out failure, storage)) return false;
                    reply = new NativeDecodedReply(decoded, storage);
                    // Ownership of the decoded storage passes to the returned reply.
                    storage = null;
                    return true;
                } finally { storage?.Dispose(); }
            }
        }

        /// <summary>
        /// Request decode after the context is claimed: frames are read with direction 0 and no
        /// kind pin, so any defined request kind is accepted, and the body is then decoded for the
        /// header's kind.
        /// </summary>
        static bool TryDecodeCore(IReadOnlyList<byte[]> frames, NativeSessionIdentity expected,
            ulong? expectedRequestSequence, ulong? expectedTransactionSequence,
            NativeProtocolReadContext context, out NativeRequest request, out string failure) {
            request = null;
            if (expected == null) return Fail("Expected session identity is required.", out failure);
            Header first; byte[] body;
            if (!TryReadLogicalBody(frames, 0, expected.SessionDigest, expected.Epoch,
                    expectedRequestSequence, expectedTransactionSequence, null, context, false, out first, out body,
                    out var reservation, out failure)) return false;
            // Disposing the reservation releases the logical body budget once the typed request is
            // built or decoding fails.
            using (reservation) {
                if (context.IsCanceledOrExpired(out failure)) return false;
                if (!TryDecodeRequestBody(first, body, expected, out var decodedRequest, out failure)) return false;
                if (context.IsCanceledOrExpired(out failure)) return false;
                request = decodedRequest; return true;
            }
        }

        /// <summary>
        /// Turns a reassembled body into a NativeRequest. The header supplies the kind, session,
        /// epoch and both sequences, and only the protocol exceptions listed in IsProtocolException
        /// are turned into a failure.
        /// </summary>
        static bool TryDecodeRequestBody(Header header, byte[] body, NativeSessionIdentity expected, out NativeRequest request, out string failure) {
            request = null;
            var kind = (NativeRequestKind)header.Kind;
            if (!Enum.IsDefined(typeof(NativeRequestKind), kind))
                return Fail("Unknown request kind.", out failure);
            try {
                var value = NativeProcessBodyCodec.DecodeRequest(kind, body, expected);
                request = new NativeRequest(kind, header.Session, header.Epoch,
                    header.RequestSequence, header.TransactionSequence, value); failure = null; return true;
            } catch (Exception ex) when (IsProtocolException(ex)) {
                return Fail("Request body is malformed: " + ex.Message, out failure);
            }
        }

        /// <summary>
        /// Two-pass reader shared by all decoders. The first pass parses each header from a pooled
        /// copy, checks order, checks consistency with fragment 0 and, on fragment 0, the
        /// expectations, and sums the payload sizes, with no body allocated yet. Only when the
        /// totals match is the logical size reserved and the body allocated; the second pass
        /// re-parses each frame, requires an identical header and copies its payload. On success
        /// the reservation moves to bodyReservation, and the caller must dispose it.
        /// </summary>
        static bool TryReadLogicalBody(IReadOnlyList<byte[]> frames, byte direction,
            Hash256? expectedSession, ulong? expectedEpoch,
            ulong? expectedRequestSequence, ulong? expectedTransactionSequence, byte? expectedKind,
            NativeProtocolReadContext context, bool allowGenericReply,
            out Header first, out byte[] body, out IDisposable bodyReservation, out string failure) {
            first = default(Header); body = null; bodyReservation = null; failure = null;
            if (frames == null) return Fail("Frame list is null.", out failure);
            if (context == null) return Fail("Read context is required.", out failure);
            if (context.IsCanceledOrExpired(out failure)) return false;
            // An empty list, or one with more than MaxFragments entries, fails before any header
            // is read.
            if (frames.Count <= 0 || frames.Count > MaxFragments) return Fail("Frame count is outside the protocol bound.", out failure);
            long total = 0;
            // Holds references to the caller's arrays, not copies; the second pass reads them
            // again, which is why headers are compared across the two passes.
            var copies = new byte[frames.Count][];
            var headers = new Header[frames.Count];
            ulong payload = 0; Header leading = default(Header); byte[] pooled = null; IDisposable physicalReservation = null;
            try {
                for (int fragment = 0; fragment < frames.Count; fragment++) {
                    if (context.IsCanceledOrExpired(out failure)) return false;
                    var frame = frames[fragment];
                    // Each frame must hold a full header and at most one payload: between 120 and
                    // 65536 bytes.
                    if (frame == null || frame.Length < HeaderBytes || frame.Length > HeaderBytes + MaxPayloadBytes) return Fail("Physical frame length is invalid.", out failure);
                    total = checked(total + frame.Length);
                    // Bound the aggregate: maximum logical body plus one header per admissible fragment.
                    if (total > 67108864L + (long)MaxFragments * HeaderBytes) return Fail("Aggregate physical frame bytes exceed the bounded limit.", out failure);
                    // One pooled buffer of full-frame size is rented once and reused for every
                    // parse; it may be larger than requested, so only the first frame.Length bytes
                    // are meaningful.
                    pooled = pooled ?? ArrayPool<byte>.Shared.Rent(HeaderBytes + MaxPayloadBytes);
                    Buffer.BlockCopy(frame, 0, pooled, 0, frame.Length);
                    // Headers are parsed from the pooled copy, so every value checked comes from
                    // one snapshot of the frame's bytes.
                    if (!TryParseHeader(pooled, frame.Length, out var header, out failure)) return false;
                    if (fragment == 0) leading = header;
                    // Fragments must arrive in order: each index equals its list position, and
                    // every header's count equals the list size. For three frames, the indexes
                    // must be 0, 1 and 2, each with count 3.
                    if (header.Direction != direction || header.FragmentIndex != (uint)fragment ||
                        header.FragmentCount != (uint)frames.Count) return Fail("Frame direction or ordered fragment coordinates are invalid.", out failure);
                    // For fragment 0 this compares the header with itself; later fragments must
                    // repeat every shared field of fragment 0, leaving only the index and payload
                    // length free.
                    if (header.Session != leading.Session || header.Epoch != leading.Epoch ||
                        header.RequestSequence != leading.RequestSequence ||
                        header.TransactionSequence != leading.TransactionSequence ||
                        header.Kind != leading.Kind || header.LogicalBytes != leading.LogicalBytes ||
                        header.FragmentCount != leading.FragmentCount || header.BodyHash != leading.BodyHash)
                        return Fail("Fragment metadata is inconsistent.", out failure);
                    // Checked running sum of payload lengths, compared afterwards with
                    // LogicalBytes.
                    payload = checked(payload + header.FragmentBytes);
                    headers[fragment] = header; copies[fragment] = frame;
                    // Expectations are checked once, on fragment 0; the consistency check above
                    // carries them to every other fragment.
                    if (fragment == 0) {
                        if (direction == 0 && !Enum.IsDefined(typeof(NativeRequestKind), header.Kind))
                            return Fail("Unknown request kind.", out failure);
                        if (direction == 1 && !Enum.IsDefined(typeof(NativeReplyKind), header.Kind))
                            return Fail("Unknown reply kind.", out failure);
                        if (expectedSession.HasValue && header.Session != expectedSession.Value)
                            return Fail("Session digest does not match the expected session.", out failure);
                        if (expectedEpoch.HasValue && header.Epoch != expectedEpoch.Value)
                            return Fail("Session epoch does not match the expected session.", out failure);
                        if (expectedRequestSequence.HasValue && header.RequestSequence != expectedRequestSequence.Value)
                            return Fail("Request sequence does not match the expected request.", out failure);
                        if (expectedTransactionSequence.HasValue && header.TransactionSequence != expectedTransactionSequence.Value)
                            return Fail("Transaction sequence does not match the expected request.", out failure);
                        // A kind mismatch is allowed only on replies that permit generic answers,
                        // and then only for Unavailable or Rejected.
                        if (expectedKind.HasValue && header.Kind != expectedKind.Value) {
                            if (!allowGenericReply || direction != 1) return Fail("Message kind does not match the expected operation.", out failure);
                            var generic = header.Kind;
                            if (generic != (byte)NativeReplyKind.Unavailable &&
                                generic != (byte)NativeReplyKind.Rejected)
                                return Fail("Message kind does not match the expected operation.", out failure);
                        }
                    }
                }
                first = leading;
                // The payload sum must equal the declared logical size exactly. Example:
                // LogicalBytes 100000 over two frames needs payloads that add up to 100000, such
                // as 65416 and 34584.
                if (first.LogicalBytes == 0 || first.LogicalBytes > 67108864 || payload != first.LogicalBytes)
                    return Fail("Logical body length is invalid.", out failure);
                if (direction == 0 && !Enum.IsDefined(typeof(NativeRequestKind), first.Kind))
                    return Fail("Unknown request kind.", out failure);
                if (direction == 1 && !Enum.IsDefined(typeof(NativeReplyKind), first.Kind))
                    return Fail("Unknown reply kind.", out failure);
                // The body size is reserved only now, after every header has passed, so a rejected
                // list never holds budget.
                if (!context.TryReserveLogicalBytes((int)first.LogicalBytes, out physicalReservation))
                    return Fail("Logical body budget is unavailable.", out failure);
                if (context.IsCanceledOrExpired(out failure)) return false;
                body = new byte[(int)first.LogicalBytes];
                context.RecordLogicalAllocation();
                // On every failure after allocation, body is reset to null, so the out parameter
                // never carries a partial body.
                if (context.IsCanceledOrExpired(out failure)) { body = null; return false; }
                int offset = 0;
                for (int fragment = 0; fragment < copies.Length; fragment++) {
                    if (context.IsCanceledOrExpired(out failure)) { body = null; return false; }
                    var frame = copies[fragment];
                    // Second pass: the frame is copied into the pooled buffer again and its header
                    // re-parsed. If it no longer parses, or differs from the first pass in any
                    // field, the read fails and the body is discarded.
                    Buffer.BlockCopy(frame, 0, pooled, 0, frame.Length);
                    if (!TryParseHeader(pooled, frame.Length, out var currentHeader, out failure) || !HeadersEqual(headers[fragment], currentHeader)) {
                        body = null; if (failure == null) failure = "Frame changed after preflight."; return false;
                    }
                    // The length comes from the first-pass header, which matches the current one,
                    // so the offsets advance exactly as the sum checked above.
                    int length = (int)headers[fragment].FragmentBytes;
                    // The payload is taken from the pooled snapshot just validated, not from the
                    // caller's array.
                    Buffer.BlockCopy(pooled, HeaderBytes, body, offset, length);
                    offset = checked(offset + length);
                }
                if (context.IsCanceledOrExpired(out failure)) { body = null; return false; }
                // Fails unless the SHA-256 of the whole reassembled body equals BodyHash from the
                // envelope, so any payload byte that differs from the hashed body is caught here.
                if (Hash256.Compute(body) != first.BodyHash) {
                    body = null; return Fail("Logical body SHA-256 does not match the frame envelope.", out failure);
                }
                if (context.IsCanceledOrExpired(out failure)) { body = null; return false; }
                // Ownership hand-off: clearing physicalReservation stops the finally from
                // releasing the budget that the caller now holds.
                bodyReservation = physicalReservation;
                physicalReservation = null; return true;
            } catch (Exception ex) when (ex is OverflowException || ex is ArgumentException ||
                                       ex is IndexOutOfRangeException || ex is InvalidOperationException) {
                body = null; return Fail("Frame validation failed bounded checks: " + ex.GetType().Name, out failure);
            } finally {
                // Releases the reservation on any failure path after it was taken, and returns the
                // pooled buffer to the shared pool.
                physicalReservation?.Dispose();
                if (pooled != null) ArrayPool<byte>.Shared.Return(pooled, false);
            }
        }

        /// <summary>
        /// Parses a little-endian header from the start of frame: magic at 0, version at 4,
        /// direction at 6, kind at 7, flags at 8, header length at 12, session at 16, epoch at 48,
        /// request sequence at 56, transaction sequence at 64, fragment index at 72, count at 76,
        /// logical bytes at 80, fragment bytes at 84, body hash at 88. The check uses frameLength
        /// rather than the array length because the array may be a larger pooled buffer.
        /// </summary>
        static bool TryParseHeader(byte[] frame, int frameLength, out Header header, out string failure) {
            header = default(Header); failure = null;
            if (ReadUInt32(frame, 0) != Magic || ReadUInt16(frame, 4) != Version)
                return Fail("Frame magic or protocol version is invalid.", out failure);
            header.Direction = frame[6]; header.Kind = frame[7];
            // Direction must be 0 or 1, the flags must be zero and the header-length field must be
            // 120.
            if (header.Direction > 1 || ReadUInt32(frame, 8) != 0 || ReadUInt32(frame, 12) != HeaderBytes)
                return Fail("Frame direction, flags or header length is invalid.", out failure);
            header.Session = Hash256.FromBytes(Slice(frame, 16, 32));
            header.Epoch = ReadUInt64(frame, 48);
            header.RequestSequence = ReadUInt64(frame, 56);
            header.TransactionSequence = ReadUInt64(frame, 64);
            header.FragmentIndex = ReadUInt32(frame, 72);
            header.FragmentCount = ReadUInt32(frame, 76);
            header.LogicalBytes = ReadUInt32(frame, 80);
            header.FragmentBytes = ReadUInt32(frame, 84);
            header.BodyHash = Hash256.FromBytes(Slice(frame, 88, 32));
            // The session digest, epoch and request sequence must be nonzero; the transaction
            // sequence is not checked and may be zero, as the Hello path expects.
            if (header.Session.IsZero || header.Epoch == 0 || header.RequestSequence == 0)
                return Fail("Frame identity or request sequence is invalid.", out failure);
            // The index must lie inside the declared count, and the count must be between 1 and
            // 2048.
            if (header.FragmentCount == 0 || header.FragmentCount > MaxFragments ||
                header.FragmentIndex >= header.FragmentCount)
                return Fail("Fragment index or count is invalid.", out failure);
            // FragmentBytes must equal the bytes actually present after the header: a 34704-byte
            // frame must declare 34584.
            if (header.LogicalBytes == 0 || header.LogicalBytes > 67108864 ||
                header.FragmentBytes == 0 || header.FragmentBytes > MaxPayloadBytes ||
                header.FragmentBytes != frameLength - HeaderBytes)
                return Fail("Fragment or logical body length is invalid.", out failure);
            failure = null; return true;
        }

        /// <summary>
        /// Context-free framing used by the compatibility encoders; it passes a null context, so no
        /// checks run between frames.
        /// </summary>
        static IReadOnlyList<byte[]> EncodeFrames(byte direction, byte kind, Hash256 session,
            ulong epoch, ulong requestSequence, ulong transactionSequence, byte[] body) {
            return EncodeFrames(direction, kind, session, epoch, requestSequence, transactionSequence, body, null);
        }

        /// <summary>
        /// Cuts the body into ceil(length / 65416) frames. Example: 100000 bytes gives (100000 +
        /// 65415) / 65416 = 2 frames, with payloads of 65416 and 34584 and frame sizes of 65536 and
        /// 34704. Every frame gets the same header except for the index and payload length, and the
        /// hash is computed once over the whole body.
        /// </summary>
        static IReadOnlyList<byte[]> EncodeFrames(byte direction, byte kind, Hash256 session, ulong epoch,
            ulong requestSequence, ulong transactionSequence, byte[] body, NativeProtocolReadContext context) {
            // Refuses an empty body or one over 67108864 bytes, the same limits the reader
            // enforces on LogicalBytes.
            if (body == null || body.Length == 0 || body.Length > 67108864)
                throw new InvalidDataException("Logical protocol body length is outside the allowed range.");
            int count = checked((body.Length + MaxPayloadBytes - 1) / MaxPayloadBytes);
            // Cannot trip within the size check above, since 67108864 bytes need only 1026 frames.
            if (count > MaxFragments) throw new InvalidDataException("Logical body requires too many fragments.");
            var bodyHash = Hash256.Compute(body); var frames = new byte[count][];
            for (int i = 0, offset = 0; i < count; i++) {
                // Polled before each frame, so a long body stops at a frame boundary on cancel or
                // expiry.
                if (context != null) CheckActive(context);
                int length = Math.Min(MaxPayloadBytes, body.Length - offset);
                var frame = new byte[HeaderBytes + length];
                WriteUInt32(frame, 0, Magic); WriteUInt16(frame, 4, Version);
                frame[6] = direction; frame[7] = kind; WriteUInt32(frame, 8, 0);
                WriteUInt32(frame, 12, HeaderBytes);
                Buffer.BlockCopy(session.ToByteArray(), 0, frame, 16, 32);
                WriteUInt64(frame, 48, epoch); WriteUInt64(frame, 56, requestSequence);
                WriteUInt64(frame, 64, transactionSequence);
                WriteUInt32(frame, 72, (uint)i); WriteUInt32(frame, 76, (uint)count);
                WriteUInt32(frame, 80, (uint)body.Length); WriteUInt32(frame, 84, (uint)length);
                Buffer.BlockCopy(bodyHash.ToByteArray(), 0, frame, 88, 32);
                Buffer.BlockCopy(body, offset, frame, HeaderBytes, length);
                frames[i] = frame; offset = checked(offset + length);
            }
            return new ReadOnlyCollection<byte[]>(frames);
        }

        /// <summary>
        /// Built fresh on each call, with a 120-second deadline and no cancellation, so each
        /// default-context decode gets its own context.
        /// </summary>
        static NativeProtocolReadContext DefaultContext() {
            return new NativeProtocolReadContext(
                new NativeDeadline(TimeSpan.FromSeconds(120d)), System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Turns the context's cancel or deadline state into an OperationCanceledException that
        /// carries the failure text and the context's token; the encoders use it because they throw
        /// rather than return false.
        /// </summary>
        static void CheckActive(NativeProtocolReadContext context) {
            if (context.IsCanceledOrExpired(out var failure))
                throw new OperationCanceledException(failure, context.CancellationToken);
        }

        /// <summary>
        /// Equality over all eleven header fields, used to catch a frame whose header changed
        /// between the two read passes.
        /// </summary>
        static bool HeadersEqual(Header a, Header b) {
            return a.Direction == b.Direction && a.Kind == b.Kind && a.Session == b.Session &&
                a.Epoch == b.Epoch && a.RequestSequence == b.RequestSequence &&
                a.TransactionSequence == b.TransactionSequence && a.FragmentIndex == b.FragmentIndex &&
                a.FragmentCount == b.FragmentCount && a.LogicalBytes == b.LogicalBytes &&
                a.FragmentBytes == b.FragmentBytes && a.BodyHash == b.BodyHash;
        }

        static byte[] EncodeRequestBody(NativeRequest request) {
            return NativeProcessBodyCodec.EncodeRequest(request);
        }

        static byte[] EncodeReplyBody(NativeReply reply) {
            return NativeProcessBodyCodec.EncodeReply(reply);
        }

        /// <summary>
        /// Copies out a fixed range so that Hash256.FromBytes gets an array of exactly that length.
        /// </summary>
        static byte[] Slice(byte[] source, int offset, int length) {
            var value = new byte[length]; Buffer.BlockCopy(source, offset, value, 0, length); return value;
        }
        /// <summary>
        /// Little-endian readers that do not depend on machine byte order; ReadUInt64 joins two
        /// 32-bit halves, low half first.
        /// </summary>
        static uint ReadUInt32(byte[] b, int o) { return (uint)b[o] | (uint)b[o + 1] << 8 | (uint)b[o + 2] << 16 | (uint)b[o + 3] << 24; }
        static ushort ReadUInt16(byte[] b, int o) { return (ushort)(b[o] | b[o + 1] << 8); }
        static ulong ReadUInt64(byte[] b, int o) { return (ulong)ReadUInt32(b, o) | ((ulong)ReadUInt32(b, o + 4) << 32); }
        /// <summary>
        /// The writers emit the least significant byte first, matching the readers above.
        /// </summary>
        static void WriteUInt32(byte[] b, int o, uint v) { for (int i = 0; i < 4; i++) b[o + i] = unchecked((byte)(v >> (8 * i))); }
        static void WriteUInt16(byte[] b, int o, ushort v) { for (int i = 0; i < 2; i++) b[o + i] = unchecked((byte)(v >> (8 * i))); }
        static void WriteUInt64(byte[] b, int o, ulong v) { for (int i = 0; i < 8; i++) b[o + i] = unchecked((byte)(v >> (8 * i))); }
        /// <summary>
        /// Sets the failure text and returns false, so each check can be written as a single return
        /// statement.
        /// </summary>
        static bool Fail(string message, out string failure) { failure = message; return false; }
        /// <summary>
        /// Maps each request kind to the reply kind a successful answer must carry; an unmapped
        /// kind returns false, and TryDecodeReplyCore then refuses to validate the reply.
        /// </summary>
        static bool TryExpectedReplyKind(NativeRequestKind request, out NativeReplyKind reply) {
            switch (request) {
                case NativeRequestKind.Hello: reply = NativeReplyKind.Hello; return true;
                case NativeRequestKind.Prepare: reply = NativeReplyKind.Prepared; return true;
                case NativeRequestKind.Capture: reply = NativeReplyKind.Captured; return true;
                case NativeRequestKind.BeginMutation: reply = NativeReplyKind.MutationReady; return true;
                case NativeRequestKind.BeginPreparedMutation:
                    reply = NativeReplyKind.PreflightReady; return true;
                // Typed and catalog-backed writes share the same visible reply kind.
                case NativeRequestKind.Apply: reply = NativeReplyKind.Applied; return true;
                case NativeRequestKind.ApplyWrites: reply = NativeReplyKind.Applied; return true;
                case NativeRequestKind.Seal: reply = NativeReplyKind.Sealed; return true;
                case NativeRequestKind.Accept: reply = NativeReplyKind.Accepted; return true;
                case NativeRequestKind.Rollback: reply = NativeReplyKind.RolledBack; return true;
                case NativeRequestKind.Quarantine: reply = NativeReplyKind.Quarantined; return true;
                case NativeRequestKind.Shutdown: reply = NativeReplyKind.Shutdown; return true;
                default: reply = default(NativeReplyKind); return false;
            }
        }
        /// <summary>
        /// Exception types treated as malformed input during body decoding; any other exception,
        /// including OperationCanceledException, escapes to the caller.
        /// </summary>
        static bool IsProtocolException(Exception ex) { return ex is InvalidDataException || ex is EndOfStreamException || ex is ArgumentException || ex is OverflowException || ex is System.Text.DecoderFallbackException || ex is NotSupportedException; }
    }
}
