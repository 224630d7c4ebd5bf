/*
 * Handles the placement side of structures in the offline world: working out the reshaped ground
 * around a footprint, pulling the actor onto a newly built structure's arrival cell and holding it
 * there, recording and restoring placements through checkpoints, and an in-game review of the
 * structure in view. Placement records are kept in _structureRecords, keyed by dimension and then
 * by structure, while village ground groups live in _villageGroundRecords.
 * AdoptStructurePlacements and BeginStructurePlacements reset both maps, the Record methods add to
 * them, and CaptureStructureCheckpoint merges them back per dimension. ApplyStructureRecord turns
 * a record into a built job, which ServiceRecordedStructure finishes once the marker voxel can be
 * read. The review opens over two frames: targeting and the screenshot run first, and the window
 * is built a frame later.
 */
namespace IxdeZa.Bootstrap;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;

public sealed partial class IxdeZaOfflineCompositionRoot {
    /// <summary>
    /// For each earthworks run outside the footprint, stores one ground height per column under
    /// WorkedGroundKey. A fill run gives FromY-1, and a lower value replaces a higher one. A cut
    /// run gives ToY, and a higher value replaces a lower one. Each run is compared against
    /// whatever the column already holds, from either kind. Example: a fill with FromY 70 gives 69,
    /// and a later fill with FromY 65 lowers it to 64.
    /// </summary>
    private static System.Collections.Generic.Dictionary<long, int> WorkedGroundOf(
        IxdeZa.Core.World.EarthworksPlan plan,
        IxdeZa.Packs.Isekai.Runtime.IsekaiStructureSite site,
        int sizeX, int sizeZ,
        System.Func<int, int, bool> inFootprint) {
        var worked = new System.Collections.Generic.Dictionary<long, int>();
        foreach (var run in plan.Runs) {
            // dx and dz are relative to the footprint. Short-circuiting means inFootprint is only
            // called for cells inside the SizeX by SizeZ box.
            int dx = run.X - site.OriginX, dz = run.Z - site.OriginZ;
            bool inside = dx >= 0 && dz >= 0 && dx < sizeX && dz < sizeZ && inFootprint(dx, dz);
            if (inside) continue;
            long key = WorkedGroundKey(run.X, run.Z);
            // Runs of any material other than Fill or Cut leave the map unchanged.
            if (run.Material == IxdeZa.Core.World.EarthworksMaterial.Fill) {
                int groundTop = run.FromY - 1;
                worked[key] = worked.TryGetValue(key, out var prev) ? System.Math.Min(prev, groundTop) : groundTop;
            } else if (run.Material == IxdeZa.Core.World.EarthworksMaterial.Cut) {
                worked[key] = worked.TryGetValue(key, out var prev) ? System.Math.Max(prev, run.ToY) : run.ToY;
            }
        }
        return worked;
    }

    /// <summary>
    /// Puts x in the high 32 bits and z in the low 32 bits. The uint cast stops a negative z from
    /// sign-extending over x, so x=1, z=-1 packs to 0x00000001_FFFFFFFF.
    /// </summary>
    private static long WorkedGroundKey(int x, int z) { return ((long)x << 32) | (uint)z; }

    /// <summary>
    /// Each neighbour's footprint is widened by one cell on every side, so cells that touch it
    /// count as inside. With OriginX 10 and SizeX 5, x from 9 to 15 inclusive matches.
    /// </summary>
    private static bool IsInsideOtherSite(System.Collections.Generic.List<IxdeZa.Packs.Isekai.Runtime.IsekaiStructureSite> neighbours, int worldX, int worldZ) {
        for (int i = 0; i < neighbours.Count; i++) {
            var other = neighbours[i];
            if (worldX >= other.OriginX - 1 && worldX <= other.OriginX + other.Blueprint.SizeX
                && worldZ >= other.OriginZ - 1 && worldZ <= other.OriginZ + other.Blueprint.SizeZ) return true;
        }
        return false;
    }

