/*
 * Converts a WorldCommitFence to and from its fixed 102-byte record: 70 body bytes in
 * little-endian order, followed by a 32-byte Hash256 of those bytes. Encode refuses invalid
 * fences. Decode requires the exact length and verifies the checksum before parsing, then checks
 * magic and schema and rebuilds the fence through its validating constructor. Failures raised by
 * this codec are CommitFenceException with a typed CommitFenceError, apart from the null-argument
 * check.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Bounded little-endian codec for the fixed 102-byte CURRENT commit fence record.
    /// </summary>
    public static class WorldCommitFenceCodec
    {
        public const ushort CurrentSchemaVersion = 1;
        public const int EncodedLength = 102;

        private const uint Magic = 0x46434E57u; // 'WNCF' little-endian.
        private const int HashLength = 32;
        private const int GuidLength = 16;
        /// <summary>
        /// Body: magic 4 + schema 2 + world GUID 16 + lineage 8 + generation 8 + manifest hash 32 =
        /// 70 bytes.
        /// </summary>
        private const int BodyLength = EncodedLength - HashLength;

        public static byte[] Encode(WorldCommitFence fence)
        {
            if (!fence.IsValid)
                throw Failure(CommitFenceError.InvalidData, "A complete world commit fence is required.");

            byte[] encoded = new byte[EncodedLength];
            byte[] guidScratch = new byte[GuidLength];
            byte[] hashScratch = new byte[HashLength];
            // The stream covers only the body region, so the last 32 bytes stay free for the
            // checksum written afterward.
            using (MemoryStream stream = new MemoryStream(encoded, 0, BodyLength, true))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(CurrentSchemaVersion);
                SaveGenerationCodec.WriteGuid(writer, fence.WorldId.Value, guidScratch);
                writer.Write(fence.DurableLineage);
                writer.Write(fence.CommittedGeneration);
                SaveGenerationCodec.WriteHash(writer, fence.ManifestHash, hashScratch);
                writer.Flush();
                if (stream.Position != BodyLength)
                    throw Failure(CommitFenceError.InvalidData, "The world commit fence body length is invalid.");
            }

            // The checksum covers bytes 0 to 69 and fills bytes 70 to 101.
            Hash256.Compute(encoded, 0, BodyLength).CopyTo(encoded, BodyLength);
            return encoded;
        }

        public static WorldCommitFence Decode(byte[] encoded)
        {
            if (encoded == null) throw new ArgumentNullException(nameof(encoded));
            // Length is checked before hashing, so any other size, shorter or longer, is
            // InvalidData and never reaches the reader.
            if (encoded.Length != EncodedLength)
                throw Failure(CommitFenceError.InvalidData, "A world commit fence must contain exactly 102 bytes.");

            Hash256 actualChecksum = Hash256.Compute(encoded, 0, BodyLength);
            Hash256 storedChecksum = Hash256.FromBytes(encoded, BodyLength);
            // A mismatch is reported before any field is read, so corrupt magic or schema bytes
            // appear as ChecksumMismatch.
            if (actualChecksum != storedChecksum)
                throw Failure(CommitFenceError.ChecksumMismatch, "The world commit fence checksum does not match.");

            try
            {
                byte[] guidScratch = new byte[GuidLength];
                byte[] hashScratch = new byte[HashLength];
                using (MemoryStream stream = new MemoryStream(encoded, 0, BodyLength, false, true))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    if (reader.ReadUInt32() != Magic)
                        throw Failure(CommitFenceError.InvalidData, "The world commit fence magic is invalid.");
                    ushort schemaVersion = reader.ReadUInt16();
                    if (schemaVersion != CurrentSchemaVersion)
                        throw Failure(CommitFenceError.UnsupportedSchema,
                            "World commit fence schema " + schemaVersion + " is unsupported.");
                    Guid worldGuid;
                    if (!SaveGenerationCodec.TryReadGuid(reader, guidScratch, out worldGuid))
                        throw new EndOfStreamException();
                    WorldId worldId = new WorldId(worldGuid);
                    ulong durableLineage = reader.ReadUInt64();
                    ulong committedGeneration = reader.ReadUInt64();
                    Hash256 manifestHash;
                    if (!SaveGenerationCodec.TryReadHash(reader, hashScratch, out manifestHash))
                        throw new EndOfStreamException();
                    if (stream.Position != BodyLength)
                        throw Failure(CommitFenceError.InvalidData, "The world commit fence contains trailing bytes.");
                    // The constructor throws ArgumentException for a zero lineage, a zero
                    // generation, an invalid world or a zero hash; the catch below reports each of
                    // these as InvalidData.
                    return new WorldCommitFence(worldId, durableLineage, committedGeneration, manifestHash);
                }
            }
            catch (CommitFenceException)
            {
                // CommitFenceException derives from IOException. Without this clause, the
                // IOException filter below would rewrap magic and schema failures as generic
                // InvalidData and lose the UnsupportedSchema kind.
                throw;
            }
            catch (Exception exception) when (exception is EndOfStreamException ||
                exception is IOException || exception is ArgumentException)
            {
                throw Failure(CommitFenceError.InvalidData,
                    "The world commit fence contains invalid data.", exception);
            }
        }

        /// <summary>
        /// Pairs an error kind with a message in the exception type shared by this codec and the
        /// store.
        /// </summary>
        private static CommitFenceException Failure(CommitFenceError error, string message,
            Exception innerException = null)
        {
            return new CommitFenceException(error, message, innerException);
        }
    }
}
