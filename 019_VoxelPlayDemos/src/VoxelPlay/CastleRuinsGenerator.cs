/*
 * Places procedural castle ruins on high or floating terrain of a Terrain3DGenerator world by
 * queuing deferred voxel writes. ExploreArea hashes one candidate anchor per chunk column around
 * the given position into ruinQueue. DoWork drains that queue under a time budget and gets each
 * anchor's qualification from SearchRuin, either computed in place or taken from a worker-pool
 * search-ahead; ApplyRuin then either counts the rejection or sculpts the ruin. Summits whose
 * supported square reaches keepFootprintMin get a walled castle with towers, rooms and rubble, and
 * narrower ones get a lone round tower with a spiral stair. Randomness comes from position-hashed
 * WorldRand calls with fixed salts, so layouts are derived from positions rather than from a
 * random stream. Init must run first: it resolves the terrain generator, fills voxel fallbacks,
 * registers voxels and, when microDetail is on, builds the microvoxel shapes the sculptors index
 * into.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Detail Generators/Castle Ruins Generator", fileName = "CastleRuinsGenerator", order = 107)]
    public class CastleRuinsGenerator : VoxelPlayDetailGenerator {

        [Header("Detection")]
        [Tooltip("Fraction of candidate anchor positions (one per chunk column scanned) that seed a ruin. Past ~0.05 the island rules below, not this, limit how many appear.")]
        [Range(0f, 0.2f)]
        public float anchorProbability = 0.02f;
        [Tooltip("Maximum total number of castle ruins generated for the world.")]
        public int maxRuins = 24;
        [Tooltip("Minimum surface height (Y, in voxels) an anchor must have. Ruins over lower terrain are skipped.")]
        public float minAltitude = 34f;
        [Tooltip("At or above this surface height an anchor qualifies even when it is not a floating island, so castles also crown tall rooted peaks and high terrain (the dramatic skyline spots). Below it, only floating islands qualify, which keeps ruins off the endless low ground.")]
        public float highAltitude = 70f;
        [Tooltip("Maximum voxels a footprint cell may sit below the summit and still count as supported (the floor foundations bridge the gap, so it must stay within Foundation Depth). Larger values seat castles on more domed or sloped island tops.")]
        public float maxTopUnevenness = 4f;
        [Tooltip("Minimum distance (in voxels) between a new ruin center and any existing ruin.")]
        public float minSpacing = 48f;

        [Header("Structure")]
        [Tooltip("Curtain wall height in voxels above the floor slab. Compartmented castles add +2 automatically.")]
        public int wallHeight = 6;
        [Tooltip("Wall thickness in voxels.")]
        public int wallThickness = 1;
        [Tooltip("Minimum castle footprint side length (in voxels).")]
        public int keepFootprintMin = 16;
        [Tooltip("Maximum castle footprint side length (in voxels).")]
        public int keepFootprintMax = 26;
        [Tooltip("Probability of placing corner tower(s) taller than the curtain walls.")]
        [Range(0f, 1f)]
        public float towerChance = 0.65f;
        [Tooltip("Place crenellation merlons on intact wall tops (sculpted microvoxel teeth when Micro Detail is on, half blocks otherwise).")]
        public bool merlonsHalfTop = true;
        [Tooltip("Fraction of wall-top voxels knocked out or shortened so the keep reads as ruined, not pristine.")]
        [Range(0f, 1f)]
        public float ruination = 0.45f;
        [Tooltip("Probability of scattering fallen rubble on the ground just outside the walls (irregular microvoxel mounds when Micro Detail is on).")]
        [Range(0f, 1f)]
        public float rubbleChance = 0.35f;

        [Header("Micro Detail")]
        [Tooltip("Master switch for microvoxel detailing: eroded wall tops, sculpted merlons, arrow slits, arched windows and gateways, rubble mounds, colonnade and round corner towers.")]
        public bool microDetail = true;
        [Tooltip("Probability of carving an arrow slit through an intact wall column at mid height.")]
        [Range(0f, 1f)]
        public float arrowSlitChance = 0.35f;
        [Tooltip("Probability of an arched window on eligible wall columns (curtain walls, inner walls and the keep block).")]
        [Range(0f, 1f)]
        public float windowChance = 0.5f;
        [Tooltip("Probability that one corner gets a taller round tower instead of a square one.")]
        [Range(0f, 1f)]
        public float roundTowerChance = 0.6f;
        [Tooltip("Carve an arched gateway into one curtain wall plus a postern door on another wall.")]
        public bool gatewayArch = true;
        [Tooltip("Probability of a ruined colonnade (broken column stumps) inside the great hall.")]
        [Range(0f, 1f)]
        public float colonnadeChance = 0.75f;

        [Header("Voxels")]
        [Tooltip("Voxel used for intact wall courses.")]
        public VoxelDefinition wallVoxel;
        [Tooltip("Voxel used for broken top courses. Falls back to the wall voxel if left empty.")]
        public VoxelDefinition crackedWallVoxel;
        [Tooltip("Voxel used for the floor slab and foundations. Falls back to the wall voxel if left empty.")]
        public VoxelDefinition floorVoxel;
        [Tooltip("Voxel used for scattered rubble. Falls back to the cracked wall voxel if left empty.")]
        public VoxelDefinition rubbleVoxel;

        [Header("Debug")]
        [Tooltip("Editor aid: spawn an empty GameObject at each ruin center (grouped under 'Castle Ruins (debug)' in the Hierarchy) so you can select it and press F to frame it. Not saved to the scene; toggle off and regenerate to remove.")]
        public bool debugSpawnMarkers;
        [Tooltip("Log each ruin placement and a periodic candidate funnel summary (how many anchors were rejected and why) to the Console.")]
        public bool debugLogStats;

        const string LOG_PREFIX = "[CastleRuins] ";

        VoxelPlayEnvironment env;
        Terrain3DGenerator tg;
        /// <summary>
        /// Floor-level centers of every ruin placed so far; its count is checked against maxRuins
        /// and TooClose measures spacing against it.
        /// </summary>
        List<Vector3d> placedCenters;
        /// <summary>
        /// Anchor positions already queued, keyed with y = 0; it is only reset by Init, so an
        /// anchor rejected once is never queued again.
        /// </summary>
        HashSet<Vector3d> anchorsTried;
        Queue<Vector3d> ruinQueue;
        List<VoxelDefinition> voxelRegisterList;
        /// <summary>
        /// Density scratch buffer handed to the terrain generator, sized from
        /// GetSmoothStepValuesScratchSize on the first DoWork.
        /// </summary>
        float[] scratch;
        float minSpacingSqr;
        /// <summary>
        /// Shared scratch position; EnqueueDeferredVoxel overwrites it with a chunk center, so any
        /// value a caller stored here is lost after that call.
        /// </summary>
        Vector3d scratchPos;

        Transform debugMarkerRoot;

        const int DOOR_HEIGHT = 3;
        /// <summary>
        /// MV (16) serves both as the chunk edge in voxels (anchor spacing, chunk index math) and
        /// as the microvoxel grid resolution inside one voxel.
        /// </summary>
        const int MV = 16;
        /// <summary>
        /// Foundation columns reach this many voxels below the floor slab, which is why
        /// maxTopUnevenness must stay within it.
        /// </summary>
        const int FOUNDATION_DEPTH = 10;
        /// <summary>
        /// A seated side below 9 (half-extent below 4) rejects the summit with code 5.
        /// </summary>
        const int MIN_TOWER_FOOTPRINT = 9;

        // Microvoxel shape library (built in Init when microDetail is on).
        MicroVoxels[] erodedTops;
        MicroVoxels[] merlonShapes;
        MicroVoxels[] rubbleMounds;
        MicroVoxels[] columnStumps;
        MicroVoxels columnShaft;
        MicroVoxels slitPierceX;
        MicroVoxels slitPierceZ;
        MicroVoxels windowArch;
        MicroVoxels archShoulderXPos;
        MicroVoxels archShoulderXNeg;
        MicroVoxels archShoulderZPos;
        MicroVoxels archShoulderZNeg;

        // Perimeter walk offsets around the stair's center column, one step per level.
        static readonly int[] SPIRAL_DX = { 0, 1, 1, 1, 0, -1, -1, -1 };
        static readonly int[] SPIRAL_DZ = { -1, -1, 0, 1, 1, 1, 0, -1 };

        /// <summary>
        /// Cap on anchors resolved per DoWork call, on top of the time budget.
        /// </summary>
        const int MAX_CANDIDATES_PER_DOWORK = 16;
        /// <summary>
        /// Worker pool that precomputes SearchRuin results; created lazily in DoWork and released
        /// by StopSearchAhead.
        /// </summary>
        IslandConnectorGenerator.SearchAhead<RuinSearch> ruinSearch;

        // Result of the pure qualification walk, which can be computed ahead on a worker thread.
        struct RuinSearch {
            public byte code; // 0 valid, 1 no surface, 2 low altitude, 3 center not solid, 4 not an island, 5 support footprint too small
            /// <summary>
            /// Recentered footprint center in whole voxels; set only when code is 0.
            /// </summary>
            public int centerX;
            public int centerZ;
            /// <summary>
            /// Seated side is 2h+1 for the supported half-extent h, e.g. h = 8 gives 17.
            /// </summary>
            public int seatedSide;
            /// <summary>
            /// Summit surface height at the recentered center, used for floorY and the support
            /// tests.
            /// </summary>
            public double surfaceY;
        }

        // Candidate funnel counters (debugLogStats): explain why so many column anchors produce so few ruins.
        int statProcessed;
        int statNoSurface, statLowAltitude, statNotSolidKept, statNotIsland, statSmallTop, statTooClose;
        int statPlaced;
        int lastFunnelProcessed;
        bool loggedFirstExplore;

        public override bool affectsOcclusionTerrainClassification { get { return true; } }

        public void StopSearchAhead () {
            // Stops and releases the search-ahead worker pool.
            if (ruinSearch != null) { ruinSearch.Stop (); ruinSearch = null; }
        }

        /// <summary>
        /// Resets all per-world state; it stops any running search-ahead first so no worker still
        /// holds results for the previous world.
        /// </summary>
        public override void Init () {
            StopSearchAhead ();
            env = VoxelPlayEnvironment.instance;
            // Only a Terrain3DGenerator offers the density, surface and kept-cell queries the
            // search uses; any other generator disables this asset.
            tg = env.world != null ? env.world.terrainGenerator as Terrain3DGenerator : null;
            if (tg == null) {
                string genName = env.world != null && env.world.terrainGenerator != null ? env.world.terrainGenerator.GetType ().Name : "<null>";
                Debug.LogWarning (LOG_PREFIX + "SELF-DISABLED: world terrain generator is " + genName + ", not Terrain3DGenerator. No ruins will be generated.");
                this.enabled = false;
                return;
            }
            // Capacities are only presizing hints; the collections grow as needed.
            placedCenters = new List<Vector3d> (maxRuins);
            anchorsTried = new HashSet<Vector3d> (4096);
            ruinQueue = new Queue<Vector3d> (256);
            voxelRegisterList = new List<VoxelDefinition> (4);
            scratch = null; // made lazily on the processing thread
            minSpacingSqr = minSpacing * minSpacing;

            ClearDebugMarkers ();

            // Fallbacks resolve in order, so with both cracked and rubble voxels empty the rubble
            // also ends up as the wall voxel.
            if (crackedWallVoxel == null) {
                crackedWallVoxel = wallVoxel;
            }
            if (floorVoxel == null) {
                floorVoxel = wallVoxel;
            }
            if (rubbleVoxel == null) {
                rubbleVoxel = crackedWallVoxel;
            }
            // Each distinct voxel definition is registered once; the inequality chains skip any
            // slot that already points at an earlier one.
            voxelRegisterList.Clear ();
            if (wallVoxel != null) {
                voxelRegisterList.Add (wallVoxel);
            }
            if (crackedWallVoxel != null && crackedWallVoxel != wallVoxel) {
                voxelRegisterList.Add (crackedWallVoxel);
            }
            if (floorVoxel != null && floorVoxel != wallVoxel && floorVoxel != crackedWallVoxel) {
                voxelRegisterList.Add (floorVoxel);
            }
            if (rubbleVoxel != null && rubbleVoxel != wallVoxel && rubbleVoxel != crackedWallVoxel && rubbleVoxel != floorVoxel) {
                voxelRegisterList.Add (rubbleVoxel);
            }
            if (voxelRegisterList.Count > 0) {
                env.AddVoxelDefinitions (voxelRegisterList);
            }

            // The shape arrays stay null when microDetail is off; every sculptor checks
            // microDetail before indexing them.
            if (microDetail) {
                BuildShapeLibrary ();
            }

            // Funnel counters restart so the logged numbers describe only the current world.
            statProcessed = statNoSurface = statLowAltitude = statNotSolidKept = statNotIsland = statSmallTop = statTooClose = 0;
            statPlaced = 0;
            lastFunnelProcessed = 0;
            loggedFirstExplore = false;
            if (wallVoxel == null) {
                Debug.LogWarning (LOG_PREFIX + "REQUIRED voxel is null (wallVoxel) - ExploreArea will early-out and place nothing. Assign voxels on the CastleRuinsGenerator asset.");
            }
            if (debugLogStats) {
                Debug.Log (LOG_PREFIX + "Init OK: terrain=" + tg.name + ", microDetail=" + microDetail + ", maxRuins=" + maxRuins + ", minFootprint=" + keepFootprintMin);
            }
        }

        /// <summary>
        /// Queues anchors only; the terrain is sampled later in DoWork, keeping this call cheap,
        /// and it always returns false.
        /// </summary>
        public override bool ExploreArea (Vector3d position, bool checkOnlyBorders, long endTime) {
            if (tg == null || wallVoxel == null) {
                return false;
            }
            if (placedCenters.Count >= maxRuins) {
                return false;
            }
            // Queue candidate surface anchors; qualification walks happen in DoWork
            int range = env.visibleChunksDistance + 14;
            // Anchors sit one chunk (16 voxels) apart on the grid around the chunk containing
            // position, reaching range chunks in each direction.
            float overlay = Mathf.Clamp01 (1f - anchorProbability);
            Vector3d cp = env.GetChunkPosition (position);
            Vector3d candidate = cp;
            candidate.y = 0;
            for (int z = -range; z <= range; z++) {
                // When only borders are checked, inner rows step by 2*range, so only x = -range
                // and x = +range are visited; with range 20 that is two full rows of 41 plus two
                // cells on each of the 39 inner rows, 160 anchors instead of 1681.
                int stepX = (checkOnlyBorders && z != -range && z != range) ? 2 * range : 1;
                for (int x = -range; x <= range; x += stepX) {
                    candidate.x = cp.x + x * MV;
                    candidate.z = cp.z + z * MV;
                    // Hash-based thinning; the same candidate always gets the same value, so the
                    // outcome is stable across calls.
                    if (WorldRand.GetValueNoState (candidate) <= overlay) {
                        continue;
                    }
                    // HashSet.Add returns false for a known anchor, which keeps overlapping
                    // explore areas from queuing it twice.
                    if (anchorsTried.Add (candidate)) {
                        ruinQueue.Enqueue (candidate);
                    }
                }
            }
            if (debugLogStats && !loggedFirstExplore) {
                loggedFirstExplore = true;
                Debug.Log (LOG_PREFIX + "first ExploreArea: range=" + range + " chunks, anchors queued=" + ruinQueue.Count);
            }
            return false;
        }

        public override int pendingWorkCount {
            get {
                return ruinQueue != null ? ruinQueue.Count : 0;
            }
        }

        /// <summary>
        /// Resolves up to MAX_CANDIDATES_PER_DOWORK anchors in FIFO order and returns true while
        /// anchors remain, so the caller keeps scheduling it.
        /// </summary>
        public override bool DoWork (long endTime) {
            if (tg == null) {
                return false;
            }
            // Created here rather than in Init because this is the processing thread, per the note
            // in Init.
            if (scratch == null) {
                scratch = new float[Mathf.Max (tg.GetSmoothStepValuesScratchSize (), 1)];
            }
            // Search ahead: hand the queued candidates' qualification walks to the worker pool so the results are ready below
            bool searchAheadOn = IslandConnectorGenerator.SearchAheadMode != 0 && !IslandConnectorGenerator.SearchAheadHold;
            // With search-ahead off or on hold, stale precomputed results are dropped so they are
            // not served after it resumes.
            if (!searchAheadOn && ruinSearch != null && !ruinSearch.IsEmpty) ruinSearch.Clear ();
            if (searchAheadOn) {
                // The pool is sized with the scratch length so each worker can own a buffer of the
                // same size.
                if (ruinSearch == null) ruinSearch = new IslandConnectorGenerator.SearchAhead<RuinSearch> (SearchRuin, scratch.Length);
                ruinSearch.Submit (ruinQueue);
            }
            int processed = 0;
            // Once maxRuins is reached the whole queue and any pending search results are
            // discarded, since nothing more can be placed.
            while (ruinQueue.Count > 0 && processed < MAX_CANDIDATES_PER_DOWORK) {
                if (placedCenters.Count >= maxRuins) {
                    ruinQueue.Clear ();
                    if (ruinSearch != null) ruinSearch.Clear ();
                    break;
                }
                // The time check only runs after one anchor, so each call makes progress even when
                // the budget is already spent.
                if (processed > 0 && env.stopWatch.ElapsedMilliseconds >= endTime) {
                    break;
                }
                // Peek rather than Dequeue: if the precomputed result is not ready, the anchor
                // stays at the head for the next call.
                Vector3d apos = ruinQueue.Peek ();
                RuinSearch search;
                if (searchAheadOn) {
                    // A missing result ends this call and counts a wait, preserving queue order
                    // instead of computing inline.
                    if (!ruinSearch.TryTake (apos, out search)) { IslandConnectorGenerator.SearchAheadWaits++; break; }
                    // Mode 2 recomputes the result on this thread and counts mismatches against
                    // the worker's answer, but the worker result is still the one applied.
                    if (IslandConnectorGenerator.SearchAheadMode == 2) {
                        RuinSearch live = SearchRuin (apos, scratch);
                        if (live.code != search.code || live.centerX != search.centerX || live.centerZ != search.centerZ || live.seatedSide != search.seatedSide || live.surfaceY != search.surfaceY) IslandConnectorGenerator.SearchAheadMismatches++;
                        IslandConnectorGenerator.SearchAheadChecked++;
                    }
                    IslandConnectorGenerator.SearchAheadServed++;
                } else {
                    search = SearchRuin (apos, scratch);
                }
                // Dequeue only after a result is in hand, matching the Peek above.
                ruinQueue.Dequeue ();
                ApplyRuin (apos, search);
                processed++;
            }
            if (debugLogStats && ruinQueue.Count == 0 && statProcessed > lastFunnelProcessed) {
                LogFunnel ();
            }
            // True means anchors are still pending.
            return ruinQueue.Count > 0;
        }

        // Pure unmodified terrain walks (heights, surface, island and solid-cell-kept tests, footprint support measurement); reads no mutable state, so it is safe on the pool worker
        RuinSearch SearchRuin (Vector3d apos, float[] sc) {
            RuinSearch r = new RuinSearch ();
            // The downward walk starts at the generator's maximum height so the first solid hit is
            // the topmost surface in the column.
            double startHeight = ((VoxelPlayTerrainGenerator)tg).maxHeight; // top of the terrain
            double surfaceY;
            // 280 voxels at 4-voxel steps is at most 70 density samples per walk.
            if (!SurfaceWalkFast (apos.x, startHeight, apos.z, 280, out surfaceY, sc)) {
                r.code = 1;
                return r;
            }
            if (surfaceY < minAltitude) {
                r.code = 2;
                return r;
            }
            // The cell right under the surface must be solid
            if (!tg.IsSolidCellKept (apos.x, surfaceY - 0.5, apos.z, sc)) {
                r.code = 3;
                return r;
            }
            // Below highAltitude only floating islands qualify; at or above it any supported summit does.
            if (surfaceY < highAltitude && !IsFloatingIsland (apos.x, surfaceY, apos.z, sc)) {
                r.code = 4;
                return r;
            }
            // Refine the center over the actual supported area, then measure how large a square footprint it can carry.
            int cx = FastMath.RoundToInt (apos.x);
            int cz = FastMath.RoundToInt (apos.z);
            RecenterOnSupport (ref cx, ref cz, surfaceY, sc);
            double recentered;
            // The surface is re-measured at the shifted center; if that walk fails the anchor's
            // surface height is kept.
            if (SurfaceWalkFast (cx, startHeight, cz, 280, out recentered, sc)) {
                surfaceY = recentered;
            }
            // Example: the ring test first fails at half 9, so seatedHalf is 8 and seatedSide 17,
            // which with default settings becomes a castle.
            int seatedHalf = MeasureSupportedHalfExtent (cx, cz, surfaceY, sc);
            r.seatedSide = 2 * seatedHalf + 1;
            if (r.seatedSide < MIN_TOWER_FOOTPRINT) {
                r.code = 5;
                return r;
            }
            r.centerX = cx;
            r.centerZ = cz;
            r.surfaceY = surfaceY;
            return r;
        }

        // Serial mutation on the processing thread: applies the precomputed qualification, then seats and sculpts the ruin
        void ApplyRuin (Vector3d apos, RuinSearch r) {
            statProcessed++;
            // The mask 511 logs the funnel on every 512th processed anchor.
            if (debugLogStats && (statProcessed & 511) == 0) {
                LogFunnel ();
            }
            switch (r.code) {
            case 1:
                statNoSurface++;
                return;
            case 2:
                statLowAltitude++;
                return;
            case 3:
                statNotSolidKept++;
                return;
            case 4:
                statNotIsland++;
                return;
            case 5:
                statSmallTop++;
                return;
            default:
                int cx = r.centerX;
                int cz = r.centerZ;
                int seatedSide = r.seatedSide;
                double surfaceY = r.surfaceY;
                // The floor row sits one above the summit's top solid cell: surfaceY 71.3 gives
                // floorY 72.
                int floorY = FastMath.FloorToInt (surfaceY) + 1;
                scratchPos.x = cx; scratchPos.y = floorY; scratchPos.z = cz;
                // Spacing depends on placedCenters, which changes as ruins are placed, so it is
                // checked here on the processing thread rather than in SearchRuin.
                if (TooClose (scratchPos)) {
                    statTooClose++;
                    return;
                }
                // Center is read from scratchPos before sculpting, because every
                // EnqueueDeferredVoxel call overwrites scratchPos.
                Vector3d center = scratchPos;
                // Summits seated at least keepFootprintMin wide get the full castle; the rest
                // (down to 9) get the lone tower.
                if (seatedSide >= keepFootprintMin) {
                    SculptCastle (center, surfaceY, seatedSide);
                } else {
                    SculptTorreon (center, surfaceY, seatedSide);
                }
                placedCenters.Add (center);
                statPlaced++;
                if (debugLogStats) {
                    Debug.Log (LOG_PREFIX + "castle #" + placedCenters.Count + " (side<=" + seatedSide + ") placed at (" + cx + ", " + floorY + ", " + cz + ")");
                }
                if (debugSpawnMarkers) {
                    SpawnRuinMarker (center, placedCenters.Count);
                }
                break;
            }
        }

        void LogFunnel () {
            lastFunnelProcessed = statProcessed;
            Debug.Log (LOG_PREFIX + "funnel: processed=" + statProcessed + " noSurface=" + statNoSurface + " lowAltitude=" + statLowAltitude + " notSolidKept=" + statNotSolidKept + " notIsland=" + statNotIsland + " smallTop=" + statSmallTop + " tooClose=" + statTooClose + " placed=" + statPlaced);
        }

        // Walk down from yStart in 4-voxel steps until the density turns solid, then locate the exact surface near that point
        bool SurfaceWalkFast (double x, double yStart, double z, int maxStepsDown, out double surfaceY, float[] sc) {
            const double step = 4;
            surfaceY = double.NaN;
            // y counts down from yStart while above yStart - maxStepsDown; a density above zero
            // counts as solid.
            for (double y = yStart, yLimit = yStart - maxStepsDown; y > yLimit; y -= step) {
                float density = tg.EvaluateDensity (x, y, z, sc, null); // no measure output
                if (density <= 0f) {
                    continue;
                }
                // One step back up is the last empty sample, so the precise surface search starts
                // from just above the crossing.
                double solidY = y + step;
                return tg.TryGetSurfaceYNear (x, solidY, z, sc, 5, out surfaceY);
            }
            return false;
        }

        // Geometric island test: any empty cell in the column below the summit distinguishes a floating island from a plain rooted pillar.
        bool IsFloatingIsland (double x, double surfaceY, double z, float[] sc) {
            double floor = tg.MinWorldY + 2;
            // Samples every 8 voxels from 6 below the summit to two above MinWorldY; one empty
            // sample is enough, and a column solid all the way down is rooted.
            for (double y = surfaceY - 6, yLimit = floor; y > yLimit; y -= 8) {
                if (tg.EvaluateDensity (x, y, z, sc, null) <= 0f) {
                    return true;
                }
            }
            return false;
        }

        // Largest half-extent h of the centered (2h+1) square footprint whose ring cells are all supported, probed in Chebyshev rings from the center.
        int MeasureSupportedHalfExtent (int cx, int cz, double surfaceY, float[] sc) {
            // keepFootprintMax 26 gives 14 rings at most, a 29-wide square that SculptCastle later
            // clamps back to 26.
            int maxHalf = Mathf.Max (1, keepFootprintMax / 2 + 1);
            for (int half = 1; half <= maxHalf; half++) {
                if (!RingSupported (cx, cz, surfaceY, half, sc)) {
                    // The first unsupported ring ends the search; half 1 failing returns 0, a side
                    // of 1.
                    return half - 1;
                }
            }
            return maxHalf;
        }

        // Checks the ring's four corners plus every other edge cell.
        bool RingSupported (int cx, int cz, double surfaceY, int r, float[] sc) {
            if (!CellSupported (cx - r, surfaceY, cz - r, sc) || !CellSupported (cx + r, surfaceY, cz - r, sc) || !CellSupported (cx - r, surfaceY, cz + r, sc) || !CellSupported (cx + r, surfaceY, cz + r, sc)) {
                return false;
            }
            // k steps by 2 from -r+1, so ring r = 2 probes offsets -1 and 1 on each edge besides
            // the corners; cells in between are not tested.
            for (int k = -r + 1; k < r; k += 2) {
                if (!CellSupported (cx + k, surfaceY, cz - r, sc) || !CellSupported (cx + k, surfaceY, cz + r, sc) || !CellSupported (cx - r, surfaceY, cz + k, sc) || !CellSupported (cx + r, surfaceY, cz + k, sc)) {
                    return false;
                }
            }
            return true;
        }

        // A supported footprint cell has a surface at most maxTopUnevenness below the summit (and at most 3 above it) with a solid cell right under that surface.
        bool CellSupported (double x, double surfaceY, double z, float[] sc) {
            double sampleSurfaceY;
            // The surface search starts 4 above the summit so cells up to 3 higher can still be
            // found.
            if (!tg.TryGetSurfaceYNear (x, surfaceY + 4, z, sc, 16, out sampleSurfaceY)) {
                return false;
            }
            // Positive unevenness means the cell is lower than the summit: with maxTopUnevenness
            // 4, a cell 5 below fails and one 3 above passes.
            double unevenness = surfaceY - sampleSurfaceY;
            if (unevenness < -3 || unevenness > maxTopUnevenness) {
                return false;
            }
            return tg.IsSolidCellKept (x, sampleSurfaceY - 0.5, z, sc);
        }

        // Shift the footprint center toward the longer supported straight runs along each axis, pulling it away from unsupported edges.
        void RecenterOnSupport (ref int cx, ref int cz, double surfaceY, float[] sc) {
            // Each run probes up to half of keepFootprintMax plus 2 cells, 15 by default.
            int cap = keepFootprintMax / 2 + 2;
            int rpX = SupportedRun (cx, cz, surfaceY, 1, 0, cap, sc);
            int rmX = SupportedRun (cx, cz, surfaceY, -1, 0, cap, sc);
            int rpZ = SupportedRun (cx, cz, surfaceY, 0, 1, cap, sc);
            int rmZ = SupportedRun (cx, cz, surfaceY, 0, -1, cap, sc);
            // The center moves half the run difference toward the longer side: runs of 10 toward
            // +x and 4 toward -x give +3; integer division truncates toward zero, so (4 - 10) / 2
            // is -3.
            cx = cx + (rpX - rmX) / 2;
            cz = cz + (rpZ - rmZ) / 2;
        }

        /// <summary>
        /// Counts consecutive supported cells stepping from distance 1 along (dx, dz), stopping at
        /// the first unsupported one or at cap; returns 0 when the adjacent cell fails.
        /// </summary>
        int SupportedRun (int cx, int cz, double surfaceY, int dx, int dz, int cap, float[] sc) {
            int n = 1;
            while (n <= cap && CellSupported (cx + dx * n, surfaceY, cz + dz * n, sc)) {
                n++;
            }
            return n - 1;
        }

        /// <summary>
        /// Horizontal distance only; y is ignored, so a ruin directly above another still counts as
        /// too close.
        /// </summary>
        bool TooClose (Vector3d p) {
            for (int k = 0, count = placedCenters.Count; k < count; k++) {
                double dx = placedCenters[k].x - p.x;
                double dz = placedCenters[k].z - p.z;
                if (dx * dx + dz * dz < minSpacingSqr) {
                    return true;
                }
            }
            return false;
        }

        // Rectangular curtain-wall castle: floor slab with foundations, four walls with an optional arched gateway and postern, corner towers (one may be round), inner rooms or a colonnade, and rubble around the walls.
        void SculptCastle (Vector3d center, double surfaceY, int seatedSide) {
            // Sizes never fall below 8 even when keepFootprintMin is set lower.
            int minSide = Mathf.Max (8, keepFootprintMin);
            // A seated side above keepFootprintMax is clamped down, so a 29-wide summit still
            // yields at most a 26-wide castle.
            int side = Mathf.Clamp (seatedSide, minSide, Mathf.Max (minSide, keepFootprintMax));
            // The RangeNoState upper bound is exclusive (it also indexes arrays by Length), so
            // each side shrinks by 0 to 2: side 21 gives 19 to 21, never below minSide.
            int sizeX = Mathf.Clamp (side - WorldRand.RangeNoState (0, 3, center, 1), minSide, side);
            int sizeZ = Mathf.Clamp (side - WorldRand.RangeNoState (0, 3, center, 2), minSide, side);
            int cx = (int)center.x;
            int cz = (int)center.z;
            // Example: surfaceY 71.3 gives baseSolid 71 and floorY 72, the row the slab fills;
            // walls rise from floorY + 1.
            int baseSolid = FastMath.FloorToInt (surfaceY);
            int floorY = baseSolid + 1; // interior floor row
            // Integer halving puts even sizes one cell toward the low side: sizeX 20 spans cx-10
            // to cx+9.
            int startX = cx - sizeX / 2;
            int startZ = cz - sizeZ / 2;
            int th = Mathf.Max (1, wallThickness);
            // Large footprints get inner compartments and walls two voxels taller.
            bool twoChambers = Mathf.Min (sizeX, sizeZ) >= 14;
            // The local wallHeight shadows the field: default 6 becomes 8 here, and with
            // keepFootprintMin at least 14 every castle takes this branch.
            int wallHeight = Mathf.Max (2, this.wallHeight) + (twoChambers ? 2 : 0);

            // Floor slab and foundations first so later wall and arch fills land on top of them.
            for (int x = 0; x < sizeX; x++) {
                for (int z = 0; z < sizeZ; z++) {
                    EnqueueDeferredVoxel (startX + x, floorY, startZ + z, floorVoxel, null, false, true);
                    SculptFoundation (startX + x, startZ + z, floorY);
                }
            }

            // Gateway intent: one wall carries the arched gate, another wall carries a postern door.
            int doorWall = -1;
            int doorPos = -1;
            int posternWall = -1;
            int posternPos = -1;
            if (microDetail && gatewayArch) {
                doorWall = WorldRand.RangeNoState (0, 4, center, 40);
                // Walls 0 and 1 run along X (length sizeX), walls 2 and 3 along Z (length sizeZ);
                // the door fills columns doorPos and doorPos + 1 near the middle.
                int doorWallLen = (doorWall < 2) ? sizeX : sizeZ;
                doorPos = doorWallLen / 2 - 1 + WorldRand.RangeNoState (0, 2, center, 41);
                // Adding 1 to 3 modulo 4 guarantees the postern lands on a different wall than the
                // gate; gate wall 3 with a roll of 2 gives (3 + 3) & 3 = 2.
                posternWall = (doorWall + 1 + WorldRand.RangeNoState (0, 3, center, 42)) & 3;
                int posternWallLen = (posternWall < 2) ? sizeX : sizeZ;
                // The postern starts in the middle third: a 24-long wall gives 8 plus 0 to 7.
                posternPos = posternWallLen / 3 + WorldRand.RangeNoState (0, posternWallLen / 3, center, 43);
            }

            // Four walls, tops knocked open wherever the ruination dice say so, crenellated where intact.
            SculptWallRun (startX, startZ, sizeX, 1, floorY, wallHeight, th, true, center, WallDoor (0, doorWall, doorPos, posternWall, posternPos), false);
            SculptWallRun (startX, startZ + sizeZ - 1, sizeX, 1, floorY, wallHeight, th, true, center, WallDoor (1, doorWall, doorPos, posternWall, posternPos), false);
            SculptWallRun (startX, startZ, 1, sizeZ, floorY, wallHeight, th, false, center, WallDoor (2, doorWall, doorPos, posternWall, posternPos), false);
            SculptWallRun (startX + sizeX - 1, startZ, 1, sizeZ, floorY, wallHeight, th, false, center, WallDoor (3, doorWall, doorPos, posternWall, posternPos), false);

            // Corner towers taller than the walls; the picked corner takes the microvoxel round (cylinder) tower.
            int towerOverhang = 2 + WorldRand.RangeNoState (0, 4, center, 5);
            int towerSize = 3;
            int towerHeight = wallHeight + towerOverhang;
            int roundCorner = -1;
            if (microDetail && WorldRand.GetValueNoState (center, 14) < roundTowerChance) {
                roundCorner = WorldRand.RangeNoState (0, 4, center, 15);
            }
            for (int c = 0; c < 4; c++) {
                if (c == roundCorner) {
                    // Bit 0 of the corner index picks the x edge and bit 1 the z edge; the round
                    // tower is centered on the corner cell itself, so it straddles both walls.
                    int ocx = ((c & 1) == 0) ? startX : startX + sizeX - 1;
                    int ocz = ((c & 2) == 0) ? startZ : startZ + sizeZ - 1;
                    // The round corner skips the towerChance roll and is always built, 2 voxels
                    // taller than square towers, with salts spaced 8 apart per corner.
                    SculptRoundTower (ocx, ocz, cx, cz, floorY, towerHeight + 2, 3, 70 + c * 8);
                } else {
                    // Each square corner rolls with its own salt, so corners appear independently.
                    if (WorldRand.GetValueNoState (center, 10 + c) >= towerChance) {
                        continue;
                    }
                    // The 3x3 square tower sits inside the footprint, flush with both walls of its
                    // corner.
                    int tcx = ((c & 1) == 0) ? startX : startX + sizeX - towerSize;
                    int tcz = ((c & 2) == 0) ? startZ : startZ + sizeZ - towerSize;
                    SculptTower (tcx, tcz, towerSize, floorY, towerHeight, center, 10 + c);
                }
            }

            // Interior: compartments for large castles, otherwise an optional colonnade.
            if (twoChambers) {
                SculptRooms (startX, startZ, sizeX, sizeZ, floorY, wallHeight, center);
            } else {
                if (microDetail && WorldRand.GetValueNoState (center, 60) < colonnadeChance) {
                    // The colonnade rectangle is inset 3 voxels from each wall.
                    SculptColonnade (startX + 3, startZ + 3, sizeX - 6, sizeZ - 6, floorY);
                }
            }

            // Rubble scattered over and up to two voxels around the footprint; cells near or outside the walls must be supported.
            int rubbleSalt = 100;
            int rubbleReach = 2;
            // Example: a 20 by 20 castle rolls 52 rubble attempts over x from startX-2 to
            // startX+21.
            int rubbleCount = 12 + sizeX + sizeZ;
            for (int k = 0; k < rubbleCount; k++) {
                int rx = startX - rubbleReach + WorldRand.RangeNoState (0, sizeX + rubbleReach * 2, center, rubbleSalt + k);
                int rz = startZ - rubbleReach + WorldRand.RangeNoState (0, sizeZ + rubbleReach * 2, center, rubbleSalt + 60 + k);
                // outer is true for cells at least two voxels inside the walls; those roll at half
                // the chance, skip the support test and sit on top of the slab at floorY + 1.
                bool outer = rx > startX + 1 && rx < startX + sizeX - 2 && rz > startZ + 1 && rz < startZ + sizeZ - 2;
                scratchPos.x = rx; scratchPos.y = floorY; scratchPos.z = rz;
                float rubbleDice = outer ? rubbleChance * 0.5f : rubbleChance;
                if (WorldRand.GetValueNoState (scratchPos, 52) >= rubbleDice) {
                    continue;
                }
                if (!outer) {
                    // Cells near or past the walls are kept only where the terrain itself would
                    // hold them, and then sit at floorY.
                    if (!CellSupported (rx, surfaceY, rz, scratch)) {
                        continue; // unsupported cells would float
                    }
                }
                // Without micro detail the shape is null and rubble is a plain full block.
                MicroVoxels rubbleShape = microDetail ? rubbleMounds[WorldRand.RangeNoState (0, rubbleMounds.Length, scratchPos, 53)] : null;
                int rubbleY = outer ? floorY + 1 : floorY;
                EnqueueDeferredVoxel (rx, rubbleY, rz, rubbleVoxel, rubbleShape);
            }
        }

        // Door position for a wall: the gate column on the gate wall, the postern column on the postern wall, -1 otherwise.
        static int WallDoor (int wall, int doorWall, int doorIdx, int posternWall, int posternIdx) {
            if (wall == doorWall) return doorIdx;
            if (wall == posternWall) return posternIdx;
            return -1;
        }

        // Inner layout: one or two dividing cross-walls with doors, a spine wall through the larger hall, a walled corner apartment, and an optional colonnade.
        void SculptRooms (int x0, int z0, int sideX, int sideZ, int floorY, int baseWallHeight, Vector3d center) {
            // Example: 8-high curtain walls give 6-high dividers.
            int innerHeight = Mathf.Max (2, baseWallHeight - 2); // dividers read as secondary works
            int spineX = x0 + sideX / 2;

            // Dividing cross-walls, each with a door near its middle.
            int dividers = sideZ >= 20 ? 2 : 1;
            int hallWidth = sideX - 2;
            int firstDividerZ = z0 + sideZ / (dividers + 1);
            for (int d = 1; d <= dividers; d++) {
                int wzd = z0 + (sideZ * d) / (dividers + 1);
                int jog = WorldRand.RangeNoState (-2, 3, center, 210 + d);
                // The door is clamped at least 2 from the start and its second column at least 2
                // from the end: hallWidth 18 gives 8 plus a jog of -2 to 2, so 6 to 10.
                int doorOff = Mathf.Clamp (hallWidth / 2 - 1 + jog, 2, hallWidth - 4);
                SculptWallRun (x0 + 1, wzd, hallWidth, 1, floorY, innerHeight, 1, true, center, doorOff, true);
            }

            // Spine wall from the first divider to the far perimeter wall, with a door at its middle.
            int lowerRunStart = firstDividerZ + 1;
            // The spine runs from just past the first divider up to one short of the far wall:
            // sideZ 20 with the divider at z0+6 gives z0+7 to z0+18, length 12, door at 5.
            int lowerRunLength = (z0 + sideZ - 1) - lowerRunStart;
            if (lowerRunLength >= 5) {
                SculptWallRun (spineX, lowerRunStart, 1, lowerRunLength, floorY, innerHeight, 1, false, center, lowerRunLength / 2 - 1, true);
            }

            // Walled apartment in a corner of the first compartment, sized to fit before the first divider.
            int aptRoom = firstDividerZ - z0 - 3;
            if (aptRoom >= 4) {
                int apt = Mathf.Clamp (Mathf.Min (sideX, sideZ) / 3, 5, 8);
                // The apartment never outgrows that space: an 18 by 18 castle gives clamp(6, 5, 8)
                // = 6, then min(6, 6).
                apt = Mathf.Min (apt, aptRoom);
                int aptX = x0 + 2;
                int aptZ = z0 + 2;
                if (WorldRand.GetValueNoState (center, 200) < 0.5f) {
                    aptX = x0 + sideX - 2 - apt;
                }
                // Apartment walls stand one voxel above the curtain walls so the block reads as a
                // stacked keep; only the wall facing the divider gets a door.
                int stackH = baseWallHeight + 1;
                int stackCell = apt / 2 - 1;
                SculptWallRun (aptX, aptZ, apt, 1, floorY, stackH, 1, true, center, -1, true);
                SculptWallRun (aptX, aptZ + apt - 1, apt, 1, floorY, stackH, 1, true, center, stackCell, true);
                SculptWallRun (aptX, aptZ, 1, apt, floorY, stackH, 1, false, center, -1, true);
                SculptWallRun (aptX + apt - 1, aptZ, 1, apt, floorY, stackH, 1, false, center, -1, true);
            }
            if (microDetail && WorldRand.GetValueNoState (center, 60) < colonnadeChance) {
                // The colonnade fills the hall between the low-x wall and the spine beyond the
                // first divider; 18 wide, divider at z0+9, gives length 6 and depth 5.
                int colLength = spineX - x0 - 3;
                int colDepth = z0 + sideZ - firstDividerZ - 4;
                if (colLength >= 4 && colDepth >= 4) {
                    SculptColonnade (x0 + 2, firstDividerZ + 2, colLength, colDepth, floorY);
                }
            }
        }

        // Straight wall of the given thickness with ruined tops, optional door gap (arched when micro detail is on), windows, arrow slits and crenellations.
        void SculptWallRun (int startX, int startZ, int spanX, int spanZ, int floorY, int baseHeight, int thickness, bool alongX, Vector3d seed, int doorIdx, bool inner) {
            int length = alongX ? spanX : spanZ;
            // Inner walls crumble 1.3 times as much, capped at 1: 0.45 becomes 0.585.
            float ruin = inner ? Mathf.Clamp01 (ruination * 1.3f) : ruination;
            for (int i = 0; i < length; i++) {
                // The door is two columns wide; door columns skip every ruin roll, so the gap and
                // its arch keep full height.
                bool isDoor = doorIdx >= 0 && (i == doorIdx || i == doorIdx + 1);
                bool isDoorFirst = doorIdx >= 0 && i == doorIdx;
                for (int t = 0; t < thickness; t++) {
                    int wx = alongX ? startX + i : startX + t;
                    int wz = alongX ? startZ + t : startZ + i;
                    scratchPos.x = wx;
                    scratchPos.z = wz;
                    Vector3d cell = new Vector3d (wx, floorY, wz);
                    int columnHeight = baseHeight;
                    float roll = WorldRand.GetValueNoState (scratchPos, 31);
                    if (!isDoor && roll < ruin) {
                        // A ruined column loses 1 plus 0 to baseHeight/2 - 1 voxels: height 8
                        // loses 1 to 4; a column reduced below 1 is skipped entirely.
                        columnHeight -= 1 + WorldRand.RangeNoState (0, Mathf.Max (1, baseHeight / 2), scratchPos, 32);
                    }
                    if (columnHeight < 1) {
                        continue;
                    }
                    // A broken column drops one more voxel and may lose its top voxel below, and
                    // it never carries a merlon.
                    bool broken = !isDoor && WorldRand.GetValueNoState (scratchPos, 33) < ruin * 0.65f;
                    if (broken) {
                        columnHeight = Mathf.Max (1, columnHeight - 1);
                    }
                    // Windows need a single-thickness wall at least 5 tall and fall only on
                    // columns with i % 3 == 1, so at most one in three.
                    bool hasWindow = microDetail && !isDoor && thickness == 1 && columnHeight >= 5 && i % 3 == 1 && WorldRand.GetValueNoState (cell, 44) < windowChance;
                    for (int y = 1; y <= columnHeight; y++) {
                        int wy = floorY + y;
                        // Door columns stay open for the lowest DOOR_HEIGHT voxels above the
                        // floor.
                        if (isDoor && y <= DOOR_HEIGHT) {
                            continue;
                        }
                        bool top = y == columnHeight;
                        if (top && broken && WorldRand.GetValueNoState (scratchPos, 34) < ruin) {
                            continue;
                        }
                        if (isDoor && y == DOOR_HEIGHT + 1 && microDetail) {
                            // The first door column takes the shoulder cut on its positive side
                            // and the second on its negative side, so the two cuts meet over the
                            // gap; without micro detail this row is a plain block.
                            MicroVoxels shoulder = alongX ? (isDoorFirst ? archShoulderXPos : archShoulderXNeg) : (isDoorFirst ? archShoulderZPos : archShoulderZNeg);
                            EnqueueDeferredVoxel (wx, wy, wz, wallVoxel, shoulder);
                        } else if (hasWindow && !top && y == 3) {
                            continue; // window opening
                        } else if (hasWindow && !top && y == 4) {
                            EnqueueDeferredVoxel (wx, wy, wz, wallVoxel, windowArch, false, false, alongX ? 0 : 1);
                        } else if (microDetail && !inner && !isDoor && !hasWindow && !top && thickness == 1 && y == 3 && columnHeight >= 5 && WorldRand.GetValueNoState (cell, 35) < arrowSlitChance) {
                            // A wall running along X is thick along Z, so it takes the slit cut
                            // through Z.
                            EnqueueDeferredVoxel (wx, wy, wz, wallVoxel, alongX ? slitPierceZ : slitPierceX);
                        } else {
                            // Merlons follow a checkerboard on (wx + wz + y) parity and only crown
                            // intact outer wall tops.
                            bool merlon = merlonsHalfTop && !inner && top && !broken && ((wx + wz + y) & 1) == 0;
                            VoxelDefinition vd = top ? crackedWallVoxel : wallVoxel;
                            MicroVoxels shape = null;
                            // 85% of non-merlon tops get one of the eroded top shapes.
                            if (microDetail && top && !merlon && WorldRand.GetValueNoState (cell, 37) < 0.85f) {
                                shape = erodedTops[WorldRand.RangeNoState (0, erodedTops.Length, cell, 38)];
                            }
                            EnqueueDeferredVoxel (wx, wy, wz, vd, shape);
                            if (merlon) {
                                if (microDetail) {
                                    EnqueueDeferredVoxel (wx, wy + 1, wz, wallVoxel, merlonShapes[WorldRand.RangeNoState (0, merlonShapes.Length, cell, 39)]);
                                } else {
                                    // Without micro detail the merlon is a half-height block.
                                    EnqueueDeferredVoxel (wx, wy + 1, wz, wallVoxel, null, true);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Square solid tower with ruined top courses.
        void SculptTower (int startX, int startZ, int size, int floorY, int towerHeight, Vector3d seed, int salt) {
            for (int a = 0; a < size; a++) {
                for (int b = 0; b < size; b++) {
                    int wx = startX + a;
                    int wz = startZ + b;
                    scratchPos.x = wx;
                    scratchPos.z = wz;
                    Vector3d cell = new Vector3d (wx, floorY, wz);
                    int columnHeight = towerHeight;
                    // A ruined tower column loses 1 or 2 voxels, and is never lower than 2.
                    if (WorldRand.GetValueNoState (scratchPos, salt + 20) < ruination) {
                        columnHeight -= WorldRand.RangeNoState (1, 3, scratchPos, salt + 21);
                    }
                    if (columnHeight < 2) {
                        columnHeight = 2;
                    }
                    for (int y = 1; y <= columnHeight; y++) {
                        int wy = floorY + y;
                        bool top = y == columnHeight;
                        // The top voxel can still drop out, with 0.8 times the ruination chance.
                        if (top && WorldRand.GetValueNoState (scratchPos, salt + 22) < ruination * 0.8f) {
                            continue;
                        }
                        VoxelDefinition vd = top ? crackedWallVoxel : wallVoxel;
                        MicroVoxels shape = null;
                        if (microDetail && top && WorldRand.GetValueNoState (cell, salt + 23) < 0.85f) {
                            shape = erodedTops[WorldRand.RangeNoState (0, erodedTops.Length, cell, salt + 24)];
                        }
                        EnqueueDeferredVoxel (wx, wy, wz, vd, shape);
                    }
                }
            }
        }

        // Hollow round tower of radius R with a door facing the keep center, arrow slits on the cardinal points and crenellated top.
        void SculptRoundTower (int cx, int cz, int keepCx, int keepCz, int floorY, int height, int R, int salt) {
            // Radius 3 gives outerSqr 9.5 and innerSqr 2.56: offsets with squared distance 4 to 9
            // form the wall ring and the 3x3 core (0 to 2) stays hollow; a radius-4 tower has a
            // wider core.
            float outerSqr = R * R + 0.5f;
            float innerSqr = (R - 1.4f) * (R - 1.4f);
            double dx = keepCx - cx;
            double dz = keepCz - cz;
            double adx = dx >= 0 ? dx : -dx;
            double adz = dz >= 0 ? dz : -dz;
            int doorDx = 0;
            int doorDz = 0;
            // The door faces the keep along the dominant axis; the keep directly +z of the tower
            // gives doorDz = 1.
            if (adx >= adz) {
                doorDx = dx >= 0 ? 1 : -1;
            } else {
                doorDz = dz >= 0 ? 1 : -1;
            }
            // Example: height 14 puts the slits on row 8.
            int slitY = height / 2 + 1;
            for (int x = -R; x <= R; x++) {
                for (int z = -R; z <= R; z++) {
                    float d2 = x * x + z * z;
                    if (d2 > outerSqr) {
                        continue;
                    }
                    int wx = cx + x;
                    int wz = cz + z;
                    EnqueueDeferredVoxel (wx, floorY, wz, floorVoxel, null, false, true);
                    SculptFoundation (wx, wz, floorY);
                    // Floor and foundation cover the full disk, walls only the ring.
                    if (d2 <= innerSqr) {
                        continue;
                    }
                    Vector3d cell = new Vector3d (wx, floorY, wz);
                    // The door covers every ring cell on the axis ray toward the keep, making it
                    // two cells deep for radius 3.
                    bool door = doorDx != 0 && z == 0 && x * doorDx > 0 || doorDz != 0 && x == 0 && z * doorDz > 0;
                    int columnHeight = height;
                    if (!door && WorldRand.GetValueNoState (cell, salt + 1) < ruination * 0.5f) {
                        columnHeight -= WorldRand.RangeNoState (1, 4, cell, salt + 2);
                    }
                    // Cardinal cells are the four ring cells at distance R on an axis.
                    bool cardinal = x == 0 && (z == R || z == -R) || z == 0 && (x == R || x == -R);
                    for (int y = 1; y <= columnHeight; y++) {
                        int wy = floorY + y;
                        if (door && y <= DOOR_HEIGHT) {
                            continue;
                        }
                        bool top = y == columnHeight;
                        // A slit is cut only when at least two courses remain above it.
                        if (cardinal && !door && y == slitY && columnHeight > slitY + 1) {
                            EnqueueDeferredVoxel (wx, wy, wz, wallVoxel, x == 0 ? slitPierceZ : slitPierceX);
                        } else {
                            // Round-tower merlons use (wx + wz) parity and only crown columns that
                            // kept full height.
                            bool merlon = merlonsHalfTop && top && columnHeight == height && ((wx + wz) & 1) == 0;
                            VoxelDefinition vd = top ? crackedWallVoxel : wallVoxel;
                            MicroVoxels shape = null;
                            if (microDetail && top && !merlon && WorldRand.GetValueNoState (cell, salt + 3) < 0.85f) {
                                shape = erodedTops[WorldRand.RangeNoState (0, erodedTops.Length, cell, salt + 4)];
                            }
                            EnqueueDeferredVoxel (wx, wy, wz, vd, shape);
                            if (merlon) {
                                if (microDetail) {
                                    EnqueueDeferredVoxel (wx, wy + 1, wz, wallVoxel, merlonShapes[WorldRand.RangeNoState (0, merlonShapes.Length, cell, salt + 5)]);
                                } else {
                                    EnqueueDeferredVoxel (wx, wy + 1, wz, wallVoxel, null, true);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Lone round tower with an inner spiral staircase, used where the summit is too small for a full castle.
        void SculptTorreon (Vector3d center, double surfaceY, int seatedSide) {
            int cx = (int)center.x;
            int cz = (int)center.z;
            int floorY = FastMath.FloorToInt (surfaceY) + 1;
            int half = (seatedSide - 1) / 2;
            // Summits of side 9 give half 4 and radius 3; sides 11 to 15 give radius 4.
            int radius = Mathf.Clamp (half - 1, 3, 4);
            // Example: wallHeight 6 gives towers of 9 to 12.
            int height = Mathf.Max (4, wallHeight) + 3 + WorldRand.RangeNoState (0, 4, center, 5);
            // The keep point passed is only half + 4 voxels +z of the center, so it just turns the
            // door toward +z.
            SculptRoundTower (cx, cz, cx, cz + half + 4, floorY, height, radius, 70);
            SculptSpiralStair (cx, cz, floorY, height);
        }

        /// <summary>
        /// Builds a single-block spiral inside a round tower, one level per step, cycling through
        /// the eight cells around the center column.
        /// </summary>
        void SculptSpiralStair (int cx, int cz, int floorY, int topH) {
            for (int k = 0; k < topH - 1; k++) {
                // k & 7 repeats the 8-cell ring: k = 9 uses offset (1, -1) at floorY + 10; the
                // last step sits at floorY + topH - 1, one below the tower top.
                int step = k & 7;
                int wx = cx + SPIRAL_DX[step];
                int wz = cz + SPIRAL_DZ[step];
                int wy = floorY + 1 + k;
                // Each step drops out with 0.3 times the ruination chance, leaving gaps in the
                // stair.
                if (WorldRand.GetValueNoState (new Vector3d (wx, wy, wz), 45) < ruination * 0.3f) {
                    continue;
                }
                EnqueueDeferredVoxel (wx, wy, wz, wallVoxel);
            }
        }

        // Row of broken columns along the longer axis of the given rectangle.
        void SculptColonnade (int rx0, int rz0, int rWidth, int rDepth, int floorY) {
            bool alongX = rWidth >= rDepth;
            // Example: length 14 gives 4 columns at offsets 0, 3, 6 and 9; the count stays between
            // 2 and 5.
            int count = Mathf.Clamp ((alongX ? rWidth : rDepth) / 3, 2, 5);
            for (int k = 0; k < count; k++) {
                int px = alongX ? rx0 + k * 3 : rx0 + rWidth / 2;
                int pz = alongX ? rz0 + rDepth / 2 : rz0 + k * 3;
                // Columns are spaced 3 apart, so a clamped minimum of 2 could overrun a short
                // rectangle; the loop stops at its edge.
                if (alongX && px > rx0 + rWidth - 1 || !alongX && pz > rz0 + rDepth - 1) {
                    break;
                }
                Vector3d cell = new Vector3d (px, floorY, pz);
                // Columns are 1 to 3 voxels tall, with a round shaft below and a broken stump on
                // top.
                int columnHeight = 1 + WorldRand.RangeNoState (0, 3, cell, 62);
                for (int y = 1; y <= columnHeight; y++) {
                    MicroVoxels shape = y == columnHeight ? columnStumps[WorldRand.RangeNoState (0, columnStumps.Length, cell, 63 + y)] : columnShaft;
                    EnqueueDeferredVoxel (px, floorY + y, pz, wallVoxel, shape);
                }
            }
        }

        /// <summary>
        /// Fills FOUNDATION_DEPTH voxels straight down under a slab cell so the floor stays
        /// attached over uneven ground; writes are flagged to disable trees.
        /// </summary>
        void SculptFoundation (int wx, int wz, int floorY) {
            for (int d = 1; d <= FOUNDATION_DEPTH; d++) {
                EnqueueDeferredVoxel (wx, floorY - d, wz, floorVoxel, null, false, true);
            }
        }

        /// <summary>
        /// Builds the fixed set of variants the sculptors pick from by hash: 4 eroded tops, 2
        /// merlons, 3 rubble mounds and 2 column stumps, plus single shaft, slit, window and
        /// shoulder shapes.
        /// </summary>
        void BuildShapeLibrary () {
            erodedTops = new MicroVoxels[4];
            for (int k = 0; k < erodedTops.Length; k++) {
                erodedTops[k] = BuildErodedTop (100 + k * 7);
            }
            merlonShapes = new MicroVoxels[] { BuildMerlon (false), BuildMerlon (true) };
            rubbleMounds = new MicroVoxels[3];
            for (int k = 0; k < rubbleMounds.Length; k++) {
                rubbleMounds[k] = BuildRubbleMound (200 + k * 13);
            }
            columnStumps = new MicroVoxels[] { BuildColumnStump (300), BuildColumnStump (317) };
            columnShaft = BuildColumnShaft ();
            slitPierceX = BuildArrowSlit (true);
            slitPierceZ = BuildArrowSlit (false);
            windowArch = BuildWindowArch ();
            archShoulderXPos = BuildArchShoulder (true, true);
            archShoulderXNeg = BuildArchShoulder (true, false);
            archShoulderZPos = BuildArchShoulder (false, true);
            archShoulderZNeg = BuildArchShoulder (false, false);
        }

        /// <summary>
        /// Xorshift mix with shifts 13, 17 and 5; an input of 0 stays 0.
        /// </summary>
        static uint HashUInt (uint h) {
            h ^= h << 13;
            h ^= h >> 17;
            h ^= h << 5;
            return h;
        }

        /// <summary>
        /// Spreads the three integers with large prime multipliers, mixes, then keeps the low 16
        /// bits divided by 65535, giving a value from 0 to 1 inclusive.
        /// </summary>
        static float Hash01 (int x, int z, int seed) {
            return (HashUInt ((uint)(x * 73856093 ^ z * 19349663 ^ seed * 83492791)) & 65535u) / 65535f;
        }

        // Wall top with an irregular, blocky eroded height profile; edges crumble a bit more.
        MicroVoxels BuildErodedTop (int seed) {
            MicroVoxels shape = new MicroVoxels ();
            for (int x = 0; x < MV; x++) {
                for (int z = 0; z < MV; z++) {
                    // Sampling at x >> 2 and z >> 2 makes 4x4 microvoxel plateaus of height 5 to
                    // 14.
                    int h = 5 + (int)(Hash01 (x >> 2, z >> 2, seed) * 9f);
                    // A fine per-cell jitter of -1 to +1 roughens each plateau.
                    h += (int)(Hash01 (x, z, seed + 1) * 3f) - 1;
                    bool edge = x == 0 || x == MV - 1 || z == 0 || z == MV - 1;
                    // About 30% of rim cells drop 3 more, so block edges look chipped.
                    if (edge && Hash01 (x, z, seed + 2) < 0.3f) {
                        h -= 3;
                    }
                    // Heights are clamped to 3..14 of the 16-unit cell, so the top never fills the
                    // whole voxel.
                    if (h < 3) {
                        h = 3;
                    }
                    if (h > 14) {
                        h = 14;
                    }
                    for (int y = 0; y < h; y++) {
                        shape.SetOccupied (x, y, z);
                    }
                }
            }
            return shape;
        }

        // Merlon tooth on a thin base slab; the chipped variant loses one upper corner.
        MicroVoxels BuildMerlon (bool chipped) {
            MicroVoxels shape = new MicroVoxels ();
            // Full-width base slab, 4 microvoxels thick.
            for (int y = 0; y < 4; y++) {
                for (int x = 0; x < MV; x++) {
                    for (int z = 0; z < MV; z++) {
                        shape.SetOccupied (x, y, z);
                    }
                }
            }
            // Tooth of 10x10 microvoxels inset 3 from each side, rising to height 14.
            for (int y = 4; y < 14; y++) {
                for (int x = 3; x < 13; x++) {
                    for (int z = 3; z < 13; z++) {
                        // The chipped variant removes the x >= 8, z >= 8 quadrant above y = 8.
                        if (!chipped || x < 8 || z < 8 || y < 9) {
                            shape.SetOccupied (x, y, z);
                        }
                    }
                }
            }
            return shape;
        }

        // Solid block pierced by a narrow vertical slit with a wider inner splay.
        MicroVoxels BuildArrowSlit (bool pierceX) {
            MicroVoxels shape = new MicroVoxels ();
            shape.Fill ();
            // A 2-wide slit (b = 7..8) runs the full depth along a between heights 3 and 12.
            for (int y = 3; y <= 12; y++) {
                for (int a = 0; a < MV; a++) {
                    for (int b = 7; b <= 8; b++) {
                        if (pierceX) {
                            shape.SetUnoccupied (a, y, b);
                        } else {
                            shape.SetUnoccupied (b, y, a);
                        }
                    }
                }
            }
            // A wider middle pocket (a 5..10, b 6..9, heights 4..11) forms the splay.
            for (int y = 4; y <= 11; y++) {
                for (int a = 5; a <= 10; a++) {
                    for (int b = 6; b <= 9; b++) {
                        if (pierceX) {
                            shape.SetUnoccupied (a, y, b);
                        } else {
                            shape.SetUnoccupied (b, y, a);
                        }
                    }
                }
            }
            return shape;
        }

        // Solid block with a semicircular opening at its bottom, topping a window gap.
        MicroVoxels BuildWindowArch () {
            MicroVoxels shape = new MicroVoxels ();
            shape.Fill ();
            for (int y = 0; y < MV; y++) {
                float fy = y + 0.5f;
                for (int x = 0; x < MV; x++) {
                    // Removes a semicircle of radius 6.5 centered at x = 7.5 on the bottom face,
                    // through the full depth; walls along Z place it with rotation 1.
                    if ((x - 7.5f) * (x - 7.5f) + fy * fy >= 42.25f) {
                        continue;
                    }
                    for (int z = 0; z < MV; z++) {
                        shape.SetUnoccupied (x, y, z);
                    }
                }
            }
            return shape;
        }

        // One half of a door arch: a quarter circle cut from the side facing the other door column.
        MicroVoxels BuildArchShoulder (bool wallAlongX, bool doorTowardPositive) {
            MicroVoxels shape = new MicroVoxels ();
            shape.Fill ();
            for (int y = 0; y < MV; y++) {
                float fy = y + 0.5f;
                for (int x = 0; x < MV; x++) {
                    // d measures from the face that touches the other door column, so the circle
                    // is centered on the bottom of that shared face.
                    float d = doorTowardPositive ? MV - x - 0.5f : x + 0.5f;
                    // Radius 14 microvoxels: the two shoulders together open a semicircular arch
                    // 28 wide, leaving 2 on each outer side of the two-column gap.
                    if (d * d + fy * fy >= 196f) {
                        continue;
                    }
                    for (int z = 0; z < MV; z++) {
                        if (wallAlongX) {
                            shape.SetUnoccupied (x, y, z);
                        } else {
                            // For walls along Z the x and z axes swap so the cut faces along z.
                            shape.SetUnoccupied (z, y, x);
                        }
                    }
                }
            }
            return shape;
        }

        // Low mound made of two or three flattened blobs on a small anchoring base.
        MicroVoxels BuildRubbleMound (int seed) {
            MicroVoxels shape = new MicroVoxels ();
            // Two or three blobs; the 1.99 factor keeps the count below 4 even when the hash is
            // exactly 1.
            int blobs = 2 + (int)(Hash01 (1, 7, seed) * 1.99f);
            for (int k = 0; k < blobs; k++) {
                // Blob centers stay 3 to 13 inside the cell and radii range 3.5 to 8.
                float bx = 3f + Hash01 (k, 11, seed) * 10f;
                float bz = 3f + Hash01 (k, 23, seed) * 10f;
                float radius = 3.5f + Hash01 (k, 37, seed) * 4.5f;
                float radiusSqr = radius * radius;
                for (int x = 0; x < MV; x++) {
                    for (int z = 0; z < MV; z++) {
                        for (int y = 0; y < 9; y++) {
                            float dx = x + 0.5f - bx;
                            float dz = z + 0.5f - bz;
                            // Stretching dy by 1.9 flattens the blobs, and only the lowest 9
                            // layers are filled.
                            float dy = (y + 0.5f) * 1.9f;
                            if (dx * dx + dy * dy + dz * dz < radiusSqr) {
                                shape.SetOccupied (x, y, z);
                            }
                        }
                    }
                }
            }
            // A fixed 4x4 pad at the bottom center keeps the shape in contact with the voxel
            // below.
            for (int x = 6; x <= 9; x++) {
                for (int z = 6; z <= 9; z++) {
                    shape.SetOccupied (x, 0, z);
                }
            }
            return shape;
        }

        /// <summary>
        /// Full-height round shaft of radius about 5.5 (squared 30) around the cell center, stacked
        /// under a column stump.
        /// </summary>
        MicroVoxels BuildColumnShaft () {
            MicroVoxels shape = new MicroVoxels ();
            for (int x = 0; x < MV; x++) {
                for (int z = 0; z < MV; z++) {
                    float dx = x - 7.5f;
                    float dz = z - 7.5f;
                    if (dx * dx + dz * dz > 30f) {
                        continue;
                    }
                    for (int y = 0; y < MV; y++) {
                        shape.SetOccupied (x, y, z);
                    }
                }
            }
            return shape;
        }

        // Column section with a jagged broken top.
        MicroVoxels BuildColumnStump (int seed) {
            MicroVoxels shape = new MicroVoxels ();
            for (int x = 0; x < MV; x++) {
                for (int z = 0; z < MV; z++) {
                    float dx = x - 7.5f;
                    float dz = z - 7.5f;
                    if (dx * dx + dz * dz > 30f) {
                        continue;
                    }
                    // Each column cell gets its own height of 5 to 14, which makes the broken top
                    // jagged.
                    int h = 5 + (int)(Hash01 (x, z, seed) * 9f);
                    for (int y = 0; y < h; y++) {
                        shape.SetOccupied (x, y, z);
                    }
                }
            }
            return shape;
        }

        /// <summary>
        /// Converts a world voxel position to the owning 16-voxel chunk and its local index and
        /// queues an overwriting deferred write; a null definition writes nothing.
        /// </summary>
        void EnqueueDeferredVoxel (double wx, double wy, double wz, VoxelDefinition vd, MicroVoxels mv = null, bool halfTop = false, bool disableTrees = false, int rotation = 0) {
            if (vd == null) {
                return;
            }
            int chunkX, chunkY, chunkZ;
            // Floor division keeps negative coordinates right: wx = -3 lands in chunk -1 with
            // origin -16 and local x 13.
            FastMath.FloorToInt (wx / MV, wy / MV, wz / MV, out chunkX, out chunkY, out chunkZ);
            int originX = chunkX * MV;
            int originY = chunkY * MV;
            int originZ = chunkZ * MV;
            // The chunk is identified by its center, the origin plus 8 on each axis.
            scratchPos.x = originX + MV / 2;
            scratchPos.y = originY + MV / 2;
            scratchPos.z = originZ + MV / 2;
            Vector3d chunkCenter = scratchPos;
            int lx = (int)(wx - originX);
            int ly = (int)(wy - originY);
            int lz = (int)(wz - originZ);
            // Index is y-major, then z, then x: local (13, 3, 4) gives 3*256 + 4*16 + 13 = 845.
            int voxelIndex = ly * MV * MV + lz * MV + lx;
            // Overwrite is always set, so later calls replace earlier writes at the same cell,
            // which is why slabs and foundations are queued before walls and arches.
            DeferredVoxelWriteFlags flags = DeferredVoxelWriteFlags.Overwrite;
            if (halfTop) {
                flags |= DeferredVoxelWriteFlags.HalfTop;
            }
            if (disableTrees) {
                flags |= DeferredVoxelWriteFlags.DisableTrees;
            }
            env.VoxelPlaceDeferred (chunkCenter, voxelIndex, vd, vd.tintColor, mv, flags, 0, rotation);
        }

        /// <summary>
        /// Creates the marker root on first use under worldRoot when available, then adds one named
        /// empty object per ruin at its center.
        /// </summary>
        void SpawnRuinMarker (Vector3d center, int index) {
            if (debugMarkerRoot == null) {
                GameObject root = new GameObject ("Castle Ruins (debug)");
                // DontSave keeps markers out of saved scenes.
                root.hideFlags = HideFlags.DontSave;
                if (env != null && env.worldRoot != null) {
                    root.transform.SetParent (env.worldRoot, false);
                }
                debugMarkerRoot = root.transform;
            }
            GameObject marker = new GameObject ("Ruin " + index + " (" + (int)center.x + "," + (int)center.y + "," + (int)center.z + ")");
            marker.hideFlags = HideFlags.DontSave;
            marker.transform.SetParent (debugMarkerRoot, false);
            marker.transform.localPosition = new Vector3 ((float)center.x, (float)center.y, (float)center.z);
        }

        void ClearDebugMarkers () {
            if (debugMarkerRoot == null) {
                return;
            }
            // Destroy is used in play mode and DestroyImmediate in the editor, where deferred
            // destruction does not run.
            if (Application.isPlaying) {
                Destroy (debugMarkerRoot.gameObject);
            } else {
                DestroyImmediate (debugMarkerRoot.gameObject);
            }
            debugMarkerRoot = null;
        }
    }
}