    /// A freshly built structure pulls an actor who arrived from the sky onto its
    /// arrival cell, once the actor is within range of the structure.
    private void SnapActorOntoStructureArrival(StructurePlacementJob job) {
        // Needs a built job, a controller, a pending sky arrival and a site whose options allow
        // snapping.
        if (!job.Built || controller == null || !_structurePlacementSkyArrival || !job.Site.Options.SnapsArrival) return;
        var position = controller.transform.position;
        var arrival = StructureArrivalPosition(job.Site) + Vector3.up;
        // The sky-arrival flag stays set until the range check passes, so the snap is retried on
        // later calls until the actor comes close.
        if (!IsWithinStructureRange(job, position, 48f)) return;
        // Clearing the flag first means one sky arrival causes at most one snap.
        _structurePlacementSkyArrival = false;
        MoveActorToStructureArrival(arrival);
        // Arms the hold that HoldActorOnStructureArrival counts down each call.
        _structureArrivalHold = job;
        _structureArrivalHoldFrames = StructureArrivalHoldFrames;
        _structureArrivalSnapAt = Time.realtimeSinceStartup;
        if (ArrivalHoldByCondition && _travelVeilActive) FreezeControllerForTravelVeil();
        Debug.Log("IXDEZA_STRUCTURE_ARRIVAL_SNAP site=" + job.Site.Key);
    }

    /// Keeps the actor on the arrival cell for a number of frames: it is put back while
    /// nearby hosted builds still write, or when it drops beneath the cell.
    private void HoldActorOnStructureArrival(UnityEngine.Vector3 actorPosition) {
        if (_structureArrivalHold == null) return;
        // The post-decrement tests the old value, so a hold of N frames keeps working for N calls
        // and clears on call N+1. A missing controller also clears it.
        if (_structureArrivalHoldFrames-- <= 0 || controller == null) {
            _structureArrivalHold = null;
            return;
        }
        var arrival = StructureArrivalPosition(_structureArrivalHold.Site) + UnityEngine.Vector3.up;
        // Building counts as still under way while the arrival pin is not done, or while a hosted
        // job has pending chunks near the cell.
        bool hostedBuildWriting = !StructureArrivalPinDone() || IsHostedStructureWritingNear(_structureArrivalHold, arrival);
        // A drop counts only when the actor is more than PickupRadius below the cell and within 4
        // units of it on both x and z. Falling away to the side does not trigger a re-snap.
        bool dropped = actorPosition.y < arrival.y - PickupRadius
            && UnityEngine.Mathf.Abs(actorPosition.x - arrival.x) < 4f
            && UnityEngine.Mathf.Abs(actorPosition.z - arrival.z) < 4f;
        // When neither holds, the actor is left free to move.
        if (!hostedBuildWriting && !dropped) return;
        MoveActorToStructureArrival(arrival);
        if (dropped) Debug.Log("IXDEZA_STRUCTURE_ARRIVAL_RESNAP site=" + _structureArrivalHold.Site.Key);
    }

    /// True while an unfinished structure hosted by this one still has chunks to write
    /// near the arrival column; one that has not settled yet counts as busy.
    private bool IsHostedStructureWritingNear(StructurePlacementJob host, UnityEngine.Vector3 arrival) {
        // Uses 16-cell chunks. FloorToInt on a float division floors negative values, so x = -1
        // lands in chunk -1 rather than 0.
        int arrivalChunkX = UnityEngine.Mathf.FloorToInt(arrival.x / 16f);
        int arrivalChunkColumn = UnityEngine.Mathf.FloorToInt(arrival.y / 16f);
        int arrivalChunkZ = UnityEngine.Mathf.FloorToInt(arrival.z / 16f);
        for (int jobIndex = 0; jobIndex < _structurePlacementJobs.Count; jobIndex++) {
            var job = _structurePlacementJobs[jobIndex];
            // Only unfinished jobs whose Host option names this host's key are considered.
            if (job.Finished || !job.Nominal.Options.Host.IsValid || job.Nominal.Options.Host != host.Nominal.Key) continue;
            // A hosted job that has not settled, or has no chunk list yet, counts as busy straight
            // away.
            if (!job.Settled || job.Chunks == null) return true;
            // Starting at Cursor skips chunks the job has already written.
            for (int index = job.Cursor; index < job.Chunks.Count; index++) {
                var chunk = job.Chunks[index];
                // Only chunks in the 3x3 column of chunks around the arrival chunk are counted.
                if (UnityEngine.Mathf.Abs(chunk.X - arrivalChunkX) > 1 ||
                    UnityEngine.Mathf.Abs(chunk.Z - arrivalChunkZ) > 1) continue;
                // Only chunks from two below to one above the arrival chunk count.
                if (chunk.Y < arrivalChunkColumn - 2 || chunk.Y > arrivalChunkColumn + 1) continue;
                return true;
            }
        }
        return false;
    }

