/*
 * Builds and drives a uGUI window that shows a container's slots next to a fixed 36-slot bag, and
 * adds a worn-outfit area when the container is a wardrobe. Bind copies the bag views into a
 * slot-indexed array and rebuilds the whole hierarchy only when the slot count, wardrobe flag or
 * language changes. It then scales the window to the parent rect and repaints. Each cell carries a
 * SlotHandler that routes hover, clicks and drags back into the panel. The panel never moves items
 * itself: each action is raised as an event, and new contents appear only when Bind is called
 * again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    /// Opening a chest shows the chest's contents and your bag side by side.
    /// A wardrobe asks for something different: you have to look inside it, choose what to wear,
    /// and see what you are wearing now, so it also carries an outfit view.
    [DisallowMultipleComponent]
    public sealed class IxdeZaContainerPanel : MonoBehaviour
    {
        /// <summary>
        /// The first HotbarSlots entries of the bag are drawn as a separate bottom row, and the
        /// other 27 fill three rows above it.
        /// </summary>
        const int BagSlots = 36;
        const int HotbarSlots = 9;
        /// <summary>
        /// Slots past this limit get no cell. ContainerSlotCount, ContainerSlot, Press and
        /// FirstWearable still see the snapshot's full count.
        /// </summary>
        const int MaximumContainerSlots = 32;
        const int Columns = 9;
        const float Pad = 18f;
        const float Cell = 56f;
        /// <summary>
        /// Pitch is Cell plus a 4 pixel gap, so in a 9-column grid slot 10 sits at x = 18 + 1*60 =
        /// 78 and y = 88 + 1*60 = 148.
        /// </summary>
        const float Pitch = 60f;
        const float TitleHeight = 50f;
        const float SectionGap = 28f;
        const float LabelHeight = 26f;
        const float GridTop = 88f;
        /// <summary>
        /// The bag grid starts right of the divider at 571, and nine columns end at 586 + 8*60 + 56
        /// = 1122, leaving Pad before the 1140 window edge.
        /// </summary>
        const float BagX = 586f;
        const float BagHeight = 248f;
        const float ButtonsTop = 346f;
        const float ButtonHeight = 40f;
        const float DetailTop = 398f;
        const float DetailHeight = 66f;
        const float WindowWidth = 1140f;
        const float WindowHeight = 482f;
        const float IconSize = 42f;

        public event Action CloseRequested;
        /// <summary>
        /// The arguments are (fromContainer, fromSlot, toContainer, targetSlot, wholeStack).
        /// Presses pass -1 as the target and the Shift state as the flag. Drags name a real target
        /// and always pass true.
        /// </summary>
        public event Action<bool, int, bool, int, bool> TransferRequested;
        public event Action StoreAllRequested;
        public event Action TakeAllRequested;
        public event Action SortRequested;
        public event Action<int> WearRequested;
        public event Action UndressRequested;

        /// <summary>
        /// Returns the upper-cased title from the last Refresh, not the snapshot's raw title.
        /// </summary>
        public string Title => _titleShown;
        public int ContainerSlotCount => _container == null ? 0 : _container.Slots.Count;

        public void Bind(
            IxdeZaContainerUiSnapshot container,
            IReadOnlyList<IxdeZaBenchBagSlotView> bag,
            Func<ContentKey, Texture2D> iconResolver,
            Func<ContentKey, string> notes,
            bool vietnamese)
        {
            // Build, Fit and the drag code all cast transform to RectTransform, so a wrong host
            // fails here before anything is built.
            if (!(transform is RectTransform))
            {
                throw new InvalidOperationException("The container screen requires a RectTransform.");
            }

            _container = container;
            // Clearing first makes any slot missing from the new list show as empty. Entries whose
            // Slot falls outside 0..35 are dropped, and when two entries share a Slot the later
            // one wins.
            Array.Clear(_bag, 0, _bag.Length);
            if (bag != null)
            {
                for (var i = 0; i < bag.Count; i++)
                {
                    if (bag[i].Slot >= 0 && bag[i].Slot < BagSlots) _bag[bag[i].Slot] = bag[i];
                }
            }

            _resolveIcon = iconResolver;
            _notes = notes;
            // Example: a snapshot with 40 slots gives want = 32 cells.
            var want = container == null ? 0 : Mathf.Min(MaximumContainerSlots, container.Slots.Count);
            var wardrobe = container != null && container.IsWardrobe;
            // Labels are written in the chosen language during Build, so a language change needs a
            // full rebuild just like a change of shape. Otherwise the existing cells are reused
            // and only repainted.
            if (_window == null || _vietnamese != vietnamese || _builtSlots != want || _builtWardrobe != wardrobe)
            {
                _vietnamese = vietnamese;
                Build(want, wardrobe);
            }
            // A selection is dropped if it now points past the built cells, or if that slot was
            // emptied or is no longer flagged wearable.
            if (_selectedOutfit >= want || (_selectedOutfit >= 0 && !IsWearable(_selectedOutfit))) _selectedOutfit = -1;
            Fit();
            Refresh();
        }

        /// Plain clicks move one thing, Shift moves the whole stack.
        public void PressContainerSlot(int slot, bool shift) => Press(true, slot, shift);
        public void PressBagSlot(int slot, bool shift) => Press(false, slot, shift);

        /// <summary>
        /// Unlike a press, this raises the transfer without looking at the slot's contents, and it
        /// always asks for the whole stack.
        /// </summary>
        public void DragOnto(bool fromContainer, int slot, bool toContainer, int targetSlot)
            => TransferRequested?.Invoke(fromContainer, slot, toContainer, targetSlot, true);

        public void PressStoreAll() => StoreAllRequested?.Invoke();
        public void PressTakeAll() => TakeAllRequested?.Invoke();
        public void PressSort() => SortRequested?.Invoke();

        /// <summary>
        /// Wears the right-click selection, or the first wearable slot if nothing is selected.
        /// </summary>
        public void PressWear()
        {
            Wear();
        }

        public void PressUndress()
        {
            if (_container != null && _container.WornOutfit.IsValid) UndressRequested?.Invoke();
        }

        public void PressClose() => CloseRequested?.Invoke();

        /// <summary>
        /// A hover repaints every cell and the detail card. Passing (false, -1) clears the hover.
        /// </summary>
        public void Hover(bool container, int slot)
        {
            _hovered = (container, slot);
            Refresh();
        }

        string Label(string vietnamese, string english) => _vietnamese ? vietnamese : english;

        /// <summary>
        /// Resets drag and hover so a panel that is shown again has no stale ghost or highlight.
        /// The outfit selection is kept.
        /// </summary>
        void OnDisable()
        {
            _dragged = (false, -1);
            _hovered = (false, -1);
            if (_ghost != null) _ghost.gameObject.SetActive(false);
        }

        void Build(int slots, bool wardrobe)
        {
            // Children are deactivated before Destroy because in play mode the destruction waits
            // for the end of the frame. Without this, old and new cells would both be visible and
            // take input in that frame.
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i).gameObject;
                child.SetActive(false);
                if (Application.isPlaying) Destroy(child);
                else DestroyImmediate(child);
            }

            // _bagCells is not cleared because every one of its entries is overwritten below.
            _containerCells.Clear();
            _builtSlots = slots;
            _builtWardrobe = wardrobe;

            _window = IxdeZaStationUi.Object("ContainerWindow", transform, typeof(Image)).GetComponent<RectTransform>();
            _window.pivot = _window.anchorMin = _window.anchorMax = new Vector2(0.5f, 0.5f);
            _window.anchoredPosition = new Vector2(0f, ButtonHeight);
            _window.sizeDelta = new Vector2(WindowWidth, WindowHeight);
            // The title is left blank here and filled in by Refresh through _frame.SetTitle.
            _frame = IxdeZaUiSystemWindow.Apply(_window, " ", TitleHeight, true);
            // x = 1140 - 40 - 10 = 1090, and with width 36 the button ends 14 pixels from the
            // right edge.
            var close = IxdeZaStationUi.Button(_window, "ContainerClose", "✕", 18,
                WindowWidth - ButtonHeight - 10f, 8f, 36f, 34f, () => CloseRequested?.Invoke());
            close.GetComponent<Image>().color = IxdeZaUiTheme.HudTrack;
            IxdeZaUiMovableWindow.Attach(_window, "container", _vietnamese, TitleHeight);

            _containerLabel = IxdeZaStationUi.Text(_window, "ContainerLabel", 15, Pad, Pitch,
                540f, LabelHeight);
            _containerLabel.color = IxdeZaUiTheme.Gold;

            var bagLabel = IxdeZaStationUi.Text(_window, "BagLabel", 15, BagX, Pitch,
                540f, LabelHeight);
            bagLabel.color = IxdeZaUiTheme.Gold;
            bagLabel.text = Label("TÚI ĐỒ", "BAG");

            var divider = IxdeZaStationUi.Object("ContainerDivider", _window, typeof(Image)).GetComponent<RectTransform>();
            var dividerX = 571f;
            IxdeZaStationUi.Rect(divider, dividerX, GridTop, 2f, BagHeight);
            divider.GetComponent<Image>().color = IxdeZaUiTheme.SystemDivider;
            divider.GetComponent<Image>().raycastTarget = false;

            // A wardrobe uses 6 columns, so its cells end at 18 + 5*60 + 56 = 374 and leave room
            // for the outfit area at x 388.
            var columns = wardrobe ? 6 : Columns;
            for (var slot = 0; slot < slots; slot++)
            {
                // Example: wardrobe slot 7 gives column 1 and row 1, so x = 78 and y = 148.
                var x = Pad + (slot % columns) * Pitch;
                var y = GridTop + (slot / columns) * Pitch;
                _containerCells.Add(CreateCell(_window, "ContainerSlot_" + slot, x, y, container: true, slot, hotbar: false));
            }

            for (var slot = 0; slot < BagSlots; slot++)
            {
                var hotbar = slot < HotbarSlots;
                // Hotbar slots 0..8 go to row 3, 8 pixels lower than the grid, under the other
                // rows. Example: slot 20 gives 11 / 9 = row 1 and 11 % 9 = column 2, so x = 706
                // and y = 148.
                var row = hotbar ? 3 : (slot - HotbarSlots) / Columns;
                var column = hotbar ? slot : (slot - HotbarSlots) % Columns;
                var x = BagX + column * Pitch;
                var y = GridTop + row * Pitch + (hotbar ? 8f : 0f);
                _bagCells[slot] = CreateCell(_window, "BagSlot_" + slot, x, y, container: false, slot, hotbar);
            }

            // Cleared on every build so that Refresh, which tests _wornCell, skips the outfit
            // painting for chests. The old objects were destroyed above in any case.
            _outfitArea = null;
            _wornCell = null;
            _wornName = null;
            _wearButton = null;
            _undressButton = null;
            if (wardrobe)
            {
                var columnWidth = 166f;
                var x = 388f;
                var height = 176f;
                _outfitArea = IxdeZaStationUi.Object("OutfitArea", _window, typeof(Image)).GetComponent<RectTransform>();
                IxdeZaStationUi.Rect(_outfitArea, x, GridTop, columnWidth, height);
                _outfitArea.GetComponent<Image>().color = IxdeZaUiTheme.CardBackground;

                var label = IxdeZaStationUi.Text(_outfitArea, "WornLabel", 13, 8f, 4f, columnWidth - 16f, 20f);
                label.color = IxdeZaUiTheme.TextSecondary;
                label.text = Label("Đang mặc", "Worn");
                // Centred with x = (166 - 56) / 2 = 55. Slot -1 makes SlotHandler ignore hover,
                // clicks and drag starts on it, and EndDrag rejects drops onto it.
                _wornCell = CreateCell(_outfitArea, "WornOutfit", (columnWidth - Cell) * 0.5f, LabelHeight,
                    container: false, slot: -1, hotbar: false);

                _wornName = IxdeZaStationUi.Text(_outfitArea, "WornName", 12, 6f, LabelHeight + Cell + 2f,
                    columnWidth - 12f, 34f);
                _wornName.alignment = TextAnchor.UpperCenter;

                const float rowHeight = 36f;
                // Each button is (166 - 26) / 2 = 70 wide. They sit at x 10 and 86 on row y = 176
                // - 36 - 8 = 132.
                var buttonWidth = (columnWidth - LabelHeight) * 0.5f;
                var rowY = height - rowHeight - 8f;
                _wearButton = IxdeZaStationUi.Button(_outfitArea, "WearButton",
                    Label("Mặc", "Wear"), 16, 10f, rowY, buttonWidth, rowHeight, () => Wear());
                _undressButton = IxdeZaStationUi.Button(_outfitArea, "UndressButton",
                    Label("Cởi", "Take off"), 16, 16f + buttonWidth, rowY, buttonWidth, rowHeight,
                    () => PressUndress());
            }

            // Take all and Sort sit under the container grid, and Store all sits under the bag.
            const float shortcut = 150f;
            var actionY = ButtonsTop;
            IxdeZaStationUi.Button(_window, "StoreAll", Label("Cất hết", "Store all"), 16,
                BagX, actionY, shortcut, ButtonHeight, () => StoreAllRequested?.Invoke());
            IxdeZaStationUi.Button(_window, "TakeAll", Label("Lấy hết", "Take all"), 16,
                Pad, actionY, shortcut, ButtonHeight, () => TakeAllRequested?.Invoke());
            IxdeZaStationUi.Button(_window, "Sort", Label("Sắp xếp", "Sort"), 16,
                Pad + shortcut + 10f, actionY, shortcut, ButtonHeight, () => SortRequested?.Invoke());
            var hint = IxdeZaStationUi.Text(_window, "ContainerHint", 12, BagX + shortcut + 12f, actionY,
                540f - shortcut - 12f, ButtonHeight);
            hint.color = IxdeZaUiTheme.TextSecondary;
            hint.text = Label(
                "Bấm: chuyển 1 · Shift+bấm: cả chồng · kéo thả vào ô · Esc/E: đóng",
                "Press: move one · Shift+press: whole stack · drag onto a slot · Esc/E: close");

            var detail = IxdeZaStationUi.Object("ContainerDetail", _window, typeof(Image)).GetComponent<RectTransform>();
            IxdeZaStationUi.Rect(detail, Pad, DetailTop, WindowWidth - 2f * Pad, DetailHeight);
            detail.GetComponent<Image>().color = IxdeZaUiTheme.CardBackground;
            _detailIcon = IxdeZaStationUi.Icon(detail, "DetailIcon", 10f, 12f, IconSize);
            _detailName = IxdeZaStationUi.Text(detail, "DetailName", 16, 62f, 6f, 1032f, 24f);
            _detailName.fontStyle = FontStyle.Bold;
            _detailName.color = IxdeZaUiTheme.TextBright;
            _detailText = IxdeZaStationUi.Text(detail, "DetailText", 12, 62f, 30f, 1032f, 32f);
            _detailText.color = IxdeZaUiTheme.TextSecondary;

            // The ghost is parented to the panel root rather than the window, so Fit's scale does
            // not apply to it and MoveDrag can place it in panel coordinates. It ignores raycasts
            // so the drop hit test finds the cell beneath it.
            var ghost = IxdeZaStationUi.Object("ContainerDragGhost", transform, typeof(Image));
            _ghost = ghost.GetComponent<RectTransform>();
            _ghost.pivot = _ghost.anchorMin = _ghost.anchorMax = new Vector2(0.5f, 0.5f);
            _ghost.sizeDelta = new Vector2(Cell, Cell);
            var ghostPlate = ghost.GetComponent<Image>();
            ghostPlate.raycastTarget = false;
            var t = IxdeZaUiTheme.HudSelectedSurface;
            // Color is a struct, so this changes only the local copy's alpha to 0.6 and leaves the
            // theme value as it was.
            t.a = 0.6f;
            ghostPlate.color = t;
            _ghostIcon = IxdeZaStationUi.Icon(_ghost, "Icon", 7f, 7f, IconSize);
            _ghostCount = CountText(_ghost);
            ghost.SetActive(false);
        }

        SlotCell CreateCell(Transform parent, string name, float x, float y, bool container, int slot, bool hotbar)
        {
            // The SlotHandler added here is what connects this cell's pointer events to the panel.
            var root = IxdeZaStationUi.Object(name, parent, typeof(Image), typeof(Outline), typeof(SlotHandler));
            IxdeZaStationUi.Rect((RectTransform)root.transform, x, y, Cell, Cell);
            var cell = new SlotCell
            {
                Plate = root.GetComponent<Image>(),
                Border = root.GetComponent<Outline>(),
                Icon = IxdeZaStationUi.Icon(root.transform, "Icon", 7f, 7f, IconSize),
                Name = IxdeZaStationUi.Text(root.transform, "Name", 10, 2f, 2f, Cell - 4f, 52f),
                Count = CountText(root.transform),
                Hotbar = hotbar,
            };
            cell.Border.effectDistance = new Vector2(1f, -1f);
            cell.Name.alignment = TextAnchor.MiddleCenter;
            var handler = root.GetComponent<SlotHandler>();
            handler.Panel = this;
            handler.Container = container;
            handler.Slot = slot;

            if (hotbar)
            {
                // The badge shows the 1-based key number, so slot 0 shows 1.
                var badge = IxdeZaStationUi.Text(root.transform, "Badge", 11, 3f, 1f, 20f, Pad);
                badge.alignment = TextAnchor.UpperLeft;
                badge.font = IxdeZaUiTheme.LoadNumberFont();
                badge.color = IxdeZaUiTheme.TextSecondary;
                badge.text = (slot + 1).ToString();
            }

            return cell;
        }

        static Text CountText(Transform cell)
        {
            // Sits in the bottom strip of the 56 pixel cell. Vertical overflow is allowed so large
            // counts are not clipped.
            var text = IxdeZaStationUi.Text(cell, "Count", 15, 2f, Cell - 24f, Cell - 5f, 22f);
            text.alignment = TextAnchor.LowerRight;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.font = IxdeZaUiTheme.LoadNumberFont();
            text.fontStyle = FontStyle.Bold;
            text.color = IxdeZaUiTheme.TextBright;
            return text;
        }

        void Fit()
        {
            var rect = ((RectTransform)transform).rect;
            // The window shrinks uniformly to fit the parent less a 40 pixel margin, and it never
            // grows. A height under 1 means layout has not run yet, so the scale stays 1. Example:
            // a 1000×600 parent gives min(1, 560/482, 960/1140) = 0.842.
            var scale = rect.height < 1f
                ? 1f
                : Mathf.Min(1f, (rect.height - ButtonHeight) / WindowHeight, (rect.width - ButtonHeight) / WindowWidth);
            _window.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// Returns the default view when there is no snapshot or the index is out of range.
        /// </summary>
        IxdeZaBenchBagSlotView ContainerSlot(int slot)
            => _container != null && slot >= 0 && slot < _container.Slots.Count ? _container.Slots[slot] : default;

        /// <summary>
        /// A slot is wearable only if the parallel Wearable list flags it and the slot holds
        /// something. Slots past the end of that list never count.
        /// </summary>
        bool IsWearable(int slot)
            => _container != null && slot >= 0 && slot < _container.Wearable.Count && _container.Wearable[slot]
                && !ContainerSlot(slot).IsEmpty;

        void Refresh()
        {
            if (_window == null) return;

            // Cached so that the Title property reports exactly what the frame shows.
            _titleShown = _container != null ? _container.Title.ToUpperInvariant() : string.Empty;
            _frame.SetTitle(_titleShown);
            _containerLabel.text = _container != null && _container.IsWardrobe
                ? Label("TỦ ĐỒ", "WARDROBE")
                : Label("RƯƠNG", "CHEST");
            for (var i = 0; i < _containerCells.Count; i++)
            {
                // Only container cells can show the outfit selection.
                Paint(_containerCells[i], ContainerSlot(i), hovered: _hovered.container && _hovered.slot == i,
                    selected: i == _selectedOutfit);
            }
            for (var slot = 0; slot < BagSlots; slot++)
            {
                Paint(_bagCells[slot], _bag[slot], hovered: !_hovered.container && _hovered.slot == slot, selected: false);
            }

            if (_wornCell != null)
            {
                // _wornCell exists only after a wardrobe build, and Bind rebuilds whenever the
                // wardrobe flag changes, so _container is set here.
                var worn = _container.WornOutfit;
                // The worn outfit is painted through a made-up view with quantity 1, so the cell
                // shows no count.
                Paint(_wornCell, worn.IsValid ? new IxdeZaBenchBagSlotView(0, _container.WornOutfit,
                        _container.WornOutfitName, 1) : default, hovered: false, selected: false);
                _wornName.text = worn.IsValid ? _container.WornOutfitName : Label("(không mặc gì)", "(nothing)");
                // This mirrors Wear's fallback: the button is enabled whenever there is a
                // selection or any wearable slot.
                var selectable = _selectedOutfit >= 0 || FirstWearable() >= 0;
                _wearButton.interactable = selectable;
                _undressButton.interactable = worn.IsValid;
            }

            // A negative hovered slot gives the default view. Otherwise the hover flag picks the
            // container or the bag source.
            var view = _hovered.slot < 0 ? default : _hovered.container ? ContainerSlot(_hovered.slot) : _bag[_hovered.slot];
            // With nothing hovered, the card shows a usage hint that depends on the container
            // kind, and the method returns before any icon lookup.
            if (view.IsEmpty)
            {
                _detailIcon.color = Color.clear;
                _detailName.text = _container != null && _container.IsWardrobe
                    ? Label("Chuột phải vào bộ đồ trong tủ để chọn, rồi bấm Mặc.",
                        "Right-click an outfit in the wardrobe, then press Wear.")
                    : Label("Rê chuột lên một món để xem.", "Point at a thing to see it.");
                _detailText.text = string.Empty;
                return;
            }

            var icon = _resolveIcon?.Invoke(view.Item);
            _detailIcon.texture = icon;
            _detailIcon.color = icon != null ? Color.white : Color.clear;
            // A stack of 12 reads as the name followed by "  ×12". A single item shows just its
            // name.
            _detailName.text = view.Name + (view.Quantity > 1 ? "  ×" + view.Quantity : string.Empty);
            _detailText.text = _notes?.Invoke(view.Item) ?? string.Empty;
        }

        void Paint(SlotCell cell, IxdeZaBenchBagSlotView view, bool hovered, bool selected)
        {
            var icon = !view.IsEmpty && _resolveIcon != null ? _resolveIcon(view.Item) : null;
            cell.Icon.texture = icon;
            cell.Icon.color = icon != null ? Color.white : Color.clear;
            cell.Name.text = !view.IsEmpty && icon == null ? view.Name : string.Empty;
            cell.Count.text = view.Quantity > 1 ? view.Quantity.ToString() : string.Empty;
            // Colour priority is selected, then hovered and filled, then empty, then filled.
            cell.Plate.color = selected
                ? IxdeZaUiTheme.HudSelectedSurface
                : hovered && !view.IsEmpty
                    ? IxdeZaUiTheme.CardBackgroundHover
                    : view.IsEmpty ? IxdeZaUiTheme.HudTrack : IxdeZaUiTheme.SurfaceRaised;
            cell.Border.effectColor = selected
                ? IxdeZaUiTheme.Gold
                : cell.Hotbar ? IxdeZaUiTheme.HudBorderBright : IxdeZaUiTheme.HudBorder;
        }

        /// <summary>
        /// Scans every snapshot slot, including those past the 32 with cells, and returns -1 when
        /// there are none.
        /// </summary>
        int FirstWearable()
        {
            if (_container == null) return -1;
            for (var slot = 0; slot < _container.Slots.Count; slot++)
            {
                if (IsWearable(slot)) return slot;
            }
            return -1;
        }

        void Wear()
        {
            // The selection is cleared even when no slot is found and no event is raised.
            var slot = _selectedOutfit >= 0 ? _selectedOutfit : FirstWearable();
            _selectedOutfit = -1;
            if (slot >= 0) WearRequested?.Invoke(slot);
        }

        void Press(bool container, int slot, bool shift)
        {
            // A bag index of 36 or more is read as the default view instead of indexing past the
            // array.
            if (slot < 0) return;
            var view = container ? ContainerSlot(slot) : (slot < BagSlots ? _bag[slot] : default);
            if (view.IsEmpty) return;
            // The destination is always the opposite side, and -1 leaves the choice of target slot
            // to the listener.
            TransferRequested?.Invoke(container, slot, !container, -1, shift);
        }

        void Select(bool container, int slot)
        {
            // Selection works only on container cells of a wardrobe. Clicking the selected slot
            // again, or a slot that is not wearable, clears it.
            if (!container || _container == null || !_container.IsWardrobe) return;
            _selectedOutfit = _selectedOutfit == slot || !IsWearable(slot) ? -1 : slot;
            Refresh();
        }

        void BeginDrag(bool container, int slot, PointerEventData pointer)
        {
            var view = container ? ContainerSlot(slot) : _bag[slot];
            // Only a left-button drag of a filled slot starts. Otherwise _dragged stays at -1, so
            // MoveDrag and EndDrag do nothing.
            if (slot < 0 || view.IsEmpty || pointer.button != PointerEventData.InputButton.Left) return;
            _dragged = (container, slot);
            var icon = _resolveIcon?.Invoke(view.Item);
            _ghostIcon.texture = icon;
            _ghostIcon.color = icon != null ? Color.white : Color.clear;
            _ghostCount.text = view.Quantity > 1 ? view.Quantity.ToString() : string.Empty;
            _ghost.gameObject.SetActive(true);
            // Moving the ghost to the last sibling draws it above the window.
            _ghost.SetAsLastSibling();
            MoveDrag(pointer);
        }

        void MoveDrag(PointerEventData pointer)
        {
            if (_dragged.slot < 0) return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)transform, pointer.position, pointer.pressEventCamera, out var local))
            {
                // The local point is measured from the panel's pivot. Subtracting rect.center
                // gives the offset from the centre, which matches the ghost's centre anchors.
                _ghost.anchoredPosition = local - ((RectTransform)transform).rect.center;
            }
        }

        void EndDrag(PointerEventData pointer)
        {
            if (_dragged.slot < 0) return;
            // Drag state is cleared before the event is raised, so the ghost is hidden even when
            // the drop is rejected.
            var (fromContainer, from) = _dragged;
            _dragged = (false, -1);
            _ghost.gameObject.SetActive(false);
            var hit = pointer.pointerCurrentRaycast.gameObject;
            // GetComponentInParent finds the handler even when the raycast hits a cell's icon or
            // text child.
            var cell = hit != null ? hit.GetComponentInParent<SlotHandler>() : null;
            if (cell == null || cell.Slot < 0) return;
            // Dropping a stack back onto its own slot raises nothing.
            if (cell.Container == fromContainer && cell.Slot == from) return;
            TransferRequested?.Invoke(fromContainer, from, cell.Container, cell.Slot, true);
        }

        IxdeZaContainerUiSnapshot _container;
        Func<ContentKey, Texture2D> _resolveIcon;
        Func<ContentKey, string> _notes;
        RectTransform _window;
        IxdeZaUiWindowFrame _frame;
        Text _containerLabel;
        Text _detailName;
        Text _detailText;
        RawImage _detailIcon;
        RectTransform _outfitArea;
        SlotCell _wornCell;
        Text _wornName;
        Button _wearButton;
        Button _undressButton;
        RectTransform _ghost;
        RawImage _ghostIcon;
        Text _ghostCount;
        bool _builtWardrobe;
        /// <summary>
        /// Indexed by bag slot number. Bind fills it, and slots it does not fill stay at the
        /// default view.
        /// </summary>
        readonly IxdeZaBenchBagSlotView[] _bag = new IxdeZaBenchBagSlotView[BagSlots];
        readonly List<SlotCell> _containerCells = new List<SlotCell>();
        readonly SlotCell[] _bagCells = new SlotCell[BagSlots];
        bool _vietnamese = true;
        string _titleShown = string.Empty;
        /// <summary>
        /// -1 never matches a real slot count, so the first Bind always builds.
        /// </summary>
        int _builtSlots = -1;
        (bool container, int slot) _hovered = (false, -1);
        (bool container, int slot) _dragged = (false, -1);
        /// <summary>
        /// Index into the container slots, with -1 meaning no outfit is selected.
        /// </summary>
        int _selectedOutfit = -1;

        /// <summary>
        /// Holds the parts of one cell that Paint updates, plus a flag that picks the brighter
        /// border for hotbar cells.
        /// </summary>
        sealed class SlotCell
        {
            public Image Plate;
            public Outline Border;
            public RawImage Icon;
            public Text Name;
            public Text Count;
            public bool Hotbar;
        }

        /// <summary>
        /// One SlotHandler sits on each cell and forwards its pointer events to Panel with the
        /// cell's side and slot number.
        /// </summary>
        sealed class SlotHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
            IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public IxdeZaContainerPanel Panel;
            public bool Container;
            public int Slot;

            public void OnPointerEnter(PointerEventData eventData)
            {
                if (Panel != null && Slot >= 0) Panel.Hover(Container, Slot);
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                // The hover is cleared only if this cell is still the hovered one, so an enter on
                // a neighbour that arrives first is not undone.
                if (Panel != null && Panel._hovered == (Container, Slot)) Panel.Hover(false, -1);
            }

            public void OnPointerClick(PointerEventData eventData)
            {
                // The click that ends a drag is ignored, so a drop does not also count as a press.
                if (Panel == null || eventData.dragging || Slot < 0) return;
                if (eventData.button == PointerEventData.InputButton.Right)
                {
                    Panel.Select(Container, Slot);
                    return;
                }

                if (eventData.button != PointerEventData.InputButton.Left) return;
                var keyboard = Keyboard.current;
                // Keyboard.current is null when the Input System sees no keyboard, and the click
                // is then treated as a plain press.
                var shift = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
                Panel.Press(Container, Slot, shift);
            }

            public void OnBeginDrag(PointerEventData eventData)
            {
                if (Panel != null && Slot >= 0) Panel.BeginDrag(Container, Slot, eventData);
            }

            public void OnDrag(PointerEventData eventData)
            {
                // Forwarded on every drag event. MoveDrag ignores it when no drag is active.
                if (Panel != null) Panel.MoveDrag(eventData);
            }

            public void OnEndDrag(PointerEventData eventData)
            {
                if (Panel != null) Panel.EndDrag(eventData);
            }
        }
    }
}
