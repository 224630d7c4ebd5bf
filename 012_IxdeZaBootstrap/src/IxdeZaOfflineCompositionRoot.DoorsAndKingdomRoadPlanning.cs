/*
 * Handles door interaction, wind exposure and planning and laying kingdom roads. A door is first
 * captured from the crosshair into _doorInteractionTarget, which TryExecuteDoorInteraction then
 * consumes. The capture records the chunk revision and content, so the command can be refused if
 * the voxel has changed. Column ground heights are memoized in dictionaries keyed by packed (x,
 * z). Road planning runs on a background task, one town at a time, starting from the royal
 * citadel. ServiceKingdomRoads drives the whole cycle each call and commits at most one chunk of
 * road writes per call.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
{
    /// <summary>
    /// Returns 0 when the world is not ready or an arrival hold is active. Any solid within 12
    /// units above head height counts as shelter. Otherwise five downward rays run from feet height
    /// + 1: one at the feet and four at 5 units out in 90° steps. Clearance is the largest drop
    /// from the feet to a hit. For example, hits 1, 3, 6, 0 and 4 below the feet give clearance 6.
    /// </summary>
    private float WindExposure()
    {
        if (!IsReady || controller == null || environment == null || !environment.initialized
            || IsTravelArrivalHeld)
        {
            return 0f;
        }

        Vector3 feet = controller.transform.position;
        // A solid directly above (a roofed hall, a lit cave) is shelter enough, in any world.
        VoxelHitInfo roof;
        if (environment.RayCast(new Vector3d(feet.x, feet.y + 1f, feet.z), Vector3.up,
                out roof, 12f))
        {
            return IxdeZaWorldAudio.ExposureFromClearance(0f, true);
        }

        // Starting at 0 means a hit above the feet, which gives a negative difference, never
        // lowers the result below 0.
        float clearance = 0f;
        const int offsets = 5;
        for (int i = 0; i < offsets; i++)
        {
            // For i = 1 to 4 the yaw is 90, 180, 270 and 360 degrees, so with the centre probe
            // there are five distinct columns.
            Vector3 probe = i == 0 ? feet
                : feet + Quaternion.Euler(0f, 90f * i, 0f) * Vector3.forward * 5f;
            VoxelHitInfo info;
            if (!environment.RayCast(new Vector3d(probe.x, feet.y + 1f, probe.z), Vector3.down,
                    out info, 40f))
            {
                // A single ray finding nothing within 40 units ends the scan and passes NaN
                // instead of a distance.
                return IxdeZaWorldAudio.ExposureFromClearance(float.NaN, false);
            }

            clearance = Mathf.Max(clearance, feet.y - (float)info.point.y);
        }

        return IxdeZaWorldAudio.ExposureFromClearance(clearance, false);
    }
    /// <summary>
    /// Both references are nulled after release, so a second call does nothing.
    /// </summary>
    public void DisposePortals()
    {
        _portalPresentation?.Dispose();
        _portalPresentation = null;
        if (_worldAudio != null) Destroy(_worldAudio);
        _worldAudio = null;
    }

    /// <summary>
    /// Builds the door catalog from _content and keeps it in _doorTransitions, which the capture
    /// and destination checks below also read. The distance callback passes the controller position
    /// only for the local actor and null for any other actor. Visibility and destination rules are
    /// delegated to IsDoorInteractionVisible and IsDoorDestinationAllowed.
    /// </summary>
    private VoxelStateInteractionCommandHandler CreateDoorInteractionHandler()
    {
        _doorTransitions = IxdeZaBuiltInPalette.CreateDoorTransitionCatalog(_content);
        return new VoxelStateInteractionCommandHandler(
            new VoxelStateInteractionService(
                VoxelCallers,
                _chunkRevisions,
                _doorTransitions,
                DoorInteractionRange,
                (actor, address) => IxdeZaVoxelToolUse.DistanceSquared(
                    environment,
                    actor == _actor && controller != null
                        ? controller.transform.position
                        : (Vector3?)null,
                    address),
                IsDoorInteractionVisible,
                IsDoorDestinationAllowed));
    }

    /// <summary>
    /// Clears the stored target first, so every early return leaves nothing for
    /// TryExecuteDoorInteraction to act on. The catalog is built lazily here if
    /// CreateDoorInteractionHandler has not run yet.
    /// </summary>
    private IxdeZaTargetUiSnapshot? CaptureDoorInteractionTargetSnapshot()
    {
        _doorInteractionTarget = default;
        if (!IsReady || controller == null || _backend == null || _chunkRevisions == null
            || _content == null)
        {
            return null;
        }

        _doorTransitions ??= IxdeZaBuiltInPalette.CreateDoorTransitionCatalog(_content);
        VoxelHitInfo hit = controller.crosshairHitInfo;
        // Requires the crosshair to resolve to an address holding non-empty content that the
        // catalog gives a primary door action.
        if (hit.chunk == null
            || !TryGetAddress(hit.chunk, hit.voxelIndex, out VoxelAddress address)
            || !VoxelCallers.TryRead(address, out VoxelValue source) || source.IsEmpty
            || !_doorTransitions.TryGetPrimaryAction(source.Content,
                out VoxelInteractionAction action))
        {
            return null;
        }

        // The revision and content captured now become the command's expectations, so a voxel
        // changed between aiming and using is rejected rather than toggled blindly.
        _doorInteractionTarget = new DoorInteractionTarget(
            address,
            _chunkRevisions.GetRevision(address.Chunk),
            source.Content,
            action);
        // OpenDoor selects the open label; any other action selects the close label.
        return new IxdeZaTargetUiSnapshot(
            BuiltInLocalizationKeys.TargetDoor,
            action == VoxelInteractionAction.OpenDoor
                ? BuiltInLocalizationKeys.ActionOpenDoor
                : BuiltInLocalizationKeys.ActionCloseDoor,
            true,
            IxdeZaTargetPrimaryActionKind.Interact);
    }

    /// <summary>
    /// Returns false unless a valid target was captured since the last successful use.
    /// </summary>
    private bool TryExecuteDoorInteraction()
    {
        DoorInteractionTarget target = _doorInteractionTarget;
        if (!target.IsValid)
        {
            return false;
        }

        // The cue is taken before Execute, while the voxel still holds the aimed-at content.
        IxdeZaBlockAudio.Cue audio = _blockAudio == null
            ? default
            : _blockAudio.CaptureHit(_backend, target.Address);
        WorldCommandResult result = Execute(new VoxelStateInteractionCommand(
            target.Address,
            target.ExpectedChunkRevision,
            target.ExpectedContent,
            target.Action));
        // On rejection the target is kept, so a retry reuses the same expectations until the next
        // capture replaces them.
        if (!result.IsAccepted)
        {
            SetRejectedStatus(result.Message);
            return false;
        }

        // Cleared after success, so repeating the action without a fresh capture returns false.
        _doorInteractionTarget = default;
        _blockAudio?.Play(audio, StockCameraRise);
        return CompleteAcceptedAction(target.Action == VoxelInteractionAction.OpenDoor
            ? "Đã mở cửa."
            : "Đã đóng cửa.");
    }

    /// <summary>
    /// The service calls this at execution time. It succeeds only for the local actor, and only
    /// while the crosshair still resolves to exactly this address.
    /// </summary>
    private bool IsDoorInteractionVisible(EntityId actor, VoxelAddress address)
    {
        if (actor != _actor || controller == null)
        {
            return false;
        }

        VoxelHitInfo hit = controller.crosshairHitInfo;
        return hit.chunk != null
               && TryGetAddress(hit.chunk, hit.voxelIndex, out VoxelAddress visible)
               && visible.Equals(address);
    }

    /// <summary>
    /// Content that the catalog gives no primary action is refused. When the resulting content's
    /// primary action would be OpenDoor, the voxel centre must be found. The controller collider
    /// (its own or the first one in its children) must also not intersect a 1-unit box at that
    /// centre. Having no collider counts as no overlap.
    /// </summary>
    private bool IsDoorDestinationAllowed(
        EntityId actor,
        VoxelAddress address,
        ContentHandle destination)
    {
        if (actor != _actor || controller == null || _doorTransitions == null
            || !_doorTransitions.TryGetPrimaryAction(destination,
                out VoxelInteractionAction action))
        {
            return false;
        }

        if (action != VoxelInteractionAction.OpenDoor)
        {
            return true;
        }

        if (!TryGetVoxelCenter(address, out Vector3 center))
        {
            return false;
        }

        Collider collider = controller.GetComponent<Collider>();
        if (collider == null)
        {
            collider = controller.GetComponentInChildren<Collider>();
        }
        return collider == null
               || !collider.bounds.Intersects(new Bounds(center, Vector3.one));
    }

    /// <summary>
    /// Chunk coordinates are scaled by 16 to get the chunk's world origin; for example, chunk (2,
    /// -1, 3) is looked up at (32, -16, 48). Missing or unpopulated chunks and out-of-range local
    /// indices return false.
    /// </summary>
    private bool TryGetVoxelCenter(VoxelAddress address, out Vector3 center)
    {
        center = default;
        if (environment == null)
        {
            return false;
        }

        VoxelChunk chunk = environment.GetChunk(
            new Vector3d(
                address.Chunk.X * 16d,
                address.Chunk.Y * 16d,
                address.Chunk.Z * 16d),
            false);
        if (chunk == null || !chunk.isPopulated || chunk.voxels == null
            || address.LocalIndex < 0 || address.LocalIndex >= chunk.voxels.Length)
        {
            return false;
        }

        center = (Vector3)environment.GetVoxelPosition(chunk, address.LocalIndex);
        return true;
    }

    /// <summary>
    /// The world is compared by reference, so loading another world or switching ActiveDimension
    /// discards every cached column height.
    /// </summary>
    private Dictionary<long, float> KingdomRoadGroundCache()
    {
        object world = environment != null ? environment.world : null;
        if (_kingdomRoadGround == null
            || _kingdomRoadGroundWorld != world
            || _kingdomRoadGroundDimension != ActiveDimension)
        {
            _kingdomRoadGround = new Dictionary<long, float>();
            _kingdomRoadGroundWorld = world;
            _kingdomRoadGroundDimension = ActiveDimension;
        }

        return _kingdomRoadGround;
    }

    /// <summary>
    /// x fills the high 32 bits and z, zero-extended, the low 32 bits, so the XOR acts as an OR and
    /// distinct pairs never collide. For example, x = 1 and z = -1 give 0x00000001FFFFFFFF.
    /// </summary>
    private static long KingdomRoadColumnKey(int x, int z)
    {
        return ((long)x << 32) ^ (uint)z;
    }

    /// <summary>
    /// Samples the column centre (x + 0.5, z + 0.5) once per cache lifetime; the value is stored
    /// whatever it is, so repeat lookups skip the generator.
    /// </summary>
    private float KingdomRoadGround(int x, int z)
    {
        Dictionary<long, float> cache = KingdomRoadGroundCache();
        long key = KingdomRoadColumnKey(x, z);
        if (cache.TryGetValue(key, out float ground))
        {
            return ground;
        }

        ground = GeneratorGroundHeight(x + 0.5, z + 0.5);
        cache[key] = ground;
        return ground;
    }

    /// <summary>
    /// xs, zs and into are parallel arrays. Hits fill into directly and misses are gathered.
    /// Without a Terrain3DGenerator with steps, or with fewer misses than
    /// StructureClearanceMaxRise, misses are computed one by one. Otherwise the first miss goes
    /// through KingdomRoadGround on the calling thread and the rest run in parallel.
    /// </summary>
    private void SampleKingdomRoadGround(int[] xs, int[] zs, float[] into)
    {
        int cells = xs.Length;
        Dictionary<long, float> cache = KingdomRoadGroundCache();
        List<int> todo = new List<int>(cells);
        for (int i = 0; i < cells; i++)
        {
            if (cache.TryGetValue(KingdomRoadColumnKey(xs[i], zs[i]), out float cached))
            {
                into[i] = cached;
            }
            else
            {
                todo.Add(i);
            }
        }

        if (todo.Count == 0)
        {
            return;
        }

        Terrain3DGenerator terrain = environment != null && environment.world != null
            ? environment.world.terrainGenerator as Terrain3DGenerator
            : null;
        int scratchLength = terrain != null && terrain.Steps != null ? terrain.Steps.Length : 0;
        if (terrain == null || scratchLength == 0 || todo.Count < StructureClearanceMaxRise)
        {
            foreach (int i in todo)
            {
                into[i] = KingdomRoadGround(xs[i], zs[i]);
            }

            return;
        }

        into[todo[0]] = KingdomRoadGround(xs[todo[0]], zs[todo[0]]);
        // The probe depth is the generator's height span rounded up plus 8; for example, minHeight
        // 10 and maxHeight 120.3 give 111 + 8 = 119.
        int depth = Mathf.CeilToInt(terrain.maxHeight - terrain.minHeight) + 8;
        double top = terrain.maxHeight;
        System.Threading.Tasks.Parallel.For(
            1,
            todo.Count,
            () => new float[scratchLength],
            (t, _, scratch) =>
            {
                int i = todo[t];
                into[i] = terrain.TryGetSurfaceYNear(xs[i] + 0.5, top, zs[i] + 0.5, scratch,
                    depth, out double ground) ? (float)ground : float.NaN;
                return scratch;
            },
            _ => { });
        // Every miss, including NaN results, is cached, so a failed column is not searched again
        // until the cache resets.
        foreach (int i in todo)
        {
            cache[KingdomRoadColumnKey(xs[i], zs[i])] = into[i];
        }
    }

    /// <summary>
    /// Returns null unless the terrain generator is a Terrain3DGenerator with steps. Otherwise it
    /// returns a snapshot with its own scratch buffer and an empty ground dictionary, separate from
    /// the main-thread cache.
    /// </summary>
    private KingdomRoadPlanning CaptureGroundSampler()
    {
        Terrain3DGenerator terrain = environment != null && environment.world != null
            ? environment.world.terrainGenerator as Terrain3DGenerator
            : null;
        int scratchLength = terrain != null && terrain.Steps != null ? terrain.Steps.Length : 0;
        if (terrain == null || scratchLength == 0)
        {
            return null;
        }

        GeneratorGroundHeight(0.5, 0.5);
        return new KingdomRoadPlanning
        {
            Terrain = terrain,
            ScratchLength = scratchLength,
            Scratch = new float[scratchLength],
            Depth = Mathf.CeilToInt(terrain.maxHeight - terrain.minHeight) + 8,
            Top = terrain.maxHeight,
            Ground = new Dictionary<long, float>(),
            Sites = new List<IsekaiStructureSite>()
        };
    }

    /// <summary>
    /// Unlike the road-ground cache, this ground dictionary resets only when the world object
    /// changes, not the dimension. RoadColumns and Ground are shared references, not copies. Water
    /// becomes negative infinity when the environment has no water.
    /// </summary>
    private KingdomRoadPlanning CaptureKingdomRoadPlanning()
    {
        object world = environment != null ? environment.world : null;
        if (_kingdomRoadPlanGround == null || _kingdomRoadPlanGroundWorld != world)
        {
            _kingdomRoadPlanGround = new Dictionary<long, float>();
            _kingdomRoadPlanGroundWorld = world;
        }

        KingdomRoadPlanning result = new KingdomRoadPlanning
        {
            Water = environment != null && environment.hasWater ? environment.waterLevel : float.NegativeInfinity,
            Sites = new List<IsekaiStructureSite>(),
            RoadColumns = _kingdomRoadColumns,
            Ground = _kingdomRoadPlanGround,
            MainThreadGround = (x, z) => GeneratorGroundHeight(x, z),
            AtCorner = true
        };
        Terrain3DGenerator terrain = environment != null && environment.world != null
            ? environment.world.terrainGenerator as Terrain3DGenerator
            : null;
        int scratchLength = terrain != null && terrain.Steps != null ? terrain.Steps.Length : 0;
        // Without a usable generator the terrain fields stay default, and PlanKingdomRoads then
        // plans on the calling thread.
        if (terrain != null && scratchLength > 0)
        {
            GeneratorGroundHeight(0.5, 0.5);
            result.Terrain = terrain;
            result.ScratchLength = scratchLength;
            result.Scratch = new float[scratchLength];
            result.Depth = Mathf.CeilToInt(terrain.maxHeight - terrain.minHeight) + 8;
            result.Top = terrain.maxHeight;
        }

        // Only non-spread jobs that are settled or sited, have a site, and belong to the
        // floating-islands dimension are passed as sites.
        foreach (StructurePlacementJob job in _structurePlacementJobs)
        {
            if (job.Spread)
            {
                continue;
            }

            if ((job.Settled || job.Sited) && job.Site != null
                && StructureSiteDimension(job.Nominal) == BuiltInWorldPackIds.FloatingIslandsDimension)
            {
                result.Sites.Add(job.Site);
            }
        }

        return result;
    }

    /// <summary>
    /// Reports whether road work is still to come. It is false outside the floating islands,
    /// without a citadel job, or when the citadel finished without building. It is true while a
    /// task runs or before road state exists for the current job list. Otherwise it is true only if
    /// some untried town has a job that is unfinished or built.
    /// </summary>
    private bool KingdomRoadPlanningPending()
    {
        if (ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension
            || _structurePlacementJobs == null)
        {
            return false;
        }

        if (_kingdomRoadTask != null)
        {
            return true;
        }

        StructurePlacementJob citadel = _structurePlacementJobs.Find(
            job => job.Nominal.Key == IsekaiCitadelBlueprints.RoyalCitadelSite);
        if (citadel == null || citadel.Finished && !citadel.Built)
        {
            return false;
        }

        if (_kingdomRoadsOwner != _structurePlacementJobs || _kingdomRoadsTried == null)
        {
            return true;
        }

        foreach (IsekaiKingdomTowns.Town town in IsekaiKingdomTowns.Towns)
        {
            if (_kingdomRoadsTried.Contains(town))
            {
                continue;
            }

            StructurePlacementJob job = _structurePlacementJobs.Find(
                item => item.Nominal.Key == town.Site);
            if (job != null && (!job.Finished || job.Built))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts completed stretches over every road; 0 before any road state exists.
    /// </summary>
    public int KingdomRoadStretchesLaid
    {
        get
        {
            int laid = 0;
            if (_kingdomRoads == null)
            {
                return 0;
            }

            foreach (KingdomRoad road in _kingdomRoads)
            {
                foreach (KingdomRoadStretch stretch in road.Stretches)
                {
                    if (stretch.Done)
                    {
                        laid++;
                    }
                }
            }

            return laid;
        }
    }

    /// <summary>
    /// Counts all stretches of the planned roads, done or not.
    /// </summary>
    public int KingdomRoadStretchesPlanned
    {
        get
        {
            int planned = 0;
            if (_kingdomRoads == null)
            {
                return 0;
            }

            foreach (KingdomRoad road in _kingdomRoads)
            {
                planned += road.Stretches.Count;
            }

            return planned;
        }
    }

    /// <summary>
    /// Road state is rebuilt whenever the job list instance changes. Planning advances only while
    /// the citadel is settled and not abandoned, and optionally waits out the travel veil. Laying
    /// waits out arrival holds, any unfinished floating-island structure within 96 units, and an
    /// unbuilt citadel. Only the first pending stretch in range is worked on, and every path that
    /// does work returns after one chunk.
    /// </summary>
    private void ServiceKingdomRoads(Vector3 actorPosition)
    {
        if (ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension
            || _structurePlacementJobs == null || environment == null || !environment.initialized)
        {
            return;
        }

        if (_kingdomRoadsOwner != _structurePlacementJobs)
        {
            _kingdomRoadsOwner = _structurePlacementJobs;
            _kingdomRoads = new List<KingdomRoad>();
            _kingdomRoadColumns = new HashSet<Vector2Int>();
            _kingdomRoadKeepOut = new HashSet<Vector2Int>();
            _kingdomRoadBeds = new Dictionary<Vector2Int, int>();
            _kingdomRoadsTried = new HashSet<IsekaiKingdomTowns.Town>();
            _kingdomRoadGround = null;
            _kingdomRoadPlanGround = null;
            _kingdomRoadTask = null;
        }

        StructurePlacementJob citadel = _structurePlacementJobs.Find(
            job => job.Nominal.Key == IsekaiCitadelBlueprints.RoyalCitadelSite);
        if (citadel != null && citadel.Settled && (!citadel.Finished || citadel.Built)
            && (!KingdomRoadsAfterVeil || !_travelVeilActive))
        {
            PlanKingdomRoads(citadel);
        }

        PrepareSitedKingdomTowns(actorPosition);
        if (_structureArrivalHold != null || _travelArrivalHoldActive)
        {
            return;
        }

        for (int i = 0; i < _structurePlacementJobs.Count; i++)
        {
            StructurePlacementJob job = _structurePlacementJobs[i];
            if (StructureSiteDimension(job.Nominal) == BuiltInWorldPackIds.FloatingIslandsDimension
                && !job.Finished && IsWithinStructureRange(job, actorPosition, 96f))
            {
                return;
            }
        }

        if (citadel == null || !citadel.Settled || !citadel.Built)
        {
            return;
        }

        for (int r = 0; r < _kingdomRoads.Count; r++)
        {
            KingdomRoad road = _kingdomRoads[r];
            foreach (KingdomRoadStretch stretch in road.Stretches)
            {
                if (stretch.Done)
                {
                    continue;
                }

                float dx = actorPosition.x - stretch.Center.x;
                float dz = actorPosition.z - stretch.Center.z;
                // 12544 is 112 squared, so stretches whose centre is more than 112 units away
                // horizontally are skipped.
                if (dx * dx + dz * dz > 12544f)
                {
                    continue;
                }

                // A stretch already recorded as a structure is marked done without writing again.
                if (IsStructureRecorded(BuiltInWorldPackIds.FloatingIslandsDimension, stretch.Key))
                {
                    stretch.Done = true;
                    continue;
                }

                // Writes are prepared lazily, the first time a stretch comes into range.
                if (stretch.Writes == null)
                {
                    PrepareKingdomRoadStretch(road, stretch);
                }

                // A stretch with no chunks to touch finishes at once and the loop moves on.
                if (stretch.Chunks.Count == 0)
                {
                    FinishKingdomRoadStretch(stretch);
                    continue;
                }

                ChunkCoord chunk = stretch.Chunks[stretch.Cursor];
                List<VoxelWrite> writes = stretch.Writes[chunk];
                if (!IsStructureChunkReadable(writes))
                {
                    RequestStructureChunk(chunk);
                    // Each call with the chunk unreadable counts one wait; the 901st gives up on
                    // the stretch.
                    if (++stretch.WaitFrames > 900)
                    {
                        stretch.Done = true;
                        Debug.LogWarning("IXDEZA_KINGDOM_ROAD_SKIPPED stretch=" + stretch.Key
                            + " reason=chunk-not-loaded");
                    }

                    return;
                }

                // Commits are ward-exempt; the chunk revision advances only on success.
                VoxelBackendResult commit = VoxelCallers.CommitWardExempt(chunk, writes);
                if (commit.IsSuccess)
                {
                    _chunkRevisions.CommitAccepted(chunk);
                }
                else
                {
                    Debug.LogWarning("IXDEZA_KINGDOM_ROAD_REJECTED stretch=" + stretch.Key
                        + " code=" + commit.Code);
                }

                // The cursor advances even after a rejected commit, so a failing chunk never
                // stalls the stretch.
                stretch.WaitFrames = 0;
                if (++stretch.Cursor >= stretch.Chunks.Count)
                {
                    FinishKingdomRoadStretch(stretch);
                }

                return;
            }
        }
    }

    /// <summary>
    /// Only one road task exists at a time. While it runs, the next town is settled ahead of time.
    /// Once it completes, the result is absorbed, and the same call may start planning for the next
    /// eligible town in Towns order.
    /// </summary>
    private void PlanKingdomRoads(StructurePlacementJob citadel)
    {
        if (_kingdomRoadTask != null)
        {
            if (!_kingdomRoadTask.IsCompleted)
            {
                SettleNextKingdomTown();
                return;
            }

            System.Threading.Tasks.Task<KingdomRoad> task = _kingdomRoadTask;
            _kingdomRoadTask = null;
            KingdomRoad road = null;
            // A faulted or cancelled task is logged and yields no road; the town stays marked
            // tried.
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.LogWarning("IXDEZA_KINGDOM_ROAD_FAULT town=" + _kingdomRoadTaskTown.Site
                    + " " + task.Exception?.GetBaseException());
            }
            else
            {
                road = task.Result;
            }

            Debug.Log("IXDEZA_KINGDOM_ROAD_PLANNED town=" + _kingdomRoadTaskTown.Site
                + " ms=" + _kingdomRoadTaskWatch.ElapsedMilliseconds
                + " ok=" + (road != null)
                + " veiled=" + (_travelVeilActive || _structureEntryWarmup)
                + " worker=True");
            if (road != null)
            {
                _kingdomRoads.Add(road);
                for (int i = 0; i < road.Path.Count; i++)
                {
                    Vector3Int step = road.Path[i];
                    Vector2Int across = road.Across[i];
                    // Each path step reserves a 7-column band across the road, 3 either side, as
                    // keep-out.
                    for (int k = -3; k <= 3; k++)
                    {
                        _kingdomRoadKeepOut.Add(new Vector2Int(step.x + across.x * k, step.z + across.y * k));
                    }

                    // The bed covers 3 columns, or 5 on bridge steps, at step.y - 1, keeping the
                    // highest bed already set. For example, step (10, 40, 5) going across (1, 0)
                    // sets (9, 5), (10, 5) and (11, 5) to 39.
                    int half = road.Bridge[i] ? 2 : 1;
                    for (int k = -half; k <= half; k++)
                    {
                        Vector2Int column = new Vector2Int(step.x + across.x * k, step.z + across.y * k);
                        if (!_kingdomRoadBeds.TryGetValue(column, out int bed) || step.y - 1 > bed)
                        {
                            _kingdomRoadBeds[column] = step.y - 1;
                        }
                    }
                }
            }
        }

        foreach (IsekaiKingdomTowns.Town town in IsekaiKingdomTowns.Towns)
        {
            if (_kingdomRoadsTried.Contains(town))
            {
                continue;
            }

            StructurePlacementJob job = _structurePlacementJobs.Find(
                item => item.Nominal.Key == town.Site);
            // Towns whose job is missing, or finished without building, are skipped and stay
            // untried.
            if (job == null || job.Finished && !job.Built)
            {
                continue;
            }

            // An unplaced town must settle first; planning resumes on a later call.
            if (!job.Settled && !job.Sited)
            {
                SettleKingdomTown(job);
                return;
            }

            _kingdomRoadsTried.Add(town);
            KingdomRoadPlanning planning = CaptureKingdomRoadPlanning();
            IsekaiStructureSite citadelSite = citadel.Site;
            IsekaiStructureSite townSite = job.Site;
            _kingdomRoadTaskTown = town;
            _kingdomRoadTaskWatch = System.Diagnostics.Stopwatch.StartNew();
            // FromResult runs the planner synchronously here; its road is absorbed on the next
            // call like any worker result.
            if (planning.Terrain == null)
            {
                _kingdomRoadTask = System.Threading.Tasks.Task.FromResult(
                    PlanKingdomRoad(town, citadelSite, townSite, planning));
                return;
            }

            _kingdomRoadTask = System.Threading.Tasks.Task.Run(
                () => PlanKingdomRoad(town, citadelSite, townSite, planning));
            return;
        }
    }

    /// <summary>
    /// Searches Towns, by reference, for entries after the town being planned. It stops at the
    /// first untried one whose job exists and is unfinished or built, settling it only if neither
    /// settled nor sited. If the current town is not in the list, nothing happens.
    /// </summary>
    private void SettleNextKingdomTown()
    {
        bool pastCurrent = false;
        foreach (IsekaiKingdomTowns.Town town in IsekaiKingdomTowns.Towns)
        {
            if (ReferenceEquals(town, _kingdomRoadTaskTown))
            {
                pastCurrent = true;
            }
            else if (pastCurrent && !_kingdomRoadsTried.Contains(town))
            {
                StructurePlacementJob job = _structurePlacementJobs.Find(
                    item => item.Nominal.Key == town.Site);
                if (job != null && (!job.Finished || job.Built))
                {
                    if (!job.Settled && !job.Sited)
                    {
                        SettleKingdomTown(job);
                    }

                    return;
                }
            }
        }
    }
}
}
