/*
 * Serialises a template checkpoint into a bounded, versioned little-endian byte layout and parses
 * it back with strict checks. Encode and WriteEncoded write a magic number, the schema version,
 * the configuration hash, the chunk edge, the per-owner sequence pairs and the placement receipts
 * with their costs. Both collections are sorted before writing, so equal contents give equal bytes
 * whatever their enumeration order. Decode and DecodeRange read the same fields in the same order
 * and cap every count and key length. Each truncation, bad count or bad key on the read path
 * surfaces as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence
{
    /// <summary>Versioned checkpoint codec for bounded constructed-world data.</summary>
    public static class VoxelTemplateCheckpointCodec
    {
        /// <summary>
        /// No byte-order mark is emitted, and invalid bytes throw instead of being replaced. A
        /// decode failure raises DecoderFallbackException, which is an ArgumentException, so
        /// DecodeRange reports it as an invalid checkpoint.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private const uint Magic = 0x54584E57U;
        public const ushort SchemaVersion = 1;
        /// <summary>
        /// This is 4,194,304 bytes. It bounds the bytes WriteEncoded adds past its starting
        /// position and the count DecodeRange accepts.
        /// </summary>
        public const int MaximumPayloadBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Uses fresh scratch buffers and returns the whole stream, so the result holds exactly one
        /// checkpoint and nothing else.
        /// </summary>
        public static byte[] Encode(VoxelTemplateCheckpoint checkpoint)
        {
            if (checkpoint == null) throw new ArgumentNullException("checkpoint");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Utf8, leaveOpen: true))
            {
                WriteEncoded(stream, writer, checkpoint, new byte[32], new byte[1024]);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The size limit is measured from the stream position on entry, so bytes a caller already
        /// wrote to a shared stream do not count against it. WriteKey copies up to 1024 encoded
        /// bytes into the key scratch buffer, so that buffer must hold at least 1024 bytes.
        /// </summary>
        internal static void WriteEncoded(MemoryStream stream, BinaryWriter writer, VoxelTemplateCheckpoint checkpoint, byte[] hashScratch32, byte[] keyScratch1024)
        {
            if (checkpoint == null) throw new ArgumentNullException("checkpoint");
            // Magic takes 4 bytes and the version 2. DecodeRange reads and compares them in this
            // same order.
            long start = stream.Position; writer.Write(Magic); writer.Write(SchemaVersion);
            SaveGenerationCodec.WriteHash(writer, checkpoint.ConfigurationHash, hashScratch32); writer.Write(checkpoint.ChunkEdge);
            writer.Write(checkpoint.Sequences.Count);
            // Sequences are copied out and sorted by owner id, so the output does not depend on
            // dictionary order. Each pair takes 16 bytes: the id value, then the ulong, matching
            // the two ReadUInt64 calls in DecodeRange.
            if (checkpoint.Sequences.Count > 0) { var items = new KeyValuePair<EntityId, ulong>[checkpoint.Sequences.Count]; int j = 0; foreach (var item in checkpoint.Sequences) items[j++] = item; Array.Sort(items, (left, right) => left.Key.CompareTo(right.Key)); for (int i = 0; i < items.Length; i++) { writer.Write(items[i].Key.Value); writer.Write(items[i].Value); } }
            writer.Write(checkpoint.Receipts.Count);
            for (int i = 0; i < checkpoint.Receipts.Count; i++)
            {
                // The field order here must match the reads in DecodeRange exactly: id, actor,
                // sequence, profile key, then item key.
                var r = checkpoint.Receipts[i]; writer.Write(r.Id.Value); writer.Write(r.Actor.Value); writer.Write(r.Sequence); WriteKey(writer, r.Profile, keyScratch1024); WriteKey(writer, r.Item, keyScratch1024);
                // The quarter-turn count is truncated to one byte. The creative flag becomes a 0
                // or 1 byte, the only marker values DecodeRange accepts.
                writer.Write(r.Anchor.Chunk.X); writer.Write(r.Anchor.Chunk.Y); writer.Write(r.Anchor.Chunk.Z); writer.Write(r.Anchor.LocalIndex); writer.Write((byte)r.QuarterTurns); writer.Write(r.Creative ? (byte)1 : (byte)0);
                writer.Write(r.Costs.Count);
                // Costs are sorted by the ordinal order of their key strings so the bytes are
                // deterministic. Size is checked after each cost, so a huge cost map fails
                // part-way through instead of after it is fully written.
                if (r.Costs.Count > 0) { var costs = new KeyValuePair<ContentKey, int>[r.Costs.Count]; int j = 0; foreach (var item in r.Costs) costs[j++] = item; Array.Sort(costs, (left, right) => StringComparer.Ordinal.Compare(left.Key.Value, right.Key.Value)); for (int k = 0; k < costs.Length; k++) { WriteKey(writer, costs[k].Key, keyScratch1024); writer.Write(costs[k].Value); if (stream.Position - start > MaximumPayloadBytes) throw new InvalidDataException("Template checkpoint too large."); } }
                if (stream.Position - start > MaximumPayloadBytes) throw new InvalidDataException("Template checkpoint too large.");
            }
            // The flush comes before the final measurement so that any buffered bytes are counted.
            writer.Flush(); if (stream.Position - start > MaximumPayloadBytes) throw new InvalidDataException("Template checkpoint too large.");
        }
        public static VoxelTemplateCheckpoint Decode(byte[] payload) { if (payload == null) throw new ArgumentNullException("payload"); return DecodeRange(payload, 0, payload.Length); }

        /// <summary>
        /// The bounds are checked as offset &gt; payload.Length - count instead of adding offset
        /// and count, which could overflow. For example, a 10-byte payload with offset 8 and count
        /// 5 fails because 8 &gt; 5.
        /// </summary>
        internal static VoxelTemplateCheckpoint DecodeRange(byte[] payload, int offset, int count)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            if (offset < 0 || offset > payload.Length) throw new ArgumentOutOfRangeException("offset");
            if (count < 0 || offset > payload.Length - count) throw new ArgumentOutOfRangeException("count");
            if (count > MaximumPayloadBytes) throw new InvalidDataException("Template checkpoint too large.");
            // The catch clauses turn truncation, argument errors (including duplicate cost keys
            // and invalid UTF-8) and key format errors into InvalidDataException, so callers
            // handle a single failure type.
            try
            {
                var hashScratch = new byte[32]; var keyScratch = new byte[1024];
                // The stream wraps the given range without copying it. Its Position starts at 0
                // and its Length equals count, which the trailing-bytes check below relies on.
                using (var stream = new MemoryStream(payload, offset, count, writable: false))
                using (var reader = new BinaryReader(stream, Utf8, leaveOpen: true))
                {
                    if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != SchemaVersion) throw new InvalidDataException("Unsupported template checkpoint header.");
                    // A false result from TryReadHash is treated as truncation. Sequence and
                    // receipt counts are each capped at 4096 before any list is allocated.
                    Hash256 hash; if (!SaveGenerationCodec.TryReadHash(reader, hashScratch, out hash)) throw new EndOfStreamException(); int edge = reader.ReadInt32(); int sequences = ReadCount(reader, 4096);
                    var sequencePairs = new List<KeyValuePair<EntityId, ulong>>(sequences); for (int i = 0; i < sequences; i++) sequencePairs.Add(new KeyValuePair<EntityId, ulong>(new EntityId(reader.ReadUInt64()), reader.ReadUInt64())); int receiptCount = ReadCount(reader, 4096); var receipts = new List<TemplatePlacementReceipt>(receiptCount);
                    for (int i = 0; i < receiptCount; i++)
                    {
                        var id = new EntityId(reader.ReadUInt64()); var actor = new EntityId(reader.ReadUInt64()); ulong seq = reader.ReadUInt64();
                        // The quarter-turn byte is passed on unvalidated as 0 to 255. The creative
                        // marker must be exactly 0 or 1.
                        var profile = ReadKey(reader, keyScratch); var item = ReadKey(reader, keyScratch); var anchor = new VoxelAddress(new ChunkCoord(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()), reader.ReadInt32()); int quarter = reader.ReadByte(); byte creativeByte = reader.ReadByte(); if (creativeByte > 1) throw new InvalidDataException("Invalid template mode marker.");
                        // A cost count may be as high as 65537. Dictionary.Add throws
                        // ArgumentException on a repeated key, which the catch clause reports as
                        // an invalid checkpoint.
                        int costCount = ReadCount(reader, 65537); var costs = new Dictionary<ContentKey, int>(costCount);
                        for (int j = 0; j < costCount; j++) costs.Add(ReadKey(reader, keyScratch), reader.ReadInt32());
                        receipts.Add(new TemplatePlacementReceipt(id, actor, seq, profile, item, anchor, quarter, creativeByte == 1, costs));
                    }
                    // Leftover bytes are rejected, so the range must contain exactly one
                    // checkpoint.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Trailing template checkpoint bytes.");
                    return new VoxelTemplateCheckpoint(hash, edge, receipts, sequencePairs);
                }
            }
            catch (EndOfStreamException exception) { throw new InvalidDataException("Truncated template checkpoint.", exception); }
            catch (ArgumentException exception) { throw new InvalidDataException("Invalid template checkpoint.", exception); }
            catch (FormatException exception) { throw new InvalidDataException("Invalid template content key.", exception); }
        }

        /// <summary>
        /// Reads an Int32 and accepts only 0 through maximum inclusive. Negative values and values
        /// over the cap fail before anything is allocated.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int maximum) { int value = reader.ReadInt32(); if (value < 0 || value > maximum) throw new InvalidDataException("Invalid template count."); return value; }
        /// <summary>
        /// Uses an Int32 length prefix, not BinaryWriter's string prefix. The loop repeats because
        /// Read may return fewer bytes than asked for, and a return of 0 means the stream ended.
        /// </summary>
        private static ContentKey ReadKey(BinaryReader reader, byte[] scratch1024) { int length = ReadCount(reader, 1024); if (length == 0) throw new InvalidDataException("Empty template key."); int offset = 0; while (offset < length) { int read = reader.Read(scratch1024, offset, length - offset); if (read == 0) throw new EndOfStreamException(); offset += read; } return ContentKey.Parse(Utf8.GetString(scratch1024, 0, length)); }
        /// <summary>
        /// The character-length check is a quick first bound; the byte count is the real limit. A
        /// 400-character key of 3-byte characters encodes to 1200 bytes and is rejected by the
        /// second check.
        /// </summary>
        private static void WriteKey(BinaryWriter writer, ContentKey key, byte[] scratch1024) { string value = key.Value; if (string.IsNullOrEmpty(value) || value.Length > 1024) throw new InvalidDataException("Invalid template key size."); int length = Utf8.GetByteCount(value); if (length <= 0 || length > 1024) throw new InvalidDataException("Invalid template key size."); Utf8.GetBytes(value, 0, value.Length, scratch1024, 0); writer.Write(length); writer.Write(scratch1024, 0, length); }
    }
}
