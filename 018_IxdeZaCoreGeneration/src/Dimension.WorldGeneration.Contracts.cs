/*
 * Defines the immutable, validated value types that pin down one world-generation run: a
 * provenance (world, template, seed, versions, config hash), an inclusive chunk-space footprint,
 * and a reservation that ties a candidate ID and kind to an anchor inside a footprint. A
 * provenance is built first. Its ResolveTemplate checks the saved template against a frozen
 * content registry, and DeriveCandidateId hashes provenance fields with a kind and anchor to
 * produce the deterministic ID a reservation carries. Each type enforces its invariants in its
 * constructor and reports default-constructed instances as invalid through IsValid.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Generation
{
    /// <summary>
    /// Portable contract names and result types for one logical world-generation algorithm.
    /// It deliberately contains no noise, tile data, Unity runtime objects, or save-file codec.
    /// </summary>
    public readonly struct WorldGenerationProvenance : IEquatable<WorldGenerationProvenance>
    {
        /// <summary>
        /// The constructor rejects any other schema value and IsValid checks it again, so a
        /// default-constructed provenance, with schema 0, always reports invalid.
        /// </summary>
        public const ushort CurrentSchemaVersion = 1;

        /// <summary>The name the world selection uses for the current schema.</summary>
        public const ushort AoiAuthoredVoxelsSchema = CurrentSchemaVersion;

        /// <summary>
        /// Every check throws before any property is assigned, so a constructed instance always
        /// satisfies IsValid. Seed is the only field with no restriction, and zero is accepted.
        /// </summary>
        public WorldGenerationProvenance(
            ushort schemaVersion,
            WorldId worldId,
            ContentKey templateKey,
            Hash256 templateSourceHash,
            ulong seed,
            uint generatorVersion,
            Hash256 configHash)
        {
            if (schemaVersion != CurrentSchemaVersion)
                throw new ArgumentOutOfRangeException(nameof(schemaVersion));
            if (!worldId.IsValid)
                throw new ArgumentException("A valid world instance ID is required.", nameof(worldId));
            if (!templateKey.IsValid)
                throw new ArgumentException("A stable world-generation template key is required.", nameof(templateKey));
            if (templateSourceHash.IsZero)
                throw new ArgumentException("Template source hash must be non-zero.", nameof(templateSourceHash));
            if (generatorVersion == 0)
                throw new ArgumentOutOfRangeException(nameof(generatorVersion));
            if (configHash.IsZero)
                throw new ArgumentException("Generation config hash must be non-zero.", nameof(configHash));

            SchemaVersion = schemaVersion;
            WorldId = worldId;
            TemplateKey = templateKey;
            TemplateSourceHash = templateSourceHash;
            Seed = seed;
            GeneratorVersion = generatorVersion;
            ConfigHash = configHash;
        }

        public ushort SchemaVersion { get; }
        public WorldId WorldId { get; }
        public ContentKey TemplateKey { get; }
        public Hash256 TemplateSourceHash { get; }
        public ulong Seed { get; }
        public uint GeneratorVersion { get; }
        public Hash256 ConfigHash { get; }

        /// <summary>
        /// Repeats the constructor's rules because default(WorldGenerationProvenance) skips the
        /// constructor and holds all-zero fields.
        /// </summary>
        public bool IsValid =>
            SchemaVersion == CurrentSchemaVersion &&
            WorldId.IsValid &&
            TemplateKey.IsValid &&
            !TemplateSourceHash.IsZero &&
            GeneratorVersion != 0 &&
            !ConfigHash.IsZero;

        /// <summary>
        /// Checks run in a fixed order: the key must be present, the content kind must be a
        /// world-generation template, and the declaration's source hash must equal the saved one.
        /// The first failure throws a WorldGenerationContractException with the matching error
        /// code, so callers can tell a missing template from an edited one.
        /// </summary>
        public ContentHandle ResolveTemplate(FrozenContentRegistry content)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));

            if (!content.TryResolve(TemplateKey, out var handle))
            {
                throw new WorldGenerationContractException(
                    WorldGenerationContractError.MissingTemplate,
                    $"World-generation template '{TemplateKey}' is not present in the frozen content set.");
            }

            var declaration = content.GetDeclaration(handle);
            if (declaration.Kind != ContentKind.WorldGenerationTemplate)
            {
                throw new WorldGenerationContractException(
                    WorldGenerationContractError.TemplateKindMismatch,
                    $"Content '{TemplateKey}' is not a world-generation template.");
            }

            // A template whose content changed after the world was generated fails here, even
            // though its key and kind still match.
            if (declaration.SourceHash != TemplateSourceHash)
            {
                throw new WorldGenerationContractException(
                    WorldGenerationContractError.TemplateSourceMismatch,
                    $"World-generation template '{TemplateKey}' source hash does not match the saved provenance.");
            }

            return handle;
        }

        /// <summary>
        /// Compares all seven fields, including Seed and WorldId, so two worlds that share a
        /// template and config are still distinct.
        /// </summary>
        public bool Equals(WorldGenerationProvenance other) =>
            SchemaVersion == other.SchemaVersion &&
            WorldId == other.WorldId &&
            TemplateKey == other.TemplateKey &&
            TemplateSourceHash == other.TemplateSourceHash &&
            Seed == other.Seed &&
            GeneratorVersion == other.GeneratorVersion &&
            ConfigHash == other.ConfigHash;

        public override bool Equals(object obj) =>
            obj is WorldGenerationProvenance other && Equals(other);

        /// <summary>
        /// Folds the same seven fields Equals compares, in declaration order, by multiplying by 397
        /// and XOR-ing, so equal values always get equal hashes.
        /// </summary>
        public override int GetHashCode() =>
            (((((SchemaVersion.GetHashCode() * 397 ^ WorldId.GetHashCode()) * 397
                ^ TemplateKey.GetHashCode()) * 397
                ^ TemplateSourceHash.GetHashCode()) * 397
                ^ Seed.GetHashCode()) * 397
                ^ GeneratorVersion.GetHashCode()) * 397
                ^ ConfigHash.GetHashCode();

        public static bool operator ==(WorldGenerationProvenance left, WorldGenerationProvenance right) =>
            left.Equals(right);

        public static bool operator !=(WorldGenerationProvenance left, WorldGenerationProvenance right) =>
            !left.Equals(right);
    }

    /// <summary>
    /// Inclusive three-dimensional footprint, normally measured in WorldPos.CHUNK_SIZE chunks.
    /// </summary>
    public readonly struct WorldGenerationFootprint : IEquatable<WorldGenerationFootprint>
    {
        /// <summary>
        /// Only the constructor sets this to 1. A default struct keeps 0, which separates it from a
        /// real footprint at the origin whose Min and Max are also zero.
        /// </summary>
        private readonly byte _initialized;

        /// <summary>
        /// Bounds are inclusive on every axis, so min equal to max is a one-chunk footprint; for
        /// example, Min (0,0,0) and Max (2,0,1) cover 3×1×2 = 6 chunks.
        /// </summary>
        public WorldGenerationFootprint(ChunkCoord min, ChunkCoord max)
        {
            if (min.X > max.X || min.Y > max.Y || min.Z > max.Z)
                throw new ArgumentException("Generation footprint minimum must not exceed its maximum.");

            Min = min;
            Max = max;
            _initialized = 1;
        }

        public ChunkCoord Min { get; }
        public ChunkCoord Max { get; }
        public bool IsValid => _initialized == 1;

        /// <summary>
        /// Throws on a default footprint rather than answering, so an uninitialized value never
        /// reports containment.
        /// </summary>
        public bool Contains(ChunkCoord coord)
        {
            EnsureValid();
            return coord.X >= Min.X && coord.X <= Max.X &&
                   coord.Y >= Min.Y && coord.Y <= Max.Y &&
                   coord.Z >= Min.Z && coord.Z <= Max.Z;
        }

        /// <summary>
        /// Both sides are inclusive: X ranges 0..3 and 3..5 overlap at X = 3, while 0..3 and 4..5
        /// do not. Both footprints must be valid or this throws.
        /// </summary>
        public bool Overlaps(WorldGenerationFootprint other)
        {
            EnsureValid();
            other.EnsureValid();
            return Min.X <= other.Max.X && Max.X >= other.Min.X &&
                   Min.Y <= other.Max.Y && Max.Y >= other.Min.Y &&
                   Min.Z <= other.Max.Z && Max.Z >= other.Min.Z;
        }

        /// <summary>
        /// Includes _initialized so a default footprint never equals a constructed one at the
        /// origin.
        /// </summary>
        public bool Equals(WorldGenerationFootprint other) =>
            _initialized == other._initialized && Min == other.Min && Max == other.Max;

        public override bool Equals(object obj) =>
            obj is WorldGenerationFootprint other && Equals(other);

        public override int GetHashCode() =>
            (_initialized * 397 ^ Min.GetHashCode()) * 397 ^ Max.GetHashCode();

        public static bool operator ==(WorldGenerationFootprint left, WorldGenerationFootprint right) =>
            left.Equals(right);

        public static bool operator !=(WorldGenerationFootprint left, WorldGenerationFootprint right) =>
            !left.Equals(right);

        private void EnsureValid()
        {
            if (!IsValid)
                throw new InvalidOperationException("A valid generation footprint is required.");
        }
    }

    /// <summary>
    /// Generation-time reservation contract. Concrete gameplay result families outside this
    /// subtree (Colony, Planet, Ruin) may construct these values without redefining save identity.
    /// </summary>
    public readonly struct WorldGenerationReservation : IEquatable<WorldGenerationReservation>, IComparable<WorldGenerationReservation>
    {
        /// <summary>
        /// This prefix is written first into the hashed bytes to keep these IDs apart from hashes
        /// of the same fields made for other purposes. Changing it changes every derived ID.
        /// </summary>
        private const string CandidateHashDomain = "ixdeza.generation.candidate.v1";

        /// <summary>
        /// The anchor must lie inside the footprint, using inclusive bounds. The constructor does
        /// not compare candidateId with DeriveCandidateId; it accepts any non-zero hash.
        /// </summary>
        public WorldGenerationReservation(
            Hash256 candidateId,
            ContentKey candidateKind,
            ChunkCoord anchor,
            WorldGenerationFootprint footprint)
        {
            if (candidateId.IsZero)
                throw new ArgumentException("Candidate ID must be non-zero.", nameof(candidateId));
            if (!candidateKind.IsValid)
                throw new ArgumentException("Candidate kind must use a stable content key.", nameof(candidateKind));
            if (!footprint.IsValid)
                throw new ArgumentException("A valid reserved footprint is required.", nameof(footprint));
            if (!footprint.Contains(anchor))
                throw new ArgumentException("Candidate anchor must be inside its reserved footprint.", nameof(anchor));

            CandidateId = candidateId;
            CandidateKind = candidateKind;
            Anchor = anchor;
            Footprint = footprint;
        }

        public Hash256 CandidateId { get; }
        public ContentKey CandidateKind { get; }
        public ChunkCoord Anchor { get; }
        public WorldGenerationFootprint Footprint { get; }

        /// <summary>
        /// Builds a byte record and hashes it with Hash256.Compute, so the same inputs give the
        /// same ID on every run. Fields go in a fixed order: domain, schema version, template key,
        /// template source hash, seed, generator version, config hash, candidate kind, then anchor
        /// X, Y and Z. WorldId is not written, so provenances that differ only in WorldId give the
        /// same ID. Reordering or adding fields changes every ID.
        /// </summary>
        public static Hash256 DeriveCandidateId(
            WorldGenerationProvenance provenance,
            ContentKey candidateKind,
            ChunkCoord anchor)
        {
            if (!provenance.IsValid)
                throw new ArgumentException("Valid world-generation provenance is required.", nameof(provenance));
            if (!candidateKind.IsValid)
                throw new ArgumentException("Candidate kind must use a stable content key.", nameof(candidateKind));

            // leaveOpen keeps the stream usable after the writer is disposed. The Flush below
            // pushes any buffered bytes into the stream before ToArray reads it.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                WriteString(writer, CandidateHashDomain);
                writer.Write(provenance.SchemaVersion);
                WriteString(writer, provenance.TemplateKey.Value);
                writer.Write(provenance.TemplateSourceHash.ToByteArray());
                writer.Write(provenance.Seed);
                writer.Write(provenance.GeneratorVersion);
                writer.Write(provenance.ConfigHash.ToByteArray());
                WriteString(writer, candidateKind.Value);
                // BinaryWriter writes numbers little-endian at their declared widths, so the byte
                // layout does not depend on the host.
                writer.Write(anchor.X);
                writer.Write(anchor.Y);
                writer.Write(anchor.Z);
                writer.Flush();
                return Hash256.Compute(stream.ToArray());
            }
        }

        /// <summary>
        /// Orders by candidate ID first. Ties fall through to kind, then anchor, then footprint
        /// Min, then footprint Max.
        /// </summary>
        public int CompareTo(WorldGenerationReservation other)
        {
            var result = CandidateId.CompareTo(other.CandidateId);
            if (result != 0)
                return result;
            result = CandidateKind.CompareTo(other.CandidateKind);
            if (result != 0)
                return result;
            result = Anchor.CompareTo(other.Anchor);
            if (result != 0)
                return result;
            result = Footprint.Min.CompareTo(other.Footprint.Min);
            return result != 0 ? result : Footprint.Max.CompareTo(other.Footprint.Max);
        }

        public bool Equals(WorldGenerationReservation other) =>
            CandidateId == other.CandidateId &&
            CandidateKind == other.CandidateKind &&
            Anchor == other.Anchor &&
            Footprint == other.Footprint;

        public override bool Equals(object obj) =>
            obj is WorldGenerationReservation other && Equals(other);

        public override int GetHashCode() =>
            ((CandidateId.GetHashCode() * 397 ^ CandidateKind.GetHashCode()) * 397
                ^ Anchor.GetHashCode()) * 397
                ^ Footprint.GetHashCode();

        public static bool operator ==(WorldGenerationReservation left, WorldGenerationReservation right) =>
            left.Equals(right);

        public static bool operator !=(WorldGenerationReservation left, WorldGenerationReservation right) =>
            !left.Equals(right);

        /// <summary>
        /// Prefixes each string with its UTF-8 byte count as a 4-byte int, so the split "ab"+"c"
        /// and the split "a"+"bc" produce different bytes.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }
}