    /// Places the actor on the arrival cell and syncs its position with the ability authority.
    private void MoveActorToStructureArrival(UnityEngine.Vector3 arrival) {
        // Cancels any travel arrival hold before moving the actor.
        CancelTravelArrivalHold();
        var actorController = controller.GetComponent<UnityEngine.CharacterController>();
        // The CharacterController is turned off while the transform is set directly, because an
        // active one can override a direct position change.
        if (actorController != null) actorController.enabled = false;
        controller.transform.position = arrival;
        // DontRequireReceiver lets the message pass silently when no component handles
        // ResetVisualInterpolation.
        controller.SendMessage("ResetVisualInterpolation", UnityEngine.SendMessageOptions.DontRequireReceiver);
        if (actorController != null) actorController.enabled = true;
        IxdeZa.Core.Simulation.AbilityActorRuntimeSnapshot snapshot;
        // Without an ability authority, only the transform is moved.
        _abilityAuthority?.TrySynchronizePosition(_actor, new IxdeZa.Core.Simulation.AbilityVector(arrival.x, arrival.y, arrival.z), out snapshot);
    }

    // Turns a world cell into a chunk coordinate and a local index within the chunk.
    private static IxdeZa.Core.Kernel.VoxelAddress StructureWorldAddress(int worldX, int worldY, int worldZ) {
        // Example: world (-1, 70, 33) gives chunk (-1, 4, 2) and local (15, 6, 1). The index is 15
        // + 16*1 + 256*6 = 1567.
        int chunkX = UnityEngine.Mathf.FloorToInt(worldX / 16f);
        int chunkColumn = UnityEngine.Mathf.FloorToInt(worldY / 16f);
        int chunkZ = UnityEngine.Mathf.FloorToInt(worldZ / 16f);
        int localX = worldX - chunkX * 16;
        int localColumn = worldY - chunkColumn * 16;
        int localZ = worldZ - chunkZ * 16;
        // X varies fastest, then Z, then the column. ApplyStructureRecord reverses this layout.
        return new IxdeZa.Core.Kernel.VoxelAddress(
            new IxdeZa.Core.Kernel.ChunkCoord(chunkX, chunkColumn, chunkZ),
            localX + 16 * localZ + 256 * localColumn);
    }

    /// <summary>
    /// Counts structure records across all dimensions. Village ground records are not included.
    /// </summary>
    public int RecordedStructureCount {
        get {
            int total = 0;
            foreach (var pair in _structureRecords) total += pair.Value.Count;
            return total;
        }
    }

    /// True when a record of the structure exists in the given dimension.
    public bool IsStructureRecorded(IxdeZa.Core.Content.ContentKey dimension, IxdeZa.Core.Content.ContentKey structure) {
        return _structureRecords.TryGetValue(dimension, out var records) && records.ContainsKey(structure);
    }

    /// Replaces the structure and village ground records with those of a restored
    /// checkpoint; village ground groups of the ground dimension are kept apart.
    private void AdoptStructurePlacements(IxdeZa.Core.Persistence.StructurePlacementCheckpoint restored) {
        // Clears both maps, drops the job list and resets the opening session. A checkpoint is
        // marked as kept only when one is supplied.
        _structureRecords.Clear();
        _villageGroundRecords.Clear();
        _structureCheckpointKept = restored != null;
        _structurePlacementJobs = null;
        ResetOpeningSession();
        if (restored == null) return;
        for (int dimensionIndex = 0; dimensionIndex < restored.Dimensions.Count; dimensionIndex++) {
            var dimension = restored.Dimensions[dimensionIndex];
            var byStructure = new System.Collections.Generic.Dictionary<IxdeZa.Core.Content.ContentKey, IxdeZa.Core.Persistence.StructurePlacementSaveState>(dimension.Placements.Count);
            for (int placementIndex = 0; placementIndex < dimension.Placements.Count; placementIndex++) {
                var placement = dimension.Placements[placementIndex];
                // In the ground dimension, keys that start with the village prefix go to the
                // village map instead of the per-structure map.
                if (dimension.Dimension == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.GroundDimension &&
                    placement.Structure.Value.StartsWith(VillageGroundKeyPrefix, System.StringComparison.Ordinal)) {
                    _villageGroundRecords.Add(placement.Structure, placement);
                    continue;
                }
                // Dictionary.Add throws when a structure key repeats within one dimension. The
                // same applies to a repeated village key, or to a dimension that appears twice
                // with placements.
                byStructure.Add(placement.Structure, placement);
            }
            // A dimension left with no structure placements gets no entry.
            if (byStructure.Count > 0) _structureRecords.Add(dimension.Dimension, byStructure);
        }
        Debug.Log("IXDEZA_STRUCTURE_RECORDS restored=" + RecordedStructureCount);
    }

