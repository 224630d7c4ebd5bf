/*
 * Encodes and decodes the persisted entity allocator state as a fixed-size record: the fields, in
 * little-endian order, fill a 46-byte body, and a checksum of that body fills the remaining 32
 * bytes. Decode reverses Encode field by field, verifying length, then checksum, then magic and
 * schema. It reports every malformed input except a null array as a
 * LocalIdentityPersistenceException whose error code says what failed.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Bounded little-endian codec for the fixed 78-byte CURRENT entity allocator record.
    /// </summary>
    public static class WorldEntityAllocatorCodec
    {
        public const ushort CurrentSchemaVersion = 1;
        /// <summary>
        /// 4 magic + 2 schema + 16 world + 8 lineage + 8 publication revision + 8 high water = 46
        /// body bytes, plus a 32-byte checksum.
        /// </summary>
        public const int EncodedLength = 78;

        private const uint Magic = 0x41454E57u; // 'WNEA' little-endian.
        private const int HashLength = 32;
        private const int GuidLength = 16;
        /// <summary>
        /// 78 - 32 = 46, the exact size of the six body fields, so the checksum starts at offset
        /// 46.
        /// </summary>
        private const int BodyLength = EncodedLength - HashLength;

        public static byte[] Encode(WorldEntityAllocatorState state)
        {
            // IsValid is checked before any bytes are allocated, so an invalid state produces no
            // partial record.
            if (!state.IsValid)
                throw Failure(LocalIdentityPersistenceError.InvalidData, "A complete allocator state is required.");

            byte[] encoded = new byte[EncodedLength];
            // The stream covers only the first 46 bytes of the output array and cannot grow, so
            // the writer never touches the checksum area.
            using (MemoryStream stream = new MemoryStream(encoded, 0, BodyLength, true))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(CurrentSchemaVersion);
                SaveGenerationCodec.WriteGuid(writer, state.WorldId.Value, new byte[GuidLength]);
                writer.Write(state.DurableLineage);
                writer.Write(state.PublicationRevision);
                writer.Write(state.HighWater);
                // Flushes the writer so every body byte is in the array before the hash is
                // computed over it.
                writer.Flush();
            }

            // The 32-byte hash of the body is written right after it, filling bytes 46 to 77.
            Hash256.Compute(encoded, 0, BodyLength).CopyTo(encoded, BodyLength);
            return encoded;
        }

        /// <summary>
        /// Any length other than 78 is rejected before hashing. The checksum is checked before
        /// magic, schema and fields.
        /// </summary>
        public static WorldEntityAllocatorState Decode(byte[] encoded)
        {
            if (encoded == null) throw new ArgumentNullException(nameof(encoded));
            if (encoded.Length != EncodedLength)
                throw Failure(LocalIdentityPersistenceError.InvalidData, "An allocator state must contain exactly 78 bytes.");
            // Because the hash is checked first, a record whose bytes were altered is reported as
            // ChecksumMismatch before any field is parsed.
            if (Hash256.Compute(encoded, 0, BodyLength) != Hash256.FromBytes(encoded, BodyLength))
                throw Failure(LocalIdentityPersistenceError.ChecksumMismatch, "The allocator state checksum does not match.");

            try
            {
                using (MemoryStream stream = new MemoryStream(encoded, 0, BodyLength, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    if (reader.ReadUInt32() != Magic)
                        throw Failure(LocalIdentityPersistenceError.InvalidData, "The allocator state magic is invalid.");
                    ushort schemaVersion = reader.ReadUInt16();
                    if (schemaVersion != CurrentSchemaVersion)
                        throw Failure(LocalIdentityPersistenceError.UnsupportedSchema,
                            "Allocator state schema " + schemaVersion + " is unsupported.");
                    // A failed GUID read is turned into EndOfStreamException so the IOException
                    // filter below reports it as InvalidData.
                    if (!SaveGenerationCodec.TryReadGuid(reader, new byte[GuidLength], out Guid world))
                        throw new EndOfStreamException();
                    ulong lineage = reader.ReadUInt64();
                    ulong revision = reader.ReadUInt64();
                    ulong highWater = reader.ReadUInt64();
                    // The constructors throw ArgumentException for zero fields, which the catch
                    // below turns into InvalidData.
                    return new WorldEntityAllocatorState(new WorldId(world), lineage, revision, highWater);
                }
            }
            catch (LocalIdentityPersistenceException)
            {
                throw;
            }
            catch (Exception exception) when (exception is IOException || exception is ArgumentException)
            {
                // Only IO and argument errors are wrapped; any other exception type passes through
                // to the caller as is.
                throw Failure(LocalIdentityPersistenceError.InvalidData, "The allocator state contains invalid data.", exception);
            }
        }

        private static LocalIdentityPersistenceException Failure(LocalIdentityPersistenceError error, string message,
            Exception innerException = null)
        {
            return new LocalIdentityPersistenceException(error, message, innerException);
        }
    }
}
