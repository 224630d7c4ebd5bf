/*
 * Handles gameplay operations on the offline composition root: portal travel between dimensions,
 * mapping a voxel to a kernel address, running world commands, applying inventory snapshots,
 * spawning dropped-item views and processing creature defeats. Public entry points that touch the
 * scene take the template-root scene mutation reservation first, do their work in a Core method,
 * and release the reservation in a finally block. Portal travel runs as a staged pipeline:
 * validate the session and portal, build the destination world, capture and authorize the save,
 * adopt the destination state, swap the live world, move the actor, then restore destination
 * chunks. A creature defeat flows from the creature authority to its actor view, then into spawned
 * drops and their views, then to the guild quest handoff.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Runtime.CompilerServices;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Vfx;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// Returns true only when the full travel pipeline has run; each early return sets
        /// failureReason and leaves the live world untouched until the anchor swap further down.
        /// actorPositionOverride replaces the controller or root transform position in the radius
        /// check and is also passed to the save authorization.
        /// </summary>
        public bool TryTriggerPortalTravel(ContentKey portalKey, out string failureReason,
                                           AbilityVector? actorPositionOverride = null)
        {
            // A save may still be running in the background, so it is drained before any readiness
            // check or capture that reads session state.
            DrainBackgroundSave();
            failureReason = null;
            // Travel is refused while a pool preload is recorded for the current world or a source
            // retirement is in progress, because either one means the previous world handoff has
            // not finished.
            if (VoxelPlay4RuntimeWorldOwnership.HasPoolPreload(
                environment == null ? null : environment.world)
                || _sourceRetirement != null)
            {
                failureReason = "Source reference retirement is still pending.";
                return false;
            }
            // The reservation is taken before the try block, so the finally at the end only
            // releases a reservation that was actually acquired.
            if (!TryEnterTemplateRootSceneMutation())
            {
                failureReason = "Template scene reservation excludes portal travel.";
                return false;
            }

            try
            {
                // Travel needs an admitted identity session with a dimension archive; the archive
                // supplies both the destination snapshot and the list searched for a hosted
                // source.
                if (_identitySession == null || !_identitySession.IsAdmitted)
                {
                    failureReason = "No active admitted identity session.";
                    return false;
                }
                if (_identitySession.Dimensions == null)
                {
                    failureReason = "The current session does not support multi-dimension travel.";
                    return false;
                }
                // When generation health fails, the status message that check leaves behind
                // becomes the failure reason.
                if (!CheckGenerationHealth())
                {
                    failureReason = _statusMessage;
                    return false;
                }

                if (!_activePack.TryGetPortal(portalKey, out WorldPortalDefinition portal))
                {
                    failureReason = string.Format("Portal '{0}' is not registered in active packs.", portalKey);
                    return false;
                }
                // A portal is normally used from its source dimension. The only exception is a
                // bidirectional portal used from its destination; then portal and portalKey switch
                // to the single matching reverse record, and every later step (travel rule,
                // radius, spawn point) uses that record.
                if (!_identitySession.ActiveDimension.HasValue
                    || _identitySession.ActiveDimension.Value != portal.SourceDimension)
                {
                    // A bidirectional portal used from its destination dimension
                    // travels through its single matching reverse record.
                    if (portal.IsBidirectional
                        && _identitySession.ActiveDimension.HasValue
                        && _identitySession.ActiveDimension.Value == portal.DestinationDimension)
                    {
                        if (TryFindSingleReversePortal(portal, out WorldPortalDefinition reversePortal))
                        {
                            portal = reversePortal;
                            portalKey = reversePortal.Key;
                        }
                        else
                        {
                            failureReason = string.Format(
                                "Portal source dimension '{0}' does not match active dimension '{1}'.",
                                portal.SourceDimension,
                                _identitySession.ActiveDimension);
                            return false;
                        }
                    }
                    else
                    {
                        failureReason = string.Format(
                            "Portal source dimension '{0}' does not match active dimension '{1}'.",
                            portal.SourceDimension,
                            _identitySession.ActiveDimension);
                        return false;
                    }
                }

                // A travel rule is optional. Without one the portal is allowed; with one, the rule
                // is evaluated against the active dimension and the current story flags.
                if (_activePack.TryGetTravelRuleForPortal(portalKey, out WorldTravelRule travelRule))
                {
                    // Story flags come from current progression and the active pack content, and
                    // are then passed through SummoningTravelFlags before the rule sees them.
                    WorldStoryFlagSet storyFlags = SummoningTravelFlags(
                        WorldStoryFlags.FromProgression(Progression, _activePack.Content));
                    // NaN is passed for the numeric argument, so the rule decides on dimension,
                    // flags and portal key alone.
                    WorldTravelDecision decision = travelRule.EvaluateAnchor(
                        ActiveDimension,
                        storyFlags,
                        double.NaN,
                        portalKey);
                    // The denial message includes the flag in parentheses only when the decision
                    // names a valid flag.
                    if (!decision.IsAllowed)
                    {
                        failureReason = decision.Flag.IsValid ?
                            string.Format("Travel rule '{0}' denied portal '{1}': {2} ({3}).",
                                          travelRule.Key,
                                          portalKey,
                                          decision.Reason,
                                          decision.Flag) :
                            string.Format("Travel rule '{0}' denied portal '{1}': {2}.",
                                          travelRule.Key,
                                          portalKey,
                                          decision.Reason);
                        return false;
                    }
                }

                // Without an override the position comes from the controller transform, or from
                // this component's transform when there is no controller.
                AbilityVector focusPosition = actorPositionOverride ?? new AbilityVector(
                    (controller != null ? controller.transform.position : transform.position).x,
                    (controller != null ? controller.transform.position : transform.position).y,
                    (controller != null ? controller.transform.position : transform.position).z);
                double distanceX = focusPosition.X - portal.SourcePosition.X;
                double distanceY = focusPosition.Y - portal.SourcePosition.Y;
                double distanceZ = focusPosition.Z - portal.SourcePosition.Z;
                double squaredDistance = distanceX * distanceX + distanceY * distanceY + distanceZ * distanceZ;
                // The comparison uses squared distances with a small tolerance so that a point
                // exactly on the edge still passes. With radius 2 the limit is 4.0001, so a
                // distance of about 2.000025 is still inside, and only the failure message pays
                // for a square root.
                if (squaredDistance > portal.ActivationRadius * portal.ActivationRadius + 0.0001)
                {
                    failureReason = string.Format("Actor position is outside portal activation radius ({0:F2} > {1:F2}).",
                                                  Math.Sqrt(squaredDistance), portal.ActivationRadius);
                    return false;
                }

                // The destination must exist in the session archive and carry valid generation
                // provenance, because the prepared world is built from that provenance.
                WorldDimensionSnapshot destinationSnapshot = FindDimensionSnapshotOrDefault(
                    _identitySession.Dimensions.Dimensions,
                    portal.DestinationDimension);
                if (destinationSnapshot == null)
                {
                    failureReason = string.Format("Destination dimension '{0}' is not registered in the archive.", portal.DestinationDimension);
                    return false;
                }
                WorldGenerationProvenance destinationProvenance = destinationSnapshot.GenerationProvenance;
                if (!destinationProvenance.IsValid)
                {
                    failureReason = string.Format("Destination dimension '{0}' has invalid generation provenance.", portal.DestinationDimension);
                    return false;
                }

                // Local profiler for the staged travel pipeline; the stage
                // timings are logged as one IXDEZA_TRAVEL_FRAME line.
                Stopwatch travelWatch = Stopwatch.StartNew();
                // Each TravelLap call appends the milliseconds since the previous lap, not since
                // the start. Laps at 5, 20 and 23 ms are logged as 5, 15 and 3.
                double travelLap = 0.0;
                var travelLaps = new System.Text.StringBuilder();
                void TravelLap(string name)
                {
                    double now = travelWatch.Elapsed.TotalMilliseconds;
                    travelLaps.Append(' ').Append(name).Append('=')
                        .Append((now - travelLap).ToString("F0"));
                    travelLap = now;
                }

                // Construct the full destination world before moving or
                // releasing the live anchor.
                if (VoxelAuthoredTreeRuntime.TryGet(environment, out VoxelAuthoredTreeRuntime activeSurface)
                    || RequiresProtectedTreeOwner(environment?.world))
                {
                    failureReason =
                        "Protected native dimension handoff is not supported by this runtime.";
                    return false;
                }

                WorldDefinition preparedWorld;
                try
                {
                    // The destination world is fully constructed here, before the live anchor
                    // changes. From this point on, every failure before adoption releases
                    // preparedWorld, so the ownership registry is not left holding it.
                    preparedWorld = IxdeZaWorldSelection.CreatePreparedWorld(
                        _selectedPack,
                        _activePack,
                        destinationSnapshot.GenerationProvenance,
                        _selectedWorldInfinite == true);
                }
                catch (Exception exception)
                {
                    failureReason = "Failed to create prepared destination world: "
                                  + exception.Message;
                    return false;
                }
                // The prepared destination is checked with the same protected-owner rule as the
                // source, and it is released first if the check rejects it.
                if (RequiresProtectedTreeOwner(preparedWorld))
                {
                    VoxelPlay4RuntimeWorldOwnership.Release(preparedWorld);
                    failureReason =
                        "Protected native destination handoff is not supported by this runtime.";
                    return false;
                }
                TravelLap("prepareWorld");

                VoxelPlay4WorldContentRegistry travelRegistry = IxdeZaWorldSelection.WorldContentRegistry;
                bool hasHostedSource = false;
                IReadOnlyList<WorldDimensionSnapshot> dimensions = _identitySession.Dimensions.Dimensions;
                // The active dimension's snapshot counts as a hosted source only if its template
                // key resolves to a registry preset that has native execution. Travel is refused
                // when either end is hosted this way.
                for (int index = 0; index < dimensions.Count; index++)
                {
                    WorldDimensionSnapshot candidateSource = dimensions[index];
                    if (candidateSource.Dimension != _identitySession.ActiveDimension
                        || !travelRegistry.TryGetPreset(candidateSource.GenerationProvenance.TemplateKey, out VoxelPlay4WorldGenerationPreset sourcePreset)
                        || sourcePreset.NativeExecution == null)
                        continue;
                    hasHostedSource = true;
                    break;
                }
                bool hasHostedDestination = travelRegistry.TryGetPreset(
                    destinationSnapshot.GenerationProvenance.TemplateKey,
                    out VoxelPlay4WorldGenerationPreset destinationPreset)
                    && destinationPreset.NativeExecution != null;
                if (hasHostedSource || hasHostedDestination)
                {
                    VoxelPlay4RuntimeWorldOwnership.Release(preparedWorld);
                    failureReason =
                        "Native execution dimension handoff is not supported by this runtime.";
                    return false;
                }

                // Capture abilities before flip
                IReadOnlyList<AbilityActorRuntimeSnapshot> actorAbilities = _abilityAuthority != null
                    ? _abilityAuthority.CaptureActors()
                    : Array.Empty<AbilityActorRuntimeSnapshot>();
                // The ability scope is set up from the captured actors before the identity ability
                // checkpoint is taken, and that checkpoint is later handed to the travel
                // authorization.
                EnsureIdentityRuntimeAbilityScope(actorAbilities);
                if (!TryCaptureIdentityAbility(out AbilitySaveImage abilityCheckpoint, out string abilityFailureReason))
                {
                    VoxelPlay4RuntimeWorldOwnership.Release(preparedWorld);
                    failureReason = "Ability capture failed: " + abilityFailureReason;
                    return false;
                }
                // Travel waits while any projectile is in flight or a drop spawn is prepared,
                // since neither would survive the world swap. The returned message asks the player
                // to wait.
                if ((abilityCheckpoint.Projectiles != null
                        && abilityCheckpoint.Projectiles.Projectiles.Count > 0)
                    || (_drops != null && _drops.HasPreparedSpawn))
                {
                    VoxelPlay4RuntimeWorldOwnership.Release(preparedWorld);
                    failureReason = "Hãy chờ vật đang bay dừng hẳn rồi đổi thế giới.";
                    return false;
                }

                // Flush pending detail work before the source capture.
                PutFarLandAwayForJourney();

                // Capture snapshot of the authored source
                WorldSaveCapturePackage snapshotBefore = _identitySession.PrepareCapture(
                            VoxelCallers,
                            _chunkRevisions,
                            ChunkPayloadFlags.All,
                            _farmingAuthority);
                TravelLap("capture");
                
                ulong newGen;
                try
                {
                    // Authorization takes the capture, inventory, progression, ability checkpoint,
                    // chunk revisions and gathering state together and returns the new save
                    // generation. An exception here releases the prepared world, and the live
                    // world is still the source.
                    newGen = _identitySession.AuthorizeDimensionTravel(
                        portalKey,
                        focusPosition,
                        snapshotBefore,
                        CaptureIdentityInventory(),
                        CaptureIdentityProgression(),
                        abilityCheckpoint,
                        _chunkRevisions,
                        _gatheringAuthority);
                }
                catch (Exception cycleException)
                {
                    VoxelPlay4RuntimeWorldOwnership.Release(preparedWorld);
                    failureReason = "AuthorizeDimensionTravel failed: " + cycleException.Message;
                    return false;
                }
                TravelLap("authorize");

                // The generation is recorded only after a successful authorization, before the
                // destination state is adopted.
                SaveGeneration = newGen;
                NoteGenerationSaved();

                // Adopt the destination image; a rejection tears down the
                // prepared owner.
                if (!TryAdoptDimensionState(destinationSnapshot.CopyWorldImage(), out failureReason))
                {
                    VoxelPlay4RuntimeWorldOwnership.Release(preparedWorld);
                    FailRuntimeStartup(failureReason);
                    return false;
                }

                // With an initialized environment, detail search on the old world is stopped
                // before the swap. Then the live world is replaced and every voxel is destroyed,
                // so no source chunks stay on screen. Type index bindings are refreshed
                // afterwards, once the new world is in place.
                if (environment != null && environment.initialized)
                {
                    StopDetailSearchAhead(environment.world);
                    // Only one prepared world is owned at a time; an earlier one is released
                    // unless it is the same instance being adopted.
                    if (_ownedPreparedWorld != null && !ReferenceEquals(_ownedPreparedWorld, preparedWorld))
                    {
                        VoxelPlay4RuntimeWorldOwnership.Release(_ownedPreparedWorld);
                    }
                    _ownedPreparedWorld = preparedWorld;

                    // Changing this reference is the single irreversible
                    // anchor transition.
                    environment.world = preparedWorld;
                    TravelLap("adopt");
                    environment.DestroyAllVoxels();
                    TravelLap("destroyAllVoxels");
                    _backend?.RefreshTypeIndexBindings();
                }
                else
                {
                    // With no initialized environment, ownership still moves to the new prepared
                    // world, but no live anchor or voxels are touched.
                    if (_ownedPreparedWorld != null && !ReferenceEquals(_ownedPreparedWorld, preparedWorld))
                    {
                        VoxelPlay4RuntimeWorldOwnership.Release(_ownedPreparedWorld);
                    }
                    _ownedPreparedWorld = preparedWorld;
                }

                // Spawn position and yaw come from the portal record, which is the reverse record
                // when the portal was used from its destination side.
                Vector3 spawnPos = new Vector3(
                    (float)portal.TargetSpawnPosition.X,
                    (float)portal.TargetSpawnPosition.Y,
                    (float)portal.TargetSpawnPosition.Z);
                Quaternion spawnRot = Quaternion.Euler(0f, (float)portal.TargetSpawnYaw, 0f);

                if (controller != null)
                {
                    // The CharacterController is disabled around the teleport so the direct
                    // transform write takes effect, then re-enabled. ResetVisualInterpolation is
                    // broadcast without requiring a receiver so smoothing does not blend from the
                    // old position.
                    CharacterController controllerRef = controller.GetComponent<CharacterController>();
                    if (controllerRef != null)
                        controllerRef.enabled = false;

                    controller.transform.position = spawnPos;
                    controller.transform.rotation = spawnRot;
                    controller.SendMessage("ResetVisualInterpolation",
                        SendMessageOptions.DontRequireReceiver);

                    if (controllerRef != null)
                        controllerRef.enabled = true;
                    // Hold the arrival until the destination settles.
                    BeginTravelArrivalHold(spawnPos);
                }
                else
                {
                    transform.position = spawnPos;
                    transform.rotation = spawnRot;
                }

                // Notifying the camera move and requesting the chunk at the spawn point with
                // creation enabled starts loading the arrival area right away.
                if (environment != null && environment.initialized)
                {
                    environment.NotifyCameraMove();
                    environment.GetChunk(spawnPos, true);
                }
                TravelLap("spawn");

                // A fresh copy of the destination image provides the chunk payloads to restore
                // over the newly generated terrain. The restore backend is the override when one
                // is set, and otherwise comes from the voxel callers.
                WorldSaveImage destinationImage = destinationSnapshot.CopyWorldImage();
                IChunkSnapshotTargetLoader destinationLoader;
                IChunkSnapshotRestoreBackend travelRestoreBackend =
                    RootVoxelCallerBinding.SelectSnapshotTarget(
                        _chunkSnapshotRestoreOverride,
                        _chunkSnapshotRestoreOverride == null ? VoxelCallers : null,
                        out destinationLoader);
                // Restoration runs only when the destination has saved chunks and a restore
                // backend exists; otherwise the spawn position is synchronized with no chunk
                // restore.
                if (destinationImage.Chunks.Count > 0 && travelRestoreBackend != null)
                {
                    // Each chunk gets its own payload copy, and its saved revision is restored in
                    // the revision tracker so later captures continue from the archived revision.
                    ChunkSnapshotRestoreData[] snapshotRestores = new ChunkSnapshotRestoreData[destinationImage.Chunks.Count];
                    for (int i = 0; i < snapshotRestores.Length; i++)
                    {
                        WorldChunkSnapshot chunk = destinationImage.Chunks[i];
                        snapshotRestores[i] = new ChunkSnapshotRestoreData(chunk.Chunk, chunk.CopyPayload());
                        _chunkRevisions.RestoreRevision(chunk.Chunk, chunk.Revision, false);
                    }

                    if (destinationLoader != null)
                    {
                        // Snapshot targets are ensured in batches of 48; 100 chunks go as 48, 48
                        // and 4 at offsets 0, 48 and 96. A failed batch is logged and stops the
                        // remaining batches, while restore preparation below still runs for all
                        // chunks.
                        const int loaderBatchSize = 48;
                        for (int offset = 0; offset < snapshotRestores.Length; offset += loaderBatchSize)
                        {
                            int count = Math.Min(loaderBatchSize, snapshotRestores.Length - offset);
                            ChunkSnapshotRestoreData[] batch = new ChunkSnapshotRestoreData[count];
                            Array.Copy(snapshotRestores, offset, batch, 0, count);
                            VoxelBackendResult loaderResult = destinationLoader.EnsureSnapshotTargets(batch);
                            if (!loaderResult.IsSuccess)
                            {
                                UnityEngine.Debug.LogWarning(
                                    "IXDEZA_TRAVEL_RESTORE_TARGETS batch="
                                    + offset + "/" + snapshotRestores.Length
                                    + " code=" + loaderResult.Code
                                    + " message=" + loaderResult.Message);
                                break;
                            }
                        }
                    }
                    // Preparation and application are separate steps. A failed or null preparation
                    // returns before any voxel is changed, with failure audio, error feedback and
                    // a status message.
                    VoxelBackendResult restoreResult = travelRestoreBackend.TryPrepareSnapshotRestore(
                        snapshotRestores,
                        out IPreparedVoxelMutation preparedMutation);
                    if (!restoreResult.IsSuccess || preparedMutation == null)
                    {
                        failureReason = "Destination chunk restoration failed: " + restoreResult.Message;
                        _statusMessage = string.Format(
                            "Khôi phục trạng thái khối của chiều không gian {0} thất bại: {1}.",
                            portal.DestinationDimension,
                            restoreResult.Message);
                        _worldAudio?.PlayTravel(false);
                        _playerUi?.ShowInteractionFeedback(
                            BuiltInLocalizationKeys.PortalTravelFailure,
                            IxdeZaUiMessageSeverity.Error);
                        return false;
                    }

                    // The prepared mutation is applied and completed inside a using block so it is
                    // disposed even when Apply or Complete throws. By the time these returns
                    // happen, the live world has already changed.
                    try
                    {
                        using (preparedMutation)
                        {
                            preparedMutation.Apply();
                            preparedMutation.Complete();
                        }
                    }
                    catch (Exception exception)
                    {
                        failureReason = "Applying destination chunk mutation failed: " + exception.Message;
                        _statusMessage = string.Format(
                            "Áp dụng đột biến khối của chiều không gian {0} thất bại: {1}.",
                            portal.DestinationDimension,
                            exception.Message);
                        _worldAudio?.PlayTravel(false);
                        _playerUi?.ShowInteractionFeedback(
                            BuiltInLocalizationKeys.PortalTravelFailure,
                            IxdeZaUiMessageSeverity.Error);
                        return false;
                    }
                }

                // The player actor's position in the ability authority is moved to the spawn
                // point, and the synchronization result is ignored.
                if (_abilityAuthority != null)
                {
                    _abilityAuthority.TrySynchronizePosition(
                        _actor,
                        new AbilityVector(spawnPos.x, spawnPos.y, spawnPos.z),
                        out _);
                }
                TravelLap("restore");

                // One greppable frame line per travel.
                UnityEngine.Debug.Log(
                    "IXDEZA_TRAVEL_FRAME totalMs=" + travelWatch.Elapsed.TotalMilliseconds.ToString("F0")
                    + travelLaps
                    + " restoredChunks=" + destinationSnapshot.CopyWorldImage().Chunks.Count
                    + " dimension=" + portal.DestinationDimension);
                // The success tail starts the travel veil and clears the portal-zone exit flag so
                // the arrival portal does not fire again immediately. It then presents portals,
                // plays success audio, shows feedback and records the new generation in the status
                // message.
                BeginTravelVeil(portal.DestinationDimension);
                _actorExitedPortalZone = false;
                PresentPortals();
                _worldAudio?.PlayTravel(true);
                _playerUi?.ShowInteractionFeedback(
                    BuiltInLocalizationKeys.PortalTravelSuccess,
                    IxdeZaUiMessageSeverity.Success);
                _statusMessage = string.Format(
                    "Dịch chuyển đến không gian {0} thành công (Gen {1}).",
                    portal.DestinationDimension,
                    newGen);
                return true;
            }
            finally
            {
                // This runs on every path after the reservation was taken, including the early
                // returns inside the try.
                ExitTemplateRootSceneMutation();
            }
        }

        /// <summary>
        /// Convenience overload that discards the failure reason and uses the controller or root
        /// position.
        /// </summary>
        public bool TryTriggerPortalTravel(ContentKey portalKey)
        {
            return TryTriggerPortalTravel(portalKey, out _);
        }

        /// <summary>
        /// Maps a populated chunk and an in-range voxel index to a kernel address; it fails before
        /// the root is ready and on a null, unpopulated or voxel-less chunk.
        /// </summary>
        public bool TryGetAddress(VoxelChunk chunk, int voxelIndex, out VoxelAddress address)
        {
            address = default;
            if (!IsReady || chunk == null || !chunk.isPopulated || chunk.voxels == null || voxelIndex < 0 || voxelIndex >= chunk.voxels.Length)
                return false;

            // Chunk coordinates are the chunk position divided by 16 and floored, so negative
            // positions round down. x = 40 gives 2, and x = -8 gives -1, not 0.
            ChunkCoord coord = new ChunkCoord(
                (int)Math.Floor(chunk.position.x / 16d),
                (int)Math.Floor(chunk.position.y / 16d),
                (int)Math.Floor(chunk.position.z / 16d));
            address = new VoxelAddress(coord, voxelIndex);
            return true;
        }

        /// <summary>
        /// Submits one command and executes the next queued command right away, so a result always
        /// belongs to the same call. A rejection before submission uses ticket 0, and an empty
        /// execution reports the submission ticket as AuthorityUnavailable.
        /// </summary>
        private WorldCommandResult Execute(IWorldCommand command)
        {
            BlockEditCheckpoint?.Invoke("command.entry");
            // Commands are refused as a conflict while a creative publication is pending.
            if (RejectPendingCreativePublication())
            {
                return WorldCommandResult.Reject(0, WorldCommandStatus.Conflict, "Creative publication is pending.");
            }
            WorldCommandSubmission submission = _commandBus.Submit(_commandContext, command);
            BlockEditCheckpoint?.Invoke("command.submit");
            if (!submission.Accepted)
            {
                return WorldCommandResult.Reject(0, submission.Status, "Command queue từ chối yêu cầu.");
            }
            if (!_commandBus.TryExecuteNext(out WorldCommandResult result))
            {
                return WorldCommandResult.Reject(submission.Ticket, WorldCommandStatus.AuthorityUnavailable, "Command queue không trả về kết quả.");
            }
            BlockEditCheckpoint?.Invoke("command.execute");
            return result;
        }

        /// <summary>
        /// Reads the actor's inventory from the authority and applies it; a missing snapshot
        /// throws, since the inventory is expected to exist once initialized.
        /// </summary>
        private void RefreshInventory()
        {
            if (!_inventories.TryGetSnapshot(_actor, out InventorySnapshot snapshot))
            {
                throw new InvalidOperationException("Không thể đọc inventory vừa khởi tạo.");
            }
            ApplyInventory(snapshot);
        }

        /// <summary>
        /// Accepts only a hotbar of exactly 9 slots and no more slots than InventorySlotCount; a
        /// null snapshot is ignored.
        /// </summary>
        private void ApplyInventory(InventorySnapshot inventory)
        {
            if (inventory == null)
            {
                return;
            }
            if (inventory.HotbarSlotCount != 9)
            {
                throw new InvalidOperationException("Player inventory hotbar shape is incompatible with the runtime.");
            }
            if (inventory.SlotCount > InventorySlotCount)
            {
                throw new InvalidOperationException("Player inventory contains more slots than the runtime supports.");
            }
            // A shorter snapshot is padded with default stacks up to InventorySlotCount and
            // written back exactly to the authority, so the authority and the presented inventory
            // have the same slot count.
            if (inventory.SlotCount < InventorySlotCount)
            {
                ItemStack[] padded = new ItemStack[InventorySlotCount];
                for (int index = 0; index < inventory.SlotCount; index++)
                {
                    padded[index] = inventory.GetSlot(index);
                }
                inventory = new InventorySnapshot(
                    inventory.Owner,
                    inventory.Revision,
                    inventory.HotbarSlotCount,
                    inventory.SelectedHotbarSlot,
                    padded);
                _inventories?.RestoreExact(inventory);
            }

            _inventory = inventory;
            _hotbarPresenter.Present(inventory);
        }

        /// <summary>
        /// Scene-mutating wrapper; when the reservation is not available the view is not created.
        /// </summary>
        private void SpawnDropView(EntityId dropEntity, VoxelChunk chunk, int voxelIndex)
        {
            if (!TryEnterTemplateRootSceneMutation())
            {
                return;
            }
            try
            {
                SpawnDropViewCore(dropEntity, chunk, voxelIndex);
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }

        /// <summary>
        /// Creates at most one view per drop entity. The view sits 0.35 above the voxel position,
        /// and item and quantity come from the drop authority, defaulting to an empty handle and
        /// quantity 1 when the drop is not found.
        /// </summary>
        private void SpawnDropViewCore(EntityId dropEntity, VoxelChunk chunk, int voxelIndex)
        {
            if (_dropViews.ContainsKey(dropEntity))
            {
                return;
            }
            Vector3 position = (Vector3)environment.GetVoxelPosition(chunk, voxelIndex) + Vector3.up * 0.35f;
            ContentHandle itemHandle = default;
            ushort quantity = 1;
            if (_drops != null && _drops.TryGet(dropEntity, out DroppedItemSnapshot drop))
            {
                itemHandle = drop.Stack.Item;
                quantity = drop.Stack.Quantity;
            }
            var visual = IxdeZaDropVisual.CreateDropView(
                dropEntity,
                position,
                itemHandle,
                quantity,
                _content,
                _packBindings,
                _itemBlockCatalog,
                environment);
            _dropViews.Add(dropEntity, new DropViewState(visual, Time.time));
        }

        /// <summary>
        /// Same as the voxel-based overload, but places the view at an explicit world position.
        /// </summary>
        private void SpawnDropView(EntityId dropEntity, Vector3 position)
        {
            if (!TryEnterTemplateRootSceneMutation())
            {
                return;
            }
            try
            {
                SpawnDropViewCore(dropEntity, position);
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }

        private void SpawnDropViewCore(EntityId dropEntity, Vector3 position)
        {
            if (_dropViews.ContainsKey(dropEntity))
            {
                return;
            }
            // Uses the same 0.35 lift as the voxel overload, so drops spawned from creature
            // defeats sit at the same height as block drops.
            Vector3 worldPos = position + Vector3.up * 0.35f;
            ContentHandle itemHandle = default;
            ushort quantity = 1;
            if (_drops != null && _drops.TryGet(dropEntity, out DroppedItemSnapshot drop))
            {
                itemHandle = drop.Stack.Item;
                quantity = drop.Stack.Quantity;
            }
            var visual = IxdeZaDropVisual.CreateDropView(
                dropEntity,
                worldPos,
                itemHandle,
                quantity,
                _content,
                _packBindings,
                _itemBlockCatalog,
                environment);
            _dropViews.Add(dropEntity, new DropViewState(visual, Time.time));
        }

        /// <summary>
        /// Scene-mutating wrapper; when the reservation is not available it returns false.
        /// </summary>
        public bool HandleCreatureDefeated(EntityId creatureId, EntityId killerId, AbilityVector position)
        {
            if (!TryEnterTemplateRootSceneMutation())
            {
                return false;
            }
            try
            {
                return HandleCreatureDefeatedCore(creatureId, killerId, position);
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }

        /// <summary>
        /// The defeat counts only if the creature authority accepts it. The returned snapshot then
        /// drives the actor view, the drop table lookup and the quest handoff.
        /// </summary>
        private bool HandleCreatureDefeatedCore(EntityId creatureId, EntityId killerId, AbilityVector position)
        {
            if (_creatureAuthority == null ||
                !_creatureAuthority.TryDefeat(creatureId, out CreatureInteractionSnapshot defeatedSnapshot))
            {
                return false;
            }

            // Apply the defeat snapshot to the actor view, if any, on this
            // same frame.
            if (_creatureScene != null &&
                _creatureScene.TryGetActor(creatureId, out IsekaiCreatureActorView actorView))
            {
                actorView.ApplySnapshot(defeatedSnapshot);
            }

            // When the defeat position falls inside a loaded voxel, the drop address comes from
            // it; otherwise the drops use a default address.
            Vector3 enemyPosition = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
            IxdeZa.Core.Kernel.VoxelAddress voxelAddress = default;
            if (environment != null && environment.GetVoxelIndex(enemyPosition, out VoxelChunk chunk, out int voxelIndex) && chunk != null)
            {
                TryGetAddress(chunk, voxelIndex, out voxelAddress);
            }

            // Drops come from the built-in table for the creature key. Entries whose item does not
            // resolve in content are skipped, but they still count in the offset spread.
            System.Collections.Generic.IReadOnlyList<(ContentKey Item, int Quantity)> previewDrops =
                Packs.BuiltIn.BuiltInCreatureDrops.ResolveDrops(defeatedSnapshot.CreatureKey);
            for (int i = 0; i < previewDrops.Count; i++)
            {
                if (_content.TryResolve(previewDrops[i].Item, out ContentHandle itemHandle))
                {
                    EntityId dropId = _entityIds.Allocate();
                    // Drops are spread along x around the defeat point. With 3 drops, indices 0, 1
                    // and 2 give -1, 0 and 1 times CineMoveEase.
                    float offset = (i - (previewDrops.Count - 1) * 0.5f) * CineMoveEase;
                    _drops.Spawn(dropId, new ItemStack(itemHandle, (ushort)previewDrops[i].Quantity), voxelAddress);
                    SpawnDropView(dropId, enemyPosition + new Vector3(offset, 0f, 0f));
                }
            }

            // Quest credit is applied only for a valid killer.
            if (_guildQuestHandoff != null && killerId.IsValid)
            {
                _guildQuestHandoff.ApplyDefeat(killerId, defeatedSnapshot);
            }

            return true;
        }

        /// <summary>
        /// Scene-mutating wrapper; when the reservation is not available it returns false.
        /// </summary>
        public bool TryDefeatCreature(EntityId creatureId, EntityId killerId = default)
        {
            if (!TryEnterTemplateRootSceneMutation())
            {
                return false;
            }
            try
            {
                return TryDefeatCreatureCore(creatureId, killerId);
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }

        /// <summary>
        /// Requires a ready root, a valid creature id and an ability authority. The position comes
        /// from the ability actor, or a default vector when that actor is unknown, and the player
        /// actor is credited when no valid killer is given.
        /// </summary>
        private bool TryDefeatCreatureCore(EntityId creatureId, EntityId killerId)
        {
            if (!IsReady || !creatureId.IsValid || _abilityAuthority == null)
            {
                return false;
            }

            AbilityVector position = default;
            if (_abilityAuthority.TryGetActor(creatureId, out AbilityActorRuntimeSnapshot actor))
            {
                position = actor.Position;
            }
            return HandleCreatureDefeated(creatureId, killerId.IsValid ? killerId : _actor, position);
        }

        /// <summary>
        /// Scene-mutating wrapper around UpdateDropViewsCore; the update is skipped when the
        /// reservation is not available.
        /// </summary>
        private void UpdateDropViews()
        {
            if (!TryEnterTemplateRootSceneMutation())
            {
                return;
            }
            try
            {
                UpdateDropViewsCore();
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }
    }
}
