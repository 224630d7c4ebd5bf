/*
 * Serializes inventory and equipment state into a checksummed binary save body and reads it back.
 * Encoding starts either from an InventorySaveImage or straight from the live stores, and both
 * paths write one layout: a header (magic, schema, two length-prefixed strings, three 32-byte
 * hashes), an inventory section, an equipment section, and a 32-byte trailer that the decoder
 * compares with a hash of the body. Every decode goes through DecodeRangeCore, which checks the
 * trailer before parsing and then either builds an image or only validates and collects owner IDs.
 * DecodeIntoStores runs that validation pass first and then parses the body a second time into the
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence
{
    public static class InventorySaveCodec
    {
        private const uint Magic = 0x564E4957; // "WINV"
        /// <summary>
        /// Byte size of every hash field and of the trailer. The decoder skips three of these after
        /// the header strings and strips one from the end of each range.
        /// </summary>
        private const int HashLength = 32;
        /// <summary>
        /// Upper bound, in UTF-8 bytes, that ReadString accepts for the game-pack ID and version
        /// strings; zero-length strings are rejected as well.
        /// </summary>
        private const int MaximumIdentityStringBytes = 256;
        /// <summary>
        /// Decode limit for both the inventory count and the equipment record count, so a corrupt
        /// count cannot presize huge lists or hash sets.
        /// </summary>
        private const int MaximumInventoryCount = 100_000;
        /// <summary>
        /// Slot limit checked on both encode and decode; it also keeps the slot count inside the
        /// UInt16 wire field.
        /// </summary>
        private const int MaximumSlotCount = 1024;

        /// <summary>
        /// Writes an image in the current schema layout, in the owner order that the image
        /// constructor sorted into. Out-of-range UInt16 or byte fields raise OverflowException from
        /// the checked casts, and that exception is not wrapped in InventorySaveException.
        /// </summary>
        public static byte[] Encode(InventorySaveImage image)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            // Only the current schema can be written, because the equipment section below is
            // always emitted. An image whose header was built with an older version is refused
            // here.
            if (image.Header.SchemaVersion != InventorySaveHeader.CurrentSchemaVersion)
                throw new InventorySaveException(
                    InventorySaveError.UnsupportedSchema,
                    string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "Inventory schema v{0} cannot be encoded by the v{1} codec.",
                        image.Header.SchemaVersion,
                        InventorySaveHeader.CurrentSchemaVersion));

            // One 32-byte buffer shared by the three hash writes in the header.
            byte[] hashScratch = new byte[HashLength];
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                WriteHeader(
                    writer,
                    image.Header.GamePackId,
                    image.Header.GamePackVersion,
                    image.Header.PackSetHash,
                    image.Header.MappingHash,
                    image.Header.ContentHash,
                    hashScratch);

                // The inventory count goes out as an Int32. Decode rejects negatives and values
                // above MaximumInventoryCount.
                writer.Write(image.Inventories.Count);
                for (int inventoryIndex = 0; inventoryIndex < image.Inventories.Count; inventoryIndex++)
                {
                    InventorySnapshot inventory = image.Inventories[inventoryIndex];
                    // This check runs before any field of this inventory is written. If it fails,
                    // the partly written stream is discarded with the using block.
                    if (inventory.SlotCount > MaximumSlotCount)
                        throw new InventorySaveException(
                            InventorySaveError.LimitExceeded,
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Inventory {0} exceeds the slot limit.",
                                inventory.Owner));

                    // Per-inventory record as DecodeRangeCore reads it: owner as UInt64, revision
                    // as UInt32, then hotbar count, selected hotbar slot and slot count as UInt16,
                    // then a UInt32 item handle and a UInt16 quantity for each slot. Example: a
                    // 36-slot inventory takes 8+4+6+36*6 = 234 bytes.
                    writer.Write(inventory.Owner.Value);
                    writer.Write(inventory.Revision);
                    // Checked casts turn a negative value or one above 65535 into
                    // OverflowException instead of wrapping it. Decode further requires the hotbar
                    // count to lie in 1..slotCount and the selected slot to be below it.
                    writer.Write(checked((ushort)inventory.HotbarSlotCount));
                    writer.Write(checked((ushort)inventory.SelectedHotbarSlot));
                    writer.Write(checked((ushort)inventory.SlotCount));
                    for (int slot = 0; slot < inventory.SlotCount; slot++)
                    {
                        // Slots are written as they are. The decoder requires handle 0 to have
                        // quantity 0, and a nonzero handle to have a nonzero quantity.
                        ItemStack stack = inventory.GetSlot(slot);
                        writer.Write(stack.Item.Value);
                        writer.Write(stack.Quantity);
                    }
                }

                // The equipment section is written even when it is empty, because schema 3
                // decoding always reads its count field.
                writer.Write(image.Equipments.Count);
                for (int equipmentIndex = 0; equipmentIndex < image.Equipments.Count; equipmentIndex++)
                {
                    EquipmentSnapshot equipment = image.Equipments[equipmentIndex];
                    writer.Write(equipment.Owner.Value);
                    writer.Write(equipment.Revision);
                    // The item count goes out as one byte. The checked cast throws above 255, and
                    // decode accepts at most 10.
                    writer.Write(checked((byte)equipment.Items.Count));
                    for (int itemIndex = 0; itemIndex < equipment.Items.Count; itemIndex++)
                    {
                        EquippedItem item = equipment.Items[itemIndex];
                        // Per equipped item as DecodeRangeCore reads it: slot byte, instance ID as
                        // UInt64, type and capability as UInt32, then the budget as UInt16, byte,
                        // byte, UInt16, UInt32, in exactly this order.
                        writer.Write((byte)item.Slot);
                        writer.Write(item.ItemInstanceId.Value);
                        writer.Write(item.ItemType.Value);
                        // A zero capability value decodes back as default(ContentHandle).
                        writer.Write(item.Capability.Value);
                        writer.Write(item.FormulaBudget.MaximumComplexity);
                        writer.Write(item.FormulaBudget.MaximumWidth);
                        writer.Write(item.FormulaBudget.MaximumHeight);
                        writer.Write(item.FormulaBudget.MaximumPotency);
                        writer.Write(item.FormulaBudget.MaximumReachMillimeters);
                    }
                }

                // Flushes the writer so all bytes are in the stream before it is handed off for
                // the trailer.
                writer.Flush();
                // The decoder expects the last 32 bytes of the result to match a hash of
                // everything before them.
                return SaveGenerationCodec.FinalizeBodyWithSha256Trailer(stream);
            }
        }

        /// <summary>
        /// Streams inventories directly from <paramref name="inventories"/> without copying
        /// the store.
        /// </summary>
        internal static byte[] EncodeFromStores(
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            FrozenContentRegistry content,
            InventoryStore inventories,
            EquipmentStore? equipments = null)
        {
            // The mapping and content hashes come from the registry, not from a header, so they
            // describe the content loaded now.
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (inventories == null) throw new ArgumentNullException(nameof(inventories));

            byte[] hashScratch = new byte[HashLength];

            // Declared outside the writer block so the store's out value can be named in the limit
            // error.
            EntityId oversized = default;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                // Same header as Encode, stamped by WriteHeader with the current schema version.
                WriteHeader(
                    writer,
                    gamePackId,
                    gamePackVersion,
                    packSetHash,
                    content.MappingHash,
                    content.ContentHash,
                    hashScratch);

                // The store writes the inventory count and records itself. A false return is
                // reported as a slot-limit error that names the owner placed in oversized.
                if (!inventories.TryWriteEncodedEntries(writer, MaximumSlotCount, out oversized))
                    throw new InventorySaveException(
                        InventorySaveError.LimitExceeded,
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Inventory {0} exceeds the slot limit.",
                            oversized));

                // With no equipment store, a zero Int32 count still fills the schema-3 equipment
                // section, so the body decodes as an empty equipment list.
                if (equipments != null)
                    equipments.WriteEncodedEntries(writer);
                else
                    writer.Write(0);

                writer.Flush();
                return SaveGenerationCodec.FinalizeBodyWithSha256Trailer(stream);
            }
        }

        /// <summary>
        /// Header layout: UInt32 magic, UInt16 schema, length-prefixed game-pack ID and version
        /// text, then the pack-set, mapping and content hashes in that order. DecodeRangeCore and
        /// DecodeIntoStores read the fields in the same order.
        /// </summary>
        private static void WriteHeader(
            BinaryWriter writer,
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            Hash256 mappingHash,
            Hash256 contentHash,
            byte[] hashScratch)
        {
            writer.Write(Magic);
            writer.Write(InventorySaveHeader.CurrentSchemaVersion);
            WriteString(writer, gamePackId.Value);
            WriteString(writer, gamePackVersion.ToString());
            SaveGenerationCodec.WriteHash(writer, packSetHash, hashScratch);
            SaveGenerationCodec.WriteHash(writer, mappingHash, hashScratch);
            SaveGenerationCodec.WriteHash(writer, contentHash, hashScratch);
        }

        /// <summary>
        /// Decodes a whole array, whose final 32 bytes must be the checksum trailer.
        /// </summary>
        public static InventorySaveImage Decode(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            return DecodeRange(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Runs the full validation pass, checksum included, without building an image, and
        /// discards the owner set.
        /// </summary>
        internal static InventorySaveHeader ValidateHeaderAndStructureRange(
            byte[] bytes,
            int offset,
            int count,
            SHA256Managed? reusableHasher = null)
        {
            return ValidateHeaderAndStructureRange(bytes, offset, count, out _, reusableHasher);
        }

        /// <summary>
        /// Same validation as <see cref="ValidateHeaderAndStructureRange"/>, but also returns
        /// the distinct inventory owner IDs (for cross-checking against a companion actor save).
        /// </summary>
        internal static InventorySaveHeader ValidateHeaderAndStructureRange(
            byte[] bytes,
            int offset,
            int count,
            out HashSet<EntityId> inventoryOwners,
            SHA256Managed? reusableHasher = null)
        {
            // With materializeImage false, DecodeRangeCore checks duplicate inventory owners,
            // duplicate equipment owners and duplicate item instances itself, and returns the
            // owner set it built.
            DecodeRangeCore(
                bytes,
                offset,
                count,
                reusableHasher,
                verifyChecksum: true,
                materializeImage: false,
                out InventorySaveHeader header,
                out InventorySaveImage image,
                out inventoryOwners);

            return header;
        }

        /// <summary>
        /// Applies a verified inventory save body directly into native stores without
        /// materializing duplicate immutable snapshot trees.
        /// </summary>
        internal static InventorySaveHeader DecodeIntoStores(
            byte[] bytes,
            int offset,
            int count,
            InventoryStore inventories,
            EquipmentStore? equipments = null,
            SHA256Managed? reusableHasher = null)
        {
            if (inventories == null) throw new ArgumentNullException(nameof(inventories));

            // Validates magic / schema / checksum before any store mutation.
            InventorySaveHeader header = ValidateHeaderAndStructureRange(bytes, offset, count, reusableHasher);
            // The second parse reads only the body, because the trailing hash was already checked.
            int bodyCount = count - HashLength;

            // Reader failures during this second parse are wrapped the same way as in
            // DecodeRangeCore.
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes, offset, bodyCount, writable: false))
                using (BinaryReader reader = new BinaryReader(ms, Encoding.UTF8, leaveOpen: true))
                {
                    reader.ReadUInt32(); // magic, already validated above
                    // The schema is read again because it decides below whether an equipment
                    // section follows.
                    ushort schemaVersion = reader.ReadUInt16();
                    // The strings are read only to move the reader past them; ReadString still
                    // enforces their length limits.
                    ReadString(reader, "game-pack ID");
                    ReadString(reader, "game-pack version");

                    // pack-set, mapping and content hashes (three 32-byte fields).
                    ms.Position += HashLength * 3;

                    // The store reads the inventory count and records itself, with the same count
                    // and slot limits DecodeRangeCore uses. On failure it reports a message and an
                    // error kind byte.
                    if (!inventories.TryLoadEncodedEntries(
                            reader,
                            MaximumInventoryCount,
                            MaximumSlotCount,
                            out string inventoryError,
                            out byte inventoryErrorKind))
                    {
                        throw MapInventoryStoreError(inventoryErrorKind, inventoryError);
                    }

                    if (equipments != null)
                    {
                        // Equipment is read only from schema 3 bodies. When no equipment store is
                        // passed, the equipment section is left unread.
                        if (schemaVersion >= InventorySaveHeader.CurrentSchemaVersion)
                        {
                            if (!equipments.TryLoadEncodedEntries(
                                    reader,
                                    MaximumInventoryCount,
                                    out string equipmentError,
                                    out byte equipmentErrorKind))
                            {
                                throw MapInventoryStoreError(equipmentErrorKind, equipmentError);
                            }
                        }
                        else
                        {
                            // Schema v2 predates durable equipment records.
                            equipments.ReplaceAll(null);
                        }
                    }

                    // Trailing-byte validation matches the materializing decode path.
                    return header;
                }
            }
            catch (InventorySaveException)
            {
                // Errors that already carry a category pass through unchanged.
                throw;
            }
            catch (Exception ex) when (
                ex is EndOfStreamException ||
                ex is IOException ||
                ex is ArgumentException ||
                ex is OverflowException)
            {
                // Stream and argument failures become InvalidFormat, with the original exception
                // kept as the inner exception.
                throw new InventorySaveException(InventorySaveError.InvalidFormat, "Inventory save body could not be decoded.", ex);
            }
        }

        /// <summary>
        /// Kind 2 maps to LimitExceeded and every other kind value maps to InvalidFormat. Example:
        /// kind 1 with message m yields InvalidFormat carrying m.
        /// </summary>
        private static InventorySaveException MapInventoryStoreError(byte kind, string message)
        {
            InventorySaveError error = kind == 2
                ? InventorySaveError.LimitExceeded
                : InventorySaveError.InvalidFormat;
            return new InventorySaveException(error, message);
        }

        /// <summary>
        /// Builds an InventorySaveImage. Duplicate owners and items are then rejected by the image
        /// constructor, whose ArgumentException DecodeRangeCore maps to InvalidFormat.
        /// </summary>
        internal static InventorySaveImage DecodeRange(
            byte[] bytes,
            int offset,
            int count,
            SHA256Managed? reusableHasher = null)
        {
            DecodeRangeCore(
                bytes,
                offset,
                count,
                reusableHasher,
                verifyChecksum: true,
                materializeImage: true,
                out _,
                out InventorySaveImage image,
                out _);

            return image;
        }

        /// <summary>
        /// This is the single parser for every decode path: it checks the range arguments, then the
        /// checksum trailer, then reads the body in the layout Encode writes. With materializeImage
        /// true it builds snapshot arrays and leaves duplicate checks to InventorySaveImage. With
        /// false it allocates no slot arrays and checks owner and item duplicates with hash sets.
        /// </summary>
        private static void DecodeRangeCore(
            byte[] bytes,
            int offset,
            int count,
            SHA256Managed? reusableHasher,
            bool verifyChecksum,
            bool materializeImage,
            out InventorySaveHeader header,
            out InventorySaveImage image,
            out HashSet<EntityId> inventoryOwners)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            if (offset < 0 || offset > bytes.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));
            // Comparing offset with bytes.Length - count avoids the int overflow that offset +
            // count could hit.
            if (count < 0 || offset > bytes.Length - count)
                throw new ArgumentOutOfRangeException(nameof(count));
            // Floor of 138 bytes: magic 4, schema 2, inventory count 4, plus three header hashes
            // and the trailer at 32 each. The strings need further bytes, so this only rejects
            // clearly short input before hashing.
            if (count < 4 + 2 + 4 + (HashLength * 4))
                throw new InventorySaveException(InventorySaveError.InvalidFormat, "Inventory save is truncated.");

            // The body is everything except the final 32 bytes. Example: count 300 gives a
            // 268-byte body and a trailer at offset + 268.
            int bodyCount = count - HashLength;
            // The checksum is verified before any parsing, so a corrupted body is reported as
            // ChecksumMismatch rather than as a format error.
            if (verifyChecksum
                && SaveGenerationCodec.ComputeRangeHash(bytes, offset, bodyCount, reusableHasher)
                    != Hash256.FromBytes(bytes, offset + bodyCount))
                throw new InventorySaveException(InventorySaveError.ChecksumMismatch, "Inventory save checksum does not match its body.");

            try
            {
                byte[] hashScratch = new byte[HashLength];
                using (MemoryStream stream = new MemoryStream(bytes, offset, bodyCount, writable: false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
                {
                    if (reader.ReadUInt32() != Magic)
                        throw new InventorySaveException(InventorySaveError.InvalidFormat, "Inventory save magic is invalid.");
                    ushort schemaVersion = reader.ReadUInt16();
                    // Schema 2 bodies have no equipment section; 3 is current.
                    const ushort minimumSupportedSchema = 2;
                    if (schemaVersion < minimumSupportedSchema || schemaVersion > InventorySaveHeader.CurrentSchemaVersion)
                        throw new InventorySaveException(
                            InventorySaveError.UnsupportedSchema,
                            string.Format(CultureInfo.InvariantCulture, "Inventory schema v{0} is not supported.", schemaVersion));

                    // The header records the current schema even for a v2 body, so the
                    // schemaVersion read here, not header.SchemaVersion, decides whether equipment
                    // is parsed. If the header constructor throws ArgumentException for an invalid
                    // ID or a zero hash, the catch below turns it into InvalidFormat.
                    header = new InventorySaveHeader(
                        InventorySaveHeader.CurrentSchemaVersion,
                        ContentKey.Parse(ReadString(reader, "game-pack ID")),
                        SemanticVersion.Parse(ReadString(reader, "game-pack version")),
                        ReadHash(reader, hashScratch),
                        ReadHash(reader, hashScratch),
                        ReadHash(reader, hashScratch));

                    // Checked before the count is used to presize the list or set.
                    int inventoryCount = reader.ReadInt32();
                    if (inventoryCount < 0 || inventoryCount > MaximumInventoryCount)
                        throw new InventorySaveException(
                            InventorySaveError.LimitExceeded,
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Inventory count {0} exceeds the decode limit.",
                                inventoryCount));

                    // Exactly one of these two exists: the snapshot list when materializing, the
                    // owner set otherwise.
                    var inventories = materializeImage
                        ? new List<InventorySnapshot>(inventoryCount)
                        : null;
                    var seenInventoryOwners = materializeImage
                        ? null
                        : new HashSet<EntityId>(inventoryCount);
                    List<EquipmentSnapshot>? equipments;

                    for (int inventoryIndex = 0; inventoryIndex < inventoryCount; inventoryIndex++)
                    {
                        var owner = new EntityId(reader.ReadUInt64());
                        // Duplicate owners are checked here only in validation mode; the
                        // materializing path relies on InventorySaveImage to reject them.
                        if (!materializeImage && !seenInventoryOwners!.Add(owner))
                            throw new InventorySaveException(
                                InventorySaveError.InvalidFormat,
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Inventory owner {0} appears more than once.",
                                    owner));

                        uint revision = reader.ReadUInt32();
                        // Read as UInt16 into int, so each value lies in 0..65535 before the range
                        // check.
                        int hotbarSlotCount = reader.ReadUInt16();
                        int selectedHotbarSlot = reader.ReadUInt16();
                        int slotCount = reader.ReadUInt16();
                        // Example: slotCount 36 and hotbarSlotCount 9 accept selected slots 0
                        // through 8. Selected slot 9, a hotbar count of 0, or 1025 slots fail as
                        // LimitExceeded.
                        if (slotCount <= 0 || slotCount > MaximumSlotCount ||
                            hotbarSlotCount <= 0 || hotbarSlotCount > slotCount ||
                            selectedHotbarSlot >= hotbarSlotCount)
                            throw new InventorySaveException(
                                InventorySaveError.LimitExceeded,
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Inventory {0} contains invalid slot metadata.",
                                    owner));

                        ItemStack[]? slots = materializeImage
                            ? new ItemStack[slotCount]
                            : null;
                        for (int slotIndex = 0; slotIndex < slotCount; slotIndex++)
                        {
                            uint itemHandle = reader.ReadUInt32();
                            ushort quantity = reader.ReadUInt16();
                            // Handle 0 marks an empty slot and must carry quantity 0; any other
                            // handle needs a nonzero quantity.
                            if (itemHandle == 0)
                            {
                                if (quantity != 0)
                                    throw new InventorySaveException(
                                        InventorySaveError.InvalidFormat,
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Inventory {0} slot {1} has quantity without an item.",
                                            owner,
                                            slotIndex));
                                if (materializeImage)
                                    slots![slotIndex] = ItemStack.Empty;
                            }
                            else
                            {
                                if (quantity == 0)
                                    throw new InventorySaveException(
                                        InventorySaveError.InvalidFormat,
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Inventory {0} slot {1} has an item without quantity.",
                                            owner,
                                            slotIndex));
                                if (materializeImage)
                                    slots![slotIndex] = new ItemStack(new ContentHandle(itemHandle), quantity);
                            }
                        }

                        if (materializeImage)
                            inventories!.Add(new InventorySnapshot(
                                owner,
                                revision,
                                hotbarSlotCount,
                                selectedHotbarSlot,
                                slots!));
                    }

                    // A v2 body produces an empty equipment list when materializing.
                    equipments = materializeImage ? new List<EquipmentSnapshot>() : null;
                    if (schemaVersion >= InventorySaveHeader.CurrentSchemaVersion) // v3 appends durable equipment records.
                    {
                        int equipmentCount = reader.ReadInt32();
                        if (equipmentCount < 0 || equipmentCount > MaximumInventoryCount)
                            throw new InventorySaveException(
                                InventorySaveError.LimitExceeded,
                                string.Format(CultureInfo.InvariantCulture, "Equipment count {0} exceeds the decode limit.", equipmentCount));
                        // The owner set exists only in validation mode, and only when there are
                        // records to check.
                        var seenEquipmentOwners = !materializeImage && equipmentCount > 0
                            ? new HashSet<EntityId>(equipmentCount)
                            : null;
                        // Instance IDs must be unique across all equipment records, not only
                        // within one owner.
                        var seenEquipmentItems = materializeImage
                            ? null
                            : new HashSet<ItemInstanceId>();
                        if (materializeImage) equipments!.Capacity = equipmentCount;
                        for (int equipmentIndex = 0; equipmentIndex < equipmentCount; equipmentIndex++)
                        {
                            var owner = new EntityId(reader.ReadUInt64());
                            if (seenEquipmentOwners is not null && !seenEquipmentOwners.Add(owner))
                                throw new InventorySaveException(
                                    InventorySaveError.InvalidFormat,
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Equipment owner {0} appears more than once.",
                                        owner));

                            uint revision = reader.ReadUInt32();
                            int itemCount = reader.ReadByte();
                            // A byte is never negative, so only the upper bound of 10 can fail
                            // here.
                            if (itemCount < 0 || itemCount > 10)
                                throw new InventorySaveException(
                                    InventorySaveError.LimitExceeded,
                                    string.Format(CultureInfo.InvariantCulture, "Equipment {0} exceeds the one-item-per-slot limit.", owner));
                            EquippedItem[]? items = materializeImage
                                ? new EquippedItem[itemCount]
                                : null;
                            for (int itemIndex = 0; itemIndex < itemCount; itemIndex++)
                            {
                                var slot = (EquipmentSlot)reader.ReadByte();
                                var item = new ItemInstanceId(reader.ReadUInt64());
                                var type = new ContentHandle(reader.ReadUInt32());
                                uint capabilityValue = reader.ReadUInt32();
                                // Zero decodes to default(ContentHandle) rather than to a handle
                                // built from 0.
                                ContentHandle capability = capabilityValue == 0 ? default : new ContentHandle(capabilityValue);
                                // Budget fields are read in Encode's order: UInt16, byte, byte,
                                // UInt16, UInt32.
                                var budget = new ItemFormulaBudget(
                                    reader.ReadUInt16(),
                                    reader.ReadByte(),
                                    reader.ReadByte(),
                                    reader.ReadUInt16(),
                                    reader.ReadUInt32());
                                if (materializeImage)
                                    items![itemIndex] = new EquippedItem(
                                        slot,
                                        item,
                                        type,
                                        capability,
                                        budget);
                                else if (!seenEquipmentItems!.Add(item))
                                    throw new InventorySaveException(
                                        InventorySaveError.InvalidFormat,
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Equipped item instance {0} appears more than once.",
                                            item));
                            }
                            if (materializeImage)
                                equipments!.Add(new EquipmentSnapshot(owner, revision, items!));
                        }
                    }

                    // Every body byte must be consumed; leftover bytes mean the layout does not
                    // match the schema.
                    if (stream.Position != stream.Length)
                        throw new InventorySaveException(InventorySaveError.InvalidFormat, "Inventory save body contains trailing bytes.");
                    // In validation mode image is null despite its non-nullable type, and the
                    // callers discard it.
                    image = materializeImage
                        ? new InventorySaveImage(header, inventories!, equipments!)
                        : null!;
                    // This is null when materializing, and DecodeRange discards it.
                    inventoryOwners = seenInventoryOwners!;
                }
            }
            catch (InventorySaveException)
            {
                throw;
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is IOException || ex is ArgumentException || ex is OverflowException)
            {
                throw new InventorySaveException(InventorySaveError.InvalidFormat, "Inventory save body could not be decoded.", ex);
            }
        }

        /// <summary>
        /// A short read of a hash field becomes InvalidFormat.
        /// </summary>
        private static Hash256 ReadHash(BinaryReader reader, byte[] scratch32)
        {
            if (!SaveGenerationCodec.TryReadHash(reader, scratch32, out Hash256 hash))
                throw new InventorySaveException(InventorySaveError.InvalidFormat, "A hash field is truncated.");
            return hash;
        }

        /// <summary>
        /// Writes an Int32 byte count followed by the UTF-8 bytes, not BinaryWriter's 7-bit length
        /// prefix. Example: a 4-character ASCII value takes 4 + 4 = 8 bytes.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader, string field)
        {
            var length = reader.ReadInt32();
            // The length is checked before ReadBytes, so a corrupt prefix cannot request a large
            // buffer.
            if (length <= 0 || length > MaximumIdentityStringBytes)
                throw new InventorySaveException(
                    InventorySaveError.LimitExceeded,
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Inventory {0} length {1} is invalid.",
                        field,
                        length));
            var bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so
            // truncation is caught here.
            if (bytes.Length != length)
                throw new InventorySaveException(InventorySaveError.InvalidFormat, "Inventory " + field + " is truncated.");
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
