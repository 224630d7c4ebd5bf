/*
 * Turns pointer clicks on voxels into world edits, and also runs the block, pickup, hotbar,
 * inventory-move, crafting and creative-grant actions of the offline composition root.
 * HandleVoxelClick tries a fixed chain of interactions and falls through to breaking or placing.
 * TryBreak and TryPlace capture audio and effect snapshots and submit a command through Execute.
 * On acceptance they apply the returned inventory, update views and run environment follow-ups.
 * Most actions pass the chunk or inventory revision they expect, so a request made against changed
 * state is rejected; accepted ones feed their snapshot back through ApplyInventory.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Bootstrap.Vfx;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Builds the status suffix for a broken block in the Isekai pack outside Creative. Breaks
        /// are counted per content key, and every forage.EveryNth-th break of that content adds one
        /// food item. With EveryNth = 3, breaks one and two return empty and the third returns the
        /// pickup text; a value of zero or less acts as 1, so each break qualifies. Returns an
        /// empty string whenever nothing was added.
        /// </summary>
        string ForageFrom(ContentHandle brokenVoxel)
        {
            if (_selectedPack != IxdeZaBuiltInPack.Isekai || !brokenVoxel.IsValid || _inventory == null || _inventories == null
                || _selectedGameplayMode == WorldGameplayMode.Creative) return string.Empty;
            ContentKey content = _content.GetDeclaration(brokenVoxel).Key;
            global::IxdeZa.Packs.BuiltIn.IsekaiProvisionContent.Forage forage;
            if (!global::IxdeZa.Packs.BuiltIn.IsekaiProvisionContent.TryGetForage(content, out forage)) return string.Empty;
            // A key not seen before reads as 0, so its first break stores 1. The count rises
            // before the food is resolved or added, so a failed add still uses up that turn.
            _forageCounts.TryGetValue(content, out int seen);
            _forageCounts[content] = ++seen;
            if (seen % Math.Max(1, forage.EveryNth) != 0) return string.Empty;
            ContentHandle food;
            if (!_content.TryResolve(forage.Food, out food)) return string.Empty;
            ItemCatalogEntry entry;
            // The food's own stack ceiling applies; only an unresolvable food entry takes the fallback bound.
            ushort max = _itemCatalog.TryGet(food, out entry) ? entry.MaximumStack : (ushort)StructureClearanceMaxRise;
            // The add is checked against the inventory's current revision; if it is rejected, the
            // food is not given but the break still counts.
            if (!_inventories.TryAdd(_actor, _inventory.Revision, new ItemStack(food, 1),
                    max, out InventorySnapshot snapshot, out InventoryMutationError _)) return string.Empty;
            ApplyInventory(snapshot);
            // Uses the localized item name when one exists, otherwise the raw content key.
            string name = BuiltInItemPresentationNames.TryGet(forage.Food, true, out string display
                ) ? display : forage.Food.Value;
            return " Nhặt được 1 " + name + ".";
        }
        // Harvest returns a seed; every third harvest returns two.
        string ReturnHarvestSeed(ResolvedCropDefinition crop)
        {
            // The harvest counter is one field shared by all crops, not kept per crop. It rises
            // before the add, so a rejected add still advances the three-harvest cycle.
            if (crop == null || !crop.Seed.IsValid || _inventory == null || _inventories == null
                || _selectedGameplayMode == WorldGameplayMode.Creative) return string.Empty;
            int harvests = ++_harvestSeedCount;
            // Harvests 1 and 2 give 1 seed, harvest 3 gives 2, harvests 4 and 5 give 1, and
            // harvest 6 gives 2 again.
            ushort amount = (ushort)(harvests % 3 == 0 ? 2 : 1);
            ItemCatalogEntry entry;
            // Same stack ceiling rule as forage: the seed's catalog maximum, or the fallback bound
            // when the seed has no entry.
            ushort max = _itemCatalog.TryGet(crop.Seed, out entry) ? entry.MaximumStack : (ushort)StructureClearanceMaxRise;
            if (!_inventories.TryAdd(_actor, _inventory.Revision, new ItemStack(crop.Seed, amount), max,
                    out InventorySnapshot snapshot, out InventoryMutationError _)) return string.Empty;
            ApplyInventory(snapshot);
            return " Thêm " + amount + " hạt giống.";
        }

        /// <summary>
        /// Dispatches a voxel click. The first handler that claims the click ends it, so the order
        /// of the checks below decides which interaction wins when several could apply to the same
        /// voxel. A click no handler claims becomes a break for the primary button, or a placement
        /// against the clicked face for the secondary one.
        /// </summary>
        void HandleVoxelClick(VoxelChunk chunk, int voxelIndex, int buttonIndex)
        {
            // An unknown button, suppressed gameplay input, a root that is not ready or a missing
            // chunk ends the click with no effect.
            if (!IxdeZaVoxelPlacementInput.TryResolvePointerAction(buttonIndex, out IxdeZaVoxelPlacementInput.PointerAction action)
                || _playerUi != null && _playerUi.GameplayInputSuppressed || !IsReady || chunk == null) return;
            // The item-use component is optional; each use of it below is skipped when the player
            // UI has none.
            IxdeZaItemUseInput itemUse = _playerUi?.GetComponent<IxdeZaItemUseInput>();
            if (itemUse != null && itemUse.ShouldSuppressVoxelPointerAction(action)) return;
            if (TryHandleDesignMarkerClick(action)) return;
            if (itemUse != null && itemUse.TryHandleNonVoxelTarget(action, true)) return;
            // Readiness is checked again here and after later handlers, since those handlers can
            // act on the world before control returns.
            if (!IsReady) return;
            itemUse?.NotifyVoxelClick();
            // Try attachment placement first: right-click over a structure face while holding an
            // attachment-kind item places the attachment as a sub-slot, not as a new voxel.
            if (action == IxdeZaVoxelPlacementInput.PointerAction.Secondary
                && TryPlaceSelectedAttachment(chunk, voxelIndex, controller.crosshairHitInfo)) return;
            if (!IsReady) return;
            if (action == IxdeZaVoxelPlacementInput.PointerAction.Secondary
                && TryUseKingdomWardCrystal(chunk, voxelIndex)) return;
            // Crystal absorption is tried for either button, unlike the secondary-only checks
            // around it.
            if (TryAbsorbAbyssCrystal(chunk, voxelIndex)) return;
            if (action == IxdeZaVoxelPlacementInput.PointerAction.Secondary
                && TryUseStation(chunk, voxelIndex)) return;
            if (action == IxdeZaVoxelPlacementInput.PointerAction.Secondary
                && TryUseFurniture(chunk, voxelIndex)) return;
            // Crop use comes before every placement fallback.
            if (action == IxdeZaVoxelPlacementInput.PointerAction.Secondary
                && TryInteractOrPlantCrop(chunk, voxelIndex, controller.crosshairHitInfo)) return;
            if (!IsReady) return;
            if (action == IxdeZaVoxelPlacementInput.PointerAction.Secondary
                && TryHatchSelectedEgg(chunk, voxelIndex)) return;
            if (action == IxdeZaVoxelPlacementInput.PointerAction.Secondary && TryEatSelectedItem()) return;
            if (action == IxdeZaVoxelPlacementInput.PointerAction.Secondary && TryDrinkAtClickedWater(chunk, voxelIndex)) return;
            // Once no interaction has claimed the click, the held hotbar item decides between
            // nothing, break, harvest, place or unsupported.
            IxdeZaVoxelPlacementInput.SelectedAction selectedAction =
                IxdeZaVoxelPlacementInput.ResolveSelectedAction(_content, _itemBlockCatalog, _inventory, action);
            if (selectedAction == IxdeZaVoxelPlacementInput.SelectedAction.Nothing) return;
            if (selectedAction == IxdeZaVoxelPlacementInput.SelectedAction.Unsupported)
            {
                // A held item that is not a block can still dig with the primary button, which
                // turns the click into a plain break; with the secondary button it is rejected
                // with feedback.
                if (action != IxdeZaVoxelPlacementInput.PointerAction.Primary)
                {
                    SetRejectedStatus("Vật phẩm này không đặt như block. Công cụ đào dùng chuột trái.");
                    _playerNotification = IxdeZaUiMessage.None;
                    _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionUnsupported, IxdeZaUiMessageSeverity.Warning);
                    return;
                }
                selectedAction = IxdeZaVoxelPlacementInput.SelectedAction.Break;
            }
            if (selectedAction == IxdeZaVoxelPlacementInput.SelectedAction.Break
                || selectedAction == IxdeZaVoxelPlacementInput.SelectedAction.Harvest)
            {
                // Harvest plays the tool-use animation and a plain break plays the item-use one;
                // both play before the break, so the gesture shows even when the break is refused.
                if (selectedAction == IxdeZaVoxelPlacementInput.SelectedAction.Harvest)
                    _playerUi?.GetComponent<IxdeZaHeldItemPresentation>()?.PlayToolUseAttempt();
                else _playerUi?.GetComponent<IxdeZaHeldItemPresentation>()?.PlayItemUseAttempt(null);
                if (!TryBreak(chunk, voxelIndex, out EntityId _))
                {
                    _playerNotification = IxdeZaUiMessage.None;
                    _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Warning);
                }
                return;
            }
            // Only placement remains at this point, and only the secondary button places.
            if (action != IxdeZaVoxelPlacementInput.PointerAction.Secondary) return;

            VoxelHitInfo hit = controller.crosshairHitInfo;
            // The crosshair hit supplies the face normal and the gesture, so a click on any voxel
            // other than the one under the crosshair is dropped rather than placed using the wrong
            // face.
            if (hit.chunk != chunk || hit.voxelIndex != voxelIndex) return;

            Transform playerTransform = environment.cameraMain != null ? environment.cameraMain.transform : controller.transform;
            VoxelPlacementGesture gesture = IxdeZaVoxelPlacementInput.FromHit(hit, playerTransform);
            // A held slab aimed at the open half of a matching slab goes into the hit voxel itself
            // to complete it, not into the neighbour.
            if (TryGetAddress(chunk, voxelIndex, out VoxelAddress hitAddress)
                && ShouldMergeSelectedSlab(_inventory, hitAddress, gesture))
            {
                TryPlace(chunk, voxelIndex, gesture);
                return;
            }

            Vector3 normal = hit.normal;
            // The rounded hit normal picks the neighbour on the clicked face; for example, a
            // normal of (0, 1, 0) selects the voxel directly above.
            if (!environment.GetVoxelIndex(
                chunk, voxelIndex, Mathf.RoundToInt(normal.x), Mathf.RoundToInt(normal.y), Mathf.RoundToInt(normal.z),
                out VoxelChunk placementChunk, out int placementVoxelIndex))
            {
                SetRejectedStatus("Không tìm thấy voxel kề để đặt.");
                return;
            }

            // Placement is refused when the target cell would overlap the player's bounds; if the
            // bounds cannot be obtained, this check is skipped.
            if (TryGetPlacementPlayerBounds(out Bounds playerBounds)
                && IxdeZaVoxelPlacementGhost.IntersectsPlayerBounds(playerBounds,
                    environment.GetVoxelPosition(placementChunk, placementVoxelIndex)))
            {
                SetRejectedStatus("Không thể đặt: Đang vướng nhân vật.");
                _playerNotification = IxdeZaUiMessage.None;
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Warning);
                return;
            }
            TryPlace(placementChunk, placementVoxelIndex, gesture);
        }

        /// <summary>
        /// Optional observer called with a stage label at fixed points of break and placement
        /// (entry, capture, authority and the later steps); it does not affect the result.
        /// </summary>
        internal System.Action<string> BlockEditCheckpoint { get; set; }

        /// <summary>
        /// Public break entry. The core runs only inside the template-root scene mutation scope,
        /// and the finally block leaves that scope on every exit once it was entered. dropEntity
        /// stays Invalid unless the broken voxel produced a drop.
        /// </summary>
        public bool TryBreak(VoxelChunk chunk, int voxelIndex, out EntityId dropEntity)
        {
            dropEntity = EntityId.Invalid;
            if (!TryEnterTemplateRootSceneMutation()) return false;
            try { return TryBreakCore(chunk, voxelIndex, out dropEntity); }
            finally { ExitTemplateRootSceneMutation(); }
        }

        /// <summary>
        /// Breaks one voxel through the world authority. Water, Creative mode and mature crops
        /// branch off early. Otherwise the audio, effect, identity and chest snapshots are all
        /// taken before the command, because an accepted break removes the voxel those reads depend
        /// on.
        /// </summary>
        bool TryBreakCore(VoxelChunk chunk, int voxelIndex, out EntityId dropEntity)
        {
            BlockEditCheckpoint?.Invoke("break.entry");
            dropEntity = EntityId.Invalid;
            if (!TryGetAddress(chunk, voxelIndex, out VoxelAddress address)) return false;
            if (_inventory == null) return false;
            // A column that decodes as water is never a block to remove. Enforced here, the one
            // path every break source converges on.
            if (IsFluidVoxel(chunk, voxelIndex))
            {
                SetRejectedStatus("Không thể đào nước.");
                _playerNotification = IxdeZaUiMessage.None;
                return false;
            }
            // A Creative world clears the voxel through the creative edit path.
            if (_selectedGameplayMode == WorldGameplayMode.Creative)
                return TryCreativeVoxelEdit(address, CreativeOperation.ClearVoxel, VoxelPlacementGesture.Default);
            // Breaking a mature crop harvests it instead.
            if (_farmingAuthority != null && _farmingAuthority.TryGetCrop(address, out CropState matureCrop)
                && matureCrop.Stage == CropStage.Mature)
                return TryInteractOrPlantCropCore(chunk, voxelIndex, default);
            IxdeZaBlockAudio.Cue cue = _blockAudio.Capture(_backend, address, _inventory, _itemBlockCatalog, false);
            // The hit cue is captured alongside the main cue: a pending dig plays the hit cue, and
            // a completed break plays the other.
            IxdeZaBlockAudio.Cue hitCue = _blockAudio.CaptureHit(_backend, address);
            IxdeZaVoxelVfx.Snapshot vfx = _voxelVfx != null ? _voxelVfx.Capture(address) : default;
            // The block's own identity, read before the break removes it.
            ContentHandle brokenVoxel = VoxelCallers.TryRead(address, out VoxelValue broken) && !broken.IsEmpty ? broken.Content : default;
            // A storage voxel that still holds its rolled contents (never opened) spills
            // those on the floor once the box is gone, before they are lost.
            List<ValueTuple<ContentKey, int, int>> unopenedChestLoot = IsUnopenedWorldChest(address) ? RollWorldChest(address) : null;
            BlockEditCheckpoint?.Invoke("break.capture");
            // The command carries the chunk and inventory revisions read just now, plus the
            // selected hotbar slot, so the authority can reject an edit made against changed
            // state.
            WorldCommandResult result = Execute(new BreakVoxelToDropCommand(
                address,
                _chunkRevisions.GetRevision(address.Chunk),
                _inventory.Revision,
                _inventory.SelectedHotbarSlot));
            BlockEditCheckpoint?.Invoke("break.authority");
            // Pending means the dig is still in progress. Progress, chips and the hit sound are
            // shown, and true is returned while dropEntity stays Invalid.
            if (result.Status == WorldCommandStatus.Pending)
            {
                IxdeZaMiningFeedback.For(gameObject).Show(address, result.MiningProgressPercent);
                _voxelVfx?.Chip(vfx, 3);
                _blockAudio.PlayHit(hitCue);
                _statusMessage = "Đang đào";
                return true;
            }
            if (!result.IsAccepted)
            {
                SetRejectedStatus(result.Message);
                return false;
            }
            // An accepted break with no valid entity produced no drop; this decides both the
            // status text and whether a drop view is spawned.
            bool materialIsNone = !result.Entity.IsValid;
            IxdeZaMiningFeedback.For(gameObject).Clear();
            _blockAudio.Play(cue);
            _voxelVfx?.Break(vfx);
            BlockEditCheckpoint?.Invoke("break.audio");
            dropEntity = result.Entity;
            // Crop and soil bookkeeping for the cell is updated before any collapse writes run.
            ForgetCropAt(address);
            KeepSoilPrepared(address);
            if (!materialIsNone) SpawnDropView(dropEntity, chunk, voxelIndex);
            BlockEditCheckpoint?.Invoke("break.view");
            // Demolishing a suspended block may leave the ceiling it was propping up free to fall.
            if (_environmentCoordinator != null
                && _environmentCoordinator.OnVoxelChanged(address, out IReadOnlyList<VoxelWrite> collapseWrites, (uint)CurrentAbilityTick)
                && !ApplyEnvironmentalWrites(collapseWrites)) return false;
            if (!TryFellUnsupportedTree(address)) return false;
            DropUnsupportedGrowth(address);
            // The rugs beside the cleared cell are retiled so each run matches its surroundings again.
            RetileRugsAround(address);
            // The forage and mastery suffixes are appended after the base text; each is empty when
            // it awards nothing.
            _statusMessage = (materialIsNone
                ? "Đã phá khối; khối này không rơi ra gì."
                : "Đã phá voxel; vật phẩm đang chờ nhặt.") + ForageFrom(brokenVoxel) + AwardGatheringMastery(brokenVoxel, address);
            // Removing a built storage voxel releases its held contents rather than deleting them.
            ReleaseContainerAt(address);
            // Loot rolled before the break is spilled only now that the voxel is gone; it is null
            // for anything except an unopened world chest.
            SpillWorldChest(address, unopenedChestLoot);
            return true;
}

        /// <summary>
        /// Uses the same mutation-scope wrapping as TryBreak.
        /// </summary>
        public bool TryPickup(EntityId dropEntity)
        {
            if (!TryEnterTemplateRootSceneMutation()) return false;
            try { return TryPickupCore(dropEntity); }
            finally { ExitTemplateRootSceneMutation(); }
        }

        bool TryPickupCore(EntityId dropEntity)
        {
            // The drop's revision and the inventory revision go with the command, so a drop
            // already taken or an inventory changed in the meantime is rejected. The drop view is
            // removed only on acceptance.
            if (!IsReady || !_drops.TryGet(dropEntity, out DroppedItemSnapshot drop) || _inventory == null) return false;
            WorldCommandResult result = Execute(new PickupDropCommand(
                dropEntity,
                drop.Revision,
                _inventory.Revision));
            if (!result.IsAccepted)
            {
                SetRejectedStatus(result.Message);
                return false;
            }
            ApplyInventory(result.Inventory);
            RemoveDropView(dropEntity);
            return CompleteAcceptedAction("Đã nhặt vật phẩm vào hotbar.");
        }

        /// <summary>
        /// Places using the default gesture.
        /// </summary>
        public bool TryPlace(VoxelChunk chunk, int voxelIndex)
        {
            return TryPlace(chunk, voxelIndex, VoxelPlacementGesture.Default);
        }

        /// <summary>
        /// Places the selected hotbar block at the given cell. The furniture-room and plant-ground
        /// checks run before the mode branch, so they also apply in Creative, where the creative
        /// edit path replaces the command and only rug retiling follows.
        /// </summary>
        public bool TryPlace(VoxelChunk chunk, int voxelIndex, VoxelPlacementGesture gesture)
        {
            BlockEditCheckpoint?.Invoke("place.entry");
            if (!TryGetAddress(chunk, voxelIndex, out VoxelAddress address) || _inventory == null) return false;
            if (!CheckFurnitureRoom(address, gesture)) return false;
            if (!CheckPlantGround(address)) return false;
            // A Creative world places through the creative edit path.
            if (_selectedGameplayMode == WorldGameplayMode.Creative)
            {
                bool placedInCreative = TryCreativeVoxelEdit(address, CreativeOperation.PlaceVoxel, gesture);
                if (placedInCreative) RetileRugsAround(address);
                return placedInCreative;
            }
            IxdeZaBlockAudio.Cue cue = _blockAudio.Capture(_backend, address, _inventory, _itemBlockCatalog, true);
            BlockEditCheckpoint?.Invoke("place.capture");
            // The gesture goes with the command together with the chunk and inventory revisions,
            // so the authority receives the face and direction details and can reject stale edits.
            WorldCommandResult result = Execute(new PlaceSelectedVoxelCommand(
                address,
                _chunkRevisions.GetRevision(address.Chunk),
                _inventory.Revision,
                gesture));
            BlockEditCheckpoint?.Invoke("place.authority");
            if (!result.IsAccepted)
            {
                SetRejectedStatus(result.Message);
                return false;
            }
            // Follow-ups run only after acceptance. The environment check at the end can report
            // false after the voxel has already been placed.
            ApplyInventory(result.Inventory);
            BlockEditCheckpoint?.Invoke("place.inventory");
            RecordPlacedContainer(address);
            RetileRugsAround(address);
            _blockAudio.Play(cue);
            _voxelVfx?.Place(address);
            BlockEditCheckpoint?.Invoke("place.audio");
            if (_environmentCoordinator != null
                && _environmentCoordinator.OnVoxelChanged(address, out IReadOnlyList<VoxelWrite> wedgeAnchorCollapse, (uint)CurrentAbilityTick)
                && !ApplyEnvironmentalWrites(wedgeAnchorCollapse)) return false;
            return CompleteAcceptedAction("Đã đặt voxel từ ô hotbar đang chọn.");
        }

        /// <summary>
        /// True when the held item binds to a slab voxel and the hit voxel is the matching half of
        /// the same slab family, hit on its open side: a lower slab hit on its top face, or an
        /// upper slab hit on its bottom face. A missing catalog, an empty slot, a non-slab item or
        /// an unreadable voxel gives false.
        /// </summary>
        bool ShouldMergeSelectedSlab(InventorySnapshot inventory, VoxelAddress hitAddress, VoxelPlacementGesture gesture)
        {
            if (inventory == null || _shapePlacementCatalog == null || _itemBlockCatalog == null) return false;
            ItemStack stack = inventory.GetSlot(inventory.SelectedHotbarSlot);
            if (stack.IsEmpty || !_itemBlockCatalog.TryGetByItem(stack.Item, out ItemBlockBinding binding)
                || !_shapePlacementCatalog.TryGetPlacement(binding.Voxel, out VoxelShapePlacementDefinition placement)
                || placement.Kind != VoxelShapePlacementKind.Slab
                || !VoxelCallers.TryRead(hitAddress, out VoxelValue hitValue)) return false;
            return (hitValue.Content == placement.Family.LowerSlab && gesture.HitFace == VoxelHitFace.Top)
                || (hitValue.Content == placement.Family.UpperSlab && gesture.HitFace == VoxelHitFace.Bottom);
        }

        // While a creative publication is pending the hotbar holds still.
        public bool TrySelectHotbar(int slot)
        {
            if (RejectPendingCreativePublication()) return false;
            if (!IsReady || _inventory == null || slot < 0 || slot >= _inventory.HotbarSlotCount) return false;
            // Selecting the slot that is already selected succeeds without a command or a status
            // change.
            if (_inventory.SelectedHotbarSlot == slot) return true;
            WorldCommandResult result = Execute(new SelectHotbarSlotCommand(slot, _inventory.Revision));
            if (!result.IsAccepted)
            {
                SetRejectedStatus(result.Message);
                return false;
            }
            ApplyInventory(result.Inventory);
            // Slots are zero-based internally, so slot 0 is shown to the player as 1.
            return CompleteAcceptedAction("Đã chọn ô hotbar " + (slot + 1) + ".");
        }

        // Inventory panel drag-moves follow the same rule as hotbar selection.
        public bool TryMoveInventoryStack(uint revision, int source, int destination, ushort quantity)
        {
            if (RejectPendingCreativePublication()) return false;
            // Only the source index is range-checked here; the destination and quantity are left
            // to the inventory store.
            if (!IsReady || _inventory == null || source < 0 || source >= _inventory.SlotCount) return false;
            ItemStack moving = _inventory.GetSlot(source);
            ItemCatalogEntry entry;
            if (moving.IsEmpty || !_itemCatalog.TryGet(moving.Item, out entry)) return false;
            // The caller's revision is used instead of the current one, so a move planned against
            // an older view of the inventory is rejected. The moving item's catalog maximum is the
            // stack limit passed to the move.
            if (!_inventories.TryMoveStack(_actor, revision, source, destination, quantity,
                    entry.MaximumStack, out InventorySnapshot snapshot, out InventoryMutationError status))
            {
                SetRejectedStatus("Không thể chuyển đồ: " + status);
                return false;
            }
            ApplyInventory(snapshot);
            return CompleteAcceptedAction("Đã chuyển vật phẩm.");
        }

        // Whether the current stocks and reachable station would accept this
        // recipe right now.
        public CraftingTransactionStatus? CaptureCraftingRequirements(ContentKey recipeKey)
        {
            // Returns null when the recipe cannot be checked at all; otherwise returns the
            // authority's status.
            ContentHandle recipe;
            if (!IsReady || _craftingAuthority == null || !recipeKey.IsValid ||
                !_content.TryResolve(recipeKey, out recipe)) return null;
            ContentHandle station = default;
            float present = 0f;
            ResolvedCraftingRecipeDefinition definition;
            // The required station is passed only when one is found nearby, together with the
            // value measured into present. Otherwise no station and zero are passed.
            if (_activePack.TryGetCraftingRecipe(recipe, out definition)
                && TryFindNearStation(definition.RequiredStation, out present))
                station = definition.RequiredStation;
            ContentHandle handStation;
            // The hand-station check runs only when a recipe definition was obtained; a hand
            // station that is too far away gives InvalidStation before the authority is asked.
            if (definition != null)
            {
                // A hand recipe needs its station nearby.
                handStation = HandRecipeStation(definition);
                if (handStation.IsValid && !IsHandRecipeStationNear(definition, handStation))
                    return CraftingTransactionStatus.InvalidStation;
            }
            return _craftingAuthority.CheckRequirements(recipe, default, 0, station, station.IsValid ? 1 : 0,
                present).Status;
        }

        // A holding station takes the whole requested batch at once; other recipes craft
        // one batch at a time through the command path.
        public bool TryCraftRecipe(ContentKey recipeKey, uint expectedInventoryRevision, int quantity)
        {
            // Quantity is clamped to 1..99, so a request for 0 crafts once and a request for 150
            // crafts 99.
            quantity = Mathf.Clamp(quantity, 1, 99);
            // Learning gates the whole batch exactly as it gates the single case.
            ContentHandle learncheck; ResolvedCraftingRecipeDefinition learndef;
            // The unlearned and away-from-station rejections run before both paths below. A recipe
            // that fails to resolve here falls through and is rejected by the single craft.
            if (IsReady && _activePack != null && recipeKey.IsValid
                && _content.TryResolve(recipeKey, out learncheck) && _activePack.TryGetCraftingRecipe(learncheck, out learndef)
                && (RejectUnlearnedStationRecipe(learndef) || RejectHandRecipeAwayFromStation(learndef))) return false;
            ContentHandle recipe;
            ResolvedCraftingRecipeDefinition definition;
            // Holding-station recipes skip the per-copy loop and load the whole clamped quantity
            // in one call.
            if (IsReady && _activePack != null && recipeKey.IsValid
                && _content.TryResolve(recipeKey, out recipe)
                && _activePack.TryGetCraftingRecipe(recipe, out definition)
                && definition.RequiredStation.IsValid
                && HoldingStations.Contains(definition.RequiredStation))
            {
                if (RejectPendingCreativePublication() || _craftingAuthority == null || _inventory == null) return false;
                return TryLoadHoldingStation(recipe, definition, quantity);
            }
            // The first copy uses the caller's expected revision; later copies use the inventory's
            // current revision, because each accepted craft changes it.
            if (!TryCraftRecipe(recipeKey, expectedInventoryRevision)) return false;
            // Station and bench work run on their own clock, so the remaining copies queue behind them.
            if (_stationWork.IsWorking) { _stationWorkRemaining = quantity - 1; return true; }
            if (IsBenchWorkUnderWay) { _benchRemaining = quantity - 1; return true; }
            int crafted = 1;
            string first = _statusMessage;
            // The loop stops at the first refused craft. first keeps the status text of the latest
            // accepted craft, because a refusal overwrites _statusMessage.
            while (crafted < quantity && TryCraftRecipe(recipeKey, _inventory.Revision))
            {
                crafted++;
                first = _statusMessage;
            }
            // A modal notice from the first craft would otherwise stall the whole batch: the
            // status line carries this outcome instead of a notification per craft.
            if (crafted < quantity) _playerNotification = IxdeZaUiMessage.None;
            // With 3 crafted, the text becomes the count prefix plus that message; with 1, it is
            // the message alone. True is returned even if later copies were refused.
            _statusMessage = crafted > 1 ? "Đã làm " + crafted + " lần. " + first : first;
            return true;
        }

        // While the pack layout is unconfirmed the inventory holds still, so a craft
        // can never race the creative stamp for the revision it names.
        public bool TryCraftRecipe(ContentKey recipeKey, uint expectedInventoryRevision)
        {
            if (RejectPendingCreativePublication()) return false;
            ContentHandle recipe;
            ResolvedCraftingRecipeDefinition definition;
            // An unknown key, a missing authority or inventory, or a recipe outside the active
            // pack all produce the same rejection.
            if (!IsReady || _craftingAuthority == null || _inventory == null || !recipeKey.IsValid
                || !_content.TryResolve(recipeKey, out recipe)
                || !_activePack.TryGetCraftingRecipe(recipe, out definition))
            {
                SetRejectedStatus("Công thức chế tạo không thuộc nội dung đang hoạt động.");
                return false;
            }
            if (RejectUnlearnedStationRecipe(definition) || RejectHandRecipeAwayFromStation(definition)) return false;

            ItemCatalogEntry stackEntry;
            // The result item must have a catalog entry, and its maximum stack is passed as the
            // limit for the crafted output.
            if (!_itemCatalog.TryGet(definition.ResultItem, out stackEntry))
            {
                SetRejectedStatus("Thành phẩm không thuộc item catalog đang hoạt động.");
                return false;
            }
            // A station recipe is handed to its station; only a recipe without one crafts here at once.
            if (definition.RequiredStation.IsValid)
            {
                // For other stations, bench work is tried first; station work starts only when the
                // bench did not start and was not already busy.
                if (!HoldingStations.Contains(definition.RequiredStation))
                {
                    bool alreadyWorking;
                    return StartBenchRecipe(definition, out alreadyWorking)
                        || !alreadyWorking && StartStationWork(recipe, definition);
                }
                return TryLoadHoldingStation(recipe, definition, 1);
            }

            // Only stationless recipes reach this point, so the station stays default and the
            // count and distance are zero.
            ContentHandle station;
            float nearDistance;
            station = default;
            nearDistance = 0f;
            CraftingTransactionResult result = _craftingAuthority.TryCraft(
                _actor,
                recipe,
                default,
                0,
                station,
                station.IsValid ? 1 : 0,
                nearDistance,
                expectedInventoryRevision,
                stackEntry.MaximumStack);
            if (!result.IsAccepted || result.InventorySnapshot == null)
            {
                SetRejectedStatus("Không thể chế tạo: " + result.Message);
                return false;
            }

            ApplyInventory(result.InventorySnapshot);
            // The status names the result by its localized name when one exists, otherwise by its
            // key, followed by any mastery award text.
            ContentKey resultKey = _content.GetDeclaration(definition.ResultItem).Key;
            string itemName = BuiltInItemPresentationNames.TryGet(resultKey, true, out string display
                ) ? display : resultKey.Value;
            return CompleteAcceptedAction("Đã chế tạo " + definition.ResultQuantity + " × " + itemName + "." + AwardCraftMastery(result));
        }

        // A Creative grant stages the item on a copy of the inventory and commits it
        // as a creative inventory mutation.
        public IxdeZaPlayerUiSubmissionStatus GrantCreativeItem(ContentKey itemKey, ushort quantity)
        {
            // When the begin step blocks the grant, its status is returned as is; baseline and
            // operationSequence also come from that step.
            if (!TryBeginCreativeInventoryMutation(CreativeOperation.GrantItems, out InventorySnapshot baseline, out ulong operationSequence, out IxdeZaPlayerUiSubmissionStatus blocked)) return blocked;
            ContentHandle item;
            ItemCatalogEntry entry;
            // The key must resolve to Item-kind content that has a catalog entry, and the quantity
            // must be nonzero.
            if (!itemKey.IsValid || quantity == 0 || !_content.TryResolve(itemKey, out item)
                || _content.GetDeclaration(item).Kind != ContentKind.Item || !_itemCatalog.TryGet(item, out entry))
            {
                SetRejectedStatus("Vật phẩm sáng tạo không thuộc catalog đang hoạt động.");
                return IxdeZaPlayerUiSubmissionStatus.Failed;
            }
            // The grant is tried on a scratch store restored from the baseline, so an add that
            // does not fit is detected without touching the live inventory. The staged snapshot is
            // then passed to the commit.
            var stage = new InventoryStore();
            stage.RestoreExact(baseline);
            if (!stage.TryAdd(_actor, baseline.Revision, new ItemStack(item, quantity), entry.MaximumStack,
                    out InventorySnapshot grantedAfter, out InventoryMutationError status))
            {
                SetRejectedStatus("Không thể cấp vật phẩm sáng tạo: " + status + ".");
                return IxdeZaPlayerUiSubmissionStatus.Failed;
            }
            // The mutation record carries the identity session's owner, lineage and stream id, the
            // operation sequence, the item key, the quantity and the baseline revision it was
            // staged against.
            var mutation = CreativeInventoryMutation.GrantItems(_identitySession.Owner, _identitySession.DurableLineage,
                _identitySession.CreativeOperationStreamId, operationSequence, itemKey, quantity, baseline.Revision);
            return CommitCreativeInventoryMutation(mutation, grantedAfter,
                new CreativeInventoryReceiptResult(grantedAfter.Revision, -1, quantity),
                "Đã cấp " + quantity + " × " + itemKey.Value + ".");
        }
    }
}
