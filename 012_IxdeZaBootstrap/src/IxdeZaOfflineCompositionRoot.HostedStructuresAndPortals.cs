/*
 * Keeps the area around the player furnished and answers ground, light and placement questions for
 * it. Near the home village on the ground plane it builds a village ambience once, and passes it
 * probes for home ground, field ground, voxel light and time of day. A structure nested in a
 * settled host is sited in stages: it samples a height lattice in time slices, prepares writes on
 * a background task and then copies the result back. Other members track which citadel district
 * the player stands in, tear down identity owners in a fixed order before native shutdown, and
 * guard native start-up. The remaining members pick the nearest usable portal, start travel on
 * request or on step-through, and keep portal visuals and dimension audio in line with the active
 * dimension.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Runs repeatedly. It keeps at most one ambience alive and destroys it whenever the player
        /// leaves the ground plane, travel arrival is held, the controller is gone, the village
        /// centre is unknown, or the player is 150 or more units away.
        /// </summary>
        private void ServiceHomeAmbience()
        {
            Vector3 center;
            // Distance is horizontal only (x and z). A controller at (100, y, 100) with the centre
            // at the origin is about 141.4 away, so the ambience stays.
            if (ActiveDimension != BuiltInWorldPackIds.GroundDimension || IsTravelArrivalHeld
                || controller == null || !TryGetHomeVillageCenter(out center)
                || new Vector2(controller.transform.position.x - center.x, controller.transform.position.z - center.z).magnitude >= 150f)
            {
                // Leaving range drops the reference, so returning later builds a fresh ambience.
                if (_homeAmbience != null) { UnityEngine.Object.Destroy(_homeAmbience.gameObject); _homeAmbience = null; }
                return;
            }
            if (_homeAmbience != null) { return; }
            TryGetHomeVillageCenter(out center);
            // The square sits on the generator's floor. If that floor is NaN, the controller's
            // current height is used instead.
            float floor = GeneratorGroundHeight(center.x, center.z);
            center.y = float.IsNaN(floor) ? controller.transform.position.y : floor;
            // Prefers the double-sided cutout material and falls back to the single-sided one.
            var cutout = Resources.Load<Material>("VoxelPlay/Materials/VP Model Texture Cutout Double Sided")
                ?? Resources.Load<Material>("VoxelPlay/Materials/VP Model Texture Cutout");
            var opaque = Resources.Load<Material>("VoxelPlay/Materials/VP Model Texture");
            // If either material is missing, nothing is built and _homeAmbience stays null, so the
            // next call tries again.
            if (cutout == null || opaque == null) { return; }
            // The ambience receives probes rather than values, so it can query ground, light, time
            // of day (12 when there is no environment or day clock) and plot state whenever it
            // needs them.
            _homeAmbience = IxdeZaHomeAmbience.Create(
                transform, center, HomeGround, FieldGround, FigureLight,
                () => environment != null && HasDayClock ? environment.GetTimeOfDay() : 12f,
                cutout, opaque, IsVillagePlotLaid);
            UnityEngine.Debug.Log("IXDEZA_HOME_AMBIENCE built square=" + center);
        }

        /// <summary>
        /// Casts a ray down through the column's centre, starting 3 above the higher of the
        /// generator floor and the given height, for at most 24 units. It accepts only an
        /// upward-facing voxel surface at or below the start; anything else gives null.
        /// </summary>
        private float? HomeGround(Vector3 near) // seated groundwork lifts the home ground
        {
            if (environment == null || !environment.initialized) { return null; }
            var floor = GeneratorGroundHeight(near.x, near.z);
            // Example: floor 10 and near.y 12 start the ray at 15, so surfaces down to -9 can be
            // found. A NaN floor starts it from near.y + 3.
            var from = (float.IsNaN(floor) ? near.y : Mathf.Max(floor, near.y)) + 3f;
            VoxelHitInfo hit = default;
            if (environment.RayCast(new Vector3d(Mathf.Floor(near.x) + 0.5f, from, Mathf.Floor(near.z) + 0.5f),
                    Vector3.down, ref hit, 24f, 3, ColliderTypes.OnlyVoxels) && hit.normal.y > 0.5f && hit.point.y <= from)
            {
                return (float)hit.point.y;
            }
            return null;
        }

        /// <summary>The surface under a field figure. It ignores props (which
        /// have no collider), never takes a column off its own generated floor,
        /// and refuses seats grounded on hanging sod (NaN) — only
        /// colliding terrain is its ground, and an overhang is never alighted on.</summary>
        private float? FieldGround(float x, float z)
        {
            if (environment == null || !environment.initialized) { return null; }
            var generated = GeneratorGroundHeight(x, z);
            if (float.IsNaN(generated)) { return null; }
            // The ray starts 4 above the generated floor and reaches 14, so it finds voxel tops
            // from 4 above to 10 below that floor.
            var from = generated + 4f;
            VoxelHitInfo hit = default;
            if (!environment.RayCast(new Vector3d(x, from, z), Vector3.down, ref hit, 14f, 3, ColliderTypes.OnlyVoxels)
                || hit.normal.y <= 0.5f)
            {
                return null;
            }
            var top = (float)hit.point.y;
            if (IsLaidPaddyColumn(Mathf.FloorToInt(x), Mathf.FloorToInt(z)))
            {
                return top; // the modeled water stands above paddy soil
            }
            // A hit more than DropMergeRadius above the generated floor returns NaN rather than
            // null, so callers can tell a refused overhang from having no ground at all.
            return top > generated + DropMergeRadius ? float.NaN : top;
        }

        /// <summary>The place's light for a figure, packed — the engine's voxel
        /// light there. Without it every figure fell back to full midday and
        /// never wore the dusk.</summary>
        private int FigureLight(Vector3 at)
        {
            // Returns -1 when the environment is absent or not initialized. Otherwise it returns
            // the engine's packed light value around the point.
            if (environment == null || !environment.initialized) { return -1; }
            return environment.GetVoxelLightPackedAround(new Vector3d(at.x, at.y, at.z));
        }

        /// <summary>The structure a job is nested inside: the other job whose
        /// content key the nominal site names as its host.</summary>
        private StructurePlacementJob StructureHostJob(StructurePlacementJob job)
        {
            // Finds the host by linear search over all placement jobs and skips the job itself. If
            // several jobs share the host key, the first one wins.
            var host = job.Nominal.Options.Host;
            if (!host.IsValid || _structurePlacementJobs == null) { return null; }
            for (var i = 0; i < _structurePlacementJobs.Count; i++)
            {
                var other = _structurePlacementJobs[i];
                if (!ReferenceEquals(other, job) && other.Nominal.Key == host) { return other; }
            }
            return null;
        }

        /// <summary>
        /// Stays null until the host job has settled, even when the host exists.
        /// </summary>
        private IsekaiStructureSite StructureHostSite(StructurePlacementJob job)
        {
            var hostJob = StructureHostJob(job);
            return hostJob != null && hostJob.Settled ? hostJob.Site : null;
        }

        /// <summary>
        /// Only jobs that name a valid host can be inside one. The box test uses the host's settled
        /// site, which may be null.
        /// </summary>
        private bool IsInsideStructureHost(StructurePlacementJob job, int worldX, int worldY, int worldZ)
        {
            return job.Nominal.Options.Host.IsValid
                && IsekaiCitadelBlueprints.IsInsideBox(StructureHostSite(job), worldX, worldY, worldZ);
        }

        /// <summary>
        /// A true return means the job is finished with this check: sited, or failed if failed is
        /// set. False means call again later. The stages are: check the host, wait for it to
        /// settle, sample the lattice, start background preparation, await it, then copy the
        /// results.
        /// </summary>
        private bool SettleHostedStructureSite(StructurePlacementJob job, out bool failed, bool immediate)
        {
            failed = false;
            var nominal = job.Nominal;
            var hostJob = StructureHostJob(job);
            // Fails for good when the host job is missing or finished without building. It also
            // fails when the hosted key isn't the royal citadel site, the only hosted site handled
            // here.
            if (hostJob == null || (hostJob.Finished && !hostJob.Built)
                || nominal.Key != IsekaiCitadelBlueprints.RoyalCitadelSite)
            {
                failed = true;
                return true;
            }
            // An unsettled host is waited for, not failed.
            if (!hostJob.Settled) { return false; }
            var hostSite = hostJob.Site;
            var site = IsekaiCitadelBlueprints.Around(hostSite);
            var blueprint = site.Blueprint;
            // The lattice is rebuilt whenever the site's origin moves. Blueprint SizeX 33 gives
            // (33-1)/8+2 = 6 samples across, spaced 8 apart, so they span 40 columns and cover the
            // full width.
            if (job.Heights == null || job.LatticeX != site.OriginX || job.LatticeZ != site.OriginZ)
            {
                job.LatticeX = site.OriginX;
                job.LatticeZ = site.OriginZ;
                job.LatticeCountX = (blueprint.SizeX - 1) / 8 + 2;
                job.LatticeCountZ = (blueprint.SizeZ - 1) / 8 + 2;
                job.Heights = new float[job.LatticeCountX * job.LatticeCountZ];
                job.HeightCursor = 0;
                job.SettleTimer = Stopwatch.StartNew();
            }
            // The lattice is set up before this check, so an environment that isn't ready only
            // pauses sampling.
            if (environment == null || !environment.initialized) { return false; }
            if (job.HeightCursor < job.Heights.Length)
            {
                // The budget is 4 ms during a sight pass, StructureSiteFrameBudgetMs when
                // graceful, and unlimited when the call is immediate, no visit has settled yet, or
                // travel arrival is held. Elapsed time is checked before each sample, so a slice
                // may overrun by one sample.
                var graceful = !immediate && _structureVisitSettled && !_structureSightPass
                    && !_travelArrivalHoldActive;
                var budgetMs = _structureSightPass ? 4L : graceful ? StructureSiteFrameBudgetMs : long.MaxValue;
                var slice = Stopwatch.StartNew();
                while (job.HeightCursor < job.Heights.Length && slice.ElapsedMilliseconds < budgetMs)
                {
                    // The cursor walks row by row. With LatticeCountX 6, cursor 13 gives lx 1 and
                    // lz 2, sampled at LatticeX+8.5 and LatticeZ+16.5.
                    var lx = job.HeightCursor % job.LatticeCountX;
                    var lz = job.HeightCursor / job.LatticeCountX;
                    job.Heights[job.HeightCursor++] = GeneratorGroundHeight(
                        job.LatticeX + lx * 8 + 0.5, job.LatticeZ + lz * 8 + 0.5);
                }
                StructureProfile(job).LatticeMs += slice.Elapsed.TotalMilliseconds;
                if (job.HeightCursor < job.Heights.Length) { return false; }
            }
            // Once the lattice is full, the site comes from the host, and the grounded flag is
            // inherited from the host job.
            job.Site = site;
            job.Grounded = hostJob.Grounded;
            if (job.Preparing == null)
            {
                // The context is captured on this thread. The task then works on a fresh job
                // object with its own profile, while the Heights and Cells arrays are shared by
                // reference.
                var context = CaptureStructurePrepareContext(job);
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
                // The task yields null when preparation returns false, which is handled as a
                // failure below.
                job.Preparing = Task.Run(() => PrepareStructureWritesCore(work, context) ? work : null);
                return false;
            }
            if (!job.Preparing.IsCompleted) { return false; }
            var preparing = job.Preparing;
            // Preparing is cleared before the outcome is inspected, so a fault or null result is
            // never awaited twice.
            job.Preparing = null;
            if (preparing.IsFaulted || preparing.IsCanceled)
            {
                UnityEngine.Debug.LogWarning("IXDEZA_STRUCTURE_PREPARE_FAULT site="
                    + site.Key + " " + preparing.Exception?.GetBaseException());
                failed = true;
                return true;
            }
            var prepared = preparing.Result;
            // A null result from the prepare step fails the site, the same as a faulted task.
            if (prepared == null) { failed = true; return true; }
            job.Chunks = prepared.Chunks;
            job.Writes = prepared.Writes;
            job.Marker = prepared.Marker;
            job.MarkerValue = prepared.MarkerValue;
            job.OpenSky = prepared.OpenSky;
            job.WardCore = prepared.WardCore;
            // The write cursor restarts at zero, so placement begins with the first prepared
            // write.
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
            StructureProfile(job).PrepareMs += prepared.Profile.PrepareMs;
            StructureProfile(job).EarthworksMs += prepared.Profile.EarthworksMs;
            job.Settled = true;
            // Marking a visit settled makes later sampling on this visit use the graceful frame
            // budget.
            _structureVisitSettled = true;
            UnityEngine.Debug.Log("IXDEZA_STRUCTURE_SITED site=" + site.Key
                + " host=" + hostSite.Key + " grounded=" + job.Grounded + " cut=" + job.CutVolume
                + " fill=" + job.FillVolume + " overSky=" + job.SkyColumns + "/" + job.FootprintColumns
                + " arrival=(" + site.ArrivalX + "," + site.ArrivalY + "," + site.ArrivalZ
                + ") groundY=" + site.GroundY + " samples=" + job.Heights.Length + " ms=" + job.SettleTimer.ElapsedMilliseconds);
            return true;
        }
        /// <summary>Which holding of the Royal Citadel the arrival stands in
        /// (null on the approach, the field, or the floating islands) — the
        /// indoor headline, rendered once when it changes.</summary>
        public string CitadelDistrict => _citadelDistrict;

        /// <summary>
        /// Updates the current district only when it changes. It clears the district off the
        /// floating islands, when the citadel site has no recorded anchor, when the blueprint has
        /// no arrival anchor, or when the player is more than the citadel's height above or below
        /// the anchor.
        /// </summary>
        private void ServiceCitadelDistricts(ContentKey dimension, Vector3 here)
        {
            var citadel = IsekaiCitadelBlueprints.RoyalCitadel;
            Vector3 siteBlock;
            WorldStructureAnchor arrival = default;
            if (dimension != BuiltInWorldPackIds.FloatingIslandsDimension
                || !TryGetRecordedSiteAnchor(dimension, IsekaiCitadelBlueprints.RoyalCitadelSite, out siteBlock)
                || !citadel.TryGetAnchor("arrival", ref arrival)
                || Mathf.Abs(here.y - siteBlock.y) > citadel.SizeY)
            { _citadelDistrict = null; return; }
            // The recorded anchor is the centre of the arrival block. Subtracting 0.5 gives its
            // corner, and adding the arrival offset maps the point into blueprint coordinates.
            // Example: here.x 105.3 and siteBlock.x 100.5 give 5 + arrival.X.
            var localX = Mathf.FloorToInt(here.x - (siteBlock.x - 0.5f)) + arrival.X;
            var localZ = Mathf.FloorToInt(here.z - (siteBlock.z - 0.5f)) + arrival.Z;
            IsekaiCitadelBlueprints.District district = default;
            var name = IsekaiCitadelBlueprints.TryGetDistrict(localX, localZ, out district) ? district.Name : null;
            // Repeated positions in the same district, or repeated positions outside any district,
            // cause no work.
            if (name == _citadelDistrict) { return; }
            _citadelDistrict = name;
            if (name == null) { return; }
            // Entering a named district sets the status line with its name and keeper. Leaving all
            // districts clears nothing else.
            _statusMessage = name + " - do " + district.Keeper + " quản lý.";
            UnityEngine.Debug.Log("IXDEZA_CITADEL_DISTRICT name=" + name + " keeper=" + district.Keeper);
        }

        /// <summary>
        /// Queues empty writes above the structure's top wherever the sampled terrain rises to or
        /// above it. Columns over the host's box are skipped.
        /// </summary>
        private static void AddStructureClearance(
            StructurePlacementJob job,
            IsekaiStructureSite host,
            Dictionary<ChunkCoord, List<VoxelWrite>> writes,
            List<ChunkCoord> chunks)
        {
            var site = job.Site;
            var blueprint = site.Blueprint;
            var clearanceBase = site.OriginY + blueprint.SizeY;
            for (var dz = 0; dz < blueprint.SizeZ; dz++)
            {
                for (var dx = 0; dx < blueprint.SizeX; dx++)
                {
                    var x = site.OriginX + dx;
                    var z = site.OriginZ + dz;
                    // Containment is tested at the host's base height, which makes the check
                    // effectively per column.
                    if (IsekaiCitadelBlueprints.IsInsideBox(host, x, host.OriginY, z)) { continue; }
                    var terrain = StructureLatticeHeight(job, x, z);
                    if (float.IsNaN(terrain) || float.IsInfinity(terrain) || terrain < clearanceBase) { continue; }
                    // Example: OriginY 50 and SizeY 20 give a base of 70. Terrain 73.2 clears y 70
                    // to 78 (ceil 74 plus 4), unless that exceeds base plus
                    // StructureClearanceMaxRise.
                    for (var y = clearanceBase; y <= Mathf.Min(Mathf.CeilToInt(terrain) + 4, clearanceBase + StructureClearanceMaxRise); y++)
                    {
                        AddStructureWrite(writes, chunks, new VoxelWrite(
                            StructureWorldAddress(x, y, z), VoxelValue.Empty));
                    }
                }
            }
        }

        /// <summary>
        /// Closes the session and disposes both preparations. Each step runs even if an earlier one
        /// throws, and the first exception is rethrown with its original stack.
        /// </summary>
        private void CloseIdentityRuntimeOwners()
        {
            var ready = _identitySession;
            var newPreparation = _identityNewPreparation;
            var loadPreparation = _identityLoadPreparation;
            ExceptionDispatchInfo failure = null;
            try
            {
                ready?.Close();
                // A field is cleared only if it still holds the instance just closed, so an owner
                // set during the close is kept. The drain check below then throws for it.
                if (ReferenceEquals(_identitySession, ready))
                {
                    _identitySession = null;
                }
            }
            catch (Exception exception)
            {
                failure = ExceptionDispatchInfo.Capture(exception);
            }
            try
            {
                newPreparation?.Dispose();
                if (ReferenceEquals(_identityNewPreparation, newPreparation))
                {
                    _identityNewPreparation = null;
                }
            }
            catch (Exception exception)
            {
                failure ??= ExceptionDispatchInfo.Capture(exception);
            }
            try
            {
                loadPreparation?.Dispose();
                if (ReferenceEquals(_identityLoadPreparation, loadPreparation))
                {
                    _identityLoadPreparation = null;
                }
            }
            catch (Exception exception)
            {
                failure ??= ExceptionDispatchInfo.Capture(exception);
            }
            // The drain check is reached only when every close succeeded.
            failure?.Throw();
            RequireIdentityOwnersDrainedBeforeNativeShutdown();
        }

        /// <summary>
        /// Best-effort unwind after adopting a loaded world fails. Every failure is logged rather
        /// than thrown, so all steps run.
        /// </summary>
        private void RecoverFailedIdentityLoadAdoption(OfflineWorldReadySession ready)
        {
            var preparation = _identityLoadPreparation;
            try
            {
                preparation?.Dispose();
                if (ReferenceEquals(_identityLoadPreparation, preparation))
                {
                    _identityLoadPreparation = null;
                }
            }
            catch (Exception exception)
            {
                // Logging is itself wrapped in an empty catch, so a failure while logging can't
                // escape recovery.
                try { UnityEngine.Debug.LogException(exception, this); } catch { }
            }
            try
            {
                ready.Close();
                if (ReferenceEquals(_identitySession, ready))
                {
                    _identitySession = null;
                }
            }
            catch (Exception exception)
            {
                // If the close fails, the session stays recorded, and the drain check will block
                // native shutdown.
                _identitySession = ready;
                try { UnityEngine.Debug.LogException(exception, this); } catch { }
            }
            try
            {
                ClearTimedProjectilePersistenceRuntime();
                EndStagedProjectileCustodyLoad();
            }
            catch (Exception exception)
            {
                try { UnityEngine.Debug.LogException(exception, this); } catch { }
            }
        }

        private void RequireIdentityOwnersDrainedBeforeNativeShutdown()
        {
            // Any owner still held means cleanup hasn't finished.
            if (_identitySession != null || _identityNewPreparation != null
                || _identityLoadPreparation != null)
            {
                throw new InvalidOperationException(
                    "Recorded identity owners must finish Root cleanup before metadata reset or native shutdown.");
            }
        }

        private void RequireWholeWorldColdPoolRefusal(VoxelPlayEnvironment expected, bool supportedRoute = true)
        {
            // Returns only when whole-world memory was neither requested nor invalidly selected.
            // In every other case it throws, with a message chosen by the classified reason.
            if (!_wholeWorldMemoryRequested && !_wholeWorldMemorySelectorInvalid) { return; }
            // An invalid selector or missing environment is reported as invalid configuration
            // without running the classification.
            var refusal = _wholeWorldMemorySelectorInvalid || expected == null
                ? WholeWorldColdPoolRefusal.InvalidConfiguration
                : IxdeZaWholeWorldMemoryLaunchOptions.Classify(
                    true, Application.isPlaying, Application.isEditor, expected.maxChunks,
                    expected.prewarmChunksInEditor, expected.initialized, supportedRoute);
            throw new InvalidOperationException(IxdeZaWholeWorldMemoryLaunchOptions.Message(refusal));
        }

        private void InitializeNativeWithInitialMesherConstruction(VoxelPlayEnvironment expected)
        {
            // The refusal check runs first, so a requested whole-world pool stops start-up on both
            // routes.
            RequireWholeWorldColdPoolRefusal(expected);
            if (!_initialMesherConstructionRequested)
            {
                VoxelAuthoredTreeRuntime.InitializeNativeEnvironment(expected);
                return;
            }
            VoxelPlay4RuntimeWorldOwnership.RequireInitialMesherAvailable(expected.world);
            // The budget passed to TryPrepare. If preparation is refused, start-up throws with the
            // reason given.
            var initialMesherBudget = new NativeStorageBudget(67108864L, 64);
            if (!NativeRootInitialMesherConstruction.TryPrepare(
                    expected, initialMesherBudget, out var initialMesherConstruction,
                    out var reason))
            {
                throw new InvalidOperationException(reason);
            }
            initialMesherConstruction.InitializeNativeEnvironment();
        }

        /// <summary>
        /// Valid only on roots built with initial mesher construction. Otherwise it throws rather
        /// than returning a budget.
        /// </summary>
        internal NativeStorageBudget RequireInitialMesherBudget()
        {
            if (!_initialMesherConstructionRequested)
            {
                throw new InvalidOperationException(
                    "Initial mesher construction is not enabled for this root.");
            }
            return VoxelPlay4RuntimeWorldOwnership.RequireInitialMesherBudget(environment);
        }
        public IxdeZaPortalPresentation PortalPresentation
        {
            // Each read refreshes the presentation first, which may create it or clear it.
            get { PresentPortals(); return _portalPresentation; }
        }
        /// <summary>
        /// Priority is figure, then door, then portal. A portal target is considered only when
        /// neither of the others is present.
        /// </summary>
        public System.Nullable<IxdeZaTargetUiSnapshot> CaptureInteractionTargetSnapshot()
        {
            var figure = CaptureFigureTalkTargetSnapshot();
            if (figure != null) { return figure; }
            var door = CaptureDoorInteractionTargetSnapshot();
            return door != null ? door : CapturePortalInteractionTargetSnapshot();
        }
        public System.Nullable<IxdeZaTargetUiSnapshot> CapturePortalInteractionTargetSnapshot()
        {
            // The stored target is reset first, so any null return leaves no stale portal target
            // behind.
            _portalInteractionTarget = default;
            if (!IsReady || _activePack == null || _identitySession == null
                || !_identitySession.ActiveDimension.HasValue)
            {
                return null;
            }
            var actor = controller != null ? controller.transform.position : transform.position;
            var dimension = _identitySession.ActiveDimension.Value;
            WorldPortalDefinition closest = null;
            var closestDistance = double.MaxValue;
            foreach (var candidate in _activePack.Portals)
            {
                var isForward = candidate.SourceDimension == dimension;
                // a twin whose lane is taken by an authored portal is no exit
                // but the approach, and never offers
                var isReverse = candidate.IsBidirectional && candidate.DestinationDimension == dimension
                    && !HasPortalRoute(dimension, candidate.SourceDimension);
                if (!isForward && !isReverse)
                {
                    continue;
                }
                // A forward portal is measured from its source point. A reverse twin is measured
                // from its target spawn point, which is where the trip arrives on this plane.
                var position = isForward ? candidate.SourcePosition
                    : candidate.TargetSpawnPosition;
                var dx = actor.x - position.X;
                var dy = actor.y - position.Y;
                var dz = actor.z - position.Z;
                var distanceSquared = dx * dx + dy * dy + dz * dz;
                var radius = (double)candidate.ActivationRadius;
                // A strict comparison means that when two portals are equally close, the first in
                // pack order is kept.
                if (distanceSquared <= radius * radius && distanceSquared < closestDistance)
                {
                    closestDistance = distanceSquared;
                    closest = candidate;
                }
            }
            // Having no portal within reach counts as leaving every zone, which re-arms
            // step-through.
            if (closest == null) { _actorExitedPortalZone = true; return null; }
            // The destination is whichever end differs from the current dimension.
            var destination = closest.SourceDimension == dimension
                ? closest.DestinationDimension
                : closest.SourceDimension;
            if (_activePack.TryGetDimension(dimension, out var current)
                && _activePack.TryGetDimension(destination, out var next))
            {
                _playerUi?.PresentDimension(
                    WorldPlaceName(dimension, current.DisplayName),
                    WorldPlaceName(destination, next.DisplayName));
            }
            _portalInteractionTarget = new PortalInteractionTarget(closest.Key, Math.Sqrt(closestDistance));
            return new IxdeZaTargetUiSnapshot(
                BuiltInLocalizationKeys.TargetPortal,
                BuiltInLocalizationKeys.ActionEnterPortal,
                true,
                IxdeZaTargetPrimaryActionKind.Portal);
        }
        public bool TryExecutePortalInteraction()
        {
            // Finds a target first if none is stored, so this also works without an earlier
            // capture.
            if (!_portalInteractionTarget.IsValid) { CapturePortalInteractionTargetSnapshot(); }
            var target = _portalInteractionTarget;
            if (!target.IsValid)
            {
                return false;
            }
            // On refusal it plays the failed travel sound, shows an error and records the
            // rejection message. The stored target is kept.
            if (!TryTriggerPortalTravel(target.PortalKey, out var message))
            {
                _worldAudio?.PlayTravel(false);
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.PortalTravelFailure,
                    IxdeZaUiMessageSeverity.Error);
                SetRejectedStatus(message);
                return false;
            }
            // After an accepted trip, the target is cleared and step-through is disarmed, so
            // standing on the arrival portal doesn't send the player straight back.
            _portalInteractionTarget = default;
            _actorExitedPortalZone = false;
            return CompleteAcceptedAction(_statusMessage);
        }
        /// <summary>Stepping into either plane's portal starts a trip — but
        /// only once the actor has stepped OUT of the zone and back, never
        /// while they still stand in it.</summary>
        public void CheckPortalProximityStepThrough()
        {
            // Nothing happens while the UI holds gameplay input.
            if (_playerUi != null && _playerUi.GameplayInputSuppressed) { return; }
            if (!IsReady || _activePack == null || _identitySession == null
                || !_identitySession.ActiveDimension.HasValue)
            {
                return;
            }
            var actor = controller != null ? controller.transform.position : transform.position;
            var dimension = _identitySession.ActiveDimension.Value;
            bool inAnyZone = false;
            foreach (var candidate in _activePack.Portals)
            {
                var isForward = candidate.SourceDimension == dimension;
                // a twin whose lane is taken by an authored portal is no exit
                // but the approach, and never offers
                var isReverse = candidate.IsBidirectional && candidate.DestinationDimension == dimension
                    && !HasPortalRoute(dimension, candidate.SourceDimension);
                if (!isForward && !isReverse) { continue; }
                var position = isForward ? candidate.SourcePosition : candidate.TargetSpawnPosition;
                var dx = actor.x - position.X;
                var dy = actor.y - position.Y;
                var dz = actor.z - position.Z;
                var distanceSquared = dx * dx + dy * dy + dz * dz;
                // Being anywhere inside a zone counts as presence, even outside the 1.2 trigger
                // distance. This leaves the exited flag unchanged.
                if (distanceSquared <= candidate.ActivationRadius * candidate.ActivationRadius)
                {
                    inAnyZone = true;
                    // Travel fires only within 1.2 of the portal point, and only once the actor
                    // has been outside every zone since the last attempt.
                    if (distanceSquared <= 1.2 * 1.2 && _actorExitedPortalZone)
                    {
                        _actorExitedPortalZone = false;
                        _portalInteractionTarget = new PortalInteractionTarget(candidate.Key, Math.Sqrt(distanceSquared));
                        // The result is ignored. A failed trip has already been reported through
                        // the UI.
                        TryExecutePortalInteraction();
                        return;
                    }
                }
            }
            // The flag is re-armed only when the actor is outside every usable zone.
            if (!inAnyZone) { _actorExitedPortalZone = true; }
        }
        /// <summary>
        /// Linear scan for an authored portal running exactly from source to destination. It reads
        /// _activePack, which callers have already checked.
        /// </summary>
        private bool HasPortalRoute(ContentKey sourceDimension, ContentKey destinationDimension)
        {
            foreach (var candidate in _activePack.Portals)
            {
                if (candidate.SourceDimension == sourceDimension
                    && candidate.DestinationDimension == destinationDimension)
                {
                    return true;
                }
            }
            return false;
        }
        public void PresentPortals()
        {
            // When not ready, portal visuals are cleared and world audio is disabled but kept for
            // reuse.
            if (!IsReady || _activePack == null || _identitySession == null || !_identitySession.ActiveDimension.HasValue)
            {
                _portalPresentation?.Clear();
                if (_worldAudio != null) { _worldAudio.enabled = false; }
                return;
            }
            // Batch mode gets no audio component, so the presentation receives a null portal loop.
            if (!Application.isBatchMode)
            {
                _worldAudio ??= gameObject.AddComponent<IxdeZaWorldAudio>();
                _worldAudio.enabled = true;
                _worldAudio.ExposureProbe ??= WindExposure;
                _worldAudio.SynchronizeDimension(_identitySession.ActiveDimension.Value,
                    _identitySession.ActiveDimension.Value == BuiltInWorldPackIds.FloatingIslandsDimension);
            }
            // Created once, with the pack that is active at that time. Later calls only
            // synchronize it to the current dimension.
            if (_portalPresentation == null)
            {
                _portalPresentation = new IxdeZaPortalPresentation(transform, _activePack, _worldAudio?.PortalLoop);
            }
            _portalPresentation.SynchronizePortals(_identitySession.ActiveDimension.Value);
            // The plain dimension name is shown only when no portal is targeted, because the
            // portal capture shows the from/to pair instead.
            if (!_portalInteractionTarget.IsValid && _activePack.TryGetDimension(_identitySession.ActiveDimension.Value, out var dimension))
            {
                _playerUi?.PresentDimension(WorldPlaceName(_identitySession.ActiveDimension.Value, dimension.DisplayName), null);
            }
        }
    }
}
