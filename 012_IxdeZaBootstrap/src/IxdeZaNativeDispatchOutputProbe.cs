/*
 * Runs the Terrain3D generator twice over the same four chunk columns, first with
 * multiThreadGeneration off and then on, and compares the captured outputs field by field.
 * CaptureJson checks preconditions and saves the environment flags and the two cached slice
 * delegates. It then calls CaptureProfile once per mode. CaptureProfile installs fresh SliceTap
 * wrappers through WrapPhase so each call is counted per thread, samples column info, paints three
 * detached chunks per column and hashes each chunk's stable encoding. A finally block restores the
 * flags and delegates and destroys every probe GameObject, whether the run passed or threw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Captures Terrain3D column and detached-chunk outputs once with sequential
    /// and once with multi-threaded generation, and reports whether they match.
    /// The cached slice delegates are wrapped through reflection to record which
    /// threads run them; environment flags and delegates are restored afterwards.
    /// </summary>
    public static class IxdeZaNativeDispatchOutputProbe
    {
        /// <summary>
        /// Chunk-column coordinates as (chunkX, chunkZ) pairs. GetColumnInfo receives them
        /// multiplied by 16, so (2, 1) is sampled at world (32, 16). The four pairs give 4 columns
        /// and 12 chunks.
        /// </summary>
        private static readonly int[,] Columns = { { -1, -1 }, { 0, 0 }, { 1, -1 }, { 2, 1 } };
        /// <summary>
        /// Index 136 of the 256-entry height map, that is 8 full rows of 16 plus 8. Its height is
        /// bounds-checked and also picks the vertical band of chunks painted for that column.
        /// </summary>
        private const int SampleIndex = 16 * 8 + 8;

        /// <summary>
        /// Serialized by JsonUtility, so only public fields appear in the output. coverage is true
        /// only when outputs match, both phases were called, both phases saw a non-owner thread in
        /// the dispatched run, and each profile had a partly filled chunk.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public int schemaVersion = 1;
            public string scope = "Terrain3D four-column, twelve-detached-chunk output parity; no publication or full meshing proof.";
            public bool complete;
            /// <summary>
            /// Managed thread id of the caller. SliceTap counts a call as a worker call whenever it
            /// runs on any other thread.
            /// </summary>
            public int ownerThreadId;
            public Profile baseline;
            public Profile dispatched;
            public bool outputsMatch;
            public bool backgroundWorkerWitness;
            public bool mixedChunkCoverage;
            public bool coverage;
            public string failure;
        }
        /// <summary>
        /// One run's captures, in visit order. ProfilesEqual compares rows by index, so both runs
        /// must visit columns in the same order; CaptureJson passes the same reverse flag to both.
        /// </summary>
        [Serializable] public sealed class Profile
        {
            public string name;
            public bool multiThreadGeneration;
            public bool treesEnabled;
            public bool vegetationEnabled;
            public bool oresEnabled;
            public int columns;
            public int chunks;
            public int workerCount;
            /// <summary>
            /// Sum of workerCalls over both callback rows of this profile.
            /// </summary>
            public int workerCallbackCount;
            public List<ColumnRow> columnRows = new List<ColumnRow>();
            public List<ChunkRow> chunkRows = new List<ChunkRow>();
            public List<CallbackRow> callbacks = new List<CallbackRow>();
        }
        /// <summary>
        /// Float fields are stored as raw IEEE bits so equality is exact: 0.0 and -0.0 differ, and
        /// NaNs with identical bits compare equal.
        /// </summary>
        [Serializable] public sealed class ColumnRow
        {
            public int chunkX;
            public int chunkZ;
            /// <summary>
            /// Index from 0 to 255 into that column's height map.
            /// </summary>
            public int row;
            public int heightBits;
            public int moistureBits;
            public int biomeMixingWeightBits;
            public string biome;
            public string secondaryBiome;
        }
        /// <summary>
        /// chunkY is the painted chunk's base y divided by 16. Base y is always a multiple of 16,
        /// so the division is exact.
        /// </summary>
        [Serializable] public sealed class ChunkRow
        {
            public int chunkX;
            public int chunkY;
            public int chunkZ;
            public int nonEmpty;
            public bool paintResult;
            public bool isAboveSurface;
            public bool hasSmoothCandidate;
            /// <summary>
            /// Lowercase hex SHA-256 of the codec's stable encoding, 64 characters long.
            /// </summary>
            public string stablePayloadSha256;
        }
        /// <summary>
        /// Per-phase counters that SliceTap fills under a lock, because worker threads may
        /// increment them concurrently.
        /// </summary>
        [Serializable] public sealed class CallbackRow
        {
            public string phase;
            /// <summary>
            /// Holds the name of the wrapped Terrain3DGenerator field, not the generator method
            /// that calls through it.
            /// </summary>
            public string method;
            public int calls;
            public int ownerThreadCalls;
            public int workerCalls;
            /// <summary>
            /// Distinct thread ids, in the order they were first seen.
            /// </summary>
            public List<int> threadIds = new List<int>();
        }

        /// <summary>
        /// Returns the indented JSON report on success. On any failure, including mismatched
        /// outputs, it throws InvalidOperationException whose message is the JSON report with
        /// failure filled in and whose inner exception is the cause. Environment state is restored
        /// either way.
        /// </summary>
        public static string CaptureJson(VoxelPlayEnvironment env, Terrain3DGenerator terrain,
            VoxelPlay4ChunkCodec codec, IxdeZaGenerationReferenceCatalog catalog, bool reverse)
        {
            if (env == null || terrain == null || codec == null || catalog == null)
                throw new ArgumentNullException("Probe inputs must all be supplied.");
            // The environment must be the initialized singleton, currently disabled, and driving
            // this exact generator. That way the probe runs on the live configuration without the
            // environment generating on its own.
            if (!env.initialized || env.enabled || env != VoxelPlayEnvironment.instance ||
                env.world == null || env.world.terrainGenerator != terrain)
                throw new InvalidOperationException("Probe requires the initialized, disabled singleton environment and its active Terrain3D generator.");
            if (!terrain.isInitialized)
                throw new InvalidOperationException("Terrain3DGenerator must already be initialized; this probe never initializes it.");
            // The baseline run must start from sequential mode. The saved flag is written back in
            // finally.
            if (env.multiThreadGeneration)
                throw new InvalidOperationException("Environment must enter the probe with multiThreadGeneration=false.");
            // The width is computed in double so the subtraction of two large floats keeps its
            // precision. For example, min -100 and max 300 pass, while min 0 and max 70000 fail
            // the 65536 width limit.
            if (float.IsNaN(terrain.minHeight) || float.IsInfinity(terrain.minHeight) || float.IsNaN(terrain.maxHeight) || float.IsInfinity(terrain.maxHeight) ||
                terrain.maxHeight < terrain.minHeight || Math.Abs(terrain.minHeight) > 1000000f || Math.Abs(terrain.maxHeight) > 1000000f ||
                (double)terrain.maxHeight - terrain.minHeight > 65536.0)
                throw new InvalidOperationException("Terrain height range must be finite, within +/-1000000, ordered, and no wider than 65536.");
            if (terrain.Steps == null || terrain.Steps.Length < 1 || terrain.Steps.Length > 4096)
                throw new InvalidOperationException("Terrain graph must contain between 1 and 4096 steps.");

            Report report = new Report { ownerThreadId = Thread.CurrentThread.ManagedThreadId };
            bool oldMt = env.multiThreadGeneration;
            bool oldTrees = env.enableTrees;
            bool oldVeg = env.enableVegetation;
            bool oldOre = env.enableOres;
            List<GameObject> owned = new List<GameObject>();
            // The cached delegates are private, so they are found by reflection. This lookup and
            // the reads below run before try, so a missing field throws MissingFieldException
            // directly, with no report and nothing yet to restore.
            FieldInfo heightField = FindField(typeof(Terrain3DGenerator), "cachedExecuteHeightMapSlice");
            FieldInfo haloField = FindField(typeof(Terrain3DGenerator), "cachedExecuteHaloSlice");
            // These originals are captured once and passed to both profiles, so each profile wraps
            // the real delegate rather than the previous tap. Otherwise the second run's calls
            // would pass through two taps and be counted twice.
            Delegate originalHeight = (Delegate)heightField.GetValue(terrain);
            Delegate originalHalo = (Delegate)haloField.GetValue(terrain);
            try
            {
                if (originalHeight == null || originalHalo == null)
                    throw new InvalidOperationException("Terrain3D cached slice delegates are not initialized.");
                // Trees, vegetation and ores are switched off for both runs so only terrain
                // painting feeds the compared output. Each profile records these flags.
                env.enableTrees = env.enableVegetation = env.enableOres = false;
                report.baseline = CaptureProfile("baseline", false, env, terrain, codec, catalog, reverse, report.ownerThreadId, owned, heightField, haloField, originalHeight, originalHalo);
                report.dispatched = CaptureProfile("dispatched", true, env, terrain, codec, catalog, reverse, report.ownerThreadId, owned, heightField, haloField, originalHeight, originalHalo);
                report.outputsMatch = ProfilesEqual(report.baseline, report.dispatched);
                report.backgroundWorkerWitness = HasWorkerCallback(report.dispatched, "column") && HasWorkerCallback(report.dispatched, "paint");
                report.mixedChunkCoverage = HasMixedChunk(report.baseline) && HasMixedChunk(report.dispatched);
                report.coverage = report.outputsMatch && HasCallbacks(report.dispatched) &&
                    report.backgroundWorkerWitness && report.mixedChunkCoverage;
                report.complete = false;
                // Failure text is chosen in priority order. Only a mismatch aborts; the other
                // shortfalls leave coverage false and record the reason in the returned JSON.
                if (!report.outputsMatch) report.failure = "Sequential and dispatched terrain outputs differ.";
                else if (!HasCallbacks(report.dispatched)) report.failure = "One or more dispatched methods did not reach an observed callback.";
                else if (!report.backgroundWorkerWitness) report.failure = "Both GetColumnInfo and PaintChunk must have an observed dispatched worker callback.";
                else if (!report.mixedChunkCoverage) report.failure = "No mixed empty/nonempty detached chunk output was observed in each profile.";
                // This throw is caught by the handler below, which replaces failure with the
                // exception type and message and rethrows with the JSON.
                if (!report.outputsMatch) throw new InvalidOperationException(report.failure);
                return UnityEngine.JsonUtility.ToJson(report, true);
            }
            catch (Exception ex)
            {
                report.failure = ex.GetType().Name + ": " + ex.Message;
                // The serialized partial report becomes the exception message, so callers receive
                // whatever profiles were captured before the failure.
                throw new InvalidOperationException(UnityEngine.JsonUtility.ToJson(report, true), ex);
            }
            finally
            {
                // Runs on success and on failure, restoring the original flags and delegates so
                // the probe's taps never outlive the call.
                env.multiThreadGeneration = oldMt;
                env.enableTrees = oldTrees;
                env.enableVegetation = oldVeg;
                env.enableOres = oldOre;
                heightField.SetValue(terrain, originalHeight);
                haloField.SetValue(terrain, originalHalo);
                // Probe GameObjects are destroyed newest first. In play mode Destroy is used and
                // takes effect at end of frame; in edit mode DestroyImmediate is used, because
                // Destroy is not allowed there.
                for (int i = owned.Count - 1; i >= 0; i--)
                    if (owned[i] != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(owned[i]); else UnityEngine.Object.DestroyImmediate(owned[i]); }
            }
        }

        /// <summary>
        /// Stands in for a cached slice delegate. It records the calling thread into one
        /// CallbackRow, then forwards the same arguments to the original delegate.
        /// </summary>
        private sealed class SliceTap
        {
            private readonly Delegate _original;
            private readonly CallbackRow _row;
            private readonly int _owner;
            public SliceTap(Delegate original, CallbackRow row, int owner) { _original = original; _row = row; _owner = owner; }
            /// <summary>
            /// Its parameter list must match the delegate type of the wrapped field, or
            /// Delegate.CreateDelegate in WrapPhase throws.
            /// </summary>
            public void Invoke(int workerId, int start, int end, float[] values)
            {
                int thread = Thread.CurrentThread.ManagedThreadId;
                lock (_row)
                {
                    _row.calls++;
                    if (thread == _owner) _row.ownerThreadCalls++; else _row.workerCalls++;
                    if (!_row.threadIds.Contains(thread)) _row.threadIds.Add(thread);
                }
                // DynamicInvoke goes through reflection, so an exception from the original arrives
                // wrapped in TargetInvocationException.
                _original.DynamicInvoke(workerId, start, end, values);
            }
        }

        /// <summary>
        /// Switches the environment into the requested mode and installs fresh taps. For each
        /// column it samples the 256 height-map entries and paints three stacked detached chunks
        /// around the sampled height, recording every result. It leaves multiThreadGeneration and
        /// the tapped delegates set, and CaptureJson restores them.
        /// </summary>
        private static Profile CaptureProfile(string name, bool dispatched, VoxelPlayEnvironment env,
            Terrain3DGenerator terrain, VoxelPlay4ChunkCodec codec, IxdeZaGenerationReferenceCatalog catalog, bool reverse,
            int owner, List<GameObject> owned, FieldInfo heightField, FieldInfo haloField, Delegate originalHeight, Delegate originalHalo)
        {
            env.multiThreadGeneration = dispatched;
            Profile p = new Profile
            {
                name = name,
                multiThreadGeneration = dispatched,
                treesEnabled = env.enableTrees,
                vegetationEnabled = env.enableVegetation,
                oresEnabled = env.enableOres,
                columns = Columns.GetLength(0),
                chunks = Columns.GetLength(0) * 3
            };
            // workerCount is read from the generator's paint dispatcher; it is reported as 0 when
            // there is no dispatcher.
            object dispatcher = FindField(typeof(Terrain3DGenerator), "paintDispatcher").GetValue(terrain);
            p.workerCount = dispatcher == null ? 0 : (int)FindField(dispatcher.GetType(), "workerCount").GetValue(dispatcher);
            List<CallbackRow> rows = new List<CallbackRow>();
            // The column phase is wrapped before the paint phase because HasCallbacks relies on
            // rows[0] being column and rows[1] being paint.
            WrapPhase("column", originalHeight, heightField, terrain, owner, rows);
            WrapPhase("paint", originalHalo, haloField, terrain, owner, rows);
            for (int visit = 0; visit < Columns.GetLength(0); visit++)
            {
                // With reverse set, columns are visited last to first, so visit 0 uses (2, 1).
                int i = reverse ? Columns.GetLength(0) - 1 - visit : visit;
                int x = Columns[i, 0], z = Columns[i, 1];
                HeightMapInfo[] map = new HeightMapInfo[256];
                terrain.GetColumnInfo(x * 16.0, z * 16.0, map);
                float sampled = map[SampleIndex].height;
                // This bound keeps the later cast of the height to int within range.
                if (!float.IsFinite(sampled) || sampled < -1000000f || sampled > 1000000f)
                    throw new InvalidOperationException("Sampled terrain height at column " + x + "," + z + " is non-finite or outside the supported +/-1e6 bound.");
                for (int row = 0; row < map.Length; row++)
                {
                    HeightMapInfo h = map[row];
                    p.columnRows.Add(new ColumnRow { chunkX = x, chunkZ = z, row = row, heightBits = BitConverter.SingleToInt32Bits(h.height), moistureBits = BitConverter.SingleToInt32Bits(h.moisture), biomeMixingWeightBits = BitConverter.SingleToInt32Bits(h.biomeMixingWeight), biome = StableBiome(catalog, h.biome), secondaryBiome = StableBiome(catalog, h.biomeSecondary) });
                }
                // Rounds the sampled height down to a chunk boundary, including for negatives.
                // 37.2 floors to 37 and gives 32. -3.5 floors to -4, FloorDiv gives -1, so the
                // result is -16, where plain integer division would give 0.
                int baseY = FloorDiv((int)Math.Floor(map[SampleIndex].height), 16) * 16;
                // Paints the chunk holding the surface sample plus one chunk below and one above;
                // for a base of 32 that is bases 16, 32 and 48.
                for (int dy = -1; dy <= 1; dy++)
                {
                    int y = baseY + dy * 16;
                    GameObject go = new GameObject("IxdeZaDispatchProbe." + name + "." + x + "." + y + "." + z);
                    owned.Add(go);
                    // The chunk gets a fresh 16x16x16 voxel array and is positioned at the chunk
                    // centre. For example, chunkX 2 with base y 32 and chunkZ 1 is centred at (40,
                    // 40, 24).
                    VoxelChunk chunk = go.AddComponent<VoxelChunk>();
                    chunk.voxels = new Voxel[4096];
                    chunk.position = new Vector3d((float)(x * 16 + 8), (float)(y + 8), (float)(z * 16 + 8));
                    // Trees stay off on the chunk as well as in the environment.
                    chunk.allowTrees = false;
                    bool result = terrain.PaintChunk(chunk);
                    int nonEmpty = 0;
                    // Counts voxels with content. HasMixedChunk later looks for a count strictly
                    // between 0 and 4096.
                    for (int n = 0; n < chunk.voxels.Length; n++) if (chunk.voxels[n].hasContent) nonEmpty++;
                    byte[] stable = codec.CaptureStable(chunk).Encode();
                    p.chunkRows.Add(new ChunkRow { chunkX = x, chunkY = y / 16, chunkZ = z, paintResult = result, isAboveSurface = chunk.isAboveSurface, hasSmoothCandidate = chunk.hasSmoothCandidate, nonEmpty = nonEmpty, stablePayloadSha256 = Sha(stable) });
                }
            }
            p.callbacks = rows;
            // Totals worker calls across both phases.
            foreach (CallbackRow row in rows) p.workerCallbackCount += row.workerCalls;
            return p;
        }

        /// <summary>
        /// Creates a CallbackRow for the phase and binds a SliceTap's Invoke to the field's
        /// delegate type. It then stores that delegate in the generator, so later generator calls
        /// through the field go through the tap.
        /// </summary>
        private static void WrapPhase(string phase, Delegate original, FieldInfo field, Terrain3DGenerator terrain, int owner, List<CallbackRow> rows)
        {
            CallbackRow row = new CallbackRow { phase = phase, method = field.Name };
            SliceTap tap = new SliceTap(original, row, owner);
            MethodInfo invoke = typeof(SliceTap).GetMethod("Invoke");
            Delegate replacement = Delegate.CreateDelegate(field.FieldType, tap, invoke);
            field.SetValue(terrain, replacement);
            rows.Add(row);
        }
        /// <summary>
        /// Expects exactly the two rows WrapPhase adds, in column-then-paint order, each called at
        /// least once.
        /// </summary>
        private static bool HasCallbacks(Profile p)
        { return p.callbacks.Count == 2 && p.callbacks[0].calls > 0 && p.callbacks[1].calls > 0; }
        /// <summary>
        /// Uses the first row with a matching phase and returns false when there is none.
        /// </summary>
        private static bool HasWorkerCallback(Profile p, string phase)
        { foreach (CallbackRow row in p.callbacks) if (row.phase == phase) return row.workerCalls > 0; return false; }
        /// <summary>
        /// True when any chunk was partly filled, meaning neither empty nor full.
        /// </summary>
        private static bool HasMixedChunk(Profile p)
        { foreach (ChunkRow row in p.chunkRows) if (row.nonEmpty > 0 && row.nonEmpty < 4096) return true; return false; }
        /// <summary>
        /// A null biome becomes the literal text null. Otherwise the source asset, or the biome
        /// itself, is resolved through the catalog, so both runs produce comparable strings.
        /// </summary>
        private static string StableBiome(IxdeZaGenerationReferenceCatalog catalog, BiomeDefinition biome)
        { return biome == null ? "null" : catalog.Resolve(VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(biome)); }
        /// <summary>
        /// Rounds toward negative infinity: FloorDiv(-4, 16) is -1, where -4 / 16 is 0.
        /// </summary>
        private static int FloorDiv(int n, int d) { return (int)Math.Floor(n / (double)d); }
        private static string Sha(byte[] bytes)
        { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Walks the type and then each base type, since DeclaredOnly limits every lookup to one
        /// level. Throws MissingFieldException when no level declares the field.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        { for (Type t = type; t != null; t = t.BaseType) { FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly); if (f != null) return f; } throw new MissingFieldException(type.FullName, name); }
        /// <summary>
        /// Compares column rows and then chunk rows, position by position. Profile names, modes,
        /// worker counts and callback rows are not compared.
        /// </summary>
        private static bool ProfilesEqual(Profile a, Profile b)
        {
            if (a.columnRows.Count != b.columnRows.Count || a.chunkRows.Count != b.chunkRows.Count) return false;
            for (int i = 0; i < a.columnRows.Count; i++)
            {
                ColumnRow x = a.columnRows[i], y = b.columnRows[i];
                if (x.chunkX != y.chunkX || x.chunkZ != y.chunkZ || x.row != y.row || x.heightBits != y.heightBits || x.moistureBits != y.moistureBits || x.biomeMixingWeightBits != y.biomeMixingWeightBits || x.biome != y.biome || x.secondaryBiome != y.secondaryBiome) return false;
            }
            for (int i = 0; i < a.chunkRows.Count; i++)
            {
                ChunkRow x = a.chunkRows[i], y = b.chunkRows[i];
                if (x.chunkX != y.chunkX || x.chunkY != y.chunkY || x.chunkZ != y.chunkZ || x.paintResult != y.paintResult || x.isAboveSurface != y.isAboveSurface || x.hasSmoothCandidate != y.hasSmoothCandidate || x.nonEmpty != y.nonEmpty || x.stablePayloadSha256 != y.stablePayloadSha256) return false;
            }
            return true;
        }
    }
}
