/*
 * Holds the placed-structure registry as an immutable, validated checkpoint and converts it to and
 * from a hashed binary payload. Placements are grouped per dimension. The constructors copy their
 * inputs; reject invalid keys, duplicates, excessive counts and anchors outside the grid; and sort
 * by ordinal key, so equal registries encode to equal bytes. The codec writes a header, the
 * dimensions and their placements, then a 32-byte hash of that body. Decoding checks the hash
 * before parsing and rebuilds the objects through the same constructors, so a loaded checkpoint
 * meets the same rules as a built one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// One placed static structure, anchored at a voxel address and keyed by its stable content key.
    /// </summary>
    public readonly struct StructurePlacementSaveState
    {
        public StructurePlacementSaveState(ContentKey structure, VoxelAddress anchor, bool grounded)
        {
            // A default-constructed struct skips this check, which is why the dimension
            // constructor tests the key again.
            if (!structure.IsValid) throw new ArgumentException("A placed structure requires a stable key.", nameof(structure));
            Structure = structure;
            Anchor = anchor;
            Grounded = grounded;
        }

        public ContentKey Structure { get; }
        public VoxelAddress Anchor { get; }
        public bool Grounded { get; }
    }

    public sealed class StructurePlacementDimensionSaveState
    {
        public StructurePlacementDimensionSaveState(ContentKey dimension, IEnumerable<StructurePlacementSaveState> placements)
        {
            if (!dimension.IsValid) throw new ArgumentException("A stable dimension key is required.", nameof(dimension));
            if (placements is null) throw new ArgumentNullException(nameof(placements));
            var copy = new List<StructurePlacementSaveState>();
            var structures = new HashSet<ContentKey>();
            foreach (var placement in placements)
            {
                // The count test runs before adding, so exactly MaximumEntries (4096) placements
                // are accepted and the 4097th throws. Structure keys are unique within a
                // dimension, which is why TryGet can stop at the first match.
                if (copy.Count == StructurePlacementCheckpoint.MaximumEntries || !placement.Structure.IsValid || !structures.Add(placement.Structure))
                    throw new ArgumentException("Invalid, duplicate or excessive structure placements.", nameof(placements));
                copy.Add(placement);
            }
            // Ordinal sort makes the stored order, and so the encoded bytes, independent of the
            // order the placements were supplied in.
            copy.Sort((a, b) => string.CompareOrdinal(a.Structure.Value, b.Structure.Value));
            Dimension = dimension;
            Placements = new ReadOnlyCollection<StructurePlacementSaveState>(copy);
        }

        public ContentKey Dimension { get; }
        public IReadOnlyList<StructurePlacementSaveState> Placements { get; }
    }

    /// <summary>The placed-structure registry, as a save checkpoint.</summary>
    public sealed class StructurePlacementCheckpoint
    {
        public const int MaximumDimensions = 16;
        public const int MaximumEntries = 4096;

        public StructurePlacementCheckpoint(int chunkEdge, IEnumerable<StructurePlacementDimensionSaveState> dimensions)
        {
            if (dimensions is null) throw new ArgumentNullException(nameof(dimensions));
            // The grid is built from chunkEdge only to test that every anchor lies inside it;
            // chunkEdge itself is stored as given.
            var grid = new VoxelGridLayout(chunkEdge);
            var copy = new List<StructurePlacementDimensionSaveState>();
            var keys = new HashSet<ContentKey>();
            int count = 0;
            foreach (var dimension in dimensions)
            {
                // A null entry, a repeated dimension key and a seventeenth dimension are all
                // rejected with the same message.
                if (copy.Count == MaximumDimensions || dimension is null || !keys.Add(dimension.Dimension))
                    throw new ArgumentException("Invalid, duplicate or excessive structure placement dimensions.", nameof(dimensions));
                count += dimension.Placements.Count;
                // The limit applies to the running total across all dimensions: two dimensions of
                // 3000 placements each fail on the second, at 6000.
                if (count > MaximumEntries) throw new ArgumentException("Too many placed structures in one world.", nameof(dimensions));
                for (int i = 0; i < dimension.Placements.Count; i++) if (!grid.Contains(dimension.Placements[i].Anchor))
                        throw new ArgumentException("A placed structure stands outside the world grid.", nameof(dimensions));
                copy.Add(dimension);
            }
            copy.Sort((a, b) => string.CompareOrdinal(a.Dimension.Value, b.Dimension.Value));
            ChunkEdge = chunkEdge;
            Dimensions = new ReadOnlyCollection<StructurePlacementDimensionSaveState>(copy);
            Count = count;
        }

        public int ChunkEdge { get; }
        public IReadOnlyList<StructurePlacementDimensionSaveState> Dimensions { get; }
        public int Count { get; }

        /// <summary>
        /// Scans linearly over dimensions and then placements. Returns false with a default
        /// placement when either the dimension or the structure key is absent.
        /// </summary>
        public bool TryGet(ContentKey dimension, ContentKey structure, out StructurePlacementSaveState placement)
        {
            for (int i = 0; i < Dimensions.Count; i++) if (Dimensions[i].Dimension == dimension)
                { var values = Dimensions[i].Placements; for (int j = 0; j < values.Count; j++) if (values[j].Structure == structure) { placement = values[j]; return true; } }
            placement = default; return false;
        }
    }

    /// <summary>Structure-placement codec with its own integrity hash and envelope.</summary>
    public static class StructurePlacementCheckpointCodec
    {
        private const uint Magic = 0x50525453u;
        public const ushort SchemaVersion = 1;
        /// <summary>
        /// The bound covers the whole payload including the 32-byte hash, so WriteEncoded allows a
        /// body of at most 4,194,272 bytes.
        /// </summary>
        public const int MaximumPayloadBytes = 4 * 1024 * 1024;
        public const int MaximumKeyBytes = 1024;
        private const int HashLength = 32;
        // Smallest valid envelope: magic/schema/chunkEdge/dimension count + final hash.
        private const int MinimumPayloadBytes = sizeof(uint) + sizeof(ushort) + sizeof(int) * 2 + HashLength;
        /// <summary>
        /// Strict UTF-8 without a byte-order mark: invalid bytes or unpaired surrogates throw
        /// instead of being replaced. Decoding failures derive from ArgumentException, which
        /// DecodeRange reports as InvalidDataException.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        public static byte[] Encode(StructurePlacementCheckpoint checkpoint)
        {
            if (checkpoint is null) throw new ArgumentNullException(nameof(checkpoint));
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream, Utf8, leaveOpen: true);
            // WriteEncoded takes the scratch buffers and hasher as parameters, so a caller writing
            // into a shared stream can pass its own; here each call gets fresh ones.
            WriteEncoded(stream, writer, checkpoint, new byte[HashLength], new byte[MaximumKeyBytes], null);
            return stream.ToArray();
        }

        internal static void WriteEncoded(MemoryStream stream, BinaryWriter writer,
            StructurePlacementCheckpoint checkpoint, byte[] hashScratch32, byte[] keyScratch1024, SHA256Managed? reusableHasher)
        {
            if (checkpoint is null) throw new ArgumentNullException(nameof(checkpoint));
            // The body may start partway into a stream that already holds other data; only the
            // bytes from this position onward are hashed.
            long bodyStart = stream.Position;
            writer.Write(Magic);
            writer.Write(SchemaVersion);
            writer.Write(checkpoint.ChunkEdge);
            writer.Write(checkpoint.Dimensions.Count);
            for (int d = 0; d < checkpoint.Dimensions.Count; d++)
            {
                var dimension = checkpoint.Dimensions[d];
                WriteKey(writer, dimension.Dimension.Value, keyScratch1024);
                writer.Write(dimension.Placements.Count);
                for (int i = 0; i < dimension.Placements.Count; i++)
                {
                    var placement = dimension.Placements[i];
                    WriteKey(writer, placement.Structure.Value, keyScratch1024);
                    // Each placement record is the key (4-byte length plus UTF-8 bytes), three int
                    // chunk coordinates, an int local index and one ground byte. A 10-byte key
                    // gives 4 + 10 + 16 + 1 = 31 bytes.
                    writer.Write(placement.Anchor.Chunk.X);
                    writer.Write(placement.Anchor.Chunk.Y);
                    writer.Write(placement.Anchor.Chunk.Z);
                    writer.Write(placement.Anchor.LocalIndex);
                    writer.Write((byte)(placement.Grounded ? 1 : 0));
                }
            }
            writer.Flush();
            int bodyLength = checked((int)(stream.Position - bodyStart));
            // A written payload past the bound would not load again.
            if (bodyLength > MaximumPayloadBytes - HashLength) throw new InvalidDataException("Structure placement payload too large.");
            // GetBuffer exposes the stream's internal array without copying. The hash covers
            // bodyStart up to the current position, and its 32 bytes are appended directly after
            // the body.
            SaveGenerationCodec.WriteHash(writer, SaveGenerationCodec.ComputeRangeHash(stream.GetBuffer(), (int)bodyStart, bodyLength, reusableHasher), hashScratch32);
            writer.Flush();
        }

        public static StructurePlacementCheckpoint Decode(byte[] payload)
        {
            if (payload is null) throw new ArgumentNullException(nameof(payload));
            return DecodeRange(payload, 0, payload.Length);
        }

        internal static StructurePlacementCheckpoint DecodeRange(byte[] payload, int offset, int count, SHA256Managed? reusableHasher = null)
        {
            if (payload is null) throw new ArgumentNullException(nameof(payload));
            if (offset < 0 || offset > payload.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            // Comparing offset with payload.Length - count, instead of offset + count with
            // payload.Length, keeps the check from overflowing int for large values.
            if (count < 0 || offset > payload.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
            // 4 magic + 2 schema + 4 chunk edge + 4 dimension count + 32 hash = 46 bytes, the size
            // of a checkpoint with no dimensions.
            if (count < MinimumPayloadBytes || count > MaximumPayloadBytes) throw new InvalidDataException("Invalid structure placement payload size.");
            int bodyLength = count - HashLength;
            // The last 32 bytes hold the stored hash. It is compared before any field is parsed,
            // so a damaged payload fails as a checksum mismatch, not as a format error.
            if (SaveGenerationCodec.ComputeRangeHash(payload, offset, bodyLength, reusableHasher) != Hash256.FromBytes(payload, offset + bodyLength))
                throw new InvalidDataException("Structure placement checksum mismatch.");
            try
            {
                var keyScratch = new byte[MaximumKeyBytes];
                // The stream ends where the body ends, so field reads never run into the hash
                // bytes, and the trailing-bytes check below measures against the body only.
                using var stream = new MemoryStream(payload, offset, bodyLength, false);
                using var reader = new BinaryReader(stream, Utf8, leaveOpen: true);
                // The schema is read only when the magic matches; either mismatch gives the same
                // error.
                if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != SchemaVersion) throw new InvalidDataException("Unsupported structure placement header.");
                int chunkEdge = reader.ReadInt32();
                int dimensionCount = reader.ReadInt32();
                if (dimensionCount < 0 || dimensionCount > StructurePlacementCheckpoint.MaximumDimensions) throw new InvalidDataException("Invalid structure placement dimension count.");
                var dimensions = new List<StructurePlacementDimensionSaveState>(dimensionCount);
                for (int d = 0; d < dimensionCount; d++)
                {
                    var dimension = ReadKey(reader, keyScratch);
                    // This bound is per dimension only; the checkpoint constructor enforces the
                    // 4096 total across dimensions.
                    int count2 = reader.ReadInt32(); if (count2 < 0 || count2 > StructurePlacementCheckpoint.MaximumEntries) throw new InvalidDataException("Invalid structure placement count.");
                    var placements = new List<StructurePlacementSaveState>(count2);
                    for (int i = 0; i < count2; i++)
                    {
                        var structure = ReadKey(reader, keyScratch);
                        var anchor = new VoxelAddress(new ChunkCoord(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()), reader.ReadInt32());
                        // Only 0 and 1 are accepted, matching the single byte WriteEncoded writes
                        // for Grounded.
                        byte marker = reader.ReadByte(); if (marker > 1) throw new InvalidDataException("Invalid structure placement ground marker.");
                        placements.Add(new StructurePlacementSaveState(structure, anchor, marker == 1));
                    }
                    dimensions.Add(new StructurePlacementDimensionSaveState(dimension, placements));
                }
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing structure placement bytes.");
                // chunkEdge is not checked here. The checkpoint constructor validates anchors
                // against a grid of that edge, and its ArgumentException is reported as invalid
                // data.
                return new StructurePlacementCheckpoint(chunkEdge, dimensions);
            }
            catch (EndOfStreamException e) { throw new InvalidDataException("Truncated structure placement payload.", e); }
            catch (ArgumentException e) { throw new InvalidDataException("Invalid structure placement data.", e); }
            catch (FormatException e) { throw new InvalidDataException("Invalid structure placement key.", e); }
        }

        private static void WriteKey(BinaryWriter writer, string value, byte[] scratch1024)
        {
            // UTF-8 never produces fewer bytes than there are UTF-16 chars, so a string longer
            // than 1024 chars must exceed the byte limit and is refused before the bytes are
            // counted.
            if (string.IsNullOrEmpty(value) || value.Length > MaximumKeyBytes) throw new InvalidDataException("Invalid structure placement key size.");
            int byteCount = Utf8.GetByteCount(value);
            // The byte count, not the char count, is checked against the scratch size, so GetBytes
            // below cannot overrun the 1024-byte buffer.
            if (byteCount <= 0 || byteCount > MaximumKeyBytes) throw new InvalidDataException("Invalid structure placement key size.");
            Utf8.GetBytes(value, 0, value.Length, scratch1024, 0);
            writer.Write(byteCount);
            writer.Write(scratch1024, 0, byteCount);
        }

        private static ContentKey ReadKey(BinaryReader reader, byte[] scratch1024)
        {
            int length = reader.ReadInt32();
            // Zero is rejected to match WriteKey, which refuses empty keys.
            if (length <= 0 || length > MaximumKeyBytes) throw new InvalidDataException("Invalid structure placement key size.");
            int filled = 0;
            while (filled < length)
            {
                // Read may return fewer bytes than requested, so the loop continues until the key
                // is complete. A zero return means the body ended early, and DecodeRange reports
                // that as truncation.
                int count = reader.Read(scratch1024, filled, length - filled);
                if (count == 0) throw new EndOfStreamException();
                filled += count;
            }
            return ContentKey.Parse(Utf8.GetString(scratch1024, 0, length));
        }
    }
}
