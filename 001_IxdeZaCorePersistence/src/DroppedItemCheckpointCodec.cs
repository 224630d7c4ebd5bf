/*
 * Serializes the dropped-item checkpoint into a length-prefixed binary record closed by a SHA-256,
 * and parses it back. Encode hands a fresh stream to WriteEncoded, which can also append the
 * record inside a larger stream using caller-supplied scratch buffers and hasher. DecodeRange can
 * read a slice of a larger buffer. It checks size and hash first, then bounds the item count and
 * each key, and requires the fields to use up the body exactly. Read failures, bad keys and
 * constructor rejections all come out as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Binary dropped-item checkpoint. Layout (little-endian): magic, schema, grid edge, drop-set
    /// revision and count; each drop is its entity, revision, item key, quantity and origin
    /// (chunk X, Y, Z and local index). A trailing SHA-256 covers every preceding byte of the
    /// payload.
    /// </summary>
    public static class DroppedItemCheckpointCodec
    {
        private const uint Magic = 0x5350_5244; // DRPS
        public const ushort SchemaVersion = 1;
        public const int MaximumPayloadBytes = 8 * 1024 * 1024;
        public const int MaximumKeyBytes = 1024;
        private const int HashLength = 32;
        /// <summary>
        /// An empty checkpoint: 4 magic + 2 schema + 4 edge + 8 revision + 4 count + 32 hash.
        /// </summary>
        private const int MinimumPayloadBytes = 4 + 2 + 4 + 8 + 4 + HashLength;
        /// <summary>
        /// Strict UTF-8 without a byte-order mark: invalid text throws when encoding or decoding
        /// instead of being replaced.
        /// </summary>
        private static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);

        public static byte[] Encode(DroppedItemCheckpoint checkpoint)
        {
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Utf8, leaveOpen: true))
                    WriteEncoded(stream, writer, checkpoint, new byte[HashLength], new byte[MaximumKeyBytes], null);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Appends at the stream's current position; the checksum covers only the bytes written
        /// here. The stream must expose its buffer, as a MemoryStream from the parameterless
        /// constructor does.
        /// </summary>
        internal static void WriteEncoded(MemoryStream stream, BinaryWriter writer,
            DroppedItemCheckpoint checkpoint, byte[] hashScratch32,
            byte[] keyScratch1024, System.Security.Cryptography.SHA256Managed reusableHasher)
        {
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));
            long start = stream.Position;
            writer.Write(Magic);
            writer.Write(SchemaVersion);
            writer.Write(checkpoint.ChunkEdge);
            writer.Write(checkpoint.Revision);
            writer.Write(checkpoint.Items.Count);
            for (int i = 0; i < checkpoint.Items.Count; i++)
            {
                // In the layout DecodeRange reads, each item takes 8 entity + 4 revision + 4 key
                // length + key bytes + 2 quantity + 16 origin bytes. A 10-byte key therefore gives
                // a 44-byte item.
                DroppedItemSaveState item = checkpoint.Items[i];
                writer.Write(item.Entity.Value);
                writer.Write(item.Revision);
                WriteKey(writer, item.ItemKey.Value, keyScratch1024);
                writer.Write(item.Quantity);
                writer.Write(item.Origin.Chunk.X);
                writer.Write(item.Origin.Chunk.Y);
                writer.Write(item.Origin.Chunk.Z);
                writer.Write(item.Origin.LocalIndex);
            }
            writer.Flush();
            // checked makes a record longer than int.MaxValue throw OverflowException rather than
            // wrap. The limit then leaves room for the 32-byte hash, so the finished record is at
            // most 8 MiB, the same cap DecodeRange enforces.
            int length = checked((int)(stream.Position - start));
            if (length > MaximumPayloadBytes - HashLength)
                throw new InvalidDataException("Drop payload too large.");
            // GetBuffer lets the written bytes be hashed in place without a copy. It throws
            // UnauthorizedAccessException for a MemoryStream whose buffer is not exposed.
            Hash256 checksum = SaveGenerationCodec.ComputeRangeHash(stream.GetBuffer(), (int)start, length, reusableHasher);
            SaveGenerationCodec.WriteHash(writer, checksum, hashScratch32);
            writer.Flush();
        }

        public static DroppedItemCheckpoint Decode(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            return DecodeRange(payload, 0, payload.Length, null);
        }

        internal static DroppedItemCheckpoint DecodeRange(byte[] payload, int offset, int count,
            System.Security.Cryptography.SHA256Managed reusableHasher = null)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (offset < 0 || offset > payload.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            // offset is compared with payload.Length - count rather than summing the two, so the
            // bound check cannot overflow.
            if (count < 0 || offset > payload.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
            if (count < MinimumPayloadBytes || count > MaximumPayloadBytes)
                throw new InvalidDataException("Invalid drop payload size.");
            int bodyBytes = count - HashLength;
            // The hash is checked before parsing, using the caller's hasher when one is given.
            if (SaveGenerationCodec.ComputeRangeHash(payload, offset, bodyBytes, reusableHasher) != Hash256.FromBytes(payload, offset + bodyBytes))
                throw new InvalidDataException("Drop checksum mismatch.");
            try
            {
                using (var stream = new MemoryStream(payload, offset, bodyBytes, false))
                using (var reader = new BinaryReader(stream, Utf8, leaveOpen: true))
                {
                    if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != SchemaVersion)
                        throw new InvalidDataException("Unsupported drop header.");
                    int edge = reader.ReadInt32();
                    ulong revision = reader.ReadUInt64();
                    int itemCount = reader.ReadInt32();
                    // The count is bounded before the list is allocated with it as capacity, so a
                    // large stated count cannot force a large allocation.
                    if (itemCount < 0 || itemCount > DroppedItemCheckpoint.MaximumEntries)
                        throw new InvalidDataException("Invalid drop count.");
                    var items = new List<DroppedItemSaveState>(itemCount);
                    for (int i = 0; i < itemCount; i++)
                    {
                        var entity = new EntityId(reader.ReadUInt64());
                        uint itemRevision = reader.ReadUInt32();
                        ContentKey key = ReadKey(reader);
                        ushort quantity = reader.ReadUInt16();
                        var origin = new VoxelAddress(
                            new ChunkCoord(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()),
                            reader.ReadInt32());
                        items.Add(new DroppedItemSaveState(entity, itemRevision, key, quantity, origin));
                    }
                    // Bytes left after the last item mean the count and the body disagree, so the
                    // payload is refused.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Trailing drop bytes.");
                    return new DroppedItemCheckpoint(edge, revision, items);
                }
            }
            catch (EndOfStreamException exception) { throw new InvalidDataException("Truncated drop payload.", exception); }
            catch (ArgumentException exception) { throw new InvalidDataException("Invalid drop data.", exception); }
            catch (FormatException exception) { throw new InvalidDataException("Invalid drop key.", exception); }
        }

        private static void WriteKey(BinaryWriter writer, string value, byte[] scratch1024)
        {
            // A string longer than 1024 chars needs more than 1024 UTF-8 bytes, so this rejects it
            // without counting. The byte count is then checked exactly: for example, 600 two-byte
            // letters make 1200 bytes and fail.
            if (string.IsNullOrEmpty(value) || value.Length > MaximumKeyBytes)
                throw new InvalidDataException("Invalid drop key size.");
            int byteCount = Utf8.GetByteCount(value);
            if (byteCount <= 0 || byteCount > MaximumKeyBytes)
                throw new InvalidDataException("Invalid drop key size.");
            // The bytes fit the scratch because byteCount is at most 1024. Only the first
            // byteCount bytes are written, so stale scratch contents from an earlier, longer key
            // never reach the record.
            Utf8.GetBytes(value, 0, value.Length, scratch1024, 0);
            writer.Write(byteCount);
            writer.Write(scratch1024, 0, byteCount);
        }

        private static ContentKey ReadKey(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length <= 0 || length > MaximumKeyBytes) throw new InvalidDataException("Invalid drop key size.");
            byte[] bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short read is turned into EndOfStreamException to share the truncation handling.
            if (bytes.Length != length) throw new EndOfStreamException();
            // Bytes that are not valid UTF-8 make GetString throw an ArgumentException. A
            // FormatException from Parse is reported by DecodeRange as an invalid key.
            return ContentKey.Parse(Utf8.GetString(bytes));
        }
    }
}
