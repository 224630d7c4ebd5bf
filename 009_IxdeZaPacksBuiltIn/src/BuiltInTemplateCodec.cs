/*
 * Serializes a BuiltInTemplateRow to a bounded binary payload and parses it back. Encode writes a
 * magic number and version 1, then the row's text fields as length-prefixed UTF-8, then its
 * numeric fields and flags, and finally each cell. Decode reads the same sequence and checks the
 * magic, the version, the string bounds, the flag bytes and the cell count, and rejects any bytes
 * left over. An empty string stands for an invalid content key in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
namespace IxdeZa.Packs.BuiltIn
{
    public static class BuiltInTemplateCodec
    {
        /// <summary>
        /// Strict encoding: no byte-order mark is written, and malformed byte sequences throw
        /// instead of being replaced, so invalid text makes Decode fail.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        private const uint Magic = 0x50544E57;
        /// <summary>
        /// A 2 MiB upper bound, enforced on encoded output and on decoded input.
        /// </summary>
        private const int MaxBytes = 2 * 1024 * 1024;
        // Canonical little-endian v1 stream: Magic; format; key; item; model-hash;
        // size; offset; fit; replace; foundation depth; max-cells; range;
        // duration; then the cell count and each cell.
        private static void Text(BinaryWriter writer, string value)
        {
            // A string is stored as a two-byte little-endian byte count followed by its UTF-8
            // bytes, capped at 4096 bytes; for example "forest" becomes 06 00 followed by six
            // bytes.
            byte[] bytes = Utf8.GetBytes(value);
            if (bytes.Length > 4096) throw new System.ArgumentException("Template string exceeds its bound.");
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }
        private static string Text(BinaryReader reader)
        {
            // The same 4096-byte cap applies on read, and a short read means the payload was
            // truncated, which is reported as end of stream.
            int length = reader.ReadUInt16();
            if (length > 4096) throw new System.FormatException("Oversized template string.");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return Utf8.GetString(bytes);
        }
        private static ContentKey Key(BinaryReader reader)
        {
            string value = Text(reader);
            // An empty string decodes to the default key, which mirrors how Encode writes invalid
            // cell keys.
            return value.Length == 0 ? default : ContentKey.Parse(value);
        }
        private static bool Flag(BinaryReader reader)
        {
            byte value = reader.ReadByte();
            // Only 0 and 1 are accepted, so each flag has exactly one byte form, matching what
            // BinaryWriter writes for a bool.
            if (value > 1) throw new System.FormatException("Noncanonical template flag.");
            return value == 1;
        }
        public static byte[] Encode(BuiltInTemplateRow row)
        {
            if (row == null) throw new System.ArgumentNullException("row");
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Utf8, true))
            {
                writer.Write(Magic);
                writer.Write((ushort)1);
                Text(writer, row.Key.Value);
                Text(writer, row.Item.Value);
                Text(writer, row.ModelHash.ToString());
                writer.Write(row.SizeX);
                writer.Write(row.SizeY);
                writer.Write(row.SizeZ);
                writer.Write(row.OffsetX);
                writer.Write(row.OffsetY);
                writer.Write(row.OffsetZ);
                writer.Write(row.FitToTerrain);
                writer.Write(row.ReplaceTerrain);
                writer.Write(row.FoundationDepth);
                writer.Write(row.MaxCells);
                writer.Write(row.Range);
                writer.Write(row.BuildDuration);
                writer.Write(row.Cells.Count);
                foreach (BuiltInTemplateCell cell in row.Cells)
                {
                    writer.Write(cell.X);
                    writer.Write(cell.Y);
                    writer.Write(cell.Z);
                    // An invalid key is written as an empty string, which Key turns back into the
                    // default key on decode.
                    Text(writer, cell.Voxel.IsValid ? cell.Voxel.Value : "");
                    Text(writer, cell.Material.IsValid ? cell.Material.Value : "");
                    writer.Write(cell.Yaw);
                    writer.Write(cell.Rgba);
                    writer.Write(cell.Foundation);
                    // The length is checked after each cell, so encoding stops once the stream
                    // grows past 2 MiB, the same bound Decode enforces.
                    if (stream.Length > 2 * 1024 * 1024) throw new System.ArgumentException("Template payload exceeds its byte bound.");
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
        public static BuiltInTemplateRow Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxBytes) throw new System.ArgumentException("Invalid template payload size.");
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream, Utf8, true))
            {
                // The || short-circuits, so the version is read only after the magic matches, and
                // no field is read unless both match.
                if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != 1) throw new System.FormatException("Unknown template format.");
                ContentKey key = Key(reader);
                ContentKey item = Key(reader);
                // The model hash is stored as its ToString text and parsed back from it.
                Hash256 hash = Hash256.Parse(Text(reader));
                int sx = reader.ReadInt32();
                int sy = reader.ReadInt32();
                int sz = reader.ReadInt32();
                int ox = reader.ReadInt32();
                int oy = reader.ReadInt32();
                int oz = reader.ReadInt32();
                bool fit = Flag(reader);
                bool replace = Flag(reader);
                int foundationDepth = reader.ReadInt32();
                // Fields are read in the order Encode wrote them, so this int is the MaxCells
                // value and is passed on in that role, while maxCells below holds the number of
                // cell entries written from Cells.Count.
                int cells = reader.ReadInt32();
                double range = reader.ReadDouble();
                double seconds = reader.ReadDouble();
                int maxCells = reader.ReadInt32();
                // Decode accepts 1 to 65536 cell entries, and that count also sets the list's
                // capacity before any entry is read.
                if (maxCells < 1 || maxCells > 65536) throw new System.FormatException("Invalid template cell count.");
                List<BuiltInTemplateCell> entries = new List<BuiltInTemplateCell>(maxCells);
                // C# evaluates arguments left to right, so the reads follow stream order: x, y, z,
                // voxel key, material key, the yaw byte, the Rgba uint, then the foundation flag.
                for (int index = 0; index < maxCells; index++) entries.Add(new BuiltInTemplateCell(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), Key(reader), Key(reader), reader.ReadByte(), reader.ReadUInt32(), Flag(reader)));
                // Bytes left after the last cell are rejected, so only the exact encoded length
                // decodes.
                if (stream.Position != stream.Length) throw new System.FormatException("Trailing template data.");
                return new BuiltInTemplateRow(key, item, hash, sx, sy, sz, ox, oy, oz, fit, replace, foundationDepth, cells, range, seconds, entries);
            }
        }
    }
}