    private void BeginStructurePlacements() {
        // Resetting with null leaves no checkpoint kept. Keeping is then turned on only for the
        // DefaultArea pack, which also seeds the tracked village key that MayWorkVillageGround
        // requires.
        AdoptStructurePlacements(null);
        _structureCheckpointKept = _selectedPack == IxdeZaBuiltInPack.DefaultArea;
        if (_structureCheckpointKept) {
            _villageGroundRecords.Add(VillageGroundTrackedKey, new IxdeZa.Core.Persistence.StructurePlacementSaveState(
                VillageGroundTrackedKey,
                new IxdeZa.Core.Kernel.VoxelAddress(new IxdeZa.Core.Kernel.ChunkCoord(0, 0, 0), 0),
                false));
        }
        BeginOpeningRecord();
    }

    private IxdeZa.Core.Persistence.StructurePlacementCheckpoint CaptureStructureCheckpoint() {
        // Returns null when nothing is kept, so WithStructureCheckpoint hands back the image
        // unchanged.
        if (!_structureCheckpointKept) return null;
        var dimensions = new List<IxdeZa.Core.Persistence.StructurePlacementDimensionSaveState>(_structureRecords.Count);
        // added starts out true when there are no village records, so nothing gets merged.
        bool added = _villageGroundRecords.Count == 0;
        foreach (var pair in _structureRecords) {
            var placements = new List<IxdeZa.Core.Persistence.StructurePlacementSaveState>(pair.Value.Values);
            // Village records are appended once, to the ground dimension's placement list.
            if (!added && pair.Key == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.GroundDimension) {
                placements.AddRange(_villageGroundRecords.Values);
                added = true;
            }
            dimensions.Add(new IxdeZa.Core.Persistence.StructurePlacementDimensionSaveState(pair.Key, placements));
        }
        // When the ground dimension has no structure records, the village records get their own
        // ground dimension entry.
        if (!added) dimensions.Add(new IxdeZa.Core.Persistence.StructurePlacementDimensionSaveState(IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.GroundDimension, _villageGroundRecords.Values));
        return new IxdeZa.Core.Persistence.StructurePlacementCheckpoint(16, dimensions);
    }

    private IxdeZa.Core.Persistence.AbilitySaveImage WithStructureCheckpoint(IxdeZa.Core.Persistence.AbilitySaveImage image) {
        var structures = CaptureStructureCheckpoint();
        return structures == null ? image : image.WithStructures(structures);
    }

    /// <summary>
    /// Formats the key with the invariant culture so it reads the same under every locale. Example:
    /// stretch 2 and chunk (-3, 5) give the prefix followed by s2/-3/5.
    /// </summary>
    private static IxdeZa.Core.Content.ContentKey VillageGroundKey(int chunkX, int chunkZ, int stretch) {
        return IxdeZa.Core.Content.ContentKey.Parse(System.FormattableString.Invariant($"{VillageGroundKeyPrefix}s{stretch}/{chunkX}/{chunkZ}"));
    }

    /// <summary>
    /// Needs the tracked key, which is present in a DefaultArea session or a restored checkpoint
    /// that carries it. The key must not be recorded yet, and the total, tracked key included, must
    /// stay below VillageGroundRecordLimit.
    /// </summary>
    private bool MayWorkVillageGround(IxdeZa.Core.Content.ContentKey key) {
        return _villageGroundRecords.ContainsKey(VillageGroundTrackedKey) &&
               !_villageGroundRecords.ContainsKey(key) &&
               _villageGroundRecords.Count < VillageGroundRecordLimit;
    }

