/*
 * Builds an immutable mutation intent, either whole-chunk snapshot replacements or individual
 * stable voxel writes, sorts it into a canonical order and fixes a digest over it. Later steps are
 * checked against that intent position by position: the apply body created from it, the apply
 * request that returns, and the native preflight before/proposed images. The preflight reply body
 * and the reservation digest carry the same sorted images and bind them to a session, transaction
 * and begin sequence. A separate validator checks a full begin, apply and seal exchange against
 * the session identity and frozen content registry, and returns the validated after images.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Holds one canonical mutation request; Targets, SnapshotTargets and Writes are all in
    /// ascending coordinate or address order, which the index-wise checks below depend on.
    /// </summary>
    public sealed class NativeMutationIntent
    {
        /// <summary>
        /// Only the factories call this, after sorting and validating; the digest is computed here,
        /// so an intent never exists without one.
        /// </summary>
        private NativeMutationIntent(
            NativeMutationIntentKind kind,
            NativeChunkHash[] targets,
            NativeMutationTarget[] snapshots,
            NativeStableVoxelWrite[] writes,
            NativeStorageBudget storageBudget = null)
        {
            Kind = kind;
            // ReadOnlyCollection wraps the given array rather than copying it, so callers get a
            // read-only view over the factory's array.
            Targets = new ReadOnlyCollection<NativeChunkHash>(targets);
            SnapshotTargets = new ReadOnlyCollection<NativeMutationTarget>(snapshots);
            Writes = new ReadOnlyCollection<NativeStableVoxelWrite>(writes);
            // Kind and the three lists must be assigned before WriteIntent runs, because the codec
            // serialises this instance; Digest is set last.
            if (storageBudget == null)
            {
                Digest = Hash256.Compute(NativeProcessCanonical.Build(writer =>
                    NativeProcessBodyCodec.WriteIntent(writer, this)));
            }
            else
            {
                // With a budget, the canonical size is measured first and reserved before any
                // buffer is built; BuildExact then builds exactly that many bytes, and the
                // reservation is released once hashing ends.
                int measured = NativeProcessCanonical.Measure(writer =>
                    NativeProcessBodyCodec.WriteIntent(writer, this));
                // A refused reservation throws, so no intent is created when the budget is
                // exhausted.
                if (!storageBudget.TryReserve(measured, out IDisposable reservation))
                    throw new InvalidOperationException("Snapshot intent canonical storage budget exhausted.");
                using (reservation)
                    Digest = Hash256.Compute(NativeProcessCanonical.BuildExact(measured, writer =>
                        NativeProcessBodyCodec.WriteIntent(writer, this)));
            }
        }

        public NativeMutationIntentKind Kind { get; }
        public IReadOnlyList<NativeChunkHash> Targets { get; }
        public IReadOnlyList<NativeMutationTarget> SnapshotTargets { get; }
        public IReadOnlyList<NativeStableVoxelWrite> Writes { get; }
        public Hash256 Digest { get; }
        /// <summary>
        /// Snapshot intents are applied with Apply and write intents with ApplyWrites; RequireApply
        /// rejects a request whose kind differs.
        /// </summary>
        public NativeRequestKind ApplyKind => Kind == NativeMutationIntentKind.Snapshot
            ? NativeRequestKind.Apply
            : NativeRequestKind.ApplyWrites;

        /// <summary>
        /// Public entry point with no storage budget, so the digest is built without a reservation.
        /// </summary>
        public static NativeMutationIntent ForSnapshots(IEnumerable<NativeMutationTarget> targets)
            => ForSnapshots(targets, null);

        internal static NativeMutationIntent ForSnapshots(
            IEnumerable<NativeMutationTarget> targets,
            NativeStorageBudget storageBudget)
        {
            // The copy is bounded to 256 targets.
            var copied = NativeProcessCanonical.CopyBounded(
                targets,
                256,
                nameof(targets));
            // An empty target list or any null row is rejected before sorting, which would
            // otherwise dereference the null.
            if (copied.Length == 0 || copied.Any(row => row == null))
                throw new ArgumentException("Snapshot intent requires exact targets.");
            // Sorting by coordinate makes the digest and every later index-wise comparison
            // independent of caller order; duplicates are then checked on the sorted coordinates.
            Array.Sort(copied, (a, b) => a.Coordinate.CompareTo(b.Coordinate));
            NativeProcessCanonical.EnsureUnique(copied.Select(row => row.Coordinate), nameof(targets));
            // The running total is a long and is checked after each row, so it throws on the first
            // row that passes the limit. For example, 256 rows of 262144 bytes total exactly
            // 67108864 and pass, because the test is strictly greater, while one extra byte fails.
            long bytes = 0;
            foreach (NativeMutationTarget row in copied)
            {
                bytes += row.DesiredPayloadOwned.Length;
                if (bytes > 67108864L)
                    throw new ArgumentException("Snapshot intent exceeds64MiB.");
            }
            // Each target commitment pairs a coordinate with its expected before hash, in the same
            // sorted order as the snapshots, so Targets[i] and SnapshotTargets[i] describe the
            // same chunk.
            return new NativeMutationIntent(
                NativeMutationIntentKind.Snapshot,
                copied.Select(row => new NativeChunkHash(row.Coordinate, row.ExpectedBeforePayloadHash)).ToArray(),
                copied,
                Array.Empty<NativeStableVoxelWrite>(),
                storageBudget);
        }

        /// <summary>
        /// Builds a write intent; the targets go through NativeBeginMutationBody, and the writes
        /// must touch exactly those chunks.
        /// </summary>
        public static NativeMutationIntent ForWrites(
            IEnumerable<NativeChunkHash> targets,
            IEnumerable<NativeStableVoxelWrite> writes)
        {
            var reservation = new NativeBeginMutationBody(targets);
            var copiedTargets = reservation.Targets.ToArray();
            // The copy is bounded to 1048576 writes.
            var copied = NativeProcessCanonical.CopyBounded(
                writes,
                1048576,
                nameof(writes));
            if (copied.Length == 0 || copied.Any(row => row == null))
                throw new ArgumentException("Write intent requires stable writes.");
            // After sorting by address, equal addresses are adjacent to each other, so one pass
            // comparing neighbours finds any repeat.
            Array.Sort(copied, (a, b) => NativeApplyWritesBody.CompareAddresses(a.Address, b.Address));
            for (int index = 1; index < copied.Length; index++)
                if (copied[index - 1].Address.Equals(copied[index].Address))
                    throw new ArgumentException("Write intent repeats an address.");
            // The distinct written chunks, in ascending order, must equal the target coordinates
            // in the order the begin body yields them. For example, writes in chunks B, A, B give
            // A, B, so the targets must be exactly A then B; an unwritten target or a write
            // outside the targets fails.
            if (!copied.Select(row => row.Address.Chunk).Distinct().OrderBy(c => c)
                .SequenceEqual(copiedTargets.Select(row => row.Coordinate)))
                throw new ArgumentException("Write intent must cover the exact reserved targets.");
            // Write intents take no storage budget, and their snapshot list is empty.
            return new NativeMutationIntent(
                NativeMutationIntentKind.StableWrites,
                copiedTargets,
                Array.Empty<NativeMutationTarget>(),
                copied);
        }

        /// <summary>
        /// Rebuilds the apply request body from the stored lists; the cast gives both branches a
        /// common type.
        /// </summary>
        public NativeRequestBody CreateApplyBody(NativeOwnerStamp owner)
            => Kind == NativeMutationIntentKind.Snapshot
                ? new NativeApplyBody(SnapshotTargets, owner)
                : (NativeRequestBody)new NativeApplyWritesBody(Writes, owner);

        /// <summary>
        /// Confirms that an apply request matches this intent element by element, so nothing
        /// changed between preflight and apply.
        /// </summary>
        internal void RequireApply(
            NativeRequest request,
            NativeOwnerStamp owner)
        {
            // Checking the kind first ties the request to ApplyKind; any body that is not a
            // snapshot body is then treated as a write body.
            if (request.Kind != ApplyKind)
                throw new InvalidDataException("Apply kind differs from native preflight intent.");
            if (request.Body is NativeApplyBody snapshot)
            {
                if (!snapshot.ExpectedOwnerStamp.Equals(owner) ||
                    snapshot.Targets.Count != SnapshotTargets.Count)
                    throw new InvalidDataException("Snapshot intent owner or target count changed.");
                for (int index = 0; index < SnapshotTargets.Count; index++)
                {
                    NativeMutationTarget expected = SnapshotTargets[index];
                    NativeMutationTarget actual = snapshot.Targets[index];
                    // Both hashes and the full payload bytes are compared, so a payload altered
                    // under an unchanged hash is still caught.
                    if (expected.Coordinate != actual.Coordinate ||
                        expected.ExpectedBeforePayloadHash != actual.ExpectedBeforePayloadHash ||
                        expected.DesiredPayloadHash != actual.DesiredPayloadHash ||
                        !expected.DesiredPayloadOwned.SequenceEqual(actual.DesiredPayloadOwned))
                        throw new InvalidDataException("Snapshot intent bytes changed after preflight.");
                }
                return;
            }
            var writes = (NativeApplyWritesBody)request.Body;
            if (!writes.ExpectedOwnerStamp.Equals(owner) ||
                writes.Writes.Count != Writes.Count)
                throw new InvalidDataException("Write intent owner or count changed.");
            // Writes are compared only by address and content key, in sorted order, after the
            // owner stamp and count checks.
            for (int index = 0; index < Writes.Count; index++)
                if (!writes.Writes[index].Address.Equals(Writes[index].Address) ||
                    writes.Writes[index].ContentKey != Writes[index].ContentKey)
                    throw new InvalidDataException("Stable write intent changed after preflight.");
        }

        /// <summary>
        /// Checks native preflight images against the intent: before[i] and after[i] must sit at
        /// Targets[i] in the same order, and the before image must carry the committed hash.
        /// </summary>
        internal void RequireProposed(
            IReadOnlyList<NativeChunkImage> before,
            IReadOnlyList<NativeChunkImage> after,
            NativeOwnerStamp owner)
        {
            if (before.Count != Targets.Count || after.Count != Targets.Count)
                throw new InvalidDataException("Preflight images differ from intent inventory.");
            for (int index = 0; index < Targets.Count; index++)
            {
                if (before[index].Coordinate != Targets[index].Coordinate ||
                    before[index].PayloadHash != Targets[index].PayloadHash ||
                    after[index].Coordinate != Targets[index].Coordinate)
                    throw new InvalidDataException("Preflight image coordinates or before commitment differ.");
                // All six neighbour fields must be unchanged between before and after; a proposal
                // may change payload only, not prepared topology.
                NativeChunkTopology b = before[index].Topology;
                NativeChunkTopology a = after[index].Topology;
                if (b.Top != a.Top || b.Bottom != a.Bottom ||
                    b.Left != a.Left || b.Right != a.Right ||
                    b.Forward != a.Forward || b.Back != a.Back)
                    throw new InvalidDataException("Native mutation proposal cannot change prepared topology.");
                // For snapshots, the proposed bytes must equal the requested bytes exactly.
                if (Kind == NativeMutationIntentKind.Snapshot &&
                    !after[index].PayloadOwned.SequenceEqual(SnapshotTargets[index].DesiredPayloadOwned))
                    throw new InvalidDataException("Native proposed snapshot differs from requested bytes.");
            }
            // For writes, a temporary apply body is built only to reuse its check that the after
            // images contain the written contents.
            if (Kind == NativeMutationIntentKind.StableWrites)
                new NativeApplyWritesBody(Writes, owner).RequireAppliedContents(after);
        }
    }

    /// <summary>
    /// Request body that carries a prepared intent; a null intent is rejected at construction.
    /// </summary>
    public sealed class NativeBeginPreparedMutationBody : NativeRequestBody
    {
        public NativeBeginPreparedMutationBody(NativeMutationIntent intent)
            => Intent = intent ?? throw new ArgumentNullException(nameof(intent));
        public NativeMutationIntent Intent { get; }
    }

    /// <summary>
    /// Preflight reply holding sorted before and proposed images, the owner stamp and a non-zero
    /// reservation digest.
    /// </summary>
    public sealed class NativeMutationPreflightReplyBody : NativeReplyBody
    {
        public NativeMutationPreflightReplyBody(
            IEnumerable<NativeChunkImage> beforeImages,
            IEnumerable<NativeChunkImage> proposedImages,
            NativeOwnerStamp ownerStamp,
            Hash256 reservationDigest)
        {
            // Each side is bounded to 256 images.
            var before = NativeProcessCanonical.CopyBounded(beforeImages, 256, nameof(beforeImages));
            var proposed = NativeProcessCanonical.CopyBounded(proposedImages, 256, nameof(proposedImages));
            // Before images must be present and non-null; an empty proposed list fails later, when
            // the two coordinate sequences are compared.
            if (before.Length == 0 || before.Any(row => row == null) ||
                proposed.Any(row => row == null))
                throw new ArgumentException("Full native preflight images required.");
            // Both sides are sorted the same way so they can be compared position by position.
            Array.Sort(before, (a, b) => a.Coordinate.CompareTo(b.Coordinate));
            Array.Sort(proposed, (a, b) => a.Coordinate.CompareTo(b.Coordinate));
            // Only before is checked for duplicates; a duplicate in proposed cannot match the
            // strictly unique before sequence, so it fails there.
            NativeProcessCanonical.EnsureUnique(before.Select(row => row.Coordinate), nameof(beforeImages));
            if (!before.Select(row => row.Coordinate).SequenceEqual(proposed.Select(row => row.Coordinate)))
                throw new ArgumentException("Preflight before/proposed inventories differ.");
            // Image bytes are checked on both sides together, and errors are reported under
            // proposedImages.
            NativeProcessCanonical.RequireImageBytes(before.Concat(proposed), nameof(proposedImages));
            OwnerStamp = ownerStamp ?? throw new ArgumentNullException(nameof(ownerStamp));
            // An all-zero digest is refused as a missing reservation.
            if (reservationDigest.IsZero) throw new ArgumentException("Preflight reservation digest required.");
            BeforeImages = new ReadOnlyCollection<NativeChunkImage>(before);
            ProposedImages = new ReadOnlyCollection<NativeChunkImage>(proposed);
            ReservationDigest = reservationDigest;
        }

        public IReadOnlyList<NativeChunkImage> BeforeImages { get; }
        public IReadOnlyList<NativeChunkImage> ProposedImages { get; }
        public NativeOwnerStamp OwnerStamp { get; }
        public Hash256 ReservationDigest { get; }
    }

    /// <summary>
    /// Derives the preflight reservation digest that binds a session, transaction, begin sequence
    /// and intent to the exact preflight images.
    /// </summary>
    public static class NativePreflightDigest
    {
        public static Hash256 ComputeReservationDigest(NativeSessionIdentity identity, ulong transaction,
            ulong beginSequence, NativeMutationIntent intent, NativeOwnerStamp owner,
            IEnumerable<NativeChunkImage> before, IEnumerable<NativeChunkImage> proposed)
        {
            // The two-argument exception form is not used, so this message becomes the parameter
            // name.
            if (identity == null || intent == null)
                throw new ArgumentNullException("Preflight identity and intent required.");
            // A begin sequence of zero is rejected.
            if (beginSequence == 0) throw new ArgumentOutOfRangeException(nameof(beginSequence));
            // The images are reduced to a seal digest first, using the intent's target coordinates
            // as the coordinate list.
            Hash256 images = NativeMutationSealReceipt.ComputeSealDigest(
                identity.SessionDigest, transaction, before, proposed, owner,
                intent.Targets.Select(row => row.Coordinate));
            return Hash256.Compute(NativeProcessCanonical.Build(w =>
            {
                // The fixed label separates this digest from other hashes built with the same
                // writer; the field order is fixed, and changing any field changes the result.
                w.String("ixdeza.native-preflight-reservation.v1");
                w.Hash(identity.SessionDigest);
                w.UInt64(identity.Epoch);
                w.UInt64(transaction);
                w.UInt64(beginSequence);
                w.Hash(intent.Digest);
                w.Hash(images);
            }));
        }
    }

    /// <summary>
    /// Checks a finished begin, apply and seal exchange against the session identity and frozen
    /// registry, and throws InvalidDataException on the first mismatch.
    /// </summary>
    public static class NativeMutationSealValidator
    {
        public static NativeValidatedMutationSeal Validate(
            NativeSessionIdentity identity,
            NativeRequest beginRequest,
            NativeMutationReadyReplyBody ready,
            NativeRequest applyRequest,
            NativeAppliedReplyBody applied,
            NativeRequest sealRequest,
            NativeSealedReplyBody sealedReply,
            IReadOnlyList<NativeChunkImage> expectedBeforeImages,
            IxdeZa.Core.Content.FrozenContentRegistry content)
        {
            Require(identity != null && ready != null && applied != null && sealedReply != null
                && content != null, "Seal validation requires complete phase and registry inputs.");
            // The registry's mapping and content hashes must match the session's, so content keys
            // are resolved against the registry the session was opened with.
            Require(content.MappingHash == identity.MappingHash &&
                content.ContentHash == identity.ContentHash, "Seal requires its own frozen registry.");
            // Each request must carry the kind for its phase, and apply may be either form.
            Require(beginRequest != null && beginRequest.Kind == NativeRequestKind.BeginMutation
                && applyRequest != null && (applyRequest.Kind == NativeRequestKind.Apply
                    || applyRequest.Kind == NativeRequestKind.ApplyWrites)
                && sealRequest != null && sealRequest.Kind == NativeRequestKind.Seal,
                "Seal requires ordered mutation phases.");
            ulong transaction = beginRequest.TransactionSequence;
            // All three requests must share the session digest, epoch and transaction sequence
            // taken from begin.
            foreach (NativeRequest request in new[] { beginRequest, applyRequest, sealRequest })
                Require(request.SessionDigest == identity.SessionDigest
                    && request.Epoch == identity.Epoch
                    && request.TransactionSequence == transaction,
                    "Mutation phase belongs to another session, epoch or transaction.");
            // The first test runs before the additions, so begin + 1 and begin + 2 cannot wrap.
            // For example, begin 41 requires apply 42 and seal 43.
            Require(beginRequest.RequestSequence <= ulong.MaxValue - 2 &&
                applyRequest.RequestSequence == beginRequest.RequestSequence + 1 &&
                sealRequest.RequestSequence == applyRequest.RequestSequence + 1,
                "Mutation phases must be consecutive.");
            var begin = (NativeBeginMutationBody)beginRequest.Body;
            var sealRequestBody = (NativeSealBody)sealRequest.Body;
            // The caller's expected before images are bounded to 256, must equal the Ready count
            // and be non-null, and are then sorted so that index i lines up with the other lists.
            var expected = NativeProcessCanonical.CopyBounded(expectedBeforeImages, 256,
                nameof(expectedBeforeImages));
            Require(expected.Length == ready.BeforeImages.Count && expected.All(image => image != null),
                "Root before inventory differs.");
            Array.Sort(expected, (a, b) => a.Coordinate.CompareTo(b.Coordinate));
            Require(begin.Targets.Count == expected.Length &&
                applied.Images.Count == expected.Length,
                "Mutation target inventory differs.");
            // Begin targets, Ready before images and Applied images are compared position by
            // position with the sorted expected images, so each must already be in ascending
            // coordinate order.
            for (int index = 0; index < expected.Length; index++)
            {
                Require(begin.Targets[index].Coordinate == expected[index].Coordinate &&
                    begin.Targets[index].PayloadHash == expected[index].PayloadHash,
                    "Begin differs from root before images.");
                RequireSamePersistent(expected[index], ready.BeforeImages[index]);
                Require(applied.Images[index].Coordinate == expected[index].Coordinate,
                    "Applied target inventory differs.");
                RequireSameTopology(expected[index].Topology, applied.Images[index].Topology);
            }
            // The Ready reservation digest is recomputed from the session, transaction, owner and
            // before images.
            Require(ready.ReservationDigest == NativeMutationDigest.ComputeReservationDigest(
                identity, transaction, ready.OwnerStamp, ready.BeforeImages),
                "Mutation reservation digest differs from Ready.");
            // The owner stamp from Ready must match both Applied and the seal request.
            Require(ready.OwnerStamp.Equals(applied.OwnerStamp) &&
                ready.OwnerStamp.Equals(sealRequestBody.ExpectedOwnerStamp),
                "Mutation owner changed.");
            // For a snapshot apply, each target's desired hash and bytes must equal what was
            // actually applied at the same index.
            if (applyRequest.Body is NativeApplyBody snapshotApply)
            {
                Require(snapshotApply.ExpectedOwnerStamp.Equals(ready.OwnerStamp) &&
                    snapshotApply.Targets.Count == expected.Length,
                    "Apply owner or inventory differs.");
                for (int index = 0; index < expected.Length; index++)
                {
                    NativeMutationTarget target = snapshotApply.Targets[index];
                    Require(target.Coordinate == expected[index].Coordinate &&
                        target.ExpectedBeforePayloadHash == expected[index].PayloadHash &&
                        target.DesiredPayloadHash == applied.Images[index].PayloadHash &&
                        target.DesiredPayloadOwned.SequenceEqual(applied.Images[index].PayloadOwned),
                        "Applied snapshot differs from requested bytes.");
                }
            }
            else
            {
                var writes = (NativeApplyWritesBody)applyRequest.Body;
                Require(writes.ExpectedOwnerStamp.Equals(ready.OwnerStamp), "ApplyWrites owner differs.");
                // Only valid content keys are looked up; each must resolve to a voxel declaration
                // in the registry.
                foreach (NativeStableVoxelWrite write in writes.Writes)
                    if (write.ContentKey.IsValid) RequireVoxel(content, write.ContentKey);
                writes.RequireAppliedContents(applied.Images);
            }
            // The seal request's before and after payload-set digests must match the real images,
            // and its notification coordinates must equal the sorted target coordinates.
            Require(sealRequestBody.ExpectedBeforePayloadSetDigest ==
                    NativeMutationDigest.ComputeImagePayloadSetDigest(ready.BeforeImages) &&
                sealRequestBody.ExpectedAfterPayloadSetDigest ==
                    NativeMutationDigest.ComputeImagePayloadSetDigest(applied.Images) &&
                sealRequestBody.ExpectedNotificationCoordinates.SequenceEqual(
                    expected.Select(image => image.Coordinate)),
                "Seal request differs from actual phases.");
            // The receipt must name the same session, transaction, owner and notification
            // coordinates as the request.
            NativeMutationSealReceipt seal = sealedReply.Receipt;
            Require(seal.SessionDigest == identity.SessionDigest &&
                seal.TransactionSequence == transaction &&
                seal.OwnerStamp.Equals(ready.OwnerStamp) &&
                seal.NotificationCoordinates.SequenceEqual(sealRequestBody.ExpectedNotificationCoordinates),
                "Seal receipt identity, transaction, owner or notification inventory differs.");
            Require(seal.BeforeImages.Count == expected.Length &&
                seal.AfterImages.Count == expected.Length,
                "Seal image inventory differs.");
            // Receipt images must match Ready and Applied byte for byte, and every content key
            // decoded from either payload must be a registered voxel.
            for (int index = 0; index < expected.Length; index++)
            {
                RequireSamePersistent(ready.BeforeImages[index], seal.BeforeImages[index]);
                RequireSamePersistent(applied.Images[index], seal.AfterImages[index]);
                ValidateContent(content, ready.BeforeImages[index]);
                ValidateContent(content, applied.Images[index]);
            }
            // Finally, the seal digest is recomputed from the checked images and must equal the
            // receipt's.
            Require(seal.SealDigest == NativeMutationSealReceipt.ComputeSealDigest(
                identity.SessionDigest, transaction, ready.BeforeImages, applied.Images,
                ready.OwnerStamp, sealRequestBody.ExpectedNotificationCoordinates),
                "Seal metadata differs from actual Ready/Applied.");
            // Reached only after every check passes, so a NativeValidatedMutationSeal always
            // carries checked after images.
            return new NativeValidatedMutationSeal(applied.Images);
        }

        /// <summary>
        /// Decodes a stable payload and requires each content key it contains to be a voxel.
        /// </summary>
        private static void ValidateContent(IxdeZa.Core.Content.FrozenContentRegistry content,
            NativeChunkImage image)
        {
            foreach (IxdeZa.Core.Content.ContentKey key in
                VoxelPlay4ChunkCodec.DecodeStable(image.PayloadOwned).ContentKeys)
                RequireVoxel(content, key);
        }

        /// <summary>
        /// A key fails if it does not resolve or if it resolves to a declaration of a kind other
        /// than Voxel.
        /// </summary>
        private static void RequireVoxel(IxdeZa.Core.Content.FrozenContentRegistry content,
            IxdeZa.Core.Content.ContentKey key)
        {
            Require(content.TryResolve(key, out IxdeZa.Core.Kernel.ContentHandle handle) &&
                content.GetDeclaration(handle).Kind == IxdeZa.Core.Content.ContentKind.Voxel,
                "Stable content must resolve to an own frozen voxel declaration.");
        }

        /// <summary>
        /// Compares coordinate, hash and full payload bytes, then topology through the topology
        /// check.
        /// </summary>
        private static void RequireSamePersistent(NativeChunkImage expected, NativeChunkImage actual)
        {
            Require(expected.Coordinate == actual.Coordinate &&
                expected.PayloadHash == actual.PayloadHash &&
                expected.PayloadOwned.SequenceEqual(actual.PayloadOwned),
                "Stable image bytes or topology differ.");
            RequireSameTopology(expected.Topology, actual.Topology);
        }

        /// <summary>
        /// Compares coordinate and all six neighbour fields.
        /// </summary>
        private static void RequireSameTopology(NativeChunkTopology a, NativeChunkTopology b)
        {
            Require(a.Coordinate == b.Coordinate && a.Top == b.Top && a.Bottom == b.Bottom &&
                a.Left == b.Left && a.Right == b.Right && a.Forward == b.Forward && a.Back == b.Back,
                "Mutation cannot change prepared root topology.");
        }

        /// <summary>
        /// Turns every failed condition into InvalidDataException carrying the given message.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidDataException(message);
        }
    }

    /// <summary>
    /// Result of a successful seal validation; its constructor is internal, so within this file
    /// only Validate creates one.
    /// </summary>
    public sealed class NativeValidatedMutationSeal
    {
        /// <summary>
        /// ToArray copies the images, so later changes to the caller's list do not reach
        /// AfterImages.
        /// </summary>
        internal NativeValidatedMutationSeal(IReadOnlyList<NativeChunkImage> images)
            => AfterImages = new ReadOnlyCollection<NativeChunkImage>(images.ToArray());
        public IReadOnlyList<NativeChunkImage> AfterImages { get; }
    }
}
