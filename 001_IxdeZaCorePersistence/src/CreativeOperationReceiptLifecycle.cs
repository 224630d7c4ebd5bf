/*
 * Checks that raw manifest and receipt bytes belong together, pins them to a commit fence, checks
 * one generation step against the next, and sorts an incoming mutation against the committed
 * receipt history. Each public validator starts from ValidateBoundGeneration, which checks sizes,
 * copies both arrays, decodes the manifest, matches the receipt length and hash against the
 * manifest's descriptor, and then decodes the bundle. Fence checks and transition checks run only
 * after that binding succeeds. CreativeOperationReceiptBundle holds the retained receipt suffix as
 * an immutable, bounded value. ClassifyRetry reads a bundle and grants nothing by itself. No
 * member keeps mutable state between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Immutable retained receipt suffix for one operation stream.
    /// A new inventory-mutation generation publishes a new bundle rather than mutating this instance.
    /// </summary>
    public sealed class CreativeOperationReceiptBundle
    {
        /// <summary>
        /// The retained count is always min(committed high-water, 256). For example, high-water 300
        /// keeps 256 receipts with sequences 45 through 300, and high-water 3 keeps exactly three.
        /// </summary>
        public const int MaximumRetainedReceipts = 256;

        /// <summary>
        /// This is a private array built inside the constructor, so nothing outside the bundle
        /// holds a reference that can change its contents.
        /// </summary>
        private readonly CreativeOperationReceipt[] _receipts;
        /// <summary>
        /// A single read-only wrapper is created once and returned by Receipts on each access, so
        /// no new copy is made per call.
        /// </summary>
        private readonly ReadOnlyCollection<CreativeOperationReceipt> _readOnlyReceipts;

        /// <summary>
        /// Creates a bounded receipt bundle. The sequence is the exact oldest-to-newest suffix ending at
        /// the committed high-water; an empty first-generation bundle requires high-water zero.
        /// </summary>
        public CreativeOperationReceiptBundle(
            ActorReservationReference owner,
            ulong durableLineage,
            ulong generation,
            OperationStreamId streamId,
            ulong committedHighWater,
            IEnumerable<CreativeOperationReceipt> receipts)
        {
            if (!owner.IsValid)
            {
                throw new ArgumentException("A complete owner reservation is required.", nameof(owner));
            }

            if (durableLineage == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(durableLineage));
            }

            if (generation == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(generation));
            }

            if (!streamId.IsValid)
            {
                throw new ArgumentException("A valid active operation stream ID is required.", nameof(streamId));
            }

            if (receipts == null)
            {
                throw new ArgumentNullException(nameof(receipts));
            }

            // The cast to int cannot overflow because the value is capped at 256 first.
            int expectedRetained = (int)Math.Min(
                committedHighWater,
                (ulong)MaximumRetainedReceipts);
            List<CreativeOperationReceipt> retained = new List<CreativeOperationReceipt>(expectedRetained);
            // The input is enumerated only once. A 257th element throws before it is added, so an
            // endless or oversized sequence is never fully buffered.
            foreach (CreativeOperationReceipt receipt in receipts)
            {
                if (retained.Count == MaximumRetainedReceipts)
                {
                    throw new ArgumentException(
                        "A receipt bundle cannot enumerate more than 256 receipts.",
                        nameof(receipts));
                }

                retained.Add(receipt);
            }

            // A short or long sequence is rejected here, before any sequence numbers are checked.
            // For example, high-water 5 with four receipts fails at this point.
            if (retained.Count != expectedRetained)
            {
                throw new ArgumentException(
                    "The receipt count must equal min(committed high-water, 256).",
                    nameof(receipts));
            }

            // This rule runs one way only. A later generation may still have high-water zero and
            // no receipts, but generation one may have nothing else.
            if (generation == 1)
            {
                if (committedHighWater != 0 || retained.Count != 0)
                {
                    throw new ArgumentException(
                        "Generation one must contain a real empty receipt stream.",
                        nameof(receipts));
                }
            }

            // This computes the sequence of the oldest retained receipt. With high-water 300 and
            // 256 retained, that is 300 - 256 + 1 = 45. With high-water zero the list is empty and
            // the loop below does not run.
            ulong expectedSequence = committedHighWater == 0
                ? 0
                : committedHighWater - (ulong)retained.Count + 1UL;
            ulong previousResult = 0;
            for (int index = 0; index < retained.Count; index++)
            {
                CreativeOperationReceipt receipt = retained[index];
                if (receipt.Sequence != expectedSequence)
                {
                    throw new ArgumentException(
                        "Receipts must be the exact ascending contiguous suffix ending at high-water.",
                        nameof(receipts));
                }

                // A receipt may record the generation it produced only if that generation is at
                // most the bundle's own generation.
                if (receipt.ResultingGeneration > generation)
                {
                    throw new ArgumentException(
                        "A receipt result cannot be newer than its containing bundle.",
                        nameof(receipts));
                }

                // The first receipt is exempt because previousResult starts at zero and no earlier
                // retained result exists to compare against.
                if (index != 0 && receipt.ResultingGeneration <= previousResult)
                {
                    throw new ArgumentException(
                        "Receipt result generations must increase strictly through the retained suffix.",
                        nameof(receipts));
                }

                // The expected sequence moves forward by one per receipt, which forces the run to
                // be contiguous with no gaps or repeats.
                expectedSequence++;
                previousResult = receipt.ResultingGeneration;
            }

            // All properties are assigned only after every check has passed, so no partially valid
            // instance can be observed.
            Owner = owner;
            DurableLineage = durableLineage;
            Generation = generation;
            StreamId = streamId;
            CommittedHighWater = committedHighWater;
            _receipts = retained.ToArray();
            _readOnlyReceipts = Array.AsReadOnly(_receipts);
        }

        public ActorReservationReference Owner { get; }

        public ulong DurableLineage { get; }

        public ulong Generation { get; }

        public OperationStreamId StreamId { get; }

        public ulong CommittedHighWater { get; }

        public IReadOnlyList<CreativeOperationReceipt> Receipts => _readOnlyReceipts;

        /// <summary>
        /// Creates the valid empty first bundle for a new operation stream at generation one.
        /// </summary>
        public static CreativeOperationReceiptBundle CreateInitial(
            ActorReservationReference owner,
            ulong durableLineage,
            OperationStreamId streamId)
        {
            // This passes generation one, high-water zero and no receipts, which is the only
            // combination the generation-one rule in the constructor accepts.
            return new CreativeOperationReceiptBundle(
                owner,
                durableLineage,
                1,
                streamId,
                0,
                Array.Empty<CreativeOperationReceipt>());
        }
    }

    /// <summary>
    /// No-authority result of classifying an exact-context mutation against retained receipts.
    /// </summary>
    public readonly struct CreativeOperationRetryResult
    {
        /// <summary>
        /// The constructor is private, so a result can only come from the two factories below. That
        /// keeps HasReceipt consistent with whether Receipt is meaningful.
        /// </summary>
        private CreativeOperationRetryResult(
            CreativeOperationRetryDecision decision,
            bool hasReceipt,
            CreativeOperationReceipt receipt)
        {
            Decision = decision;
            HasReceipt = hasReceipt;
            Receipt = receipt;
        }

        public CreativeOperationRetryDecision Decision { get; }

        public bool HasReceipt { get; }

        public CreativeOperationReceipt Receipt { get; }

        internal static CreativeOperationRetryResult WithoutReceipt(CreativeOperationRetryDecision decision)
        {
            // Receipt is set to default here, so callers must check HasReceipt before using it.
            return new CreativeOperationRetryResult(decision, false, default);
        }

        /// <summary>
        /// This is the only factory that attaches a receipt, so only a Duplicate decision ever
        /// carries one.
        /// </summary>
        internal static CreativeOperationRetryResult Duplicate(CreativeOperationReceipt receipt)
        {
            return new CreativeOperationRetryResult(
                CreativeOperationRetryDecision.Duplicate,
                true,
                receipt);
        }
    }

    /// <summary>
    /// Semantic and transition validation between exact manifest bytes, exact receipt bytes and the
    /// runtime commit fence.
    /// </summary>
    public static class CreativeOperationReceiptValidator
    {
        /// <summary>
        /// Validates that exact receipt bytes are bound to exact manifest bytes.
        /// </summary>
        public static CreativeOperationReceiptBundle ValidateManifestBinding(
            byte[] manifestBytes,
            byte[] receiptBytes)
        {
            // This runs only the binding checks. The decoded manifest and its hash are discarded,
            // and no fence is consulted.
            return ValidateBoundGeneration(manifestBytes, receiptBytes).Receipts;
        }

        /// <summary>
        /// Validates the generation-one bundle, which must contain an empty receipt stream.
        /// </summary>
        public static CreativeOperationReceiptBundle ValidateInitial(
            byte[] manifestBytes,
            byte[] receiptBytes)
        {
            // After binding, the bundle's generation already equals the manifest's. The extra
            // checks report any non-initial pair as GenerationMismatch.
            BoundGeneration generation = ValidateBoundGeneration(manifestBytes, receiptBytes);
            if (generation.Manifest.Generation != 1
                || generation.Receipts.Generation != 1
                || generation.Receipts.CommittedHighWater != 0
                || generation.Receipts.Receipts.Count != 0)
            {
                throw Failure(
                    CreativeOperationReceiptError.GenerationMismatch,
                    "An initial generation requires generation one and a real empty receipt stream.");
            }

            return generation.Receipts;
        }

        /// <summary>
        /// Validates exact manifest/receipt bytes against the runtime's CURRENT manifest fence.
        /// </summary>
        public static CreativeOperationReceiptBundle ValidateAtFence(
            WorldCommitFence fence,
            byte[] manifestBytes,
            byte[] receiptBytes)
        {
            BoundGeneration generation = ValidateBoundGeneration(manifestBytes, receiptBytes);
            // The fence is compared only after binding succeeds, so a mismatch here means
            // well-formed bytes that are not the fence's current generation.
            ValidateFenceAnchor(fence, generation);
            return generation.Receipts;
        }

        /// <summary>
        /// Validates that a candidate generation advances the fenced predecessor exactly once, keeps its
        /// world, mode, owner, lineage and operation stream, and carries a valid retained-suffix transition.
        /// </summary>
        public static CreativeOperationReceiptBundle ValidateAdvancement(
            WorldCommitFence fence,
            byte[] predecessorManifestBytes,
            byte[] predecessorReceiptBytes,
            byte[] candidateManifestBytes,
            byte[] candidateReceiptBytes)
        {
            BoundGeneration predecessor = ValidateBoundGeneration(
                predecessorManifestBytes,
                predecessorReceiptBytes);
            // The predecessor must be exactly the fenced generation before the candidate is judged
            // against it.
            ValidateFenceAnchor(fence, predecessor);

            BoundGeneration candidate = ValidateBoundGeneration(candidateManifestBytes, candidateReceiptBytes);
            // The maximum value is tested before adding one, so the sum cannot wrap. For example,
            // fence generation 7 requires candidate generation 8.
            if (fence.CommittedGeneration == ulong.MaxValue
                || candidate.Manifest.Generation != fence.CommittedGeneration + 1)
            {
                throw Failure(
                    CreativeOperationReceiptError.GenerationMismatch,
                    "The candidate manifest must advance the fenced generation exactly once without wrapping.");
            }

            if (candidate.Manifest.WorldId != predecessor.Manifest.WorldId
                || candidate.Manifest.Mode != predecessor.Manifest.Mode
                || candidate.Manifest.Owner != predecessor.Manifest.Owner
                || candidate.Manifest.DurableSecurityLineage != predecessor.Manifest.DurableSecurityLineage
                || candidate.Receipts.StreamId != predecessor.Receipts.StreamId)
            {
                throw Failure(
                    CreativeOperationReceiptError.IdentityMismatch,
                    "World, mode, complete owner, lineage, and operation stream must remain unchanged.");
            }

            // Identity and generation are settled above, so this step only checks how the receipt
            // suffix changed.
            ValidateReceiptTransition(predecessor.Receipts, candidate.Receipts);
            return candidate.Receipts;
        }

        /// <summary>
        /// Classifies a mutation by identity, sequence and canonical payload hash against the retained
        /// receipts. The result grants no authority by itself.
        /// </summary>
        public static CreativeOperationRetryResult ClassifyRetry(
            CreativeOperationReceiptBundle bundle,
            CreativeInventoryMutation mutation)
        {
            if (bundle == null)
            {
                throw new ArgumentNullException(nameof(bundle));
            }

            if (mutation == null)
            {
                throw new ArgumentNullException(nameof(mutation));
            }

            // A foreign owner, lineage or stream is rejected before its sequence is examined, so
            // sequences are never compared across streams.
            if (mutation.Owner != bundle.Owner
                || mutation.DurableLineage != bundle.DurableLineage
                || mutation.StreamId != bundle.StreamId)
            {
                return CreativeOperationRetryResult.WithoutReceipt(
                    CreativeOperationRetryDecision.IdentityMismatch);
            }

            ulong sequence = mutation.Sequence;
            ulong high = bundle.CommittedHighWater;
            // A sequence at or below high-water was already committed, so it can only be a
            // duplicate, an expired receipt, or a conflicting payload.
            if (sequence <= high)
            {
                // An empty list alongside sequence ≤ high-water leaves no receipt to match, so the
                // mutation is reported as expired.
                if (bundle.Receipts.Count == 0)
                {
                    return CreativeOperationRetryResult.WithoutReceipt(
                        CreativeOperationRetryDecision.ReceiptExpired);
                }

                ulong oldest = bundle.Receipts[0].Sequence;
                // Sequences below the oldest retained entry have been evicted. With oldest 45,
                // sequence 44 is reported as expired.
                if (sequence < oldest)
                {
                    return CreativeOperationRetryResult.WithoutReceipt(
                        CreativeOperationRetryDecision.ReceiptExpired);
                }

                // Because the suffix is contiguous and ends at high-water, the offset from the
                // oldest entry is the list index. Sequence 100 with oldest 45 maps to index 55,
                // which is below the count.
                int index = checked((int)(sequence - oldest));
                CreativeOperationReceipt receipt = bundle.Receipts[index];
                // The hash is recomputed from the mutation and compared along with the operation,
                // so the same sequence carrying a different payload is not treated as a duplicate.
                Hash256 canonicalPayloadHash =
                    CreativeOperationReceiptCodec.ComputeCanonicalPayloadHash(mutation);
                if (receipt.Operation != mutation.Operation
                    || receipt.PayloadHash != canonicalPayloadHash)
                {
                    return CreativeOperationRetryResult.WithoutReceipt(
                        CreativeOperationRetryDecision.PayloadMismatch);
                }

                return CreativeOperationRetryResult.Duplicate(receipt);
            }

            // Accepting another mutation would need both the high-water and the generation to grow
            // by one. Either at its maximum means no next step is possible.
            if (bundle.Generation == ulong.MaxValue || high == ulong.MaxValue)
            {
                return CreativeOperationRetryResult.WithoutReceipt(
                    CreativeOperationRetryDecision.SequenceExhausted);
            }

            // Only the sequence directly after high-water is eligible. For example, high-water 10
            // accepts 11.
            if (sequence == high + 1)
            {
                return CreativeOperationRetryResult.WithoutReceipt(
                    CreativeOperationRetryDecision.EligibleNext);
            }

            // Anything further ahead leaves a gap. For example, high-water 10 with sequence 12
            // lands here.
            return CreativeOperationRetryResult.WithoutReceipt(
                CreativeOperationRetryDecision.FutureGap);
        }

        /// <summary>
        /// This groups the decoded manifest, a hash of its exact bytes, and the decoded bundle, so
        /// the fence checks can compare against the bytes and not against a re-encoding.
        /// </summary>
        private readonly struct BoundGeneration
        {
            public BoundGeneration(
                IdentityAwareGenerationManifest manifest,
                Hash256 manifestHash,
                CreativeOperationReceiptBundle receipts)
            {
                Manifest = manifest;
                ManifestHash = manifestHash;
                Receipts = receipts;
            }

            public IdentityAwareGenerationManifest Manifest { get; }

            public Hash256 ManifestHash { get; }

            public CreativeOperationReceiptBundle Receipts { get; }
        }

        private static BoundGeneration ValidateBoundGeneration(byte[] manifestBytes, byte[] receiptBytes)
        {
            if (manifestBytes == null)
            {
                throw new ArgumentNullException(nameof(manifestBytes));
            }

            if (receiptBytes == null)
            {
                throw new ArgumentNullException(nameof(receiptBytes));
            }

            // A manifest longer than the fixed size is reported as a size violation, and a shorter
            // one as a malformed header.
            if (manifestBytes.Length != 337)
            {
                throw Failure(
                    manifestBytes.Length > 337
                        ? CreativeOperationReceiptError.SizeLimitExceeded
                        : CreativeOperationReceiptError.MalformedHeader,
                    "An identity-aware manifest must contain exactly 337 bytes.");
            }

            // Both bounds are inclusive, and bytes that are too short or too long get the same
            // error code.
            if (receiptBytes.Length < 145
                || receiptBytes.Length > 15505)
            {
                throw Failure(
                    CreativeOperationReceiptError.SizeLimitExceeded,
                    "Receipt bytes exceed the exact P3-A1 bundle bounds.");
            }

            // The copies make the descriptor check, the bundle decode and the manifest hash all
            // see the same bytes, even if the caller changes its arrays afterward.
            byte[] isolatedManifest = (byte[])manifestBytes.Clone();
            byte[] isolatedReceipts = (byte[])receiptBytes.Clone();
            IdentityAwareGenerationManifest manifest;
            // Only the manifest codec's own exception is wrapped as InvalidData. Any other
            // exception type passes through unchanged.
            try
            {
                manifest = IdentityAwareGenerationCodec.Decode(isolatedManifest);
            }
            catch (IdentityAwareGenerationException exception)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "The identity-aware manifest is invalid.",
                    exception);
            }

            // The receipt bytes must match both the encoded length and the hash declared in the
            // manifest, so a different receipt file cannot be paired with it.
            if (manifest.Receipts.EncodedLength != (uint)isolatedReceipts.Length
                || manifest.Receipts.Hash != Hash256.Compute(isolatedReceipts))
            {
                throw Failure(
                    CreativeOperationReceiptError.IdentityMismatch,
                    "Receipt bytes do not match the manifest receipt descriptor.");
            }

            CreativeOperationReceiptBundle bundle =
                CreativeOperationReceiptCodec.DecodeBundle(isolatedReceipts);
            // Both the complete owner and the owner's world are compared with the manifest,
            // together with the durable lineage.
            if (bundle.Owner != manifest.Owner
                || bundle.Owner.WorldId != manifest.WorldId
                || bundle.DurableLineage != manifest.DurableSecurityLineage)
            {
                throw Failure(
                    CreativeOperationReceiptError.IdentityMismatch,
                    "The receipt world, complete owner, or durable lineage does not match the manifest.");
            }

            if (bundle.Generation != manifest.Generation)
            {
                throw Failure(
                    CreativeOperationReceiptError.GenerationMismatch,
                    "The receipt bundle generation does not match the manifest.");
            }

            // Outside Creative mode, a generation may carry only an empty receipt list.
            if (bundle.Receipts.Count != 0 && manifest.Mode != WorldGameplayMode.Creative)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "Only a Creative generation may contain committed P3-A1 receipts.");
            }

            // The hash is taken over the copied bytes that were decoded, so the fence comparison
            // matches exactly what was validated.
            Hash256 manifestHash = Hash256.Compute(isolatedManifest);
            return new BoundGeneration(manifest, manifestHash, bundle);
        }

        private static void ValidateFenceAnchor(
            WorldCommitFence fence,
            BoundGeneration generation)
        {
            // An invalid fence is reported separately, before any field comparison.
            if (!fence.IsValid)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "A valid CURRENT commit fence is required.");
            }

            // All four fields must match: manifest hash, world, lineage and committed generation.
            if (fence.ManifestHash != generation.ManifestHash
                || fence.WorldId != generation.Manifest.WorldId
                || fence.DurableLineage != generation.Manifest.DurableSecurityLineage
                || fence.CommittedGeneration != generation.Manifest.Generation)
            {
                throw Failure(
                    CreativeOperationReceiptError.IdentityMismatch,
                    "The exact manifest bytes do not match the CURRENT commit fence.");
            }
        }

        private static void ValidateReceiptTransition(
            CreativeOperationReceiptBundle predecessor,
            CreativeOperationReceiptBundle candidate)
        {
            ulong previousHigh = predecessor.CommittedHighWater;
            ulong candidateHigh = candidate.CommittedHighWater;
            // Equal high-water means no mutation was published, so the candidate must keep the
            // same receipts at the same positions.
            if (candidateHigh == previousHigh)
            {
                if (candidate.Receipts.Count != predecessor.Receipts.Count)
                {
                    throw Failure(
                        CreativeOperationReceiptError.InvalidTransition,
                        "An autosave must preserve every retained receipt.");
                }

                for (int index = 0; index < predecessor.Receipts.Count; index++)
                {
                    RequireEqualReceipt(predecessor.Receipts[index], candidate.Receipts[index]);
                }

                return;
            }

            // Otherwise the high-water must rise by exactly one. The maximum is checked first so
            // the addition cannot wrap.
            if (previousHigh == ulong.MaxValue || candidateHigh != previousHigh + 1)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidTransition,
                    "A mutation publication must advance receipt high-water exactly once without wrapping.");
            }

            // Only a full predecessor drops its oldest entry. For example, 256 receipts for
            // sequences 45 to 300, moving to high-water 301, keep 46 to 300 and append 301. A
            // predecessor with ten receipts keeps all ten and appends the eleventh.
            int evicted = predecessor.Receipts.Count == CreativeOperationReceiptBundle.MaximumRetainedReceipts
                ? 1
                : 0;
            int retainedOldCount = predecessor.Receipts.Count - evicted;
            if (candidate.Receipts.Count != retainedOldCount + 1)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidTransition,
                    "A mutation may append one receipt and evict only the required oldest suffix entry.");
            }

            // Old receipts shift left by the evicted count, so predecessor index evicted + i must
            // equal candidate index i.
            for (int index = 0; index < retainedOldCount; index++)
            {
                RequireEqualReceipt(
                    predecessor.Receipts[evicted + index],
                    candidate.Receipts[index]);
            }

            // The last entry must be the new high-water, and its resulting generation must be the
            // candidate's own generation.
            CreativeOperationReceipt appended =
                candidate.Receipts[candidate.Receipts.Count - 1];
            if (appended.Sequence != candidateHigh
                || appended.ResultingGeneration != candidate.Generation)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidTransition,
                    "The appended receipt must commit the new high-water in the candidate generation.");
            }
        }

        private static void RequireEqualReceipt(
            CreativeOperationReceipt predecessor,
            CreativeOperationReceipt candidate)
        {
            // Equality here uses the receipt type's own != operator.
            if (predecessor != candidate)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidTransition,
                    "Every overlapping committed receipt must remain byte-identical.");
            }
        }

        /// <summary>
        /// Construction of the exception is delegated to the codec, and callers throw the returned
        /// value themselves.
        /// </summary>
        private static CreativeOperationReceiptException Failure(
            CreativeOperationReceiptError error,
            string message,
            Exception innerException = null)
        {
            return CreativeOperationReceiptCodec.Failure(error, message, innerException);
        }
    }
}
