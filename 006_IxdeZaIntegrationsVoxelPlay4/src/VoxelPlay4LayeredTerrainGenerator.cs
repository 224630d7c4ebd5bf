/*
 * Derives from VoxelPlay's default terrain generator, copying a source generator's settings and
 * adding bedrock, cave, strata and sky-island painting around the native chunk paint. Install
 * methods attach captured policies only while the Unity object is live, and Clear methods detach
 * them only after it is destroyed and only for the exact same policy. PaintChunk either hands
 * chunks above the terrain band to sky islands, or seeds a bedrock row, prepares caves, runs the
 * native paint and applies strata. A single borrowed canonical paint scope is notified before,
 * during and after painting chunks it matches. When caves are set, height sampling swaps random
 * terrain steps for stateless constants under a lock.
 */
using System;
using Unity.Profiling;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4LayeredTerrainGenerator : TerrainDefaultGenerator
    {
        public const string BedrockProjectionVersion = "aligned-bedrock-row-v1";
        private static readonly ProfilerMarker PaintMarker = new ProfilerMarker("IxdeZa.Layered.PaintChunk");
        /// <summary>
        /// Original generator whose serialized fields were copied in Create; AuthoringSource
        /// returns it.
        /// </summary>
        private TerrainDefaultGenerator _source;
        /// <summary>
        /// Invoked at the start of every PaintChunk while captured sky is installed.
        /// </summary>
        private Action<VoxelPlayEnvironment, int, bool> _capturedSkyGuard;
        /// <summary>
        /// Set when captured sky is retired and never reset in this class; afterwards PaintChunk
        /// throws ObjectDisposedException and the source checks fail.
        /// </summary>
        private bool _capturedSkyClosed;
        /// <summary>
        /// Held by one owner at a time; a second install throws until the same owner clears it.
        /// </summary>
        private ICanonicalChunkPaintScope _canonicalPaintScope;
        /// <summary>
        /// Serializes the temporary Steps swap in GetHeightAndMoisture so concurrent calls do not
        /// see another call's probe array.
        /// </summary>
        private readonly object _stepsSwapLock = new object();

        internal void InstallCanonicalPaintScope(ICanonicalChunkPaintScope scope)
        {
            if (scope == null || _canonicalPaintScope != null) throw new InvalidOperationException("Canonical paint scope is already borrowed.");
            RequireCanonicalPaintSource();
            _canonicalPaintScope = scope;
        }

        internal void ClearCanonicalPaintScope(ICanonicalChunkPaintScope scope)
        {
            // Only the exact scope instance that was installed can release it.
            if (!ReferenceEquals(_canonicalPaintScope, scope)) throw new InvalidOperationException("Canonical paint scope owner changed.");
            _canonicalPaintScope = null;
        }

        internal void RequireCanonicalPaintSource()
        {
            VoxelFrozenColumnInputs.RequireNoCapturedPaintSource(this);
            // Any captured sky state, live or retired, or any authored designs disqualify this
            // generator as a canonical source.
            if (_capturedSkyClosed || _capturedSkyGuard != null || AuthoredDesigns != null) throw new InvalidOperationException("Captured/retired/authored terrain is not a canonical parent paint source.");
        }

        public VoxelPlay4StrataPolicy Strata { get; private set; }

        internal void InstallCapturedStrata(VoxelPlay4StrataPolicy policy)
        {
            // Unity overloads == for destroyed objects, so this == null is true once the
            // ScriptableObject is destroyed; install requires a live wrapper.
            if (this == null || policy == null) throw new InvalidOperationException("Live owned Layered target and captured policy required.");
            Strata = policy;
        }

        internal void ClearRetiredCapturedStrata(VoxelPlay4StrataPolicy expected)
        {
            // The reverse of install: the wrapper must already be destroyed and hold this very
            // policy instance.
            if (this != null || expected == null || !ReferenceEquals(Strata, expected)) throw new InvalidOperationException("Exact captured Strata policy on a destroyed terrain wrapper required.");
            Strata = null;
        }

        public VoxelPlay4CavePolicy Caves { get; private set; }

        internal void InstallCapturedCaves(VoxelPlay4CavePolicy policy)
        {
            if (this == null) throw new InvalidOperationException("Live owned Layered target required.");
            Caves = policy;
        }

        internal void ClearRetiredCapturedCaves(VoxelPlay4CavePolicy expected)
        {
            // A null expected passes when Caves is already null, since ReferenceEquals(null, null)
            // is true.
            if (this != null || !ReferenceEquals(Caves, expected)) throw new InvalidOperationException("Exact captured Caves on a destroyed terrain wrapper required.");
            Caves = null;
        }

        public VoxelPlay4SkyIslandPolicy SkyIslands { get; set; }

        internal void RequirePlainBeforePaintSource()
        {
            // Only the flat lane qualifies: no sky, caves or authored designs. Strata may be
            // present but must itself be uncaptured.
            if (_capturedSkyClosed || _capturedSkyGuard != null || SkyIslands != null || Caves != null || AuthoredDesigns != null)
                throw new InvalidOperationException("Before-paint source requires the plain flat policy lane.");
            Strata?.RequireUncapturedBeforePaintSource();
            VoxelFrozenColumnInputs.RequireNoCapturedPaintSource(this);
        }

        internal void InstallCapturedSky(VoxelPlay4SkyIslandPolicy policy, Action<VoxelPlayEnvironment, int, bool> guard)
        {
            if (this == null || guard == null) throw new InvalidOperationException("Live owned Layered Sky target and guard required.");
            SkyIslands = policy;
            _capturedSkyGuard = guard;
        }

        internal void ClearRetiredCapturedSky(VoxelPlay4SkyIslandPolicy expected)
        {
            if (this != null || !ReferenceEquals(SkyIslands, expected)) throw new InvalidOperationException("Exact captured Sky on a destroyed terrain wrapper required.");
            SkyIslands = null;
            _capturedSkyGuard = null;
            // Closing here makes every later paint on this wrapper throw, rather than painting
            // without its guard.
            _capturedSkyClosed = true;
        }

        public VoxelAuthoredDesignGenerator AuthoredDesigns { get; set; }

        public static VoxelPlayTerrainGenerator AuthoringSource(VoxelPlayTerrainGenerator generator)
        {
            // Non-layered generators are resolved through the water-aware generator's
            // AuthoringSource.
            return generator is VoxelPlay4LayeredTerrainGenerator layered ? layered._source : VoxelPlay4WaterAwareTerrain3DGenerator.AuthoringSource(generator);
        }

        public static VoxelPlay4LayeredTerrainGenerator Create(TerrainDefaultGenerator source, VoxelPlay4StrataPolicy strata, VoxelPlay4CaveProfile caves = null)
        {
            var derived = ScriptableObject.CreateInstance<VoxelPlay4LayeredTerrainGenerator>();
            // A JsonUtility round trip copies the source's serializable fields onto the new
            // instance; non-serialized runtime state is not carried over.
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(source), derived);
            derived._source = source;
            derived.Strata = strata;
            if (caves != null)
                derived.Caves = new VoxelPlay4CavePolicy(caves);
            derived.name = source.name;
            // DontSave keeps this derived instance out of scene and asset saving.
            derived.hideFlags = HideFlags.DontSave;
            return derived;
        }
        public bool PaintNativeChunkForDiagnostics(VoxelChunk chunk)
        {
            // The lease is disposed on every exit, including the throws below; Complete is reached
            // only after the native paint returns.
            using var scope = VoxelFrozenColumnInputs.BorrowParentHeightPaint(this, env, chunk);
            if (!isInitialized || env == null || !env.initialized || env.enabled || env.multiThreadGeneration || env.world == null || env.world.terrainGenerator != this || VoxelPlayEnvironment.instance != env)
                throw new InvalidOperationException("Diagnostic painting requires the initialized active disabled synchronous environment.");
            // 4096 is a 16×16×16 regular chunk. The GetChunk comparison rejects the chunk the
            // environment currently holds at that position, so only a detached copy is painted.
            if (chunk == null || chunk.voxels == null || chunk.voxels.Length != 4096 || chunk.isPopulated || chunk.modified || chunk.isCloud || env.GetChunk(chunk.position, false) == chunk)
                throw new ArgumentException("Diagnostic painting requires a detached, unpopulated, unmodified regular chunk.", nameof(chunk));
            // Calls the native paint directly, skipping this class's bedrock, cave, strata and sky
            // steps.
            var painted = base.PaintChunk(chunk);
            scope.Complete();
            return painted;
        }
        public override bool PaintChunk(VoxelChunk chunk)
        {
            var canonicalScope = _canonicalPaintScope;
            // The field is read once, and the scope is used only for a chunk it matches.
            var parentScope = canonicalScope != null && canonicalScope.Matches(chunk) ? canonicalScope : null;
            bool success = false;
            bool nativeWork = false;
            try
            {
                if (parentScope != null) parentScope.BeforePaint(this, env, chunk);
                using var parentLease = VoxelFrozenColumnInputs.BorrowParentHeightPaint(this, env, chunk);
                // Checked after borrowing the lease, so the using still disposes it on this throw.
                if (_capturedSkyClosed) throw new ObjectDisposedException(nameof(VoxelPlay4LayeredTerrainGenerator));
                _capturedSkyGuard?.Invoke(env, 0, false);
                using (PaintMarker.Auto())
                {
                    if (parentScope != null) parentScope.BeforeEffect(chunk);
                    // Treats chunk.position.y - 8 as the chunk's lowest row, as PrepareBedrock
                    // does. With maxHeight 100 and groundOffset.y 0, a chunk at y 120 (bottom 112)
                    // goes to sky islands, while one at y 104 (bottom 96) paints normally.
                    if (SkyIslands != null && chunk.position.y - 8d > (maxHeight + groundOffset.y))
                    {
                        // Short-circuits: when sky painting reports work, the completion checks
                        // are skipped.
                        var skyResult = SkyIslands.Paint(env, chunk) || RequiresNativeCompletion(env, chunk) || RequiresAuthoredCompletion(chunk);
                        // The lease is completed only on successful returns; a throw leaves it
                        // uncompleted.
                        parentLease.Complete();
                        nativeWork = skyResult;
                        success = true;
                        return skyResult;
                    }
                    // Bedrock and caves are prepared before the native paint runs over the chunk.
                    PrepareBedrock(chunk, bedrockVoxel, minHeight + groundOffset.y);
                    Caves?.Prepare(env, chunk, minHeight + groundOffset.y);
                    var painted = base.PaintChunk(chunk);
                    // Strata is applied only when the native paint reported painting.
                    if (painted) Strata?.Apply(env, chunk);
                    // Reports work even without painting if the chunk still needs native or
                    // authored completion.
                    var result = painted || RequiresNativeCompletion(env, chunk) || RequiresAuthoredCompletion(chunk);
                    parentLease.Complete();
                    nativeWork = result;
                    success = true;
                    return result;
                }
            }
            catch
            {
                success = false;
                throw;
            }
            finally
            {
                // Runs on every exit for a matched scope; after any exception, both success and
                // nativeWork are false.
                if (parentScope != null) parentScope.EndPaint(chunk, success, nativeWork);
            }
        }

        private bool RequiresAuthoredCompletion(VoxelChunk chunk)
        {
            // Nothing counts as authored work while detail generators are disabled.
            return env != null
                && env.enableDetailGenerators
                && ((AuthoredDesigns != null && AuthoredDesigns.RequiresChunkCompletion(chunk))
                    || VoxelGeneratedWriteOverlay.RequiresChunkCompletion(env, chunk));
        }

        /// <summary>Preserves native source parity except for the random terrain step, which is replaced by a constant from a stateless random lookup.</summary>
        public override void GetHeightAndMoisture(double x, double z, out float altitude, out float moisture)
        {
            // Without caves, heights come straight from the native generator.
            if (Caves == null)
            {
                base.GetHeightAndMoisture(x, z, out altitude, out moisture);
                return;
            }
            // Initialize before reading Steps, so the scan sees the initialized step list.
            if (!isInitialized) Initialize();
            lock (_stepsSwapLock)
            {
            var steps = Steps;
            bool hasVariantHeight = false;
            if (steps != null)
                for (int i = 0; i < steps.Length; i++)
                    if (steps[i].enabled && steps[i].operation == TerrainStepType.Random) { hasVariantHeight = true; break; }
            if (!hasVariantHeight)
            {
                base.GetHeightAndMoisture(x, z, out altitude, out moisture);
                return;
            }
            // Only the clone's entries are edited before it is swapped in, and the original array
            // is restored in the finally block.
            var sequenceProbe = (StepData[])steps.Clone();
            for (int i = 0; i < sequenceProbe.Length; i++)
            {
                if (!sequenceProbe[i].enabled || sequenceProbe[i].operation != TerrainStepType.Random) continue;
                sequenceProbe[i].operation = TerrainStepType.Constant;
                // The constant comes from a stateless lookup at offset-adjusted coordinates, so
                // the same (x, z) yields the same height on every call.
                sequenceProbe[i].param = WorldRand.GetValueNoState(x - groundOffset.x, z - groundOffset.z);
            }
            try { Steps = sequenceProbe; base.GetHeightAndMoisture(x, z, out altitude, out moisture); }
            finally { Steps = steps; }
            }
        }

        internal static bool RequiresNativeCompletion(VoxelPlayEnvironment environment, VoxelChunk chunk)
        {
            // True only for an unpopulated chunk that is the one the environment holds at its
            // position.
            return environment != null && environment.initialized && chunk != null && !chunk.isPopulated && environment.GetChunk(chunk.position, false) == chunk;
        }

        internal static bool PrepareBedrock(VoxelChunk chunk, VoxelDefinition definition, float height)
        {
            // Returns false without changes for cloud, modified or populated chunks and for
            // missing inputs.
            if (chunk == null || definition == null || chunk.voxels == null || chunk.isCloud || chunk.modified || chunk.isPopulated) return false;
            const int blocksPerRow = 256;
            // For height 10.2 and a chunk with position.y 8 (bottom 0), ceil gives 11 and the row
            // is 11, covering indices 2816–3071. For height 20 the row is 20, so nothing is
            // painted.
            double localRow = Math.Ceiling(height) - (chunk.position.y - 8d);
            if (localRow < 0d || localRow >= 16d) return false;
            // Indexing assumes 256 voxels per horizontal row, with rows stacked by y.
            int start = (int)localRow * blocksPerRow;
            int end = start + blocksPerRow;
            // Check only the targeted 256-voxel row plus its sparse maps; never scan the whole 4096-voxel chunk.
            for (int i = start; i < end; i++)
            {
                // Existing content, including water or any non-empty type, is left untouched.
                if (chunk.voxels[i].typeIndex != 0 || chunk.voxels[i].hasContent || chunk.voxels[i].hasWater) continue;
                // Indices that carry micro-voxels are also left alone.
                if (chunk.microVoxels != null && chunk.microVoxels.ContainsKey(i)) continue;
                chunk.voxels[i].SetFastOpaque(definition);
            }
            // Returns true whenever the row lies in the chunk, even if every voxel in it was
            // skipped.
            return true;
        }

    }
}
