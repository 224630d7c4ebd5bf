/*
 * Checks persisted Creative receipt streams against their generation manifest and the world commit
 * fence, and decides how a replayed mutation should be treated. Every public validator first runs
 * ValidateBoundGeneration, which size-checks, copies and decodes both byte arrays and ties the
 * receipts to the manifest by length, hash, identity and generation. ValidateAtFence and
 * ValidateAdvancement then anchor that generation to the fence, and ValidateAdvancement also
 * checks the candidate's identity and receipt transition against its predecessor. ClassifyRetry
 * works on an already decoded bundle and reports identity, payload and sequence outcomes as a
 * decision instead of an exception. Validation failures are CreativeOperationReceiptException
 * values built by Failure.
 */
using System;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Validates generation-bound mixed Creative receipts; this validator proves the checksummed bytes form the
    /// authorized receipt transition.
    /// </summary>
    public static class CreativeWorldReceiptValidator
    {
        /// <summary>
        /// Performs only the manifest-to-receipt binding checks, with no generation-one, fence or
        /// predecessor rule, and returns the decoded receipt bundle.
        /// </summary>
        public static CreativeWorldReceiptBundle ValidateManifestBinding(
            byte[] manifestBytes,
            byte[] receiptBytes)
        {
            return ValidateBoundGeneration(manifestBytes, receiptBytes).Receipts;
        }

        public static CreativeWorldReceiptBundle ValidateInitial(byte[] manifestBytes, byte[] receiptBytes)
        {
            var generation = ValidateBoundGeneration(manifestBytes, receiptBytes);
            // A fresh world must be generation one in both manifest and bundle, with high-water
            // zero and no retained receipts; for example, a generation-one manifest whose bundle
            // already holds one receipt fails with GenerationMismatch.
            if (generation.Manifest.Generation != 1UL
                || generation.Receipts.Generation != 1UL
                || generation.Receipts.CommittedHighWater != 0UL
                || generation.Receipts.Receipts.Count != 0)
            {
                throw Failure(
                    CreativeOperationReceiptError.GenerationMismatch,
                    "An initial generation requires generation one and a real empty receipt stream.");
            }

            return generation.Receipts;
        }

        public static CreativeWorldReceiptBundle ValidateAtFence(
            WorldCommitFence fence,
            byte[] manifestBytes,
            byte[] receiptBytes)
        {
            // Accepts the bytes only when they are exactly the generation that the valid fence
            // records as committed.
            var generation = ValidateBoundGeneration(manifestBytes, receiptBytes);
            ValidateFenceAnchor(fence, generation);
            return generation.Receipts;
        }

        public static CreativeWorldReceiptBundle ValidateAdvancement(
            WorldCommitFence fence,
            byte[] predecessorManifestBytes,
            byte[] predecessorReceiptBytes,
            byte[] candidateManifestBytes,
            byte[] candidateReceiptBytes)
        {
            // The predecessor must be the generation the fence currently anchors, so a candidate
            // can only build on what is committed.
            var predecessor = ValidateBoundGeneration(predecessorManifestBytes, predecessorReceiptBytes);
            ValidateFenceAnchor(fence, predecessor);

            var candidate = ValidateBoundGeneration(candidateManifestBytes, candidateReceiptBytes);
            // With a fence at committed generation 5 the candidate must be generation 6; a fence
            // already at ulong.MaxValue is refused first because adding one would wrap to zero.
            if (fence.CommittedGeneration == ulong.MaxValue
                || candidate.Manifest.Generation != fence.CommittedGeneration + 1UL)
            {
                throw Failure(
                    CreativeOperationReceiptError.GenerationMismatch,
                    "The candidate manifest must advance the fenced generation exactly once without wrapping.");
            }

            var predecessorManifest = predecessor.Manifest;
            var candidateManifest = candidate.Manifest;
            // Identity is checked before receipts, so the receipt comparison never runs across
            // different worlds, owners, lineages or streams.
            if (candidateManifest.WorldId != predecessorManifest.WorldId
                || candidateManifest.Mode != predecessorManifest.Mode
                || candidateManifest.Owner != predecessorManifest.Owner
                || candidateManifest.DurableSecurityLineage != predecessorManifest.DurableSecurityLineage
                || candidate.Receipts.StreamId != predecessor.Receipts.StreamId)
            {
                throw Failure(
                    CreativeOperationReceiptError.IdentityMismatch,
                    "World, mode, complete owner, lineage, and operation stream must remain unchanged.");
            }

            ValidateReceiptTransition(predecessor.Receipts, candidate.Receipts);
            return candidate.Receipts;
        }

        /// <summary>
        /// Inventory overload; a mutation whose owner, lineage or stream differs from the bundle
        /// gets IdentityMismatch before its sequence is looked at.
        /// </summary>
        public static CreativeWorldReceiptRetryResult ClassifyRetry(
            CreativeWorldReceiptBundle bundle,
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

            if (!HasMatchingIdentity(
                bundle,
                mutation.Owner,
                mutation.DurableLineage,
                mutation.StreamId))
            {
                return CreativeWorldReceiptRetryResult.WithoutReceipt(
                    CreativeOperationRetryDecision.IdentityMismatch);
            }

            // The hash is passed as a delegate so the mutation is hashed only when a retained
            // receipt at that sequence must be compared.
            return ClassifyRetry(
                bundle,
                mutation.Sequence,
                mutation.Operation,
                () => CreativeOperationReceiptCodec.ComputeCanonicalPayloadHash(mutation));
        }

        /// <summary>
        /// Same flow as the inventory overload, hashing with the block mutation codec instead.
        /// </summary>
        public static CreativeWorldReceiptRetryResult ClassifyRetry(
            CreativeWorldReceiptBundle bundle,
            CreativeBlockMutation mutation)
        {
            if (bundle == null)
            {
                throw new ArgumentNullException(nameof(bundle));
            }

            if (mutation == null)
            {
                throw new ArgumentNullException(nameof(mutation));
            }

            if (!HasMatchingIdentity(
                bundle,
                mutation.Owner,
                mutation.DurableLineage,
                mutation.StreamId))
            {
                return CreativeWorldReceiptRetryResult.WithoutReceipt(
                    CreativeOperationRetryDecision.IdentityMismatch);
            }

            return ClassifyRetry(
                bundle,
                mutation.Sequence,
                mutation.Operation,
                () => CreativeBlockMutationCodec.ComputeCanonicalPayloadHash(mutation));
        }

        /// <summary>
        /// Owner, durable lineage and stream must all be equal; a difference in any one of them
        /// counts as a different identity.
        /// </summary>
        private static bool HasMatchingIdentity(
            CreativeWorldReceiptBundle bundle,
            ActorReservationReference owner,
            ulong durableLineage,
            OperationStreamId streamId)
        {
            return owner == bundle.Owner
                && durableLineage == bundle.DurableLineage
                && streamId == bundle.StreamId;
        }

        /// <summary>
        /// Example with high-water 10 and retained receipts for sequences 7 through 10: sequence 5
        /// gives ReceiptExpired, 9 reads index 2 and gives Duplicate or PayloadMismatch, 11 gives
        /// EligibleNext and 13 gives FutureGap.
        /// </summary>
        private static CreativeWorldReceiptRetryResult ClassifyRetry(
            CreativeWorldReceiptBundle bundle,
            ulong sequence,
            CreativeOperation operation,
            Func<Hash256> computePayloadHash)
        {
            var highWater = bundle.CommittedHighWater;
            if (sequence <= highWater)
            {
                // At or below high-water the sequence was committed; if its receipt is no longer
                // retained, or none are, the result cannot be proven and is reported as expired.
                if (bundle.Receipts.Count == 0 || sequence < bundle.Receipts[0].Sequence)
                {
                    return CreativeWorldReceiptRetryResult.WithoutReceipt(
                        CreativeOperationRetryDecision.ReceiptExpired);
                }

                // Retained receipts are read as consecutive sequences from the first one, so the
                // offset from Receipts[0].Sequence is the list index; checked makes an offset
                // beyond int range throw OverflowException instead of wrapping.
                var index = checked((int)(sequence - bundle.Receipts[0].Sequence));
                var retained = bundle.Receipts[index];
                var payloadHash = computePayloadHash();
                // A committed sequence is a duplicate only when both the operation and the
                // canonical payload hash equal the stored receipt; anything else reuses a sequence
                // with different content.
                if (retained.Operation != operation || retained.PayloadHash != payloadHash)
                {
                    return CreativeWorldReceiptRetryResult.WithoutReceipt(
                        CreativeOperationRetryDecision.PayloadMismatch);
                }

                return CreativeWorldReceiptRetryResult.Duplicate(retained);
            }

            // Reached only for sequences above high-water, so duplicates still resolve after
            // exhaustion; once generation or high-water is ulong.MaxValue no further commit could
            // advance without wrapping.
            if (bundle.Generation == ulong.MaxValue || highWater == ulong.MaxValue)
            {
                return CreativeWorldReceiptRetryResult.WithoutReceipt(
                    CreativeOperationRetryDecision.SequenceExhausted);
            }

            // Only the immediate next sequence may be applied; anything further ahead would leave
            // a gap.
            return sequence == highWater + 1UL
                ? CreativeWorldReceiptRetryResult.WithoutReceipt(
                    CreativeOperationRetryDecision.EligibleNext)
                : CreativeWorldReceiptRetryResult.WithoutReceipt(CreativeOperationRetryDecision.FutureGap);
        }

        private static BoundGeneration ValidateBoundGeneration(
            byte[] manifestBytes,
            byte[] receiptBytes)
        {
            if (manifestBytes == null)
            {
                throw new ArgumentNullException(nameof(manifestBytes));
            }

            if (receiptBytes == null)
            {
                throw new ArgumentNullException(nameof(receiptBytes));
            }

            // Oversize input reports SizeLimitExceeded and undersize reports UnexpectedSize, so a
            // 338-byte manifest and a 336-byte one fail with different errors.
            if (manifestBytes.Length != 337)
            {
                throw Failure(
                    manifestBytes.Length > 337
                        ? CreativeOperationReceiptError.SizeLimitExceeded
                        : CreativeOperationReceiptError.UnexpectedSize,
                    "An identity-aware manifest must contain exactly 337 bytes.");
            }

            // Unlike the manifest check, both too-short and too-long receipt arrays report
            // SizeLimitExceeded.
            if (receiptBytes.Length < 145
                || receiptBytes.Length > 84881)
            {
                throw Failure(
                    CreativeOperationReceiptError.SizeLimitExceeded,
                    "Mixed receipt bytes must contain 145 through 84881 bytes.");
            }

            // The clones are what get hashed and decoded, so every later check sees one snapshot
            // unaffected by later writes to the caller's arrays.
            var manifestCopy = (byte[])manifestBytes.Clone();
            var receiptCopy = (byte[])receiptBytes.Clone();
            IdentityAwareGenerationManifest manifest;
            try
            {
                // Codec failures are rewrapped as InvalidData so callers see one exception type,
                // with the original kept as the inner exception.
                manifest = IdentityAwareGenerationCodec.Decode(manifestCopy);
            }
            catch (IdentityAwareGenerationException error)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "The identity-aware manifest is invalid.",
                    error);
            }

            // The manifest's receipt descriptor must match the receipt bytes in both length and
            // hash before those bytes are decoded at all.
            if ((int)manifest.Receipts.EncodedLength != receiptCopy.Length
                || manifest.Receipts.Hash != Hash256.Compute(receiptCopy))
            {
                throw Failure(
                    CreativeOperationReceiptError.IdentityMismatch,
                    "Receipt bytes do not match the manifest receipt descriptor.");
            }

            var receipts = CreativeWorldReceiptCodec.Decode(receiptCopy);
            // The owner is compared whole, and the owner's world must also be the manifest's
            // world, alongside the durable lineage.
            if (receipts.Owner != manifest.Owner
                || receipts.Owner.WorldId != manifest.WorldId
                || receipts.DurableLineage != manifest.DurableSecurityLineage)
            {
                throw Failure(
                    CreativeOperationReceiptError.IdentityMismatch,
                    "The receipt world, complete owner, or durable lineage does not match the manifest.");
            }

            if (receipts.Generation != manifest.Generation)
            {
                throw Failure(
                    CreativeOperationReceiptError.GenerationMismatch,
                    "The receipt bundle generation does not match the manifest.");
            }

            // A non-Creative generation is still accepted with an empty receipt stream; only a
            // non-empty one is refused.
            if (receipts.Receipts.Count != 0
                && manifest.Mode != WorldGameplayMode.Creative)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "Only a Creative generation may contain committed mixed receipts.");
            }

            // The manifest hash is taken over the exact copied bytes, so the fence check compares
            // byte-for-byte rather than decoded equality.
            return new BoundGeneration(manifest, Hash256.Compute(manifestCopy), receipts);
        }

        private static void ValidateFenceAnchor(
            WorldCommitFence fence,
            BoundGeneration generation)
        {
            if (!fence.IsValid)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "A valid CURRENT commit fence is required.");
            }

            // Every fenced field must match: the hash of the exact manifest bytes, the world, the
            // lineage and the committed generation.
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
            CreativeWorldReceiptBundle predecessor,
            CreativeWorldReceiptBundle candidate)
        {
            // Schema 2 may never go back to schema 1, and a promotion from 1 to 2 is allowed only
            // as an autosave that keeps the high-water and every receipt.
            if (predecessor.SourceSchemaVersion == 2
                && candidate.SourceSchemaVersion == 1)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidTransition,
                    "A schema-2 receipt stream cannot downgrade to schema 1.");
            }

            if (predecessor.SourceSchemaVersion == 1
                && candidate.SourceSchemaVersion == 2)
            {
                if (candidate.CommittedHighWater != predecessor.CommittedHighWater)
                {
                    throw Failure(
                        CreativeOperationReceiptError.InvalidTransition,
                        "Schema promotion must be a receipt-preserving autosave and cannot append a mutation.");
                }

                RequireSameReceipts(predecessor, candidate);
                return;
            }

            // For any other schema pair an unchanged high-water means an autosave with identical
            // receipts, and any change must be a single append.
            var predecessorHighWater = predecessor.CommittedHighWater;
            var candidateHighWater = candidate.CommittedHighWater;
            if (candidateHighWater == predecessorHighWater)
            {
                RequireSameReceipts(predecessor, candidate);
                return;
            }

            if (predecessorHighWater == ulong.MaxValue
                || candidateHighWater != predecessorHighWater + 1UL)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidTransition,
                    "A mutation publication must advance receipt high-water exactly once without wrapping.");
            }

            // Example: a predecessor with 256 receipts and high-water 300 drops its oldest, so 255
            // survive, the candidate must hold 256, candidate[0] must equal predecessor[1], and
            // the last must be sequence 301; with 40 receipts nothing is dropped and the candidate
            // must hold 41.
            var retainedDelta = predecessor.Receipts.Count == 256 ? 1 : 0;
            var survivingCount = predecessor.Receipts.Count - retainedDelta;
            if (candidate.Receipts.Count != survivingCount + 1)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidTransition,
                    "A mutation may append one receipt and evict only the required oldest suffix entry.");
            }

            for (var index = 0; index < survivingCount; index++)
            {
                RequireEqualReceipt(
                    predecessor.Receipts[retainedDelta + index],
                    candidate.Receipts[index]);
            }

            // The appended receipt must carry the new high-water as its sequence and name the
            // candidate's generation as its resulting generation.
            var appended = candidate.Receipts[candidate.Receipts.Count - 1];
            if (appended.Sequence != candidateHighWater
                || appended.ResultingGeneration != candidate.Generation)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidTransition,
                    "The appended receipt must commit the new high-water in the candidate generation.");
            }
        }

        /// <summary>
        /// Autosave rule: the counts must match and receipts are compared pairwise in order.
        /// </summary>
        private static void RequireSameReceipts(
            CreativeWorldReceiptBundle predecessor,
            CreativeWorldReceiptBundle candidate)
        {
            if (candidate.Receipts.Count != predecessor.Receipts.Count)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidTransition,
                    "An autosave must preserve every retained receipt.");
            }

            for (var index = 0; index < predecessor.Receipts.Count; index++)
            {
                RequireEqualReceipt(predecessor.Receipts[index], candidate.Receipts[index]);
            }
        }

        /// <summary>
        /// Equality is whatever CreativeWorldReceipt.Equals defines; one differing receipt fails
        /// the whole transition.
        /// </summary>
        private static void RequireEqualReceipt(
            CreativeWorldReceipt predecessor,
            CreativeWorldReceipt candidate)
        {
            if (!predecessor.Equals(candidate))
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidTransition,
                    "Every overlapping committed receipt must remain semantically identical.");
            }
        }

        /// <summary>
        /// Returns rather than throws, so each call site writes throw Failure(...) and the compiler
        /// sees the branch end.
        /// </summary>
        private static CreativeOperationReceiptException Failure(
            CreativeOperationReceiptError error,
            string message,
            Exception innerException = null)
        {
            return CreativeOperationReceiptCodec.Failure(error, message, innerException);
        }

        /// <summary>
        /// Pairs a decoded manifest with the hash of its exact bytes and its decoded receipts, so
        /// the fence and transition checks all use one validated snapshot.
        /// </summary>
        private readonly struct BoundGeneration
        {
            public BoundGeneration(
                IdentityAwareGenerationManifest manifest,
                Hash256 manifestHash,
                CreativeWorldReceiptBundle receipts)
            {
                Manifest = manifest;
                ManifestHash = manifestHash;
                Receipts = receipts;
            }

            public IdentityAwareGenerationManifest Manifest { get; }

            public Hash256 ManifestHash { get; }

            public CreativeWorldReceiptBundle Receipts { get; }
        }
    }
}
