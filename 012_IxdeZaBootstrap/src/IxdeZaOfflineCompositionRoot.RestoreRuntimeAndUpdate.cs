/*
 * Restores a coordinated save into the live offline runtime and drives the per-frame update loop.
 * RestoreRuntime prepares a restore package, validates the agent, owner and legacy creature data,
 * commits it into the stores, reserves every restored entity id, rebuilds the creature, guild and
 * melee runtimes, and reloads gathering nodes before publishing the save generation. Update guards
 * against reentry, services canonical paint and template source requests, and then runs
 * UpdateRootCore. UpdateRootCore calls services in a fixed order and re-checks IsReady between
 * stages so that later stages are skipped once a step drops readiness. Static reflection helpers
 * set search-ahead fields on a VoxelPlay generator type from environment variables, and the input
 * helpers map key presses and hotbar slots to saves, guild actions and ability casts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

#pragma warning disable CS0436

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour,
        IxdeZa.Core.Presentation.IHotbarView
    {
        /// <summary>
        /// Returns quietly when no generation can be prepared and no coordinated save artifacts
        /// exist, which leaves a fresh world. It throws a save recovery exception when artifacts
        /// exist but none is restorable, when preparation raises SaveGenerationException, or when
        /// legacy creatures cannot be mapped.
        /// </summary>
        private void RestoreRuntime()
        {
            IxdeZa.Core.Persistence.CoordinatedRestorePackage restore;
            bool result;
            try
            {
                // The overload depends on whether an ability authority exists; only with one is
                // the active pack passed, so ability data can be prepared against it.
                result = _abilityAuthority == null
                    ? _saveCoordinator.TryPrepareRestore(
                        _saveBasePath,
                        _activePack.RootManifest.Id,
                        _activePack.RootManifest.Version,
                        _packSetHash,
                        _content,
                        out restore)
                    : _saveCoordinator.TryPrepareRestore(
                        _saveBasePath,
                        _activePack.RootManifest.Id,
                        _activePack.RootManifest.Version,
                        _packSetHash,
                        _content,
                        _activePack,
                        out restore);
            }
            catch (IxdeZa.Core.Persistence.SaveGenerationException exception)
            {
                // The generation error is rewrapped as the same recovery exception the other
                // failure paths throw, keeping the original as the inner exception.
                throw CreateSaveRecoveryException(exception.Message, exception);
            }
            if (!result)
            {
                // Present artifacts with no usable generation mean a damaged save, so startup
                // stops rather than continuing as a new world that would overwrite it.
                if (HasCoordinatedSaveArtifacts(_saveBasePath))
                    throw CreateSaveRecoveryException(
                        "No saved generation can be restored.", null);
                return;
            }
            IxdeZa.Core.Persistence.CoordinatedRestorePackage package = restore;
            // Agent ids come from the saved actor list, and the joins across the ability,
            // inventory and progression images are checked only when at least one agent was
            // restored.
            IxdeZa.Core.Kernel.EntityId[] restoredAgents =
                CollectAdmittedAgentIds(package.Ability.Image.Actors);
            if (restoredAgents.Length != 0)
                IxdeZa.Core.Persistence.CreatureAbilityPersistence.ValidateAgentJoins(
                    package.Ability.Image,
                    package.Inventory.Image,
                    package.Progression.Image,
                    _actor,
                    restoredAgents);
            if (_creatureAuthority != null)
            {
                // With creature interaction active, the restored image must keep its owner scope
                // and must hold the expected forest sprite and road mimic entities; otherwise
                // restore is refused rather than relocating creatures.
                IxdeZa.Core.Persistence.CreatureAbilityPersistence
                    .ValidateOwnerScope(package.Ability.Image, _actor, restoredAgents);
                if (!HasExpectedLegacyCreatures(
                        package.Ability.Image.Actors,
                        _forestSpriteEntity,
                        _roadMimicEntity))
                    throw CreateSaveRecoveryException(
                        "Legacy creature save has no complete stable species/pose mapping; no automatic relocation is permitted.",
                        null);
            }

            // Without an ability authority only voxel, chunk revision, inventory and progression
            // state is committed. The longer overload also commits ability, formula loadout and
            // equipment state and passes CreateOfflineFormulaCompileContext as the per-actor
            // compile callback.
            if (_abilityAuthority == null)
            {
                _saveCoordinator.CommitRestore(
                    package,
                    VoxelCallers,
                    _chunkRevisions,
                    _inventories,
                    _progressions,
                    null,
                    null);
            }
            else
            {
                _saveCoordinator.CommitRestore(
                    package,
                    VoxelCallers,
                    _chunkRevisions,
                    _inventories,
                    _progressions,
                    _activePack,
                    _abilityAuthority,
                    CurrentAbilityTick,
                    null,
                    _formulaAuthority,
                    _formulaLoadoutStore,
                    CreateOfflineFormulaCompileContext,
                    _equipmentStore,
                    null,
                    _actor,
                    restoredAgents);
            }
            // Restored agents join the offline agent set so the offline agent tick drives them
            // again.
            _offlineAgentActors.UnionWith(restoredAgents);
            // Reservation happens only when the id source is the concrete allocator. Every valid
            // id referenced in the save (actors, status sources, inventory, equipment,
            // progression, crop and gathering-claim owners, attachments, drops and projectile
            // owners) is reserved so later allocations cannot collide with restored entities.
            if (_entityIds is IxdeZa.Core.Entities.EntityIdAllocator reservations)
            {
                foreach (IxdeZa.Core.Persistence.AbilityActorSaveState actor
                    in package.Ability.Image.Actors)
                {
                    if (actor.Actor.IsValid) reservations.Reserve(actor.Actor);
                    foreach (IxdeZa.Core.Persistence.AbilityStatusSaveState status in actor.Statuses)
                        if (status.SourceActor.IsValid)
                            reservations.Reserve(status.SourceActor);
                }
                foreach (IxdeZa.Core.Entities.InventorySnapshot snapshot
                    in package.Inventory.Image.Inventories)
                    if (snapshot.Owner.IsValid) reservations.Reserve(snapshot.Owner);
                foreach (IxdeZa.Core.Entities.EquipmentSnapshot snapshot
                    in package.Inventory.Image.Equipments)
                    if (snapshot.Owner.IsValid) reservations.Reserve(snapshot.Owner);
                foreach (IxdeZa.Core.Entities.ProgressionSnapshot snapshot
                    in package.Progression.Image.Progressions)
                    if (snapshot.Owner.IsValid) reservations.Reserve(snapshot.Owner);
                foreach (IxdeZa.Core.Simulation.CropState crop in package.World.Image.Crops)
                    if (crop.Owner.IsValid) reservations.Reserve(crop.Owner);
                foreach (IxdeZa.Core.Persistence.GatheringNodeSaveState node
                    in package.World.Image.GatheringNodes)
                    if (node.ClaimedOwner.IsValid)
                        reservations.Reserve(node.ClaimedOwner);
                // The attachment, drop and projectile sections of the ability image may be null,
                // and a null section is skipped.
                if (package.Ability.Image.Attachments != null)
                    foreach (IxdeZa.Core.Simulation.SurfaceAttachmentObject attachment
                        in package.Ability.Image.Attachments.Objects)
                        if (attachment.Id.IsValid) reservations.Reserve(attachment.Id);
                if (package.Ability.Image.Drops != null)
                    foreach (IxdeZa.Core.Persistence.DroppedItemSaveState drop
                        in package.Ability.Image.Drops.Items)
                        if (drop.Entity.IsValid) reservations.Reserve(drop.Entity);
                if (package.Ability.Image.Projectiles != null)
                {
                    foreach (IxdeZa.Core.Simulation.TimedProjectileUseCheckpoint use
                        in package.Ability.Image.Projectiles.Uses)
                        if (use.Owner.IsValid) reservations.Reserve(use.Owner);
                    foreach (IxdeZa.Core.Simulation.TimedProjectileCheckpointEntry projectile
                        in package.Ability.Image.Projectiles.Projectiles)
                        if (projectile.Owner.IsValid)
                            reservations.Reserve(projectile.Owner);
                }
            }
            if (_creatureAuthority != null)
            {
                // A new creature authority replaces the current one rather than mutating it. It is
                // filled from every saved actor that carries creature data, and BondEligible is
                // read from the active pack's creature definition, not from the save.
                IxdeZa.Core.Simulation.CreatureInteractionAuthority restoredCreatures =
                    new IxdeZa.Core.Simulation.CreatureInteractionAuthority(
                        _activePack,
                        _abilityAuthority,
                        null);
                List<IxdeZa.Core.Simulation.CreatureInteractionSnapshot> snapshots =
                    new List<IxdeZa.Core.Simulation.CreatureInteractionSnapshot>();
                foreach (IxdeZa.Core.Persistence.AbilityActorSaveState actor
                    in package.Ability.Image.Actors)
                {
                    if (actor.Creature == null) continue;
                    snapshots.Add(
                        new IxdeZa.Core.Simulation.CreatureInteractionSnapshot(
                            actor.Actor,
                            actor.Creature.CreatureKey,
                            actor.Creature.Corruption,
                            actor.Creature.InteractionRevision,
                            actor.Creature.Resolution,
                            _activePack.GetCreatureInteraction(actor.Creature.CreatureKey)
                                .BondEligible));
                }
                // Snapshots are restored before actors are registered; the player comes first,
                // then each agent, and any failed binding throws.
                restoredCreatures.RestoreSnapshots(snapshots);
                if (!restoredCreatures.RegisterActor(_actor))
                    throw new InvalidOperationException(
                        "Could not bind restored legacy creature owner.");
                foreach (IxdeZa.Core.Kernel.EntityId agent in restoredAgents)
                    if (!restoredCreatures.RegisterActor(agent))
                        throw new InvalidOperationException(
                            "Could not bind restored creature-interaction agent.");
                _creatureAuthority = restoredCreatures;
                // Guild gameplay and the melee runtime are rebuilt after _creatureAuthority is
                // reassigned, so both pick up the restored authority.
                _guildGameplay = new IxdeZa.Packs.Isekai.IsekaiGuildGameplayRuntime(
                    _activePack,
                    _inventories,
                    _progressions,
                    _questProgression,
                    _creatureAuthority);
                ComposeMeleeRuntime();
            }
            // The Isekai registration flag is set only when the save held gathering nodes;
            // otherwise EnsureIsekaiGatheringNodesRegistered later registers its four fixed nodes.
            IxdeZa.Core.Simulation.GatheringNodeState[] restoredGatheringNodes =
                IxdeZa.Core.Persistence.GatheringNodeSavePersistence.Resolve(
                    package.World.Image.GatheringNodes,
                    _activePack);
            _gatheringAuthority.Load(restoredGatheringNodes);
            _isekaiGatheringNodesRegistered = _selectedPack ==
                IxdeZa.Packs.BuiltIn.IxdeZaBuiltInPack.Isekai
                && restoredGatheringNodes.Length != 0;
            // Starter equipment is ensured first, then the player is resynchronized with a zero
            // vector so ability unlocks match the restored equipment and progression.
            EnsureOfflineIsekaiStarterCapabilities();
            if (_isekaiAbilities != null)
            {
                IxdeZa.Core.Simulation.AbilityActorRuntimeSnapshot respawned;
                if (!_isekaiAbilities.SynchronizeActor(
                        _actor,
                        default(IxdeZa.Core.Simulation.AbilityVector),
                        out respawned))
                    throw new InvalidOperationException(
                        "Could not synchronize restored Isekai ability unlocks.");
            }

            // The restore status and generation are published only after every earlier step
            // succeeded, and the inventory view is refreshed last.
            HasRestoredSave = true;
            SaveGeneration = package.Generation;
            RefreshInventory();
        }

        /// <summary>
        /// Runs only for the Isekai pack with an active pack, an equipment store and a valid
        /// player. A missing equipment record is created empty; if the off-hand or accessory slot
        /// is already filled, nothing else changes, and otherwise the pack's starter equipment is
        /// equipped.
        /// </summary>
        private void EnsureOfflineIsekaiStarterCapabilities()
        {
            if (_selectedPack != IxdeZa.Packs.BuiltIn.IxdeZaBuiltInPack.Isekai
                || _activePack == null || _equipmentStore == null ||
                !_actor.IsValid) return;
            IxdeZa.Core.Entities.EquipmentSnapshot snapshot;
            IxdeZa.Core.Entities.EquippedItem existing = default;
            if (!_equipmentStore.TryGet(_actor, out snapshot))
                _equipmentStore.Create(_actor);
            else if (snapshot.TryGetEquipped(
                         IxdeZa.Core.Entities.EquipmentSlot.OffHand,
                         out existing) ||
                     snapshot.TryGetEquipped(
                         IxdeZa.Core.Entities.EquipmentSlot.Accessory,
                         out existing))
            {
                return;
            }
            IxdeZa.Packs.Isekai.Runtime.IsekaiStarterEquipment.EnsureEquipped(
                _activePack, _equipmentStore, _actor);
        }

        /// <summary>
        /// Builds the compile context from the actor's progression and the formula budget derived
        /// from its equipment, with a policy that allows every domain. It throws when either
        /// snapshot is missing, because compilation cannot proceed without them.
        /// </summary>
        private IxdeZa.Core.Simulation.FormulaCompileContext
            CreateOfflineFormulaCompileContext(IxdeZa.Core.Kernel.EntityId actorId)
        {
            IxdeZa.Core.Entities.ProgressionSnapshot progression;
            if (_progressions == null ||
                !_progressions.TryGetSnapshot(actorId, out progression))
                throw new InvalidOperationException(
                    "Formula progression is unavailable during restore.");
            IxdeZa.Core.Entities.EquipmentSnapshot equipment;
            if (_equipmentStore == null ||
                !_equipmentStore.TryGet(actorId, out equipment))
                throw new InvalidOperationException(
                    "Formula equipment is unavailable during restore.");
            return new IxdeZa.Core.Simulation.FormulaCompileContext(
                _activePack,
                progression,
                IxdeZa.Core.Simulation.EquipmentBudgetExtensions.DeriveFormulaBudget(equipment),
                IxdeZa.Core.Simulation.AllowAllFormulaDomainPolicy.Instance);
        }

        private void Update()
        {
            // Reentry guard: a nested Update call during this frame does nothing, and the finally
            // block clears the flag even when a step throws.
            if (_templateRootUpdateExecuting) return;
            _templateRootUpdateExecuting = true;
            try
            {
                ServiceCanonicalPaintWitness();
                // Unity's overloaded equality makes this == null true once the component has been
                // destroyed, which can happen during the paint witness step.
                if (this == null || !isActiveAndEnabled) return;
                // While a canonical paint request is pending, template source requests are not
                // serviced and the core update runs only while that request waits for vegetation.
                if (_canonicalPaintRequest != null)
                {
                    if (_canonicalPaintRequest.WaitingForVegetation) UpdateRootCore();
                    return;
                }
                ServiceTemplateSourceRequest();
                UpdateRootCore();
            }
            finally { _templateRootUpdateExecuting = false; }
        }

        /// <summary>
        /// An environment value of "0" gives mode 0 and returns without changes, "check" gives 2,
        /// and anything else, including unset, gives 1. The first loaded assembly whose generator
        /// type has the public static SearchAheadMode field receives the mode and priority; the
        /// hold field is cached and the gate is enabled unless its variable is "0". The result is
        /// logged once, and when no assembly has the field nothing is set and the hold stays null.
        /// </summary>
        private static void ApplyDetailSearchAheadMode()
        {
            string modeText =
                System.Environment.GetEnvironmentVariable(
                    "IXDEZA_VP_DETAIL_SEARCH_ON_WORKER");
            int mode = modeText == "0" ? 0 : modeText == "check" ? 2 : 1;
            if (mode == 0) return;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                System.Type gateType = assembly.GetType(
                    "VoxelPlay.IslandConnectorGenerator", false);
                FieldInfo field = gateType?.GetField(
                    "SearchAheadMode",
                    BindingFlags.Static | BindingFlags.Public);
                if (field == null) continue;
                field.SetValue(null, mode);
                bool normalPriority =
                    System.Environment.GetEnvironmentVariable(
                        "IXDEZA_VP_DETAIL_SEARCH_PRIORITY") == "normal";
                // Without binding flags the lookup finds public static fields too, and the
                // null-conditional call skips the write when the field is absent.
                gateType.GetField("SearchAheadNormalPriority")
                    ?.SetValue(null, normalPriority);
                _detailSearchAheadHold = gateType.GetField(
                    "SearchAheadHold",
                    BindingFlags.Static | BindingFlags.Public);
                _detailSearchAheadGate =
                    System.Environment.GetEnvironmentVariable(
                        "IXDEZA_VP_DETAIL_SEARCH_GATE") != "0";
                UnityEngine.Debug.Log(
                    "IXDEZA_DETAIL_SEARCH_AHEAD mode=" + mode +
                    " normalPriority=" + normalPriority +
                    " gate=" + _detailSearchAheadGate);
                return;
            }
        }

        /// <summary>
        /// No-op when the hold field was never found; with the gate disabled it always writes
        /// false, so hold requests are ignored.
        /// </summary>
        private static void SetDetailSearchAheadHold(bool hold)
        {
            if (_detailSearchAheadHold == null) return;
            _detailSearchAheadHold.SetValue(
                null, hold && _detailSearchAheadGate);
        }

        // Stale detail work must stop rescheduling when the world swaps.
        private static void StopDetailSearchAhead(VoxelPlay.WorldDefinition world)
        {
            // Each non-null generator that exposes a parameterless StopSearchAhead method has it
            // invoked by reflection; other generators are skipped.
            if (world == null || world.detailGenerators == null) return;
            foreach (VoxelPlay.VoxelPlayDetailGenerator generator in world.detailGenerators)
                generator?.GetType().GetMethod("StopSearchAhead", Type.EmptyTypes)
                    ?.Invoke(generator, null);
        }

        private void UpdateRootCore()
        {
            // While the agent enrollment owner holds a scene reservation, the whole frame is
            // skipped, including capture, flight and music.
            if (_templateAgentEnrollmentOwner?.HoldsSceneReservation == true) return;
            ServiceCaptureKit();
            MaintainCreativeFlight();
            ServiceMusic();
            // Footstep and motion sounds stay muted while not ready, during the travel arrival
            // hold or veil, or while an active launch shell is in its veil-covering state.
            if (controller is
                IxdeZa.Integrations.VoxelPlay4
                    .VoxelPlay4SpawnAwareFirstPersonController spawnAware)
                spawnAware.MotionSoundsMuted = !IsReady ||
                    _travelArrivalHoldActive || _travelVeilActive ||
                    (_launchShell != null && _launchShell.isActiveAndEnabled &&
                        _launchShell.State ==
                            IxdeZa.UI.IxdeZaLaunchShellState.VeilCovering);
            _nativeHealthBridge?.Synchronize();
            // A prefetch failure logs the base exception's HResult as eight hex digits, the atomic
            // operation recorded in its Data, and the full exception, then fails startup with a
            // player-facing message and ends the frame.
            try
            {
                _identitySession?.CheckEntityIdPrefetchHealth();
            }
            catch (Exception exception)
            {
                Exception baseException = exception.GetBaseException();
                UnityEngine.Debug.Log(
                    "IXDEZA_ENTITY_PREFETCH_FAILURE timestampUtc=" +
                    DateTime.UtcNow.ToString("O") + " hresult=0x" +
                    baseException.HResult.ToString("X8") +
                    " atomicOperation=" +
                    baseException.Data["IxdeZa.AtomicOperation"] +
                    "\n" + exception);
                FailRuntimeStartup(
                    "Không thể dự trữ ID vật phẩm an toàn: " +
                        exception.Message,
                    -1);
                return;
            }
            // While generation health fails, queued agent work is cleared every frame, and the
            // flag makes sure the recovery coroutine starts only once.
            if (!CheckGenerationHealth())
            {
                _offlineAgentScheduler.Clear();
                if (!_generationRecoveryStarted)
                {
                    _generationRecoveryStarted = true;
                    StartCoroutine(RecoverFailedGeneration());
                }
                return;
            }
            if (!IsReady)
            {
                _offlineAgentScheduler.Clear();
                return;
            }
            // A pending creative publication pauses the simulation, and only surface attachments
            // are still presented.
            if (HasPendingCreativePublication)
            {
                _offlineAgentScheduler.Clear();
                PresentSurfaceAttachments();
                return;
            }
            // The ability tick is read once, so the attachment sweep, ability advance and
            // environment step all use the same tick this frame.
            ulong abilityTick = CurrentAbilityTick;
            SweepSurfaceAttachments(abilityTick);
            PresentSurfaceAttachments();
            PresentPortals();
            CheckPortalProximityStepThrough();
            // IsReady is re-checked after stages that can end readiness, such as portal
            // step-through, so the rest of the frame is skipped.
            if (!IsReady) return;
            ServiceTravelArrivalHold();
            // The timestamp taken before structure placements lets NoteLongFrameParts measure that
            // step.
            long saveUpkeepStart = Stopwatch.GetTimestamp();
            ServiceStructurePlacements();
            NoteLongFrameParts(saveUpkeepStart);
            ServiceTravelVeil();
            ServiceSaplings();
            ServiceSummoningDialog();
            ServiceStructureReview();
            ServiceStationWork();
            ServiceWorkstations();
            ServiceHousehold();
            ServiceBenchVisuals();
            AnimateBenchVisuals();
            ServiceStationSight();
            ServiceRespawn();
            ServiceAvatar();
            ServiceNightfall();
            ServiceAtmosphere();
            ServiceCreativeAutosave();
            ServiceBackgroundSave();
            ServiceStandardAutosave();
            if (!IsReady) return;
            AdvanceAbilityRuntimes(abilityTick);
            ServiceAbilityVfx();
            if (!IsReady) return;
            TickDesignExtraction();
            HandleHotbarInput();
            if (!IsReady) return;
            HandleCreativePickInput();
            HandleCreativeFlightInput();
            UpdateDropViews();
            EnsureIsekaiGatheringNodesRegistered();
            TickOfflineAgents(UnityEngine.Time.deltaTime);
            if (!IsReady) return;
            ServiceVillageField();
            ServiceVillagePaddies();
            ServiceFarmPlots();
            // The environment receives the tick truncated to uint and a capped step count; if its
            // voxel writes cannot be applied, survival needs are not advanced this frame.
            if (_environmentCoordinator != null && IsReady)
            {
                IxdeZa.Core.Simulation.EnvironmentTickResult environmentResult =
                    _environmentCoordinator.AdvanceTick(
                        (uint)abilityTick,
                        TakeEnvironmentTicks(abilityTick));
                if (environmentResult.VoxelWrites.Count > 0 &&
                    !ApplyEnvironmentalWrites(environmentResult.VoxelWrites, null))
                    return;
            }
            if (_survivalNeedsAuthority != null && IsReady)
            {
                // Survival needs are reinitialized whenever the active dimension differs from the
                // one they were set up for, before advancing by frame time with the creative flag.
                if (_needsDimension != ActiveDimension) InitializeSurvivalNeeds();
                _survivalNeedsAuthority.AdvanceSimulation(
                    Time.deltaTime,
                    _selectedGameplayMode ==
                        IxdeZa.Core.Kernel.WorldGameplayMode.Creative);
            }
        }

        /// <summary>
        /// Example: with no stored tick the result is 0; stored 100 and now 103 gives 3; stored 100
        /// and now 5000 gives 20; a tick that went backwards gives 0. The current tick is stored
        /// every time.
        /// </summary>
        private uint TakeEnvironmentTicks(ulong abilityTick)
        {
            // Foundation environment ticks are deliberately capped. If the
            // dev client slept for minutes, old weather/dust cadence must
            // not be replayed when the first frame returns.
            long elapsed = _environmentTick.HasValue && abilityTick > _environmentTick.Value ?
                (long)(abilityTick - _environmentTick.Value) : 0L;
            _environmentTick = abilityTick;
            return (uint)Math.Min((ulong)elapsed, 20UL);
        }

        /// <summary>
        /// Everything runs inside the authority's mutation scope and stops when the scope cannot be
        /// entered. The Isekai runtime advances when present, otherwise the authority advances
        /// directly, and each decision is presented in order before projectiles advance.
        /// </summary>
        private void AdvanceAbilityRuntimes(ulong abilityTick)
        {
            if (_abilityAuthority != null)
            {
                using (IxdeZa.Core.Simulation.AbilityAuthority.MutationScope authorityMutation =
                           _abilityAuthority.EnterMutation())
                {
                    if (!authorityMutation.IsEntered) return;
                    IReadOnlyList<IxdeZa.Core.Simulation.AbilityAuthorityDecision> decisions =
                        _isekaiAbilities != null
                            ? _isekaiAbilities.AdvanceTo(abilityTick)
                            : _abilityAuthority.AdvanceTo(abilityTick);
                    for (int index = 0; index < decisions.Count; index++)
                    {
                        PresentAbilityDecision(decisions[index]);
                    }
                    AdvanceTimedProjectileRuntime(abilityTick);
                    if (_timedProjectileAuthority != null)
                    {
                        // The projectile presentation is created lazily on the first frame with a
                        // timed projectile authority.
                        if (_timedProjectilePresentation == null)
                            _timedProjectilePresentation =
                                new IxdeZaTimedProjectilePresentation(
                                    transform, _content);
                        if (_ownedProjectileCaptureRequested)
                        {
                            IxdeZa.Core.Simulation.ProjectileCaptureView captureView;
                            IxdeZa.Core.Kernel.CoreMemoryStatus captureStatus =
                                IxdeZaCoreCaptureHost.TryCaptureForProfile(
                                    EffectiveCaptureProfile,
                                    in _coreCaptureContext,
                                    _timedProjectileAuthority,
                                    out captureView);
                            // With owned capture requested, presentation happens only on an Ok
                            // capture status, and the using block disposes the captured view right
                            // after it is presented.
                            if (captureStatus ==
                                IxdeZa.Core.Kernel.CoreMemoryStatus.Ok)
                            using (IxdeZa.Core.Simulation.ProjectileCaptureView
                                       projectileView = captureView)
                                _timedProjectilePresentation.TryPresent(
                                    _timedProjectileAuthority, captureView);
                        }
                        else
                        {
                            _timedProjectilePresentation.Present(
                                _timedProjectileAuthority.CaptureProjectiles());
                        }
                    }
                    // Isekai projectile advance and locomotion refresh run last, still inside the
                    // same mutation scope.
                    if (_isekaiAbilities != null)
                    {
                        AdvanceOfflineAbilityProjectiles(abilityTick);
                        RefreshAbilityLocomotion();
                    }
                }
            }
        }

        /// <summary>
        /// Registers the Isekai world gathering nodes once.
        /// </summary>
        private void EnsureIsekaiGatheringNodesRegistered()
        {
            // Registration is retried each frame until it succeeds, because any missing dependency
            // or failed check returns without setting the flag.
            if (_isekaiGatheringNodesRegistered ||
                _selectedPack != IxdeZa.Packs.BuiltIn.IxdeZaBuiltInPack.Isekai ||
                _gatheringAuthority == null || _backend == null ||
                environment == null || _content == null) return;
            IReadOnlyList<Vector3> herbPositions;
            IReadOnlyList<Vector3> orePositions;
            // Exactly two herb and two ore positions are required; any other count leaves the
            // nodes unregistered.
            if (!IxdeZa.Bootstrap.IxdeZaWorldSelection
                    .TryGetIsekaiGatheringNodePositions(
                        environment, out herbPositions, out orePositions) ||
                ((System.Collections.Generic.IReadOnlyCollection<Vector3>)herbPositions)
                    .Count != 2 ||
                ((System.Collections.Generic.IReadOnlyCollection<Vector3>)orePositions)
                    .Count != 2) return;
            IxdeZa.Core.Kernel.VoxelAddress[] addresses =
                new IxdeZa.Core.Kernel.VoxelAddress[4];
            // Slots 0 and 1 hold herb addresses and 2 and 3 hold ore addresses, and all four must
            // resolve before any content check.
            if (!TryResolveGatheringAddress(herbPositions[0], out addresses[0]) ||
                !TryResolveGatheringAddress(herbPositions[1], out addresses[1]) ||
                !TryResolveGatheringAddress(orePositions[0], out addresses[2]) ||
                !TryResolveGatheringAddress(orePositions[1], out addresses[3]))
                return;
            IxdeZa.Core.Kernel.ContentHandle herb =
                _content.Resolve(
                    IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.SpiritHerbVoxel);
            IxdeZa.Core.Kernel.ContentHandle ore =
                _content.Resolve(
                    IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.SpiritOreVoxel);
            // Each address must already contain its matching herb or ore voxel, or nothing is
            // registered this frame.
            if (!IsGatheringVoxel(addresses[0], herb) ||
                !IsGatheringVoxel(addresses[1], herb) ||
                !IsGatheringVoxel(addresses[2], ore) ||
                !IsGatheringVoxel(addresses[3], ore)) return;
            IxdeZa.Core.Kernel.ContentHandle herbNode =
                _content.Resolve(
                    IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.SpiritHerbNode);
            IxdeZa.Core.Kernel.ContentHandle oreNode =
                _content.Resolve(
                    IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.SpiritOreNode);
            // The node ids are the fixed values 10001 to 10004, in the same herb, herb, ore, ore
            // order as the addresses.
            _gatheringAuthority.RegisterNode(
                new IxdeZa.Core.Simulation.GatheringNodeId(10001UL),
                herbNode, addresses[0], -1);
            _gatheringAuthority.RegisterNode(
                new IxdeZa.Core.Simulation.GatheringNodeId(10002UL),
                herbNode, addresses[1], -1);
            _gatheringAuthority.RegisterNode(
                new IxdeZa.Core.Simulation.GatheringNodeId(10003UL),
                oreNode, addresses[2], -1);
            _gatheringAuthority.RegisterNode(
                new IxdeZa.Core.Simulation.GatheringNodeId(10004UL),
                oreNode, addresses[3], -1);
            _isekaiGatheringNodesRegistered = true;
        }

        /// <summary>
        /// Resolves a Unity-world position to its voxel address.
        /// </summary>
        private bool TryResolveGatheringAddress(
            Vector3 position,
            out IxdeZa.Core.Kernel.VoxelAddress address)
        {
            // The address stays default when the position maps to no loaded voxel or the chunk
            // index has no address.
            address = default(IxdeZa.Core.Kernel.VoxelAddress);
            VoxelPlay.VoxelChunk chunk;
            int index;
            return environment.GetVoxelIndex(
                       (VoxelPlay.Vector3d)position, out chunk, out index, false) &&
                   TryGetAddress(chunk, index, out address);
        }

        /// <summary>True when the voxel at the address holds the expected
        /// content.</summary>
        private bool IsGatheringVoxel(
            IxdeZa.Core.Kernel.VoxelAddress address,
            IxdeZa.Core.Kernel.ContentHandle expected)
        {
            IxdeZa.Core.World.VoxelValue value;
            // An empty voxel never matches, even if its content handle equals the expected one.
            return VoxelCallers.TryRead(address, out value) && !value.IsEmpty &&
                   value.Content == expected;
        }

        private void HandleHotbarInput()
        {
            // Input is ignored while the UI suppresses gameplay input or no keyboard exists, and
            // bindings fall back to the default profile when the UI has none.
            if (_playerUi != null && _playerUi.GameplayInputSuppressed) return;
            UnityEngine.InputSystem.Keyboard keyboard =
                UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null) return;
            IxdeZa.UI.IxdeZaGameplayInputBindingProfile bindings =
                _playerUi?.InputBindings ??
                    IxdeZa.UI.IxdeZaGameplayInputBindingProfile.Default;
            int pressedSlot;
            // A hotbar key among the nine slots consumes the frame, so no other action is handled
            // with it.
            if (bindings.TryGetPressedHotbarSlot(
                    keyboard,
                    9,
                    out pressedSlot))
            {
                TrySelectHotbar(pressedSlot);
                return;
            }
            // Save does not return, so pressing Save and Quit in the same frame saves and then
            // runs save-and-quit.
            if (bindings.WasPressed(
                    IxdeZa.UI.IxdeZaGameplayInputAction.Save, keyboard))
            {
                SaveNow();
            }
            if (bindings.WasPressed(
                    IxdeZa.UI.IxdeZaGameplayInputAction.Quit, keyboard))
            {
                SaveAndQuit();
                return;
            }
            // Ctrl+F9 is fixed and does not go through the binding profile.
            if ((keyboard.leftCtrlKey.isPressed ||
                    keyboard.rightCtrlKey.isPressed) && keyboard.f9Key.wasPressedThisFrame)
            {
                RequestNewPlaytestReset();
                return;
            }
            // Guild actions need guild gameplay, and at most one runs per frame, checked in the
            // order craft, turn-in, bond.
            if (_guildGameplay == null) return;
            if (bindings.WasPressed(
                    IxdeZa.UI.IxdeZaGameplayInputAction.GuildWardCraft,
                    keyboard))
            {
                TryCraftGuildWard();
                return;
            }
            if (bindings.WasPressed(
                    IxdeZa.UI.IxdeZaGameplayInputAction.GuildCommissionTurnIn,
                    keyboard))
            {
                TryTurnInGuildCommissionAtGuild();
                return;
            }
            if (bindings.WasPressed(
                    IxdeZa.UI.IxdeZaGameplayInputAction.GuildSpiritBond,
                    keyboard))
            {
                TryFormForestSpriteBond();
            }
        }

        // Casts the player's loadout ability in the given slot.
        public bool TryCastAbilitySlot(int slot)
        {
            // Publication and mana rejections come first; a configured loadout entry for the slot
            // then wins, and only otherwise do slots 0 to 5 fall back to the fixed built-in
            // abilities, with any other slot returning false.
            if (RejectPendingCreativePublication()) return false;
            if (RejectCastWithoutMana()) return false;
            IxdeZa.Core.Simulation.AbilityLoadoutEntry loadoutEntry;
            if (TryGetLoadoutEntry(slot, out loadoutEntry))
                return TryCastLoadoutEntry(loadoutEntry);
            switch (slot)
            {
                case 0: return TryCastArcaneWard();
                case 1: return TryCastEmberBolt();
                case 2: return TryCastFrostBind();
                case 3: return TryCastStoneSkin();
                case 4: return TryCastHealingLight();
                case 5: return TryCastWindStep();
                default: return false;
            }
        }

        /// <summary>
        /// Only slots 0 to 5 are looked up, cast to byte; the result is false when the loadout
        /// store is missing or the player has no loadout or entry.
        /// </summary>
        private bool TryGetLoadoutEntry(
            int slot,
            out IxdeZa.Core.Simulation.AbilityLoadoutEntry entry)
        {
            entry = default(IxdeZa.Core.Simulation.AbilityLoadoutEntry);
            IxdeZa.Core.Simulation.AbilityLoadoutSnapshot loadout;
            return slot >= 0 && slot < 6 &&
                   _formulaLoadoutStore != null &&
                   _formulaLoadoutStore.TryGet(_actor, out loadout) &&
                   loadout.TryGetEntry((byte)slot, out entry);
        }
    }
}
