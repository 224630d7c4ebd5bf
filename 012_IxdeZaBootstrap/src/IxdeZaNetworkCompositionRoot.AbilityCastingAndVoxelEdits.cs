/*
 * Handles ability casting and voxel edits for the network composition root. On the server it
 * advances in-flight ability projectiles against living players, runs each impact through the
 * ability authority and publishes the resulting steps. On the client it turns hotbar slots, aim
 * and voxel clicks into submissions: ability casts, melee hits, break, place, pickup and hotbar
 * selection. It also applies replicated status effects to locomotion and presents replicated
 * ability events. Client submissions pass through CanSubmit and read the current ClientInventory
 * snapshot, whose revision goes with each command. Break and place requests return a request id,
 * which is used to track block audio and mining feedback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Dual-mode scene composition root. It can run as the headless FishNet server
    /// or as the client/host that submits voxel intents and renders replication.
    /// </summary>
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour, IDroppedItemView, IHotbarView
    {
        /// <summary>
        /// Runs on the server for one tick. It returns early if any collaborator is missing or no
        /// projectile is in flight. It gathers the eligible targets, advances every projectile to
        /// serverTick and then resolves the impacts in the order AdvanceTo returned them.
        /// </summary>
        private void AdvanceServerAbilityProjectiles(ulong serverTick)
        {
            if (_abilityProjectiles is null
                || _abilityAuthority is null
                || _abilityReplication == null
                || _content is null
                || _abilityProjectiles.ActiveCount == 0) return;
            using AbilityAuthority.MutationScope _ = _abilityAuthority.EnterMutation();
            // A scope that did not enter means the authority is already mutating, so the whole
            // tick is skipped. The using declaration disposes the scope when the method exits.
            if (!_.IsEntered) return;
            // Projectiles bound to a different authority instance are treated as a broken
            // invariant and throw, instead of being advanced against the wrong state.
            if (!_abilityProjectiles.IsBoundTo(_abilityAuthority))
                throw new InvalidOperationException(
                    "Ability projectile authority binding changed.");
            ContentHandle health = _content.Resolve(BuiltInWorldPackIds.Health);
            // Targets need health strictly above the pack's minimum. With a minimum of 0, a player
            // at 0 health is not a target and one at 1 health is.
            int healthMinimum = _activePack.GetStat(BuiltInWorldPackIds.Health).Minimum;
            List<IxdeZaAbilityProjectileTarget> targets = new();
            // Only active, spawned players with a nonzero actor id, a runtime snapshot and a
            // health resource qualify. Each target carries its current position and ability-state
            // revision.
            foreach (IxdeZaAuthoritativePlayer player in
                     FindObjectsByType<IxdeZaAuthoritativePlayer>(FindObjectsInactive.Exclude))
                if (player != null
                    && player.IsSpawned
                    && player.ActorId != 0UL
                    && _abilityAuthority.TryGetActor(
                        new EntityId(player.ActorId), out AbilityActorRuntimeSnapshot actor)
                    && actor.TryGetResource(health, out int resource)
                    && resource > healthMinimum)
                    targets.Add(new IxdeZaAbilityProjectileTarget(
                        actor.AbilityState.Actor,
                        player.transform.position,
                        actor.AbilityState.Revision));
            IReadOnlyList<IxdeZaAbilityProjectileImpact> impacts =
                _abilityProjectiles.AdvanceTo(
                    serverTick,
                    targets,
                    _abilityProjectileCollision);
            for (int index = 0; index < impacts.Count; index++)
            {
                IxdeZaAbilityProjectileImpact impact = impacts[index];
                // The actor is looked up again after advancing. An impact whose target has
                // disappeared is dropped without executing.
                if (!_abilityAuthority.TryGetActor(
                        impact.Target.Actor, out AbilityActorRuntimeSnapshot target))
                    continue;
                // The impact executes with the target's revision from this fresh lookup, not the
                // revision captured when the target list was built.
                AbilityAuthorityStep step =
                    _abilityAuthority.ExecuteProjectileImpact(
                        impact.Projectile,
                        impact.Target.Actor,
                        target.AbilityState.Revision,
                        impact.ServerTick);
                _abilityReplication.PublishServerAuthorityStep(step);
            }
        }

        /// <summary>Selects the ability target from aim; server validates legality.</summary>
        public bool TryCastAbilitySlot(int slot)
        {
            // Casting only works on a ready, non-server client running the Isekai pack. In every
            // other case it returns false without submitting.
            if (!IsReady || IsServer || _options is null
                || _options.Pack != IxdeZaBuiltInPack.Isekai) return false;
            // Slots 0 and 3 target self. Slots 1 and 5 fire along the facing direction, and slot 5
            // is flattened to the horizontal plane. Slots 2 and 4 need an aimed actor. Any other
            // slot returns false.
            return slot switch
            {
                0 => SubmitAbility(BuiltInWorldPackIds.ArcaneWardAbility,
                    AbilityTarget.Self()),
                1 => SubmitFacingAbility(BuiltInWorldPackIds.EmberBoltAbility, false),
                2 => SubmitSelectedTargetAbility(BuiltInWorldPackIds.FrostBindAbility),
                3 => SubmitAbility(BuiltInWorldPackIds.StoneSkinAbility,
                    AbilityTarget.Self()),
                4 => SubmitSelectedTargetAbility(BuiltInWorldPackIds.HealingLightAbility),
                5 => SubmitFacingAbility(BuiltInWorldPackIds.WindStepAbility, true),
                _ => false
            };
        }

        private bool SubmitFacingAbility(ContentKey abilityKey, bool horizontalOnly)
        {
            // Uses the character controller's forward vector when there is one, and otherwise this
            // object's forward vector.
            Vector3 direction = _controller != null
                ? _controller.transform.forward : transform.forward;
            if (horizontalOnly)
                direction = new Vector3(direction.x, 0f, direction.z);
            // Flattening can leave a zero vector. For example, looking straight up gives forward
            // (0,1,0), which becomes (0,0,0) and is rejected here with a status message.
            if (direction.sqrMagnitude <= Mathf.Epsilon)
            {
                _statusMessage = "Hướng thi triển không hợp lệ.";
                return false;
            }
            // Normalizing after flattening restores unit length. For example, (0.6,0.8,0) flattens
            // to (0.6,0,0) and normalizes to (1,0,0).
            direction.Normalize();
            return SubmitAbility(abilityKey, AbilityTarget.AlongDirection(
                new AbilityVector(direction.x, direction.y, direction.z)));
        }

        private bool SubmitSelectedTargetAbility(ContentKey abilityKey)
        {
            // Needs both an aimed actor and its replicated target revision. The revision is
            // submitted with the cast, and a missing one rejects the cast with a status message.
            if (!TryGetSelectedAbilityTarget(out EntityId actor,
                    out uint targetRevision))
            {
                _statusMessage =
                    "Hãy ngắm vào người chơi đồng minh khác và chờ target revision đồng bộ.";
                return false;
            }
            return SubmitAbility(abilityKey,
                AbilityTarget.ForEntity(actor), targetRevision);
        }

        /// <summary>
        /// Inactive objects are included in the search, but a player must be spawned to match. The
        /// first match is returned, and null means none was found.
        /// </summary>
        private static IxdeZaAuthoritativePlayer FindAuthoritativePlayer(ulong actorId)
        {
            IxdeZaAuthoritativePlayer[] players =
                FindObjectsByType<IxdeZaAuthoritativePlayer>(
                    FindObjectsInactive.Include);
            for (int index = 0; index < players.Length; index++)
                if (players[index] != null
                    && players[index].IsSpawned
                    && players[index].ActorId == actorId)
                    return players[index];
            return null;
        }

        private void HandleClientAbilityActorStateChanged(
            IxdeZaAbilityActorSnapshotWire snapshot)
        {
            if (_abilityLocomotion == null || _activePack == null) return;
            // Starts from Identity, so an empty or null status list resets movement speed to the
            // identity modifier.
            AbilityActorModifiers modifiers = AbilityActorModifiers.Identity;
            // Statuses are composed in a stable order sorted by handle, so the result does not
            // depend on the order they arrived on the wire.
            foreach (IxdeZaAbilityStatusWire status
                     in CopyAndStableSortStatusesByHandle(
                         snapshot.Statuses
                         ?? Array.Empty<IxdeZaAbilityStatusWire>()))
            {
                ResolvedStatusEffectDefinition definition =
                    _activePack.GetStatusEffect(
                        new ContentHandle(status.StatusHandle));
                // Each status folds its permille values into the running modifiers, scaled by its
                // stack count. Only the movement speed result is handed to locomotion.
                modifiers = modifiers.Compose(
                    definition.IncomingDamagePermille,
                    definition.MovementSpeedPermille,
                    status.Stacks);
            }
            _abilityLocomotion.ApplyMovementSpeedPermille(
                modifiers.MovementSpeedPermille);
        }

        private void InitializeAbilityPresentation()
        {
            // Created at most once, and only on a non-server Isekai client. The new object is a
            // child of this transform that keeps its local placement.
            if (_options.Pack != IxdeZaBuiltInPack.Isekai || IsServer
                || _abilityPresentation != null) return;
            GameObject root = new("Isekai Replicated Ability Presentation");
            root.transform.SetParent(transform, false);
            _abilityPresentation = root.AddComponent<
                IsekaiAbilityPresentationController>();
            // Presentation gets the content registry, all recipes, the ability tick rate, the
            // origin resolver below and a per-frame advance budget.
            _abilityPresentation.Initialize(
                _content,
                IsekaiAbilityPresentationRecipe.LoadAll(),
                AbilityTicksPerSecond,
                ResolveAbilityPresentationOrigin,
                4,
                NetworkTimedProjectileAdvanceBudgetPerFrame);
        }

        private void InitializeAbilityLocomotion()
        {
            // Needs a character controller to drive. The adapter is added to this same game object
            // only once.
            if (_options.Pack != IxdeZaBuiltInPack.Isekai || IsServer
                || _controller == null || _abilityLocomotion != null) return;
            _abilityLocomotion =
                gameObject.AddComponent<IxdeZaAbilityLocomotionAdapter>();
            _abilityLocomotion.Initialize(_controller);
        }

        /// <summary>
        /// Finds where presentation effects start for an actor. Each source is tried in order, and
        /// null means no origin could be found.
        /// </summary>
        private Vector3? ResolveAbilityPresentationOrigin(EntityId sourceActor)
        {
            // For the local actor, the environment camera is preferred, then Camera.main, then 1.4
            // units above the controller. If none of these exists, the search falls through to the
            // replicated players.
            if (sourceActor.Value == ClientActorId)
            {
                Camera camera = _environment != null && _environment.cameraMain != null
                    ? _environment.cameraMain : Camera.main;
                if (camera != null)
                    return camera.transform.position;
                if (_controller != null)
                    return _controller.transform.position + Vector3.up * 1.4f;
            }
            // Replicated players use 1.4 units above their transform. A matching creature view
            // uses 0.5 units above its transform.
            IxdeZaAuthoritativePlayer[] players =
                FindObjectsByType<IxdeZaAuthoritativePlayer>(
                    FindObjectsInactive.Include);
            for (int index = 0; index < players.Length; index++)
                if (players[index] != null
                    && players[index].IsSpawned
                    && players[index].ActorId == sourceActor.Value)
                    return players[index].transform.position + Vector3.up * 1.4f;
            if (_creatureScene != null
                && _creatureScene.TryGetActor(
                    sourceActor, out IsekaiCreatureActorView creature))
                return creature.transform.position + Vector3.up * 0.5f;
            return null;
        }

        private void HandleClientAbilityEventBatch(
            IxdeZaAbilityEventBatchBroadcast batch)
        {
            if (_abilityPresentation == null) return;
            // Every effect of every decision is presented in order, and null arrays count as
            // empty. An exception stops the rest of the batch, but effects already presented stay,
            // and the failure is only logged.
            try
            {
                IxdeZaAbilityDecisionWire[] decisions =
                    batch.Decisions ?? Array.Empty<IxdeZaAbilityDecisionWire>();
                for (int decision = 0; decision < decisions.Length; decision++)
                {
                    IxdeZaAbilityEffectEventWire[] effects =
                        decisions[decision].Effects
                        ?? Array.Empty<IxdeZaAbilityEffectEventWire>();
                    for (int effect = 0; effect < effects.Length; effect++)
                    {
                        IxdeZaAbilityEffectEventWire wireEvent = effects[effect];
                        // The wire family is converted through int to the effect family. An
                        // affected entity id of 0 maps to EntityId.Invalid.
                        _abilityPresentation.TryPresent(
                            new IsekaiAbilityPresentationEvent(
                                new ContentHandle(wireEvent.EffectHandle),
                                (AbilityEffectFamily)(int)wireEvent.Family,
                                new EntityId(wireEvent.SourceActorId),
                                IxdeZaAbilityWireCodec.FromWire(wireEvent.Target),
                                wireEvent.Magnitude,
                                wireEvent.DurationTicks,
                                wireEvent.ServerTick,
                                wireEvent.AffectedEntityId == 0UL
                                    ? EntityId.Invalid
                                    : new EntityId(wireEvent.AffectedEntityId)));
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "IxdeZa ability presentation rejected an event batch: "
                    + exception.Message, this);
            }
        }

        /// <summary>
        /// Gates run in a fixed order: unknown buttons, UI suppression, readiness, then item-use
        /// interception. Only after these does the click become attachment placement, break,
        /// harvest or voxel placement.
        /// </summary>
        private void HandleVoxelClick(VoxelChunk chunk, int voxelIndex, int buttonIndex)
        {
            if (!IxdeZaVoxelPlacementInput.TryResolvePointerAction(
                    buttonIndex, out IxdeZaVoxelPlacementInput.PointerAction action))
                return;
            if (_playerUi != null && _playerUi.GameplayInputSuppressed) return;
            if (!IsReady || chunk == null) return;
            IxdeZaItemUseInput itemUse = _playerUi?.GetComponent<IxdeZaItemUseInput>();
            // The item-use component can suppress the action or fully handle a non-voxel target.
            // Either way, the voxel path stops there.
            if (itemUse != null
                && itemUse.ShouldSuppressVoxelPointerAction(action))
                return;
            if (itemUse != null && itemUse.TryHandleNonVoxelTarget(action, true)) return;
            itemUse?.NotifyVoxelClick();
            // A secondary click first tries to place a network attachment. Without a controller,
            // it passes a default hit.
            if (action == IxdeZaVoxelPlacementInput.PointerAction.Secondary
                && TryPlaceSelectedNetworkAttachment(
                    chunk, voxelIndex, _controller != null
                        ? _controller.crosshairHitInfo
                        : default(VoxelHitInfo))) return;
            IxdeZaVoxelPlacementInput.SelectedAction selectedAction =
                IxdeZaVoxelPlacementInput.ResolveSelectedAction(
                    _content, _itemBlockCatalog, ClientInventory, action);
            if (selectedAction ==
                IxdeZaVoxelPlacementInput.SelectedAction.NoSelection) return;
            // An unsupported item still breaks blocks with a primary click. With a secondary click
            // it is rejected, and a warning shows in the UI.
            if (selectedAction ==
                IxdeZaVoxelPlacementInput.SelectedAction.Unsupported)
            {
                if (action == IxdeZaVoxelPlacementInput.PointerAction.Primary)
                    selectedAction = IxdeZaVoxelPlacementInput.SelectedAction.Break;
                else
                {
                    _statusMessage = "Vật phẩm này không đặt như block. Công cụ đào dùng chuột trái.";
                    _playerNotification = IxdeZaUiMessage.None;
                    _playerUi?.ShowInteractionFeedback(
                        BuiltInLocalizationKeys.SubmissionUnsupported,
                        IxdeZaUiMessageSeverity.Warning);
                    return;
                }
            }
            if (selectedAction ==
                    IxdeZaVoxelPlacementInput.SelectedAction.Break
                || selectedAction ==
                    IxdeZaVoxelPlacementInput.SelectedAction.Harvest)
            {
                // A block visually raised by an attachment has extra colliders
                // and a larger hit surface. Wait until element input to VoxelPlay
                // has completed; gameplay input then wins and mining is sent once.
                if (action == IxdeZaVoxelPlacementInput.PointerAction.Primary
                    && _networkAttachmentReplication?.ClientAttachments.Count > 0
                    && TryGetAddress(chunk, voxelIndex, out VoxelAddress deferredAddress))
                {
                    // The click frame is passed on so the coroutine can tell whether attachment
                    // input claimed the same click.
                    StartCoroutine(DeferAttachmentAwareBreak(
                        deferredAddress, Time.frameCount,
                        selectedAction
                            == IxdeZaVoxelPlacementInput.SelectedAction.Harvest));
                    return;
                }
                // Harvest plays the tool-use animation and break plays the item-use animation,
                // before the break request goes out right away.
                if (selectedAction ==
                    IxdeZaVoxelPlacementInput.SelectedAction.Harvest)
                    _playerUi?.GetComponent<IxdeZaHeldItemPresentation>()?
                        .PlayToolUseAttempt();
                else
                    _playerUi?.GetComponent<IxdeZaHeldItemPresentation>()?
                        .PlayItemUseAttempt();
                TryBreak(chunk, voxelIndex);
                return;
            }
            // Placement only happens on a secondary click with a controller.
            if (action != IxdeZaVoxelPlacementInput.PointerAction.Secondary
                || _controller == null) return;
            VoxelHitInfo hit = _controller.crosshairHitInfo;
            // The crosshair hit must be the clicked voxel, because the placement face and normal
            // come from that hit.
            if (hit.chunk != chunk || hit.voxelIndex != voxelIndex) return;
            Transform viewpoint = _environment.cameraMain != null
                ? _environment.cameraMain.transform : _controller.transform;
            VoxelPlacementGesture gesture =
                IxdeZaVoxelPlacementInput.FromHit(hit, viewpoint);
            InventorySnapshot inventory = ClientInventory;
            // A matching slab merges into the voxel that was hit rather than the neighbouring one.
            if (TryGetAddress(chunk, voxelIndex, out VoxelAddress hitAddress)
                && ShouldMergeSelectedSlab(inventory, hitAddress, gesture))
            {
                TryPlace(hitAddress, gesture);
                return;
            }
            // The hit normal is rounded into an integer offset to the neighbour. For example, a
            // normal of (0,0.98,0.1) becomes (0,1,0), which is the voxel above.
            Vector3 normal = hit.normal;
            if (!_environment.GetVoxelIndex(chunk, voxelIndex,
                    Mathf.RoundToInt(normal.x),
                    Mathf.RoundToInt(normal.y),
                    Mathf.RoundToInt(normal.z),
                    out VoxelChunk neighbour, out int neighbourIndex))
            {
                _statusMessage = "Không tìm thấy voxel kề để đặt.";
                return;
            }
            // Placement is refused with a warning when the player's bounds intersect the target
            // voxel's position.
            if (TryGetPlacementPlayerBounds(out Bounds bounds)
                && IxdeZaVoxelPlacementGhost.IntersectsPlayerBounds(
                    bounds, (Vector3)_environment.GetVoxelPosition(neighbour, neighbourIndex)))
            {
                _statusMessage = "Không thể đặt: Đang vướng nhân vật.";
                _playerNotification = IxdeZaUiMessage.None;
                _playerUi?.ShowInteractionFeedback(
                    BuiltInLocalizationKeys.SubmissionRejected,
                    IxdeZaUiMessageSeverity.Warning);
                return;
            }
            if (TryGetAddress(neighbour, neighbourIndex, out VoxelAddress address))
                TryPlace(address, gesture);
        }

        private IEnumerator DeferAttachmentAwareBreak(
            VoxelAddress address, int clickFrame, bool harvest)
        {
            // Waits one frame so that any attachment input from the same click has been recorded
            // first.
            yield return null;
            // If VoxelPlay selected the attachment renderer/collider, the
            // attachment integration owns this left click as a removal request.
            if (_networkAttachmentInputFrame == clickFrame) yield break;
            // Only harvest plays an animation in this deferred path.
            if (harvest)
                _playerUi?.GetComponent<IxdeZaHeldItemPresentation>()?
                    .PlayToolUseAttempt();
            // Unlike the chunk overload, this address overload skips the fluid check.
            TryBreak(address);
        }

        public bool TryBreak(VoxelChunk chunk, int voxelIndex)
        {
            // Fluid voxels are rejected locally with a status message before an address is
            // resolved.
            if (IxdeZaOfflineCompositionRoot.IsFluidVoxel(chunk, voxelIndex))
            {
                _statusMessage = "Không thể đào nước.";
                return false;
            }
            return TryGetAddress(chunk, voxelIndex, out VoxelAddress address) && TryBreak(address);
        }

        /// <summary>
        /// Lets non-voxel aim raycasts reuse the selected-item policy. Current
        /// content only promotes a melee item to a network melee primitive;
        /// generic "use" presentation must not speculate here.
        /// </summary>
        public IxdeZaItemUseInput.EntityUseStatus TryUseSelectedNetworkMelee(
            EntityId target)
        {
            // Unsupported covers an invalid target, missing replicators, an empty hand or a
            // non-melee item. Rejected covers a missing inventory, a missing target snapshot, an
            // exhausted sequence or a failed submit.
            if (!CanSubmit() || !target.IsValid
                || _meleeReplication == null || _abilityReplication == null)
                return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
            InventorySnapshot inventory = ClientInventory;
            if (inventory is null)
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            ItemStack selectedItem = inventory.GetSlot(
                inventory.SelectedHotbarSlot);
            if (selectedItem.IsEmpty)
                return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
            if (BuiltInNativeItemDefinitions.GetPrimaryUse(
                    _content.GetDeclaration(selectedItem.Item).Key)
                != BuiltInNativeItemDefinitions.PrimaryUse.Melee)
                return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
            IxdeZaAbilityTargetSnapshotWire snapshot = default;
            // The target's replicated snapshot must be present, because its revision goes into the
            // command.
            if (!_abilityReplication.TryGetClientTarget(
                    target.Value, out snapshot))
            {
                _statusMessage =
                    "Đang chờ trạng thái mục tiêu cận chiến từ server.";
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }
            ulong observedSequence =
                _abilityReplication.EstimateServerTick(
                    AbilityTicksPerSecond);
            // Stopping at ulong.MaxValue - 1 keeps observedSequence + 2 from wrapping. The highest
            // accepted observed value, MaxValue - 2, gives exactly MaxValue.
            if (observedSequence >= ulong.MaxValue - 1UL)
            {
                _statusMessage = "Sequence cận chiến đã cạn.";
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }
            // The ability replicator owns unsequenced state deltas; the combat
            // queue owns submissions. Keep melee strictly newer than both the
            // observed server tick and its own previous submission.
            if (_nextNetworkMeleeSequence <= observedSequence)
                _nextNetworkMeleeSequence = observedSequence + 2UL;
            if (_nextNetworkMeleeSequence == 0UL)
            {
                _statusMessage = "Sequence cận chiến đã cạn.";
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }
            // The sequence is used up before submitting, so a submit that throws still advances
            // it. For example, with observed tick 100 and a stored next value of 50, the next
            // value jumps to 102, 102 is sent and 103 is stored.
            ulong sequence = _nextNetworkMeleeSequence++;
            try
            {
                _meleeReplication.Submit(new MeleeItemCommand(
                    target, snapshot.Revision, inventory.Revision,
                    inventory.SelectedHotbarSlot, sequence));
                _statusMessage = "Đã gửi đòn cận chiến tới server.";
                return IxdeZaItemUseInput.EntityUseStatus.Accepted;
            }
            catch (Exception exception)
            {
                _statusMessage = "Không thể gửi đòn cận chiến: " + exception.Message;
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }
        }

        public bool TryBreak(VoxelAddress address)
        {
            InventorySnapshot inventory = ClientInventory;
            if (!CanSubmit() || inventory is null) return false;
            // The audio cue is captured before submitting, from the voxel state as it is now. The
            // false flag marks a break, and the placement path passes true.
            IxdeZaBlockAudio.Cue cue = _blockAudio.Capture(
                _backend, address, inventory, _itemBlockCatalog, false);
            // The command carries the chunk revision, inventory revision and selected slot. The
            // returned request id links the audio cue and mining feedback to its outcome.
            ulong requestId = _inventoryReplication.Submit(new BreakVoxelToDropCommand(
                address, GetChunkRevision(address), inventory.Revision, inventory.SelectedHotbarSlot));
            _blockAudio.Track(requestId, cue);
            IxdeZaMiningFeedback.For(gameObject).Track(requestId, address);
            _statusMessage = "Đã gửi yêu cầu đào voxel.";
            return true;
        }

        public bool TryPickup(EntityId dropEntity)
        {
            InventorySnapshot inventory = ClientInventory;
            // A pickup needs a drop known locally, whose revision is sent with the inventory
            // revision.
            if (!CanSubmit() || inventory is null || !_drops.TryGet(dropEntity, out DroppedItemSnapshot drop))
                return false;
            _inventoryReplication.Submit(new PickupDropCommand(dropEntity, drop.Revision, inventory.Revision));
            _statusMessage = "Đã gửi yêu cầu nhặt drop.";
            return true;
        }

        public bool TryPlace(VoxelChunk chunk, int voxelIndex)
        {
            return TryGetAddress(chunk, voxelIndex, out VoxelAddress address) && TryPlace(address);
        }

        public bool TryPlace(VoxelAddress address)
        {
            // Uses the default gesture, so no face or slab merge information is involved.
            return TryPlace(address, VoxelPlacementGesture.Default);
        }

        private bool TryPlace(VoxelAddress address, VoxelPlacementGesture gesture)
        {
            InventorySnapshot inventory = ClientInventory;
            if (!CanSubmit() || inventory is null) return false;
            IxdeZaBlockAudio.Cue cue = _blockAudio.Capture(
                _backend, address, inventory, _itemBlockCatalog, true);
            // Unlike breaking, placement sends no hotbar slot and tracks only audio, not mining
            // feedback.
            ulong requestId = _inventoryReplication.Submit(new PlaceSelectedVoxelCommand(
                address, GetChunkRevision(address), inventory.Revision, gesture));
            _blockAudio.Track(requestId, cue);
            _statusMessage = "Đã gửi yêu cầu đặt voxel.";
            return true;
        }

        /// <summary>
        /// True only when the selected item binds to a slab voxel and the hit voxel is its lower
        /// slab clicked on the Above face, or its upper slab clicked on the Below face. For
        /// example, a lower slab clicked from above merges, while the same slab clicked from below
        /// does not.
        /// </summary>
        private bool ShouldMergeSelectedSlab(
            InventorySnapshot inventory,
            VoxelAddress hitAddress,
            VoxelPlacementGesture gesture)
        {
            if (inventory is null || _shapePlacementCatalog is null || _itemBlockCatalog is null)
                return false;
            ItemStack selected = inventory.GetSlot(inventory.SelectedHotbarSlot);
            // The binding is initialized because it is passed by ref, which requires a definitely
            // assigned value.
            ItemBlockBinding binding = default;
            VoxelShapePlacementDefinition placement = default;
            VoxelValue hitValue = default;
            return !selected.IsEmpty
                && _itemBlockCatalog.TryGetByItem(selected.Item, ref binding)
                && _shapePlacementCatalog.TryGetPlacement(binding.Voxel, out placement)
                && placement.Kind == VoxelShapePlacementKind.Slab
                && _backend.TryRead(hitAddress, out hitValue)
                && (hitValue.Content == placement.Family.LowerSlab
                        && gesture.HitFace == VoxelHitFace.Above
                    || hitValue.Content == placement.Family.UpperSlab
                        && gesture.HitFace == VoxelHitFace.Below);
        }

        public bool TrySelectHotbar(int slot)
        {
            InventorySnapshot inventory = ClientInventory;
            // Slots outside 0 up to HotbarSlotCount - 1 fail. Reselecting the current slot
            // succeeds without submitting.
            if (!CanSubmit() || inventory is null
                || slot < 0 || slot >= inventory.HotbarSlotCount) return false;
            if (inventory.SelectedHotbarSlot == slot) return true;
            _inventoryReplication.Submit(new SelectHotbarSlotCommand(slot, inventory.Revision));
            _statusMessage = "Đã gửi yêu cầu chọn hotbar " + (slot + 1) + ".";
            return true;
        }

        public bool TryGetAddress(VoxelChunk chunk, int voxelIndex, out VoxelAddress address)
        {
            address = default;
            // An address needs the root to be ready and a populated chunk whose voxel array
            // contains the index.
            if (!IsReady || chunk is null || !chunk.isPopulated
                || chunk.voxels is null || voxelIndex < 0 || voxelIndex >= chunk.voxels.Length)
                return false;
            // Each chunk coordinate is the floor of position divided by 16, so negatives round
            // down. For example, x = -8 gives -1 and x = 40 gives 2. The voxel index is kept as
            // given.
            ChunkCoord coord = new ChunkCoord(
                (int)Math.Floor(chunk.position.x / 16d),
                (int)Math.Floor(chunk.position.y / 16d),
                (int)Math.Floor(chunk.position.z / 16d));
            address = new VoxelAddress(coord, voxelIndex);
            return true;
        }

        public bool TryFindSampleVoxel(out VoxelChunk sourceChunk, out int sourceVoxelIndex)
        {
            sourceChunk = null;
            sourceVoxelIndex = -1;
            // Searches 175 chunks, 5 by 5 wide and 7 tall from 4 below to 2 above, around the
            // distance anchor or the origin. It scans y outermost, then z, then x, and returns the
            // first voxel of the sample type.
            if (!IsReady || _environment == null || _sampleVoxelDefinition == null) return false;
            Vector3d anchor = _environment.distanceAnchor != null
                ? new Vector3d(_environment.distanceAnchor.position)
                : Vector3d.zero;
            for (int dy = -4; dy <= 2; dy++)
            for (int dz = -2; dz <= 2; dz++)
            for (int dx = -2; dx <= 2; dx++)
            {
                Vector3d position = new Vector3d(
                    anchor.x + dx * 16,
                    anchor.y + dy * 16,
                    anchor.z + dz * 16);
                VoxelChunk chunk = _environment.GetChunk(position);
                if (chunk == null || !chunk.isPopulated || chunk.voxels == null) continue;
                for (int voxelIndex = 0; voxelIndex < chunk.voxels.Length; voxelIndex++)
                {
                    Voxel voxel = chunk.voxels[voxelIndex];
                    if (!voxel.hasContent || voxel.typeIndex != _sampleVoxelDefinition.index) continue;
                    sourceChunk = chunk;
                    sourceVoxelIndex = voxelIndex;
                    return true;
                }
            }
            return false;
        }

        public VoxelChunk GetChunk(VoxelAddress address)
        {
            if (_environment == null) return null;
            // Scales the chunk coordinate by 16 to get a world position for the chunk lookup.
            Vector3d position = new Vector3d(address.Chunk.X * 16,
                address.Chunk.Y * 16, address.Chunk.Z * 16);
            return _environment.GetChunk(position);
        }

        public bool TryReadVoxel(VoxelAddress address, out VoxelValue value)
        {
            // Without a backend this reports false and leaves the value Empty.
            value = VoxelValue.Empty;
            return _backend != null && _backend.TryRead(address, out value);
        }

        public uint GetChunkRevision(VoxelAddress address)
        {
            // Reports revision 0 when no revision tracker exists.
            return _chunkRevisions is null ? 0U : _chunkRevisions.GetRevision(address.Chunk);
        }

        public bool TryGetFirstDrop(out DroppedItemSnapshot drop)
        {
            drop = null;
            if (_drops is null) return false;
            // The first item of a fresh snapshot is returned. An empty set returns false with a
            // null drop.
            DroppedItemSetSnapshot snapshot = _drops.CaptureSnapshot();
            if (snapshot.Items.Count == 0) return false;
            drop = snapshot.Items[0];
            return true;
        }

        public ushort GetClientItemQuantity()
        {
            InventorySnapshot inventory = ClientInventory;
            if (inventory is null) return 0;
            ushort total = 0;
            for (int slot = 0; slot < inventory.SlotCount; slot++)
            {
                ItemStack stack = inventory.GetSlot(slot);
                // The quantities of the sample item across all slots are summed in checked
                // arithmetic. A total over 65535, such as 65000 plus 600, throws
                // OverflowException.
                if (stack.Item == _sampleItemContent) total = checked((ushort)(total + stack.Quantity));
            }
            return total;
        }

        private bool CanSubmit()
        {
            // Submitting requires a started, non-server client with a nonzero actor id.
            return IsReady && !IsServer && _networkManager != null
                   && _networkManager.IsClientStarted && ClientActorId != 0;
        }
    }
}
