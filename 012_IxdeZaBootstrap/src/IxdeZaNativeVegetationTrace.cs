/*
 * Records, on each call to Capture, one JSON line describing vegetation and tree generation state
 * for a single chunk coordinate of a VoxelPlay environment, and appends it to
 * vegetation-trace.jsonl in the given directory. Most of this state is read by reflection from
 * non-public fields of the environment, its request rings and its detail generators. Each ring and
 * count is cross-checked, and any mismatch throws InvalidDataException before the line is written.
 * The target chunk and the chunk below it are encoded with the codec and stored once per distinct
 * SHA-256 hash. Running totals on the instance make its caps apply across all Capture calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap {
    public sealed class IxdeZaNativeVegetationTrace {
        /// <summary>
        /// Read uses these flags to find both public and private instance fields, which is how the
        /// non-public queue state of the environment is reached.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        public const string FileName = "vegetation-trace.jsonl";
        readonly VoxelPlayEnvironment environment;
        readonly VoxelPlay4ChunkCodec codec;
        /// <summary>
        /// The chunk coordinate being traced. Only requests that fall inside this chunk are
        /// recorded, and the chunk's own payload is stored along with the chunk directly below it.
        /// </summary>
        readonly IxdeZaNativeGenerationBaselineProbe.Coord target;
        readonly string directory;
        /// <summary>
        /// Lowercase hex SHA-256 hashes of the payloads already written. A chunk whose encoding has
        /// not changed between samples reuses its existing file instead of being written again.
        /// </summary>
        readonly HashSet<string> payloads = new HashSet<string>();
        int samples;
        /// <summary>
        /// Running total of JSON bytes plus payload bytes written by this instance. Capture and
        /// PersistPayload both check it against the same 32 MiB cap.
        /// </summary>
        long bytes;
        [Serializable] sealed class RequestRow {
            public string queue, definition; public int ordinal, voxelIndex, growRemaining, growDirection;
            public double x, y, z; public bool allowModified;
        }
        [Serializable] sealed class TreeRow {
            public string model;
            public int rotationAtSample, sizeX, sizeY, sizeZ, offsetX, offsetY, offsetZ, bitCount, yMin;
            public TreeBitRow[] modelBits;
            public double rootX, rootY, rootZ, originalChunkX, originalChunkY, originalChunkZ, currentChunkX, currentChunkY, currentChunkZ;
            public bool treeRandomRotation, fitToTerrain, exclusiveTree, chunkNull, allowTrees, modified, isPopulated, positionMatches;
        }
        [Serializable] sealed class TreeBitRow {
            public int voxelIndex;
            public string key;
        }
        /// <summary>
        /// One JSON line. JsonUtility serializes its public fields, and observationVersion is
        /// written on every row so readers can tell which layout they have.
        /// </summary>
        [Serializable] sealed class Sample {
            public string phase, target, payloadFile, payloadSha256, bottomTarget, bottomPayloadFile, bottomPayloadSha256;
            public int frame, queued, deferred, treeBeforeCreateSubscribers, treeAfterCreateSubscribers;
            public bool exists, populated, allowTrees, modified, vegetationEnabled, bottomExists, bottomPopulated;
            public bool lightmapIsClear, needsLightmapRebuild, needsMeshRebuild, inqueue, isAboveSurface, isExterior;
            public bool bottomLightmapIsClear, bottomNeedsLightmapRebuild, bottomNeedsMeshRebuild, bottomInqueue,
                bottomIsAboveSurface, bottomIsExterior;
            public int renderingFrame, bottomRenderingFrame;
            public byte noLightValue, lastVoxelLight, lastVoxelTorchLight, bottomLastVoxelLight, bottomLastVoxelTorchLight;
            public int treeQueued, targetCommittedClearDisableTrees;
            public int observationVersion = 4;
            public List<RequestRow> requests = new List<RequestRow>();
            public List<TreeRow> trees = new List<TreeRow>();
        }

        /// <summary>
        /// Accepts exactly three comma-separated integers in canonical invariant form. Each part
        /// must round-trip through ToString, so "+5", "05", " 5" and "-0" are all rejected, even
        /// though int.TryParse accepts some of them.
        /// </summary>
        public static bool TryParseTarget(string text, out IxdeZaNativeGenerationBaselineProbe.Coord coordinate) {
            coordinate = null;
            // Null input, or anything longer than 64 characters, is rejected before it is split.
            if (text == null || text.Length > 64) return false;
            string[] parts = text.Split(',');
            if (parts.Length != 3) return false;
            int[] value = new int[3];
            for (int index = 0; index < 3; index++) {
                if (!int.TryParse(parts[index], NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out value[index]) || value[index].ToString(
                    CultureInfo.InvariantCulture) != parts[index]) return false;
            }
            // Bounds are checked as written: x and z must lie in -8388608..8388607, and y must fit
            // in Int16. On every failure path the out coordinate stays null.
            if (value[0] < -8388608 || value[0] > 8388607 || value[1] < Int16.MinValue ||
                value[1] > Int16.MaxValue || value[2] < -8388608 || value[2] > 8388607) return false;
            coordinate = new IxdeZaNativeGenerationBaselineProbe.Coord {
                x = value[0], y = value[1], z = value[2]
            };
            return true;
        }
        public IxdeZaNativeVegetationTrace(VoxelPlayEnvironment environment,
            VoxelPlay4ChunkCodec codec, string target, string directory) {
            // A malformed target stops construction with ArgumentException. The environment, codec
            // and directory are stored without any check.
            if (!TryParseTarget(target, out this.target)) throw new ArgumentException("Invalid trace coordinate.");
            this.environment = environment; this.codec = codec; this.directory = directory;
        }

        public void Capture(string phase) {
            // The counter is incremented before the check, so the 8193rd call throws and every
            // later call throws as well.
            if (++samples > 8192) throw new InvalidDataException("Vegetation trace sample cap exceeded.");
            Sample sample = new Sample {
                phase = phase, frame = Time.frameCount,
                target = target.Key, queued = environment.vegetationInCreationQueueCount,
                deferred = (int)Read(environment, "pendingDeferredVegetationCount"),
                vegetationEnabled = environment.enableVegetation, bottomTarget = target.y != Int16.MinValue ?
                    target.x + "," + (target.y - 1) + "," + target.z : null,
                noLightValue = environment.noLightValue
            };
            // Both counts are bounded by the ring size of 20000 before they are used to drive any
            // loop.
            if (sample.queued < 0 || sample.queued > 20000 || sample.deferred < 0 || sample.deferred > 20000)
                throw new InvalidDataException("Invalid vegetation queue counts.");
            Array requests = (Array)Read(environment, "vegetationRequests");
            int first = (int)Read(environment, "vegetationRequestFirst");
            int last = (int)Read(environment, "vegetationRequestLast");
            if (requests == null || requests.Length != 20000 || first < -1 || first >= requests.Length ||
                last < -1 || last >= requests.Length)
                throw new InvalidDataException("Unknown vegetation ring.");
            // The walk advances before it reads, so it visits slots first+1 through first+queued,
            // modulo 20000. For example, first=19998 with queued=3 reads 19999, 0 and 1, and last
            // must then be 1. With first=-1 and nothing queued, last must be -1.
            int index = first;
            for (int item = 0; item < sample.queued; item++) {
                index = (index + 1) % requests.Length;
                // Every queued request is walked so the end index can be checked. AddRequest keeps
                // only the requests whose position lies inside the target chunk.
                AddRequest(sample, requests.GetValue(index), "queued", item);
            }
            if (index != last) throw new InvalidDataException("Vegetation ring/count mismatch.");
            CaptureTreeRequests(environment, sample);
            // A null generator list is treated as empty. The count below sums matching writes over
            // every IsekaiLandmarkGenerator, keyed by the target coordinate as a Vector3Int.
            foreach (VoxelPlayDetailGenerator generator in environment.world.detailGenerators ??
                Array.Empty<VoxelPlayDetailGenerator>()) {
                if (!(generator is IsekaiLandmarkGenerator)) continue;
                IDictionary committed = (IDictionary)Read(generator, "_committedChunkWrites");
                Vector3Int key = new Vector3Int(target.x, target.y, target.z);
                if (!committed.Contains(key)) continue;
                IList writes = (IList)committed[key];
                if (writes.Count > 1048576) throw new InvalidDataException("Committed write trace bound exceeded.");
                // A write is counted only when both ClearVoxel and DisableTrees are set. Having
                // just one of the two flags does not count.
                foreach (object write in writes)
                    if (((DeferredVoxelWriteFlags)Read(write, "Flags") &
                        (DeferredVoxelWriteFlags.ClearVoxel | DeferredVoxelWriteFlags.DisableTrees)) ==
                        (DeferredVoxelWriteFlags.ClearVoxel | DeferredVoxelWriteFlags.DisableTrees))
                        sample.targetCommittedClearDisableTrees++;
            }
            IDictionary deferred = (IDictionary)Read(environment, "pendingDeferredVegetation");
            int item2 = 0;
            // The ordinal restarts at zero for each dictionary entry, while item2 counts across
            // all entries. The total must equal pendingDeferredVegetationCount read earlier.
            foreach (DictionaryEntry entry in deferred) {
                int ordinal = 0;
                foreach (object request in (IList)entry.Value) {
                    if (++item2 > 20000) throw new InvalidDataException("Deferred vegetation trace cap exceeded.");
                    AddRequest(sample, request, "deferred", ordinal++);
                }
            }
            if (item2 != sample.deferred) throw new InvalidDataException("Deferred vegetation count mismatch.");
            // Int32.MinValue marks "no bottom chunk", so the else-branch never matches when the
            // target is at the lowest y.
            int bottomY = target.y == Int16.MinValue ? Int32.MinValue : target.y - 1;
            foreach (VoxelChunk chunk in environment.GetChunks()) {
                if (chunk == null) continue;
                // At most one resident chunk may match each coordinate. A second match throws
                // rather than overwriting the fields already set.
                if (Matches(chunk, target.x, target.y, target.z)) {
                    if (sample.exists) throw new InvalidDataException("Duplicate resident target chunk coordinate.");
                    sample.exists = true; sample.populated = chunk.isPopulated;
                    sample.allowTrees = chunk.allowTrees; sample.modified = chunk.modified;
                    CaptureLighting(chunk, sample, false);
                    PersistPayload(chunk, out sample.payloadFile, out sample.payloadSha256);
                } else if (bottomY != Int32.MinValue && Matches(chunk, target.x, bottomY, target.z)) {
                    if (sample.bottomExists) throw new InvalidDataException(
                        "Duplicate resident bottom chunk coordinate.");
                    sample.bottomExists = true; sample.bottomPopulated = chunk.isPopulated;
                    CaptureLighting(chunk, sample, true);
                    PersistPayload(chunk, out sample.bottomPayloadFile, out sample.bottomPayloadSha256);
                }
            }
            // Unlike payloads, the JSON line is added to the byte total before the cap check. A
            // line that crosses 32 MiB therefore throws and is not written, but the total stays
            // raised.
            string json = JsonUtility.ToJson(sample) + "\n";
            bytes += Encoding.UTF8.GetByteCount(json);
            if (bytes > 32 * 1024 * 1024) throw new InvalidDataException("Vegetation trace byte cap exceeded.");
            File.AppendAllText(Path.Combine(directory, FileName), json, new UTF8Encoding(false));
        }

        /// <summary>
        /// A chunk matches when each position component equals coord*16+8. For example, coordinate
        /// (2,-1,0) matches position (40,-8,8).
        /// </summary>
        static bool Matches(VoxelChunk chunk, int x, int y, int z) {
            return chunk.position.x == x * 16d + 8d && chunk.position.y == y * 16d + 8d &&
                chunk.position.z == z * 16d + 8d;
        }
        /// <summary>
        /// The bottom flag picks which set of Sample fields to fill, so the target and bottom
        /// chunks share this single reader.
        /// </summary>
        static void CaptureLighting(VoxelChunk chunk, Sample sample, bool bottom) {
            if (chunk.voxels == null || chunk.voxels.Length != 4096)
                throw new InvalidDataException("Malformed voxel array in resident trace chunk.");
            // The light and torchLight of the final entry in the 4096-voxel array are recorded.
            const int lastVoxelIndex = 4095;
            if (bottom) {
                sample.bottomLightmapIsClear = chunk.lightmapIsClear;
                sample.bottomLastVoxelLight = chunk.voxels[lastVoxelIndex].light;
                sample.bottomLastVoxelTorchLight = chunk.voxels[lastVoxelIndex].torchLight;
                sample.bottomNeedsLightmapRebuild = chunk.needsLightmapRebuild;
                sample.bottomNeedsMeshRebuild = chunk.needsMeshRebuild;
                sample.bottomInqueue = chunk.inqueue;
                sample.bottomIsAboveSurface = chunk.isAboveSurface;
                sample.bottomIsExterior = false;
                sample.bottomRenderingFrame = chunk.renderingFrame;
            } else {
                sample.lightmapIsClear = chunk.lightmapIsClear;
                sample.lastVoxelLight = chunk.voxels[lastVoxelIndex].light;
                sample.lastVoxelTorchLight = chunk.voxels[lastVoxelIndex].torchLight;
                sample.needsLightmapRebuild = chunk.needsLightmapRebuild;
                sample.needsMeshRebuild = chunk.needsMeshRebuild;
                sample.inqueue = chunk.inqueue;
                sample.isAboveSurface = chunk.isAboveSurface;
                sample.isExterior = false;
                sample.renderingFrame = chunk.renderingFrame;
            }
        }
        /// <summary>
        /// The file name is always returned, even for a repeated hash, so every sample row can name
        /// its payload. Only the first sighting of a hash is checked against the caps and written
        /// to disk.
        /// </summary>
        void PersistPayload(VoxelChunk chunk, out string file, out string sha) {
            if (chunk.voxels == null || chunk.voxels.Length != 4096)
                throw new InvalidDataException("Malformed voxel array in resident trace chunk.");
            byte[] payload = codec.Encode(chunk);
            using (SHA256 hash = SHA256.Create())
                sha = BitConverter.ToString(hash.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
            file = "vegetation_trace_" + sha + ".bin";
            if (!payloads.Add(sha)) return;
            // This allows up to 256 distinct payload files. Any further new hash throws.
            if (payloads.Count > 256) throw new InvalidDataException("Vegetation trace payload cap exceeded.");
            if (bytes + payload.Length > 32 * 1024 * 1024)
                throw new InvalidDataException("Vegetation trace byte cap exceeded.");
            bytes += payload.Length;
            File.WriteAllBytes(Path.Combine(directory, file), payload);
        }
        /// <summary>
        /// Subscriber counts and every queued tree are recorded, whatever chunk each tree belongs
        /// to. The ring is validated first, then walked again here with the same end check.
        /// </summary>
        static void CaptureTreeRequests(VoxelPlayEnvironment source, Sample sample) {
            sample.treeBeforeCreateSubscribers = TreeBeforeCreateSubscriberCount(source);
            sample.treeAfterCreateSubscribers = TreeAfterCreateSubscriberCount(source);
            Array requests = (Array)Read(source, "treeRequests");
            int first = (int)Read(source, "treeRequestFirst");
            int last = (int)Read(source, "treeRequestLast");
            int count = (int)Read(source, "treesInCreationQueueCount");
            ValidateTreeRing(requests, first, last, count);
            int index = first;
            int geometryBits = 0;
            long geometryBytes = 0;
            for (int item = 0; item < count; item++) {
                index = (index + 1) % requests.Length;
                object request = requests.GetValue(index);
                Vector3d root = (Vector3d)Read(request, "rootPosition");
                Vector3d originalChunkPosition = (Vector3d)Read(request, "chunkOriginalPosition");
                ModelDefinition model = (ModelDefinition)Read(request, "tree");
                VoxelChunk chunk = (VoxelChunk)Read(request, "chunk");
                // The budget is reserved before the row is built, so an oversized model throws
                // before its bit rows are allocated.
                ReserveTreeGeometryBudget(model, ref geometryBits, ref geometryBytes);
                TreeRow row = CreateTreeRow(model, root);
                bool chunkNull = ReferenceEquals(chunk, null);
                row.originalChunkX = originalChunkPosition.x; row.originalChunkY = originalChunkPosition.y;
                row.originalChunkZ = originalChunkPosition.z; row.chunkNull = chunkNull;
                if (!chunkNull) {
                    Vector3d currentChunkPosition = chunk.position;
                    row.currentChunkX = currentChunkPosition.x; row.currentChunkY = currentChunkPosition.y;
                    row.currentChunkZ = currentChunkPosition.z; row.allowTrees = chunk.allowTrees;
                    row.modified = chunk.modified; row.isPopulated = chunk.isPopulated;
                    // Compares the chunk the request now points to with the position recorded when
                    // the request was queued. When the chunk is null, the current-position fields
                    // keep their defaults.
                    row.positionMatches = currentChunkPosition == originalChunkPosition;
                }
                sample.trees.Add(row);
            }
            if (index != last) throw new InvalidDataException("Tree request ring/count mismatch.");
            sample.treeQueued = count;
        }
        /// <summary>
        /// Budgets accumulate over all trees in one sample through the ref totals. Each bit is
        /// estimated at 64 bytes plus 6 per character of its voxel definition name, so a bit named
        /// "Leaves" costs 100. Totals are updated only after the whole model fits.
        /// </summary>
        static void ReserveTreeGeometryBudget(ModelDefinition model, ref int observedBits,
            ref long estimatedBytes) {
            // A null model, or one without bits, reserves nothing and is still recorded by
            // CreateTreeRow with zero sizes.
            if (model == null || model.bits == null) return;
            const int maxBits = 65536; const long maxBytes = 4L * 1024 * 1024;
            if (model.bits.Length > maxBits - observedBits)
                throw new InvalidDataException("Tree geometry observation exceeds 65536 aggregate bits.");
            long nextBytes = estimatedBytes;
            foreach (ModelBit bit in model.bits) {
                string key = bit.voxelDefinition == null ? null : bit.voxelDefinition.name;
                nextBytes += 64L + 6L * (key == null ? 0 : key.Length);
                if (nextBytes > maxBytes) throw new InvalidDataException(
                    "Tree geometry observation exceeds 4 MiB per sample.");
            }
            observedBits += model.bits.Length; estimatedBytes = nextBytes;
        }
        /// <summary>
        /// A null model yields a row with a null name, zero sizes and offsets, an empty bit list
        /// and rotation -1. The root coordinates are always filled in.
        /// </summary>
        static TreeRow CreateTreeRow(ModelDefinition model, Vector3d root) {
            if (model != null && model.bits != null && model.bits.Length > 65536)
                throw new InvalidDataException("Tree geometry observation exceeds 65536 bits.");
            int rotation = GetTreeRotation(model, root);
            return new TreeRow {
            model = model == null ? null : model.name,
            rotationAtSample = rotation, sizeX = model == null ? 0 : model.sizeX,
            sizeY = model == null ? 0 : model.sizeY,
            sizeZ = model == null ? 0 : model.sizeZ,
            offsetX = model == null ? 0 : model.offsetX,
            offsetY = model == null ? 0 : model.offsetY,
            offsetZ = model == null ? 0 : model.offsetZ,
            bitCount = model == null || model.bits == null ? 0 : model.bits.Length,
            yMin = model == null ? 0 : model.yMin,
            modelBits = model == null || model.bits == null ? Array.Empty<TreeBitRow>() :
                Array.ConvertAll(model.bits, delegate(ModelBit bit) { return new TreeBitRow {
                    voxelIndex = bit.voxelIndex,
                    key = bit.voxelDefinition == null ? null : bit.voxelDefinition.name }; }),
            treeRandomRotation = model != null && model.treeRandomRotation,
            fitToTerrain = model != null && model.fitToTerrain,
            exclusiveTree = model != null && model.exclusiveTree,
            rootX = root.x, rootY = root.y, rootZ = root.z
            };
        }
        /// <summary>
        /// Rotation is -1 for a null model and 0 when random rotation is off. Otherwise it is
        /// computed from the root position by WorldRand.RangeNoState with bounds 0 and 4.
        /// </summary>
        static int GetTreeRotation(ModelDefinition model, Vector3d root) {
            return model == null ? -1 :
                model.treeRandomRotation ? WorldRand.RangeNoState(0, 4, root, 1) : 0;
        }
        /// <summary>
        /// The event's backing field is read by reflection. A null delegate counts as zero
        /// subscribers, and a missing field throws MissingFieldException.
        /// </summary>
        static int TreeAfterCreateSubscriberCount(VoxelPlayEnvironment source) {
            FieldInfo field = typeof(VoxelPlayEnvironment).GetField("OnTreeAfterCreate", Fields)
                ?? throw new MissingFieldException(typeof(VoxelPlayEnvironment).FullName, "OnTreeAfterCreate");
            Delegate subscribers = (Delegate)field.GetValue(source);
            return subscribers == null ? 0 : subscribers.GetInvocationList().Length;
        }
        static int TreeBeforeCreateSubscriberCount(VoxelPlayEnvironment source) {
            FieldInfo field = typeof(VoxelPlayEnvironment).GetField("OnTreeBeforeCreate", Fields)
                ?? throw new MissingFieldException(typeof(VoxelPlayEnvironment).FullName, "OnTreeBeforeCreate");
            Delegate subscribers = (Delegate)field.GetValue(source);
            return subscribers == null ? 0 : subscribers.GetInvocationList().Length;
        }
        /// <summary>
        /// A count of exactly 20000 is rejected here, which is stricter than the vegetation check
        /// in Capture. The walk repeats CaptureTreeRequests' stepping without reading any slots.
        /// </summary>
        static void ValidateTreeRing(Array ring, int first, int last, int count) {
            if (ring == null || ring.Length != 20000 || count < 0 || count >= 20000 ||
                first < -1 || first >= ring.Length || last < -1 || last >= ring.Length)
                throw new InvalidDataException("Unknown tree request ring or count.");
            int index = first;
            for (int item = 0; item < count; item++) index = (index + 1) % ring.Length;
            if (index != last) throw new InvalidDataException("Tree request ring/count mismatch.");
        }
        /// <summary>
        /// Requests are filtered by floor(position/16) on each axis, so negative positions map to
        /// negative chunks. For example, x=-0.5 falls in chunk -1.
        /// </summary>
        void AddRequest(Sample sample, object request, string queue, int ordinal) {
            Vector3d position = (Vector3d)Read(request, "position");
            if (Math.Floor(position.x / 16.0) != target.x || Math.Floor(position.y / 16.0) != target.y ||
                Math.Floor(position.z / 16.0) != target.z) return;
            VoxelDefinition definition = (VoxelDefinition)Read(request, "vd");
            // The position is made local to the chunk. With target (1,0,0) and position
            // (20.5,3.2,7.9), the local x, y, z are 4, 3 and 7, and voxelIndex is
            // 3*256+7*16+4=884.
            int x = (int)Math.Floor(position.x) - target.x * 16;
            int y = (int)Math.Floor(position.y) - target.y * 16;
            int z = (int)Math.Floor(position.z) - target.z * 16;
            sample.requests.Add(new RequestRow { queue = queue, ordinal = ordinal,
                definition = definition == null ? null : definition.name,
                x = position.x, y = position.y, z = position.z,
                voxelIndex = y * 16 * 16 + z * 16 + x,
                growRemaining = (int)Read(request, "growRemaining"),
                growDirection = (int)Read(request, "growDirection"),
                allowModified = (bool)Read(request, "allowModified") });
        }
        /// <summary>
        /// Looks up the field on the instance's runtime type by name. A missing field throws
        /// MissingFieldException instead of returning null.
        /// </summary>
        static object Read(object instance, string name) {
            FieldInfo field = instance.GetType().GetField(name, Fields) ?? throw new MissingFieldException(name);
            return field.GetValue(instance);
        }
    }
}
