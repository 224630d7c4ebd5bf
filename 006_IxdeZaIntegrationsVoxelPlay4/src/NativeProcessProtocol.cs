/*
 * Defines the validated message bodies and digests used when staging and applying chunk mutations
 * through the native process protocol. Every collection-taking constructor first copies its input
 * with a bound of 256 rows, rejects null rows, sorts the rows by coordinate and rejects duplicate
 * coordinates. As a result, the stored lists and the computed hashes do not depend on the caller's
 * input order. NativeMutationDigest writes those sorted rows into tagged canonical byte streams
 * and hashes them. The results are the reservation digest and the payload-set digests, which a
 * begin/ready/apply exchange can compare using NativeChunkHash, NativeOwnerStamp and
 * NativeMutationTarget.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Immutable record of one staged request: the session, request and recipe identities plus the
    /// before and after chunk images over a single coordinate closure.
    /// </summary>
    public sealed class NativeStageReceipt
    {
        public NativeStageReceipt(
            Hash256 sessionDigest,
            ulong requestSequence,
            Hash256 requestDigest,
            Hash256 recipeDigest,
            Hash256 overlaySetDigest,
            IEnumerable<ChunkCoord> closure,
            IEnumerable<NativeChunkImage> beforeImages,
            IEnumerable<NativeChunkImage> afterImages,
            NativeStageWitness witness,
            NativeArrivalObservation arrival)
        {
            // All four identity digests must be non-zero, and the sequence must be at least 1.
            if (sessionDigest.IsZero || requestDigest.IsZero || recipeDigest.IsZero || overlaySetDigest.IsZero)
            {
                throw new ArgumentException("Stage receipt digests are required.");
            }
            if (requestSequence == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(requestSequence));
            }

            // The closure is sorted, so Closure is always in coordinate order and can be compared
            // element by element with the sorted image lists below.
            var coordinates = NativeProcessCanonical.CopyBounded(closure, 256, nameof(closure))
                .OrderBy(coordinate => coordinate)
                .ToArray();
            // Rejects an empty closure and any repeated coordinate, since the distinct count drops
            // below the length, e.g. [A, B, A] gives 2 against 3.
            if (coordinates.Length == 0 || coordinates.Distinct().Count() != coordinates.Length)
            {
                throw new ArgumentException("Stage closure must contain unique coordinates.", nameof(closure));
            }
            foreach (var coordinate in coordinates)
            {
                NativeChunkTopology.ValidateCoordinateBounds(coordinate);
            }

            var before = NativeProcessCanonical.CopyBounded(beforeImages, 256, nameof(beforeImages));
            var after = NativeProcessCanonical.CopyBounded(afterImages, 256, nameof(afterImages));
            if (before.Any(image => image == null) || after.Any(image => image == null))
            {
                throw new ArgumentException("Stage image rows cannot be null.");
            }
            before = before.OrderBy(image => image.Coordinate).ToArray();
            after = after.OrderBy(image => image.Coordinate).ToArray();
            // Each image list must cover exactly the closure, with one image per coordinate and no
            // extras. Both sides are sorted, so input order does not matter, but a missing or
            // duplicated image fails here.
            if (!before.Select(image => image.Coordinate).SequenceEqual(coordinates) ||
                !after.Select(image => image.Coordinate).SequenceEqual(coordinates))
            {
                throw new ArgumentException("Stage pre/post images must exactly match the closure.");
            }
            NativeChunkTopology.ValidateClosure(before.Select(image => image.Topology), coordinates);
            NativeChunkTopology.ValidateClosure(after.Select(image => image.Topology), coordinates);
            NativeProcessCanonical.RequireImageBytes(before.Concat(after), nameof(beforeImages));
            // The bound covers both image sets plus the arrival query evidence. 67108864 is 64
            // MiB, so two 40 MiB images (80 MiB) are rejected. Arrival is read null-tolerantly
            // here because its own null check only happens at assignment below.
            long logicalBytes = before.Concat(after).Sum(image => (long)image.PayloadOwned.Length) +
                                (arrival?.QueryEvidence?.ByteLength ?? 0);
            if (logicalBytes > 67108864L)
            {
                throw new ArgumentException("Stage images and arrival witnesses exceed the logical byte bound.");
            }

            SessionDigest = sessionDigest;
            RequestSequence = requestSequence;
            RequestDigest = requestDigest;
            RecipeDigest = recipeDigest;
            OverlaySetDigest = overlaySetDigest;
            Closure = new ReadOnlyCollection<ChunkCoord>(coordinates);
            BeforeImages = new ReadOnlyCollection<NativeChunkImage>(before);
            AfterImages = new ReadOnlyCollection<NativeChunkImage>(after);
            // Witness and arrival are checked last. A null for either still throws, but only after
            // all the image validation has run.
            Witness = witness ?? throw new ArgumentNullException(nameof(witness));
            Arrival = arrival ?? throw new ArgumentNullException(nameof(arrival));
        }

        public Hash256 SessionDigest { get; }
        public ulong RequestSequence { get; }
        public Hash256 RequestDigest { get; }
        public Hash256 RecipeDigest { get; }
        public Hash256 OverlaySetDigest { get; }
        public IReadOnlyList<ChunkCoord> Closure { get; }
        public IReadOnlyList<NativeChunkImage> BeforeImages { get; }
        public IReadOnlyList<NativeChunkImage> AfterImages { get; }
        public NativeStageWitness Witness { get; }
        public NativeArrivalObservation Arrival { get; }
    }

    /// <summary>
    /// Reply body that carries a stage receipt. The receipt must be non-null.
    /// </summary>
    public sealed class NativePreparedReplyBody : NativeReplyBody
    {
        public NativePreparedReplyBody(NativeStageReceipt receipt)
        {
            Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
        }

        public NativeStageReceipt Receipt { get; }
    }


    /// <summary>
    /// Value-equal stamp naming the thread and frame that own a reservation. The apply request
    /// compares it against the stamp reported by the ready reply.
    /// </summary>
    public sealed class NativeOwnerStamp : IEquatable<NativeOwnerStamp>
    {
        public NativeOwnerStamp(int threadId, int frame)
        {
            // The thread id must be positive, while frame 0 is allowed.
            if (threadId <= 0) throw new ArgumentOutOfRangeException(nameof(threadId));
            if (frame < 0) throw new ArgumentOutOfRangeException(nameof(frame));
            ThreadId = threadId;
            Frame = frame;
        }

        public int ThreadId { get; }
        public int Frame { get; }
        public bool Equals(NativeOwnerStamp other) => other != null && ThreadId == other.ThreadId && Frame == other.Frame;
        public override bool Equals(object obj) => Equals(obj as NativeOwnerStamp);
        /// <summary>
        /// Multiplication binds tighter than XOR, so this is (ThreadId * 397) ^ Frame, evaluated
        /// unchecked.
        /// </summary>
        public override int GetHashCode() => ThreadId * 397 ^ Frame;
    }

    /// <summary>
    /// One chunk to rewrite: the payload hash expected before the write and the stable payload to
    /// write, validated against its own hash.
    /// </summary>
    public sealed class NativeMutationTarget
    {
        /// <summary>
        /// Owned buffer. It is never handed out directly except through the internal
        /// DesiredPayloadOwned.
        /// </summary>
        private readonly byte[] _desiredStablePayload;
        public NativeMutationTarget(
            ChunkCoord coordinate,
            Hash256 expectedBeforePayloadHash,
            byte[] desiredStablePayload,
            Hash256 desiredPayloadHash)
            : this(coordinate, expectedBeforePayloadHash, desiredStablePayload, desiredPayloadHash, false)
        {
        }

        /// <summary>
        /// Internal path that takes ownership of the caller's array without cloning, so the caller
        /// must not modify it afterwards. The public constructor clones instead.
        /// </summary>
        internal static NativeMutationTarget AdoptPayload(
            ChunkCoord coordinate,
            Hash256 before,
            byte[] payload,
            Hash256 after)
            => new NativeMutationTarget(coordinate, before, payload, after, true);

        private NativeMutationTarget(
            ChunkCoord coordinate,
            Hash256 expectedBeforePayloadHash,
            byte[] desiredStablePayload,
            Hash256 desiredPayloadHash,
            bool adopt)
        {
            NativeChunkTopology.ValidateCoordinateBounds(coordinate);
            if (expectedBeforePayloadHash.IsZero)
                throw new ArgumentException("Expected before-payload hash is required.", nameof(expectedBeforePayloadHash));
            if (desiredStablePayload == null) throw new ArgumentNullException(nameof(desiredStablePayload));
            // The payload length must be between 1 byte and 64 MiB inclusive.
            if (desiredStablePayload.Length <= 0 || desiredStablePayload.Length > 64 * 1024 * 1024)
                throw new ArgumentException("Desired payload length is outside the allowed range.", nameof(desiredStablePayload));
            if (desiredPayloadHash.IsZero) throw new ArgumentException("Desired payload hash is required.", nameof(desiredPayloadHash));
            // The hash is computed over the stored buffer, not the argument, so the check covers
            // exactly the bytes this target keeps.
            _desiredStablePayload = adopt ? desiredStablePayload : (byte[])desiredStablePayload.Clone();
            if (Hash256.Compute(_desiredStablePayload) != desiredPayloadHash)
                throw new ArgumentException("Desired payload hash does not match its bytes.", nameof(desiredPayloadHash));
            // The payload must also pass the contract's stable decoder for this schema before the
            // target is accepted. Any exception from the decoder aborts construction.
            NativeExecutionContractV1.Instance.DecodeStable(
                "VoxelPlayNative", "WNXC/1", 1U, _desiredStablePayload);
            Coordinate = coordinate;
            ExpectedBeforePayloadHash = expectedBeforePayloadHash;
            DesiredPayloadHash = desiredPayloadHash;
        }

        public ChunkCoord Coordinate { get; }
        public Hash256 ExpectedBeforePayloadHash { get; }
        /// <summary>
        /// Public readers get a fresh copy on each access, which keeps the owned buffer immutable
        /// from outside.
        /// </summary>
        public byte[] DesiredStablePayload => (byte[])_desiredStablePayload.Clone();
        public Hash256 DesiredPayloadHash { get; }
        internal byte[] DesiredPayloadOwned => _desiredStablePayload;
    }

    public static class NativeMutationDigest
    {
        /// <summary>
        /// Hashes the reservation context: session digest and epoch, transaction sequence, owner
        /// stamp, and the full before images in coordinate order. The same inputs in any order
        /// therefore produce the same digest.
        /// </summary>
        public static Hash256 ComputeReservationDigest(
            NativeSessionIdentity identity,
            ulong transactionSequence,
            NativeOwnerStamp ownerStamp,
            IEnumerable<NativeChunkImage> beforeImages)
        {
            if (identity == null || ownerStamp == null) throw new ArgumentNullException("Reservation identity and owner are required.");
            // A sequence of 0 is rejected, matching the stage receipt's rule that sequences start
            // at 1.
            if (transactionSequence == 0) throw new ArgumentOutOfRangeException(nameof(transactionSequence));
            var images = NativeProcessCanonical.CopyBounded(beforeImages, 256, nameof(beforeImages));
            if (images.Length == 0 || images.Any(row => row == null)) throw new ArgumentException("Reservation images are required.", nameof(beforeImages));
            images = images.OrderBy(row => row.Coordinate).ToArray();
            NativeProcessCanonical.EnsureUnique(images.Select(row => row.Coordinate), nameof(beforeImages));
            NativeProcessCanonical.RequireImageBytes(images, nameof(beforeImages));
            return Hash256.Compute(NativeProcessCanonical.Build(writer =>
            {
                // The leading tag string domain-separates this hash from the payload-set digest,
                // which starts with its own tag.
                writer.String("ixdeza.native-reservation.v1");
                writer.Hash(identity.SessionDigest);
                writer.UInt64(identity.Epoch);
                writer.UInt64(transactionSequence);
                writer.Int32(ownerStamp.ThreadId);
                writer.Int32(ownerStamp.Frame);
                // The row count is written before the rows, so the end of the list is unambiguous
                // in the byte stream.
                writer.Int32(images.Length);
                foreach (var image in images) NativeProcessCanonical.WriteImage(writer, image);
            }));
        }

        /// <summary>
        /// Each row is rebuilt through the NativeChunkHash constructor, which re-runs the
        /// coordinate-bounds and non-zero-hash checks on the caller's rows.
        /// </summary>
        public static Hash256 ComputeBeforePayloadSetDigest(IEnumerable<NativeChunkHash> hashes)
            => ComputePayloadSet(hashes?.Select(x => new NativeChunkHash(x.Coordinate, x.PayloadHash)));
        /// <summary>
        /// These three helpers project targets or images into (coordinate, hash) rows, taking the
        /// expected-before hash, the desired hash, or the image's own hash. They then share one
        /// canonical set hash.
        /// </summary>
        public static Hash256 ComputeTargetBeforePayloadSetDigest(IEnumerable<NativeMutationTarget> targets)
            => ComputePayloadSet((targets ?? throw new ArgumentNullException(nameof(targets))).Select(x => new NativeChunkHash(x.Coordinate, x.ExpectedBeforePayloadHash)));
        public static Hash256 ComputeTargetAfterPayloadSetDigest(IEnumerable<NativeMutationTarget> targets)
            => ComputePayloadSet((targets ?? throw new ArgumentNullException(nameof(targets))).Select(x => new NativeChunkHash(x.Coordinate, x.DesiredPayloadHash)));
        public static Hash256 ComputeImagePayloadSetDigest(IEnumerable<NativeChunkImage> images)
            => ComputePayloadSet((images ?? throw new ArgumentNullException(nameof(images))).Select(x => new NativeChunkHash(x.Coordinate, x.PayloadHash)));

        /// <summary>
        /// Shared set hash: sorts the rows by coordinate and requires 1 to 256 unique rows. It then
        /// writes a tag, the count, and each coordinate and hash pair.
        /// </summary>
        private static Hash256 ComputePayloadSet(IEnumerable<NativeChunkHash> hashes)
        {
            var rows = NativeProcessCanonical.CopyBounded(hashes, 256, nameof(hashes));
            if (rows.Any(x => x == null)) throw new ArgumentException("Payload hash rows cannot be null.", nameof(hashes));
            rows = rows.OrderBy(x => x.Coordinate).ToArray();
            if (rows.Length == 0) throw new ArgumentException("Payload set cannot be empty.", nameof(hashes));
            // Once the rows are sorted, duplicates are adjacent, so a single pass finds them. For
            // example, A, B, A sorts to A, A, B and fails at i = 1.
            for (int i = 1; i < rows.Length; i++)
                if (rows[i - 1].Coordinate == rows[i].Coordinate) throw new ArgumentException("Payload coordinates must be unique.", nameof(hashes));
            return Hash256.Compute(NativeProcessCanonical.Build(w =>
            {
                w.String("ixdeza.native-payload-set.v1");
                w.Int32(rows.Length);
                foreach (var row in rows) { w.Coord(row.Coordinate); w.Hash(row.PayloadHash); }
            }));
        }
    }

    /// <summary>
    /// Request to begin a mutation, listing each target chunk with its current payload hash.
    /// </summary>
    public sealed class NativeBeginMutationBody : NativeRequestBody
    {
        public NativeBeginMutationBody(IEnumerable<NativeChunkHash> targets)
        {
            var rows = NativeProcessCanonical.CopyBounded(targets, 256, nameof(targets));
            // Zero rows, a null row, or a zero hash is rejected. More than 256 rows is bounded by
            // the copy above.
            if (rows.Length == 0 || rows.Any(x => x == null || x.PayloadHash.IsZero))
                throw new ArgumentException("Mutation targets require 1 to 256 non-null coordinates and hashes.", nameof(targets));
            // Bounds are checked before sorting. NativeChunkHash has already enforced them too.
            foreach (var row in rows)
                NativeChunkTopology.ValidateCoordinateBounds(row.Coordinate);
            rows = rows.OrderBy(x => x.Coordinate).ToArray();
            NativeProcessCanonical.EnsureUnique(rows.Select(x => x.Coordinate), nameof(targets));
            Targets = new ReadOnlyCollection<NativeChunkHash>(rows);
        }

        public IReadOnlyList<NativeChunkHash> Targets { get; }

        private static void EnsureUnique(IEnumerable<ChunkCoord> values, string parameter)
        {
            var ordered = values.ToArray();
            for (int i = 1; i < ordered.Length; i++)
                if (ordered[i - 1] == ordered[i])
                    throw new ArgumentException("Mutation target coordinates must be unique.", parameter);
        }
    }

    /// <summary>
    /// Pairs a chunk coordinate with a stable payload hash. The coordinate must be in bounds and
    /// the hash non-zero.
    /// </summary>
    public sealed class NativeChunkHash
    {
        public NativeChunkHash(ChunkCoord coordinate, Hash256 payloadHash)
        {
            NativeChunkTopology.ValidateCoordinateBounds(coordinate);
            if (payloadHash.IsZero) throw new ArgumentException("Stable payload hash is required.", nameof(payloadHash));
            Coordinate = coordinate;
            PayloadHash = payloadHash;
        }
        public ChunkCoord Coordinate { get; }
        public Hash256 PayloadHash { get; }
    }

    /// <summary>
    /// Reply to a begin request, carrying the before images, the owner stamp holding the
    /// reservation, and its reservation digest.
    /// </summary>
    public sealed class NativeMutationReadyReplyBody : NativeReplyBody
    {
        public NativeMutationReadyReplyBody(
            IEnumerable<NativeChunkImage> beforeImages,
            NativeOwnerStamp ownerStamp,
            Hash256 reservationDigest)
        {
            var images = NativeProcessCanonical.CopyBounded(beforeImages, 256, nameof(beforeImages));
            if (images.Any(x => x == null)) throw new ArgumentException("Before images cannot contain null rows.", nameof(beforeImages));
            images = images.OrderBy(x => x.Coordinate).ToArray();
            if (images.Length == 0) throw new ArgumentException("Before image set cannot be empty.", nameof(beforeImages));
            NativeProcessCanonical.EnsureUnique(images.Select(x => x.Coordinate), nameof(beforeImages));
            // The images must carry payload bytes. These are the same bytes
            // ComputeReservationDigest writes for each image.
            NativeProcessCanonical.RequireImageBytes(images, nameof(beforeImages));
            // The owner is checked before the digest, so when both are invalid the null-owner
            // error wins.
            OwnerStamp = ownerStamp ?? throw new ArgumentNullException(nameof(ownerStamp));
            if (reservationDigest.IsZero) throw new ArgumentException("Reservation digest is required.", nameof(reservationDigest));
            BeforeImages = new ReadOnlyCollection<NativeChunkImage>(images);
            ReservationDigest = reservationDigest;
        }

        public IReadOnlyList<NativeChunkImage> BeforeImages { get; }
        public NativeOwnerStamp OwnerStamp { get; }
        public Hash256 ReservationDigest { get; }
    }

    /// <summary>
    /// Request to apply the desired payloads, guarded by the owner stamp that is expected to hold
    /// the reservation.
    /// </summary>
    public sealed class NativeApplyBody : NativeRequestBody
    {
        public NativeApplyBody(IEnumerable<NativeMutationTarget> targets, NativeOwnerStamp expectedOwnerStamp)
        {
            var rows = NativeProcessCanonical.CopyBounded(targets, 256, nameof(targets));
            if (rows.Any(x => x == null)) throw new ArgumentException("Mutation targets cannot contain null rows.", nameof(targets));
            rows = rows.OrderBy(x => x.Coordinate).ToArray();
            if (rows.Length == 0) throw new ArgumentException("Mutation target set cannot be empty.", nameof(targets));
            NativeProcessCanonical.EnsureUnique(rows.Select(x => x.Coordinate), nameof(targets));
            // Running total across the sorted rows. It is checked after each addition, so the
            // first row that pushes the sum past 64 MiB triggers the throw. Because each row is at
            // most 64 MiB, the long total cannot overflow.
            long total = 0;
            foreach (var row in rows)
            {
                // Reads the owned buffer rather than DesiredStablePayload, so no copy is made just
                // to measure its length.
                total += row.DesiredPayloadOwned.Length;
                if (total > 67108864L)
                    throw new ArgumentException("Desired payloads exceed the 64 MiB limit.", nameof(targets));
            }
            Targets = new ReadOnlyCollection<NativeMutationTarget>(rows);
            ExpectedOwnerStamp = expectedOwnerStamp ?? throw new ArgumentNullException(nameof(expectedOwnerStamp));
        }

        public IReadOnlyList<NativeMutationTarget> Targets { get; }
        public NativeOwnerStamp ExpectedOwnerStamp { get; }
    }
}
