/*
 * Serializes a workstation checkpoint into a size-limited binary record and parses it back with
 * strict checks. Encode wraps WriteEncoded, which writes the header, then every dimension and row
 * through one BinaryWriter, then appends a hash of the bytes it wrote. Decode forwards to
 * DecodeRange, which checks the size and the hash before reading any field. It then reads the body
 * in the same field order with per-field limits, and turns low-level read and parse failures into
 * InvalidDataException. WriteKey and ReadKey frame every content key the same way: a 4-byte
 * length, then strict UTF-8 bytes.
 */
using System;
using System.IO;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Binary workstation checkpoint container. Layout (little-endian):
    /// magic, schema, grid edge, capture instant, and the dimensions; per
    /// dimension the key, store revision, and count followed by its rows.
    /// Every row carries its composite identity, revision, station content
    /// key, slot block (quantity, then the item key when the slot is not
    /// empty) and an idle-or-work marker with, while working, recipe key,
    /// durations and queue count. A trailing SHA-256 covers every preceding
    /// byte.
    /// </summary>
    public static class WorkstationCheckpointCodec
    {
        private const uint Magic = 0x534B_5257; // WRKS
        public const ushort SchemaVersion = 1;
        /// <summary>
        /// Upper bound on the whole record, hash included. WriteEncoded and DecodeRange both
        /// enforce it, so the size of what Encode produces fits what Decode accepts.
        /// </summary>
        public const int MaximumPayloadBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Limit in UTF-8 bytes for one key, and also the size of the scratch buffer that WriteKey
        /// and ReadKey fill.
        /// </summary>
        public const int MaximumKeyBytes = 1024;

        private const int HashLength = 32;
        /// <summary>
        /// Smallest possible record: magic 4, schema 2, edge 4, capture time 8 and dimension count
        /// 4, plus the 32-byte hash, which gives 54 bytes for a checkpoint with no dimensions.
        /// </summary>
        private const int MinimumPayloadBytes = 4 + 2 + 4 + 8 + 4 + HashLength;

        public static byte[] Encode(WorkstationCheckpoint checkpoint)
        {
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));

            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the writer is disposed, so
                // ToArray can still copy it. Disposing the writer first flushes any pending bytes.
                using (var writer = new BinaryWriter(stream, Utf8, leaveOpen: true))
                    WriteEncoded(stream, writer, checkpoint, new byte[HashLength],
                        new byte[MaximumKeyBytes], null);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Writes at the stream's current position, so a caller can append this record after other
        /// data. The scratch buffers are reused for every key and for the hash, and the hasher
        /// argument is passed through to the range hash.
        /// </summary>
        internal static void WriteEncoded(MemoryStream stream, BinaryWriter writer,
            WorkstationCheckpoint checkpoint, byte[] hashScratch32,
            byte[] keyScratch1024, System.Security.Cryptography.SHA256Managed reusableHasher)
        {
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));

            // Only bytes from this position onward are measured and hashed, not anything already
            // in the stream.
            long start = stream.Position;
            writer.Write(Magic);
            writer.Write(SchemaVersion);
            writer.Write(checkpoint.ChunkEdge);
            writer.Write(checkpoint.CapturedUnixSeconds);
            writer.Write(checkpoint.Dimensions.Count);

            for (int d = 0; d < checkpoint.Dimensions.Count; d++)
            {
                var dimension = checkpoint.Dimensions[d];
                WriteKey(writer, dimension.Dimension.Value, keyScratch1024);
                writer.Write(dimension.Revision);
                writer.Write(dimension.Items.Count);

                for (int i = 0; i < dimension.Items.Count; i++)
                {
                    var row = dimension.Items[i];
                    writer.Write(row.Origin.Chunk.X);
                    writer.Write(row.Origin.Chunk.Y);
                    writer.Write(row.Origin.Chunk.Z);
                    writer.Write(row.Origin.LocalIndex);
                    writer.Write(row.Revision);
                    WriteKey(writer, row.StationKey.Value, keyScratch1024);

                    // The slot count is written as a single byte; DecodeRange accepts only 1 to
                    // 32.
                    writer.Write((byte)row.Slots.Count);
                    for (int s = 0; s < row.Slots.Count; s++)
                    {
                        var slot = row.Slots[s];
                        writer.Write(slot.Quantity);
                        // An empty slot is written as its quantity alone; the reader reads a key
                        // after every nonzero quantity.
                        if (!slot.IsEmpty) WriteKey(writer, slot.ItemKey.Value, keyScratch1024);
                    }

                    // Marker 1 means working and is followed by the recipe key, two tick counts
                    // and the queued batch count. Marker 0 means idle, and nothing follows it.
                    writer.Write(row.IsWorking ? (byte)1 : (byte)0);
                    if (row.IsWorking)
                    {
                        WriteKey(writer, row.RecipeKey.Value, keyScratch1024);
                        writer.Write(row.BatchTicks);
                        writer.Write(row.ProgressTicks);
                        writer.Write(row.BatchesQueued);
                    }
                }
            }

            // Flush pushes buffered writer bytes into the stream, so Position covers the whole
            // body before its length is taken.
            writer.Flush();
            int length = checked((int)(stream.Position - start));
            // The hash must still fit under the limit. With 8 MiB the body may be at most
            // 8,388,576 bytes, so body plus the 32-byte hash stays within the 8,388,608 bytes that
            // Decode accepts.
            if (length > MaximumPayloadBytes - HashLength)
                throw new InvalidDataException("Workstation payload too large.");

            // GetBuffer exposes the underlying array without copying, and only the range from
            // start for length bytes is hashed.
            var checksum = SaveGenerationCodec.ComputeRangeHash(stream.GetBuffer(), (int)start, length, reusableHasher);
            SaveGenerationCodec.WriteHash(writer, checksum, hashScratch32);
            writer.Flush();
        }

        public static WorkstationCheckpoint Decode(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            return DecodeRange(payload, 0, payload.Length, null);
        }

        /// <summary>
        /// Parses a record of count bytes at offset, whose last 32 bytes are the hash of everything
        /// before them. Bad bounds raise argument exceptions; every problem in the bytes themselves
        /// ends as InvalidDataException.
        /// </summary>
        internal static WorkstationCheckpoint DecodeRange(byte[] payload, int offset, int count,
            System.Security.Cryptography.SHA256Managed reusableHasher = null)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (offset < 0 || offset > payload.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            // The test is written as offset > Length - count so that offset + count is never
            // computed and cannot overflow int.
            if (count < 0 || offset > payload.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
            if (count < MinimumPayloadBytes || count > MaximumPayloadBytes)
                throw new InvalidDataException("Invalid workstation payload size.");

            // The hash is verified over the whole body before parsing starts, so damaged bytes are
            // rejected before any field is interpreted.
            int bodyBytes = count - HashLength;
            var checksum = SaveGenerationCodec.ComputeRangeHash(payload, offset, bodyBytes, reusableHasher);
            if (checksum != Hash256.FromBytes(payload, offset + bodyBytes))
                throw new InvalidDataException("Workstation checksum mismatch.");

            // InvalidDataException raised inside this block already has its final type and is not
            // caught below. The handlers only translate lower-level failures.
            try
            {
                var keyScratch = new byte[MaximumKeyBytes];
                // The stream is limited to the body, so the reader never reads into the hash. A
                // body that ends early shows up as EndOfStreamException.
                using (var stream = new MemoryStream(payload, offset, bodyBytes, false))
                using (var reader = new BinaryReader(stream, Utf8, leaveOpen: true))
                {
                    if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != SchemaVersion)
                        throw new InvalidDataException("Unsupported workstation header.");

                    int edge = reader.ReadInt32();
                    long capturedUnixSeconds = reader.ReadInt64();
                    int dimensionCount = reader.ReadInt32();
                    // The bounds (at most 16 dimensions here, 1024 rows per dimension below) are
                    // checked before lists are allocated with those capacities.
                    if (dimensionCount < 0 || dimensionCount > 16)
                        throw new InvalidDataException("Invalid workstation dimension count.");

                    var dimensions = new System.Collections.Generic.List<WorkstationDimensionSaveState>(dimensionCount);
                    for (int d = 0; d < dimensionCount; d++)
                    {
                        var dimension = ReadKey(reader, keyScratch);
                        ulong revision = reader.ReadUInt64();
                        int rowCount = reader.ReadInt32();
                        if (rowCount < 0 || rowCount > 1024)
                            throw new InvalidDataException("Invalid workstation count.");

                        var items = new System.Collections.Generic.List<WorkstationSaveState>(rowCount);
                        for (int i = 0; i < rowCount; i++)
                        {
                            // C# evaluates arguments left to right, so the four ints are read as
                            // X, Y, Z and then the local index, matching the write order.
                            var origin = new VoxelAddress(
                                new ChunkCoord(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()),
                                reader.ReadInt32());
                            uint rowRevision = reader.ReadUInt32();
                            var stationKey = ReadKey(reader, keyScratch);

                            int slotCount = reader.ReadByte();
                            if (slotCount < 1 || slotCount > 32)
                                throw new InvalidDataException("Invalid workstation slot count.");
                            var slots = new WorkstationSlotSaveState[slotCount];
                            for (int s = 0; s < slotCount; s++)
                            {
                                ushort quantity = reader.ReadUInt16();
                                // A zero quantity gives the default slot and no key is read; any
                                // other quantity is followed by its item key.
                                slots[s] = quantity == 0
                                    ? default(WorkstationSlotSaveState)
                                    : new WorkstationSlotSaveState(ReadKey(reader, keyScratch), quantity);
                            }

                            byte busy = reader.ReadByte();
                            if (busy > 1) throw new InvalidDataException("Invalid workstation work marker.");
                            var recipeKey = default(ContentKey);
                            uint batchTicks = 0, progressTicks = 0;
                            ushort batches = 0;
                            if (busy == 1)
                            {
                                recipeKey = ReadKey(reader, keyScratch);
                                batchTicks = reader.ReadUInt32();
                                progressTicks = reader.ReadUInt32();
                                batches = reader.ReadUInt16();
                            }

                            items.Add(new WorkstationSaveState(origin, rowRevision, stationKey, slots,
                                recipeKey, batchTicks, progressTicks, batches));
                        }

                        dimensions.Add(new WorkstationDimensionSaveState(dimension, revision, items));
                    }

                    // Every body byte must be consumed. A body whose hash matches but that has
                    // extra bytes after the last row is still rejected.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Trailing workstation bytes.");
                    return new WorkstationCheckpoint(edge, capturedUnixSeconds, dimensions);
                }
            }
            catch (EndOfStreamException exception)
            {
                throw new InvalidDataException("Truncated workstation payload.", exception);
            }
            catch (ArgumentException exception)
            {
                // This also catches DecoderFallbackException, which derives from
                // ArgumentException. The strict UTF-8 decoder throws it on invalid key bytes.
                throw new InvalidDataException("Invalid workstation data.", exception);
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("Invalid workstation key.", exception);
            }
        }

        /// <summary>
        /// Frames a key as a 4-byte little-endian length followed by its UTF-8 bytes. For example,
        /// a two-character ASCII key takes 4 + 2 = 6 bytes.
        /// </summary>
        private static void WriteKey(BinaryWriter writer, string value, byte[] scratch1024)
        {
            // Each UTF-16 char encodes to at least one UTF-8 byte. A string longer than 1024 chars
            // therefore cannot fit, and it is rejected before its bytes are counted.
            if (string.IsNullOrEmpty(value) || value.Length > MaximumKeyBytes)
                throw new InvalidDataException("Invalid workstation key size.");
            int byteCount = Utf8.GetByteCount(value);
            if (byteCount <= 0 || byteCount > MaximumKeyBytes)
                throw new InvalidDataException("Invalid workstation key size.");
            // byteCount is at most 1024 by the check above, so the encoded bytes fit the scratch
            // buffer.
            Utf8.GetBytes(value, 0, value.Length, scratch1024, 0);
            writer.Write(byteCount);
            writer.Write(scratch1024, 0, byteCount);
        }

        private static ContentKey ReadKey(BinaryReader reader, byte[] scratch1024)
        {
            int length = reader.ReadInt32();
            if (length <= 0 || length > MaximumKeyBytes) throw new InvalidDataException("Invalid workstation key size.");
            int read = 0;
            // Read may return fewer bytes than asked for, so the loop continues until length bytes
            // are in the buffer. A zero return means the stream has ended; it becomes
            // EndOfStreamException, which DecodeRange reports as truncation.
            while (read < length)
            {
                int count = reader.Read(scratch1024, read, length - read);
                if (count == 0) throw new EndOfStreamException();
                read += count;
            }
            // Only the first length bytes are decoded, so stale bytes left in the scratch buffer
            // by a longer earlier key are ignored.
            return ContentKey.Parse(Utf8.GetString(scratch1024, 0, length));
        }

        /// <summary>
        /// Emits no byte-order mark, and throwOnInvalidBytes is set, so invalid input raises an
        /// exception instead of being replaced with U+FFFD.
        /// </summary>
        private static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
    }
}
