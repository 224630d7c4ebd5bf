/*
 * Runs the household furniture of the Isekai pack: it chooses a bed as the respawn point, checks
 * room for two-cell pieces, and keeps chests and wardrobes as rows in the active dimension's
 * workstation store. A container's row is registered when it is placed or first opened, and a
 * world chest is filled from a seeded loot roll only at that first registration. The open
 * container is tracked by address, dimension and piece. ServiceHousehold closes it when the panel
 * shuts, the player walks off or the voxel vanishes, and a timed sweep releases rows whose voxel
 * stays missing. Moves between bag and container go through revision-checked store and inventory
 * calls, and a put or add undoes the first half when the second half fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        // Where to wake after a death: the bed the player last slept in, held only while
        // it lies in the active dimension and its voxel still stands there. No held bed,
        // or the bed gone, falls through (false) to the ordinary start.
        private bool TryGetBedRespawnPoint (out UnityEngine.Vector3 point) {
            // The point is zeroed first so the out value is set on every false return.
            point = UnityEngine.Vector3.zero;
            // An invalid anchor or one in another dimension just falls through; the anchor is not
            // cleared, so it applies again once the player is back in its dimension.
            if (!_respawnAnchor.IsValid || _respawnAnchor.Dimension != ActiveDimension)
                return false;
            // The bed is checked only when its cell can be read. If the read fails, the held
            // anchor is used as it stands.
            if (VoxelCallers.TryRead(_respawnAnchor.Anchor, out var held)) {
                // The declaration key of whatever now stands at the anchor must equal the recorded
                // bed voxel. An empty cell or a different voxel clears the anchor for good.
                if (held.IsEmpty || _content.GetDeclaration(held.Content).Key
                        != _respawnAnchor.AnchorVoxel) {
                    _respawnAnchor = default;
                    _statusMessage = "Giường của bạn không còn nữa; bạn tỉnh lại ở chỗ cũ.";
                    return false;
                }
            }
            var bed = CellOf(_respawnAnchor.Anchor);
            // The point is the centre of the cell one above the bed's base. For example, a bed at
            // (10, 4, -3) gives (10.5, 5, -2.5).
            point = new UnityEngine.Vector3(bed.x + 0.5f, bed.y + 1f, bed.z + 0.5f);
            return true;
        }

        // A two-cell piece needs its second cell free too; a placement into a cell
        // another piece already holds, or without room for the second cell, is
        // refused in words.
        private bool CheckFurnitureRoom(VoxelAddress address, VoxelPlacementGesture gesture)
        {
            // The room rules apply only to the Isekai pack with content loaded; any other setup
            // places freely.
            if (_selectedPack != IxdeZaBuiltInPack.Isekai || _content == null) {
                return true;
            }

            var cell = CellOf(address);
            // The aimed cell may already be the second cell of a standing bed or wardrobe, and
            // that refuses the placement whatever item is held.
            if (TryFindPieceReserving(cell, out var over)) {
                SetRejectedStatus("Không thể đặt: chỗ này là một phần của " +
                    over.VietnameseName.ToLowerInvariant() + ".");
                return false;
            }

            // Without an inventory or item-to-block catalog the placed piece cannot be known, so
            // the placement is allowed.
            if (_inventory == null || _itemBlockCatalog == null) {
                return true;
            }

            // The stack in the selected hotbar slot is taken as the thing being placed. An empty
            // slot, an item with no block, or a voxel that is not furniture passes with no room
            // check.
            var itemStack = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
            if (itemStack.IsEmpty || !_itemBlockCatalog.TryGetByItem(
                    itemStack.Item, out var binding) || !IsekaiFurnitureContent.TryGetByVoxel(
                    _content.GetDeclaration(binding.Voxel).Key, out var piece, out _)) {
                return true;
            }

            // Masking with 3 folds any yaw count into 0..3 under two's complement, so -1 becomes 3
            // and 5 becomes 1.
            var turn = gesture.YawQuarterTurns & 3;
            // A piece with no extra cell for this turn is single-cell and needs no further room.
            if (!IsekaiFurnitureContent.TryGetExtraCell(piece, turn,
                    out var extraX, out var extraY, out var extraZ)) {
                return true;
            }

            var extra = StructureWorldAddress(cell.x + extraX, cell.y + extraY, cell.z + extraZ);
            // The second cell must be readable, empty and not reserved by another piece. A cell
            // that cannot be read counts as no room.
            if (VoxelCallers.TryRead(extra, out var beyond) && beyond.IsEmpty &&
                    !TryFindPieceReserving(CellOf(extra), out _)) {
                return true;
            }

            // Only beds get the bed message; every other two-cell piece gets the wardrobe wording.
            SetRejectedStatus(piece.PieceKind == IsekaiFurnitureContent.Kind.Bed
                ? "Không đủ chỗ: giường dài hai ô, ô phía trước mặt bạn cũng phải trống."
                : "Không đủ chỗ: tủ cao hai ô, ô phía trên cũng phải trống.");
            // Besides the status text, the UI gets an error-level feedback flash.
            _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected,
                IxdeZaUiMessageSeverity.Error);
            return false;
        }

        // A cell is held by a bed whose second cell, turned any of the four ways,
        // reaches it, or by a wardrobe standing directly below it.
        private bool TryFindPieceReserving(
            Vector3Int cell,
            out IsekaiFurnitureContent.Piece holder)
        {
            holder = default;
            // For each of the four turns, a bed reaching this cell would have its anchor at this
            // cell minus that turn's look offset. It counts only if the bed found there faces that
            // same turn, so a neighbouring bed facing elsewhere does not reserve this cell.
            for (var turn = 0; turn < 4; turn++) {
                var (extraDeltaX, extraDeltaZ) = IsekaiFurnitureContent.LookOf(turn);
                var entry = StructureWorldAddress(
                    cell.x - extraDeltaX,
                    cell.y,
                    cell.z - extraDeltaZ);
                if (TryReadFurniture(entry, out var piece, out var entryTurn, out _) &&
                    piece.PieceKind == IsekaiFurnitureContent.Kind.Bed && entryTurn == turn) {
                    holder = piece;
                    return true;
                }
            }

            // The cell at y - 1 is read, so a wardrobe standing one cell lower reserves this cell.
            // Chests reserve nothing.
            var above = StructureWorldAddress(cell.x, cell.y - 1, cell.z);
            if (TryReadFurniture(above, out var cabinet, out _, out _) &&
                cabinet.PieceKind == IsekaiFurnitureContent.Kind.Wardrobe) {
                holder = cabinet;
                return true;
            }

            return false;
        }

        // Opens a chest or wardrobe in the active world; the first opening of a world
        // chest fills it from its loot roll. Creative mode keeps no containers.
        private bool OpenContainer(
            VoxelAddress address,
            IsekaiFurnitureContent.Piece piece,
            ContentHandle voxel)
        {
            // Every path returns true, refusals included; a refusal shows only through the status
            // text.
            if (_selectedGameplayMode == WorldGameplayMode.Creative)
            {
                SetRejectedStatus("Chế độ Sáng tạo không dùng rương hay tủ để cất đồ.");
                return true;
            }

            var store = ActiveContainers(true);
            if (store == null)
            {
                SetRejectedStatus("Thế giới này chưa giữ được đồ trong rương.");
                return true;
            }

            // The first opening of an unregistered address registers it, capped by ContainerCount
            // against StructureTidyLargestFloatingGroup. Hitting the cap or a failed register
            // refuses the opening.
            if (!store.TryGet(address, out var row))
            {
                if (ContainerCount >= StructureTidyLargestFloatingGroup ||
                    !store.TryRegister(address, voxel, piece.Slots, out row, out _))
                {
                    SetRejectedStatus("Không mở được: " + piece.VietnameseName +
                        " này không giữ thêm được đồ.");
                    return true;
                }

                // Only a chest registered here is filled, and only once. Wardrobes start empty,
                // and chests already registered at placement by RecordPlacedContainer get no loot
                // roll.
                if (piece.PieceKind == IsekaiFurnitureContent.Kind.Chest)
                {
                    row = FillWorldChest(store, address, row);
                }
            }

            // Any previous container is closed first, so its lid plays backwards before the cached
            // animator is replaced by the new one.
            CloseContainer();
            _hasOpenContainer = true;
            _openContainerAddress = address;
            // The dimension is saved so that TryGetOpenContainer and ServiceHousehold drop the
            // container once the player is in another dimension.
            _openContainerDimension = ActiveDimension;
            _openContainerPiece = piece;
            PlayContainerMotion(address, true);
            _playerUi?.OpenContainer();
            Debug.Log("IXDEZA_CONTAINER opened kind=" + piece.KindToken +
                " species=" + piece.Species + " cell=" + CellOf(address) +
                " slots=" + row.Slots.Count);
            return true;
        }

        /// <summary>
        /// Registers a freshly placed chest or wardrobe at once, so it is not mistaken for an
        /// unopened world chest and is never filled with loot. If there is no store, the row
        /// already exists or the cap is reached, it is silently skipped.
        /// </summary>
        private void RecordPlacedContainer(VoxelAddress address)
        {
            if (_selectedPack != IxdeZaBuiltInPack.Isekai ||
                _selectedGameplayMode == WorldGameplayMode.Creative)
            {
                return;
            }

            if (!TryReadFurniture(address, out var piece, out _, out var voxel) ||
                !piece.IsContainer)
            {
                return;
            }

            var store = ActiveContainers(true);
            if (store == null || store.TryGet(address, out _) ||
                ContainerCount >= StructureTidyLargestFloatingGroup)
            {
                return;
            }

            if (store.TryRegister(address, voxel, piece.Slots, out _, out _))
            {
                Debug.Log("IXDEZA_CONTAINER placed kind=" + piece.KindToken +
                    " cell=" + CellOf(address));
            }
        }

        /// <summary>
        /// A chest voxel with no store row, or no store at all, counts as unopened. Other packs and
        /// Creative mode never report one.
        /// </summary>
        private bool IsUnopenedWorldChest(VoxelAddress address)
        {
            if (_selectedPack != IxdeZaBuiltInPack.Isekai ||
                _selectedGameplayMode == WorldGameplayMode.Creative)
            {
                return false;
            }

            if (!TryReadFurniture(address, out var piece, out _, out _) ||
                piece.PieceKind != IsekaiFurnitureContent.Kind.Chest)
            {
                return false;
            }

            var store = ActiveContainers(false);
            return store == null || !store.TryGet(address, out _);
        }

        // Rolls the fixed generation seed through the loot table for the dimension,
        // and keeps each stack only while its key resolves to an item - a loot line
        // naming anything else drops out exactly as an unresolved key does.
        private List<(ContentKey Key, int Quantity, int Ordinal)> RollWorldChest(
            VoxelAddress address)
        {
            // With no content loaded the roll is empty.
            var rolled = new List<(ContentKey, int, int)>();
            if (_content == null)
            {
                return rolled;
            }

            var cell = CellOf(address);
            // The roll depends only on the dimension's table, the generation seed (0 when unset)
            // and the cell. The same chest therefore rolls the same stacks whether it is opened or
            // broken first.
            var drops = IsekaiChestLoot.Roll(IsekaiChestLoot.TableFor(ActiveDimension),
                _identityGenerationSeed ?? 0u, cell.x, cell.y, cell.z,
                27, 16);
            foreach (var (ordinal, key, quantity) in drops)
            {
                // Lines whose key does not resolve or whose declaration is not an item are
                // skipped, so fill and spill see the same filtered list.
                if (!_content.TryResolve(key, out var handle) ||
                    _content.GetDeclaration(handle).Kind != ContentKind.Item)
                {
                    continue;
                }

                rolled.Add((key, quantity, ordinal));
            }

            return rolled;
        }

        /// <summary>
        /// Puts each rolled stack into the slot its ordinal names and returns the row after the
        /// last successful put.
        /// </summary>
        private WorkstationSnapshot FillWorldChest(
            WorkstationStore store,
            VoxelAddress address,
            WorkstationSnapshot kept)
        {
            var stacks = 0;
            foreach (var drop in RollWorldChest(address))
            {
                // Resolve is used without a try because RollWorldChest has already kept only keys
                // that resolve.
                var handle = _content.Resolve(drop.Key);
                var most = MostOf(handle);
                var stack = new ItemStack(
                    handle,
                    (ushort)Math.Max(1, Math.Min(drop.Quantity, most)));
                if (store.TryPut(
                        address,
                        kept.Revision,
                        drop.Ordinal,
                        stack,
                        most,
                        out var after,
                        out _))
                {
                    // Each put needs the current revision, so the returned snapshot is carried
                    // into the next put. A failed put keeps the old row and that drop is lost.
                    kept = after;
                    stacks++;
                }
            }

            Debug.Log("IXDEZA_CONTAINER world chest filled cell=" + CellOf(address) +
                " stacks=" + stacks + " dimension=" + ActiveDimension);
            return kept;
        }

        // Destroying a world chest brings its ungenerated contents with it: the roll
        // drops at the chest's centre.
        private void SpillWorldChest(
            VoxelAddress address,
            List<(ContentKey Key, int Quantity, int Ordinal)> rolled)
        {
            // A null or empty roll drops nothing.
            if (rolled == null || rolled.Count == 0)
            {
                return;
            }

            // Ordinals are stripped and quantities pass unclamped, unlike in FillWorldChest.
            var drops = new List<(ContentKey Key, int Quantity)>(rolled.Count);
            foreach (var (key, quantity, _) in rolled)
            {
                drops.Add((key, quantity));
            }
            // Everything drops at the workstation centre of the chest's cell.
            DropItemsAtCore(drops, WorkstationWorldCentre(address));
        }

        private void CloseContainer()
        {
            // Closing twice does nothing. The address and piece fields keep their old values, but
            // every reader checks _hasOpenContainer first.
            if (!_hasOpenContainer)
            {
                return;
            }

            _hasOpenContainer = false;
            PlayContainerMotion(_openContainerAddress, false);
            Debug.Log("IXDEZA_CONTAINER closed cell=" + CellOf(_openContainerAddress));
        }

        private void PlayContainerMotion(VoxelAddress address, bool opening)
        {
            if (environment == null)
            {
                return;
            }

            // On closing, the Animation cached at opening is reused. A new lookup through the
            // voxel's game object happens only when opening or when nothing is cached.
            var animator = _openContainerMotion;
            if (opening || animator == null)
            {
                var cell = CellOf(address);
                var view = environment.GetVoxelGameObject(
                    new Vector3d(cell.x + 0.5, cell.y + 0.5, cell.z + 0.5));
                animator = view != null ? view.GetComponentInChildren<UnityEngine.Animation>() : null;
            }
            // The animator stays cached only while the container is open.
            _openContainerMotion = opening ? animator : null;

            // A voxel view without an Animation component or clip plays no motion.
            if (animator == null || animator.clip == null)
            {
                return;
            }

            var clipName = animator.clip.name;
            var state = animator[clipName];
            if (state == null)
            {
                return;
            }

            // ClampForever holds the last frame, so an opened lid stays open after the clip ends.
            state.wrapMode = WrapMode.ClampForever;
            // Reverse from where the lid actually stands, idle or in full sail:
            // running the other way makes the clip's own blends open again, just
            // backwards, rather than snapping a stopped lid up to its start.
            var at = animator.IsPlaying(clipName) ? state.time : (opening ? 0f : state.length);
            state.speed = opening ? 1f : -1f;
            animator.Play(clipName);
            // The start time is clamped into the clip so that a time held past its end still lands
            // within the clip.
            state.time = Mathf.Clamp(at, 0f, state.length);
        }

        /// <summary>Keeps the open chest honest against the world: closed when its
        /// panel is shut, when the player stands too far off or in another dimension,
        /// or when its own voxel is gone. Every two seconds the stored containers
        /// are swept as well.</summary>
        private void ServiceHousehold()
        {
            if (_hasOpenContainer)
            {
                // With no player UI the panel counts as open, so only distance, dimension and the
                // voxel can close the container.
                var uiOpen = _playerUi == null || _playerUi.IsContainerShown;
                // The reach check is squared, with a 6-unit radius. Standing 5 away gives 25 ≤ 36
                // and stays open; 7 away gives 49 and closes.
                var near = _openContainerDimension == ActiveDimension &&
                    controller != null &&
                    ((controller.transform.position -
                            WorkstationWorldCentre(_openContainerAddress)).sqrMagnitude
                        <= 6f * 6f);
                bool present;
                {
                    // Unlike the sweep, a cell that cannot be read counts as gone here, and only
                    // emptiness is checked, not which voxel stands there.
                    present = VoxelCallers.TryRead(
                        _openContainerAddress,
                        out var around) && !around.IsEmpty;
                }

                if (!uiOpen || !near || !present)
                {
                    // The panel is told to close only if it is still shown.
                    if (uiOpen && _playerUi != null)
                    {
                        _playerUi.ClosePanel();
                    }

                    CloseContainer();
                }
            }

            // The sweep runs at most every 2 seconds of real time, so it is unaffected by time
            // scale.
            if (Time.realtimeSinceStartup - _containerSweepAt < 2f)
            {
                return;
            }

            _containerSweepAt = Time.realtimeSinceStartup;
            SweepContainers();
        }

        // A store row whose voxel is found gone at two sweeps in a row is released
        // with a spill, the way a broken chest would have given. A voxel that cannot
        // be read counts as still standing.
        private void SweepContainers()
        {
            var store = ActiveContainers(false);
            // With no rows, a world that is not ready or arrival still held, all strike counts are
            // cleared. Strikes therefore count only over back-to-back sweeps in a ready world.
            if (store == null || store.Count == 0 || !IsReady || IsTravelArrivalHeld)
            {
                _containerMissing.Clear();
                return;
            }

            var rows = store.CaptureAll();
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // A read failure, or the same content still standing, resets the strikes. A
                // different non-empty voxel counts as missing just like an empty cell.
                if (!VoxelCallers.TryRead(row.Origin, out var present) ||
                    (!present.IsEmpty && present.Content == row.Station))
                {
                    _containerMissing.Remove(row.Origin);
                    continue;
                }

                // A missing entry reads as 0. The first miss stores 1 and the second in a row
                // releases the row, so release comes about 2 to 4 seconds after removal.
                _containerMissing.TryGetValue(row.Origin, out var strikes);
                if (++strikes < 2)
                {
                    _containerMissing[row.Origin] = strikes;
                    continue;
                }

                _containerMissing.Remove(row.Origin);
                ReleaseWorkstation(
                    store,
                    row,
                    "Rương/tủ đã bị dỡ, đồ cất bên trong rơi ra tại chỗ.");
            }
        }

        // Breaking a container spills what it holds: open or not, it rolls out
        // against the world the moment its voxel is gone.
        private void ReleaseContainerAt(VoxelAddress address)
        {
            var store = ActiveContainers(false);
            // Unregistered addresses, such as never-opened world chests, release nothing here.
            if (store == null || !store.TryGet(address, out var gone))
            {
                return;
            }

            // If this is the open container, its panel and lid are closed before the row is
            // released.
            if (_hasOpenContainer && _openContainerAddress.Equals(address))
            {
                if (_playerUi != null && _playerUi.IsContainerShown)
                {
                    _playerUi.ClosePanel();
                }

                CloseContainer();
            }

            ReleaseWorkstation(
                store,
                gone,
                "Đã phá " + DisplayNameOfVoxel(gone.Station).ToLowerInvariant() +
                "; đồ cất bên trong rơi ra tại chỗ.");
        }

        private bool TryGetOpenContainer(
            out WorkstationStore store,
            out WorkstationSnapshot row)
        {
            // The result is false when nothing is open, the container lies in another dimension or
            // its row is gone. The row is re-read on each call, so its revision is current.
            row = null;
            store = _hasOpenContainer && _openContainerDimension == ActiveDimension
                ? ActiveContainers(false)
                : null;
            return store != null && store.TryGet(_openContainerAddress, out row);
        }

        public bool TryDescribeOpenContainer(out IxdeZaContainerUiSnapshot snapshot)
        {
            // Builds one slot view per store slot plus a wearable flag per slot. An empty slot
            // gets a default key, an empty name and a quantity of 0.
            snapshot = null;
            if (!TryGetOpenContainer(out var store, out var row))
            {
                return false;
            }

            var bagSlots = new IxdeZaBenchBagSlotView[row.Slots.Count];
            var wearable = new bool[row.Slots.Count];
            for (var slot = 0; slot < bagSlots.Length; slot++)
            {
                var stack = row.Slots[slot];
                if (stack.IsEmpty)
                {
                    bagSlots[slot] = new IxdeZaBenchBagSlotView(
                        slot, default, string.Empty, 0);
                    continue;
                }

                var key = _content.GetDeclaration(stack.Item).Key;
                bagSlots[slot] = new IxdeZaBenchBagSlotView(
                    slot, key, IxdeZaItemPalette.LoadDisplayName(_content, key, true),
                    stack.Quantity);
                wearable[slot] = IsekaiFurnitureContent.IsWearable(key);
            }

            // Only a wardrobe reports the worn outfit; for chests it stays default with an empty
            // name.
            var wardrobe = _openContainerPiece.PieceKind ==
                IsekaiFurnitureContent.Kind.Wardrobe;
            var worn = wardrobe ? WornOutfit : default;
            snapshot = new IxdeZaContainerUiSnapshot(
                _openContainerPiece.VietnameseName,
                wardrobe,
                bagSlots,
                wearable,
                worn,
                worn.IsValid
                    ? IxdeZaItemPalette.LoadDisplayName(_content, worn, true)
                    : string.Empty);
            return true;
        }

        /// <summary>
        /// This is null when TryGetOpenContainer finds no open container.
        /// </summary>
        public IReadOnlyList<ItemStack> OpenContainerSlots =>
            TryGetOpenContainer(out _, out var row) ? row.Slots : null;
        /// <summary>
        /// MostOf has the method-group shape the store calls take as their per-item stack limit.
        /// </summary>
        private ushort MostOf (ContentHandle item) => WorkstationMaximumStack(item);

        /// <summary>
        /// Refuse lets a refusal be one return statement that sets the status and yields false.
        /// </summary>
        private bool Refuse(string message)
        {
            SetRejectedStatus(message);
            return false;
        }

        /// <summary>
        /// Routes a move by source and target: container to container, container to bag, bag to
        /// bag, or bag to container. wholeStack picks the full stack or a single item.
        /// </summary>
        public bool ContainerTransfer(
            bool fromContainer,
            int slot,
            bool toContainer,
            int targetSlot,
            bool wholeStack)
        {
            if (!IsReady || _inventory == null ||
                !TryGetOpenContainer(out var store, out var row))
            {
                return false;
            }

            if (fromContainer)
            {
                // A bad or empty source slot fails quietly, with no status text.
                if (slot < 0 || slot >= row.Slots.Count || row.Slots[slot].IsEmpty)
                {
                    return false;
                }

                var held = row.Slots[slot];
                var moved = wholeStack ? held.Quantity : (ushort)1;

                if (toContainer)
                {
                    if (targetSlot < 0 || targetSlot >= row.Slots.Count ||
                        targetSlot == slot)
                    {
                        return false;
                    }

                    // A stack lands among its own kind capped by the stack size,
                    // otherwise the two slots are exchanged.
                    var slots = new ItemStack[row.Slots.Count];
                    for (var index = 0; index < slots.Length; index++)
                    {
                        slots[index] = row.Slots[index];
                    }

                    // The whole slot array is copied and then changed. A stack of the same item
                    // merges up to the stack limit; anything else swaps with the target.
                    var atTarget = slots[targetSlot];
                    var most = MostOf(held.Item);
                    if (!atTarget.IsEmpty && atTarget.Item == held.Item)
                    {
                        // For example, with a stack limit of 64, a target holding 60 and 10 being
                        // moved, room is 4, so the target becomes 64 and 6 stay behind. A full
                        // target gives room 0 and is refused.
                        var room = Math.Min(moved, most - atTarget.Quantity);
                        if (room <= 0)
                        {
                            return Refuse("Ô đó đã đầy.");
                        }

                        slots[targetSlot] = new ItemStack(
                            held.Item, (ushort)(atTarget.Quantity + room));
                        slots[slot] = held.Quantity == room
                            ? ItemStack.Empty
                            : new ItemStack(held.Item, (ushort)(held.Quantity - room));
                    }
                    else
                    {
                        slots[targetSlot] = held;
                        slots[slot] = atTarget;
                    }

                    // The new array is submitted against the row's revision, and the store's
                    // answer is returned without status text.
                    return store.TryRearrange(
                        row.Origin,
                        row.Revision,
                        slots,
                        MostOf,
                        out _,
                        out _);
                }

                // The container gives first. The returned snapshot holds the revision needed to
                // undo the take.
                if (!store.TryTake(
                        row.Origin, row.Revision, slot, moved, out var given, out var taken, out _))
                {
                    return false;
                }

                if (_inventories.TryAdd(
                        _actor, _inventory.Revision, given, MostOf(given.Item),
                        out var bagged, out _))
                {
                    ApplyInventory(bagged);
                    return true;
                }

                // The bag cannot take it: the stack goes back into its own slot.
                store.TryPut(
                    taken.Origin, taken.Revision, slot, given, MostOf(given.Item),
                    out _, out _);
                return Refuse("Túi đã đầy.");
            }

            if (slot < 0 || slot >= _inventory.SlotCount)
            {
                return false;
            }

            var fromBag = _inventory.GetSlot(slot);
            if (fromBag.IsEmpty)
            {
                return false;
            }

            // A move from bag to bag always moves the full stack, whatever wholeStack says.
            if (!toContainer)
            {
                if (targetSlot < 0 || targetSlot >= _inventory.SlotCount ||
                    targetSlot == slot)
                {
                    return false;
                }

                if (!_inventories.TryMoveStack(
                        _actor,
                        _inventory.Revision,
                        slot,
                        targetSlot,
                        fromBag.Quantity,
                        MostOf(fromBag.Item),
                        out var rearranged,
                        out _))
                {
                    return false;
                }
                ApplyInventory(rearranged);
                return true;
            }

            var movedOut = wholeStack ? fromBag.Quantity : (ushort)1;
            var stack = new ItemStack(fromBag.Item, movedOut);
            // A target slot of -1, as ContainerStoreAll passes, means no chosen slot, so the stack
            // is deposited wherever it fits.
            var atContainer = targetSlot >= 0 && targetSlot < row.Slots.Count;
            // The chosen slot is used only if it is empty or holds the same item with room for the
            // whole amount. With a limit of 64, a slot holding 60 and 5 moved gives 65 > 64, so
            // the stack is deposited elsewhere.
            var landsBeside = atContainer && (row.Slots[targetSlot].IsEmpty ||
                              row.Slots[targetSlot].Item == stack.Item &&
                              row.Slots[targetSlot].Quantity + movedOut <= MostOf(stack.Item));
            // A first deposit call flagged true decides before the bag changes whether the stack
            // fits anywhere.
            if (!landsBeside && !store.TryDeposit(
                    row.Origin, row.Revision, new[] { stack }, MostOf, true,
                    out _, out _))
            {
                return Refuse(
                    _openContainerPiece.VietnameseName + " đã đầy.");
            }

            // The bag gives up the stack before the container receives it.
            if (!_inventories.TryRemoveFromSlot(
                    _actor, _inventory.Revision, slot, stack.Item, movedOut, out var after,
                    out _))
            {
                return false;
            }
            ApplyInventory(after);

            // The second deposit call is flagged false and placed against the row's earlier
            // revision.
            var placed = landsBeside
                ? store.TryPut(
                    row.Origin, row.Revision, targetSlot, stack,
                    MostOf(stack.Item), out _, out _)
                : store.TryDeposit(
                    row.Origin, row.Revision, new[] { stack }, MostOf, false,
                    out _, out _);
            if (placed)
            {
                return true;
            }

            // If placing fails, the stack is added back to the bag. If that also fails, only false
            // is returned.
            if (_inventories.TryAdd(
                    _actor, _inventory.Revision, stack, MostOf(stack.Item),
                    out var restored, out _))
            {
                ApplyInventory(restored);
            }
            return false;
        }

        public bool ContainerStoreAll()
        {
            if (!IsReady || _inventory == null ||
                !TryGetOpenContainer(out var store, out var row))
            {
                return false;
            }

            var stored = 0;
            // Only backpack slots are walked, so hotbar stacks are never stored.
            for (var slot = _inventory.HotbarSlotCount; slot < _inventory.SlotCount; slot++)
            {
                var stack = _inventory.GetSlot(slot);
                if (!stack.IsEmpty && ContainerTransfer(false, slot, true, -1, true))
                {
                    // Stored counts items, not stacks, using each slot's quantity as read before
                    // its transfer.
                    stored += stack.Quantity;
                }
            }

            // Nothing moved covers both an empty backpack and a full container, so one message
            // names both cases.
            if (stored <= 0)
            {
                return Refuse(
                    "Không có gì để cất (đồ trên thanh nhanh được giữ lại), hoặc rương đã đầy.");
            }

            return CompleteAcceptedAction(
                "Đã cất " + stored + " món vào " + _openContainerPiece.VietnameseName.ToLowerInvariant() + ".");
        }

        public bool ContainerTakeAll()
        {
            if (!IsReady || _inventory == null ||
                !TryGetOpenContainer(out var store, out var row))
            {
                return false;
            }

            var taken = 0;
            // Each slot index is tried in turn, and the loop bound follows the freshly read row.
            for (var slot = 0; slot < row.Slots.Count; slot++)
            {
                // Each transfer changes the row's revision, so the open container is re-read
                // before every slot. The loop stops if the container has closed.
                if (!TryGetOpenContainer(out store, out row))
                {
                    break;
                }

                if (!row.Slots[slot].IsEmpty)
                {
                    var quantity = row.Slots[slot].Quantity;
                    if (ContainerTransfer(true, slot, false, -1, true))
                    {
                        taken += quantity;
                    }
                }
            }

            // Taken counts items. Zero means the container was empty or the bag refused
            // everything.
            if (taken <= 0)
            {
                return Refuse("Không lấy được gì: rương trống hoặc túi đã đầy.");
            }

            return CompleteAcceptedAction("Đã lấy " + taken + " món ra túi.");
        }
    }
}
