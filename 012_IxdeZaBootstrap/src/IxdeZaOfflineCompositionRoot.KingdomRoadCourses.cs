/*
 * Plans roads from a kingdom citadel's gate to its towns on the floating islands, turns each road
 * into voxel writes one stretch at a time, and settles sited towns. PlanKingdomRoad gets a corner
 * list from the A* search in FindKingdomRoadCourse, or from IsekaiKingdomTowns.RoadCorners when
 * the search returns null. It walks that list into unit cells, samples the ground under them in
 * one batch, grades their heights and marks bridge cells. It then cuts the path into 24-cell
 * stretches, each with its own key. PrepareKingdomRoadStretch builds one stretch's writes per
 * chunk. FinishKingdomRoadStretch records the stretch in the floating-island structure records,
 * which KingdomRoadStretchesPendingNear checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Settles at most one floating-island town per call. It runs only while no travel veil,
        /// structure-entry warmup or road task is active, and only once the prepare time has
        /// passed. A job that is already mid-preparation or holds a pending context wins at once.
        /// Otherwise the sited job whose arrival point is nearest the actor in XZ is chosen.
        /// </summary>
        private void PrepareSitedKingdomTowns(UnityEngine.Vector3 actorPosition)
        {
            if (_travelVeilActive || _structureEntryWarmup || _kingdomRoadTask != null) return;
            // Holds back town settling until the real-time mark in _kingdomTownPrepareAfter has
            // passed.
            if (Time.realtimeSinceStartup < _kingdomTownPrepareAfter) return;
            // A slow frame never settles a town (P4898475).
            if (Time.unscaledDeltaTime > KingdomTownPrepareFrameSeconds) return;
            StructurePlacementJob next = null;
            float nearest = float.MaxValue;
            for (int index = 0; index < _structurePlacementJobs.Count; index++)
            {
                StructurePlacementJob job = _structurePlacementJobs[index];
                // Jobs that are neither sited nor being prepared have no site to settle yet.
                if (!job.Sited && job.Preparing == null) continue;
                if (job.Settled || job.Finished) continue;
                // A hosted site, or one outside the floating islands, is not settled here.
                if (job.Nominal.Options.Host.IsValid || StructureSiteDimension(job.Nominal) != BuiltInWorldPackIds.FloatingIslandsDimension) continue;
                // A job already being prepared goes first.
                if (job.Preparing != null || job.PendingContext != null) { next = job; break; }
                // Squared XZ distance is enough because it is only compared. An actor at x=10, z=0
                // and an arrival at x=13, z=4 give 9 + 16 = 25.
                float dx = actorPosition.x - job.Site.ArrivalX;
                float dz = actorPosition.z - job.Site.ArrivalZ;
                float d = dx * dx + dz * dz;
                if (d < nearest) { nearest = d; next = job; }
            }
            if (next == null) return;
            // A job is marked finished only when the settle call returns true and reports a skip.
            // The Finished check in the loop then keeps it from being chosen again, and a job
            // settled normally is left to the Settled flag.
            if (SettleStructureSite(next, out bool skipped, immediate: true) && skipped)
            {
                next.Finished = true;
                // The skip reason falls back to "no-marker" when the job carries none.
                Debug.LogWarning("IXDEZA_STRUCTURE_PLACEMENT_SKIPPED site=" + next.Nominal.Key + " reason=" + (next.SkipReason ?? "no-marker"));
            }
        }

        /// <summary>
        /// Settles a kingdom town without waiting; a site that is skipped is finished and reported.
        /// </summary>
        private void SettleKingdomTown(StructurePlacementJob townJob)
        {
            // Marking the job finished keeps it out of the search in PrepareSitedKingdomTowns,
            // which skips finished jobs.
            if (SettleStructureSite(townJob, out bool skipped, immediate: true) && skipped)
            {
                townJob.Finished = true;
                Debug.LogWarning("IXDEZA_STRUCTURE_PLACEMENT_SKIPPED site=" + townJob.Nominal.Key + " reason=no-ground");
            }
        }

        /// <summary>
        /// Whether any road stretch within 112 blocks of `position` is not yet laid and not yet
        /// recorded for the floating islands.
        /// </summary>
        private bool KingdomRoadStretchesPendingNear(UnityEngine.Vector3 position)
        {
            // There are no roads to lay when none are planned or the active dimension is not the
            // floating islands.
            if (_kingdomRoads == null || ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension) return false;
            foreach (KingdomRoad road in _kingdomRoads)
            foreach (KingdomRoadStretch stretch in road.Stretches)
            {
                if (stretch.Done) continue;
                float dx = position.x - stretch.Center.x;
                float dz = position.z - stretch.Center.z;
                // The comparison is against 112² = 12544, so a stretch exactly 112 blocks away
                // still counts.
                if (dx * dx + dz * dz > 112f * 112f) continue;
                // A stretch not yet flagged Done but already present in the structure records
                // counts as laid.
                if (!IsStructureRecorded(BuiltInWorldPackIds.FloatingIslandsDimension, stretch.Key)) return true;
            }
            return false;
        }

        /// <summary>
        /// Marks a stretch done and drops its queued writes. It then records the stretch as placed
        /// under the floating-islands dimension, creating that dimension's dictionary on first use.
        /// An existing record for the same key is left untouched, so calling this twice adds no
        /// duplicate.
        /// </summary>
        private void FinishKingdomRoadStretch(KingdomRoadStretch stretch)
        {
            stretch.Done = true;
            // Only the write lists are released; Chunks stays filled, and its count is used by the
            // log line below.
            stretch.Writes = null;
            if (!_structureRecords.TryGetValue(BuiltInWorldPackIds.FloatingIslandsDimension, out Dictionary<ContentKey, StructurePlacementSaveState> records))
            {
                records = new Dictionary<ContentKey, StructurePlacementSaveState>();
                _structureRecords.Add(BuiltInWorldPackIds.FloatingIslandsDimension, records);
            }
            if (!records.ContainsKey(stretch.Key))
            {
                // The record's address is the floored stretch centre, so a centre of (10.5, 64,
                // 20.5) is stored at block (10, 64, 20).
                records.Add(stretch.Key, new StructurePlacementSaveState(
                    stretch.Key,
                    StructureWorldAddress(Mathf.FloorToInt(stretch.Center.x), Mathf.FloorToInt(stretch.Center.y), Mathf.FloorToInt(stretch.Center.z)),
                    true));
            }
            Debug.Log("IXDEZA_KINGDOM_ROAD_LAID stretch=" + stretch.Key + " at=" + stretch.Center + " chunks=" + stretch.Chunks.Count);
        }

        /// <summary>
        /// Plans the road from the citadel's gate to the town's arrival point: the course is
        /// walked cell by cell, graded against the sampled ground, and cut into stretches of 24 cells.
        /// </summary>
        private KingdomRoad PlanKingdomRoad(IsekaiKingdomTowns.Town town, IsekaiStructureSite citadel, IsekaiStructureSite townSite, KingdomRoadPlanning planning)
        {
            // Without the gate anchor named by the town there is no departure point, and no road.
            if (!citadel.Blueprint.TryGetAnchor(town.CitadelGate, out WorldStructureAnchor anchor)) return null;
            int fromX = citadel.OriginX + anchor.X;
            int fromY = citadel.OriginY + anchor.Y;
            int fromZ = citadel.OriginZ + anchor.Z;
            // The road ends at the town site's arrival point, not its origin.
            int toX = townSite.ArrivalX, toY = townSite.ArrivalY, toZ = townSite.ArrivalZ;

            // Gives the larger distance from the arrival X to either X edge of the town footprint.
            // With origin 100, size 40 and arrival 115, this is max(15, 25) = 25.
            int townHalfWidth = Mathf.Max(townSite.ArrivalX - townSite.OriginX, townSite.OriginX + townSite.Blueprint.SizeX - townSite.ArrivalX);
            var watch = Stopwatch.StartNew();
            // When the search fails or its lattice would be too large, the corner course from
            // IsekaiKingdomTowns.RoadCorners is used instead.
            IReadOnlyList<(int X, int Z)> course = FindKingdomRoadCourse(fromX, fromZ, toX, toZ, townHalfWidth, citadel, townSite, planning)
                ?? IsekaiKingdomTowns.RoadCorners(fromX, fromZ, toX, toZ, townHalfWidth);
            // Timings are added into the shared planning object, so they accumulate over every
            // road it plans.
            planning.CourseMs += watch.Elapsed.TotalMilliseconds;

            var road = new KingdomRoad
            {
                Town = town,
                Path = new List<Vector3Int>(),
                Across = new List<Vector2Int>(),
                Bridge = new List<bool>(),
                Stretches = new List<KingdomRoadStretch>()
            };
            // Corners become unit steps; a leg that changes both axes is walked as an L, X first.
            for (int corner = 1; corner < course.Count; corner++)
            {
                (int X, int Z) previous = course[corner - 1], current = course[corner];
                // From (0,0) to (3,2), the legs are (0,0)→(3,0) and then (3,0)→(3,2).
                var legs = previous.X != current.X && previous.Z != current.Z
                    ? new[] { (previous.X, previous.Z, current.X, previous.Z), (current.X, previous.Z, current.X, current.Z) }
                    : new[] { (previous.X, previous.Z, current.X, current.Z) };
                foreach ((int x0, int z0, int x1, int z1) in legs)
                {
                    int stepX = Math.Sign(x1 - x0), stepZ = Math.Sign(z1 - z0);
                    int length = Mathf.Abs(x1 - x0) + Mathf.Abs(z1 - z0);
                    // Once the path holds cells, each leg starts at step 1 so its first cell, the
                    // previous leg's last, is not added twice. For the L above, the first leg adds
                    // 4 cells and the second adds 2, giving 6.
                    for (int step = road.Path.Count != 0 ? 1 : 0; step <= length; step++)
                    {
                        road.Path.Add(new Vector3Int(x0 + stepX * step, 0, z0 + stepZ * step));
                        // Across is the unit direction perpendicular to travel, with x as the X
                        // offset and y as the Z offset. A leg along X gives (0,1), so the road's
                        // width spreads along Z.
                        road.Across.Add(new Vector2Int(Mathf.Abs(stepZ), Mathf.Abs(stepX)));
                    }
                }
            }

            int total = road.Path.Count;
            // A course that collapses to a single cell gives no road.
            if (total < 2) return null;
            road.Ground = new float[total];
            float water = planning.Water;
            var levels = new int[total];
            var bridge = new bool[total];
            var xs = new int[total];
            var zs = new int[total];
            for (int index = 0; index < total; index++) { xs[index] = road.Path[index].x; zs[index] = road.Path[index].z; }
            // Fills road.Ground with one height per cell in a single batched call.
            planning.Sample(xs, zs, road.Ground);
            for (int index = 0; index < total; index++)
            {
                float ground = road.Ground[index];
                // Ground counts only if finite and at least 2. Anything else is treated as no
                // ground.
                bool valid = !float.IsNaN(ground) && !float.IsInfinity(ground) && ground >= 2f;
                bridge[index] = !valid || ground < water;
                // Underwater cells sit two above the water, so water at 40.3 gives level 42. Land
                // at 51.2 gives 52. Cells with no ground get int.MinValue, which is replaced
                // below.
                levels[index] = valid ? ground < water ? Mathf.RoundToInt(water + 2f) : Mathf.CeilToInt(ground) : int.MinValue;
            }

            // A cell with no ground holds the last known level, starting from the gate.
            int hold = fromY;
            // A run of missing cells at the very start takes the gate's height.
            for (int index = 0; index < total; index++) { if (levels[index] == int.MinValue) levels[index] = hold; else hold = levels[index]; }
            // Smoothed forward and backward so no cell is more than one block off its neighbour
            // or off the cell two back; the ends stay pinned to the gate and the arrival.
            int[] graded = new int[total];
            for (int index = 0; index < total; index++) graded[index] = levels[index];
            // The ends are pinned before smoothing, so the limits spread outward from the gate and
            // arrival heights.
            graded[0] = fromY;
            graded[total - 1] = toY;
            // Six forward-and-backward passes. A cell at 55 between neighbours at 50 is pulled to
            // 51 by the first clamp that reaches it.
            for (int pass = 0; pass < 6; pass++)
            {
                for (int index = 1; index < total; index++)
                {
                    // At index 1, index - 2 would be negative, so the limit is measured against
                    // cell 0.
                    int across = Mathf.Max(0, index - 2);
                    graded[index] = Mathf.Clamp(graded[index], graded[across] - 1, graded[across] + 1);
                    graded[index] = Mathf.Clamp(graded[index], graded[index - 1] - 1, graded[index - 1] + 1);
                }
                // The backward pass mirrors the forward one, so a high cell near the end is also
                // limited against the cells after it.
                for (int index = total - 2; index >= 0; index--)
                {
                    int across = Mathf.Min(total - 1, index + 2);
                    graded[index] = Mathf.Clamp(graded[index], graded[across] - 1, graded[across] + 1);
                    graded[index] = Mathf.Clamp(graded[index], graded[index + 1] - 1, graded[index + 1] + 1);
                }
                // The ends are re-pinned because the forward pass can move the last cell and the
                // backward pass the first.
                graded[0] = fromY;
                graded[total - 1] = toY;
            }
            // No single-cell pits between two higher neighbours (P5025611).
            FillKingdomRoadDips(graded);

            // A cell more than three blocks above its ground becomes a bridge.
            for (int index = 0; index < total; index++)
            {
                Vector3Int c = road.Path[index];
                road.Path[index] = new Vector3Int(c.x, graded[index], c.z);
                float ground = road.Ground[index];
                // With a graded level of 60, ground at 56.5 is below 57 and becomes a bridge;
                // ground at 57 does not. Cells flagged as water or no-ground stay bridges either
                // way.
                road.Bridge.Add(bridge[index] || ground < graded[index] - 3);
            }

            // The variant is the settlement folder, not its district (P4891388).
            string name = town.Site.Value.Substring(town.Site.Value.LastIndexOf('/') + 1);
            // One key per stretch, so a stretch only ever evicts its own overlap (P5008801).
            for (int from = 0; from < total; from += 24)
            {
                // Ranges are half-open. A 50-cell road gives stretches [0,24), [24,48) and [48,50)
                // with key suffixes 0, 1 and 2.
                int to = Mathf.Min(total, from + 24);
                // The centre is the middle cell, index 49 for [48,50), moved half a block to the
                // block's centre in X and Z.
                Vector3Int middle = road.Path[(from + to) / 2];
                road.Stretches.Add(new KingdomRoadStretch { Key = ContentKey.Parse("isekai:road/" + name + "_" + road.Stretches.Count), From = from, To = to, Center = new Vector3(middle.x + 0.5f, middle.y, middle.z + 0.5f) });
            }

            Stopwatch earthStopwatch = Stopwatch.StartNew();
            // Earthworks are planned after the stretches exist. The call returns its run count and
            // gives back the cut and fill totals that are logged below.
            long runs = PlanKingdomRoadEarthworks(road, planning, out long cut, out long fill);
            planning.EarthworksMs += earthStopwatch.Elapsed.TotalMilliseconds;
            int courseBridge = 0;
            // Counts the final bridge cells, including those raised more than three blocks above
            // the ground.
            foreach (bool spans in road.Bridge) if (spans) courseBridge++;
            Debug.Log("IXDEZA_KINGDOM_ROAD_PLANNED town=" + town.Site + " cells=" + total + " bridge=" + courseBridge + " stretches=" + road.Stretches.Count + " cut=" + cut + " fill=" + fill + " earthworkRuns=" + runs + " from=(" + fromX + "," + fromY + "," + fromZ + ") to=(" + toX + "," + toY + "," + toZ + ") courseMs=" + planning.CourseMs.ToString("F0") + " sampleMs=" + planning.SampleMs.ToString("F0") + " prefetchMs=" + planning.PrefetchMs.ToString("F0") + " earthworksMs=" + planning.EarthworksMs.ToString("F0"));
            return road;
        }

        /// <summary>
        /// A* over a four-block lattice around both ends: axis moves only, a cost for climbing,
        /// for cells without ground and for every bend; structure footprints are blocked.
        /// Returns the course's corners, or null when there is no course.
        /// </summary>
        private IReadOnlyList<(int X, int Z)> FindKingdomRoadCourse(int fromX, int fromZ, int toX, int toZ, int townHalfWidth, IsekaiStructureSite citadel, IsekaiStructureSite townSite, KingdomRoadPlanning planning)
        {
            // The search runs between points set back from both ends: 12 off the departure, 8 off the arrival.
            int departZ = fromZ - 12, arriveZ = toZ - 8;

            // The lattice spacing is 4 blocks, so each search cell stands for a 4-block step.
            const int coarse = 4;
            // The search box covers both set-back ends plus KingdomRoadSearchMargin on every side.
            int minX = Mathf.Min(fromX, toX) - KingdomRoadSearchMargin;
            int maxX = Mathf.Max(fromX, toX) + KingdomRoadSearchMargin;
            int minZ = Mathf.Min(departZ, arriveZ) - KingdomRoadSearchMargin;
            int maxZ = Mathf.Max(departZ, arriveZ) + KingdomRoadSearchMargin;
            int gridColumns = (maxX - minX) / coarse + 1;
            int Index(int column, int row) => row * gridColumns + column;
            int gridRows = (maxZ - minZ) / coarse + 1;
            // A lattice over 40,000 cells returns null, and the caller falls back to RoadCorners.
            if (gridColumns * gridRows > 40000) return null;
            // The origin is shifted so fromX and departZ land exactly on lattice points. With
            // fromX 103 and minX 70, (33 / 4) * 4 = 32, giving an origin of 71 and a start column
            // of 8.
            int originX = fromX - (fromX - minX) / coarse * coarse, originZ = departZ - (departZ - minZ) / coarse * coarse;

            // Every lattice ground resolved in ONE batch before the search.
            float[] ground = new float[gridColumns * gridRows];
            // Marks lattice points that lie within 2 blocks of any structure footprint in
            // planning.Sites.
            bool[] blocked = new bool[gridColumns * gridRows];
            float water = planning.Water;
            var sites = planning.Sites;
            var batchX = new int[gridColumns * gridRows];
            var batchZ = new int[gridColumns * gridRows];
            var heights = new float[gridColumns * gridRows];
            for (int y = 0; y < gridRows; y++)
            for (int x = 0; x < gridColumns; x++) { batchX[Index(x, y)] = originX + x * coarse; batchZ[Index(x, y)] = originZ + y * coarse; }
            // One sample call for the whole lattice, in the same row-major order used by Index.
            planning.Sample(batchX, batchZ, heights);
            for (int y = 0; y < gridRows; y++)
            for (int x = 0; x < gridColumns; x++)
            {
                int columnX = originX + x * coarse, rowZ = originZ + y * coarse;
                float height = heights[Index(x, y)];
                // No ground is NaN, ground under water is negative infinity.
                ground[Index(x, y)] = float.IsNaN(height) || float.IsInfinity(height) || height < 2f ? float.NaN : height < water ? float.NegativeInfinity : height;
                foreach (IsekaiStructureSite site in sites)
                    if (columnX >= site.OriginX - 2 && columnX < site.OriginX + site.Blueprint.SizeX + 2 && rowZ >= site.OriginZ - 2 && rowZ < site.OriginZ + site.Blueprint.SizeZ + 2)
                    { blocked[Index(x, y)] = true; break; }
            }
            // The start column and row are exact because of the alignment above. The goal is
            // rounded to the nearest lattice point and clamped inside the grid.
            int startColumn = (fromX - originX) / coarse, startRow = (departZ - originZ) / coarse;
            int goalColumn = Mathf.Clamp(Mathf.RoundToInt((toX - originX) / (float)coarse), 0, gridColumns - 1), goalRow = Mathf.Clamp(Mathf.RoundToInt((arriveZ - originZ) / (float)coarse), 0, gridRows - 1);
            int start = Index(startColumn, startRow), goal = Index(goalColumn, goalRow);
            // The start and goal are always opened, even when they fall within a footprint's
            // margin.
            blocked[start] = blocked[goal] = false;
            var cost = new float[gridColumns * gridRows];
            var from = new int[gridColumns * gridRows];
            // Unreached cells keep infinite cost and parent -1. The parent walk below uses -1 as
            // its stop.
            for (int index = 0; index < cost.Length; index++) { cost[index] = float.PositiveInfinity; from[index] = -1; }
            cost[start] = 0f;
            // Entries are ordered by priority and then by index, so two cells with equal priority
            // can both be in the set.
            var open = new SortedSet<(float Priority, int Index)>();
            open.Add((0f, start));
            // MANHATTAN, not chebyshev (P5014393): moves are along the axes only.
            float Heuristic(int cell) => (Mathf.Abs(cell % gridColumns - goalColumn) + Mathf.Abs(cell / gridColumns - goalRow)) * 4f;

            int expanded = 0;
            // Expansion stops after 60,000 nodes. The goal may still have a parent by then from an
            // earlier relaxation, and that path is used.
            while (open.Count > 0 && expanded < 60000)
            {
                var entry = open.Min; open.Remove(entry);
                int current = entry.Index;
                // Stops as soon as the goal is taken from the open set.
                if (current == goal) break;
                expanded++;
                int currentColumn = current % gridColumns, currentRow = current / gridColumns;
                for (int direction = 0; direction < 4; direction++)
                {
                    // FOUR-NEIGHBOURHOOD (P5014393).
                    int neighbourColumn = currentColumn + (direction == 0 ? 1 : direction == 1 ? -1 : 0);
                    // Directions 0 and 1 move one column right or left; 2 and 3 move one row up or
                    // down.
                    int neighbourRow = currentRow + (direction == 2 ? 1 : direction == 3 ? -1 : 0);
                    if (neighbourColumn < 0 || neighbourRow < 0 || neighbourColumn >= gridColumns || neighbourRow >= gridRows) continue;
                    int next = Index(neighbourColumn, neighbourRow);
                    if (blocked[next]) continue;
                    // The base cost equals the 4 blocks per lattice step that the heuristic
                    // charges, so the heuristic never overestimates this part of the cost.
                    float step = 4f;
                    float held = ground[current], ahead = ground[next];
                    // Entering a cell without usable ground, or under water, costs 14 more and no
                    // climb cost.
                    if (float.IsNaN(ahead) || float.IsNegativeInfinity(ahead)) step += 14f;
                    else if (!float.IsNaN(held) && !float.IsNegativeInfinity(held))
                    {
                        float rise = Mathf.Abs(ahead - held), flat = 2f;
                        // Each of the first 2 blocks of rise costs 0.5, and each block beyond
                        // costs 6. A rise of 5 costs 1 + 3 × 6 = 19, making the step 23. Leaving a
                        // cell without ground adds no climb cost.
                        step += rise <= flat ? rise * 0.5f : flat * 0.5f + (rise - flat) * 6f;
                    }
                    // A bend costs on top of the elevation.
                    if (from[current] >= 0 && (next - current) != (current - from[current])) step += 1.5f;
                    float candidate = cost[current] + step;
                    // Only a strictly cheaper cost replaces the stored one.
                    if (candidate >= cost[next]) continue;
                    // The old entry is removed under the exact priority it was added with, since
                    // its cost is unchanged and the heuristic is fixed.
                    if (!float.IsPositiveInfinity(cost[next])) open.Remove((cost[next] + Heuristic(next), next));
                    cost[next] = candidate;
                    from[next] = current;
                    open.Add((candidate + Heuristic(next), next));
                }
            }
            // The goal was never reached, so there is no course.
            if (from[goal] < 0) return null;

            // Back through the parents, start to goal; a corner wherever the direction changes.
            var path = new List<int>();
            // The walk ends at the start, whose parent is -1.
            for (int node = goal; node >= 0; node = from[node]) path.Add(node);
            path.Reverse();
            // The course leaves the gate straight along Z to the departure set-back, which is the
            // lattice start.
            var corners = new List<(int X, int Z)> { (fromX, fromZ), (fromX, departZ) };
            int axis = int.MinValue;
            for (int step = 1; step < path.Count; step++)
            {
                int move = path[step] - path[step - 1];
                // A corner is placed at the node where the move changes. Step 1 only sets the
                // first move, because the sentinel in axis never matches.
                if (move != axis && step > 1) corners.Add((originX + path[step - 1] % gridColumns * coarse, originZ + path[step - 1] / gridColumns * coarse));
                axis = move;
            }
            // The goal lattice point may be up to 2 blocks off (toX, arriveZ) after rounding. The
            // short leg between them may change both axes, and PlanKingdomRoad walks such a leg as
            // an L.
            corners.Add((originX + goalColumn * coarse, originZ + goalRow * coarse));
            corners.Add((toX, arriveZ));
            corners.Add((toX, toZ));
            // Working backwards lets RemoveAt drop repeated consecutive corners without shifting
            // the ones still to be checked.
            for (int split = corners.Count - 1; split > 0; split--)
            {
                (int X, int Z) moved = corners[split], earlier = corners[split - 1];
                if (moved.X == earlier.X && moved.Z == earlier.Z) corners.RemoveAt(split);
            }
            Debug.Log("IXDEZA_KINGDOM_ROAD_COURSE corners=" + corners.Count + " lattice=" + path.Count + " expanded=" + expanded);
            return corners;
        }

        /// <summary>
        /// Collects the writes of ONE stretch: its earthworks first, then for each cell the
        /// cleared headroom, the deck or ground under it, rails on bridge edges, ground fill
        /// below a deck on land, and posts under every sixth bridge cell.
        /// </summary>
        private void PrepareKingdomRoadStretch(KingdomRoad road, KingdomRoadStretch stretch)
        {
            // The stretch's writes, chunk list and cursor are reset on every call. A stretch that
            // is skipped below is left with empty lists.
            stretch.Writes = new Dictionary<ChunkCoord, List<VoxelWrite>>();
            stretch.Chunks = new List<ChunkCoord>();
            stretch.Cursor = 0;
            // If the dirt, deck or rail voxel is not resolved, the stretch is left with no writes.
            if (!_activePack.Content.TryResolve(KingdomRoadDirtKey, out ContentHandle dirt) || !dirt.IsValid
                || !_activePack.Content.TryResolve(KingdomRoadDeckKey, out ContentHandle deck) || !deck.IsValid
                || !_activePack.Content.TryResolve(KingdomRoadRailKey, out ContentHandle rail) || !rail.IsValid)
            { Debug.LogWarning("IXDEZA_KINGDOM_ROAD_SKIPPED stretch=" + stretch.Key + " reason=unresolved-voxel"); return; }
            VoxelValue groundValue = new VoxelValue(dirt), deckValue = new VoxelValue(deck), railValue = new VoxelValue(rail);
            var cells = new Dictionary<Vector3Int, VoxelValue>();
            // Set overwrites any earlier value at the same position, so later steps win. This is
            // why the earthworks come first.
            void Set(int x, int y, int z, VoxelValue value) => cells[new Vector3Int(x, y, z)] = value;

            // Earthworks first, so the road's own blocks win every coinciding column.
            VoxelValue moundTop = _activePack.Content.TryResolve(StructureMoundTopVoxel, out ContentHandle _mount) && _mount.IsValid
                    ? new VoxelValue(_mount) : groundValue;
            // The foundation voxel falls back to the plain ground voxel when it does not resolve.
            VoxelValue foundationValue = _activePack.Content.TryResolve(StructureFoundationVoxel, out ContentHandle _fnd) && _fnd.IsValid
                    ? new VoxelValue(_fnd) : groundValue;
            foreach (EarthworksRun run in stretch.Earthworks)
            {
                // Runs are checked with an argument of 2 here, against 0 for the final writes.
                if (IsKingdomRoadKeptOut(run.X, run.ToY, run.Z, 2)) continue;
                // Resolves the column's biome top and ground voxels. The mound-top and dirt values
                // are passed as the fallbacks.
                BiomeGroundAt(run.X, run.Z, moundTop, groundValue, out VoxelValue biomeTop, out VoxelValue biomeGround);
                VoxelValue fill;
                switch (run.Material)
                {
                    case EarthworksMaterial.Air: fill = VoxelValue.Empty; break;
                    case EarthworksMaterial.MoundTop: fill = biomeTop; break;
                    case EarthworksMaterial.TerracedGround: fill = biomeGround; break;
                    // Any other material uses the foundation voxel.
                    default: fill = foundationValue; break;
                }

                // An air run clears ten blocks above its top, and never digs into a road bed.
                int topY = run.Material == EarthworksMaterial.Air ? run.ToY + 10 : run.ToY;
                int topFromY = run.FromY;
                // If the column already has a road bed, clearing starts one block above it. A bed
                // at 40 and a run starting at 35 clear from 41.
                if (run.Material == EarthworksMaterial.Air && _kingdomRoadBeds != null
                    && _kingdomRoadBeds.TryGetValue(new Vector2Int(run.X, run.Z), out int bedFloor)) topFromY = Mathf.Max(topFromY, bedFloor + 1);
                // Both FromY and the top are filled inclusively.
                for (int y = topFromY; y <= topY; y++) Set(run.X, y, run.Z, fill);
            }

            for (int i = stretch.From; i < stretch.To; i++)
            {
                Vector3Int at = road.Path[i];
                Vector2Int across = road.Across[i];
                bool span = road.Bridge[i];
                float ground = road.Ground[i];
                // Offsets -2 to 2 make a five-wide band. The two outer columns are used only on
                // bridges, so roads on land are three blocks wide.
                for (int s = -2; s <= 2; s++)
                {
                    // Across gives the sideways direction, so the band lies across the direction
                    // of travel.
                    int worldX = at.x + across.x * s, worldZ = at.z + across.y * s;
                    bool side = s == -2 || s == 2;
                    if (side && !span) continue;
                    int deckY = at.y;
                    // Where another road bed already lies in this column, the deck is lifted to
                    // one block above it.
                    if (_kingdomRoadBeds != null && _kingdomRoadBeds.TryGetValue(new Vector2Int(worldX, worldZ), out int bed)) deckY = Mathf.Max(deckY, bed + 1);
                    // Headroom is cleared only where nothing else is queued.
                    for (int band = deckY; band <= deckY + 4; band++)
                        if (!cells.ContainsKey(new Vector3Int(worldX, band, worldZ)))
                            Set(worldX, band, worldZ, VoxelValue.Empty);
                    // deckY is the level walked on, so the surface block, deck on bridges or dirt
                    // on land, goes one block below it.
                    Set(worldX, deckY - 1, worldZ, span ? deckValue : groundValue);
                    // Rails stand on the outer columns at walking level, one block high.
                    if (span && side) Set(worldX, deckY, worldZ, railValue);

                    // On land the deck is filled down towards the ground, at most six blocks.
                    if (!span && !float.IsNaN(ground))
                    {
                        // The fill stops at one below the ground's ceiling or six blocks under the
                        // surface block, whichever is higher. With deckY 60 and ground 50.2, the
                        // floor is max(50, 53) = 53, so blocks 58 to 53 are filled.
                        int floor = Mathf.Max(Mathf.CeilToInt(ground) - 1, deckY - 1 - 6);
                        for (int y = deckY - 2; y >= floor; y--) Set(worldX, y, worldZ, groundValue);
                    }
                }

                // Posts under every sixth bridge cell that has ground, at most 32 blocks long.
                if (span && i % 6 == 0 && !float.IsNaN(ground) && !float.IsInfinity(ground) && ground >= 2f)
                {
                    // Posts sit at the two columns either side of the centre and run from at.y - 2
                    // down to the ground, at most 32 below the surface. With at.y 70 and ground
                    // 20, they stop at 37.
                    int posts = Mathf.Max(Mathf.FloorToInt(ground), at.y - 1 - 32);
                    for (int s = -1; s <= 1; s += 2)
                        for (int y = at.y - 2; y >= posts; y--) Set(at.x + across.x * s, y, at.z + across.y * s, deckValue);
                }
            }

            // Each position in the dictionary produces a single write, whatever steps set it.
            foreach (KeyValuePair<Vector3Int, VoxelValue> cell in cells)
            {
                // Positions that IsKingdomRoadKeptOut reports at margin 0 get no write.
                if (IsKingdomRoadKeptOut(cell.Key.x, cell.Key.y, cell.Key.z, 0)) continue;
                AddStructureWrite(stretch.Writes, stretch.Chunks, new VoxelWrite(
                    StructureWorldAddress(cell.Key.x, cell.Key.y, cell.Key.z),
                    cell.Value));
            }
        }

        /// <summary>
        /// Raises runs of at most two equal interior cells that lie below both neighbours to the
        /// lower of those neighbours.
        /// </summary>
        private static void FillKingdomRoadDips(int[] level)
        {
            int total = level.Length;
            // Runs up to four passes and stops early once a pass raises nothing, since raising one
            // dip can create a new one next to it.
            for (int pass = 0; pass < 4; pass++)
            {
                bool raised = false;
                for (int index = 1; index < total - 1; index++)
                {
                    int end = index;
                    while (end + 1 < total - 1 && level[end + 1] == level[index]) end++;
                    int before = level[index - 1], after = level[end + 1];
                    // A run of one or two cells below both neighbours is raised. [5,3,3,6] becomes
                    // [5,5,5,6], while [5,3,3,3,6] is left as it is.
                    if (end - index < 2 && before > level[index] && after > level[index])
                    {
                        int floor = Mathf.Min(before, after);
                        for (int i = index; i <= end; i++) level[i] = floor;
                        raised = true;
                    }
                    // The scan jumps past the whole run; the loop's increment then moves to the
                    // cell after it. Arrays shorter than three cells are never scanned.
                    index = end;
                }
                if (!raised) break;
            }
        }
    }
}
