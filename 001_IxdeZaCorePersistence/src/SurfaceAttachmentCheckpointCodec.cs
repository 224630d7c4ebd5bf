/*
 * Converts a surface-attachment checkpoint to BinaryWriter's little-endian byte layout and back.
 * WriteEncoded writes a header (magic, schema, configuration hash, chunk edge), then the
 * per-entity sequence pairs sorted by id, then each object: ids, a length-prefixed UTF-8 item key,
 * two voxel addresses, a face byte and a debit byte. DecodeRange reads that layout from a slice of
 * a byte array and accepts schema 1 or 2. It enforces the entry and byte limits, requires the
 * slice to be read exactly, and reports bad bytes as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    public static class SurfaceAttachmentCheckpointCodec
    {
        private const uint Magic = 0x41534e57u;
        public const ushort SchemaVersion = 2;
        /// <summary>
        /// An object costs 54 bytes plus its key, so the byte cap can trip even within the count
        /// limit: 4096 objects with 1024-byte keys need 4096 × 1078 = 4,415,488 bytes, more than
        /// 2,097,152.
        /// </summary>
        public const int MaximumEntries = 4096, MaximumPayloadBytes = 2 * 1024 * 1024;
        /// <summary>
        /// The stream may already hold other content, so the size check counts only from the
        /// position captured at entry. The key scratch must hold 1024 bytes, the longest key
        /// WriteKey accepts.
        /// </summary>
        internal static void WriteEncoded(MemoryStream stream, BinaryWriter writer, SurfaceAttachmentCheckpoint checkpoint, byte[] hashScratch32, byte[] keyScratch1024) { if (checkpoint == null) throw new ArgumentNullException("checkpoint"); if (checkpoint.Objects.Count > MaximumEntries || checkpoint.Sequences.Count > MaximumEntries) throw new InvalidDataException("Too many attachment entries."); long start = stream.Position; writer.Write(Magic); writer.Write(SchemaVersion); SaveGenerationCodec.WriteHash(writer, checkpoint.ConfigurationHash, hashScratch32); writer.Write(checkpoint.ChunkEdge); int count = checkpoint.Sequences.Count; writer.Write(count);
            // Pairs are copied out and sorted by entity id, so the bytes do not depend on the
            // collection's enumeration order and equal pairs always encode identically.
            if (count > 0) { KeyValuePair<EntityId, ulong>[] entries = new KeyValuePair<EntityId, ulong>[count]; int index = 0; foreach (KeyValuePair<EntityId, ulong> entry in checkpoint.Sequences) entries[index++] = entry; Array.Sort(entries, delegate(KeyValuePair<EntityId, ulong> left, KeyValuePair<EntityId, ulong> right) { return left.Key.CompareTo(right.Key); }); for (int i = 0; i < entries.Length; i++) { writer.Write(entries[i].Key.Value); writer.Write(entries[i].Value); } } writer.Write(checkpoint.Objects.Count);
            // Flush runs before Position is read, so the size check counts every byte the writer
            // holds.
            for (int i = 0; i < checkpoint.Objects.Count; i++) { SurfaceAttachmentObject item = checkpoint.Objects[i]; writer.Write(item.Id.Value); writer.Write(item.Owner.Value); WriteKey(writer, item.ItemKey.Value, keyScratch1024); WriteAddress(writer, item.Support); WriteAddress(writer, item.Target); writer.Write((byte)item.Face); writer.Write((byte)item.Debit); } writer.Flush(); if (stream.Position - start > MaximumPayloadBytes) throw new InvalidDataException("Attachment payload too large."); }
        public static byte[] Encode(SurfaceAttachmentCheckpoint checkpoint)
        {
            if (checkpoint == null)
                throw new ArgumentNullException("checkpoint");

            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Utf8, true))
            {
                // The buffer starts empty, so the returned array is exactly what WriteEncoded
                // wrote.
                WriteEncoded(buffer, writer, checkpoint, new byte[32], new byte[1024]);
                return buffer.ToArray();
            }
        }

        public static SurfaceAttachmentCheckpoint Decode(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            return DecodeRange(payload, 0, payload.Length);
        }

        internal static SurfaceAttachmentCheckpoint DecodeRange(byte[] payload, int offset, int count)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            if (offset < 0 || offset > payload.Length) throw new ArgumentOutOfRangeException("offset");
            // The test is written as offset > Length - count so that offset + count cannot
            // overflow int. For example, offset 10 and count 20 on a 25-byte array gives 10 > 5
            // and is rejected.
            if (count < 0 || offset > payload.Length - count) throw new ArgumentOutOfRangeException("count");
            if (count > MaximumPayloadBytes) throw new InvalidDataException("Attachment payload too large.");
            // ArgumentException also covers the strict decoder's DecoderFallbackException on
            // malformed UTF-8. So a bad key encoding, a truncation or a parse failure all reach
            // the caller as InvalidDataException.
            try
            {
                byte[] hashScratch32 = new byte[32]; byte[] keyScratch1024 = new byte[1024];
                // The stream wraps the slice without copying. Its Position starts at 0 and its
                // Length equals count, so the trailing-byte check below is measured against the
                // slice.
                using (MemoryStream input = new MemoryStream(payload, offset, count, false))
                using (BinaryReader reader = new BinaryReader(input, Utf8, true))
                {
                    if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Unsupported attachment header.");
                    ushort schema = reader.ReadUInt16();
                    if (schema != 1 && schema != SchemaVersion) throw new InvalidDataException("Unsupported attachment schema.");
                    // ReadCount caps each count at 4096 before it sizes a list, so a forged count
                    // cannot force a huge allocation. Schema 1 objects carry no debit byte and
                    // decode with SurfaceAttachmentDebit.Unknown.
                    Hash256 hash; if (!SaveGenerationCodec.TryReadHash(reader, hashScratch32, out hash)) throw new EndOfStreamException(); int chunk = reader.ReadInt32(); int count2 = ReadCount(reader); List<KeyValuePair<EntityId, ulong>> sequences = new List<KeyValuePair<EntityId, ulong>>(count2); for (int i = 0; i < count2; i++) sequences.Add(new KeyValuePair<EntityId, ulong>(new EntityId(reader.ReadUInt64()), reader.ReadUInt64())); int objectCount = ReadCount(reader); List<SurfaceAttachmentObject> objects = new List<SurfaceAttachmentObject>(objectCount); for (int i = 0; i < objectCount; i++) { EntityId id = new EntityId(reader.ReadUInt64()); EntityId owner = new EntityId(reader.ReadUInt64()); ContentKey key = ReadKey(reader, keyScratch1024); VoxelAddress support = ReadAddress(reader); VoxelAddress target = ReadAddress(reader); VoxelHitFace face = (VoxelHitFace)reader.ReadByte(); SurfaceAttachmentDebit debit = schema == 1 ? SurfaceAttachmentDebit.Unknown : (SurfaceAttachmentDebit)reader.ReadByte(); objects.Add(new SurfaceAttachmentObject(id, owner, key, support, target, face, debit)); }
                    if (input.Position != input.Length) throw new InvalidDataException("Trailing attachment bytes.");
                    return new SurfaceAttachmentCheckpoint(hash, chunk, objects, sequences);
                }
            }
            catch (EndOfStreamException exception) { throw new InvalidDataException("Truncated attachment payload.", exception); }
            catch (ArgumentException exception) { throw new InvalidDataException("Invalid attachment data.", exception); }
            catch (FormatException exception) { throw new InvalidDataException("Invalid attachment key.", exception); }
        }

        /// <summary>
        /// Strings over 1024 chars are rejected before counting. The UTF-8 byte count must then
        /// also be 1 to 1024, because one char can take three bytes: 400 such chars give 1200 bytes
        /// and fail. The prefix stores bytes, not chars.
        /// </summary>
        private static void WriteKey(BinaryWriter writer, string value, byte[] scratch1024) { if (string.IsNullOrEmpty(value) || value.Length > 1024) throw new InvalidDataException("Invalid key length."); int length = Utf8.GetByteCount(value); if (length <= 0 || length > 1024) throw new InvalidDataException("Invalid key length."); Utf8.GetBytes(value, 0, value.Length, scratch1024, 0); writer.Write(length); writer.Write(scratch1024, 0, length); }
        /// <summary>
        /// Read may return fewer bytes than requested, so the loop continues until the full length
        /// arrives. A zero-byte read means the data ended and surfaces as truncation.
        /// </summary>
        private static ContentKey ReadKey(BinaryReader reader, byte[] scratch1024) { int length = reader.ReadInt32(); if (length <= 0 || length > 1024) throw new InvalidDataException("Invalid key length."); int done = 0; while (done < length) { int read = reader.Read(scratch1024, done, length - done); if (read == 0) throw new EndOfStreamException(); done += read; } return ContentKey.Parse(Utf8.GetString(scratch1024, 0, length)); }
        private static int ReadCount(BinaryReader reader) { int count = reader.ReadInt32(); if (count < 0 || count > MaximumEntries) throw new InvalidDataException("Invalid count."); return count; }
        /// <summary>
        /// Each address is 16 bytes: chunk X, Y and Z, then the local index, which is the order
        /// ReadAddress expects.
        /// </summary>
        private static void WriteAddress(BinaryWriter writer, VoxelAddress cell) { writer.Write(cell.Chunk.X); writer.Write(cell.Chunk.Y); writer.Write(cell.Chunk.Z); writer.Write(cell.LocalIndex); }
        private static VoxelAddress ReadAddress(BinaryReader reader) { return new VoxelAddress(new ChunkCoord(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()), reader.ReadInt32()); }
        /// <summary>
        /// The encoder writes no byte-order mark, and invalid text throws instead of being
        /// replaced.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    }
}
