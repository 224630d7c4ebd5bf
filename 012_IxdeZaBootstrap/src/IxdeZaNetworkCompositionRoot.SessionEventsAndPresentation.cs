/*
 * Connects FishNet session, chunk-replication and dimension events to client presentation state,
 * and serves as the drop and hotbar view that the presenters render into. On the server, an
 * accepted session binds the actor to the primary dimension and admits the connection to dimension
 * voxel replication. On the client, acceptance advances a session generation, builds the replica
 * lifecycle and progression route, dismisses the launch shell and creates the player HUD. A
 * Stopped connection state disposes the per-connection state and advances the generation again.
 * Every frame, drop views are resolved, animated and checked for auto pickup, and the developer
 * OnGUI overlay draws the status text, the guild and ability HUD and the hotbar.
 */
using System;
using System.Collections.Generic;
using IxdeZa.UI;
using System.Runtime.CompilerServices;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using FishNet.Managing;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Composes the native VoxelPlay character and render backend into the
    /// authenticated FishNet client/server vertical slice.
    /// </summary>
    public sealed partial class IxdeZaNetworkCompositionRoot :
        MonoBehaviour,
        IDroppedItemView,
        IHotbarView
    {
        /// <summary>
        /// Runs on the server once a connection's session is accepted. An actor id of 0 counts as
        /// no actor, so nothing is bound. The actor is first bound to the primary dimension, and
        /// the scope that comes back is then used to admit the connection to dimension voxel
        /// replication, so the admission matches the binding.
        /// </summary>
        private void HandleServerSessionAccepted(NetworkConnection connection, ulong actorId)
        {
            if (_dimensionRouter == null || connection == null || actorId == 0)
            {
                return;
            }

            EntityId actor = new EntityId(actorId);
            DimensionRouteScope scope =
                _dimensionRouter.BindActor(
                actor,
                _primaryDimensionKey);
            _dimensionVoxelReplication?.AdmitClient(connection, scope);
        }

        /// <summary>
        /// Unbinds the actor from the dimension router when its session ends. Only the actor id is
        /// needed, so a null connection still disconnects the actor, while id 0 is ignored.
        /// </summary>
        private void HandleServerSessionEnded(NetworkConnection connection, ulong actorId)
        {
            if (_dimensionRouter == null ||
                actorId == 0)
            {
                return;
            }

            _dimensionRouter.DisconnectActor(new EntityId(actorId));
        }

        /// <summary>
        /// Runs on the client when the server activates a dimension scope. It updates the status
        /// text with the dimension and epoch, tells the world audio which dimension is active, and
        /// whether it is the floating islands one, then syncs portal visuals before pulling nearby
        /// chunks.
        /// </summary>
        private void HandleClientScopeActivated(DimensionRouteScope scope)
        {
            _statusMessage = string.Format(
                "Không gian hoạt động: {0} (Epoch {1}).",
                scope.Dimension.Value,
                scope.Epoch);
            if (_worldAudio != null)
            {
                if (scope.Dimension.IsValid)
                {
                    // Audio is synchronised only for a valid dimension, so an invalid scope leaves
                    // the current world audio unchanged.
                    _worldAudio.SynchronizeDimension(
                        scope.Dimension,
                        scope.Dimension ==
                        BuiltInWorldPackIds.FloatingIslandsDimension);
                }
            }

            _portalPresentation?.SynchronizePortals(scope.Dimension);
            // A client that joins late pulls the authoritative chunks around it, so edits made
            // before it joined are shown and its own edits carry the current revision.
            Vector3 at = _controller != null ? _controller.transform.position : transform.position;
            // Requests a 3 by 4 by 3 block of 36 chunks around the controller, or around this
            // object when there is no controller, with 16-unit chunks and a vertical range of two
            // layers below to one above. For example, a position x of -5 floors to chunk -1, so x
            // runs from -2 to 0. Known revision 0 asks for a full snapshot.
            for (int x = -1; x <= 1; x++) for (int y = -2; y <= 1; y++) for (int z = -1; z <= 1; z++)
                _voxelReplication?.RequestSnapshot(new ChunkCoord(Mathf.FloorToInt(at.x / 16f) + x,
                    Mathf.FloorToInt(at.y / 16f) + y, Mathf.FloorToInt(at.z / 16f) + z), 0);
        }

        /// <summary>
        /// Submits a voxel edit through the canonically routed dimension
        /// replication service.
        /// </summary>
        public ulong SubmitDimensionVoxelCommand(
            Core.Application.VoxelEditCommand command)
        {
            // Throws instead of returning a request id when replication was never created, so
            // callers cannot mistake a missing service for a submitted edit.
            if (_dimensionVoxelReplication == null)
            {
                throw new InvalidOperationException(
                    "Dimension voxel replication is not configured.");
            }

            return _dimensionVoxelReplication.Submit(command);
        }

        /// <summary>
        /// Requests one fresh complete chunk snapshot from the server's
        /// active dimension demand cache. This is deliberately not a
        /// proximity demand, so recovery remains available after the actor
        /// has stepped away from the damaged chunk.
        /// </summary>
        public void RequestDimensionSnapshotRepair(
            Core.Kernel.ChunkCoord chunk,
            uint knownRevision)
        {
            // Like submission, a repair request with no replication service throws instead of
            // being silently dropped.
            if (_dimensionVoxelReplication == null)
            {
                throw new InvalidOperationException(
                    "Dimension voxel replication is not configured.");
            }

            _dimensionVoxelReplication.RequestSnapshotRepair(
                chunk,
                knownRevision);
        }

        private void HandleClientHandshakeCompleted(HandshakeDecision decision)
        {
            // A refused hello is reported with the server's reason; the server then ends the connection.
            if (decision.Accepted) return;
            // Accepted handshakes need no action here, because acceptance is handled through the
            // session-accepted callback.
            Debug.LogWarning("IxdeZa network session refused by " + Address + ":" + Port + ": " +
                decision.Rejection + ": " + decision.Message);
            _launchShell?.ShowConnectionFailure(decision.Message);
        }

        /// <summary>
        /// Runs when the server accepts the client's session. The session must be marked accepted
        /// and the generation advanced before the progression route is built or updated, so the
        /// route receives the new generation, and before the HUD is created, because
        /// CreatePlayerUiIfSupported returns early unless a session is accepted.
        /// </summary>
        private void HandleClientSessionAccepted(
            ulong actorId,
            string resumeToken)
        {
            // The replica lifecycle is built lazily because a Stopped transition disposes it. If
            // the environment or backend is missing it stays null, and the next acceptance tries
            // again.
            if (_clientReplicaLifecycle == null &&
                _clientChunkReplication != null)
            {
                _clientReplicaLifecycle = CreateClientReplicaLifecycle();
            }

            _clientSessionAccepted = true;
            // Advancing here means callbacks still tagged with the previous connection's
            // generation no longer match the new session.
            AdvanceClientSessionGeneration();
            EntityId accepted = new EntityId(actorId);
            // The route is built only once. Later acceptances just hand it the new generation and
            // actor through ObserveSessionGeneration.
            if (_progressionClientRoute == null)
            {
                _progressionClientRoute = new IxdeZaNetworkCharacterProgressionClientRoute(
                    _activePack,
                    accepted,
                    new IxdeZaNetworkCharacterProgressionTransport(
                        _activePack,
                        submission =>
                        {
                            // The transport lambda reads the fields each time it submits, so a
                            // submission after replication is gone or while CanSubmit is false
                            // throws instead of sending an attribute intent.
                            if (_creatureReplication == null ||
                                !CanSubmit())
                            {
                                throw new InvalidOperationException(
                                    "Authenticated network progression session is unavailable.");
                            }

                            return _creatureReplication.SubmitAttributeIntent(
                                new IxdeZaAttributeIntentWire
                                {
                                    RequestId = submission.RequestId,
                                    OwnerId = submission.OwnerId,
                                    ExpectedRevision = submission.ExpectedRevision,
                                    AttributeHandle = submission.AttributeHandle,
                                    Amount = submission.Amount,
                                    Kind = submission.Kind
                                });
                        }),
                    _clientSessionGeneration,
                    () => IsNearGuildCommissionBoard);
            }
            else
            {
                _progressionClientRoute.ObserveSessionGeneration(
                    _clientSessionGeneration,
                    accepted);
            }

            // Once accepted, the launch shell is detached, gives up its event system, is dismissed
            // and is dropped. A later connection failure then finds no shell to report to.
            if (_launchShell != null)
            {
                DetachLaunchShell();
                _launchShell.ReleaseEventSystemOwnership();
                _launchShell.Dismiss();
                _launchShell = null;
            }

            CreatePlayerUiIfSupported();
            if (_abilityLocomotion != null)
            {
                // 1000 permille is a factor of 1.0, so movement speed is reset to normal for the
                // new session.
                _abilityLocomotion.ApplyMovementSpeedPermille(1000);
            }

            _statusMessage =
                "Đã xác thực actor " + actorId +
                "; đang gắn movement owner.";
        }

        /// <summary>
        /// Builds the VoxelPlay replica lifecycle from callbacks over the client chunk replication.
        /// It returns null when the environment or backend is missing, so the caller retries on a
        /// later acceptance. Every callback reads the recovery cache at the chunk's current
        /// revision, so a snapshot cached for an older revision is never used.
        /// </summary>
        private VoxelPlay4ReplicaChunkLifecycle CreateClientReplicaLifecycle()
        {
            if (_environment == null ||
                _backend == null)
            {
                return null;
            }

            return new VoxelPlay4ReplicaChunkLifecycle(
                _environment,
                _backend,
                chunk =>
                {
                    // Returns a copy of the cached snapshot payload for the chunk at its current
                    // revision, or null when no matching snapshot is cached.
                    if (!_clientChunkReplication.RecoveryCache.TryGet(
                            chunk,
                            _clientChunkReplication.GetRevision(chunk),
                            out IxdeZa.Core.Network.ChunkSnapshotEnvelope snapshot))
                    {
                        return null;
                    }

                    return snapshot.CopyPayload();
                },
                (chunk, payload) =>
                    _clientChunkReplication.RecoveryCache.TryGet(
                        chunk,
                        _clientChunkReplication.GetRevision(chunk),
                        out IxdeZa.Core.Network.ChunkSnapshotEnvelope snapshot) &&
                    _clientChunkReplication.Apply(snapshot) ==
                    IxdeZa.Core.Network.SnapshotApplyStatus.Applied,
                chunk => _clientChunkReplication.GetRevision(chunk) != 0,
                reason =>
                {
                    // When recovery gives up, the reason is logged and the client connection is
                    // stopped, which leads to the Stopped teardown in HandleClientConnectionState.
                    Debug.LogWarning(
                        "IxdeZa replica recovery disconnected: " + reason,
                        this);
                    _networkManager.ClientManager.StopConnection();
                },
                () => _clientChunkReplication.IsInstallingSnapshot);
        }

        /// <summary>
        /// Tells the replica lifecycle that a snapshot install for this chunk has finished, and
        /// passes success only for the Applied status so other outcomes are treated as failures.
        /// </summary>
        private void HandleClientChunkSnapshotProcessed(
            ChunkCoord chunk,
            SnapshotApplyStatus status)
        {
            _clientReplicaLifecycle?.CompleteSnapshotInstallation(
                chunk,
                status == SnapshotApplyStatus.Applied);
        }

        private void HandleClientConnectionState(ClientConnectionStateArgs args)
        {
            // Only the Stopped transition tears down per-connection client state, so each new
            // attempt begins with no replica lifecycle, no cached recovery snapshots and no
            // leftover attachment, projectile, portal or audio presentation.
            if (args.ConnectionState != LocalConnectionState.Stopped)
            {
                return;
            }

            // Disposal and nulling come before advancing the generation, so nothing from the old
            // connection is left for the next acceptance, which then builds a fresh lifecycle.
            _clientReplicaLifecycle?.Dispose();
            _clientReplicaLifecycle = null;
            _clientChunkReplication?.RecoveryCache.Clear();
            _networkAttachmentPresentation?.Dispose();
            _networkAttachmentPresentation = null;
            _blockAudio?.Clear();
            _portalPresentation?.Clear();
            if (_worldAudio != null)
            {
                // World audio is disabled rather than cleared. HandleClientScopeActivated only
                // synchronises it and does not re-enable it.
                _worldAudio.enabled = false;
            }

            _networkTimedProjectilePresentation?.Dispose();
            _networkTimedProjectilePresentation = null;

            // The accepted flag is read before it is cleared, so the failure message below is
            // shown only for a connection that stopped without ever being accepted.
            bool wasAccepted = _clientSessionAccepted;
            _clientSessionAccepted = false;
            AdvanceClientSessionGeneration();
            // Passing default as the actor together with the new generation tells the progression
            // route that no session is active.
            _progressionClientRoute?.ObserveSessionGeneration(
                _clientSessionGeneration,
                default);
            // The failure is reported only if the session was never accepted, a launch shell still
            // exists and the root is ready. A stop after a successful session, or during teardown,
            // shows nothing.
            if (wasAccepted ||
                _launchShell == null ||
                !IsReady)
            {
                return;
            }

            _launchShell.ShowConnectionFailure(
                "Không thể thiết lập phiên với máy chủ " + Address + ":" +
                Port + ".");
        }

        private void HandleClientProgressionChanged(
            ProgressionSnapshot progression)
        {
            // Canonical progression is forwarded only while a session is accepted and a route
            // exists, so updates that arrive after a Stopped transition are dropped.
            if (!_clientSessionAccepted ||
                _progressionClientRoute == null)
            {
                return;
            }

            _progressionClientRoute.ObserveCanonicalProgression(
                progression);
        }

        private void HandleClientAttributeCompleted(
            IxdeZaAttributeResultWire result,
            ProgressionSnapshot progression)
        {
            // Completions are matched to their pending submission by request id and are ignored
            // outside an accepted session, just as progression updates are.
            if (!_clientSessionAccepted ||
                _progressionClientRoute == null)
            {
                return;
            }

            _progressionClientRoute.ObserveCompletion(
                result.RequestId,
                progression);
        }

        /// <summary>
        /// Skips zero on wraparound, so this method never produces generation 0; after the maximum
        /// value the next generation is 1. Every Stopped transition and every accepted session
        /// advances it, so callbacks tagged with an older generation no longer match.
        /// </summary>
        private void AdvanceClientSessionGeneration()
        {
            _clientSessionGeneration++;
            if (_clientSessionGeneration == 0)
            {
                _clientSessionGeneration = 1;
            }
        }

        private void HandleLaunchShellRetryRequested()
        {
            // A retry is refused while the client manager is missing or already started, so a
            // second StartConnection is never issued over a live attempt.
            if (_networkManager == null ||
                _networkManager.ClientManager.Started)
            {
                _launchShell?.ShowConnectionFailure(
                    "Phiên client chưa sẵn sàng để kết nối lại.");
                return;
            }

            _clientSessionAccepted = false;
            // The accepted flag is cleared first, so if this attempt ends before acceptance the
            // Stopped handler shows a connection failure.
            if (!_networkManager.ClientManager.StartConnection(
                    Address,
                    Port))
            {
                // A false return from StartConnection means the transport refused the attempt at
                // once, so the shell is told directly rather than waiting for a Stopped event.
                _launchShell?.ShowConnectionFailure(
                    "Transport từ chối yêu cầu kết nối lại.");
            }
        }

        private void HandleLaunchShellCancelRequested()
        {
            // The return to the menu runs as a coroutine, so cancelling does not block the frame
            // that handled the click.
            StartCoroutine(ReturnToInteractiveMenu());
        }

        private void HandleLaunchShellQuitRequested()
        {
            // Requests an application exit with code 0.
            IxdeZaApplicationExit.Request(0);
        }

        private void ClearNetworkRuntimeBorrowersBeforeSceneUnload()
        {
            // Menu ownership begins before returning to Boot. Clear every ready and
            // mutable borrower before LoadScene so no foreign VoxelPlay/FishNet action
            // can survive into Main Menu initialisation.
            IsReady = false;
            ClearNetworkMeleeRuntime();
            ClearNetworkTimedProjectileAuthority();
        }

        /// <summary>
        /// A server movement correction only updates the status text with its sequence number and
        /// rejection code.
        /// </summary>
        private void HandleClientMovementRejected(
            MovementRejectionCode rejection,
            Vector3 authoritative,
            uint sequence)
        {
            _statusMessage =
                "Server sửa movement " + sequence +
                ": " + rejection + ".";
        }

        /// <summary>
        /// Progress goes to the mining feedback component attached to this GameObject, keyed by
        /// request id, so several pending requests can be told apart.
        /// </summary>
        private void HandleClientMiningProgress(
            ulong requestId,
            int percent)
        {
            IxdeZaMiningFeedback
                .For(gameObject)
                .Report(requestId, percent);
            _statusMessage = "Đang đào";
        }

        private void HandleClientCommandCompleted(
            ulong requestId,
            WorldCommandStatus status,
            string message)
        {
            // Mining feedback and block audio are settled before the InventoryChanged branch, so
            // they finish even when the HUD verdict is held back. Block audio treats only Accepted
            // as success.
            IxdeZaMiningFeedback
                .For(gameObject)
                .Complete(requestId, status);
            _blockAudio?.Complete(
                requestId,
                status == WorldCommandStatus.Accepted);
            if (status == WorldCommandStatus.InventoryChanged)
            {
                // WorldCommandResult verdicts travel through dedicated,
                // ordered RPCs while replicated inventory arrives as an
                // independent state RPC. For this specific interleaving,
                // surface no terminal verdict: the HUD remains on its
                // pickup wait until the replicated mutation matches the
                // completion, and the waiter owns escalation if that race
                // is ever lost. Subscribers still observe every verdict.
                ClientCommandCompleted?.Invoke(
                    requestId,
                    status,
                    message);
                return;
            }

            // When no rejection message is given, a generic text with the request id is shown;
            // otherwise the server's message is shown as it is.
            _statusMessage =
                status == WorldCommandStatus.Accepted
                ? "Server đã chấp nhận command " + requestId + "."
                : string.IsNullOrEmpty(message)
                    ? "Server từ chối command " + requestId + "."
                    : message;
            ClientCommandCompleted?.Invoke(
                requestId,
                status,
                message);
        }

        /// <summary>
        /// Server command results are only re-raised to subscribers of ServerCommandCompleted.
        /// </summary>
        private void HandleServerCommandCompleted(
            WorldCommandResult result)
        {
            ServerCommandCompleted?.Invoke(result);
        }

        /// <summary>
        /// Drop changes and full replacements are passed to the drop presenter, which renders them
        /// through the IDroppedItemView methods below.
        /// </summary>
        private void HandleDropDelta(
            DroppedItemDelta delta,
            DroppedItemApplyStatus status)
        {
            _dropPresenter.Present(delta, status);
        }

        private void HandleDropsReplaced(
            DroppedItemSetSnapshot snapshot)
        {
            _dropPresenter.Present(snapshot);
        }

        private void HandleInventoryChanged(InventorySnapshot inventory)
        {
            // A null inventory clears the hotbar model, so OnGUI stops drawing the hotbar until an
            // inventory arrives.
            if (inventory == null)
            {
                _hotbarModel = null;
                return;
            }

            _hotbarPresenter.Present(inventory);
        }

        // IDroppedItemView
        public void Replace(DroppedItemSetViewModel model)
        {
            // A full replacement destroys every existing drop object and clears the map before
            // spawning, so no view from the previous set is left behind.
            foreach (DropViewState state in _dropViews.Values)
            {
                if (state.View != null)
                {
                    Destroy(state.View);
                }
            }

            _dropViews.Clear();
            for (int index = 0; index < model.Items.Count; index++)
            {
                // Each item goes through Spawn, so if an entity appears twice the last entry
                // replaces the earlier one.
                Spawn(model.Items[index], model.Revision);
            }
        }

        public void Spawn(
            DroppedItemViewModel model,
            ulong setRevision)
        {
            // Spawning an entity that is already present destroys its old object first, so one
            // entity never has two drop objects.
            if (_dropViews.TryGetValue(model.Entity, out DropViewState old) &&
                old.View != null)
            {
                Destroy(old.View);
            }

            DropViewState state = new DropViewState(model);
            _dropViews[model.Entity] = state;
            // The view may not resolve yet if its chunk is not loaded. The entry stays in the map,
            // and UpdateDropViews retries it each frame.
            TryResolveDropView(state);
        }

        public void Remove(EntityId entity, ulong setRevision)
        {
            // Removing an unknown entity is ignored.
            if (!_dropViews.TryGetValue(entity, out DropViewState state))
            {
                return;
            }

            _dropViews.Remove(entity);
            if (state.View != null)
            {
                Destroy(state.View);
            }
        }

        // IHotbarView
        public void Render(HotbarViewModel model)
        {
            // Only stores the model; OnGUI draws it on the next GUI pass.
            _hotbarModel = model;
        }

        private void UpdateDropViews()
        {
            // Iterates over a copy of the keys, because entries can be removed or replaced while
            // the loop runs and changing a Dictionary during foreach throws. The re-lookup below
            // skips entities that are gone.
            _dropScratch.Clear();
            foreach (EntityId entity in _dropViews.Keys)
            {
                _dropScratch.Add(entity);
            }

            float dt = Time.deltaTime;
            Camera mainCamera =
                _environment != null ? _environment.cameraMain : null;
            for (int index = 0; index < _dropScratch.Count; index++)
            {
                EntityId entity = _dropScratch[index];
                if (!_dropViews.TryGetValue(entity, out DropViewState state))
                {
                    continue;
                }

                // Unresolved views are retried here each frame until their chunk is populated.
                if (state.View == null && !TryResolveDropView(state))
                {
                    continue;
                }

                // Gravity, grounding and base height live in the state and are passed by ref, so
                // each drop keeps its own motion between frames.
                IxdeZaDropVisual.UpdateDropPhysics(
                    state.View.transform,
                    ref state.IsGrounded,
                    ref state.VelocityY,
                    ref state.BaseY,
                    state.SpawnTime,
                    _environment,
                    dt);

                IxdeZaDropVisual.FaceCamera(state.View, mainCamera);

                Vector3 dropPos = state.View.transform.position;

                // Magnetic pickup (requested intent, installed and validated
                // server-side). The AutoPickup option gates it.
                if (!_options.AutoPickup ||
                    _controller == null ||
                    Time.time - state.SpawnTime < PickupDelay)
                {
                    continue;
                }

                float sqrDist =
                    (_controller.transform.position - dropPos).sqrMagnitude;
                // 2.25 is 1.5 squared, so pickup starts within 1.5 units. Comparing squared
                // distances avoids a square root; for example, a drop 1.2 units away gives 1.44
                // and is picked up.
                if (sqrDist > 2.25f)
                {
                    continue;
                }

                TryPickup(entity);
            }
        }

        /// <summary>
        /// Creates the physical drop GameObject. The VisualItem preserves the item's
        /// Entity/Model Database renderer, animation, shader, and material setup. A
        /// deterministic read-only view remains available only when an item lacks a
        /// usable model.
        /// </summary>
        private bool TryResolveDropView(DropViewState state)
        {
            // Fails without creating anything while the origin chunk is missing, unpopulated, has
            // no voxel array, or the local index falls outside that array. This keeps
            // GetVoxelPosition from reading an invalid cell.
            VoxelChunk chunk = GetChunk(state.Model.Origin);
            if (chunk == null ||
                !chunk.isPopulated ||
                chunk.voxels == null ||
                state.Model.Origin.LocalIndex < 0 ||
                state.Model.Origin.LocalIndex >= chunk.voxels.Length)
            {
                return false;
            }

            Vector3 spawnPos =
                (Vector3)_environment.GetVoxelPosition(
                    chunk,
                    state.Model.Origin.LocalIndex) +
                Vector3.up * PickupDelay;
            GameObject view =
                IxdeZaDropVisual.CreateDropView(
                state.Model.Entity,
                spawnPos,
                state.Model.Item,
                state.Model.Quantity,
                _content,
                _packBindings,
                _itemBlockCatalog,
                _environment);
            // Resolve records the creation time, and both the pickup delay and the drop physics
            // are measured from it.
            state.Resolve(view, Time.time);
            return true;
        }

        /// <summary>
        /// Applies the network overrides to the VoxelPlay controller once. It saves every value it
        /// changes first so RestoreController can put them back. The configured flag stops a second
        /// call from overwriting the saved values with the overridden ones.
        /// </summary>
        private void ConfigureController()
        {
            if (_controller == null || _controllerConfigured)
            {
                return;
            }

            _previousManageAttack = _controller.manageAttack;
            _previousManageBuild = _controller.manageBuild;
            _previousManageSelectVoxel = _controller.manageSelectVoxel;
            _previousStartOnFlat = _controller.startOnFlat;
            // Only a WorldOne client, not server mode, is moved to the village approach. If the
            // environment is not initialized yet, the move is deferred to OnInitialized.
            if (_environment != null &&
                !_environment.isServerMode &&
                _options != null &&
                _options.Pack == IxdeZaBuiltInPack.WorldOne)
            {
                _controller.startOnFlat = false;
                if (_environment.initialized)
                {
                    ApplyResolvedVillageSpawn();
                }
                else
                {
                    _environment.OnInitialized +=
                        ApplyResolvedVillageSpawn;
                }
            }
            // Turning off VoxelPlay's own attack, build and voxel selection leaves those actions
            // to the networked commands.
            _controller.manageAttack = false;
            _controller.manageBuild = false;
            _controller.manageSelectVoxel = false;
            _previousCrosshairHitLayerMask =
                _controller.crosshairHitLayerMask;
            _previousCrosshairIgnoreWater = _controller.ignoreWater;
            // OpenWater is a predictor that unconditionally suppresses
            // CrosshairHelper's capsule raycast in CrosshairExists(). Native
            // cell prediction and Fluid-layer ownership below provide surface
            // and submersion truth; preserving the option would discard exact
            // voxel hits near shorelines and under overhangs.
            _controller.ignoreWater = IgnoreWaterOption.Always;
            int ignoreRaycastLayer =
                LayerMask.NameToLayer("Ignore Raycast");
            if (ignoreRaycastLayer >= 0)
            {
                // Clears the Ignore Raycast bit from the crosshair mask. For example, with that
                // layer at index 2, 1 << 2 is 4, and the mask is ANDed with ~4.
                _controller.crosshairHitLayerMask &=
                    ~(1 << ignoreRaycastLayer);
            }
            _controllerConfigured = true;
        }

        /// <summary>
        /// Unsubscribes itself first, so when it runs from OnInitialized it runs only once.
        /// </summary>
        private void ApplyResolvedVillageSpawn()
        {
            if (_environment != null)
            {
                _environment.OnInitialized -=
                    ApplyResolvedVillageSpawn;
            }

            if (_controller == null ||
                !IxdeZaWorldSelection.TryGetIsekaiVillageApproach(
                    _environment,
                    out Vector3 approach))
            {
                return;
            }

            // Only x and z are taken from the approach point; the controller keeps its current
            // height.
            Vector3 position =
                _controller.transform.position;
            position.x = approach.x;
            position.z = approach.z;
            _controller.transform.position = position;
        }

        private void RestoreController()
        {
            // The deferred spawn handler is removed even when the controller was never configured,
            // so it cannot fire after teardown.
            if (_environment != null)
            {
                _environment.OnInitialized -=
                    ApplyResolvedVillageSpawn;
            }

            if (_controller == null || !_controllerConfigured)
            {
                return;
            }

            _controller.manageAttack = _previousManageAttack;
            _controller.manageBuild = _previousManageBuild;
            _controller.manageSelectVoxel = _previousManageSelectVoxel;
            _controller.startOnFlat = _previousStartOnFlat;
            _controller.crosshairHitLayerMask =
                _previousCrosshairHitLayerMask;
            _controller.ignoreWater = _previousCrosshairIgnoreWater;
            _controllerConfigured = false;
        }

        /// <summary>
        /// Disables every camera and deactivates every first-person controller object in the scene,
        /// inactive ones included.
        /// </summary>
        private static void DisableClientPresentation()
        {
            Camera[] cameras =
                FindObjectsByType<Camera>(FindObjectsInactive.Include);
            for (int index = 0; index < cameras.Length; index++)
            {
                cameras[index].enabled = false;
            }

            VoxelPlayFirstPersonController[] controllers =
                FindObjectsByType<VoxelPlayFirstPersonController>(
                    FindObjectsInactive.Include);
            for (int index = 0; index < controllers.Length; index++)
            {
                controllers[index].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Reports a composition failure in three places: the status text, the launch shell if
        /// present, and the error log.
        /// </summary>
        private void Fail(string message)
        {
            _statusMessage = message;
            _launchShell?.ShowConnectionFailure(message);
            Debug.LogError(
                "IxdeZa network composition failed: " + message,
                this);
        }

        /// <summary>
        /// Draws the developer overlay only on clients with diagnostics enabled and outside batch
        /// mode.
        /// </summary>
        private void OnGUI()
        {
            if (!IxdeZaDeveloperDiagnostics.Enabled ||
                IsServer ||
                Application.isBatchMode)
            {
                return;
            }

            GUI.Box(
                new Rect(12f, 12f, Mathf.Min(Screen.width - 24f, 610f), 28f),
                _statusMessage);
            if (_options != null &&
                _options.Pack == IxdeZaBuiltInPack.WorldOne)
            {
                GUI.Box(
                    new Rect(
                    12f,
                    122f,
                    Mathf.Min(Screen.width - 24f, 610f),
                    56f),
                    BuildGuildHud(ClientInventory, ClientProgression));

                if (_abilityReplication != null &&
                    _abilityReplication.HasClientActorState &&
                    _activePack != null)
                {
                    // If the tick estimate is 0, the local ability tick is used instead, so the
                    // HUD still has a tick to show timers against.
                    ulong serverTick = _abilityReplication.EstimateServerTick(
                        AbilityTicksPerSecond);
                    if (serverTick == 0)
                    {
                        serverTick = CurrentAbilityTick;
                    }

                    IxdeZaIsekaiAbilityHud.Draw(
                        IxdeZaIsekaiAbilityHud.BuildNetwork(
                        _activePack,
                        _abilityReplication.ClientActorState,
                        _content.Resolve(
                            BuiltInWorldPackIds.Mana),
                        _content.Resolve(
                            BuiltInWorldPackIds.Health),
                        serverTick,
                        BuildAbilityTargetLabel()),
                        AbilityTicksPerSecond);
                }
            }

            if (_hotbarModel == null)
            {
                return;
            }

            // Each slot takes 58 pixels of width while its box is 54, leaving a 4-pixel gap. For
            // example, 9 slots take 522 pixels, and on a 1920-wide screen the row starts at x 699,
            // 64 pixels above the bottom edge.
            const int slotSize = 54;
            float slotWidth = _hotbarModel.Slots.Count * 58f;
            float left = (Screen.width - slotWidth) * 0.5f;
            float top = Screen.height - 48f - 16f;
            Color previous = GUI.color;
            for (int slot = 0; slot < _hotbarModel.Slots.Count; slot++)
            {
                HotbarSlotView view = _hotbarModel.Slots[slot];
                GUI.color = view.IsSelected
                    ? new Color(1f, 0.82f, 0.25f, 1f)
                    : Color.white;
                string quantity =
                    view.IsEmpty ? "-" : view.Quantity.ToString();
                GUI.Box(
                    new Rect(left + slot * 58f,
                        top,
                        slotSize,
                        48f),
                    (slot + 1) + "\n" + quantity);
            }

            // Restores the GUI colour saved before the loop, so the selected-slot tint does not
            // carry over to later GUI drawing.
            GUI.color = previous;
        }

        private void CreatePlayerUiIfSupported()
        {
            // The HUD is created at most once, and only for an accepted, non-server client that
            // has options and a real graphics device.
            if (_playerUi != null ||
                IsServer ||
                _options == null ||
                !_clientSessionAccepted ||
                Application.isBatchMode ||
                SystemInfo.graphicsDeviceType ==
                UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            IxdeZaClientSettingsRepository settingsRepository =
                new IxdeZaClientSettingsRepository(
                    new PlayerPrefsIxdeZaClientSettingsStore());
            IxdeZaClientSettings settings =
                settingsRepository.Load();
            _playerUi = IxdeZaGameplayHud.Create(
                new IxdeZaNetworkPlayerUiSession(this,
                    ProgressionSessionBackend ?? IxdeZaUnavailableNetworkCharacterProgressionSessionBackend.Instance),
                _activePack,
                settings,
                transform,
                settingsRepository,
                itemKey =>
                    IxdeZaItemPalette.LoadIcon(_content, itemKey),
                new IxdeZaItemCatalogProjection(
                    _itemCatalog,
                    _content,
                    _itemBlockCatalog,
                    itemKey => IxdeZaItemPalette.LoadDisplayName(
                        _content,
                        itemKey,
                        settings.Locale == LocaleId.Parse("vi-VN"))));
            if (_controller != null &&
                IxdeZaWorldSelection.TryGetIsekaiGuildEntrance(
                    _environment,
                    out Vector3 guildEntrance))
            {
                Transform cameraTransform =
                    _environment != null && _environment.cameraMain != null
                    ? _environment.cameraMain.transform
                    : _controller.transform;
                // The waypoint points at the commission board when one was found, and otherwise at
                // the guild entrance.
                Vector3 guildWaypoint =
                    _hasGuildCommissionBoard
                    ? _guildCommissionBoardPosition
                    : guildEntrance;
                _playerUi.ConfigureGuildWaypoint(
                    _controller.transform,
                    cameraTransform,
                    guildEntrance,
                    guildWaypoint);
            }
            // The inventory and readiness are passed as callbacks, so these attachments read the
            // current state whenever they run, rather than a copy taken now.
            IxdeZaHeldItemPresentation.Attach(
                _playerUi,
                _environment.cameraMain,
                _content,
                () => ClientInventory,
                () => IsReady && _clientSessionAccepted,
                key => IxdeZaItemPalette.FindRuntimeNativeItem(
                    _packBindings?.NativeItems,
                    key));
            IxdeZaItemUseInput.AttachSemantic(
                _playerUi,
                _controller,
                _environment,
                _content,
                _itemBlockCatalog,
                () => ClientInventory,
                () => IsReady && _clientSessionAccepted,
                TryUseSelectedNetworkMelee,
                TryUseSelectedNetworkHitscan,
                TryUseSelectedNetworkTimedProjectile,
                TryRecoverAimedNetworkAttachment);
            IxdeZaVoxelPlacementGhost.Attach(
                _playerUi,
                new NetworkPlacementGhostContext(this));
            // The handlers are subscribed before the loaded settings are applied, so input
            // bindings, audio and sensitivity take effect at once and on every later change.
            _playerUi.InputCaptureChanged +=
                HandlePlayerUiInputCaptureChanged;
            _playerUi.ClientSettingsChanged +=
                ApplyPlayerClientSettings;
            ApplyPlayerClientSettings(settings);
        }

        private void ConfigureGuildCommissionBoard()
        {
            // Records whether a commission board exists. The waypoint setup and the nearness check
            // read this flag.
            _hasGuildCommissionBoard = IxdeZaWorldSelection.TryGetIsekaiGuildCommissionBoard(
                _environment,
                out _guildCommissionBoardPosition);
        }

        /// <summary>
        /// While the UI captures input, VoxelPlay input is told to yield and the controller is
        /// disabled, so looking and moving stop until capture is released.
        /// </summary>
        private void HandlePlayerUiInputCaptureChanged(bool captured)
        {
            if (_environment != null &&
                _environment.input is VoxelPlay4PlayerInput input)
            {
                input.SetUiCaptured(captured);
            }

            if (_controller != null)
            {
                _controller.enabled = !captured;
            }
        }

        private void ApplyPlayerClientSettings(
            IxdeZaClientSettings settings)
        {
            // Null settings are ignored, so nothing is reset.
            if (settings == null)
            {
                return;
            }

            if (_environment != null &&
                _environment.input is VoxelPlay4PlayerInput input)
            {
                input.ConfigureLocomotion(
                    IxdeZaNativeInputBindings.BuildLocomotionBindings(
                        settings.InputBindings));
            }

            // The native character provides three-dimensional sound; this shared
            // policy only changes its outputs and never changes zero audibility.
            IxdeZaAudioChannel.Apply(settings);
            // The controller's audio source is bound to the Sfx group only once; an existing
            // channel component is left as it is. Its current volume is passed to the binding.
            if (_controller != null &&
                _controller.TryGetComponent(
                    out AudioSource source) &&
                source.GetComponent<IxdeZaAudioChannel>() == null)
            {
                IxdeZaAudioChannel.Bind(
                    source,
                    IxdeZaAudioGroup.Sfx,
                    source.volume);
            }

            if (_controller == null ||
                _controller.mouseLook == null)
            {
                return;
            }

            // The single sensitivity value is applied to both the horizontal and vertical look
            // axes.
            _controller.mouseLook.XSensitivity =
                settings.MouseSensitivity;
            _controller.mouseLook.YSensitivity =
                settings.MouseSensitivity;
        }
    }
}
