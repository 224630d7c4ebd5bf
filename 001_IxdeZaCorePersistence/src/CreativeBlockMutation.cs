/*
 * Turns creative place and break block mutations into fixed-layout binary records and back, and
 * does the same for their results, which end in a SHA-256 checksum over the rest of the record. A
 * mutation is a 106-byte header followed by a payload; the header holds magic, schema, owner
 * reservation, lineage, stream ID, sequence, operation and payload length, and the payload holds
 * the address, the expected chunk revision and a length-prefixed ASCII key. A result holds the
 * operation, the SHA-256 of the exact encoded mutation, the generation, the address, the new
 * revision and the key, then the checksum. The decoders check every length field against the real
 * buffer size and rebuild objects through the validating constructors, so any ArgumentException
 * from those constructors surfaces as InvalidData. ValidateResult links the two records by
 * re-encoding the mutation and requiring the result to carry its hash, the caller's generation and
 * the revision plus one.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Creates and verifies the canonical WNBM v1 mutation and WNBR v1 result records.
    /// </summary>
    public static class CreativeBlockMutationCodec
    {
        /// <summary>
        /// The only supported canonical schema version.
        /// </summary>
        public const ushort CurrentSchemaVersion = 1;
        /// <summary>
        /// The exact WNBM header length before its operation payload.
        /// </summary>
        public const int MutationHeaderLength = 106;
        /// <summary>
        /// The minimum canonical mutation length, for a three-byte voxel key.
        /// </summary>
        public const int MinimumMutationEncodedLength = 131;
        /// <summary>
        /// The maximum canonical mutation length, for a 256-byte voxel key.
        /// </summary>
        public const int MaximumMutationEncodedLength = 384;
        /// <summary>
        /// The minimum canonical result length, for an empty break result.
        /// </summary>
        public const int MinimumResultEncodedLength = 102;
        /// <summary>
        /// The maximum canonical result length, for a 256-byte voxel key.
        /// </summary>
        public const int MaximumResultEncodedLength = 358;
        /// <summary>
        /// Both magics go through BinaryWriter and BinaryReader as a uint, which are little-endian,
        /// so the record starts with the value's low byte; the decoders compare the whole uint.
        /// </summary>
        private const uint MutationMagic = 0x4D424E57u; // "WNBM"
        private const uint ResultMagic = 0x52424E57u;   // "WNBR"
        /// <summary>
        /// Byte sizes of a Guid from ToByteArray and of a Hash256. Every Guid field uses the first;
        /// the payload hash and the trailing result checksum use the second.
        /// </summary>
        private const int GuidLength = 16;
        private const int HashLength = 32;
        /// <summary>
        /// The mutation payload before the key is a 16-byte address (four Int32), a 4-byte expected
        /// revision and a 2-byte key length, which makes 22. The header's payload length counts
        /// these plus the key bytes.
        /// </summary>
        private const int MutationFixedPayloadLength = 22;
        /// <summary>
        /// The result body before the key is magic 4 + schema 2 + operation 2 + payload hash 32 +
        /// generation 8 + address 16 + revision 4 + key length 2, which makes 70. Adding the
        /// 32-byte checksum gives 102 for an empty break result.
        /// </summary>
        private const int ResultBodyFixedLength = 70;

        /// <summary>
        /// Encodes a canonical WNBM v1 mutation.
        /// </summary>
        /// <exception cref="CreativeBlockMutationException">The mutation is invalid or too large.</exception>
        /// <param name="mutation">The mutation proposal.</param>
        public static byte[] EncodeMutation(CreativeBlockMutation mutation)
        {
            // A null argument is a caller error and escapes as ArgumentNullException, not as a
            // CreativeBlockMutationException.
            if (mutation == null)
            {
                throw new ArgumentNullException(nameof(mutation));
            }

            // The key becomes ASCII bytes first so the total length is known before anything is
            // written. This step rejects an invalid, empty, over-256 or non-ASCII key.
            byte[] keyBytes = EncodeContentKey(mutation.StableVoxelKey);
            // Example: the key "stone" is 5 bytes, so the payload is 22 + 5 = 27 and the record is
            // 106 + 27 = 133 bytes.
            int payloadLength = checked(MutationFixedPayloadLength + keyBytes.Length);
            int encodedLength = checked(MutationHeaderLength + payloadLength);
            // A key of one or two characters passes EncodeContentKey but fails here as
            // SizeLimitExceeded. For example, "ab" gives 106 + 24 = 130, which is below 131.
            if (encodedLength < MinimumMutationEncodedLength || encodedLength > MaximumMutationEncodedLength)
            {
                throw Failure(CreativeBlockMutationError.SizeLimitExceeded,
                    "A canonical block mutation must contain 131 through 384 bytes.");
            }

            // The capacity is set to the exact length. Fields are written in the order
            // DecodeMutation reads them, and reordering them changes every payload hash.
            using var stream = new MemoryStream(encodedLength);
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            writer.Write(MutationMagic);
            writer.Write(CurrentSchemaVersion);
            // The owner takes 64 bytes: world, player and reservation Guids of 16 bytes each, plus
            // the 8-byte actor ID and the 8-byte creation revision.
            WriteOwner(writer, mutation.Owner);
            writer.Write(mutation.DurableLineage);
            // ToByteArray yields the 16 bytes that new Guid(byte[]) in ReadGuid turns back into
            // the same Guid.
            writer.Write(mutation.StreamId.Value.ToByteArray());
            writer.Write(mutation.Sequence);
            writer.Write((ushort)mutation.Operation);
            // The payload length covers everything after the header: address, revision, key length
            // prefix and key. DecodeMutation requires it to match the bytes that actually follow.
            writer.Write(checked((ushort)payloadLength));
            WriteAddress(writer, mutation.Address);
            writer.Write(mutation.ExpectedChunkRevision);
            WriteKey(writer, keyBytes);
            // Flushing before stream.Length is read ensures the length check sees every byte
            // written.
            writer.Flush();

            // Guards that the written fields still add up to the constants. A field added or
            // resized without updating MutationHeaderLength or MutationFixedPayloadLength fails
            // here instead of producing a record the decoder would reject.
            if (stream.Length != encodedLength)
            {
                throw Failure(CreativeBlockMutationError.InvalidData,
                    "The canonical block mutation length is invalid.");
            }

            // ToArray returns exactly the written bytes, whatever the stream's capacity.
            return stream.ToArray();
        }

        /// <summary>
        /// Decodes and proposes a complete canonical WNBM v1 mutation without authorizing it.
        /// </summary>
        /// <exception cref="CreativeBlockMutationException">The bytes are malformed or unsupported.</exception>
        /// <param name="encoded">Exactly one canonical WNBM record.</param>
        public static CreativeBlockMutation DecodeMutation(byte[] encoded)
        {
            if (encoded == null)
            {
                throw new ArgumentNullException(nameof(encoded));
            }

            // Size is checked before any parsing, so an undersized or oversized buffer is never
            // read.
            if (encoded.Length < MinimumMutationEncodedLength || encoded.Length > MaximumMutationEncodedLength)
            {
                throw Failure(CreativeBlockMutationError.SizeLimitExceeded,
                    "A canonical block mutation must contain 131 through 384 bytes.");
            }

            // Parsing works on a private copy, so a caller changing its array during or after the
            // call cannot alter what is decoded.
            byte[] bytes = (byte[])encoded.Clone();
            try
            {
                using var stream = new MemoryStream(bytes, writable: false);
                using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
                if (reader.ReadUInt32() != MutationMagic)
                {
                    throw Failure(CreativeBlockMutationError.InvalidData,
                        "The canonical block mutation magic is invalid.");
                }

                // Only schema 1 is accepted. Any other value fails as UnsupportedSchema even if
                // the rest would parse.
                ushort schemaVersion = reader.ReadUInt16();
                if (schemaVersion != CurrentSchemaVersion)
                {
                    throw Failure(CreativeBlockMutationError.UnsupportedSchema,
                        $"Block mutation schema {schemaVersion} is unsupported.");
                }

                var owner = ReadOwner(reader);
                ulong lineage = reader.ReadUInt64();
                var streamId = new OperationStreamId(ReadGuid(reader));
                ulong sequence = reader.ReadUInt64();
                // The ushort is cast to the enum without a range check; IsSupported then limits it
                // to PlaceBlock or BreakBlock.
                var operation = (CreativeOperation)reader.ReadUInt16();
                if (!CreativeBlockMutation.IsSupported(operation))
                {
                    throw Failure(CreativeBlockMutationError.UnsupportedOperation,
                        "The operation has no WNBM canonical layout.");
                }

                // The field must equal the bytes after the 106-byte header and be at least 22 + 3.
                // For example, a 133-byte record must declare exactly 27.
                int payloadLength = reader.ReadUInt16();
                if (payloadLength != bytes.Length - MutationHeaderLength ||
                    payloadLength < MutationFixedPayloadLength + 3)
                {
                    throw Failure(CreativeBlockMutationError.InvalidData,
                        "The payload length does not match the exact block mutation length.");
                }

                var address = ReadAddress(reader);
                uint chunkRevision = reader.ReadUInt32();
                // ReadKey requires the key prefix to equal payloadLength minus 22 and also the
                // bytes left in the stream, so the buffer size and both length fields must agree.
                ContentKey key = ReadKey(reader, stream, payloadLength, MutationFixedPayloadLength);
                // After the key the stream must be at its end, which keeps exactly one record per
                // buffer.
                if (stream.Position != stream.Length)
                {
                    throw Failure(CreativeBlockMutationError.InvalidData,
                        "The canonical block mutation contains trailing bytes.");
                }

                // Building through the factories reruns the constructor checks: owner, non-zero
                // lineage and sequence, non-negative local index, revision below uint.MaxValue,
                // and key. Their ArgumentException falls into the filtered catch as InvalidData.
                // For a break, the decoded key becomes the observed key.
                return operation == CreativeOperation.PlaceBlock
                    ? CreativeBlockMutation.PlaceBlock(owner, lineage, streamId, sequence, address, chunkRevision, key)
                    : CreativeBlockMutation.BreakBlock(owner, lineage, streamId, sequence, address, chunkRevision, key);
            }
            catch (CreativeBlockMutationException)
            {
                // This clause must stay ahead of the filtered one. CreativeBlockMutationException
                // derives from IOException, so without it the codec's own failures would be
                // rewrapped as InvalidData and lose their error class.
                throw;
            }
            catch (Exception exception)
                when (exception is EndOfStreamException || exception is IOException ||
                    exception is ArgumentException || exception is OverflowException)
            {
                // Short reads, overflow and constructor argument failures all surface as
                // InvalidData, with the original exception kept as the inner exception.
                throw Failure(CreativeBlockMutationError.InvalidData,
                    "The canonical block mutation could not be decoded.", exception);
            }
        }

        /// <summary>
        /// Computes the non-zero SHA-256 payload hash for the exact canonical mutation bytes.
        /// </summary>
        /// <param name="mutation">The mutation proposal.</param>
        public static Hash256 ComputeCanonicalPayloadHash(CreativeBlockMutation mutation)
            => Hash256.Compute(EncodeMutation(mutation));

        /// <summary>
        /// Encodes a canonical WNBR v1 block result and its trailing checksum.
        /// </summary>
        /// <param name="result">The result proposal.</param>
        public static byte[] EncodeResult(CreativeBlockMutationResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            // A break result stores no key because its voxel is empty. The key field is then only
            // a zero length prefix, and ResultingVoxelKey is not read.
            byte[] keyBytes = result.Operation == CreativeOperation.BreakBlock
                ? Array.Empty<byte>()
                : EncodeContentKey(result.ResultingVoxelKey);
            // Example: a break gives 70 + 0 + 32 = 102 bytes; a place with "stone" gives 70 + 5 +
            // 32 = 107 bytes.
            int encodedLength = checked(ResultBodyFixedLength + keyBytes.Length + HashLength);
            if (encodedLength < MinimumResultEncodedLength || encodedLength > MaximumResultEncodedLength)
            {
                throw Failure(CreativeBlockMutationError.SizeLimitExceeded,
                    "A canonical block result must contain 102 through 358 bytes.");
            }

            using var stream = new MemoryStream(encodedLength);
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            // Fields are written in the order DecodeResult reads them. PayloadHash ties the result
            // to the exact bytes of one encoded mutation.
            writer.Write(ResultMagic);
            writer.Write(CurrentSchemaVersion);
            writer.Write((ushort)result.Operation);
            writer.Write(result.PayloadHash.ToByteArray());
            writer.Write(result.ResultingGeneration);
            WriteAddress(writer, result.Address);
            writer.Write(result.ResultingChunkRevision);
            WriteKey(writer, keyBytes);
            writer.Flush();

            // The snapshot holds every byte written so far, key included, so the checksum covers
            // the whole body. The writer then appends the checksum to the same stream.
            byte[] bodyWithKey = stream.ToArray();
            writer.Write(Hash256.Compute(bodyWithKey).ToByteArray());
            writer.Flush();
            // Same layout guard as in the mutation encoder: body plus checksum must equal the
            // predicted length.
            if (stream.Length != encodedLength)
            {
                throw Failure(CreativeBlockMutationError.InvalidData,
                    "The canonical block result length is invalid.");
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Decodes and verifies a complete canonical WNBR v1 result.
        /// </summary>
        /// <exception cref="CreativeBlockMutationException">The bytes are malformed, unsupported, or corrupt.</exception>
        /// <param name="encoded">Exactly one canonical WNBR record followed by SHA-256.</param>
        public static CreativeBlockMutationResult DecodeResult(byte[] encoded)
        {
            if (encoded == null)
            {
                throw new ArgumentNullException(nameof(encoded));
            }

            if (encoded.Length < MinimumResultEncodedLength || encoded.Length > MaximumResultEncodedLength)
            {
                throw Failure(CreativeBlockMutationError.SizeLimitExceeded,
                    "A canonical block result must contain 102 through 358 bytes.");
            }

            // A length of 103 or 104 would mean a one- or two-byte place key. The decoder never
            // accepts a place key that short, so such records are rejected before hashing.
            if (encoded.Length > MinimumResultEncodedLength && encoded.Length < 105)
            {
                throw Failure(CreativeBlockMutationError.InvalidData,
                    "A canonical block result cannot contain an incomplete content key.");
            }

            // The copy ensures that checksum verification and parsing see identical bytes.
            byte[] bytes = (byte[])encoded.Clone();
            // The last 32 bytes are the checksum; everything before them is the hashed body.
            int bodyLength = bytes.Length - HashLength;
            // The checksum is checked before any field is parsed, so corruption fails as
            // ChecksumMismatch rather than as a misleading field error.
            byte[] actualChecksum = ComputeHash(bytes, 0, bodyLength);
            if (!FixedTimeEquals(bytes, bodyLength, actualChecksum))
            {
                throw Failure(CreativeBlockMutationError.ChecksumMismatch,
                    "The canonical block result checksum is invalid.");
            }

            try
            {
                using var stream = new MemoryStream(bytes, writable: false);
                using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
                // Magic and schema are checked only after the checksum, so a record whose checksum
                // matches but is of another kind still fails here.
                if (reader.ReadUInt32() != ResultMagic)
                {
                    throw Failure(CreativeBlockMutationError.InvalidData,
                        "The canonical block result magic is invalid.");
                }

                ushort schemaVersion = reader.ReadUInt16();
                if (schemaVersion != CurrentSchemaVersion)
                {
                    throw Failure(CreativeBlockMutationError.UnsupportedSchema,
                        $"Block result schema {schemaVersion} is unsupported.");
                }

                var operation = (CreativeOperation)reader.ReadUInt16();
                if (!CreativeBlockMutation.IsSupported(operation))
                {
                    throw Failure(CreativeBlockMutationError.UnsupportedOperation,
                        "The operation has no WNBR canonical layout.");
                }

                // The payload hash is only read here. ValidateResult, not the decoder, compares it
                // with a mutation.
                Hash256 payloadHash = ReadHash(reader);
                ulong resultingGeneration = reader.ReadUInt64();
                var address = ReadAddress(reader);
                uint chunkRevision = reader.ReadUInt32();
                // The prefix can be up to 65535, so the 256 cap is checked before the length
                // arithmetic.
                int keyLength = reader.ReadUInt16();
                if (keyLength > CreativeBlockMutation.MaximumContentKeyBytes)
                {
                    throw Failure(CreativeBlockMutationError.SizeLimitExceeded,
                        "A canonical voxel key cannot exceed 256 ASCII bytes.");
                }

                // Example: a 107-byte record has a 75-byte body, so the prefix must be 5 and
                // exactly 37 bytes (key plus checksum) must remain.
                if (keyLength != bodyLength - ResultBodyFixedLength ||
                    stream.Length - stream.Position != keyLength + HashLength)
                {
                    throw Failure(CreativeBlockMutationError.InvalidData,
                        "The result key length does not match the exact encoded length.");
                }

                ContentKey key;
                if (operation == CreativeOperation.BreakBlock)
                {
                    if (keyLength != 0)
                    {
                        throw Failure(CreativeBlockMutationError.InvalidData,
                            "A break result must encode an empty voxel with a zero-length key.");
                    }

                    // The default ContentKey stands for the empty voxel, and the result
                    // constructor refuses a break whose key is valid.
                    key = default;
                }
                else
                {
                    // Three bytes is the same minimum a mutation key gets from its record size
                    // limit.
                    if (keyLength < 3)
                    {
                        throw Failure(CreativeBlockMutationError.InvalidData,
                            "A place result requires a valid voxel content key.");
                    }

                    key = ReadKeyBytes(reader, keyLength);
                }
                // Moves past the checksum, which was already verified against the body.
                stream.Position = bodyLength + HashLength;
                if (stream.Position != stream.Length)
                {
                    throw Failure(CreativeBlockMutationError.InvalidData,
                        "The canonical block result contains trailing bytes.");
                }

                // The constructor reruns its checks: non-zero payload hash, generation of at least
                // two, non-negative local index and non-zero revision. A failure becomes
                // InvalidData below.
                return new CreativeBlockMutationResult(operation, payloadHash, resultingGeneration,
                    address, chunkRevision, key);
            }
            catch (CreativeBlockMutationException)
            {
                // Must precede the filtered catch for the same IOException inheritance reason as
                // in DecodeMutation.
                throw;
            }
            catch (Exception exception)
                when (exception is EndOfStreamException || exception is IOException ||
                    exception is ArgumentException || exception is OverflowException)
            {
                throw Failure(CreativeBlockMutationError.InvalidData,
                    "The canonical block result could not be decoded.", exception);
            }
        }

        /// <summary>
        /// Validates that a canonical result is the only exact result for a mutation and generation.
        /// </summary>
        /// <exception cref="CreativeBlockMutationException">The result does not match the proposal.</exception>
        /// <param name="mutation">The mutation proposal.</param>
        /// <param name="result">The decoded result.</param>
        /// <param name="expectedGeneration">The generation assigned by authoritative custody.</param>
        public static void ValidateResult(CreativeBlockMutation mutation, CreativeBlockMutationResult result,
            ulong expectedGeneration)
        {
            if (mutation == null)
            {
                throw new ArgumentNullException(nameof(mutation));
            }

            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            // Example: sequence 5 needs a generation of at least 6, while sequence 1 still needs
            // at least 2.
            if (expectedGeneration < 2U || expectedGeneration <= mutation.Sequence)
            {
                throw Failure(CreativeBlockMutationError.ResultMismatch,
                    "The expected result generation must be at least two and greater than the operation sequence.");
            }

            // The comparison below adds one in unchecked uint arithmetic. At uint.MaxValue that
            // would wrap to zero, so the mutation is refused before comparing.
            if (mutation.ExpectedChunkRevision == uint.MaxValue)
            {
                throw Failure(CreativeBlockMutationError.ResultMismatch,
                    "The expected chunk revision cannot advance without wrapping.");
            }

            // The hash is recomputed by re-encoding the mutation, so any difference in owner,
            // lineage, stream, sequence, revision or key changes it. Example: an expected revision
            // of 7 requires a ResultingChunkRevision of 8.
            if (result.ResultingGeneration != expectedGeneration ||
                result.Operation != mutation.Operation ||
                result.Address != mutation.Address ||
                result.PayloadHash != ComputeCanonicalPayloadHash(mutation) ||
                result.ResultingChunkRevision != mutation.ExpectedChunkRevision + 1U)
            {
                throw Failure(CreativeBlockMutationError.ResultMismatch,
                    "The block result does not match the canonical mutation.");
            }

            // A place result must carry the requested key. A break result carries none, so its
            // observed key is bound only through the payload hash, and the result must be empty.
            if (mutation.Operation == CreativeOperation.PlaceBlock)
            {
                if (result.ResultingVoxelKey != mutation.StableVoxelKey)
                {
                    throw Failure(CreativeBlockMutationError.ResultMismatch,
                        "The placed voxel key does not match the requested key.");
                }
            }
            else if (result.ResultingVoxelKey.IsValid)
            {
                throw Failure(CreativeBlockMutationError.ResultMismatch,
                    "A break result must represent an empty voxel.");
            }
        }

        /// <summary>
        /// Writes the 64-byte owner; the field order must match ReadOwner exactly.
        /// </summary>
        private static void WriteOwner(BinaryWriter writer, ActorReservationReference owner)
        {
            writer.Write(owner.WorldId.Value.ToByteArray());
            writer.Write(owner.PlayerId.Value.ToByteArray());
            writer.Write(owner.ActorId.Value);
            writer.Write(owner.ReservationId.Value.ToByteArray());
            writer.Write(owner.CreationRevision);
        }

        /// <summary>
        /// C# evaluates arguments left to right, so the reads follow this argument order, which
        /// matches WriteOwner. Reordering the arguments would misread the stream.
        /// </summary>
        private static ActorReservationReference ReadOwner(BinaryReader reader)
            => new ActorReservationReference(new WorldId(ReadGuid(reader)), new PlayerId(ReadGuid(reader)),
                new EntityId(reader.ReadUInt64()), new ReservationId(ReadGuid(reader)), reader.ReadUInt64());

        /// <summary>
        /// BinaryReader.ReadBytes returns a shorter array at end of stream instead of throwing. The
        /// short read becomes EndOfStreamException, which the decoders report as InvalidData.
        /// </summary>
        private static Guid ReadGuid(BinaryReader reader)
        {
            byte[] bytes = reader.ReadBytes(GuidLength);
            if (bytes.Length != GuidLength)
            {
                throw new EndOfStreamException();
            }

            return new Guid(bytes);
        }

        /// <summary>
        /// Same short-read handling as ReadGuid, for a 32-byte hash.
        /// </summary>
        private static Hash256 ReadHash(BinaryReader reader)
        {
            byte[] bytes = reader.ReadBytes(HashLength);
            if (bytes.Length != HashLength)
            {
                throw new EndOfStreamException();
            }

            return Hash256.FromBytes(bytes);
        }

        /// <summary>
        /// Writes 16 bytes: chunk X, Y and Z, then the local index. ReadAddress reads them back as
        /// four Int32 in the same order.
        /// </summary>
        private static void WriteAddress(BinaryWriter writer, VoxelAddress address)
        {
            writer.Write(address.Chunk.X);
            writer.Write(address.Chunk.Y);
            writer.Write(address.Chunk.Z);
            writer.Write(address.LocalIndex);
        }

        /// <summary>
        /// Range checks such as a non-negative local index are left to the constructors that
        /// receive the address.
        /// </summary>
        private static VoxelAddress ReadAddress(BinaryReader reader)
        {
            int x = reader.ReadInt32();
            int y = reader.ReadInt32();
            int z = reader.ReadInt32();
            int localIndex = reader.ReadInt32();
            return new VoxelAddress(new ChunkCoord(x, y, z), localIndex);
        }

        /// <summary>
        /// Produces one byte per character, so for accepted keys the string length equals the byte
        /// count used in all length arithmetic.
        /// </summary>
        private static byte[] EncodeContentKey(ContentKey key)
        {
            if (!key.IsValid)
            {
                throw Failure(CreativeBlockMutationError.InvalidData,
                    "A stable voxel content key is required.");
            }

            string value = key.Value;
            // Length is counted in chars. This equals the byte count only because non-ASCII
            // characters are rejected below.
            if (value.Length == 0 || value.Length > CreativeBlockMutation.MaximumContentKeyBytes)
            {
                throw Failure(CreativeBlockMutationError.SizeLimitExceeded,
                    "A voxel content key must contain 1 through 256 ASCII bytes.");
            }

            var bytes = new byte[value.Length];
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                // Rejecting characters above 127 prevents the byte cast from silently truncating
                // them into a different key.
                if (character > 127)
                {
                    throw Failure(CreativeBlockMutationError.InvalidData,
                        "A canonical voxel content key must contain ASCII only.");
                }

                bytes[index] = (byte)character;
            }

            return bytes;
        }

        /// <summary>
        /// The checked cast always succeeds for keys from EncodeContentKey, which are at most 256
        /// bytes. An empty array writes just the zero prefix used by break results.
        /// </summary>
        private static void WriteKey(BinaryWriter writer, byte[] keyBytes)
        {
            writer.Write(checked((ushort)keyBytes.Length));
            writer.Write(keyBytes);
        }

        /// <summary>
        /// Used only for mutations; fixedPayloadLength is the number of payload bytes before the
        /// key.
        /// </summary>
        private static ContentKey ReadKey(BinaryReader reader, MemoryStream stream, int payloadLength, int fixedPayloadLength)
        {
            int keyLength = reader.ReadUInt16();
            // The value comes from a ushort, so this rejects only zero or more than 256. The
            // earlier payload length check already forces at least three bytes.
            if (keyLength <= 0 || keyLength > CreativeBlockMutation.MaximumContentKeyBytes)
            {
                throw Failure(CreativeBlockMutationError.SizeLimitExceeded,
                    "A canonical voxel key must contain 1 through 256 ASCII bytes.");
            }

            // The key prefix, the header's payload length and the bytes actually left must all
            // agree.
            if (keyLength != payloadLength - fixedPayloadLength ||
                stream.Length - stream.Position != keyLength)
            {
                throw Failure(CreativeBlockMutationError.InvalidData,
                    "The voxel key length does not match the exact mutation payload.");
            }

            return ReadKeyBytes(reader, keyLength);
        }

        /// <summary>
        /// Shared by mutation and result decoding.
        /// </summary>
        private static ContentKey ReadKeyBytes(BinaryReader reader, int keyLength)
        {
            byte[] keyBytes = reader.ReadBytes(keyLength);
            if (keyBytes.Length != keyLength)
            {
                throw new EndOfStreamException();
            }

            // Encoding.ASCII replaces bytes above 127 with '?'. Without this check, a non-ASCII
            // byte could decode into a different but valid key.
            for (int index = 0; index < keyBytes.Length; index++)
            {
                if (keyBytes[index] > 127)
                {
                    throw Failure(CreativeBlockMutationError.InvalidData,
                        "A canonical voxel content key must contain ASCII only.");
                }
            }

            // TryParse applies ContentKey's own rules on top of the ASCII check.
            if (!ContentKey.TryParse(Encoding.ASCII.GetString(keyBytes), out ContentKey key))
            {
                throw Failure(CreativeBlockMutationError.InvalidData,
                    "The canonical voxel content key is invalid.");
            }

            return key;
        }

        /// <summary>
        /// Copies the range because Hash256.Compute is given a whole array.
        /// </summary>
        private static byte[] ComputeHash(byte[] bytes, int offset, int count)
        {
            var body = new byte[count];
            Buffer.BlockCopy(bytes, offset, body, 0, count);
            return Hash256.Compute(body).ToByteArray();
        }

        /// <summary>
        /// ORs together the XOR of every byte pair and decides only at the end, so the loop runs
        /// all 32 bytes wherever the first difference is. encoded must hold at least offset plus
        /// expected.Length bytes.
        /// </summary>
        private static bool FixedTimeEquals(byte[] encoded, int offset, byte[] expected)
        {
            int difference = 0;
            for (int index = 0; index < expected.Length; index++)
            {
                difference |= encoded[offset + index] ^ expected[index];
            }

            return difference == 0;
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so every caller writes throw Failure(...)
        /// and the compiler sees the path end there.
        /// </summary>
        private static CreativeBlockMutationException Failure(CreativeBlockMutationError error, string message,
            Exception innerException = null)
            => new CreativeBlockMutationException(error, message, innerException);
    }

    /// <summary>
    /// A recognized, non-executable failure from the block mutation layer.
    /// </summary>
    public sealed class CreativeBlockMutationException : IOException
    {
        /// <summary>
        /// Initializes a block mutation exception.
        /// </summary>
        /// <param name="error">The recognized failure class.</param>
        /// <param name="message">The recognized failure message.</param>
        /// <param name="innerException">An optional lower-level exception.</param>
        public CreativeBlockMutationException(CreativeBlockMutationError error, string message,
            Exception innerException = null)
            : base(message, innerException)
        {
            // Error lets callers branch on the failure class. Because the type derives from
            // IOException, catch blocks for IOException also receive it.
            Error = error;
        }

        /// <summary>
        /// Gets the recognized failure class.
        /// </summary>
        public CreativeBlockMutationError Error { get; }
    }

    /// <summary>
    /// A complete target/edit mutation proposal. It is not authorization to mutate custody.
    /// </summary>
    public sealed class CreativeBlockMutation
    {
        /// <summary>
        /// The maximum supported stable voxel content key length.
        /// </summary>
        public const int MaximumContentKeyBytes = 256;

        /// <summary>
        /// The constructor is private, so only PlaceBlock and BreakBlock create instances. Every
        /// argument is checked before any property is set, so a constructed mutation is always
        /// fully valid.
        /// </summary>
        private CreativeBlockMutation(ActorReservationReference owner, ulong durableLineage,
            OperationStreamId streamId, ulong sequence, CreativeOperation operation, VoxelAddress address,
            uint expectedChunkRevision, ContentKey stableVoxelKey)
        {
            if (!owner.IsValid)
            {
                throw new ArgumentException("A complete owner reservation is required.", nameof(owner));
            }

            // Zero lineage and zero sequence are refused. DecodeMutation turns these
            // ArgumentException subclasses into InvalidData.
            if (durableLineage == 0UL)
            {
                throw new ArgumentOutOfRangeException(nameof(durableLineage));
            }

            if (!streamId.IsValid)
            {
                throw new ArgumentException("A valid operation stream ID is required.", nameof(streamId));
            }

            if (sequence == 0UL)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }

            if (!IsSupported(operation))
            {
                throw new ArgumentOutOfRangeException(nameof(operation));
            }

            if (address.LocalIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(address));
            }

            // A revision of uint.MaxValue cannot be advanced by one, and ValidateResult needs the
            // next revision.
            if (expectedChunkRevision == uint.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(expectedChunkRevision));
            }

            // Checks validity and the 256-char limit only. ASCII-only content and the record's
            // size bounds are enforced when encoding.
            ValidateKey(stableVoxelKey, nameof(stableVoxelKey));

            Owner = owner;
            DurableLineage = durableLineage;
            StreamId = streamId;
            Sequence = sequence;
            Operation = operation;
            Address = address;
            ExpectedChunkRevision = expectedChunkRevision;
            StableVoxelKey = stableVoxelKey;
        }

        /// <summary>
        /// Gets the complete owner reservation.
        /// </summary>
        public ActorReservationReference Owner { get; }
        /// <summary>
        /// Gets the durable lineage opaque value.
        /// </summary>
        public ulong DurableLineage { get; }
        /// <summary>
        /// Gets the ordered creative stream ID.
        /// </summary>
        public OperationStreamId StreamId { get; }
        /// <summary>
        /// Gets the positive stream sequence.
        /// </summary>
        public ulong Sequence { get; }
        /// <summary>
        /// Gets the supported creative operation.
        /// </summary>
        public CreativeOperation Operation { get; }
        /// <summary>
        /// Gets the target address.
        /// </summary>
        public VoxelAddress Address { get; }
        /// <summary>
        /// Gets the required current chunk revision.
        /// </summary>
        public uint ExpectedChunkRevision { get; }
        /// <summary>
        /// Gets the final stable voxel key.
        /// </summary>
        public ContentKey StableVoxelKey { get; }

        /// <summary>
        /// Creates a place mutation proposal.
        /// </summary>
        /// <param name="owner">The complete owner reservation.</param>
        /// <param name="durableLineage">The non-zero durable lineage opaque value.</param>
        /// <param name="streamId">The non-zero ordered creative stream ID.</param>
        /// <param name="sequence">The positive stream sequence.</param>
        /// <param name="address">The target address.</param>
        /// <param name="expectedChunkRevision">The required current revision.</param>
        /// <param name="requestedVoxelKey">The final stable voxel key.</param>
        public static CreativeBlockMutation PlaceBlock(ActorReservationReference owner, ulong durableLineage,
            OperationStreamId streamId, ulong sequence, VoxelAddress address, uint expectedChunkRevision,
            ContentKey requestedVoxelKey)
            => new CreativeBlockMutation(owner, durableLineage, streamId, sequence,
                CreativeOperation.PlaceBlock, address, expectedChunkRevision, requestedVoxelKey);

        /// <summary>
        /// Creates a break mutation proposal.
        /// </summary>
        /// <param name="owner">The complete owner reservation.</param>
        /// <param name="durableLineage">The non-zero durable lineage opaque value.</param>
        /// <param name="streamId">The non-zero ordered creative stream ID.</param>
        /// <param name="sequence">The positive stream sequence.</param>
        /// <param name="address">The target address.</param>
        /// <param name="expectedChunkRevision">The required current revision.</param>
        /// <param name="observedVoxelKey">The observed voxel content/materialization key.</param>
        public static CreativeBlockMutation BreakBlock(ActorReservationReference owner, ulong durableLineage,
            OperationStreamId streamId, ulong sequence, VoxelAddress address, uint expectedChunkRevision,
            ContentKey observedVoxelKey)
            => new CreativeBlockMutation(owner, durableLineage, streamId, sequence,
                CreativeOperation.BreakBlock, address, expectedChunkRevision, observedVoxelKey);

        /// <summary>
        /// Gets whether the operation has a defined block codec path.
        /// </summary>
        /// <param name="operation">The operation to check.</param>
        public static bool IsSupported(CreativeOperation operation)
            => operation == CreativeOperation.PlaceBlock || operation == CreativeOperation.BreakBlock;

        /// <summary>
        /// Shared with CreativeBlockMutationResult for place results. It compares a char count
        /// against a byte limit, which matches only because the codec separately requires ASCII.
        /// </summary>
        internal static void ValidateKey(ContentKey key, string parameterName)
        {
            if (!key.IsValid)
            {
                throw new ArgumentException("A stable voxel content key is required.", parameterName);
            }

            if (key.Value.Length > MaximumContentKeyBytes)
            {
                throw new ArgumentException("The voxel content key exceeds the 256-byte canonical limit.", parameterName);
            }
        }
    }

    /// <summary>
    /// The proposed canonical outcome of one place or break operation.
    /// Authoritative custody supplies the actual generation for publication.
    /// </summary>
    public sealed class CreativeBlockMutationResult
    {
        /// <summary>
        /// Initializes a result proposal with a non-zero canonical payload hash.
        /// </summary>
        /// <param name="operation">The supported block operation.</param>
        /// <param name="payloadHash">The non-zero canonical mutation payload hash.</param>
        /// <param name="resultingGeneration">At least two and greater than the sequence.</param>
        /// <param name="address">The resulting address.</param>
        /// <param name="resultingChunkRevision">Expected plus one.</param>
        /// <param name="resultingVoxelKey">A place result key; invalid for break.</param>
        public CreativeBlockMutationResult(CreativeOperation operation, Hash256 payloadHash,
            ulong resultingGeneration, VoxelAddress address, uint resultingChunkRevision, ContentKey resultingVoxelKey)
        {
            if (!CreativeBlockMutation.IsSupported(operation))
            {
                throw new ArgumentOutOfRangeException(nameof(operation));
            }

            if (payloadHash.IsZero)
            {
                throw new ArgumentException("A non-zero canonical payload hash is required.", nameof(payloadHash));
            }

            // Only the lower bound is checked here. Being greater than the sequence is checked in
            // ValidateResult, because a result does not carry the sequence.
            if (resultingGeneration < 2U)
            {
                throw new ArgumentOutOfRangeException(nameof(resultingGeneration));
            }

            if (address.LocalIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(address));
            }

            // A resulting revision is the expected revision plus one, which is never zero while
            // the expected revision is below uint.MaxValue.
            if (resultingChunkRevision == 0U)
            {
                throw new ArgumentOutOfRangeException(nameof(resultingChunkRevision));
            }

            // A place result needs a valid key of at most 256 chars. A break result must use an
            // invalid key, which stands for the empty voxel.
            if (operation == CreativeOperation.PlaceBlock)
            {
                CreativeBlockMutation.ValidateKey(resultingVoxelKey, nameof(resultingVoxelKey));
            }
            else if (resultingVoxelKey.IsValid)
            {
                throw new ArgumentException("A break result must use the invalid content key to represent an empty voxel.",
                    nameof(resultingVoxelKey));
            }

            Operation = operation;
            PayloadHash = payloadHash;
            ResultingGeneration = resultingGeneration;
            Address = address;
            ResultingChunkRevision = resultingChunkRevision;
            ResultingVoxelKey = resultingVoxelKey;
        }

        /// <summary>
        /// Gets the canonical operation.
        /// </summary>
        public CreativeOperation Operation { get; }
        /// <summary>
        /// Gets the SHA-256 hash of the exact WNBM canonical payload.
        /// </summary>
        public Hash256 PayloadHash { get; }
        /// <summary>
        /// Gets the generation assigned by authoritative custody.
        /// </summary>
        public ulong ResultingGeneration { get; }
        /// <summary>
        /// Gets the mutated voxel address.
        /// </summary>
        public VoxelAddress Address { get; }
        /// <summary>
        /// Gets the expected current chunk revision plus one.
        /// </summary>
        public uint ResultingChunkRevision { get; }
        /// <summary>
        /// Gets the final key; invalid for the canonical break result.
        /// </summary>
        public ContentKey ResultingVoxelKey { get; }
    }
}
