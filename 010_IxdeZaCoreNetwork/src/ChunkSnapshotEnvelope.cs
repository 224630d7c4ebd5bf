/*
 * Holds one chunk's snapshot with its revision, compatibility hashes, flags, payload length and
 * payload hash, keeping a private clone of the payload bytes. The first constructor derives length
 * and hash from the payload. The second takes declared values that the replication client later
 * checks against the bytes.
 */
using System;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;
namespace IxdeZa.Core.Network
{
    /// <summary>
    /// A self-contained chunk snapshot. It carries revision, compatibility, and integrity data
    /// as one non-aliasing envelope.
    /// </summary>
    public sealed class ChunkSnapshotEnvelope
    {
        public const ushort CurrentSchemaVersion = 1;
        /// <summary>
        /// Cloned on construction, so later changes to the caller's array do not reach it.
        /// </summary>
        private readonly byte[] _payload;
        /// <summary>
        /// Declared length, which the second constructor allows to differ from _payload.Length.
        /// </summary>
        private readonly int _declaredPayloadLength;
        /// <summary>
        /// Derives length and hash from the cloned bytes, so this envelope always passes
        /// HasValidOwnedPayload; a null or empty payload throws.
        /// </summary>
        public ChunkSnapshotEnvelope(ushort schemaVersion, ChunkCoord chunk, uint revision, Hash256 packSetHash, Hash256 mappingHash, Hash256 contentHash, ChunkPayloadFlags flags, byte[] payload)
        {
            if (schemaVersion == 0) throw new ArgumentOutOfRangeException(nameof(schemaVersion));
            if (payload == null || payload.Length == 0) throw new ArgumentException("Snapshot payload is required.", nameof(payload));
            SchemaVersion = schemaVersion; Chunk = chunk; Revision = revision; PackSetHash = packSetHash; MappingHash = mappingHash; ContentHash = contentHash; Flags = flags; _payload = (byte[])payload.Clone(); _declaredPayloadLength = _payload.Length; PayloadHash = Hash256.Compute(_payload);
        }
        /// <summary>
        /// Keeps the declared length and hash as given; the payload may be empty or disagree with
        /// them, which HasValidOwnedPayload and the client's validation detect.
        /// </summary>
        public ChunkSnapshotEnvelope(ushort schemaVersion, ChunkCoord chunk, uint revision, Hash256 packSetHash, Hash256 mappingHash, Hash256 contentHash, ChunkPayloadFlags flags, int declaredPayloadLength, Hash256 declaredPayloadHash, byte[] payload)
        {
            if (schemaVersion == 0) throw new ArgumentOutOfRangeException(nameof(schemaVersion));
            if (declaredPayloadLength <= 0) throw new ArgumentOutOfRangeException(nameof(declaredPayloadLength));
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            SchemaVersion = schemaVersion; Chunk = chunk; Revision = revision; PackSetHash = packSetHash; MappingHash = mappingHash; ContentHash = contentHash; Flags = flags; _declaredPayloadLength = declaredPayloadLength; PayloadHash = declaredPayloadHash;
            _payload = (byte[])payload.Clone();
        }
        public ushort SchemaVersion { get; }
        public ChunkCoord Chunk { get; }
        public uint Revision { get; }
        public Hash256 PackSetHash { get; }
        public Hash256 MappingHash { get; }
        public Hash256 ContentHash { get; }
        public ChunkPayloadFlags Flags { get; }
        public int PayloadLength => _declaredPayloadLength;
        public Hash256 PayloadHash { get; }
        public byte[] CopyPayload() { return (byte[])_payload.Clone(); }
        /// <summary>
        /// True only when the owned bytes match both the declared length and the declared hash.
        /// </summary>
        internal bool HasValidOwnedPayload() { return _payload.Length == _declaredPayloadLength && Hash256.Compute(_payload) == PayloadHash; }
        /// <summary>
        /// Hands the owned array to the backend without copying.
        /// </summary>
        internal VoxelBackendResult ApplyOwnedPayloadTo(InMemoryVoxelBackend backend) { return backend.ApplyVerifiedChunk(Chunk, _payload); }
    }
}
