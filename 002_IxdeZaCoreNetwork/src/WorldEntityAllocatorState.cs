/*
 * Tracks, for one world and durable lineage, a publication revision and a high-water mark from
 * which entity IDs are issued. CreateInitial starts at revision 1 and high water 0. TryPrepareNext
 * computes the next state and an entity ID equal to the new high water, leaving the current value
 * unchanged. IsValidAdvancement accepts a proposed state only if it is exactly that one step.
 * WorldEntityAllocatorCoverage tests whether an actor reference's ID lies at or below a snapshot's
 * high water for the expected world and lineage.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// Complete durable v1 allocator boundary. Both values are printed public
    /// journal data and exclude every live session and account credential.
    /// </summary>
    public readonly struct WorldEntityAllocatorState : IEquatable<WorldEntityAllocatorState>
    {
        public WorldEntityAllocatorState(
            WorldId worldId,
            ulong durableLineage,
            ulong publicationRevision,
            ulong highWater)
        {
            if (!worldId.IsValid)
                throw new ArgumentException("A valid world ID is required.", nameof(worldId));
            // Zero is the unset value for lineage and revision. HighWater may be zero, which means
            // no ID has been issued yet.
            if (durableLineage == 0UL)
                throw new ArgumentOutOfRangeException(nameof(durableLineage));
            if (publicationRevision == 0UL)
                throw new ArgumentOutOfRangeException(nameof(publicationRevision));

            WorldId = worldId;
            DurableLineage = durableLineage;
            PublicationRevision = publicationRevision;
            HighWater = highWater;
        }

        public WorldId WorldId { get; }

        public ulong DurableLineage { get; }

        public ulong PublicationRevision { get; }

        public ulong HighWater { get; }

        public bool IsValid =>
            WorldId.IsValid && DurableLineage != 0UL && PublicationRevision != 0UL;

        /// <summary>
        /// Example: CreateInitial(w, 7) gives revision 1 and high water 0. One TryPrepareNext then
        /// yields revision 2, high water 1 and entity ID 1.
        /// </summary>
        public static WorldEntityAllocatorState CreateInitial(
            WorldId worldId,
            ulong durableLineage) =>
            new WorldEntityAllocatorState(worldId, durableLineage, 1UL, 0UL);

        /// <summary>
        /// Prepares, but does not publish, the next candidate. A false result
        /// is identity exhaustion and must be checked before any live claim.
        /// </summary>
        public bool TryPrepareNext(
            out WorldEntityAllocatorState candidate,
            out EntityId entityId)
        {
            // The outs are cleared first, so every false return leaves both at their defaults.
            candidate = default;
            entityId = default;
            if (!IsValid)
                return false;
            // Stops before either counter would wrap past ulong.MaxValue, which is the exhaustion
            // case named in the summary.
            if (PublicationRevision == ulong.MaxValue || HighWater == ulong.MaxValue)
                return false;

            ulong newHighWater = HighWater + 1UL;
            // Both counters advance by exactly one, so the candidate always passes
            // IsValidAdvancement against this state.
            candidate = new WorldEntityAllocatorState(
                WorldId,
                DurableLineage,
                PublicationRevision + 1UL,
                newHighWater);
            entityId = new EntityId(newHighWater);
            return true;
        }

        /// <summary>
        /// A lifecycle record must publish exactly one generation and one
        /// identifier together. Equal or rollback publication is rejected.
        /// </summary>
        public static bool IsValidAdvancement(
            WorldEntityAllocatorState current,
            WorldEntityAllocatorState proposed)
        {
            if (!current.IsValid || !proposed.IsValid)
                return false;
            // A state from another world or lineage is never a valid successor, even when its
            // counters line up.
            if (current.WorldId != proposed.WorldId ||
                current.DurableLineage != proposed.DurableLineage)
            {
                return false;
            }
            // Guards the + 1UL below. In an unchecked build, a current HighWater of ulong.MaxValue
            // would wrap to 0 and match a proposed high water of 0.
            if (current.PublicationRevision == ulong.MaxValue ||
                current.HighWater == ulong.MaxValue)
            {
                return false;
            }

            // Example: current (revision 4, high water 3) accepts only (5, 4). It rejects (5, 5),
            // (4, 4) and (3, 2).
            return proposed.PublicationRevision == current.PublicationRevision + 1UL &&
                proposed.HighWater == current.HighWater + 1UL;
        }

        public bool Equals(WorldEntityAllocatorState other) =>
            WorldId == other.WorldId &&
            DurableLineage == other.DurableLineage &&
            PublicationRevision == other.PublicationRevision &&
            HighWater == other.HighWater;

        public override bool Equals(object obj) =>
            obj is WorldEntityAllocatorState other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = WorldId.GetHashCode();
                hash = hash * 397 ^ DurableLineage.GetHashCode();
                hash = hash * 397 ^ PublicationRevision.GetHashCode();
                return hash * 397 ^ HighWater.GetHashCode();
            }
        }

        public static bool operator ==(
            WorldEntityAllocatorState left,
            WorldEntityAllocatorState right) => left.Equals(right);

        public static bool operator !=(
            WorldEntityAllocatorState left,
            WorldEntityAllocatorState right) => !left.Equals(right);
    }

    /// <summary>
    /// Host-private proof guard. Coverage is meaningless without the complete
    /// snapshot's world and durable-lineage context.
    /// </summary>
    public static class WorldEntityAllocatorCoverage
    {
        /// <summary>
        /// Returns false for any invalid input or any mismatch of world or lineage before
        /// comparing, so one world's high water never judges another's reference. Example: with
        /// HighWater 1, an actor ID value of 1 is covered and 2 is not.
        /// </summary>
        public static bool IsActorReferenceWithinHighWaterCoverage(
            WorldEntityAllocatorState snapshot,
            WorldId expectedWorldId,
            ulong expectedDurableLineage,
            ActorReservationReference reference)
        {
            if (!snapshot.IsValid ||
                !expectedWorldId.IsValid ||
                expectedDurableLineage == 0UL ||
                !reference.IsValid ||
                snapshot.WorldId != expectedWorldId ||
                reference.WorldId != expectedWorldId ||
                snapshot.DurableLineage != expectedDurableLineage)
            {
                return false;
            }

            // Integer comparison of untrusted claims cannot overflow.
            return reference.ActorId.Value <= snapshot.HighWater;
        }
    }
}
