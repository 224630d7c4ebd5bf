/*
 * Melee combat and design-region extraction for the offline composition root. Creature spawns
 * prepared earlier become entities registered with the ability and creature authorities. The melee
 * runtime is built from the content-resolved native melee items. An attack goes to that item
 * handler, or falls back to a fixed-rule unarmed strike, and both paths first advance the ability
 * authority to the current tick. Design extraction pairs a marker item with a panel and per-frame
 * drag painting. A context token, renewed whenever the world or dimension changes, lets panel
 * actions and drags in progress detect that their world has gone away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Stops at the first candidate whose cell the surface does not report as ready; an empty
        /// list counts as ready.
        /// </summary>
        private static bool AreAllCandidatesReady(IxdeZa.Integrations.VoxelPlay4.VoxelPlay4CreatureSpawnSurface surface, List<(IxdeZa.Packs.BuiltIn.BuiltInCreatureSpawnRow Row, int X, int Y, int Z)> candidates)
        {
            for (var i = 0; i < candidates.Count; i++)
            {
                var item = candidates[i];
                if (!surface.IsReady(item.X, item.Y, item.Z))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Only X and Z are compared, so height is ignored. A prepared spawn counts as nearby when
        /// both axis gaps are strictly under 4: a spawn at X=10 matches a position at X=13.9 but
        /// not one at X=14.
        /// </summary>
        private bool HasNearbyPreparedSpawn(AbilityVector position)
        {
            for (var i = 0; i < _preparedCreatureSpawns.Count; i++)
            {
                var spawn = _preparedCreatureSpawns[i];
                if (Math.Abs(spawn.Position.X - position.X) < 4 && Math.Abs(spawn.Position.Z - position.Z) < 4)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Does nothing when no spawns are prepared; otherwise it replaces the creature authority
        /// with a new one and binds the local actor to it as population owner before registering
        /// any creature.
        /// </summary>
        private void SpawnIdentityNewCreatures()
        {
            if (_preparedCreatureSpawns.Count == 0)
            {
                return;
            }

            _creatureAuthority = new CreatureInteractionAuthority(_activePack, _abilityAuthority);
            if (!_creatureAuthority.RegisterActor(_actor))
            {
                throw new InvalidOperationException("Could not bind creature population owner.");
            }
            foreach (var spawn in _preparedCreatureSpawns)
            {
                // Each prepared spawn gets a fresh entity id, which is placed in the ability
                // authority at the spawn position before the creature authority is told about it.
                var entityId = _entityIds.Allocate();
                _abilityAuthority.RegisterActor(entityId, spawn.Position);
                if (!_creatureAuthority.Spawn(entityId, spawn.Creature))
                {
                    throw new InvalidOperationException("Could not register allocated creature identity.");
                }
            }

            // Clearing the list keeps a later call from registering the same prepared spawns a
            // second time; a throw above exits before this line.
            _preparedCreatureSpawns.Clear();
        }
        /// <summary>
        /// Retires the old melee authority first, which throws if it cannot drain. It rebuilds
        /// hitscan and clears the melee fields before any check, so every early return leaves melee
        /// disabled with the sequence restarted at 1.
        /// </summary>
        private void ComposeMeleeRuntime()
        {
            RetireMeleeBorrower();
            ComposeHitscanRuntime();
            _meleeAuthority = null;
            _meleeHandler = null;
            _nextMeleeSequence = 1;
            // Item melee exists only for the Isekai pack, and only when it has a combat profile
            // and the inventory, ability and creature authorities are all present.
            if (_selectedPack != IxdeZaBuiltInPack.Isekai ||
                _activePack?.CombatProfile == null || _inventories == null || _abilityAuthority == null ||
                _creatureAuthority == null)
            {
                return;
            }

            var definitions = new List<MeleeItemDefinition>();
            foreach (var item in BuiltInNativeItemDefinitions.MeleeItems)
            {
                // Native melee items whose keys do not resolve in the loaded content are skipped
                // silently.
                if (_content.TryResolve(item.ItemKey, out var itemHandle))
                {
                    // Seconds become ability ticks, rounded up and never below 1. If
                    // AbilityTicksPerSecond were 20, a 0.5 s cooldown gives 10 ticks, 0.52 s gives
                    // ceil(10.4)=11, and 0.01 s gives ceil(0.2)=1.
                    var cooldown = (uint)Math.Max(1, Math.Ceiling(item.CooldownSeconds * AbilityTicksPerSecond));
                    definitions.Add(new MeleeItemDefinition(itemHandle, item.Damage, item.Range, cooldown));
                }
            }

            // With no usable definitions there is no handler, and TryUseSelectedMelee then falls
            // back to the unarmed strike.
            if (definitions.Count == 0)
            {
                return;
            }

            // The collision query resolves source and target colliders through this root; the
            // Isekai query wraps it together with the pack and the creature authority.
            var worldQuery = new IxdeZaMeleeWorldCollisionQuery(
                environment,
                ResolveMeleeSourceCollider,
                ResolveMeleeTargetCollider);
            var creatureQuery = new IsekaiMeleeWorldQuery(_activePack, _creatureAuthority, worldQuery);
            // Damage is applied to the health resource named by the pack's combat profile.
            _meleeAuthority = new MeleeItemAuthority(
                _activePack,
                _inventories,
                _abilityAuthority,
                _activePack.CombatProfile.Health,
                definitions,
                creatureQuery);
            _meleeHandler = new MeleeItemCommandHandler(_meleeAuthority);
        }
        /// <summary>
        /// An empty hand, a non-melee item or a missing handler all route to the unarmed strike.
        /// Only a selected melee item with a composed handler goes through the item command, and
        /// every rejection sets a status message.
        /// </summary>
        public IxdeZaItemUseInput.EntityUseStatus TryUseSelectedMelee(EntityId target)
        {
            if (!IsReady || !target.IsValid || _inventory == null)
            {
                return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
            }

            var selected = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
            if (selected.IsEmpty)
            {
                return TryUseUnarmedMelee(target);
            }

            var declaration = _content.GetDeclaration(selected.Item);
            // Holding a tool or block still lets the player punch, because any item whose primary
            // use is not Melee falls back here.
            if (BuiltInNativeItemDefinitions.GetPrimaryUse(declaration.Key) != BuiltInNativeItemDefinitions.PrimaryUse.Melee ||
                _meleeHandler == null)
            {
                return TryUseUnarmedMelee(target);
            }

            // The local actor's ability position is synced before anything else so range checks
            // use the current position; the target must still exist in the ability authority.
            if (!SynchronizeLocalAbilityPosition() ||
                !_abilityAuthority.TryGetActor(target, out var targetSnapshot))
            {
                SetRejectedStatus("Mục tiêu cận chiến không còn hợp lệ.");
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }

            // Pending ability outcomes up to this tick are resolved and presented before the melee
            // command is judged, so the command sees up-to-date state.
            var tick = CurrentAbilityTick;
            var abilityDecisions = _abilityAuthority.AdvanceTo(tick);
            for (var i = 0; i < abilityDecisions.Count; i++)
            {
                PresentAbilityDecision(abilityDecisions[i]);
            }

            // A zero sequence counts as exhausted, and the attack is refused rather than sent with
            // sequence 0.
            if (_nextMeleeSequence == 0)
            {
                SetRejectedStatus("Sequence cận chiến đã cạn.");
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }

            // Post-increment: this command uses the current value and the next attack gets the
            // value one higher.
            var sequence = _nextMeleeSequence++;
            // Binds the command to the target's ability revision and the inventory revision seen
            // here, along with the selected slot and the sequence.
            var command = new MeleeItemCommand(
                target,
                targetSnapshot.AbilityState.Revision,
                _inventory.Revision,
                _inventory.SelectedHotbarSlot,
                sequence);
            var decision = _meleeHandler.Execute(sequence, _commandContext, command, tick);
            if (decision.Melee == null || decision.Melee.Status != MeleeItemStatus.Accepted)
            {
                // The rejection text prefers the melee result's message, then the command
                // decision's message, and a generic line when both are blank.
                var reason = decision.Melee?.Message ?? decision.Command.Message;
                SetRejectedStatus(string.IsNullOrWhiteSpace(reason)
                    ? "Đòn cận chiến bị từ chối."
                    : reason);
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }

            // On a lethal hit the local actor is credited, and the defeat position comes from the
            // melee result's target snapshot.
            if (decision.Melee.IsLethal)
            {
                HandleCreatureDefeated(target, _actor, decision.Melee.Target.Position);
            }

            var itemName = IxdeZaItemPalette.LoadDisplayName(_content, declaration.Key);
            // The success line appends whatever text AwardMeleeMastery returns for this target,
            // item and damage.
            _statusMessage = "Đánh trúng bằng " + itemName + ", gây " + decision.ActualDamage + " sát thương." +
                             AwardMeleeMastery(target, declaration.Key, decision.ActualDamage);
            return IxdeZaItemUseInput.EntityUseStatus.Accepted;
        }

        /// <summary>
        /// Returns null when there is no creature scene, the id has no scene actor, or the actor
        /// compares equal to null (Unity's destroyed-object check). Otherwise it returns the first
        /// collider found in the actor's hierarchy.
        /// </summary>
        private UnityEngine.Collider ResolveMeleeTargetCollider(EntityId target)
        {
            if (_creatureScene == null || !_creatureScene.TryGetActor(target, out var actor) || actor == null)
            {
                return null;
            }

            return actor.GetComponentInChildren<UnityEngine.Collider>();
        }

        /// <summary>
        /// Fixed rules: range 3.8, damage 3, cooldown 5 ability ticks. Both the local actor and the
        /// target need positive health.
        /// </summary>
        private IxdeZaItemUseInput.EntityUseStatus TryUseUnarmedMelee(EntityId target)
        {
            if (!SynchronizeLocalAbilityPosition() ||
                !_abilityAuthority.TryGetActor(target, out var targetSnapshot) ||
                !_abilityAuthority.TryGetActor(_actor, out var actorSnapshot))
            {
                SetRejectedStatus("Mục tiêu hoặc người chơi không còn hợp lệ.");
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }

            var tick = CurrentAbilityTick;
            var abilityDecisions = _abilityAuthority.AdvanceTo(tick);
            for (var i = 0; i < abilityDecisions.Count; i++)
            {
                PresentAbilityDecision(abilityDecisions[i]);
            }

            // _unarmedMeleeReadyTick starts at 0, so the first punch is always allowed by this
            // check.
            if (tick < _unarmedMeleeReadyTick)
            {
                SetRejectedStatus("Đang hồi chiêu đánh tay không.");
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }

            // A missing health resource is treated the same as zero health, so the attempt is
            // refused either way.
            if (!actorSnapshot.TryGetResource(_activePack.CombatProfile.Health, out var actorHealth) || actorHealth <= 0 ||
                !targetSnapshot.TryGetResource(_activePack.CombatProfile.Health, out var targetHealth) || targetHealth <= 0)
            {
                SetRejectedStatus("Mục tiêu hoặc người chơi đã bị hạ gục.");
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }

            // Range is compared squared: 3.8 × 3.8 = 14.44.
            const double range = 3.8;
            var targetCollider = ResolveMeleeTargetCollider(target);
            double distanceSq;
            if (targetCollider != null)
            {
                // The origin sits 1.35 above the actor's feet and is measured to the nearest point
                // on the target's collider. From origin (0,1.35,0) to a closest point at
                // (3,1.35,2), distanceSq = 9+4 = 13 ≤ 14.44, so the punch is in range.
                var attackOrigin = new UnityEngine.Vector3(
                    (float)actorSnapshot.Position.X,
                    (float)actorSnapshot.Position.Y + 1.35f,
                    (float)actorSnapshot.Position.Z);
                distanceSq = (targetCollider.ClosestPoint(attackOrigin) - attackOrigin).sqrMagnitude;
            }
            else
            {
                // Without a collider the check falls back to the distance between the two recorded
                // positions, with no height offset.
                var dx = actorSnapshot.Position.X - targetSnapshot.Position.X;
                var dy = actorSnapshot.Position.Y - targetSnapshot.Position.Y;
                var dz = actorSnapshot.Position.Z - targetSnapshot.Position.Z;
                distanceSq = dx * dx + dy * dy + dz * dz;
            }

            // NaN is rejected explicitly because NaN > 14.44 is false and would otherwise pass the
            // range test.
            if (double.IsNaN(distanceSq) ||
                distanceSq > range * range)
            {
                SetRejectedStatus("Mục tiêu ngoài tầm đánh tay không.");
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }

            const int unarmedDamage = 3;
            // The target revision read earlier is passed along, so the damage is refused if the
            // target's ability state changed since that snapshot.
            if (!_abilityAuthority.TryApplyDirectDamage(
                    target,
                    targetSnapshot.AbilityState.Revision,
                    _activePack.CombatProfile.Health,
                    unarmedDamage,
                    out var damaged,
                    out var actualDamage))
            {
                SetRejectedStatus("Mục tiêu đã thay đổi trước khi nhận sát thương.");
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }

            // The cooldown starts only after damage has actually been applied, so rejected
            // attempts do not consume it.
            _unarmedMeleeReadyTick = tick + 5;
            // Defeat is judged from the post-damage snapshot's health reaching zero or below.
            if (damaged != null &&
                damaged.TryGetResource(_activePack.CombatProfile.Health, out var damagedHealth) &&
                damagedHealth <= 0)
            {
                HandleCreatureDefeated(target, _actor, damaged.Position);
            }

            // When a non-melee item is held, the message names that item even though the unarmed
            // rules were used.
            var selected = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
            if (!selected.IsEmpty)
            {
                var itemName = IxdeZaItemPalette.LoadDisplayName(
                    _content,
                    _content.GetDeclaration(selected.Item).Key);
                _statusMessage = "Tấn công bằng " + itemName + ", gây " + actualDamage + " sát thương.";
            }
            else
            {
                _statusMessage = "Đánh bằng tay không, gây " + actualDamage + " sát thương.";
            }

            return IxdeZaItemUseInput.EntityUseStatus.Accepted;
        }
        /// <summary>
        /// Also drops the hitscan handler and resets both sequences and the unarmed cooldown.
        /// Retirement runs first, so a borrower that will not drain throws before any field is
        /// cleared.
        /// </summary>
        private void ClearMeleeRuntime()
        {
            RetireMeleeBorrower();
            _hitscanHandler = null;
            _nextHitscanSequence = 1;
            _meleeHandler = null;
            _meleeAuthority = null;
            _nextMeleeSequence = 1;
            _unarmedMeleeReadyTick = 0;
        }

        /// <summary>
        /// Disposal must leave the authority retired. If it is still active afterwards, this throws
        /// so the caller never nulls or replaces a live authority.
        /// </summary>
        private void RetireMeleeBorrower()
        {
            _meleeAuthority?.Dispose();
            if (_meleeAuthority != null && !_meleeAuthority.IsRetired)
            {
                throw new InvalidOperationException("Melee borrower must drain before Root clears or replaces it.");
            }
        }
        public IxdeZaDesignExtractionController DesignExtraction { get { return _designExtraction; } }
        public bool IsDesignMaskEditing { get { return _designEditing; } }
        /// <summary>
        /// Needs both creative inventory authority and the marker in the selected hotbar slot.
        /// </summary>
        public bool HasDesignMarkerEquipped { get { return HasCreativeInventoryAuthority() && IsDesignMarkerSelected; } }
        private bool IsDesignMarkerSelected
        {
            get
            {
                // False when the root is not ready or has no content or inventory, so it is safe
                // to query before composition.
                if (!IsReady || _content == null || _inventory == null)
                {
                    return false;
                }

                var selected = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
                return !selected.IsEmpty &&
                       _content.GetDeclaration(selected.Item).Key ==
                       BuiltInAuthoringItemCatalog.MarkerKey;
            }
        }
        /// <summary>
        /// Finds a marker already held, or grants a full stack and searches again. It then brings
        /// the marker into the selected slot: a hotbar slot is just selected, and a slot past the
        /// hotbar has its whole stack moved into the selected hotbar slot.
        /// </summary>
        public bool TryGrantDesignMarker()
        {
            if (!HasCreativeInventoryAuthority() || HasPendingCreativePublication ||
                _content == null ||
                !_content.TryResolve(BuiltInAuthoringItemCatalog.MarkerKey,
                                     out var marker))
            {
                return false;
            }

            var slot = FindCreativePickSlot(marker);
            if (slot < 0)
            {
                var status = GrantCreativeItem(
                    BuiltInAuthoringItemCatalog.MarkerKey,
                    BuiltInAuthoringItemCatalog.MarkerMaximumStackSize);
                if (status != IxdeZaPlayerUiSubmissionStatus.Accepted)
                {
                    return false;
                }
                slot = FindCreativePickSlot(marker);
                if (slot < 0)
                {
                    return false;
                }
            }

            bool accepted;
            if (slot != _inventory.SelectedHotbarSlot)
            {
                // Indices below HotbarSlotCount are hotbar slots; higher indices are backpack
                // slots.
                accepted = slot < _inventory.HotbarSlotCount
                    ? TrySelectHotbar(slot)
                    : TryMoveInventoryStack(
                        _inventory.Revision,
                        slot,
                        _inventory.SelectedHotbarSlot,
                        _inventory.GetSlot(slot).Quantity);
            }
            else
            {
                accepted = true;
            }

            if (accepted)
            {
                _statusMessage = "Đánh dấu thiết kế • Giữ phải kéo để thêm • Giữ trái kéo để bớt • Thả để áp dụng • Enter: xuất.";
            }

            return accepted;
        }
        /// <summary>
        /// Returns an identity token: the same object while world and dimension stay the same, and
        /// a new object when either changes. Callers compare tokens by reference to notice a
        /// switch. Returns null without a world or a valid dimension.
        /// </summary>
        private object ReadDesignContext()
        {
            if (environment == null || environment.world == null || !ActiveDimension.IsValid)
            {
                return null;
            }
            if (!ReferenceEquals(_designContextWorld, environment.world) || _designContextDimension != ActiveDimension)
            {
                _designContextWorld = environment.world;
                _designContextDimension = ActiveDimension;
                _designContext = new object();
            }
            return _designContext;
        }
        /// <summary>
        /// Runs only in CreativeArchitect mode and only once, because an existing controller
        /// returns early. It also needs the player UI, pack bindings and chunk revisions.
        /// </summary>
        private void InitializeDesignExtraction()
        {
            if (_selectedGameplayMode != WorldGameplayMode.CreativeArchitect ||
                _designExtraction != null ||
                _playerUi == null ||
                _packBindings == null || _chunkRevisions == null) return;
            var definitions = _activePack.Definitions;
            var packKeys = new ContentKey[definitions.Count];
            // The capture session receives every active pack's manifest id.
            for (var i = 0; i < definitions.Count; i++) packKeys[i] = definitions[i].Manifest.Id;
            var capture = new VoxelDesignCaptureSession(environment, _content,
                _packBindings.VoxelBindings, _chunkRevisions,
                () => ActiveDimension, packKeys);
            // The controller reads gating through delegates: the marker must be equipped with no
            // publication pending, UI suppression blocks input, and exports go under
            // persistentDataPath/DesignExports.
            _designExtraction = new IxdeZaDesignExtractionController(
                new DesignExtractionCapture(capture),
                () => HasDesignMarkerEquipped && !HasPendingCreativePublication,
                () => _playerUi == null || _playerUi.GameplayInputSuppressed,
                ReadDesignContext,
                System.IO.Path.Combine(Application.persistentDataPath, "DesignExports"));
            // The export callback re-checks panel ownership before starting; both remaining
            // callbacks close the panel.
            _designPanel = IxdeZaDesignExtractionPanel.Create(_playerUi.UiRoot.SafeArea,
                (name, category, pivot) => { if (OwnDesignPanelAvailable()) _designExtraction.BeginExport(name, category, pivot); },
                CloseDesignExtractionPanel,
                CloseDesignExtractionPanel);
            _designPanel.BindSelection(
                (first, second) => ApplyDesignBoundsFromPanel(first, second),
                BeginDesignMaskEditing,
                () => ChangeDesignMaskFromPanel(_designExtraction.TryUndoSelectionFromPanel),
                () => ChangeDesignMaskFromPanel(_designExtraction.TryRedoSelectionFromPanel),
                () => ChangeDesignMaskFromPanel(_designExtraction.TryClearPaintSelectionFromPanel));
            _designPanel.EnableDragSelectionMode();
            // The selection view is attached to the player UI object and prewarmed so its
            // highlights exist before first use.
            _designSelectionView = _playerUi.gameObject.AddComponent<IxdeZaDesignSelectionView>();
            _designSelectionView.EnableDragSelectionMode();
            _designSelectionView.Prewarm();
        }
        /// <summary>
        /// The cell's centre (+0.5 on each axis) must resolve to a voxel with a known address;
        /// otherwise the corner is refused before the controller sees it.
        /// </summary>
        public bool TrySelectDesignCorner(int button, Vector3Int cell)
        {
            if (!HasDesignMarkerEquipped || _designExtraction == null || _playerUi == null ||
                _playerUi.GameplayInputSuppressed)
            {
                return false;
            }

            if (!environment.GetVoxelIndex(
                    new VoxelPlay.Vector3d(
                        cell.x + 0.5, cell.y + 0.5, cell.z + 0.5),
                    out var chunk,
                    out var voxelIndex,
                    false) ||
                !TryGetAddress(chunk, voxelIndex, out _))
            {
                return false;
            }

            var selected = _designExtraction.TrySelectCorner(button, cell);
            if (selected)
            {
                RefreshDesignMaskPresentation();
            }

            return selected;
        }
        /// <summary>
        /// Panel actions require the panel to be open and the context token captured at open to
        /// still match; changing world or dimension while it is open disables them.
        /// </summary>
        private bool OwnDesignPanelAvailable()
        {
            return HasDesignMarkerEquipped && !HasPendingCreativePublication &&
                _designExtraction != null && _designPanel != null && _designPanel.IsOpen &&
                ReferenceEquals(_designPanelContext, ReadDesignContext());
        }
        /// <summary>
        /// Returns null on success or a reason string. Corners are sorted into min and max for
        /// validation, while the controller receives them as given.
        /// </summary>
        private string ApplyDesignBoundsFromPanel(Vector3Int first, Vector3Int second)
        {
            if (!OwnDesignPanelAvailable() || _designExtraction.IsExporting)
            {
                return "Không thể đổi vùng lúc này.";
            }

            var min = Vector3Int.Min(first, second);
            var max = Vector3Int.Max(first, second);
            var reason = ValidateLoadedDesignBounds(min, max);
            if (reason != null)
            {
                return reason;
            }

            if (!_designExtraction.TrySelectBounds(first, second))
            {
                return _designExtraction.Status;
            }

            // A new box ends mask editing mode.
            _designEditing = false;
            RefreshDesignMaskPresentation();
            return null;
        }
        /// <summary>
        /// Returns null when valid, otherwise a reason. Sizes are computed in long so extreme
        /// coordinates cannot overflow. Each axis may span at most 64 cells: min 0 and max 63 gives
        /// 64 and passes, max 64 gives 65 and fails.
        /// </summary>
        private string ValidateLoadedDesignBounds(Vector3Int min, Vector3Int max)
        {
            if ((long)max.x - min.x + 1 > 64 ||
                (long)max.y - min.y + 1 > 64 ||
                (long)max.z - min.z + 1 > 64)
            {
                return "Vùng cần tối đa 64 ô mỗi trục.";
            }

            // Arithmetic shift by 4 floors toward negative infinity, so cell -1 maps to chunk -1.
            // For min.x=-3 and max.x=20 the loop visits chunks -1, 0 and 1.
            for (var chunkZ = min.z >> 4; chunkZ <= max.z >> 4; chunkZ++)
            {
                for (var chunkY = min.y >> 4; chunkY <= max.y >> 4; chunkY++)
                {
                    for (var chunkX = min.x >> 4; chunkX <= max.x >> 4; chunkX++)
                    {
                        var chunk = environment.GetChunk(new VoxelPlay.Vector3d(
                            chunkX * 16.0, chunkY * 16.0, chunkZ * 16.0), false);
                        // Every covered chunk must be populated with 4096 voxels (16³), and the
                        // chunk returned must sit at the expected chunk coordinates rather than a
                        // different one.
                        if (chunk == null || !chunk.isPopulated || chunk.voxels == null ||
                            chunk.voxels.Length != 4096 ||
                            (int)System.Math.Floor(chunk.position.x / 16.0) != chunkX ||
                            (int)System.Math.Floor(chunk.position.y / 16.0) != chunkY ||
                            (int)System.Math.Floor(chunk.position.z / 16.0) != chunkZ)
                        {
                            return "Vùng có chunk chưa tải; hãy đến gần vùng rồi thử lại.";
                        }
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// The change delegate runs only while the panel is owned; the preview refreshes only when
        /// the change reports success.
        /// </summary>
        private void ChangeDesignMaskFromPanel(Func<bool> change)
        {
            if (OwnDesignPanelAvailable() && change())
            {
                RefreshDesignMaskPresentation();
            }
        }
        /// <summary>
        /// Hides the panel and releases input capture so mouse drags reach the world. The editing
        /// flag also enables the Shift face offset in TryGetDesignRayCell.
        /// </summary>
        private void BeginDesignMaskEditing()
        {
            if (!OwnDesignPanelAvailable() || _designExtraction.IsExporting)
            {
                return;
            }

            _designEditing = true;
            _designPanel.Hide();
            _playerUi.SetAuthoringInputCaptured(false);
            _statusMessage = "Giữ phải kéo để thêm • Giữ trái kéo để bớt • Thả để áp dụng • Ctrl+Z/Y: hoàn tác/làm lại • Enter: xuất.";
        }
        private void RefreshDesignMaskPresentation()
        {
            // The preview copies are capped at the selection view's highlight limits.
            _designExtraction.CopyExcludedCells(_designExcludedPreview, IxdeZaDesignSelectionView.MaximumExcludedHighlights);
            _designExtraction.CopyIncludedCells(_designIncludedPreview, IxdeZaDesignSelectionView.MaximumIncludedHighlights);
            // The panel is updated only when open; the previews are copied either way.
            if (_designPanel != null && _designPanel.IsOpen)
            {
                _designPanel.Present(
                    _designExtraction.First,
                    _designExtraction.Second,
                    _designExtraction.Status,
                    _designExtraction.IsExporting);
                _designPanel.PresentSelection(
                    _designEditing,
                    _designExtraction.IncludedCellCount,
                    _designExtraction.ExcludedCellCount,
                    _designExtraction.SelectionUndoCount,
                    _designExtraction.SelectionRedoCount);
            }
        }
        private bool TryHandleDesignMarkerClick(
            IxdeZaVoxelPlacementInput.PointerAction pointerAction)
        {
            // Only Inspect and Secondary actions are matched, and only while the marker is
            // selected; creative inventory authority is not checked here.
            return (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Inspect ||
                    pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Secondary) &&
                   IsDesignMarkerSelected;
        }

        private void CancelDesignDrag()
        {
            // A button value of -1 means no drag is in progress.
            _designDragButton = -1;
            _designDragValid = false;
            _designDragContext = null;
            _designSelectionView?.PresentDrag(null, null, false);
        }
        /// <summary>
        /// Runs once per frame. Any failing precondition, or both buttons held together, cancels
        /// the drag. With no drag active, exactly one button press this frame on a valid ray cell
        /// starts one. While a drag runs, its end follows the ray; release paints, and a button
        /// that stops being held without a release event simply cancels.
        /// </summary>
        private void TickDesignDrag()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (!HasDesignMarkerEquipped || _designPanel.IsOpen || _designExtraction.IsExporting ||
                _playerUi.GameplayInputSuppressed || controller == null ||
                !controller.enabled || environment.input == null ||
                !environment.input.enabled || !environment.input.focused || mouse == null)
            {
                CancelDesignDrag();
                return;
            }
            if (mouse.leftButton.isPressed && mouse.rightButton.isPressed)
            {
                CancelDesignDrag();
                return;
            }
            if (_designDragButton < 0)
            {
                var left = mouse.leftButton.wasPressedThisFrame;
                var right = mouse.rightButton.wasPressedThisFrame;
                // left == right covers both no press and both pressed in the same frame.
                if (left == right || !TryGetDesignRayCell(out var anchor))
                {
                    return;
                }
                _designDragButton = right ? 1 : 0;
                _designDragStart = _designDragEnd = anchor;
                _designDragValid = true;
                // The token recorded here lets later frames cancel the drag if the world or
                // dimension switches mid-drag.
                _designDragContext = ReadDesignContext();
                return;
            }
            if (!ReferenceEquals(_designDragContext, ReadDesignContext()))
            {
                CancelDesignDrag();
                return;
            }
            var button = _designDragButton == 1
                ? mouse.rightButton
                : mouse.leftButton;
            // A frame with no valid ray cell keeps the last good end but marks the drag invalid.
            // If the button is released on such a frame, nothing is painted.
            _designDragValid = TryGetDesignRayCell(out var cell);
            if (_designDragValid)
            {
                var lower = Vector3Int.Min(_designDragStart, cell);
                var upper = Vector3Int.Max(_designDragStart, cell);
                // Ends that would make any axis exceed 64 cells are not taken; the end stays where
                // it was and the drag is marked invalid.
                _designDragValid = (long)upper.x - lower.x + 1 <= 64 &&
                    (long)upper.y - lower.y + 1 <= 64 &&
                    (long)upper.z - lower.z + 1 <= 64;
                if (_designDragValid)
                {
                    _designDragEnd = cell;
                }
            }
            if (button.wasReleasedThisFrame)
            {
                if (_designDragValid)
                {
                    // A right-button drag passes true. Bounds are checked again through
                    // ValidateLoadedDesignBounds, so unloaded chunks can still refuse the paint.
                    if (_designExtraction.TryPaintSelection(
                            _designDragStart, _designDragEnd,
                            _designDragButton == 1, ValidateLoadedDesignBounds))
                    {
                        RefreshDesignMaskPresentation();
                    }
                    _statusMessage = _designExtraction.Status;
                }
                else
                {
                    _statusMessage = "Đã hủy lần kéo: cần ô ngắm hợp lệ và tối đa 64 ô mỗi trục.";
                }
                CancelDesignDrag();
            }
            else if (!button.isPressed)
            {
                CancelDesignDrag();
            }
        }
        /// <summary>
        /// Casts from the viewport centre (the crosshair) up to SpellAimReach, ignoring the player.
        /// The hit voxel's chunk address is then turned back into world cell coordinates.
        /// </summary>
        private bool TryGetDesignRayCell(out Vector3Int cell)
        {
            cell = default(Vector3Int);
            var camera = environment.cameraMain;
            if (camera == null || controller == null) return false;
            var ray = camera.ViewportPointToRay(new Vector3(0.5F, 0.5F));
            VoxelPlay.VoxelHitInfo hit = default(VoxelPlay.VoxelHitInfo);
            if (!environment.RayCast(
                    ray.origin,
                    ray.direction,
                    ref hit,
                    (float)SpellAimReach,
                    0,
                    VoxelPlay.ColliderTypes.IgnorePlayer,
                    controller.crosshairHitLayerMask,
                    false,
                    false,
                    VoxelPlay.IgnoreWaterOption.None) ||
                hit.chunk == null || !TryGetAddress(hit.chunk, hit.voxelIndex, out var address))
            {
                return false;
            }
            // Local index layout is x + 16·z + 256·y: index 291 gives x = 291 & 15 = 3, y = 291 >>
            // 8 = 1, z = (291 >> 4) & 15 = 2.
            var x = address.Chunk.X * 16L + (address.LocalIndex & 15);
            var y = address.Chunk.Y * 16L + (address.LocalIndex >> 8);
            var z = address.Chunk.Z * 16L + ((address.LocalIndex >> 4) & 15);
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // While mask editing with Shift held, the cell steps one voxel along the rounded hit
            // normal, onto the face's neighbour.
            if (_designEditing && keyboard != null &&
                (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed))
            {
                var step = Vector3Int.RoundToInt(hit.normal);
                x += step.x;
                y += step.y;
                z += step.z;
            }

            // Values are kept in long until here so chunk-offset arithmetic cannot wrap before the
            // int range check.
            if (x < int.MinValue || x > int.MaxValue ||
                y < int.MinValue || y > int.MaxValue ||
                z < int.MinValue || z > int.MaxValue)
            {
                return false;
            }

            cell = new Vector3Int((int)x, (int)y, (int)z);
            // The chosen cell, including any Shift offset, must lie in a populated chunk with a
            // resolvable address.
            return environment.GetVoxelIndex(
                new VoxelPlay.Vector3d(x + 0.5, y + 0.5, z + 0.5),
                out var selectedChunk,
                out var selectedVoxel,
                false) &&
                selectedChunk != null && selectedChunk.isPopulated &&
                TryGetAddress(selectedChunk, selectedVoxel, out _);
        }
        /// <summary>
        /// Opening cancels any drag and captures the context token that OwnDesignPanelAvailable
        /// later compares. It seeds the pivot from the first corner, captures input for the panel
        /// and refreshes it.
        /// </summary>
        public bool OpenDesignExtractionPanel()
        {
            if (!HasDesignMarkerEquipped || HasPendingCreativePublication || _designPanel == null)
            {
                return false;
            }
            CancelDesignDrag();
            _designPanelContext = ReadDesignContext();
            _designPanel.Show();
            if (_designExtraction.First.HasValue)
            {
                _designPanel.SetPivot(_designExtraction.First.Value);
            }
            _playerUi.SetAuthoringInputCaptured(true);
            RefreshDesignMaskPresentation();
            return true;
        }

        /// <summary>
        /// Every step is null-tolerant, so this can run before initialization. It cancels the
        /// controller, drops the drag, editing state, context and previews, and returns input to
        /// gameplay.
        /// </summary>
        private void CloseDesignExtractionPanel()
        {
            _designExtraction?.Cancel();
            CancelDesignDrag();
            _designEditing = false;
            _designPanelContext = null;
            _designExcludedPreview.Clear();
            _designIncludedPreview.Clear();
            if (_designPanel != null)
            {
                _designPanel.Hide();
            }
            if (_playerUi != null)
            {
                _playerUi.SetAuthoringInputCaptured(false);
            }
        }
    }
}
