/*
 * Turns attribute progression requests into store mutations and reports each outcome as a status
 * plus the owner's snapshot. Allocation first resolves the authored attribute key through the
 * active pack set and passes that attribute's maximum rank to the store as the cap; granting and
 * retraining go straight to the store. Every store call carries the caller's expected revision,
 * and Map translates a store rejection into the public status enum.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Immutable outcome of one call; AttributeKey is the requested key for allocations and the
    /// default key for grants and retraining.
    /// </summary>
    public readonly struct AttributeProgressionResult
    {
        public AttributeProgressionResult(AttributeProgressionStatus status,
            ContentKey attributeKey, ProgressionSnapshot snapshot)
        {
            Status = status;
            AttributeKey = attributeKey;
            Snapshot = snapshot;
        }

        public AttributeProgressionStatus Status { get; }
        public ContentKey AttributeKey { get; }
        public ProgressionSnapshot Snapshot { get; }
    }

    /// <summary>
    /// Synchronous mutation boundary for progression. Content authors attribute keys, never table slots.
    /// </summary>
    public sealed class AttributeProgressionRuntime
    {
        private readonly ActiveWorldPackSet _packSet;
        private readonly ProgressionStore _store;

        public AttributeProgressionRuntime(ActiveWorldPackSet packSet, ProgressionStore store)
        {
            _packSet = packSet ?? throw new ArgumentNullException("packSet");
            _store = store ?? throw new ArgumentNullException("store");
        }

        /// <summary>
        /// Grants go to the store unchanged; a non-positive count comes back as InvalidAmount and a
        /// total that would overflow comes back as PointOverflow.
        /// </summary>
        public AttributeProgressionResult GrantPoints(EntityId owner,
            uint expectedRevision, int points)
        {
            ProgressionSnapshot snapshot;
            ProgressionMutationError error;
            // Snapshot is whatever the store wrote to its out parameter, whether or not it
            // accepted; error is only read when the call fails.
            return new AttributeProgressionResult(
                _store.TryGrantAttributePoints(owner, expectedRevision, points,
                    out snapshot, out error) ?
                    AttributeProgressionStatus.Accepted : Map(error),
                default(ContentKey), snapshot);
        }

        public AttributeProgressionResult Allocate(EntityId owner,
            uint expectedRevision, ContentKey attributeKey, int amount)
        {
            ContentHandle attribute;
            // An unknown key is rejected before the owner or revision is looked at, so this status
            // wins even for a missing owner, and nothing is written.
            if (!_packSet.TryResolveAttribute(attributeKey, out attribute))
            {
                ProgressionSnapshot current;
                // The lookup's boolean result is ignored; the returned snapshot is just its out
                // value.
                _store.TryGetSnapshot(owner, out current);
                return new AttributeProgressionResult(
                    AttributeProgressionStatus.UnknownAttribute, attributeKey, current);
            }
            // The definition's MaximumRank becomes the cap, and exceeding it comes back as
            // AttributeCapExceeded.
            WorldAttributeDefinition definition = _packSet.GetAttribute(attribute);
            ProgressionSnapshot snapshot;
            ProgressionMutationError error;
            return new AttributeProgressionResult(
                _store.TryAllocateAttribute(owner, expectedRevision, attribute,
                    amount, definition.MaximumRank, out snapshot, out error) ?
                    AttributeProgressionStatus.Accepted : Map(error),
                attributeKey, snapshot);
        }

        public AttributeProgressionResult Retrain(EntityId owner, uint expectedRevision)
        {
            ProgressionSnapshot snapshot;
            ProgressionMutationError error;
            return new AttributeProgressionResult(
                _store.TryRetrainAttributes(owner, expectedRevision,
                    out snapshot, out error) ?
                    AttributeProgressionStatus.Accepted : Map(error),
                default(ContentKey), snapshot);
        }

        /// <summary>
        /// Only reached on failure; three separate input errors collapse into InvalidAmount, and an
        /// error with no case here throws instead of returning a status.
        /// </summary>
        private static AttributeProgressionStatus Map(ProgressionMutationError error)
        {
            switch (error)
            {
                case ProgressionMutationError.OwnerNotFound:
                    return AttributeProgressionStatus.OwnerNotFound;
                case ProgressionMutationError.RevisionMismatch:
                    return AttributeProgressionStatus.RevisionMismatch;
                case ProgressionMutationError.NonPositiveAttributePoints:
                case ProgressionMutationError.InvalidAttributeId:
                case ProgressionMutationError.NonPositiveAttributeAmount:
                    return AttributeProgressionStatus.InvalidAmount;
                case ProgressionMutationError.InsufficientAttributePoints:
                    return AttributeProgressionStatus.InsufficientPoints;
                case ProgressionMutationError.AttributeCapExceeded:
                    return AttributeProgressionStatus.AttributeCapExceeded;
                case ProgressionMutationError.AttributePointOverflow:
                    return AttributeProgressionStatus.PointOverflow;
                case ProgressionMutationError.NoAttributeAllocations:
                    return AttributeProgressionStatus.NoAllocations;
                default:
                    throw new ArgumentOutOfRangeException("error", error,
                        "Unknown attribute progression mutation error.");
            }
        }
    }
}
