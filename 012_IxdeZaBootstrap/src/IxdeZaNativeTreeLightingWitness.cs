/*
 * Records stage-by-stage snapshots of a VoxelPlay environment's tree-request ring, its four light
 * queues, and the light state of one target chunk and the chunk directly below it, then writes
 * them as indented JSON. Callers can validate settings with the static ValidateOptions and
 * TryParseTarget before construction. Each Capture call checks internal state read by reflection
 * and appends one Sample to a shared Report, up to the sample cap. Flush then writes the Report to
 * a fresh absolute path, and OutputPath can derive that path from a report path. Members are
 * looked up by name, so a renamed or removed engine member surfaces as an exception during
 * Capture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using VoxelPlay;



namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaNativeTreeLightingWitness
    {
        /// <summary>
        /// Copied into every Report's profile field, so written witnesses identify their layout.
        /// </summary>
        public const string Profile = "NativeTreeLightingWitnessV1";
        /// <summary>
        /// Upper bound for the internal sampleCap, and the cap the public constructor uses.
        /// </summary>
        public const int MaxSamples = 8192;
        private const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Lets Read find an engine member whether it is public or private.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Fixed indices into a chunk's 4096-voxel array, copied into targetCells on each capture.
        /// </summary>
        private static readonly int[] TargetIndices = {16, 17, 18, 19};
        /// <summary>
        /// Same as TargetIndices, but read from the chunk below into bottomCells.
        /// </summary>
        private static readonly int[] BottomIndices = {3856, 3857, 3858, 3859};
        private readonly VoxelPlayEnvironment _environment;
        private readonly IxdeZaNativeGenerationBaselineProbe.Coord _target;
        /// <summary>
        /// The cap limits how many Capture calls succeed, and the Report collects every accepted
        /// sample.
        /// </summary>
        private readonly int _sampleCap; private readonly Report _report;
        [Serializable] public sealed class Cell { public int index; public int contentTypeIndex; public byte opaque; public byte light, torchLight; }
        /// <summary>
        /// Chunk fields stay at their defaults, and cell arrays stay null, when the chunk was
        /// absent or unpopulated at capture time.
        /// </summary>
        [Serializable] public sealed class Sample { public string stage; public int frame;
            public bool targetPresent, targetPopulated, targetLightmapIsClear, targetNeedsLightmapRebuild, targetNeedsMeshRebuild, targetInqueue;
            public bool bottomPresent, bottomPopulated, bottomLightmapIsClear, bottomNeedsLightmapRebuild, bottomNeedsMeshRebuild, bottomInqueue;
            public byte noLightValue, targetLastVoxelLight, targetLastVoxelTorchLight, bottomLastVoxelLight, bottomLastVoxelTorchLight;
            public int treeRequestFirst, treeRequestLast, treeRequestCount; public Cell[] targetCells, bottomCells;
            public int sunLightmapSpreadQueue, sunLightmapRemovalQueue, torchLightmapSpreadQueue, torchLightmapRemovalQueue; }
        /// <summary>
        /// Serialized by JsonUtility, so only these public fields reach the output file.
        /// </summary>
        [Serializable] public sealed class Report { public string target; public string profile = Profile; public int schemaVersion = 1; public List<Sample> samples = new List<Sample>(); }
        public int SampleCount { get { return _report.samples.Count; } }
        public IReadOnlyList<Sample> Samples { get { return _report.samples; } }
        public IxdeZaNativeTreeLightingWitness(VoxelPlayEnvironment environment, string target) : this(environment, target, MaxSamples) {}
        internal IxdeZaNativeTreeLightingWitness(VoxelPlayEnvironment environment, string target, int sampleCap)
        { if (environment == null) throw new ArgumentNullException("environment"); IxdeZaNativeGenerationBaselineProbe.Coord parsed;
            if (!TryParseTarget(target, out parsed)) throw new ArgumentException("Invalid canonical target coordinate.", "target");
            if (sampleCap < 1 || sampleCap > MaxSamples) throw new ArgumentOutOfRangeException("sampleCap");
            _environment = environment; _target = parsed; _sampleCap = sampleCap; _report = new Report { target = _target.Key }; }

        /// <summary>
        /// Only the canonical form is accepted: each part must round-trip through int formatting.
        /// "1,-2,3" parses, but "01,2,3", "+1,2,3", " 1,2,3" and "-0,0,0" fail because the
        /// reformatted value differs from the text.
        /// </summary>
        public static bool TryParseTarget(string text, out IxdeZaNativeGenerationBaselineProbe.Coord coordinate)
        { coordinate = null; if (text == null || text.Length > 64) return false; string[] p = text.Split(',');
            if (p.Length != 3) return false; int[] values = new int[3];
            for (int i = 0; i < 3; i++) { if (!int.TryParse(p[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out values[i])
                    || values[i].ToString(CultureInfo.InvariantCulture) != p[i]) return false; }
            // x and z must fit the signed 24-bit range and y the signed 16-bit range; anything
            // outside returns false.
            if (values[0] < -8388608 || values[0] > 8388607 || values[1] < -32768 || values[1] > 32767 || values[2] < -8388608 || values[2] > 8388607) return false;
            coordinate = new IxdeZaNativeGenerationBaselineProbe.Coord { x = values[0], y = values[1], z = values[2] }; return true; }

        public static void ValidateOptions(string target, int optionCount, bool vegetationTraceRequested, bool payloadRequested, bool allChunksRequested,
            string producerProfile, string publicationProfile, string relightProfile)
        { if (optionCount == 0) return; IxdeZaNativeGenerationBaselineProbe.Coord parsed;
            // When optionCount is zero, the witness was not requested and nothing is checked.
            // Otherwise exactly one option is allowed, with payload and all-chunk flags on,
            // vegetation tracing off, and these three profile names.
            if (optionCount != 1 || vegetationTraceRequested || !payloadRequested || !allChunksRequested || producerProfile != "BoundedNativeProducersV1" || publicationProfile != "BoundedExistingNeighboursV1" || relightProfile != "CapturedTerrainPairV1" || !TryParseTarget(target, out parsed))
                throw new ArgumentException("Tree lighting witness requires one target, paired relight/publication, all-chunk payloads, and bounded producer settlement."); }

        public void Capture(string stage)
        { if (string.IsNullOrEmpty(stage)) throw new ArgumentException("Witness stage is required.", "stage"); if (_report.samples.Count >= _sampleCap) throw new InvalidOperationException("Tree lighting witness sample cap reached.");
            if (_environment == null || !_environment.initialized || _environment.world == null) throw new InvalidOperationException("Cannot capture tree lighting witness before environment initialization.");
            // The ring array and its cursors are private engine state. Its count comes from
            // treesInCreationQueueCount, and ValidateTreeRing checks it against the cursors before
            // any chunk is touched.
            Array ring = Read(_environment, "treeRequests") as Array; int first = ReadInt(_environment, "treeRequestFirst"), last = ReadInt(_environment, "treeRequestLast"), count = ReadInt(_environment, "treesInCreationQueueCount");
            ValidateTreeRing(ring, first, last, count); VoxelChunk target = FindChunk(_environment, _target.x, _target.y, _target.z);
            // At y = -32768 there is no lower chunk inside the accepted range, so the bottom is
            // recorded as absent.
            VoxelChunk bottom = _target.y == -32768 ? null : FindChunk(_environment, _target.x, _target.y - 1, _target.z);
            Sample sample = new Sample { stage = stage, frame = Time.frameCount, noLightValue = _environment.noLightValue, treeRequestFirst = first, treeRequestLast = last, treeRequestCount = count,
                sunLightmapSpreadQueue = ReadQueueCount(_environment, "sunLightmapSpreadQueue"), sunLightmapRemovalQueue = ReadQueueCount(_environment, "sunLightmapRemovalQueue"),
                torchLightmapSpreadQueue = ReadQueueCount(_environment, "torchLightmapSpreadQueue"), torchLightmapRemovalQueue = ReadQueueCount(_environment, "torchLightmapRemovalQueue") };
            // The sample is appended only after both chunks are read, so a malformed voxel array
            // throws without adding a partial sample.
            CaptureChunk(target, sample, false); CaptureChunk(bottom, sample, true); _report.samples.Add(sample); }
        public void Flush(string path)
        { if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new ArgumentException("An absolute fresh witness path is required.", "path");
            if (File.Exists(path)) throw new IOException("Tree lighting witness output already exists: " + path);
            string dir = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir); File.WriteAllText(path, JsonUtility.ToJson(_report, true)); }
        public static string OutputPath(string reportPath)
        { if (string.IsNullOrWhiteSpace(reportPath) || !Path.IsPathRooted(reportPath)) throw new ArgumentException("An absolute report path is required.", "reportPath");
            // ChangeExtension replaces the last extension. For example, /runs/a.json becomes
            // /runs/a.tree-witness.json, and /runs/a becomes /runs/a.tree-witness.json.
            return Path.ChangeExtension(reportPath, ".tree-witness.json"); }

        private static void CaptureChunk(VoxelChunk chunk, Sample sample, bool bottom)
        { if (bottom) { sample.bottomPresent = chunk != null; if (chunk == null) return; sample.bottomPopulated = chunk.isPopulated; if (!chunk.isPopulated) return; ValidateVoxelArray(chunk);
                sample.bottomLightmapIsClear = chunk.lightmapIsClear; sample.bottomNeedsLightmapRebuild = chunk.needsLightmapRebuild; sample.bottomNeedsMeshRebuild = chunk.needsMeshRebuild; sample.bottomInqueue = chunk.inqueue;
                // Index 4095 is the final element of the 4096-voxel array.
                sample.bottomLastVoxelLight = chunk.voxels[4095].light; sample.bottomLastVoxelTorchLight = chunk.voxels[4095].torchLight; sample.bottomCells = CaptureCells(chunk, BottomIndices); return; }
            sample.targetPresent = chunk != null; if (chunk == null) return; sample.targetPopulated = chunk.isPopulated; if (!chunk.isPopulated) return; ValidateVoxelArray(chunk);
            sample.targetLightmapIsClear = chunk.lightmapIsClear; sample.targetNeedsLightmapRebuild = chunk.needsLightmapRebuild; sample.targetNeedsMeshRebuild = chunk.needsMeshRebuild; sample.targetInqueue = chunk.inqueue;
            sample.targetLastVoxelLight = chunk.voxels[4095].light; sample.targetLastVoxelTorchLight = chunk.voxels[4095].torchLight; sample.targetCells = CaptureCells(chunk, TargetIndices); }
        private static Cell[] CaptureCells(VoxelChunk chunk, int[] indices)
        { Cell[] cells = new Cell[indices.Length]; for (int i = 0; i < indices.Length; i++) { int index = indices[i]; Voxel v = chunk.voxels[index];
                // Copies the voxel's values into a new Cell, so later engine changes do not alter
                // the sample.
                cells[i] = new Cell { index = index, contentTypeIndex = v.typeIndex, opaque = v.opaque, light = v.light, torchLight = v.torchLight }; } return cells; }

        private static VoxelChunk FindChunk(VoxelPlayEnvironment environment, int x, int y, int z)
        { Vector3d position = new Vector3d(x * 16.0 + 8.0, y * 16.0 + 8.0, z * 16.0 + 8.0); return environment.GetChunk(position, false); }
        /// <summary>
        /// 4096 is 16 cubed, one voxel per cell of a 16-unit chunk, which the fixed indices and
        /// index 4095 rely on.
        /// </summary>
        private static void ValidateVoxelArray(VoxelChunk chunk) { if (chunk.voxels == null || chunk.voxels.Length != 4096) throw new InvalidDataException("Malformed voxel array in tree lighting witness chunk."); }
        private static int ReadQueueCount(VoxelPlayEnvironment environment, string name)
        { object queue = Read(environment, name); if (queue == null) throw new InvalidDataException("Native light queue unavailable: " + name); int count = ReadInt(queue, "count");
            if (count < 0 || count > 1048576) throw new InvalidDataException("Invalid native light queue count: " + name); return count; }
        private static void ValidateTreeRing(Array ring, int first, int last, int count)
        { if (ring == null || ring.Length <= 0 || first < -1 || first >= ring.Length || last < -1 || last >= ring.Length || count < 0 || count >= ring.Length || (count == 0 && first != last)) throw new InvalidDataException("Malformed native tree request ring.");
            // Walking count steps forward from first, wrapping at the ring length, must land on
            // last. For example, with length 8, first 6 and count 3 the walk visits 7, 0 and 1, so
            // last must be 1.
            int cursor = first; for (int i = 0; i < count; i++) cursor = (cursor + 1) % ring.Length; if (cursor != last) throw new InvalidDataException("Native tree request ring/count mismatch."); }
        private static object Read(object instance, string name)
        { FieldInfo field = instance.GetType().GetField(name, AnyInstance); if (field != null) return field.GetValue(instance);
            PropertyInfo property = instance.GetType().GetProperty(name, AnyInstance); if (property != null) return property.GetValue(instance, null); throw new MissingMemberException(instance.GetType().Name, name); }
        /// <summary>
        /// Only a boxed int is accepted, so a member of any other numeric type is reported as
        /// invalid rather than converted.
        /// </summary>
        private static int ReadInt(object instance, string name) { object v = Read(instance, name); if (v is int) return (int)v; throw new InvalidDataException("Invalid native integer member: " + name); }
    }
}
