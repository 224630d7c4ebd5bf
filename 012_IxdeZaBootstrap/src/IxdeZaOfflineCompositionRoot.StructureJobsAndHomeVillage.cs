/*
 * Drives structure placement in small steps and sites the home village. StepStructureJobsIn is
 * called repeatedly with a job list. Each call skips jobs that are finished, in another dimension
 * or out of range, and then does at most one unit of real work before returning: a site settle, a
 * marker read, or a chunk skip, register, request or commit. Each job keeps its own Cursor into
 * Chunks and its own wait and rejection counts. The shared _structureProgress counter goes up
 * whenever work advances. PlaceHomeVillage scores a sampled height grid for a flat, dry square,
 * then replaces every ground-dimension job with the village's own sites in a style picked from the
 * biome at the centre.
 */
using System;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using GameKit.Dependencies.Utilities;
using UnityEngine;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap {
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView {

        /// <summary>
        /// The loop continues past a job only when that job cannot act now; any step that does work
        /// returns, so the next call resumes at the same job. Recorded jobs are serviced first.
        /// Unsettled jobs get one settle attempt. Then a marker read decides whether the structure
        /// is already present. After that, each call handles one chunk at Cursor: skip it as open
        /// sky, register it, request it, or commit its writes. sight widens the range from
        /// near-only to every job and changes several of these branches.
        /// </summary>
        private void StepStructureJobsIn(List<StructurePlacementJob> jobs, Vector3 actorPosition, ContentKey? activeDimension, bool sight) {
            for (int jobIndex = 0; jobIndex < jobs.Count; jobIndex++) {
                StructurePlacementJob job = jobs[jobIndex];
                if (job.Finished) {
                    continue;
                }
                if (StructureSiteDimension(job.Nominal) != activeDimension) {
                    continue;
                }
                if (!(sight || IsEntryOrNearStructure(job, actorPosition))) {
                    continue;
                }
                if (job.Recorded) {
                    // The counter is read before and after servicing to tell whether the recorded
                    // job did any work this call.
                    int before = _structureProgress;
                    // Stop on a false result when out of sight, or when in sight and the counter
                    // moved; in sight with no progress, the next job gets a turn.
                    if (!ServiceRecordedStructure(job, sight) && (!sight || _structureProgress != before)) {
                        return;
                    }
                    continue;
                }
                StructureBuildProfile profile = StructureProfile(job);
                profile.Touch();
                if (!job.Settled) {
                    // While any settle is running on a worker, this job's or another's, in-sight
                    // jobs skip settling rather than start a second one.
                    if (sight && IsStructureSettleOnWorker(job)) {
                        continue;
                    } else if (sight && AnyStructureSettleOnWorker()) {
                        continue;
                    } else {
                        _structureProgress++;
                        // Only in sight and only for jobs without a valid host is the biome
                        // sampled. The extra flag is set only while the job is not yet Sited.
                        bool biomeSample = sight && !job.Nominal.Options.Host.IsValid;
                        bool act = biomeSample && !job.Sited;
                        // A true result with own set means the layout cannot be written. The job
                        // is then finished without being built, logged by whether it is a spread
                        // job.
                        if (SettleStructureSite(job, out bool own, false, biomeSample, act) && own) {
                            job.Finished = true;
                            if (job.Spread) {
                                NoteStructureSpreadLeftOut(job);
                            } else {
                                Debug.LogWarning("IXDEZA_STRUCTURE_PLACEMENT_SKIPPED site=" + job.Nominal.Key
                                    + " reason=unwritable-layout" + (job.SkipReason != null ? " detail=" + job.SkipReason : string.Empty));
                            }
                        }
                        // Return after the attempt whether it succeeded or not, so at most one
                        // site settles per call.
                        return;
                    }
                }
                if (StructureBuildHoldForTests != null && StructureBuildHoldForTests(job.Nominal.Key)) {
                    continue;
                }
                // In sight with the checkpoint kept, the marker counts as checked without any
                // voxel read.
                if (!job.MarkerChecked && sight && _structureCheckpointKept) {
                    job.MarkerChecked = true;
                }
                if (!job.MarkerChecked) {
                    // An unreadable marker means its chunk is not loaded. The chunk is requested,
                    // the wait is counted and the call ends.
                    if (!VoxelCallers.TryRead(job.Marker, out VoxelValue centerMarker)) {
                        RequestStructureChunk(job.Marker.Chunk);
                        NoteStructurePlacementWait(job, job.Marker.Chunk);
                        return;
                    }
                    job.MarkerChecked = true;
                    job.WaitFrames = 0;
                    _structureProgress++;
                    // Without the kept checkpoint, the structure counts as already present if the
                    // marker voxel holds the expected value, or if unfenced chunk revisions show
                    // history for the marker's chunk. It is then recorded as built with no writes.
                    if (!_structureCheckpointKept
                        && (centerMarker == job.MarkerValue
                            || (_chunkRevisions != null && !_chunkRevisions.IsRecoveryFenced && _chunkRevisions.HasRecordedHistory(job.Marker.Chunk)))) {
                        job.Finished = true;
                        job.Built = true;
                        RecordStructurePlacement(job);
                        SnapActorOntoStructureArrival(job);
                        continue;
                    }
                }
                // A last chunk passed over (open sky, registered, already clear) leaves the
                // cursor past the end: the job is placed.
                if (job.Cursor >= job.Chunks.Count) {
                    FinishPlacedStructure(job, profile);
                    return;
                }
                // Writes must hold a non-empty list for every chunk in Chunks; the lookup and the
                // readability probe both depend on it.
                ChunkCoord coord = job.Chunks[job.Cursor];
                List<VoxelWrite> writes = job.Writes[coord];
                bool chunkComplete = IsStructureChunkReadable(writes);
                // An open-sky chunk that is not loaded is passed over rather than waited for.
                if (!chunkComplete && job.OpenSky != null && job.OpenSky.Contains(coord)) {
                    profile.SkySkipped++;
                    job.WaitFrames = 0;
                    job.Cursor++;
                    _structureProgress++;
                    return;
                }
                // A chunk handled by registration advances the cursor without a commit.
                if (TryRegisterStructureChunk(job, coord, writes)) {
                    job.WaitFrames = 0;
                    job.Cursor++;
                    _structureProgress++;
                    return;
                }
                // An out-of-view chunk in sight does work only in the ward-core case. Otherwise
                // the job stays at this cursor and the loop moves on to the next job.
                if (sight && IsBeyondStructureViewBox(coord)) {
                    // Only a warded site whose current chunk is the ward core's chunk, with at
                    // least two chunks still after it, gets that chunk moved before the marker.
                    if (job.Cursor < job.Chunks.Count - 2 && job.Site.Options.Warded && coord == job.WardCore.Chunk) {
                        MoveStructureChunkBeforeMarker(job, job.Cursor);
                        _structureProgress++;
                        return;
                    }
                } else {
                if (!chunkComplete) {
                    int asked = 0;
                    // Requests look ahead from the cursor for chunks that are neither open sky nor
                    // readable. At most 8 are requested during entry warmup and 2 otherwise; for
                    // example, with warmup off and cursor at 3, the first two such chunks from
                    // index 3 on are asked for.
                    for (int watch = job.Cursor; watch < job.Chunks.Count && asked < (_structureEntryWarmup ? 8 : 2); watch++) {
                        if (job.OpenSky != null && job.OpenSky.Contains(job.Chunks[watch])) {
                            continue;
                        }
                        if (IsStructureChunkReadable(job.Writes[job.Chunks[watch]])) {
                            continue;
                        }
                        long askStart = System.Diagnostics.Stopwatch.GetTimestamp();
                        RequestStructureChunk(job.Chunks[watch]);
                        profile.GenerateMs += StructureElapsedMs(askStart);
                        profile.Generated++;
                        asked++;
                    }
                    NoteStructurePlacementWait(job, coord);
                    // While waiting, guests of this job may still be settled if this job is
                    // settled.
                    SettleStructureGuestsEarly(job, actorPosition, activeDimension);
                    return;
                }
                // The last chunk commits only after the earthworks are tidied; until then the job
                // waits on it.
                if (job.Cursor == job.Chunks.Count - 1 && !TidyStructureEarthworks(job)) {
                    NoteStructurePlacementWait(job, coord);
                    return;
                }
                if (!job.Nominal.Options.Host.IsValid) {
                    LiftTravelArrivalClearOf(job.Site);
                }
                long clearStart = System.Diagnostics.Stopwatch.GetTimestamp();
                // The clear check is tried only for open-sky chunks; IsStructureChunkAlreadyClear
                // needs every write to be empty and every target voxel to read empty.
                bool alreadyClear = job.OpenSky != null && job.OpenSky.Contains(coord) && IsStructureChunkAlreadyClear(writes);
                profile.ClearMs += StructureElapsedMs(clearStart);
                if (alreadyClear) {
                    profile.ClearSkipped++;
                    job.WaitFrames = 0;
                    job.Cursor++;
                    _structureProgress++;
                    return;
                } else {
                long commitStart = System.Diagnostics.Stopwatch.GetTimestamp();
                // The redraw sink is cached in a field and installed only for this commit. The
                // finally block removes it even if the commit throws.
                if (_backend != null) {
                    _backend.NeighbourhoodRedrawSink = _structureRedrawSink ?? (_structureRedrawSink = NoteStructureRedraw);
                }
                VoxelBackendResult result;
                try {
                    result = VoxelCallers.CommitWardExempt(coord, writes);
                } finally {
                    if (_backend != null) {
                        _backend.NeighbourhoodRedrawSink = null;
                    }
                }
                if (result.IsSuccess) {
                    if (_chunkRevisions != null) {
                        _chunkRevisions.CommitAccepted(coord);
                    }
                    _structureProgress++;
                }
                profile.CommitMs += StructureElapsedMs(commitStart);
                if (result.IsSuccess) {
                    profile.Committed++;
                }
                // Each failed commit counts a rejection. The warning is logged on the first
                // rejection and again when the limit is reached, not in between.
                if (!result.IsSuccess) {
                    job.Rejections++;
                    if (job.Rejections == 1 || job.Rejections == StructurePlacementMaxRejections) {
                        Debug.LogWarning("IXDEZA_STRUCTURE_PLACEMENT_REJECTED site=" + job.Site.Key +
                                         " chunk=" + coord + " code=" + result.Code + " message=" + result.Message);
                    }
                    // At the limit the job is finished but not Built, which
                    // IsTravelArrivalClaimedByStructure then ignores.
                    if (job.Rejections >= StructurePlacementMaxRejections) {
                        job.Finished = true;
                    }
                    return;
                }
                // A successful commit resets the wait count. Finishing on the last chunk here
                // saves a separate call that would only see the cursor past the end.
                job.WaitFrames = 0;
                job.Cursor++;
                if (job.Cursor >= job.Chunks.Count) {
                    FinishPlacedStructure(job, profile);
                }
                return;
                }
                }
            }
        }

        /// <summary>
        /// Marks the job finished and built, records it, clears its growth-round site, logs
        /// placement and timing figures, and then moves the actor onto the arrival point.
        /// </summary>
        private void FinishPlacedStructure(StructurePlacementJob job, StructureBuildProfile profile) {
            job.Finished = true;
            job.Built = true;
            RecordStructurePlacement(job);
            ClearGrowthRoundSite(job);
            Debug.Log("IXDEZA_STRUCTURE_PLACED site=" + job.Site.Key +
                      " chunks=" + job.Chunks.Count + " openSky=" + (job.OpenSky != null ? job.OpenSky.Count : 0) +
                      " arrival=(" + job.Site.ArrivalX + "," + job.Site.ArrivalY + "," + job.Site.ArrivalZ + ")");
            Debug.Log("IXDEZA_STRUCTURE_PROFILE site=" + job.Site.Key + " " + profile.Describe()
                      + " visitPaintMs=" + _structureVisitPaintMs.ToString("F0")
                      + " visitDetailMs=" + _structureVisitDetailMs.ToString("F0")
                      + StructureGenerationSummary() + StructureGenerationCutSummary(job));
            SnapActorOntoStructureArrival(job);
        }

        /// <summary>
        /// Converts a Stopwatch tick delta to milliseconds; for example, with Frequency 10,000,000,
        /// a delta of 25,000 ticks gives 2.5 ms.
        /// </summary>
        private static double StructureElapsedMs(long start) {
            return (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// Only a settled host lets its guests settle early, and every qualifying guest is tried in
        /// one pass. A guest qualifies if it names this host's nominal key, is unfinished,
        /// unsettled and unrecorded, is in the active dimension and is within 96 units of the
        /// actor. None of the settle flags are set.
        /// </summary>
        private void SettleStructureGuestsEarly(StructurePlacementJob host, Vector3 actorPosition, ContentKey? activeDimension) {
            if (!host.Settled) {
                return;
            }
            for (int jobIndex = 0; jobIndex < _structurePlacementJobs.Count; jobIndex++) {
                StructurePlacementJob job = _structurePlacementJobs[jobIndex];
                if (job == host || job.Finished || job.Settled || job.Recorded || job.Nominal.Options.Host != host.Nominal.Key) {
                    continue;
                }
                if (StructureSiteDimension(job.Nominal) != activeDimension || !IsWithinStructureRange(job, actorPosition, 96f)) {
                    continue;
                }
                StructureProfile(job).Touch();
                if (SettleStructureSite(job, out bool own, false, false, false) && own) {
                    job.Finished = true;
                    Debug.LogWarning("IXDEZA_STRUCTURE_PLACEMENT_SKIPPED site=" + job.Nominal.Key
                        + " reason=unwritable-layout" + (job.SkipReason != null ? " detail=" + job.SkipReason : string.Empty));
                }
            }
        }

        public bool TryGetHomeVillageCenter(out Vector3 center) {
            // The centre is filled in from the fields whatever the result, offset by 0.5 to the
            // block middle; only a true return means a village was placed.
            center = new Vector3(_homeVillageCenterX + 0.5f, 0f, _homeVillageCenterZ + 0.5f);
            return _homeVillagePlaced;
        }

        public string HomeVillageStyle { get { return _homeVillageStyle; } }

        /// <summary>
        /// Bounds apply only to a finite world with positive extents; otherwise every point passes.
        /// For example, with extents.x 500 and margin 24, worldX must be within 476 of center.x.
        /// </summary>
        private bool IsInsideWorldBounds(int worldX, int worldZ, int margin) {
            WorldDefinition definition = environment != null ? environment.world : null;
            if (definition == null || definition.infinite || definition.extents.x <= 0f || definition.extents.z <= 0f) {
                return true;
            }
            return Mathf.Abs(worldX - definition.center.x) <= definition.extents.x - margin &&
                   Mathf.Abs(worldZ - definition.center.z) <= definition.extents.z - margin;
        }

        /// <summary>
        /// The result is cached after the first search. When the environment is not initialized
        /// yet, it returns false without caching so a later call can retry.
        /// </summary>
        private bool TryFindHomeVillageSquare(out int bestX, out int bestZ, out float bestSpread) {
            bestX = _homeVillageSquareX;
            bestZ = _homeVillageSquareZ;
            bestSpread = _homeVillageSquareSpread;
            if (_homeVillageSquareKnown) {
                return true;
            }
            if (environment == null || !environment.initialized) {
                return false;
            }
            // The grid is 51 by 49 ground heights sampled every 16 blocks from -400, covering x
            // -400..400 and z -400..368, each taken at a block's middle.
            int gridW = 51;
            int gridH = 49;
            int originX = -400;
            int originZ = -400;
            float[] grid = new float[gridW * gridH];
            for (int gz = 0; gz < gridH; gz++) {
                for (int gx = 0; gx < gridW; gx++) {
                    grid[gz * gridW + gx] = GeneratorGroundHeight(originX + gx * 16 + 0.5, originZ + gz * 16 + 0.5);
                }
            }
            float waterTop = environment.waterLevel + 1f;
            float bestScore = float.MaxValue;
            bestSpread = float.NaN;
            bestX = 0;
            bestZ = 0;
            // The candidate ranges keep every window inside the grid. Each window spans five
            // samples either side in x and five back, three forward in z: 99 samples, or x ±80 and
            // z -80..+48 blocks around the centre.
            for (int ccz = 5; ccz < gridH - 3; ccz++) {
                for (int ccx = 5; ccx < gridW - 5; ccx++) {
                    float minH = float.MaxValue;
                    float maxH = float.MinValue;
                    bool dry = true;
                    // Any NaN, infinite or below-water sample rejects the window. The outer
                    // condition on dry ends the row scan after the inner break.
                    for (int dz = ccz - 5; dz <= ccz + 3 && dry; dz++) {
                        for (int dx = ccx - 5; dx <= ccx + 5; dx++) {
                            float h = grid[dz * gridW + dx];
                            if (float.IsNaN(h) || float.IsInfinity(h) || h < waterTop) {
                                dry = false;
                                break;
                            }
                            if (h < minH) {
                                minH = h;
                            }
                            if (h > maxH) {
                                maxH = h;
                            }
                        }
                    }
                    if (!dry) {
                        continue;
                    }
                    int squareCX = originX + ccx * 16;
                    int squareCZ = originZ + ccz * 16;
                    // The two corners match the window extent, each kept 24 blocks inside the
                    // world edge.
                    if (!IsInsideWorldBounds(squareCX - 80, squareCZ - 80, 24) ||
                        !IsInsideWorldBounds(squareCX + 80, squareCZ + 48, 24)) {
                        continue;
                    }
                    float spread = maxH - minH;
                    // Distance from the origin adds a small penalty. For example, a square at
                    // (160, 0) with spread 2 scores 2 + 3.2 = 5.2 and loses to a square at the
                    // origin with spread 4.
                    float focalSlack = 0.02f * Mathf.Sqrt((float)squareCX * squareCX + (float)squareCZ * squareCZ);
                    // The strict comparison keeps the first-found candidate on ties, in scan order
                    // of lower z then lower x.
                    if (spread + focalSlack >= bestScore) {
                        continue;
                    }
                    bestScore = spread + focalSlack;
                    bestSpread = spread;
                    bestX = squareCX;
                    bestZ = squareCZ;
                }
            }
            // With no dry candidate the result is still cached as (0, 0) with a NaN spread, and
            // true is returned.
            _homeVillageSquareKnown = true;
            _homeVillageSquareX = bestX;
            _homeVillageSquareZ = bestZ;
            _homeVillageSquareSpread = bestSpread;
            _homeVillageSquareSamples = grid.Length;
            return true;
        }

        public bool TryGetHomeVillageApproach(out Vector3 approach) {
            approach = default(Vector3);
            if (!TryFindHomeVillageSquare(out int cx, out int cz, out _)) {
                return false;
            }
            // The approach lies 76 blocks toward lower z from the centre, inside the window's
            // 80-block edge on that side, with y left at 0.
            approach = new Vector3(cx + 0.5f, 0f, cz + -76 + 0.5f);
            return true;
        }

        private void PlaceHomeVillage() {
            if (!TryFindHomeVillageSquare(out int cx, out int cz, out float spread)) {
                return;
            }
            _homeVillagePlaced = true;
            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            _homeVillageCenterX = cx;
            _homeVillageCenterZ = cz;
            float centerGround = GeneratorGroundHeight(cx + 0.5, cz + 0.5);
            // When no ground height is found, the biome is null and the style is chosen from a
            // null name.
            BiomeDefinition centerBiome = float.IsNaN(centerGround) ? null : environment.GetBiome(new Vector3d(cx + 0.5, centerGround, cz + 0.5));
            _homeVillageStyle = IsekaiVillageBlueprints.StyleForBiome(centerBiome != null ? centerBiome.name : null);
            // Re-home cleanly: drop any ground-dimension structures left from an earlier placement and
            // write the village's own style there instead.
            for (int i = _structurePlacementJobs.Count - 1; i >= 0; i--) {
                if (_structurePlacementJobs[i].Nominal.Options.Dimension == BuiltInWorldPackIds.GroundDimension) {
                    _structurePlacementJobs.RemoveAt(i);
                }
            }
            IReadOnlyList<IsekaiStructureSite> village = IsekaiVillageBlueprints.HomeVillageSites(
                BuiltInWorldPackIds.GroundDimension, _homeVillageStyle, cx, cz);
            int integrated = 0;
            for (int i = 0; i < village.Count; i++) {
                // Sites that produce a job get their record applied before joining the list; the
                // rest are only counted and reported in one warning.
                if (TryCreateStructurePlacementJob(village[i], out StructurePlacementJob job)) {
                    ApplyStructureRecord(job);
                    _structurePlacementJobs.Add(job);
                } else {
                    integrated++;
                }
            }
            PlanVillageGrounds(village);
            if (integrated > 0) {
                Debug.LogWarning("IXDEZA_VILLAGE_SKIPPED buildings=" + integrated
                    + " reason=unresolved-voxel style=" + _homeVillageStyle);
            }
            Debug.Log("IXDEZA_VILLAGE_SITED center=(" + cx + "," + cz + ") style=" + _homeVillageStyle
                + " biome=" + (centerBiome != null ? centerBiome.name : "none")
                + " buildings=" + village.Count + " spread=" + (float.IsNaN(spread) ? "no-ground" : spread.ToString("F1"))
                + " samples=" + _homeVillageSquareSamples + " ms=" + timer.ElapsedMilliseconds);
        }

        /// <summary>
        /// Only three writes are probed: first, middle and last. For 10 writes that is indices 0, 5
        /// and 9, and one readable probe is enough. An empty list would throw on the first index.
        /// </summary>
        private bool IsStructureChunkReadable(List<VoxelWrite> writes) {
            return VoxelCallers.TryRead(writes[0].Address, out _)
                   || VoxelCallers.TryRead(writes[writes.Count / 2].Address, out _)
                   || VoxelCallers.TryRead(writes[writes.Count - 1].Address, out _);
        }

        /// <summary>
        /// The first loop checks the planned values without reading voxels, so the reads run only
        /// for all-empty write lists. An unreadable target counts as not clear.
        /// </summary>
        private bool IsStructureChunkAlreadyClear(List<VoxelWrite> writes) {
            for (int i = 0; i < writes.Count; i++) {
                if (!writes[i].Value.IsEmpty) {
                    return false;
                }
            }
            for (int i = 0; i < writes.Count; i++) {
                if (!VoxelCallers.TryRead(writes[i].Address, out VoxelValue value) || !value.IsEmpty) {
                    return false;
                }
            }
            return true;
        }

        private void RequestStructureChunk(ChunkCoord coord) {
            if (environment == null || !environment.initialized) {
                return;
            }
            // The chunk coordinate is scaled by 16 per axis, so (2, -1, 3) gives (32, -16, 48).
            Vector3d center = new Vector3d(coord.X * 16d, coord.Y * 16d, coord.Z * 16d);
            VoxelChunk chunk = environment.GetChunk(center, true);
            // The area check runs only for a chunk that exists but is not populated yet.
            if (chunk != null && !chunk.isPopulated) {
                environment.ChunkCheckArea(center, Vector3.zero, false);
            }
        }

        /// <summary>
        /// Counts one wait per call and logs once when the count reaches 600. Callers reset
        /// WaitFrames when the job advances, but WaitLogged stays set.
        /// </summary>
        private static void NoteStructurePlacementWait(StructurePlacementJob job, ChunkCoord chunk) {
            job.WaitFrames++;
            if (!job.WaitLogged && job.WaitFrames >= 600) {
                job.WaitLogged = true;
                Debug.Log("IXDEZA_STRUCTURE_PLACEMENT_WAITING site=" + job.Site.Key + " chunk=" + chunk +
                          " cursor=" + job.Cursor);
            }
        }

        private List<StructurePlacementJob> BuildStructurePlacementJobs() {
            var list = new List<StructurePlacementJob>();
            // Hand-placed sites come from the registry when it is enabled and from the built-in
            // list otherwise. Plains village sites at (0, 0) are then added; PlaceHomeVillage
            // later replaces those ground-dimension jobs.
            IReadOnlyList<IsekaiStructureSite> sites = StructureRegistryEnabled ? IsekaiStructurePlacements.HandPlacedSitesFromRegistry(StructureRegistry) : IsekaiStructurePlacements.HandPlacedSites();
            var all = new List<IsekaiStructureSite>(sites);
            all.AddRange(IsekaiVillageBlueprints.HomeVillageSites(BuiltInWorldPackIds.GroundDimension, "plains", 0, 0));
            for (int i = 0; i < all.Count; i++) {
                IsekaiStructureSite site = all[i];
                if (TryCreateStructurePlacementJob(site, out StructurePlacementJob job)) {
                    list.Add(job);
                } else {
                    Debug.LogWarning("IXDEZA_STRUCTURE_PLACEMENT_SKIPPED site=" + site.Key + " reason=unresolved-voxel");
                }
            }
            return list;
        }

        private bool IsTravelArrivalClaimedByStructure(Vector3 arrival) {
            // Only applies with sky arrival on, the floating-islands pack selected, and both the
            // active and placement dimensions set to the floating-islands dimension; otherwise no
            // arrival is claimed.
            if (_structurePlacementJobs == null || !_structurePlacementSkyArrival || _selectedPack != IxdeZaBuiltInPack.FloatingIslands ||
                ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension || _structurePlacementDimension != ActiveDimension) {
                return false;
            }
            for (int i = 0; i < _structurePlacementJobs.Count; i++) {
                StructurePlacementJob job = _structurePlacementJobs[i];
                // Jobs that finished without being built, such as rejected or unwritable ones,
                // claim nothing.
                if (job.Finished && !job.Built) {
                    continue;
                }
                // Only unhosted, non-spread jobs within 48 units of the arrival claim it.
                if (!job.Nominal.Options.Host.IsValid && !job.Spread && IsWithinStructureRange(job, arrival, 48f)) {
                    return true;
                }
            }
            return false;
        }

        private float EntrySightRange {
            get {
                if (environment == null) {
                    return 0f;
                }
                // Uses the visible chunk distance plus one chunk, at least two chunks; for
                // example, 8 gives 144 and 0 gives 32.
                return (Mathf.Max(environment.visibleChunksDistance, 1) + 1) * 16;
            }
        }

        private bool IsEntryOrNearStructure(StructurePlacementJob job, Vector3 position) {
            if (IsWithinStructureRange(job, position, 96f)) {
                return true;
            }
            // Beyond 96 units, a job counts only during entry warmup with the sight wait enabled,
            // measured from its footprint rather than its arrival point.
            if (!_structureEntryWarmup || !EntrySightWaitEnabled) {
                return false;
            }
            return StructureFootprintDistance(job, position) <= EntrySightRange;
        }

        /// <summary>
        /// Compares only x and z, squared to avoid a root, against both the nominal and the site
        /// arrival points. For example, with range 96, dx 60 and dz 70 give 8500 ≤ 9216, so the job
        /// is in range.
        /// </summary>
        private bool IsWithinStructureRange(StructurePlacementJob job, Vector3 position, float range) {
            float nominalDx = position.x - (job.Nominal.ArrivalX + 0.5f);
            float nominalDz = position.z - (job.Nominal.ArrivalZ + 0.5f);
            if (nominalDx * nominalDx + nominalDz * nominalDz <= range * range) {
                return true;
            }
            float dx = position.x - (job.Site.ArrivalX + 0.5f);
            float dz = position.z - (job.Site.ArrivalZ + 0.5f);
            return dx * dx + dz * dz <= range * range;
        }

    }
}
