/*
 * Stages and publishes a seeded set of voxel landmarks into a VoxelPlay world: a village around a
 * chosen Moonfall site, three outlying sites, roads between them, one scattered point of interest
 * and gathering nodes. Init resolves the whole layout up front from the world seed. It picks each
 * site from hashed candidates scored on slope, water and biome, then records rectangles and solved
 * routes in a plan that later steps check against. ExploreArea only marks the work as queued once
 * a position comes within discoveryRadius of Moonfall. DoWork then scans the anchor surface, runs
 * numbered build phases that stage writes into a list, and publishes that list in time-boxed
 * slices through VoxelPlay deferred writes, keeping each published write per chunk so AddDetail
 * can replay it onto unmodified chunks. An exception while building or publishing cancels the
 * session and sets a fault flag, and a publication fault blocks Init until the environment
 * instance changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Adds a small authored settlement, ruin, and connecting roads to a valid VoxelPlay world.
    /// The generator waits for terrain near the anchor, selects dry open ground when possible,
    /// then uses VoxelPlay's deferred writes so its authored blocks are saved as voxel edits.
    /// </summary>
    [CreateAssetMenu(menuName = "IxdeZa/Isekai Landmark Generator", fileName = "IsekaiLandmarkGenerator", order = 410)]
    public sealed class IsekaiLandmarkGenerator : VoxelPlayDetailGenerator
    {
        /// <summary>
        /// Iterator that plans the two SpiritHerb sites a step at a time. It is kept between DoWork
        /// calls so planning resumes where the frame budget stopped it, and it is null whenever no
        /// planning is under way.
        /// </summary>
        [NonSerialized] private IEnumerator<bool> _herbPlanningWork;
        /// <summary>
        /// Sites handed back by the planner's callback. They stay here only until
        /// BuildSpiritHerbSitesSlice validates them and stages the herb voxels, and are then set
        /// back to null.
        /// </summary>
        [NonSerialized] private Vector3Int[] _plannedHerbSites;
        /// <summary>
        /// Route for each planned site, index-matched to the sites. Each route must end exactly on
        /// its site or the herb phase throws.
        /// </summary>
        [NonSerialized] private Vector3Int[][] _plannedHerbPaths;

        public const string ClearVegetationProtectionVersion = "clear-disable-trees-v1";

        /// <summary>
        /// Origin of the Moonfall candidate search. Until the layout resolves, the landmark
        /// coordinate properties also fall back to fixed offsets from this point.
        /// </summary>
        [Header("Anchor")]
        public int anchorX;
        public int anchorZ;

        /// <summary>
        /// All ten palette entries must be assigned: HasRequiredPalette checks each one, and Init
        /// disables the generator when any is missing. Init then registers them with the
        /// environment in this order.
        /// </summary>
        [Header("Isekai palette")]
        public VoxelDefinition mossyEarth;
        public VoxelDefinition bambooPlank;
        public VoxelDefinition shrineStone;
        public VoxelDefinition shrineTimber;
        public VoxelDefinition vermilionLacquer;
        public VoxelDefinition roofTile;
        public VoxelDefinition paperWall;
        public VoxelDefinition spiritStone;
        public VoxelDefinition spiritHerb;
        public VoxelDefinition spiritOre;

        /// <summary>
        /// Environment captured from VoxelPlayEnvironment.instance in Init and cleared in
        /// OnDisable. Its being null makes the generator report Unavailable and makes
        /// ConfigureGenerationProvenance legal again.
        /// </summary>
        [Header("Landmark tree")]
        private VoxelPlayEnvironment _environment;
        /// <summary>
        /// Terrain source for all surface and density queries. It is set only when the world's
        /// terrain generator is a Terrain3DGenerator; otherwise it stays null and Init disables the
        /// generator.
        /// </summary>
        private Terrain3DGenerator _terrain;
        /// <summary>
        /// Reused by every PublishDeferredWrite call to hold the centre of the chunk that owns the
        /// voxel being written.
        /// </summary>
        private Vector3d _scratchPosition;
        /// <summary>
        /// Set by ExploreArea when a position comes near Moonfall. It is cleared when publication
        /// finishes, when the anchor has no surface, or on cancellation.
        /// </summary>
        private bool _queued;
        /// <summary>
        /// Set by CancelPendingGeneration; blocks ExploreArea, AddDetail, DoWork and
        /// BeginGenerationWriteBatch until Init clears it.
        /// </summary>
        private bool _generationCancelled;
        /// <summary>
        /// Set when a deferred write throws during publication or replay. The native queue may hold
        /// part of a batch by then, so this flag feeds HasGenerationFault and the Init guard.
        /// </summary>
        private bool _publicationFaulted;
        /// <summary>
        /// Set when DoWork throws while building, unless a publication fault was already recorded
        /// for the same failure.
        /// </summary>
        private bool _generationBuildFaulted;
        /// <summary>
        /// Environment instance in which publication failed. Init compares it by reference with the
        /// current instance and refuses to reset while they match.
        /// </summary>
        private VoxelPlayEnvironment _publicationFaultEnvironment;
        /// <summary>
        /// True once publication has finished, or when the anchor had no surface and the build was
        /// skipped. GenerationState tells the two apart by whether gathering nodes exist.
        /// </summary>
        private bool _built;

        /// <summary>
        /// Hard cap on writes published in one DoWork call. The clock is read only every 32 writes,
        /// so a slice stops at 512 writes even when time remains.
        /// </summary>
        private const int PublicationWritesPerSlice = 512;
        private const int PublicationBudgetCheckStride = 32;
        /// <summary>
        /// Road painting yields after at most 32 centre cells per call. With a stride of 1 the
        /// frame clock is checked after every painted cell.
        /// </summary>
        private const int RoadCellsPerSlice = 32;
        private const int RoadBudgetCheckStride = 1;
        /// <summary>
        /// When the Pine Ridge and Riverbend roads leave the junction in nearly the same direction,
        /// Riverbend branches off the Pine Ridge road this many cells along it. A dot product of
        /// 0.99 between the unit directions allows roughly 8 degrees between them.
        /// </summary>
        private const int SharedRegionalTrunkCells = 32;
        private const float SharedRegionalTrunkAlignment = 0.99f;
        /// <summary>
        /// Subtracted from the caller's end time so work stops one millisecond early.
        /// </summary>
        private const long GenerationBudgetReserveMilliseconds = 1L;

        /// <summary>
        /// Coarse state of a generation session: None until the surface scan, then Building,
        /// Publishing and Complete.
        /// </summary>
        private GenerationWorkStage _generationWorkStage;
        /// <summary>
        /// Index of the next build phase, 0 to 16. Sliced phases leave it unchanged when they
        /// pause, so the same phase resumes on the next call.
        /// </summary>
        private int _generationBuildPhase;
        /// <summary>
        /// Village floor: one block above the terrain surface found at Moonfall. Most builders take
        /// it as their floor and the outlying builders take it as a fallback.
        /// </summary>
        private int _generationFloorY;
        /// <summary>
        /// Index of the next staged write to publish. It only moves forward, and writes before it
        /// have already gone to the environment and to the committed-chunk map.
        /// </summary>
        private int _publicationCursor;
        /// <summary>
        /// Road-painting cursor: the plan entry being painted. Non-route entries are skipped as the
        /// cursor advances.
        /// </summary>
        private int _roadPlanIndex;
        /// <summary>
        /// Next stone-path row to build, 0 to 41.
        /// </summary>
        private int _villagePathStep;
        /// <summary>
        /// Cached terrain base at the village gate row. It is filled on first use so every approach
        /// height interpolates from the same value.
        /// </summary>
        private int? _approachTerrainY;
        /// <summary>
        /// Which leg of the current route comes next: 0 starts the first leg, 1 the leg from the
        /// via to the end, 2 moves on to the next plan entry.
        /// </summary>
        private int _roadSegmentPart;
        /// <summary>
        /// The fields below hold a line-stepping state for the leg being painted, kept in fields so
        /// a leg can stop mid-way and resume on the next DoWork call.
        /// </summary>
        private bool _roadSegmentActive;
        private int _roadX;
        private int _roadZ;
        private int _roadEndX;
        private int _roadEndZ;
        private int _roadDx;
        private int _roadDz;
        private int _roadStepX;
        private int _roadStepZ;
        private int _roadError;
        /// <summary>
        /// True when the leg runs more along X than Z. The road is then widened along Z, otherwise
        /// along X.
        /// </summary>
        private bool _roadMostlyHorizontal;
        /// <summary>
        /// Last committed road height. It is kept across the via so the second leg of a route
        /// continues the same grade and is reset for each new route.
        /// </summary>
        private bool _roadHasPreviousY;
        private int _roadPreviousY;
        /// <summary>
        /// Road surface height committed per column. Later road cells that touch an already-painted
        /// column reuse its height instead of computing a new one.
        /// </summary>
        [NonSerialized] private Dictionary<Vector2Int, int> _roadSurfaceHeights;
        /// <summary>
        /// Columns that have been a road centre cell. A centre cell keeps its first height even
        /// when a later road passes through it.
        /// </summary>
        [NonSerialized] private HashSet<Vector2Int> _roadCenterlineCells;
        /// <summary>
        /// Switches the landmark coordinate properties from anchor-offset fallbacks to the resolved
        /// coordinates. BuildGenerationPlan depends on it being true.
        /// </summary>
        private bool _layoutResolved;
        /// <summary>
        /// World seed reinterpreted as uint. It drives every hashed candidate and is reported in
        /// log and exception messages.
        /// </summary>
        private uint _layoutSeed;
        private int _moonfallX;
        private int _moonfallZ;
        private int _pineRidgeX;
        private int _pineRidgeZ;
        private int _riverbendX;
        private int _riverbendZ;
        private int _whisperingRuinsX;
        private int _whisperingRuinsZ;
        /// <summary>
        /// Optional provenance set before Init. When present, every site, structure, route and POI
        /// also gets a reservation with a candidate id derived from it.
        /// </summary>
        [NonSerialized] private WorldGenerationProvenance _generationProvenance;
        [NonSerialized] private bool _hasGenerationProvenance;
        /// <summary>
        /// Capacity restored when a write batch opens. It is released again after publication, so
        /// the list does not hold a large array between sessions.
        /// </summary>
        private const int InitialStagedVoxelWriteCapacity = 4096;
        /// <summary>
        /// While true, Enqueue appends to the staged list; while false, a write goes straight to
        /// the environment.
        /// </summary>
        private bool _writeBatchOpen;

        /// <summary>
        /// Read-only copies of the routes that reach each SpiritHerb site. The list is empty until
        /// the herb phase succeeds and again after reset or cancellation.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<Vector3Int>> SpiritHerbApproachPaths => _herbApproachPaths;

        /// <summary>
        /// Reads the environment's non-public DeferredVoxelWritePendingCount through reflection.
        /// The count belongs to the environment, not to this generator, so any deferred writes
        /// still waiting there keep this true; without an environment it is false.
        /// </summary>
        public bool IsNativePublicationPending =>
            _environment != null &&
            (int)NativePendingWrites.GetValue(_environment) > 0;

        /// <summary>
        /// Disposing the iterator runs its pending using block, so a selector enumerator that is
        /// mid-search is released too. Planned results and the exposed paths are cleared with it.
        /// </summary>
        private void ResetHerbPlanning()
        {
            (_herbPlanningWork as IDisposable)?.Dispose();
            _herbPlanningWork = null;
            _plannedHerbSites = null;
            _plannedHerbPaths = null;
            _herbApproachPaths = Array.Empty<IReadOnlyList<Vector3Int>>();
        }

        /// <summary>
        /// Runs the herb planner until it finishes or the budget runs out, returning false to
        /// pause. When it finishes, it requires exactly two sites, each with a non-empty route
        /// ending on it. It then stages a SpiritHerb voxel at each site without overwriting terrain
        /// and records block-centred positions. Any failed check throws, which DoWork turns into a
        /// build fault, so nothing staged is published.
        /// </summary>
        private bool BuildSpiritHerbSitesSlice(long endTime)
        {
            if (_herbPlanningWork == null)
            {
                _herbPlanningWork = PlanSpiritHerbSitesIncrementally((sites, routes) =>
                {
                    _plannedHerbSites = sites;
                    _plannedHerbPaths = routes;
                });
            }
            // MoveNext runs before the budget check, so every call advances the plan at least one
            // step even when the frame budget is already spent.
            while (_herbPlanningWork.MoveNext())
            {
                if (ShouldYieldGenerationWork(endTime)) return false;
            }
            _herbPlanningWork.Dispose();
            _herbPlanningWork = null;
            // Still null when the planner ended without reporting, either because there was no
            // terrain or staged writes, or because one of the two searches found no site.
            if (_plannedHerbSites == null || _plannedHerbSites.Length != 2)
            {
                throw new InvalidOperationException(
                    $"Isekai seed {_layoutSeed}: no valid pair of SpiritHerb sites within radius48. World writes were not published.");
            }
            var positions = new Vector3[2];
            var paths = new IReadOnlyList<Vector3Int>[2];
            if (_plannedHerbPaths == null || _plannedHerbPaths.Length != positions.Length)
            {
                throw new InvalidOperationException(
                    "SpiritHerb planning did not retain both approach paths. World writes were not published.");
            }
            for (int index = 0; index < paths.Length; index++)
            {
                var path = _plannedHerbPaths[index];
                // The last route cell must equal its site, so a route that stops short of the site
                // is rejected before anything is staged.
                if (path == null || path.Length == 0 || path[path.Length - 1] != _plannedHerbSites[index])
                    throw new InvalidOperationException("SpiritHerb approach path does not reach its planned site. World writes were not published.");
                // Vector3Int is a value type, so the cloned array is a full copy and later changes
                // to the planner's arrays cannot change the paths exposed to callers.
                paths[index] = Array.AsReadOnly((Vector3Int[])path.Clone());
            }
            for (int index = 0; index < positions.Length; index++)
            {
                var site = _plannedHerbSites[index];
                SetVoxel(site.x, site.y, site.z, spiritHerb, overwriteTerrain: false);
                // Positions sit at the centre of the herb voxel: a site at (10, 40, -3) becomes
                // (10.5, 40.5, -2.5).
                positions[index] = new Vector3(site.x + 0.5f, site.y + 0.5f, site.z + 0.5f);
            }
            _spiritHerbNodePositions = positions;
            _herbApproachPaths = Array.AsReadOnly(paths);
            _plannedHerbSites = null;
            _plannedHerbPaths = null;
            return true;
        }

        private bool TryPlanSpiritHerbSites(out Vector3Int[] sites, out Vector3Int[][] paths)
        {
            var selected = Array.Empty<Vector3Int>();
            var routes = Array.Empty<Vector3Int[]>();
            bool found = false;
            using var work = PlanSpiritHerbSitesIncrementally((value, route) =>
            {
                selected = value;
                routes = route;
                found = true;
            });
            while (work.MoveNext()) { }
            sites = selected;
            paths = routes;
            return found;
        }


        /// <summary>
        /// Column sampler handed to the site selector. It memoises the expensive per-column sample
        /// and layers the spacing rule on top on each call, because the set of chosen sites grows
        /// between the two searches.
        /// </summary>
        private sealed class GatheringPlanningContext
        {
            public Dictionary<Vector2Int, IsekaiGatheringSiteSelector.Column?> cache;
            public Dictionary<Vector2Int, List<StagedVoxelWrite>> writes;
            public IsekaiLandmarkGenerator owner;
            public List<Vector3Int> selected;
            public List<Vector3Int[]> routes;

            public IsekaiGatheringSiteSelector.Column? Sample(int x, int z)
            {
                var coordinate = new Vector2Int(x, z);
                if (!cache.TryGetValue(coordinate, out var column))
                {
                    // The staged list stays null when no staged write touches the column.
                    // SampleGatheringColumn reads null as a column that has not been built on.
                    writes.TryGetValue(coordinate, out var staged);
                    column = owner.SampleGatheringColumn(x, z, staged);
                    // Null samples are cached as well, so rejected columns are never sampled
                    // twice.
                    cache.Add(coordinate, column);
                }
                if (column == null) return null;
                // Plantability is recomputed on every call rather than cached, so a column cached
                // during the first search is still refused next to the site that search picked.
                bool plantable = true;
                foreach (var site in selected)
                {
                    long dx = (long)x - site.x, dz = (long)z - site.z;
                    // A squared distance below 9 means closer than 3 blocks. With a site at (0,
                    // 0), the column (2, 2) gives 8 and is refused, while (3, 0) gives 9 and is
                    // allowed.
                    if (dx * dx + dz * dz < 9L) { plantable = false; break; }
                }
                // Only plantability changes for spacing; the base height and walkability stay as
                // sampled.
                return new IsekaiGatheringSiteSelector.Column(column.Value.BaseY, column.Value.Walkable,
                    column.Value.Plantable & plantable);
            }
        }

        /// <summary>
        /// One instance per start point. Accept appends into the shared context, so the second
        /// search's sampler already sees the first site when it applies spacing.
        /// </summary>
        private sealed class SiteSearchState
        {
            public bool found;
            public GatheringPlanningContext context;
            public void Accept(Vector3Int site, Vector3Int[] route)
            {
                context.selected.Add(site);
                context.routes.Add(route);
                found = true;
            }
        }

        /// <summary>
        /// Groups staged writes by column, yielding every 128 writes, then runs the site selector
        /// from two fixed starts west of Moonfall toward the road start south of it, with 48 as the
        /// radius argument. The callback fires once, with both sites and routes, and only when both
        /// searches accept a site; otherwise the iterator ends without reporting.
        /// </summary>
        private IEnumerator<bool> PlanSpiritHerbSitesIncrementally(
            Action<Vector3Int[], Vector3Int[][]> onFound)
        {
            // With no terrain, no environment or nothing staged the planner ends at once, and
            // BuildSpiritHerbSitesSlice then throws because no sites were reported.
            if (_terrain == null || _environment == null || _stagedVoxelWrites.Count == 0)
                yield break;
            var writes = new Dictionary<Vector2Int, List<StagedVoxelWrite>>();
            int inspected = 0;
            foreach (var write in _stagedVoxelWrites)
            {
                var key = new Vector2Int(write.WorldX, write.WorldZ);
                if (!writes.TryGetValue(key, out var columnWrites))
                    writes.Add(key, columnWrites = new List<StagedVoxelWrite>());
                columnWrites.Add(write);
                // Each yield lets the caller check its frame budget while a large batch is being
                // grouped.
                if (++inspected % 128 == 0) { yield return true; }
            }

            var context = new GatheringPlanningContext
            {
                writes = writes,
                owner = this,
                cache = new Dictionary<Vector2Int, IsekaiGatheringSiteSelector.Column?>(),
                selected = new List<Vector3Int>(),
                routes = new List<Vector3Int[]>()
            };
            // The goal is the first cell of the route from Moonfall to the junction, one block
            // north of the gate path's first row.
            var goal = new Vector2Int(MoonfallX, MoonfallZ - 17);
            Vector2Int[] starts =
            {
                new Vector2Int(MoonfallX - 25, MoonfallZ + 8),
                new Vector2Int(MoonfallX - 28, MoonfallZ + 13)
            };
            for (int index = 0; index < starts.Length; index++)
            {
                var search = new SiteSearchState { context = context };
                // The using block releases the selector enumerator whether the search finishes,
                // throws, or this iterator is disposed while paused.
                using (var work = IsekaiGatheringSiteSelector.SelectIncrementally(
                    starts[index], goal, 48, context.Sample, search.Accept))
                {
                    // One outer yield per selector step, so the herb phase can pause between any
                    // two steps of either search.
                    while (work.MoveNext()) { yield return true; }
                }
                // A failed first search ends planning without running the second.
                if (!search.found) yield break;
            }
            onFound(context.selected.ToArray(), context.routes.ToArray());
        }

        /// <summary>
        /// Builds a walkability sample for one column. Columns outside the world margin or inside
        /// any structure or POI rectangle are refused. Otherwise it projects terrain density and
        /// water onto a vertical strip, overlays the column's staged writes in staging order, and
        /// asks the projection for a standing base. Null means unusable; otherwise the column is
        /// walkable when clearly above water, and plantable when also free of staged writes and
        /// clear of the plan.
        /// </summary>
        private IsekaiGatheringSiteSelector.Column? SampleGatheringColumn(
            int x, int z, List<StagedVoxelWrite> writes)
        {
            if (!IsInsideWorldBounds(x, z, 2)) return null;
            foreach (var entry in _generationPlan)
            {
                if (!entry.IsRoute && entry.Contains(x, z))
                    return null;
            }
            // Scanning from maxHeight down over the full height range plus 8 blocks reaches the
            // lowest possible surface. The same depth is used everywhere the terrain surface is
            // queried.
            int scanHeight = Mathf.CeilToInt(_terrain.maxHeight - _terrain.minHeight) + 8;
            if (!_terrain.TryGetSurfaceYNear(x, _terrain.maxHeight, z, scanHeight, out double terrainSurface))
                return null;
            // The search range starts at the natural surface and widens to cover every staged Y in
            // the column, so raised platforms and dug-out cells are both inside it.
            int searchMin = (int)Math.Floor(terrainSurface);
            int searchMax = searchMin;
            if (writes != null) foreach (var write in writes)
            {
                int y = write.WorldY;
                searchMin = Math.Min(searchMin, y);
                searchMax = Math.Max(searchMax, y);
            }

            var solid = new IsekaiGatheringColumnProjection.Cell(true, false, true, false);
            var water = new IsekaiGatheringColumnProjection.Cell(false, false, false, false);
            var projection = new IsekaiGatheringColumnProjection(y =>
            {
                // Positive density counts as solid terrain; an empty cell at or below the water
                // level counts as water, anything higher as air.
                if (_terrain.EvaluateDensity(x, y, z) > 0f) return solid;
                return y <= _environment.waterLevel ? water : IsekaiGatheringColumnProjection.Cell.Air;
            });
            if (writes != null) foreach (var write in writes)
            {
                // A clearing write removes the cell from the projection instead of setting a new
                // one.
                if ((write.Flags & DeferredVoxelWriteFlags.ClearsVoxel) != 0)
                {
                    projection.Clear(write.WorldY);
                    continue;
                }
                var definition = write.Definition;
                // A block counts as opaque when its render type is opaque or its opacity value is
                // 15 or more.
                bool opaque = definition.renderType.isOpaque() || definition.opaque >= 15;
                projection.Set(
                    write.WorldY,
                    new IsekaiGatheringColumnProjection.Cell(
                        opaque,
                        definition.renderType == RenderType.Water,
                        opaque,
                        false),
                    (write.Flags & DeferredVoxelWriteFlags.DoesNotOverwriteTerrain) != 0);
            }
            // The search starts two blocks below the lowest known layer, so a base just under the
            // natural surface or the lowest staged write can still be found.
            if (!projection.TryGetStandingBase(searchMin - 2, searchMax, out int baseY))
                return null;
            // With a water level of 20, a base must be 22 or higher to count as walkable.
            bool walkable = baseY > _environment.waterLevel + 1;
            // Any staged write in the column rules out planting, and radius 1 keeps herbs off
            // route corners and rectangle edges.
            bool plantable = walkable && writes == null && IsPoiAreaClear(x, z, 1);
            return new IsekaiGatheringSiteSelector.Column(baseY, walkable, plantable);
        }

        /// <summary>
        /// Each alias below shares the value of a primary name, so comparing GenerationState with
        /// either name gives the same answer.
        /// </summary>
        public enum GenerationLifecycleState
        {
            Unavailable,
            NotStarted,
            Producing,
            SkippedNoSurface,
            AwaitingNativePublication,
            Completed,
            Cancelled,
            Faulted,
            // The names the Bootstrap's lighting drains and generation probe use.
            Idle = NotStarted,
            Replayable = NotStarted,
            GeneratingStructure = Producing,
            MergingWithTerrain = AwaitingNativePublication,
            Published = Completed
        }

        private enum GenerationWorkStage
        {
            None,
            Building,
            Publishing,
            Complete
        }

        /// <summary>
        /// The numeric values are multiplied into the candidate hash in SelectLandmarkCandidate, so
        /// renumbering a kind changes where that site lands for every seed.
        /// </summary>
        private enum LandmarkSiteKind
        {
            Moonfall = 1,
            PineRidge = 2,
            Riverbend = 3,
            WhisperingRuins = 4
        }

        /// <summary>
        /// States are checked in priority order: a fault wins over cancellation, and both win over
        /// a missing environment or terrain. A built session with no gathering nodes is reported as
        /// skipped because only the no-surface path sets it built without placing nodes. A built
        /// session with nodes stays awaiting publication while the environment still holds deferred
        /// writes.
        /// </summary>
        public GenerationLifecycleState GenerationState
        {
            get
            {
                if (HasGenerationFault) return GenerationLifecycleState.Faulted;
                if (_generationCancelled) return GenerationLifecycleState.Cancelled;
                if (_environment == null || _terrain == null)
                    return GenerationLifecycleState.Unavailable;
                if (_built)
                {
                    if (!HasGatheringNodePositions)
                        return GenerationLifecycleState.SkippedNoSurface;
                    return IsNativePublicationPending
                        ? GenerationLifecycleState.AwaitingNativePublication
                        : GenerationLifecycleState.Completed;
                }
                return _queued
                    ? GenerationLifecycleState.Producing
                    : GenerationLifecycleState.NotStarted;
            }
        }

        public bool HasPublicationFault => _publicationFaulted;
        /// <summary>
        /// Either a build or a publication failure counts as a generation fault.
        /// </summary>
        public bool HasGenerationFault => _publicationFaulted || _generationBuildFaulted;

        public override bool affectsOcclusionTerrainClassification => true;

        /// <summary>
        /// Reports one unit of work from the moment ExploreArea queues generation until it is
        /// built, skipped or cancelled.
        /// </summary>
        public override int pendingWorkCount => _queued && !_built ? 1 : 0;

        /// <summary>True while an Isekai generation session owns a still-producible staged plan.</summary>
        public bool IsGenerationInProgress =>
            _queued && !_built && !_generationCancelled && !_publicationFaulted;

        public bool LayoutResolved => _layoutResolved;
        public uint LayoutSeed => _layoutSeed;
        public bool HasGenerationProvenance => _hasGenerationProvenance;
        public IReadOnlyList<WorldGenerationReservation> GenerationReservations =>
            _generationReservations.AsReadOnly();
        public IReadOnlyList<WorldGenerationReservation> StructureReservations =>
            _structureReservations.AsReadOnly();
        public IReadOnlyList<IsekaiGenerationPlanEntry> GenerationPlan => _generationPlan.AsReadOnly();
        public IReadOnlyList<IsekaiPoiPlanEntry> PoiPlan => _poiPlan.AsReadOnly();

        /// <summary>
        /// Before the layout resolves, each site falls back to a fixed offset from the anchor: Pine
        /// Ridge at +120, +140, Riverbend at -110, +130 and Whispering Ruins at +160, -90.
        /// </summary>
        private int MoonfallX => _layoutResolved ? _moonfallX : anchorX;
        private int MoonfallZ => _layoutResolved ? _moonfallZ : anchorZ;
        private int PineRidgeX => _layoutResolved ? _pineRidgeX : anchorX + 120;
        private int PineRidgeZ => _layoutResolved ? _pineRidgeZ : anchorZ + 140;
        private int RiverbendX => _layoutResolved ? _riverbendX : anchorX - 110;
        private int RiverbendZ => _layoutResolved ? _riverbendZ : anchorZ + 130;
        private int WhisperingRuinsX => _layoutResolved ? _whisperingRuinsX : anchorX + 160;
        private int WhisperingRuinsZ => _layoutResolved ? _whisperingRuinsZ : anchorZ - 90;
        /// <summary>
        /// The positions below give X and Z only, with Y left at 0. A half-block offset puts them
        /// at a cell centre; the guild entrance sits in the cell row at MoonfallZ + 4, the front
        /// edge of the guild plot.
        /// </summary>
        public Vector3 GuildEntrancePosition => new Vector3(MoonfallX + 0.5f, 0f, MoonfallZ + 4.5f);
        public Vector3 GuildCommissionBoardPosition => new Vector3(MoonfallX + 0.5f, 0f, MoonfallZ + 12.0f);
        /// <summary>
        /// Centre of the cell row at MoonfallZ - 18, the first row of the stone path and of the
        /// graded village approach.
        /// </summary>
        public Vector3 VillageApproachPosition => new Vector3(MoonfallX + 0.5f, 0f, MoonfallZ - 17.5f);
        public Vector3 FarmlandCenterPosition => new Vector3(MoonfallX - 18.5f, 0f, MoonfallZ + 6.5f);
        public Vector3 MarketStallPosition => new Vector3(MoonfallX + 6.5f, 0f, MoonfallZ - 8.5f);
        public Vector3 DeliveryDepotPosition => new Vector3(MoonfallX - 2.5f, 0f, MoonfallZ + 11.5f);
        public Vector3 MeadowSlimeZoneCenter => new Vector3(MoonfallX - 35.0f, 0f, MoonfallZ - 25.0f);
        public Vector3 GoblinScoutZoneCenter => new Vector3(MoonfallX + 40.0f, 0f, MoonfallZ + 35.0f);
        public Vector3 LostCatPosition => new Vector3(MoonfallX + 8.5f, 0f, MoonfallZ - 14.5f);
        public Vector3 MoonfallCenterPosition => new Vector3(MoonfallX, 0f, MoonfallZ);

        /// <summary>Actual top walking layer published by the successful generation write batch.</summary>
        public int PublishedVillageFloorY
        {
            get
            {
                // All three conditions must hold: a finished build with gathering nodes, no
                // session still producing, and no deferred writes left in the environment.
                if (!HasGatheringNodePositions || IsGenerationInProgress || IsNativePublicationPending)
                    throw new InvalidOperationException("Village floor is not published yet.");
                return _generationFloorY;
            }
        }

        /// <summary>Returns the supply position for a commission voxel content key.</summary>
        public bool TryGetCommissionSupplyPosition(ContentKey voxelKey, out Vector3 center)
        {
            center = default;
            // Uses the same readiness test as PublishedVillageFloorY but returns false instead of
            // throwing.
            if (!HasGatheringNodePositions || IsGenerationInProgress || IsNativePublicationPending)
                return false;
            // Three voxel keys map to the X offsets BuildCommissionSupplyRack used for those
            // materials; any other key gets the int.MinValue marker and the method returns false.
            int offset = voxelKey == ContentKey.Parse("isekai:voxel/bamboo_plank") ? -5 :
                voxelKey == ContentKey.Parse("isekai:voxel/paper_wall") ? -4 :
                voxelKey == ContentKey.Parse("isekai:voxel/spirit_stone") ? -3 : int.MinValue;
            if (offset == int.MinValue) return false;
            center = CommissionSupplyCenter(offset, _generationFloorY);
            return true;
        }

        /// <summary>
        /// Centre of the supply block, which sits two blocks above the floor. With Moonfall at
        /// (100, 200), floor 30 and offset -5, the centre is (95.5, 32.5, 203.5), and
        /// PlaceCommissionSupply floors that back to the block (95, 32, 203).
        /// </summary>
        private Vector3 CommissionSupplyCenter(int offset, int floorY) =>
            new Vector3(MoonfallX + offset + 0.5f, floorY + 2.5f, MoonfallZ + 3.5f);
        public Vector3 PineRidgeCenterPosition => new Vector3(PineRidgeX, 0f, PineRidgeZ);
        public Vector3 PineRidgeRouteApproachPosition
        {
            get
            {
                // Ingress is recomputed from the plan on every read and throws if the plan does
                // not hold both the route and its destination.
                var ingress = GetRouteIngress(PineRidgeRouteKind, PineRidgeOutpostPlanKind);
                return ToRoutePosition(ingress.Approach);
            }
        }

        public Vector3 PineRidgeRouteEntrancePosition
        {
            get
            {
                var ingress = GetRouteIngress(PineRidgeRouteKind, PineRidgeOutpostPlanKind);
                return ToRoutePosition(ingress.Entrance);
            }
        }
        public Vector3 PineRidgeWatchtowerPosition => new Vector3(PineRidgeX - 5f, 0f, PineRidgeZ + 5f);
        public Vector3 PineRidgeMarketPosition => new Vector3(PineRidgeX + 2f, 0f, PineRidgeZ - 2f);
        public Vector3 RiverbendCenterPosition => new Vector3(RiverbendX, 0f, RiverbendZ);
        public Vector3 RiverbendRouteApproachPosition
        {
            get
            {
                var ingress = GetRouteIngress(RiverbendRouteKind, RiverbendPortPlanKind);
                return ToRoutePosition(ingress.Approach);
            }
        }

        public Vector3 RiverbendRouteEntrancePosition
        {
            get
            {
                var ingress = GetRouteIngress(RiverbendRouteKind, RiverbendPortPlanKind);
                return ToRoutePosition(ingress.Entrance);
            }
        }
        public Vector3 RiverbendDockPosition => new Vector3(RiverbendX - 5f, 0f, RiverbendZ + 5f);
        public Vector3 RiverbendMarketPosition => new Vector3(RiverbendX + 2f, 0f, RiverbendZ - 2f);
        public Vector3 WhisperingRuinsEntrancePosition => new Vector3(WhisperingRuinsX, 0f, WhisperingRuinsZ);
        public Vector3 WhisperingRuinsRouteApproachPosition
        {
            get
            {
                var ingress = GetRouteIngress(WhisperingRuinsRouteKind, WhisperingRuinsEntrancePlanKind);
                return ToRoutePosition(ingress.Approach);
            }
        }

        public Vector3 WhisperingRuinsRouteEntrancePosition
        {
            get
            {
                var ingress = GetRouteIngress(WhisperingRuinsRouteKind, WhisperingRuinsEntrancePlanKind);
                return ToRoutePosition(ingress.Entrance);
            }
        }

        /// <summary>
        /// Requires a finished build with at least one herb and one ore position. A build skipped
        /// for lack of surface never places either, so it reads false.
        /// </summary>
        public bool HasGatheringNodePositions =>
            _built && _spiritHerbNodePositions.Length > 0 && _spiritOreNodePositions.Length > 0;
        public IReadOnlyList<Vector3> SpiritHerbNodePositions => _spiritHerbNodePositions;
        public IReadOnlyList<Vector3> SpiritOreNodePositions => _spiritOreNodePositions;

        /// <summary>
        /// A new array on every read. The second entry, 32 blocks south of Moonfall, is the
        /// junction that BuildGenerationPlan routes every regional road through.
        /// </summary>
        public Vector3[] RegionalRouteWaypoints => new[]
        {
            VillageApproachPosition,
            new Vector3(MoonfallX, 0f, MoonfallZ - 32),
            PineRidgeCenterPosition,
            RiverbendCenterPosition
        };

        /// <summary>
        /// Plan cells store world Z in their y component; Y is left at 0.
        /// </summary>
        private static Vector3 ToRoutePosition(Vector2Int cell) => new Vector3(cell.x, 0f, cell.y);

        /// <summary>
        /// Finds the route and its destination rectangle in the plan, where a later match replaces
        /// an earlier one. It then walks the rasterised route to the first step that crosses from
        /// outside the rectangle to inside. Approach is the last outside cell, Entrance two cells
        /// past the crossing and Interior three past, both clamped to the last cell. If the
        /// crossing is at index 10 of 12 cells, Approach is cell 9 and both Entrance and Interior
        /// are cell 11.
        /// </summary>
        private RouteIngressCells GetRouteIngress(ContentKey routeKey, ContentKey structureKey)
        {
            var route = default(IsekaiGenerationPlanEntry);
            var structure = default(IsekaiGenerationPlanEntry);
            bool foundRoute = false;
            bool foundStructure = false;
            for (int index = 0; index < _generationPlan.Count; index++)
            {
                var entry = _generationPlan[index];
                if (entry.IsRoute && entry.StableKey == routeKey)
                {
                    route = entry;
                    foundRoute = true;
                }
                else if (!entry.IsRoute && entry.StableKey == structureKey)
                {
                    structure = entry;
                    foundStructure = true;
                }
            }
            if (!foundRoute || !foundStructure)
            {
                throw new InvalidOperationException(
                    $"Route ingress requires {routeKey} and {structureKey} in the resolved generation plan.");
            }

            var cells = SampleRouteCells(route);
            for (int index = 1; index < cells.Count; index++)
            {
                // Only an outside-to-inside step counts, so a route that starts inside the
                // rectangle or grazes one edge is passed over until it properly enters.
                if (structure.Contains(cells[index - 1].x, cells[index - 1].y) ||
                    !structure.Contains(cells[index].x, cells[index].y))
                    continue;
                int entranceIndex = Math.Min(cells.Count - 1, index + 2);
                int interiorIndex = Math.Min(cells.Count - 1, index + 3);
                return new RouteIngressCells(cells[index - 1], cells[entranceIndex], cells[interiorIndex]);
            }
            throw new InvalidOperationException(
                $"Route {routeKey} never enters destination structure {structureKey}.");
        }

        /// <summary>
        /// Rasterises a route the same way the road painter steps it. The second leg skips its
        /// first cell because it repeats the via, which the first leg already ended on.
        /// </summary>
        private static List<Vector2Int> SampleRouteCells(IsekaiGenerationPlanEntry route)
        {
            var result = new List<Vector2Int>();
            AppendRouteSegmentCells(result, route.Start, route.HasVia ? route.Via : route.End, false);
            if (route.HasVia)
                AppendRouteSegmentCells(result, route.Via, route.End, true);
            return result;
        }

        /// <summary>
        /// Integer line stepping that moves X, Z or both each step and works in every direction.
        /// From (0, 0) to (3, 1), dx is 3, dz is 1 and the error starts at 2, giving (0, 0), (1,
        /// 0), (2, 1), (3, 1). Equal start and end give one cell.
        /// </summary>
        private static void AppendRouteSegmentCells(
            List<Vector2Int> result, Vector2Int start, Vector2Int end, bool skipFirst)
        {
            int x = start.x;
            int z = start.y;
            int dx = Math.Abs(end.x - x);
            int dz = Math.Abs(end.y - z);
            int stepX = x < end.x ? 1 : -1;
            int stepZ = z < end.y ? 1 : -1;
            int error = dx - dz;
            bool first = true;
            for (;;)
            {
                if (!skipFirst || !first) result.Add(new Vector2Int(x, z));
                first = false;
                if (x == end.x && z == end.y) break;
                int doubled = error * 2;
                // Both tests use the error from before this step, so one step may move diagonally.
                if (doubled > -dz) { error -= dz; x += stepX; }
                if (doubled < dx) { error += dx; z += stepZ; }
            }
        }

        /// <summary>
        /// Provenance must arrive before Init captures an environment; afterwards only OnDisable,
        /// which clears the environment, makes this legal again. Init does not clear provenance, so
        /// it applies to every later session.
        /// </summary>
        public void ConfigureGenerationProvenance(WorldGenerationProvenance provenance)
        {
            if (!provenance.IsValid)
                throw new ArgumentException("A valid generation provenance is required.", nameof(provenance));
            if (_environment != null)
                throw new InvalidOperationException(
                    "Generation provenance must be configured before VP4 initializes the detail generator.");
            _generationProvenance = provenance;
            _hasGenerationProvenance = true;
        }

        /// <summary>
        /// Refuses to restart inside the environment instance where publication failed. Otherwise
        /// it resets every session field, captures the environment and terrain, and disables itself
        /// when either is missing or the palette is incomplete. It then checks the provenance seed,
        /// resolves the full layout and plan, and registers the palette. Layout failures propagate
        /// out of Init.
        /// </summary>
        public override void Init()
        {
            if (_publicationFaulted &&
                ReferenceEquals(VoxelPlayEnvironment.instance, _publicationFaultEnvironment))
            {
                // A partial write batch cannot be repaired by replacing the queue.
                throw new InvalidOperationException(
                    "Landmark publication failed; recovery requires a new VP4 environment.");
            }

            // pendingDetailChunks and busy are base-class state; clearing them drops any chunk
            // work held from an earlier session.
            pendingDetailChunks.Clear();
            busy = false;
            _publicationFaulted = false;
            _generationBuildFaulted = false;
            _publicationFaultEnvironment = null;
            _generationCancelled = false;
            _environment = VoxelPlayEnvironment.instance;
            _terrain =
                _environment != null && _environment.world != null
                    ? _environment.world.terrainGenerator as Terrain3DGenerator
                    : null;
            _queued = false;
            _built = false;
            _generationWorkStage = GenerationWorkStage.None;
            _generationBuildPhase = 0;
            _generationFloorY = 0;
            _publicationCursor = 0;
            ResetHerbPlanning();
            ResetRoadBuildCursor();
            _layoutResolved = false;
            _layoutSeed = 0;
            _generationReservations.Clear();
            _structureReservations.Clear();
            _generationPlan.Clear();
            _poiPlan.Clear();
            // Releasing capacity drops the staged array kept from an earlier session.
            ResetStagedVoxelWrites(releaseExcessCapacity: true);
            _committedChunkWrites.Clear();
            _writeBatchOpen = false;
            _spiritHerbNodePositions = Array.Empty<Vector3>();
            _spiritOreNodePositions = Array.Empty<Vector3>();
            if (_environment == null || _terrain == null || !HasRequiredPalette())
            {
                enabled = false;
                Debug.LogWarning("[Isekai] Landmark generator disabled because its terrain or required palette is incomplete.");
                return;
            }

            // Both seeds are compared as uint, matching how the layout seed is taken from the
            // world seed.
            if (_hasGenerationProvenance && _generationProvenance.Seed != (uint)_environment.world.seed)
                throw new InvalidOperationException("Isekai landmark provenance seed does not match the runtime VP4 world seed.");

            // The layout is resolved before the palette is registered, so an exception here leaves
            // the palette unregistered.
            ResolveLandmarkLayout();

            var voxelDefinitions = new List<VoxelDefinition>(10);
            voxelDefinitions.Add(mossyEarth);
            voxelDefinitions.Add(bambooPlank);
            voxelDefinitions.Add(shrineStone);
            voxelDefinitions.Add(shrineTimber);
            voxelDefinitions.Add(vermilionLacquer);
            voxelDefinitions.Add(roofTile);
            voxelDefinitions.Add(paperWall);
            voxelDefinitions.Add(spiritStone);
            voxelDefinitions.Add(spiritHerb);
            voxelDefinitions.Add(spiritOre);
            _environment.AddVoxelDefinitions(voxelDefinitions);
        }

        /// <summary>
        /// Queues generation only when the explored position lies within discoveryRadius of
        /// Moonfall on the XZ plane; all voxel work waits for DoWork. With the default radius of
        /// 192, a position about 193 blocks away does not queue it. Every path returns false.
        /// </summary>
        public override bool ExploreArea(Vector3d currentPosition, bool checkOnlyBorders, long endTime)
        {
            if (_publicationFaulted || _generationCancelled ||
                _built || _queued || _terrain == null)
            {
                return false;
            }

            double dx = currentPosition.x - MoonfallX;
            double dz = currentPosition.z - MoonfallZ;
            // Squared distances are compared in double, so large coordinates cannot overflow the
            // comparison.
            if (dx * dx + dz * dz > (double)discoveryRadius * discoveryRadius)
            {
                return false;
            }

            // The voxel work itself is deferred to the next DoWork tick.
            _queued = true;
            return false;
        }

        /// <summary>
        /// Re-applies committed landmark writes to a chunk as VoxelPlay details it. Chunks already
        /// marked modified are skipped. Trees are disabled when any committed write in the chunk
        /// both clears a voxel and clears trees. Writes are replayed only after the session has
        /// built, and a failed replay is treated like a failed publication.
        /// </summary>
        public override void AddDetail(VoxelChunk chunk)
        {
            if (_publicationFaulted || _generationCancelled ||
                _environment == null || chunk == null ||
                chunk.modified)
            {
                return;
            }

            // Flooring the position divided by 16 keys the chunk by its 16-block index, the same
            // key RecordCommittedWrite derives from world coordinates.
            var coordinate = new Vector3Int(
                VoxelPlay.FastMath.FloorToInt(chunk.position.x / 16d),
                VoxelPlay.FastMath.FloorToInt(chunk.position.y / 16d),
                VoxelPlay.FastMath.FloorToInt(chunk.position.z / 16d));
            if (!_committedChunkWrites.TryGetValue(coordinate, out var writes))
            {
                return;
            }

            foreach (var write in writes)
            {
                // Only ClearVoxel writes carry both flags; SetVoxel writes carry ClearsTrees but
                // not ClearsVoxel.
                var required = DeferredVoxelWriteFlags.ClearsVoxel |
                               DeferredVoxelWriteFlags.ClearsTrees;
                if ((write.Flags & required) == required)
                {
                    chunk.allowTrees = false;
                    break;
                }
            }

            if (!_built)
                return;

            int chunkWorldX = coordinate.x * 16;
            int chunkWorldY = coordinate.y * 16;
            int chunkWorldZ = coordinate.z * 16;
            const int chunkXzArea = 16 * 16;
            try
            {
                foreach (var write in writes)
                {
                    // The local index is y * 256 + z * 16 + x. Index 1000 decodes to y = 3, then
                    // 232 remains, z = 14 and x = 8.
                    int localY = write.LocalVoxelIndex / chunkXzArea;
                    int localXZ = write.LocalVoxelIndex - localY * chunkXzArea;
                    int localZ = localXZ / 16;
                    int localX = localXZ - localZ * 16;
                    // CanReplaceTree is dropped on replay, so a replayed write carries every flag
                    // of the original except that one.
                    PublishDeferredWrite(
                        chunkWorldX + localX,
                        chunkWorldY + localY,
                        chunkWorldZ + localZ,
                        write.Definition,
                        write.Flags & ~DeferredVoxelWriteFlags.CanReplaceTree);
                }
            }
            catch
            {
                // Fail closed; native queue state is unknown after a failed write.
                _publicationFaulted = true;
                _publicationFaultEnvironment = _environment;
                CancelPendingGeneration();
                throw;
            }
        }

        /// <summary>
        /// Returns true while more work remains for a later call. A session first runs its one-time
        /// preparation, then build phases until one pauses or the budget is spent, then a
        /// publication slice; publishing can start in the same call in which building finished. Any
        /// exception cancels the session before it propagates.
        /// </summary>
        public override bool DoWork(long endTime)
        {
            if (_publicationFaulted || _generationCancelled ||
                !_queued || _built || _terrain == null)
            {
                return false;
            }

            try
            {
                if (_generationWorkStage == GenerationWorkStage.None &&
                    !PrepareGenerationWork())
                {
                    // Preparation fails only when the anchor has no surface; the session is then
                    // marked built and skipped, so there is nothing left to report.
                    return false;
                }

                // Yield as soon as the frame budget expires so a full build
                // does not become one oversized VoxelPlay generation slice.
                while (_generationWorkStage == GenerationWorkStage.Building)
                {
                    // A sliced phase returns false when its own budget check fails, and the same
                    // phase resumes on the next call.
                    if (!BuildNextGenerationPhase(endTime)) return true;
                    if (_generationWorkStage == GenerationWorkStage.Building &&
                        ShouldYieldGenerationWork(endTime))
                        return true;
                }
                if (_generationWorkStage == GenerationWorkStage.Publishing &&
                    PublishGenerationSlice(endTime))
                    return true;
            }
            catch
            {
                // A failure in publication has already set its own fault, so only other failures
                // are recorded as build faults.
                if (!_publicationFaulted) _generationBuildFaulted = true;
                CancelPendingGeneration();
                throw;
            }

            // After publication completes, _built is true and this returns false.
            return _queued && !_built;
        }

        /// <summary>
        /// Scans the anchor column once and fixes the village floor one block above the surface, so
        /// a surface at 41.7 gives a floor of 42. It then resets the build cursors and opens the
        /// write batch so every phase is staged, not published. Without a surface it marks the
        /// session built and skipped and returns false.
        /// </summary>
        private bool PrepareGenerationWork()
        {
            // Do the surface scan once, then never rescan while the staged landmark
            // is being built and published across VoxelPlay generation slices.
            int scanHeight = Mathf.CeilToInt(_terrain.maxHeight - _terrain.minHeight) + 8;
            if (!_terrain.TryGetSurfaceYNear(
                    MoonfallX,
                    _terrain.maxHeight,
                    MoonfallZ,
                    scanHeight,
                    out double terrainSurface))
            {
                _queued = false;
                _built = true;
                _generationWorkStage = GenerationWorkStage.Complete;
                Debug.LogWarning("[Isekai] No terrain surface was found at the landmark anchor.");
                return false;
            }
            _generationFloorY = FastMath.FloorToInt(terrainSurface) + 1;
            _generationBuildPhase = 0;
            _publicationCursor = 0;
            ResetRoadBuildCursor();
            BeginGenerationWriteBatch();
            _generationWorkStage = GenerationWorkStage.Building;
            return true;
        }

        /// <summary>
        /// Runs one numbered phase and advances to the next. The village is built first on the
        /// fixed floor, and outlying sites on their own surfaces with that floor as fallback. Roads
        /// come after every structure is staged, and herb planning comes last because it reads all
        /// staged writes. Phases that pause return false without advancing; after phase 16,
        /// publication begins.
        /// </summary>
        private bool BuildNextGenerationPhase(long endTime)
        {
            // Every landmark phase only queues deferred writes.
            int floorY = _generationFloorY;
            switch (_generationBuildPhase)
            {
                // The stone path is built a row at a time and may pause between rows.
                case 0: if (!BuildStonePathSlice(floorY, endTime)) return false; break;
                case 1: BuildVillageGate(floorY); break;
                case 2: BuildCommissionSupplyRack(floorY); break;
                case 3: BuildGuildHall(floorY); break;
                case 4: BuildHouse(MoonfallX - 13, MoonfallZ - 1, floorY, doorFacesWest: false); break;
                case 5: BuildBlacksmith(MoonfallX + 13, MoonfallZ + 1, floorY); break;
                case 6: BuildFarmland(floorY); break;
                case 7: BuildMarketStall(floorY); break;
                case 8: BuildDeliveryDepot(floorY); break;
                case 9: break;
                // Each outlying builder uses one base height, taken from the terrain at its
                // centre.
                case 10: BuildPineRidgeOutpost(GetSurfaceBaseY(PineRidgeX, PineRidgeZ, floorY)); break;
                case 11:
                    // Both ore nodes go at fixed offsets from Pine Ridge, each on its own column's
                    // surface, without overwriting terrain.
                    _spiritOreNodePositions = new[]
                    {
                        PlaceGatheringNodeAtSurface(PineRidgeX - 15, PineRidgeZ - 8, spiritOre, floorY),
                        PlaceGatheringNodeAtSurface(PineRidgeX - 9, PineRidgeZ - 4, spiritOre, floorY)
                    };
                    break;
                case 12: BuildRiverbendPort(GetSurfaceBaseY(RiverbendX, RiverbendZ, floorY)); break;
                case 13: BuildWhisperingRuinsEntrance(GetSurfaceBaseY(WhisperingRuinsX, WhisperingRuinsZ, floorY)); break;
                // Road painting pauses between cells; its cursor lives in fields.
                case 14: if (!BuildConnectingRoadSlice(floorY, endTime)) return false; break;
                case 15: BuildScatteredPoi(floorY); break;
                case 16: if (!BuildSpiritHerbSitesSlice(endTime)) return false; break;
                default:
                    BeginGenerationPublication();
                    return true;
            }
            _generationBuildPhase++;
            // Completing phase 16 moves the counter to 17, which switches the session to
            // publishing.
            if (_generationBuildPhase > 16) BeginGenerationPublication();
            return true;
        }

        /// <summary>
        /// Closing the batch means any later Enqueue call would publish at once instead of staging;
        /// the cursor restarts at the first staged write.
        /// </summary>
        private void BeginGenerationPublication()
        {
            if (!_writeBatchOpen)
                throw new InvalidOperationException("No Isekai generation write batch is open.");
            _writeBatchOpen = false;
            _publicationCursor = 0;
            _generationWorkStage = GenerationWorkStage.Publishing;
        }

        /// <summary>
        /// Publishes staged writes in staging order, recording each in the per-chunk map as it
        /// goes. It returns true to pause and false when everything is published. An unbounded end
        /// time publishes the whole list; otherwise a slice stops after 512 writes, or earlier when
        /// a clock check every 32 writes says the budget is spent. On success the staged list is
        /// released and the session is marked built.
        /// </summary>
        private bool PublishGenerationSlice(long endTime)
        {
            bool unbounded = endTime == long.MaxValue;
            int publishedThisSlice = 0;
            try
            {
                while (_publicationCursor < _stagedVoxelWrites.Count)
                {
                    var write = _stagedVoxelWrites[_publicationCursor];
                    PublishDeferredWrite(
                        write.WorldX, write.WorldY, write.WorldZ, write.Definition, write.Flags);
                    RecordCommittedWrite(write);
                    _publicationCursor++;
                    publishedThisSlice++;

                    // No pause is taken after the final write, so the completion block runs in the
                    // same call.
                    if (unbounded || _publicationCursor >= _stagedVoxelWrites.Count)
                        continue;
                    if (publishedThisSlice >= PublicationWritesPerSlice ||
                        (publishedThisSlice % PublicationBudgetCheckStride == 0 &&
                         ShouldYieldGenerationWork(endTime)))
                        return true;
                }
            }
            catch
            {
                _publicationFaulted = true;
                _publicationFaultEnvironment = _environment;
                CancelPendingGeneration();
                throw;
            }

            // The per-chunk committed map is kept; only the staged list is released.
            ResetStagedVoxelWrites(releaseExcessCapacity: true);
            _publicationCursor = 0;
            _queued = false;
            _built = true;
            _generationWorkStage = GenerationWorkStage.Complete;
            Debug.Log(
                $"[Isekai] Seeded layout {_layoutSeed}: Moonfall ({MoonfallX}, {_generationFloorY}, {MoonfallZ}), Pine Ridge ({PineRidgeX}, {PineRidgeZ}), Riverbend ({RiverbendX}, {RiverbendZ}).");
            return false;
        }
        /// <summary>
        /// An end time of long.MaxValue means no budget. Without a stopwatch the work pauses at
        /// once. Otherwise the end time is compared with the environment stopwatch in milliseconds,
        /// one millisecond early: an end time of 16 pauses at 15, while an end time of 1 or less is
        /// used as it stands.
        /// </summary>
        private bool ShouldYieldGenerationWork(long endTime)
        {
            if (endTime == long.MaxValue) return false;
            if (_environment == null || _environment.stopWatch == null) return true;
            // Leave the final millisecond to VoxelPlay's own bookkeeping and allocation work.
            long publicationLimit = endTime > GenerationBudgetReserveMilliseconds
                ? endTime - GenerationBudgetReserveMilliseconds
                : endTime;
            return _environment.stopWatch.ElapsedMilliseconds >= publicationLimit;
        }
        /// <summary>
        /// Keys the write by 16-block chunk index and stores its local index for AddDetail. World
        /// (-1, 5, 17) falls in chunk (-1, 0, 1) at local (15, 5, 1), giving index 5 * 256 + 1 * 16
        /// + 15 = 1311.
        /// </summary>
        private void RecordCommittedWrite(StagedVoxelWrite write)
        {
            var coordinate = new Vector3Int(
                FastMath.FloorToInt(write.WorldX / 16d),
                FastMath.FloorToInt(write.WorldY / 16d),
                FastMath.FloorToInt(write.WorldZ / 16d));
            int localX = write.WorldX - coordinate.x * 16;
            int localY = write.WorldY - coordinate.y * 16;
            int localZ = write.WorldZ - coordinate.z * 16;
            int localIndex = localY * (16 * 16) +
                             localZ * 16 + localX;
            // Casting to uint folds negative indices into large values, so one test rejects
            // anything outside 0 to 4095.
            if ((uint)localIndex >= 4096u)
                throw new InvalidOperationException("Committed Isekai voxel write resolved outside its owning VP4 chunk.");
            if (!_committedChunkWrites.TryGetValue(coordinate, out var writes))
                _committedChunkWrites.Add(coordinate, writes = new List<CommittedVoxelWrite>());
            writes.Add(new CommittedVoxelWrite((ushort)localIndex, write.Definition, write.Flags));
        }

        /// <summary>
        /// On any failure the layout flag and all plan and reservation lists are cleared before the
        /// exception propagates, so none of the coordinate properties or plan views expose a
        /// half-built layout.
        /// </summary>
        private void ResolveLandmarkLayout()
        {
            try { ResolveLandmarkLayoutCore(); }
            catch
            {
                // A partial layout must never ship authored plots on inconsistent roads.
                _layoutResolved = false;
                _generationReservations.Clear();
                _structureReservations.Clear();
                _generationPlan.Clear();
                _poiPlan.Clear();
                throw;
            }
        }

        /// <summary>
        /// Picks the four sites in a fixed order: Moonfall within 20 to 92 blocks of the anchor,
        /// then three sites on rings around Moonfall. Each pick is reserved before the next search,
        /// so later sites respect the spacing from earlier centres and avoid their chunk
        /// footprints. Once all four are set the layout counts as resolved and the route and
        /// structure plan is built.
        /// </summary>
        private void ResolveLandmarkLayoutCore()
        {
            _layoutResolved = false;
            // The seed is reinterpreted, not range-checked, so a negative world seed still gives a
            // valid layout seed.
            _layoutSeed = unchecked((uint)_environment.world.seed);
            _generationReservations.Clear();
            var occupiedCenters = new List<Vector2Int>(4);
            var occupiedFootprints = new List<WorldGenerationFootprint>(4);
            var moonfall = SelectLandmarkCandidate(
                LandmarkSiteKind.Moonfall,
                _layoutSeed,
                anchorX,
                anchorZ,
                minRadius: 20,
                maxRadius: 92,
                preferredRadius: 56,
                minSpacing: 0,
                occupiedCenters,
                occupiedFootprints);
            _moonfallX = moonfall.X;
            _moonfallZ = moonfall.Z;
            ReserveLandmark(
                LandmarkSiteKind.Moonfall, _moonfallX, _moonfallZ, occupiedCenters, occupiedFootprints);

            var pineRidge = SelectLandmarkCandidate(
                LandmarkSiteKind.PineRidge,
                _layoutSeed,
                _moonfallX,
                _moonfallZ,
                minRadius: 118,
                maxRadius: 190,
                preferredRadius: 150,
                minSpacing: 108,
                occupiedCenters,
                occupiedFootprints);
            _pineRidgeX = pineRidge.X;
            _pineRidgeZ = pineRidge.Z;
            ReserveLandmark(
                LandmarkSiteKind.PineRidge, _pineRidgeX, _pineRidgeZ, occupiedCenters, occupiedFootprints);

            var riverbend = SelectLandmarkCandidate(
                LandmarkSiteKind.Riverbend,
                _layoutSeed,
                _moonfallX,
                _moonfallZ,
                minRadius: 108,
                maxRadius: 188,
                preferredRadius: 145,
                minSpacing: 108,
                occupiedCenters,
                occupiedFootprints);
            _riverbendX = riverbend.X;
            _riverbendZ = riverbend.Z;
            ReserveLandmark(
                LandmarkSiteKind.Riverbend, _riverbendX, _riverbendZ, occupiedCenters, occupiedFootprints);

            var whisperingRuins = SelectLandmarkCandidate(
                LandmarkSiteKind.WhisperingRuins,
                _layoutSeed,
                _moonfallX,
                _moonfallZ,
                minRadius: 135,
                maxRadius: 220,
                preferredRadius: 175,
                minSpacing: 92,
                occupiedCenters,
                occupiedFootprints);
            _whisperingRuinsX = whisperingRuins.X;
            _whisperingRuinsZ = whisperingRuins.Z;
            ReserveLandmark(LandmarkSiteKind.WhisperingRuins, _whisperingRuinsX, _whisperingRuinsZ, occupiedCenters, occupiedFootprints);

            // Must be set before BuildGenerationPlan, which reads the resolved coordinates through
            // the Moonfall and site properties.
            _layoutResolved = true;
            BuildGenerationPlan();
        }

        /// <summary>
        /// Reports whether a resolved Isekai route, structure, or POI owns the tree column.
        /// Only callable after VoxelPlay has resolved the landmark layout.
        /// </summary>
        public bool IsTreePlacementReserved(int x, int z)
        {
            // Routes are included: Contains is tested on every plan entry.
            for (int i = 0; i < _generationPlan.Count; i++)
                if (_generationPlan[i].Contains(x, z)) return true;
            return false;
        }

        /// <summary>
        /// Adds the fixed structure rectangles first, because route solving refuses cells near
        /// them. Each rectangle matches the area its builder clears. Routes follow: Moonfall's road
        /// start to the junction, the junction to Pine Ridge, then Riverbend, which may branch off
        /// the Pine Ridge road, then Whispering Ruins. The one scattered POI is chosen last so it
        /// can avoid every rectangle and route.
        /// </summary>
        private void BuildGenerationPlan()
        {
            // Structure slots are fixed and disjoint; routes are solved between them afterwards.
            _structureReservations.Clear();
            _generationPlan.Clear();
            // For example, the guild hall builder clears MoonfallX - 7 to + 7 and MoonfallZ + 4 to
            // + 16, exactly this rectangle, and the house and blacksmith rectangles match their
            // builders' cleared boxes the same way.
            AddPlanRectangle(MoonfallGuildPlanKind, MoonfallX - 7, MoonfallZ + 4, MoonfallX + 7, MoonfallZ + 16);
            AddPlanRectangle(MoonfallHousePlanKind, MoonfallX - 18, MoonfallZ - 6, MoonfallX - 8, MoonfallZ + 4);
            AddPlanRectangle(MoonfallBlacksmithPlanKind, MoonfallX + 8, MoonfallZ - 4, MoonfallX + 18, MoonfallZ + 6);
            AddPlanRectangle(MoonfallFarmPlanKind, MoonfallX - 21, MoonfallZ + 4, MoonfallX - 16, MoonfallZ + 9);
            AddPlanRectangle(MoonfallMarketPlanKind, MoonfallX + 5, MoonfallZ - 10, MoonfallX + 9, MoonfallZ - 6);
            AddPlanRectangle(PineRidgeOutpostPlanKind, PineRidgeX - 8, PineRidgeZ - 8, PineRidgeX + 8, PineRidgeZ + 8);
            AddPlanRectangle(RiverbendPortPlanKind, RiverbendX - 12, RiverbendZ - 8, RiverbendX + 8, RiverbendZ + 8);
            AddPlanRectangle(WhisperingRuinsEntrancePlanKind, WhisperingRuinsX - 7, WhisperingRuinsZ - 7, WhisperingRuinsX + 7, WhisperingRuinsZ + 7);

            var junctionWaypoint = RegionalRouteWaypoints[1];
            // Rounding the waypoint gives the junction cell (MoonfallX, MoonfallZ - 32).
            Vector2Int junction = new Vector2Int(
                Mathf.RoundToInt(junctionWaypoint.x),
                Mathf.RoundToInt(junctionWaypoint.z));
            AddSolvedPlanRoute(
                MoonfallJunctionRouteKind,
                new Vector2Int(MoonfallX, MoonfallZ - 17),
                junction,
                2);
            var pineRoute = AddSolvedPlanRoute(
                PineRidgeRouteKind,
                junction,
                new Vector2Int(PineRidgeX, PineRidgeZ),
                2);
            // Riverbend is only previewed here, so it can still be replaced by a branch that
            // leaves the Pine Ridge road.
            var riverRoute = PreviewSolvedPlanRoute(
                RiverbendRouteKind,
                junction,
                new Vector2Int(RiverbendX, RiverbendZ),
                2);
            if (ShouldShareRegionalTrunk(pineRoute, riverRoute))
            {
                // The branch leaves the Pine Ridge road 32 cells from the junction but keeps the
                // via and end chosen for the original Riverbend route.
                var branchStart = SelectRouteCellAtOffset(
                    pineRoute, SharedRegionalTrunkCells);
                bool branchValid =
                    TryEvaluateRoute(
                        branchStart, riverRoute.Via, riverRoute.End,
                        riverRoute.HasVia, out _) ||
                    TryEvaluateRelaxedRoute(
                        branchStart, riverRoute.Via, riverRoute.End,
                        riverRoute.HasVia, out _);
                // If neither evaluation accepts the branch, Riverbend falls back to its own route
                // from the junction.
                if (branchValid)
                    AddPlanEntry(
                        RiverbendRouteKind, branchStart, riverRoute.Via,
                        riverRoute.End, 2, isRoute: true, riverRoute.HasVia);
                else
                    AddPlanEntry(
                        RiverbendRouteKind, riverRoute.Start, riverRoute.Via,
                        riverRoute.End, 2, isRoute: true, riverRoute.HasVia);
            }
            else
            {
                AddPlanEntry(
                    RiverbendRouteKind, riverRoute.Start, riverRoute.Via,
                    riverRoute.End, 2, isRoute: true, riverRoute.HasVia);
            }
            AddSolvedPlanRoute(
                WhisperingRuinsRouteKind,
                junction,
                new Vector2Int(WhisperingRuinsX, WhisperingRuinsZ),
                2);

            ResolveScatteredPoi();
        }

        private void AddPlanRectangle(ContentKey stableKey, int minX, int minZ, int maxX, int maxZ)
        {
            // Rectangles use half-width 0, take no via and are not routes.
            AddPlanEntry(stableKey, new Vector2Int(minX, minZ), new Vector2Int(maxX, maxZ), 0, false);
        }

        private IsekaiGenerationPlanEntry AddSolvedPlanRoute(ContentKey stableKey,
            Vector2Int start, Vector2Int end, int halfWidth)
        {
            // Solving the via can throw when no route qualifies, which fails the whole layout
            // resolution.
            var via = SelectRouteVia(start, end, out bool hasVia);
            return AddPlanEntry(stableKey, start, via, end, halfWidth, isRoute: true, hasVia);
        }

        private IsekaiGenerationPlanEntry PreviewSolvedPlanRoute(ContentKey stableKey,
            Vector2Int start, Vector2Int end, int halfWidth)
        {
            var via = SelectRouteVia(start, end, out bool hasVia);
            // A preview gets a default candidate id and adds neither a plan entry nor a
            // reservation.
            return new IsekaiGenerationPlanEntry(
                stableKey, default, start, via, end, halfWidth, true, hasVia);
        }

        private void AddPlanEntry(ContentKey stableKey, Vector2Int start, Vector2Int end, int halfWidth, bool isRoute)
        {
            AddPlanEntry(stableKey, start, default, end, halfWidth, isRoute, false);
        }

        /// <summary>
        /// Every plan entry is appended to the plan. With provenance, its candidate id comes from
        /// the provenance, its key and the chunk holding its start point, and it gets a reservation
        /// whose footprint spans the chunks from its minimum to its maximum corner. Routes are
        /// reserved in the structure list too.
        /// </summary>
        private IsekaiGenerationPlanEntry AddPlanEntry(ContentKey stableKey,
            Vector2Int start, Vector2Int via, Vector2Int end, int halfWidth,
            bool isRoute, bool hasVia)
        {
            // For rectangles the start is the minimum corner, so the anchor chunk is the one
            // holding that corner.
            var anchor = ToPlanChunk(start.x, start.y);
            var candidateId = _hasGenerationProvenance
                ? WorldGenerationReservation.DeriveCandidateId(_generationProvenance, stableKey, anchor)
                : default;
            var entry = new IsekaiGenerationPlanEntry(
                stableKey, candidateId, start, via, end, halfWidth, isRoute, hasVia);
            _generationPlan.Add(entry);
            if (!_hasGenerationProvenance) return entry;

            var footprint = new WorldGenerationFootprint(
                new ChunkCoord(ToChunk(entry.MinX), 0, ToChunk(entry.MinZ)),
                new ChunkCoord(ToChunk(entry.MaxX), 0, ToChunk(entry.MaxZ)));
            _structureReservations.Add(new WorldGenerationReservation(
                candidateId, stableKey, anchor, footprint));
            return entry;
        }

        /// <summary>
        /// Sharing requires the two routes to start on the same cell, both first legs to be longer
        /// than 32 blocks, and their directions to agree within the alignment limit. Legs of (100,
        /// 0) and (100, 10) give a dot of about 0.995 and share; (100, 0) and (100, 20) give about
        /// 0.981 and do not.
        /// </summary>
        private static bool ShouldShareRegionalTrunk(
            IsekaiGenerationPlanEntry firstRoute, IsekaiGenerationPlanEntry secondRoute)
        {
            if (firstRoute.Start != secondRoute.Start) return false;
            var first = (Vector2)((firstRoute.HasVia ? firstRoute.Via : firstRoute.End) - firstRoute.Start);
            var second = (Vector2)((secondRoute.HasVia ? secondRoute.Via : secondRoute.End) - secondRoute.Start);
            // A squared length of 1024 is exactly 32 blocks.
            if (first.sqrMagnitude <= 1024f || second.sqrMagnitude <= 1024f) return false;
            return Vector2.Dot(first.normalized, second.normalized) >= SharedRegionalTrunkAlignment;
        }

        /// <summary>
        /// Walks the route's cells and returns the one reached after the given number of steps.
        /// Negative offsets count as 0, and an offset past the end returns the route's end. Steps
        /// left over from the first leg carry into the second, so the via is counted once.
        /// </summary>
        private static Vector2Int SelectRouteCellAtOffset(
            IsekaiGenerationPlanEntry route, int cellOffset)
        {
            int remaining = Mathf.Max(0, cellOffset);
            if (TrySelectSegmentCellAtOffset(
                    route.Start, route.HasVia ? route.Via : route.End,
                    ref remaining, out var selected))
            {
                return selected;
            }
            if (route.HasVia &&
                TrySelectSegmentCellAtOffset(route.Via, route.End, ref remaining, out selected))
            {
                return selected;
            }
            return route.End;
        }

        /// <summary>
        /// Uses the same stepping as AppendRouteSegmentCells. It returns the cell after the
        /// remaining number of steps, or false when the segment ends first, with the steps taken
        /// already subtracted.
        /// </summary>
        private static bool TrySelectSegmentCellAtOffset(
            Vector2Int start, Vector2Int end, ref int remaining, out Vector2Int point)
        {
            int x = start.x, z = start.y;
            int dx = Math.Abs(end.x - x), dz = Math.Abs(end.y - z);
            int stepX = x < end.x ? 1 : -1, stepZ = z < end.y ? 1 : -1;
            int error = dx - dz;
            for (;;)
            {
                // Zero is tested before the end test, so an offset equal to the segment's step
                // count returns the end cell itself.
                if (remaining == 0) { point = new Vector2Int(x, z); return true; }
                if (x == end.x && z == end.y) { point = default; return false; }
                int doubled = error * 2;
                if (doubled > -dz) { error -= dz; x += stepX; }
                if (doubled < dx) { error += dx; z += stepZ; }
                remaining--;
            }
        }

        /// <summary>
        /// Chooses a via for a route between two cells. Routes of 8 blocks or less go straight.
        /// Longer ones try 13 points on the perpendicular through the midpoint, nearest first,
        /// keeping the lowest-cost one that the strict evaluation accepts. If none passes, the
        /// relaxed evaluation is tried with a warning, and if that also fails the method throws.
        /// From (0, 0) to (100, 0), the normal is (0, 1) and the first offsets are (50, 0), (50,
        /// 16) and (50, -16).
        /// </summary>
        private Vector2Int SelectRouteVia(Vector2Int start, Vector2Int end, out bool hasVia)
        {
            var direct = new Vector2(end.x - start.x, end.y - start.y);
            if (direct.magnitude <= 8f)
            {
                hasVia = false;
                return default;
            }
            var normal = new Vector2(-direct.y, direct.x).normalized;
            int[] offsets = { 0, 16, -16, 32, -32, 48, -48, 64, -64, 96, -96, 128, -128 };
            bool found = false;
            float bestCost = float.MaxValue;
            var bestVia = default(Vector2Int);
            bool bestHasVia = false;
            var mid = (new Vector2(start.x, start.y) + new Vector2(end.x, end.y)) * 0.5f;
            for (int i = 0; i < offsets.Length; i++)
            {
                var candidate = mid + normal * offsets[i];
                var roundedVia = new Vector2Int(
                    Mathf.RoundToInt(candidate.x), Mathf.RoundToInt(candidate.y));
                // The zero offset lies on the straight line, so it is evaluated and recorded as a
                // route without a via.
                bool lateralVia = offsets[i] != 0;
                if (TryEvaluateRoute(start, roundedVia, end, lateralVia, out float cost))
                {
                    // Prefer the central candidate on cost ties.
                    float centerBias = i * 0.001f;
                    // The bias grows by 0.001 per offset, at most 0.012, so it only separates
                    // costs closer than that.
                    cost += centerBias;
                    if (!found || cost < bestCost)
                    {
                        found = true;
                        bestCost = cost;
                        bestVia = roundedVia;
                        bestHasVia = lateralVia;
                    }
                }
            }
            if (!found)
            {
                for (int i = 0; i < offsets.Length; i++)
                {
                    var candidate = mid + normal * offsets[i];
                    var roundedVia = new Vector2Int(
                        Mathf.RoundToInt(candidate.x), Mathf.RoundToInt(candidate.y));
                    bool lateralVia = offsets[i] != 0;
                    if (!TryEvaluateRelaxedRoute(
                            start, roundedVia, end, lateralVia, out float cost)) continue;
                    float centerBias = i * 0.001f;
                    cost += centerBias;
                    if (!found || cost < bestCost)
                    {
                        found = true;
                        bestCost = cost;
                        bestVia = roundedVia;
                        bestHasVia = lateralVia;
                    }
                }
                if (found)
                {
                    Debug.LogWarning(
                        $"[Isekai] Route from {start} to {end} used deterministic relaxed terrain fallback.");
                }
            }
            if (!found)
            {
                throw new InvalidOperationException(
                    $"No bounded terrain route is available from {start} to {end}; seed={_layoutSeed}.");
            }
            hasVia = bestHasVia;
            return bestVia;
        }

        /// <summary>
        /// Evaluates one leg, or two when a via is used, accumulating cost. The whole route's start
        /// and end are passed to each leg so that structures containing either endpoint are exempt
        /// from the clearance test.
        /// </summary>
        private bool TryEvaluateRoute(
            Vector2Int start, Vector2Int via, Vector2Int end, bool hasVia, out float cost)
        {
            cost = 0f;
            if (!TryEvaluateRouteSegment(start, hasVia ? via : end, start, end, ref cost))
                return false;
            return !hasVia || TryEvaluateRouteSegment(via, end, start, end, ref cost);
        }

        /// <summary>
        /// First checks roughly every block for world bounds with a 3-block margin and for
        /// clearance from planned structures, before any terrain query. It then samples the surface
        /// about every 4 blocks. A rise above 9 blocks between samples, or more than 5 water
        /// samples in a row, rejects the leg; otherwise slope adds 3.5 per block, each water sample
        /// adds 12, and the leg length is added. A 40-block leg gets 41 clearance checks and 11
        /// surface samples, and a rise from 30 to 32 adds 7.
        /// </summary>
        private bool TryEvaluateRouteSegment(
            Vector2Int start, Vector2Int end, Vector2Int routeStart, Vector2Int routeEnd, ref float cost)
        {
            float directDistance = Vector2Int.Distance(start, end);

            int planningSteps = Mathf.Max(1, Mathf.CeilToInt(directDistance));
            for (int step = 0; step <= planningSteps; step++)
            {
                float interpolation = (float)step / planningSteps;
                int x = Mathf.RoundToInt(Mathf.Lerp(start.x, end.x, interpolation));
                int z = Mathf.RoundToInt(Mathf.Lerp(start.y, end.y, interpolation));
                if (!IsInsideWorldBounds(x, z, 3) ||
                    !IsRouteCellClear(x, z, routeStart, routeEnd))
                {
                    return false;
                }
            }

            int sampleSteps = Mathf.Max(1, Mathf.CeilToInt(directDistance / 4f));
            int scanHeight = Mathf.CeilToInt(_terrain.maxHeight - _terrain.minHeight) + 8;
            bool hasPreviousY = false;
            float previousY = 0f;
            int waterCellsInRun = 0;
            for (int step = 0; step <= sampleSteps; step++)
            {
                float interpolation = (float)step / sampleSteps;
                int x = Mathf.RoundToInt(Mathf.Lerp(start.x, end.x, interpolation));
                int z = Mathf.RoundToInt(Mathf.Lerp(start.y, end.y, interpolation));
                if (!IsInsideWorldBounds(x, z, 3))
                    return false;
                if (!IsRouteCellClear(x, z, routeStart, routeEnd))
                    return false;

                if (!_terrain.TryGetSurfaceYNear(x, _terrain.maxHeight, z, scanHeight, out double surface))
                    return false;
                float surfaceY = (float)surface;

                if (hasPreviousY)
                {
                    float slope = Mathf.Abs(surfaceY - previousY);
                    if (slope > 9f) return false;
                    cost += slope * 3.5f;
                }
                // A surface no more than half a block above the water level counts as water.
                bool inWater = surfaceY <= _environment.waterLevel + 0.5f;
                waterCellsInRun = inWater ? waterCellsInRun + 1 : 0;
                // At roughly 4 blocks between samples, six water samples in a row means about 24
                // blocks of water.
                if (waterCellsInRun > 5) return false;
                if (inWater) cost += 12f;
                previousY = surfaceY;
                hasPreviousY = true;
            }
            cost += directDistance;
            return true;
        }

        /// <summary>
        /// Fallback evaluation used only when no strict route exists. It accepts steep or wet legs
        /// but charges them more, and still rejects legs that leave the world bounds, cross planned
        /// structures or lack a surface.
        /// </summary>
        private bool TryEvaluateRelaxedRoute(
            Vector2Int start, Vector2Int via, Vector2Int end, bool hasVia, out float cost)
        {
            cost = 0f;
            if (!TryEvaluateRelaxedRouteSegment(
                    start, hasVia ? via : end, start, end, ref cost))
                return false;
            return !hasVia ||
                TryEvaluateRelaxedRouteSegment(via, end, start, end, ref cost);
        }

        private bool TryEvaluateRelaxedRouteSegment(
            Vector2Int start, Vector2Int end, Vector2Int routeStart, Vector2Int routeEnd,
            ref float cost)
        {
            float directDistance = Vector2Int.Distance(start, end);
            // Samples about every block, so there is one clearance check per sample instead of a
            // separate first pass.
            int sampleSteps = Mathf.Max(1, Mathf.CeilToInt(directDistance));
            int scanHeight = Mathf.CeilToInt(_terrain.maxHeight - _terrain.minHeight) + 8;
            bool hasPreviousY = false;
            float previousY = 0f;
            int waterCellsInRun = 0;
            for (int step = 0; step <= sampleSteps; step++)
            {
                float interpolation = (float)step / sampleSteps;
                int x = Mathf.RoundToInt(Mathf.Lerp(start.x, end.x, interpolation));
                int z = Mathf.RoundToInt(Mathf.Lerp(start.y, end.y, interpolation));
                if (!IsInsideWorldBounds(x, z, 3)) return false;
                if (!IsRouteCellClear(x, z, routeStart, routeEnd)) return false;
                if (!_terrain.TryGetSurfaceYNear(
                        x, _terrain.maxHeight, z, scanHeight, out double surface))
                    return false;

                float surfaceY = (float)surface;
                if (hasPreviousY)
                {
                    float slope = Mathf.Abs(surfaceY - previousY);
                    // Slope costs 6 per block, plus 18 per block above 9: a rise of 12 between
                    // samples adds 72 + 54 = 126.
                    cost += slope * 6f;
                    if (slope > 9f)
                        cost += (slope - 9f) * 18f;
                }
                bool inWater = surfaceY <= _environment.waterLevel + 0.5f;
                waterCellsInRun = inWater ? waterCellsInRun + 1 : 0;
                // Each water sample adds 18, and once a run passes 5 samples each further one adds
                // 4 more per sample past 5.
                if (inWater)
                {
                    cost += 18f;
                    if (waterCellsInRun > 5)
                        cost += (waterCellsInRun - 5) * 4f;
                }
                previousY = surfaceY;
                hasPreviousY = true;
            }
            cost += directDistance;
            return true;
        }

        /// <summary>
        /// Refuses cells within 2 blocks of any planned structure or POI rectangle, except
        /// rectangles that hold the route's own start or end, so a road can leave its origin plot
        /// and enter its destination. Route entries are ignored. With a rectangle spanning X 10 to
        /// 20, X = 8 is refused and X = 7 is allowed.
        /// </summary>
        private bool IsRouteCellClear(
            int x, int z, Vector2Int routeStart, Vector2Int routeEnd)
        {
            for (int i = 0; i < _generationPlan.Count; i++)
            {
                var entry = _generationPlan[i];
                if (entry.IsRoute ||
                    entry.Contains(routeStart.x, routeStart.y) ||
                    entry.Contains(routeEnd.x, routeEnd.y))
                    continue;
                if (x >= entry.MinX - 2 &&
                    x <= entry.MaxX + 2 &&
                    z >= entry.MinZ - 2 &&
                    z <= entry.MaxZ + 2)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Tries 192 hashed candidates on a ring 70 to 130 blocks around Moonfall and keeps the
        /// lowest score among those that are inside the world, clear of the plan, above water and
        /// not too steep. The score is slope times 8, plus 0.2 per block from a radius of 96, plus
        /// a biome penalty. Only one POI is planned, and the method throws when no candidate
        /// qualifies. A shrine on slope 2 at radius 100 in a forest scores 16 + 0.8 + 0 = 16.8.
        /// </summary>
        private void ResolveScatteredPoi()
        {
            _poiPlan.Clear();
            bool found = false;
            float bestScore = float.MaxValue;
            var best = default(IsekaiPoiPlanEntry);
            const ulong poiTag = 0xd1b54a32d192ed03ul;
            int scanHeight = Mathf.CeilToInt(_terrain.maxHeight - _terrain.minHeight) + 8;
            const int candidateCount = 192;
            for (int index = 0; index < candidateCount; index++)
            {
                // The seed fills the high 32 bits and the candidate index the low bits, both
                // combined with a fixed tag, so the candidates form a fixed sequence for a given
                // world seed.
                ulong hash = MixLayoutHash(((ulong)_layoutSeed << 32) ^ poiTag ^ (uint)index);
                // The remainder by 61 ranges over 0 to 60, giving radii from 70 to 130.
                int radius = 70 + (int)(hash % 61);
                hash = MixLayoutHash(hash);
                // The low 16 bits of a second hash spread the angle over a full turn.
                float angle = (hash & 0xffff) / 65535f * Mathf.PI * 2f;
                int x = MoonfallX + Mathf.RoundToInt(Mathf.Cos(angle) * radius);
                int z = MoonfallZ + Mathf.RoundToInt(Mathf.Sin(angle) * radius);
                if (!IsInsideWorldBounds(x, z, 8))
                    continue;
                if (!IsPoiAreaClear(x, z, 7))
                    continue;
                if (!_terrain.TryGetSurfaceYNear(
                        x, _terrain.maxHeight, z, scanHeight, out double terrainY))
                    continue;
                // The surface must be more than one block above the water level.
                if (terrainY <= _environment.waterLevel + 1f) continue;

                hash = MixLayoutHash(hash);
                var kind = (hash % 3ul) switch
                {
                    0ul => RoadsideShrinePoiKind,
                    1ul => WayfarerCampPoiKind,
                    _ => FrontierWatchtowerPoiKind
                };
                // These radii match the half-width each POI builder clears: 4 for the watchtower,
                // 5 for the shrine and 6 for the camp.
                int radiusBlocks = kind == FrontierWatchtowerPoiKind ? 4 : (kind == RoadsideShrinePoiKind ? 5 : 6);
                if (!IsPoiAreaClear(x, z, radiusBlocks)) continue;
                // SampleLocalSlope returns -1 when any of its samples has no surface, which
                // rejects the candidate.
                float slope = SampleLocalSlope(x, z, scanHeight, radiusBlocks);
                if (slope < 0f) continue;
                float maximumSlope = kind == FrontierWatchtowerPoiKind ? 10f : 6f;
                if (slope > maximumSlope) continue;
                var biome = _environment.GetTerrainInfo(x, z).biome;
                float score = slope * 8f + Mathf.Abs(radius - 96) * 0.2f +
                              GetPoiBiomePenalty(kind, biome);
                // A tie bias below 0.01 from the hash keeps otherwise equal candidates in a fixed
                // order.
                score += (hash & 0xffff) / 65535f * 0.01f;
                // Only a strictly better candidate replaces the current best.
                if (found && score >= bestScore) continue;
                var anchor = new Vector2Int(x, z);
                var candidateId = _hasGenerationProvenance
                    ? WorldGenerationReservation.DeriveCandidateId(
                        _generationProvenance, kind, ToPlanChunk(x, z))
                    : default;
                best = new IsekaiPoiPlanEntry(
                    kind, candidateId, anchor, (int)((hash >> 16) & 3ul), radiusBlocks);
                bestScore = score;
                found = true;
            }
            if (!found)
                throw new InvalidOperationException(
                    "No bounded terrain candidate is available for the scattered Isekai POI pool.");
            _poiPlan.Add(best);
            // The POI also enters the generation plan, so road painting, herb sampling and tree
            // reservation all treat it as an owned plot.
            AddPoiPlanEntry(best);
        }

        /// <summary>
        /// Adds the POI as a square of side 2 * radius + 1 around its anchor. With provenance, it
        /// also reserves the chunks that square touches, anchored at the chunk holding the POI
        /// centre.
        /// </summary>
        private void AddPoiPlanEntry(IsekaiPoiPlanEntry poi)
        {
            int minX = poi.Anchor.x - poi.Radius;
            int minZ = poi.Anchor.y - poi.Radius;
            int maxX = poi.Anchor.x + poi.Radius;
            int maxZ = poi.Anchor.y + poi.Radius;
            var entry = new IsekaiGenerationPlanEntry(
                poi.TemplateKey, poi.CandidateId,
                new Vector2Int(minX, minZ), new Vector2Int(maxX, maxZ), 0, false);
            _generationPlan.Add(entry);
            if (!_hasGenerationProvenance) return;
            var footprint = new WorldGenerationFootprint(
                new ChunkCoord(ToChunk(minX), 0, ToChunk(minZ)),
                new ChunkCoord(ToChunk(maxX), 0, ToChunk(maxZ)));
            _structureReservations.Add(new WorldGenerationReservation(
                poi.CandidateId, poi.TemplateKey, ToPlanChunk(poi.Anchor.x, poi.Anchor.y), footprint));
        }

        /// <summary>
        /// Against routes, only the centre and the four corners of the square are tested with the
        /// route's own Contains. Against rectangles, the full square is tested for overlap with
        /// inclusive edges, so touching edges count as overlap.
        /// </summary>
        private bool IsPoiAreaClear(int x, int z, int radius)
        {
            int minX = x - radius, maxX = x + radius, minZ = z - radius, maxZ = z + radius;
            for (int i = 0; i < _generationPlan.Count; i++)
            {
                var other = _generationPlan[i];
                if (other.IsRoute)
                {
                    if (other.Contains(x, z) ||
                        other.Contains(minX, minZ) ||
                        other.Contains(minX, maxZ) ||
                        other.Contains(maxX, minZ) ||
                        other.Contains(maxX, maxZ))
                        return false;
                    continue;
                }
                if (other.MinX <= maxX && other.MaxX >= minX &&
                    other.MinZ <= maxZ && other.MaxZ >= minZ) return false;
            }
            return true;
        }

        /// <summary>
        /// Height spread of five surface samples: the centre and the four points at the given
        /// radius along the axes. Returns -1 when any sample has no surface.
        /// </summary>
        private float SampleLocalSlope(int x, int z, int scanDepth, int radius)
        {
            float minY = float.MaxValue, maxY = float.MinValue;
            int[] ox = { 0, radius, -radius, 0, 0 };
            int[] oz = { 0, 0, 0, radius, -radius };
            for (int i = 0; i < ox.Length; i++)
            {
                if (!_terrain.TryGetSurfaceYNear(
                        x + ox[i], _terrain.maxHeight, z + oz[i], scanDepth,
                        out double sampled)) return -1f;
                minY = Mathf.Min(minY, (float)sampled);
                maxY = Mathf.Max(maxY, (float)sampled);
            }
            return maxY - minY;
        }

        /// <summary>
        /// Matches lowercase substrings of the biome name in order, so the first match decides. A
        /// missing biome or name becomes an empty string and gets the default penalty. Shrines
        /// prefer forest, grassland or bamboo; camps prefer forest or bamboo and tolerate
        /// grassland; watchtowers prefer bare, shrub or savannah.
        /// </summary>
        private static float GetPoiBiomePenalty(ContentKey templateKey, BiomeDefinition biome)
        {
            string name = biome != null ? biome.name ?? string.Empty : string.Empty;
            name = name.ToLowerInvariant();
            if (templateKey == RoadsideShrinePoiKind)
                return name.Contains("forest") || name.Contains("grassland") || name.Contains("bamboo") ? 0f : 18f;
            if (templateKey == WayfarerCampPoiKind)
                return name.Contains("forest") || name.Contains("bamboo") ? 0f :
                    name.Contains("grassland") ? 5f : 18f;
            return name.Contains("bare") || name.Contains("shrub") || name.Contains("savannah") ? 0f : 12f;
        }

        /// <summary>
        /// Draws 256 hashed offsets from the square within maxRadius of the origin and keeps those
        /// on the ring between minRadius and maxRadius. Candidates must also fit the world with the
        /// kind's margin, keep the minimum spacing from placed centres, avoid their footprints and
        /// have a surface. The best strictly suitable candidate wins; failing that, the best
        /// candidate of any kind is used with a warning, and with none at all the method throws.
        /// </summary>
        private LandmarkCandidate SelectLandmarkCandidate(
            LandmarkSiteKind kind, uint worldSeed, int originX, int originZ,
            int minRadius, int maxRadius, int preferredRadius, int minSpacing,
            IReadOnlyList<Vector2Int> occupiedCenters,
            IReadOnlyList<WorldGenerationFootprint> occupiedFootprints)
        {
            bool found = false;
            bool provisionalFound = false;
            var best = default(LandmarkCandidate);
            var provisionalBest = default(LandmarkCandidate);
            // Mixing the kind into the tag gives each kind its own hash inputs for the same seed.
            ulong kindTag = unchecked(0x9e3779b97f4a7c15UL * (ulong)kind);

            for (int index = 0; index < 256; index++)
            {
                ulong cellHash = MixLayoutHash(((ulong)worldSeed << 32) ^ kindTag ^ (uint)index);
                int range = maxRadius * 2 + 1;
                // With maxRadius 92 the range is 185, so offsets run from -92 to 92 on each axis.
                int xOffset = (int)(cellHash % (uint)range) - maxRadius;
                // The hash is mixed again for Z, and that final value also feeds the tie-break
                // inside the evaluation.
                cellHash = MixLayoutHash(cellHash);
                int zOffset = (int)(cellHash % (uint)range) - maxRadius;
                int distanceSquared = xOffset * xOffset + zOffset * zOffset;
                // Squared distances are compared, so for Moonfall an offset of (10, 15), with 325
                // below 400, is rejected as closer than 20 blocks.
                if (distanceSquared < minRadius * minRadius ||
                    distanceSquared > maxRadius * maxRadius)
                {
                    continue;
                }

                int x = originX + xOffset;
                int z = originZ + zOffset;
                var footprint = CreateLandmarkFootprint(kind, x, z);
                if (!IsInsideWorldBounds(x, z, ReservationMarginBlocks(kind)) ||
                    !HasMinimumSpacing(x, z, minSpacing, occupiedCenters) ||
                    HasFootprintOverlap(footprint, occupiedFootprints) ||
                    !TryEvaluateLandmarkCandidate(kind, x, z, preferredRadius, originX, originZ,
                        cellHash, out var candidate, out bool strictlySuitable))
                {
                    continue;
                }
                // The best candidate overall is kept as a fallback in case none
                // meets every suitability target.
                if (!provisionalFound || candidate.Score < provisionalBest.Score)
                {
                    provisionalBest = candidate;
                    provisionalFound = true;
                }
                if (!strictlySuitable) continue;
                if (!found || candidate.Score < best.Score)
                {
                    best = candidate;
                    found = true;
                }
            }

            if (found) return best;
            if (provisionalFound)
            {
                Debug.LogWarning(
                    $"[Isekai] {kind} used the best bounded seed candidate because no candidate met every suitability target.");
                return provisionalBest;
            }
            throw new InvalidOperationException($"No non-overlapping terrain candidate is available for {kind}.");
        }

        /// <summary>
        /// Adds the chosen centre and footprint to the lists the later site searches check. The
        /// reservation is recorded only when provenance is configured.
        /// </summary>
        private void ReserveLandmark(
            LandmarkSiteKind kind, int x, int z,
            ICollection<Vector2Int> occupiedCenters,
            ICollection<WorldGenerationFootprint> occupiedFootprints)
        {
            occupiedCenters.Add(new Vector2Int(x, z));
            var footprint = CreateLandmarkFootprint(kind, x, z);
            occupiedFootprints.Add(footprint);
            if (!_hasGenerationProvenance) return;
            var stableKind = ReservationKind(kind);
            var anchor = ToPlanChunk(x, z);
            _generationReservations.Add(new WorldGenerationReservation(
                WorldGenerationReservation.DeriveCandidateId(_generationProvenance, stableKind, anchor),
                stableKind,
                anchor,
                footprint));
        }

        private static ContentKey ReservationKind(LandmarkSiteKind kind)
        {
            return kind switch
            {
                LandmarkSiteKind.Moonfall => MoonfallReservationKind,
                LandmarkSiteKind.PineRidge => PineRidgeReservationKind,
                LandmarkSiteKind.Riverbend => RiverbendReservationKind,
                LandmarkSiteKind.WhisperingRuins => WhisperingRuinsReservationKind,
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
        }

        /// <summary>
        /// Each margin serves twice: as the world-bounds margin for candidates and as the half-size
        /// of the footprint other sites must avoid.
        /// </summary>
        private static int ReservationMarginBlocks(LandmarkSiteKind kind)
        {
            return kind switch
            {
                LandmarkSiteKind.Moonfall => 32,
                LandmarkSiteKind.PineRidge => 20,
                LandmarkSiteKind.Riverbend => 18,
                LandmarkSiteKind.WhisperingRuins => 18,
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
        }

        /// <summary>
        /// Covers the chunks within margin blocks of the centre: Moonfall at X = 100 with margin 32
        /// spans blocks 68 to 132, chunks 4 to 8.
        /// </summary>
        private static WorldGenerationFootprint CreateLandmarkFootprint(
            LandmarkSiteKind kind, int x, int z)
        {
            int margin = ReservationMarginBlocks(kind);
            return new WorldGenerationFootprint(
                new ChunkCoord(ToChunk(x - margin), 0, ToChunk(z - margin)),
                new ChunkCoord(ToChunk(x + margin), 0, ToChunk(z + margin)));
        }

        private static ChunkCoord ToPlanChunk(int x, int z)
        {
            return new ChunkCoord(ToChunk(x), 0, ToChunk(z));
        }

        /// <summary>
        /// Floor division by 16: -1 maps to chunk -1, 15 to 0 and 16 to 1.
        /// </summary>
        private static int ToChunk(int coordinate)
        {
            return Mathf.FloorToInt(coordinate / 16f);
        }

        private static bool HasFootprintOverlap(
            WorldGenerationFootprint candidate,
            IReadOnlyList<WorldGenerationFootprint> occupied)
        {
            for (int index = 0; index < occupied.Count; index++)
                if (candidate.Overlaps(occupied[index])) return true;
            return false;
        }

        /// <summary>
        /// Samples the centre surface and four points 7 blocks away along the axes to measure
        /// slope, searches for water up to 36 blocks away and looks up the biome penalty. A site is
        /// strictly suitable when it is more than a block above water, within the kind's slope
        /// limit, meets the water rule and has a biome penalty of 20 or less. The score adds slope
        /// times 12, biome, water and radius biases, a tiny hash bias, and 120 for sites that are
        /// not above water. Moonfall on slope 2 in grassland, 60 blocks out against a preferred 56,
        /// scores 24 + 0.48 plus the tiny bias.
        /// </summary>
        private bool TryEvaluateLandmarkCandidate(
            LandmarkSiteKind kind, int x, int z, int preferredRadius,
            int originX, int originZ, ulong tieBreakHash,
            out LandmarkCandidate candidate, out bool strictSuitable)
        {
            candidate = default;
            strictSuitable = false;
            int scanHeight = Mathf.CeilToInt(_terrain.maxHeight - _terrain.minHeight) + 8;
            if (!_terrain.TryGetSurfaceYNear(x, _terrain.maxHeight, z, scanHeight, out double exactCenter))
                return false;

            float minY = (float)exactCenter;
            float maxY = (float)exactCenter;
            int[] slopeX = { 7, -7, 0, 0 };
            int[] slopeZ = { 0, 0, 7, -7 };
            for (int i = 0; i < slopeX.Length; i++)
            {
                if (!_terrain.TryGetSurfaceYNear(
                        x + slopeX[i], _terrain.maxHeight, z + slopeZ[i], scanHeight, out double sampled))
                    return false;
                minY = Mathf.Min(minY, (float)sampled);
                maxY = Mathf.Max(maxY, (float)sampled);
            }
            float slope = maxY - minY;

            float waterDistance = FindWaterDistance(x, z, scanHeight, 36);

            var biome = _environment.GetTerrainInfo(x, z).biome;
            float biomePenalty = GetBiomePenalty(kind, biome);

            float maximumSlope =
                kind == LandmarkSiteKind.Riverbend ? 5.5f :
                kind == LandmarkSiteKind.Moonfall ? 5f :
                kind == LandmarkSiteKind.PineRidge ? 9f : 11f;
            bool aboveWater = exactCenter > _environment.waterLevel + 1f;
            // Riverbend needs water within 28 blocks and Moonfall needs none closer than 8; other
            // kinds have no water rule.
            bool hasGoodWater =
                kind == LandmarkSiteKind.Riverbend
                    ? waterDistance <= 28f
                    : kind == LandmarkSiteKind.Moonfall
                        ? waterDistance >= 8f
                        : true;
            strictSuitable = aboveWater &&
                slope <= maximumSlope &&
                hasGoodWater &&
                biomePenalty <= 20f;
            float preferredDistance = Mathf.Sqrt((x - originX) * (x - originX) + (z - originZ) * (z - originZ));
            float radiusBias = Mathf.Abs(preferredDistance - preferredRadius) * 0.12f;
            // Riverbend pays 80 when no water was found and otherwise 1.5 per block away from 12,
            // so water at 28 costs 24. Moonfall pays 5 per block that water comes closer than 8,
            // so water at 4 costs 20.
            float waterBias =
                kind == LandmarkSiteKind.Riverbend
                    ? (waterDistance >= 999f ? 80f : Mathf.Abs(waterDistance - 12f) * 1.5f)
                    : kind == LandmarkSiteKind.Moonfall && waterDistance < 8f
                        ? (8f - waterDistance) * 5f
                        : 0f;
            float deterministicTieBias = (tieBreakHash & 0xffff) / 65535f * 0.01f;
            float score = slope * 12f + biomePenalty + waterBias + radiusBias + deterministicTieBias;
            if (!aboveWater) score += 120f;

            candidate = new LandmarkCandidate(x, z, (float)exactCenter, slope, waterDistance, score);
            return true;
        }

        /// <summary>
        /// Checks rings at 4, 8 and so on up to the limit, eight points per ring on the axes and
        /// diagonals, and returns the first ring with a surface at or near water level. Diagonal
        /// points are reported at the ring value even though they lie farther out. With no water
        /// found it returns 1000.
        /// </summary>
        private float FindWaterDistance(int x, int z, int scanDepth, int maxDistance)
        {
            for (int distance = 4; distance <= maxDistance; distance += 4)
            {
                int[] ox = { distance, -distance, 0, 0, distance, distance, -distance, -distance };
                int[] oz = { 0, 0, distance, -distance, distance, -distance, distance, -distance };
                for (int i = 0; i < ox.Length; i++)
                {
                    if (_terrain.TryGetSurfaceYNear(
                            x + ox[i], _terrain.maxHeight, z + oz[i], scanDepth, out double sampled) &&
                        sampled <= _environment.waterLevel + 0.5f)
                    {
                        return distance;
                    }
                }
            }
            return 1000f;
        }

        /// <summary>
        /// Per-kind biome table matched by lowercase substring in order, so the first match wins: a
        /// name holding both bamboo and forest gets Pine Ridge's forest value of 0. The final block
        /// covers Whispering Ruins. Swamp or cave names score 60 wherever those checks are reached,
        /// and unmatched names score 24.
        /// </summary>
        private static float GetBiomePenalty(LandmarkSiteKind kind, BiomeDefinition biome)
        {
            string biomeName = biome != null ? biome.name ?? string.Empty : string.Empty;
            string lower = biomeName.ToLowerInvariant();
            if (kind == LandmarkSiteKind.Moonfall)
            {
                if (lower.Contains("grassland")) return 0f;
                if (lower.Contains("forest") || lower.Contains("savannah") || lower.Contains("shrub")) return 8f;
                if (lower.Contains("swamp") || lower.Contains("cave")) return 60f;
                return 24f;
            }
            if (kind == LandmarkSiteKind.PineRidge)
            {
                if (lower.Contains("taiga") || lower.Contains("forest")) return 0f;
                if (lower.Contains("bamboo") || lower.Contains("bare")) return 10f;
                if (lower.Contains("swamp") || lower.Contains("cave")) return 60f;
                return 24f;
            }
            if (kind == LandmarkSiteKind.Riverbend)
            {
                if (lower.Contains("swamp")) return 0f;
                if (lower.Contains("grassland") || lower.Contains("forest")) return 8f;
                if (lower.Contains("cave")) return 60f;
                return 24f;
            }
            if (lower.Contains("bare") || lower.Contains("shrub") || lower.Contains("savannah")) return 0f;
            if (lower.Contains("forest") || lower.Contains("grassland")) return 10f;
            if (lower.Contains("swamp") || lower.Contains("cave")) return 60f;
            return 24f;
        }

        /// <summary>
        /// An infinite world, or a missing world, accepts every coordinate. A bounded world accepts
        /// coordinates inside its extents shrunk by the margin: a centre of 0 with extents of 512
        /// and margin 32 accepts -480 to 480.
        /// </summary>
        private bool IsInsideWorldBounds(int x, int z, int margin)
        {
            var world = _environment.world;
            if (world == null || world.infinite) return true;
            return x >= GetWorldMinX(margin) && x <= GetWorldMaxX(margin) &&
                   z >= GetWorldMinZ(margin) && z <= GetWorldMaxZ(margin);
        }

        private int GetWorldMinX(int margin)
        {
            if (_environment.world == null || _environment.world.infinite)
                return int.MinValue / 2;
            return Mathf.CeilToInt(_environment.world.center.x - _environment.world.extents.x + margin);
        }

        private int GetWorldMaxX(int margin)
        {
            if (_environment.world == null || _environment.world.infinite)
                return int.MaxValue / 2;
            return Mathf.FloorToInt(_environment.world.center.x + _environment.world.extents.x - margin);
        }

        private int GetWorldMinZ(int margin)
        {
            if (_environment.world == null || _environment.world.infinite)
                return int.MinValue / 2;
            return Mathf.CeilToInt(_environment.world.center.z - _environment.world.extents.z + margin);
        }

        private int GetWorldMaxZ(int margin)
        {
            if (_environment.world == null || _environment.world.infinite)
                return int.MaxValue / 2;
            return Mathf.FloorToInt(_environment.world.center.z + _environment.world.extents.z - margin);
        }

        /// <summary>
        /// Uses long arithmetic so squared distances cannot overflow. A distance exactly equal to
        /// the minimum passes, and a minimum of 0 or less disables the check.
        /// </summary>
        private static bool HasMinimumSpacing(int x, int z, int minimum, IReadOnlyList<Vector2Int> occupied)
        {
            if (minimum <= 0) return true;
            long minimumSquared = (long)minimum * minimum;
            for (int i = 0; i < occupied.Count; i++)
            {
                long dx = x - occupied[i].x, dz = z - occupied[i].y;
                if (dx * dx + dz * dz < minimumSquared) return false;
            }
            return true;
        }

        /// <summary>
        /// Deterministic mixer of added constants, xor-shifts and multiplications; unchecked
        /// arithmetic lets the products wrap, so the same input always gives the same output.
        /// </summary>
        private static ulong MixLayoutHash(ulong value)
        {
            unchecked
            {
                value += 0x9e3779b97f4a7c15UL;
                value = (value ^ (value >> 30)) * 0xbf58476d1ce4e5b9UL;
                value = (value ^ (value >> 27)) * 0x94d049bb133111ebUL;
                return value ^ (value >> 31);
            }
        }

        /// <summary>
        /// Stages the Pine Ridge outpost around its centre. It clears a 17 by 17 area 12 blocks
        /// high and lays a three-layer stone pad, then adds a two-high timber fence, a four-post
        /// tower with a plank deck and roof, and a small stall. The ingress connector is staged
        /// last.
        /// </summary>
        private void BuildPineRidgeOutpost(int floorY)
        {
            int x = PineRidgeX;
            int z = PineRidgeZ;

            ClearBox(x - 8, floorY + 1, z - 8, x + 8, floorY + 12, z + 8);
            FillBox(x - 7, floorY - 2, z - 7, x + 7, floorY, z + 7, shrineStone);

            // Timber fence around a small watchtower and market.
            for (int i = x - 7; i <= x + 7; i++)
            {
                // Leaves a three-column gap in the fence on the low-Z side, centred on the
                // outpost.
                if (Math.Abs(i - x) > 1)
                {
                    SetVoxel(i, floorY + 1, z - 7, shrineTimber);
                    SetVoxel(i, floorY + 2, z - 7, shrineTimber);
                }
                SetVoxel(i, floorY + 1, z + 7, shrineTimber);
                SetVoxel(i, floorY + 2, z + 7, shrineTimber);
            }
            for (int k = z - 6; k <= z + 6; k++)
            {
                SetVoxel(x - 7, floorY + 1, k, shrineTimber);
                SetVoxel(x - 7, floorY + 2, k, shrineTimber);
                SetVoxel(x + 7, floorY + 1, k, shrineTimber);
                SetVoxel(x + 7, floorY + 2, k, shrineTimber);
            }

            // Watchtower on the west side.
            int towerX = x - 5;
            int towerZ = z + 5;
            for (int y = 1; y <= 8; y++)
            {
                SetVoxel(towerX - 1, floorY + y, towerZ - 1, shrineTimber);
                SetVoxel(towerX + 1, floorY + y, towerZ - 1, shrineTimber);
                SetVoxel(towerX - 1, floorY + y, towerZ + 1, shrineTimber);
                SetVoxel(towerX + 1, floorY + y, towerZ + 1, shrineTimber);
            }
            // The plank deck sits at the seventh level, inside the height of the eight-block
            // posts, and the roof floats one level above the post tops.
            FillBox(towerX - 2, floorY + 7, towerZ - 2, towerX + 2, floorY + 7, towerZ + 2, bambooPlank);
            FillBox(towerX - 2, floorY + 9, towerZ - 2, towerX + 2, floorY + 9, towerZ + 2, roofTile);

            // Market stall on the east side.
            FillBox(x + 1, floorY + 1, z - 2, x + 4, floorY + 1, z + 1, bambooPlank);
            SetVoxel(x + 2, floorY + 2, z, spiritStone);

            // Staged after the fence and pad, so its clears and path cells come later in
            // publication order than the blocks they cross.
            BuildAuthoredIngressConnector(
                GetRouteIngress(PineRidgeRouteKind, PineRidgeOutpostPlanKind),
                floorY,
                shrineStone);
        }

        /// <summary>
        /// Stages the Riverbend port: a clear 17 by 17 area 8 blocks high, a stone pad, a plank
        /// dock reaching 12 blocks west of the centre at floor level, a lacquered stall with a
        /// tiled roof on four posts, and the ingress connector in bamboo plank.
        /// </summary>
        private void BuildRiverbendPort(int floorY)
        {
            int x = RiverbendX;
            int z = RiverbendZ;

            ClearBox(x - 8, floorY + 1, z - 8, x + 8, floorY + 8, z + 8);
            FillBox(x - 7, floorY - 2, z - 7, x + 7, floorY, z + 7, shrineStone);

            // Dock posts and deck on the west side.
            FillBox(x - 12, floorY, z - 3, x - 7, floorY, z + 3, bambooPlank);
            // Posts stand at Z - 3, Z and Z + 3 on both ends of the dock.
            for (int k = z - 3; k <= z + 3; k += 3)
            {
                SetVoxel(x - 12, floorY + 1, k, shrineTimber);
                SetVoxel(x - 7, floorY + 1, k, shrineTimber);
            }

            // Market stall on the east side.
            FillBox(x + 1, floorY + 1, z - 2, x + 5, floorY + 1, z + 2, vermilionLacquer);
            FillBox(x + 1, floorY + 3, z - 2, x + 5, floorY + 3, z + 2, roofTile);

            // Corner posts of the stall.
            SetVoxel(x + 1, floorY + 2, z - 2, shrineTimber);
            SetVoxel(x + 5, floorY + 2, z - 2, shrineTimber);
            SetVoxel(x + 1, floorY + 2, z + 2, shrineTimber);
            SetVoxel(x + 5, floorY + 2, z + 2, shrineTimber);

            BuildAuthoredIngressConnector(
                GetRouteIngress(RiverbendRouteKind, RiverbendPortPlanKind),
                floorY,
                bambooPlank);
        }

        /// <summary>
        /// Stages the Whispering Ruins entrance: a cleared, paved courtyard with broken walls, two
        /// timber supports with a tiled lintel, a spirit stone and the ingress connector.
        /// </summary>
        private void BuildWhisperingRuinsEntrance(int floorY)
        {
            int x = WhisperingRuinsX;
            int z = WhisperingRuinsZ;

            ClearBox(x - 7, floorY + 1, z - 7, x + 7, floorY + 10, z + 7);
            // Open-air courtyard with broken stone walls.
            FillBox(x - 6, floorY - 2, z - 6, x + 6, floorY, z + 6, shrineStone);
            for (int i = x - 6; i <= x + 6; i++)
            {
                // In C# the remainder keeps the sign of the dividend, so offsets -6, -3, 0, 3 and
                // 6 all give 0 and the gaps are symmetric around the centre.
                if ((i - x) % 3 == 0)
                {
                    SetVoxel(i, floorY + 1, z - 6, shrineStone);
                    SetVoxel(i, floorY + 2, z - 6, shrineStone);
                }
                SetVoxel(i, floorY + 1, z + 6, shrineStone);
            }
            for (int k = z - 5; k <= z + 5; k++)
            {
                if ((k - z) % 3 == 0)
                {
                    SetVoxel(x - 6, floorY + 1, k, shrineStone);
                    SetVoxel(x + 6, floorY + 1, k, shrineStone);
                }
            }

            // Two rough wooden supports with a lintel bar.
            for (int y = 1; y <= 6; y++)
            {
                SetVoxel(x - 3, floorY + y, z - 4, shrineTimber);
                SetVoxel(x + 3, floorY + y, z - 4, shrineTimber);
            }
            FillBox(x - 4, floorY + 6, z - 4, x + 4, floorY + 6, z - 4, roofTile);

            // Rune mark inside the entrance footprint.
            SetVoxel(x, floorY + 2, z + 1, spiritStone);

            BuildAuthoredIngressConnector(
                GetRouteIngress(
                    WhisperingRuinsRouteKind,
                    WhisperingRuinsEntrancePlanKind),
                floorY,
                shrineStone);
        }

        /// <summary>
        /// Paves every route cell from the approach cell through the interior cell, at most four
        /// steps into the plot, with a 3 by 3 stamp on supported path cells at the site's floor
        /// height, so the road meets the plot at its floor.
        /// </summary>
        private void BuildAuthoredIngressConnector(
            RouteIngressCells ingress, int floorY, VoxelDefinition surface)
        {
            var cells = new List<Vector2Int>();
            AppendRouteSegmentCells(cells, ingress.Approach, ingress.Interior, false);

            for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++)
            {
                var cell = cells[cellIndex];
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        BuildSupportedPathCell(cell.x + dx, cell.y + dz, floorY, surface, floorY);
                    }
                }
            }
        }

        /// <summary>
        /// Paints roads one centre cell per iteration, starting the next leg whenever one finishes.
        /// It returns true once no legs remain and drops the height caches, and false when the
        /// slice is over. An unbounded end time paints every leg in one call.
        /// </summary>
        private bool BuildConnectingRoadSlice(int fallbackFloorY, long endTime)
        {
            bool unbounded = endTime == long.MaxValue;
            int cellsThisSlice = 0;
            do
            {
                if (!_roadSegmentActive && !TryStartNextRoadSegment())
                {
                    _roadSurfaceHeights = null;
                    _roadCenterlineCells = null;
                    return true;
                }
                PaintTerrainFollowingRoadCell(
                    _roadX, _roadZ, fallbackFloorY, _roadMostlyHorizontal);
                cellsThisSlice++;
                if (_roadX == _roadEndX && _roadZ == _roadEndZ)
                {
                    _roadSegmentActive = false;
                    // In a do-while, continue jumps to the loop condition, so finishing a leg
                    // still counts toward the slice limit and budget check.
                    continue;
                }
                // Same stepping as AppendRouteSegmentCells, so painted cells coincide with the
                // cells GetRouteIngress and SelectRouteCellAtOffset compute.
                int doubledError = _roadError * 2;
                if (doubledError > -_roadDz)
                {
                    _roadError -= _roadDz;
                    _roadX += _roadStepX;
                }
                if (doubledError < _roadDx)
                {
                    _roadError += _roadDx;
                    _roadZ += _roadStepZ;
                }
            }
            // The && binds tighter than ||. Bounded slices stop at 32 cells or when the budget
            // check says to yield, and with a stride of 1 the clock is read after every cell.
            while (unbounded ||
                cellsThisSlice < RoadCellsPerSlice &&
                (cellsThisSlice % RoadBudgetCheckStride != 0 ||
                 !ShouldYieldGenerationWork(endTime)));
            return false;
        }

        /// <summary>Starts the next route segment; returns false when every route has been painted.</summary>
        private bool TryStartNextRoadSegment()
        {
            // Walks the plan from the cursor. Non-route entries and finished routes move the
            // cursor to the next entry; a route with a via yields two legs and one without yields
            // one.
            while (_roadPlanIndex < _generationPlan.Count)
            {
                var route = _generationPlan[_roadPlanIndex];
                if (!route.IsRoute)
                {
                    _roadPlanIndex++;
                    _roadSegmentPart = 0;
                    continue;
                }

                Vector2Int start, end;
                bool continuationLeg = _roadSegmentPart == 1;
                if (_roadSegmentPart == 0)
                {
                    start = route.Start;
                    end = route.HasVia ? route.Via : route.End;
                    _roadSegmentPart = route.HasVia ? 1 : 2;
                }
                else if (_roadSegmentPart == 1)
                {
                    start = route.Via;
                    end = route.End;
                    _roadSegmentPart = 2;
                }
                else
                {
                    _roadPlanIndex++;
                    _roadSegmentPart = 0;
                    continue;
                }
                _roadX = start.x;
                _roadZ = start.y;
                _roadEndX = end.x;
                _roadEndZ = end.y;
                _roadDx = Math.Abs(_roadEndX - _roadX);
                _roadDz = Math.Abs(_roadEndZ - _roadZ);
                _roadStepX = _roadX < _roadEndX ? 1 : -1;
                _roadStepZ = _roadZ < _roadEndZ ? 1 : -1;
                _roadError = _roadDx - _roadDz;
                _roadMostlyHorizontal = _roadDx > _roadDz;
                // A new route starts its grade afresh, while the second leg keeps the height left
                // by the first.
                if (!continuationLeg)
                {
                    _roadHasPreviousY = false;
                    _roadPreviousY = 0;
                }
                _roadSegmentActive = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Also resets the village path row and the cached approach height, since both belong to
        /// the same build session.
        /// </summary>
        private void ResetRoadBuildCursor()
        {
            _roadPlanIndex = 0;
            _villagePathStep = 0;
            _approachTerrainY = null;
            _roadSegmentPart = 0;
            _roadSegmentActive = false;
            _roadX = 0;
            _roadZ = 0;
            _roadEndX = 0;
            _roadEndZ = 0;
            _roadDx = 0;
            _roadDz = 0;
            _roadStepX = 0;
            _roadStepZ = 0;
            _roadError = 0;
            _roadMostlyHorizontal = false;
            _roadHasPreviousY = false;
            _roadPreviousY = 0;
            _roadSurfaceHeights = null;
            _roadCenterlineCells = null;
        }

        /// <summary>
        /// Computes one road centre height and paints a five-wide strip across the road. The height
        /// starts at the terrain base, or a deck just above water for wet cells. It is then
        /// overridden in the village approach corridor and held within one block per cell of the
        /// destination's floor. Finally it is limited to one block of change from the previous
        /// cell. Side cells inside structure or POI rectangles are skipped, and each side column
        /// keeps the first height it was given.
        /// </summary>
        private void PaintTerrainFollowingRoadCell(
            int x, int z, int fallbackFloorY, bool mostlyHorizontal)
        {
            // A road cell at or near water becomes a bridge deck just above the water level.
            int routeSurfaceY = GetSurfaceBaseY(x, z, fallbackFloorY);
            // The base counts as wet when it is at most 1.5 blocks above the water level, and the
            // deck then sits one block above the rounded-up water level.
            bool routeTouchesWater = routeSurfaceY <= _environment.waterLevel + 1.5f;
            int floorHere = routeTouchesWater
                ? Mathf.CeilToInt(_environment.waterLevel) + 1
                : routeSurfaceY;

            // Inside the village approach the road follows the gate path's grade.
            if (Mathf.Abs(x - MoonfallX) <= 2 && z >= MoonfallZ - 18 && z <= MoonfallZ + 2)
                floorHere = GetVillageApproachY(z, fallbackFloorY);

            // Near the destination structure the grade is limited to one block per remaining cell.
            if (TryGetRouteDestinationGrade(x, z, fallbackFloorY, out int destinationY, out int remainingCells))
                floorHere = Mathf.Clamp(
                    floorHere, destinationY - remainingCells, destinationY + remainingCells);

            _roadSurfaceHeights ??= new Dictionary<Vector2Int, int>();
            _roadCenterlineCells ??= new HashSet<Vector2Int>();
            var cell = new Vector2Int(x, z);
            if (!_roadSurfaceHeights.TryGetValue(cell, out int committedSurfaceY) ||
                !_roadCenterlineCells.Contains(cell))
            {
                // With a previous height of 30 and a wanted height of 33, the cell is committed at
                // 31. A centre cell already committed, such as a via painted twice, skips this and
                // keeps its height.
                committedSurfaceY = _roadHasPreviousY
                    ? Mathf.Clamp(floorHere, _roadPreviousY - 1, _roadPreviousY + 1)
                    : floorHere;
                // The deck never sinks below the water line even when the grade limit would pull
                // it lower.
                if (routeTouchesWater)
                    committedSurfaceY = Mathf.Max(
                        committedSurfaceY, Mathf.CeilToInt(_environment.waterLevel) + 1);
                _roadSurfaceHeights[cell] = committedSurfaceY;
            }
            // A centerline cell shared by two routes keeps its first committed surface.
            _roadCenterlineCells.Add(cell);
            _roadPreviousY = committedSurfaceY;
            _roadHasPreviousY = true;
            for (int side = -2; side <= 2; side++)
            {
                // The strip is laid across the road: along Z when the leg runs mostly along X,
                // along X otherwise.
                int sideX = mostlyHorizontal ? x : x + side;
                int sideZ = mostlyHorizontal ? z + side : z;

                // Never overwrite a planned structure or POI.
                bool insideOwnedPoi = false;
                for (int i = 0; i < _generationPlan.Count; i++)
                {
                    var entry = _generationPlan[i];
                    if (entry.IsRoute || !entry.Contains(sideX, sideZ)) continue;
                    insideOwnedPoi = true;
                    break;
                }
                if (insideOwnedPoi) continue;

                var sideCell = new Vector2Int(sideX, sideZ);
                // An edge cell already painted by another road keeps its earlier height, so
                // crossing roads do not stack two different surfaces.
                if (!_roadSurfaceHeights.TryGetValue(sideCell, out int sideSurfaceY))
                {
                    sideSurfaceY = committedSurfaceY;
                    _roadSurfaceHeights.Add(sideCell, sideSurfaceY);
                }

                var sideMaterial = routeTouchesWater ? bambooPlank :
                    (Math.Abs(side) == 2 ? mossyEarth : shrineStone);
                if (routeTouchesWater)
                {
                    SetVoxel(sideX, sideSurfaceY, sideZ, bambooPlank);
                    ClearBox(sideX, sideSurfaceY + 1, sideZ, sideX, sideSurfaceY + 3, sideZ);
                    // Addition binds tighter than &, so the outer edges get a timber support
                    // wherever (x + z) is a multiple of 4.
                    if (Math.Abs(side) == 2 && (x + z & 3) == 0)
                        BuildBridgeSupport(sideX, sideZ, sideSurfaceY, fallbackFloorY);
                    continue;
                }
                BuildSupportedPathCell(sideX, sideZ, sideSurfaceY, sideMaterial, fallbackFloorY);
            }
        }

        /// <summary>
        /// Sets one path column to height y. Stone fills from the lower of the terrain base and y
        /// up to y, and the top block is replaced by the surface material. Everything from y + 1 up
        /// to the higher of y + 3 and the terrain base is cleared, so a path below the terrain cuts
        /// through it. With a base of 35 and y of 32, it clears 33 to 35; with a base of 28, stone
        /// fills 28 to 32.
        /// </summary>
        private void BuildSupportedPathCell(
            int x, int z, int y, VoxelDefinition surface, int fallbackFloorY)
        {
            int surfaceY = GetSurfaceBaseY(x, z, fallbackFloorY);
            FillBox(x, Mathf.Min(surfaceY, y), z, x, y, z, shrineStone);
            SetVoxel(x, y, z, surface);
            ClearBox(x, y + 1, z, x, Mathf.Max(y + 3, surfaceY), z);
        }

        /// <summary>
        /// Interpolates linearly from the terrain base at the gate row, MoonfallZ - 18, to the
        /// village floor at MoonfallZ + 2, clamping outside that span. With the gate base at 36 and
        /// floor 42, the row ten blocks past the gate gets 39.
        /// </summary>
        private int GetVillageApproachY(int z, int floorY)
        {
            int gateZ = MoonfallZ - 18;
            _approachTerrainY ??= GetSurfaceBaseY(MoonfallX, gateZ, floorY);
            int terrainY = _approachTerrainY.Value;
            float t = Mathf.InverseLerp(gateZ, MoonfallZ + 2, z);
            return Mathf.RoundToInt(Mathf.Lerp(terrainY, floorY, t));
        }

        /// <summary>
        /// Returns the destination floor of the current route and the distance of the cell
        /// from the destination structure.
        /// </summary>
        private bool TryGetRouteDestinationGrade(
            int x, int z, int fallbackFloorY, out int floorY, out int remainingCells)
        {
            floorY = 0;
            remainingCells = 0;
            if (_roadPlanIndex < 0 || _roadPlanIndex >= _generationPlan.Count)
                return false;

            var route = _generationPlan[_roadPlanIndex];
            if (!route.IsRoute) return false;

            ContentKey destinationKey;
            int anchorX, anchorZ;
            if (route.StableKey == PineRidgeRouteKind)
            {
                destinationKey = PineRidgeOutpostPlanKind; anchorX = PineRidgeX; anchorZ = PineRidgeZ;
            }
            else if (route.StableKey == RiverbendRouteKind)
            {
                destinationKey = RiverbendPortPlanKind; anchorX = RiverbendX; anchorZ = RiverbendZ;
            }
            else if (route.StableKey == WhisperingRuinsRouteKind)
            {
                destinationKey = WhisperingRuinsEntrancePlanKind;
                anchorX = WhisperingRuinsX; anchorZ = WhisperingRuinsZ;
            }
            else
            {
                return false;
            }
            var destination = default(IsekaiGenerationPlanEntry);
            bool found = false;
            for (int i = 0; i < _generationPlan.Count; i++)
            {
                var entry = _generationPlan[i];
                if (entry.IsRoute || entry.StableKey != destinationKey) continue;
                destination = entry;
                found = true;
                break;
            }
            if (!found) return false;

            int dx = x < destination.MinX ? destination.MinX - x :
                     x > destination.MaxX ? x - destination.MaxX : 0;
            int dz = z < destination.MinZ ? destination.MinZ - z :
                     z > destination.MaxZ ? z - destination.MaxZ : 0;
            remainingCells = Math.Max(dx, dz);

            floorY = GetSurfaceBaseY(anchorX, anchorZ, fallbackFloorY);
            return true;
        }

        /// <summary>
        /// Fills timber from the terrain base at the column up to the block below the deck.
        /// </summary>
        private void BuildBridgeSupport(int x, int z, int deckY, int fallbackFloorY)
        {
            int columnBottom = GetSurfaceBaseY(x, z, fallbackFloorY);
            for (int y = columnBottom; y < deckY; y++)
                SetVoxel(x, y, z, shrineTimber);
        }

        /// <summary>
        /// Builds the first planned POI on the terrain base at its anchor. Any template other than
        /// shrine or camp is built as a watchtower.
        /// </summary>
        private void BuildScatteredPoi(int fallbackFloorY)
        {
            if (_poiPlan.Count == 0) return;
            var poi = _poiPlan[0];
            int floorY = GetSurfaceBaseY(poi.Anchor.x, poi.Anchor.y, fallbackFloorY);
            if (poi.TemplateKey == RoadsideShrinePoiKind)
            {
                BuildRoadsideShrine(poi.Anchor.x, poi.Anchor.y, floorY, poi.Rotation);
            }
            else if (poi.TemplateKey == WayfarerCampPoiKind)
            {
                BuildWayfarerCamp(poi.Anchor.x, poi.Anchor.y, floorY, poi.Rotation);
            }
            else
            {
                BuildFrontierWatchtower(poi.Anchor.x, poi.Anchor.y, floorY, poi.Rotation);
            }
        }

        /// <summary>
        /// Even rotations set the torii pillars 3 blocks out along X with the tile beam along X;
        /// odd rotations turn both to Z. The beam sits at the pillars' top level.
        /// </summary>
        private void BuildRoadsideShrine(int cx, int cz, int floorY, int rotation)
        {
            ClearBox(cx - 5, floorY + 1, cz - 5, cx + 5, floorY + 8, cz + 5);
            FillBox(cx - 4, floorY - 1, cz - 4, cx + 4, floorY, cz + 4, shrineStone);
            SetVoxel(cx, floorY + 1, cz, spiritStone);
            SetVoxel(cx, floorY + 2, cz, shrineTimber);

            // Red pillars of a small torii.
            int dx = rotation % 2 == 0 ? 3 : 0;
            int dz = rotation % 2 == 0 ? 0 : 3;
            for (int h = 1; h <= 5; h++)
            {
                SetVoxel(cx - dx, floorY + h, cz - dz, vermilionLacquer);
                SetVoxel(cx + dx, floorY + h, cz + dz, vermilionLacquer);
            }
            if (dx != 0)
            {
                FillBox(cx - 4, floorY + 5, cz, cx + 4, floorY + 5, cz, roofTile);
            }
            else
            {
                FillBox(cx, floorY + 5, cz - 4, cx, floorY + 5, cz + 4, roofTile);
            }
        }

        /// <summary>
        /// Even rotations place the two timber posts 1 block out in X and 3 in Z, and odd rotations
        /// swap those distances; the tile canopy tops the three-block posts.
        /// </summary>
        private void BuildWayfarerCamp(int cx, int cz, int floorY, int rotation)
        {
            ClearBox(cx - 6, floorY + 1, cz - 6, cx + 6, floorY + 6, cz + 6);
            FillBox(cx - 5, floorY, cz - 5, cx + 5, floorY, cz + 5, mossyEarth);
            int dx = rotation % 2 == 0 ? 1 : 3;
            int dz = rotation % 2 == 0 ? 3 : 1;
            for (int h = 1; h <= 3; h++)
            {
                SetVoxel(cx - dx, floorY + h, cz - dz, shrineTimber);
                SetVoxel(cx + dx, floorY + h, cz + dz, shrineTimber);
            }
            FillBox(cx - 2, floorY + 3, cz - 2, cx + 2, floorY + 3, cz + 2, roofTile);
            SetVoxel(cx, floorY + 1, cz, vermilionLacquer);
            SetVoxel(cx + 3, floorY + 1, cz - 2, bambooPlank);
            SetVoxel(cx + 3, floorY + 2, cz - 2, spiritStone);
        }

        /// <summary>
        /// Rotation picks the lamp cell on the platform: 0 to +Z, 1 to +X, 2 to -Z, 3 to -X.
        /// </summary>
        private void BuildFrontierWatchtower(int cx, int cz, int floorY, int rotation)
        {
            ClearBox(cx - 4, floorY + 1, cz - 4, cx + 4, floorY + 11, cz + 4);
            FillBox(cx - 3, floorY - 1, cz - 3, cx + 3, floorY, cz + 3, shrineStone);

            // Four-post watchtower with open top platform.
            for (int h = 1; h <= 8; h++)
            {
                SetVoxel(cx - 2, floorY + h, cz - 2, shrineTimber);
                SetVoxel(cx + 2, floorY + h, cz - 2, shrineTimber);
                SetVoxel(cx - 2, floorY + h, cz + 2, shrineTimber);
                SetVoxel(cx + 2, floorY + h, cz + 2, shrineTimber);
            }
            FillBox(cx - 3, floorY + 7, cz - 3, cx + 3, floorY + 7, cz + 3, bambooPlank);
            FillBox(cx - 3, floorY + 9, cz - 3, cx + 3, floorY + 9, cz + 3, roofTile);

            // Small signal lamp.
            int lampX = rotation switch { 1 => cx + 1, 3 => cx - 1, _ => cx };
            int lampZ = rotation switch { 0 => cz + 1, 2 => cz - 1, _ => cz };
            SetVoxel(lampX, floorY + 8, lampZ, spiritStone);
        }

        private bool HasRequiredPalette()
        {
            return mossyEarth != null && bambooPlank != null && shrineStone != null &&
                   shrineTimber != null && vermilionLacquer != null && roofTile != null &&
                   paperWall != null && spiritStone != null && spiritHerb != null && spiritOre != null;
        }

        private void BuildStonePath(int floorY)
        {
            for (int i = 0; i < 41; i++) BuildStonePathRow(i, floorY);
        }

        /// <summary>
        /// Builds the 41 path rows, checking the budget after each row except the last, so every
        /// call builds at least one row and a finished path never pauses.
        /// </summary>
        private bool BuildStonePathSlice(int floorY, long endTime)
        {
            while (_villagePathStep < 41)
            {
                BuildStonePathRow(_villagePathStep++, floorY);
                if (_villagePathStep < 41 &&
                    ShouldYieldGenerationWork(endTime))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Rows 0 to 20 run the five-wide approach from MoonfallZ - 18 to MoonfallZ + 2, graded,
        /// with moss on the outer edges. Rows 21 to 23 lay an eleven-wide flat stone band at
        /// MoonfallZ + 2 to + 4 on the village floor. Rows 24 to 40 lay a three-wide east-west
        /// stone path from MoonfallX - 8 to + 8 across MoonfallZ - 1 to + 1, each cell graded by
        /// its Z.
        /// </summary>
        private void BuildStonePathRow(int step, int floorY)
        {
            if (step < 21)
            {
                // Southern approach up to the village floor.
                int z = MoonfallZ - 18 + step;
                int pathY = GetVillageApproachY(z, floorY);
                for (int x = MoonfallX - 2; x <= MoonfallX + 2; x++)
                    BuildSupportedPathCell(
                        x, z, pathY, Mathf.Abs(x - MoonfallX) == 2 ? mossyEarth : shrineStone, floorY);
                return;
            }
            if (step < 24)
            {
                int z = MoonfallZ + 2 + step - 21;
                for (int x = MoonfallX - 5; x <= MoonfallX + 5; x++)
                    BuildSupportedPathCell(x, z, floorY, shrineStone, floorY);
                return;
            }
            int centerX = MoonfallX - 8 + step - 24;
            for (int z = MoonfallZ - 1; z <= MoonfallZ + 1; z++)
                BuildSupportedPathCell(centerX, z, GetVillageApproachY(z, floorY), shrineStone, floorY);
        }

        /// <summary>
        /// Builds the gate on the approach row six blocks north of the path start, taking that
        /// row's graded height as its floor. Two 3 by 3 stone footings carry lacquer pillars 6
        /// high, with beams 11 and 9 blocks wide on top, tiles at the beam ends and a cleared
        /// passage.
        /// </summary>
        private void BuildVillageGate(int floorY)
        {
            int gateZ = MoonfallZ - 12;
            floorY = GetVillageApproachY(gateZ, floorY);
            for (int side = -1; side <= 1; side += 2)
            {
                int centerX = MoonfallX + side * 3;
                for (int x = centerX - 1; x <= centerX + 1; x++)
                    for (int z = gateZ - 1; z <= gateZ + 1; z++)
                        BuildSupportedPathCell(x, z, floorY, shrineStone, floorY);
            }
            ClearBox(MoonfallX - 5, floorY + 1, gateZ - 1,
                MoonfallX + 5, floorY + 8, gateZ + 1);
            for (int height = 1; height <= 6; height++)
            {
                SetVoxel(MoonfallX - 3, floorY + height, gateZ, vermilionLacquer);
                SetVoxel(MoonfallX + 3, floorY + height, gateZ, vermilionLacquer);
            }
            FillBox(MoonfallX - 5, floorY + 6, gateZ, MoonfallX + 5, floorY + 6, gateZ, vermilionLacquer);
            FillBox(MoonfallX - 4, floorY + 7, gateZ, MoonfallX + 4, floorY + 7, gateZ, vermilionLacquer);
            SetVoxel(MoonfallX - 5, floorY + 7, gateZ, roofTile);
            SetVoxel(MoonfallX + 5, floorY + 7, gateZ, roofTile);
        }

        /// <summary>
        /// Clears a small space and places the three commission supplies at X offsets -5, -4 and
        /// -3, the offsets TryGetCommissionSupplyPosition reports.
        /// </summary>
        private void BuildCommissionSupplyRack(int floorY)
        {
            int rackZ = MoonfallZ + 3;
            ClearBox(MoonfallX - 5, floorY + 1, rackZ - 1, MoonfallX - 3, floorY + 3, rackZ);
            PlaceCommissionSupply(CommissionSupplyCenter(-5, floorY), bambooPlank);
            PlaceCommissionSupply(CommissionSupplyCenter(-4, floorY), paperWall);
            PlaceCommissionSupply(CommissionSupplyCenter(-3, floorY), spiritStone);
        }

        /// <summary>
        /// Floors the supply centre to a block and places a lacquer stand under it: a centre Y of
        /// 32.5 puts the supply at 32 and the stand at 31.
        /// </summary>
        private void PlaceCommissionSupply(Vector3 center, VoxelDefinition supply)
        {
            int x = Mathf.FloorToInt(center.x);
            int y = Mathf.FloorToInt(center.y);
            int z = Mathf.FloorToInt(center.z);
            SetVoxel(x, y - 1, z, vermilionLacquer);
            SetVoxel(x, y, z, supply);
        }

        /// <summary>
        /// Stages the guild hall: a stone base with a plank floor, paper walls on timber posts four
        /// levels high, a three-tier stepped tile roof, and a porch with posts, lamps and a stone
        /// step. The front wall leaves a three-wide, three-high doorway at the centre.
        /// </summary>
        private void BuildGuildHall(int floorY)
        {
            int minX = MoonfallX - 6;
            int maxX = MoonfallX + 6;
            int frontZ = MoonfallZ + 5;
            int backZ = MoonfallZ + 15;

            ClearBox(minX - 1, floorY + 1, frontZ - 1, maxX + 1, floorY + 10, backZ + 1);
            FillBox(minX, floorY - 2, frontZ, maxX, floorY, backZ, shrineStone);
            FillBox(minX, floorY + 1, frontZ, maxX, floorY + 1, backZ, bambooPlank);

            for (int y = floorY + 2; y <= floorY + 5; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    var material = IsPost(x, minX, maxX) ? shrineTimber : paperWall;
                    // The front wall skips the three centre columns below the top wall level,
                    // which forms the doorway.
                    if (x < MoonfallX - 1 ||
                        x > MoonfallX + 1 || y > floorY + 4)
                        SetVoxel(x, y, frontZ, material);
                    SetVoxel(x, y, backZ, material);
                }
                for (int z = frontZ + 1; z < backZ; z++)
                {
                    var material = IsPost(z, frontZ, backZ) ? shrineTimber : paperWall;
                    SetVoxel(minX, y, z, material);
                    SetVoxel(maxX, y, z, material);
                }
            }

            for (int eave = 0; eave < 3; eave++)
            {
                int y = floorY + 6 + eave;
                FillBox(minX - 1 + eave, y, frontZ - 1 + eave, maxX + 1 - eave,
                    y, backZ + 1 - eave, roofTile);
            }
            FillBox(minX, floorY + 5, frontZ,
                maxX, floorY + 5, frontZ, shrineTimber);
            FillBox(minX, floorY + 5, backZ,
                maxX, floorY + 5, backZ, shrineTimber);
            for (int side = -1; side <= 1; side += 2)
            {
                int post = MoonfallX + side * 4;
                FillBox(post, floorY + 1, frontZ - 1, post, floorY + 5, frontZ - 1, shrineTimber);
                SetVoxel(post, floorY + 4, frontZ - 2, spiritStone);
                SetVoxel(MoonfallX + side * 7, floorY + 7, frontZ - 1, roofTile);
                SetVoxel(MoonfallX + side * 7, floorY + 7, backZ + 1, roofTile);
            }
            FillBox(MoonfallX - 4, floorY + 6, frontZ - 1, MoonfallX + 4, floorY + 6, frontZ, roofTile);
            FillBox(MoonfallX - 1, floorY + 1, frontZ - 1,
                MoonfallX + 1, floorY + 1, frontZ - 1, shrineStone);
            FillBox(MoonfallX - 3, floorY + 2, backZ - 2, MoonfallX + 3, floorY + 3, backZ - 1, shrineTimber);
            SetVoxel(MoonfallX, floorY + 4, backZ - 1, spiritStone);
            SetVoxel(MoonfallX - 4, floorY + 3, backZ - 1, bambooPlank);
            SetVoxel(MoonfallX - 4, floorY + 4, backZ - 1, paperWall);
            SetVoxel(MoonfallX - 2, floorY + 2, frontZ - 1, vermilionLacquer);
            SetVoxel(MoonfallX + 2, floorY + 2, frontZ - 1, vermilionLacquer);
        }

        /// <summary>
        /// Stages a 9 by 9 house: stone base, plank floor, walls three levels high with timber
        /// corners, and a three-tier roof. A doorway three wide and two high opens on the west wall
        /// when doorFacesWest is set and on the east wall otherwise.
        /// </summary>
        private void BuildHouse(int centerX, int centerZ, int floorY, bool doorFacesWest)
        {
            int minX = centerX - 4, maxX = centerX + 4, minZ = centerZ - 4, maxZ = centerZ + 4;
            ClearBox(minX - 1, floorY + 1, minZ - 1, maxX + 1, floorY + 8, maxZ + 1);
            FillBox(minX, floorY - 2, minZ, maxX, floorY, maxZ, shrineStone);
            FillBox(minX, floorY + 1, minZ, maxX, floorY + 1, maxZ, bambooPlank);

            for (int y = floorY + 2; y <= floorY + 4; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    SetVoxel(x, y, minZ, x == minX || x == maxX ? shrineTimber : paperWall);
                    SetVoxel(x, y, maxZ, x == minX || x == maxX ? shrineTimber : paperWall);
                }

                for (int z = minZ + 1; z < maxZ; z++)
                {
                    bool doorWall = doorFacesWest && z >= centerZ - 1 && z <= centerZ + 1 && y <= floorY + 3;
                    bool eastDoorWall = !doorFacesWest && z >= centerZ - 1 && z <= centerZ + 1 && y <= floorY + 3;
                    if (!doorWall) SetVoxel(minX, y, z, z == minZ || z == maxZ ? shrineTimber : paperWall);
                    if (!eastDoorWall) SetVoxel(maxX, y, z, z == minZ || z == maxZ ? shrineTimber : paperWall);
                }
            }

            FillBox(minX, floorY + 2, minZ, maxX, floorY + 2, minZ, shrineTimber);
            FillBox(minX, floorY + 2, maxZ, maxX, floorY + 2, maxZ, shrineTimber);
            SetVoxel(centerX, floorY + 3, minZ, spiritStone);
            for (int side = -1; side <= 1; side += 2)
            {
                SetVoxel(centerX + side * 5, floorY + 6, minZ - 1, roofTile);
                SetVoxel(centerX + side * 5, floorY + 6, maxZ + 1, roofTile);
            }
            for (int eave = 0; eave < 3; eave++)
                FillBox(minX - 1 + eave, floorY + 5 + eave, minZ - 1 + eave,
                    maxX + 1 - eave, floorY + 5 + eave, maxZ + 1 - eave, roofTile);
        }

        /// <summary>
        /// A house with its door on the west, plus a stone forge block, a stone column rising to
        /// the roof in one corner and a small bench.
        /// </summary>
        private void BuildBlacksmith(int centerX, int centerZ, int floorY)
        {
            BuildHouse(centerX, centerZ, floorY, doorFacesWest: true);
            FillBox(centerX + 1, floorY + 2, centerZ + 1, centerX + 3, floorY + 3, centerZ + 3, shrineStone);
            SetVoxel(centerX + 2, floorY + 3, centerZ + 2, vermilionLacquer);
            SetVoxel(centerX + 2, floorY + 4, centerZ + 2, spiritStone);
            for (int y = floorY + 4; y <= floorY + 8; y++) SetVoxel(centerX + 3, y, centerZ + 3, shrineStone);
            FillBox(centerX - 2, floorY + 2, centerZ + 1, centerX - 1, floorY + 2, centerZ + 2, shrineStone);
            SetVoxel(centerX - 2, floorY + 3, centerZ + 1, shrineTimber);
        }

        /// <summary>
        /// Lays a 6 by 6 moss plot ringed by a one-high plank border.
        /// </summary>
        private void BuildFarmland(int floorY)
        {
            int minX = MoonfallX - 21, maxX = MoonfallX - 16;
            int minZ = MoonfallZ + 4, maxZ = MoonfallZ + 9;
            ClearBox(minX, floorY + 1, minZ, maxX, floorY + 3, maxZ);
            FillBox(minX, floorY, minZ, maxX, floorY, maxZ, mossyEarth);
            for (int x = minX; x <= maxX; x++) { SetVoxel(x, floorY + 1, minZ, bambooPlank); SetVoxel(x, floorY + 1, maxZ, bambooPlank); }
            for (int z = minZ + 1; z < maxZ; z++) { SetVoxel(minX, floorY + 1, z, bambooPlank); SetVoxel(maxX, floorY + 1, z, bambooPlank); }
        }

        private void BuildMarketStall(int floorY)
        {
            int cx = MoonfallX + 7, cz = MoonfallZ - 8;
            ClearBox(cx - 2, floorY + 1, cz - 2, cx + 2, floorY + 5, cz + 2);
            FillBox(cx - 1, floorY + 1, cz - 1, cx + 1, floorY + 1, cz + 1, bambooPlank);
            SetVoxel(cx - 1, floorY + 2, cz - 1, vermilionLacquer);
            SetVoxel(cx + 1, floorY + 2, cz - 1, vermilionLacquer);
            SetVoxel(cx - 1, floorY + 2, cz + 1, vermilionLacquer);
            SetVoxel(cx + 1, floorY + 2, cz + 1, vermilionLacquer);
            FillBox(cx - 2, floorY + 3, cz - 2, cx + 2, floorY + 3, cz + 2, roofTile);
        }

        private void BuildDeliveryDepot(int floorY)
        {
            int cx = MoonfallX - 3, cz = MoonfallZ + 11;
            ClearBox(cx - 1, floorY + 1, cz - 1, cx + 1, floorY + 3, cz + 1);
            SetVoxel(cx, floorY + 1, cz, shrineTimber);
            SetVoxel(cx, floorY + 2, cz, spiritStone);
        }

        /// <summary>
        /// First block above the terrain surface, floor of the surface plus one; a surface at 41.7
        /// gives 42. The fallback is used only when no surface is found.
        /// </summary>
        private int GetSurfaceBaseY(int x, int z, int fallbackFloorY)
        {
            int floorY = fallbackFloorY;
            int scanHeight = Mathf.CeilToInt(_terrain.maxHeight - _terrain.minHeight) + 8;
            if (_terrain.TryGetSurfaceYNear(x, _terrain.maxHeight, z, scanHeight, out double sampledSurface))
                floorY = FastMath.FloorToInt(sampledSurface) + 1;
            return floorY;
        }

        private void PlaceTreeAtSurface(int x, int z, VoxelDefinition tree, int fallbackFloorY)
        {
            int floorY = GetSurfaceBaseY(x, z, fallbackFloorY);
            SetVoxel(x, floorY, z, tree, overwriteTerrain: false);
        }

        /// <summary>
        /// The node is staged without overwriting terrain, and the position returned is the centre
        /// of its block.
        /// </summary>
        private Vector3 PlaceGatheringNodeAtSurface(
            int x, int z, VoxelDefinition node, int fallbackFloorY)
        {
            int floorY = GetSurfaceBaseY(x, z, fallbackFloorY);
            SetVoxel(x, floorY, z, node, overwriteTerrain: false);
            return new Vector3(x + 0.5f, floorY + 0.5f, z + 0.5f);
        }

        /// <summary>
        /// Ends and every fourth value from the minimum are posts: between 0 and 10 that gives 0,
        /// 4, 8 and 10.
        /// </summary>
        private static bool IsPost(int value, int minimum, int maximum)
        {
            return value == minimum || value == maximum || (value - minimum) % 4 == 0;
        }

        /// <summary>
        /// Staged in Y, then Z, then X order, which is the order they publish in.
        /// </summary>
        private void ClearBox(int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
        {
            for (int y = minY; y <= maxY; y++)
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++) ClearVoxel(x, y, z);
        }

        private void FillBox(int minX, int minY, int minZ, int maxX, int maxY, int maxZ, VoxelDefinition definition)
        {
            for (int y = minY; y <= maxY; y++)
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++) SetVoxel(x, y, z, definition);
        }

        /// <summary>
        /// Both bits together mark a clearing write; PublishDeferredWrite and AddDetail test for
        /// both at once.
        /// </summary>
        private const DeferredVoxelWriteFlags ClearFlags =
            DeferredVoxelWriteFlags.ClearsVoxel |
            DeferredVoxelWriteFlags.ClearsTrees;

        /// <summary>
        /// A non-null definition is passed because Enqueue drops writes with a null definition; the
        /// ClearsVoxel flag marks the write as a clear.
        /// </summary>
        private void ClearVoxel(int worldX, int worldY, int worldZ)
        {
            Enqueue(worldX, worldY, worldZ, shrineStone,
                ClearFlags | DeferredVoxelWriteFlags.WithCollider | DeferredVoxelWriteFlags.CanReplaceTree);
        }

        private void SetVoxel(int worldX, int worldY, int worldZ, VoxelDefinition definition, bool overwriteTerrain = true)
        {
            var flags = DeferredVoxelWriteFlags.WithCollider |
                        DeferredVoxelWriteFlags.CanReplaceTree |
                        DeferredVoxelWriteFlags.ClearsTrees;
            // Without overwrite, the write carries DoesNotOverwriteTerrain, which the herb
            // planner's projection also reads.
            if (!overwriteTerrain) flags |= DeferredVoxelWriteFlags.DoesNotOverwriteTerrain;
            Enqueue(worldX, worldY, worldZ, definition, flags);
        }

        /// <summary>
        /// Null definitions are dropped silently. While a batch is open the write is staged;
        /// otherwise it goes straight to the environment.
        /// </summary>
        private void Enqueue(int worldX, int worldY, int worldZ, VoxelDefinition definition, DeferredVoxelWriteFlags flags)
        {
            if (definition == null) return;
            if (_writeBatchOpen)
            {
                _stagedVoxelWrites.Add(new StagedVoxelWrite(worldX, worldY, worldZ, definition, flags));
                return;
            }
            PublishDeferredWrite(worldX, worldY, worldZ, definition, flags);
        }

        /// <summary>
        /// Refuses to open a batch after a fault, after cancellation or while one is already open.
        /// It then restores the staged capacity that was released after the last publication.
        /// </summary>
        private void BeginGenerationWriteBatch()
        {
            if (_publicationFaulted)
                throw new InvalidOperationException("Faulted publication cannot be retried in the current environment.");
            if (_generationCancelled)
                throw new InvalidOperationException("Cancelled generation requires Init before retry.");
            if (_writeBatchOpen)
                throw new InvalidOperationException("An Isekai generation write batch is already open.");

            _stagedVoxelWrites.Clear();
            if (_stagedVoxelWrites.Capacity < InitialStagedVoxelWriteCapacity)
                _stagedVoxelWrites.Capacity = InitialStagedVoxelWriteCapacity;
            _publicationCursor = 0;
            _writeBatchOpen = true;
        }
        private void CommitGenerationWriteBatch()
        {
            CommitGenerationWriteBatchWithPublisher(index =>
            {
                var write = _stagedVoxelWrites[index];
                PublishDeferredWrite(
                    write.WorldX, write.WorldY, write.WorldZ, write.Definition, write.Flags);
            });
        }

        private void CommitGenerationWriteBatchWithPublisher(Action<int> publish)
        {
            if (!_writeBatchOpen)
                throw new InvalidOperationException("No Isekai generation write batch is open.");

            _writeBatchOpen = false;
            try
            {
                for (int index = 0; index < _stagedVoxelWrites.Count; index++)
                    publish(index);
                foreach (var write in _stagedVoxelWrites)
                    RecordCommittedWrite(write);
            }
            catch
            {
                _publicationFaulted = true;
                _publicationFaultEnvironment = _environment;
                CancelPendingGeneration();
                throw;
            }
            finally
            {
                ResetStagedVoxelWrites(releaseExcessCapacity: true);
            }
        }

        /// <summary>
        /// Closes the batch without publishing and releases its memory.
        /// </summary>
        private void AbortGenerationWriteBatch()
        {
            _writeBatchOpen = false;
            ResetStagedVoxelWrites(releaseExcessCapacity: true);
            _publicationCursor = 0;
        }

        private void ResetStagedVoxelWrites(bool releaseExcessCapacity)
        {
            // Setting Capacity to 0 replaces the backing array with an empty one, so the large
            // array can be collected.
            _stagedVoxelWrites.Clear();
            // List<T>.Clear retains a very large array deliberately. After setup-sized work,
            // release that transient memory.
            if (releaseExcessCapacity && _stagedVoxelWrites.Capacity > 0)
                _stagedVoxelWrites.Capacity = 0;
        }

        /// <summary>
        /// Stops pending generation owned by this instance and discards its staged writes.
        /// Writes already submitted to the environment are not reverted.
        /// </summary>
        public void CancelPendingGeneration()
        {
            // Herb planning is disposed first so its selector enumerator is released. Clearing the
            // committed map stops AddDetail from replaying writes, and the cancelled flag keeps
            // DoWork and ExploreArea idle until Init.
            ResetHerbPlanning();
            _generationCancelled = true;
            _committedChunkWrites.Clear();
            _queued = false;
            _generationWorkStage = GenerationWorkStage.None;
            _generationBuildPhase = 0;
            _generationFloorY = 0;
            ResetRoadBuildCursor();
            AbortGenerationWriteBatch();
            _spiritHerbNodePositions = Array.Empty<Vector3>();
            _spiritOreNodePositions = Array.Empty<Vector3>();
            pendingDetailChunks.Clear();
        }

        /// <summary>
        /// Cancels the session and drops the environment and terrain, which also makes
        /// ConfigureGenerationProvenance legal again.
        /// </summary>
        private void OnDisable()
        {
            CancelPendingGeneration();
            _environment = null;
            _terrain = null;
        }

        /// <summary>
        /// Converts a world voxel into the owning chunk's centre and a local index and queues it as
        /// a deferred write with the definition's tint. For clearing writes, it also disables trees
        /// on the chunk when the environment returns one, provided the write has no collider flag
        /// or the chunk is unmodified. World (-1, 5, 17) goes to chunk (-1, 0, 1), centred at (-8,
        /// 8, 24), at index 1311.
        /// </summary>
        private void PublishDeferredWrite(
            int worldX,
            int worldY,
            int worldZ,
            VoxelDefinition definition,
            DeferredVoxelWriteFlags flags)
        {
            FastMath.FloorToInt(worldX / 16d,
                worldY / 16d,
                worldZ / 16d,
                out int chunkX, out int chunkY, out int chunkZ);
            int chunkWorldX = chunkX * 16;
            int chunkWorldY = chunkY * 16;
            int chunkWorldZ = chunkZ * 16;

            _scratchPosition.x = chunkWorldX + 8;
            _scratchPosition.y = chunkWorldY + 8;
            _scratchPosition.z = chunkWorldZ + 8;
            int localX = worldX - chunkWorldX;
            int localY = worldY - chunkWorldY;
            int localZ = worldZ - chunkWorldZ;
            int voxelIndex = localY * (16 * 16) +
                             localZ * 16 + localX;
            _environment.VoxelPlaceDeferred(
                _scratchPosition, voxelIndex, definition, definition.tintColor,
                null, flags, 0, 0);
            if ((flags & ClearFlags) == ClearFlags)
            {
                var chunk = _environment.GetChunk(_scratchPosition, false);
                if (chunk != null && ((flags & DeferredVoxelWriteFlags.WithCollider) == 0 ||
                                      !chunk.modified))
                {
                    chunk.allowTrees = false;
                }
            }
        }

        [NonSerialized]
        private IReadOnlyList<IReadOnlyList<Vector3Int>> _herbApproachPaths =
            Array.Empty<IReadOnlyList<Vector3Int>>();

        /// <summary>
        /// Unity's Min attribute keeps inspector values at 16 or more; ExploreArea compares against
        /// its square.
        /// </summary>
        [Min(16)]
        public int discoveryRadius = 192;

        /// <summary>
        /// One reservation per landmark site, filled only when provenance is configured.
        /// </summary>
        private readonly List<WorldGenerationReservation> _generationReservations =
            new List<WorldGenerationReservation>(4);
        /// <summary>
        /// Reservations for structure rectangles, routes and the POI, in plan order.
        /// </summary>
        private readonly List<WorldGenerationReservation> _structureReservations =
            new List<WorldGenerationReservation>(13);
        /// <summary>
        /// Rectangles, routes and the POI in the order BuildGenerationPlan added them. The road
        /// painter walks this order, and the structure rectangles must precede the routes.
        /// </summary>
        private readonly List<IsekaiGenerationPlanEntry> _generationPlan =
            new List<IsekaiGenerationPlanEntry>(13);
        private readonly List<IsekaiPoiPlanEntry> _poiPlan =
            new List<IsekaiPoiPlanEntry>(1);
        /// <summary>
        /// Every staged write in staging order; publication follows the same order, so a later
        /// write to the same voxel publishes after an earlier one.
        /// </summary>
        private readonly List<StagedVoxelWrite> _stagedVoxelWrites = new List<StagedVoxelWrite>(4096);
        /// <summary>
        /// Committed writes grouped by 16-block chunk index, holding what AddDetail replays when a
        /// chunk is detailed.
        /// </summary>
        private readonly Dictionary<Vector3Int, List<CommittedVoxelWrite>> _committedChunkWrites =
            new Dictionary<Vector3Int, List<CommittedVoxelWrite>>();
        private Vector3[] _spiritHerbNodePositions = Array.Empty<Vector3>();
        private Vector3[] _spiritOreNodePositions = Array.Empty<Vector3>();

        /// <summary>
        /// Resolved once per type. If the property is missing, the static initialiser throws, so
        /// the generator fails on first use instead of misreporting the pending count.
        /// </summary>
        private static readonly PropertyInfo NativePendingWrites =
            typeof(VoxelPlayEnvironment).GetProperty(
                "DeferredVoxelWritePendingCount",
                BindingFlags.Instance | BindingFlags.NonPublic) ??
            throw new MissingMemberException(
                typeof(VoxelPlayEnvironment).FullName, "DeferredVoxelWritePendingCount");

        /// <summary>
        /// Content keys parsed once. Reservation kinds name the four sites, plan kinds name
        /// structures, routes and POI templates, and all of them feed candidate ids and plan
        /// lookups.
        /// </summary>
        private static readonly ContentKey MoonfallReservationKind =
            ContentKey.Parse("isekai:settlement/moonfall");
        private static readonly ContentKey PineRidgeReservationKind =
            ContentKey.Parse("isekai:settlement/pine_ridge");
        private static readonly ContentKey RiverbendReservationKind =
            ContentKey.Parse("isekai:settlement/riverbend");
        private static readonly ContentKey WhisperingRuinsReservationKind =
            ContentKey.Parse("isekai:dungeon/whispering_ruins");
        private static readonly ContentKey MoonfallGuildPlanKind =
            ContentKey.Parse("isekai:structure/moonfall_guild");
        private static readonly ContentKey MoonfallHousePlanKind =
            ContentKey.Parse("isekai:structure/moonfall_house");
        private static readonly ContentKey MoonfallBlacksmithPlanKind =
            ContentKey.Parse("isekai:structure/moonfall_blacksmith");
        private static readonly ContentKey MoonfallFarmPlanKind =
            ContentKey.Parse("isekai:structure/moonfall_farm");
        private static readonly ContentKey MoonfallMarketPlanKind =
            ContentKey.Parse("isekai:structure/moonfall_market");
        private static readonly ContentKey PineRidgeOutpostPlanKind =
            ContentKey.Parse("isekai:structure/pine_ridge_outpost");
        private static readonly ContentKey RiverbendPortPlanKind =
            ContentKey.Parse("isekai:structure/riverbend_port");
        private static readonly ContentKey MoonfallJunctionRouteKind =
            ContentKey.Parse("isekai:route/moonfall_junction");
        private static readonly ContentKey PineRidgeRouteKind =
            ContentKey.Parse("isekai:route/junction_pine_ridge");
        private static readonly ContentKey RiverbendRouteKind =
            ContentKey.Parse("isekai:route/junction_riverbend");
        private static readonly ContentKey WhisperingRuinsRouteKind =
            ContentKey.Parse("isekai:route/junction_whispering_ruins");
        private static readonly ContentKey WhisperingRuinsEntrancePlanKind =
            ContentKey.Parse("isekai:structure/whispering_ruins_entrance");
        private static readonly ContentKey RoadsideShrinePoiKind =
            ContentKey.Parse("isekai:poi/roadside_shrine");
        private static readonly ContentKey WayfarerCampPoiKind =
            ContentKey.Parse("isekai:poi/wayfarer_camp");
        private static readonly ContentKey FrontierWatchtowerPoiKind =
            ContentKey.Parse("isekai:poi/frontier_watchtower");

        /// <summary>
        /// One staged write in world coordinates, held until publication.
        /// </summary>
        private readonly struct StagedVoxelWrite
        {
            public readonly VoxelDefinition Definition;
            public readonly int WorldX;
            public readonly int WorldY;
            public readonly int WorldZ;
            public readonly DeferredVoxelWriteFlags Flags;

            public StagedVoxelWrite(int worldX, int worldY, int worldZ, VoxelDefinition definition, DeferredVoxelWriteFlags flags)
            {
                WorldX = worldX;
                WorldY = worldY;
                WorldZ = worldZ;
                Definition = definition;
                Flags = flags;
            }
        }

        /// <summary>
        /// One committed write stored compactly: the local index fits in a ushort because it never
        /// exceeds 4095.
        /// </summary>
        private readonly struct CommittedVoxelWrite
        {
            public readonly VoxelDefinition Definition;
            public readonly DeferredVoxelWriteFlags Flags;
            public readonly ushort LocalVoxelIndex;

            public CommittedVoxelWrite(ushort localVoxelIndex, VoxelDefinition definition, DeferredVoxelWriteFlags flags)
            {
                LocalVoxelIndex = localVoxelIndex;
                Definition = definition;
                Flags = flags;
            }
        }

        /// <summary>
        /// Three route cells at a structure's edge: the last one outside, the entrance cell and the
        /// interior cell.
        /// </summary>
        private readonly struct RouteIngressCells
        {
            public RouteIngressCells(Vector2Int approach, Vector2Int entrance, Vector2Int interior)
            {
                Approach = approach;
                Entrance = entrance;
                Interior = interior;
            }

            public Vector2Int Approach { get; }
            public Vector2Int Entrance { get; }
            public Vector2Int Interior { get; }
        }

        /// <summary>
        /// Scored landmark site; SelectLandmarkCandidate compares candidates by Score and keeps the
        /// lowest.
        /// </summary>
        private readonly struct LandmarkCandidate
        {
            public LandmarkCandidate(int x, int z, float surfaceY, float slope, float waterDistance, float score)
            {
                X = x;
                Z = z;
                SurfaceY = surfaceY;
                Slope = slope;
                WaterDistance = waterDistance;
                Score = score;
            }

            public int X { get; }
            public int Z { get; }
            public float SurfaceY { get; }
            public float Slope { get; }
            public float WaterDistance { get; }
            public float Score { get; }
        }
    }

}
