/*
 * Immutable value naming the exact commit that a world's CURRENT file points to: world, durable
 * lineage, committed generation and manifest hash. The constructor rejects any zero or invalid
 * part, and equality compares all four fields. IsValidAdvancement accepts only a one-step
 * generation increase within the same world and lineage.
 */
using System;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Exact commit identity advertised by a world's current identity-aware manifest.
    /// </summary>
    public readonly struct WorldCommitFence : IEquatable<WorldCommitFence>
    {
        public WorldCommitFence(WorldId worldId, ulong durableLineage,
            ulong committedGeneration, Hash256 manifestHash)
        {
            if (!worldId.IsValid) throw new ArgumentException("A valid world ID is required.", nameof(worldId));
            if (durableLineage == 0UL) throw new ArgumentOutOfRangeException(nameof(durableLineage));
            if (committedGeneration == 0UL) throw new ArgumentOutOfRangeException(nameof(committedGeneration));
            if (manifestHash.IsZero) throw new ArgumentException("A non-zero manifest hash is required.", nameof(manifestHash));

            WorldId = worldId;
            DurableLineage = durableLineage;
            CommittedGeneration = committedGeneration;
            ManifestHash = manifestHash;
        }

        public WorldId WorldId { get; }

        public ulong DurableLineage { get; }

        public ulong CommittedGeneration { get; }

        public Hash256 ManifestHash { get; }

        /// <summary>
        /// A default-initialized struct bypasses the constructor and has all-zero fields, so
        /// callers check this before trusting a fence.
        /// </summary>
        public bool IsValid => WorldId.IsValid && DurableLineage != 0UL
            && CommittedGeneration != 0UL && !ManifestHash.IsZero;

        public bool Equals(WorldCommitFence other)
        {
            return WorldId == other.WorldId && DurableLineage == other.DurableLineage
                && CommittedGeneration == other.CommittedGeneration && ManifestHash == other.ManifestHash;
        }

        public override bool Equals(object obj)
        {
            return obj is WorldCommitFence value && Equals(value);
        }

        /// <summary>
        /// Combines the same four fields that Equals compares, so equal fences hash equally;
        /// unchecked lets the multiplication wrap.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = WorldId.GetHashCode();
                hash = hash * 397 ^ DurableLineage.GetHashCode();
                hash = hash * 397 ^ CommittedGeneration.GetHashCode();
                return hash * 397 ^ ManifestHash.GetHashCode();
            }
        }

        public static bool operator ==(WorldCommitFence left, WorldCommitFence right) => left.Equals(right);

        public static bool operator !=(WorldCommitFence left, WorldCommitFence right) => !left.Equals(right);

        /// <summary>
        /// Advancement is limited to one generation of the same identity.
        /// Callers are responsible for separately authorizing the new manifest hash.
        /// </summary>
        public static bool IsValidAdvancement(WorldCommitFence current, WorldCommitFence candidate)
        {
            // Example: from generation 7, only a candidate at generation 8 with the same world and
            // lineage passes; 9, 7 or a changed lineage fails. The MaxValue guard keeps current +
            // 1 from wrapping to zero.
            return current.IsValid && candidate.IsValid && current.WorldId == candidate.WorldId
                && current.DurableLineage == candidate.DurableLineage
                && current.CommittedGeneration != ulong.MaxValue
                && candidate.CommittedGeneration == current.CommittedGeneration + 1UL;
        }
    }
}