    private void RecordVillageGround(VillageGroundGroup group) {
        // The indexer overwrites any earlier record for the same group. The anchor is the chunk at
        // column 0 and index 0, marked grounded.
        _villageGroundRecords[group.Key] = new IxdeZa.Core.Persistence.StructurePlacementSaveState(
            group.Key,
            new IxdeZa.Core.Kernel.VoxelAddress(new IxdeZa.Core.Kernel.ChunkCoord(group.ChunkX, 0, group.ChunkZ), 0),
            true);
    }

    private void RecordStructurePlacement(StructurePlacementJob job) {
        // No record is made for a site without a valid dimension.
        var dimension = StructureSiteDimension(job.Nominal);
        if (!dimension.IsValid) return;
        if (!_structureRecords.TryGetValue(dimension, out var byStructure)) {
            byStructure = new Dictionary<IxdeZa.Core.Content.ContentKey, IxdeZa.Core.Persistence.StructurePlacementSaveState>();
            _structureRecords.Add(dimension, byStructure);
        }
        // The first record for a key wins. Later jobs with the same key are ignored, so they
        // produce no log entry and no home work spots.
        if (byStructure.ContainsKey(job.Nominal.Key)) return;
        var site = job.Site;
        byStructure.Add(job.Nominal.Key, new IxdeZa.Core.Persistence.StructurePlacementSaveState(
            job.Nominal.Key, StructureWorldAddress(site.ArrivalX, site.ArrivalY, site.ArrivalZ), job.Grounded));
        Debug.Log("IXDEZA_STRUCTURE_RECORDED site=" + job.Nominal.Key
            + " arrival=(" + site.ArrivalX + "," + site.ArrivalY + "," + site.ArrivalZ + ") grounded=" + job.Grounded);
        GiveHomeWorkSpotsOnRecord(dimension);
    }

    // A structure recorded by an earlier launch is not rebuilt: the job takes the
    // recorded arrival and counts as built. Returns false when there is no record.
    private bool ApplyStructureRecord(StructurePlacementJob job) {
        Dictionary<IxdeZa.Core.Content.ContentKey, IxdeZa.Core.Persistence.StructurePlacementSaveState> byStructure;
        IxdeZa.Core.Persistence.StructurePlacementSaveState record;
        if (!_structureRecords.TryGetValue(StructureSiteDimension(job.Nominal), out byStructure) ||
            !byStructure.TryGetValue(job.Nominal.Key, out record)) return false;
        // Reverses StructureWorldAddress. Example: chunk (-1, 4, 2) with index 1567 gives column
        // 6, x 15 and z 1567/16%16 = 1, which is world (-1, 70, 33).
        int localIndex = record.Anchor.LocalIndex;
        int localColumn = localIndex / 256;
        int worldX = record.Anchor.Chunk.X * 16 + localIndex % 16;
        int worldY = record.Anchor.Chunk.Y * 16 + localColumn;
        int worldZ = record.Anchor.Chunk.Z * 16 + localIndex / 16 % 16;
        var site = job.Nominal.WithArrival(worldX, worldY, worldZ);
        job.Site = site;
        job.Grounded = record.Grounded;
        // The job is set to built and settled but not finished, so ServiceRecordedStructure still
        // has to read the marker before it completes.
        job.Settled = true;
        job.Built = true;
        job.Finished = false;
        job.MarkerChecked = true;
        job.Recorded = true;
        // The marker is the cell directly below the arrival cell.
        job.Marker = StructureWorldAddress(site.ArrivalX, site.ArrivalY - 1, site.ArrivalZ);
        // A ward core address is set only for warded sites. Otherwise it takes the default value.
        job.WardCore = site.Options.Warded ? StructureWorldAddress(site.WardCoreX, site.WardCoreY, site.WardCoreZ) : new IxdeZa.Core.Kernel.VoxelAddress();
        return true;
    }

    private bool ServiceRecordedStructure(StructurePlacementJob job, bool sight = false) {
        if (!RegisterRecordedStructure(job)) return false;
        VoxelValue value;
        // Only whether the read succeeds matters. A failed read means the chunk is not available
        // yet, so it is requested and the job is retried on a later call.
        if (!VoxelCallers.TryRead(job.Marker, out value)) {
            // When only sighting, a marker beyond the view box is not requested.
            if (sight && IsBeyondStructureViewBox(job.Marker.Chunk)) return false;
            RequestStructureChunk(job.Marker.Chunk);
            NoteStructurePlacementWait(job, job.Marker.Chunk);
            return false;
        }
        // Once the marker can be read, the job finishes and may snap the actor.
        job.Finished = true;
        job.WaitFrames = 0;
        SnapActorOntoStructureArrival(job);
        return true;
    }

