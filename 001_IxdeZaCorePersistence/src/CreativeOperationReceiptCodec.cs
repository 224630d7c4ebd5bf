/*
 * Defines fixed little-endian binary layouts for inventory mutations and for bundles of committed
 * receipts, and validates both layouts when encoding and decoding. A mutation is encoded as a
 * 106-byte header followed by a payload whose shape depends on the operation. Those bytes are
 * hashed to form the payload hash that CreateCommittedReceipt stores in a receipt. A bundle is a
 * 113-byte header, 60 bytes per receipt and a trailing 32-byte Hash256 of everything before it.
 * Decoding checks the length arithmetic, then the checksum, then each field, and requires the
 * input to be consumed exactly. Decoding failures surface as CreativeOperationReceiptException
 * with an error category, while the mutation, result and receipt types enforce their own
 * invariants in their constructors.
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
    /// All methods are stateless. The public length constants must stay in step with the writers
    /// below, because both encoders compare the written length against them and throw InvalidData
    /// on any difference.
    /// </summary>
    public static class CreativeOperationReceiptCodec
    {
        /// <summary>
        /// Written right after the magic in both layouts; both decoders reject any other value with
        /// UnsupportedSchema.
        /// </summary>
        public const ushort CurrentSchemaVersion = 1;
        /// <summary>
        /// 4 magic + 2 version + 64 owner + 8 lineage + 8 generation + 16 stream ID + 1 state + 8
        /// high water + 2 count = 113.
        /// </summary>
        public const int BundleHeaderLength = 113;
        /// <summary>
        /// 8 sequence + 2 operation + 32 payload hash + 8 generation + 4 revision + 4 slot + 2
        /// quantity = 60.
        /// </summary>
        public const int ReceiptEncodedLength = 60;
        /// <summary>
        /// Header plus the 32-byte checksum with zero receipts: 113 + 32 = 145.
        /// </summary>
        public const int EmptyBundleEncodedLength = 145;
        /// <summary>
        /// 145 + 60 * 256 = 15505, so the length range alone caps a decodable bundle at 256
        /// receipts.
        /// </summary>
        public const int MaximumBundleEncodedLength = 15505;
        /// <summary>
        /// 4 magic + 2 version + 64 owner + 8 lineage + 16 stream ID + 8 sequence + 2 operation + 2
        /// payload length = 106.
        /// </summary>
        public const int MutationHeaderLength = 106;
        /// <summary>
        /// The shortest payload is ClearInventory's 4-byte revision: 106 + 4 = 110.
        /// </summary>
        public const int MinimumMutationEncodedLength = 110;
        /// <summary>
        /// The longest payload is RemoveItems with a 256-byte key: 2 + 256 + 4 + 2 + 4 = 268, and
        /// 106 + 268 = 374.
        /// </summary>
        public const int MaximumMutationEncodedLength = 374;

        /// <summary>
        /// The two magic values differ, so each decoder rejects the other layout at its first
        /// field.
        /// </summary>
        private const uint BundleMagic = 0x43524E57;
        private const uint MutationMagic = 0x4D4F4E57;
        /// <summary>
        /// The only stream state byte the bundle layout writes or accepts.
        /// </summary>
        private const byte ActiveStreamState = 1;
        /// <summary>
        /// EncodeBundle copies this many bytes of the Hash256 output after the body, and
        /// DecodeBundle compares this many.
        /// </summary>
        private const int ChecksumLength = 32;
        private const int HashLength = 32;
        private const int GuidLength = 16;

        /// <summary>
        /// Writes the header and receipts into a MemoryStream sized to the exact body length,
        /// checks the written length, then appends a Hash256 of the body. Example: 3 receipts give
        /// a 113 + 180 = 293-byte body and a 325-byte result, which DecodeBundle accepts because
        /// (325 - 145) % 60 == 0.
        /// </summary>
        public static byte[] EncodeBundle(CreativeOperationReceiptBundle bundle)
        {
            if (bundle == null)
            {
                throw new ArgumentNullException(nameof(bundle));
            }

            int count = bundle.Receipts.Count;
            // checked turns an overflowing size into OverflowException instead of a wrong buffer
            // capacity.
            int bodyLength = checked(BundleHeaderLength + (ReceiptEncodedLength * count));
            using (MemoryStream stream = new MemoryStream(bodyLength))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // BinaryWriter emits integers little-endian, and DecodeBundle reads the fields
                // back in exactly this order.
                writer.Write(BundleMagic);
                writer.Write(CurrentSchemaVersion);
                WriteOwner(writer, bundle.Owner);
                writer.Write(bundle.DurableLineage);
                writer.Write(bundle.Generation);
                writer.Write(bundle.StreamId.Value.ToByteArray());
                // The state byte is fixed here, and DecodeBundle rejects any other value.
                writer.Write(ActiveStreamState);
                writer.Write(bundle.CommittedHighWater);
                // The checked cast throws OverflowException above 65535 receipts; DecodeBundle
                // itself accepts at most 256.
                writer.Write(checked((ushort)count));

                for (int index = 0; index < count; index++)
                {
                    WriteReceipt(writer, bundle.Receipts[index]);
                }

                // Flush before measuring so every buffered byte is counted.
                writer.Flush();
                // Catches drift between the writers and the length constants, for example a field
                // added to WriteReceipt without updating ReceiptEncodedLength.
                if (stream.Length != bodyLength)
                {
                    throw Failure(
                        CreativeOperationReceiptError.InvalidData,
                        "The receipt bundle body length is invalid.");
                }

                byte[] body = stream.ToArray();
                // The checksum covers only the body; it is appended afterwards and is not part of
                // its own input.
                byte[] checksum = Hash256.Compute(body).ToByteArray();
                byte[] envelope = new byte[bodyLength + ChecksumLength];
                Buffer.BlockCopy(body, 0, envelope, 0, bodyLength);
                Buffer.BlockCopy(checksum, 0, envelope, bodyLength, ChecksumLength);
                return envelope;
            }
        }

        /// <summary>
        /// Checks run from cheapest to costliest: length arithmetic, the checksum over the body,
        /// header fields, the count against the length, each receipt, and finally exact
        /// consumption. It works on a clone, so later writes to the caller's array cannot change
        /// the bytes after the checksum has passed.
        /// </summary>
        public static CreativeOperationReceiptBundle DecodeBundle(byte[] encoded)
        {
            ValidateBundleLength(encoded);
            byte[] copy = (byte[])encoded.Clone();
            int bodyLength = copy.Length - ChecksumLength;
            // Hashes bytes [0, bodyLength) and compares the result with the last 32 bytes. A
            // single flipped bit anywhere yields ChecksumMismatch before any field is parsed.
            byte[] expected = ComputeHash(copy, 0, bodyLength);
            if (!FixedTimeEquals(copy, bodyLength, expected))
            {
                throw Failure(
                    CreativeOperationReceiptError.ChecksumMismatch,
                    "The receipt bundle checksum does not match.");
            }

            try
            {
                // The stream is a non-writable view of the body only, so reads never run into the
                // checksum, and Position ends at bodyLength when everything has been consumed.
                using (MemoryStream stream = new MemoryStream(copy, 0, bodyLength, false, true))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    if (reader.ReadUInt32() != BundleMagic)
                    {
                        throw Failure(
                            CreativeOperationReceiptError.InvalidData,
                            "The receipt bundle magic is invalid.");
                    }

                    ushort schemaVersion = reader.ReadUInt16();
                    if (schemaVersion != CurrentSchemaVersion)
                    {
                        throw Failure(
                            CreativeOperationReceiptError.UnsupportedSchema,
                            $"Receipt schema {schemaVersion} is unsupported.");
                    }

                    ActorReservationReference owner = ReadOwner(reader);
                    ulong durableLineage = reader.ReadUInt64();
                    ulong generation = reader.ReadUInt64();
                    OperationStreamId streamId = new OperationStreamId(ReadGuid(reader));
                    if (reader.ReadByte() != ActiveStreamState)
                    {
                        throw Failure(
                            CreativeOperationReceiptError.InvalidData,
                            "Only active operation stream state 1 is supported.");
                    }

                    ulong committedHighWater = reader.ReadUInt64();
                    // Widened to int so the length arithmetic below stays in range.
                    int count = reader.ReadUInt16();
                    // Reports counts over 256 as SizeLimitExceeded before the length comparison
                    // below would report them as InvalidData.
                    if (count > 256)
                    {
                        throw Failure(
                            CreativeOperationReceiptError.SizeLimitExceeded,
                            "The receipt count exceeds 256.");
                    }

                    // Compared with the full envelope, checksum included: a 325-byte input must
                    // declare count 3, since 145 + 60 * 3 = 325.
                    int expectedBodyLength = checked(
                        EmptyBundleEncodedLength + (ReceiptEncodedLength * count));
                    if (copy.Length != expectedBodyLength)
                    {
                        throw Failure(
                            CreativeOperationReceiptError.InvalidData,
                            "The encoded receipt count does not match the exact bundle length.");
                    }

                    var receipts = new System.Collections.Generic.List<CreativeOperationReceipt>(count);
                    for (int index = 0; index < count; index++)
                    {
                        receipts.Add(ReadReceipt(reader));
                    }

                    // Confirms the reader consumed exactly the body after the declared number of
                    // receipts.
                    if (stream.Position != bodyLength)
                    {
                        throw Failure(
                            CreativeOperationReceiptError.InvalidData,
                            "The receipt bundle contains trailing bytes.");
                    }

                    return new CreativeOperationReceiptBundle(
                        owner,
                        durableLineage,
                        generation,
                        streamId,
                        committedHighWater,
                        receipts);
                }
            }
            catch (CreativeOperationReceiptException)
            {
                // CreativeOperationReceiptException derives from IOException, so it must be
                // rethrown unchanged here; otherwise the filter below would rewrap it as a generic
                // InvalidData.
                throw;
            }
            catch (Exception exception) when (
                exception is EndOfStreamException ||
                exception is IOException ||
                exception is ArgumentException ||
                exception is OverflowException)
            {
                // Reads past the end, ArgumentException (including ArgumentOutOfRangeException)
                // from the identifier or receipt constructors, and checked overflows all become
                // InvalidData, with the cause kept as the inner exception.
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "The receipt bundle could not be decoded.",
                    exception);
            }
        }

        /// <summary>
        /// Produces the canonical bytes of a mutation: the header, then a payload whose layout
        /// depends on the operation. Example: GrantItems with a 10-character key has a payload of 2
        /// + 10 + 2 + 4 = 18 and encodes to 124 bytes. These bytes feed
        /// ComputeCanonicalPayloadHash, so any change to field order or width changes every receipt
        /// hash.
        /// </summary>
        public static byte[] EncodeMutation(CreativeInventoryMutation mutation)
        {
            if (mutation == null)
            {
                throw new ArgumentNullException(nameof(mutation));
            }

            // ClearInventory carries no key, so its ItemKey is never validated or encoded.
            byte[] key = mutation.Operation == CreativeOperation.ClearInventory
                ? Array.Empty<byte>()
                : EncodeContentKey(mutation.ItemKey);
            int payloadLength = PayloadLength(mutation.Operation, key.Length);
            int encodedLength = checked(MutationHeaderLength + payloadLength);
            // EncodeContentKey already caps the key at 256 bytes, which gives exactly 374 for
            // RemoveItems. This check keeps every encoded mutation within the range DecodeMutation
            // accepts.
            if (encodedLength > MaximumMutationEncodedLength)
            {
                throw Failure(
                    CreativeOperationReceiptError.SizeLimitExceeded,
                    "The canonical mutation exceeds 374 bytes.");
            }

            using (MemoryStream stream = new MemoryStream(encodedLength))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(MutationMagic);
                writer.Write(CurrentSchemaVersion);
                WriteOwner(writer, mutation.Owner);
                writer.Write(mutation.DurableLineage);
                writer.Write(mutation.StreamId.Value.ToByteArray());
                writer.Write(mutation.Sequence);
                // The operation is stored as its ushort value; DecodeMutation casts it back and
                // checks IsSupported.
                writer.Write((ushort)mutation.Operation);
                // Lets the decoder verify that the payload fills the rest of the array exactly.
                writer.Write(checked((ushort)payloadLength));

                switch (mutation.Operation)
                {
                    // Grant payload is key length, key bytes, quantity and expected revision. Slot
                    // is not written, and DecodeMutation restores -1 through GrantItems.
                    case CreativeOperation.GrantItems:
                        WriteKey(writer, key);
                        writer.Write(mutation.Quantity);
                        writer.Write(mutation.ExpectedInventoryRevision);
                        break;

                    // The remove payload places the 4-byte slot between the key and the quantity,
                    // giving a fixed tail of 10 bytes after the key.
                    case CreativeOperation.RemoveItems:
                        WriteKey(writer, key);
                        writer.Write(mutation.Slot);
                        writer.Write(mutation.Quantity);
                        writer.Write(mutation.ExpectedInventoryRevision);
                        break;

                    // The clear payload is only the 4-byte expected revision.
                    case CreativeOperation.ClearInventory:
                        writer.Write(mutation.ExpectedInventoryRevision);
                        break;

                    // PayloadLength above already throws for any other operation before this
                    // point.
                    default:
                        throw Failure(
                            CreativeOperationReceiptError.UnsupportedOperation,
                            "The Creative operation has no P3-A1 canonical layout.");
                }

                writer.Flush();
                if (stream.Length != encodedLength)
                {
                    throw Failure(
                        CreativeOperationReceiptError.InvalidData,
                        "The canonical mutation length is invalid.");
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Mirrors EncodeMutation: it checks the size range, magic, schema, operation and the
        /// declared payload length against the array length. It then parses the operation's payload
        /// and rebuilds the mutation through the matching factory, so all constructor invariants
        /// are checked again.
        /// </summary>
        public static CreativeInventoryMutation DecodeMutation(byte[] encoded)
        {
            if (encoded == null)
            {
                throw new ArgumentNullException(nameof(encoded));
            }

            // The range runs from ClearInventory's fixed 110 bytes to RemoveItems with a 256-byte
            // key.
            if (encoded.Length < MinimumMutationEncodedLength ||
                encoded.Length > MaximumMutationEncodedLength)
            {
                throw Failure(
                    CreativeOperationReceiptError.SizeLimitExceeded,
                    "A canonical mutation must contain 110 through 374 bytes.");
            }

            // The clone decouples decoding from later writes to the caller's array.
            byte[] copy = (byte[])encoded.Clone();
            try
            {
                // A read-only view over the whole clone, so stream.Length equals the encoded
                // length.
                using (MemoryStream stream = new MemoryStream(copy, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    if (reader.ReadUInt32() != MutationMagic)
                    {
                        throw Failure(
                            CreativeOperationReceiptError.InvalidData,
                            "The canonical mutation magic is invalid.");
                    }

                    ushort schemaVersion = reader.ReadUInt16();
                    if (schemaVersion != CurrentSchemaVersion)
                    {
                        throw Failure(
                            CreativeOperationReceiptError.UnsupportedSchema,
                            $"Canonical mutation schema {schemaVersion} is unsupported.");
                    }

                    ActorReservationReference owner = ReadOwner(reader);
                    ulong durableLineage = reader.ReadUInt64();
                    OperationStreamId streamId = new OperationStreamId(ReadGuid(reader));
                    ulong sequence = reader.ReadUInt64();
                    var operation = (CreativeOperation)reader.ReadUInt16();
                    if (!CreativeInventoryMutation.IsSupported(operation))
                    {
                        throw Failure(
                            CreativeOperationReceiptError.UnsupportedOperation,
                            "The Creative operation has no P3-A1 canonical layout.");
                    }

                    int payloadLength = reader.ReadUInt16();
                    // The payload must occupy every remaining byte: a 124-byte grant must declare
                    // 18.
                    if (payloadLength != copy.Length - MutationHeaderLength)
                    {
                        throw Failure(
                            CreativeOperationReceiptError.InvalidData,
                            "The canonical payload length does not match the exact mutation length.");
                    }

                    CreativeInventoryMutation decoded;
                    switch (operation)
                    {
                        case CreativeOperation.GrantItems:
                        {
                            // 6 is the grant tail after the key: a 2-byte quantity and a 4-byte
                            // revision.
                            ContentKey key = ReadKey(reader, stream, payloadLength, 6);
                            ushort quantity = reader.ReadUInt16();
                            uint expected = reader.ReadUInt32();
                            // Factory validation failures such as zero quantity, zero sequence or
                            // lineage, or an invalid owner surface as ArgumentException and are
                            // converted to InvalidData below.
                            decoded = CreativeInventoryMutation.GrantItems(
                                owner, durableLineage, streamId, sequence, key, quantity, expected);
                            break;
                        }
                        case CreativeOperation.RemoveItems:
                        {
                            // 10 is the remove tail after the key: a 4-byte slot, a 2-byte
                            // quantity and a 4-byte revision.
                            ContentKey key = ReadKey(reader, stream, payloadLength, 10);
                            int slot = reader.ReadInt32();
                            ushort quantity = reader.ReadUInt16();
                            uint expected = reader.ReadUInt32();
                            decoded = CreativeInventoryMutation.RemoveItems(
                                owner, durableLineage, streamId, sequence, key, slot, quantity, expected);
                            break;
                        }
                        case CreativeOperation.ClearInventory:
                        {
                            // The payload length so far is only tied to the array length; this
                            // pins a clear to exactly 110 bytes.
                            if (payloadLength != 4)
                            {
                                throw Failure(
                                    CreativeOperationReceiptError.InvalidData,
                                    "ClearInventory requires a four-byte payload.");
                            }

                            uint expected = reader.ReadUInt32();
                            decoded = CreativeInventoryMutation.ClearInventory(
                                owner, durableLineage, streamId, sequence, expected);
                            break;
                        }
                        default:
                            throw Failure(
                                CreativeOperationReceiptError.UnsupportedOperation,
                                "The Creative operation has no P3-A1 canonical layout.");
                    }

                    // The length checks already account for every payload byte; this confirms
                    // exact consumption as a last step.
                    if (stream.Position != stream.Length)
                    {
                        throw Failure(
                            CreativeOperationReceiptError.InvalidData,
                            "The canonical mutation contains trailing bytes.");
                    }

                    return decoded;
                }
            }
            catch (CreativeOperationReceiptException)
            {
                // Same rethrow-before-wrap order as in DecodeBundle, needed because the codec
                // exception is an IOException.
                throw;
            }
            catch (Exception exception) when (
                exception is EndOfStreamException ||
                exception is IOException ||
                exception is ArgumentException ||
                exception is OverflowException)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "The canonical mutation could not be decoded.",
                    exception);
            }
        }

        /// <summary>
        /// Hashes the canonical encoding, so two mutations get the same input only when every
        /// encoded field matches. A grant's Slot and a clear's ItemKey take no part. Throws the
        /// same errors as EncodeMutation.
        /// </summary>
        public static Hash256 ComputeCanonicalPayloadHash(CreativeInventoryMutation mutation)
        {
            return Hash256.Compute(EncodeMutation(mutation));
        }

        /// <summary>
        /// Pairs the mutation's sequence and operation with its payload hash. The receipt
        /// constructor then enforces the generation and result rules; for example, sequence 5
        /// requires a resultingGeneration of at least 6.
        /// </summary>
        public static CreativeOperationReceipt CreateCommittedReceipt(
            CreativeInventoryMutation mutation,
            ulong resultingGeneration,
            CreativeInventoryReceiptResult result)
        {
            if (mutation == null)
            {
                throw new ArgumentNullException(nameof(mutation));
            }

            return new CreativeOperationReceipt(
                mutation.Sequence,
                mutation.Operation,
                ComputeCanonicalPayloadHash(mutation),
                resultingGeneration,
                result);
        }

        /// <summary>
        /// The length must lie in 145..15505, and the part beyond the empty bundle must be a whole
        /// number of 60-byte receipts. For example, 205 passes with one receipt, while 206 fails
        /// with InvalidData.
        /// </summary>
        private static void ValidateBundleLength(byte[] encoded)
        {
            if (encoded == null)
            {
                throw new ArgumentNullException(nameof(encoded));
            }

            if (encoded.Length < EmptyBundleEncodedLength ||
                encoded.Length > MaximumBundleEncodedLength)
            {
                throw Failure(
                    CreativeOperationReceiptError.SizeLimitExceeded,
                    "A receipt bundle must contain 145 through 15505 bytes.");
            }

            if ((encoded.Length - EmptyBundleEncodedLength) % ReceiptEncodedLength != 0)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "A receipt bundle length must be 145 + 60 * count.");
            }
        }

        /// <summary>
        /// The owner layout is 16 + 16 + 8 + 16 + 8 = 64 bytes, and ReadOwner must read the fields
        /// in this same order.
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
        /// Reads the 64-byte owner block in WriteOwner's order; any ArgumentException from the
        /// identifier constructors is turned into InvalidData by the calling decoder's catch.
        /// </summary>
        private static ActorReservationReference ReadOwner(BinaryReader reader)
        {
            WorldId worldId = new WorldId(ReadGuid(reader));
            PlayerId playerId = new PlayerId(ReadGuid(reader));
            EntityId actorId = new EntityId(reader.ReadUInt64());
            ReservationId reservationId = new ReservationId(ReadGuid(reader));
            ulong revision = reader.ReadUInt64();
            return new ActorReservationReference(
                worldId,
                playerId,
                actorId,
                reservationId,
                revision);
        }

        /// <summary>
        /// ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        /// read is turned into EndOfStreamException for the decoders to wrap.
        /// </summary>
        private static Guid ReadGuid(BinaryReader reader)
        {
            byte[] raw = reader.ReadBytes(GuidLength);
            if (raw.Length != GuidLength)
            {
                throw new EndOfStreamException();
            }

            return new Guid(raw);
        }

        /// <summary>
        /// Writes one 60-byte receipt; ReadReceipt reads the same fields in the same order.
        /// </summary>
        private static void WriteReceipt(BinaryWriter writer, CreativeOperationReceipt receipt)
        {
            writer.Write(receipt.Sequence);
            writer.Write((ushort)receipt.Operation);
            writer.Write(receipt.PayloadHash.ToByteArray());
            writer.Write(receipt.ResultingGeneration);
            writer.Write(receipt.Result.InventoryRevision);
            writer.Write(receipt.Result.Slot);
            writer.Write(receipt.Result.Quantity);
        }

        /// <summary>
        /// Reads one 60-byte receipt and rebuilds it through the receipt constructor, so a decoded
        /// receipt obeys the same invariants as a newly created one.
        /// </summary>
        private static CreativeOperationReceipt ReadReceipt(BinaryReader reader)
        {
            ulong sequence = reader.ReadUInt64();
            var operation = (CreativeOperation)reader.ReadUInt16();
            if (!CreativeInventoryMutation.IsSupported(operation))
            {
                throw Failure(
                    CreativeOperationReceiptError.UnsupportedOperation,
                    "A receipt contains an unsupported Creative operation.");
            }

            byte[] hash = reader.ReadBytes(HashLength);
            if (hash.Length != HashLength)
            {
                throw new EndOfStreamException();
            }

            Hash256 payloadHash = Hash256.FromBytes(hash);
            ulong generation = reader.ReadUInt64();
            // C# evaluates arguments left to right, so revision, slot and quantity are read in the
            // order WriteReceipt wrote them.
            var result = new CreativeInventoryReceiptResult(
                reader.ReadUInt32(),
                reader.ReadInt32(),
                reader.ReadUInt16());
            return new CreativeOperationReceipt(
                sequence,
                operation,
                payloadHash,
                generation,
                result);
        }

        /// <summary>
        /// Converts the key to one byte per character. Because every character must be at most
        /// 0x7F, the character count equals the byte count checked against the 256 limit.
        /// </summary>
        private static byte[] EncodeContentKey(ContentKey key)
        {
            if (!key.IsValid)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "A stable content key is required.");
            }

            string value = key.Value;
            // For example, a 257-character key fails here with SizeLimitExceeded before any
            // character is inspected.
            if (value.Length == 0 ||
                value.Length > CreativeInventoryMutation.MaximumContentKeyBytes)
            {
                throw Failure(
                    CreativeOperationReceiptError.SizeLimitExceeded,
                    "A content key must contain 1 through 256 ASCII bytes.");
            }

            var bytes = new byte[value.Length];
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (character > 0x7f)
                {
                    throw Failure(
                        CreativeOperationReceiptError.InvalidData,
                        "A canonical content key must contain ASCII only.");
                }

                bytes[index] = (byte)character;
            }

            return bytes;
        }

        /// <summary>
        /// A 2-byte length prefix, then the raw bytes; the checked cast fits any key within the
        /// 256-byte limit.
        /// </summary>
        private static void WriteKey(BinaryWriter writer, byte[] keyBytes)
        {
            writer.Write(checked((ushort)keyBytes.Length));
            writer.Write(keyBytes);
        }

        /// <summary>
        /// Reads a length-prefixed ASCII key whose length must equal the payload minus the 2-byte
        /// prefix and the operation's fixed tail. Example: a RemoveItems payload of 22 with tail 10
        /// requires keyLength 10, which leaves exactly 10 bytes for slot, quantity and revision.
        /// </summary>
        private static ContentKey ReadKey(
            BinaryReader reader,
            MemoryStream stream,
            int payloadLength,
            int fixedTailLength)
        {
            // Makes sure the payload has room for the prefix and the tail before anything is read;
            // otherwise the expected key length below could not be at least one.
            if (payloadLength < 2 + fixedTailLength)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "The canonical content-key payload is truncated.");
            }

            int keyLength = reader.ReadUInt16();
            if (keyLength <= 0 ||
                keyLength > CreativeInventoryMutation.MaximumContentKeyBytes)
            {
                throw Failure(
                    CreativeOperationReceiptError.SizeLimitExceeded,
                    "A canonical content key must contain 1 through 256 ASCII bytes.");
            }

            // The second condition also confirms the stream still holds the key plus the tail, so
            // the reads that follow cannot come up short.
            if (keyLength != payloadLength - 2 - fixedTailLength ||
                stream.Length - stream.Position < keyLength + fixedTailLength)
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "The canonical content-key length does not match its operation payload.");
            }

            byte[] rawKey = reader.ReadBytes(keyLength);
            if (rawKey.Length != keyLength)
            {
                throw new EndOfStreamException();
            }

            // Bytes above 0x7F are refused because Encoding.ASCII would replace them with '?',
            // which would break the one-to-one match between bytes and text.
            for (int index = 0; index < rawKey.Length; index++)
            {
                if (rawKey[index] > 0x7f)
                {
                    throw Failure(
                        CreativeOperationReceiptError.InvalidData,
                        "A canonical content key must contain ASCII only.");
                }
            }

            ContentKey key = default;
            string value = Encoding.ASCII.GetString(rawKey);
            // The key is accepted only when ContentKey.TryParse accepts the decoded text.
            if (!ContentKey.TryParse(value, out key))
            {
                throw Failure(
                    CreativeOperationReceiptError.InvalidData,
                    "The canonical content key is invalid.");
            }

            return key;
        }

        /// <summary>
        /// Payload sizes match the switch in EncodeMutation: grant is 8 + key, remove is 12 + key,
        /// clear is 4. Any other operation throws UnsupportedOperation.
        /// </summary>
        private static int PayloadLength(CreativeOperation operation, int keyLength)
        {
            switch (operation)
            {
                case CreativeOperation.GrantItems:
                    return checked(2 + keyLength + 2 + 4);
                case CreativeOperation.RemoveItems:
                    return checked(2 + keyLength + 4 + 2 + 4);
                case CreativeOperation.ClearInventory:
                    return 4;
                default:
                    throw Failure(
                        CreativeOperationReceiptError.UnsupportedOperation,
                        "The Creative operation has no P3-A1 canonical layout.");
            }
        }

        /// <summary>
        /// Hashes a copy of the requested range only.
        /// </summary>
        private static byte[] ComputeHash(byte[] bytes, int offset, int count)
        {
            var body = new byte[count];
            Buffer.BlockCopy(bytes, offset, body, 0, count);
            return Hash256.Compute(body).ToByteArray();
        }

        /// <summary>
        /// ORs together the XOR of every byte pair, so the loop visits every byte of expected no
        /// matter where a difference occurs. Bytes of encoded are read starting at offset, and the
        /// result is true only when every difference is zero.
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
        /// Returns the exception rather than throwing it, so call sites write throw Failure(...)
        /// and each branch visibly ends.
        /// </summary>
        internal static CreativeOperationReceiptException Failure(
            CreativeOperationReceiptError error,
            string message,
            Exception innerException = null)
        {
            return new CreativeOperationReceiptException(error, message, innerException);
        }
    }

    /// <summary>
    /// Deriving from IOException lets callers handle codec failures alongside other I/O errors,
    /// while Error carries the category. The decoders catch this type before their IOException
    /// filter so it is not rewrapped.
    /// </summary>
    public sealed class CreativeOperationReceiptException : IOException
    {
        public CreativeOperationReceiptException(
            CreativeOperationReceiptError error,
            string message,
            Exception innerException = null)
            : base(message, innerException)
        {
            Error = error;
        }

        public CreativeOperationReceiptError Error { get; }
    }

    /// <summary>
    /// Immutable description of one inventory change, built only through the three factories.
    /// Fields an operation does not use get fixed values: slot -1 for grant and clear, a default
    /// key and quantity 0 for clear.
    /// </summary>
    public sealed class CreativeInventoryMutation
    {
        /// <summary>
        /// A limit on key length in characters; EncodeContentKey and ReadKey also apply it as a
        /// byte limit, since keys must be ASCII.
        /// </summary>
        public const int MaximumContentKeyBytes = 256;
        /// <summary>
        /// Valid slots for RemoveItems mutations and for remove results are 0..1023.
        /// </summary>
        public const int MaximumSlot = 1023;

        /// <summary>
        /// Common checks for every operation: a valid owner and stream ID, nonzero lineage and
        /// sequence, and a supported operation. Item-specific checks run earlier, in the factories.
        /// </summary>
        private CreativeInventoryMutation(
            ActorReservationReference owner,
            ulong durableLineage,
            OperationStreamId streamId,
            ulong sequence,
            CreativeOperation operation,
            ContentKey itemKey,
            int slot,
            ushort quantity,
            uint expectedInventoryRevision)
        {
            if (!owner.IsValid)
            {
                throw new ArgumentException(
                    "A complete owner reservation is required.",
                    nameof(owner));
            }

            if (durableLineage == 0UL)
            {
                throw new ArgumentOutOfRangeException(nameof(durableLineage));
            }

            if (!streamId.IsValid)
            {
                throw new ArgumentException(
                    "A valid operation stream ID is required.",
                    nameof(streamId));
            }

            if (sequence == 0UL)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }

            if (!IsSupported(operation))
            {
                throw new ArgumentOutOfRangeException(nameof(operation));
            }

            Owner = owner;
            DurableLineage = durableLineage;
            StreamId = streamId;
            Sequence = sequence;
            Operation = operation;
            ItemKey = itemKey;
            Slot = slot;
            Quantity = quantity;
            ExpectedInventoryRevision = expectedInventoryRevision;
        }

        public ActorReservationReference Owner { get; }
        public ulong DurableLineage { get; }
        public OperationStreamId StreamId { get; }
        public ulong Sequence { get; }
        public CreativeOperation Operation { get; }
        public ContentKey ItemKey { get; }
        public int Slot { get; }
        public ushort Quantity { get; }
        public uint ExpectedInventoryRevision { get; }

        /// <summary>
        /// Validates the key and quantity before the common checks; the slot is set to -1.
        /// </summary>
        public static CreativeInventoryMutation GrantItems(
            ActorReservationReference owner,
            ulong durableLineage,
            OperationStreamId streamId,
            ulong sequence,
            ContentKey itemKey,
            ushort quantity,
            uint expectedInventoryRevision)
        {
            ValidateItem(itemKey, quantity);
            return new CreativeInventoryMutation(
                owner,
                durableLineage,
                streamId,
                sequence,
                CreativeOperation.GrantItems,
                itemKey,
                -1,
                quantity,
                expectedInventoryRevision);
        }

        public static CreativeInventoryMutation RemoveItems(
            ActorReservationReference owner,
            ulong durableLineage,
            OperationStreamId streamId,
            ulong sequence,
            ContentKey itemKey,
            int slot,
            ushort quantity,
            uint expectedInventoryRevision)
        {
            ValidateItem(itemKey, quantity);
            // For example, slot 1024 or -1 throws ArgumentOutOfRangeException.
            if (slot < 0 || slot > MaximumSlot)
            {
                throw new ArgumentOutOfRangeException(nameof(slot));
            }

            return new CreativeInventoryMutation(
                owner,
                durableLineage,
                streamId,
                sequence,
                CreativeOperation.RemoveItems,
                itemKey,
                slot,
                quantity,
                expectedInventoryRevision);
        }

        /// <summary>
        /// No key or quantity is taken; the stored default key, slot -1 and quantity 0 are not
        /// encoded.
        /// </summary>
        public static CreativeInventoryMutation ClearInventory(
            ActorReservationReference owner,
            ulong durableLineage,
            OperationStreamId streamId,
            ulong sequence,
            uint expectedInventoryRevision)
        {
            return new CreativeInventoryMutation(
                owner,
                durableLineage,
                streamId,
                sequence,
                CreativeOperation.ClearInventory,
                default,
                -1,
                0,
                expectedInventoryRevision);
        }

        /// <summary>
        /// This set of operations is the one accepted by the mutation, the receipt and both
        /// decoders.
        /// </summary>
        public static bool IsSupported(CreativeOperation operation)
        {
            return operation == CreativeOperation.GrantItems ||
                   operation == CreativeOperation.RemoveItems ||
                   operation == CreativeOperation.ClearInventory;
        }

        /// <summary>
        /// Rejects an invalid key, a zero quantity and keys longer than 256 characters; the
        /// ASCII-only rule is enforced later by EncodeContentKey.
        /// </summary>
        private static void ValidateItem(ContentKey itemKey, ushort quantity)
        {
            if (!itemKey.IsValid)
            {
                throw new ArgumentException(
                    "A stable content key is required.",
                    nameof(itemKey));
            }

            if (quantity == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(quantity));
            }

            if (itemKey.Value.Length > MaximumContentKeyBytes)
            {
                throw new ArgumentException(
                    "The content key exceeds the 256-byte offline receipt limit.",
                    nameof(itemKey));
            }
        }
    }

    /// <summary>
    /// The constructor rejects only revision 0. CreativeOperationReceipt checks the slot and
    /// quantity against the operation.
    /// </summary>
    public readonly struct CreativeInventoryReceiptResult : IEquatable<CreativeInventoryReceiptResult>
    {
        public CreativeInventoryReceiptResult(
            uint inventoryRevision,
            int slot,
            ushort quantity)
        {
            if (inventoryRevision == 0U)
            {
                throw new ArgumentOutOfRangeException(nameof(inventoryRevision));
            }

            InventoryRevision = inventoryRevision;
            Slot = slot;
            Quantity = quantity;
        }

        public uint InventoryRevision { get; }
        public int Slot { get; }
        public ushort Quantity { get; }

        public bool Equals(CreativeInventoryReceiptResult other)
        {
            return InventoryRevision == other.InventoryRevision &&
                   Slot == other.Slot &&
                   Quantity == other.Quantity;
        }

        public override bool Equals(object obj)
        {
            return obj is CreativeInventoryReceiptResult value && Equals(value);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap instead of throwing when checked arithmetic
            // is the build default.
            unchecked
            {
                int value = InventoryRevision.GetHashCode();
                value = (value * 397) ^ Slot;
                return (value * 397) ^ Quantity;
            }
        }

        public static bool operator ==(
            CreativeInventoryReceiptResult left,
            CreativeInventoryReceiptResult right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            CreativeInventoryReceiptResult left,
            CreativeInventoryReceiptResult right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// Equality and hashing cover all five fields: sequence, operation, payload hash, resulting
    /// generation and result.
    /// </summary>
    public readonly struct CreativeOperationReceipt : IEquatable<CreativeOperationReceipt>
    {
        public CreativeOperationReceipt(
            ulong sequence,
            CreativeOperation operation,
            Hash256 payloadHash,
            ulong resultingGeneration,
            CreativeInventoryReceiptResult result)
        {
            if (sequence == 0UL)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }

            if (!CreativeInventoryMutation.IsSupported(operation))
            {
                throw new ArgumentOutOfRangeException(nameof(operation));
            }

            if (payloadHash.IsZero)
            {
                throw new ArgumentException(
                    "A non-zero canonical payload hash is required.",
                    nameof(payloadHash));
            }

            // The generation must be at least 2 and strictly greater than the sequence: sequence 1
            // with generation 2 passes, while sequence 3 with generation 3 throws.
            if (resultingGeneration < 2UL || sequence >= resultingGeneration)
            {
                throw new ArgumentOutOfRangeException(nameof(resultingGeneration));
            }

            ValidateResult(operation, result);
            Sequence = sequence;
            Operation = operation;
            PayloadHash = payloadHash;
            ResultingGeneration = resultingGeneration;
            Result = result;
        }

        public ulong Sequence { get; }
        public CreativeOperation Operation { get; }
        public Hash256 PayloadHash { get; }
        public ulong ResultingGeneration { get; }
        public CreativeInventoryReceiptResult Result { get; }

        public bool Equals(CreativeOperationReceipt other)
        {
            return Sequence == other.Sequence &&
                   Operation == other.Operation &&
                   PayloadHash == other.PayloadHash &&
                   ResultingGeneration == other.ResultingGeneration &&
                   Result == other.Result;
        }

        public override bool Equals(object obj)
        {
            return obj is CreativeOperationReceipt value && Equals(value);
        }

        /// <summary>
        /// Combines all five fields with the same multiply-by-397 and XOR scheme as
        /// CreativeInventoryReceiptResult, so values equal under Equals hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int value = Sequence.GetHashCode();
                value = (value * 397) ^ (int)Operation;
                value = (value * 397) ^ PayloadHash.GetHashCode();
                value = (value * 397) ^ ResultingGeneration.GetHashCode();
                return (value * 397) ^ Result.GetHashCode();
            }
        }

        public static bool operator ==(
            CreativeOperationReceipt left,
            CreativeOperationReceipt right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            CreativeOperationReceipt left,
            CreativeOperationReceipt right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Per-operation rules: a grant needs slot -1 and a quantity above zero, a remove needs a
        /// slot in 0..1023 with any quantity, and a clear needs slot -1 and quantity 0. The
        /// revision check is repeated here because a default result struct never runs its
        /// constructor and so carries revision 0.
        /// </summary>
        private static void ValidateResult(
            CreativeOperation operation,
            CreativeInventoryReceiptResult result)
        {
            if (result.InventoryRevision == 0U)
            {
                throw new ArgumentException(
                    "A committed inventory result requires a non-zero revision.",
                    nameof(result));
            }

            switch (operation)
            {
                case CreativeOperation.GrantItems:
                    if (result.Slot != -1 || result.Quantity == 0)
                    {
                        throw new ArgumentException(
                            "A grant result requires slot -1 and a positive accepted quantity.",
                            nameof(result));
                    }

                    break;

                case CreativeOperation.RemoveItems:
                    if (result.Slot < 0 ||
                        result.Slot > CreativeInventoryMutation.MaximumSlot)
                    {
                        throw new ArgumentException(
                            "A remove result requires an offline inventory slot from 0 through 1023.",
                            nameof(result));
                    }

                    break;

                case CreativeOperation.ClearInventory:
                    if (result.Slot != -1 || result.Quantity != 0)
                    {
                        throw new ArgumentException(
                            "A clear result requires slot -1 and quantity zero.",
                            nameof(result));
                    }

                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(operation));
            }
        }
    }
}
