/*
 * Joins pairs of high terrain edges that face each other across a deep empty gap with either a
 * flat railed bridge or a meandering, tapering branch, and paints waterfalls that spill from
 * island cliffs, on worlds whose terrain generator is a Terrain3DGenerator. ExploreArea only
 * queues candidate columns picked by deterministic WorldRand hashes. DoWork drains the connector
 * queue first and then the waterfall queue, within a time budget. Each candidate passes through a
 * read-only Search step that only queries terrain and an Apply step that checks endpoint spacing,
 * rasterizes cells into buildCells and hands them to the environment as deferred voxel writes.
 * When enabled, SearchAhead worker threads run the searches early, and their results are still
 * consumed in queue order on the main thread. Init resets all state and must run before the other
 * entry points.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace VoxelPlay
{

    /// <summary>
    /// Declared as a Unity asset through CreateAssetMenu, so each configuration lives in its own
    /// asset and the fields below are its serialized settings.
    /// </summary>
    [CreateAssetMenu(menuName = "Voxel Play/Detail Generators/Island Connector Generator", fileName = "IslandConnectorGenerator", order = 106)]
    public class IslandConnectorGenerator : VoxelPlayDetailGenerator
    {

        /// <summary>
        /// ExploreArea turns this into a threshold of 1 - anchorProbability and keeps a candidate
        /// only when its position hash is above it. With the default 0.004 the threshold is 0.996,
        /// so about 4 in 1000 candidate columns pass if the hash values are spread evenly over
        /// 0..1.
        /// </summary>
        [Header("Detection")]
        [Tooltip("Fraction of candidate anchor positions (one per chunk column scanned) that seed a connector. Past ~0.05 the geometry below, not this, limits how many appear.")]
        [Range(0f, 0.2f)]
        public float anchorProbability = 0.004f;

        /// <summary>
        /// Checked in ExploreArea before any anchors are queued and again in DoWork before each
        /// candidate. Once it is reached, the remaining queue is discarded. Init also uses it as
        /// the starting capacity of the connector lists.
        /// </summary>
        [Header("Connectors")]
        [Tooltip("Maximum total number of connectors generated for the world.")]
        public int maxConnections = 64;
        /// <summary>
        /// Squared into minEndpointDistanceSqr during Init, so a change only takes effect after the
        /// next Init. TooClose compares only horizontal XZ distance; height is ignored.
        /// </summary>
        [Tooltip("Minimum distance (in voxels) between a new endpoint and any existing endpoint. Lower = more, closer-packed connectors.")]
        public float minEndpointDistance = 24f;
        /// <summary>
        /// Compared with the absolute difference between the integer Y of the two cells above the
        /// surface. For example, a start at y 60 and a far surface at y 65 give 5, which passes the
        /// default of 6.
        /// </summary>
        [Tooltip("Maximum height difference (in voxels) between the two endpoints. Higher = islands at more different altitudes connect, so more connectors.")]
        public float maxEndpointDelta = 6f;
        /// <summary>
        /// HasSignificantMidpointGap measures from one voxel below the lower endpoint down to the
        /// first surface under the midpoint. If no surface is found within midpointGapScanDepth,
        /// the gap counts as deep no matter what this value is.
        /// </summary>
        [Tooltip("Minimum depth (in voxels) of empty space below the connector midpoint. Lower = connectors form over shallower gaps, so more connectors.")]
        public float minMidpointGapDepth = 40f;
        /// <summary>
        /// Compared with a per-anchor hash salted with 7. Branches shorter than branchMinSpan are
        /// turned into bridges afterwards, so the real share of bridges can exceed this value.
        /// </summary>
        [Tooltip("Fraction of connectors built as flat bridges; the rest are organic branches. 1 = all bridges, 0 = all branches.")]
        [Range(0f, 1f)]
        public float bridgePercentage = 0.5f;
        /// <summary>
        /// Applied like anchorProbability but with hash salt 13, so a column's waterfall roll does
        /// not depend on its connector roll. A value of 0 skips the waterfall scan in ExploreArea
        /// entirely.
        /// </summary>
        [Tooltip("Probability, per scanned surface column, of seeding a waterfall where an island has an edge that drops away.")]
        [Range(0f, 0.1f)]
        public float waterfallProbability = 0.002f;

        [Header("Voxels")]
        [Tooltip("Voxel used for the bridge deck.")]
        public VoxelDefinition bridgeDeckVoxel;
        [Tooltip("Voxel used for the bridge rails.")]
        public VoxelDefinition bridgeRailVoxel;
        [Tooltip("Voxel used for the branch body. Falls back to the bridge deck voxel if left empty.")]
        public VoxelDefinition branchVoxel;
        [Tooltip("Voxel used for vegetation placed on the branch surface.")]
        public VoxelDefinition branchVegetationVoxel;
        [Tooltip("Voxel used for hanging vines under the branch.")]
        public VoxelDefinition branchHangingVineVoxel;
        [Header("Waterfalls")]
        [Tooltip("Optional water voxel placed at island edges to form cascades. Use a water voxel with Drains On Fall = false (full column down) and Drains = true (the landing pool thins).")]
        public VoxelDefinition waterfallVoxel;

        [Header("Debug")]
        [Tooltip("Editor aid: spawn an empty GameObject at the start of each connector (grouped under 'Island Connectors (debug)' in the Hierarchy) so you can select it and press F to frame it. Not saved to the scene; toggle off and regenerate to remove.")]
        public bool debugSpawnMarkers;

        [Tooltip("Rarely-changed tuning: gap geometry, deck/rail shape and branch meander.")]
        public AdvancedSettings advanced = new AdvancedSettings();

        [Serializable]
        public class AdvancedSettings
        {
            [Tooltip("Downward sag of the bridge span. 0 = perfectly flat.")]
            public float bridgeSagFactor = 0f;

            [Tooltip("Downward droop of branches as a fraction of their span, like a vine sagging under its own weight. 0 = straight. Try 0.1-0.25 for an Avatar-like hanging root.")]
            [Range(0f, 0.5f)]
            public float branchSag = 0f;

            [Tooltip("Tapers branches thinner toward the middle (thicker at the island anchors), for a rope/liana look. 0 = uniform thickness. Try 0.4-0.7.")]
            [Range(0f, 1f)]
            public float branchTaper = 0f;

            [Tooltip("Minimum span (in voxels) for a connector to be built as a branch; shorter gaps fall back to a flat bridge. Branches need length for their droop, taper and meander to read. 0 = no minimum.")]
            public int branchMinSpan = 0;

            [Header("Gap geometry")]
            [Tooltip("Minimum surface height (Y, in voxels) an anchor must have. Anchors over lower terrain are skipped.")]
            public float minAltitude = 40f;
            [Tooltip("Minimum width (in voxels) of the empty gap between the two endpoints.")]
            public int minGap = 7;
            [Tooltip("Maximum horizontal span (in voxels) a connector can cover. Endpoints farther apart are not connected.")]
            public int maxGap = 96;
            [Tooltip("How far down (in voxels) to scan below the midpoint when measuring the gap depth.")]
            public int midpointGapScanDepth = 160;

            [Header("Bridge shape")]
            [Tooltip("Width (in voxels) of the bridge deck.")]
            public int deckWidth = 3;
            [Tooltip("Render the deck surface as half-height (top) microvoxels instead of full blocks.")]
            public bool bridgeDeckHalfTop = true;
            [Tooltip("Add rails along both edges of the bridge.")]
            public bool bridgeRails = true;
            [Tooltip("Place a taller rail post every N voxels along the bridge.")]
            public int railPostEvery = 4;

            [Header("Branch shape")]
            [Tooltip("Radius in voxels for giant branch connectors.")]
            public int branchRadius = 2;
            [Tooltip("Meander amplitude along the span; branches behave like positive spaghetti tunnels.")]
            public float branchWormAmplitude = 1.6f;
            [Tooltip("Frequency of the branch's worm-like meander along the span. Higher = tighter wiggles.")]
            public float branchWormFrequency = 0.18f;
            [Tooltip("Sine octaves summed for the branch meander. 1 = a single smooth wiggle (default); higher adds finer, irregular detail for a more organic path.")]
            public int branchNoiseOctaves = 1;
            [Tooltip("Amplitude falloff per extra meander octave. Only matters when octaves > 1.")]
            [Range(0f, 1f)]
            public float branchNoiseGain = 0.5f;
            [Tooltip("Probability of placing surface vegetation on top of the branch.")]
            [Range(0f, 1f)]
            public float branchSurfaceVegetationProbability = 0.08f;
            [Tooltip("Probability of hanging vines dropping from the underside of the branch.")]
            [Range(0f, 1f)]
            public float branchHangingVineProbability = 0.04f;
            [Tooltip("Maximum length (in voxels) of a hanging vine.")]
            public int branchHangingVineMaxDrop = 5;

            [Tooltip("Minimum drop (in voxels) a nearby column must have for a surface point to count as a waterfall edge.")]
            public int waterfallMinDrop = 20;
            [Tooltip("How far (in voxels) to walk outward from a candidate point looking for the edge lip.")]
            public int waterfallEdgeSearch = 8;
            [Tooltip("How many voxels below the rim to embed the waterfall source in the side face (so it emerges from the cliff, not flooding the top). 0 = at the rim edge.")]
            public int waterfallSideDepth = 1;
            [Tooltip("How many voxels to recess the source INTO the cliff so water emerges from a hole (1-2). 1 = flush with the face; 2 = a carved spout.")]
            public int waterfallPenetration = 2;
            [Tooltip("Radius (in voxels) of the landing pool painted where the waterfall column hits solid ground. Replaces the simulated horizontalSpreadLimit; the cascade is painted deterministically, not simulated.")]
            public int waterfallPoolRadius = 3;
            [Tooltip("Safety cap on waterfall column length (in voxels). When the world has water the column always extends enough to reach the sea surface; this only bounds void falls.")]
            public int waterfallMaxFallDepth = 192;

            [Tooltip("Max water voxels painted per cascade across all tiers. Bounds the deterministic spread so a multi-tier waterfall cannot flood the world. Higher = longer cascades but a bigger one-time generation cost.")]
            public int waterfallTotalBudget = 1000;
        }

        /// <summary>
        /// One integer cell of the precomputed branch sphere. distSqr drives the taper cut-off,
        /// erodeSurface marks the outer shell, and decorateSurface marks the shell cells at or
        /// above the centre.
        /// </summary>
        struct BranchOffset { public int x, y, z; public int distSqr; public bool erodeSurface, decorateSurface; }

        /// <summary>
        /// Set in Init and used for chunk positions, deferred writes, VoxelPour and the debug
        /// helpers.
        /// </summary>
        VoxelPlayEnvironment env;
        /// <summary>
        /// Null when the world's generator is not a Terrain3DGenerator. ExploreArea and DoWork both
        /// stop immediately while it is null.
        /// </summary>
        Terrain3DGenerator tg;

        public enum ConnectorKind { Branch, Bridge }

        // Connection kind per connector index (parallel to endpoints: pair i occupies
        // endpoints[i*2] and endpoints[i*2+1]).
        List<ConnectorKind> connectionKinds;
        /// <summary>
        /// Two entries per connector, start then end, appended together in ApplyConnector. TooClose
        /// and the debug accessors read this list.
        /// </summary>
        List<Vector3d> endpoints;
        /// <summary>
        /// Never cleared except in Init, so each anchor column is queued at most once per Init.
        /// </summary>
        HashSet<Vector3d> anchorsTried;
        /// <summary>
        /// Only successful waterfalls are recorded here. A position whose search fails can be
        /// queued again by a later ExploreArea.
        /// </summary>
        HashSet<Vector3d> waterfallsPlaced;
        /// <summary>
        /// Holds the positions currently in waterfallQueue so a position is not queued twice.
        /// Entries are removed as DoWork dequeues them.
        /// </summary>
        HashSet<Vector3d> waterfallsQueued;
        /// <summary>
        /// Anchor columns waiting for DoWork. Entries are peeked first and dequeued only once a
        /// search result is available.
        /// </summary>
        Queue<Vector3d> connectorQueue;
        /// <summary>
        /// Handled only after connectorQueue is empty, so waterfalls are placed after the
        /// connectors found so far.
        /// </summary>
        Queue<Vector3d> waterfallQueue;
        /// <summary>
        /// Cells of the connector being built, keyed by rounded position. The first write to a
        /// position wins. Each build clears it at the start, and EnqueueBuildCells empties it after
        /// the cells are handed off.
        /// </summary>
        Dictionary<Vector3d, PlacedVoxel> buildCells;
        /// <summary>
        /// Solidity test handed to VoxelPour. It reads the main-thread scratch field, not a worker
        /// buffer.
        /// </summary>
        Func<Vector3d, bool> waterfallSolidityFn;
        /// <summary>
        /// Set to null by Init and allocated by DoWork on its next call, sized from the terrain
        /// generator's scratch requirement with a minimum of 1.
        /// </summary>
        float[] scratch;

        const string LOG_PREFIX = "[IslandConnector] ";
        /// <summary>
        /// Besides limiting connector candidates per DoWork call, this value 16 is also the spacing
        /// between scanned columns and the chunk edge used for deferred writes.
        /// </summary>
        const int MAX_CONNECTOR_CANDIDATES_PER_DOWORK = 16;
        /// <summary>
        /// Waterfall candidates handled per DoWork call. The budget check still runs between
        /// candidates.
        /// </summary>
        const int MAX_WATERFALL_CANDIDATES_PER_DOWORK = 8;

        // Cached squared minimum-distance used to dedupe connector endpoints.
        float minEndpointDistanceSqr;
        // Clamped branch radius and squared distance ceiling, hoisted out of the per-voxel
        // rasterization loop in BuildBranchCore (they are constant across a connector).
        int effectiveBranchRadius;
        /// <summary>
        /// Radius squared. BuildBranchOffsets uses it as the sphere boundary, and BuildBranchCore
        /// uses the radius for tapering.
        /// </summary>
        int effectiveBranchRadiusSqr;
        // Precomputed local offsets inside the branch sphere, built once in Init.
        BranchOffset[] branchOffsets;
        // Parent transform for connector debug markers, a child of the world root.
        Transform debugMarkerRoot;
        // Reused position for buildCells lookups and deferred-write chunk positions.
        Vector3d scratchPos;
        /// <summary>
        /// Highest water level. EnqueueDeferredWaterVoxel clamps levels into 1..WATER_FULL.
        /// </summary>
        const int WATER_FULL = 15;

        // ---- Background detail search-ahead (opt-in) ----------------------------------
        // Runs the read-only connector/waterfall searches on a worker thread ahead of the
        // main-thread apply:
        //   0 = Off   1 = Use search-ahead results   2 = Also recompute serially and count mismatches
        public static int SearchAheadMode = 0;
        /// <summary>
        /// Read only when a worker thread is created, so changing it affects only threads started
        /// afterwards.
        /// </summary>
        public static bool SearchAheadNormalPriority = false;
        // Diagnostic: when true search-ahead is suspended and searches run serially on the main thread.
        public static volatile bool SearchAheadHold = false;
        /// <summary>
        /// Counts results taken from a search-ahead channel. This and the next three counters are
        /// incremented only in DoWork.
        /// </summary>
        public static long SearchAheadServed;
        /// <summary>
        /// Counts DoWork calls that yielded because the result for the head of a queue was not
        /// ready yet.
        /// </summary>
        public static long SearchAheadWaits;
        /// <summary>
        /// Mode 2 only: counts results that were compared against a serial recomputation.
        /// </summary>
        public static long SearchAheadChecked;
        /// <summary>
        /// Mode 2 only: counts compared results whose code or positions differed from the serial
        /// recomputation.
        /// </summary>
        public static long SearchAheadMismatches;

        // One search-ahead channel per pass. The Search* functions read only `tg` and the
        // scratch array handed to them, touching no env/buildCells/queue state, so the main thread
        // can consume their results later without changing the output.
        SearchAhead<ConnSearch> connSearch;
        /// <summary>
        /// Created lazily by DoWork with the main scratch length. StopSearchAhead stops it and sets
        /// it to null.
        /// </summary>
        SearchAhead<FallSearch> fallSearch;

        // Background search ahead of the main-thread apply, one worker thread per instance.
        // Stop() must be called before discarding an instance so its thread is not stranded.
        internal sealed class SearchAhead<T> where T : struct
        {
            /// <summary>
            /// Guards pending, done and epoch, which the worker thread shares with the caller.
            /// submitted is touched only by the public methods.
            /// </summary>
            readonly object gate = new object();
            /// <summary>
            /// Positions waiting for the worker, in the order they were submitted.
            /// </summary>
            readonly Queue<Vector3d> pending = new Queue<Vector3d>(256);
            /// <summary>
            /// Finished results keyed by position. Each is removed when TryTake hands it out.
            /// </summary>
            readonly Dictionary<Vector3d, T> done = new Dictionary<Vector3d, T>(256);
            /// <summary>
            /// Positions announced and not yet taken. Because DoWork resubmits the whole queue on
            /// every tick, this keeps a position from being searched twice.
            /// </summary>
            readonly HashSet<Vector3d> submitted = new HashSet<Vector3d>();
            /// <summary>
            /// Wakes the worker when new work arrives or Stop is called. Being auto-reset, one Set
            /// releases a single wait.
            /// </summary>
            readonly AutoResetEvent signal = new AutoResetEvent(false); // cross-thread wakeup
            /// <summary>
            /// Search function run on the worker with its own scratch buffer, so it must not touch
            /// main-thread state.
            /// </summary>
            readonly Func<Vector3d, float[], T> search;
            readonly int scratchSize;
            /// <summary>
            /// Created on the first Submit that adds a position. It is a background thread, so it
            /// does not keep the process alive.
            /// </summary>
            Thread thread;
            volatile bool stop;
            /// <summary>
            /// Incremented by Clear. The worker stores a result only if the epoch is the same as
            /// when it dequeued that position, so searches that were in flight during a Clear are
            /// dropped.
            /// </summary>
            int epoch;

            internal SearchAhead(Func<Vector3d, float[], T> search, int scratchSize)
            {
                this.search = search;
                this.scratchSize = scratchSize;
            }

            public bool IsEmpty {
                // True only when nothing is queued, nothing is finished and nothing is
                // outstanding. DoWork uses it to avoid needless Clear calls.
                get { lock (gate) { return pending.Count == 0 && done.Count == 0 && submitted.Count == 0; } }
            }

            // Announces every queued position not yet submitted. The queue is only read; each
            // result is consumed exactly once on the main thread through TryTake.
            public void Submit(Queue<Vector3d> queue) {
                bool changed = false;
                foreach (Vector3d p in queue) {
                    // Add returns false for positions already announced, so only new positions
                    // reach the worker.
                    if (submitted.Add(p)) {
                        lock (gate) { pending.Enqueue(p); }
                        changed = true;
                    }
                }
                if (changed) {
                    if (thread == null) {
                        thread = new Thread(Run) {
                            IsBackground = true,
                            Name = "VoxelPlayDetailSearch",
                            Priority = SearchAheadNormalPriority ? System.Threading.ThreadPriority.Normal : System.Threading.ThreadPriority.BelowNormal
                        };
                        thread.Start();
                    }
                    // Set even when the thread was just started, so a worker already waiting sees
                    // the new work right away.
                    signal.Set();
                }
            }

            /// <summary>
            /// Removing the position from submitted as well lets the same position be submitted
            /// again later, for example after a re-queue.
            /// </summary>
            public bool TryTake(Vector3d p, out T r) {
                lock (gate) {
                    if (!done.TryGetValue(p, out r)) return false;
                    done.Remove(p);
                    submitted.Remove(p);
                    return true;
                }
            }

            // Drops pending and finished results; results still in flight are discarded via the epoch.
            public void Clear() {
                lock (gate) { pending.Clear(); done.Clear(); submitted.Clear(); epoch++; }
            }

            // Stops the worker thread and clears all state.
            public void Stop() {
                // stop is set before the signal so that the worker, once woken, exits its loop
                // instead of waiting again.
                stop = true;
                signal.Set();
                // Join blocks until any search in progress finishes. stop stays true afterwards,
                // so StopSearchAhead discards the instance rather than reusing it.
                if (thread != null) thread.Join();
                thread = null;
                Clear();
            }

            /// <summary>
            /// Worker loop. It dequeues one position at a time, searches outside the lock and
            /// publishes the result under the lock.
            /// </summary>
            void Run() {
                // Private scratch buffer for the worker thread.
                float[] sc = new float[Math.Max(scratchSize, 1)];
                while (!stop) {
                    Vector3d p = default(Vector3d);
                    bool has;
                    int ep;
                    // The epoch is captured in the same lock as the dequeue, so a Clear either
                    // drops the position first or invalidates the result later.
                    lock (gate) { has = pending.Count > 0; if (has) p = pending.Dequeue(); ep = epoch; }
                    // The 100 ms timeout lets the loop notice stop even if a signal is missed.
                    if (!has) { signal.WaitOne(100); continue; }
                    // Runs outside the lock, so the main thread can call TryTake or Clear during a
                    // long search.
                    T r = search(p, sc); // read-only search
                    lock (gate) { if (!stop && ep == epoch) done[p] = r; }
                }
            }
        }

        /// <summary>
        /// Both channels are stopped and set to null. DoWork rebuilds them on demand, starting
        /// empty.
        /// </summary>
        public void StopSearchAhead() {
            if (connSearch != null) { connSearch.Stop(); connSearch = null; }
            if (fallSearch != null) { fallSearch.Stop(); fallSearch = null; }
        }

        /// <summary>
        /// Resets every list, set, queue and cached value. If the terrain generator is not a
        /// Terrain3DGenerator, it disables the generator and leaves the collections unallocated.
        /// </summary>
        public override void Init()
        {
            StopSearchAhead(); // a restart may change maxConnections/waterfall counts
            env = VoxelPlayEnvironment.instance;
            tg = env.world != null ? env.world.terrainGenerator as Terrain3DGenerator : null;
            if (tg == null) {
                string got = env.world != null && env.world.terrainGenerator != null
                    ? env.world.terrainGenerator.GetType().Name : "<null>";
                Debug.LogWarning(LOG_PREFIX + "SELF-DISABLED: world terrain generator is " + got
                    + ", not Terrain3DGenerator. No connectors will be generated.");
                // enabled = false keeps the generator from running; tg stays null, which
                // ExploreArea and DoWork also check.
                enabled = false;
                return;
            }
            connectionKinds = new List<ConnectorKind>(maxConnections);
            endpoints = new List<Vector3d>(maxConnections * 2);
            anchorsTried = new HashSet<Vector3d>(4096);
            waterfallsPlaced = new HashSet<Vector3d>(256);
            waterfallsQueued = new HashSet<Vector3d>(256);
            connectorQueue = new Queue<Vector3d>(256);
            waterfallQueue = new Queue<Vector3d>(64);
            // The lambda reads the scratch field each time it runs, so it picks up the buffer
            // DoWork allocates later.
            waterfallSolidityFn = p => tg.IsSolidCellKept(p.x, p.y, p.z, scratch);
            ClearDebugMarkers();
            buildCells = new Dictionary<Vector3d, PlacedVoxel>(4096);
            // Forces DoWork to reallocate scratch, because its required size depends on the
            // terrain generator, which may have changed.
            scratch = null;
            minEndpointDistanceSqr = minEndpointDistance * minEndpointDistance;
            effectiveBranchRadius = Mathf.Max(1, advanced.branchRadius);
            effectiveBranchRadiusSqr = effectiveBranchRadius * effectiveBranchRadius;
            // Must come after the radius values above, which it reads.
            BuildBranchOffsets();

            // Preemptive fallback + required-voxel sanity checks. ExploreArea bails silently
            // when either voxel is null/missing, so a misconfigured asset looks like "the
            // scene is empty" - surface it loudly instead.
            if (branchVoxel == null) {
                branchVoxel = bridgeDeckVoxel;
            }
            if (bridgeDeckVoxel == null || branchVoxel == null) {
                Debug.LogWarning(LOG_PREFIX + "REQUIRED voxel is null (bridgeDeck or branch) - ExploreArea will early-out and place nothing. Assign them on the IslandConnectorGenerator asset.");
            }
        }

        /// <summary>
        /// Collects every integer offset within the sphere of the effective radius. Offsets with d²
        /// ≥ r² − r form the surface shell. For r = 2 the threshold is 2, giving 33 offsets, of
        /// which 26 are shell (d² of 2, 3 or 4) and 7 are interior. The dy-outer order becomes
        /// BuildBranchCore's visit order, and since the first write to a cell wins, the order
        /// decides which voxel a shared cell receives.
        /// </summary>
        void BuildBranchOffsets() {
            List<BranchOffset> offs = new List<BranchOffset>(effectiveBranchRadiusSqr * effectiveBranchRadius * 4);
            int r = effectiveBranchRadius;
            int r2 = effectiveBranchRadiusSqr;
            int outerInnerSqr = r2 - r;
            for (int dy = -r; dy <= r; dy++) {
                for (int dz = -r; dz <= r; dz++) {
                    for (int dx = -r; dx <= r; dx++) {
                        int d2 = dx * dx + dy * dy + dz * dz;
                        if (d2 <= r2) {
                            bool surface = d2 >= outerInnerSqr;
                            offs.Add(new BranchOffset { x = dx, y = dy, z = dz, distSqr = d2,
                                erodeSurface = surface,
                                decorateSurface = surface && dy >= 0,
                            });
                        }
                    }
                }
            }
            branchOffsets = offs.ToArray();
        }

        /// <summary>
        /// Only queues candidates; it never builds anything and always returns false. Candidate
        /// columns form a square of (2m+1)² positions spaced 16 apart, where m is the render
        /// distance plus 14. When only borders are checked, the outer rows are scanned fully and
        /// every other row only at its two end columns. For m = 20 that is 82 + 39·2 = 160
        /// positions instead of 1681.
        /// </summary>
        public override bool ExploreArea(Vector3d position, bool checkOnlyBorders, long endTime)
        {
            // Defensive re-check: catches the self-disable / partial-Init cases where
            // enabled was forced back on without env/tg being set.
            if (tg == null || branchVoxel == null || bridgeDeckVoxel == null) {
                return false;
            }
            // Detail generators run at chunk creation, so this is bounded by the active
            // render distance. The deferred build later groups the chosen voxels into
            // 16x16x16 real chunks via the shared helpers.
            int maxDistance = env.visibleChunksDistance + 14;
            if (connectionKinds.Count < maxConnections) {
                float startProbability = Mathf.Clamp01(1f - anchorProbability);
                Vector3d centerChunkV = env.GetChunkPosition(position);
                Vector3d chunkPosition = centerChunkV;
                // Anchors are columns. The search later starts at tg.maxHeight and ignores this Y.
                chunkPosition.y = 0;
                for (int z = -maxDistance; z <= maxDistance; z++) {
                    // The ring interior was already scanned when the border exposed neighbors.
                    int dx = (checkOnlyBorders && z != -maxDistance && z != maxDistance) ? (2 * maxDistance) : 1;
                    for (int x = -maxDistance; x <= maxDistance; x += dx) {
                        chunkPosition.x = centerChunkV.x + x * MAX_CONNECTOR_CANDIDATES_PER_DOWORK;
                        chunkPosition.z = centerChunkV.z + z * MAX_CONNECTOR_CANDIDATES_PER_DOWORK;
                        if (WorldRand.GetValueNoState(chunkPosition) <= startProbability) continue;
                        // skip anchors that were already tried
                        if (anchorsTried.Add(chunkPosition)) connectorQueue.Enqueue(chunkPosition);
                    }
                }
            }

            // Waterfall candidates are scanned around the given position and processed
            // after all pending connectors.
            if (waterfallVoxel != null && waterfallProbability > 0f) {
                float startWaterfallProbability = Mathf.Clamp01(1f - waterfallProbability);
                Vector3d centerChunkV = position;
                Vector3d chunkPosition = centerChunkV;
                chunkPosition.y = 0;
                for (int z = -maxDistance; z <= maxDistance; z++) {
                    int dx = (checkOnlyBorders && z != -maxDistance && z != maxDistance) ? (2 * maxDistance) : 1;
                    for (int x = -maxDistance; x <= maxDistance; x += dx) {
                        chunkPosition.x = centerChunkV.x + x * MAX_CONNECTOR_CANDIDATES_PER_DOWORK;
                        chunkPosition.z = centerChunkV.z + z * MAX_CONNECTOR_CANDIDATES_PER_DOWORK;
                        // Salt 13 gives waterfalls a roll independent of the anchor roll at the
                        // same column.
                        if (WorldRand.GetValueNoState(chunkPosition, 13) <= startWaterfallProbability) continue;
                        if (!waterfallsPlaced.Contains(chunkPosition) && waterfallsQueued.Add(chunkPosition)) {
                            waterfallQueue.Enqueue(chunkPosition);
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reports queued candidates of both kinds. Null checks cover calls made before Init or
        /// after a disabling Init.
        /// </summary>
        public override int pendingWorkCount => (connectorQueue != null ? connectorQueue.Count : 0) + (waterfallQueue != null ? waterfallQueue.Count : 0);

        /// <summary>
        /// Returns true while work remains or the budget ran out, and false once both queues are
        /// empty. The time check runs only after the first candidate, so each call handles at least
        /// one candidate, unless search-ahead has no result ready.
        /// </summary>
        public override bool DoWork(long endTime)
        {
            if (tg == null) {
                return false;
            }

            if (scratch == null) {
                scratch = new float[Mathf.Max(tg.GetSmoothStepValuesScratchSize(), 1)];
            }

            bool useAhead = SearchAheadMode != 0 && !SearchAheadHold;
            if (!useAhead) {
                // Mode turned off mid-run: drop speculation so a later re-enable starts
                // cold instead of serving stale results.
                if (connSearch != null && !connSearch.IsEmpty) connSearch.Clear();
                if (fallSearch != null && !fallSearch.IsEmpty) fallSearch.Clear();
            }
            if (useAhead) {
                // The worker scratch size matches the main buffer, so both sides can run the same
                // search code.
                if (connSearch == null) connSearch = new SearchAhead<ConnSearch>(
                    (p, sc) => SearchConnector(p, sc), scratch.Length);
                if (fallSearch == null) fallSearch = new SearchAhead<FallSearch>(
                    (p, sc) => SearchWaterfall(p, sc), scratch.Length);
                // Announce every tick, not just when the queue changed: a bounded consumer
                // (the per-call quota / maxConnections break) can leave candidates behind.
                connSearch.Submit(connectorQueue);
            }

            int currentDoWorkCandidates = 0;
            while (connectorQueue.Count > 0 && currentDoWorkCandidates < MAX_CONNECTOR_CANDIDATES_PER_DOWORK) {
                // Checked before each candidate, because ApplyConnector can add a connector on
                // every iteration.
                if (connectionKinds.Count >= maxConnections) {
                    // Drop any leftover queued anchors so we don't re-test them every frame.
                    connectorQueue.Clear();
                    if (connSearch != null) connSearch.Clear();
                    break;
                }

                if (currentDoWorkCandidates > 0 && env.stopWatch.ElapsedMilliseconds >= endTime) {
                    return true;
                }

                Vector3d apos = connectorQueue.Peek(); // peek: re-queueable on a wait
                ConnSearch r;
                if (useAhead) {
                    // Never search synchronously on a search-ahead miss: yield with nothing
                    // consumed so DoWork stays within its budget; a later tick serves it.
                    if (!connSearch.TryTake(apos, out r)) { SearchAheadWaits++; return true; }
                    // Mode 2 reruns the search serially and counts differences, but the
                    // search-ahead result is the one applied.
                    if (SearchAheadMode == 2) {
                        ConnSearch serial = SearchConnector(apos, scratch);
                        if (serial.code != r.code || serial.start != r.start || serial.end != r.end) SearchAheadMismatches++;
                        SearchAheadChecked++;
                    }
                    SearchAheadServed++;
                } else {
                    r = SearchConnector(apos, scratch);
                }
                // Dequeued only after a result exists. On a wait the head stays queued, so
                // candidates are applied in queue order whether or not search-ahead is used.
                connectorQueue.Dequeue();
                // The search only reads terrain; everything depending on the current
                // buildCells/connectionKinds/endpoints happens in the apply step.
                ApplyConnector(apos, r);
                currentDoWorkCandidates++;
            }

            // Waterfalls wait until the connector queue is empty.
            if (connectorQueue.Count > 0) {
                return true;
            }

            // Waterfalls
            if (useAhead) fallSearch.Submit(waterfallQueue); // unconditional: see Submit() above

            // Waterfalls are processed after all pending connectors.
            currentDoWorkCandidates = 0;
            while (waterfallQueue.Count > 0 && currentDoWorkCandidates < MAX_WATERFALL_CANDIDATES_PER_DOWORK) {
                if (currentDoWorkCandidates > 0 && env.stopWatch.ElapsedMilliseconds >= endTime) {
                    return true;
                }
                Vector3d apos = waterfallQueue.Peek(); // peek: re-queueable on a wait
                FallSearch fr;
                if (useAhead) {
                    // A miss yields with the position still at the head of the queue, just like
                    // the connector loop.
                    if (!fallSearch.TryTake(apos, out fr)) { SearchAheadWaits++; return true; }
                    if (SearchAheadMode == 2) {
                        FallSearch serial = SearchWaterfall(apos, scratch);
                        if (serial.code != fr.code || serial.lx != fr.lx || serial.lz != fr.lz
                            || serial.lipY != fr.lipY || serial.edx != fr.edx || serial.edz != fr.edz) SearchAheadMismatches++;
                        SearchAheadChecked++;
                    }
                    SearchAheadServed++;
                } else {
                    fr = SearchWaterfall(apos, scratch);
                }
                waterfallQueue.Dequeue();
                // Frees the position for a future ExploreArea. Only a successful ApplyWaterfall
                // blocks it permanently through waterfallsPlaced.
                waterfallsQueued.Remove(apos);
                ApplyWaterfall(apos, fr);
                currentDoWorkCandidates++;
            }
            return waterfallQueue.Count > 0;
        }

        /// <summary>
        /// Steps down 4 voxels at a time from yStart until density is positive, then asks the
        /// terrain generator for the exact surface within 5 voxels, starting 4 above the hit. From
        /// 256 with 280 steps, samples run 256, 252 … −20 (70 samples). A solid layer thinner than
        /// 4 voxels can fall between samples.
        /// </summary>
        bool SurfaceWalkFast(double x, double yStart, double z, int maxStepsDown, out double surfaceY, float[] sc)
        {
            surfaceY = double.NaN;
            double yStop = yStart - maxStepsDown;
            for (double y = yStart; y > yStop; y -= 4) {
                float density = tg.EvaluateDensity(x, y, z, sc);
                if (density > 0f) {
                    double high = y + 4;
                    return tg.TryGetSurfaceYNear(x, high, z, sc, 5, out surfaceY);
                }
            }
            return false;
        }

        // Read-only connector search: find the anchor surface, check altitude/solidity, then
        // look for the opposite endpoint starting from a random direction.
        // Codes: 0 = found, 1-3 = start rejected, 4 = no opposite endpoint.
        ConnSearch SearchConnector(Vector3d apos, float[] sc)
        {
            ConnSearch r = default(ConnSearch);
            double surfaceY;
            // Codes 1, 2 and 3 mean no surface, too low, and surface cell not kept solid.
            // ApplyConnector stops on all three before consuming any random roll.
            if (SurfaceWalkFast(apos.x, tg.maxHeight, apos.z, 280, out surfaceY, sc) == false) {
                r.code = 1; return r;
            }
            if (surfaceY < advanced.minAltitude) {
                r.code = 2; return r;
            }
            if (tg.IsSolidCellKept(apos.x, surfaceY, apos.z, sc) == false) {
                r.code = 3; return r;
            }
            // The start is the empty cell just above the surface. TryFindOppositeInDirection
            // measures the gap one level below it.
            int y = FastMath.FloorToInt(surfaceY) + 1;
            int sx, sy, sz;
            FastMath.RoundToInt(apos.x, y, apos.z, out sx, out sy, out sz);
            r.start = new Vector3d(sx, sy, sz);
            // Scales the hash onto 0..7. The 0.99999 factor keeps a value of exactly 1 from
            // producing index 8.
            int coinFlip = (int)(DIR_X.Length * 0.99999f * WorldRand.GetValueNoState(apos));
            if (TryFindOpposite(r.start, coinFlip, out r.end, sc) == false) {
                r.code = 4; // no opposite endpoint in any direction
                return r;
            }
            return r; // code == 0
        }

        // Applies a connector search result: endpoint spacing checks, kind roll, build,
        // then records the connector and spawns its debug marker.
        void ApplyConnector(Vector3d apos, ConnSearch r)
        {
            // Early rejections return before TooClose and the roll below, so they affect no state.
            if (r.code >= 1 && r.code <= 3) {
                return; // start rejected
            }
            Vector3d start = r.start;
            // Ensure the endpoints of each route is far away from any other endpoints, otherwise ignore and move on
            if (TooClose(start)) {
                return;
            }
            // This roll only happens once the start passes TooClose. Code 4 still reaches it
            // before returning.
            WorldRand.Range(0, DIR_X.Length, apos); // consume the direction roll
            if (r.code == 4) {
                return;
            }
            Vector3d end = r.end;
            // Ensure the endpoints of each route is far away from any other endpoints, otherwise ignore and move on
            if (TooClose(end)) {
                return;
            }

            // Branches vs Bridges
            ConnectorKind kind = (WorldRand.GetValueNoState(apos, 7) < bridgePercentage) ? ConnectorKind.Bridge : ConnectorKind.Branch;
            // Spans too short for branch features to read (droop/taper/meander) fall back to a bridge.
            if (kind == ConnectorKind.Branch && advanced.branchMinSpan > 0) {
                double dx = end.x - start.x;
                double dz = end.z - start.z;
                if (dx * dx + dz * dz < (double)advanced.branchMinSpan * advanced.branchMinSpan) {
                    kind = ConnectorKind.Bridge;
                }
            }
            // Both builders return false only if no cell was written. In that case nothing is
            // recorded, and the endpoints stay free for later connectors.
            if (!(kind == ConnectorKind.Bridge ? BuildBridgeCore(start, end) : BuildBranchCore(start, end))) {
                return;
            }

            // Cells are written before the endpoints are recorded. TooClose only checks connectors
            // that were actually built.
            EnqueueBuildCells();
            connectionKinds.Add(kind);
            endpoints.Add(start);
            endpoints.Add(end);

            if (debugSpawnMarkers) {
                // Uses the count after adding, so markers are numbered from 1.
                SpawnConnectorMarker(kind, start, end, connectionKinds.Count);
            }
        }

        // Read-only waterfall search: find the surface, check altitude/solidity, then find
        // the edge lip. code != 0 means no waterfall is placed.
        FallSearch SearchWaterfall(Vector3d apos, float[] sc)
        {
            FallSearch r = default(FallSearch);
            // Every exit below except the last leaves code 1, and ApplyWaterfall treats any
            // non-zero code as no waterfall.
            r.code = 1;
            double surfaceY;
            if (SurfaceWalkFast(apos.x, tg.maxHeight, apos.z, 280, out surfaceY, sc) == false) {
                return r;
            }
            if (surfaceY < advanced.minAltitude) {
                return r;
            }
            if (tg.IsSolidCellKept(apos.x, surfaceY, apos.z, sc) == false) {
                return r;
            }
            // The lip search starts from the candidate column and its refined surface height.
            if (TryFindWaterfallLip(apos.x, apos.z, surfaceY, out r.lx, out r.lz, out r.lipY, out r.edx, out r.edz, sc) == false) {
                return r;
            }
            // The lip cell itself must be solid.
            if (!tg.IsSolidCellKept(r.lx, r.lipY, r.lz, sc)) {
                return r;
            }
            r.code = 0;
            return r;
        }

        // Carves the source into the cliff below the lip, then pours the cascade outward
        // from the face.
        void ApplyWaterfall(Vector3d apos, FallSearch r)
        {
            // Failed searches leave no trace, so the column can be queued again later.
            if (r.code != 0) {
                return;
            }
            int lx = r.lx, lz = r.lz;
            int edx = r.edx, edz = r.edz;
            // For example, lipY 80.4 with side depth 1 puts the source row at 79.
            int base1 = FastMath.FloorToInt(r.lipY) - Mathf.Max(0, advanced.waterfallSideDepth);
            // The source is carved inward from the lip against the edge direction
            // (penetrationDepth cells), so the water emerges from a hole in the cliff face
            // instead of flooding the top.
            int penetrationDepth = Mathf.Clamp(advanced.waterfallPenetration, 1, 2);
            // p = 0 is the lip column itself. p = 1 steps one column back into the island, against
            // the edge direction.
            for (int p = 0; p < penetrationDepth; p++) {
                int ex = lx - edx * p;
                int ez = lz - edz * p;
                EnqueueDeferredAir(ex, base1 + 1, ez);          // clear the cell above
                EnqueueDeferredWaterVoxel(ex, base1, ez, true, WATER_FULL); // water source
            }
            // Paint the cascade and landing pool, bounded by the total water budget.
            env.VoxelPour(new Vector3d(lx + edx, base1, lz + edz), waterfallVoxel, advanced.waterfallPoolRadius, advanced.waterfallTotalBudget, waterfallSolidityFn);
            // Only successes are recorded, which blocks any later queueing of this column.
            waterfallsPlaced.Add(apos);
        }

        /// <summary>
        /// Converts a world cell into a 16-aligned chunk, the chunk's centre position and a local
        /// index y·256 + z·16 + x. For example, wx = −3 gives chunk base −16 and local x 13, and wy
        /// = 79 gives base 64 and local y 15. Floor division keeps negative coordinates in the
        /// correct chunk.
        /// </summary>
        void EnqueueDeferredVoxel(double wx, double wy, double wz, DeferredVoxelWriteFlags flags, byte level)
        {
            int basex, basey, basez;
            FastMath.FloorToInt(wx / MAX_CONNECTOR_CANDIDATES_PER_DOWORK, wy / MAX_CONNECTOR_CANDIDATES_PER_DOWORK, wz / MAX_CONNECTOR_CANDIDATES_PER_DOWORK, out basex, out basey, out basez);
            basex *= MAX_CONNECTOR_CANDIDATES_PER_DOWORK;
            basey *= MAX_CONNECTOR_CANDIDATES_PER_DOWORK;
            basez *= MAX_CONNECTOR_CANDIDATES_PER_DOWORK;
            scratchPos.x = basex + 8;
            scratchPos.y = basey + 8;
            scratchPos.z = basez + 8;
            int localx = (int)(wx - basex);
            int localy = (int)(wy - basey);
            int localz = (int)(wz - basez);
            int index = localy * 16 * 16 + localz * 16 + localx;
            // Every deferred write from this helper uses waterfallVoxel and its tint. Air clears
            // differ only in their flags and level.
            env.VoxelPlaceDeferred(scratchPos, index, waterfallVoxel, waterfallVoxel.tintColor, null, flags, level);
        }

        void EnqueueDeferredWaterVoxel(double wx, double wy, double wz, bool overwrite, int level)
        {
            DeferredVoxelWriteFlags flags = overwrite ? DeferredVoxelWriteFlags.None : DeferredVoxelWriteFlags.ForceOverridePriority;
            // The level is clamped to 1..WATER_FULL, so a water write never carries level 0. Level
            // 0 is passed only by EnqueueDeferredAir.
            EnqueueDeferredVoxel(wx, wy, wz, flags, (byte)Mathf.Clamp(level, 1, WATER_FULL));
        }

        void EnqueueDeferredAir(double wx, double wy, double wz)
        {
            // Writes level 0 with the ForceWater flag at the target cell.
            EnqueueDeferredVoxel(wx, wy, wz, DeferredVoxelWriteFlags.ForceWater, 0);
        }

        /// <summary>
        /// Indices 0–3 are the cardinal directions and 4–7 the diagonals. The waterfall lip search
        /// uses only the first four, while connector searches try all eight.
        /// </summary>
        readonly static int[] DIR_X = new int[] { 1, -1, 0, 0, 1, 1, -1, -1 };
        readonly static int[] DIR_Z = new int[] { 0, 0, 1, -1, 1, -1, 1, -1 };

        /// <summary>
        /// Walks +X, −X, +Z and −Z in that order. At each column it asks for a surface within
        /// waterfallMinDrop below the candidate height plus 2. The first column without one marks
        /// the drop, and the column before it, which is the origin when s = 1, becomes the lip,
        /// with its height taken from a full SurfaceWalkFast. If that walk fails, stepping
        /// continues in the same direction. The first direction that succeeds wins.
        /// </summary>
        bool TryFindWaterfallLip(double x, double z, double aY, out int lx, out int lz, out double lipY, out int edx, out int edz, float[] sc)
        {
            int ix = FastMath.FloorToInt(x);
            int iz = FastMath.FloorToInt(z);
            lx = ix;
            lz = iz;
            lipY = aY;
            edx = 0; edz = 0;

            // Walk outward along each cardinal direction; the first column with no surface
            // within waterfallMinDrop below marks the edge, and the previous column is the lip.
            int maxTrace = Mathf.Max(1, advanced.waterfallEdgeSearch);
            int dirCount = DIR_X.Length / 2; // cardinal directions only
            for (int d = 0; d < dirCount; d++) {
                int prevx = ix;
                int prevz = iz;
                for (int s = 1; s <= maxTrace; s++) {
                    int px = ix + DIR_X[d] * s;
                    int pz = iz + DIR_Z[d] * s;
                    double iy;
                    if (!tg.TryGetSurfaceYNear(px, aY + 2, pz, sc, advanced.waterfallMinDrop, out iy)) {
                        double ly;
                        if (SurfaceWalkFast(prevx, tg.maxHeight, prevz, 280, out ly, sc)) {
                            lx = prevx; lz = prevz; lipY = ly;
                            edx = DIR_X[d]; edz = DIR_Z[d];
                            return true;
                        }
                    }
                    prevx = px;
                    prevz = pz;
                }
            }
            return false;
        }

        /// <summary>
        /// A linear scan over all recorded endpoints, using horizontal distance only. The endpoint
        /// count never exceeds 2·maxConnections.
        /// </summary>
        bool TooClose(Vector3d p)
        {
            int attempts = endpoints.Count;
            for (int i = 0; i < attempts; i++) {
                double dx = endpoints[i].x - p.x;
                double dz = endpoints[i].z - p.z;
                if (dx * dx + dz * dz < minEndpointDistanceSqr) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries all eight directions cyclically from startDir. For example, startDir 6 tries 6, 7,
        /// 0, 1, …, 5. The first direction that yields an endpoint wins.
        /// </summary>
        bool TryFindOpposite(Vector3d start, int startDir, out Vector3d end, float[] sc)
        {
            int attempts = DIR_X.Length;
            for (int i = 0; i < attempts; i++) {
                int index = (startDir + i) % DIR_X.Length;
                if (TryFindOppositeInDirection(start, DIR_X[index], DIR_Z[index], out end, sc)) {
                    return true;
                }
            }
            end = default;
            return false;
        }

        /// <summary>
        /// Samples density one level below the start along the direction. It first skips solid
        /// columns that still belong to the start island, then counts empty columns. For example,
        /// with minGap 7, columns 1–3 solid, 4–12 empty and 13 solid give a gap of 9 and a
        /// candidate at column 13. The first solid column after the gap decides the result.
        /// Rejecting it ends this direction without looking further along.
        /// </summary>
        bool TryFindOppositeInDirection(Vector3d start, int dx, int dz, out Vector3d end, float[] sc)
        {
            end = default;
            int startY = (int)start.y;

            // Walk along the requested direction measuring the gap.
            bool insideGap = false;
            int gapLength = 0;
            for (int d = 1; d <= advanced.maxGap + 2; d++) {
                double xx = start.x + dx * d;
                double zz = start.z + dz * d;
                // startY − 1 is the start's surface level, so the gap is measured at the height of
                // the island top.
                bool solid = tg.EvaluateDensity(xx, startY - 1, zz, sc) > 0;

                if (!insideGap) {
                    if (!solid) {
                        insideGap = true;
                        gapLength = 1;
                    }
                    continue;
                }

                if (solid) {
                    if (gapLength < advanced.minGap) return false;
                    double surfaceY;
                    // The far surface is searched from 8 above the start, 40 voxels down, so it
                    // can lie somewhat above or well below the start.
                    if (tg.TryGetSurfaceYNear(xx, startY + 8, zz, sc, 40, out surfaceY)) {
                        if (tg.IsSolidCellKept(xx, surfaceY, zz, sc) == false) {
                            return false;
                        }
                        int ey = FastMath.FloorToInt(surfaceY) + 1;
                        int d2 = ey - startY;
                        if (d2 < 0) d2 = -d2;
                        if (d2 <= maxEndpointDelta) {
                            int ex, ey2, ez;
                            // Rounding makes the endpoint an integer cell, like the start.
                            FastMath.RoundToInt(xx, ey, zz, out ex, out ey2, out ez);
                            Vector3d candidateEnd = new Vector3d(ex, ey2, ez);
                            if (HasSignificantMidpointGap(start, candidateEnd, sc)) {
                                end = candidateEnd;
                                return true;
                            }
                        }
                    }
                    return false;
                }

                gapLength++;
            }

            // No opposite edge within maxGap
            return false;
        }

        /// <summary>
        /// Tests the point one voxel below the lower endpoint at the XZ midpoint. If that point is
        /// solid, the gap is rejected. If no surface lies within scanDepth below it, the gap counts
        /// as a void and passes. Otherwise the depth must reach minMidpointGapDepth. For example,
        /// ends at y 61 and 58 test y 57; a surface at 10 gives 47, which passes the default 40.
        /// </summary>
        bool HasSignificantMidpointGap(Vector3d start, Vector3d end, float[] sc)
        {
            double midX = (start.x + end.x) * 0.5;
            double midZ = (start.z + end.z) * 0.5;
            double y = (start.y < end.y ? start.y : end.y) - 1;
            int scanDepth = Mathf.Max(1, advanced.midpointGapScanDepth);
            if (tg.EvaluateDensity(midX, y, midZ, sc) > 0) {
                return false;
            }

            double surfaceY;
            if (!tg.TryGetSurfaceYNear(midX, y, midZ, sc, scanDepth, out surfaceY)) {
                return true;
            }
            return y - surfaceY >= minMidpointGapDepth;
        }

        // Queues the cells of the last built connector as deferred chunk writes, then clears them.
        void EnqueueBuildCells() {
            // Uses the same chunk and index math as EnqueueDeferredVoxel, but with each cell's own
            // voxel and the Force flag. Deck cells also add HalfTopLayer.
            foreach (KeyValuePair<Vector3d, PlacedVoxel> kv in buildCells) {
                PlacedVoxel pv = kv.Value;
                int basex, basey, basez;
                FastMath.FloorToInt(pv.pos.x / 16, pv.pos.y / 16, pv.pos.z / 16, out basex, out basey, out basez);
                basex *= MAX_CONNECTOR_CANDIDATES_PER_DOWORK; basey *= MAX_CONNECTOR_CANDIDATES_PER_DOWORK; basez *= MAX_CONNECTOR_CANDIDATES_PER_DOWORK;
                scratchPos.x = basex + 8; scratchPos.y = basey + 8; scratchPos.z = basez + 8;
                int localx = (int)(pv.pos.x - basex);
                int localy = (int)(pv.pos.y - basey);
                int localz = (int)(pv.pos.z - basez);
                int index = localy * 16 * 16 + localz * 16 + localx;
                DeferredVoxelWriteFlags flags = DeferredVoxelWriteFlags.Force;
                if (pv.halfTop) flags |= DeferredVoxelWriteFlags.HalfTopLayer;
                env.VoxelPlaceDeferred(scratchPos, index, pv.vd, pv.vd.tintColor, null, flags, 0);
            }
            buildCells.Clear();
        }

        /// <summary>
        /// Steps i = 0..len along the straight XZ line, where len is the rounded horizontal
        /// distance. Because ux = vx/len, the last step lands exactly on b. For example, a =
        /// (0,60,0) and b = (30,64,40) give len 50, unit (0.6,0.8) and normal (−0.8,0.6), and step
        /// 25 sits at (15,62,20) with no sag.
        /// </summary>
        bool BuildBridgeCore(Vector3d a, Vector3d b)
        {
            double vx = b.x - a.x, vz = b.z - a.z;
            int len = Mathf.RoundToInt(Mathf.Sqrt((float)(vx * vx + vz * vz)));
            if (len < 1) len = 1;
            double ux = vx / len, uz = vz / len;          // unit along (x,z)
            double nx = -uz, nz = ux;                    // unit perpendicular (x,z)
            float sag = advanced.bridgeSagFactor * len;
            int half = advanced.deckWidth / 2;
            var cells = buildCells;
            cells.Clear();

            // Rounds to a cell and keeps the first voxel written there. Within one step the deck
            // is written before the rails, but a rail from an earlier step can still take a cell
            // that a later deck row would reach.
            void W(double wx, double wy, double wz, VoxelDefinition vd, bool halfTop = false)
            {
                if (vd == null) return;
                int jx, jy, jz;
                FastMath.RoundToInt(wx, wy, wz, out jx, out jy, out jz);
                scratchPos.x = jx; scratchPos.y = jy; scratchPos.z = jz;
                if (cells.ContainsKey(scratchPos)) return; // earlier cells win
                cells[scratchPos] = new PlacedVoxel { pos = scratchPos, vd = vd, halfTop = halfTop };
            }

            for (int i = 0; i <= len; i++) {
                float t = (float)i / len;
                // Linear height between the ends minus a parabola that is zero at both ends and
                // equals sag at mid-span.
                double cy = a.y + (b.y - a.y) * t - sag * 4f * t * (1f - t);
                double cx = a.x + ux * i, cz = a.z + uz * i;

                for (int w = -half; w <= half; w++) {
                    W(cx + nx * w, cy, cz + nz * w, bridgeDeckVoxel, advanced.bridgeDeckHalfTop);
                }

                if (advanced.bridgeRails && bridgeRailVoxel != null) {
                    for (int side = -1; side <= 1; side += 2) {
                        // Rails are one cell outside the deck edge on each side, following the
                        // deck height.
                        double rx = cx + nx * (half + 1) * side;
                        double rz = cz + nz * (half + 1) * side;
                        W(rx, cy + 1, rz, bridgeRailVoxel);
                        if (advanced.railPostEvery > 0 && i % advanced.railPostEvery == 0) W(rx, cy + 2, rz, bridgeRailVoxel);
                    }
                }
            }
            return cells.Count > 0;
        }

        // Summed sines for the branch meander; each octave doubles the frequency, so
        // octaves=1 is a single wiggle. Normalized by total weight so gain never changes the
        // amplitude.
        static float FractalSine(double x, int octaves, float gain) {
            float sum = 0f, amp = 1f, norm = 0f;
            double freq = 1.0;
            for (int o = 0; o < octaves; o++) {
                sum += Mathf.Sin((float)(x * freq)) * amp;
                norm += amp;
                amp *= gain;
                freq *= 2.0;
            }
            return norm > 0f ? sum / norm : 0f;
        }

        /// <summary>
        /// Walks the span like the bridge, but moves each sample sideways and vertically by fractal
        /// sines scaled by sin(πt). Both offsets are zero at the ends, so the branch meets both
        /// endpoints. Each sample stamps the precomputed sphere, skipping offsets beyond the taper
        /// radius and some hashed shell cells, and decorates upper shell cells.
        /// </summary>
        bool BuildBranchCore(Vector3d a, Vector3d b) {
            double vx = b.x - a.x, vz = b.z - a.z;
            int len = Mathf.RoundToInt(Mathf.Sqrt((float)(vx * vx + vz * vz)));
            if (len < 1) {
                len = 1;
            }
            double ux = vx / len, uz = vz / len;
            double nx = -uz, nz = ux;

            float amp = Mathf.Max(0f, advanced.branchWormAmplitude);
            float freq = Mathf.Max(0.01f, advanced.branchWormFrequency);
            int wormOctaves = Mathf.Max(1, advanced.branchNoiseOctaves);
            float wormGain = Mathf.Max(0f, advanced.branchNoiseGain);
            double sag = advanced.branchSag * len;
            float taper = advanced.branchTaper; // 0 = uniform, 1 = thins to a rope at mid-span
            // Per-branch phase seeded from the start endpoint so nearby connectors meander
            // out of phase.
            int wormSeed = WorldRand.Range(0, 628, a);
            float phase = wormSeed * 0.01f;

            BranchOffset[] lc = branchOffsets;
            int o = lc != null ? lc.Length : 0;
            var cells = buildCells;
            cells.Clear();
            void add(double wx, double wy, double wz, VoxelDefinition vd) {
                if (vd == null) {
                    return;
                }
                int gx, gy, gz;
                FastMath.RoundToInt(wx, wy, wz, out gx, out gy, out gz);
                scratchPos.x = gx; scratchPos.y = gy; scratchPos.z = gz;
                if (cells.ContainsKey(scratchPos)) {
                    return;
                }
                cells[scratchPos] = new PlacedVoxel { pos = scratchPos, vd = vd };
            }
            // Vegetation goes one cell above the seed and vines below it. Because the first write
            // wins, any of these cells already taken by the branch body is dropped, and body cells
            // visited later cannot replace them.
            void addVegetation(Vector3d seed) {
                if (branchVegetationVoxel != null && WorldRand.GetValueNoState(seed, 11) < advanced.branchSurfaceVegetationProbability) {
                    add(seed.x, seed.y + 1, seed.z, branchVegetationVoxel);
                }
                if (branchHangingVineVoxel != null && WorldRand.GetValueNoState(seed, 17) < advanced.branchHangingVineProbability) {
                    int maxDrop = 1 + WorldRand.Range(0, advanced.branchHangingVineMaxDrop + 1, seed);
                    for (int drop = 1; drop <= maxDrop; drop++) {
                        add(seed.x, seed.y - drop, seed.z, branchHangingVineVoxel);
                    }
                }
            }

            VoxelDefinition vd = (branchVoxel != null) ? branchVoxel : bridgeDeckVoxel;
            for (int i = 0; i <= len; i++) {
                float t = (float)i / len;
                // Zero at both ends and 1 at mid-span. For example, t = 0.25 gives about 0.71.
                float endpointFalloff = Mathf.Sin(Mathf.PI * t);
                double lateral = FractalSine(i * freq + phase, wormOctaves, wormGain) * amp * endpointFalloff;
                // A lower frequency and shifted phase make the vertical wiggle differ from the
                // lateral one.
                double vertical = FractalSine(i * freq * 0.73f + phase * 1.7f, wormOctaves, wormGain) * amp * 0.65f * endpointFalloff;
                double px = a.x + ux * i + nx * lateral;
                double py = a.y + (b.y - a.y) * t + vertical - sag * 4.0 * t * (1.0 - t);
                double pz = a.z + uz * i + nz * lateral;

                // int.MaxValue means no taper limit, so every sphere offset is used.
                int maxOffsetDistSqr = int.MaxValue;
                if (taper > 0f) {
                    // For example, R = 2 and taper 0.6 at mid-span give max(1, 0.8) = 1, which
                    // keeps only the centre and its six face neighbours. At the ends the full
                    // sphere with limit 4 is used.
                    float r = Mathf.Max(1f, effectiveBranchRadius * (1f - taper * endpointFalloff));
                    maxOffsetDistSqr = Mathf.CeilToInt(r * r);
                }

                for (int oi = 0; oi < o; oi++) {
                    BranchOffset off = lc[oi];
                    if (off.distSqr > maxOffsetDistSqr) continue;
                    // The unrounded position seeds the erosion hash, and add rounds it to a cell
                    // afterwards.
                    scratchPos.x = px + off.x; scratchPos.y = py + off.y; scratchPos.z = pz + off.z;
                    // An eroded surface cell places neither its body voxel nor decorations.
                    if (off.erodeSurface && WorldRand.GetValueNoState(scratchPos, 23) < 0.18f) continue;
                    add(scratchPos.x, scratchPos.y, scratchPos.z, vd);
                    if (off.decorateSurface) addVegetation(scratchPos);
                }
            }
            // Returns false only if no cell was written, for example when every voxel was null.
            return cells.Count > 0;
        }

        // --- Debug markers ---
        // One empty GameObject per connector at its generated start. hideFlags = DontSave means
        // they never reach the scene serializer or a game build while staying visible in the
        // Hierarchy. Teardown is tied to Init() so re-generating replaces the markers.
        void SpawnConnectorMarker(ConnectorKind kind, Vector3d start, Vector3d end, int index) {
            if (debugMarkerRoot == null) {
                GameObject root = new GameObject("Island Connectors (debug)");
                root.hideFlags = HideFlags.DontSave;
                if (env != null && env.worldRoot != null) {
                    // Parenting with worldPositionStays = false keeps local coordinates, so the
                    // marker's local position matches voxel coordinates relative to worldRoot.
                    root.transform.SetParent(env.worldRoot, false);
                }
                debugMarkerRoot = root.transform;
            }
            GameObject marker = new GameObject(kind.ToString() + " " + index + " ("
                + (int)start.x + "," + (int)start.y + "," + (int)start.z + " -> "
                + (int)end.x + "," + (int)end.y + "," + (int)end.z + ")");
            marker.hideFlags = HideFlags.DontSave;
            marker.transform.SetParent(debugMarkerRoot, false);
            marker.transform.localPosition = new Vector3((float)start.x, (float)start.y, (float)start.z);
        }

        /// <summary>
        /// Destroying the root also removes every marker, since they are its children. Edit mode
        /// needs DestroyImmediate because Destroy is only allowed in play mode.
        /// </summary>
        void ClearDebugMarkers() {
            if (debugMarkerRoot == null) {
                return;
            }
            if (Application.isPlaying) {
                Destroy(debugMarkerRoot.gameObject);
            } else {
                DestroyImmediate(debugMarkerRoot.gameObject);
            }
            debugMarkerRoot = null;
        }

        // EDITOR-ONLY: lets the Scene editor read the current cached connector list
        // without re-generating. Read-only accessors; never mutates generator state.
        public int DebugConnectorCount
        {
            // Returns 0 before Init has allocated the lists.
            get { return connectionKinds == null ? 0 : connectionKinds.Count; }
        }

        /// <summary>
        /// The index must be in 0..DebugConnectorCount − 1; the List indexer throws for anything
        /// else. Each connector's endpoints sit at index·2 and index·2 + 1.
        /// </summary>
        public void DebugGetConnector(int index, out string kind, out Vector3d start, out Vector3d end)
        {
            kind = connectionKinds[index].ToString();
            start = endpoints[index * 2];
            end = endpoints[index * 2 + 1];
        }

        // EDITOR-ONLY quick-fix: teleports the character controller to a connector's
        // generated start (world space — VoxelChunk/voxel coords are local to worldRoot),
        // offset upward so the character doesn't start inside the terrain/detail voxels
        // around the spot. Returns false when there's no generator state yet.
        public bool DebugTeleportAboveConnector(int index, float heightOffset)
        {
            if (env == null || env.characterController == null || connectionKinds == null
                    || index < 0 || index >= connectionKinds.Count) {
                return false;
            }
            Vector3d start = endpoints[index * 2];
            Vector3 worldPosition = new Vector3((float)start.x, (float)start.y, (float)start.z);
            if (env.worldRoot != null) {
                // Converts from worldRoot-local voxel space to world space. Without a worldRoot,
                // the voxel position is used as is.
                worldPosition = env.worldRoot.TransformPoint(worldPosition);
            }
            worldPosition.y += heightOffset;
            env.characterController.MoveTo(worldPosition);
            return true;
        }

        // Result of the connector search: code 0 = found, 1-3 = start rejected, 4 = no opposite endpoint.
        struct ConnSearch { public byte code; public Vector3d start; public Vector3d end; }
        // Result of the waterfall search: code 0 = lip found, with its position and edge direction.
        struct FallSearch { public byte code; public int lx, lz; public int edx, edz; public double lipY; }

        /// <summary>
        /// One cell chosen by a builder. halfTop is set only for bridge deck cells when
        /// bridgeDeckHalfTop is on.
        /// </summary>
        struct PlacedVoxel {
            public Vector3d pos;
            public VoxelDefinition vd;
            public bool halfTop;
        }
    }

}
