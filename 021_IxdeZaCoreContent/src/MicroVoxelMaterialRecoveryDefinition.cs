/*
 * Value type that maps a microvoxel material key to the inventory item handle recovered from it
 * and to the number of recovery units in one full block. The constructor requires a valid key, a
 * valid handle and a positive unit count, which defaults to 4096. Equality, hashing and the == and
 * != operators all compare the same three fields, so instances that compare equal also hash equal.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>Canonical integral recovery value for one microvoxel material.</summary>
    public readonly struct MicroVoxelMaterialRecoveryDefinition :
        IEquatable<MicroVoxelMaterialRecoveryDefinition>
    {
        /// <summary>Default number of recovery units equal to one full block.</summary>
        public const int DefaultUnitsPerFullBlock = 4096;

        /// <summary>Constructs a recovery mapping.</summary>
        public MicroVoxelMaterialRecoveryDefinition(
            ContentKey materialKey,
            ContentHandle canonicalBlockItem,
            int unitsPerFullBlock = DefaultUnitsPerFullBlock)
        {
            if (!materialKey.IsValid)
                throw new ArgumentException("Material key must be valid.", nameof(materialKey));
            if (!canonicalBlockItem.IsValid)
                throw new ArgumentException("Canonical block item handle must be valid.", nameof(canonicalBlockItem));
            // Zero or a negative value is rejected, so a block always counts as at least one
            // recovery unit.
            if (unitsPerFullBlock <= 0)
                throw new ArgumentOutOfRangeException(nameof(unitsPerFullBlock));

            MaterialKey = materialKey;
            CanonicalBlockItem = canonicalBlockItem;
            UnitsPerFullBlock = unitsPerFullBlock;
        }

        /// <summary>Stable voxel material content key.</summary>
        public ContentKey MaterialKey { get; }

        /// <summary>Canonical inventory item for this material.</summary>
        public ContentHandle CanonicalBlockItem { get; }

        /// <summary>Integral recovery units represented by one full block.</summary>
        public int UnitsPerFullBlock { get; }

        /// <summary>Value equality.</summary>
        public bool Equals(MicroVoxelMaterialRecoveryDefinition other)
        {
            return MaterialKey.Equals(other.MaterialKey) &&
                   CanonicalBlockItem.Equals(other.CanonicalBlockItem) &&
                   UnitsPerFullBlock == other.UnitsPerFullBlock;
        }

        /// <summary>Value equality.</summary>
        public override bool Equals(object obj)
        {
            // A null argument or a boxed value of another type returns false before the typed
            // Equals runs.
            return obj is MicroVoxelMaterialRecoveryDefinition definition &&
                   Equals(definition);
        }

        /// <summary>Hash suitable for immutable dictionaries.</summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = MaterialKey.GetHashCode();
                // Multiplying by 397 before each XOR mixes the three field hashes so that their
                // order matters. unchecked lets the products wrap around instead of throwing in a
                // checked build.
                hash = (hash * 397) ^ CanonicalBlockItem.GetHashCode();
                return (hash * 397) ^ UnitsPerFullBlock;
            }
        }

        /// <summary>Value equality.</summary>
        public static bool operator ==(
            MicroVoxelMaterialRecoveryDefinition left,
            MicroVoxelMaterialRecoveryDefinition right)
        {
            return left.Equals(right);
        }

        /// <summary>Value inequality.</summary>
        public static bool operator !=(
            MicroVoxelMaterialRecoveryDefinition left,
            MicroVoxelMaterialRecoveryDefinition right)
        {
            // Defined as the negation of Equals, so == and != never disagree.
            return !left.Equals(right);
        }
    }
}
