/*
 * Holds the data types the inventory save codec works with, plus the checks around them. The
 * header constructor rejects a zero schema, an invalid game-pack ID, and any hash whose IsZero is
 * true. The image copies its inputs into arrays, sorts them by owner and rejects duplicates, so
 * encoded output is ordered and unique. The compatibility check compares a decoded header with the
 * running game pack and content registry and returns the first mismatch, and the exception tags
 * each failure with an InventorySaveError code.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Versioned persistence header for the entity-owned inventory section(s) of a save generation.
    /// Schema v2 carries game-pack ID / version, pack-set hash, mapping hash, and content hash so a
    /// save can refuse truthfully when the authored catalog changed; v3 appends durable
    /// equipment records as a native section.
    /// </summary>
    public readonly struct InventorySaveHeader
    {
        /// <summary>
        /// The codec writes only this version and reads versions 2 through this one.
        /// </summary>
        public const ushort CurrentSchemaVersion = 3;

        public InventorySaveHeader(
            ushort schemaVersion,
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            Hash256 mappingHash,
            Hash256 contentHash)
        {
            // A default-constructed struct skips these checks and carries a zero schema and zero
            // hashes.
            if (schemaVersion == 0) throw new ArgumentOutOfRangeException(nameof(schemaVersion));
            if (!gamePackId.IsValid) throw new ArgumentException("Game-pack ID must be valid.", nameof(gamePackId));
            if (packSetHash.IsZero) throw new ArgumentException("Pack-set hash must be non-zero.", nameof(packSetHash));
            if (mappingHash.IsZero) throw new ArgumentException("Mapping hash must be non-zero.", nameof(mappingHash));
            if (contentHash.IsZero) throw new ArgumentException("Content hash must be non-zero.", nameof(contentHash));
            SchemaVersion = schemaVersion;
            GamePackId = gamePackId;
            GamePackVersion = gamePackVersion;
            PackSetHash = packSetHash;
            MappingHash = mappingHash;
            ContentHash = contentHash;
        }

        public ushort SchemaVersion { get; }
        public ContentKey GamePackId { get; }
        public SemanticVersion GamePackVersion { get; }
        public Hash256 PackSetHash { get; }
        public Hash256 MappingHash { get; }
        public Hash256 ContentHash { get; }
    }

    /// <summary>
    /// Holds every inventory and equipment snapshot in arrays sorted by owner, so the adjacent-pair
    /// checks below find duplicate owners.
    /// </summary>
    public sealed class InventorySaveImage
    {
        private readonly InventorySnapshot[] _inventories;
        private readonly EquipmentSnapshot[] _equipments;

        public InventorySaveImage(
            InventorySaveHeader header,
            IEnumerable<InventorySnapshot> inventories,
            IEnumerable<EquipmentSnapshot>? equipments = null)
        {
            Header = header;
            _inventories = AbilityActorSaveState.CopyToArray(inventories);
            _equipments = AbilityActorSaveState.CopyToArray(equipments);
            // Nulls are rejected before sorting because the sort comparer reads Owner from every
            // element.
            for (int i = 0; i < _inventories.Length; i++)
            {
                if (_inventories[i] is null)
                    throw new ArgumentException("Inventory snapshots cannot contain null entries.", nameof(inventories));
            }
            if (_inventories.Length > 1)
                Array.Sort(_inventories, (a, b) => a.Owner.CompareTo(b.Owner));
            // After sorting, equal owners sit next to each other. Example: owners 7, 3, 7 sort to
            // 3, 7, 7, and the check fails at index 2.
            for (int i = 1; i < _inventories.Length; i++)
            {
                if (_inventories[i].Owner.Equals(_inventories[i - 1].Owner))
                    throw new ArgumentException(
                        string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Inventory owner {0} appears more than once.",
                            _inventories[i].Owner),
                        nameof(inventories));
            }
            for (int i = 0; i < _equipments.Length; i++)
            {
                if (_equipments[i] is null)
                    throw new ArgumentException("Equipment snapshots cannot contain null entries.", nameof(equipments));
            }
            if (_equipments.Length > 1)
                Array.Sort(_equipments, (a, b) => a.Owner.CompareTo(b.Owner));
            // Instance IDs are tracked across all owners, so one instance equipped by two entities
            // is rejected.
            var itemIds = new System.Collections.Generic.HashSet<ItemInstanceId>();
            for (int i = 0; i < _equipments.Length; i++)
            {
                var equipment = _equipments[i];
                if (i > 0 && equipment.Owner.Equals(_equipments[i - 1].Owner))
                    throw new ArgumentException(
                        string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Equipment owner {0} appears more than once.",
                            equipment.Owner),
                        nameof(equipments));
                for (int item = 0; item < equipment.Items.Count; item++)
                    if (!itemIds.Add(equipment.Items[item].ItemInstanceId))
                        throw new ArgumentException(
                            string.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "Equipped item instance {0} appears more than once.",
                                equipment.Items[item].ItemInstanceId),
                            nameof(equipments));
            }
        }

        public InventorySaveHeader Header { get; }
        public IReadOnlyList<InventorySnapshot> Inventories => _inventories;
        public IReadOnlyList<EquipmentSnapshot> Equipments => _equipments;
    }

    /// <summary>
    /// Runs its checks in a fixed order and returns the first mismatch, so a save with both a wrong
    /// version and a wrong pack-set hash reports GamePackVersionMismatch.
    /// </summary>
    public static class InventorySaveCompatibility
    {
        public static InventorySaveCompatibilityError Validate(
            InventorySaveHeader header,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content)
        {
            if (!expectedGamePackId.IsValid)
                throw new ArgumentException("Expected game-pack ID must be valid.", nameof(expectedGamePackId));
            if (content is null) throw new ArgumentNullException(nameof(content));
            // Decoded headers always carry the current schema, so this fails only for headers
            // built directly with another version.
            if (header.SchemaVersion != InventorySaveHeader.CurrentSchemaVersion)
                return InventorySaveCompatibilityError.UnsupportedSchema;
            if (!header.GamePackId.Equals(expectedGamePackId))
                return InventorySaveCompatibilityError.GamePackMismatch;
            if (!header.GamePackVersion.Equals(expectedGamePackVersion))
                return InventorySaveCompatibilityError.GamePackVersionMismatch;
            if (!header.PackSetHash.Equals(expectedPackSetHash))
                return InventorySaveCompatibilityError.PackSetMismatch;
            // The mapping and content hashes are compared with the registry as it is loaded now.
            if (!header.MappingHash.Equals(content.MappingHash))
                return InventorySaveCompatibilityError.MappingMismatch;
            if (!header.ContentHash.Equals(content.ContentHash))
                return InventorySaveCompatibilityError.ContentMismatch;
            return InventorySaveCompatibilityError.None;
        }
    }

    /// <summary>Thrown when a save-generation inventory section cannot be encoded, decoded, or applied.</summary>
    public sealed class InventorySaveException : Exception
    {
        /// <summary>
        /// Code lets callers tell checksum, schema, limit and format failures apart without parsing
        /// the message.
        /// </summary>
        public InventorySaveException(InventorySaveError code, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            Code = code;
        }

        public InventorySaveError Code { get; }
    }
}
