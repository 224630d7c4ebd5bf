/*
 * Commits a selected template placement as one saved transaction, holds the player at a travel
 * arrival point until ground under it has loaded, and lays and sows the home village farm plot. A
 * template commit checks readiness, takes an occupancy lease, prepares and applies the placement
 * through the template authority, captures identity images and hands them all to the identity
 * session. Nested finally blocks release the prepared placement and the lease; an outcome that
 * cannot be confirmed stops the runtime. The arrival hold and the village field are driven by
 * repeated service calls that share the `_travelArrivalHold*` fields and the `_villageField*`
 * collections, retrying while chunks are still unloaded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Component.Observing;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using GameKit.Dependencies.Utilities;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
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
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Returns a proof that owns both an occupancy lease and the native root input built from
        /// the pending plan. Any unmet precondition throws the same InvalidOperationException; so
        /// does a failed lease acquisition or a world with a pool preload.
        /// </summary>
        internal PreApplyTemplateProofV2 BeginPreApplyTemplateProofV2(VoxelTemplateAuthority.PreparedTemplatePlacement edit,
            NativeStorageBudget budget)
        {
            const string message = "V2 root pre-Apply authority is unavailable.";
            TemplateManagedOccupancyLease lease = null;
            NativeTemplateRootInputV2 input = null;
            if (VoxelPlay4RuntimeWorldOwnership.HasPoolPreload(environment == null ? null : environment.world)
                || edit == null || budget == null || !CheckGenerationHealth() || !IsReady || _identitySession == null
                || !_identitySession.IsAdmitted || _templateAuthority == null || _templateReadView == null
                || _templateOccupancy == null || _backend == null || _chunkRevisions == null
                || !edit.IsPendingFor(_templateAuthority)
                || !TemplateManagedOccupancyLease.TryAcquire(this, out lease, budget)) throw new InvalidOperationException(message);
            try
            {
                // The lease is checked before the native input is built, so no input is ever
                // created for a stale lease.
                lease.RequireCurrent(false);
                input = NativeTemplateRootInputV2.Create(edit.Plan, _backend, budget);
                var proof = new PreApplyTemplateProofV2(this, edit, lease, input, budget);
                proof.RequireCurrent();
                // The proof now owns the lease and input; clearing the locals keeps the finally
                // block from disposing them. If construction or RequireCurrent throws first, the
                // locals are still set and the finally releases them.
                lease = null;
                input = null;
                return proof;
            }
            finally
            {
                // The nested try makes sure the lease is disposed even when disposing the input
                // throws.
                try { if (input != null) input.Dispose(); }
                finally { if (lease != null) lease.Dispose(); }
            }
        }

        /// <summary>
        /// Returns true only when the commit reports Applied, including when it reports Applied and
        /// a later step then throws. preparation carries the authority's status back to the caller;
        /// committed stays null unless the identity session returned a result.
        /// </summary>
        internal bool TryCommitSelectedTemplate(
            VoxelAddress anchor,
            int turns,
            out TemplatePlacementStatus preparation,
            out OfflineTemplateCommitResult committed)
        {
            preparation = TemplatePlacementStatus.StaleContent;
            committed = null;
            // These early exits run before any lease or prepared placement exists, so nothing
            // needs releasing on these paths.
            if (!CheckGenerationHealth() || !IsReady || _identitySession == null || !_identitySession.IsAdmitted
                || _templateAuthority == null || _templatePolicy == null || HasGenerationWorkInProgress()
                || HasPendingCreativePublication || (_drops != null && _drops.HasPreparedSpawn)
                || (_abilityProjectiles != null && _abilityProjectiles.ActiveCount != 0))
            {
                return false;
            }

            VoxelTemplateAuthority.PreparedTemplatePlacement prepared = null;
            // externalOwnershipMayBeUncertain is set just before the prepared placement is handed
            // to the session; after that it is not disposed here. The two disposal flags let the
            // catch block tell a failed release from an ordinary error.
            var externalOwnershipMayBeUncertain = false;
            var preparedDisposalFailed = false;
            var occupancyDisposalFailed = false;
            var outcomeUnknown = false;
            try
            {
                // The readiness checks are repeated after draining the background save and
                // preparing the capture tick, and before the lease is taken.
                DrainBackgroundSave();
                ulong captureTick;
                string captureError;
                if (!TryPrepareTimedProjectileCaptureTick(out captureTick, out captureError)) return false;
                if (!CheckGenerationHealth() || !IsReady || _identitySession == null || !_identitySession.IsAdmitted
                    || !TemplateManagedOccupancyLease.TryAcquire(this, out var occupancyLease, null)) return false;
                try
                {
                    occupancyLease.RequireCurrent(false);
                    if (!_inventories.TryGetSnapshot(_actor, out var inventory)) return false;
                    // The request uses the last accepted sequence plus one; a last value of
                    // ulong.MaxValue is refused so the increment cannot wrap to zero. For example,
                    // a last value of 41 gives a request of 42.
                    var nextSequence = _templateAuthority.LastAcceptedSequence(_actor);
                    if (nextSequence == ulong.MaxValue) return false;
                    preparation = _templateAuthority.TryPrepare(
                        _actor,
                        nextSequence + 1UL,
                        inventory.Revision,
                        inventory.SelectedHotbarSlot,
                        anchor,
                        turns,
                        out prepared);
                    // Preparation must report Applied, and Apply must then report Accepted. Any
                    // other status is left in preparation for the caller to read.
                    if (preparation != TemplatePlacementStatus.Applied) return false;
                    preparation = prepared.Apply();
                    if (preparation != TemplatePlacementStatus.Accepted) return false;
                    // The lease is checked again after Apply, and again after the images are
                    // captured, so the commit never uses a lease that went stale in between.
                    occupancyLease.RequireCurrent(false);

                    // The inventory, progression and ability images are all taken under the
                    // lease's PoseLease. The ability image is taken at the tick prepared earlier.
                    var capture = _identitySession.PrepareCapture(VoxelCallers, _chunkRevisions, ChunkPayloadFlags.BaseWorld | ChunkPayloadFlags.PlayerRecords, _farmingAuthority);
                    var inventoryImage = CaptureIdentityInventory(occupancyLease.PoseLease);
                    var progressionImage = CaptureIdentityProgression(occupancyLease.PoseLease);
                    var abilityImage = CaptureIdentityAbilityAtTick(captureTick, occupancyLease.PoseLease);
                    occupancyLease.RequireCurrent(false);
                    var committer = _templateCallers.Backend;
                    // From here the session may own the prepared placement, so the finally block
                    // stops disposing it.
                    externalOwnershipMayBeUncertain = true;
                    // The last argument lets the session re-check the lease during the commit,
                    // this time with the true flag.
                    committed = _identitySession.CommitTemplatePlacement(
                        capture,
                        inventoryImage,
                        progressionImage,
                        abilityImage,
                        _chunkRevisions,
                        _inventories,
                        committer,
                        _templateAuthority,
                        prepared,
                        _gatheringAuthority,
                        () => occupancyLease.RequireCurrent(true));
                    // The outcome is only recorded here; it is acted on after the lease is
                    // released.
                    outcomeUnknown = committed.Status == OfflineTemplateCommitStatus.OutcomeUnknown;
                }
                finally
                {
                    // No normal or exceptional outcome may leave the render-mutation gate held.
                    try
                    {
                        // The prepared placement is disposed only if it never reached the session.
                        // A throw is flagged and rethrown so the catch block can stop the runtime.
                        try { if (!externalOwnershipMayBeUncertain) prepared?.Dispose(); }
                        catch { preparedDisposalFailed = true; throw; }
                    }
                    finally
                    {
                        // The lease is disposed on every path. A failure here is also flagged
                        // before it propagates.
                        try { occupancyLease.Dispose(); }
                        catch { occupancyDisposalFailed = true; throw; }
                    }
                }

                // When the save outcome cannot be confirmed, the whole voxel runtime is stopped
                // instead of guessing; the message tells the player to reopen the world.
                if (outcomeUnknown)
                {
                    StopUncertainTemplateRuntime(
                        "Không thể xác nhận lưu công trình. Hãy mở lại thế giới để phục hồi dữ liệu đã xác minh.");
                    return false;
                }
                // The generation and inventory are refreshed for both applied and reverted
                // commits, before the status decides the return value.
                SaveGeneration = _identitySession.Generation;
                RefreshInventory();
                if (committed.Status != OfflineTemplateCommitStatus.Applied)
                {
                    SetRejectedStatus("Chưa lưu được công trình; thao tác đã hoàn nguyên. Có thể thử lại.");
                    return false;
                }
                _statusMessage = "Đã xây công trình và lưu generation " + SaveGeneration + ".";
                return true;
            }
            catch (Exception exception)
            {
                // The non-short-circuit `|` reads both flags. Either failed release stops the
                // runtime whatever the exception was.
                if (preparedDisposalFailed | occupancyDisposalFailed)
                {
                    StopUncertainTemplateRuntime(
                        "Không thể giải phóng giao dịch công trình; cần mở lại thế giới: " + exception.Message);
                    return false;
                }
                // committed is assigned only after the session returns, so an Applied status here
                // means the throw came from a later step such as the inventory refresh.
                if (committed != null && committed.Status == OfflineTemplateCommitStatus.Applied)
                {
                    SaveGeneration = committed.Generation;
                    _statusMessage = "Đã xây và lưu công trình; giao diện cần cập nhật lại.";
                    // The placement is already committed; a later presentation failure must not be
                    // reported as a failed build.
                    Debug.LogWarning("Template committed; presentation failed: " + exception.Message, this);
                    return true;
                }
                // Losing admission stops the runtime. Otherwise the failure is shown as a
                // rejection and the world keeps running.
                if (_identitySession == null || !_identitySession.IsAdmitted)
                {
                    StopUncertainTemplateRuntime("Lưu công trình thất bại; cần mở lại thế giới: " + exception.Message);
                }
                else
                {
                    SetRejectedStatus("Không thể xây công trình: " + exception.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Reads the environment, controller and input into locals before FailRuntimeStartup runs.
        /// The finally uses those locals to disable input and shut down the voxel scene, even when
        /// FailRuntimeStartup throws.
        /// </summary>
        void StopUncertainTemplateRuntime(string message)
        {
            var volumetricEnvironment = environment;
            var player = controller;
            var input = volumetricEnvironment == null ? null : volumetricEnvironment.input;
            try { FailRuntimeStartup(message, -1); }
            finally
            {
                if (input != null) input.enabled = false;
                VoxelPlay4SceneLifecycle.ShutdownBeforeSceneUnload(volumetricEnvironment, player);
            }
        }

        /// <summary>
        /// Keeps only catalog rows whose key and item both resolve in the loaded content, then
        /// freezes them into the policy with a 16-wide grid layout. The same handle is reused as
        /// scratch for every lookup.
        /// </summary>
        void ComposeIdentityTemplatePolicy()
        {
            var rows = new List<VoxelTemplateUseDefinition>();
            ContentHandle handle = default;
            foreach (var candidate in BuiltInTemplateCatalog.Rows)
                if (_content.TryResolve(candidate.Key, ref handle)
                    && _content.TryResolve(candidate.Item, ref handle))
                    rows.Add(candidate.ResolveUse(_content));
            _templatePolicy = new OfflineVoxelTemplatePolicy(
                new FrozenVoxelTemplateUseCatalog(_content, rows),
                new VoxelGridLayout(16));
        }

        /// <summary>
        /// Requires ComposeIdentityTemplatePolicy to have run first. Binds backend mutation
        /// admission to the revision store, then builds the attachment occupancy and the template
        /// read view over the same reservation reader and batch scope. Any previous caller binding
        /// is retired before the new one is created.
        /// </summary>
        VoxelTemplateAuthority CreateIdentityTemplateAuthority(InventoryStore inventories,
            ChunkRevisionStore revisions, IEntityIdAllocator entities)
        {
            if (_templatePolicy == null) throw new InvalidOperationException("Template policy has not been composed.");
            _backend.BindMutationAdmission(revisions);
            Func<VoxelAddress, bool?> attachmentReservations = ReadAttachmentReservations;
            var attachmentOccupancy = new VoxelPlay4AttachmentOccupancy(environment, attachmentReservations);
            Func<IDisposable> batchScope = attachmentOccupancy.BeginTemplateReadBatch;
            var readView = _backend.BindTemplateOccupancy(attachmentOccupancy.Read, batchScope);
            _templateCallers?.Retire();
            var binding = new RootTemplateCallerBinding(
                _backend,
                readView,
                revisions,
                attachmentReservations,
                batchScope);
            try
            {
                var authority = new VoxelTemplateAuthority(
                    inventories,
                    entities,
                    _templatePolicy.Catalog,
                    binding.Backend,
                    binding,
                    _templatePolicy.Layout,
                    revisions,
                    (actor, cell) => {
                        VoxelPlayEnvironment env = environment;
                        Vector3? authoritative = IsReady && actor == _actor
                            ? ResolveVoxelActorPosition(actor) : (Vector3?)null;
                        return IxdeZaVoxelToolUse.DistanceSquared(env, authoritative, cell);
                    },
                    actor => actor == _actor && _selectedGameplayMode == WorldGameplayMode.World);
                // The fields are published only after the authority constructor succeeds. On a
                // throw, the catch retires the new binding and leaves the fields as they were.
                _templateOccupancy = attachmentOccupancy;
                _templateReadView = binding;
                _templateCallers = binding;
                return authority;
            }
            catch {
                binding.Retire();
                throw;
            }
        }

        /// <summary>
        /// Drops the authority and retires the caller binding, then resets the input frame to -1
        /// and turns to 0. Afterwards the policy must be composed again before a new authority can
        /// be created.
        /// </summary>
        void ClearIdentityTemplateRuntime()
        {
            _templateAuthority = null;
            _templateCallers?.Retire();
            _templateCallers = null;
            _templateOccupancy = null;
            _templateReadView = null;
            _templateInputFrame = -1;
            _templateTurns = 0;
            _templatePolicy = null;
        }
        public bool IsTravelArrivalHeld { get { return _travelArrivalHoldActive; } }

        /// <summary>
        /// Pins the player at the arrival point, lifted above the generator's ground height when it
        /// is known, until the chunks beneath it are loaded and a ground surface can be found.
        /// </summary>
        void BeginTravelArrivalHold(Vector3 arrival)
        {
            // Without a controller, no hold begins and the flags are left untouched.
            if (controller == null) return;
            _travelArrivalBuried = false;
            if (environment != null && environment.initialized)
            {
                // With a finite ground height of at least 2, the point is always set to three
                // units above ground, even if it started higher. For example, ground 40 and
                // arrival y 35 mark the point buried and move it to 43; arrival y 100 also moves
                // to 43.
                var onGround = GeneratorGroundHeight(arrival.x, arrival.z);
                if (!float.IsNaN(onGround) && !float.IsInfinity(onGround) && onGround >= 2f)
                {
                    _travelArrivalBuried = onGround + 1f > arrival.y;
                    arrival.y = onGround + 2f + 1f;
                }
            }
            _travelArrivalHoldActive = true;
            _travelArrivalHoldFrame = Time.frameCount;
            _travelArrivalHoldPoint = arrival;
            // The hold gives up after 45 seconds of real time unless the service extends it.
            _travelArrivalHoldDeadline = Time.realtimeSinceStartup + 45f;
            PinActorForTravelArrival(arrival);
        }

        void CancelTravelArrivalHold()
        {
            if (!_travelArrivalHoldActive) return;
            _travelArrivalHoldActive = false;
            // Only the waiting message is replaced, so a status set elsewhere during the hold
            // survives.
            if (_statusMessage == TravelArrivalWaitingStatus) _statusMessage = "Đã đến nơi.";
        }

        /// <summary>
        /// Each call keeps the player pinned. Once two frames have passed, it looks for ground at
        /// the held point and releases the hold on ground or after the deadline. While waiting, it
        /// requests the chunks around the point.
        /// </summary>
        void ServiceTravelArrivalHold()
        {
            if (!_travelArrivalHoldActive) return;
            if (controller == null)
            {
                _travelArrivalHoldActive = false;
                return;
            }
            _statusMessage = TravelArrivalWaitingStatus;
            // A hold begun on frame 100 only pins on frames 100 and 101; the ground search starts
            // on frame 102.
            if (Time.frameCount - _travelArrivalHoldFrame < 2)
            {
                PinActorForTravelArrival(_travelArrivalHoldPoint);
                return;
            }
            var claimedByStructure = IsTravelArrivalClaimedByStructure(_travelArrivalHoldPoint);
            Vector3 ground;
            if (!claimedByStructure && TryFindTravelArrivalGround(_travelArrivalHoldPoint, out ground))
            {
                PinActorForTravelArrival(ground);
                AbilityActorRuntimeSnapshot snapshot;
                // The ability authority is moved to the grounded position too, so its actor state
                // matches the controller.
                _abilityAuthority?.TrySynchronizePosition(_actor, new AbilityVector(ground.x, ground.y, ground.z), out snapshot);
                CancelTravelArrivalHold();
                _statusMessage = "Đã đến nơi.";
                Debug.Log("IXDEZA_TRAVEL_ARRIVAL_GROUNDED position=" + ground + " targetWasBuried=" + _travelArrivalBuried);
                return;
            }
            // A structure still claiming the arrival point earns the hold a second window.
            var deadline = claimedByStructure ? _travelArrivalHoldDeadline + 45f : _travelArrivalHoldDeadline;
            if (Time.realtimeSinceStartup >= deadline)
            {
                CancelTravelArrivalHold();
                Debug.Log("IXDEZA_TRAVEL_ARRIVAL_RELEASED reason=no-ground position=" + _travelArrivalHoldPoint);
                return;
            }
            PinActorForTravelArrival(_travelArrivalHoldPoint);
            RequestTravelArrivalChunks(_travelArrivalHoldPoint);
        }

        /// <summary>
        /// Uses 16-unit chunks and requests the chunk holding the point plus those directly above
        /// and below. For example, y 43 gives chunk layer 2, so layers 1, 2 and 3 are requested; x
        /// -1 floors to chunk -1.
        /// </summary>
        void RequestTravelArrivalChunks(Vector3 arrival)
        {
            var chunkX = Mathf.FloorToInt(arrival.x / 16f);
            var chunkY = Mathf.FloorToInt(arrival.y / 16f);
            var chunkZ = Mathf.FloorToInt(arrival.z / 16f);
            for (var layer = -1; layer <= 1; layer++)
                RequestStructureChunk(new ChunkCoord(chunkX, chunkY + layer, chunkZ));
        }

        /// <summary>
        /// Raises a held arrival point that lies over the given structure site to just above its top.
        /// </summary>
        void LiftTravelArrivalClearOf(IsekaiStructureSite site)
        {
            // The footprint test adds one block of margin on every side. The point is only ever
            // raised, to two units above the blueprint's top.
            if (!_travelArrivalHoldActive || controller == null) return;
            var arrival = _travelArrivalHoldPoint;
            if (arrival.x < site.OriginX - 1f || arrival.x > site.OriginX + site.Blueprint.SizeX + 1f ||
                arrival.z < site.OriginZ - 1f || arrival.z > site.OriginZ + site.Blueprint.SizeZ + 1f) return;
            var clearLift = site.OriginY + site.Blueprint.SizeY + 1f + 1f;
            if (arrival.y >= clearLift) return;
            _travelArrivalHoldPoint = new Vector3(arrival.x, clearLift, arrival.z);
            PinActorForTravelArrival(_travelArrivalHoldPoint);
            Debug.Log("IXDEZA_TRAVEL_ARRIVAL_LIFTED site=" + site.Key + " position=" + _travelArrivalHoldPoint);
        }

        /// <summary>
        /// Moves the controller, then marks that position as non-colliding.
        /// </summary>
        void PinActorForTravelArrival(Vector3 position)
        {
            controller.MoveTo(position);
            controller.AnnotateNonCollidingPosition(position);
        }

        /// <summary>
        /// Casts down through the arrival column and picks the voxel chunk surface nearest to the
        /// arrival height, ignoring the player's own colliders and triggers.
        /// </summary>
        bool TryFindTravelArrivalGround(Vector3 arrival, out Vector3 ground)
        {
            ground = default(Vector3);
            // The ray starts 48 units above the point and runs 144 units, covering 48 above down
            // to 96 below. It tests all layers and ignores triggers, and only as many hits as
            // _travelArrivalHits holds are seen.
            var hitCount = Physics.RaycastNonAlloc(arrival + Vector3.up * 48f, Vector3.down, _travelArrivalHits, 144f, -1, QueryTriggerInteraction.Ignore);
            var found = false;
            var nearest = float.MaxValue;
            for (var i = 0; i < hitCount; i++)
            {
                var hit = _travelArrivalHits[i];
                // Hits on the player's own hierarchy or on colliders outside a VoxelChunk are
                // skipped.
                if (hit.collider == null || hit.collider.transform.IsChildOf(controller.transform)
                    || hit.collider.GetComponentInParent<VoxelChunk>() == null) continue;
                var distance = Mathf.Abs(hit.point.y - arrival.y);
                if (distance >= nearest) continue;
                nearest = distance;
                // With an arrival at y 43 and hits at 50 and 30, the distances are 7 and 13. The
                // hit at 50 wins, giving ground y 51, one unit above the surface.
                ground = new Vector3(arrival.x, hit.point.y + 1f, arrival.z);
                found = true;
            }
            return found;
        }

        public IReadOnlyCollection<VoxelAddress> VillageFieldPlants { get { return _villageFieldPlants.Values; } }

        /// <summary>
        /// Key for one of the six legacy field cells, under the shared village ground prefix.
        /// </summary>
        static ContentKey VillageFieldKey(int cell)
        {
            return ContentKey.Parse(FormattableString.Invariant($"{VillageGroundKeyPrefix}field/{cell}"));
        }

        /// <summary>
        /// Key for one plot cell; cell numbers run row by row, seven per row.
        /// </summary>
        static ContentKey VillagePlotKey(int cell)
        {
            return ContentKey.Parse(FormattableString.Invariant($"{VillageGroundKeyPrefix}plot/{cell}"));
        }

        /// <summary>
        /// A plot cell is row*7 + column. Columns 0 and 6 are rim, inner cells of row 1 are
        /// channel, and the rest are crop. For example, cell 14 is rim, cell 8 is channel and cell
        /// 3 is crop.
        /// </summary>
        static bool IsPlotRim(int cell) { return cell % 7 == 0 || cell % 7 == 6; }
        static bool IsPlotChannel(int cell) { return cell / 7 == 1 && !IsPlotRim(cell); }
        static bool IsPlotCrop(int cell) { return !IsPlotRim(cell) && !IsPlotChannel(cell); }

        /// <summary>
        /// Runs only for an identity launch of the built-in Isekai pack in the ground dimension
        /// with a farming authority present, and never during an arrival hold. Each call settles
        /// what it can and leaves the rest for a later call.
        /// </summary>
        void ServiceVillageField()
        {
            if (!_identityLaunchKind.HasValue || _selectedPack != IxdeZaBuiltInPack.BuiltInIsekai
                || _farmingAuthority == null || ActiveDimension != BuiltInWorldPackIds.GroundDimension
                || IsTravelArrivalHeld) return;
            // A new farming authority instance resets all per-visit state. The field counts as
            // legacy when any of the six old field keys is saved.
            if (_villageFieldFarming != _farmingAuthority)
            {
                _villageFieldFarming = _farmingAuthority;
                _villageFieldPlants.Clear();
                _villageFieldSettled.Clear();
                _villageFieldLegacy = false;
                for (var cell = 0; cell < 6; cell++) _villageFieldLegacy |= _villageGroundRecords.ContainsKey(VillageFieldKey(cell));
                _villageFieldKeepOut.Clear();
                // Keep the road off the plots already marked, not only those sown this visit.
                for (var cell = 0; cell < PlotCells; cell++)
                {
                    // Anchors are turned into world columns as x = chunk.X*16 + local%16 and z =
                    // chunk.Z*16 + (local/16)%16. For example, local 37 gives offsets x 5 and z 2.
                    if (!_villageGroundRecords.TryGetValue(VillagePlotKey(cell), out var seen)) continue;
                    KeepTrailsOff(seen.Anchor.Chunk.X * 16 + seen.Anchor.LocalIndex % 16, seen.Anchor.Chunk.Z * 16 + seen.Anchor.LocalIndex / 16 % 16);
                }
            }
            // The field is finished once every cell up to the target is settled. It also waits
            // while the road or footprint sets are still null.
            var target = _villageFieldLegacy ? 6 : PlotCells;
            if (_villageFieldSettled.Count == target || _villageRoadColumns == null || _villageFootprint == null) return;
            ContentHandle soilKey = default;
            ContentHandle earth = default;
            if (!_content.TryResolve(IsekaiFarmContent.TilledSoilVoxel, ref soilKey)
                || !_content.TryResolve(BuiltInWorldPackIds.MossyEarthVoxel, ref earth)) return;
            var soil = new VoxelValue(soilKey);
            if (!_villageFieldLegacy)
            {
                var plotKey = VillagePlotKey(0);
                if (!_villageGroundRecords.ContainsKey(plotKey))
                {
                    // If the ground may not be worked, every cell is marked settled so later calls
                    // stop at the count check.
                    if (!MayWorkVillageGround(plotKey)) { for (var unwork = 0; unwork < target; unwork++) _villageFieldSettled.Add(unwork); return; }
                    // A failed lay returns and is retried on a later call.
                    if (!TryLayVillagePlot(soil, new VoxelValue(earth))) return;
                }
            }
            for (var cell = 0; cell < target; cell++)
            {
                if (_villageFieldSettled.Contains(cell)) continue;
                // Rim and channel cells, and cells with no saved record, are settled without
                // sowing.
                if (!_villageFieldLegacy && !IsPlotCrop(cell)) { _villageFieldSettled.Add(cell); continue; }
                var key = _villageFieldLegacy ? VillageFieldKey(cell) : VillagePlotKey(cell);
                if (!_villageGroundRecords.TryGetValue(key, out var graved)) { _villageFieldSettled.Add(cell); continue; }
                var chunk = graved.Anchor.Chunk;
                var local = graved.Anchor.LocalIndex;
                var wx = chunk.X * 16 + local % 16;
                // The local index packs y*256 + z*16 + x. For example, local 300 gives x 12, z 2
                // and y 1.
                var wy = chunk.Y * 16 + local / (16 * 16);
                var wz = chunk.Z * 16 + local / 16 % 16;
                // The whole column the crop occupies must be loaded before the write.
                if (!IsVillageCellLoaded(wx, wy, wz) || !IsVillageCellLoaded(wx, wy + 1, wz)) continue;
                // The legacy field alternated wet and dry cells by parity; the plot waters its first row.
                var wet = _villageFieldLegacy ? cell % 2 == 0 : cell / 7 == 0;
                // A cell whose sowing fails stays unsettled and is tried again on the next call.
                if (SowVillageFieldCell(cell, wx, wy, wz, soil, new VoxelValue(earth), wet))
                    _villageFieldSettled.Add(cell);
            }
        }

        /// <summary>
        /// Lays the village plot (seven columns by three rows) beside the home village approach, on
        /// the flattest clear spot found, graded to the middle of its surface heights, with a soil
        /// top, a water channel in the middle row and a rim around it.
        /// </summary>
        bool TryLayVillagePlot(VoxelValue soil, VoxelValue rim)
        {
            if (!TryGetHomeVillageApproach(out var approach)) return false;
            var startX = Mathf.FloorToInt(approach.x) + -8;
            var startZ = Mathf.FloorToInt(approach.z);
            // Every offset along the row first, then every row outward.
            var originX = 0;
            var originZ = 0;
            var bestSpan = int.MaxValue;
            int[] heights = null;
            var found = false;
            var surface = new int[PlotCells];
            foreach (var shift in VillageFieldRowShifts)
            {
                for (var walk = 0; walk < 16 && !found; walk++)
                {
                    var originX0 = startX - walk;
                    var originZ0 = startZ + shift;
                    // Nothing may stand inside the block the plots and their rim occupy.
                    if (!IsVillageFieldClear(originX0 - 1, originZ0 - 1, 9, 5)) continue;
                    var low = int.MaxValue;
                    var high = int.MinValue;
                    var fits = true;
                    for (var i = 0; i < PlotCells; i++)
                    {
                        var column = new Vector2Int(originX0 + i % 7, originZ0 + i / 7);
                        // A failed surface lookup with analytic false abandons the whole lay. With
                        // analytic true, only that origin is skipped.
                        if (!TryFindVillageSurface(column, out var height, out var analytic)) { if (!analytic) return false; fits = false; break; }
                        surface[i] = height;
                        low = Mathf.Min(low, height);
                        high = Mathf.Max(high, height);
                    }
                    if (!fits || high - low >= bestSpan) continue;
                    // surface is reused for every candidate, so the best heights are cloned.
                    originX = originX0; originZ = originZ0; bestSpan = high - low; heights = (int[])surface.Clone();
                    if (bestSpan <= 6) found = true;
                }
                if (found) break;
            }
            // Nothing is laid while unfinished village ground groups lie within three columns of
            // the plot.
            if (heights == null
                || !IsVillageGroundAroundDone(originX - 3, originZ - 3, originX + 7 + 3, originZ + 3 + 3)) return false;
            int field = int.MaxValue;
            int ridge = int.MinValue;
            foreach (var height in heights) { field = Mathf.Min(field, height); ridge = Mathf.Max(ridge, height); }
            if (!found)
                Debug.Log(FormattableString.Invariant($"IXDEZA_VILLAGE_FIELD no spot within the slope limit: flattest has a span of {bestSpan} (limit 6)"));
            // Grade: midway between the lowest and the highest column.
            var grade = (field + ridge + 1) / 2;
            // Lay on loaded chunks only; the sweep retries later.
            for (var i = 0; i < PlotCells; i++)
            {
                var cellX = originX + i % 7;
                var cellZ = originZ + i / 7;
                // Every cell from one below the lower of surface and grade up to the clearance
                // height must be loaded. Otherwise nothing is written this time.
                for (var y = Mathf.Min(heights[i], grade) - 1; y <= Mathf.Max(heights[i], grade) + VillageClearHeight; y++)
                    if (!IsVillageCellLoaded(cellX, y, cellZ)) return false;
            }
            ContentHandle waterKey = default;
            if (!_content.TryResolve(ContentKey.Parse(VillageFieldChannelWater), ref waterKey)) return false;
            ContentHandle plain = default;
            // Falls back to the rim voxel when plain earth does not resolve.
            var plainEarth = new VoxelValue(_content.TryResolve(ContentKey.Parse(PlainEarthVoxel), ref plain) ? plain : rim.Content);
            BeginVillageGroundWrites();
            for (var i = 0; i < PlotCells; i++)
            {
                var cellX = originX + i % 7;
                var cellZ = originZ + i / 7;
                var column = new Vector2Int(cellX, cellZ);
                // With surface 9 and grade 12, layers 10 and 11 are filled with earth; with
                // surface 14, layers 13 and 14 are cleared. The top voxel is then written at the
                // grade, and channel cells also get earth under the water.
                for (var y = heights[i] + 1; y < grade; y++)
                    AddVillageGroundWrite(new VoxelWrite(StructureWorldAddress(cellX, y, cellZ), plainEarth));
                for (var y = grade + 1; y <= heights[i]; y++)
                    AddVillageGroundWrite(new VoxelWrite(StructureWorldAddress(cellX, y, cellZ), VoxelValue.Empty));
                var top = IsPlotRim(i) ? rim : IsPlotChannel(i) ? new VoxelValue(waterKey) : soil;
                if (IsPlotChannel(i)) AddVillageGroundWrite(new VoxelWrite(StructureWorldAddress(cellX, grade - 1, cellZ), plainEarth));
                AddVillageGroundWrite(new VoxelWrite(StructureWorldAddress(cellX, grade, cellZ), top));
                ClearVillageGrowth(column, grade + 1, grade + VillageClearHeight);
            }
            // The records and the trail keep-out are written only after the ground writes commit.
            // Each plot cell is anchored at the grade height.
            if (!CommitVillageFieldWrites()) return false;
            for (var cell = 0; cell < PlotCells; cell++)
            {
                var key = VillagePlotKey(cell);
                var anchor = StructureWorldAddress(originX + cell % 7, grade, originZ + cell / 7);
                _villageGroundRecords[key] = new StructurePlacementSaveState(key, anchor, true);
                KeepTrailsOff(originX + cell % 7, originZ + cell / 7);
            }
            Debug.Log(FormattableString.Invariant($"IXDEZA_VILLAGE_FIELD plot laid at x={originX} y={grade} z={originZ}"));
            return true;
        }

        /// <summary>
        /// True once no unfinished village ground group lies in the chunk columns covering the given bounds.
        /// </summary>
        bool IsVillageGroundAroundDone(int minX, int minZ, int maxX, int maxZ)
        {
            // Bounds are turned into 16-wide chunk columns; any group in that range that is not
            // Done blocks the plot.
            if (_villageGroundGroups == null) return true;
            var groupMinX = Mathf.FloorToInt(minX / 16f);
            var groupMaxX = Mathf.FloorToInt(maxX / 16f);
            var groupMinZ = Mathf.FloorToInt(minZ / 16f);
            var groupMaxZ = Mathf.FloorToInt(maxZ / 16f);
            foreach (var group in _villageGroundGroups)
                if (!group.Done && group.ChunkX >= groupMinX && group.ChunkX <= groupMaxX
                    && group.ChunkZ >= groupMinZ && group.ChunkZ <= groupMaxZ) return false;
            return true;
        }

        /// <summary>
        /// Marks the three-by-three block around one plot column as off limits to trails.
        /// </summary>
        void KeepTrailsOff(int x, int z)
        {
            // Adds nine cells, including the column itself, and duplicates are absorbed by the
            // set.
            for (var row = -1; row <= 1; row++)
                for (var column = -1; column <= 1; column++)
                    _villageFieldKeepOut.Add(new Vector2Int(x + column, z + row));
        }

        /// <summary>True when no road, building footprint or trail lies anywhere in the
        /// given block.</summary>
        bool IsVillageFieldClear(int left, int near, int width, int depth)
        {
            // The trail set may be null, in which case only roads and footprints block the block.
            for (var z = near; z < near + depth; z++)
                for (var x = left; x < left + width; x++)
                {
                    var cell = new Vector2Int(x, z);
                    if (_villageRoadColumns.Contains(cell) || _villageFootprint.Contains(cell)
                        || _trailCells != null && _trailCells.Contains(cell)) return false;
                }
            return true;
        }
    }
}
