/*
 * Defines the manifest that ties a world generation to its six bundles. Each bundle is described
 * by a non-zero encoded length and a non-zero hash, and the manifest adds world, mode, generation,
 * slot, owner and lineage. The constructors reject invalid values, while IsValid repeats the same
 * checks for instances, such as default values, that never ran a constructor.
 */
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Identifies one encoded bundle; two descriptors are equal only when both length and hash
    /// match.
    /// </summary>
    public readonly struct IdentityAwareBundleDescriptor : System.IEquatable<IdentityAwareBundleDescriptor>
    {
        public IdentityAwareBundleDescriptor(uint encodedLength, Hash256 hash)
        {
            if (encodedLength == 0) throw new System.ArgumentOutOfRangeException(nameof(encodedLength));
            if (hash.IsZero) throw new System.ArgumentException("A bundle hash must be non-zero.", nameof(hash));
            EncodedLength = encodedLength; Hash = hash;
        }
        public uint EncodedLength { get; }
        public Hash256 Hash { get; }
        /// <summary>
        /// A default instance has length 0, so IsValid is false for it even though the constructor
        /// never produces such a value.
        /// </summary>
        public bool IsValid => EncodedLength != 0 && !Hash.IsZero;
        public bool Equals(IdentityAwareBundleDescriptor other) => EncodedLength == other.EncodedLength && Hash == other.Hash;
        public override bool Equals(object obj) => obj is IdentityAwareBundleDescriptor descriptor && Equals(descriptor);
        /// <summary>
        /// Mixes the length, multiplied by 397 without overflow checks, with the hash's own hash
        /// code.
        /// </summary>
        public override int GetHashCode() => unchecked((int)EncodedLength * 397 ^ Hash.GetHashCode());
        public static bool operator ==(IdentityAwareBundleDescriptor left, IdentityAwareBundleDescriptor right) => left.Equals(right);
        public static bool operator !=(IdentityAwareBundleDescriptor left, IdentityAwareBundleDescriptor right) => !left.Equals(right);
    }

    public readonly struct IdentityAwareGenerationManifest
    {
        public const ushort CurrentSchemaVersion = 1;
        public const ushort DimensionSchemaVersion = 2;
        /// <summary>
        /// Only versions 1 and 2 are accepted here; the constructor itself rejects only 0, so a
        /// manifest with any other version can be built and must be screened with this check.
        /// </summary>
        public static bool IsSupportedSchema(ushort version) => version is CurrentSchemaVersion or DimensionSchemaVersion;
        public IdentityAwareGenerationManifest(ushort schemaVersion, WorldId worldId, Kernel.WorldGameplayMode mode, ulong generation, byte slot, ActorReservationReference owner, ulong durableSecurityLineage,
            IdentityAwareBundleDescriptor world, IdentityAwareBundleDescriptor inventory, IdentityAwareBundleDescriptor progression, IdentityAwareBundleDescriptor ability, IdentityAwareBundleDescriptor bindings, IdentityAwareBundleDescriptor receipts)
        {
            if (schemaVersion == 0) throw new System.ArgumentOutOfRangeException(nameof(schemaVersion));
            if (!worldId.IsValid) throw new System.ArgumentException("A valid world ID is required.", nameof(worldId));
            // Only the two listed gameplay modes may own a manifest; any other enum value,
            // including undefined ones, is rejected.
            if (mode != Kernel.WorldGameplayMode.SharedPersistent && mode != Kernel.WorldGameplayMode.SingleplayerCooperative) throw new System.ArgumentOutOfRangeException(nameof(mode));
            if (generation == 0) throw new System.ArgumentOutOfRangeException(nameof(generation));
            // The slot selects one of two slot file sets, so only 0 and 1 are allowed.
            if (slot > 1) throw new System.ArgumentOutOfRangeException(nameof(slot));
            if (!owner.IsValid) throw new System.ArgumentException("A valid owner reservation is required.", nameof(owner));
            // The owner reservation carries its own world ID, which must equal the manifest's
            // world.
            if (owner.WorldId != worldId) throw new System.ArgumentException("The owner reservation must belong to the manifest world.", nameof(owner));
            if (durableSecurityLineage == 0) throw new System.ArgumentOutOfRangeException(nameof(durableSecurityLineage));
            ValidateDescriptor(world, nameof(world)); ValidateDescriptor(inventory, nameof(inventory));
            ValidateDescriptor(progression, nameof(progression)); ValidateDescriptor(ability, nameof(ability));
            ValidateDescriptor(bindings, nameof(bindings)); ValidateDescriptor(receipts, nameof(receipts));
            SchemaVersion = schemaVersion; WorldId = worldId; Mode = mode; Generation = generation; Slot = slot; Owner = owner; DurableSecurityLineage = durableSecurityLineage;
            World = world; Inventory = inventory; Progression = progression; Ability = ability; Bindings = bindings; Receipts = receipts;
        }
        public ushort SchemaVersion { get; }
        public WorldId WorldId { get; }
        public Kernel.WorldGameplayMode Mode { get; }
        public ulong Generation { get; }
        public byte Slot { get; }
        public ActorReservationReference Owner { get; }
        public ulong DurableSecurityLineage { get; }
        public IdentityAwareBundleDescriptor World { get; }
        public IdentityAwareBundleDescriptor Inventory { get; }
        public IdentityAwareBundleDescriptor Progression { get; }
        public IdentityAwareBundleDescriptor Ability { get; }
        public IdentityAwareBundleDescriptor Bindings { get; }
        public IdentityAwareBundleDescriptor Receipts { get; }
        /// <summary>
        /// Repeats every constructor check so code holding a default or otherwise unconstructed
        /// manifest can reject it; as in the constructor, the schema check only requires non-zero.
        /// </summary>
        internal bool IsValid => SchemaVersion != 0 && WorldId.IsValid && (Mode is Kernel.WorldGameplayMode.SharedPersistent or Kernel.WorldGameplayMode.SingleplayerCooperative) && Generation != 0 && Slot <= 1 && Owner.IsValid && Owner.WorldId == WorldId && DurableSecurityLineage != 0 && World.IsValid && Inventory.IsValid && Progression.IsValid && Ability.IsValid && Bindings.IsValid && Receipts.IsValid;
        private static void ValidateDescriptor(IdentityAwareBundleDescriptor descriptor, string parameterName)
        {
            if (!descriptor.IsValid) throw new System.ArgumentException("A valid bundle descriptor is required.", parameterName);
        }
    }
}
