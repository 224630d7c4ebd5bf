/*
 * Plans the ground work of the home village and keeps its crop fields sown. PlanVillageGrounds
 * turns the structure sites into road, clear and yard work, sorted into groups of 16 by 16
 * columns. It builds a road bed over a graph of lane, lamp and door columns by slope-limited
 * relaxation, then applies pins at doors and at the gate tower and fills pits. The surface it
 * plans against is the generator height, replaced by worked structure ground and kept above water.
 * SowVillageFieldCell writes soil and crop looks as batched ground writes, which
 * CommitVillageFieldWrites commits per chunk, and registers crops with the farming authority.
 * ResowVillageField releases the field cell of a harvested crop, and the planning counters are
 * exposed as read-only properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Makes sure one field cell at (x, y, z) holds the expected soil with a rice or moonberry
        /// crop above it that the farming authority knows about. It returns false only when a voxel
        /// commit or a farming step fails. A cell it cannot or need not work returns true without
        /// recording anything: unreadable or foreign soil, blocked space above, or unresolved
        /// content. On success the crop address above the soil is stored under the cell index in
        /// _villageFieldPlants.
        /// </summary>
        private bool SowVillageFieldCell(
            int cell,
            int x,
            int y,
            int z,
            VoxelValue soil,
            VoxelValue oldSoil,
            bool rice)
        {
            VoxelAddress address = StructureWorldAddress(x, y, z);
            VoxelValue read;
            if (!VoxelCallers.TryRead(address, out read))
            {
                // Unreadable soil counts as handled: true here means nothing failed, not that the
                // cell was sown.
                return true;
            }

            // The old soil is converted in place only when the legacy flag is set. The read is
            // then treated as the new soil, so sowing continues in the same call.
            if (read == oldSoil && _villageFieldLegacy)
            {
                BeginVillageGroundWrites();
                AddVillageGroundWrite(new VoxelWrite(address, soil));
                if (!CommitVillageFieldWrites())
                {
                    return false;
                }

                read = soil;
            }

            // Any other material leaves the cell alone, and so does old soil when the legacy flag
            // is off.
            if (read != soil)
            {
                return true;
            }

            VoxelAddress cropAddress = StructureWorldAddress(x, y + 1, z);
            bool cropPlaced = false;
            VoxelValue cropRead;
            // An existing crop look above is reused, and any other non-empty voxel blocks sowing.
            // When the cell above cannot be read, the native occupancy check stands in for the
            // read.
            if (VoxelCallers.TryRead(cropAddress, out cropRead))
            {
                cropPlaced = !cropRead.IsEmpty && IsCropLook(cropRead);
                if (!cropPlaced && !cropRead.IsEmpty)
                {
                    return true;
                }
            }
            else if (IsVillageNativeCellOccupied(x, y + 1, z))
            {
                return true;
            }

            ContentKey cropContent = rice
                ? BuiltInWorldPackIds.RiceCrop
                : BuiltInWorldPackIds.MoonberryCrop;
            ContentKey seedKey = rice
                ? BuiltInWorldPackIds.RiceSeedItem
                : BuiltInWorldPackIds.MoonberrySeedItem;
            ContentHandle seed = default;
            ContentKey mangeKey = default;
            ContentHandle mange = default;
            // All three lookups must succeed: the seed item, the crop's stage-2 look key, and that
            // look's handle. Stage 2 is the look written above the soil. If any lookup fails, the
            // cell is skipped quietly.
            if (!_content.TryResolve(seedKey, ref seed)
                || !IsekaiFarmContent.TryGetStageLook(cropContent, 2, out mangeKey)
                || !_content.TryResolve(mangeKey, ref mange))
            {
                return true;
            }

            if (!cropPlaced)
            {
                // No crop stands above the soil yet: put its stage look up once.
                ForgetCropAt(cropAddress);
                BeginVillageGroundWrites();
                AddVillageGroundWrite(new VoxelWrite(cropAddress, new VoxelValue(mange)));
                // A failed commit makes the method return false, though writes to other chunks in
                // the same batch may already be committed.
                if (!CommitVillageFieldWrites())
                {
                    return false;
                }
            }

            CropState existing;
            bool accounted = _farmingAuthority.TryGetCrop(cropAddress, out existing);
            // The authority is touched only when it has no crop at the address or holds one still
            // at the Seed stage. A crop already past Seed keeps its stage and is only recorded for
            // the field.
            if (!accounted || existing.Stage == CropStage.Seed)
            {
                // The same tick, CurrentAbilityTick cast to uint, goes to preparation, planting
                // and the growth change.
                uint tick = (uint)CurrentAbilityTick;
                if (!accounted)
                {
                    // The crop accepts its planting only on a prepared soil.
                    if (!_farmingAuthority.TryPrepareSoil(
                            _actor,
                            cropAddress,
                            tick,
                            default,
                            soil.Content).IsAccepted)
                    {
                        return false;
                    }
                }

                if (!_farmingAuthority.TryPlant(
                        _actor,
                        cropAddress,
                        seed,
                        tick,
                        default,
                        soil.Content).IsAccepted)
                {
                    // A refused planting removes the crop record at the address before failure is
                    // reported.
                    _farmingAuthority.TryRemoveCrop(cropAddress);
                    return false;
                }

                // During the opening, a freshly planted crop is pushed straight to FullyGrown.
                if (IsOpeningActive)
                {
                    _farmingAuthority.TrySetGrowthStage(cropAddress, CropStage.FullyGrown, tick);
                }
            }

            // Reused and new crops are recorded alike; ResowVillageField searches this map by
            // address.
            _villageFieldPlants[cell] = cropAddress;
            return true;
        }

        /// <summary>
        /// Commits the batched ground writes chunk by chunk through the ward-exempt path and
        /// advances the revision of each chunk that succeeded. A failing chunk does not stop the
        /// rest, so false can come back while other chunks are already written. With no pending
        /// chunks the result is true.
        /// </summary>
        private bool CommitVillageFieldWrites()
        {
            bool all = true;
            foreach (KeyValuePair<ChunkCoord, List<VoxelWrite>> pair in _villageGroundWrites)
            {
                if (VoxelCallers.CommitWardExempt(pair.Key, pair.Value).IsSuccess)
                {
                    _chunkRevisions.CommitAccepted(pair.Key);
                }
                else
                {
                    all = false;
                }
            }

            return all;
        }

        /// <summary>
        /// Removes the field cell whose planted crop sits at the harvested address from
        /// _villageFieldSettled, so that cell no longer counts as settled. Only the first matching
        /// cell is affected, and an unknown address changes nothing.
        /// </summary>
        private void ResowVillageField(VoxelAddress harvested)
        {
            foreach (KeyValuePair<int, VoxelAddress> pair in _villageFieldPlants)
            {
                if (pair.Value.Equals(harvested))
                {
                    _villageFieldSettled.Remove(pair.Key);
                    return;
                }
            }
        }

        /// <summary>Village ground groups still waiting to be worked.</summary>
        public int PendingVillageGroundGroups
        {
            // Counts the groups not yet Done. Before PlanVillageGrounds has run the list is null
            // and the count is 0. Groups created Done, because their ground may not be worked,
            // never count.
            get
            {
                if (_villageGroundGroups == null)
                {
                    return 0;
                }

                int n = 0;
                for (int i = 0; i < _villageGroundGroups.Count; i++)
                {
                    if (!_villageGroundGroups[i].Done)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        public int VillageLaneCells => _villageLaneCells;

        public int VillageClearedCells => _villageClearedCells;

        public int VillageCutCells => _villageCutCells;

        public int VillageFillCells => _villageFillCells;

        public int VillageTrailLength => _trailLength;

        /// <summary>
        /// Finds or creates the work group for a column, keyed by its 16-column tile plus the
        /// current stretch. Floor division keeps negative columns in the right tile: column (-1,
        /// 33) falls into tile (-1, 2), not (0, 2). New groups are both indexed and appended, so
        /// the list keeps creation order.
        /// </summary>
        private VillageGroundGroup VillageGroundGroupFor(Vector2Int column)
        {
            Vector3Int key = new Vector3Int(
                Mathf.FloorToInt(column.x / 16f),
                Mathf.FloorToInt(column.y / 16f),
                _villageGroundStretch);
            VillageGroundGroup group;
            if (!_villageGroundGroupIndex.TryGetValue(key, out group))
            {
                group = new VillageGroundGroup
                {
                    ChunkX = key.x,
                    ChunkZ = key.y,
                    Key = VillageGroundKey(key.x, key.y, key.z),
                };
                // A group whose ground may not be worked starts out done.
                group.Done = !MayWorkVillageGround(group.Key);
                _villageGroundGroupIndex[key] = group;
                _villageGroundGroups.Add(group);
            }

            return group;
        }

        /// <summary>
        /// Surface cell used for planning: the generator's top cell, replaced by a placed
        /// structure's worked ground where one exists, then raised to at least one above the water.
        /// With waterLevel 12.5, a top of 9 becomes 13. It fails only when the generator height
        /// itself is unusable, and cell is 0 then.
        /// </summary>
        private bool TryGetGeneratorSurfaceCell(int worldX, int worldZ, out int cell)
        {
            cell = 0;
            int top;
            if (!TryGetGeneratorTopCell(worldX, worldZ, out top))
            {
                return false;
            }

            // A worked build site beats the nominal hill.
            int workedTop;
            if (TryVillageWorkedGround(worldX, worldZ, out workedTop))
            {
                top = workedTop;
            }

            cell = Mathf.Max(top, Mathf.FloorToInt(environment.waterLevel) + 1);
            return true;
        }

        /// <summary>
        /// The top cell is the highest cell under the surface: a surface of 14.3 gives 14, and 14.0
        /// gives 13. The cell is written even when the result is false. Heights that are NaN,
        /// infinite or below 2 are rejected.
        /// </summary>
        private bool TryGetGeneratorTopCell(int worldX, int worldZ, out int cell)
        {
            float surface = GeneratorGroundHeight(worldX, worldZ);
            cell = TopCellUnderSurface(surface);
            return !float.IsNaN(surface) && !float.IsInfinity(surface) && surface >= 2f;
        }

        /// <summary>
        /// Looks up the worked top of a column across the ground-dimension placement jobs. Jobs
        /// without a worked map are ignored, as are jobs finished without settling. The first job
        /// in list order whose map holds the column wins, and top is 0 when none does.
        /// </summary>
        private bool TryVillageWorkedGround(int worldX, int worldZ, out int top)
        {
            top = 0;
            long cellKey = WorkedGroundKey(worldX, worldZ);
            for (int i = 0; i < _structurePlacementJobs.Count; i++)
            {
                StructurePlacementJob job = _structurePlacementJobs[i];
                if (job.WorkedGround == null || (job.Finished && !job.Settled))
                {
                    continue;
                }

                if (job.Nominal.Options.Dimension != BuiltInWorldPackIds.GroundDimension)
                {
                    continue;
                }

                if (job.WorkedGround.TryGetValue(cellKey, out top))
                {
                    return true;
                }
            }

            return false;
        }

        private static int TopCellUnderSurface(float surface)
        {
            // NaN or infinite heights map to cell 0.
            if (float.IsNaN(surface) || float.IsInfinity(surface))
            {
                return 0;
            }

            return Mathf.CeilToInt(surface) - 1;
        }

        /// <summary>
        /// Lowers values until no column stands more than one above a neighbour. Each value ends as
        /// the minimum, over all columns, of that column's value plus its step distance through the
        /// neighbour graph. A forward and a backward sweep spread changes both ways, and the outer
        /// loop repeats until a whole round changes nothing. Values only fall, so it ends. A line
        /// of 5, 0, 5 becomes 1, 0, 1.
        /// </summary>
        private static void RelaxRoadDown(int[] value, int[] neighbours)
        {
            int n = value.Length;
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int step = 0; step < n; step++)
                    {
                        int i = pass == 0 ? step : n - 1 - step;
                        int best = value[i];
                        for (int d = 0; d < 4; d++)
                        {
                            // Each column has four neighbour slots; -1 marks a missing neighbour,
                            // which is skipped.
                            int other = neighbours[i * 4 + d];
                            if (other >= 0 && value[other] + 1 < best)
                            {
                                best = value[other] + 1;
                            }
                        }

                        if (best < value[i])
                        {
                            value[i] = best;
                            changed = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of RelaxRoadDown: raises values until no column stands more than one below a
        /// neighbour. Each value ends as the maximum of every value minus its distance. A line of
        /// 0, 5, 0 becomes 4, 5, 4.
        /// </summary>
        private static void RelaxRoadUp(int[] value, int[] neighbours)
        {
            int n = value.Length;
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int step = 0; step < n; step++)
                    {
                        int i = pass == 0 ? step : n - 1 - step;
                        int best = value[i];
                        for (int d = 0; d < 4; d++)
                        {
                            int other = neighbours[i * 4 + d];
                            if (other >= 0 && value[other] - 1 > best)
                            {
                                best = value[other] - 1;
                            }
                        }

                        if (best > value[i])
                        {
                            value[i] = best;
                            changed = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First resets every planning field and resolves the voxels, then collects footprint and
        /// ring columns. Next it builds the road column graph and smooths a bed over it, applies
        /// door and gate pins, and fills pits. Last it queues road and clear cells in groups, plans
        /// yards, banks, earthworks and the trail, and logs a summary. If the lane voxel cannot be
        /// resolved, it warns and returns after the reset, so no groups exist.
        /// </summary>
        private void PlanVillageGrounds(IReadOnlyList<IsekaiStructureSite> sites)
        {
            _villageGroundGroups = new List<VillageGroundGroup>();
            _villageGroundGroupIndex = new Dictionary<Vector3Int, VillageGroundGroup>();
            _villageGroundStretch = 0;
            _villageRoadColumns = new HashSet<Vector2Int>();
            _villagePathColumns = new HashSet<Vector2Int>();
            _villageRoadBed = new Dictionary<Vector2Int, int>();
            _villageFootprint = new HashSet<Vector2Int>();
            _villageLaneCells = 0;
            _villageClearedCells = 0;
            _villageCutCells = 0;
            _villageFillCells = 0;
            _villageLamps = 0;
            _villageBedAtLand = 0;
            _villageBedOneUnder = 0;
            _villageBedDeepUnder = 0;
            _villageBedOver = 0;
            _trailActive = false;
            _trailLength = 0;
            _trailCells = null;
            ContentKey laneKey = IsekaiVillageBlueprints.LaneVoxelFor(_homeVillageStyle);
            ContentHandle laneVoxel = default;
            if (!_activePack.Content.TryResolve(laneKey, ref laneVoxel) || !laneVoxel.IsValid)
            {
                Debug.LogWarning("IXDEZA_VILLAGE_GROUNDS_SKIPPED reason=unresolved-lane-voxel key="
                                 + laneKey);
                return;
            }

            // Optional voxels fall back along a chain: trail falls back to lane, and path, turf
            // and rock fall back to trail. Soil always takes the trail voxel.
            _villageLaneVoxel = new VoxelValue(laneVoxel);
            ContentHandle trailVoxel = default;
            _villageTrailVoxel = _activePack.Content.TryResolve(VillageTrailVoxelKey, ref trailVoxel)
                                 && trailVoxel.IsValid
                    ? new VoxelValue(trailVoxel)
                    : _villageLaneVoxel;
            ContentHandle pathVoxel = default;
            _villagePathVoxel = _activePack.Content.TryResolve(
                                    IsekaiPathContent.DirtPathVoxel,
                                    ref pathVoxel)
                                && pathVoxel.IsValid
                    ? new VoxelValue(pathVoxel)
                    : _villageTrailVoxel;
            ContentHandle turfHandle = default;
            _villageTurfVoxel = _activePack.Content.TryResolve(StructureMoundTopVoxel, ref turfHandle)
                                && turfHandle.IsValid
                    ? new VoxelValue(turfHandle)
                    : _villageTrailVoxel;
            _villageSoilVoxel = _villageTrailVoxel;
            ContentHandle rockHandle = default;
            _villageRockVoxel = _activePack.Content.TryResolve(StructureFoundationVoxel, ref rockHandle)
                                && rockHandle.IsValid
                    ? new VoxelValue(rockHandle)
                    : _villageTrailVoxel;
            _villageBankKeepOut = new HashSet<Vector2Int>();
            Stopwatch sw = Stopwatch.StartNew();

            // Column sets first: the building footprints and the plot ring of three
            // columns around each of them.
            HashSet<Vector2Int> footprint = _villageFootprint;
            // plots gathers the three-column ring around every site. Columns inside another site's
            // footprint can land in it; they are filtered out before clearing.
            HashSet<Vector2Int> plots = new HashSet<Vector2Int>();
            foreach (IsekaiStructureSite site in sites)
            {
                int ox = site.OriginX;
                int ex = site.OriginX + site.Blueprint.SizeX - 1;
                int oz = site.OriginZ;
                int ez = site.OriginZ + site.Blueprint.SizeZ - 1;
                // Example: a 4 by 3 site at origin (10, 20) gives footprint x 10..13, z 20..22,
                // and its ring spans x 7..16, z 17..25 around it.
                for (int z = oz - 3; z <= ez + 3; z++)
                {
                    for (int x = ox - 3; x <= ex + 3; x++)
                    {
                        Vector2Int c = new Vector2Int(x, z);
                        if (x >= ox && x <= ex && z >= oz && z <= ez)
                        {
                            footprint.Add(c);
                        }
                        else
                        {
                            plots.Add(c);
                        }
                    }
                }
            }

            // The entrance lane and the paths share one set of road columns, laid
            // against the generated surface.
            Dictionary<Vector2Int, int> indexOf = new Dictionary<Vector2Int, int>();
            List<Vector2Int> columns = new List<Vector2Int>();
            List<int> ground = new List<int>();
            // Registers a column once and returns its index into columns and ground, which stay
            // parallel; a repeat returns the old index. A column without a usable surface gets -1
            // and is not added, so every index stands on planned ground.
            int AddRoadColumn(Vector2Int column)
            {
                int index;
                if (indexOf.TryGetValue(column, out index))
                {
                    return index;
                }

                int top;
                if (!TryGetGeneratorSurfaceCell(column.x, column.y, out top))
                {
                    return -1;
                }

                indexOf.Add(column, columns.Count);
                columns.Add(column);
                ground.Add(top);
                return columns.Count - 1;
            }

            foreach (System.ValueTuple<int, int> cell in
                     IsekaiVillageBlueprints.HomeVillageLaneColumns())
            {
                AddRoadColumn(new Vector2Int(
                                  _homeVillageCenterX + cell.Item1,
                                  _homeVillageCenterZ + cell.Item2));
            }

            HashSet<Vector2Int> lampCells = new HashSet<Vector2Int>();
            foreach (System.ValueTuple<int, int> cell in
                     IsekaiVillageBlueprints.HomeVillageLampColumns())
            {
                Vector2Int lampColumn = new Vector2Int(
                    _homeVillageCenterX + cell.Item1,
                    _homeVillageCenterZ + cell.Item2);
                // Lamp columns inside a footprint or on unusable ground are dropped. The rest
                // become road columns and lamp cells.
                if (!footprint.Contains(lampColumn) && AddRoadColumn(lampColumn) >= 0)
                {
                    lampCells.Add(lampColumn);
                }
            }

            // Taken after lane and lamp columns but before any door walk, so walk columns later
            // count as paths.
            HashSet<Vector2Int> laneHost = new HashSet<Vector2Int>(columns);
            List<System.ValueTuple<int, int>> pins = new List<System.ValueTuple<int, int>>();
            Dictionary<int, string> pinDoors = new Dictionary<int, string>();
            // The last ground job with LevelAtAnchor becomes the gate. It is not settled here and
            // adds no door pins.
            StructurePlacementJob gate = null;
            int doorPins = 0;
            foreach (StructurePlacementJob job in _structurePlacementJobs)
            {
                if (job.Nominal.Options.Dimension != BuiltInWorldPackIds.GroundDimension)
                {
                    continue;
                }

                if (job.Nominal.Options.LevelAtAnchor)
                {
                    gate = job;
                    continue;
                }

                // A site that cannot settle on usable ground is skipped.
                bool settled;
                // SettleStructureSite is called only for unsettled jobs. When it returns false or
                // sets its out flag, the job is marked finished and skipped.
                if (!job.Settled
                    && (!SettleStructureSite(job, out settled, true, false, false) || settled))
                {
                    job.Finished = true;
                    Debug.LogWarning("IXDEZA_STRUCTURE_PLACEMENT_SKIPPED site="
                                     + job.Nominal.Key
                                     + " reason=no-usable-ground");
                    continue;
                }

                IsekaiStructureSite site = job.Site;
                // Only grounded sites anchored at a door get a walk. doorPins counts these sites
                // even when no pin could be placed.
                if (!job.Grounded || site.Options.ArrivalAnchor != "door")
                {
                    continue;
                }

                // Walk out from the doorway to the first row outside the footprint and pin
                // its three columns to the door's feet; the walk stops once it meets the lane.
                bool reaches = false;
                // Example: a door at ArrivalZ 30 with footprint rows down to z 28. Rows 29 and 28
                // are skipped, and row 27 gets its three columns pinned. Rows 26 to 24 become
                // unpinned road until a lane column is met. reaches turns true after the first
                // outside row even if none of its columns was usable.
                for (int walk = 1; walk <= 6; walk++)
                {
                    int frontZ = site.ArrivalZ - walk;
                    Vector2Int centre = new Vector2Int(site.ArrivalX, frontZ);
                    if (footprint.Contains(centre))
                    {
                        continue;
                    }

                    if (laneHost.Contains(centre) && reaches)
                    {
                        break;
                    }

                    for (int x = site.ArrivalX - 1; x <= site.ArrivalX + 1; x++)
                    {
                        Vector2Int cell = new Vector2Int(x, frontZ);
                        if (footprint.Contains(cell))
                        {
                            continue;
                        }

                        int cellIndex = AddRoadColumn(cell);
                        if (cellIndex < 0 || reaches)
                        {
                            continue;
                        }

                        // The pin level is one below the door feet, so the bed's top cell sits
                        // just under the doorway floor.
                        pins.Add(new System.ValueTuple<int, int>(cellIndex, site.ArrivalY - 1));
                        // Every return is tagged with the building it returns to.
                        pinDoors[cellIndex] = job.Nominal.Key + " doorFeet=" + site.ArrivalY;
                    }

                    reaches = true;
                }

                doorPins++;
            }

            int n = columns.Count;
            // Slots keep a fixed order per column: 0 east (x+1), 1 west (x-1), 2 south (z+1), 3
            // north (z-1). TryLowestAround relies on the same order.
            int[] neighbours = new int[n * 4];
            for (int i = 0; i < n; i++)
            {
                Vector2Int c = columns[i];
                neighbours[i * 4] =
                    indexOf.TryGetValue(new Vector2Int(c.x + 1, c.y), out int east) ? east : -1;
                neighbours[i * 4 + 1] =
                    indexOf.TryGetValue(new Vector2Int(c.x - 1, c.y), out int west) ? west : -1;
                neighbours[i * 4 + 2] =
                    indexOf.TryGetValue(new Vector2Int(c.x, c.y + 1), out int south) ? south : -1;
                neighbours[i * 4 + 3] =
                    indexOf.TryGetValue(new Vector2Int(c.x, c.y - 1), out int north) ? north : -1;
            }

            int[] bed = new int[n];
            int[] low = new int[n];
            int[] high = new int[n];
            // Four rounds of envelope smoothing. low is the largest slope-one surface under the
            // start heights, high the smallest above them, and bed their floored midpoint. After
            // the first round, the start heights are the ground clamped to within 2 of the
            // previous bed. Example, ground 10, 10, 14, 10 on a line: low 10, 10, 11, 10; high 12,
            // 13, 14, 13; bed 11, 11, 12, 11.
            for (int pass = 0; pass < 4; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    low[i] = pass == 0
                        ? ground[i]
                        : Mathf.Clamp(ground[i], bed[i] - 2, bed[i] + 2);
                    high[i] = low[i];
                }

                RelaxRoadDown(low, neighbours);
                RelaxRoadUp(high, neighbours);
                for (int i = 0; i < n; i++)
                {
                    // The right shift floors for negative sums too: (-3 + 0) >> 1 is -2.
                    bed[i] = (low[i] + high[i]) >> 1;
                }
            }

            int gateLevel = int.MinValue;
            // The gate applies only when its nominal arrival column is a road column.
            if (gate != null
                && indexOf.TryGetValue(
                    new Vector2Int(gate.Nominal.ArrivalX, gate.Nominal.ArrivalZ), out int gateColumn))
            {
                // The tower's plan bed at its foot is the road's level there.
                gateLevel = bed[gateColumn];
                IsekaiStructureSite gateSite = gate.Nominal;
                for (int z = gateSite.OriginZ; z < gateSite.OriginZ + gateSite.Blueprint.SizeZ; z++)
                {
                    for (int x = gateSite.OriginX;
                         x < gateSite.OriginX + gateSite.Blueprint.SizeX;
                         x++)
                    {
                        if (indexOf.TryGetValue(new Vector2Int(x, z), out int footColumn))
                        {
                            // Every road column under the tower is pinned to the gate level, in
                            // the same list as the door pins.
                            pins.Add(new System.ValueTuple<int, int>(footColumn, gateLevel));
                        }
                    }
                }

                // Cut the road through the tower down to the gate level.
                for (int z = gateSite.OriginZ;
                     z < gateSite.OriginZ + gateSite.Blueprint.SizeZ;
                     z++)
                {
                    // The cut strip runs five columns wide, from ArrivalX - 2 to ArrivalX + 2,
                    // over the tower's full depth. It may include columns that are not road
                    // columns, which is why these cells are queued directly.
                    for (int x = gateSite.ArrivalX - 2;
                         x <= gateSite.ArrivalX + 2;
                         x++)
                    {
                        Vector2Int fitTo = new Vector2Int(x, z);
                        VillageGroundGroupFor(fitTo).Road.Add(new VillageRoadCell
                        {
                            X = x,
                            Y = gateLevel,
                            Z = z,
                            CutOnly = true,
                        });
                    }
                }

                gate.HasRoadLevel = true;
                // Its first courses stand one above the bed.
                gate.RoadLevel = gateLevel + 1;
            }

            int highPinsMissed = 0;
            if (pins.Count > 0)
            {
                // Pins become per-column bounds: loUp keeps the highest pin on a column and hiUp
                // the lowest, both starting from the no-pin constants. Relaxing spreads each bound
                // by one per step, so a pin at 20 allows 19..21 one step away and 17..23 three
                // steps away.
                int[] loUp = new int[n];
                int[] hiUp = new int[n];
                for (int i = 0; i < n; i++)
                {
                    loUp[i] = RoadNoPinLow;
                    hiUp[i] = RoadNoPinHigh;
                }

                foreach (System.ValueTuple<int, int> pin in pins)
                {
                    int i = pin.Item1;
                    int level = pin.Item2;
                    if (level > loUp[i])
                    {
                        loUp[i] = level;
                    }

                    if (level < hiUp[i])
                    {
                        hiUp[i] = level;
                    }
                }

                RelaxRoadUp(loUp, neighbours);
                RelaxRoadDown(hiUp, neighbours);
                for (int i = 0; i < n; i++)
                {
                    // Where the ranges of two pins cross, the bed takes their floored midpoint;
                    // otherwise the bed is clamped into the allowed range. The final downward
                    // relax restores the one-per-step slope. It can pull a pinned column below its
                    // level, and such misses are counted.
                    if (loUp[i] > hiUp[i])
                    {
                        bed[i] = (loUp[i] + hiUp[i]) >> 1;
                    }
                    else
                    {
                        bed[i] = Mathf.Clamp(bed[i], loUp[i], hiUp[i]);
                    }
                }

                RelaxRoadDown(bed, neighbours);
                for (int i = 0; i < pins.Count; i++)
                {
                    // Misses are counted per pin entry, so a column pinned twice can count twice.
                    if (bed[pins[i].Item1] != pins[i].Item2)
                    {
                        highPinsMissed++;
                    }
                }
            }

            // Pinned columns keep their level while pits are filled.
            HashSet<int> pinned = new HashSet<int>();
            for (int i = 0; i < pins.Count; i++)
            {
                pinned.Add(pins[i].Item1);
            }

            // Returns the number of rises; pinned and footprint columns keep their level.
            int pitsFilled = FillVillageRoadPits(columns, bed, neighbours, footprint, pinned);
            int deepestCut = 0;
            int tallestFill = 0;
            long meanOffBed = 0;
            for (int i = 0; i < n; i++)
            {
                // Positive bed minus ground is fill and negative is cut; meanOffBed sums the
                // absolute differences.
                int changed = bed[i] - ground[i];
                if (changed > tallestFill)
                {
                    tallestFill = changed;
                }

                if (-changed > deepestCut)
                {
                    deepestCut = -changed;
                }

                meanOffBed += Mathf.Abs(changed);
            }

            // Road columns inside a footprint are recorded as road but get no bed of
            // their own; the rest are paths unless the lane holds them.
            for (int i = 0; i < n; i++)
            {
                Vector2Int column = columns[i];
                _villageRoadColumns.Add(column);
                if (footprint.Contains(column))
                {
                    continue;
                }

                // Door-walk columns are paths. Lamps are flagged only on lane columns.
                bool path = !laneHost.Contains(column);
                if (path)
                {
                    _villagePathColumns.Add(column);
                }

                _villageRoadBed[column] = bed[i];
                VillageGroundGroupFor(column).Road.Add(new VillageRoadCell
                {
                    X = column.x,
                    Y = bed[i],
                    Z = column.y,
                    Path = path,
                    Lamp = !path && lampCells.Contains(column),
                });
            }

            foreach (Vector2Int target in plots)
            {
                // Ring columns held by a footprint or by any road column are not cleared, even
                // footprint road columns.
                if (!footprint.Contains(target) && !_villageRoadColumns.Contains(target))
                {
                    VillageGroundGroupFor(target).Clear.Add(target);
                }
            }

            int yardColumns = PlanVillageYards(footprint);

            // The banks keep two columns clear of every footprint.
            foreach (Vector2Int plot in footprint)
            {
                // Each footprint column marks the 5 by 5 square centred on it.
                for (int dz = -2; dz <= 2; dz++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        _villageBankKeepOut.Add(new Vector2Int(plot.x + dx, plot.y + dz));
                    }
                }
            }

            // The bed outside the footprints goes in as the road graph for the earthworks.
            List<EarthworksRoadCell> roadGraph = new List<EarthworksRoadCell>(n);
            for (int i = 0; i < n; i++)
            {
                if (footprint.Contains(columns[i]))
                {
                    continue;
                }

                // Footprint columns are left out. Every other column goes in with its final bed
                // and a false flag.
                roadGraph.Add(new EarthworksRoadCell(columns[i].x, columns[i].y, bed[i], false));
            }

            EarthworksPlan earthworks = PlanVillageRoadEarthworks(
                roadGraph, VillageLaneEarthworksSettings);

            // The trail starts on the lane column 72 behind the village centre.
            Vector2Int trailStart = new Vector2Int(
                _homeVillageCenterX,
                _homeVillageCenterZ - 72);
            // The trail starts only when that column is a road column; otherwise _trailActive
            // stays false from the reset.
            if (indexOf.TryGetValue(trailStart, out int trailColumn))
            {
                _trailActive = true;
                _trailCells = new HashSet<Vector2Int>();
                _trailX = trailStart.x;
                _trailZ = trailStart.y;
                _trailY = bed[trailColumn];
                _trailHeading = TrailBaseHeading;
            }

            // Pits are reported against the final bed, after filling, with the door tags for
            // pinned columns.
            int bedPits = ReportVillageRoadPits(columns, bed, ground, neighbours, footprint, pinDoors);
            // clearColumns logs the whole ring, including ring columns skipped as road or
            // footprint.
            Debug.Log(string.Concat(
                          "IXDEZA_VILLAGE_GROUNDS_PLANNED road=",
                          n,
                          " doors=",
                          doorPins,
                          " pins=",
                          pins.Count,
                          " pits=",
                          bedPits,
                          " pitsFilled=",
                          pitsFilled,
                          " pinsMissed=",
                          highPinsMissed,
                          " deepestCut=",
                          deepestCut,
                          " tallestFill=",
                          tallestFill,
                          " meanOffBed=",
                          n > 0 ? ((float)meanOffBed / n).ToString("F2") : "0",
                          " gateLevel=",
                          gateLevel == int.MinValue ? "none" : gateLevel.ToString(),
                          " clearColumns=",
                          plots.Count,
                          " yardColumns=",
                          yardColumns,
                          " lamps=",
                          lampCells.Count,
                          " bankCut=",
                          earthworks.CutVolume,
                          " bankFill=",
                          earthworks.FillVolume,
                          " groups=",
                          _villageGroundGroups.Count,
                          " laneVoxel=",
                          laneKey,
                          " ms=",
                          sw.ElapsedMilliseconds));
        }

        /// <summary>
        /// Raises each free column that lies below all four of its surroundings up to the lowest of
        /// them. It sweeps the columns in order for up to three passes and stops early when a pass
        /// raises nothing. Raises land in bed at once, so later columns in the same pass see them.
        /// The result counts raises, so a column raised in two passes counts twice. Example: a bed
        /// of 10 with surroundings 12, 13, 11 and 14 becomes 11.
        /// </summary>
        private int FillVillageRoadPits(
            List<Vector2Int> columns,
            int[] bed,
            int[] neighbours,
            HashSet<Vector2Int> footprint,
            HashSet<int> held)
        {
            // Raise each free column to its lowest neighbour, for at most three passes.
            int raised = 0;
            for (int pass = 0; pass < 3; pass++)
            {
                int risesPass = 0;
                for (int i = 0; i < columns.Count; i++)
                {
                    if (held.Contains(i) || footprint.Contains(columns[i]))
                    {
                        continue;
                    }

                    int lowest;
                    if (!TryLowestAround(columns[i], i, bed, neighbours, footprint, out lowest))
                    {
                        continue;
                    }

                    if (lowest > bed[i])
                    {
                        bed[i] = lowest;
                        risesPass++;
                    }
                }

                raised += risesPass;
                if (risesPass == 0)
                {
                    break;
                }
            }

            return raised;
        }

        /// <summary>
        /// Finds the lowest of a column's four surroundings. A road neighbour gives its bed, and a
        /// side without one gives the planning surface of the column beyond. It fails when such a
        /// side lies in a footprint or has no usable surface, so that column is left as it is.
        /// </summary>
        private bool TryLowestAround(
            Vector2Int column,
            int index,
            int[] bed,
            int[] neighbours,
            HashSet<Vector2Int> footprint,
            out int lowest)
        {
            lowest = int.MaxValue;
            for (int direction = 0; direction < 4; direction++)
            {
                int neighbour = neighbours[index * 4 + direction];
                int level;
                if (neighbour >= 0)
                {
                    level = bed[neighbour];
                }
                else
                {
                    // The offsets follow the neighbour slot order: 0 steps to x+1, 1 to x-1, 2 to
                    // z+1, 3 to z-1.
                    Vector2Int beyond = new Vector2Int(
                        column.x + (direction == 0 ? 1 : direction == 1 ? -1 : 0),
                        column.y + (direction == 2 ? 1 : direction == 3 ? -1 : 0));
                    if (footprint.Contains(beyond) || !TryGetGeneratorSurfaceCell(beyond.x, beyond.y, out level))
                    {
                        return false;
                    }
                }

                if (level < lowest)
                {
                    lowest = level;
                }
            }

            return true;
        }
    }
}