    // ----- Content review: in-game structure sight ----------------------------

    /// True while the review window is up.
    public bool IsStructureReviewOpen => _structureReviewWindow != null;

    /// <summary>
    /// Allowed when developer diagnostics are on, or when a command-line argument matches the
    /// review argument, ignoring case.
    /// </summary>
    private static bool StructureReviewAllowed =>
        IxdeZaDeveloperDiagnostics.Enabled
        || Array.Exists(System.Environment.GetCommandLineArgs(),
            argument => string.Equals(argument, ContentReviewCommandLineArgument, StringComparison.OrdinalIgnoreCase));

    private void ServiceStructureReview() {
        // Builds the window on the frame set by OpenStructureReview. The -1 value means no open is
        // pending.
        if (_structureReviewOpenFrame >= 0 && Time.frameCount >= _structureReviewOpenFrame) {
            _structureReviewOpenFrame = -1;
            BuildStructureReviewWindow();
        }

        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        if (keyboard == null) return;
        // While the window is open, only Escape or F8 are handled, and both close it.
        if (_structureReviewWindow != null) {
            if (keyboard.escapeKey.wasPressedThisFrame || keyboard.f8Key.wasPressedThisFrame) CloseStructureReview();
            return;
        }
        // F8 opens the review only when no open is pending, the review is allowed, no modifier key
        // is held and the player UI is not capturing input.
        if (!keyboard.f8Key.wasPressedThisFrame || _structureReviewOpenFrame >= 0
            || !StructureReviewAllowed) return;
        if (keyboard.ctrlKey.isPressed || keyboard.shiftKey.isPressed || keyboard.altKey.isPressed) return;
        if (_playerUi != null && _playerUi.InputCaptured) return;
        OpenStructureReview();
    }

    /// Reviews the structure in front of the player. Targeting and the screenshot run
    /// now; the window is built the next frame.
    public void OpenStructureReview() {
        if (_structureReviewWindow != null || _selectedPack != IxdeZaBuiltInPack.DefaultArea || !IsReady) return;
        // The target may be null. The window is still scheduled and gets the view data.
        _structureReviewTarget = FindStructureInView(out _structureReviewView);
        if (_structureReviewTarget != null) {
            ShowStructureReviewOutline(_structureReviewTarget);
            // The capture is taken before the window exists, so the shot shows the outline but not
            // the window.
            _structureReviewView.Screenshot = CaptureStructureReviewScreenshot(_structureReviewTarget);
        }
        _structureReviewOpenFrame = Time.frameCount + 1;
    }

    public void CloseStructureReview() {
        // Also cancels an open that is still pending.
        _structureReviewOpenFrame = -1;
        // The outline is hidden, not destroyed, and is reused on the next review.
        if (_structureReviewOutline != null) _structureReviewOutline.SetActive(false);
        if (_structureReviewWindow == null) return;
        Destroy(_structureReviewWindow);
        _structureReviewWindow = null;
        _structureReviewNote = null;
        _structureReviewStatus = null;
        _structureReviewKindButton = null;
        _structureReviewAgentButton = null;
        _playerUi?.SetStoryInputCaptured(false);
    }

    private void DestroyStructureReview() {
        CloseStructureReview();
        // The outline material is destroyed only here.
        if (_structureReviewMaterial != null) Destroy(_structureReviewMaterial);
        _structureReviewMaterial = null;
    }

    /// <summary>
    /// Lists only built jobs with a site in the active dimension. The list is empty when there are
    /// no jobs.
    /// </summary>
    private List<IxdeZaReviewableStructure> ReviewableStructures() {
        var structures = new List<IxdeZaReviewableStructure>();
        var records = _structurePlacementJobs;
        if (records == null) return structures;
        var active = ActiveDimension;
        for (int i = 0; i < records.Count; i++) {
            var job = records[i];
            if (job == null || !job.Built || job.Site == null || StructureSiteDimension(job.Nominal) != active) continue;
            structures.Add(DescribeStructure(job.Site));
        }
        return structures;
    }

