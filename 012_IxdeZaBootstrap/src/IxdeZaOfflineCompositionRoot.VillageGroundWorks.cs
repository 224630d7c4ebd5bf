/*
 * Shapes the ground around a generated village: it plans cut-only yard cells around settled
 * structures, grows a trail ahead of the actor, and then works per-chunk groups of road,
 * earthworks and clear entries once the actor is close enough. ServiceVillageGrounds drives it.
 * Each call first extends the trail, then works at most one nearby group through
 * TryWorkVillageGroundGroup. A group's writes are staged in _villageGroundWrites and de-duplicated
 * by address through _villageGroundWritten. They are committed per chunk only after every cell the
 * group needs is loaded. The trail fills _trailCells and _villageRoadBed, which the wear checks
 * later read to choose between lane and path surface.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Counts road columns outside the footprint whose bed sits strictly below the surface on
        /// all four sides, and logs the first eight. A side's height comes from bed when neighbours
        /// gives an index, and otherwise from the generator surface. A side that is in the
        /// footprint or has no generator surface makes the column not a pit. Returns the total
        /// count, including pits that were not logged.
        /// </summary>
        private int ReportVillageRoadPits(List<Vector2Int> columns, int[] bed, List<int> ground,
            int[] neighbours, HashSet<Vector2Int> footprint, Dictionary<int, string> pinnedBy)
        {
            var pits = 0;
            var neighbourSurfaces = new int[4];
            for (var i = 0; i < columns.Count; i++)
            {
                var cell = columns[i];
                if (footprint.Contains(cell))
                {
                    continue;
                }

                var enclosed = true;
                for (var d = 0; d < 4 && enclosed; d++)
                {
                    // neighbours holds four entries per column, in the order east, west, north,
                    // south; a negative entry means that side is not a road column, so the terrain
                    // is used instead.
                    var index = neighbours[i * 4 + d];
                    if (index >= 0)
                    {
                        neighbourSurfaces[d] = bed[index];
                    }
                    else
                    {
                        // Rebuilds the neighbour cell from the direction index: 0 is +x, 1 is -x,
                        // 2 is +z, 3 is -z, matching the names used in the log line.
                        var offset = d == 0 ? new Vector2Int(1, 0) : d == 1 ? new Vector2Int(-1, 0) : d == 2 ? new Vector2Int(0, 1) : new Vector2Int(0, -1);
                        var neighbour = cell + offset;
                        if (footprint.Contains(neighbour) ||
                            !TryGetGeneratorSurfaceCell(neighbour.x, neighbour.y, out neighbourSurfaces[d]))
                        {
                            enclosed = false;
                            break;
                        }
                    }

                    // Equal height already breaks enclosure, so only a bed strictly below all four
                    // sides counts; the loop condition stops at the first side that fails.
                    if (neighbourSurfaces[d] <= bed[i])
                    {
                        enclosed = false;
                    }
                }

                if (!enclosed)
                {
                    continue;
                }

                pits++;
                // pits is incremented before the check, so logging stops after the eighth pit
                // while counting continues.
                if (pits <= 8)
                {
                    string by;
                    Debug.Log($"IXDEZA_VILLAGE_ROAD_PIT x={cell.x} z={cell.y} bed={bed[i]} ground={ground[i]} east={neighbourSurfaces[0]} west={neighbourSurfaces[1]} north={neighbourSurfaces[2]} south={neighbourSurfaces[3]} pinnedBy={(pinnedBy.TryGetValue(i, out by) ? by : "none")}");
                }
            }
            return pits;
        }

        /// <summary>
        /// Height of the yard slope at a Chebyshev distance from a building's edge. It is flat for
        /// distances 1 and 2, rises one block per step out to 6, and two per step beyond. For
        /// example, distance 3 gives 1, distance 6 gives 4, distance 7 gives 5 + 1 = 6, and
        /// distance 10 gives 8 + 4 = 12.
        /// </summary>
        private static int VillageYardRise(int distance)
        {
            if (distance > 2)
            {
                return distance - 2 + Mathf.Max(0, distance - 6);
            }

            return 0;
        }

        /// <summary>
        /// For each settled, grounded, unfinished ground-dimension job that is not levelled at its
        /// anchor, this computes a target surface over the site plus a 10-column margin.
        /// Overlapping sites keep the lowest target per column. Every targeted column joins
        /// _villageBankKeepOut. Where the generator terrain rises above the target, a cut-only road
        /// cell is queued in that column's ground group. Returns the number of cut cells queued.
        /// </summary>
        private int PlanVillageYards(HashSet<Vector2Int> footprint)
        {
            var expandedSurfaces = new Dictionary<Vector2Int, int>();
            for (var i = 0; i < _structurePlacementJobs.Count; i++)
            {
                var job = _structurePlacementJobs[i];
                if (job.Nominal.Options.Dimension != IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.GroundDimension ||
                    job.Nominal.Options.LevelAtAnchor || !job.Settled || !job.Grounded || job.Finished)
                {
                    continue;
                }

                var site = job.Site;
                var minX = site.OriginX;
                var maxX = site.OriginX + site.Blueprint.SizeX - 1;
                var minZ = site.OriginZ;
                var maxZ = site.OriginZ + site.Blueprint.SizeZ - 1;
                var roof = site.OriginY + site.Blueprint.SizeY - 1;

                for (var z = minZ - 10; z <= maxZ + 10; z++)
                {
                    for (var x = minX - 10; x <= maxX + 10; x++)
                    {
                        var column = new Vector2Int(x, z);
                        // Chebyshev distance outside the blueprint rectangle; it is zero or
                        // negative for columns inside the footprint.
                        var distance = Mathf.Max(Mathf.Max(minX - x, x - maxX), Mathf.Max(minZ - z, z - maxZ));
                        if (distance <= 0)
                        {
                            // Inside a site, the target is the roof height, so only terrain above
                            // the roof is cut; the lower roof wins where sites overlap.
                            if (!expandedSurfaces.TryGetValue(column, out var at) || roof < at)
                            {
                                expandedSurfaces[column] = roof;
                            }
                            continue;
                        }

                        // Footprint and road columns outside this site's own rectangle are left to
                        // their own levelling and get no yard slope.
                        if (footprint.Contains(column) || _villageRoadColumns.Contains(column))
                        {
                            continue;
                        }

                        // For example, with GroundY 64 at distance 7, the target is 64 + 6 = 70; a
                        // smaller target from another site still wins.
                        var surface = site.GroundY + VillageYardRise(distance);
                        if (!expandedSurfaces.TryGetValue(column, out var below) || surface < below)
                        {
                            expandedSurfaces[column] = surface;
                        }
                    }
                }
            }

            var yardCells = 0;
            foreach (var yard in expandedSurfaces)
            {
                // Every column in the plan is kept out of bank work, even those where no cut is
                // needed.
                _villageBankKeepOut.Add(yard.Key);
                if (!TryGetGeneratorSurfaceCell(yard.Key.x, yard.Key.y, out var surface) || surface <= yard.Value)
                {
                    continue;
                }

                // Headroom reaches two blocks above the old surface. For example, a target of 70
                // under terrain at 73 gives headroom 5, so clearing empties 71 through 75.
                VillageGroundGroupFor(yard.Key).Road.Add(new VillageRoadCell
                {
                    X = yard.Key.x,
                    Y = yard.Value,
                    Z = yard.Key.y,
                    CutOnly = true,
                    Headroom = surface - yard.Value + 2,
                });
                yardCells++;
            }

            return yardCells;
        }

        /// <summary>
        /// Advances the trail head by up to eight steps of roughly 8 cells each. It only runs while
        /// the trail is active, under TrailMaxLength, and the actor is within 200 blocks of the
        /// head. Each step picks the cheapest of five headings and walks a 4-connected line to the
        /// rounded target. The collected cells are then given a bed profile that changes by at most
        /// one block per cell. Each centre cell is widened into a plus shape, and those cells are
        /// registered as trail road cells and as earthworks input.
        /// </summary>
        private void ExtendVillageTrail(Vector3 actorPosition)
        {
            if (!_trailActive || _trailLength >= TrailMaxLength)
            {
                return;
            }

            var gx = actorPosition.x - _trailX;
            var az = actorPosition.z - _trailZ;
            // 40000 is 200 squared, so this compares squared distances without a square root.
            if (gx * gx + az * az > 40000f)
            {
                return;
            }

            var water = environment.waterLevel + PickupRadius;
            _trailScratch.Clear();
            var cx = _trailX;
            var cz = _trailZ;
            var groundHeight = GeneratorGroundHeight(cx + 0.5, cz + 0.5);
            // groundHeight is the generator height at the current head; each step replaces it with
            // the height at the chosen heading's sample point.
            for (var stepNumber = 0; stepNumber < 8; stepNumber++)
            {
                var best = float.MaxValue;
                var bestHeading = _trailHeading;
                var bestHeight = groundHeight;
                for (var candidate = -2; candidate <= 2; candidate++)
                {
                    // Tries offsets of -0.5 to +0.5 radians from the current heading. The result
                    // is clamped to within 1.1 radians of -π/2, so each step moves toward negative
                    // z.
                    var heading = Mathf.Clamp(_trailHeading + candidate * 0.25f, -2.6707964f, -0.47079635f);
                    var headingCos = Mathf.Cos(heading);
                    var headingSin = Mathf.Sin(heading);
                    var there = GeneratorGroundHeight(cx + headingCos * 8f + 0.5, cz + headingSin * 8f + 0.5);
                    var beyond = GeneratorGroundHeight(cx + headingCos * 8f * 2f + 0.5, cz + headingSin * 8f * 2f + 0.5);
                    // The cost adds 0.6 per unit of turn and the drift from TrailBaseHeading
                    // weighted by OpeningWalkSeconds. It then adds the climb to the point 8 cells
                    // ahead and 0.7 times the slope from there to 16 cells ahead. Fixed penalties
                    // apply for water at either point, for missing heights, and for a far point
                    // that fails the 20-cell world bounds check.
                    var cost = Mathf.Abs(candidate) * 0.6f + Mathf.Abs(heading - TrailBaseHeading) * OpeningWalkSeconds;
                    if (!IsInsideWorldBounds(
                            Mathf.RoundToInt(cx + headingCos * 8f * 2f),
                            Mathf.RoundToInt(cz + headingSin * 8f * 2f), 20))
                    {
                        cost += 500f;
                    }
                    if (float.IsNaN(there) || float.IsInfinity(there))
                    {
                        cost += TrailExtendRange;
                    }
                    else
                    {
                        if (!float.IsNaN(groundHeight))
                        {
                            cost += Mathf.Abs(there - groundHeight);
                        }
                        if (there < water)
                        {
                            cost += 40f;
                        }
                        if (float.IsNaN(beyond) || float.IsInfinity(beyond))
                        {
                            cost += 60f;
                        }
                        else
                        {
                            cost += Mathf.Abs(beyond - there) * 0.7f;
                            if (beyond < water)
                            {
                                cost += 20f;
                            }
                        }
                    }
                    // Strict comparison, so on a tie the earlier candidate wins, which is the one
                    // turning furthest in the negative direction.
                    if (cost < best)
                    {
                        best = cost;
                        bestHeading = heading;
                        bestHeight = there;
                    }
                }
                _trailHeading = bestHeading;
                var dx = Mathf.RoundToInt(Mathf.Cos(bestHeading) * 8f);
                var dz = Mathf.RoundToInt(Mathf.Sin(bestHeading) * 8f);
                var tx = cx + dx;
                var tz = cz + dz;
                // Reaching the world edge deactivates the trail. Cells gathered in earlier steps
                // of this call are still written below.
                if (!IsInsideWorldBounds(tx, tz, 20))
                {
                    _trailActive = false;
                    Debug.Log($"IXDEZA_VILLAGE_TRAIL ended reason=world-edge at=({cx},{cz})");
                    break;
                }
                // Moves one cell at a time along whichever axis has more distance left, so
                // consecutive cells share an edge. A step of dx 0 and dz -8 adds 8 cells.
                while (cx != tx || cz != tz)
                {
                    var sx = Mathf.Abs(tx - cx);
                    var sz = Mathf.Abs(tz - cz);
                    if (sx > sz)
                    {
                        cx += tx > cx ? 1 : -1;
                    }
                    else
                    {
                        cz += tz > cz ? 1 : -1;
                    }
                    _trailScratch.Add(new Vector2Int(cx, cz));
                }
                groundHeight = bestHeight;
            }

            var cells = _trailScratch.Count;
            if (cells == 0)
            {
                _trailActive = false;
                return;
            }

            var ground = new int[cells];
            var lastGround = _trailY;
            // Cells without a generator surface inherit the last known height, starting from the
            // trail's current Y, so ground never has gaps.
            for (var i = 0; i < cells; i++)
            {
                if (TryGetGeneratorSurfaceCell(_trailScratch[i].x, _trailScratch[i].y, out var surface))
                {
                    lastGround = surface;
                }
                ground[i] = lastGround;
            }

            // Two-pass slope limiting. ceiling becomes the highest profile at or below ground that
            // changes by at most one per cell, and floor becomes the lowest such profile at or
            // above ground. The bed takes their midpoint.
            var ceiling = (int[])ground.Clone();
            var floor = (int[])ground.Clone();
            for (var i = 1; i < cells; i++)
            {
                ceiling[i] = Mathf.Min(ceiling[i], ceiling[i - 1] + 1);
                floor[i] = Mathf.Max(floor[i], floor[i - 1] - 1);
            }
            for (var i = cells - 2; i >= 0; i--)
            {
                ceiling[i] = Mathf.Min(ceiling[i], ceiling[i + 1] + 1);
                floor[i] = Mathf.Max(floor[i], floor[i + 1] - 1);
            }

            _villageGroundStretch++;
            var written = new List<EarthworksRoadCell>(cells * 5);
            var previous = _trailY;
            for (var i = 0; i < cells; i++)
            {
                // For example, with ground 10, 14, 10 the ceiling is 10, 11, 10 and the floor is
                // 13, 14, 13. That gives midpoints 11, 12, 11, which stay within one of the
                // previous 10. The ±6 clamp to ground is applied after the ±1 clamp.
                var level = Mathf.Clamp((ceiling[i] + floor[i]) >> 1, previous - 1, previous + 1);
                level = Mathf.Clamp(level, ground[i] - 6, ground[i] + 6);
                previous = level;
                var at = _trailScratch[i];
                // Columns 0 to 4 are the centre, +x, -x, +z and -z, which widens the trail into a
                // plus shape around each centre cell.
                for (var column = 0; column < 5; column++)
                {
                    var ax = at.x + (column == 2 ? -1 : column == 1 ? 1 : 0);
                    var az2 = at.y + (column == 4 ? -1 : column == 3 ? 1 : 0);
                    var cell = new Vector2Int(ax, az2);
                    if (_villageRoadColumns.Contains(cell) || _villageFootprint.Contains(cell) ||
                        _villageFieldKeepOut.Contains(cell))
                    {
                        continue;
                    }
                    // Only the first claim on a cell registers it, so a cell keeps the level from
                    // the step that reached it first; later overlaps are skipped entirely.
                    if (_trailCells.Add(cell))
                    {
                        VillageGroundGroupFor(cell).Road.Add(new VillageRoadCell
                        {
                            X = cell.x,
                            Y = level,
                            Z = cell.y,
                            Trail = true,
                        });
                        if (_villageRoadBed != null)
                        {
                            _villageRoadBed[cell] = level;
                        }
                        written.Add(new EarthworksRoadCell(cell.x, cell.y, level, false));
                    }
                }
            }

            // The earthworks plan is only read here for its cut and fill volumes in the log line.
            var plan = PlanVillageRoadEarthworks(written, VillageTrailEarthworksSettings);
            _trailX = cx;
            _trailZ = cz;
            _trailY = previous;
            // The length grows by the number of centre cells, not by the widened cells that were
            // written.
            _trailLength += cells;
            Debug.Log($"IXDEZA_VILLAGE_TRAIL length={_trailLength} bankCut={plan.CutVolume} bankFill={plan.FillVolume} end=({cx},{previous},{cz}) heading={_trailHeading * Mathf.Rad2Deg:F0}");
        }

        /// <summary>
        /// Called with the actor's position. It returns early until the voxel environment is
        /// initialized. Ground work waits while any unfinished ground-dimension structure job is
        /// within 96 blocks of the actor. Otherwise it works the first undone group whose chunk
        /// centre is within 72 blocks, and handles at most one group per call.
        /// </summary>
        private void ServiceVillageGrounds(Vector3 actorPosition)
        {
            if (_villageGroundGroups == null || environment == null || !environment.initialized)
            {
                return;
            }

            ExtendVillageTrail(actorPosition);
            for (var i = 0; i < _structurePlacementJobs.Count; i++)
            {
                var job = _structurePlacementJobs[i];
                if (!job.Finished &&
                    job.Nominal.Options.Dimension == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.GroundDimension &&
                    IsWithinStructureRange(job, actorPosition, 96f))
                {
                    return;
                }
            }

            for (var i = 0; i < _villageGroundGroups.Count; i++)
            {
                var group = _villageGroundGroups[i];
                if (group.Done)
                {
                    continue;
                }

                // Chunks are 16 columns wide, and the centre sits 8 in. 5184 is 72 squared.
                var centerX = group.ChunkX * 16 + 8f;
                var centerZ = group.ChunkZ * 16 + 8f;
                var dx = actorPosition.x - centerX;
                var dz = actorPosition.z - centerZ;
                if (dx * dx + dz * dz > 5184f)
                {
                    continue;
                }

                // A group becomes Done when it is not allowed, when it is worked successfully,
                // after more than 900 attempts that found cells unloaded, or on any exception.
                // Only a successful, unrefused group is recorded.
                try
                {
                    if (!MayWorkVillageGround(group.Key))
                    {
                        group.Done = true;
                    }
                    else if (TryWorkVillageGroundGroup(group))
                    {
                        group.Done = true;
                        if (!group.Refused)
                        {
                            RecordVillageGround(group);
                        }
                    }
                    else if (++group.WaitFrames > 900)
                    {
                        group.Done = true;
                        Debug.LogWarning($"IXDEZA_VILLAGE_GROUNDS_SKIPPED reason=ground-not-loaded chunk=({group.ChunkX},{group.ChunkZ})");
                    }
                }
                catch (Exception exception)
                {
                    group.Done = true;
                    Debug.LogWarning("IXDEZA_VILLAGE_GROUNDS_FAULT " + exception);
                }
                // Returns after the first eligible group whatever its outcome, so a group that is
                // still waiting blocks later groups until it finishes or gives up.
                return;
            }
        }

        /// <summary>
        /// Resets the staged writes and the address set. This must run before each group so that
        /// de-duplication and the commit cover only that group's writes.
        /// </summary>
        private void BeginVillageGroundWrites()
        {
            _villageGroundWrites.Clear();
            _villageGroundWritten.Clear();
        }

        /// <summary>
        /// Stages and commits all writes for one group. Returns false as soon as any needed cell is
        /// unloaded. In that case nothing is committed, and the staged writes are dropped on the
        /// next call. Writes use first-wins per address, so the order of steps decides which write
        /// an address keeps. A true result means the group was processed; group.Refused tells
        /// whether every chunk commit failed.
        /// </summary>
        private bool TryWorkVillageGroundGroup(VillageGroundGroup group)
        {
            BeginVillageGroundWrites();
            // Collects the beds of every non-cut-only road cell first. Clearing in any column can
            // then start above the highest bed there, whatever order the cells are listed in.
            _villageGroundBeds.Clear();
            for (var i = 0; i < group.Road.Count; i++)
            {
                var road = group.Road[i];
                if (!road.CutOnly)
                {
                    _villageGroundBeds[new Vector2Int(road.X, road.Z)] = road.Y;
                }
            }

            var paved = 0;
            var cleared = 0;
            var cut = 0;
            var filled = 0;
            for (var i = 0; i < group.Road.Count; i++)
            {
                var road = group.Road[i];
                var column = new Vector2Int(road.X, road.Z);
                // An explicit Headroom wins. Otherwise trails clear 3 blocks above the bed and
                // other roads clear 4.
                var headroom = road.Headroom > 0 ? road.Headroom : road.Trail ? 3 : 4;
                // Requires the bed, the top of the headroom and three blocks below to be loaded
                // before any writes are staged for this cell.
                if (!IsVillageCellLoaded(road.X, road.Y, road.Z) ||
                    !IsVillageCellLoaded(road.X, road.Y + headroom, road.Z) ||
                    !IsVillageCellLoaded(road.X, road.Y - 3, road.Z))
                {
                    return false;
                }

                var surface = VillageRoadSurface(road);
                // Diagnostic counters only: the found land height minus the bed sorts each cell
                // into at land, one under, deeper under, or above.
                if (!road.CutOnly && TryFindVillageSurface(column, out var landY, out _))
                {
                    var under = landY - road.Y;
                    if (under == 0)
                    {
                        _villageBedAtLand++;
                    }
                    else if (under == 1)
                    {
                        _villageBedOneUnder++;
                    }
                    else if (under > 1)
                    {
                        _villageBedDeepUnder++;
                    }
                    else
                    {
                        _villageBedOver++;
                    }
                }

                // The lamp is staged before the headroom clearing so its voxels claim those
                // addresses and the clearing below leaves them in place.
                if (road.Lamp && !road.CutOnly)
                {
                    paved += WriteVillageLamp(road);
                }

                // Starting above the highest bed in the column keeps a cut-only cell from emptying
                // a road bed in the same column before that road's paving is staged.
                var clearFrom = _villageGroundBeds.TryGetValue(column, out var otherBed)
                    ? Mathf.Max(road.Y, otherBed) + 1
                    : road.Y + 1;
                for (var y = clearFrom; y <= road.Y + headroom; y++)
                {
                    var address = StructureWorldAddress(road.X, y, road.Z);
                    var known = VoxelCallers.TryRead(address, out var existing);
                    // Cells that cannot be read fall back to the native occupancy test. Removing a
                    // known non-growth voxel counts as a cut, and anything else counts as a clear.
                    var empty = known ? existing.IsEmpty : !IsVillageNativeCellOccupied(road.X, y, road.Z);
                    if (!empty && AddVillageGroundWrite(new VoxelWrite(address, VoxelValue.Empty)))
                    {
                        if (known && !IsVillageGrowth(existing))
                        {
                            cut++;
                        }
                        else
                        {
                            cleared++;
                        }
                    }
                }

                if (road.CutOnly)
                {
                    continue;
                }

                // Growth is cleared above the headroom up to VillageClearHeight.
                cleared += ClearVillageGrowth(column, road.Y + headroom + 1, road.Y + VillageClearHeight);
                // A trail cell over a deep open drop becomes a bridge deck and skips the paving
                // column below.
                if (road.Trail && TryVillageTrailBridge(road, ref paved))
                {
                    continue;
                }

                // Paves downward from the bed, at most 17 cells. Depths 0 to 2 are always
                // overwritten. Deeper cells are only filled while open, which fills a hollow under
                // the road until solid ground is met.
                for (var depth = 0; depth <= 16; depth++)
                {
                    var y = road.Y - depth;
                    if (!IsVillageCellLoaded(road.X, y, road.Z))
                    {
                        break;
                    }

                    var address = StructureWorldAddress(road.X, y, road.Z);
                    var known = VoxelCallers.TryRead(address, out var existing);
                    // The top is the surface voxel. The next two layers repeat it unless it is the
                    // path voxel, in which case the trail voxel is used, as it is for every deeper
                    // layer. For example, a lane surface gives lane, lane, lane, then trail below.
                    var wanted = depth == 0 ? surface : depth < 3 && surface != _villagePathVoxel ? surface : _villageTrailVoxel;
                    // A matching cell in the top three layers is skipped, while a matching deeper
                    // cell means the column below is already built, so paving stops.
                    if (known && existing == wanted)
                    {
                        if (depth < 3)
                        {
                            continue;
                        }
                        break;
                    }

                    var open = known ? existing.IsEmpty || IsVillageGrowth(existing) : !IsVillageNativeCellOccupied(road.X, y, road.Z);
                    if (depth >= 3 && !open)
                    {
                        break;
                    }

                    if (AddVillageGroundWrite(new VoxelWrite(address, wanted)))
                    {
                        paved++;
                        if (open)
                        {
                            filled++;
                        }
                    }
                }
            }

            // Earthworks runs need both ends loaded. Turf and soil use the biome's ground voxels
            // at the column, and any other fill material uses rock.
            for (var i = 0; i < group.Earthworks.Count; i++)
            {
                var run = group.Earthworks[i];
                if (!IsVillageCellLoaded(run.X, run.FromY, run.Z) || !IsVillageCellLoaded(run.X, run.ToY, run.Z))
                {
                    return false;
                }

                BiomeGroundAt(run.X, run.Z, _villageTurfVoxel, _villageSoilVoxel, out var turf, out var soil);
                VoxelValue fill;
                switch (run.Material)
                {
                    case EarthworksMaterial.Turf:
                        fill = turf;
                        break;
                    case EarthworksMaterial.Soil:
                        fill = soil;
                        break;
                    default:
                        fill = _villageRockVoxel;
                        break;
                }

                for (var y = run.FromY; y <= run.ToY; y++)
                {
                    var address = StructureWorldAddress(run.X, y, run.Z);
                    var known = VoxelCallers.TryRead(address, out var existing);
                    var open = known ? existing.IsEmpty || IsVillageGrowth(existing) : !IsVillageNativeCellOccupied(run.X, y, run.Z);
                    // Cut runs empty solid cells and count them the same way as headroom clearing.
                    // Fill runs only write into open cells, so existing solid ground is kept.
                    if (run.Material == EarthworksMaterial.Cut)
                    {
                        var empty = known ? existing.IsEmpty : open;
                        if (!empty && AddVillageGroundWrite(new VoxelWrite(address, VoxelValue.Empty)))
                        {
                            if (known && !IsVillageGrowth(existing))
                            {
                                cut++;
                            }
                            else
                            {
                                cleared++;
                            }
                        }
                    }
                    else if (open && AddVillageGroundWrite(new VoxelWrite(address, fill)))
                    {
                        filled++;
                    }
                }

                if (run.Material == EarthworksMaterial.Cut)
                {
                    cleared += ClearVillageGrowth(new Vector2Int(run.X, run.Z), run.ToY + 1, run.ToY + VillageClearHeight);
                }
            }

            // Clear-only columns drop growth above their surface, or above a road bed if that is
            // higher. An unloaded scan delays the whole group, while a column with no surface
            // found is skipped.
            for (var i = 0; i < group.Clear.Count; i++)
            {
                var column = group.Clear[i];
                if (!TryFindVillageSurface(column, out var surfaceY, out var loaded))
                {
                    if (!loaded)
                    {
                        return false;
                    }
                    continue;
                }

                var from = _villageGroundBeds.TryGetValue(column, out var bedY)
                    ? Mathf.Max(surfaceY, bedY) + 1
                    : surfaceY + 1;
                cleared += ClearVillageGrowth(column, from, surfaceY + VillageClearHeight);
            }

            // Refused starts true when there is anything to commit and turns false on the first
            // accepted chunk. It stays true only if every chunk batch was rejected, and a group
            // with no writes is never refused.
            group.Refused = _villageGroundWrites.Count > 0;
            foreach (var pair in _villageGroundWrites)
            {
                var result = VoxelCallers.CommitWardExempt(pair.Key, pair.Value);
                if (result.IsSuccess)
                {
                    // Accepted chunks are reported to _chunkRevisions; rejected chunks are only
                    // logged.
                    _chunkRevisions.CommitAccepted(pair.Key);
                    group.Refused = false;
                }
                else
                {
                    Debug.LogWarning($"IXDEZA_VILLAGE_GROUNDS_REJECTED chunk={pair.Key} code={result.Code} message={result.Message}");
                }
            }

            _villageLaneCells += paved;
            _villageClearedCells += cleared;
            _villageCutCells += cut;
            _villageFillCells += filled;
            if (paved > 0 || cleared > 0 || cut > 0)
            {
                Debug.Log($"IXDEZA_VILLAGE_GROUNDS chunk=({group.ChunkX},{group.ChunkZ}) road={group.Road.Count} paved={paved} cut={cut} filled={filled} cleared={cleared} lampsSoFar={_villageLamps} bedAtLand={_villageBedAtLand} bedOneUnder={_villageBedOneUnder} bedDeepUnder={_villageBedDeepUnder} bedOver={_villageBedOver}");
            }

            return true;
        }

        /// <summary>
        /// Trails and paths always use the path voxel. Other roads use the lane voxel unless the
        /// wear check marks that cell as worn.
        /// </summary>
        private VoxelValue VillageRoadSurface(VillageRoadCell road)
        {
            if (road.Trail || road.Path)
            {
                return _villagePathVoxel;
            }

            return IsVillageLaneWorn(road.X, road.Z, road.Y) ? _villagePathVoxel : _villageLaneVoxel;
        }

        /// <summary>
        /// A cell counts as worn only if it is worn on its own and at least one of its four
        /// neighbours at the same bed height is also worn, or is a path column or trail cell. This
        /// keeps single worn cells from appearing alone.
        /// </summary>
        private bool IsVillageLaneWorn(int x, int z, int bed)
        {
            if (!IsVillageLaneWornAlone(x, z))
            {
                return false;
            }

            return WornBeside(x + 1, z, bed) || WornBeside(x - 1, z, bed) ||
                WornBeside(x, z + 1, bed) || WornBeside(x, z - 1, bed);
        }

        /// <summary>
        /// A neighbour counts only if it has a recorded road bed at exactly the same height.
        /// </summary>
        private bool WornBeside(int x, int z, int bed)
        {
            var cell = new Vector2Int(x, z);
            if (_villageRoadBed == null || !_villageRoadBed.TryGetValue(cell, out var besideBed) || besideBed != bed)
            {
                return false;
            }

            if (_villagePathColumns.Contains(cell))
            {
                return true;
            }

            if (_trailCells != null && _trailCells.Contains(cell))
            {
                return true;
            }

            return IsVillageLaneWornAlone(x, z);
        }

        /// <summary>
        /// Decides from noise alone where a lane cell looks worn. It is false when the path voxel
        /// cannot be told apart from the lane or trail voxel, and false within 9 blocks of the home
        /// village centre. Otherwise it is true inside either of two noise bands around 0.5, or at
        /// edge cells that are not surrounded by road on all four sides and whose fine noise
        /// exceeds VillageEdgeWear.
        /// </summary>
        private bool IsVillageLaneWornAlone(int x, int z)
        {
            if (_villagePathVoxel == _villageLaneVoxel || _villagePathVoxel == _villageTrailVoxel)
            {
                return false;
            }

            var dx = x - _homeVillageCenterX;
            var dz = z - _homeVillageCenterZ;
            // 81 is 9 squared, so this keeps an unworn circle of radius 9 around the village
            // centre.
            if (dx * dx + dz * dz <= 81)
            {
                return false;
            }

            // The main band mixes a coarse layer at scale 11 and a finer one at scale 4 in a 3:1
            // ratio. The cross band uses a shifted noise field so its lines run independently of
            // the main band.
            if (Mathf.Abs(VillageWearNoise(dx, dz, 11f, 11) * 0.75f + VillageWearNoise(dx, dz, 4f, 29) * 0.25f - 0.5f) < VillageTrailBand)
            {
                return true;
            }

            if (Mathf.Abs(VillageWearNoise(dx + 517, dz - 211, 13f, 47) - 0.5f) < VillageCrossTrailBand)
            {
                return true;
            }

            var roadNeighbours = 0;
            if (_villageRoadColumns.Contains(new Vector2Int(x + 1, z)))
            {
                roadNeighbours++;
            }
            if (_villageRoadColumns.Contains(new Vector2Int(x - 1, z)))
            {
                roadNeighbours++;
            }
            if (_villageRoadColumns.Contains(new Vector2Int(x, z + 1)))
            {
                roadNeighbours++;
            }
            if (_villageRoadColumns.Contains(new Vector2Int(x, z - 1)))
            {
                roadNeighbours++;
            }

            // A cell with road on all four sides is an interior lane cell and is never edge-worn.
            return roadNeighbours < 4 && VillageWearNoise(dx, dz, 5f, 71) > VillageEdgeWear;
        }

        /// <summary>
        /// Value noise in the range 0 to 1. The lattice spacing is scale blocks. The four
        /// surrounding lattice hashes are blended bilinearly with smoothstep weights, so the result
        /// is continuous across lattice lines.
        /// </summary>
        private static float VillageWearNoise(int x, int z, float scale, int seed)
        {
            var fx = x / scale;
            var fz = z / scale;
            var ix = Mathf.FloorToInt(fx);
            var iz = Mathf.FloorToInt(fz);
            var tx = fx - ix;
            var tz = fz - iz;
            tx = tx * tx * (3f - 2f * tx);
            tz = tz * tz * (3f - 2f * tz);
            var near = Mathf.Lerp(VillageWearHash(ix, iz, seed), VillageWearHash(ix + 1, iz, seed), tx);
            var far = Mathf.Lerp(VillageWearHash(ix, iz + 1, seed), VillageWearHash(ix + 1, iz + 1, seed), tx);
            return Mathf.Lerp(near, far, tz);
        }

        /// <summary>
        /// Integer hash of a lattice point and seed. The products wrap around in the default
        /// unchecked context, and the low 16 bits are scaled to the range 0 to 1 inclusive.
        /// </summary>
        private static float VillageWearHash(int x, int z, int seed)
        {
            var hash = x * 374761393 + z * 668265263 + seed * 1442695041;
            hash = (hash ^ (int)((uint)hash >> 13)) * 1274126177;
            return ((hash ^ (int)((uint)hash >> 16)) & 65535) / 65535f;
        }

        /// <summary>
        /// Checks up to 17 cells below a trail bed, stopping at the first solid one. Water, empty
        /// and growth cells count as open. If more than four are open and the deck content
        /// resolves, it stages a deck voxel at the bed and returns true. An unloaded cell, a
        /// shallow drop, or a missing deck returns false, and the caller paves normally.
        /// </summary>
        private bool TryVillageTrailBridge(VillageRoadCell road, ref int paved)
        {
            var carved = 0;
            ContentHandle deck = default;
            for (var y = road.Y - 1; y >= road.Y - 17; y--)
            {
                if (!IsVillageCellLoaded(road.X, y, road.Z))
                {
                    return false;
                }

                var known = VoxelCallers.TryRead(StructureWorldAddress(road.X, y, road.Z), out var existing);
                // Water is checked first through the environment, because a water cell can still
                // read as empty to the other tests.
                var open = (environment != null &&
                        environment.GetVoxel(new Vector3d(road.X + 0.5, y + 0.5, road.Z + 0.5), false, false).hasWater) ||
                    (known ? existing.IsEmpty || IsVillageGrowth(existing) : !IsVillageNativeCellOccupied(road.X, y, road.Z));
                if (!open)
                {
                    break;
                }

                carved++;
            }

            // A drop of four or fewer open cells is paved and filled normally instead.
            if (carved <= 4)
            {
                return false;
            }

            if (!_activePack.Content.TryResolve(KingdomRoadDeckKey, out deck) || !deck.IsValid)
            {
                return false;
            }

            if (AddVillageGroundWrite(new VoxelWrite(StructureWorldAddress(road.X, road.Y, road.Z), new VoxelValue(deck))))
            {
                paved++;
            }

            // Columns where x + z is a multiple of four also get a pillar of deck voxels through
            // every open cell beneath. The bitwise test works for negative coordinates too.
            if (((road.X + road.Z) & 3) == 0)
            {
                for (var depth = 1; depth <= carved; depth++)
                {
                    if (AddVillageGroundWrite(new VoxelWrite(StructureWorldAddress(road.X, road.Y - depth, road.Z), new VoxelValue(deck))))
                    {
                        paved++;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Stacks the style's lamp post voxels upward from one block above the bed. The first key
        /// that fails to resolve stops the lamp early without counting it. _villageLamps increases
        /// only when every key resolved, even if some addresses were already claimed.
        /// </summary>
        private int WriteVillageLamp(VillageRoadCell road)
        {
            var spawned = 0;
            var blueprint = IsekaiVillageBlueprints.LampPostVoxels(_homeVillageStyle);
            ContentHandle voxel = default;
            for (var i = 0; i < blueprint.Count; i++)
            {
                if (!_activePack.Content.TryResolve(blueprint[i], out voxel) || !voxel.IsValid)
                {
                    return spawned;
                }

                if (AddVillageGroundWrite(new VoxelWrite(StructureWorldAddress(road.X, road.Y + 1 + i, road.Z), new VoxelValue(voxel))))
                {
                    spawned++;
                }
            }

            _villageLamps++;
            return spawned;
        }

        /// <summary>
        /// Stages a write unless its address was already staged for this group, and files it under
        /// its chunk for the per-chunk commit. Returns false for a duplicate, so the earlier write
        /// keeps the address.
        /// </summary>
        private bool AddVillageGroundWrite(VoxelWrite write)
        {
            if (!_villageGroundWritten.Add(write.Address))
            {
                return false;
            }

            if (!_villageGroundWrites.TryGetValue(write.Address.Chunk, out var writes))
            {
                writes = new List<VoxelWrite>();
                _villageGroundWrites.Add(write.Address.Chunk, writes);
            }

            writes.Add(write);
            return true;
        }

        /// <summary>
        /// Finds the top solid, non-growth voxel within the range of 3 above to 4 below the rounded
        /// generator height. It returns false with loaded true when the generator has no height or
        /// no such voxel is found. It returns false with loaded false as soon as an unloaded cell
        /// is reached, which tells callers to wait rather than skip the column.
        /// </summary>
        private bool TryFindVillageSurface(Vector2Int column, out int surfaceY, out bool loaded)
        {
            surfaceY = 0;
            loaded = true;
            var generatorHeight = GeneratorGroundHeight(column.x + 0.5d, column.y + 0.5d);
            if (float.IsNaN(generatorHeight) || float.IsInfinity(generatorHeight))
            {
                return false;
            }

            var center = Mathf.RoundToInt(generatorHeight);
            // Scans from the top down, so the first non-empty, non-growth voxel found is the
            // highest one. Cells that cannot be read are treated as not solid here.
            for (var y = center + 3; y >= center - 4; y--)
            {
                if (!IsVillageCellLoaded(column.x, y, column.y))
                {
                    loaded = false;
                    return false;
                }

                var address = StructureWorldAddress(column.x, y, column.y);
                if (VoxelCallers.TryRead(address, out var value) && !value.IsEmpty && !IsVillageGrowth(value))
                {
                    surfaceY = y;
                    return true;
                }
            }

            return false;
        }
    }
}
