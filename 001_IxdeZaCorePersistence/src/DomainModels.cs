using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Header persisted before payload verification so a client can reject incompatible
    /// resources and peers without interpreting payload bytes first.
    /// </summary>
    public readonly struct WorldSaveHeader
    {
        /// <summary>Original schema retained for existing saves/tests.</summary>
        public const ushort LegacySchemaVersion = 4;
        /// <summary>Schema persisting generation provenance without inventing a WorldId.</summary>
        public const ushort LegacyGenerationAwareSchemaVersion = 5;
        /// <summary>Current schema adding resource-node authority state.</summary>
        public const ushort CurrentSchemaVersion = 6;
        /// <summary>Generation-aware schema adding resource-node authority state.</summary>
        public const ushort GenerationAwareSchemaVersion = 7;

        /// <summary>Creates a canonical save header.</summary>
        public WorldSaveHeader(ushort schemaVersion, ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash, Hash256 mappingHash, Hash256 contentHash)
        {
            // Decode builds its header through this constructor, so a zero schema, an invalid pack
            // ID or a zero hash read from a file surfaces there as an ArgumentException and is
            // reported as InvalidFormat. The game-pack version is not validated here.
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

        /// <summary>Save schema version.</summary>
        public ushort SchemaVersion { get; }
        /// <summary>Backward-compatible game-pack identity.</summary>
        public ContentKey GamePackId { get; }
        /// <summary>Backward-compatible game-pack version.</summary>
        public SemanticVersion GamePackVersion { get; }
        /// <summary>WorldPack-set hash.</summary>
        public Hash256 PackSetHash { get; }
        /// <summary>Content mapping hash.</summary>
        public Hash256 MappingHash { get; }
        /// <summary>Frozen content registry hash.</summary>
        public Hash256 ContentHash { get; }

        /// <summary>Returns whether the codec can materialise this schema.</summary>
        public static bool IsSupportedSchema(ushort schemaVersion) => schemaVersion == LegacySchemaVersion || schemaVersion == LegacyGenerationAwareSchemaVersion || schemaVersion == CurrentSchemaVersion || schemaVersion == GenerationAwareSchemaVersion;

        /// <summary>Returns whether the schema carries explicit generation provenance.</summary>
        public static bool IsGenerationAwareSchema(ushort schemaVersion) => schemaVersion == LegacyGenerationAwareSchemaVersion || schemaVersion == GenerationAwareSchemaVersion;

        /// <summary>Returns whether the schema carries resource-node state.</summary>
        public static bool SupportsGatheringNodes(ushort schemaVersion) => schemaVersion == CurrentSchemaVersion || schemaVersion == GenerationAwareSchemaVersion;
    }

    /// <summary>
    /// Immutable chunk payload snapshot with payload-level integrity independent of
    /// delta-save reference payloads.
    /// </summary>
    public sealed class WorldChunkSnapshot
    {
        private readonly byte[] _payload;

        /// <summary>Creates a payload-copying snapshot.</summary>
        public WorldChunkSnapshot(ChunkCoord chunk, uint revision, ChunkPayloadFlags flags, byte[] payload)
        {
            // An empty payload is rejected here, and decode rejects a zero payload length, so
            // every stored chunk carries at least one byte.
            if (payload == null || payload.Length == 0) throw new ArgumentException("Chunk payload must not be empty.", nameof(payload));
            Chunk = chunk;
            Revision = revision;
            Flags = flags;
            // The copy is taken before hashing, so later changes to the caller's array cannot make
            // PayloadHash stale.
            _payload = (byte[])payload.Clone();
            PayloadHash = Hash256.Compute(_payload);
        }

        /// <summary>
        /// Takes ownership of the array without copying, hashing or checking for empty. The caller
        /// must pass a hash that matches the payload and must not keep or mutate the array. Decode
        /// uses this after verifying the hash itself, which avoids a second copy and a second hash.
        /// </summary>
        internal WorldChunkSnapshot(ChunkCoord chunk, uint revision, ChunkPayloadFlags flags, byte[] payload, Hash256 payloadHash)
        {
            Chunk = chunk;
            Revision = revision;
            Flags = flags;
            _payload = payload;
            PayloadHash = payloadHash;
        }

        /// <summary>Source chunk coordinate.</summary>
        public ChunkCoord Chunk { get; }
        /// <summary>Mutation revision.</summary>
        public uint Revision { get; }
        /// <summary>Persistent payload flags.</summary>
        public ChunkPayloadFlags Flags { get; }
        /// <summary>Immutable payload length.</summary>
        public int PayloadLength => _payload.Length;
        /// <summary>SHA-256 hash of the uncompressed payload.</summary>
        public Hash256 PayloadHash { get; }
        /// <summary>Returns a defensive payload copy.</summary>
        public byte[] CopyPayload() => (byte[])_payload.Clone();
        /// <summary>
        /// This exposes the backing array without a copy, so callers may only read it. Writing to
        /// it would desynchronise PayloadHash from the bytes that get saved.
        /// </summary>
        internal byte[] PayloadUnsafe => _payload;
    }

    /// <summary>Immutable durable gathering-node record.</summary>
    public sealed class GatheringNodeSaveState
    {
        /// <summary>Creates a validated node record.</summary>
        public GatheringNodeSaveState(
            Simulation.GatheringNodeId id,
            ContentKey definitionKey,
            VoxelAddress address,
            int currentStock,
            uint nextRespawnTick,
            EntityId claimedOwner,
            uint reservationExpiryTick)
        {
            if (!id.IsValid) throw new ArgumentException("Gathering node ID must be valid.", nameof(id));
            if (!definitionKey.IsValid) throw new ArgumentException("Gathering node definition key must be valid.", nameof(definitionKey));
            // A negative stock read from a save throws here. Decode wraps that as InvalidFormat.
            if (currentStock < 0) throw new ArgumentOutOfRangeException(nameof(currentStock));
            Id = id;
            DefinitionKey = definitionKey;
            Address = address;
            CurrentStock = currentStock;
            NextRespawnTick = nextRespawnTick;
            ClaimedOwner = claimedOwner;
            ReservationExpiryTick = reservationExpiryTick;
        }

        public Simulation.GatheringNodeId Id { get; }
        public ContentKey DefinitionKey { get; }
        public VoxelAddress Address { get; }
        public int CurrentStock { get; }
        public uint NextRespawnTick { get; }
        public EntityId ClaimedOwner { get; }
        public uint ReservationExpiryTick { get; }
    }
}
