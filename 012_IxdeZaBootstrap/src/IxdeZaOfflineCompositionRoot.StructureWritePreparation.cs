/*
 * Turns a structure site's blueprint into per-chunk voxel writes for placement in the world. A job
 * is created from a site with its blueprint boxes flattened into a cell array, may have its timber
 * swapped for the local biome's, and is then prepared against a context holding the host, fence
 * shapes, gate set, neighbours and sampled ground materials. Preparation walks every blueprint
 * cell and adds host clearance, earthworks and generated-cut clearance, always registering writes
 * and their chunks together through StructureWriteList. The resulting chunk list, write map,
 * marker, open-sky set and chunk order are stored back on the shared job object, with the marker's
 * chunk always placed last.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap;

public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
{
    /// <summary>
    /// Returns NaN when there is no environment or world, or when the 3D generator finds no
    /// surface. For a Terrain3DGenerator the search starts at maxHeight with a hint of the height
    /// span plus 8, e.g. minHeight 0 and maxHeight 100 give 108; any other generator falls back to
    /// the environment's own terrain height.
    /// </summary>
    private float GeneratorGroundHeight(double worldX, double worldZ)
    {
        if (environment == null || environment.world == null)
        {
            return float.NaN;
        }

        // The as-cast yields null for any other generator type, which selects the fallback at the
        // end.
        var terrainGenerator = environment.world.terrainGenerator as Terrain3DGenerator;
        if (terrainGenerator != null)
        {
            var topYHint =
                Mathf.CeilToInt(terrainGenerator.maxHeight - terrainGenerator.minHeight) + 8;
            return
                terrainGenerator.TryGetSurfaceYNear(worldX, terrainGenerator.maxHeight, worldZ,
                    topYHint, out var surfaceY)
                    ? (float)surfaceY
                    : float.NaN;
        }

        return environment.GetTerrainHeight(worldX, worldZ, false);
    }

    /// <summary>
    /// Reorders placement chunks from the given position outward, keeping the last chunk last.
    /// </summary>
    private static void OrderStructureChunksFrom(List<ChunkCoord> chunks, Vector3 from)
    {
        // With fewer than three chunks, at most one chunk comes before the marker, so there is
        // nothing to reorder.
        if (chunks.Count < 3)
        {
            return;
        }

        // The marker chunk stays last whatever the distance order.
        var manifest = chunks[chunks.Count - 1];
        chunks.RemoveAt(chunks.Count - 1);
        var sortable = new List<ChunkCoord>(chunks);
        // Each chunk's original position is recorded so that equal distances keep their prior
        // order, since List.Sort is not a stable sort.
        var keys = new Dictionary<ChunkCoord, int>(chunks.Count);
        for (var index = 0; index < chunks.Count; index++)
        {
            keys[chunks[index]] = index;
        }

        // Squared distance from the given position to the chunk centre, using 16-block chunks;
        // e.g. chunk (1,0,-1) has its centre at (24,8,-8). Squaring keeps the ordering and skips
        // the square root.
        float Distance(ChunkCoord chunk) =>
            (new Vector3(chunk.X * 16 + 16 * 0.5f,
                chunk.Y * 16 + 16 * 0.5f,
                chunk.Z * 16 + 16 * 0.5f) - from)
            .sqrMagnitude;

        sortable.Sort((left, right) =>
        {
            var compare = Distance(left).CompareTo(Distance(right));
            return compare != 0 ? compare : keys[left].CompareTo(keys[right]);
        });
        // The caller's list is rewritten in place, so callers holding that same list reference see
        // the new order, with the marker appended back at the end.
        chunks.Clear();
        chunks.AddRange(sortable);
        chunks.Add(manifest);
    }

    /// <summary>
    /// Chunks, other than the marker's, whose writes are all empty and which sit well above the
    /// highest lattice height around them.
    /// </summary>
    private static HashSet<ChunkCoord> FindStructureOpenSkyChunks(
        StructurePlacementJob job, Dictionary<ChunkCoord, List<VoxelWrite>> writes)
    {
        var result = new HashSet<ChunkCoord>();
        // With no height lattice, or one smaller than 2 by 2, no chunk can be judged and the set
        // stays empty.
        if (job.Heights == null || job.LatticeCountX < 2 || job.LatticeCountZ < 2)
        {
            return result;
        }

        foreach (var entry in writes)
        {
            if (entry.Key == job.Marker.Chunk)
            {
                continue;
            }

            var allEmpty = true;
            var writeList = entry.Value;
            // The scan stops at the first non-empty write.
            for (var index = 0; index < writeList.Count && allEmpty; index++)
            {
                allEmpty = writeList[index].Value.IsEmpty;
            }

            if (!allEmpty)
            {
                continue;
            }

            // The chunk's XZ extent is widened by one lattice step of 8 blocks on each side; chunk
            // X=2 covers 32..47, so the window is 24..56.
            var minX = entry.Key.X * 16 - 8;
            var maxX = entry.Key.X * 16 + 16 + 8;
            var minZ = entry.Key.Z * 16 - 8;
            var maxZ = entry.Key.Z * 16 + 16 + 8;
            // Window edges become lattice indices at spacing 8 from the lattice origin, clamped to
            // the grid; with LatticeX 0, 24 gives cell 3 and 56 gives cell 7.
            var cellMinX = Mathf.Max(0, Mathf.FloorToInt((minX - job.LatticeX) / 8f));
            var cellMaxX = Mathf.Min(job.LatticeCountX - 1, Mathf.CeilToInt((maxX - job.LatticeX) / 8f));
            var cellMinZ = Mathf.Max(0, Mathf.FloorToInt((minZ - job.LatticeZ) / 8f));
            var cellMaxZ = Mathf.Min(job.LatticeCountZ - 1, Mathf.CeilToInt((maxZ - job.LatticeZ) / 8f));
            // A window lying wholly outside the lattice leaves the chunk out of the set.
            if (cellMinX > cellMaxX || cellMinZ > cellMaxZ)
            {
                continue;
            }

            // NaN and infinite heights are ignored; if every sampled height is one of these,
            // highest stays at float.MinValue and the test below passes.
            var highest = float.MinValue;
            for (var row = cellMinZ; row <= cellMaxZ; row++)
            {
                for (var column = cellMinX; column <= cellMaxX; column++)
                {
                    // Heights are stored row by row, with LatticeCountX entries per row.
                    var height = job.Heights[row * job.LatticeCountX + column];
                    if (!float.IsNaN(height) && !float.IsInfinity(height) && height > highest)
                    {
                        highest = height;
                    }
                }
            }

            // The chunk's bottom must be more than 24 blocks above the highest height; with
            // highest 40, chunk Y=5 (bottom 80) qualifies but Y=4 (bottom 64) does not.
            if (entry.Key.Y * 16 > highest + 24f)
            {
                result.Add(entry.Key);
            }
        }

        return result;
    }

    /// <summary>
    /// Bilinear interpolation of the 8-block height lattice at a world column. Heights must be
    /// present. Clamping to Count minus 1.001 keeps column+1 and row+1 inside the grid. With
    /// LatticeX 0, worldX 20 gives fx 2.5, column 2 and tx 0.5.
    /// </summary>
    private static float StructureLatticeHeight(StructurePlacementJob job, int worldX, int worldZ)
    {
        var fx = Mathf.Clamp((worldX - job.LatticeX) / 8f, 0f,
            job.LatticeCountX - 1.001f);
        var fz = Mathf.Clamp((worldZ - job.LatticeZ) / 8f, 0f,
            job.LatticeCountZ - 1.001f);
        var column = (int)fx;
        var row = (int)fz;
        var tx = fx - column;
        var tz = fz - row;
        var h00 = job.Heights![row * job.LatticeCountX + column];
        var h10 = job.Heights[row * job.LatticeCountX + column + 1];
        var h01 = job.Heights[(row + 1) * job.LatticeCountX + column];
        var h11 = job.Heights[(row + 1) * job.LatticeCountX + column + 1];
        return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
    }

    /// <summary>
    /// Fails, leaving the job null, if any blueprint box voxel or the ward crystal voxel fails to
    /// resolve. Nominal and Site both start as the same site.
    /// </summary>
    private bool TryCreateStructurePlacementJob(IsekaiStructureSite site, out StructurePlacementJob? job)
    {
        job = null;
        if (!TryResolveStructureCells(site.Blueprint, null, out var cells))
        {
            return false;
        }

        if (!_activePack!.Content.TryResolve(IsekaiStructureBlueprints.WardCrystalVoxel, out var crystal) ||
            !crystal.IsValid)
        {
            return false;
        }

        job = new StructurePlacementJob
        {
            Nominal = site,
            Site = site,
            Cells = cells,
            WardCrystal = new VoxelValue(crystal)
        };
        return true;
    }

    /// <summary>
    /// Flattens the blueprint's boxes into one array indexed (y * sizeZ + z) * sizeX + x; in a
    /// 5x4x6 blueprint, cell x=1, y=2, z=3 sits at (2*6+3)*5+1 = 76. Cells no box covers keep the
    /// default, invalid handle, which later means empty.
    /// </summary>
    private bool TryResolveStructureCells(
        WorldStructureBlueprint blueprint, string? timberFamily, out ContentHandle[] cells)
    {
        var sizeX = blueprint.SizeX;
        var sizeY = blueprint.SizeY;
        var sizeZ = blueprint.SizeZ;
        cells = new ContentHandle[sizeX * sizeY * sizeZ];
        var boxes = blueprint.Boxes;
        for (var boxIndex = 0; boxIndex < boxes.Count; boxIndex++)
        {
            var box = boxes[boxIndex];
            var handle = default(ContentHandle);
            // Keys under the forest timber prefix are rewritten to the requested family with the
            // same suffix. If the new key does not parse or resolve, the handle stays invalid and
            // the box's own voxel is tried next.
            if (timberFamily != null &&
                box.Voxel.Value.StartsWith("built_in:voxel/timber/forest/",
                    StringComparison.Ordinal) &&
                ContentKey.TryParse(
                        "built_in:voxel/timber/" + timberFamily + "/" +
                        box.Voxel.Value.Substring("built_in:voxel/timber/forest/".Length),
                        out var timberKey))
            {
                _activePack!.Content.TryResolve(timberKey, out handle);
            }

            // One unresolvable box fails the whole call; the out array is then only partly filled.
            if (!handle.IsValid && (!_activePack!.Content.TryResolve(box.Voxel, out handle) ||
                                    !handle.IsValid))
            {
                return false;
            }

            // Box bounds are inclusive and must lie inside the blueprint size. Later boxes
            // overwrite earlier ones where they overlap.
            for (var y = box.MinY; y <= box.MaxY; y++)
            {
                for (var z = box.MinZ; z <= box.MaxZ; z++)
                {
                    for (var x = box.MinX; x <= box.MaxX; x++)
                    {
                        cells[(y * sizeZ + z) * sizeX + x] = handle;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The authored village family, but in the BIOME'S timber.
    /// </summary>
    private void UseLocalTimber(StructurePlacementJob job)
    {
        var site = job.Site;
        // The biome is sampled at the centre of the arrival column.
        var biome = environment!.GetBiome(new Vector3d(site.ArrivalX + 0.5, site.ArrivalY, site.ArrivalZ + 0.5));
        var family = IsekaiVillageBlueprints.TimberFamilyForBiome(biome != null ? biome.name : null);
        // A biome with no timber family keeps the authored cells and logs nothing.
        if (family == null)
        {
            return;
        }

        // If the substituted cells fail to resolve, the authored cells stay, but the family is
        // still logged.
        if (TryResolveStructureCells(site.Blueprint, family, out var cells))
        {
            job.Cells = cells;
        }

        UnityEngine.Debug.Log("IXDEZA_STRUCTURE_TIMBER site=" + site.Key + " biome=" +
                              (biome != null ? biome.name : "none") + " family=" + family);
    }

    private bool PrepareStructureWrites(StructurePlacementJob job)
    {
        // Synchronous path: the context, including ground sampling, is captured in full before the
        // writes are built.
        return PrepareStructureWritesCore(job, CaptureStructurePrepareContext(job));
    }

    private StructurePrepareContext CaptureStructurePrepareContext(StructurePlacementJob job)
    {
        var context = BeginStructurePrepareContext(job, null);
        var cursor = 0;
        // An unbounded budget lets sampling finish in this one call, so its completion result is
        // not needed.
        StepStructureGroundMaterials(context, ref cursor, long.MaxValue);
        return context;
    }

    private StructurePrepareContext BeginStructurePrepareContext(
        StructurePlacementJob job, List<IsekaiStructureSite>? neighbours)
    {
        // RoadKeepOut is a copy, made only when the keep-out set is non-empty and the site is in
        // the floating islands dimension.
        var context = new StructurePrepareContext
        {
            Host = StructureHostSite(job),
            Shapes = _shapePlacementCatalog?.Graph,
            Gates = new HashSet<ContentHandle>(),
            Neighbours = new List<IsekaiStructureSite>(),
            Site = job.Site,
            FollowsLand = StructureFollowLandEnabled &&
                          IsekaiKingdomTowns.FollowsLand(job.Site.Key),
            RoadKeepOut = _kingdomRoadKeepOut != null && _kingdomRoadKeepOut.Count > 0 &&
                          StructureSiteDimension(job.Nominal) ==
                              BuiltInWorldPackIds.FloatingIslandsDimension
                ? new HashSet<Vector2Int>(_kingdomRoadKeepOut)
                : null
        };
        // Gates and fence posts share one set, which fence arms treat as connectable neighbours.
        foreach (var key in IsekaiOpenableContent.Gates)
        {
            if (_activePack!.Content.TryResolve(key, out var gate) && gate.IsValid)
            {
                context.Gates.Add(gate);
            }
        }

        foreach (var key in StructureFencePosts())
        {
            if (_activePack!.Content.TryResolve(key, out var post) && post.IsValid)
            {
                context.Gates.Add(post);
            }
        }

        // Without a valid foundation voxel, HasFoundation stays false and both ground sampling and
        // the foundation pass are skipped. Turf and soil fall back to rock when they do not
        // resolve.
        var foundation = default(ContentHandle);
        ContentHandle turf = default;
        ContentHandle soil = default;
        if (_activePack!.Content.TryResolve(StructureFoundationVoxel, out foundation) &&
            foundation.IsValid)
        {
            _activePack.Content.TryResolve(StructureMoundTopVoxel, out turf);
            _activePack.Content.TryResolve(StructureMoundDirtVoxel, out soil);
            context.HasFoundation = true;
            context.Rock = new VoxelValue(foundation);
            context.Turf = turf.IsValid ? new VoxelValue(turf) : context.Rock;
            context.Soil = soil.IsValid ? new VoxelValue(soil) : context.Rock;
        }

        // SurfaceTerrain is set only when the overlay is enabled and the generator is a
        // Terrain3DGenerator with steps; AddGeneratedCutClearance runs only when it is set.
        if (VoxelGeneratedWriteOverlay.Enabled && environment != null &&
            environment.world != null &&
            environment.world.terrainGenerator is Terrain3DGenerator generatedTerrain &&
            generatedTerrain.Steps != null &&
            generatedTerrain.Steps.Length != 0)
        {
            GeneratorGroundHeight(0.5, 0.5);
            context.SurfaceTerrain = generatedTerrain;
            context.SurfaceScratchLength = generatedTerrain.Steps.Length;
        }

        // Neighbours passed in are used as given. Otherwise they are gathered from other jobs that
        // are settled or sited, in the same dimension, and not excluded by
        // IsStructureSpreadUnseenBy.
        if (neighbours != null)
        {
            context.Neighbours.AddRange(neighbours);
        }
        else
        {
            var siteDimension = StructureSiteDimension(job.Nominal);
            for (var otherIndex = 0; otherIndex < _structurePlacementJobs!.Count; otherIndex++)
            {
                var other = _structurePlacementJobs[otherIndex];
                if (other == job || !(other.Settled || other.Sited) ||
                    StructureSiteDimension(other.Nominal) != siteDimension ||
                    IsStructureSpreadUnseenBy(job, other))
                {
                    continue;
                }

                context.Neighbours.Add(other.Site);
            }
        }

        return context;
    }

    /// <summary>
    /// Samples the ground materials around the site's footprint within the given budget; true once
    /// the sampling is complete.
    /// </summary>
    private bool StepStructureGroundMaterials(
        StructurePrepareContext context, ref int cursor, long budgetMs)
    {
        if (!context.HasFoundation)
        {
            return true;
        }

        var site = context.Site!;
        var gmargin = StructureEarthworksSettings.Margin;
        context.Ground ??= BeginGroundMaterials(
            site.OriginX - gmargin, site.OriginZ - gmargin,
            site.OriginX + site.Blueprint.SizeX + gmargin,
            site.OriginZ + site.Blueprint.SizeZ + gmargin,
            context.Turf, context.Soil);
        var complete = StepGroundMaterials(context.Ground, ref cursor, budgetMs);
        if (!complete)
        {
            return false;
        }

        UnityEngine.Debug.Log("IXDEZA_STRUCTURE_GROUND site=" + site.Key + " biomes=" +
                              (context.Ground.Biomes.Length == 0 ? "none" : context.Ground.Biomes) +
                              " samples=" + (context.Ground.CountX * context.Ground.CountZ) + " ms=" +
                              context.Ground.SampleMs.ToString("F0") + " longestMs=" +
                              context.Ground.LongestMs.ToString("F1") + TakeGroundPointReport());
        return true;
    }

    /// <summary>
    /// Pillar voxels that fences connect to, like gates.
    /// </summary>
    private static IEnumerable<ContentKey> StructureFencePosts()
    {
        yield return ContentKey.Parse("built_in:voxel/stone/pillar");
        yield return ContentKey.Parse("built_in:voxel/brick/pillar");
        yield return ContentKey.Parse("built_in:voxel/sandstone/pillar");
        foreach (var species in BuiltInTimberCatalog.Species)
        {
            yield return ContentKey.Parse("built_in:voxel/timber/" + species + "/pillar");
        }
    }

    /// <summary>
    /// The elapsed time is added in the finally block, so PrepareMs grows whether preparation
    /// succeeds, fails or throws.
    /// </summary>
    private static bool PrepareStructureWritesCore(StructurePlacementJob job,
        StructurePrepareContext context)
    {
        var began = Stopwatch.GetTimestamp();
        try
        {
            return PrepareStructureWritesUntimed(job, context);
        }
        finally
        {
            StructureProfile(job).PrepareMs += StructureElapsedMs(began);
        }
    }

    private static bool PrepareStructureWritesUntimed(StructurePlacementJob job,
        StructurePrepareContext context)
    {
        var site = job.Site;
        var blueprint = site.Blueprint;
        var sizeX = blueprint.SizeX;
        var sizeY = blueprint.SizeY;
        var sizeZ = blueprint.SizeZ;
        var cells = job.Cells;
        // For grounded sites that do not carve below ground, empty cells under the ground layer
        // are skipped and the existing terrain is kept; otherwise empty cells from layer 0 upward
        // are written as Empty, which carves.
        var localStart = job.Grounded && !site.Options.CarvesBelowGround ? site.GroundLocalY : 0;
        var host = context.Host;
        // The marker is the block directly under the arrival point.
        var marker = StructureWorldAddress(site.ArrivalX, site.ArrivalY - 1, site.ArrivalZ);
        var writes = new Dictionary<ChunkCoord, List<VoxelWrite>>();
        var chunks = new List<ChunkCoord>();
        var markerValue = VoxelValue.Empty;
        var shapes = context.Shapes;
        var gates = context.Gates;
        // Land following is planned only for grounded sites without a host whose context enables
        // it.
        var follow = job.Grounded && host == null && context.FollowsLand
            ? PlanStructureLandFollow(job, context)
            : null;
        // The last chunk and its list are cached, because consecutive cells in a row usually share
        // a chunk.
        var chunk = default(ChunkCoord);
        List<VoxelWrite>? writeList = null;
        for (var localY = 0; localY < sizeY; localY++)
        {
            for (var localZ = 0; localZ < sizeZ; localZ++)
            {
                for (var localX = 0; localX < sizeX; localX++)
                {
                    var index = (localY * sizeZ + localZ) * sizeX + localX;
                    var handle = cells[index];
                    if (!handle.IsValid && localY < localStart)
                    {
                        continue;
                    }

                    // An empty ground-level cell with nothing built above or below it is left to the land.
                    if (!handle.IsValid && follow == null && job.Grounded && localY == site.GroundLocalY &&
                        localY + 1 < sizeY &&
                        !cells[((localY + 1) * sizeZ + localZ) * sizeX + localX].IsValid &&
                        (localY == 0 || !cells[((localY - 1) * sizeZ + localZ) * sizeX + localX].IsValid))
                    {
                        continue;
                    }

                    int heightAdjust = 0;
                    // When following land, bare columns are skipped entirely, each column is
                    // shifted up or down by its lift, and filled ground cells are replaced by the
                    // sheet voxel.
                    if (follow != null)
                    {
                        var column = localZ * sizeX + localX;
                        if (follow.Bare[column])
                        {
                            continue;
                        }

                        heightAdjust = follow.Lift[column];
                        if (handle.IsValid && follow.IsGround(cells, sizeX, sizeZ, localX, localY, localZ))
                        {
                            handle = follow.SheetAt(site, localX, localY, localZ);
                        }
                    }

                    // Fence arms look at same-layer neighbours in the original cells: index-1 is
                    // west, index+1 east, index-sizeX south and index+sizeX north. The edge checks
                    // keep neighbours inside the blueprint. A side connects if the shape graph
                    // allows it or the neighbour is a gate or post.
                    if (handle.IsValid && shapes != null &&
                        shapes.TryGetFence(handle, out var fenceFields, out var fenceMask))
                    {
                        var fenceArms = VoxelFenceMask.None;
                        if (localX > 0 && (shapes.CanConnect(fenceFields.DefaultContent,
                                cells[index - 1], VoxelFenceMask.West) ||
                                           gates.Contains(cells[index - 1])))
                        {
                            fenceArms |= VoxelFenceMask.West;
                        }

                        if (localX < sizeX - 1 && (shapes.CanConnect(fenceFields.DefaultContent,
                                cells[index + 1], VoxelFenceMask.East) ||
                                                   gates.Contains(cells[index + 1])))
                        {
                            fenceArms |= VoxelFenceMask.East;
                        }

                        if (localZ > 0 && (shapes.CanConnect(fenceFields.DefaultContent,
                                cells[index - sizeX], VoxelFenceMask.South) ||
                                           gates.Contains(cells[index - sizeX])))
                        {
                            fenceArms |= VoxelFenceMask.South;
                        }

                        if (localZ < sizeZ - 1 && (shapes.CanConnect(fenceFields.DefaultContent,
                                cells[index + sizeX], VoxelFenceMask.North) ||
                                                   gates.Contains(cells[index + sizeX])))
                        {
                            fenceArms |= VoxelFenceMask.North;
                        }

                        handle = fenceFields.ResolveFence(fenceArms);
                    }

                    // Cells inside the host's box are left to the host.
                    if (host != null &&
                        IsekaiCitadelBlueprints.IsInsideBox(host, site.OriginX + localX,
                            site.OriginY + localY, site.OriginZ + localZ))
                    {
                        continue;
                    }

                    // The land-follow lift moves only the Y coordinate.
                    var worldAddress = StructureWorldAddress(
                        site.OriginX + localX,
                        site.OriginY + localY + heightAdjust,
                        site.OriginZ + localZ);
                    var value = handle.IsValid ? new VoxelValue(handle) : VoxelValue.Empty;
                    // If several cells land on the marker address, the last one written wins.
                    if (worldAddress == marker)
                    {
                        markerValue = value;
                    }

                    // Any chunk not seen before is registered in both the map and the chunk list.
                    if (writeList == null || worldAddress.Chunk != chunk)
                    {
                        chunk = worldAddress.Chunk;
                        writeList = StructureWriteList(writes, chunks, chunk);
                    }

                    writeList.Add(new VoxelWrite(worldAddress, value));
                }
            }
        }

        // Host clearance runs before the foundation pass, so the foundation treats those clearance
        // cells as already written.
        if (job.Grounded && host != null)
        {
            AddStructureClearance(job, host, writes, chunks);
        }

        if (job.Grounded)
        {
            var earthworksBegan = Stopwatch.GetTimestamp();
            AddStructureFoundation(job, context, writes, chunks, follow);
            if (context.SurfaceTerrain != null)
            {
                AddGeneratedCutClearance(job, context, writes, chunks);
            }

            StructureProfile(job).EarthworksMs += StructureElapsedMs(earthworksBegan);
        }

        // Placement fails if the marker cell is empty or its chunk got no writes; nothing below is
        // then stored on the job.
        if (markerValue.IsEmpty || !chunks.Remove(marker.Chunk))
        {
            return false;
        }

        // The marker chunk is moved to the end of the list.
        chunks.Add(marker.Chunk);
        job.Chunks = chunks;
        job.Writes = writes;
        job.Marker = marker;
        job.MarkerValue = markerValue;
        // Open-sky chunks are found before any reordering; they form a set, so order does not
        // matter.
        job.OpenSky = FindStructureOpenSkyChunks(job, writes);
        if (host != null)
        {
            // Only hosted sites are reordered, outward from the host's arrival position.
            OrderStructureChunksFrom(chunks, StructureArrivalPosition(host));
        }

        // ChunkOrder maps each chunk to its final position in the list.
        job.ChunkOrder = new Dictionary<ChunkCoord, int>(chunks.Count);
        for (var index = 0; index < chunks.Count; index++)
        {
            job.ChunkOrder[chunks[index]] = index;
        }

        // Unwarded sites get a default ward core address.
        job.WardCore = site.Options.Warded
            ? StructureWorldAddress(site.WardCoreX, site.WardCoreY, site.WardCoreZ)
            : default(VoxelAddress);
        job.Cursor = 0;
        return true;
    }

    private static void AddStructureWrite(Dictionary<ChunkCoord, List<VoxelWrite>> writes, List<ChunkCoord> chunks,
        VoxelWrite write) =>
        StructureWriteList(writes, chunks, write.Address.Chunk).Add(write);

    /// <summary>
    /// Keeps the map and the chunk list in step; the list records chunks in the order they were
    /// first seen.
    /// </summary>
    private static List<VoxelWrite> StructureWriteList(Dictionary<ChunkCoord, List<VoxelWrite>> writes,
        List<ChunkCoord> chunks, ChunkCoord chunk)
    {
        if (!writes.TryGetValue(chunk, out var writeList))
        {
            writeList = new List<VoxelWrite>();
            writes.Add(chunk, writeList);
            chunks.Add(chunk);
        }

        return writeList;
    }

    /// <summary>
    /// Per-chunk bitset of written cells, returning true only the first time an address is marked.
    /// Local index 130 goes in word 2, bit 2. Each chunk's array has StructureClearanceMaxRise
    /// words, which must cover every local index.
    /// </summary>
    private static bool MarkStructureCellWritten(Dictionary<ChunkCoord, ulong[]> written, VoxelAddress address)
    {
        if (!written.TryGetValue(address.Chunk, out var bits))
        {
            bits = new ulong[StructureClearanceMaxRise];
            written.Add(address.Chunk, bits);
        }

        var localIndex = address.LocalIndex;
        var bit = 1UL << (localIndex & 63);
        if ((bits[localIndex >> 6] & bit) != 0)
        {
            return false;
        }

        bits[localIndex >> 6] |= bit;
        return true;
    }

    /// <summary>
    /// The foundation pass must not rewrite the building's own cells and must not double an edit
    /// across a chunk seam.
    /// </summary>
    private static void AddStructureFoundation(StructurePlacementJob job, StructurePrepareContext context,
        Dictionary<ChunkCoord, List<VoxelWrite>> writes, List<ChunkCoord> chunks,
        StructureLandFollow? follow = null)
    {
        if (!context.HasFoundation)
        {
            return;
        }

        var rock = context.Rock;
        var turf = context.Turf;
        var soil = context.Soil;
        var site = job.Site;
        var blueprint = site.Blueprint;
        var sizeX = blueprint.SizeX;
        var sizeY = blueprint.SizeY;
        var sizeZ = blueprint.SizeZ;
        var host = context.Host;
        var roads = context.RoadKeepOut;
        // The earthworks floor is the layer just below the blueprint's ground layer.
        var floor = site.OriginY + site.GroundLocalY - 1;
        System.Func<int, int, int>? followDepress = null;
        if (follow != null)
        {
            // The depression callback converts world columns to footprint-local ones before asking
            // the land-follow plan.
            followDepress = (worldX, worldZ) =>
                follow.DepressAt(sizeX, sizeZ, worldX - site.OriginX, worldZ - site.OriginZ);
        }
        var plan = EarthworksPlanner.Plan(
            site.OriginX, site.OriginZ, sizeX, sizeZ,
            (lx, lz) => StructurePlacementPlans.HollowInfluenced(site, host, lx, lz),
            floor, new EarthworksGround((int x, int z, out int groundY) => StructureSampledGround(job, x, z, out groundY)), StructureEarthworksSettings,
            (lx, lz) => GapFillsSealed(site, lx, lz, 4),
            (lx, lz) => site.OriginY + sizeY,
            followDepress
        );
        // Cells the building already writes are not rewritten by the plan.
        var seenPlanColumns = new Dictionary<ChunkCoord, ulong[]>(writes.Count);
        // Every write already made, building cells and clearance alike, is marked before the plan
        // runs.
        foreach (var writeList in writes.Values)
        {
            for (var index = 0; index < writeList.Count; index++)
            {
                MarkStructureCellWritten(seenPlanColumns, writeList[index].Address);
            }
        }

        foreach (var run in plan.Runs)
        {
            // Turf and soil are taken from the sampled ground at each run's column, overwriting
            // the locals; without sampling, the context's materials are used.
            if (context.Ground != null)
            {
                context.Ground.At(run.X, run.Z, out turf, out soil);
            }

            VoxelValue voxel;
            switch (run.Material)
            {
                case EarthworksMaterial.Empty: voxel = VoxelValue.Empty; break;
                case EarthworksMaterial.Turf: voxel = turf; break;
                case EarthworksMaterial.Soil: voxel = soil; break;
                // Any material other than Empty, Turf or Soil is written as rock.
                default: voxel = rock; break;
            }

            for (var y = run.FromY; y <= run.ToY; y++)
            {
                var address = StructureWorldAddress(run.X, y, run.Z);
                // Skips cells the building already wrote, and also cells an earlier run covered,
                // including across chunk seams.
                if (!MarkStructureCellWritten(seenPlanColumns, address))
                {
                    continue;
                }

                AddStructureWrite(writes, chunks, new VoxelWrite(address, voxel));
            }
        }

        job.WorkedGround = WorkedGroundOf(plan, site, sizeX, sizeZ, (lx, lz) =>
            StructurePlacementPlans.HollowInfluenced(site, host, lx, lz));
        // When following land, tidy depth also allows for the maximum rise, and the column lifts
        // are passed along.
        job.TidyColumns = follow != null
            ? StructureTidyColumns(site, plan, StructureEarthworksSettings.MaxCut +
                                               StructureLandFollowSettings.MaxRise, follow.Lift)
            : StructureTidyColumns(site, plan, StructureEarthworksSettings.MaxCut, null);
        if (follow != null)
        {
            UnityEngine.Debug.Log("IXDEZA_STRUCTURE_FOLLOW_LAND site=" + site.Key + " lifted=" +
                                  follow.Lifted + " sunk=" + follow.Sunk + " highest=" +
                                  follow.Highest + " lowest=" + follow.Lowest + " level=" +
                                  follow.LevelColumns + "/" + (sizeX * sizeZ) + " bare=" +
                                  follow.BareColumns + " sheet=" + follow.Sheet.IsValid +
                                  " cut=" + plan.CutVolume + " fill=" + plan.FillVolume);
        }

        // The plan's volumes and column counts are copied onto the job for later use.
        job.CutVolume = plan.CutVolume;
        job.FillVolume = plan.FillVolume;
        job.SkyColumns = plan.SkyColumns;
        job.FootprintColumns = plan.FootprintColumns;
    }
}
