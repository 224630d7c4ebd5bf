/*
 * Converts a VoxelDesignDocument to and from a little-endian binary payload whose last 32 bytes
 * are a SHA-256 digest of everything before them. Encode writes a header, the bounds, the two
 * texts, the sorted key lists, an optional included mask, the empty mask and then the cells, and
 * appends the digest. Decode checks the length and the digest first. It then reads the same fields
 * in the same order, rejecting any form that is not canonical, and passes the values to the
 * document constructor, which enforces the remaining rules. Because each document has exactly one
 * accepted encoding, GetDigest can hash that encoding to give the design a stable identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Authoring
{
    public static class VoxelDesignCodec
    {
        /// <summary>
        /// Marks the payload format; Decode rejects any input whose first four bytes differ from
        /// this value.
        /// </summary>
        const uint Magic = 0x47444E57u;
        /// <summary>
        /// Version 1 carries no included mask. Version 2 adds one and is written only when at least
        /// one cell is excluded.
        /// </summary>
        const ushort LegacyVersion = 1;
        const ushort MaskVersion = 2;
        const int HashLength = 32;
        /// <summary>
        /// Fixed size of one encoded cell. Three Int32 coordinates take 12 bytes, the Int32 palette
        /// index takes 4, and R, G, B, A and yaw take one byte each, 21 in all. Decode uses this
        /// size to bound the cell count against the bytes that remain.
        /// </summary>
        const int CellLength = 21;
        /// <summary>
        /// Writes the fields in exactly the order Decode reads them. Any change here needs the
        /// matching change in Decode, and it alters every digest.
        /// </summary>
        public static byte[] Encode(VoxelDesignDocument document)
        {
            if (document == null) throw VoxelDesignDocument.Failure("Design document is required.");
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream, VoxelDesignDocument.Utf8, true))
                {
                    // The third header field is a reserved flags word, written as zero; Decode
                    // rejects any other value.
                    writer.Write(Magic); writer.Write(document.HasExcludedCells ? MaskVersion : LegacyVersion); writer.Write((ushort)0);
                    WritePoint(writer, document.Origin); WritePoint(writer, document.Size); WritePoint(writer, document.Pivot);
                    WriteText(writer, document.Name); WriteText(writer, document.Category);
                    WriteKeys(writer, document.RequiredPacks); WriteKeys(writer, document.Palette);
                    // The empty mask holds one entry per region cell, so its count equals the
                    // region volume.
                    int volume = document.EmptyCells.Count;
                    if (document.HasExcludedCells) WriteMask(writer, document.IncludedCells);
                    // Packs one bit per cell, least significant bit first. With a volume of 10 the
                    // mask takes (10+7)/8 = 2 bytes, and cell 10 sets bit 2 of byte 1. Bits 2 to 7
                    // of that last byte stay zero, as Decode requires.
                    byte[] empty = new byte[(volume + 7) / 8];
                    for (int index = 0; index < volume; index++) if (document.EmptyCells[index]) empty[index / 8] |= (byte)(1 << (index % 8));
                    writer.Write(empty.Length); writer.Write(empty);
                    // Maps each sorted palette key to its position, so each cell stores a 4-byte
                    // index instead of the key text. The constructor makes palette keys unique, so
                    // Add never meets a duplicate here.
                    Dictionary<ContentKey, int> paletteIndex = new Dictionary<ContentKey, int>();
                    for (int index = 0; index < document.Palette.Count; index++) paletteIndex.Add(document.Palette[index], index);
                    writer.Write(document.Cells.Count);
                    foreach (VoxelDesignCell cell in document.Cells)
                    {
                        WritePoint(writer, cell.Local); writer.Write(paletteIndex[cell.Voxel]);
                        writer.Write(cell.R); writer.Write(cell.G); writer.Write(cell.B); writer.Write(cell.A); writer.Write(cell.Yaw);
                    }
                    // Flushing before measuring makes stream.Length include every buffered byte.
                    writer.Flush();
                    // The limit covers the body plus the appended digest, which is the same
                    // ceiling Decode applies to its whole input.
                    if (stream.Length + HashLength > VoxelDesignDocument.MaxEncodedBytes)
                        throw VoxelDesignDocument.Failure("Encoded design exceeds 16 MiB.");
                    byte[] result = new byte[(int)stream.Length + HashLength];
                    // GetBuffer can return more bytes than were written, so only stream.Length
                    // bytes are copied.
                    Buffer.BlockCopy(stream.GetBuffer(), 0, result, 0, (int)stream.Length);
                    using (SHA256 digest = SHA256.Create())
                        Buffer.BlockCopy(digest.ComputeHash(result, 0, (int)stream.Length), 0, result, (int)stream.Length, HashLength);
                    return result;
                }
            }
        }
        /// <summary>
        /// Validates in stages: total length, then digest, then field-by-field structure, then the
        /// document constructor. Each check that fails throws VoxelDesignValidationException.
        /// </summary>
        public static VoxelDesignDocument Decode(byte[] encoded)
        {
            // Inputs shorter than 100 bytes, or longer than the encoded ceiling, are refused
            // before any hashing is done.
            if (encoded == null || encoded.Length < 100 || encoded.Length > VoxelDesignDocument.MaxEncodedBytes)
                throw VoxelDesignDocument.Failure("Invalid encoded design length.");
            int bodyLength = encoded.Length - HashLength;
            using (SHA256 digest = SHA256.Create())
            {
                byte[] actual = digest.ComputeHash(encoded, 0, bodyLength);
                int difference = 0;
                // ORs the XOR of every byte pair into one value and tests it once, so all 32 bytes
                // are compared rather than stopping at the first mismatch.
                for (int index = 0; index < HashLength; index++) difference |= actual[index] ^ encoded[bodyLength + index];
                if (difference != 0) throw VoxelDesignDocument.Failure("Design digest does not match payload.");
            }
            try
            {
                // The stream covers only the body, so its Length marks where the digest begins and
                // the trailing-data check below leaves the digest out.
                using (MemoryStream stream = new MemoryStream(encoded, 0, bodyLength, false))
                using (BinaryReader reader = new BinaryReader(stream, VoxelDesignDocument.Utf8))
                {
                    if (reader.ReadUInt32() != Magic) throw VoxelDesignDocument.Failure("Invalid design magic.");
                    ushort version = reader.ReadUInt16();
                    if (version != LegacyVersion && version != MaskVersion) throw VoxelDesignDocument.Failure("Unsupported design version.");
                    if (reader.ReadUInt16() != 0) throw VoxelDesignDocument.Failure("Unsupported design flags.");
                    VoxelDesignPoint origin = ReadPoint(reader), size = ReadPoint(reader), pivot = ReadPoint(reader);
                    // Bounds are validated before reading any mask or count whose limit depends on
                    // the volume.
                    int volume = VoxelDesignDocument.ValidateBounds(origin, size, pivot);
                    string name = ReadText(reader, 256), category = ReadText(reader, 64);
                    ContentKey[] packs = ReadKeys(reader, 256), palette = ReadKeys(reader, 4096);
                    // Only version 2 carries an included mask. For version 1, passing null makes
                    // the constructor treat every cell as included.
                    bool[] included = version == MaskVersion ? ReadMask(reader, volume, "Included") : null;
                    // ReadCount guarantees that at least emptyLength bytes remain, so ReadBytes
                    // returns the full array. Volume is at least 1, so the last byte indexed below
                    // always exists.
                    int emptyLength = ReadCount(reader, (volume + 7) / 8, 1);
                    if (emptyLength != (volume + 7) / 8) throw VoxelDesignDocument.Failure("Explicit empty mask has wrong length.");
                    byte[] emptyBytes = reader.ReadBytes(emptyLength);
                    // Shifting the last byte right by volume % 8 leaves only its padding bits.
                    // These must be zero so that each mask has only one valid encoding.
                    if (volume % 8 != 0 && (emptyBytes[emptyLength - 1] >> (volume % 8)) != 0)
                        throw VoxelDesignDocument.Failure("Unused empty mask bits must be zero.");
                    bool[] empty = new bool[volume];
                    for (int index = 0; index < volume; index++) empty[index] = (emptyBytes[index / 8] & (1 << (index % 8))) != 0;
                    // A design has at most one cell per region position, and each cell needs 21
                    // bytes still present in the stream.
                    int cellCount = ReadCount(reader, volume, CellLength);
                    VoxelDesignCell[] cells = new VoxelDesignCell[cellCount];
                    int last = -1;
                    for (int cellIndex = 0; cellIndex < cellCount; cellIndex++)
                    {
                        VoxelDesignPoint point = ReadPoint(reader);
                        int local = VoxelDesignDocument.CellIndex(point, size);
                        // Requiring strictly increasing local indices rejects duplicate cells and
                        // cells out of order alike. This matches the sorted order in which Encode
                        // writes them.
                        if (local <= last) throw VoxelDesignDocument.Failure("Cells must be unique and in canonical local order.");
                        last = local;
                        int paletteIndex = reader.ReadInt32();
                        if (paletteIndex < 0 || paletteIndex >= palette.Length) throw VoxelDesignDocument.Failure("Invalid package palette reference.");
                        cells[cellIndex] = new VoxelDesignCell(point, palette[paletteIndex],
                            reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                    }
                    // Every byte of the body must be consumed; leftover bytes are refused.
                    if (stream.Position != stream.Length) throw VoxelDesignDocument.Failure("Trailing data in design payload.");
                    // The constructor checks what the stream format cannot. It confirms that
                    // occupied and empty cells exactly cover the included cells, that a masked
                    // palette holds only used keys, and that yaw is at most 3.
                    VoxelDesignDocument document = new VoxelDesignDocument(name, category, origin, size, pivot, packs, palette, cells, empty, included);
                    // A version-2 payload whose mask includes every cell would re-encode as
                    // version 1, so it is refused to keep one encoding per document.
                    if (version == MaskVersion && !document.HasExcludedCells)
                        throw VoxelDesignDocument.Failure("All-included designs must use canonical version 1.");
                    return document;
                }
            }
            catch (EndOfStreamException) { throw VoxelDesignDocument.Failure("Truncated design payload."); }
            catch (DecoderFallbackException) { throw VoxelDesignDocument.Failure("Invalid UTF-8 in design payload."); }
            catch (IOException) { throw VoxelDesignDocument.Failure("Malformed design payload."); }
        }
        /// <summary>
        /// Re-encodes the whole document on every call and returns the trailing 32-byte SHA-256 as
        /// 64 lowercase hex characters. Equal documents give equal text because their encoding is
        /// canonical.
        /// </summary>
        public static string GetDigest(VoxelDesignDocument document)
        {
            byte[] encoded = Encode(document); StringBuilder text = new StringBuilder(64);
            for (int offset = encoded.Length - HashLength; offset < encoded.Length; offset++) text.Append(encoded[offset].ToString("x2"));
            return text.ToString();
        }
        static void WritePoint(BinaryWriter writer, VoxelDesignPoint point) { writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z); }
        static VoxelDesignPoint ReadPoint(BinaryReader reader) { return new VoxelDesignPoint(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()); }
        /// <summary>
        /// Uses the same bit packing and Int32 length prefix as the empty mask in Encode.
        /// </summary>
        static void WriteMask(BinaryWriter writer, IReadOnlyList<bool> values)
        {
            byte[] bits = new byte[(values.Count + 7) / 8];
            for (int index = 0; index < values.Count; index++) if (values[index]) bits[index / 8] |= (byte)(1 << (index % 8));
            writer.Write(bits.Length); writer.Write(bits);
        }
        /// <summary>
        /// Mirrors how Decode reads the empty mask, checking the length and zero padding; the label
        /// names the mask in error messages.
        /// </summary>
        static bool[] ReadMask(BinaryReader reader, int volume, string label)
        {
            int length = ReadCount(reader, (volume + 7) / 8, 1);
            if (length != (volume + 7) / 8) throw VoxelDesignDocument.Failure(label + " mask has wrong length.");
            byte[] bits = reader.ReadBytes(length);
            if (volume % 8 != 0 && (bits[length - 1] >> (volume % 8)) != 0)
                throw VoxelDesignDocument.Failure("Unused " + label + " mask bits must be zero.");
            bool[] values = new bool[volume];
            for (int index = 0; index < volume; index++) values[index] = (bits[index / 8] & (1 << (index % 8))) != 0;
            return values;
        }
        /// <summary>
        /// The length prefix is the UTF-8 byte count, not the character count.
        /// </summary>
        static void WriteText(BinaryWriter writer, string text)
        {
            byte[] buffer = VoxelDesignDocument.Utf8.GetBytes(text); writer.Write(buffer.Length); writer.Write(buffer);
        }
        /// <summary>
        /// Zero-length text is refused. Malformed bytes make the strict decoder throw
        /// DecoderFallbackException, which Decode turns into a validation error.
        /// </summary>
        static string ReadText(BinaryReader reader, int maxBytes)
        {
            int count = ReadCount(reader, maxBytes, 1);
            if (count == 0) throw VoxelDesignDocument.Failure("Text must not be empty.");
            return VoxelDesignDocument.Utf8.GetString(reader.ReadBytes(count));
        }
        static void WriteKeys(BinaryWriter writer, IReadOnlyList<ContentKey> keys)
        {
            writer.Write(keys.Count);
            foreach (ContentKey key in keys) WriteText(writer, key.Value);
        }
        static ContentKey[] ReadKeys(BinaryReader reader, int maxCount)
        {
            // Each key needs at least 5 bytes: a 4-byte length plus at least one text byte, since
            // empty text is refused.
            int count = ReadCount(reader, maxCount, 5); ContentKey[] keys = new ContentKey[count];
            for (int index = 0; index < count; index++)
            {
                if (!ContentKey.TryParse(ReadText(reader, 256), out keys[index])) throw VoxelDesignDocument.Failure("Invalid stable content key.");
                // Requires strictly ascending keys, the order CopyKeys produces, so both
                // duplicates and reorderings fail.
                if (index > 0 && keys[index - 1].CompareTo(keys[index]) >= 0) throw VoxelDesignDocument.Failure("Stable keys must be unique and in canonical order.");
            }
            return keys;
        }
        /// <summary>
        /// Rejects negative counts, counts above the maximum, and counts whose minimum byte need
        /// exceeds the bytes left. The long product avoids overflow; for example, 4096 keys at 5
        /// bytes each need at least 20480 bytes.
        /// </summary>
        static int ReadCount(BinaryReader reader, int maximum, int minimumBytesPerEntry)
        {
            int value = reader.ReadInt32(); long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (value < 0 || value > maximum || (long)value * minimumBytesPerEntry > remaining)
                throw VoxelDesignDocument.Failure("Invalid or unbounded payload count.");
            return value;
        }
    }
}
