/*
 * Encodes and decodes the byte bodies of requests and replies exchanged with a native process,
 * with one fixed field layout per request or reply kind. Encoding goes through
 * NativeProcessCanonical's Writer via Build, BuildExact and Measure. Decoding goes through the
 * private Reader, which checks counts and lengths against the bytes left and calls End to reject
 * trailing bytes. Reply decoding also takes the originating request and session identity, and
 * checks the reply against what the request committed to: coordinate order, payload hashes, owner
 * stamps and recomputed digests. Malformed or mismatched input throws InvalidDataException through
 * Bad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    internal static class NativeProcessBodyCodec
    {
        /// <summary>
        /// Strict UTF-8 without a byte order mark. Because throwOnInvalidBytes is true, malformed
        /// text makes decoding throw DecoderFallbackException, which Reader.Text turns into
        /// InvalidDataException. BinaryReader also uses this encoding.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Writes the kind byte, the target row count, then a coordinate and payload hash per row.
        /// Snapshot intents then write one payload and desired hash per snapshot target with no
        /// count of their own. ReadIntent reads exactly one per target row, so SnapshotTargets must
        /// line up one-to-one with Targets. Other intents write a write count followed by the same
        /// per-write layout that ApplyWrites uses.
        /// </summary>
        internal static void WriteIntent(NativeProcessCanonical.Writer w, NativeMutationIntent intent)
        {
            w.Byte((byte)intent.Kind); w.Int32(intent.Targets.Count);
            foreach (NativeChunkHash row in intent.Targets) { w.Coord(row.Coordinate); w.Hash(row.PayloadHash); }
            if (intent.Kind == NativeMutationIntentKind.Snapshot) foreach (NativeMutationTarget t in intent.SnapshotTargets) { w.Bytes(t.DesiredPayloadOwned); w.Hash(t.DesiredPayloadHash); }
            else { w.Int32(intent.Writes.Count); foreach (NativeStableVoxelWrite write in intent.Writes) { w.Coord(write.Address.Chunk); w.Int32(write.Address.LocalIndex); w.Bool(write.ContentKey.IsValid); if (write.ContentKey.IsValid) w.String(write.ContentKey.Value); } }
        }
        /// <summary>
        /// Mirrors WriteIntent field by field. It requires target rows in strictly ascending
        /// coordinate order and stable writes in strictly ascending address order.
        /// </summary>
        private static NativeMutationIntent ReadIntent(Reader r)
        {
            NativeMutationIntentKind kind = r.Enum<NativeMutationIntentKind>();
            // A count must be at most 256, and each row needs at least 44 bytes: a 12-byte
            // coordinate plus a 32-byte hash. With 400 bytes left, 400/44 = 9, so a count of 10 is
            // rejected before any array is allocated.
            int n = r.Count(256, 32 + 12);
            NativeChunkHash[] rows = new NativeChunkHash[n]; ChunkCoord previousCoordinate = default;
            // StrictOrder skips the comparison at index 0, so the default starting coordinate
            // never rejects the first row. It still runs the bounds check on every row.
            for (int i = 0; i < n; i++) { ChunkCoord c = r.Coord(); StrictOrder(previousCoordinate, c, i); previousCoordinate = c; rows[i] = new NativeChunkHash(c, r.Hash()); }
            // Snapshot target i reuses coordinate and hash from row i, then reads a payload of at
            // most 67108864 bytes and its desired hash. C# evaluates constructor arguments left to
            // right, so the reads happen in wire order.
            if (kind == NativeMutationIntentKind.Snapshot) { NativeMutationTarget[] targets = new NativeMutationTarget[n]; for (int i = 0; i < n; i++) { byte[] p = r.Bytes(67108864); targets[i] = new NativeMutationTarget(rows[i].Coordinate, rows[i].PayloadHash, p, r.Hash()); } return NativeMutationIntent.ForSnapshots(targets); }
            // Each write takes at least 17 bytes: a 12-byte chunk coordinate, a 4-byte local index
            // and a 1-byte key-present flag. At most 1048576 writes are accepted.
            int writeCount = r.Count(1048576, 12 + 4 + 1);
            NativeStableVoxelWrite[] writes = new NativeStableVoxelWrite[writeCount]; var previousAddress = default(VoxelAddress);
            for (int i = 0; i < writeCount; i++)
            {
                VoxelAddress address = new VoxelAddress(r.Coord(), r.Int32());
                // Any address not strictly greater than the previous one under CompareAddresses is
                // rejected. This makes duplicates impossible and fixes a single order for the
                // writes.
                if (i > 0 && NativeApplyWritesBody.CompareAddresses(previousAddress, address) >= 0)
                    throw Bad("Preflight writes must be strictly ordered.");
                previousAddress = address;
                // A flag of zero yields the default ContentKey without reading a key. A flag of
                // one reads a canonical key through Reader.Key.
                writes[i] = new NativeStableVoxelWrite(address, r.Bool() ? r.Key() : default);
            }
            return NativeMutationIntent.ForWrites(rows, writes);
        }
        /// <summary>
        /// Decodes a PreflightReady reply only against a BeginPreparedMutation request. The before
        /// and proposed image lists must each match the intent's target coordinates exactly and in
        /// order. The intent then checks the proposed images, and the reservation digest is
        /// recomputed from the identity, both sequence numbers, the intent, the owner and both
        /// image sets. It must equal the transmitted digest.
        /// </summary>
        private static NativeMutationPreflightReplyBody ReadPreflightReady(Reader r, NativeSessionIdentity identity, NativeRequest request)
        {
            var bodyRequest = request.Body as NativeBeginPreparedMutationBody;
            if (bodyRequest == null) throw Bad("Preflight reply requires its exact intent request.");
            // The expected inventory keeps the target row order, which decoding already required
            // to be strictly ascending.
            ChunkCoord[] coordinates = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(bodyRequest.Intent.Targets, row => row.Coordinate));
            NativeChunkImage[] before = ReadImages(r, coordinates);
            NativeChunkImage[] proposed = ReadImages(r, coordinates);
            NativeOwnerStamp owner = ReadOwner(r);
            Hash256 reservation = r.Hash();
            bodyRequest.Intent.RequireProposed(before, proposed, owner);
            if (reservation != NativePreflightDigest.ComputeReservationDigest(identity, request.TransactionSequence, request.RequestSequence, bodyRequest.Intent, owner, before, proposed)) throw Bad("Native preflight reservation digest mismatch.");
            return new NativeMutationPreflightReplyBody(before, proposed, owner, reservation);
        }

        /// <summary>
        /// All three entry points run the same WriteRequest layout, so a measured size and the
        /// encoded bytes come from one field sequence. BuildExact receives the expected length up
        /// front.
        /// </summary>
        internal static byte[] EncodeRequest(NativeRequest request) => NativeProcessCanonical.Build(w => WriteRequest(w, request));
        internal static byte[] EncodeRequest(NativeRequest value, int length) => NativeProcessCanonical.BuildExact(length, w => WriteRequest(w, value));
        internal static int MeasureRequest(NativeRequest request) => NativeProcessCanonical.Measure(w => WriteRequest(w, request));
        /// <summary>
        /// Casts the body to the type that belongs to request.Kind. A body of the wrong type throws
        /// InvalidCastException before any bytes are written.
        /// </summary>
        private static void WriteRequest(NativeProcessCanonical.Writer w, NativeRequest request)
        {
            switch (request.Kind)
            {
                case NativeRequestKind.Hello:
                    // Hello sends the identity's canonical bytes with no length prefix.
                    // DecodeRequest hands the whole body to TryDecodeCanonical.
                    w.RawBytes(((NativeHelloBody)request.Body).Identity.CanonicalBytesOwned); break;
                case NativeRequestKind.Prepare:
                    ((NativePrepareRequest)request.Body).WriteCanonical(w); break;
                case NativeRequestKind.Capture:
                    WriteCoordinates(w, ((NativeCaptureBody)request.Body).Coordinates); break;
                case NativeRequestKind.BeginPreparedMutation:
                    WriteIntent(w, ((NativeBeginPreparedMutationBody)request.Body).Intent); break;
                case NativeRequestKind.BeginMutation:
                    // Same row layout as intent targets, but without a kind byte in front.
                    var begin = (NativeBeginMutationBody)request.Body; w.Int32(begin.Targets.Count); foreach (NativeChunkHash h in begin.Targets) { w.Coord(h.Coordinate); w.Hash(h.PayloadHash); } break;
                case NativeRequestKind.Apply:
                    // Per target: coordinate, expected before-hash, length-prefixed desired
                    // payload, desired hash. The expected owner stamp follows the last target.
                    var apply = (NativeApplyBody)request.Body; w.Int32(apply.Targets.Count); foreach (NativeMutationTarget t in apply.Targets) { w.Coord(t.Coordinate); w.Hash(t.ExpectedBeforePayloadHash); w.Bytes(t.DesiredPayloadOwned); w.Hash(t.DesiredPayloadHash); } WriteOwner(w, apply.ExpectedOwnerStamp); break;
                case NativeRequestKind.Seal:
                    // Writes the before and after payload-set digests, the notification
                    // coordinates and the owner, in the order DecodeRequest reads them.
                    var seal = (NativeSealBody)request.Body; w.Hash(seal.ExpectedBeforePayloadSetDigest); w.Hash(seal.ExpectedAfterPayloadSetDigest); WriteCoordinates(w, seal.ExpectedNotificationCoordinates); WriteOwner(w, seal.ExpectedOwnerStamp); break;
                case NativeRequestKind.ApplyWrites:
                    var applyWrites = (NativeApplyWritesBody)request.Body; w.Int32(applyWrites.Writes.Count);
                    // Uses the same per-write layout as WriteIntent, so both decoders read stable
                    // writes identically.
                    foreach (NativeStableVoxelWrite write in applyWrites.Writes) { w.Coord(write.Address.Chunk); w.Int32(write.Address.LocalIndex); w.Bool(write.ContentKey.IsValid); if (write.ContentKey.IsValid) w.String(write.ContentKey.Value); }
                    WriteOwner(w, applyWrites.ExpectedOwnerStamp); break;
                case NativeRequestKind.Accept: case NativeRequestKind.Rollback: case NativeRequestKind.Quarantine:
                    // Accept, Rollback and Quarantine share one layout. The disposition byte comes
                    // from the body itself, not from the request kind.
                    var outcome = (NativeDispositionBody)request.Body; w.Byte((byte)outcome.Disposition); w.Hash(outcome.SealDigest); WriteCoordinates(w, outcome.ExpectedNotificationCoordinates); WriteOwner(w, outcome.ExpectedOwnerStamp); break;
                case NativeRequestKind.Shutdown:
                    w.Byte((byte)((NativeShutdownBody)request.Body).Reason); break;
                default: throw new NotSupportedException("Unknown request body kind.");
            }
        }
        /// <summary>
        /// Hello and Prepare decode the whole byte array themselves. Every other kind is read
        /// through a Reader that must be fully consumed before the body is returned.
        /// </summary>
        internal static NativeRequestBody DecodeRequest(NativeRequestKind kind, byte[] bytes, NativeSessionIdentity expected)
        {
            if (kind == NativeRequestKind.Hello)
            {
                // A Hello is accepted only if it decodes canonically and its session digest,
                // nonce, epoch and build manifest digest all equal the expected identity. No other
                // identity field is compared here.
                if (!NativeSessionIdentity.TryDecodeCanonical(bytes, out NativeSessionIdentity identity) || identity.SessionDigest != expected.SessionDigest || identity.Nonce != expected.Nonce || identity.Epoch != expected.Epoch || identity.BuildManifestDigest != expected.BuildManifestDigest) throw Bad("Hello identity does not match the expected session.");
                return new NativeHelloBody(identity);
            }
            if (kind == NativeRequestKind.Prepare) return ReadPrepare(bytes, expected);
            using (Reader r = new Reader(bytes))
            {
                NativeRequestBody body;
                switch (kind)
                {
                    case NativeRequestKind.BeginPreparedMutation: { body = new NativeBeginPreparedMutationBody(ReadIntent(r)); break; }
                    // A capture must name between 1 and 256 strictly ascending, in-bounds
                    // coordinates.
                    case NativeRequestKind.Capture: body = new NativeCaptureBody(ReadCoordinates(r, 256, true)); break;
                    case NativeRequestKind.BeginMutation:
                    {
                        // BeginMutation rows get the same count limit and ordering rule as intent
                        // target rows.
                        int n = r.Count(256, 32 + 12); var targets = new NativeChunkHash[n]; ChunkCoord previousCoordinate = default;
                        for (int i = 0; i < n; i++) { ChunkCoord coordinate = r.Coord(); StrictOrder(previousCoordinate, coordinate, i); previousCoordinate = coordinate; targets[i] = new NativeChunkHash(coordinate, r.Hash()); }
                        body = new NativeBeginMutationBody(targets); break;
                    }
                    case NativeRequestKind.Apply:
                    {
                        int n = r.Count(256, 81); var targets = new NativeMutationTarget[n]; ChunkCoord previousCoordinate = default;
                        // Arguments are evaluated left to right, so the fields are read as
                        // coordinate, before-hash, payload, desired hash. That matches the order
                        // WriteRequest emits them.
                        for (int i = 0; i < n; i++) { ChunkCoord coordinate = r.Coord(); StrictOrder(previousCoordinate, coordinate, i); previousCoordinate = coordinate; targets[i] = new NativeMutationTarget(coordinate, r.Hash(), r.Bytes(67108864), r.Hash()); }
                        body = new NativeApplyBody(targets, ReadOwner(r)); break;
                    }
                    // The two hashes are read in argument order, first the before-set digest and
                    // then the after-set digest, matching the encoder.
                    case NativeRequestKind.Seal: body = new NativeSealBody(r.Hash(), r.Hash(), ReadCoordinates(r, 256, true), ReadOwner(r)); break;
                    case NativeRequestKind.Accept: case NativeRequestKind.Rollback: case NativeRequestKind.Quarantine:
                        body = new NativeDispositionBody(r.Enum<NativeDisposition>(), r.Hash(), ReadCoordinates(r, 256, true), ReadOwner(r)); break;
                    case NativeRequestKind.ApplyWrites:
                    {
                        // Same limits and strict address ordering as intent writes, followed by
                        // the expected owner stamp.
                        int n = r.Count(1048576, 12 + 4 + 1);
                        var writes = new NativeStableVoxelWrite[n];
                        var previousAddress = default(VoxelAddress);
                        for (int i = 0; i < n; i++)
                        {
                            VoxelAddress address = new VoxelAddress(r.Coord(), r.Int32());
                            if (i > 0 && NativeApplyWritesBody.CompareAddresses(previousAddress, address) >= 0)
                                throw Bad("Stable write addresses must be strictly ordered and unique.");
                            previousAddress = address;
                            ContentKey key = r.Bool() ? r.Key() : default;
                            writes[i] = new NativeStableVoxelWrite(address, key);
                        }
                        body = new NativeApplyWritesBody(writes, ReadOwner(r));
                        break;
                    }
                    case NativeRequestKind.Shutdown: body = new NativeShutdownBody(r.Enum<NativeShutdownReason>()); break;
                    default: throw Bad("Unsupported request body kind.");
                }
                // End throws if any bytes are left over, so a body that parses as a shorter valid
                // body with extra bytes appended is rejected.
                r.End(); return body;
            }
        }
        /// <summary>
        /// Reply encoding mirrors request encoding: Build, BuildExact and Measure all share
        /// WriteReply.
        /// </summary>
        internal static byte[] EncodeReply(NativeReply reply) => NativeProcessCanonical.Build(w => WriteReply(w, reply));
        internal static byte[] EncodeReply(NativeReply value, int length) => NativeProcessCanonical.BuildExact(length, w => WriteReply(w, value));
        internal static int MeasureReply(NativeReply reply) => NativeProcessCanonical.Measure(w => WriteReply(w, reply));
        private static void WriteReply(NativeProcessCanonical.Writer w, NativeReply reply)
        {
            switch (reply.Kind)
            {
                case NativeReplyKind.Hello:
                    // A Hello reply carries the descriptor digest, the build manifest digest and
                    // the runtime profile text. ReadHelloReply compares all three against the
                    // session identity.
                    var h = (NativeHelloReplyBody)reply.Body; w.Hash(h.DescriptorDigest); w.Hash(h.BuildManifestDigest); w.String(h.RuntimeProfile.Value); break;
                case NativeReplyKind.Prepared:
                    WriteStageReceipt(w, ((NativePreparedReplyBody)reply.Body).Receipt); break;
                case NativeReplyKind.Captured:
                    WriteImages(w, ((NativeCapturedReplyBody)reply.Body).Images); break;
                case NativeReplyKind.PreflightReady:
                    // Field order is before images, proposed images, owner, then reservation
                    // digest. ReadPreflightReady expects exactly this order.
                    var preflight = (NativeMutationPreflightReplyBody)reply.Body; WriteImages(w, preflight.BeforeImages); WriteImages(w, preflight.ProposedImages); WriteOwner(w, preflight.OwnerStamp); w.Hash(preflight.ReservationDigest); break;
                case NativeReplyKind.MutationReady:
                    // Like PreflightReady but with only the before images, followed by the owner
                    // and the reservation digest.
                    var ready = (NativeMutationReadyReplyBody)reply.Body; WriteImages(w, ready.BeforeImages); WriteOwner(w, ready.OwnerStamp); w.Hash(ready.ReservationDigest); break;
                case NativeReplyKind.Applied:
                    var applied = (NativeAppliedReplyBody)reply.Body; WriteImages(w, applied.Images); WriteOwner(w, applied.OwnerStamp); break;
                case NativeReplyKind.Sealed:
                    WriteSealReceipt(w, ((NativeSealedReplyBody)reply.Body).Receipt); break;
                case NativeReplyKind.Accepted: case NativeReplyKind.RolledBack: case NativeReplyKind.Quarantined:
                    WriteFinalization(w, ((NativeFinalizedReplyBody)reply.Body).Receipt); break;
                case NativeReplyKind.Shutdown:
                    // Only status 1 can be encoded. Any other status throws rather than producing
                    // a body the decoder would reject.
                    if (((NativeStatusReplyBody)reply.Body).Status != 1) throw Bad("Only successful Shutdown status is defined in V1."); w.Byte(1); break;
                case NativeReplyKind.Rejected: case NativeReplyKind.Unavailable:
                    // Rejected and Unavailable share one layout: a code byte and a diagnostic
                    // text.
                    WriteError(w, (NativeErrorReplyBody)reply.Body); break;
                default: throw new NotSupportedException("Unknown reply body kind.");
            }
        }
        /// <summary>
        /// Decodes a reply by checking it against the request that caused it. The optional storage
        /// is passed to the Reader so that image and query payloads are allocated from it. The
        /// transactionSequence parameter is used only for Sealed replies; MutationReady uses
        /// request.TransactionSequence instead.
        /// </summary>
        internal static NativeReplyBody DecodeReply(NativeReplyKind kind, byte[] bytes, NativeSessionIdentity identity, NativeRequest request, ulong transactionSequence, NativeDecodedStorage storage = null)
        {
            // Hello and error replies are decoded without reference to the request kind.
            if (kind == NativeReplyKind.Hello) return ReadHelloReply(bytes, identity);
            if (kind == NativeReplyKind.Rejected || kind == NativeReplyKind.Unavailable) return ReadError(bytes, kind);
            using (Reader r = new Reader(bytes, storage))
            {
                NativeReplyBody body;
                switch (kind)
                {
                    case NativeReplyKind.PreflightReady:
                        // The request kind is not compared here. ReadPreflightReady rejects any
                        // request whose body is not a BeginPreparedMutation body.
                        body = ReadPreflightReady(r, identity, request); break;
                    case NativeReplyKind.Prepared:
                        if (request.Kind != NativeRequestKind.Prepare) throw Bad("Prepared reply does not match request kind.");
                        body = new NativePreparedReplyBody(ReadStageReceipt(r, identity, (NativePrepareRequest)request.Body, request.RequestSequence)); break;
                    case NativeReplyKind.Captured:
                        if (request.Kind != NativeRequestKind.Capture) throw Bad("Captured reply does not match request kind.");
                        // Captured images must list exactly the requested coordinates, in the same
                        // order.
                        body = new NativeCapturedReplyBody(ReadImages(r, ((NativeCaptureBody)request.Body).Coordinates)); break;
                    case NativeReplyKind.MutationReady:
                        if (request.Kind != NativeRequestKind.BeginMutation) throw Bad("MutationReady reply does not match request kind.");
                        body = ReadMutationReady(r, identity, request.TransactionSequence, (NativeBeginMutationBody)request.Body); break;
                    case NativeReplyKind.Applied:
                        // Applied answers both Apply and ApplyWrites. Apply checks each image hash
                        // against its target's desired hash, while ApplyWrites delegates the
                        // content check to the request body.
                        if (request.Kind == NativeRequestKind.Apply) body = ReadApplied(r, (NativeApplyBody)request.Body);
                        else if (request.Kind == NativeRequestKind.ApplyWrites) body = ReadAppliedWrites(r, (NativeApplyWritesBody)request.Body);
                        else throw Bad("Applied reply does not match request kind.");
                        break;
                    case NativeReplyKind.Sealed:
                        if (request.Kind != NativeRequestKind.Seal) throw Bad("Sealed reply does not match request kind.");
                        body = new NativeSealedReplyBody(ReadSealReceipt(r, identity, (NativeSealBody)request.Body, transactionSequence)); break;
                    case NativeReplyKind.Accepted: case NativeReplyKind.RolledBack: case NativeReplyKind.Quarantined:
                        body = ReadFinalization(r, identity, request, kind); break;
                    case NativeReplyKind.Shutdown:
                        // The || stops before reading the status byte when the request kind is
                        // wrong, but either failure throws the same error.
                        if (request.Kind != NativeRequestKind.Shutdown || r.Byte() != 1) throw Bad("Shutdown reply status or request kind is invalid.");
                        body = new NativeStatusReplyBody(1); break;
                    default: throw Bad("Unsupported reply body kind.");
                }
                r.End(); return body;
            }
        }
        /// <summary>
        /// Reads fields in this order: a domain marker, identity bytes of at most 4096 whose
        /// session digest must match, a nested recipe, the closure, the generation order, topology
        /// rows, the publication profile, the arrival intent, the overlay set digest and saved
        /// overlays. It then re-encodes the result and requires byte equality with the input.
        /// </summary>
        private static NativePrepareRequest ReadPrepare(byte[] bytes, NativeSessionIdentity expected)
        {
            using (Reader r = new Reader(bytes))
            {
                if (r.Text(512) != "ixdeza.native-prepare.v2") throw Bad("Prepare domain marker is invalid.");
                if (!NativeSessionIdentity.TryDecodeCanonical(r.Bytes(4096), out NativeSessionIdentity identity) || identity.SessionDigest != expected.SessionDigest) throw Bad("Prepare identity does not match expected session.");
                NativeFrozenRecipe recipe = ReadRecipe(r.Bytes(67108864));
                // The closure must be nonempty and strictly ascending. The generation order must
                // be nonempty and in bounds, but its order is kept as sent and neither order nor
                // uniqueness is checked.
                ChunkCoord[] closure = ReadCoordinates(r, 256, true), order = ReadOrderedCoordinates(r, 256);
                // Each topology row needs at least 18 bytes: a 12-byte coordinate plus six
                // one-byte presence flags for faces with no neighbour coordinate.
                int topCount = r.Count(256, 18); NativeChunkTopology[] tops = new NativeChunkTopology[topCount]; ChunkCoord previousCoordinate = default;
                for (int i = 0; i < topCount; i++) { var c = r.Coord(); StrictOrder(previousCoordinate, c, i); previousCoordinate = c; tops[i] = new NativeChunkTopology(c, r.Face(), r.Face(), r.Face(), r.Face(), r.Face(), r.Face()); }
                // Argument order fixes the wire order: key, flag, Int32, flag, byte.
                var profile = new NativePublicationProfile(r.Key(), r.Bool(), r.Int32(), r.Bool(), r.Byte());
                // The arrival intent is read as a key, two three-component vectors, then two
                // doubles.
                var arrival = new NativeArrivalIntent(r.Key(), new AbilityVector(r.Double(), r.Double(), r.Double()), new AbilityVector(r.Double(), r.Double(), r.Double()), r.Double(), r.Double());
                Hash256 overlaySetDigest = r.Hash();
                // Saved overlays must be strictly ascending by coordinate. Each one carries a
                // payload of at most 67108864 bytes and its hash, with at most 1000000 overlays.
                int overlayCount = r.Count(1000000, 49); NativeSavedOverlay[] overlays = new NativeSavedOverlay[overlayCount]; previousCoordinate = default;
                for (int i = 0; i < overlayCount; i++) { ChunkCoord c = r.Coord(); StrictOrder(previousCoordinate, c, i); previousCoordinate = c; overlays[i] = new NativeSavedOverlay(c, r.Bytes(67108864), r.Hash()); }
                r.End(); NativePrepareRequest value = new NativePrepareRequest(identity, recipe, closure, order, tops, profile, overlays, overlaySetDigest, arrival);
                // Re-encoding and comparing bytes rejects anything the field reads accepted but
                // the canonical writer would not produce, such as a different generation order
                // encoding or extra data.
                if (!System.Linq.Enumerable.SequenceEqual(value.CanonicalBytes(), bytes)) throw Bad("Prepare body is not in canonical field order."); return value;
            }
        }
        /// <summary>
        /// Decodes the nested recipe from its length-prefixed bytes with a separate Reader. It
        /// requires the recipe marker, key-sorted declarations, no trailing bytes and a
        /// byte-identical canonical re-encoding.
        /// </summary>
        private static NativeFrozenRecipe ReadRecipe(byte[] bytes)
        {
            using (Reader r = new Reader(bytes))
            {
                if (r.Text(512) != "ixdeza.native-recipe.v1") throw Bad("Recipe domain marker is invalid.");
                // Each field key takes at least 5 bytes: a 4-byte length plus at least one
                // character, since Key rejects empty text.
                int fieldCount = r.Count(100000, 5);
                ContentKey[] fields = new ContentKey[fieldCount]; for (int i = 0; i < fieldCount; i++) fields[i] = r.Key();
                // Each declaration takes at least 41 bytes: a 5-byte minimum key, two 2-byte
                // UInt16 values and a 32-byte hash.
                ContentKey profile = r.Key(); Hash256 provider = r.Hash(), world = r.Hash(); int n = r.Count(100000, 41);
                NativeContentDeclaration[] ds = new NativeContentDeclaration[n]; ContentKey previousDeclarationKey = default;
                // Declarations must be strictly ascending under ContentKey.CompareTo, so the same
                // key cannot appear twice.
                for (int i = 0; i < n; i++) { ContentKey key = r.Key(); if (i > 0 && previousDeclarationKey.CompareTo(key) >= 0) throw Bad("Recipe declarations are not strictly key-sorted."); previousDeclarationKey = key; ds[i] = new NativeContentDeclaration(key, (ContentKind)r.UInt16(), r.UInt16(), r.Hash()); }
                r.End(); NativeFrozenRecipe recipe = new NativeFrozenRecipe(fields, profile, provider, world, ds);
                if (!System.Linq.Enumerable.SequenceEqual(recipe.CanonicalBytes(), bytes)) throw Bad("Recipe bytes are not canonical."); return recipe;
            }
        }
        /// <summary>
        /// The descriptor digest is compared against the identity's execution contract digest. The
        /// build manifest and runtime profile are compared directly, and no trailing bytes are
        /// allowed.
        /// </summary>
        private static NativeHelloReplyBody ReadHelloReply(byte[] bytes, NativeSessionIdentity identity)
        { using (Reader r = new Reader(bytes)) { var d = r.Hash(); var b = r.Hash(); var p = r.Key(); r.End(); if (d != identity.ExecutionContract.Digest || b != identity.BuildManifestDigest || p != identity.RuntimeProfile) throw Bad("Hello reply identity does not match session."); return new NativeHelloReplyBody(d, b, p); } }
        /// <summary>
        /// Writes an Int32 count, then each image through NativeProcessCanonical.WriteImage.
        /// </summary>
        private static void WriteImages(NativeProcessCanonical.Writer w, IReadOnlyList<NativeChunkImage> images) { w.Int32(images.Count); foreach (NativeChunkImage i in images) NativeProcessCanonical.WriteImage(w, i); }
        /// <summary>
        /// When an expected inventory is given, it sets the maximum count. The count must equal it
        /// exactly, and image i must carry expectedCoordinates[i]. For a three-coordinate capture
        /// the count must be 3, and the second image's coordinate must equal the second requested
        /// one. Without an inventory, up to 256 strictly ascending images are accepted.
        /// </summary>
        private static NativeChunkImage[] ReadImages(Reader r, IReadOnlyList<ChunkCoord> expectedCoordinates = null) { int n = r.Count(expectedCoordinates == null ? 256 : expectedCoordinates.Count, 12 + 32 + 43); if (expectedCoordinates != null && n != expectedCoordinates.Count) throw Bad("Image coordinate count differs from expected inventory."); NativeChunkImage[] result=new NativeChunkImage[n]; ChunkCoord previousCoordinate=default; for(int i=0;i<n;i++) { result[i]=ReadImage(r); StrictOrder(previousCoordinate,result[i].Coordinate,i); previousCoordinate=result[i].Coordinate; if(expectedCoordinates!=null&&result[i].Coordinate!=expectedCoordinates[i]) throw Bad("Image coordinate differs from request inventory.");} return result; }
        private static NativeChunkImage ReadImage(Reader r)
        {
            // The payload must be nonempty and at most 67108864 bytes. It may come from decoder
            // storage instead of a fresh array.
            ChunkCoord c = r.Coord(); Hash256 payloadHash = r.Hash(); byte[] payload = r.PayloadBytes(67108864);
            // Recomputing the hash over the received payload ties the stated hash to the actual
            // bytes. An empty payload is rejected even before hashing.
            if (payload.Length == 0 || Hash256.Compute(payload) != payloadHash) throw Bad("Stable image payload hash is invalid.");
            // Six optional neighbour faces follow, each a presence flag and, if set, a coordinate.
            NativeChunkTopology topology = new NativeChunkTopology(c, r.Face(), r.Face(), r.Face(), r.Face(), r.Face(), r.Face());
            NativeLiveChunkObservation observation = ReadObservation(r);
            return NativeChunkImage.AdoptPayload(c, payload, payloadHash, topology, observation);
        }
        /// <summary>
        /// Reads 18 observation fields in a fixed order. Any change here must be matched in
        /// NativeProcessCanonical.WriteImage.
        /// </summary>
        private static NativeLiveChunkObservation ReadObservation(Reader r)
        {
            return new NativeLiveChunkObservation(
                r.Bool(), r.Bool(), r.Bool(), r.Bool(), r.Byte(), r.Byte(), r.Bool(), r.Bool(), r.Bool(), r.Byte(),
                r.Bool(), r.Int32(), r.Bool(), r.Int32(), r.UInt32(), r.UInt32(), r.Bool(), r.Bool());
        }
        /// <summary>
        /// An owner stamp is 8 bytes: thread id, then frame. Decoders compare it with Equals
        /// against the request's expected stamp.
        /// </summary>
        private static void WriteOwner(NativeProcessCanonical.Writer w, NativeOwnerStamp owner) { w.Int32(owner.ThreadId); w.Int32(owner.Frame); }
        private static NativeOwnerStamp ReadOwner(Reader r) => new NativeOwnerStamp(r.Int32(), r.Int32());
        private static void WriteCoordinates(NativeProcessCanonical.Writer w, IReadOnlyList<ChunkCoord> coordinates) { w.Int32(coordinates.Count); foreach (var c in coordinates) w.Coord(c); }
        /// <summary>
        /// Each coordinate takes 12 bytes. Elements must be strictly ascending and in bounds, and
        /// with requireNonempty a count of zero is rejected.
        /// </summary>
        private static ChunkCoord[] ReadCoordinates(Reader r, int maximum, bool requireNonempty) { int n=r.Count(maximum,12); if(requireNonempty&&n==0) throw Bad("Coordinate set cannot be empty."); ChunkCoord[] result=new ChunkCoord[n]; ChunkCoord previousCoordinate=default; for(int i=0;i<n;i++) { result[i]=r.Coord(); StrictOrder(previousCoordinate,result[i],i); previousCoordinate=result[i]; NativeChunkTopology.ValidateCoordinateBounds(result[i]); } return result; }
        /// <summary>
        /// Bounds are checked here, but order and uniqueness are not, since the generation order is
        /// taken as sent.
        /// </summary>
        private static ChunkCoord[] ReadOrderedCoordinates(Reader r, int maximum) { int n=r.Count(maximum,12); if(n==0) throw Bad("Generation order cannot be empty."); ChunkCoord[] result=new ChunkCoord[n]; for(int i=0;i<n;i++) { result[i]=r.Coord(); NativeChunkTopology.ValidateCoordinateBounds(result[i]); } return result; }
        /// <summary>
        /// Throws before writing anything if the arrival lacks query evidence, because
        /// ReadStageReceipt always reads both query payloads.
        /// </summary>
        private static void WriteStageReceipt(NativeProcessCanonical.Writer w, NativeStageReceipt receipt)
        {
            NativeArrivalQueryEvidence query = receipt.Arrival.QueryEvidence;
            if (query == null) throw Bad("Prepared replies require both complete arrival query witnesses.");
            // The version marker opens the receipt, and ReadStageReceipt rejects any other marker
            // text.
            w.String("ixdeza.native-stage-receipt.v2"); w.Hash(receipt.SessionDigest); w.UInt64(receipt.RequestSequence); w.Hash(receipt.RequestDigest); w.Hash(receipt.RecipeDigest); w.Hash(receipt.OverlaySetDigest);
            WriteCoordinates(w, receipt.Closure); WriteImages(w, receipt.BeforeImages); WriteImages(w, receipt.AfterImages); WriteWitness(w, receipt.Witness);
            w.Double(receipt.Arrival.Position.X); w.Double(receipt.Arrival.Position.Y); w.Double(receipt.Arrival.Position.Z); w.Bool(receipt.Arrival.SupportVerified); w.Bool(receipt.Arrival.ClearanceVerified);
            // Support and clearance query bytes come last. The reader recomputes their digests and
            // compares them with the two witness hashes written just before.
            w.Hash(receipt.Arrival.SupportWitnessDigest); w.Hash(receipt.Arrival.ClearanceWitnessDigest); w.Hash(receipt.Arrival.IntentDigest); w.Bytes(query.SupportOwned); w.Bytes(query.ClearanceOwned);
        }
        /// <summary>
        /// Accepts a Prepared receipt only if it binds the original request. Session digest,
        /// request sequence, request digest, recipe digest and overlay set digest must all match.
        /// The closure must equal the request closure, saved overlays must appear unchanged in the
        /// after images, and the witness must agree with the session identity. The arrival must
        /// match the requested intent and exact position.
        /// </summary>
        private static NativeStageReceipt ReadStageReceipt(Reader r, NativeSessionIdentity identity, NativePrepareRequest request, ulong requestSequence)
        {
            if (r.Text(512) != "ixdeza.native-stage-receipt.v2") throw Bad("Unsupported Prepared receipt body version.");
            Hash256 sessionDigest=r.Hash(); ulong sequence=r.UInt64(); Hash256 requestDigest=r.Hash(), recipeDigest=r.Hash(), overlaySetDigest=r.Hash();
            if(sessionDigest!=identity.SessionDigest||sequence!=requestSequence||requestDigest!=request.RequestDigest||recipeDigest!=request.Recipe.Digest||overlaySetDigest!=request.OverlaySetDigest) throw Bad("Prepared receipt does not bind the original Prepare request.");
            ChunkCoord[] closure=ReadCoordinates(r, 256, true);
            if(!System.Linq.Enumerable.SequenceEqual(closure,request.Closure)) throw Bad("Prepared receipt closure differs from Prepare request.");
            // Both image lists must cover the closure exactly and in order. The after images are
            // then indexed by coordinate for the overlay comparison.
            NativeChunkImage[] before=ReadImages(r,closure), after=ReadImages(r,closure); var postImages=System.Linq.Enumerable.ToDictionary(after,image=>image.Coordinate);
            // Each saved overlay whose coordinate has an after image must match it in both hash
            // and full payload bytes. Overlays at coordinates without an after image are not
            // checked here.
            foreach(NativeSavedOverlay saved in request.SavedOverlays) if(postImages.TryGetValue(saved.Coordinate,out NativeChunkImage emitted)&&(emitted.PayloadHash!=saved.ExpectedPayloadHash||!System.Linq.Enumerable.SequenceEqual(emitted.PayloadOwned,saved.PayloadOwned))) throw Bad("Prepared post image differs from the requested full saved overlay.");
            NativeStageWitness witness=ReadWitness(r);
            // The observed seed must equal the session's generation seed, and the policy, geometry
            // and column digests must equal the identity's.
            if(witness.ObservedSeed != identity.GenerationProvenance.Seed || witness.PolicyDigest != identity.PolicyDigest || witness.GeometryDigest != identity.GeometryDigest || witness.ColumnDigest != identity.ColumnDigest) throw Bad("Prepared witness seed or policy, geometry, or column digest differs from session identity.");
            AbilityVector p=new AbilityVector(r.Double(),r.Double(),r.Double()); bool support=r.Bool(), clearance=r.Bool(); Hash256 supportHash=r.Hash(), clearanceHash=r.Hash(), intent=r.Hash();
            // Each query payload must be between 1 and 1048576 bytes. The digests of the adopted
            // payloads must equal the hashes read just before.
            NativeArrivalQueryEvidence evidence=NativeArrivalQueryEvidence.AdoptPayloads(r.PayloadBytes(1048576), r.PayloadBytes(1048576));
            if(evidence.SupportDigest!=supportHash||evidence.ClearanceDigest!=clearanceHash) throw Bad("Prepared query bytes differ from their recorded full witness digests.");
            var arrival=new NativeArrivalObservation(p,support,clearance,intent,evidence);
            if(arrival.IntentDigest!=request.Arrival.Digest||!request.Arrival.HasExactPosition(arrival.Position)) throw Bad("Arrival observation differs from the requested capsule or exact pose.");
            return new NativeStageReceipt(sessionDigest, sequence, requestDigest, recipeDigest, overlaySetDigest, closure, before, after, witness, arrival);
        }
        /// <summary>
        /// Counter count, then each counter as a kind byte and a UInt64 count, followed by the
        /// witness flags, digests and totals. ReadWitness reads these in the same order.
        /// </summary>
        private static void WriteWitness(NativeProcessCanonical.Writer w, NativeStageWitness b) { w.Int32(b.Counters.Count); foreach(NativeStageCounter c in b.Counters) { w.Byte((byte)c.Kind); w.UInt64((ulong)c.Count); } w.Bool(b.DetailBusy); w.Bool(b.Faulted); w.Bool(b.UnknownLifecycle); w.Hash(b.CallbackDigest); w.Hash(b.PolicyDigest); w.Hash(b.GeometryDigest); w.Hash(b.ColumnDigest); w.UInt64(b.AllowedTrees); w.UInt64(b.AuthoredVetoes); w.UInt64(b.LegacyVetoes); w.Int32(b.OwnerThreadId); w.Int32(b.OwnerFrame); w.Bool(b.PinnedOwner); w.Bool(b.SeedContextHealthy); w.UInt64(b.ObservedSeed); }
        private static NativeStageWitness ReadWitness(Reader r)
        {
            // The count must equal the number of values in NativeStageCounterKind, so one counter
            // per kind is required. Kind bytes must then rise strictly; because the comparison
            // starts at 0, the first kind must be above zero.
            int counterCount=r.Count(Enum.GetValues(typeof(NativeStageCounterKind)).Length,1+8); if(counterCount!=Enum.GetValues(typeof(NativeStageCounterKind)).Length) throw Bad("Witness must contain every stage counter exactly once."); NativeStageCounter[] counters=new NativeStageCounter[counterCount]; byte previousCounterKind=0;
            // Counts above long.MaxValue are rejected because NativeStageCounter stores a signed
            // long.
            for(int i=0;i<counterCount;i++) { NativeStageCounterKind kind=r.Enum<NativeStageCounterKind>(); if((byte)kind<=previousCounterKind) throw Bad("Witness counters are not strictly sorted."); previousCounterKind=(byte)kind; ulong count=r.UInt64(); if(count>long.MaxValue) throw Bad("Witness counter overflows Int64."); counters[i]=new NativeStageCounter(kind,(long)count); }
            return new NativeStageWitness(counters,r.Bool(),r.Bool(),r.Bool(),r.Hash(),r.Hash(),r.Hash(),r.Hash(),r.UInt64(),r.UInt64(),r.UInt64(),r.Int32(),r.Int32(),r.Bool(),r.Bool(),r.UInt64());
        }
        /// <summary>
        /// Images are read without an inventory and then compared with the request targets. Equal
        /// coordinate sequences are checked first, so the || short-circuit guarantees equal lengths
        /// before the indexed hash comparison runs. The image payload-set digest must equal the
        /// targets' before digest, and the reservation digest is recomputed from identity,
        /// transaction sequence, owner and images.
        /// </summary>
        private static NativeMutationReadyReplyBody ReadMutationReady(Reader r,NativeSessionIdentity identity,ulong transactionSequence,NativeBeginMutationBody request)
        { NativeChunkImage[] images=ReadImages(r); NativeOwnerStamp owner=ReadOwner(r); Hash256 reservation=r.Hash(); if(!System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(images,x=>x.Coordinate),System.Linq.Enumerable.Select(request.Targets,x=>x.Coordinate))||System.Linq.Enumerable.Any(System.Linq.Enumerable.Where(images,(x,i)=>x.PayloadHash!=request.Targets[i].PayloadHash))) throw Bad("MutationReady before images differ from requested targets."); if(NativeMutationDigest.ComputeImagePayloadSetDigest(images)!=NativeMutationDigest.ComputeBeforePayloadSetDigest(request.Targets)) throw Bad("MutationReady before-payload digest differs from request."); if(reservation!=NativeMutationDigest.ComputeReservationDigest(identity,transactionSequence,owner,images)) throw Bad("MutationReady reservation commitment differs from its session, transaction, owner or images."); return new NativeMutationReadyReplyBody(images,owner,reservation); }
        /// <summary>
        /// The owner must equal the expected stamp, images must follow the target coordinates in
        /// order, and each image hash must equal its target's desired payload hash.
        /// </summary>
        private static NativeAppliedReplyBody ReadApplied(Reader r,NativeApplyBody request) { NativeChunkImage[] images=ReadImages(r); NativeOwnerStamp owner=ReadOwner(r); if(!owner.Equals(request.ExpectedOwnerStamp)||!System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(images,x=>x.Coordinate),System.Linq.Enumerable.Select(request.Targets,x=>x.Coordinate))||System.Linq.Enumerable.Any(System.Linq.Enumerable.Where(images,(x,i)=>x.PayloadHash!=request.Targets[i].DesiredPayloadHash))) throw Bad("Applied images or owner stamp differ from Apply request."); return new NativeAppliedReplyBody(images,owner); }
        /// <summary>
        /// Checks only the owner stamp here. Whether the images reflect the requested writes is
        /// decided by RequireAppliedContents on the request body.
        /// </summary>
        private static NativeAppliedReplyBody ReadAppliedWrites(Reader reader,NativeApplyWritesBody request)
        {
            NativeChunkImage[] images=ReadImages(reader); NativeOwnerStamp owner=ReadOwner(reader);
            if(!owner.Equals(request.ExpectedOwnerStamp)) throw Bad("Applied write owner stamp differs from its request.");
            request.RequireAppliedContents(images); return new NativeAppliedReplyBody(images,owner);
        }
        /// <summary>
        /// Reads every field before checking any of them. It then requires the current session, the
        /// given transaction sequence, the expected owner and the expected notification
        /// coordinates, plus before and after payload-set digests equal to the Seal request's.
        /// Finally it recomputes the seal digest over all fields and compares it with the
        /// transmitted one.
        /// </summary>
        private static NativeMutationSealReceipt ReadSealReceipt(Reader r,NativeSessionIdentity identity,NativeSealBody request,ulong transactionSequence) { Hash256 sessionDigest=r.Hash(); ulong sequence=r.UInt64(); NativeChunkImage[] before=ReadImages(r), after=ReadImages(r); NativeOwnerStamp owner=ReadOwner(r); ChunkCoord[] coords=ReadCoordinates(r,256,true); Hash256 digest=r.Hash(); if(sessionDigest!=identity.SessionDigest||sequence!=transactionSequence||!owner.Equals(request.ExpectedOwnerStamp)||!System.Linq.Enumerable.SequenceEqual(coords,request.ExpectedNotificationCoordinates)||NativeMutationDigest.ComputeImagePayloadSetDigest(before)!=request.ExpectedBeforePayloadSetDigest||NativeMutationDigest.ComputeImagePayloadSetDigest(after)!=request.ExpectedAfterPayloadSetDigest) throw Bad("Sealed receipt does not match the Seal request commitments."); var receipt=new NativeMutationSealReceipt(sessionDigest,sequence,before,after,owner,coords,digest); if(NativeMutationSealReceipt.ComputeSealDigest(sessionDigest,sequence,before,after,owner,coords)!=digest) throw Bad("Sealed receipt digest is invalid."); return receipt; }
        /// <summary>
        /// Field order matches ReadSealReceipt: session, sequence, before images, after images,
        /// owner, notification coordinates, seal digest.
        /// </summary>
        private static void WriteSealReceipt(NativeProcessCanonical.Writer w,NativeMutationSealReceipt receipt) { w.Hash(receipt.SessionDigest); w.UInt64(receipt.TransactionSequence); WriteImages(w,receipt.BeforeImages); WriteImages(w,receipt.AfterImages); WriteOwner(w,receipt.OwnerStamp); WriteCoordinates(w,receipt.NotificationCoordinates); w.Hash(receipt.SealDigest); }
        /// <summary>
        /// Per-notification rows are a coordinate and an attempted flag. The diagnostic goes
        /// through WriteText, which is limited to 512 bytes.
        /// </summary>
        private static void WriteFinalization(NativeProcessCanonical.Writer w, NativeFinalizationReceipt receipt)
        { w.Hash(receipt.SealDigest); w.Byte((byte)receipt.Disposition); w.Byte((byte)receipt.Outcome); WriteCoordinates(w, receipt.ChangedCoordinates); w.Int32(receipt.Notifications.Count); foreach(NativeNotificationAttempt a in receipt.Notifications) { w.Coord(a.Coordinate); w.Bool(a.Attempted); } WriteOwner(w, receipt.OwnerStamp); w.Byte((byte)receipt.FaultCode); WriteText(w, receipt.Diagnostic); }
        /// <summary>
        /// The reply kind maps to a disposition: RolledBack to Rollback, Accepted to Accept, and
        /// any other kind to Quarantine. The seal digest, disposition, owner and changed
        /// coordinates must match the disposition request, and the notification rows must name
        /// exactly the changed coordinates in order. Accepted allows AcceptedPublished or
        /// AcceptedPublicationFault, while the other two kinds each allow only their own outcome.
        /// </summary>
        private static NativeFinalizedReplyBody ReadFinalization(Reader r, NativeSessionIdentity identity, NativeRequest request, NativeReplyKind replyKind)
        { var body=request.Body as NativeDispositionBody; if(body==null) throw Bad("Finalization reply does not match a disposition request."); Hash256 seal=r.Hash(); NativeDisposition disposition=r.Enum<NativeDisposition>(); NativeFinalizationOutcome outcome=r.Enum<NativeFinalizationOutcome>(); ChunkCoord[] coordinates=ReadCoordinates(r,256,true); int n=r.Count(256,13); NativeNotificationAttempt[] attempts=new NativeNotificationAttempt[n]; ChunkCoord previousCoordinate=default; for(int i=0;i<n;i++) { ChunkCoord c=r.Coord(); StrictOrder(previousCoordinate,c,i); previousCoordinate=c; attempts[i]=new NativeNotificationAttempt(c,r.Bool()); } NativeOwnerStamp owner=ReadOwner(r); NativeFinalizationFaultCode fault=r.Enum<NativeFinalizationFaultCode>(); string diagnostic=r.Text(512); NativeDisposition replyDisposition=replyKind==NativeReplyKind.RolledBack?NativeDisposition.Rollback:(replyKind==NativeReplyKind.Accepted?NativeDisposition.Accept:NativeDisposition.Quarantine); if(seal!=body.SealDigest||disposition!=body.Disposition||disposition!=replyDisposition||!owner.Equals(body.ExpectedOwnerStamp)||!System.Linq.Enumerable.SequenceEqual(coordinates,body.ExpectedNotificationCoordinates)||!System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(attempts,x=>x.Coordinate),coordinates)) throw Bad("Finalization receipt does not match disposition request commitments."); if((replyKind==NativeReplyKind.RolledBack&&outcome!=NativeFinalizationOutcome.RolledBack)||(replyKind==NativeReplyKind.Quarantined&&outcome!=NativeFinalizationOutcome.Quarantined)||(replyKind==NativeReplyKind.Accepted&&outcome!=NativeFinalizationOutcome.AcceptedPublished&&outcome!=NativeFinalizationOutcome.AcceptedPublicationFault)) throw Bad("Finalization reply kind and outcome disagree."); return new NativeFinalizedReplyBody(new NativeFinalizationReceipt(seal,disposition,outcome,coordinates,attempts,owner,fault,diagnostic)); }
        /// <summary>
        /// An unavailable code is cast to a rejection code so both share one byte. ReadError picks
        /// the enum type from the reply kind.
        /// </summary>
        private static void WriteError(NativeProcessCanonical.Writer w, NativeErrorReplyBody error) { w.Byte((byte)(error.IsUnavailable?(NativeRejectionCode)error.UnavailableCode:error.Code)); WriteText(w,error.Diagnostic); }
        /// <summary>
        /// The code byte is converted to the enum type without a defined-value check. It must be
        /// followed by a diagnostic of at most 512 bytes and nothing else.
        /// </summary>
        private static NativeErrorReplyBody ReadError(byte[] bytes, NativeReplyKind kind) { using(Reader r=new Reader(bytes)) { byte c=r.Byte(); string t=r.Text(512); r.End(); return kind==NativeReplyKind.Rejected?new NativeErrorReplyBody((NativeRejectionCode)c,t):new NativeErrorReplyBody((NativeUnavailableCode)c,t); } }
        /// <summary>
        /// Writes an Int32 byte length and the raw UTF-8 bytes, matching Reader.Text. The limit
        /// counts bytes, not characters, so "é" uses 2 of the 512.
        /// </summary>
        private static void WriteText(NativeProcessCanonical.Writer w, string text) { byte[] b=Utf8.GetBytes(text); if(b.Length>512) throw Bad("Diagnostic exceeds 512 bytes."); w.Int32(b.Length); w.RawBytes(b); }
        /// <summary>
        /// Checks bounds on every coordinate, including the first. Ordering is compared only from
        /// index 1 onward, since index 0 has no real predecessor.
        /// </summary>
        private static void StrictOrder(ChunkCoord previous, ChunkCoord current, int index) { NativeChunkTopology.ValidateCoordinateBounds(current); if(index>0&&previous.CompareTo(current)>=0) throw Bad("Coordinate rows are not strictly sorted and unique."); }
        private static InvalidDataException Bad(string message) => new InvalidDataException(message);
        /// <summary>
        /// Reads little-endian primitives from a read-only MemoryStream. Every length and count is
        /// checked against Remaining before it is used.
        /// </summary>
        private sealed class Reader : IDisposable
        {
            private readonly MemoryStream _stream; private readonly BinaryReader _reader;
            private readonly NativeDecodedStorage _storage;
            /// <summary>
            /// A null array throws ArgumentNullException rather than InvalidDataException. The
            /// BinaryReader is created with leaveOpen, and Dispose closes the stream itself.
            /// </summary>
            internal Reader(byte[] bytes, NativeDecodedStorage storage = null) { _storage = storage; _stream=new MemoryStream(bytes ?? throw new ArgumentNullException(nameof(bytes)),false); _reader=new BinaryReader(_stream,Utf8,true); }
            internal long Remaining => _stream.Length - _stream.Position;
            /// <summary>
            /// These primitive reads throw EndOfStreamException on a short body rather than
            /// InvalidDataException.
            /// </summary>
            internal byte Byte() => _reader.ReadByte(); internal ushort UInt16() => _reader.ReadUInt16(); internal int Int32() => _reader.ReadInt32(); internal uint UInt32() => _reader.ReadUInt32(); internal ulong UInt64() => _reader.ReadUInt64(); internal double Double() => _reader.ReadDouble();
            /// <summary>
            /// A hash is exactly 32 bytes taken through Exact, which rejects truncation.
            /// </summary>
            internal Hash256 Hash() => Hash256.FromBytes(Exact(32));
            /// <summary>
            /// Reads three Int32 values, 12 bytes in total, in argument order.
            /// </summary>
            internal ChunkCoord Coord() => new ChunkCoord(Int32(),Int32(),Int32());
            internal bool Bool() { byte v=Byte(); if(v>1) throw Bad("Boolean must be encoded as zero or one."); return v==1; }
            /// <summary>
            /// A face is a presence flag followed by a coordinate only when the flag is one, so an
            /// absent face costs a single byte.
            /// </summary>
            internal ChunkCoord? Face() => Bool()?(ChunkCoord?)Coord():null;
            /// <summary>
            /// Reads one byte and requires it to be a defined member of T. For example, a byte of 9
            /// for an enum whose defined values are 0 to 3 throws.
            /// </summary>
            internal T Enum<T>() where T:struct { byte value=Byte(); T decoded=(T)System.Enum.ToObject(typeof(T),value); if(!System.Enum.IsDefined(typeof(T),decoded)) throw Bad("Unknown closed enum value for "+typeof(T).Name+"."); return decoded; }
            /// <summary>
            /// Rejects negative counts, counts above maximum, and counts that could not fit at
            /// minimumBytes each. With maximum 256, minimumBytes 12 and 100 bytes left, counts up
            /// to 8 pass and 9 is rejected before any array is sized.
            /// </summary>
            internal int Count(int maximum,int minimumBytes) { int n=Int32(); if(n<0||n>maximum||(minimumBytes>0&&n> Remaining/minimumBytes)) throw Bad("Collection count exceeds bounds or remaining body bytes."); return n; }
            /// <summary>
            /// Checks the length against Remaining and also verifies the returned length, so a
            /// short read cannot pass silently.
            /// </summary>
            internal byte[] Exact(int length) { if(length<0||length>Remaining) throw Bad("Truncated protocol body."); byte[] result=_reader.ReadBytes(length); if(result.Length!=length) throw Bad("Truncated protocol body."); return result; }
            /// <summary>
            /// Unlike PayloadBytes, a zero length is allowed here and yields an empty array.
            /// </summary>
            internal byte[] Bytes(int maximum) { int n=Int32(); if(n<0||n>maximum||n>Remaining) throw Bad("Byte field length exceeds bounds or remaining body bytes."); return Exact(n); }
            /// <summary>
            /// Requires a positive length within both the maximum and the remaining bytes. With
            /// storage, it reads into the buffer from Allocate in a loop, because Read may return
            /// fewer bytes than requested. A zero return ends the loop with an error.
            /// </summary>
            internal byte[] PayloadBytes(int maximum)
            {
                int n=Int32();
                if (n <= 0 || n > maximum || n > Remaining) throw Bad("Payload byte field length exceeds bounds or remaining bytes.");
                if (_storage == null) return Exact(n);
                byte[] payload = _storage.Allocate(n); int filled = 0;
                while (filled < payload.Length)
                {
                    int read = _reader.Read(payload, filled, payload.Length - filled);
                    if (read <= 0) throw Bad("Truncated payload byte field.");
                    filled += read;
                }
                return payload;
            }
            /// <summary>
            /// Decoding uses the strict encoding, so invalid UTF-8 becomes InvalidDataException
            /// with the decoder error as inner exception.
            /// </summary>
            internal string Text(int maximum) { byte[] bytes=Bytes(maximum); try{return Utf8.GetString(bytes);}catch(DecoderFallbackException exception){throw new InvalidDataException("Text field is not strict UTF-8.",exception);} }
            /// <summary>
            /// The text must be nonempty, must parse, and must round-trip ordinally to the same
            /// string. Spellings that parse to an equal key but print differently are rejected.
            /// </summary>
            internal ContentKey Key() { string text=Text(512); if(text.Length==0||!ContentKey.TryParse(text,out ContentKey key)||!string.Equals(key.Value,text,StringComparison.Ordinal)) throw Bad("Stable key is invalid or noncanonical."); return key; }
            internal void End()
            {
                // Called after the last field of every decoded body, so trailing bytes make the
                // whole body invalid.
                if(Remaining!=0) throw Bad("Protocol body contains trailing bytes.");
            }
            /// <summary>
            /// Disposes the reader and then the stream, since the reader was opened with leaveOpen.
            /// </summary>
            public void Dispose() { _reader.Dispose(); _stream.Dispose(); }
        }
    }
}
