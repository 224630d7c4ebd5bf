/*
 * Converts a world save image (header, optional generation provenance, chunk snapshots, crops and
 * gathering nodes) to and from one binary blob that ends in a SHA-256 trailer, and converts live
 * gathering nodes to and from their saved rows. Encode and DecodeRange must write and read fields
 * in exactly the same order, and the header's schema version decides which optional sections
 * appear. Decode checks the whole-body hash before parsing anything, then checks each chunk
 * payload against its own stored hash. Capture turns runtime node handles into content keys sorted
 * by node ID, and Resolve maps those keys back through the active pack set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence
{
    /// <summary>Codec for portable server-owned world saves and chunk snapshots.</summary>
    public static class WorldSaveCodec
    {
        /// <summary>
        /// The first four bytes of every encoded body; DecodeRange rejects anything that does not
        /// start with it.
        /// </summary>
        private const uint Magic = 0x53584E57u; // WNXS
        private const int HashLength = 32;
        private const int GuidLength = 16;
        /// <summary>
        /// Limit in UTF-8 bytes, not characters, for length-prefixed strings; ReadString allows 1
        /// to 256 bytes.
        /// </summary>
        private const int MaximumIdentityStringBytes = 256;
        /// <summary>
        /// Also serves as the cap for crop and gathering-node counts, so the list capacities set
        /// while decoding stay bounded.
        /// </summary>
        private const int MaximumChunkCount = 1000000;
        /// <summary>
        /// 64 * 1024 * 1024 = 67,108,864 bytes per chunk payload.
        /// </summary>
        private const int MaximumChunkPayloadBytes = 64 * 1024 * 1024;

        /// <summary>Encodes a world image with SHA-256 body and payload checks.</summary>
        public static byte[] Encode(WorldSaveImage image)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            // Scratch buffers are shared by every hash and GUID write in this call, so each field
            // does not allocate its own array.
            byte[] hashScratch = new byte[HashLength];
            byte[] guidScratch = new byte[GuidLength];
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                // The schema version written here decides which optional sections follow, and the
                // reader applies the same tests in the same order.
                writer.Write(image.Header.SchemaVersion);
                WriteString(writer, image.Header.GamePackId.Value);
                WriteString(writer, image.Header.GamePackVersion.ToString());
                SaveGenerationCodec.WriteHash(writer, image.Header.PackSetHash, hashScratch);
                SaveGenerationCodec.WriteHash(writer, image.Header.MappingHash, hashScratch);
                SaveGenerationCodec.WriteHash(writer, image.Header.ContentHash, hashScratch);
                // Only schemas 5 and 7 carry provenance; for other schemas the image's provenance
                // is not written at all.
                if (WorldSaveHeader.IsGenerationAwareSchema(image.Header.SchemaVersion))
                    WriteGenerationProvenance(writer, image.GenerationProvenance, hashScratch, guidScratch);
                // Every list is prefixed by its Int32 count, which the reader checks against
                // MaximumChunkCount before looping.
                writer.Write(image.Chunks.Count);
                for (int i = 0; i < image.Chunks.Count; i++)
                {
                    WorldChunkSnapshot chunk = image.Chunks[i];
                    writer.Write(chunk.Chunk.X);
                    writer.Write(chunk.Chunk.Y);
                    writer.Write(chunk.Chunk.Z);
                    writer.Write(chunk.Revision);
                    // Flags are stored as 16 bits and cast back from UInt16 on read.
                    writer.Write(unchecked((ushort)chunk.Flags));
                    // Payload length comes before the payload hash, and the payload bytes come
                    // last, matching the read order in DecodeRange.
                    writer.Write(chunk.PayloadLength);
                    SaveGenerationCodec.WriteHash(writer, chunk.PayloadHash, hashScratch);
                    writer.Write(chunk.PayloadUnsafe);
                }
                writer.Write(image.Crops.Count);
                for (int i = 0; i < image.Crops.Count; i++)
                {
                    CropState crop = image.Crops[i];
                    writer.Write(crop.Id.Value);
                    writer.Write(crop.Owner.Value);
                    writer.Write(crop.Address.Chunk.X);
                    writer.Write(crop.Address.Chunk.Y);
                    writer.Write(crop.Address.Chunk.Z);
                    writer.Write(crop.Address.LocalIndex);
                    writer.Write(crop.Crop.Value);
                    writer.Write(unchecked((byte)crop.Stage));
                    writer.Write(crop.StageStartedTick);
                    writer.Write(crop.CareAccepted);
                    // Quality, care count and work-order ID exist only from schema 4 on; the
                    // reader fills in defaults for older schemas.
                    if (image.Header.SchemaVersion >= 4)
                    {
                        writer.Write(unchecked((byte)crop.Quality));
                        writer.Write(crop.CareCount);
                        writer.Write(crop.WorkOrderId.Value);
                    }
                }
                // Gathering nodes are written only for schemas 6 and 7, the same test the reader
                // uses.
                if (WorldSaveHeader.SupportsGatheringNodes(image.Header.SchemaVersion))
                {
                    writer.Write(image.GatheringNodes.Count);
                    for (int i = 0; i < image.GatheringNodes.Count; i++)
                    {
                        GatheringNodeSaveState node = image.GatheringNodes[i];
                        writer.Write(node.Id.Value);
                        // The node's definition is stored as its text key rather than a runtime
                        // handle, so it can be resolved again against whatever pack set is mounted
                        // at load.
                        WriteString(writer, node.DefinitionKey.ToString());
                        writer.Write(node.Address.Chunk.X);
                        writer.Write(node.Address.Chunk.Y);
                        writer.Write(node.Address.Chunk.Z);
                        writer.Write(node.Address.LocalIndex);
                        writer.Write(node.CurrentStock);
                        writer.Write(node.NextRespawnTick);
                        writer.Write(node.ClaimedOwner.Value);
                        writer.Write(node.ReservationExpiryTick);
                    }
                }
                // Flush pushes all buffered writes into the stream before the body is hashed and
                // finalized.
                writer.Flush();
                return SaveGenerationCodec.FinalizeBodyWithSha256Trailer(stream);
            }
        }

        /// <summary>Decodes and verifies a world image.</summary>
        public static WorldSaveImage Decode(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            return DecodeRange(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The optional hasher is passed straight to ComputeRangeHash, so a caller decoding many
        /// saves can reuse one instance.
        /// </summary>
        internal static WorldSaveImage DecodeRange(byte[] bytes, int offset, int count, SHA256Managed? reusableHasher = null)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            if (offset < 0 || offset > bytes.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            // Comparing offset against bytes.Length - count avoids the int overflow that offset +
            // count could cause.
            if (count < 0 || offset > bytes.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
            // Inputs shorter than 138 bytes are rejected at once, which also keeps bodyLength
            // positive before hashing.
            if (count < 138) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save file is truncated.");
            // The final 32 bytes are taken as the SHA-256 of everything before them within the
            // range.
            int bodyLength = count - HashLength;
            Hash256 expected = SaveGenerationCodec.ComputeRangeHash(bytes, offset, bodyLength, reusableHasher);
            // The checksum is checked before any field is parsed, so a corrupt or altered body
            // never reaches the readers below.
            if (expected != Hash256.FromBytes(bytes, offset + bodyLength)) throw new WorldSaveException(WorldSaveError.ChecksumMismatch, "Save checksum does not match its body.");
            try
            {
                byte[] hashScratch = new byte[HashLength];
                byte[] guidScratch = new byte[GuidLength];
                // The read-only stream covers only the body, so the trailer is excluded and the
                // trailing-bytes check compares against the body's end.
                using (MemoryStream stream = new MemoryStream(bytes, offset, bodyLength, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    if (reader.ReadUInt32() != Magic) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save magic is invalid.");
                    ushort schemaVersion = reader.ReadUInt16();
                    // Only schemas 4 to 7 pass, so every decoded save also satisfies the schema >=
                    // 3 and >= 4 branches below.
                    if (!WorldSaveHeader.IsSupportedSchema(schemaVersion)) throw new WorldSaveException(WorldSaveError.UnsupportedSchema, $"Save schema v{schemaVersion} is not supported.");
                    ContentKey gamePackId = ContentKey.Parse(ReadString(reader, "game-pack ID"));
                    SemanticVersion gamePackVersion = SemanticVersion.Parse(ReadString(reader, "game-pack version"));
                    Hash256 packSetHash = ReadHash(reader, hashScratch);
                    Hash256 mappingHash = ReadHash(reader, hashScratch);
                    Hash256 contentHash = ReadHash(reader, hashScratch);
                    WorldSaveHeader header = new WorldSaveHeader(schemaVersion, gamePackId, gamePackVersion, packSetHash, mappingHash, contentHash);
                    // Stays default for non-generation-aware schemas, and the final constructor
                    // choice then leaves it out.
                    WorldGenerationProvenance provenance = default(WorldGenerationProvenance);
                    bool generationAware = WorldSaveHeader.IsGenerationAwareSchema(schemaVersion);
                    if (generationAware)
                        provenance = ReadGenerationProvenance(reader, hashScratch, guidScratch);
                    int chunkCount = reader.ReadInt32();
                    if (chunkCount < 0 || chunkCount > MaximumChunkCount) throw new WorldSaveException(WorldSaveError.LimitExceeded, $"Chunk count {chunkCount} exceeds the decode limit.");
                    // Capacity is taken from a count already checked against MaximumChunkCount, so
                    // a hostile count cannot force a huge allocation.
                    List<WorldChunkSnapshot> chunks = new List<WorldChunkSnapshot>(chunkCount);
                    for (int i = 0; i < chunkCount; i++)
                    {
                        ChunkCoord coord = new ChunkCoord(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                        uint revision = reader.ReadUInt32();
                        ChunkPayloadFlags flags = (ChunkPayloadFlags)reader.ReadUInt16();
                        int length = reader.ReadInt32();
                        // The remaining body must hold the 32-byte payload hash plus the payload;
                        // for example, with 100 bytes left after the length field, lengths above
                        // 68 are rejected before any buffer is allocated.
                        if (length <= 0 || length > MaximumChunkPayloadBytes || length > stream.Length - stream.Position - HashLength) throw new WorldSaveException(WorldSaveError.LimitExceeded, $"Chunk {coord} payload length {length} is invalid.");
                        Hash256 payloadHash = ReadHash(reader, hashScratch);
                        // ReadBytes returns a shorter array at end of stream instead of throwing,
                        // hence the explicit length check.
                        byte[] payload = reader.ReadBytes(length);
                        if (payload.Length != length) throw new WorldSaveException(WorldSaveError.InvalidFormat, $"Chunk {coord} payload is truncated.");
                        // Each payload is hashed again, so a payload that differs from its stored
                        // hash fails even if the whole-body hash matched.
                        if (Hash256.Compute(payload) != payloadHash) throw new WorldSaveException(WorldSaveError.ChecksumMismatch, $"Chunk {coord} checksum does not match.");
                        // The internal constructor keeps this freshly read array without cloning
                        // it and trusts the hash that was just verified.
                        chunks.Add(new WorldChunkSnapshot(coord, revision, flags, payload, payloadHash));
                    }
                    List<CropState>? crops = null;
                    if (schemaVersion >= 3)
                    {
                        int cropCount = reader.ReadInt32();
                        if (cropCount < 0 || cropCount > MaximumChunkCount) throw new WorldSaveException(WorldSaveError.LimitExceeded, $"Crop count {cropCount} exceeds the decode limit.");
                        crops = new List<CropState>(cropCount);
                        for (int i = 0; i < cropCount; i++)
                        {
                            CropInstanceId id = new CropInstanceId(reader.ReadUInt64());
                            EntityId owner = new EntityId(reader.ReadUInt64());
                            ChunkCoord chunk = new ChunkCoord(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                            int localIndex = reader.ReadInt32();
                            uint cropId = reader.ReadUInt32();
                            CropStage stage = (CropStage)reader.ReadByte();
                            // A zero ID on a harvested crop or on prepared soil (which holds no
                            // crop) becomes ContentHandle.Invalid. Any other value becomes a
                            // handle as stored.
                            ContentHandle resolvedCrop = cropId == 0 && (stage == CropStage.Harvested || stage == CropStage.Prepared) ? ContentHandle.Invalid : new ContentHandle(cropId);
                            uint stageStartedTick = reader.ReadUInt32();
                            bool careAccepted = reader.ReadBoolean();
                            CropQuality quality = CropQuality.Standard;
                            // Without the schema 4 fields, care count is derived from
                            // careAccepted: true gives 1, false gives 0.
                            int careCount = careAccepted ? 1 : 0;
                            FarmWorkOrderId workOrderId = default(FarmWorkOrderId);
                            // This test reads the same schema value as the Encode test on
                            // crop.Quality, so both sides agree on the record width.
                            if (header.SchemaVersion >= 4)
                            {
                                quality = (CropQuality)reader.ReadByte();
                                careCount = reader.ReadInt32();
                                workOrderId = new FarmWorkOrderId(reader.ReadUInt64());
                            }
                            crops.Add(new CropState(id, owner, new VoxelAddress(chunk, localIndex), resolvedCrop, stage, stageStartedTick, careAccepted, quality, careCount, workOrderId));
                        }
                    }
                    List<GatheringNodeSaveState>? gatheringNodes = null;
                    if (WorldSaveHeader.SupportsGatheringNodes(schemaVersion))
                    {
                        int nodeCount = reader.ReadInt32();
                        if (nodeCount < 0 || nodeCount > MaximumChunkCount) throw new WorldSaveException(WorldSaveError.LimitExceeded, $"Gathering node count {nodeCount} exceeds the decode limit.");
                        gatheringNodes = new List<GatheringNodeSaveState>(nodeCount);
                        for (int i = 0; i < nodeCount; i++)
                        {
                            GatheringNodeId id = new GatheringNodeId(reader.ReadUInt64());
                            ContentKey definition = ContentKey.Parse(ReadString(reader, "gathering node definition"));
                            ChunkCoord chunk = new ChunkCoord(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                            int localIndex = reader.ReadInt32();
                            int stock = reader.ReadInt32();
                            uint nextRespawn = reader.ReadUInt32();
                            ulong ownerValue = reader.ReadUInt64();
                            // A stored zero becomes default(EntityId), which marks an unclaimed
                            // node.
                            EntityId owner = ownerValue == 0 ? default(EntityId) : new EntityId(ownerValue);
                            uint reservationExpiry = reader.ReadUInt32();
                            gatheringNodes.Add(new GatheringNodeSaveState(id, definition, new VoxelAddress(chunk, localIndex), stock, nextRespawn, owner, reservationExpiry));
                        }
                    }
                    // The loaded sections must use up the body exactly; any leftover bytes mean
                    // the layout does not match the schema.
                    if (stream.Position != stream.Length) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save body contains trailing bytes.");
                    // Generation-aware schemas use the constructor that takes provenance; the
                    // others use the constructor without it.
                    return generationAware
                        ? new WorldSaveImage(header, provenance, chunks, crops, gatheringNodes)
                        : new WorldSaveImage(header, chunks, crops, gatheringNodes);
                }
            }
            catch (WorldSaveException) { throw; }
            catch (Exception ex) when (ex is EndOfStreamException || ex is IOException || ex is ArgumentException) { throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save body could not be decoded.", ex); }
        }

        /// <summary>
        /// Turns a failed hash read into a WorldSaveException instead of returning a partial value.
        /// </summary>
        private static Hash256 ReadHash(BinaryReader reader, byte[] scratch32)
        {
            if (!SaveGenerationCodec.TryReadHash(reader, scratch32, out Hash256 value))
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "A hash field is truncated.");
            return value;
        }

        private static void WriteGenerationProvenance(BinaryWriter writer, WorldGenerationProvenance provenance, byte[] hashScratch, byte[] guidScratch)
        {
            // Only called for generation-aware schemas, so encoding such a schema with invalid
            // provenance fails instead of writing an incomplete section.
            if (!provenance.IsValid)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Generation-aware save requires valid generation provenance.");
            byte[] templateKey = Encoding.UTF8.GetBytes(provenance.TemplateKey.Value);
            // Applies the same 1 to 256 byte range that ReadString enforces, so a key written here
            // can be read back.
            if (templateKey.Length == 0 || templateKey.Length > MaximumIdentityStringBytes)
                throw new WorldSaveException(WorldSaveError.LimitExceeded, "Generation template key exceeds the save identity limit.");
            // The field order here must match ReadGenerationProvenance exactly: schema, world ID,
            // template key, template hash, seed, generator version, config hash.
            writer.Write(provenance.SchemaVersion);
            SaveGenerationCodec.WriteGuid(writer, provenance.WorldId.Value, guidScratch);
            // The key is written as a length-prefixed UTF-8 block, the same layout ReadString
            // reads on decode.
            writer.Write(templateKey.Length);
            writer.Write(templateKey);
            SaveGenerationCodec.WriteHash(writer, provenance.TemplateSourceHash, hashScratch);
            writer.Write(provenance.Seed);
            writer.Write(provenance.GeneratorVersion);
            SaveGenerationCodec.WriteHash(writer, provenance.ConfigHash, hashScratch);
        }

        private static WorldGenerationProvenance ReadGenerationProvenance(BinaryReader reader, byte[] hashScratch, byte[] guidScratch)
        {
            ushort schemaVersion = reader.ReadUInt16();
            // Only provenance schema 1 is understood; any other value stops the decode.
            if (schemaVersion != 1)
                throw new WorldSaveException(WorldSaveError.UnsupportedSchema, $"Generation provenance schema v{schemaVersion} is not supported.");
            if (!SaveGenerationCodec.TryReadGuid(reader, guidScratch, out Guid rawWorldId))
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Generation world ID is truncated.");
            WorldId worldId = new WorldId(rawWorldId);
            ContentKey templateKey = ContentKey.Parse(ReadString(reader, "generation template key"));
            Hash256 templateHash = ReadHash(reader, hashScratch);
            ulong seed = reader.ReadUInt64();
            uint generatorVersion = reader.ReadUInt32();
            Hash256 configHash = ReadHash(reader, hashScratch);
            return new WorldGenerationProvenance(schemaVersion, worldId, templateKey, templateHash, seed, generatorVersion, configHash);
        }

        /// <summary>
        /// Writes an Int32 UTF-8 byte count followed by the bytes; for example, "é" is written as
        /// length 2.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] data = Encoding.UTF8.GetBytes(value);
            writer.Write(data.Length);
            writer.Write(data);
        }
        private static string ReadString(BinaryReader reader, string field)
        {
            // The length is read as a byte count and must lie between 1 and
            // MaximumIdentityStringBytes before anything is allocated.
            int length = reader.ReadInt32();
            if (length <= 0 || length > MaximumIdentityStringBytes) throw new WorldSaveException(WorldSaveError.LimitExceeded, $"Save {field} length {length} is invalid.");
            byte[] data = reader.ReadBytes(length);
            // A short read means the body ended inside the string.
            if (data.Length != length) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save " + field + " is truncated.");
            return Encoding.UTF8.GetString(data);
        }
    }

    /// <summary>Durable rows for currently materialised resource nodes.</summary>
    public static class GatheringNodeSavePersistence
    {
        /// <summary>Captures active nodes in deterministic node-ID order.</summary>
        public static GatheringNodeSaveState[] Capture(GatheringAuthority? authority, FrozenContentRegistry content)
        {
            // A missing authority gives an empty capture; the content check comes only after this,
            // so a null registry is accepted when there is no authority.
            if (authority == null) return System.Array.Empty<GatheringNodeSaveState>();
            if (content == null) throw new ArgumentNullException(nameof(content));
            IReadOnlyCollection<GatheringNodeState> nodes = authority.ActiveNodes;
            int count = nodes.Count;
            if (count == 0) return System.Array.Empty<GatheringNodeSaveState>();
            GatheringNodeSaveState[] result = new GatheringNodeSaveState[count];
            int next = 0;
            foreach (GatheringNodeState node in nodes)
            {
                // The runtime definition handle is turned into its declaration key through the
                // frozen registry, so the saved row does not depend on handle numbering.
                result[next++] = new GatheringNodeSaveState(node.Id, content.GetDeclaration(node.Definition).Key, node.Address, node.CurrentStock, node.NextRespawnTick, node.ClaimedOwner, node.ReservationExpiryTick);
            }
            // Sorting by node ID makes the output order independent of how ActiveNodes enumerates,
            // so equal world states produce equal rows.
            if (count > 1)
                System.Array.Sort(result, (a, b) => a.Id.CompareTo(b.Id));
            return result;
        }

        /// <summary>Resolves saved node keys against an active mounted set.</summary>
        public static GatheringNodeState[] Resolve(IReadOnlyList<GatheringNodeSaveState> savedNodes, ActiveWorldPackSet definitions)
        {
            if (savedNodes == null) throw new ArgumentNullException(nameof(savedNodes));
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            // Results keep the input order, one live node per saved row.
            GatheringNodeState[] result = new GatheringNodeState[savedNodes.Count];
            for (int i = 0; i < result.Length; i++)
            {
                GatheringNodeSaveState saved = savedNodes[i] ?? throw new ArgumentException("Gathering-node snapshots cannot contain null entries.", nameof(savedNodes));
                // The saved key is mapped to a handle in the active pack set, and that handle must
                // name a registered gathering-node definition.
                ContentHandle resolved = definitions.Content.Resolve(saved.DefinitionKey);
                ResolvedGatheringNodeDefinition definition = default(ResolvedGatheringNodeDefinition);
                if (!definitions.TryGetGatheringNode(resolved, out definition))
                    throw new InvalidOperationException($"Saved gathering node '{saved.DefinitionKey}' is not registered by the active WorldPack set.");
                // Stock above the active definition's MaxStock is rejected, for example stock 12
                // against a definition maximum of 10.
                if (saved.CurrentStock > definition.MaxStock)
                    throw new InvalidOperationException($"Saved gathering node '{saved.DefinitionKey}' has stock {saved.CurrentStock} above max {definition.MaxStock}.");
                // MaxStock comes from the active definition, not from the save, which stores only
                // current stock.
                result[i] = new GatheringNodeState(saved.Id, resolved, saved.Address, saved.CurrentStock, definition.MaxStock, saved.NextRespawnTick, saved.ClaimedOwner, saved.ReservationExpiryTick);
            }
            return result;
        }
    }
}
