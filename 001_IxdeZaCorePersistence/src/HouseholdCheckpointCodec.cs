/*
 * Encodes a household checkpoint as a header, an optional respawn anchor and an optional
 * workstation container checkpoint, embedded as a length-prefixed byte block and closed by a
 * SHA-256 of everything before it. Decoding checks size and hash, and parses the anchor only when
 * its marker is 1. It hands the container bytes to WorkstationCheckpointCodec, which applies its
 * own checks. A null container set round-trips as length 0, and all malformed input ends as
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Binary household checkpoint. Layout (little-endian): magic, schema, grid edge; a respawn
    /// marker and, when 1, the dimension key, the anchor address and the anchor voxel key; the
    /// container payload length (0 for none) and the workstation checkpoint bytes. A trailing
    /// SHA-256 covers every preceding byte.
    /// </summary>
    public static class HouseholdCheckpointCodec
    {
        private const uint Magic = 0x4448_5348; // HSHD
        public const ushort SchemaVersion = 1;
        /// <summary>
        /// The container section may use the whole workstation limit; 4 KiB more covers the
        /// header, the respawn anchor and the hash.
        /// </summary>
        public const int MaximumPayloadBytes = WorkstationCheckpointCodec.MaximumPayloadBytes + 4096;
        private const int MaximumKeyBytes = 1024, HashLength = 32;
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        public static byte[] Encode(HouseholdCheckpoint checkpoint)
        {
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Utf8, true))
            {
                writer.Write(Magic);
                writer.Write(SchemaVersion);
                writer.Write(checkpoint.ChunkEdge);
                RespawnAnchorSaveState respawn = checkpoint.Respawn;
                // The marker lets the decoder tell an absent anchor from a present one. Only an
                // anchor reporting IsValid is written, and without one the decoder yields the
                // default value.
                writer.Write((byte)(respawn.IsValid ? 1 : 0));
                if (respawn.IsValid)
                {
                    WriteKey(writer, respawn.Dimension.Value);
                    writer.Write(respawn.Anchor.Chunk.X);
                    writer.Write(respawn.Anchor.Chunk.Y);
                    writer.Write(respawn.Anchor.Chunk.Z);
                    writer.Write(respawn.Anchor.LocalIndex);
                    WriteKey(writer, respawn.AnchorVoxel.Value);
                }
                // The nested encoding is a complete workstation payload with its own checksum, so
                // it is stored opaque behind its length.
                byte[] containers = checkpoint.Containers == null ? null : WorkstationCheckpointCodec.Encode(checkpoint.Containers);
                writer.Write(containers == null ? 0 : containers.Length);
                if (containers != null) writer.Write(containers);
                writer.Flush();
                // The limit is checked before hashing and leaves room for the 32-byte hash, so an
                // encoded household never exceeds what DecodeRange accepts.
                if (stream.Length > MaximumPayloadBytes - HashLength)
                    throw new InvalidDataException("Household payload too large.");
                // ToArray after the flush captures the full body, and the hash written next covers
                // exactly those bytes.
                byte[] body = stream.ToArray();
                writer.Write(Hash256.Compute(body).ToByteArray());
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static HouseholdCheckpoint Decode(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            return DecodeRange(payload, 0, payload.Length);
        }

        internal static HouseholdCheckpoint DecodeRange(byte[] payload, int offset, int count)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (offset < 0 || offset > payload.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            if (count < 0 || offset > payload.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
            // The smallest payload: 4 magic + 2 schema + 4 edge + 1 marker + 4 container length,
            // plus the hash.
            if (count < 4 + 2 + 4 + 1 + 4 + HashLength || count > MaximumPayloadBytes)
                throw new InvalidDataException("Invalid household payload size.");
            int body = count - HashLength;
            if (Hash256.Compute(payload, offset, body) != Hash256.FromBytes(payload, offset + body))
                throw new InvalidDataException("Household checksum mismatch.");
            try
            {
                using (var stream = new MemoryStream(payload, offset, body, false))
                using (var reader = new BinaryReader(stream, Utf8, true))
                {
                    if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != SchemaVersion)
                        throw new InvalidDataException("Unsupported household header.");
                    int edge = reader.ReadInt32();
                    byte marker = reader.ReadByte();
                    // Marker values other than 0 and 1 are refused rather than read as present.
                    if (marker > 1) throw new InvalidDataException("Household respawn marker must be 0 or 1.");
                    RespawnAnchorSaveState respawn = default;
                    if (marker == 1)
                    {
                        ContentKey dimension = ContentKey.Parse(ReadKey(reader));
                        var anchor = new VoxelAddress(new ChunkCoord(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()), reader.ReadInt32());
                        respawn = new RespawnAnchorSaveState(dimension, anchor, ContentKey.Parse(ReadKey(reader)));
                    }
                    int length = reader.ReadInt32();
                    // The length is checked against the bytes left in the body before ReadBytes,
                    // so a false length cannot read past the body. For example, with 100 bytes
                    // left, a length of 200 fails here.
                    if (length < 0 || length > WorkstationCheckpointCodec.MaximumPayloadBytes || length > stream.Length - stream.Position)
                        throw new InvalidDataException("Invalid household container size.");
                    WorkstationCheckpoint containers = null;
                    // A length of 0 means no containers, mirroring the encoder's null case.
                    if (length > 0)
                    {
                        containers = WorkstationCheckpointCodec.Decode(reader.ReadBytes(length));
                    }
                    // Everything after the container block must have been consumed, so the marker,
                    // anchor and container length together must account for the body exactly.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Trailing household bytes.");
                    return new HouseholdCheckpoint(edge, containers, respawn);
                }
            }
            catch (EndOfStreamException ex) { throw new InvalidDataException("Truncated household payload.", ex); }
            catch (ArgumentException ex) { throw new InvalidDataException("Invalid household data.", ex); }
            catch (FormatException ex) { throw new InvalidDataException("Invalid household key.", ex); }
        }

        private static void WriteKey(BinaryWriter writer, string key)
        {
            byte[] bytes = Utf8.GetBytes(key);
            // Empty keys and keys over 1024 UTF-8 bytes are refused. Text that cannot be encoded
            // as strict UTF-8 already throws from GetBytes.
            if (bytes.Length == 0 || bytes.Length > MaximumKeyBytes) throw new InvalidDataException("Invalid household key size.");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadKey(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length <= 0 || length > MaximumKeyBytes) throw new InvalidDataException("Invalid household key size.");
            byte[] bytes = reader.ReadBytes(length);
            // A key cut short by the end of the body becomes EndOfStreamException and is reported
            // as truncation.
            if (bytes.Length != length) throw new EndOfStreamException();
            return Utf8.GetString(bytes);
        }
    }
}
