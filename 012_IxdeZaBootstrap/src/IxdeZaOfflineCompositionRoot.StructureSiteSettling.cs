/*
 * Settles a structure placement job onto terrain across repeated calls. SettleStructureSite
 * returns false while work is pending and true once the job is finished or has failed, with the
 * out flag telling which. It first fills a height lattice around the nominal origin, in one of
 * three ways: inline under a per-frame time budget, in one batched query, or on a worker task. It
 * then picks the footprint offset with the least weighted relief, or falls back to an earthworks
 * spot, and a gap-tolerant site gets one retry at a doubled radius. Background tasks are stored on
 * the job and polled on later calls. Each task works on a separate job copy whose results are
 * copied back on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Packs.Isekai.Runtime;
using ContentKey = IxdeZa.Core.Content.ContentKey;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        // Lattice sampling stride, in blocks.
        private const int StructureSearchStep = 8;
        // Per-frame budget for sight passes and sited prepares.
        private const long StructureVisitSettleFrameBudgetMs = 4L;
        // Largest footprint relief accepted for gap-tolerant sites before earthworks.
        private const float EarthworksMaxSpread = 42f;
        // Blocks a settled floor keeps above the water level.
        private const int StructureWaterMargin = 2;

        /// <summary>
        /// Dispatches by job state: hosted sites first, then a pending worker prepare, then jobs
        /// already sited ahead, then lattice sampling and site choice. The immediate flag lifts the
        /// frame budget. The prepareOnWorker flag moves sampling, choice and prepare onto Task.Run.
        /// The siteOnly flag stops once a site is chosen and marks the job Sited. True means done
        /// or failed. False means the caller must call again.
        /// </summary>
        private bool SettleStructureSite(
            StructurePlacementJob job,
            out bool failed,
            bool immediate = false,
            bool prepareOnWorker = false,
            bool siteOnly = false)
        {
            // Every return that is not a failure path leaves this false, so true with failed false
            // means the job is complete or sited.
            failed = false;
            if (job.Nominal.Options.Host.IsValid)
            {
                return SettleHostedStructureSite(job, out failed, immediate);
            }

            // While a prepare task is outstanding, each call only polls it and leaves the rest of
            // the job untouched.
            if (job.Preparing != null)
            {
                return FinishStructurePrepareOnWorker(job, out failed);
            }

            // StepSitedStructurePrepare never returns true, so without siteOnly this yields false.
            // Completion is then reported on a later call through the Preparing branch above.
            if (job.Sited)
            {
                return siteOnly || StepSitedStructurePrepare(job, immediate);
            }

            var site = job.Nominal;
            var blueprint = site.Blueprint;
            var searchRadius = StructureSearchRadius(job);
            // Heights is null on the first call and again after a wide-search reset. Either way,
            // the lattice is sized from the current search radius.
            if (job.Heights == null)
            {
                job.LatticeX = site.OriginX - searchRadius;
                job.LatticeZ = site.OriginZ - searchRadius;
                // Worked example: radius 32 and SizeX 20 give (64 + 19) / 8 + 2 = 12 columns.
                // Offsets 0..64 reach lattice index 8, plus 3 footprint cells, for index 11, which
                // is the last column.
                job.LatticeCountX = (2 * searchRadius + blueprint.SizeX - 1) / StructureSearchStep + 2;
                job.LatticeCountZ = (2 * searchRadius + blueprint.SizeZ - 1) / StructureSearchStep + 2;
                job.Heights = new float[job.LatticeCountX * job.LatticeCountZ];
                job.HeightCursor = 0;
                // SettleTimer restarts with each new lattice, so the logged ms covers only the
                // latest search.
                job.SettleTimer = Stopwatch.StartNew();
            }

            // Without an initialised environment, every ground step below is skipped and the job
            // carries on at its nominal site, ungrounded.
            var generatorReady = environment != null && environment.initialized;
            if (generatorReady && job.HeightCursor < job.Heights.Length)
            {
                // A sight pass gets 4 ms. Immediate settling, travel holds, the veil, entry
                // warmup, or no visit yet settled give an unbounded budget. Otherwise
                // StructureSiteFrameBudgetMs applies. An unbounded budget also selects the batched
                // query below.
                var budget = _structureSightPass
                    ? StructureVisitSettleFrameBudgetMs
                    : immediate || _travelArrivalHoldActive || _travelVeilActive
                      || _structureEntryWarmup || !_structureVisitSettled
                        ? long.MaxValue
                        : StructureSiteFrameBudgetMs;
                var latticeTimer = Stopwatch.StartNew();
                if (prepareOnWorker && generatorReady)
                {
                    if (job.Sampling == null)
                    {
                        // If no sampler can be captured, this call falls through to main-thread
                        // sampling.
                        var sampler = CaptureGroundSampler();
                        if (sampler != null)
                        {
                            var count = job.Heights.Length - job.HeightCursor;
                            var start = job.HeightCursor;
                            var xs = new int[count];
                            var zs = new int[count];
                            // Lattice indices are row-major. With LatticeCountX 12, index 25 is
                            // column 1, row 2, so it maps to (LatticeX + 8, LatticeZ + 16). These
                            // worker and batched coordinates are whole block corners, while the
                            // inline loop below adds 0.5.
                            for (var i = 0; i < count; i++)
                            {
                                var sample = start + i;
                                xs[i] = job.LatticeX + sample % job.LatticeCountX * StructureSearchStep;
                                zs[i] = job.LatticeZ + sample / job.LatticeCountX * StructureSearchStep;
                            }
                            job.Sampling = Task.Run(() =>
                            {
                                var heights = new float[count];
                                sampler.Sample(xs, zs, heights);
                                return heights;
                            });
                            // The task runs off-frame, and a later call collects its heights.
                            return false;
                        }
                    }
                    else
                    {
                        if (!job.Sampling.IsCompleted)
                        {
                            return false;
                        }
                        var completed = job.Sampling;
                        job.Sampling = null;
                        // On a fault the cursor is not advanced, so the same call goes on to
                        // sample the rest on the main thread. If that leaves samples unfilled, the
                        // next call starts a new task for them.
                        if (!completed.IsFaulted && !completed.IsCanceled)
                        {
                            // The task covered every sample from the cursor onward, so the lattice
                            // is complete after the copy.
                            Array.Copy(completed.Result, 0, job.Heights, job.HeightCursor, completed.Result.Length);
                            job.HeightCursor = job.Heights.Length;
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning("IXDEZA_STRUCTURE_LATTICE_FAULT site="
                                + site.Key + " " + (completed.Exception == null ? null : completed.Exception.GetBaseException().ToString()));
                        }
                    }
                }

                if (budget == long.MaxValue && job.HeightCursor < job.Heights.Length)
                {
                    // An unbounded budget samples the remaining lattice in one
                    // batched ground query, not one terrain call per column.
                    var remaining = job.Heights.Length - job.HeightCursor;
                    var xs = new int[remaining];
                    var zs = new int[remaining];
                    var heights = new float[remaining];
                    for (var i = 0; i < remaining; i++)
                    {
                        var sample = job.HeightCursor + i;
                        xs[i] = job.LatticeX + sample % job.LatticeCountX * StructureSearchStep;
                        zs[i] = job.LatticeZ + sample / job.LatticeCountX * StructureSearchStep;
                    }
                    SampleKingdomRoadGround(xs, zs, heights);
                    Array.Copy(heights, 0, job.Heights, job.HeightCursor, remaining);
                    job.HeightCursor = job.Heights.Length;
                }
                else
                {
                    // Elapsed time is checked before each sample, so one slow sample can overrun
                    // the budget. Unfinished sampling resumes from HeightCursor on the next call.
                    while (job.HeightCursor < job.Heights.Length && latticeTimer.ElapsedMilliseconds < budget)
                    {
                        var cx = job.HeightCursor % job.LatticeCountX;
                        var cz = job.HeightCursor / job.LatticeCountX;
                        job.Heights[job.HeightCursor++] = GeneratorGroundHeight(
                            job.LatticeX + cx * StructureSearchStep + 0.5,
                            job.LatticeZ + cz * StructureSearchStep + 0.5);
                    }
                }
                // Lattice time accumulates in the profile across every call that samples.
                StructureProfile(job).LatticeMs += latticeTimer.Elapsed.TotalMilliseconds;
                if (job.HeightCursor < job.Heights.Length)
                {
                    return false;
                }
            }

            // By default the nominal site is kept and spread is NaN. The logs print a NaN spread
            // as "no-ground".
            var placed = site;
            var grounded = false;
            var spread = float.NaN;
            // If no choice task can be started (no Terrain3DGenerator or no steps), Choosing stays
            // null, so the main-thread search in the else branch below runs in this same call.
            if (generatorReady && prepareOnWorker && job.Choosing == null)
            {
                var timer = Stopwatch.StartNew();
                var chose = TryStartStructureGroundChoice(job);
                if (timer.ElapsedMilliseconds > 50)
                {
                    UnityEngine.Debug.Log("IXDEZA_STRUCTURE_SETTLE_STEP site="
                        + site.Key + " choiceStartMs=" + timer.ElapsedMilliseconds);
                }
                if (chose)
                {
                    return false;
                }
            }

            // The choice task is polled. A finished result replaces SkipReason and
            // EarthworksVolume, since the task only wrote them on its own job copy.
            if (generatorReady && prepareOnWorker && job.Choosing != null)
            {
                if (!job.Choosing.IsCompleted)
                {
                    return false;
                }
                var choice = job.Choosing;
                job.Choosing = null;
                // A faulted choice fails the job outright, without a wide-search retry.
                if (choice.IsFaulted || choice.IsCanceled)
                {
                    UnityEngine.Debug.LogWarning("IXDEZA_STRUCTURE_CHOICE_FAULT site="
                        + site.Key + " " + (choice.Exception == null
                        ? null : choice.Exception.GetBaseException().ToString()));
                    failed = true;
                    job.SkipReason = "choice-fault";
                    return true;
                }
                var result = choice.Result;
                job.SkipReason = result.SkipReason;
                job.EarthworksVolume = result.EarthworksVolume;
                spread = result.Spread;
                // Not found leaves grounded false, which can trigger the wider retry below.
                if (result.Found)
                {
                    placed = site.OnGround(result.ArrivalX, result.GroundY, result.ArrivalZ);
                    grounded = true;
                }
            }
            else if (generatorReady && StampStructureWaterFloor(job)
                && TryFindStructureGround(job, out var arrivalX, out var arrivalZ, out var groundY, out spread))
            {
                placed = site.OnGround(arrivalX, groundY, arrivalZ);
                grounded = true;
            }

            // Only gap-tolerant sites get one wider retry. With WideSearch set,
            // StructureSearchRadius doubles, and TryFindStructureGround goes straight to
            // earthworks. If that also fails, it falls back to the nominal position, so a second
            // miss cannot occur there.
            if (generatorReady && !grounded && site.Options.GapTolerance > 0
                && !job.WideSearch)
            {
                UnityEngine.Debug.Log("IXDEZA_STRUCTURE_WIDE_SEARCH site="
                    + site.Key + " reason=" + job.SkipReason);
                job.WideSearch = true;
                job.SkipReason = null;
                // The lattice is resampled at the wider radius.
                job.Heights = null;
                return false;
            }

            job.Site = placed;
            job.Grounded = grounded;
            // An ungrounded site fails only when it targets a valid dimension. Otherwise it
            // continues at its nominal position.
            if (!grounded)
            {
                if (site.Options.Dimension.IsValid)
                {
                    failed = true;
                    job.SkipReason ??= "no-ground";
                    return true;
                }
            }
            // One stopwatch times both the timber step and the context capture inside
            // StartStructurePrepareOnWorker. The log below splits the two.
            var timberWork = Stopwatch.StartNew();
            if (generatorReady && site.Options.LocalTimber)
            {
                UseLocalTimber(job);
            }
            job.SettleSpread = spread;
            // Neighbours are recorded at siting time, and StepSitedStructurePrepare builds its
            // prepare context from this list later.
            if (siteOnly)
            {
                job.Sited = true;
                job.SitedNeighbours = SettledNeighbourSites(job);
                UnityEngine.Debug.Log("IXDEZA_STRUCTURE_SITED_AHEAD site=" + site.Key
                    + " grounded=" + grounded
                    + (job.EarthworksVolume > 0 ? " byEarthworks=" + job.EarthworksVolume : string.Empty)
                    + " arrival=(" + placed.ArrivalX + "," + placed.ArrivalY + "," + placed.ArrivalZ
                    + ") groundY=" + placed.GroundY
                    + " spread=" + (float.IsNaN(spread) ? "no-ground" : spread.ToString("F1"))
                    + " samples=" + job.Heights.Length
                    + " ms=" + job.SettleTimer.ElapsedMilliseconds);
                return true;
            }
            // The job is not finished yet. FinishStructurePrepareOnWorker completes it on a later
            // call through the Preparing branch.
            if (prepareOnWorker)
            {
                var timberMs = timberWork.ElapsedMilliseconds;
                StartStructurePrepareOnWorker(job);
                if (timberWork.ElapsedMilliseconds > 50)
                {
                    UnityEngine.Debug.Log("IXDEZA_STRUCTURE_SETTLE_STEP site=" + site.Key
                        + " timberMs=" + timberMs
                        + " contextMs=" + (timberWork.ElapsedMilliseconds - timberMs));
                }
                return false;
            }
            // The synchronous path reports a failed prepare as "no-marker", the same reason the
            // worker path uses for a null result.
            if (!PrepareStructureWrites(job))
            {
                failed = true;
                job.SkipReason = "no-marker";
                return true;
            }
            CompleteStructureSettle(job);
            return true;
        }

        /// <summary>
        /// Starts a background ground search whose anchor probe reads the terrain's surface scan.
        /// Returns true while a task exists, so the caller waits. Returns false if the terrain is
        /// not a Terrain3DGenerator or has no steps, in which case the caller searches on the main
        /// thread.
        /// </summary>
        private bool TryStartStructureGroundChoice(StructurePlacementJob job)
        {
            if (job.Choosing != null)
            {
                return true;
            }
            var terrain = environment != null && environment.world != null
                ? environment.world.terrainGenerator as Terrain3DGenerator : null;
            var stepCount = terrain != null && terrain.Steps != null ? terrain.Steps.Length : 0;
            if (terrain == null || stepCount == 0)
            {
                return false;
            }
            GeneratorGroundHeight(0.5, 0.5);
            // The scan starts at maxHeight and spans the whole height range plus 8 blocks. For
            // example, min 10 and max 90.4 give CeilToInt(80.4) + 8 = 89.
            var scanDepth = Mathf.CeilToInt(terrain.maxHeight - terrain.minHeight) + 8;
            var scanTop = terrain.maxHeight;
            var scratch = new float[stepCount];
            // Neighbours are gathered here on the main thread. Because this list is non-null,
            // OverlapsSettledSite inside the task reads it instead of the live job list.
            var neighbours = SettledNeighbourSites(job);
            // The task writes SkipReason and EarthworksVolume on this copy, and they return
            // through the result. Heights is shared by reference. WideSearch is copied so the
            // search radius matches the lattice size.
            var work = new StructurePlacementJob
            {
                Nominal = job.Nominal,
                Site = job.Nominal,
                Heights = job.Heights,
                LatticeX = job.LatticeX,
                LatticeZ = job.LatticeZ,
                LatticeCountX = job.LatticeCountX,
                LatticeCountZ = job.LatticeCountZ,
                WideSearch = job.WideSearch,
                HasRoadLevel = job.HasRoadLevel,
                RoadLevel = job.RoadLevel,
                SkipReason = job.SkipReason,
                EarthworksVolume = job.EarthworksVolume,
                WaterFloor = StructureWaterFloor(),
            };
            job.Choosing = Task.Run(() =>
            {
                var result = new StructureGroundChoice();
                result.Found = TryFindStructureGround(
                    work,
                    out result.ArrivalX,
                    out result.ArrivalZ,
                    out result.GroundY,
                    out result.Spread,
                    neighbours,
                    (x, z) =>
                    {
                        // A failed scan yields NaN, which TryFindStructureGround ignores, keeping
                        // the lattice level.
                        return terrain.TryGetSurfaceYNear(x, scanTop, z, scratch, scanDepth, out var stoneY)
                            ? (float)stoneY
                            : float.NaN;
                    },
                    new List<float>(),
                    new List<int?>());
                result.SkipReason = work.SkipReason;
                result.EarthworksVolume = work.EarthworksVolume;
                return result;
            });
            return true;
        }

        /// <summary>
        /// Collects the current Site of every other job that is settled or sited, in the same
        /// dimension and not excluded by IsStructureSpreadUnseenBy. It uses the same filter as the
        /// fallback path of OverlapsSettledSite.
        /// </summary>
        private List<IsekaiStructureSite> SettledNeighbourSites(StructurePlacementJob job)
        {
            var neighbours = new List<IsekaiStructureSite>();
            var dimension = StructureSiteDimension(job.Nominal);
            for (var i = 0; i < _structurePlacementJobs.Count; i++)
            {
                var other = _structurePlacementJobs[i];
                if (other == job || (!other.Settled && !other.Sited))
                {
                    continue;
                }

                if (StructureSiteDimension(other.Nominal) != dimension
                    || IsStructureSpreadUnseenBy(job, other))
                {
                    continue;
                }

                neighbours.Add(other.Site);
            }
            return neighbours;
        }

        /// <summary>
        /// Builds the prepare context once, then steps ground materials under the budget across
        /// calls. When done, it clears Sited and starts the worker prepare. It always returns
        /// false, and the job completes when the Preparing task is collected.
        /// </summary>
        private bool StepSitedStructurePrepare(StructurePlacementJob job, bool immediate)
        {
            if (job.PendingContext == null)
            {
                job.PendingContext = BeginStructurePrepareContext(job, job.SitedNeighbours);
                job.PendingGroundCursor = 0;
            }
            var budget = immediate ? long.MaxValue : StructureVisitSettleFrameBudgetMs;
            if (!StepStructureGroundMaterials(job.PendingContext, ref job.PendingGroundCursor, budget))
            {
                return false;
            }
            var context = job.PendingContext;
            job.PendingContext = null;
            // With Sited cleared and Preparing set, the next SettleStructureSite call takes the
            // Preparing branch.
            job.Sited = false;
            StartStructurePrepareOnWorker(job, context);
            return false;
        }

        /// <summary>
        /// Marks the job settled and sets _structureVisitSettled. From then on, later lattice
        /// sampling is budgeted by StructureSiteFrameBudgetMs rather than left unbounded, unless
        /// another hold flag is set.
        /// </summary>
        private void CompleteStructureSettle(StructurePlacementJob job)
        {
            var site = job.Site;
            var spread = job.SettleSpread;
            job.Settled = true;
            _structureVisitSettled = true;
            var profile = StructureProfile(job);
            UnityEngine.Debug.Log("IXDEZA_STRUCTURE_SITED site=" + site.Key
                + " grounded=" + job.Grounded
                + " cut=" + job.CutVolume
                + " fill=" + job.FillVolume
                + " overSky=" + job.SkyColumns + "/" + job.FootprintColumns
                + (job.EarthworksVolume > 0 ? " byEarthworks=" + job.EarthworksVolume : string.Empty)
                + " arrival=(" + site.ArrivalX + "," + site.ArrivalY + "," + site.ArrivalZ
                + ") groundY=" + site.GroundY
                + " spread=" + (float.IsNaN(spread) ? "no-ground" : spread.ToString("F1"))
                + " samples=" + job.Heights.Length
                + " ms=" + job.SettleTimer.ElapsedMilliseconds
                + " latticeMs=" + profile.LatticeMs.ToString("F0")
                + " prepareMs=" + profile.PrepareMs.ToString("F0")
                + " earthworksMs=" + profile.EarthworksMs.ToString("F0"));
        }

        /// <summary>
        /// The context is captured on the main thread when none is passed in. The task works on a
        /// copy carrying only the fields the prepare reads, plus a fresh profile. It yields that
        /// copy on success, or null when PrepareStructureWritesCore fails.
        /// </summary>
        private void StartStructurePrepareOnWorker(StructurePlacementJob job, StructurePrepareContext context = null)
        {
            context ??= CaptureStructurePrepareContext(job);
            var work = new StructurePlacementJob
            {
                Nominal = job.Nominal,
                Site = job.Site,
                Cells = job.Cells,
                Grounded = job.Grounded,
                Heights = job.Heights,
                LatticeX = job.LatticeX,
                LatticeZ = job.LatticeZ,
                LatticeCountX = job.LatticeCountX,
                LatticeCountZ = job.LatticeCountZ,
                WardCrystal = job.WardCrystal,
                Profile = new StructureBuildProfile(),
            };
            job.Preparing = Task.Run(() => PrepareStructureWritesCore(work, context) ? work : null);
        }

        /// <summary>
        /// Polls the prepare task. A fault fails the job with "prepare-fault", and a null result
        /// fails it with "no-marker". Otherwise the prepared writes and statistics are copied onto
        /// the live job and the write cursor is reset to 0 before the settle completes.
        /// </summary>
        private bool FinishStructurePrepareOnWorker(StructurePlacementJob job, out bool failed)
        {
            failed = false;
            if (!job.Preparing.IsCompleted)
            {
                return false;
            }
            var preparing = job.Preparing;
            job.Preparing = null;
            if (preparing.IsFaulted || preparing.IsCanceled)
            {
                UnityEngine.Debug.LogWarning("IXDEZA_STRUCTURE_PREPARE_FAULT site="
                    + job.Site.Key + " " + (preparing.Exception == null
                    ? null : preparing.Exception.GetBaseException().ToString()));
                failed = true;
                job.SkipReason = "prepare-fault";
                return true;
            }
            var prepared = preparing.Result;
            if (prepared == null)
            {
                failed = true;
                job.SkipReason = "no-marker";
                return true;
            }
            job.Chunks = prepared.Chunks;
            job.Writes = prepared.Writes;
            job.Marker = prepared.Marker;
            job.MarkerValue = prepared.MarkerValue;
            job.OpenSky = prepared.OpenSky;
            job.WardCore = prepared.WardCore;
            job.Cursor = 0;
            job.ChunkOrder = prepared.ChunkOrder;
            job.CutVolume = prepared.CutVolume;
            job.FillVolume = prepared.FillVolume;
            job.WorkedGround = prepared.WorkedGround;
            job.TidyColumns = prepared.TidyColumns;
            job.GeneratedCutCleared = prepared.GeneratedCutCleared;
            job.GeneratedCutColumns = prepared.GeneratedCutColumns;
            job.SkyColumns = prepared.SkyColumns;
            job.FootprintColumns = prepared.FootprintColumns;
            // The worker's timings are folded into the job's profile, so the final log totals
            // main-thread and worker time.
            StructureProfile(job).PrepareMs += prepared.Profile.PrepareMs;
            StructureProfile(job).EarthworksMs += prepared.Profile.EarthworksMs;
            CompleteStructureSettle(job);
            return true;
        }

        private bool StampStructureWaterFloor(StructurePlacementJob job)
        {
            job.WaterFloor = StructureWaterFloor();
            return true;
        }

        /// <summary>
        /// Scans every offset from 0 to 2 * radius in steps of 8. Each offset reads (columnsX + 1)
        /// * (columnsZ + 1) lattice samples and keeps the one with the least weighted relief. If no
        /// offset qualifies, the spread is too large, or the search is wide, it turns to
        /// earthworks. Otherwise the floor level comes from a sample quantile, the road level, or
        /// an anchor probe, and is clamped to the water floor. Arrivals are the nominal arrival
        /// shifted by the chosen offset.
        /// </summary>
        private bool TryFindStructureGround(
            StructurePlacementJob job,
            out int arrivalX,
            out int arrivalZ,
            out int groundY,
            out float spread,
            List<IsekaiStructureSite> neighbours = null,
            Func<double, double, float> groundProbe = null,
            List<float> heightScratch = null,
            List<int?> earthworksScratch = null)
        {
            heightScratch ??= _structureHeightScratch;
            var nominal = job.Nominal;
            var blueprint = nominal.Blueprint;
            var radius = StructureSearchRadius(job);
            arrivalX = nominal.ArrivalX;
            arrivalZ = nominal.ArrivalZ;
            groundY = 0;
            spread = float.NaN;
            // Site search over the job's height lattice (stride 8, one column past
            // each edge). Offsets step the lattice.
            var columnsX = (blueprint.SizeX - 1) / StructureSearchStep + 1;
            var columnsZ = (blueprint.SizeZ - 1) / StructureSearchStep + 1;
            var bestSpread = float.MaxValue;
            var bestRelief = float.MaxValue;
            var bestOffsetX = 0;
            var bestOffsetZ = 0;
            for (var dz = 0; dz <= 2 * radius; dz += StructureSearchStep)
            {
                for (var dx = 0; dx <= 2 * radius; dx += StructureSearchStep)
                {
                    var min = float.MaxValue;
                    var max = float.MinValue;
                    var erased = true;
                    var unknown = 0;
                    // This is the number of unusable samples allowed per offset. A 4x4 sample grid
                    // with GapTolerance 0.25 allows 4, and a fifth rejects the offset. A
                    // GapTolerance of 0 rejects any unusable sample.
                    var gapTolerance = (int)((columnsX + 1) * (columnsZ + 1) * nominal.Options.GapTolerance);
                    // erased stays true while the offset is still acceptable, and the outer loop
                    // stops as soon as it turns false.
                    for (var lz = dz / StructureSearchStep; lz <= dz / StructureSearchStep + columnsZ && erased; lz++)
                    {
                        for (var lx = dx / StructureSearchStep; lx <= dx / StructureSearchStep + columnsX; lx++)
                        {
                            var height = job.Heights[lz * job.LatticeCountX + lx];
                            if (float.IsNaN(height) || float.IsInfinity(height) || height < 2f)
                            {
                                if (++unknown > gapTolerance)
                                {
                                    erased = false;
                                    break;
                                }
                                continue;
                            }
                            if (height < min)
                            {
                                min = height;
                            }
                            if (height > max)
                            {
                                max = height;
                            }
                        }
                    }
                    // min > max means every sample read was unusable yet within tolerance, so
                    // there is no measured height to judge.
                    if (!erased || min > max)
                    {
                        continue;
                    }
                    // Only gap-tolerant sites are kept clear of settled neighbours here.
                    if (nominal.Options.GapTolerance > 0
                        && OverlapsSettledSite(job, nominal.OriginX + dx - radius, nominal.OriginZ + dz - radius, neighbours))
                    {
                        continue;
                    }
                    // Relief, plus a small penalty for distance from the nominal
                    // origin and for every unknown column.
                    var ox = dx - radius;
                    var oz = dz - radius;
                    // The penalty scales with distance from the nominal origin. An offset of (8,
                    // -16) adds OuterPaddyMostUnderWater * 17.9, and each unknown column adds 2.
                    // bestSpread keeps the raw relief without penalties. Because of the strict
                    // comparison, ties keep the first offset scanned.
                    var weighted = max - min
                        + OuterPaddyMostUnderWater * Mathf.Sqrt(ox * ox + oz * oz)
                        + 2f * unknown;
                    if (weighted < bestRelief)
                    {
                        bestRelief = weighted;
                        bestSpread = max - min;
                        bestOffsetX = dx;
                        bestOffsetZ = dz;
                    }
                }
            }
            // Gap-tolerant sites accept up to 42 blocks of relief, and other sites accept up to
            // StructureSiteMaxSpread.
            var earthworksStep = nominal.Options.GapTolerance > 0
                ? EarthworksMaxSpread
                : StructureSiteMaxSpread;
            // SkipReason is written before trying earthworks, so it survives a non-wide failure
            // and the caller can log it. A success clears it.
            if (job.WideSearch || bestRelief == float.MaxValue || bestSpread > earthworksStep)
            {
                job.SkipReason = bestRelief == float.MaxValue
                    ? "no-footprint-on-ground radius=" + radius
                        + " gapTolerance=" + nominal.Options.GapTolerance.ToString("F2")
                    : "too-uneven spread=" + bestSpread.ToString("F1") + " max="
                        + earthworksStep.ToString("F1");
                // In a wide search, anyVolume also accepts spots the planner rejected, as long as
                // it reported a finite volume.
                if (!TryChooseEarthworksSpot(job, radius, job.WideSearch, out var ex, out var ez,
                    out var efloor, out var evolume, neighbours, earthworksScratch))
                {
                    if (!job.WideSearch)
                    {
                        // Returning false here leaves grounded false in the caller, which may then
                        // widen the search.
                        return false;
                    }
                    // When a wide search finds no earthworks spot, the nominal arrival is accepted
                    // as ground, with no water-floor clamp.
                    arrivalX = nominal.ArrivalX;
                    arrivalZ = nominal.ArrivalZ;
                    groundY = nominal.ArrivalY;
                    job.EarthworksVolume = 0;
                    job.SkipReason = null;
                    return true;
                }
                arrivalX = nominal.ArrivalX + ex - radius;
                arrivalZ = nominal.ArrivalZ + ez - radius;
                // Samples entered the planner as FloorToInt(height) - 1. A height of 41.3 becomes
                // 40, and a chosen floor of 40 gives groundY 41, or the water floor if that is
                // higher.
                groundY = Mathf.Max(efloor + 1, job.WaterFloor);
                spread = float.NaN;
                job.EarthworksVolume = evolume;
                job.SkipReason = null;
                return true;
            }
            spread = bestSpread;
            // The default list is a shared field, so it must be cleared before reuse.
            heightScratch.Clear();
            for (var lz = bestOffsetZ / StructureSearchStep;
                lz <= bestOffsetZ / StructureSearchStep + columnsZ;
                lz++)
            {
                for (var lx = bestOffsetX / StructureSearchStep;
                    lx <= bestOffsetX / StructureSearchStep + columnsX;
                    lx++)
                {
                    var height = job.Heights[lz * job.LatticeCountX + lx];
                    // Void samples are not ground measurements.
                    if (!float.IsNaN(height) && !float.IsInfinity(height) && height >= 2f)
                    {
                        heightScratch.Add(height);
                    }
                }
            }
            // The chosen offset has at least one valid sample, so the list is never empty. With 16
            // samples and LevelFraction 0.5, index 8 (the ninth lowest) is taken. The clamp keeps
            // a fraction of 1.0 in range.
            heightScratch.Sort();
            var level = heightScratch[Mathf.Clamp((int)(heightScratch.Count * nominal.Options.LevelFraction),
                0, heightScratch.Count - 1)];
            // Precedence: a stored road level, then an anchor probe, then the quantile. An invalid
            // probe keeps the quantile.
            if (job.HasRoadLevel)
            {
                level = job.RoadLevel;
            }
            else if (nominal.Options.LevelAtAnchor)
            {
                // The anchor is the block centre of the shifted arrival. The worker path probes
                // the stone surface, and the main thread uses GeneratorGroundHeight.
                var anchorX = nominal.ArrivalX + bestOffsetX - radius + 0.5;
                var anchorZ = nominal.ArrivalZ + bestOffsetZ - radius + 0.5;
                if (groundProbe != null)
                {
                    var probe = groundProbe(anchorX, anchorZ);
                    if (!float.IsNaN(probe) && !float.IsInfinity(probe))
                    {
                        level = probe;
                    }
                }
                else
                {
                    var road = GeneratorGroundHeight(anchorX, anchorZ);
                    if (!float.IsNaN(road) && !float.IsInfinity(road))
                    {
                        level = road;
                    }
                }
            }
            arrivalX = nominal.ArrivalX + bestOffsetX - radius;
            arrivalZ = nominal.ArrivalZ + bestOffsetZ - radius;
            // For example, level 47.6 rounds to 48, but a water level of 50 lifts it to 52. With
            // no water, int.MinValue leaves the level unchanged.
            groundY = Mathf.Max(Mathf.RoundToInt(level), job.WaterFloor);
            spread = bestSpread;
            return true;
        }

        /// <summary>
        /// Two blocks above the water level, or int.MinValue when there is no water, so Mathf.Max
        /// callers never raise the ground.
        /// </summary>
        private int StructureWaterFloor()
        {
            return environment != null && environment.hasWater
                ? environment.waterLevel + StructureWaterMargin
                : int.MinValue;
        }

        /// <summary>
        /// Scans the same offsets as TryFindStructureGround and skips those overlapping neighbours
        /// when the site is gap-tolerant. Each footprint becomes block floors, or null for void
        /// samples, and is passed to EarthworksPlanner.TryChooseFloor. Accepted spots are scored by
        /// volume plus a distance penalty. Returns false if none was accepted, leaving the out
        /// values at 0 and long.MaxValue.
        /// </summary>
        private bool TryChooseEarthworksSpot(
            StructurePlacementJob job, int radius, bool anyVolume,
            out int bestOffsetX, out int bestOffsetZ, out int bestFloor, out long bestVolume,
            List<IsekaiStructureSite> neighbours = null,
            List<int?> samples = null)
        {
            // This is the same shared-list default as heightScratch. Worker callers pass their own
            // list.
            samples ??= _earthworksSamples;
            var site = job.Nominal;
            var blueprint = site.Blueprint;
            var columnsX = (blueprint.SizeX - 1) / StructureSearchStep + 1;
            var columnsZ = (blueprint.SizeZ - 1) / StructureSearchStep + 1;
            var settings = StructureEarthworksSettings;
            bestOffsetX = bestOffsetZ = bestFloor = 0;
            bestVolume = long.MaxValue;
            var bestScore = double.MaxValue;
            for (var dz = 0; dz <= 2 * radius; dz += StructureSearchStep)
            {
                for (var dx = 0; dx <= 2 * radius; dx += StructureSearchStep)
                {
                    if (site.Options.GapTolerance > 0
                        && OverlapsSettledSite(job,
                            site.OriginX + dx - radius, site.OriginZ + dz - radius, neighbours))
                    {
                        continue;
                    }
                    samples.Clear();
                    for (var lz = dz / StructureSearchStep; lz <= dz / StructureSearchStep + columnsZ; lz++)
                    {
                        for (var lx = dx / StructureSearchStep; lx <= dx / StructureSearchStep + columnsX; lx++)
                        {
                            var height = job.Heights[lz * job.LatticeCountX + lx];
                            samples.Add(float.IsNaN(height) || float.IsInfinity(height) || height < 2f
                                ? (int?)null
                                : Mathf.FloorToInt(height) - 1);
                        }
                    }
                    if (EarthworksPlanner.TryChooseFloor(samples, settings,
                        out var floor, out var volume)
                        || (anyVolume && volume != long.MaxValue))
                    {
                        var ox = dx - radius;
                        var oz = dz - radius;
                        // The penalty grows with sample count. For example, 16 samples at offset
                        // (16, 0) add 0.02 * 16 * 16 = 5.12, so a spot 16 blocks out must save
                        // more than 5.12 in volume.
                        var shift = 0.02 * Mathf.Sqrt(ox * ox + oz * oz) * samples.Count;
                        var score = volume + shift;
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestVolume = volume;
                            bestFloor = floor;
                            bestOffsetX = dx;
                            bestOffsetZ = dz;
                        }
                    }
                }
            }
            return bestScore < double.MaxValue;
        }

        /// <summary>
        /// Both the lattice size and the offset scan read this, so changing WideSearch requires a
        /// fresh lattice, which is why the wide retry clears Heights.
        /// </summary>
        private static int StructureSearchRadius(StructurePlacementJob job)
        {
            return job.WideSearch
                ? job.Nominal.Options.SearchRadius * 2
                : job.Nominal.Options.SearchRadius;
        }

        /// <summary>
        /// Treats footprints as axis-aligned rectangles with a 6-block gap. They overlap unless
        /// separated along X or along Z. For example, origin 100 with SizeX 20 clears a neighbour
        /// at 126 (100 + 20 + 6 &lt;= 126) but not one at 125. A non-null list, even an empty one,
        /// is the only thing checked. Otherwise live jobs are filtered as in SettledNeighbourSites.
        /// </summary>
        private bool OverlapsSettledSite(
            StructurePlacementJob job, int originX, int originZ,
            List<IsekaiStructureSite> neighbours = null)
        {
            const int Margin = 6;
            var blueprint = job.Nominal.Blueprint;
            if (neighbours != null)
            {
                for (var o = 0; o < neighbours.Count; o++)
                {
                    var other = neighbours[o];
                    var apart = originX + blueprint.SizeX + Margin <= other.OriginX
                        || other.OriginX + other.Blueprint.SizeX + Margin <= originX;
                    var stacked = originZ + blueprint.SizeZ + Margin <= other.OriginZ
                        || other.OriginZ + other.Blueprint.SizeZ + Margin <= originZ;
                    if (!apart && !stacked)
                    {
                        return true;
                    }
                }
                return false;
            }
            var dimension = StructureSiteDimension(job.Nominal);
            for (var i = 0; i < _structurePlacementJobs.Count; i++)
            {
                var other = _structurePlacementJobs[i];
                if (other == job || (!other.Settled && !other.Sited))
                {
                    continue;
                }
                if (StructureSiteDimension(other.Nominal) != dimension
                    || IsStructureSpreadUnseenBy(job, other))
                {
                    continue;
                }
                var settled = other.Site;
                var settledBlueprint = settled.Blueprint;
                var apart = originX + blueprint.SizeX + Margin <= settled.OriginX
                    || settled.OriginX + settledBlueprint.SizeX + Margin <= originX;
                var stacked = originZ + blueprint.SizeZ + Margin <= settled.OriginZ
                    || settled.OriginZ + settledBlueprint.SizeZ + Margin <= originZ;
                if (!apart && !stacked)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
