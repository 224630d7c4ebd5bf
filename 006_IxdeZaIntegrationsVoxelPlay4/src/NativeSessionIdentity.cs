/*
 * Validates world, generation, content and runtime fields, encodes them into one canonical byte
 * layout, and hashes it into SessionDigest. The layout ends with the 16-byte nonce and the 8-byte
 * little-endian epoch. The replay constructor therefore copies the source bytes and rewrites only
 * those last 24 bytes, and RequireReplayOf checks that everything before them is unchanged.
 * TryDecodeCanonical parses the layout, rebuilds the identity through the validating constructor,
 * and accepts input only if re-encoding reproduces it byte for byte.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Stable session identity with a canonical encoding and digest.
    /// No Unity object, local path, or instance identifier participates in this immutable identity.
    /// </summary>
    public sealed class NativeSessionIdentity
    {
        /// <summary>
        /// Written first by BuildCanonicalBytes and required exactly by TryDecodeCanonical;
        /// changing it makes every earlier encoding undecodable.
        /// </summary>
        private const string DigestDomain = "ixdeza.native-session.v1";
        /// <summary>
        /// Built once and the input to SessionDigest; CanonicalBytes hands out copies.
        /// </summary>
        private readonly byte[] _canonical;

        public NativeSessionIdentity(
            WorldId worldId,
            ContentKey dimensionKey,
            WorldGenerationProvenance generationProvenance,
            Hash256 packHash,
            Hash256 mappingHash,
            Hash256 contentHash,
            Hash256 policyDigest,
            Hash256 geometryDigest,
            Hash256 columnDigest,
            NativeExecutionContractV1 executionContract,
            Hash256 buildManifestDigest,
            ContentKey runtimeProfile,
            Guid nonce,
            ulong epoch)
        {
            if (!worldId.IsValid)
            {
                throw new ArgumentException("A valid world ID is required.", nameof(worldId));
            }

            if (!dimensionKey.IsValid)
            {
                throw new ArgumentException("A stable dimension key is required.", nameof(dimensionKey));
            }

            // The provenance must name the same world as worldId, so the two encoded world values
            // cannot disagree.
            if (!generationProvenance.IsValid || generationProvenance.WorldId != worldId)
            {
                throw new ArgumentException("Valid matching generation provenance is required.", nameof(generationProvenance));
            }

            // Keys are capped at 512 UTF-8 bytes to match the limit ReadString enforces on decode;
            // strings the strict encoder cannot encode throw here.
            RequireStableKeyLength(dimensionKey.Value, nameof(dimensionKey));
            RequireStableKeyLength(generationProvenance.TemplateKey.Value, nameof(generationProvenance));
            // Every supplied digest must be non-zero.
            if (packHash.IsZero || mappingHash.IsZero || contentHash.IsZero || policyDigest.IsZero ||
                geometryDigest.IsZero || columnDigest.IsZero || buildManifestDigest.IsZero)
            {
                throw new ArgumentException("Identity digests must be non-zero.");
            }

            if (executionContract == null)
            {
                throw new ArgumentNullException(nameof(executionContract));
            }

            if (!runtimeProfile.IsValid)
            {
                throw new ArgumentException("A stable runtime profile key is required.", nameof(runtimeProfile));
            }

            RequireStableKeyLength(runtimeProfile.Value, nameof(runtimeProfile));
            if (nonce == Guid.Empty)
            {
                throw new ArgumentException("A non-empty session nonce is required.", nameof(nonce));
            }

            // Epoch 0 is rejected, so a valid epoch starts at 1.
            if (epoch == 0UL)
            {
                throw new ArgumentOutOfRangeException(nameof(epoch));
            }

            WorldId = worldId;
            DimensionKey = dimensionKey;
            GenerationProvenance = generationProvenance;
            PackHash = packHash;
            MappingHash = mappingHash;
            ContentHash = contentHash;
            PolicyDigest = policyDigest;
            GeometryDigest = geometryDigest;
            ColumnDigest = columnDigest;
            ExecutionContract = executionContract;
            BuildManifestDigest = buildManifestDigest;
            RuntimeProfile = runtimeProfile;
            Nonce = nonce;
            Epoch = epoch;
            // Built only after every property is assigned, because BuildCanonicalBytes reads the
            // properties.
            _canonical = BuildCanonicalBytes();
            SessionDigest = Hash256.Compute(_canonical);
        }

        public WorldId WorldId { get; }
        public ContentKey DimensionKey { get; }
        public WorldGenerationProvenance GenerationProvenance { get; }
        public Hash256 PackHash { get; }
        public Hash256 MappingHash { get; }
        public Hash256 ContentHash { get; }
        public Hash256 PolicyDigest { get; }
        public Hash256 GeometryDigest { get; }
        public Hash256 ColumnDigest { get; }
        public NativeExecutionContractV1 ExecutionContract { get; }
        public Hash256 BuildManifestDigest { get; }
        public ContentKey RuntimeProfile { get; }
        public Guid Nonce { get; }
        public ulong Epoch { get; }
        public Hash256 SessionDigest { get; }

        /// <summary>
        /// Returns a copy so callers cannot change the bytes behind SessionDigest.
        /// </summary>
        public byte[] CanonicalBytes()
        {
            return (byte[])_canonical.Clone();
        }

        /// <summary>
        /// Returns the internal buffer without copying; writing to it would make the bytes disagree
        /// with SessionDigest.
        /// </summary>
        internal byte[] CanonicalBytesOwned => _canonical;

        internal static NativeSessionIdentity CreateReplay(
            NativeSessionIdentity source,
            Guid nonce,
            ulong epoch,
            byte[] canonical)
        {
            return new NativeSessionIdentity(source, nonce, epoch, canonical);
        }

        /// <summary>
        /// Requires a fresh non-empty nonce, a strictly later epoch, and a separate destination
        /// buffer of exactly the source's length.
        /// </summary>
        private NativeSessionIdentity(NativeSessionIdentity source, Guid nonce, ulong epoch, byte[] canonical)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (nonce == Guid.Empty || nonce == source.Nonce || epoch <= source.Epoch)
            {
                throw new ArgumentException("Replay identity requires a fresh nonce and later epoch.");
            }
            if (canonical == null || canonical.Length != source._canonical.Length)
            {
                throw new ArgumentException("Replay canonical destination must be exact.", nameof(canonical));
            }
            // Aliasing the source buffer would overwrite the source identity's canonical bytes.
            if (ReferenceEquals(canonical, source._canonical))
            {
                throw new ArgumentException("Replay destination cannot alias the immutable source identity.", nameof(canonical));
            }
            // A replay may change only the final nonce and epoch at fixed offsets.
            // This keeps world, dimension, generation, pack, catalog, policy, and
            // runtime-profile identity immutable.

            WorldId = source.WorldId;
            DimensionKey = source.DimensionKey;
            GenerationProvenance = source.GenerationProvenance;
            PackHash = source.PackHash;
            MappingHash = source.MappingHash;
            ContentHash = source.ContentHash;
            PolicyDigest = source.PolicyDigest;
            GeometryDigest = source.GeometryDigest;
            ColumnDigest = source.ColumnDigest;
            ExecutionContract = source.ExecutionContract;
            BuildManifestDigest = source.BuildManifestDigest;
            RuntimeProfile = source.RuntimeProfile;
            Nonce = nonce;
            Epoch = epoch;
            // Copies the whole source, then writes the nonce at offsets length−24 to length−9. The
            // epoch goes in the last 8 bytes, least significant first, matching BinaryWriter.
            // Example: epoch 2 puts 2 at length−8 and zeros in the next seven bytes.
            Buffer.BlockCopy(source._canonical, 0, canonical, 0, canonical.Length);
            Buffer.BlockCopy(nonce.ToByteArray(), 0, canonical, canonical.Length - 24, 16);
            for (int i = 0; i < 8; i++)
            {
                canonical[canonical.Length - 8 + i] = (byte)(epoch >> (8 * i));
            }
            // The caller's buffer becomes the identity's canonical bytes; changing it later would
            // desynchronize it from SessionDigest.
            _canonical = canonical;
            SessionDigest = Hash256.Compute(canonical);
        }

        /// <summary>
        /// Allocation-free replay proof.
        /// The fixed immutable prefix must match; only the final nonce and epoch may advance.
        /// </summary>
        internal void RequireReplayOf(NativeSessionIdentity source)
        {
            // Nonce and epoch are compared through properties. The byte loop below compares only
            // the prefix before the final 24 bytes, so it needs no allocation.
            if (source == null || Nonce == source.Nonce || Epoch <= source.Epoch ||
                _canonical.Length != source._canonical.Length)
            {
                throw new ArgumentException("Replay identity changed its immutable contract.");
            }

            for (int i = 0; i < _canonical.Length - 24; i++)
            {
                if (_canonical[i] != source._canonical[i])
                {
                    throw new ArgumentException("Replay identity changed its immutable contract.");
                }
            }
        }

        /// <summary>
        /// This field order defines the layout that TryDecodeCanonical reads in the same order.
        /// Strings carry an Int32 length prefix from WriteString, not BinaryWriter's own prefix,
        /// and hashes are read back as 32 bytes.
        /// </summary>
        private byte[] BuildCanonicalBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                WriteString(writer, DigestDomain);
                writer.Write(WorldId.Value.ToByteArray());
                WriteString(writer, DimensionKey.Value);
                WorldGenerationProvenance provenance = GenerationProvenance;
                writer.Write(provenance.SchemaVersion);
                WriteString(writer, provenance.TemplateKey.Value);
                WriteHash(writer, provenance.TemplateSourceHash);
                writer.Write(provenance.Seed);
                writer.Write(provenance.GeneratorVersion);
                WriteHash(writer, provenance.ConfigHash);
                WriteHash(writer, PackHash);
                WriteHash(writer, MappingHash);
                WriteHash(writer, ContentHash);
                WriteHash(writer, PolicyDigest);
                WriteHash(writer, GeometryDigest);
                WriteHash(writer, ColumnDigest);
                WriteHash(writer, ExecutionContract.Digest);
                WriteHash(writer, BuildManifestDigest);
                WriteString(writer, RuntimeProfile.Value);
                // The nonce and epoch must stay last, because the replay constructor and
                // RequireReplayOf rely on them filling the final 24 bytes.
                writer.Write(Nonce.ToByteArray());
                writer.Write(Epoch);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static bool TryDecodeCanonical(byte[] bytes, out NativeSessionIdentity identity)
        {
            identity = null;
            // Inputs shorter than 128 bytes or longer than 4,096 bytes are rejected before any
            // parsing.
            if (bytes == null || bytes.Length > 4096 || bytes.Length < 128)
            {
                return false;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(stream, StrictUtf8, true))
                {
                    if (!string.Equals(ReadString(reader, 128), DigestDomain, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    WorldId worldId = new WorldId(new Guid(ReadExact(reader, 16)));
                    ContentKey dimensionKey;
                    if (!ContentKey.TryParse(ReadString(reader, 512), out dimensionKey))
                    {
                        return false;
                    }
                    ushort provenanceSchema = reader.ReadUInt16();
                    ContentKey templateKey;
                    if (!ContentKey.TryParse(ReadString(reader, 512), out templateKey))
                    {
                        return false;
                    }
                    Hash256 templateSource = ReadHash(reader);
                    ulong seed = reader.ReadUInt64();
                    uint generatorVersion = reader.ReadUInt32();
                    Hash256 generationConfigHash = ReadHash(reader);
                    WorldGenerationProvenance provenance = new WorldGenerationProvenance(
                        provenanceSchema,
                        worldId,
                        templateKey,
                        templateSource,
                        seed,
                        generatorVersion,
                        generationConfigHash);
                    Hash256 packHash = ReadHash(reader);
                    Hash256 mappingHash = ReadHash(reader);
                    Hash256 contentHash = ReadHash(reader);
                    Hash256 policyDigest = ReadHash(reader);
                    Hash256 geometryDigest = ReadHash(reader);
                    Hash256 columnDigest = ReadHash(reader);
                    Hash256 catalogDigest = ReadHash(reader);
                    // Only the digest of the current contract instance is accepted, and the
                    // identity is always rebuilt with that instance.
                    if (catalogDigest != NativeExecutionContractV1.Instance.Digest)
                    {
                        return false;
                    }
                    Hash256 buildManifestDigest = ReadHash(reader);
                    ContentKey runtimeProfile;
                    if (!ContentKey.TryParse(ReadString(reader, 512), out runtimeProfile))
                    {
                        return false;
                    }
                    Guid nonce = new Guid(ReadExact(reader, 16));
                    ulong epoch = reader.ReadUInt64();
                    // Trailing bytes after the epoch make the input invalid.
                    if (stream.Position != stream.Length)
                    {
                        return false;
                    }
                    NativeSessionIdentity decoded = new NativeSessionIdentity(
                        worldId, dimensionKey, provenance, packHash, mappingHash, contentHash, policyDigest,
                        geometryDigest, columnDigest, NativeExecutionContractV1.Instance, buildManifestDigest, runtimeProfile, nonce, epoch);
                    // Re-encoding must reproduce the input exactly, so an input that parses but is
                    // not canonical is refused and the digest covers exactly the given bytes.
                    if (!BytesEqual(decoded._canonical, bytes))
                    {
                        return false;
                    }
                    identity = decoded;
                    return true;
                }
            }
            catch (Exception exception) when (exception is ArgumentException ||
                                              exception is EndOfStreamException ||
                                              exception is FormatException ||
                                              exception is IOException ||
                                              exception is InvalidDataException ||
                                              exception is OverflowException)
            {
                // Constructor validation failures, truncated input and invalid UTF-8 (whose
                // decoder exception is an ArgumentException) all end here as false; other
                // exception types propagate.
                return false;
            }
        }

        /// <summary>
        /// Reads an Int32 length that must be 1 to maximumBytes; zero, negative or oversized
        /// lengths throw InvalidDataException, which the decoder maps to false.
        /// </summary>
        private static string ReadString(BinaryReader reader, int maximumBytes)
        {
            int length = reader.ReadInt32();
            if (length <= 0 || length > maximumBytes)
            {
                throw new InvalidDataException("Invalid stable key length.");
            }
            return StrictUtf8.GetString(ReadExact(reader, length));
        }

        private static byte[] ReadExact(BinaryReader reader, int length)
        {
            // ReadBytes returns a shorter array at the end of the stream; that case is turned into
            // EndOfStreamException.
            byte[] value = reader.ReadBytes(length);
            if (value.Length != length)
            {
                throw new EndOfStreamException();
            }
            return value;
        }

        private static Hash256 ReadHash(BinaryReader reader)
        {
            return Hash256.FromBytes(ReadExact(reader, 32));
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
            {
                return false;
            }
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static void WriteHash(BinaryWriter writer, Hash256 hash)
        {
            writer.Write(hash.ToByteArray());
        }

        private static void RequireStableKeyLength(string value, string argument)
        {
            if (StrictUtf8.GetByteCount(value) > 512)
            {
                throw new ArgumentException("Stable keys may not exceed 512 UTF-8 bytes.", argument);
            }
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // Every string written here is the fixed domain or was checked with the strict encoder
            // in the constructor, so these bytes decode again under StrictUtf8.
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// No byte-order mark, and it throws on invalid bytes or surrogates instead of substituting
        /// characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    }
}
