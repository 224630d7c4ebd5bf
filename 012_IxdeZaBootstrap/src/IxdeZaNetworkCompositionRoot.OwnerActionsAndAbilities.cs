/*
 * Turns local keyboard input into owner-action and ability requests on the client, and executes
 * those requests on the server with the guild, ability, creature and drop authorities. On the
 * client, HandleHotbarInput reads the binding profile and calls TrySubmitOwnerAction. That method
 * stamps the last-seen inventory and progression revisions into a request sent through creature
 * replication. On the server, ExecuteOwnerAction passes those revisions to guild gameplay and
 * returns the status, snapshots and mana. UpdateAbilityTarget stores the aimed-at player in
 * _abilityTargetPlayer, which the targeting and label methods read, and completion handlers turn
 * server results into _statusMessage text.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.UI.FormulaEditor;
using UnityEngine;
using UnityEngine.InputSystem;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour, IDroppedItemView, IHotbarView
    {
        private void HandleHotbarInput()
        {
            // Returning before the keyboard is read means no slot, quit or action key works while
            // the player UI suppresses gameplay input.
            if (_playerUi != null && _playerUi.GameplayInputSuppressed)
                return;
            var keyboard = Keyboard.current;
            if (keyboard == null)
                return;
            // With no player UI the default profile is used, so keys still work before the UI
            // exists.
            var bindings = _playerUi?.InputBindings ?? IxdeZaGameplayInputBindingProfile.Default;
            // Slot selection is checked first and returns, so in a frame where a slot key is
            // pressed no other action from this method runs.
            if (bindings.TryGetPressedHotbarSlot(keyboard, availableSlots: 9, out var pressedSlot))
            {
                TrySelectHotbar(pressedSlot);
                return;
            }

            // Leaving is checked before the replication null check, so the client can quit before
            // creature replication is available.
            if (bindings.WasPressed(IxdeZaGameplayInputAction.LeaveSession, keyboard))
            {
                _statusMessage = "Đang thoát client; phiên server sẽ giữ trạng thái reconnect hợp lệ.";
                Application.Quit();
                return;
            }
            // Every branch below ends in TrySubmitOwnerAction, which dereferences
            // _creatureReplication, so they are all skipped while it is absent.
            if (_creatureReplication == null)
            {
                return;
            }
            // The else-if chain sends at most one owner action per frame, in this priority order.
            if (bindings.WasPressed(IxdeZaGameplayInputAction.CraftGuildWard, keyboard))
            {
                TrySubmitOwnerAction(IxdeZaOwnerActionKind.CraftGuildWard);
            }
            else if (bindings.WasPressed(IxdeZaGameplayInputAction.TurnInGuildCommission, keyboard))
            {
                TrySubmitGuildCommissionAtGuild();
            }
            else if (keyboard.mKey.wasPressedThisFrame)
            {
                TrySubmitOwnerAction(IxdeZaOwnerActionKind.Meditate);
            }
            else if (bindings.WasPressed(IxdeZaGameplayInputAction.MakeForestSpriteFriend, keyboard))
            {
                // With no scene or no current target a default id is passed, and
                // TrySubmitOwnerAction refuses the bond when that id is not valid.
                var targetId = _creatureScene != null && _creatureScene.CurrentTarget != null
                    ? _creatureScene.CurrentTarget.EntityId
                    : default;
                TrySubmitOwnerAction(IxdeZaOwnerActionKind.FormForestSpriteBond, targetId);
            }
        }
        /// <summary>
        /// Returns true when the request was sent, not when the server applied it; the server
        /// outcome arrives later in HandleClientOwnerActionCompleted.
        /// </summary>
        private bool TrySubmitOwnerAction(
            IxdeZaOwnerActionKind kind,
            EntityId targetId = default)
        {
            var inventory = ClientInventory;
            var progression = ClientProgression;
            // The request must carry both revisions, so nothing is sent until both snapshots have
            // arrived from the server.
            if (inventory == null || progression == null)
            {
                _statusMessage = "Đang chờ trạng thái nhân vật từ server.";
                return false;
            }
            // Only the bond action checks its target; the other kinds are sent with whatever
            // targetId they were given, default in HandleHotbarInput.
            if (kind == IxdeZaOwnerActionKind.FormForestSpriteBond && !targetId.IsValid)
            {
                _statusMessage = "Hãy hướng tâm ngắm vào Forest Sprite đã trấn an để kết bạn.";
                return false;
            }
            _creatureReplication.SubmitOwnerAction(new IxdeZaOwnerActionRequest(
                kind,
                inventory.Revision,
                progression.Revision,
                targetId));
            // This message only reports the send and is replaced when the server's result is
            // handled.
            _statusMessage = "Đã gửi yêu cầu " + kind + " tới server.";
            return true;
        }
        /// <summary>
        /// When the objective is not at the turn-in step the request is sent regardless of
        /// distance. Only a ready commission requires being near the board, and otherwise it shows
        /// a warning notification and sends nothing.
        /// </summary>
        private bool TrySubmitGuildCommissionAtGuild()
        {
            if (!IsGuildCommissionReadyToTurnIn())
                return TrySubmitOwnerAction(IxdeZaOwnerActionKind.TurnInGuildCommission);
            if (IsNearGuildCommissionBoard)
                return TrySubmitOwnerAction(IxdeZaOwnerActionKind.TurnInGuildCommission);
            _statusMessage = "Hãy đến Bàn ủy thác trong Hội để nộp nhiệm vụ.";
            _playerNotification = new IxdeZaUiMessage(
                BuiltInLocalizationKeys.GuildTurnInTooFar,
                IxdeZaUiMessageSeverity.Warning);
            return false;
        }

        private bool IsGuildCommissionReadyToTurnIn()
        {
            // Readiness is taken from the current objective step key in the UI snapshot, and is
            // false with no active pack.
            return _activePack != null
                && CapturePlayerUiSnapshot().ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionTurnIn;
        }

        private bool TrySubmitTargetAction(ContentKey actionKey)
        {
            var target = _creatureScene != null ? _creatureScene.CurrentTarget : null;
            // False when there is no scene or no current target; otherwise the scene's own submit
            // result.
            return target != null && _creatureScene.TrySubmit(target.EntityId, actionKey);
        }

        /// <summary>
        /// Ability requests are held back until replication holds this client's actor state. The
        /// target revision is forwarded unchanged, 0 when the caller supplies none.
        /// </summary>
        private bool SubmitAbility(
            ContentKey abilityKey,
            AbilityTarget target,
            uint expectedTargetRevision = 0)
        {
            if (_abilityReplication == null || !_abilityReplication.HasClientActorState)
            {
                _statusMessage = "Đang chờ trạng thái ability từ server.";
                return false;
            }
            _abilityReplication.Submit(_content.Resolve(abilityKey), target, expectedTargetRevision);
            _statusMessage = "Đã gửi ability " + abilityKey + " tới server.";
            return true;
        }

        /// <summary>
        /// Outputs are reset first so a false return leaves a default id and revision 0. It fails
        /// with no aimed player, an actor id of 0, self-targeting, or no replicated snapshot yet;
        /// the revision comes from the snapshot, not the scene object.
        /// </summary>
        private bool TryGetSelectedAbilityTarget(out EntityId target, out uint revision)
        {
            target = default;
            revision = 0;
            IxdeZaAbilityTargetSnapshotWire snapshot = default;
            if (_abilityTargetPlayer == null
                || _abilityReplication == null
                || _abilityTargetPlayer.ActorId == 0
                || _abilityTargetPlayer.ActorId == ClientActorId
                || !_abilityReplication.TryGetClientTarget(_abilityTargetPlayer.ActorId, out snapshot))
            {
                return false;
            }
            target = new EntityId(snapshot.ActorId);
            revision = snapshot.Revision;
            return true;
        }

        private void UpdateAbilityTarget()
        {
            // Unscaled time keeps the scan running when the time scale is changed.
            var now = Time.unscaledTimeAsDouble;
            if (now < _nextAbilityTargetScanAt)
            {
                return;
            }
            // Throttles scans to about ten per second, since each scan enumerates every active
            // authoritative player in the scene.
            _nextAbilityTargetScanAt = now + 0.1;
            // Uses the environment's camera when set, otherwise Camera.main.
            var camera = _environment != null && _environment.cameraMain != null
                ? _environment.cameraMain
                : Camera.main;
            if (camera == null)
            {
                // Clears any previous target so a stale player is not kept without a camera.
                _abilityTargetPlayer = null;
                return;
            }

            IxdeZaAuthoritativePlayer best = null;
            var bestCenterDistance = float.MaxValue;
            var players = UnityEngine.Object.FindObjectsByType<IxdeZaAuthoritativePlayer>(FindObjectsInactive.Exclude);
            for (var index = 0; index < players.Length; index++)
            {
                var candidate = players[index];
                if (candidate == null || !candidate.IsSpawned || candidate.ActorId == 0 || candidate.ActorId == ClientActorId)
                {
                    continue;
                }
                // Projects a point 0.9 units above the player's transform rather than the feet.
                var point = candidate.transform.position + Vector3.up * 0.9f;
                var viewport = camera.WorldToViewportPoint(point);
                // Viewport z is depth along the camera's forward axis, so players behind the
                // camera or more than 12.5 units deep are skipped.
                if (viewport.z <= 0f || viewport.z > 12.5f)
                {
                    continue;
                }
                var dx = viewport.x - 0.5f;
                var dy = viewport.y - 0.5f;
                // Squared distance from screen center; the 0.0225 limit is a radius of 0.15
                // viewport units. Example: (0.6, 0.55) gives 0.01 + 0.0025 = 0.0125 and qualifies,
                // while (0.7, 0.5) gives 0.04 and is skipped. The >= test keeps the earlier
                // candidate on a tie.
                var centerDistance = dx * dx + dy * dy;
                if (centerDistance > 0.0225f || centerDistance >= bestCenterDistance)
                {
                    continue;
                }
                best = candidate;
                bestCenterDistance = centerDistance;
            }
            // Becomes null when no candidate qualifies, so looking away clears the target.
            _abilityTargetPlayer = best;
        }

        /// <summary>
        /// Once replicated it shows the snapshot's actor id and revision; before that it shows the
        /// scene player's id marked as still syncing.
        /// </summary>
        private string BuildAbilityTargetLabel()
        {
            if (_abilityTargetPlayer == null || _abilityTargetPlayer.ActorId == 0)
            {
                return "Mục tiêu phép: — (ngắm vào người chơi khác)";
            }
            IxdeZaAbilityTargetSnapshotWire snapshot = default;
            var known = _abilityReplication != null
                && _abilityReplication.TryGetClientTarget(_abilityTargetPlayer.ActorId, out snapshot);
            return "Mục tiêu phép: đồng minh " + (known ? snapshot.ActorId : _abilityTargetPlayer.ActorId) +
                (known ? " | Rev " + snapshot.Revision : " | đang đồng bộ");
        }

        /// <summary>
        /// Server side: runs the request for the given actor and returns the status as a byte, the
        /// resulting snapshots, and the actor's current mana stat read from the creature authority.
        /// </summary>
        private IxdeZaOwnerActionExecutionResult ExecuteOwnerAction(
            EntityId actorId,
            IxdeZaOwnerActionRequest request)
        {
            if (_guildGameplay == null)
            {
                throw new InvalidOperationException("Isekai guild gameplay is unavailable.");
            }
            // Makes sure the quest handoff has this actor before any guild action reads its
            // progression.
            _guildQuestHandoff.EnsureActor(actorId);

            IsekaiGuildActionResult result;
            switch (request.Kind)
            {
                case IxdeZaOwnerActionKind.CraftGuildWard:
                    result = _guildGameplay.CraftGuildWard(
                        actorId,
                        request.ExpectedInventoryRevision);
                    break;
                case IxdeZaOwnerActionKind.TurnInGuildCommission:
                    result = _guildGameplay.TurnInGuildCommission(
                        actorId,
                        request.ExpectedInventoryRevision,
                        request.ExpectedProgressionRevision);
                    // Unlocks and ability resync happen only for an applied turn-in.
                    if (result.Status == IsekaiGuildActionStatus.Applied)
                    {
                        var unlockedProgression = ApplyM8TurnInUnlocks(
                            actorId,
                            result.Progression);
                        // The result is rebuilt so the progression sent back includes the granted
                        // unlocks.
                        result = new IsekaiGuildActionResult(
                            result.Status,
                            result.Inventory,
                            unlockedProgression,
                            result.ResourceResult);

                        // Resyncs the actor's abilities after the unlocks, passing a default
                        // position and ignoring the success flag, unlike EnsureNetworkIsekaiActor,
                        // which throws on failure.
                        _isekaiAbilities.SynchronizeActor(
                            actorId,
                            default(AbilityVector),
                            out _);
                    }
                    break;
                case IxdeZaOwnerActionKind.FormForestSpriteBond:
                    result = _guildGameplay.FormForestSpriteBond(
                        actorId,
                        request.ExpectedProgressionRevision,
                        request.TargetId);
                    break;
                case IxdeZaOwnerActionKind.Meditate:
                    result = _guildGameplay.Meditate(
                        actorId,
                        request.ExpectedProgressionRevision);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(request));
            }

            // The status travels as a byte; HandleClientOwnerActionCompleted casts it back to the
            // guild status enum.
            return new IxdeZaOwnerActionExecutionResult(
                (byte)result.Status,
                result.Inventory,
                result.Progression,
                _creatureAuthority.GetActorStat(actorId, BuiltInWorldPackIds.Mana));
        }

        /// <summary>
        /// Grants the guild lesson knowledge and then the title, each against the revision of the
        /// snapshot before it. If the lesson grant yields no snapshot the title is not tried and
        /// the input is returned; if only the title fails, the lesson snapshot is returned.
        /// </summary>
        private ProgressionSnapshot ApplyM8TurnInUnlocks(
            EntityId actorId,
            ProgressionSnapshot progression)
        {
            if (_permanentUnlockAuthority == null
                || progression == null
                || _content == null)
            {
                return progression;
            }

            var unlock = _content.Resolve(BuiltInWorldPackIds.KnowledgeGuildLesson);
            var result = _permanentUnlockAuthority.TryGrant(
                actorId,
                unlock,
                progression.Revision);
            if (result.Snapshot == null)
            {
                return progression;
            }
            var title = _content.Resolve(BuiltInWorldPackIds.TitleMoonfallHelper);
            var titleResult = _permanentUnlockAuthority.TryGrant(
                actorId,
                title,
                result.Snapshot.Revision);
            return titleResult.Snapshot ?? result.Snapshot;
        }

        /// <summary>
        /// Safe to call repeatedly: the loadout and equipment are created only when missing, and
        /// starter gear is equipped only for a newly created equipment record, so existing gear is
        /// left as is. The friendly-player registration and the ability sync run on every call, and
        /// a failed sync throws.
        /// </summary>
        private ProgressionSnapshot EnsureNetworkIsekaiActor(EntityId actorId)
        {
            var progression = _guildQuestHandoff.EnsureActor(actorId);
            if (_formulaLoadoutStore != null
                && !_formulaLoadoutStore.TryGet(actorId, out _))
            {
                _formulaLoadoutStore.Create(actorId);
            }
            if (_equipmentStore != null
                && !_equipmentStore.TryGet(actorId, out _))
            {
                _equipmentStore.Create(actorId);
                IsekaiStarterEquipment.EnsureEquipped(
                    _activePack,
                    _equipmentStore,
                    actorId);
            }
            _abilityWorldQuery.RegisterFriendlyPlayer(actorId);

            if (!_isekaiAbilities.SynchronizeActor(
                actorId,
                _networkSpawnPosition,
                out _))
            {
                throw new InvalidOperationException(
                    "Could not synchronize the network Isekai ability actor.");
            }
            return progression;
        }

        /// <summary>
        /// Ensures the actor first, then requires its equipment, whose derived budget limits the
        /// formulas that can be compiled.
        /// </summary>
        private FormulaCompileContext CreateNetworkFormulaCompileContext(EntityId actorId)
        {
            var progression = EnsureNetworkIsekaiActor(actorId);
            if (_equipmentStore == null
                || !_equipmentStore.TryGet(actorId, out var equipment))
            {
                throw new InvalidOperationException(
                    "Authoritative formula equipment is unavailable.");
            }

            return new FormulaCompileContext(
                _activePack,
                progression,
                equipment.DeriveFormulaBudget(),
                AllowAllFormulaDomainPolicy.Instance);
        }

        /// <summary>
        /// An actor counts as in combat only while it has an active cast; with no ability authority
        /// or unknown actor the result is false.
        /// </summary>
        private bool IsNetworkActorInCombat(EntityId actorId)
        {
            return _abilityAuthority is { } authority
                && authority.TryGetActor(actorId, out var actor)
                && actor.AbilityState.ActiveCast.HasValue;
        }

        /// <summary>
        /// Preparation at the board requires a valid actor, a placed board and a found player
        /// within 4.5 units horizontally.
        /// </summary>
        private FormulaPreparationContext ResolveNetworkFormulaPreparationContext(EntityId actorId)
        {
            if (!actorId.IsValid || !_hasGuildCommissionBoard)
            {
                return FormulaPreparationContext.None;
            }

            var player = FindAuthoritativePlayer(actorId.Value);
            if (player == null)
            {
                return FormulaPreparationContext.None;
            }

            var offset = _guildCommissionBoardPosition - player.transform.position;
            // Height is ignored. Example: board at (0,0,0), player at (3,5,3) gives a squared
            // distance of 18, which is within 20.25; a player at (4,0,3) gives 25 and gets None.
            offset.y = 0f;
            const float boardPreparationRadius = 4.5f;
            return offset.sqrMagnitude <= boardPreparationRadius * boardPreparationRadius
                ? FormulaPreparationContext.GuildCommissionBoard
                : FormulaPreparationContext.None;
        }

        /// <summary>
        /// Accepts a blueprint only if its owner is valid, it names a template from the active
        /// pack's catalog, the owner has a progression snapshot, and every cell's piece is among
        /// the pieces projected from that owner's learned knowledge. The template list is rebuilt
        /// on each call.
        /// </summary>
        private bool ValidateNetworkFormulaBlueprint(AbilityFormulaBlueprint blueprint)
        {
            if (blueprint == null
                || !blueprint.Owner.IsValid
                || !blueprint.SourceTemplateKey.HasValue
                || _activePack == null)
            {
                return false;
            }

            var templates = IsekaiFormulaCatalog.CreateTemplates(_activePack);
            if (!ContainsFormulaTemplate(templates, blueprint.SourceTemplateKey.Value))
            {
                return false;
            }
            if (_progressions == null
                || !_progressions.TryGetSnapshot(blueprint.Owner, out var progression))
            {
                return false;
            }
            var learnedKeys = new HashSet<ContentKey>();
            var knowledge = progression.Knowledge;
            for (var index = 0; index < knowledge.Count; index++)
            {
                // Knowledge entries are turned into content keys through their declarations
                // because the palette projection takes keys.
                learnedKeys.Add(_content.GetDeclaration(knowledge[index]).Key);
            }
            var learnedPieces = CollectLearnedFormulaPieces(
                AbilityFormulaPiecePalette.Project(_activePack, learnedKeys));
            // A blueprint with no cells passes this loop and is accepted.
            for (var index = 0; index < blueprint.Cells.Count; index++)
            {
                if (!learnedPieces.Contains(blueprint.Cells[index].Piece))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For Isekai the full actor setup runs; for Base the actor is registered at the spawn
        /// position only if missing; other packs add nothing. Any pack then throws if the authority
        /// still has no actor.
        /// </summary>
        private AbilityActorRuntimeSnapshot EnsureNetworkAbilityActor(EntityId actorId)
        {
            if (_options.Pack == IxdeZaBuiltInPack.Isekai)
            {
                EnsureNetworkIsekaiActor(actorId);
            }
            else if (_options.Pack == IxdeZaBuiltInPack.Base &&
                !_abilityAuthority.TryGetActor(actorId, out _))
            {
                _abilityAuthority.RegisterActor(actorId, _networkSpawnPosition);
            }

            if (!_abilityAuthority.TryGetActor(actorId, out var actor))
            {
                throw new InvalidOperationException(
                    "Authoritative combat actor is unavailable.");
            }
            return actor;
        }

        private void PrepareNetworkMeleeActor(EntityId actorId)
        {
            EnsureNetworkAbilityActor(actorId);
            // Creature collisions are synced after the actor exists and before the inventory is
            // checked.
            SynchronizeNetworkCreatureCollisions();
            if (_serverInventoryAuthority == null)
            {
                throw new InvalidOperationException("Authoritative inventory is unavailable.");
            }
            _serverInventoryAuthority.EnsureActorInventory(actorId.Value);
        }

        /// <summary>
        /// Prefers a server agent's body collider; otherwise takes the first collider found under
        /// the player object, or null if neither exists.
        /// </summary>
        private Collider ResolveNetworkMeleeSourceCollider(EntityId actorId)
        {
            if (_serverAgents != null && _serverAgents.TryGetValue(
                actorId,
                out var agentSession) && agentSession != null)
            {
                return agentSession.BodyCollider;
            }
            var player = FindAuthoritativePlayer(actorId.Value);
            return player == null
                ? null
                : player.GetComponentInChildren<Collider>();
        }

        private void HandleServerMeleeCompleted(
            EntityId actor,
            MeleeCommandDecision decision)
        {
            // Only accepted hits go further, and only a lethal hit with a known target defeats it,
            // crediting the attacking actor at the target's position.
            if (decision?.Melee == null
                || decision.Melee.Status != MeleeItemStatus.Accepted)
            {
                return;
            }
            if (decision.Melee.IsLethal
                && decision.Melee.Target != null)
            {
                HandleCreatureDefeated(
                    decision.Melee.Target.AbilityState.Actor,
                    actor,
                    decision.Melee.Target.Position);
            }
        }

        /// <summary>
        /// TryDefeat commits the defeat; if it fails nothing else runs and false is returned. After
        /// that the view is updated, drops are spawned at the voxel cell holding the position and
        /// each spawn is broadcast, then the creature state is broadcast and the killer is
        /// credited.
        /// </summary>
        public bool HandleCreatureDefeated(
            EntityId creatureId,
            EntityId killerId,
            AbilityVector position)
        {
            CreatureInteractionSnapshot creature = default;
            if (_creatureAuthority == null
                || !_creatureAuthority.TryDefeat(creatureId, out creature))
            {
                return false;
            }
            IsekaiCreatureActorView creatureView;
            if (_creatureScene != null
                && _creatureScene.TryGetActor(creatureId, out creatureView))
            {
                creatureView.ApplySnapshot(creature);
            }

            // Ability positions are doubles and are narrowed to floats for the voxel lookup.
            var sourcePosition = new Vector3(
                (float)position.X,
                (float)position.Y,
                (float)position.Z);
            // The cell stays default when there is no environment or the lookup fails; the lookup
            // may create the chunk.
            var sourceCell = default(VoxelAddress);
            if (_environment != null
                && _environment.GetVoxelIndex(
                    (Vector3d)sourcePosition,
                    out var sourceChunk,
                    out var sourceVoxelIndex,
                    createChunkIfNotExists: true)
                && sourceChunk != null)
            {
                // The chunk's world position is rounded to integers to form the chunk coordinate.
                sourceCell = new VoxelAddress(
                    new ChunkCoord(
                        Mathf.RoundToInt((float)sourceChunk.position.x),
                        Mathf.RoundToInt((float)sourceChunk.position.y),
                        Mathf.RoundToInt((float)sourceChunk.position.z)),
                    sourceVoxelIndex);
            }
            // Each drop pairs a content key with a count, which is cast to ushort for the stack.
            var drops = BuiltInCreatureDrops.ResolveDrops(
                creature.CreatureKey,
                random: null);
            for (var index = 0; index < drops.Count; index++)
            {
                ContentHandle dropHandle = default;
                // Drops whose key does not resolve to a handle are skipped, not treated as an
                // error.
                if (_content == null
                    || !_content.TryResolve(drops[index].Item1, ref dropHandle))
                {
                    continue;
                }
                var dropId = _entityIds != null ? _entityIds.Allocate() : default;
                // A drop is skipped when no valid id is obtained.
                if (!dropId.IsValid)
                {
                    continue;
                }
                // The revision is read before the spawn so the delta carries both the old and the
                // new revision.
                var revision = (ulong)(_drops != null ? _drops.Revision : 0);
                if (_drops != null)
                {
                    _drops.Spawn(
                        dropId,
                        new ItemStack(dropHandle, (ushort)drops[index].Item2),
                        sourceCell);
                }
                if (_inventoryReplication != null
                    && _drops != null
                    && _drops.TryGet(dropId, out var spawned))
                {
                    // The broadcast uses the stored item read back after the spawn, not the stack
                    // built here.
                    _inventoryReplication.BroadcastServerDropDelta(new DroppedItemDelta(
                        revision,
                        _drops.Revision,
                        DroppedItemDeltaKind.Spawned,
                        spawned));
                }
            }

            // Broadcast exactly the transition that was just committed.
            if (_creatureReplication != null)
            {
                // Creature state is broadcast after the drops, and only once per defeat.
                _creatureReplication.BroadcastServerCreatureState(creature);
            }
            // Quest credit needs a valid killer; TryDefeatCreature's default killer skips it.
            if (_guildQuestHandoff != null && killerId.IsValid)
            {
                _guildQuestHandoff.ApplyDefeat(killerId, creature);
            }
            return true;
        }

        /// <summary>
        /// Public entry point that looks up the creature's position from its ability actor when
        /// registered, otherwise uses a default vector, and returns false before the authority is
        /// ready.
        /// </summary>
        public bool TryDefeatCreature(
            EntityId creatureId,
            EntityId killerId = default)
        {
            if (!IsReady || !creatureId.IsValid || _abilityAuthority == null)
            {
                return false;
            }
            var position = default(AbilityVector);
            if (_abilityAuthority.TryGetActor(creatureId, out var creatureActor))
            {
                position = creatureActor.Position;
            }
            return HandleCreatureDefeated(creatureId, killerId, position);
        }

        private void HandleClientOwnerActionCompleted(
            ulong requestId,
            IxdeZaOwnerActionExecutionResult result)
        {
            // The inventory snapshot is applied before the message so the UI reflects the server's
            // state.
            if (result.Inventory != null)
            {
                _inventoryReplication.ApplyOwnerActionSnapshot(result.Inventory);
            }
            var status = (IsekaiGuildActionStatus)result.Status;
            _statusMessage = status == IsekaiGuildActionStatus.Applied
                ? $"Yêu cầu công hội đã được server chấp nhận; mana {result.TrackedStatValue}."
                : $"Yêu cầu công hội bị từ chối: {status}.";
        }

        private void HandleClientAbilityCompleted(
            ulong requestId,
            IxdeZaReplicatedAbilityResult result)
        {
            // A rejected transport and an accepted transport without an authority result both
            // report the transport status.
            if (result.TransportStatus != IxdeZaAbilityTransportStatus.Accepted ||
                !result.HasAuthorityResult)
            {
                _statusMessage = "Ability transport bị từ chối: " +
                    result.TransportStatus + ".";
            }
            else
            {
                var status = (AbilityResultStatus)result.Result.Status;
                // The mana shown is the client's tracked stat when the message is built, not a
                // value carried in the result.
                var abilityKey = new ContentHandle(result.Result.AbilityHandle).ToString();
                _statusMessage = status == AbilityResultStatus.Accepted
                    ? "Server chấp nhận ability " + abilityKey +
                      "; mana " + ClientTrackedStat + "."
                    : "Server từ chối ability " + abilityKey + ": " +
                      IxdeZaIsekaiAbilityHud.FormatRejection(status);
            }
        }

        /// <summary>
        /// Checks run in order: transport, presence of an authority result, then melee status. A
        /// non-blank server message is shown in place of the status name.
        /// </summary>
        private void HandleClientMeleeCompleted(
            ulong requestId,
            IxdeZaReplicatedMeleeResult result)
        {
            if (result.TransportStatus != IxdeZaMeleeTransportStatus.Accepted)
            {
                _statusMessage = "Melee transport bị từ chối: " + result.TransportStatus + ".";
                return;
            }
            if (!result.HasAuthorityResult)
            {
                _statusMessage = "Server không trả về kết quả cận chiến hợp lệ.";
                return;
            }
            if (result.MeleeStatus == MeleeItemStatus.Accepted)
            {
                _statusMessage = "Đánh trúng, gây " + result.ActualDamage + " sát thương.";
                return;
            }
            _statusMessage = string.IsNullOrWhiteSpace(result.Message)
                ? "Đòn cận chiến bị từ chối: " + result.MeleeStatus + "."
                : "Đòn cận chiến bị từ chối: " + result.Message;
        }

        /// <summary>
        /// Server side: projectile effects are spawned 1.4 units above their source player,
        /// displacement is applied only for Wind Step, and other effects are ignored here.
        /// </summary>
        private void HandleServerAbilityDecision(AbilityAuthorityDecision decision)
        {
            if (decision == null || _networkManager == null || _content == null)
            {
                return;
            }
            var windStep = _content.Resolve(BuiltInWorldPackIds.WindStepAbility);
            for (var index = 0; index < decision.Effects.Count; index++)
            {
                var effect = decision.Effects[index];
                if (effect.Family == AbilityEffectFamily.Projectile)
                {
                    var source = FindAuthoritativePlayer(effect.SourceActor.Value);
                    if (source == null ||
                        _abilityProjectiles == null ||
                        !_abilityProjectiles.TrySpawn(
                            effect,
                            source.transform.position + Vector3.up * 1.4f))
                    {
                        Debug.LogError(
                            "A committed ability projectile could not enter the server trajectory runtime.",
                            this);
                    }
                    // Projectile effects always continue, so they never reach the displacement
                    // checks even when spawning fails.
                    continue;
                }
                if (effect.Ability != windStep ||
                    effect.Family != AbilityEffectFamily.Displacement)
                {
                    continue;
                }
                if (!effect.AffectedEntity.IsValid)
                {
                    continue;
                }
                var actor = FindAuthoritativePlayer(effect.AffectedEntity.Value);
                if (actor == null)
                {
                    continue;
                }
                // Effects with no resolvable knockback delta are skipped silently.
                if (!IxdeZaAbilityDisplacement.TryResolveKnockback(
                    effect,
                    effect.AffectedEntity,
                    actor.transform.position,
                    out var delta))
                {
                    continue;
                }
                // The relocation is stamped with the current network tick.
                if (!actor.TryApplyServerAbilityPosition(
                    delta,
                    _networkManager.TimeManager.Tick))
                {
                    Debug.LogError(
                        "Wind Step committed but its authoritative player relocation failed.",
                        this);
                }
            }
        }
    }
}
