/*
 * Seals every resident chunk of a Voxel Play environment into a directory of payload files plus
 * one manifest, reads such a directory back, and replays it into an empty environment. Capture and
 * CaptureEmissive pass the environment through CaptureResident, which encodes, checks and sorts
 * each chunk. Write then lays down the payloads first and the manifest last, and returns the
 * bundle through LoadVerified, so even a freshly captured bundle has passed the same checks as a
 * loaded one. ImportAndVerify allocates the chunks into an empty environment, applies the
 * payloads, and then reads everything back, checking the link graph with
 * TryValidateLiveResidentGraph. The class is static and keeps no state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Integrations.VoxelPlay4;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A sealed, finite copy of a lit resident world: every resident chunk's stable payload in its
    /// own file, and one manifest naming the chunks, their lengths and SHA-256, the provenance of
    /// the world that produced them and, for the emissive profile, the emitter inventories and the
    /// render callbacks. The bundle's identity is the SHA-256 of the manifest bytes, which bind
    /// every payload through its hash. A fresh environment replays the bundle by importing it and
    /// reading every chunk back.
    /// </summary>
    public static class IxdeZaFiniteLightingBundle
    {
        /// <summary>
        /// This is the only file in a bundle whose name does not follow the chunk_x_y_z.bin
        /// pattern, so it cannot collide with a payload.
        /// </summary>
        private const string ManifestFileName = "finite-lighting-bundle.json";
        /// <summary>
        /// These are the only two profile strings LoadVerified accepts. The emissive one alone sets
        /// Bundle.IsEmissive and requires the emitter sections.
        /// </summary>
        private const string TerrainProfile = "FiniteLightingBundleV1";
        private const string EmissiveProfile = "FiniteEmissiveLightingBundleV1";
        /// <summary>
        /// This limit is enforced both when capturing and when loading. The capture error message
        /// spells out 3000 by hand, so it must change along with this value.
        /// </summary>
        private const int MaxChunks = 3000;
        /// <summary>
        /// 64 MiB per payload. The limit is checked on the encoded bytes at capture, and on the
        /// file length before any read at load.
        /// </summary>
        private const long MaxPayloadBytes = 67108864L;
        /// <summary>
        /// 16 MiB. The manifest file length is checked against this before the manifest is read.
        /// </summary>
        private const long MaxManifestBytes = 16777216L;
        /// <summary>
        /// Chunks are 16 voxels on each side, which gives 4096 voxels per chunk and puts chunk
        /// centres 8 voxels in from the corner.
        /// </summary>
        private const int ChunkSize = 16;

        [Serializable]
        public sealed class Provenance
        {
            public string pack;
            public string presetKey;
            public string seed;
            public string worldId;
            public string contentHash;
            public string mappingHash;
            public string configHash;
            public string sourceHash;
            public string unityVersion;
            public string bootstrapAssemblySha256;
            public string nativeBuildIdentity;
        }

        [Serializable]
        public sealed class ChunkRow
        {
            public int x, y, z;
            public string file;
            public long bytes;
            public string sha256;
        }

        [Serializable]
        internal sealed class Manifest
        {
            /// <summary>
            /// LoadVerified refuses any manifest whose schemaVersion is not exactly 1.
            /// </summary>
            public int schemaVersion = 1;
            public string profile;
            public Provenance provenance;
            public ChunkRow[] chunks;
            /// <summary>
            /// All five emitter strings are embedded JSON text. They stay null in the terrain
            /// profile and must all be set in the emissive one. Because they live inside the
            /// manifest, the manifest hash that forms the identity also binds them.
            /// </summary>
            public string authoredEmitterInputs;
            public string payloadEmitterInputs;
            public string effectiveEmitterInputs;
            public string effectiveEmitterSemanticInputs;
            public string callbackDescriptors;
        }

        /// <summary>A bundle read back from its directory with every payload verified.</summary>
        public sealed class Bundle
        {
            /// <summary>
            /// Only LoadVerified builds a Bundle. It hands over its own freshly filled payload
            /// dictionary and the manifest's chunk array, which the constructor stores as they are,
            /// without copying.
            /// </summary>
            internal Bundle(string directoryPath, string identity, Manifest manifest, Dictionary<string, byte[]> payloads)
            {
                DirectoryPath = directoryPath;
                Identity = identity;
                IsEmissive = manifest.profile == EmissiveProfile;
                Provenance = manifest.provenance;
                Chunks = manifest.chunks;
                Payloads = payloads;
                AuthoredEmitterInputsJson = manifest.authoredEmitterInputs;
                PayloadEmitterInputsJson = manifest.payloadEmitterInputs;
                EffectiveEmitterInputsJson = manifest.effectiveEmitterInputs;
                EffectiveEmitterSemanticInputsJson = manifest.effectiveEmitterSemanticInputs;
                CallbackDescriptorsJson = manifest.callbackDescriptors;
            }

            public string DirectoryPath { get; }
            public string Identity { get; }
            public bool IsEmissive { get; }
            public Provenance Provenance { get; }
            /// <summary>Chunks sorted by X, then Y, then Z.</summary>
            public IReadOnlyList<ChunkRow> Chunks { get; }
            /// <summary>Payloads keyed "x,y,z".</summary>
            public IReadOnlyDictionary<string, byte[]> Payloads { get; }
            public string AuthoredEmitterInputsJson { get; }
            public string PayloadEmitterInputsJson { get; }
            public string EffectiveEmitterInputsJson { get; }
            public string EffectiveEmitterSemanticInputsJson { get; }
            public string CallbackDescriptorsJson { get; }
        }

        [Serializable]
        public sealed class ImportReport
        {
            /// <summary>
            /// True once the import ran to the end without an exception. The individual
            /// verification flags can still be false while this is true.
            /// </summary>
            public bool complete;
            public string bundleIdentity;
            public int allocatedChunkCount;
            public bool payloadsVerified;
            public bool flagsVerified;
            public bool globalsVerified;
            public bool topologyVerified;
            public bool queuesEmpty;
            public string failure;
        }

        /// <summary>Seals every resident chunk of the environment into a new bundle directory.</summary>
        public static Bundle Capture(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec, Provenance provenance, string directory)
        {
            List<KeyValuePair<ChunkRow, byte[]>> captured = CaptureResident(env, codec);
            // Capture writes no emitter sections, so its manifest uses the terrain profile.
            var manifest = new Manifest { profile = TerrainProfile, provenance = RequireProvenance(provenance) };
            return Write(directory, manifest, captured);
        }

        /// <summary>
        /// Seals the resident world together with its emitter inventories and the render
        /// callbacks, so a replay can prove it starts from the same emissive inputs.
        /// </summary>
        public static Bundle CaptureEmissive(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec, Provenance provenance,
            IxdeZaFiniteEmitterInputs.AuthoredSnapshot authored, IxdeZaEmissiveLightingCallbacks.Attestation callbacks,
            string directory, IxdeZaFiniteEmitterInputs.EffectiveSnapshot effective)
        {
            // All arguments are checked before any chunk is encoded, so a null input fails before
            // anything is written to disk.
            if (authored == null) throw new ArgumentNullException(nameof(authored));
            if (callbacks == null || callbacks.callbacks == null) throw new ArgumentNullException(nameof(callbacks));
            if (effective == null) throw new ArgumentNullException(nameof(effective));
            List<KeyValuePair<ChunkRow, byte[]>> captured = CaptureResident(env, codec);
            // The payload inventory is built from the in-memory encoded payloads, together with
            // the authored snapshot, before anything is written.
            IxdeZaFiniteEmitterInputs.PayloadInventory inventory = IxdeZaFiniteEmitterInputs.CapturePayloadInventory(codec,
                captured.Select(pair => new IxdeZaFiniteEmitterInputs.PayloadChunk(pair.Key.x, pair.Key.y, pair.Key.z, pair.Value)),
                authored);
            var manifest = new Manifest
            {
                profile = EmissiveProfile,
                provenance = RequireProvenance(provenance),
                authoredEmitterInputs = inventory.AuthoredCanonicalJson,
                payloadEmitterInputs = inventory.CanonicalJson,
                effectiveEmitterInputs = effective.CanonicalJson,
                effectiveEmitterSemanticInputs = effective.SemanticJson,
                callbackDescriptors = JArray.FromObject(callbacks.callbacks).ToString(Formatting.None)
            };
            return Write(directory, manifest, captured);
        }

        /// <summary>
        /// Reads a bundle and refuses it unless the manifest is well formed and every payload file
        /// exists once, within the size limit, with its recorded length and hash.
        /// </summary>
        public static Bundle LoadVerified(string directory)
        {
            // Only rooted paths are accepted, so a bundle is never resolved against the process's
            // current directory.
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory))
                throw new InvalidDataException("Finite lighting bundle requires an absolute directory.");
            string root = Path.GetFullPath(directory);
            string manifestPath = Path.Combine(root, ManifestFileName);
            if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > MaxManifestBytes)
                throw new InvalidDataException("Finite lighting bundle manifest is missing or too large: " + manifestPath);
            byte[] manifestBytes = File.ReadAllBytes(manifestPath);
            // The manifest is parsed as UTF-8 text, but the identity is hashed from the raw bytes.
            // Any change in whitespace or key order therefore changes the identity even when the
            // parsed content is the same.
            Manifest manifest = JsonConvert.DeserializeObject<Manifest>(Encoding.UTF8.GetString(manifestBytes));
            // An empty chunk list is refused just as an oversized one is, so a valid bundle always
            // holds between 1 and MaxChunks chunks.
            if (manifest == null || manifest.schemaVersion != 1 ||
                (manifest.profile != TerrainProfile && manifest.profile != EmissiveProfile) ||
                manifest.provenance == null || manifest.chunks == null ||
                manifest.chunks.Length < 1 || manifest.chunks.Length > MaxChunks)
                throw new InvalidDataException("Finite lighting bundle manifest is malformed.");
            bool emissive = manifest.profile == EmissiveProfile;
            // Each of the five emitter sections must be present exactly when the profile is
            // emissive. For example, a terrain manifest that carries callbackDescriptors is
            // refused, and so is an emissive one that lacks any section.
            if (emissive != (manifest.authoredEmitterInputs != null) || emissive != (manifest.payloadEmitterInputs != null) ||
                emissive != (manifest.effectiveEmitterInputs != null) || emissive != (manifest.effectiveEmitterSemanticInputs != null) ||
                emissive != (manifest.callbackDescriptors != null))
                throw new InvalidDataException("Finite lighting bundle emitter sections do not match its profile.");
            var payloads = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            ChunkRow previous = null;
            foreach (ChunkRow row in manifest.chunks)
            {
                // The file name must equal the one derived from the row's coordinates, so a row
                // can only point at its own chunk_x_y_z.bin file directly inside the bundle
                // directory.
                if (row == null || row.file != PayloadFileName(row.x, row.y, row.z))
                    throw new InvalidDataException("Finite lighting bundle chunk row is malformed.");
                // Rows must be strictly ascending under CompareRows. One test rejects both
                // duplicates and disorder: (0,1,5) followed by (0,1,5) compares equal, and (1,0,0)
                // followed by (0,9,9) compares greater, so both are refused.
                if (previous != null && CompareRows(previous, row) >= 0)
                    throw new InvalidDataException("Finite lighting bundle chunks are duplicated or out of order.");
                previous = row;
                string path = Path.Combine(root, row.file);
                if (!File.Exists(path) || new FileInfo(path).Length > MaxPayloadBytes)
                    throw new InvalidDataException("Finite lighting bundle payload is missing or too large: " + path);
                byte[] payload = File.ReadAllBytes(path);
                // The length and the hash must both match the row. A file that was truncated,
                // padded or altered fails here before it enters the dictionary.
                if (payload.Length != row.bytes || Sha256(payload) != row.sha256)
                    throw new InvalidDataException("Finite lighting bundle payload does not match its manifest: " + path);
                // The strict ordering check above already excludes duplicate keys, so this Add
                // never meets an existing key.
                payloads.Add(Key(row.x, row.y, row.z), payload);
            }
            // The root is the normalised full path, and the identity is the lowercase hex SHA-256
            // of the exact manifest bytes.
            return new Bundle(root, Sha256(manifestBytes), manifest, payloads);
        }

        /// <summary>
        /// Allocates every bundle chunk in an empty environment, in manifest order or reversed,
        /// applies its payload, then reads the world back: each chunk must encode to its sealed
        /// payload, be populated with 4096 voxels and wait for no relight, no other chunk may be
        /// resident, and the resident link graph must be whole. Failures are reported, not thrown.
        /// </summary>
        public static ImportReport ImportAndVerify(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec, Bundle bundle,
            bool reverseAllocation, IxdeZaFiniteEmitterInputs.AuthoredSnapshot authored)
        {
            // The identity is set before the try block, so a failed import still reports which
            // bundle it attempted.
            var report = new ImportReport { bundleIdentity = bundle != null ? bundle.Identity : null };
            try
            {
                // This check sits inside the try, so null inputs come back as a failure in the
                // report instead of an exception.
                if (env == null || codec == null || bundle == null)
                    throw new InvalidDataException("Bundle import requires an environment, a codec and a bundle.");
                if (bundle.IsEmissive)
                {
                    if (authored == null)
                        throw new InvalidDataException("Emissive bundle import requires the authored emitter inputs.");
                    // The inventory is recomputed from the bundle's own payloads using this
                    // process's authored inputs. Both canonical JSON strings must equal the sealed
                    // ones character for character.
                    IxdeZaFiniteEmitterInputs.PayloadInventory inventory = IxdeZaFiniteEmitterInputs.CapturePayloadInventory(codec,
                        bundle.Chunks.Select(row => new IxdeZaFiniteEmitterInputs.PayloadChunk(row.x, row.y, row.z, bundle.Payloads[Key(row.x, row.y, row.z)])),
                        authored);
                    if (inventory.CanonicalJson != bundle.PayloadEmitterInputsJson || inventory.AuthoredCanonicalJson != bundle.AuthoredEmitterInputsJson)
                        throw new InvalidDataException("Bundle emitter inventories differ from the authored inputs of this process.");
                }
                // Any chunk already resident refuses the import. Together with the count check
                // after allocation, this means no chunk outside the bundle can be present.
                List<VoxelChunk> resident = env.GetChunks(ChunkModifiedFilter.Anyone);
                if (resident == null || resident.Count != 0)
                    throw new InvalidDataException("Bundle import requires an environment with no resident chunks.");
                // Reverse allocation walks the sorted rows from the highest coordinate down to the
                // lowest. The read-back checks that follow are identical either way.
                IEnumerable<ChunkRow> order = reverseAllocation ? bundle.Chunks.Reverse() : bundle.Chunks;
                var imported = new List<VoxelChunk>(bundle.Chunks.Count);
                foreach (ChunkRow row in order)
                {
                    // Each chunk is requested at its centre, and the position returned must equal
                    // that centre exactly. Otherwise the import stops with a failure.
                    Vector3d center = Center(row);
                    VoxelChunk chunk = env.GetChunkUnpopulated(center);
                    if (chunk == null || chunk.position.x != center.x || chunk.position.y != center.y || chunk.position.z != center.z)
                        throw new InvalidDataException("Bundle chunk could not be allocated at " + Key(row.x, row.y, row.z) + ".");
                    // The payload is applied before isPopulated is set, and the chunk is kept in
                    // imported so the graph check can scope to exactly these objects.
                    codec.ApplyVerified(chunk, bundle.Payloads[Key(row.x, row.y, row.z)]);
                    chunk.isPopulated = true;
                    imported.Add(chunk);
                    report.allocatedChunkCount++;
                }

                // Reading back starts only after every chunk is allocated. It looks each chunk up
                // through GetChunk rather than reusing the imported references.
                bool payloads = true, flags = true, queues = true;
                foreach (ChunkRow row in bundle.Chunks)
                {
                    VoxelChunk chunk = env.GetChunk(Center(row));
                    // A chunk that cannot be found fails both the payload check and the flag
                    // check, but leaves the queue check unchanged.
                    if (chunk == null) { payloads = flags = false; continue; }
                    // Re-encoding must reproduce the sealed payload byte for byte.
                    payloads &= codec.Encode(chunk).SequenceEqual(bundle.Payloads[Key(row.x, row.y, row.z)]);
                    flags &= chunk.isPopulated && chunk.voxels != null && chunk.voxels.Length == ChunkSize * ChunkSize * ChunkSize;
                    // The queues count as empty only when no chunk in the bundle still needs a
                    // lightmap rebuild.
                    queues &= !chunk.needsLightmapRebuild;
                }
                report.payloadsVerified = payloads;
                report.flagsVerified = flags;
                report.queuesEmpty = queues;
                List<VoxelChunk> after = env.GetChunks(ChunkModifiedFilter.Anyone);
                // The environment started empty, so a count equal to the bundle's chunk count
                // means nothing besides the imported chunks became resident.
                report.globalsVerified = after != null && after.Count == bundle.Chunks.Count;
                // The topology check also requires zero null cache markers. When validation
                // returns false, the -1 marker value is never compared, because the && stops
                // first.
                report.topologyVerified = TryValidateLiveResidentGraph(env, imported, out int markers, out string graphFailure) && markers == 0;
                // When the graph is valid but markers remain, graphFailure is null, so the
                // report's failure stays null even though topologyVerified is false.
                if (!report.topologyVerified && graphFailure != null) report.failure = graphFailure;
                report.complete = true;
            }
            catch (Exception ex)
            {
                // On an exception, complete stays false. allocatedChunkCount still shows how many
                // chunks were placed, and any flag not yet assigned keeps its default of false.
                report.failure = ex.GetType().Name + ": " + ex.Message;
            }
            return report;
        }

        /// <summary>
        /// Checks the environment's chunk cache and the neighbour links of the given chunks: every
        /// chunk must be cached, and every link must point at a cached chunk that links back. Cache
        /// entries that hold no chunk are counted as null markers rather than refused, so callers
        /// can compare the count before and after a drain.
        /// </summary>
        public static bool TryValidateLiveResidentGraph(VoxelPlayEnvironment env, IEnumerable<VoxelChunk> chunks,
            out int nullCacheMarkers, out string failure)
        {
            // The -1 value marks a call that returned false. A successful call always sets the
            // marker count to 0 or more.
            nullCacheMarkers = -1;
            failure = null;
            if (env == null) { failure = "VoxelPlayEnvironment is null or destroyed."; return false; }
            if (chunks == null) { failure = "Resident graph scope is null."; return false; }
            // The cache is reached by reflection on the field name cachedChunks, whether public or
            // not, and is read as a non-generic IDictionary so its key type does not matter.
            FieldInfo cacheField = typeof(VoxelPlayEnvironment).GetField("cachedChunks", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var cache = cacheField != null ? cacheField.GetValue(env) as IDictionary : null;
            if (cache == null) { failure = "Native chunk cache reflection shape changed."; return false; }
            var cached = new HashSet<VoxelChunk>(new ChunkIdentityComparer());
            int markers = 0;
            foreach (object value in cache.Values)
            {
                // Any cache value that is not a CachedChunk, or whose chunk is null, counts as a
                // marker.
                VoxelChunk chunk = value is CachedChunk entry ? entry.chunk : null;
                if (chunk == null) markers++;
                else cached.Add(chunk);
            }
            foreach (VoxelChunk chunk in chunks)
            {
                // A scope chunk is matched by reference. An equal but different chunk object would
                // not count as cached.
                if (chunk == null || !cached.Contains(chunk)) { failure = "A scope chunk is missing from the native chunk cache."; return false; }
                // All six directions are checked in pairs. For example, chunk.top = n holds only
                // if n is cached and n.bottom is this same chunk.
                if (!Links(chunk.top, chunk, c => c.bottom, cached) || !Links(chunk.bottom, chunk, c => c.top, cached) ||
                    !Links(chunk.left, chunk, c => c.right, cached) || !Links(chunk.right, chunk, c => c.left, cached) ||
                    !Links(chunk.forward, chunk, c => c.back, cached) || !Links(chunk.back, chunk, c => c.forward, cached))
                {
                    failure = "A neighbour link of a scope chunk is not mutual or points outside the cache.";
                    return false;
                }
            }
            nullCacheMarkers = markers;
            return true;
        }

        /// <summary>Compares chunks as objects, so one resident slot matches only itself.</summary>
        private sealed class ChunkIdentityComparer : IEqualityComparer<VoxelChunk>
        {
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any override on the chunk type, so hashing stays
            /// consistent with the reference equality used here.
            /// </summary>
            public bool Equals(VoxelChunk x, VoxelChunk y) { return ReferenceEquals(x, y); }
            public int GetHashCode(VoxelChunk obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }

        private static bool Links(VoxelChunk neighbour, VoxelChunk chunk, Func<VoxelChunk, VoxelChunk> back, HashSet<VoxelChunk> cached)
        {
            // A null neighbour is accepted, as at the edge of the resident set. A non-null
            // neighbour must be cached and must point back.
            return neighbour == null || (cached.Contains(neighbour) && ReferenceEquals(back(neighbour), chunk));
        }

        private static List<KeyValuePair<ChunkRow, byte[]>> CaptureResident(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec)
        {
            if (env == null) throw new ArgumentNullException(nameof(env));
            if (codec == null) throw new ArgumentNullException(nameof(codec));
            List<VoxelChunk> chunks = env.GetChunks(ChunkModifiedFilter.Anyone);
            // Between 1 and MaxChunks chunks must be resident, or the capture stops before
            // anything is written.
            if (chunks == null || chunks.Count < 1 || chunks.Count > MaxChunks)
                throw new InvalidDataException("Finite lighting capture requires between 1 and 3000 resident chunks.");
            var rows = new List<KeyValuePair<ChunkRow, byte[]>>(chunks.Count);
            foreach (VoxelChunk chunk in chunks)
            {
                // Every chunk must be populated with a voxel array of exactly 16 × 16 × 16 = 4096.
                if (chunk == null || !chunk.isPopulated || chunk.voxels == null || chunk.voxels.Length != ChunkSize * ChunkSize * ChunkSize)
                    throw new InvalidDataException("Every captured chunk must be populated with exactly 4096 voxels.");
                // The grid index comes from floor division of the double position. For example, x
                // = -8 gives -0.5, which floors to -1, and x = 24 gives 1.5, which floors to 1.
                int x = (int)Math.Floor(chunk.position.x / ChunkSize);
                int y = (int)Math.Floor(chunk.position.y / ChunkSize);
                int z = (int)Math.Floor(chunk.position.z / ChunkSize);
                var row = new ChunkRow { x = x, y = y, z = z };
                Vector3d center = Center(row);
                // Checking that the position is exactly the recomputed centre refuses any chunk
                // that is not centred on the grid. For example, x = 20 floors to 1, but centre 24
                // ≠ 20, so it is refused.
                if (chunk.position.x != center.x || chunk.position.y != center.y || chunk.position.z != center.z)
                    throw new InvalidDataException("A captured chunk is not at its chunk centre.");
                byte[] payload = codec.Encode(chunk);
                if (payload == null || payload.Length > MaxPayloadBytes)
                    throw new InvalidDataException("A captured chunk payload is missing or too large.");
                row.file = PayloadFileName(x, y, z);
                row.bytes = payload.Length;
                row.sha256 = Sha256(payload);
                rows.Add(new KeyValuePair<ChunkRow, byte[]>(row, payload));
            }
            // The sort gives the strictly ascending order that LoadVerified requires. After
            // sorting, any duplicate coordinates sit next to each other, so one adjacent pass
            // finds them all.
            rows.Sort((a, b) => CompareRows(a.Key, b.Key));
            for (int i = 1; i < rows.Count; i++)
                if (CompareRows(rows[i - 1].Key, rows[i].Key) == 0)
                    throw new InvalidDataException("Two resident chunks share one coordinate.");
            return rows;
        }

        /// <summary>Writes into a directory that does not exist yet or is empty, payloads first and
        /// the manifest last, then loads the result back through the same verification.</summary>
        private static Bundle Write(string directory, Manifest manifest, List<KeyValuePair<ChunkRow, byte[]>> captured)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory))
                throw new InvalidDataException("Finite lighting bundle requires an absolute directory.");
            string root = Path.GetFullPath(directory);
            // A directory that already holds any entry is refused, so a bundle is never mixed with
            // older files.
            if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
                throw new IOException("Refusing to overwrite a non-empty finite lighting bundle directory: " + root);
            Directory.CreateDirectory(root);
            // Payloads are written first and the manifest last. A directory left by an interrupted
            // write therefore has no manifest, and LoadVerified refuses it.
            foreach (KeyValuePair<ChunkRow, byte[]> pair in captured)
                WriteNew(Path.Combine(root, pair.Key.file), pair.Value);
            // The chunk rows are taken from the sorted capture, so the manifest order matches the
            // strict ordering LoadVerified enforces.
            manifest.chunks = captured.Select(pair => pair.Key).ToArray();
            // The manifest is written as indented JSON, and these exact bytes become the bundle
            // identity once LoadVerified hashes them.
            WriteNew(Path.Combine(root, ManifestFileName),
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest, Formatting.Indented)));
            return LoadVerified(root);
        }

        private static void WriteNew(string path, byte[] bytes)
        {
            // FileMode.CreateNew throws if the file already exists, so no file is ever
            // overwritten.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                stream.Write(bytes, 0, bytes.Length);
        }

        private static Provenance RequireProvenance(Provenance provenance)
        {
            if (provenance == null) throw new ArgumentNullException(nameof(provenance));
            return provenance;
        }

        private static Vector3d Center(ChunkRow row)
        {
            // ChunkSize / 2 is an integer 8. For example, row (2,-1,0) gives the centre (40,-8,8).
            return new Vector3d((double)row.x * ChunkSize + ChunkSize / 2, (double)row.y * ChunkSize + ChunkSize / 2,
                (double)row.z * ChunkSize + ChunkSize / 2);
        }

        private static int CompareRows(ChunkRow a, ChunkRow b)
        {
            // Rows are ordered by X, then Y, then Z. This one order serves the capture sort, the
            // duplicate check and the load-time ordering check.
            int c = a.x.CompareTo(b.x);
            if (c == 0) c = a.y.CompareTo(b.y);
            return c != 0 ? c : a.z.CompareTo(b.z);
        }

        private static string Key(int x, int y, int z)
        {
            // Invariant culture keeps the key format fixed across locales. For example, (-1,0,3)
            // becomes "-1,0,3".
            return x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture) + "," +
                z.ToString(CultureInfo.InvariantCulture);
        }

        private static string PayloadFileName(int x, int y, int z)
        {
            // For example, (-1,0,3) becomes "chunk_-1_0_3.bin". LoadVerified compares each
            // manifest row against this exact string.
            return "chunk_" + x.ToString(CultureInfo.InvariantCulture) + "_" + y.ToString(CultureInfo.InvariantCulture) + "_" +
                z.ToString(CultureInfo.InvariantCulture) + ".bin";
        }

        /// <summary>Lowercase hex with no dashes, 64 characters.</summary>
        private static string Sha256(byte[] bytes)
        {
            // BitConverter yields uppercase bytes separated by hyphens. Removing the hyphens and
            // lowercasing gives the form that manifest rows store and compare against.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