    /// Register facts are optional: a structure the register doesn't know still shows
    /// the geometry the game placed.
    private static IxdeZaReviewableStructure DescribeStructure(IxdeZa.Packs.Isekai.Runtime.IsekaiStructureSite site) {
        var blueprint = site.Blueprint;
        // Looks up the blueprint key first, then the site key with the "plains" biome. The entry
        // may be null.
        var entry = IxdeZa.Packs.Isekai.Runtime.IsekaiStructureRegister.Find(blueprint.Key)
            ?? IxdeZa.Packs.Isekai.Runtime.IsekaiStructureRegister.ForSite(site.Key, "plains");
        var structure = new IxdeZaReviewableStructure {
            Key = (entry?.Key ?? blueprint.Key).Value,
            Site = site.Key.Value,
            OriginX = site.OriginX, OriginY = site.OriginY, OriginZ = site.OriginZ,
            SizeX = blueprint.SizeX, SizeY = blueprint.SizeY, SizeZ = blueprint.SizeZ,
            ArrivalX = site.ArrivalX, ArrivalY = site.ArrivalY, ArrivalZ = site.ArrivalZ,
        };
        if (entry != null) {
            structure.Name = entry.Name; structure.World = entry.WorldName; structure.Biome = entry.BiomeName;
            structure.Kind = entry.Kind; structure.Purpose = entry.Purpose;
            structure.Placement = entry.Placement; structure.Tool = entry.Tool;
        }
        return structure;
    }

    /// What the screen center points at: the structure picked along the view ray,
    /// and the voxel the ray hit.
    private IxdeZaReviewableStructure FindStructureInView(out IxdeZaStructureReviewView view) {
        // The view is filled with the player position even when no camera is found.
        view = new IxdeZaStructureReviewView { Source = "bản build" };
        var player = controller != null ? controller.transform.position : transform.position;
        view.PlayerX = player.x; view.PlayerY = player.y; view.PlayerZ = player.z;
        var camera = environment != null && environment.cameraMain != null ? environment.cameraMain : Camera.main;
        if (camera == null) return null;
        // The ray goes through the centre of the viewport.
        var ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        view.Yaw = camera.transform.eulerAngles.y;
        float hitDistance = 0f;
        VoxelHitInfo hit = default;
        // Voxel raycast out to StructureReviewReach, ignoring water. A cell is taken only when the
        // hit has a chunk and a non-negative voxel index.
        if (environment != null && environment.RayCast(ray.origin, ray.direction, out hit,
                distance: StructureReviewReach, layerMask: 0,
                colliderTypes: ColliderTypes.Simple, materialFilter: -1,
                onlyColliders: false, ignoreWater: IgnoreWaterOption.Ignore)
            && hit.chunk != null && hit.voxelIndex >= 0) {
            view.HasCell = true;
            // Flooring the voxel centre gives the integer cell.
            view.CellX = (int)System.Math.Floor(hit.voxelCenter.x);
            view.CellY = (int)System.Math.Floor(hit.voxelCenter.y);
            view.CellZ = (int)System.Math.Floor(hit.voxelCenter.z);
            view.Block = hit.voxel.type != null ? hit.voxel.type.name : "";
            hitDistance = hit.distance;
        }
        var structures = ReviewableStructures();
        int index = IxdeZaInGameStructureReviews.Pick(structures,
            ray.origin.x, ray.origin.y, ray.origin.z,
            ray.direction.x, ray.direction.y, ray.direction.z,
            StructureReviewReach,
            view.HasCell, view.CellX, view.CellY, view.CellZ, hitDistance);
        // A negative index means no structure was picked.
        var picked = index >= 0 ? structures[index] : null;
        Debug.Log("IXDEZA_STRUCTURE_REVIEW_PICK candidates=" + structures.Count
            + " picked=" + (picked != null ? picked.Key + "@" + picked.Site : "none")
            + (view.HasCell ? " cell=(" + view.CellX + "," + view.CellY + "," + view.CellZ + ")" : " cell=none"));
        return picked;
    }

