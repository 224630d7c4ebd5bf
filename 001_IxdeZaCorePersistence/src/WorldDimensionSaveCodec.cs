/*
 * Packs the save images of several dimensions of one root world into a single checksummed archive,
 * along with the shared actor, its active pose and an optional return pose. WorldDimensionSnapshot
 * encodes its world image once through WorldSaveCodec and keeps those bytes.
 * WorldDimensionSaveImage checks a set of snapshots (same root world, distinct keys, same frozen
 * content identity, size limits) and sorts them by key. Encode writes the header and each
 * snapshot's stored bytes, then SaveGenerationCodec appends a SHA-256 trailer. DecodeRange
 * verifies that trailer, parses the header and decodes each nested bundle straight from the
 * caller's buffer, turning stream and argument errors into WorldSaveException.
 * ValidateRestoreContract checks a decoded image against the expected owner and content before a
 * restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence
{
    /// <summary>First-class dimension image carrier for one root world.</summary>
    public static class WorldDimensionSaveCodec
    {
        public const ushort CurrentSchemaVersion = 1;
        public const int MaximumDimensions = 64;
        public const int MaximumDimensionBytes = 64 * 1024 * 1024;
        /// <summary>
        /// The limit counts the trailer too: Encode rejects a body larger than MaximumArchiveBytes
        /// minus HashBytes.
        /// </summary>
        public const int MaximumArchiveBytes = 256 * 1024 * 1024;

        /// <summary>
        /// Four ASCII letters packed low byte first; BinaryWriter writes a uint little-endian, so
        /// the file starts with 'W', 'N', 'M', 'D'.
        /// </summary>
        const uint Magic = (uint)'W' | ((uint)'N' << 8) | ((uint)'M' << 16) | ((uint)'D' << 24);
        const int HashBytes = 32;
        /// <summary>
        /// Cap on a dimension key's UTF-8 byte length, enforced by both WriteKey and ReadKey.
        /// </summary>
        const int MaximumKeyBytes = 256;

        public static byte[] Encode(WorldDimensionSaveImage image)
        {
            if (image == null) throw new ArgumentNullException("image");

            var guidBuffer = new byte[16];
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory, Utf8, true))
            {
                // Body order: uint magic, ushort schema, 16-byte GUID, ulong actor, active point,
                // a 0/1 marker with an optional return point, int dimension count, then a key, int
                // length and bytes per dimension.
                writer.Write(Magic);
                writer.Write(CurrentSchemaVersion);
                SaveGenerationCodec.WriteGuid(writer, image.WorldId.Value, guidBuffer);
                writer.Write(image.Actor.Value);
                WritePoint(writer, image.ActivePoint);
                writer.Write(image.ReturnPoint.HasValue ? (byte)1 : (byte)0);
                if (image.ReturnPoint.HasValue) WritePoint(writer, image.ReturnPoint.Value);
                writer.Write(image.Dimensions.Count);
                foreach (WorldDimensionSnapshot snapshot in image.Dimensions)
                {
                    WriteKey(writer, snapshot.Dimension);
                    // Writes the bytes each snapshot encoded at construction, so no world image is
                    // encoded again here.
                    writer.Write(snapshot.WorldBytes.Length);
                    writer.Write(snapshot.WorldBytes);
                }
                writer.Flush();
                // Checking the body against the limit minus HashBytes keeps body plus trailer
                // within MaximumArchiveBytes.
                if (memory.Length > MaximumArchiveBytes - HashBytes)
                    throw new WorldSaveException(WorldSaveError.LimitExceeded, "Dimension archive exceeds its limit.");
                // SaveGenerationCodec appends the 32-byte trailer to the body stream, and
                // DecodeRange later checks this trailer.
                return SaveGenerationCodec.FinalizeBodyWithSha256Trailer(memory);
            }
        }

        public static WorldDimensionSaveImage Decode(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            return DecodeRange(bytes, 0, bytes.Length);
        }

        internal static WorldDimensionSaveImage DecodeRange(
            byte[] bytes,
            int offset,
            int count,
            SHA256Managed reusableHasher = null)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            if (offset < 0 || offset > bytes.Length) throw new ArgumentOutOfRangeException("offset");
            // Comparing offset with bytes.Length - count avoids the overflow that offset + count
            // could hit.
            if (count < 0 || offset > bytes.Length - count) throw new ArgumentOutOfRangeException("count");
            if (count > MaximumArchiveBytes) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Dimension archive exceeds its limit.");
            // Smallest possible prefix: 4 magic + 2 schema + 16 GUID + 8 actor + 32 trailer = 62
            // bytes; shortfalls in later fields surface as EndOfStreamException and are wrapped
            // below.
            if (count < 4 + 2 + HashBytes + 16 + 8)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Dimension archive is truncated.");

            int bodyCount = count - HashBytes;
            // The optional hasher is passed on to every nested WorldSaveCodec.DecodeRange call, so
            // one instance can serve the whole archive.
            Hash256 digest = SaveGenerationCodec.ComputeRangeHash(bytes, offset, bodyCount, reusableHasher);
            // The checksum is verified over the body before any field is parsed.
            if (digest != Hash256.FromBytes(bytes, offset + bodyCount))
                throw new WorldSaveException(WorldSaveError.ChecksumMismatch, "Dimension archive checksum mismatch.");

            try
            {
                var guidBuffer = new byte[16];
                using (var memory = new MemoryStream(bytes, offset, bodyCount, false))
                using (var reader = new BinaryReader(memory, Utf8, true))
                {
                    if (reader.ReadUInt32() != Magic) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Dimension archive magic mismatch.");
                    if (reader.ReadUInt16() != CurrentSchemaVersion) throw new WorldSaveException(WorldSaveError.UnsupportedSchema, "Unsupported dimension archive schema.");
                    Guid rawWorld;
                    if (!SaveGenerationCodec.TryReadGuid(reader, guidBuffer, out rawWorld))
                        throw new WorldSaveException(WorldSaveError.InvalidFormat, "Dimension archive is truncated.");
                    WorldId worldId = new WorldId(rawWorld);
                    EntityId actor = new EntityId(reader.ReadUInt64());
                    WorldDimensionPoint active = ReadPoint(reader);
                    byte markerValue = reader.ReadByte();
                    // The marker must be exactly 0 or 1; any other value means the stream is
                    // corrupt.
                    if (markerValue > 1) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Invalid return marker.");
                    WorldDimensionPoint? returnPoint = markerValue == 1 ? ReadPoint(reader) : (WorldDimensionPoint?)null;
                    int count0 = reader.ReadInt32();
                    // The count must be 1 to 64, the same range the WorldDimensionSaveImage
                    // constructor requires.
                    if (count0 <= 0 || count0 > MaximumDimensions)
                        throw new WorldSaveException(WorldSaveError.LimitExceeded, "Invalid dimension count.");
                    var snapshots = new List<WorldDimensionSnapshot>(count0);
                    for (int i = 0; i < count0; i++)
                    {
                        ContentKey dimension = ReadKey(reader);
                        int length = reader.ReadInt32();
                        // The stream covers only the body, so memory.Length equals bodyCount and
                        // the bundle length is bounded by the bytes still unread.
                        if (length <= 0 || length > MaximumDimensionBytes || length > memory.Length - memory.Position)
                            throw new WorldSaveException(WorldSaveError.LimitExceeded, "Invalid dimension bundle length.");
                        // Position on this sub-range stream counts from offset, so offset +
                        // relative is the bundle's index in the shared buffer. The stream then
                        // skips the bundle, and WorldSaveCodec decodes it in place without
                        // copying.
                        int relative = checked((int)memory.Position);
                        memory.Position += length;
                        WorldSaveImage world = WorldSaveCodec.DecodeRange(bytes, offset + relative, length, reusableHasher);
                        // The snapshot constructor encodes the decoded world again and applies its
                        // own generation-aware and size checks.
                        snapshots.Add(new WorldDimensionSnapshot(dimension, world));
                    }
                    if (memory.Position != memory.Length)
                        throw new WorldSaveException(WorldSaveError.InvalidFormat, "Dimension archive contains trailing bytes.");
                    // The constructor re-validates and sorts; its ArgumentExceptions become
                    // InvalidFormat below, and its WorldSaveExceptions pass through unchanged.
                    return new WorldDimensionSaveImage(
                        worldId,
                        actor,
                        active,
                        returnPoint,
                        snapshots);
                }
            }
            catch (WorldSaveException) { throw; }
            catch (Exception exception) when (exception is EndOfStreamException || exception is IOException || exception is ArgumentException)
            {
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Invalid dimension archive.", exception);
            }
        }

        static void WritePoint(BinaryWriter writer, WorldDimensionPoint point)
        {
            // A point is its key, then X, Y and Z, then yaw, all written as doubles.
            WriteKey(writer, point.Dimension);
            writer.Write(point.Position.X);
            writer.Write(point.Position.Y);
            writer.Write(point.Position.Z);
            writer.Write(point.Yaw);
        }

        static WorldDimensionPoint ReadPoint(BinaryReader reader)
        {
            // C# evaluates arguments left to right, so the reads happen in the same order
            // WritePoint wrote them.
            return new WorldDimensionPoint(
                ReadKey(reader),
                new AbilityVector(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()),
                reader.ReadDouble());
        }

        static void WriteKey(BinaryWriter writer, ContentKey key)
        {
            byte[] bytes = Utf8.GetBytes(key.Value);
            // Empty keys and keys over 256 bytes are rejected when writing, so ReadKey's checks
            // match anything Encode could produce.
            if (bytes.Length == 0 || bytes.Length > MaximumKeyBytes)
                throw new WorldSaveException(WorldSaveError.LimitExceeded, "Dimension key exceeds its limit.");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        static ContentKey ReadKey(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // The length is checked against the bytes left in the stream before any are read.
            if (length <= 0 || length > MaximumKeyBytes || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new WorldSaveException(WorldSaveError.LimitExceeded, "Invalid dimension key length.");
            return ContentKey.Parse(Utf8.GetString(reader.ReadBytes(length)));
        }

        /// <summary>
        /// No BOM, and invalid bytes throw rather than being replaced; decode errors are
        /// ArgumentExceptions, which DecodeRange wraps.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    }

    /// <summary>Stable non-network content identity and finite pose for a dimension.</summary>
    public readonly struct WorldDimensionPoint
    {
        /// <summary>
        /// The constructor rejects an invalid key and any NaN or infinite coordinate or yaw.
        /// </summary>
        public WorldDimensionPoint(ContentKey dimension, AbilityVector position, double yaw)
        {
            if (!dimension.IsValid) throw new ArgumentException("Stable dimension key required.", "dimension");
            if (!position.IsFinite || double.IsNaN(yaw) || double.IsInfinity(yaw))
                throw new ArgumentException("Dimension pose must be finite.");
            Dimension = dimension;
            Position = position;
            Yaw = yaw;
        }
        public ContentKey Dimension { get; }
        public AbilityVector Position { get; }
        public double Yaw { get; }
        /// <summary>
        /// Repeats the constructor's checks, which matters for a default value that never ran the
        /// constructor.
        /// </summary>
        public bool IsValid => Dimension.IsValid && Position.IsFinite && !double.IsNaN(Yaw) && !double.IsInfinity(Yaw);
    }

    /// <summary>
    /// One verified, encoded world image for a single dimension.
    /// </summary>
    public sealed class WorldDimensionSnapshot
    {
        readonly byte[] _worldBytes;

        /// <summary>
        /// Validates the world image and encodes it exactly once; every later use reads the stored
        /// bytes.
        /// </summary>
        public WorldDimensionSnapshot(ContentKey dimension, WorldSaveImage world)
        {
            if (!dimension.IsValid) throw new ArgumentException("Stable dimension key required.", "dimension");
            if (world == null) throw new ArgumentNullException("world");
            if (!world.HasGenerationProvenance || !WorldSaveHeader.IsGenerationAwareSchema(world.Header.SchemaVersion))
                throw new ArgumentException("Each dimension requires generation-aware state.", "world");
            // The chunk payload total is summed in a long to avoid int overflow, and is checked
            // before the cost of encoding.
            long payload = 0;
            for (int i = 0; i < world.Chunks.Count; i++) payload += world.Chunks[i].PayloadLength;
            if (payload > WorldDimensionSaveCodec.MaximumDimensionBytes)
                throw new WorldSaveException(WorldSaveError.LimitExceeded, "Dimension payload exceeds its limit.");
            _worldBytes = WorldSaveCodec.Encode(world);
            // The encoded bundle is checked against the same limit, since it can exceed the
            // payload sum.
            if (_worldBytes.Length > WorldDimensionSaveCodec.MaximumDimensionBytes)
                throw new WorldSaveException(WorldSaveError.LimitExceeded, "Dimension bundle exceeds its limit.");
            Dimension = dimension;
            Header = world.Header;
            WorldId = world.GenerationProvenance.WorldId;
            GenerationProvenance = world.GenerationProvenance;
            // The hash covers the encoded bundle, not the chunk payloads.
            PayloadHash = Hash256.Compute(_worldBytes);
        }

        public ContentKey Dimension { get; }
        public WorldId WorldId { get; }
        public WorldSaveHeader Header { get; }
        public WorldGenerationProvenance GenerationProvenance { get; }
        public Hash256 PayloadHash { get; }
        /// <summary>
        /// Decodes the stored bytes on every call, so each caller gets its own image.
        /// </summary>
        public WorldSaveImage CopyWorldImage() { return WorldSaveCodec.Decode(_worldBytes); }

        // Aggregate archive encoding may copy already-verified bytes without
        // paying a second ownership copy. The public copy method remains safe.
        internal byte[] WorldBytes { get { return _worldBytes; } }
    }

    /// <summary>Verified, immutable archive that can hydrate one authored world's dimensions.</summary>
    public sealed class WorldDimensionSaveImage
    {
        /// <summary>
        /// Copies, validates and sorts the snapshots; DecodeRange runs every archive it reads
        /// through this constructor.
        /// </summary>
        public WorldDimensionSaveImage(
            WorldId worldId,
            EntityId actor,
            WorldDimensionPoint activePoint,
            WorldDimensionPoint? returnPoint,
            IEnumerable<WorldDimensionSnapshot> dimensions)
        {
            if (!worldId.IsValid) throw new ArgumentException("Root world identity required.", "worldId");
            if (!actor.IsValid) throw new ArgumentException("Shared actor identity required.", "actor");
            if (!activePoint.IsValid || (returnPoint.HasValue && !returnPoint.Value.IsValid))
                throw new ArgumentException("Valid dimension poses required.");
            if (dimensions == null) throw new ArgumentNullException("dimensions");
            // Copying into a new list means later changes to the caller's sequence do not affect
            // the image.
            var copied = new List<WorldDimensionSnapshot>();
            foreach (WorldDimensionSnapshot snapshot in dimensions)
            {
                if (snapshot == null) throw new ArgumentException("Null dimension snapshot.", "dimensions");
                // The check comes before Add, so the 65th snapshot throws.
                if (copied.Count == WorldDimensionSaveCodec.MaximumDimensions)
                    throw new WorldSaveException(WorldSaveError.LimitExceeded, "Too many dimensions.");
                copied.Add(snapshot);
            }
            if (copied.Count == 0) throw new ArgumentException("At least one dimension required.", "dimensions");
            // Ordinal sorting by key makes the order, and so the encoded bytes, independent of
            // input order.
            copied.Sort(delegate(WorldDimensionSnapshot left, WorldDimensionSnapshot right)
            {
                return string.CompareOrdinal(left.Dimension.Value, right.Dimension.Value);
            });
            WorldSaveHeader representative = copied[0].Header;
            long total = 0;
            for (int i = 0; i < copied.Count; i++)
            {
                WorldDimensionSnapshot snapshot = copied[i];
                if (snapshot.WorldId != worldId) throw new ArgumentException("Dimension belongs to another root world.");
                // After sorting, duplicate keys sit next to each other, so comparing neighbours
                // finds them.
                if (i > 0 && snapshot.Dimension == copied[i - 1].Dimension) throw new ArgumentException("Duplicate dimension identity.");
                WorldSaveHeader header = snapshot.Header;
                // Each header is compared with the first after sorting, so every dimension must
                // share pack id, version, pack set, mapping and content hashes.
                if (header.GamePackId != representative.GamePackId ||
                    !header.GamePackVersion.Equals(representative.GamePackVersion) ||
                    header.PackSetHash != representative.PackSetHash ||
                    header.MappingHash != representative.MappingHash ||
                    header.ContentHash != representative.ContentHash)
                    throw new ArgumentException("Dimensions must use the same frozen content set.");
                total += snapshot.WorldBytes.Length;
            }
            // Leaves 65536 bytes under the archive limit for everything besides the bundles; for
            // example 64 keys of up to 256 bytes with their length fields take under 17 KiB.
            if (total > WorldDimensionSaveCodec.MaximumArchiveBytes - 65536L)
                throw new WorldSaveException(WorldSaveError.LimitExceeded, "Dimension archive exceeds its limit.");
            // The active pose and any return pose must name a dimension present in the archive.
            if (!ContainsDimension(copied, activePoint.Dimension) ||
                (returnPoint.HasValue && !ContainsDimension(copied, returnPoint.Value.Dimension)))
                throw new ArgumentException("Travel pose references an absent dimension.");
            WorldId = worldId;
            Actor = actor;
            ActivePoint = activePoint;
            ReturnPoint = returnPoint;
            Dimensions = new System.Collections.ObjectModel.ReadOnlyCollection<WorldDimensionSnapshot>(copied);
        }

        static bool ContainsDimension(List<WorldDimensionSnapshot> snapshots, ContentKey dimension)
        {
            for (int i = 0; i < snapshots.Count; i++) if (snapshots[i].Dimension == dimension) return true;
            return false;
        }

        public WorldId WorldId { get; }
        public EntityId Actor { get; }
        public WorldDimensionPoint ActivePoint { get; }
        public WorldDimensionPoint? ReturnPoint { get; }
        public IReadOnlyList<WorldDimensionSnapshot> Dimensions { get; }

        /// <summary>
        /// Checks ownership first, then each dimension in key order; the first incompatible
        /// dimension throws, naming the key and the compatibility error.
        /// </summary>
        public void ValidateRestoreContract(
            WorldId expectedWorldId,
            EntityId expectedActor,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content)
        {
            if (!expectedWorldId.IsValid || !expectedActor.IsValid)
                throw new ArgumentException("Expected world and actor identities must be valid.");
            if (content == null) throw new ArgumentNullException("content");
            if (WorldId != expectedWorldId || Actor != expectedActor)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Dimension archive ownership mismatch.");
            foreach (WorldDimensionSnapshot snapshot in Dimensions)
            {
                WorldSaveCompatibilityError error =
                    WorldSaveCompatibility.ValidateGenerationAware(
                        snapshot.Header,
                        true,
                        snapshot.GenerationProvenance,
                        expectedWorldId,
                        expectedGamePackId,
                        expectedGamePackVersion,
                        expectedPackSetHash,
                        content);
                if (error != WorldSaveCompatibilityError.None)
                    throw new WorldSaveException(
                        WorldSaveError.InvalidFormat,
                        string.Format("Dimension '{0}' restore contract mismatch: {1}.",
                            snapshot.Dimension, error));
            }
        }
    }

    /// <summary>Non-authoritative runtime subsystems paired with one verified world archive.</summary>
    public sealed class WorldDimensionLocalState
    {
        /// <summary>
        /// Every checkpoint is optional, and null means that subsystem has no saved state.
        /// </summary>
        public WorldDimensionLocalState(
            ContentKey dimension,
            TimedProjectileCheckpoint projectiles = null,
            SurfaceAttachmentCheckpoint attachments = null,
            DroppedItemCheckpoint drops = null,
            VoxelTemplateCheckpoint templates = null)
        {
            if (!dimension.IsValid) throw new ArgumentException("Stable dimension key required.", "dimension");
            Dimension = dimension;
            Projectiles = projectiles;
            Attachments = attachments;
            Drops = drops;
            Templates = templates;
        }

        public ContentKey Dimension { get; }
        public TimedProjectileCheckpoint Projectiles { get; }
        public SurfaceAttachmentCheckpoint Attachments { get; }
        public DroppedItemCheckpoint Drops { get; }
        public VoxelTemplateCheckpoint Templates { get; }

        /// <summary>
        /// Takes the four checkpoints from an ability save image as they are, under the given
        /// dimension key.
        /// </summary>
        public static WorldDimensionLocalState FromAbility(ContentKey dimension, AbilitySaveImage ability)
        {
            if (ability == null) throw new ArgumentNullException("ability");
            return new WorldDimensionLocalState(
                dimension,
                ability.Projectiles,
                ability.Attachments,
                ability.Drops,
                ability.Templates);
        }
    }

    /// <summary>
    /// Carries an AllocatorStoreError code alongside the message and optional inner exception.
    /// </summary>
    public sealed class AllocatorStoreException : Exception
    {
        public AllocatorStoreException(AllocatorStoreError error, string message, Exception innerException = null)
            : base(message, innerException) { Error = error; }
        public AllocatorStoreError Error { get; }
    }
}
