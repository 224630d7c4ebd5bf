/*
 * Serializes a world's complete actor bindings into a fixed-layout little-endian record and reads
 * it back. Encode requires schema 1, a valid world, a nonzero generation and at most 4096 records,
 * each of which must belong to the world and appear in strictly increasing actor order. It then
 * writes a 34-byte header, 48 bytes per binding, and a trailing 32-byte Hash256 over everything
 * before it. Decode checks the size bounds, derives the only acceptable length from the stored
 * count, and verifies the checksum before parsing any field. Stream and argument failures during
 * parsing become typed InvalidData errors.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Bounded little-endian persistence codec for complete world actor bindings.
    /// </summary>
    public static class WorldActorBindingsCodec
    {
        public const int MaximumBindingCount = 4096;
        /// <summary>
        /// Header plus checksum with zero bindings is 34 + 32 = 66 bytes, the shortest valid
        /// record.
        /// </summary>
        public const int EmptyEncodedLength = 66;
        /// <summary>
        /// Per binding: player GUID 16 + actor ID 8 + reservation GUID 16 + creation revision 8 =
        /// 48 bytes, matching the write order in Encode.
        /// </summary>
        public const int BindingEncodedLength = 48;
        /// <summary>
        /// 66 + 48 × 4096 = 196674, the size of a record that holds the maximum binding count.
        /// </summary>
        public const int MaximumEncodedLength = 196674;
        private const uint Magic = 0x42494E57u; // 'WNIB' little-endian.
        /// <summary>
        /// 4 + 2 + 16 + 8 + 4 = 34 bytes.
        /// </summary>
        private const int HeaderBodyLength = 34; // Magic + schema + world + generation + count.
        private const int HashLength = 32;
        private const int GuidLength = 16;
        /// <summary>
        /// The count is the header's last field, so it starts at byte 30, where Decode peeks it
        /// before any parsing.
        /// </summary>
        private const int CountOffset = HeaderBodyLength - sizeof(uint);

        public static byte[] Encode(WorldActorBindings bindings)
        {
            if (bindings == null) throw new ArgumentNullException("bindings");
            if (bindings.SchemaVersion != 1)
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.UnsupportedSchema,
                    "World actor bindings schema " + bindings.SchemaVersion + " cannot be encoded.");
            if (!bindings.WorldId.IsValid || bindings.Generation == 0UL)
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.InvalidData,
                    "Complete world actor bindings are required.");
            if (bindings.Bindings.Count > MaximumBindingCount)
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.SizeLimitExceeded,
                    "The world actor bindings exceed the record limit.");

            // Example: three bindings give 34 + 144 = 178 body bytes, and a 210-byte array once
            // the checksum is added.
            int bodyLength = HeaderBodyLength + BindingEncodedLength * bindings.Bindings.Count;
            byte[] encoded = new byte[bodyLength + HashLength];
            byte[] guidScratch = new byte[GuidLength];
            // The stream covers only the body region, so writes cannot spill into the trailing 32
            // bytes reserved for the checksum; a MemoryStream over a fixed buffer throws rather
            // than growing.
            using (MemoryStream stream = new MemoryStream(encoded, 0, bodyLength, true))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                // Decode reads this field as a UInt16; the position check after the loop rejects
                // any layout whose total differs from bodyLength.
                writer.Write(bindings.SchemaVersion);
                SaveGenerationCodec.WriteGuid(writer, bindings.WorldId.Value, guidScratch);
                writer.Write(bindings.Generation);
                writer.Write(unchecked((uint)bindings.Bindings.Count));
                for (int index = 0; index < bindings.Bindings.Count; index++)
                {
                    ActorReservationReference actorBinding = bindings.Bindings[index];
                    // Encode rejects incomplete bindings and bindings from another world. Decode
                    // rebuilds every binding with the header's world ID, because no per-binding
                    // world is stored.
                    if (!actorBinding.IsValid || actorBinding.WorldId != bindings.WorldId)
                        throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.InvalidData,
                            "Every actor binding must be complete and belong to the bindings world.");
                    // Strictly increasing order also rules out duplicates: actor IDs 5 then 5 fail
                    // here, as do 7 then 4.
                    if (index > 0 && actorBinding.ActorId.CompareTo(bindings.Bindings[index - 1].ActorId) <= 0)
                        throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.InvalidData,
                            "Actor bindings must be in strictly increasing actor order.");
                    SaveGenerationCodec.WriteGuid(writer, actorBinding.PlayerId.Value, guidScratch);
                    writer.Write(actorBinding.ActorId.Value);
                    SaveGenerationCodec.WriteGuid(writer, actorBinding.ReservationId.Value, guidScratch);
                    writer.Write(actorBinding.CreationRevision);
                }

                writer.Flush();
                if (stream.Position != bodyLength)
                    throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.InvalidData,
                        "The world actor bindings body length is invalid.");
            }
            // The checksum covers every byte from the magic through the last binding and is placed
            // directly after them.
            Hash256.Compute(encoded, 0, bodyLength).CopyTo(encoded, bodyLength);
            return encoded;
        }

        public static WorldActorBindings Decode(byte[] encoded)
        {
            if (encoded == null) throw new ArgumentNullException("encoded");
            if (encoded.Length > MaximumEncodedLength)
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.SizeLimitExceeded,
                    "The encoded world actor bindings exceed the byte limit.");
            if (encoded.Length < EmptyEncodedLength)
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.InvalidData,
                    "The encoded world actor bindings are truncated.");

            // Count is read only after validating the shortest record length, so
            // every count is finite, bounded, and proportional to input bytes.
            uint count = ReadUInt32LittleEndian(encoded, CountOffset);
            // This is checked before the length comparison, so the ulong product below stays at
            // most 48 × 4096.
            if (count > MaximumBindingCount)
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.SizeLimitExceeded,
                    "The world actor bindings record count exceeds the limit.");
            // Example: a stored count of 2 requires exactly 66 + 96 = 162 bytes; 161 or 163 bytes
            // are rejected even if the checksum would match.
            ulong expectedLength = (ulong)EmptyEncodedLength
                + (ulong)BindingEncodedLength * count;
            if (expectedLength != (ulong)encoded.Length)
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.InvalidData,
                    "The world actor bindings count does not match the encoded byte length.");

            int bodyLength = encoded.Length - HashLength;
            // The checksum is verified before any field is parsed, so corrupted magic or schema
            // bytes surface as ChecksumMismatch rather than as a parse error.
            Hash256 actualChecksum = Hash256.Compute(encoded, 0, bodyLength);
            Hash256 storedChecksum = Hash256.FromBytes(encoded, bodyLength);
            if (actualChecksum != storedChecksum)
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.ChecksumMismatch,
                    "The world actor bindings checksum does not match.");

            try
            {
                byte[] guidScratch = new byte[GuidLength];
                // Read-only view of the body only; the stored hash lies outside it, so the reader
                // can never consume it.
                using (MemoryStream stream = new MemoryStream(encoded, 0, bodyLength, false, true))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    if (reader.ReadUInt32() != Magic)
                        throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.InvalidData,
                            "The world actor bindings magic is invalid.");

                    ushort schemaVersion = reader.ReadUInt16();
                    if (schemaVersion != 1)
                        throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.UnsupportedSchema,
                            "World actor bindings schema " + schemaVersion + " is unsupported.");
                    var worldId = new WorldId(ReadGuid(reader, guidScratch));
                    ulong generation = reader.ReadUInt64();
                    // After the length check this equals the count peeked earlier, since both read
                    // the same four bytes, so the cast and the array size stay bounded.
                    uint bindingCount = reader.ReadUInt32();

                    // Zero bindings share the empty array instance instead of allocating a new
                    // one.
                    var bindings = bindingCount == 0U ? Array.Empty<ActorReservationReference>()
                        : new ActorReservationReference[(int)bindingCount];
                    for (int index = 0; index < bindings.Length; index++)
                    {
                        var playerId = new PlayerId(ReadGuid(reader, guidScratch));
                        var actorId = new EntityId(reader.ReadUInt64());
                        var reservationId = new ReservationId(ReadGuid(reader, guidScratch));
                        ulong creationRevision = reader.ReadUInt64();
                        bindings[index] = new ActorReservationReference(worldId, playerId, actorId,
                            reservationId, creationRevision);
                    }

                    // The length is already tied to the count, so this confirms that the field
                    // reads consumed exactly the body.
                    if (stream.Position != bodyLength)
                        throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.InvalidData,
                            "The world actor bindings contain trailing bytes.");
                    return new WorldActorBindings(schemaVersion, worldId, generation, bindings);
                }
            }
            catch (IdentityAwareGenerationException)
            {
                // Typed failures raised inside the block are rethrown unchanged, so the filter
                // below does not rewrap them as generic InvalidData.
                throw;
            }
            catch (Exception exception) when (exception is EndOfStreamException ||
                exception is IOException || exception is ArgumentException)
            {
                // Truncated GUIDs, stream errors and any ArgumentException raised while building
                // the decoded values are all reported as InvalidData, with the original kept as
                // the inner exception.
                throw new IdentityAwareGenerationException(IdentityAwareGenerationError.InvalidData,
                    "The world actor bindings contain invalid data.", exception);
            }
        }

        /// <summary>
        /// Turns a short GUID read into EndOfStreamException, which Decode's catch maps to
        /// InvalidData.
        /// </summary>
        private static Guid ReadGuid(BinaryReader reader, byte[] scratch16)
        {
            Guid value;
            if (!SaveGenerationCodec.TryReadGuid(reader, scratch16, out value))
                throw new EndOfStreamException();
            return value;
        }

        /// <summary>
        /// Assembles the value from four bytes, lowest byte first, regardless of platform byte
        /// order: bytes 02 00 00 00 give 2.
        /// </summary>
        private static uint ReadUInt32LittleEndian(byte[] bytes, int offset)
        {
            return bytes[offset]
                | ((uint)bytes[offset + 1] << 8)
                | ((uint)bytes[offset + 2] << 16)
                | ((uint)bytes[offset + 3] << 24);
        }
    }
}
