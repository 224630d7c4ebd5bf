/*
 * Holds the local state of parked, non-active dimensions and serializes it into a checksummed
 * binary payload. The constructor validates the whole set: at most 16 unique dimensions, no entity
 * ID parked twice across attachments, drops and templates, and one shared chunk edge. It then
 * sorts by dimension key so encoding does not depend on input order. AfterTravel rebuilds the set
 * when one dimension is left and another entered, and ValidateJoins checks it against the actors
 * and active sections saved alongside it. Decoding rebuilds through the same constructor, so a
 * decoded checkpoint passes the same checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence
{
    public sealed class WorldParkedDimensionCheckpoint
    {
        /// <summary>
        /// Enforced both by the constructor and by the decoder's count check.
        /// </summary>
        public const int MaximumDimensions = 16;
        public WorldParkedDimensionCheckpoint(IEnumerable<WorldDimensionLocalState> dimensions)
        {
            if (dimensions == null) throw new ArgumentNullException(nameof(dimensions));
            // names rejects a repeated dimension key. entities gathers IDs across all dimensions,
            // so a clash between two different dimensions is caught too. edge starts at 0, meaning
            // no section seen yet.
            var values = new List<WorldDimensionLocalState>();
            var names = new HashSet<ContentKey>();
            var entities = new HashSet<EntityId>();
            int edge = 0;
            foreach (var value in dimensions)
            {
                // The size check runs before adding, so the seventeenth entry throws. A null entry
                // or a repeated key throws the same ArgumentException.
                if (values.Count == MaximumDimensions || value == null || !names.Add(value.Dimension))
                    throw new ArgumentException("Invalid, duplicate or excessive parked dimensions.", nameof(dimensions));
                // Only attachments, drops and templates feed the grid check and the entity set;
                // projectile sections take part in neither.
                if (value.Attachments != null)
                {
                    JoinEdge(ref edge, value.Attachments.ChunkEdge);
                    foreach (var value2 in value.Attachments.Objects) AddUnique(entities, value2.Id);
                }
                if (value.Drops != null)
                {
                    JoinEdge(ref edge, value.Drops.ChunkEdge);
                    foreach (var drop in value.Drops.Items) AddUnique(entities, drop.Entity);
                }
                if (value.Templates != null)
                {
                    JoinEdge(ref edge, value.Templates.ChunkEdge);
                    foreach (var template in value.Templates.Receipts) AddUnique(entities, template.Id);
                }
                values.Add(value);
            }
            // An ordinal sort on the key text gives a fixed order whatever order the caller
            // passed, so equal sets encode to equal bytes.
            values.Sort((a, b) => StringComparer.Ordinal.Compare(a.Dimension.Value, b.Dimension.Value));
            Dimensions = new ReadOnlyCollection<WorldDimensionLocalState>(values);
            // Built from the HashSet, so its order follows the set's enumeration, not the
            // dimension order.
            EntityIds = new ReadOnlyCollection<EntityId>(new List<EntityId>(entities));
            // Stays 0 when no dimension has attachments, drops or templates, and RequireEdge then
            // accepts any active grid.
            ChunkEdge = edge;
        }
        public IReadOnlyList<WorldDimensionLocalState> Dimensions { get; }
        public IReadOnlyList<EntityId> EntityIds { get; }
        public int ChunkEdge { get; }
        /// <summary>
        /// Linear scan over at most 16 entries.
        /// </summary>
        public bool TryGet(ContentKey dimension, out WorldDimensionLocalState state)
        {
            for (int i = 0; i < Dimensions.Count; i++)
                if (Dimensions[i].Dimension == dimension) { state = Dimensions[i]; return true; }
            state = null;
            return false;
        }
        /// <summary>
        /// Builds the parked set after travel: the left dimension's new state is parked and any
        /// older copy of it dropped, and the entered dimension is removed because it becomes
        /// active. For example, parked {A, B, C}, leaving A as A' and entering B gives {A', C}. A
        /// null before yields only the left dimension, and the constructor re-sorts and
        /// revalidates.
        /// </summary>
        internal static WorldParkedDimensionCheckpoint AfterTravel(
            WorldParkedDimensionCheckpoint before, WorldDimensionLocalState left, ContentKey entered)
        {
            var values = new List<WorldDimensionLocalState> { left };
            if (before != null)
                foreach (var value in before.Dimensions)
                    if (value.Dimension != left.Dimension && value.Dimension != entered) values.Add(value);
            return new WorldParkedDimensionCheckpoint(values);
        }
        internal void ValidateJoins(HashSet<EntityId> actors, SurfaceAttachmentCheckpoint attachments,
            DroppedItemCheckpoint drops, VoxelTemplateCheckpoint templates)
        {
            // Parked IDs must not reappear among saved actors or in the active attachment, drop
            // and template sections, so no entity is both parked and active.
            var parked = new HashSet<EntityId>(EntityIds);
            foreach (var actor in actors) if (parked.Contains(actor))
                throw new ArgumentException("A parked entity collides with a saved actor.");
            if (attachments != null)
            {
                // Each active section must use the parked grid, unless ChunkEdge is 0 because no
                // parked section carried one.
                RequireEdge(attachments.ChunkEdge);
                foreach (var value in attachments.Objects)
                    if (parked.Contains(value.Id)) throw new ArgumentException("An attachment is both active and parked.");
            }
            if (drops != null)
            {
                RequireEdge(drops.ChunkEdge);
                foreach (var value in drops.Items)
                    if (parked.Contains(value.Entity)) throw new ArgumentException("A drop is both active and parked.");
            }
            if (templates != null)
            {
                RequireEdge(templates.ChunkEdge);
                foreach (var value in templates.Receipts)
                    if (parked.Contains(value.Id)) throw new ArgumentException("A template is both active and parked.");
            }
            // The reverse direction: owners referenced by parked projectile uses and by attachment
            // and template sequence keys must be saved actors, even though their dimension is
            // inactive.
            foreach (var dimension in Dimensions)
            {
                if (dimension.Projectiles != null)
                    foreach (var use in dimension.Projectiles.Uses)
                        if (!actors.Contains(use.Owner)) throw new ArgumentException("A parked projectile owner is absent from saved actors.");
                if (dimension.Attachments != null)
                    foreach (var value in dimension.Attachments.Sequences.Keys)
                        if (!actors.Contains(value)) throw new ArgumentException("A parked attachment owner is absent from saved actors.");
                if (dimension.Templates != null)
                    foreach (var value in dimension.Templates.Sequences.Keys)
                        if (!actors.Contains(value)) throw new ArgumentException("A parked template owner is absent from saved actors.");
            }
        }
        private void RequireEdge(int edge)
        {
            if (ChunkEdge != 0 && ChunkEdge != edge) throw new ArgumentException("Parked and active sections use different grids.");
        }
        /// <summary>
        /// Adopts the first edge and requires every later one to equal it. For example, 32 then 32
        /// passes, while 32 then 16 throws, as does 0 after a nonzero edge.
        /// </summary>
        private static void JoinEdge(ref int edge, int next)
        {
            if (edge != 0 && edge != next) throw new ArgumentException("Parked sections use different grids.");
            edge = next;
        }
        /// <summary>
        /// One set spans all dimensions in a constructor call, so the same ID parked in two
        /// dimensions is rejected.
        /// </summary>
        private static void AddUnique(HashSet<EntityId> ids, EntityId id)
        {
            if (!ids.Add(id)) throw new ArgumentException("An entity is parked more than once.");
        }
    }
    /// <summary>
    /// Layout, little-endian through BinaryWriter: a uint32 magic, a ushort SchemaVersion and an
    /// int32 dimension count. Each dimension follows as an int32 key length, the UTF-8 key and four
    /// length-prefixed sections (projectiles, attachments, drops, templates). A 32-byte hash of
    /// everything before it ends the payload.
    /// </summary>
    public static class WorldParkedDimensionCheckpointCodec
    {
        const uint Magic = 0x4B524150;
        public const ushort SchemaVersion = 1;
        public const int MaximumPayloadBytes = 16777216;
        const int MaximumKeyBytes = 1024, HashLength = 32;
        /// <summary>
        /// No BOM, and invalid bytes throw, so a bad key fails decoding instead of being silently
        /// replaced.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        public static byte[] Encode(WorldParkedDimensionCheckpoint checkpoint)
        {
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Utf8, true))
            {
                writer.Write(Magic); writer.Write(SchemaVersion); writer.Write(checkpoint.Dimensions.Count);
                foreach (var value in checkpoint.Dimensions)
                {
                    var key = Utf8.GetBytes(value.Dimension.Value);
                    // Uses the same key size limits as the decoder, and an empty key is refused
                    // here as well.
                    if (key.Length == 0 || key.Length > MaximumKeyBytes) throw new InvalidDataException("Invalid parked dimension key size.");
                    writer.Write(key.Length); writer.Write(key);
                    WritePart(writer, value.Projectiles == null ? null : TimedProjectileCheckpointCodec.Encode(value.Projectiles));
                    WritePart(writer, value.Attachments == null ? null : SurfaceAttachmentCheckpointCodec.Encode(value.Attachments));
                    WritePart(writer, value.Drops == null ? null : DroppedItemCheckpointCodec.Encode(value.Drops));
                    WritePart(writer, value.Templates == null ? null : VoxelTemplateCheckpointCodec.Encode(value.Templates));
                }
                writer.Flush();
                // Checked before the hash is appended, so the body plus 32 hash bytes never
                // exceeds MaximumPayloadBytes, the same cap DecodeRange applies to count.
                if (stream.Length > MaximumPayloadBytes - HashLength)
                    throw new InvalidDataException("Parked dimension payload too large.");
                byte[] bytes = stream.ToArray();
                // The hash covers the body snapshot taken just above and is written to the same
                // stream, so the final array is the body followed by the hash.
                writer.Write(Hash256.Compute(bytes).ToByteArray()); writer.Flush();
                return stream.ToArray();
            }
        }
        public static WorldParkedDimensionCheckpoint Decode(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            return DecodeRange(payload, 0, payload.Length);
        }
        internal static WorldParkedDimensionCheckpoint DecodeRange(byte[] payload, int offset, int count)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (offset < 0 || offset > payload.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            // Written as offset > Length - count so the check cannot overflow when offset plus
            // count exceeds the int range.
            if (count < 0 || offset > payload.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
            // 42 bytes is the smallest payload: 4 magic, 2 version, 4 count and the 32-byte hash,
            // which is an empty checkpoint.
            if (count < 4 + 2 + 4 + HashLength || count > MaximumPayloadBytes)
                throw new InvalidDataException("Invalid parked dimension payload size.");
            int body = count - HashLength;
            var bytes = new byte[body];
            Buffer.BlockCopy(payload, offset, bytes, 0, body);
            // The checksum is verified over the body copy before any field is parsed, so corrupt
            // input fails here rather than partway through section decoding.
            if (Hash256.Compute(bytes) != Hash256.FromBytes(payload, offset + body))
                throw new InvalidDataException("Parked dimension checksum mismatch.");
            // Every parsing failure leaves as InvalidDataException. Truncation, argument errors
            // (including constructor rejections and invalid UTF-8) and key format errors each get
            // their own message.
            try
            {
                using (var stream = new MemoryStream(bytes, false))
                using (var reader = new BinaryReader(stream, Utf8, true))
                {
                    if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != SchemaVersion)
                        throw new InvalidDataException("Unsupported parked dimension header.");
                    int count2 = reader.ReadInt32();
                    if (count2 < 0 || count2 > WorldParkedDimensionCheckpoint.MaximumDimensions)
                        throw new InvalidDataException("Invalid parked dimension count.");
                    var values = new List<WorldDimensionLocalState>(count2);
                    for (int i = 0; i < count2; i++)
                    {
                        int key = reader.ReadInt32();
                        if (key <= 0 || key > MaximumKeyBytes) throw new InvalidDataException("Invalid parked dimension key size.");
                        var dimension = ContentKey.Parse(Utf8.GetString(ReadExactly(reader, key)));
                        // Each section has its own byte cap: 2097152 for projectiles and
                        // attachments, 8388608 for drops and 4194304 for templates. A zero length
                        // means the section is absent.
                        byte[] projectiles = ReadPart(reader, 2097152), attachments = ReadPart(reader, 2097152),
                            drops = ReadPart(reader, 8388608), templates = ReadPart(reader, 4194304);
                        values.Add(new WorldDimensionLocalState(dimension,
                            projectiles == null ? null : TimedProjectileCheckpointCodec.Decode(projectiles),
                            attachments == null ? null : SurfaceAttachmentCheckpointCodec.Decode(attachments),
                            drops == null ? null : DroppedItemCheckpointCodec.Decode(drops),
                            templates == null ? null : VoxelTemplateCheckpointCodec.Decode(templates)));
                    }
                    // Bytes left after the last dimension are rejected, so the declared count must
                    // consume the whole body exactly.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Trailing parked dimension bytes.");
                    // Rebuilding through the public constructor reapplies the duplicate, entity
                    // and grid checks. Its ArgumentException is mapped to InvalidDataException
                    // below.
                    return new WorldParkedDimensionCheckpoint(values);
                }
            }
            catch (EndOfStreamException ex) { throw new InvalidDataException("Truncated parked dimension payload.", ex); }
            catch (ArgumentException ex) { throw new InvalidDataException("Invalid parked dimension data.", ex); }
            catch (FormatException ex) { throw new InvalidDataException("Invalid parked dimension key.", ex); }
        }
        private static void WritePart(BinaryWriter writer, byte[] part)
        {
            // A zero length stands for a null section, so an absent section costs four bytes.
            writer.Write(part == null ? 0 : part.Length);
            if (part != null) writer.Write(part);
        }
        private static byte[] ReadPart(BinaryReader reader, int maximum)
        {
            int length = reader.ReadInt32();
            if (length == 0) return null;
            // Negative lengths and lengths over the section cap are rejected before any bytes are
            // read.
            if (length < 0 || length > maximum) throw new InvalidDataException("Invalid parked section size.");
            return ReadExactly(reader, length);
        }
        private static byte[] ReadExactly(BinaryReader reader, int length)
        {
            // ReadBytes returns a shorter array at the end of the stream rather than throwing, so
            // this length check turns truncation into EndOfStreamException.
            var value = reader.ReadBytes(length);
            if (value.Length != length) throw new EndOfStreamException();
            return value;
        }
    }
    /// <summary>
    /// An IOException that also carries a WorldSaveError code, so handlers catching IOException
    /// still receive it.
    /// </summary>
    public sealed class WorldSaveException:IOException
    {
        public WorldSaveException(WorldSaveError code,string message,Exception innerException=null):base(message,innerException)
        { Code=code; }
        public WorldSaveError Code{get;}
    }
}