    private static string StructureReviewFile() {
        // The environment variable overrides the default. A relative path is resolved against the
        // current directory.
        string configured = System.Environment.GetEnvironmentVariable("IXDEZA_CONTENT_REVIEW_FILE");
        if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
        // By default the file sits in ContentReview, one level above Application.dataPath.
        return Path.GetFullPath(Path.Combine(Application.dataPath, "..", "ContentReview", "ContentReviews.md"));
    }

    private static string StructureReviewFallbackFile() {
        return Path.Combine(Application.persistentDataPath, "ContentReview", "ContentReviews.md");
    }

    private static string CaptureStructureReviewScreenshot(IxdeZaReviewableStructure structure) {
        try {
            // Captures go into a folder next to the review file. "." is used when the path has no
            // directory.
            string folder = Path.Combine(Path.GetDirectoryName(StructureReviewFile()) ?? ".", "Captures-ingame");
            Directory.CreateDirectory(folder);
            // The name joins a file-safe key with a local timestamp to the second, so two captures
            // of one structure in the same second share a path.
            string name = IxdeZaInGameStructureReviews.FileSafe(structure.Key) + "-"
                + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png";
            string path = Path.Combine(folder, name);
            ScreenCapture.CaptureScreenshot(path);
            return path;
        } catch (Exception failure) {
            Debug.LogWarning("IXDEZA_STRUCTURE_REVIEW_SCREENSHOT_FAILED " + failure.Message);
            return "";
        }
    }

    private void ShowStructureReviewOutline(IxdeZaReviewableStructure structure) {
        // The material, parent object and line objects are created once and then reused.
        if (_structureReviewOutline == null) {
            // Tries URP Unlit first, then Sprites/Default. With neither available, no outline is
            // drawn.
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            if (shader == null) return;
            _structureReviewMaterial = new Material(shader){ name = "Structure review outline", hideFlags = HideFlags.DontSave };
            // Sets whichever color property the chosen shader has.
            if (_structureReviewMaterial.HasProperty("_BaseColor")) _structureReviewMaterial.SetColor("_BaseColor", StructureReviewOutline);
            if (_structureReviewMaterial.HasProperty("_Color")) _structureReviewMaterial.SetColor("_Color", StructureReviewOutline);
            _structureReviewOutline = new GameObject("IxdeZa Structure Review Outline") { hideFlags = HideFlags.DontSave };
            _structureReviewOutline.transform.SetParent(transform, false);
            // Creates UnnamedSpellDamage line objects. Later, only as many as the edge loop fills
            // are positioned.
            for (int edge = 0; edge < UnnamedSpellDamage; edge++) {
                var item = new GameObject("Edge " + edge) { hideFlags = HideFlags.DontSave };
                item.transform.SetParent(_structureReviewOutline.transform, false);
                var line = item.AddComponent<LineRenderer>();
                line.useWorldSpace = true; line.positionCount = 2; line.startWidth = line.endWidth = 0.18f;
                line.sharedMaterial = _structureReviewMaterial;
                line.startColor = line.endColor = Color.white;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
            }
        }
        var lines = _structureReviewOutline.GetComponentsInChildren<LineRenderer>(true);
        var corners = new Vector3[8];
        // Bit 0 picks min or max x, bit 1 picks y and bit 2 picks z. Corner 5 (binary 101) is
        // (OriginX+SizeX, OriginY, OriginZ+SizeZ).
        for (int corner = 0; corner < 8; corner++) corners[corner] = new Vector3(
            (corner & 1) == 0 ? structure.OriginX : structure.OriginX + structure.SizeX,
            (corner & 2) == 0 ? structure.OriginY : structure.OriginY + structure.SizeY,
            (corner & 4) == 0 ? structure.OriginZ : structure.OriginZ + structure.SizeZ);
        int shown = 0;
        // Each box edge is drawn once, from a corner with the axis bit clear to the corner with
        // that bit set. Eight corners times three axes gives 12 such pairs. Example: corner 0 on
        // axis 2 joins corner 0 to corner 4.
        for (int corner = 0; corner < 8; corner++) for (int axis = 0; axis < 3; axis++) {
            if ((corner & (1 << axis)) != 0 || shown >= lines.Length) continue;
            lines[shown].SetPosition(0, corners[corner]);
            lines[shown].SetPosition(1, corners[corner | (1 << axis)]);
            shown++;
        }
        _structureReviewOutline.SetActive(true);
    }
}
