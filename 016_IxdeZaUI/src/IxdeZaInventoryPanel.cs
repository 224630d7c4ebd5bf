/*
 * Draws a player's inventory as a Unity UI window built entirely in code: a 9-column grid with the
 * hotbar row under three bag rows, an optional worn-equipment column on the left, a detail card on
 * the right and a footer of actions. Bind is the entry point. It compares a layout signature and a
 * content signature with the previous ones to choose between a full Rebuild, a slot refresh and a
 * selection-only refresh. Moves, splits, quick-moves and equip or unequip requests go through the
 * transfer and equipment session properties and return early while the matching session is null.
 * The panel itself keeps only the pending drag (source, captured inventory, quantity), the
 * selected and hovered cells and the drag ghost. Every change to that state ends in
 * RefreshSelection, which recolors cells, writes the footer hint and picks what the detail card
 * shows.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using System;
using System.Text;
using IxdeZa.Packs.BuiltIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>System inventory window — draggable third-party system panel.</summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaInventoryPanel : MonoBehaviour
    {
        /// <summary>
        /// Slots 0 to Columns-1 form the hotbar row and the rest fill the bag rows; the slot arrays
        /// below are sized by SlotCount, which equals Columns times (BagRows + 1): 9 x 4 = 36.
        /// </summary>
        private const int Columns = 9, BagRows = 3, SlotCount = 36, HotbarSlots = 9;
        // Logical geometry at 100% UI presentation scale. The runtime presentation setting
        // scales the complete generated tree between 50% and 100%. Pitch keeps 4px gutters.
        private const float Pad = 16f;
        /// <summary>
        /// GridWidth leaves out the gutter after the last column: 9 x 60 - 4 = 536 logical units.
        /// </summary>
        private const float Cell = 56f, Pitch = 60f, Control = 36f, IconSize = 42f, GridWidth = Columns * Pitch - 4f;
        private const float BagHeight = BagRows * Pitch - 4f, HotbarSeparation = 17f;
        /// <summary>
        /// HotbarTop places the hotbar row below the three bag rows plus a 17-unit gap: 62 + (3 x
        /// 60 - 4) + 17 = 255.
        /// </summary>
        private const float GridTop = 62f, HotbarTop = GridTop + BagHeight + HotbarSeparation;
        /// <summary>
        /// GridX, CardX and SurfaceWidth are computed rather than constant because the worn column
        /// shifts everything right when shown: without it the surface is 16 + 536 + 12 + 280 + 16 =
        /// 860 units wide, with it 16 + 116 + 16 + 536 + 12 + 280 + 16 = 992.
        /// </summary>
        private float GridX => _wornShown ? Pad + WornWidth + WornGap : Pad;
        private float CardX => GridX + GridWidth + 12f;
        private float SurfaceWidth => CardX + CardWidth + Pad;
        private const int WornColumns = 2;
        private const float WornWidth = WornColumns * Pitch - 4f, WornGap = 16f;
        /// <summary>
        /// CardHeight runs from the top of the bag grid to the bottom of the hotbar row, 255 + 56 -
        /// 62 = 249, so the card lines up with both grids.
        /// </summary>
        private const float CardWidth = 280f, CardHeight = HotbarTop + Cell - GridTop;
        private const float CardBodyTop = 88f, FooterTop = GridTop + CardHeight + 12f;
        /// <summary>
        /// FooterTop is 62 + 249 + 12 = 323, so SurfaceHeight is 323 + 36 + 14 = 373 units whether
        /// or not the worn column shows.
        /// </summary>
        private const float SurfaceHeight = FooterTop + Control + 14f;
        private const float Margin = 16f;
        // Baseline every RectTransformDimensionsChange is compared against.
        private Vector2 _lastCanvasSize = Vector2.zero;

        /// <summary>Whether this presentation shows the worn-equipment column.</summary>
        public bool WornSlotsShown => _wornShown;

        /// <summary>Cell count of the worn-equipment column. For tests.</summary>
        public int WornSlotCellCount => _wornButtons.Length;

        /// <summary>The worn kinds the column holds: cells are indexed the same way.</summary>
        private static int WornCount => EquipmentWornSlots.All.Count;

        /// <summary>
        /// Raised only by the close button that Rebuild creates.
        /// </summary>
        public event Action? CloseRequested;
        /// <summary>
        /// Raised by the footer buttons, which exist only when Bind was told the matching action is
        /// available.
        /// </summary>
        public event Action? CraftingRequested, CatalogRequested;
        /// <summary>
        /// Raised by SelectSlot with the slot index when the chosen slot reports IsHotbar.
        /// </summary>
        public event Action<int>? HotbarSelectionRequested;
        /// <summary>
        /// Carries the selected slot and a quantity: 1 from RemoveSelectedOne, or the whole stack
        /// from RemoveSelectedStack; the panel itself removes nothing.
        /// </summary>
        public event Action<int, ushort>? CreativeRemoveRequested;
        /// <summary>
        /// Raised after a move, split, quick-move, equip or unequip that the session accepted; a
        /// rejected request never raises it.
        /// </summary>
        public event Action? InventoryMoved;

        /// <summary>
        /// Performs and validates stack moves; while it is null, the bag transfer gestures return
        /// early and the footer shows no gesture hint.
        /// </summary>
        public IIxdeZaInventoryTransferUiSession? TransferSession { get; set; }
        /// <summary>
        /// Bind reads it to decide whether the worn column exists, so it has to be set before Bind;
        /// equip and unequip requests also go through it.
        /// </summary>
        public IIxdeZaEquipmentUiSession? EquipmentSession { get; set; }
        /// <summary>
        /// Supplies the long description for the detail card; when it is null the description stays
        /// empty.
        /// </summary>
        public Func<ContentKey, string>? ItemNotes { get; set; }
        public int SelectedSlot => _selectedSlot;
        public int SlotCellCount => _slotButtons.Length;
        public bool CreativeActionsAvailable => _creativeActionsAvailable;
        /// <summary>
        /// True from BeginTransfer until ClearTransfer; a drag from a worn cell uses _wornSource
        /// instead and does not count here.
        /// </summary>
        public bool HasPendingTransfer => _transferSource >= 0;
        public bool HasDragGhost => _dragGhost is not null && _dragGhost.gameObject.activeSelf;
        public string TransferFeedback => _transferFeedback ?? string.Empty;

        /// <summary>
        /// Binds the player's private inventory. Nothing is cached beyond presentation
        /// geometry, the selected slot and the current drag.
        /// </summary>
        public void Bind(IxdeZaPlayerUiSnapshot snapshot,
            Func<ContentKey, string> contentNameResolver, IxdeZaInventoryLabels labels,
            bool craftingAvailable, Func<ContentKey, Texture2D?>? itemIconResolver = null,
            bool catalogAvailable = false,
            bool creativeActionsAvailable = false,
            IxdeZaItemCatalogProjection? itemCatalogProjection = null,
            bool vietnamese = false)
        {
            // The new snapshot replaces the previous one wholesale; every slot read until the next
            // Bind comes from it.
            _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            _resolve = contentNameResolver ?? throw new ArgumentNullException(nameof(contentNameResolver));
            _resolveIcon = itemIconResolver;
            _itemCatalogProjection = itemCatalogProjection;
            _vietnamese = vietnamese;
            _labels = labels ?? throw new ArgumentNullException(nameof(labels));
            _craftingAvailable = craftingAvailable;
            _catalogAvailable = catalogAvailable;
            _creativeActionsAvailable = creativeActionsAvailable;
            // Rebuild parents the generated tree to this transform and GetAvailableCanvasSize
            // reads its rect, so a plain Transform is refused here, before any building.
            if (transform is not RectTransform) throw new InvalidOperationException("The inventory panel requires a RectTransform.");

            // Worn equipment comes only from the authoritative player components. Other presentations
            // leave the column absent rather than inventing a state the simulation never held.
            _wornShown = EquipmentSession is not null && EquipmentSession.SupportsWornEquipment;
            if (_wornShown)
            {
                // DescribeWorn fills _worn in place; each worn cell reads its key by the same
                // index as EquipmentWornSlots.All.
                EquipmentSession!.DescribeWorn(_worn);
            }
            else
            {
                // Clearing keeps pieces from an earlier session out of ContentSignature and out of
                // the worn cells.
                Array.Clear(_worn, 0, _worn.Length);
            }

            // Selection survives a rebuild only if it still names a slot — if not,
            // fall back to the first populated slot.
            if (!_snapshot.HasInventorySnapshot)
            {
                // With no snapshot no slot index can be valid, so the selection is dropped rather
                // than kept.
                _selectedSlot = -1;
            }
            else if (_selectedSlot < 0 || _selectedSlot >= _snapshot.InventorySlots.Count)
            {
                // FirstPopulatedSlot returns 0 when no slot holds an item, so an all-empty
                // inventory selects slot 0.
                _selectedSlot = FirstPopulatedSlot();
            }
            // With a snapshot present the hover is kept, because a non-layout refresh keeps the
            // same cells; Rebuild resets it separately.
            if (!_snapshot.HasInventorySnapshot) _hoveredSlot = -1;

            // Labels and available actions determine geometry. Replacing a stack or changing the
            // selected slot is intentionally only a content refresh; recreating every generated slot
            // would otherwise interrupt pointer hover/click on frequent HUD snapshots.
            var layout = LayoutSignature();
            // Both signatures are taken after the worn keys were refreshed above, so a change in
            // worn pieces alone counts as a content change.
            var content = ContentSignature();
            bool rebuilt = layout != _layoutSignature;
            bool contentChanged = content != _contentSignature;
            // A pending drag survives only while layout, content and revision are unchanged.
            if (HasPendingTransfer && !_transferring &&
                (rebuilt || contentChanged || !_snapshot.HasInventorySnapshot ||
                 _transferSnapshot!.Revision != _snapshot.InventoryRevision))
            {
                // The stale label stays as the feedback because ClearTransfer is told not to
                // replace it with the canceled text.
                _transferFeedback = _labels.TransferStale;
                ClearTransfer(showCanceled: false);
            }
            _layoutSignature = layout;
            _contentSignature = content;

            // The first Bind always builds, because _generatedRoot starts null. Later, a content
            // change rewrites slot labels, icons and counts and resets _detailShown so the card
            // redraws; otherwise only colors and the card subject are refreshed.
            if (_generatedRoot == null || rebuilt) Rebuild();
            else
            {
                if (contentChanged) { RefreshSlots(); _detailShown = -1; }
                RefreshSelection();
            }
        }

        /// <summary>
        /// Begins a transfer from an occupied inventory slot; a split carries half the stack.
        /// Drop commits by slot position, never by highlighted item, so identical stacks
        /// remain independently addressable.
        /// </summary>
        public void BeginTransfer(int source, bool split = false)
        {
            // TryCaptureCurrent cancels any earlier pending drag and refuses a stale or empty
            // source, so a new transfer never stacks on an old one.
            if (!TryCaptureCurrent(source, out var inventory, out var stack)) return;
            // Halving a single item would carry zero, so a split needs at least two.
            if (split && stack.Quantity < 2)
            {
                _transferFeedback = _labels.TransferRejected;
                RefreshSelection();
                return;
            }
            // The captured Revision is what CompleteTransfer later hands to MoveStack and what
            // Bind compares to detect a stale drag.
            _transferSnapshot = inventory;
            _transferSource = source;
            // Integer halving rounds down: a stack of 7 carries 3 and leaves 4 in the source.
            _transferQuantity = split ? (ushort)(stack.Quantity / 2) : stack.Quantity;
            RefreshSelection();
        }

        /// <summary>
        /// Completes the pending transfer by dropping onto a slot. Releasing over the
        /// source is a valid no-op that returns to normal selection.
        /// </summary>
        public void CompleteTransfer(int destination)
        {
            // A pending wear draws from the worn column and binds to that column.
            if (_wornSource >= 0)
            {
                // CompleteWornToBag clears the worn drag before asking the session, so even a
                // rejected unequip ends the gesture.
                CompleteWornToBag(destination);
                return;
            }

            // _transferring blocks a second completion while MoveStack is still running.
            if (_transferSource < 0 || _transferring || TransferSession is null) return;
            if (destination == _transferSource)
            {
                ClearTransfer(showCanceled: false);
                return;
            }
            // Invalid or stale drops cannot change the inventory; the session checks the captured revision.
            bool moved = false; _transferring = true;
            // The flag stays set through MoveStack so a Bind arriving meanwhile does not cancel
            // the drag as stale; the finally block clears the drag even if MoveStack throws, and
            // ClearTransfer leaves whatever feedback was set.
            try { moved = TransferSession.MoveStack(_transferSnapshot!.Revision, _transferSource, destination, _transferQuantity); _transferFeedback = moved ? _labels.TransferAccepted : _labels.TransferRejected; }
            finally { _transferring = false; ClearTransfer(showCanceled: false); }
            // InventoryMoved fires after the drag state is cleared, so listeners see an idle
            // panel.
            if (moved) InventoryMoved?.Invoke();
        }

        /// <summary>
        /// The canceled message appears only when a bag or worn drag was actually pending;
        /// cancelling an idle panel leaves the footer as it was.
        /// </summary>
        public void CancelTransfer() => ClearTransfer(showCanceled: HasPendingTransfer || _wornSource >= 0);

        public void SplitHalf(int source)
        {
            if (!TryCaptureCurrent(source, out var inventory, out var stack)) return;
            if (stack.Quantity < 2) return;
            // The search stays in the source's part first: a hotbar source at slot 4 looks in 0 to
            // 8, a bag source at slot 20 looks from 9 to the end; only when that part is full are
            // all slots searched.
            int destination = FirstEmptySlot(inventory, PartStart(source), PartEnd(source, inventory.SlotCount));
            if (destination < 0) destination = FirstEmptySlot(inventory, 0, inventory.SlotCount);
            // With no empty slot anywhere, moved stays false and Finish reports a rejection
            // without calling the session.
            bool moved = destination >= 0 && TransferSession!.MoveStack(inventory.Revision, source, destination, (ushort)(stack.Quantity / 2));
            Finish(moved);
        }

        public void QuickMove(int source)
        {
            if (!TryCaptureCurrent(source, out var inventory, out var stack)) return;
            // A source below Columns sends its items to slots Columns through the end; any other
            // source sends them to slots 0 to Columns-1.
            bool bagSource = source < Columns; int start = bagSource ? Columns : 0, end = bagSource ? inventory.SlotCount : Columns;
            int remaining = stack.Quantity, capacity;
            bool moved = false;
            // Without a catalog entry the maximum stack is unknown, so capacity 0 skips the top-up
            // loop and only an empty slot can take the stack.
            if (!TryGetCatalogItem(_snapshot.HasInventorySnapshot ? _snapshot.InventorySlots[source].ItemKey : default, out var catalog))
                capacity = 0;
            else capacity = catalog.MaximumStack;
            // Top up existing stacks of the same item in the destination part first.
            for (int i = start; i < end && remaining > 0 && capacity > 0; i++)
            {
                var item = inventory.GetSlot(i);
                if (item.IsEmpty || item.Item != stack.Item || item.Quantity >= capacity) continue;
                // Example: 50 carried, capacity 64, and a target holding 60 takes 4, leaving 46
                // for later targets.
                int amount = Math.Min(remaining, capacity - item.Quantity);
                if (!TransferSession!.MoveStack(inventory.Revision, source, i, (ushort)amount)) break;
                moved = true;
                remaining -= amount;
                // Each accepted move is followed by a fresh capture so the next MoveStack is
                // checked against current contents; a failed move stops the topping up.
                inventory = TransferSession.CaptureInventory()!;
                if (inventory is null) break;
            }
            // Whatever remains, possibly the whole stack, goes to the first empty slot of the
            // destination range; if none exists it stays in the source, and earlier top-ups still
            // count as moved.
            if (remaining > 0 && inventory is not null) { int target = FirstEmptySlot(inventory, start, end); if (target >= 0 && TransferSession!.MoveStack(inventory.Revision, source, target, (ushort)remaining)) moved = true; }
            Finish(moved);
        }

        /// <summary>Activates a slot: with shift, a wearable item is equipped and anything
        /// else quick-moves; otherwise the slot is selected.</summary>
        public void PressSlot(int slot, bool shift)
        {
            // Shift on a wearable bag item equips it into the main-hand cell, but only while no
            // bag or worn drag is pending; with a drag pending the call falls through to
            // SelectSlot, which completes it.
            if (shift && !HasPendingTransfer && _wornSource < 0 && IsWearable(slot)) { EquipFromBag(slot, EquipmentSlot.MainHand); return; }
            // Without a transfer session, shift acts as a plain click.
            if (shift && TransferSession is not null && !HasPendingTransfer) QuickMove(slot); else SelectSlot(slot);
        }

        /// <summary>
        /// Selects a slot as the inspection subject. Empty neighbors remain selectable so the detail
        /// column can state "empty" instead of retaining the previous item description.
        /// </summary>
        public void SelectSlot(int slot)
        {
            if (_snapshot is null || !_snapshot.HasInventorySnapshot || slot < 0 || slot >= _snapshot.InventorySlots.Count) return;
            // A click while something is carried works as click-to-drop: it completes the bag or
            // worn transfer at this slot instead of selecting it.
            if (_transferSource >= 0 || _wornSource >= 0) { CompleteTransfer(slot); return; }
            // Choosing a bag slot deselects any worn cell so the detail card follows the bag.
            _selectedSlot = slot; _selectedWorn = -1;
            _transferFeedback = string.Empty; RefreshSelection();
            // The hotbar request comes after the refresh, so listeners see the new selection
            // already drawn.
            if (_snapshot.InventorySlots[slot].IsHotbar) HotbarSelectionRequested?.Invoke(slot);
        }

        public void RemoveSelectedOne()
        {
            // TryGetCreativeSelection also requires creative actions to be enabled and the
            // selected slot to hold at least one item.
            if (!TryGetCreativeSelection(out var item)) return;
            CreativeRemoveRequested?.Invoke(item.Slot, 1);
        }

        public void RemoveSelectedStack()
        {
            if (!TryGetCreativeSelection(out var item)) return;
            CreativeRemoveRequested?.Invoke(item.Slot, item.Quantity);
        }

        /// <summary>Captures the current private inventory and clears any stale transfer before an operation.</summary>
        private bool TryCaptureCurrent(int source, out InventorySnapshot? inventory, out ItemStack stack)
        {
            // Outputs are reset first so every false return leaves an empty stack and no
            // inventory.
            inventory = null; stack = ItemStack.Empty;
            // Each operation that captures starts by dropping any pending drag, so a quick-move or
            // split during a drag abandons that drag without a message.
            ClearTransfer(showCanceled: false);
            _transferFeedback = string.Empty;
            var current = TransferSession?.CaptureInventory();
            // A null session, a null capture or an out-of-range source fails without feedback.
            if (current is null || source < 0 || source >= current.SlotCount) return false;
            // The live inventory must match the snapshot on screen; otherwise the slot index might
            // name a different stack, so the action is refused with the stale message.
            if (_snapshot is null || current.Revision != _snapshot.InventoryRevision)
            { _transferFeedback = _labels?.TransferStale ?? string.Empty; RefreshSelection(); return false; }
            stack = current.GetSlot(source); if (stack.IsEmpty) return false;
            inventory = current; return true;
        }
        private void Finish(bool moved)
        {
            // Feedback is set before RefreshSelection so the footer shows it, and InventoryMoved
            // fires last.
            _transferFeedback = moved ? _labels.TransferAccepted : _labels.TransferRejected;
            RefreshSelection();
            if (moved) InventoryMoved?.Invoke();
        }
        /// <summary>
        /// Splits the slot range into the hotbar part (0 to HotbarSlots-1) and the bag part
        /// (HotbarSlots to the end) for the first search in SplitHalf.
        /// </summary>
        private static int PartStart(int slot) => slot < HotbarSlots ? 0 : HotbarSlots;
        private static int PartEnd(int slot, int count) => slot < HotbarSlots ? HotbarSlots : count;
        private static int FirstEmptySlot(InventorySnapshot inventory, int start, int end)
        {
            // The end bound is exclusive; -1 means the range has no empty slot.
            for (int i = start; i < end; i++) if (inventory.GetSlot(i).IsEmpty) return i;
            return -1;
        }

        /// <summary>
        /// Reads both shift keys from the Input System when the click lands; without a keyboard
        /// device, shift counts as released.
        /// </summary>
        private static bool ShiftHeld()
        {
            var keyboard = Keyboard.current;
            return keyboard is not null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
        }

        /// <summary>
        /// Disabling drops hover, feedback and any bag or worn drag without raising events, so
        /// reopening starts idle; the selection and the generated tree are kept.
        /// </summary>
        private void OnDisable()
        {
            _hoveredSlot = -1; _transferFeedback = string.Empty;
            _transferSource = -1; _transferSnapshot = null; _transferQuantity = 0;
            _wornSource = -1; _hoveredWorn = -1;
            DestroyDragGhost();
        }

        /// <summary>
        /// Usable size of the enclosing UI surface, in canvas units: the smaller of the
        /// canvas and this host. Falls back to 1920x1080 when no surface of at least
        /// 320x240 can be found.
        /// </summary>
        private Vector2 GetAvailableCanvasSize()
        {
            // Without an enclosing Canvas the 1920x1080 default is used, which gives a scale of 1
            // in Rebuild: (1920 - 16) / 860 and (1080 - 16) / 373 both exceed 1.
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return new Vector2(1920, 1080);
            var canvasRect = canvas.transform as RectTransform;
            if (canvasRect == null || canvasRect.rect.width < 320 || canvasRect.rect.height < 240)
                return new Vector2(1920, 1080);
            float width = canvasRect.rect.width, height = canvasRect.rect.height;
            // The host only narrows the size when it is itself at least 320x240. Example: a
            // 1280x720 canvas with a 900x500 host yields 900x500; a 300x200 host is ignored and
            // 1280x720 is used.
            if (transform is RectTransform hostRect && hostRect != canvasRect &&
                hostRect.rect.width >= 320 && hostRect.rect.height >= 240)
            {
                width = Mathf.Min(width, hostRect.rect.width);
                height = Mathf.Min(height, hostRect.rect.height);
            }
            return width < 320 || height < 240 ? new Vector2(1920, 1080) : new Vector2(width, height);
        }

        /// <summary>Rebuilds the layout whenever the enclosing UI surface is resized.</summary>
        private void OnRectTransformDimensionsChange()
        {
            // Events that arrive while Rebuild runs are ignored so a rebuild cannot start another.
            if (_rebuilding) return;
            var size = GetAvailableCanvasSize();
            // _lastCanvasSize is written only by Rebuild, so an unchanged size means the current
            // layout already fits it.
            if (Mathf.Approximately(size.x, _lastCanvasSize.x) && Mathf.Approximately(size.y, _lastCanvasSize.y)) return;
            // Before the first Bind there is nothing to rebuild, and the first Bind measures the
            // size itself.
            if (_generatedRoot != null && _snapshot != null)
            {
                // A resize cancels any pending drag, because its ghost and cells are destroyed
                // with the old tree.
                ClearTransfer(showCanceled: false);
                Rebuild();
            }
        }

        /// <summary>
        /// Re-rasterizes the wrapped detail text once whenever the canvas scale factor
        /// changes, and marks its layout for rebuild.
        /// </summary>
        private void LateUpdate()
        {
            if (_detail == null || _detail.canvas == null) return;
            float scale = _detail.canvas.scaleFactor;
            // _detailCanvasScale starts at -1, so the first frame with a canvas always re-dirties
            // the text; after that only a real change of scale factor does.
            if (Mathf.Approximately(scale, _detailCanvasScale)) return;
            _detailCanvasScale = scale;
            _detail.SetAllDirty();
            LayoutRebuilder.MarkLayoutForRebuild(_detail.rectTransform);
        }

        /// <summary>
        /// Converts logical units at 100% into canvas units using the scale Rebuild chose; every
        /// SetRect call goes through it.
        /// </summary>
        private float S(float units) => units * _scale;
        /// <summary>
        /// Font sizes get a floor. Example at scale 0.5: Points(14) gives 7, raised to 10;
        /// Points(11, 8) gives 6, raised to 8.
        /// </summary>
        private int Points(int size, int least = 10) => Mathf.Max(least, Mathf.RoundToInt(size * _scale));

        private void Rebuild()
        {
            // Guards against re-entry; the finally block below resets the flag even if building
            // throws.
            if (_rebuilding) return;
            _rebuilding = true;
            try
            {
                // Hover, the worn drag and the card cache refer to cells about to be destroyed, so
                // they are reset; _detailShown at -1 forces the card to redraw.
                _hoveredSlot = -1;
                _hoveredWorn = -1; _wornSource = -1;
                _detailShown = -1;
                DestroyDragGhost();
                if (_generatedRoot != null)
                {
                    // Deactivating first hides the old tree at once, because Destroy takes effect
                    // only at the end of the frame; outside play mode DestroyImmediate is used
                    // instead.
                    _generatedRoot.gameObject.SetActive(false);
                    if (Application.isPlaying) Destroy(_generatedRoot.gameObject); else DestroyImmediate(_generatedRoot.gameObject);
                    _generatedRoot = null;
                }

                // Every generated object hangs under this root, so a single destroy removes the
                // whole presentation.
                _generatedRoot = CreateObject("InventoryGeneratedRoot", transform, typeof(CanvasRenderer)).GetComponent<RectTransform>();
                Stretch(_generatedRoot);

                // Measure the enclosing window, not only the full canvas.
                var available = GetAvailableCanvasSize();
                _lastCanvasSize = available;
                // The scale fits the whole surface into the available size minus a 16-unit margin,
                // capped at 100% and floored at 50%. Example: 800x600 without the worn column
                // gives min(784/860, 584/373, 1) = 0.91; 320x240 gives 0.35, raised to 0.5.
                _scale = Mathf.Clamp(Mathf.Min((Mathf.Max(320f, available.x) - Margin) / SurfaceWidth,
                    (Mathf.Max(240f, available.y) - Margin) / SurfaceHeight, 1f), 0.5f, 1f);

                var surface = CreateObject("InventorySurface", _generatedRoot, typeof(CanvasRenderer), typeof(Image)).GetComponent<RectTransform>();
                surface.anchorMin = surface.anchorMax = surface.pivot = new Vector2(0.5f, 0.5f);
                surface.sizeDelta = new Vector2(S(SurfaceWidth), S(SurfaceHeight));
                // Frame and title come from the reusable system window; only content differs.
                var window = IxdeZaUiSystemWindow.Apply(surface, _labels.Title, S(50f), true);
                window.TitleLabel.gameObject.name = "InventoryTitle";
                // Leaves room at the right of the title bar for the close button.
                window.TitleLabel.rectTransform.offsetMax = new Vector2(-S(140f), 0);

                // The close button sits at the surface's top right: x = SurfaceWidth - 16 - 36,
                // which is 808 without the worn column and 940 with it.
                CreateButton(surface, "InventoryCloseButton", "×", Points(24), SurfaceWidth - Pad - Control, 7f, Control, Control)
                    .onClick.AddListener(() => CloseRequested?.Invoke());
                // The close button above is registered first, so a drag that starts on it
                // is claimed there and never moves the window.
                IxdeZaUiMovableWindow.Attach(surface, "inventory", _vietnamese, S(50f));

                var bagGrid = CreateGrid(surface, "InventoryBagGrid", GridTop, BagHeight);
                var divider = CreateObject("InventoryHotbarDivider", surface, typeof(CanvasRenderer), typeof(Image)).GetComponent<RectTransform>();
                // A 2-unit line centered in the 17-unit gap between bag and hotbar: y = 62 + 176 +
                // 8.5 - 1 = 245.5.
                SetRect(divider, GridX, GridTop + BagHeight + HotbarSeparation / 2f - 1f, GridWidth, 2f);
                var dividerImage = divider.GetComponent<Image>(); dividerImage.color = IxdeZaUiTheme.SystemDivider; dividerImage.raycastTarget = false;
                var hotbarGrid = CreateGrid(surface, "InventoryHotbarGrid", HotbarTop, Cell);

                // Slots 0 to 8 go to the hotbar grid and 9 to 35 to the bag grid; GridLayoutGroup
                // places children by sibling order, so creation order is grid order.
                for (int i = 0; i < _slotButtons.Length; i++) CreateSlot(i < Columns ? hotbarGrid : bagGrid, i);

                // The worn column sits left of the grid; right click on a worn cell or a
                // drag onto a bag slot takes a piece off.
                CreateWornSlots(surface);
                CreateCard(surface);
                CreateFooter(surface);
                // RefreshSlots and RefreshSelection need every cell and the card to exist, so they
                // run last.
                RefreshSlots();
                RefreshSelection();
            }
            finally { _rebuilding = false; }
        }

        private RectTransform CreateGrid(Transform parent, string name, float top, float height)
        {
            var grid = CreateObject(name, parent, typeof(GridLayoutGroup)).GetComponent<RectTransform>();
            SetRect(grid, GridX, top, GridWidth, height);
            var layout = grid.GetComponent<GridLayoutGroup>();
            // Cell size and spacing are scaled here while SetRect scales the grid's own rect, so
            // the grid keeps nine columns at any scale.
            layout.cellSize = new Vector2(S(Cell), S(Cell));
            layout.spacing = new Vector2(S(4f), S(4f));
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = Columns;
            layout.childAlignment = TextAnchor.UpperLeft;
            return grid;
        }

        private void CreateSlot(RectTransform grid, int slot)
        {
            var holder = CreateObject("InventorySlot_" + slot, grid,
                typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(Outline), typeof(EventTrigger));
            var button = holder.GetComponent<Button>();
            button.targetGraphic = holder.GetComponent<Image>();
            // Event lambdas close over this index so each cell reports its own position.
            int captured = slot;
            // Shift is sampled when the click is delivered, not when the button went down.
            button.onClick.AddListener(() => PressSlot(captured, ShiftHeld()));
            _slotButtons[slot] = button;
            _slotBorders[slot] = holder.GetComponent<Outline>();
            var trigger = holder.GetComponent<EventTrigger>();
            // Each cell handles both ends of a drag: BeginDrag starts from it, Drop on it
            // completes the carry, and EndDrag on the source cleans up whatever the drop left
            // pending.
            AddSlotEvent(trigger, EventTriggerType.BeginDrag, data => BeginDragTransfer(captured, data));
            AddSlotEvent(trigger, EventTriggerType.Drag, UpdateDragGhost);
            AddSlotEvent(trigger, EventTriggerType.Drop, _ => CompleteTransfer(captured));
            AddSlotEvent(trigger, EventTriggerType.EndDrag, EndDragTransfer);
            AddSlotEvent(trigger, EventTriggerType.PointerEnter, _ => HoverSlot(captured));
            AddSlotEvent(trigger, EventTriggerType.PointerExit, _ => ClearHoveredSlot(captured));
            // Right click acts only when the pointer did not drag, so releasing a right-button
            // drag does not also split.
            AddSlotEvent(trigger, EventTriggerType.PointerClick, data =>
            {
                // Right click splits the stack in half.
                if (data is PointerEventData { button: PointerEventData.InputButton.Right, dragging: false })
                    SplitHalf(captured);
            });
            // This name label shows only when the item has no icon texture; RefreshSlots decides
            // which.
            var label = CreateText(holder.transform, "Label", string.Empty, Points(11, 8), FontStyle.Normal);
            Stretch(label.rectTransform, S(3f));
            label.alignment = TextAnchor.MiddleCenter; label.verticalOverflow = VerticalWrapMode.Truncate;
            _slotTexts[slot] = label;
            var icon = CreateObject("Icon", holder.transform, typeof(CanvasRenderer), typeof(RawImage)).GetComponent<RawImage>();
            icon.raycastTarget = false;
            icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = icon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _slotIcons[slot] = icon;
            // Hotbar cells carry their number 1 to 9 in the top-left corner; bag cells get an
            // empty badge.
            var badge = CreateText(holder.transform, "SlotBadge", slot < HotbarSlots ? (slot + 1).ToString() : string.Empty, Points(11, 8), FontStyle.Normal);
            badge.font = IxdeZaUiTheme.LoadNumberFont();
            Stretch(badge.rectTransform, S(3f));
            badge.alignment = TextAnchor.UpperLeft;
            badge.color = IxdeZaUiTheme.TextSecondary;
            _slotBadges[slot] = badge;
            // The count sits bottom-right with a dark shadow so it stays readable over icons.
            var quantity = CreateText(holder.transform, "StackQuantity", string.Empty, Points(15), FontStyle.Bold);
            quantity.font = IxdeZaUiTheme.LoadNumberFont();
            Stretch(quantity.rectTransform, S(3f));
            quantity.alignment = TextAnchor.LowerRight;
            quantity.color = IxdeZaUiTheme.TextBright;
            var shadow = quantity.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color32(0, 0, 0, 230);
            shadow.effectDistance = new Vector2(1f, -1f);
            _slotQuantities[slot] = quantity;
        }

        private void CreateCard(RectTransform surface)
        {
            var card = CreateObject("InventoryDetail", surface, typeof(CanvasRenderer), typeof(Image)).GetComponent<RectTransform>();
            SetRect(card, CardX, GridTop, CardWidth, CardHeight);
            card.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;
            // The placeholder and the card content fill the same area; RefreshSelection activates
            // exactly one of them.
            _placeholder = CreateText(card, "InventoryDetailEmpty", string.Empty, Points(14), FontStyle.Normal);
            Stretch(_placeholder.rectTransform, S(16f));
            _placeholder.alignment = TextAnchor.MiddleCenter;
            _placeholder.color = IxdeZaUiTheme.TextSecondary;
            _cardContent = CreateObject("InventoryDetailCard", card);
            Stretch(_cardContent.GetComponent<RectTransform>());
            var body = _cardContent.transform;
            _detailIcon = CreateObject("InventoryDetailIcon", body, typeof(CanvasRenderer), typeof(RawImage)).GetComponent<RawImage>();
            _detailIcon.raycastTarget = false;
            SetRect(_detailIcon.rectTransform, 10f, 10f, 48f, 48f);
            _detailName = CreateText(body, "InventoryDetailName", string.Empty, Points(18), FontStyle.Bold);
            _detailName.color = IxdeZaUiTheme.Gold;
            _detailName.alignment = TextAnchor.MiddleLeft;
            SetRect(_detailName.rectTransform, 66f, 6f, 206f, Control);
            _detailName.resizeTextForBestFit = true;
            _detailName.resizeTextMinSize = Points(13);
            _detailName.resizeTextMaxSize = Points(18);
            _detailType = CreateText(body, "InventoryDetailType", string.Empty, Points(14), FontStyle.Normal);
            SetRect(_detailType.rectTransform, 66f, 42f, 206f, 20f);
            _detailMeta = CreateText(body, "InventoryDetailMeta", string.Empty, Points(12), FontStyle.Normal);
            _detailMeta.color = IxdeZaUiTheme.TextSecondary;
            SetRect(_detailMeta.rectTransform, 10f, 64f, 262f, 20f);
            // The creative removal buttons take the bottom row of the card.
            float scrollHeight = CardHeight - CardBodyTop - 8f - (_creativeActionsAvailable ? 42f : 0f);
            // Without creative actions the scroll area is 249 - 88 - 8 = 153 units tall; with them
            // it is 111, ending at 199 just above the buttons at 205.
            var scroll = CreateObject("InventoryDetailScroll", body, typeof(ScrollRect)).GetComponent<RectTransform>();
            SetRect(scroll, 10f, CardBodyTop, 266f, scrollHeight);
            var viewport = CreateObject("Viewport", scroll, typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D)).GetComponent<RectTransform>();
            Stretch(viewport);
            // The right 10 units of the viewport are kept free for the 4-unit scrollbar.
            viewport.offsetMax = new Vector2(-S(10f), 0f);
            viewport.GetComponent<Image>().color = Color.clear;
            // Content is anchored at the top and grows downward; the size fitter makes its height
            // follow the wrapped text, and that height is what the scroll rect scrolls.
            var content = CreateObject("DetailContent", viewport, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter)).GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f); content.anchorMax = Vector2.one; content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero; content.sizeDelta = Vector2.zero;
            var column = content.GetComponent<VerticalLayoutGroup>();
            column.childControlWidth = column.childControlHeight = true;
            column.childForceExpandHeight = false;
            column.padding.bottom = Mathf.Max(4, Mathf.RoundToInt(S(8f)));
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The floor of 12 keeps long notes legible at small scales.
            _detail = CreateText(content, "InventoryDetailText", string.Empty, Points(14, 12), FontStyle.Normal);
            _detail.alignment = TextAnchor.UpperLeft;
            _detail.horizontalOverflow = HorizontalWrapMode.Wrap;
            _detail.verticalOverflow = VerticalWrapMode.Overflow;
            var scrollbarObject = CreateObject("InventoryDetailScrollbar", scroll, typeof(CanvasRenderer), typeof(Image), typeof(Scrollbar));
            var scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
            scrollbarRect.anchorMin = new Vector2(1f, 0f); scrollbarRect.anchorMax = Vector2.one; scrollbarRect.pivot = Vector2.one;
            scrollbarRect.sizeDelta = new Vector2(S(4f), 0f); scrollbarRect.anchoredPosition = Vector2.zero;
            scrollbarObject.GetComponent<Image>().color = IxdeZaUiTheme.HudTrack;
            var handle = CreateObject("Handle", scrollbarRect, typeof(CanvasRenderer), typeof(Image));
            Stretch(handle.GetComponent<RectTransform>());
            handle.GetComponent<Image>().color = IxdeZaUiTheme.TextSecondary;
            var scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.handleRect = handle.GetComponent<RectTransform>();
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            _detailScroll = scroll.GetComponent<ScrollRect>();
            _detailScroll.viewport = viewport;
            _detailScroll.content = content;
            _detailScroll.horizontal = false;
            _detailScroll.movementType = ScrollRect.MovementType.Clamped;
            _detailScroll.scrollSensitivity = 24f;
            _detailScroll.verticalScrollbar = scrollbar;
            // The scrollbar hides itself when the notes fit.
            _detailScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // Reset first so a rebuild without creative actions keeps no references to buttons
            // destroyed with the old tree.
            _removeOneButton = null;
            _removeStackButton = null;
            if (!_creativeActionsAvailable) return;
            // Two 129-unit buttons at x 8 and 143 share the card's bottom row: 8 + 129 + 6 + 129 =
            // 272, inside the 280-unit card.
            float buttonWidth = 129f, buttonTop = 205f;
            int size = Points(14);
            _removeOneButton = CreateButton(card, "InventoryCreativeRemoveOne", _labels.RemoveOne, size, 8f, buttonTop, buttonWidth, Control);
            _removeOneButton.onClick.AddListener(RemoveSelectedOne);
            _removeStackButton = CreateButton(card, "InventoryCreativeRemoveStack", _labels.RemoveStack, size, 14f + buttonWidth, buttonTop, buttonWidth, Control);
            _removeStackButton.onClick.AddListener(RemoveSelectedStack);
        }

        private void CreateFooter(RectTransform surface)
        {
            // Buttons are placed left to right at a 128-unit step and the gesture line takes the
            // width left over. Example with both buttons: x ends at 272, so the line is 860 - 16 -
            // 272 = 572 units wide without the worn column.
            float x = Pad;
            int size = Points(14);
            if (_catalogAvailable)
            {
                CreateButton(surface, "InventoryCatalogButton", _labels.Catalog, size, x, FooterTop, 120f, Control)
                    .onClick.AddListener(() => CatalogRequested?.Invoke());
                x += 128f;
            }
            if (_craftingAvailable)
            {
                CreateButton(surface, "InventoryCraftingButton", _labels.Crafting, size, x, FooterTop, 120f, Control)
                    .onClick.AddListener(() => CraftingRequested?.Invoke());
                x += 128f;
            }
            _footerLine = CreateText(surface, "InventoryGestures", string.Empty, Points(12), FontStyle.Normal);
            _footerLine.alignment = TextAnchor.MiddleRight;
            _footerLine.color = IxdeZaUiTheme.TextSecondary;
            SetRect(_footerLine.rectTransform, x, FooterTop, SurfaceWidth - Pad - x, Control);
        }

        private void RefreshSlots()
        {
            for (int i = 0; i < _slotButtons.Length; i++)
            {
                if (_slotButtons[i] == null) continue;
                // Without a snapshot the cells stay visible but cannot be clicked.
                _slotButtons[i].interactable = _snapshot!.HasInventorySnapshot;
                var item = _snapshot.HasInventorySnapshot ? _snapshot.InventorySlots[i] : default;
                bool populated = _snapshot.HasInventorySnapshot && !item.IsEmpty;
                var texture = populated && _resolveIcon != null ? _resolveIcon(item.ItemKey) : null;
                var icon = _slotIcons[i];
                icon.texture = texture;
                icon.gameObject.SetActive(texture != null);
                if (texture != null)
                {
                    // The icon's longer side is fitted to IconSize with its aspect kept: a 64x32
                    // texture at scale 1 becomes 42x21.
                    float iconScale = S(IconSize) / Math.Max(texture.width, texture.height);
                    icon.rectTransform.sizeDelta = new Vector2(texture.width * iconScale, texture.height * iconScale);
                }
                // Names show only for items without an icon, clipped by ShortName to fit the cell.
                _slotTexts[i].text = populated && texture == null ? ShortName(Name(item)) : string.Empty;
                // A count appears only for stacks above one.
                _slotQuantities[i].text = populated && item.Quantity > 1 ? item.Quantity.ToString() : string.Empty;
            }
            // Worn cells refresh together with the bag so a content change updates both.
            RefreshWornSlots();
        }

        private void RefreshSelection()
        {
            if (_generatedRoot == null) return;
            bool available = _snapshot is not null && _snapshot.HasInventorySnapshot;
            for (int i = 0; i < _slotButtons.Length; i++)
            {
                if (_slotButtons[i] == null) continue;
                bool selected = available && i == _selectedSlot;
                bool transferSource = i == _transferSource;
                bool hovered = i == _hoveredSlot && !selected;
                bool hotbar = i < Columns;
                bool populated = available && !_snapshot!.InventorySlots[i].IsEmpty;
                bool active = available && hotbar && _snapshot!.InventorySlots[i].Selected;
                var image = _slotButtons[i].targetGraphic as Image;
                // Background precedence: pending drag source, then selected, then hovered, then
                // populated, else the empty track color.
                if (image is not null)
                    image.color = transferSource ? IxdeZaUiTheme.SurfacePending : selected ? IxdeZaUiTheme.HudSelectedSurface :
                        hovered ? IxdeZaUiTheme.CardBackgroundHover : populated ? IxdeZaUiTheme.SurfaceRaised : IxdeZaUiTheme.HudTrack;
                // Border precedence: selection, then the hotbar entry the snapshot marks Selected
                // (gold), then hover or any hotbar cell, else the plain border; the three
                // emphasized states use a 2-unit outline.
                _slotBorders[i].effectColor = selected ? IxdeZaUiTheme.HudSelected : active ? IxdeZaUiTheme.Gold : hovered || hotbar ? IxdeZaUiTheme.HudBorderBright : IxdeZaUiTheme.HudBorder;
                float outlineSize = selected || hovered || active ? 2f : 1f;
                _slotBorders[i].effectDistance = new Vector2(outlineSize, -outlineSize);
            }
            RefreshWornSelection();
            // The card's controls exist only after a Rebuild, so everything below waits for them.
            if (_detail == null) return;
            // Footer precedence: the worn-drag hint, then the pending bag transfer with its
            // carried quantity, then the last feedback, then the gesture help when a session
            // exists.
            _footerLine.text = _wornSource >= 0
                ? (_vietnamese ? "Thả vào một ô túi để tháo ra. ESC để hủy." : "Drop on a bag slot to take it off. ESC to cancel.")
                : HasPendingTransfer ? _labels.DestinationHint + "  " + _labels.Quantity + ": " + _transferQuantity
                : !string.IsNullOrWhiteSpace(_transferFeedback) ? _transferFeedback
                : TransferSession is not null ? _labels.Gestures : string.Empty;
            int worn = DetailWorn();
            // A worn cell is encoded as WornDetailCode plus its index so one int names the card's
            // subject: worn index 3 becomes 1003, clear of bag slots 0 to 35.
            int shown = worn >= 0 ? WornDetailCode + worn : available ? DetailSlot() : -1;
            _cardContent.SetActive(shown >= 0);
            _placeholder.gameObject.SetActive(shown < 0);
            _placeholder.text = available ? _labels.EmptySelection : _labels.Unavailable;
            // The removal buttons are disabled during a bag drag even when a populated slot is
            // selected.
            RefreshCreativeRemoveButtons(!HasPendingTransfer && TryGetCreativeSelection(out _));
            // The card is rewritten only when its subject changes, so a recolor or repeated hover
            // does not reset its scroll position.
            if (shown == _detailShown) return;
            _detailShown = shown;
            if (shown >= WornDetailCode) { ShowWornDetail(shown - WornDetailCode); return; }
            if (shown >= 0) ShowDetail(_snapshot!.InventorySlots[shown]);
        }

        /// <summary>The bag slot the detail column follows: the hovered one, else the selected one.</summary>
        private int DetailSlot()
        {
            // Only populated slots are followed; hovering an empty cell keeps showing the selected
            // item.
            if (_hoveredSlot >= 0 && _hoveredSlot < _snapshot!.InventorySlots.Count && !_snapshot.InventorySlots[_hoveredSlot].IsEmpty) return _hoveredSlot;
            if (_selectedSlot >= 0 && _selectedSlot < _snapshot!.InventorySlots.Count && !_snapshot.InventorySlots[_selectedSlot].IsEmpty) return _selectedSlot;
            return -1;
        }

        private void ShowDetail(IxdeZaInventorySlotUiSnapshot item)
        {
            // A missing icon is made fully transparent instead of drawing a blank white square.
            var icon = _resolveIcon?.Invoke(item.ItemKey);
            _detailIcon.texture = icon;
            _detailIcon.color = icon != null ? Color.white : Color.clear;
            _detailName.text = Name(item);
            // Slot numbers are shown one-based: slot 0 reads as 1.
            string place = (item.IsHotbar ? _labels.HotbarSlot : _labels.BagSlot) + " " + (item.Slot + 1);
            if (TryGetCatalogItem(item.ItemKey, out var catalog))
            {
                _detailType.text = catalog.IsPlaceable ? (_vietnamese ? "Đồ đặt được" : "Placeable") : (_vietnamese ? "Vật phẩm" : "Item");
                // Example: 12 of an item whose maximum stack is 64, sitting in hotbar slot 0,
                // reads "Stack 12/64 · " followed by the hotbar label and 1.
                _detailMeta.text = (_vietnamese ? "Chồng " : "Stack ") + item.Quantity + "/" + catalog.MaximumStack + " · " + place;
            }
            else
            {
                _detailType.text = string.Empty;
                _detailMeta.text = _labels.Quantity + " " + item.Quantity + " · " + place;
            }
            _detail.text = ItemNotes?.Invoke(item.ItemKey) ?? string.Empty;
            // New text starts at the top; stopping movement first keeps leftover scroll inertia
            // from carrying over.
            _detailScroll.StopMovement();
            _detailScroll.content.anchoredPosition = Vector2.zero;
        }

        private void HoverSlot(int slot)
        {
            if (_snapshot is null || !_snapshot.HasInventorySnapshot || slot < 0 || slot >= _snapshot.InventorySlots.Count) return;
            _hoveredSlot = slot;
            RefreshSelection();
        }

        private void ClearHoveredSlot(int slot)
        {
            // Only the cell that owns the hover may clear it, so an exit from one cell that
            // arrives after entry into the next does not erase the new hover.
            if (_hoveredSlot != slot) return;
            _hoveredSlot = -1;
            RefreshSelection();
        }

        private static void AddSlotEvent(EventTrigger trigger, EventTriggerType type, Action<BaseEventData> action)
        {
            var entry = new EventTrigger.Entry { eventID = type };
            // The wrapper adapts the plain Action to the trigger's UnityEvent callback.
            entry.callback.AddListener(data => action(data));
            trigger.triggers.Add(entry);
        }

        /// <summary>Left drag carries the whole stack, right drag half of it; middle is ignored.</summary>
        private void BeginDragTransfer(int source, BaseEventData eventData)
        {
            bool split = false;
            if (eventData is PointerEventData pointer)
            {
                // A middle-button drag starts nothing, so no ghost appears and EndDrag finds
                // nothing pending.
                if (pointer.button == PointerEventData.InputButton.Middle) return;
                split = pointer.button == PointerEventData.InputButton.Right;
            }
            BeginTransfer(source, split);
            // The ghost is created only if BeginTransfer accepted the source; a refused drag
            // leaves its feedback on the footer.
            if (!HasPendingTransfer) return;
            CreateDragGhost(source);
            UpdateDragGhost(eventData);
        }

        private void UpdateDragGhost(BaseEventData eventData)
        {
            if (_dragGhost == null || (!HasPendingTransfer && _wornSource < 0)) return;
            if (eventData is not PointerEventData pointer || _generatedRoot == null) return;
            // The pointer position is converted into the generated root's space, where the ghost
            // lives; if conversion fails the ghost stays where it was.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_generatedRoot, pointer.position, pointer.pressEventCamera, out var local))
                _dragGhost.anchoredPosition = local;
        }

        /// <summary>
        /// Unity delivers Drop to the target before EndDrag to the source, so after a successful
        /// drop nothing is pending here; anything still pending was released off target and is
        /// canceled.
        /// </summary>
        private void EndDragTransfer(BaseEventData eventData)
        {
            if (_wornSource >= 0)
            {
                _wornSource = -1;
                _transferFeedback = _labels.TransferCanceled;
                DestroyDragGhost();
                RefreshSelection();
                return;
            }
            if (HasPendingTransfer)
            {
                _transferFeedback = _labels.TransferCanceled;
                ClearTransfer(showCanceled: false);
                return;
            }
            // Nothing was pending, so only a leftover ghost is removed.
            DestroyDragGhost();
        }

        private void CreateDragGhost(int source)
        {
            DestroyDragGhost();
            if (_generatedRoot == null || _snapshot is null || source < 0 || source >= _snapshot.InventorySlots.Count) return;
            var item = _snapshot.InventorySlots[source];
            // The ghost shows the carried amount, not the stack size: half the stack for a split.
            CreateDragGhost(item.ItemKey, Name(item), _transferQuantity);
        }

        private void CreateDragGhost(ContentKey itemKey, string name, int carried)
        {
            DestroyDragGhost();
            if (_generatedRoot == null) return;
            var ghost = CreateObject("InventoryDragGhost", _generatedRoot, typeof(CanvasRenderer), typeof(Image));
            _dragGhost = ghost.GetComponent<RectTransform>();
            _dragGhost.anchorMin = _dragGhost.anchorMax = _dragGhost.pivot = new Vector2(0.5f, 0.5f);
            _dragGhost.sizeDelta = new Vector2(S(Cell), S(Cell));
            var background = ghost.GetComponent<Image>();
            background.color = IxdeZaUiTheme.HudSelectedSurface;
            // The ghost must not take raycasts, or Drop would land on the ghost instead of the
            // cell under the pointer.
            background.raycastTarget = false;
            var texture = itemKey.IsValid && _resolveIcon != null ? _resolveIcon(itemKey) : null;
            if (texture != null)
            {
                var icon = CreateObject("Icon", _dragGhost, typeof(CanvasRenderer), typeof(RawImage)).GetComponent<RawImage>();
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = icon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                float iconScale = S(IconSize) / Math.Max(texture.width, texture.height);
                icon.rectTransform.sizeDelta = new Vector2(texture.width * iconScale, texture.height * iconScale);
                icon.texture = texture;
                icon.raycastTarget = false;
            }
            else
            {
                // Without an icon, the clipped name stands in for it.
                var fallback = CreateText(_dragGhost, "Fallback", ShortName(name), Points(11, 8), FontStyle.Bold);
                Stretch(fallback.rectTransform, S(4f));
                fallback.alignment = TextAnchor.MiddleCenter;
            }
            if (carried > 1)
            {
                var quantity = CreateText(_dragGhost, "Quantity", carried.ToString(), Points(15), FontStyle.Bold);
                quantity.font = IxdeZaUiTheme.LoadNumberFont();
                Stretch(quantity.rectTransform, S(3f));
                quantity.alignment = TextAnchor.LowerRight;
            }
            // As the last sibling the ghost draws above every cell and the card.
            _dragGhost.SetAsLastSibling();
        }

        private void ClearTransfer(bool showCanceled)
        {
            // Feedback changes only when asked, so callers that set their own message beforehand
            // keep it.
            if (showCanceled) _transferFeedback = _labels?.TransferCanceled ?? string.Empty;
            // Clears both the bag drag and a worn drag, then redraws.
            _transferSource = -1; _transferSnapshot = null; _transferQuantity = 0;
            _wornSource = -1;
            DestroyDragGhost();
            RefreshSelection();
        }

        private void DestroyDragGhost()
        {
            if (_dragGhost == null) return;
            // Hidden first because Destroy takes effect only at the end of the frame, the same
            // pattern Rebuild uses.
            _dragGhost.gameObject.SetActive(false);
            if (Application.isPlaying) Destroy(_dragGhost.gameObject); else DestroyImmediate(_dragGhost.gameObject);
            _dragGhost = null;
        }

        /// <summary>One column of the worn-equipment column, in presentation order.</summary>
        private void CreateWornSlots(RectTransform surface)
        {
            // With the column hidden the arrays are empty, so every worn loop and bounds check
            // treats the column as absent.
            if (!_wornShown)
            {
                _wornButtons = Array.Empty<Button>();
                _wornBorders = Array.Empty<Outline>();
                _wornTexts = Array.Empty<Text>();
                _wornIcons = Array.Empty<RawImage>();
                return;
            }
            int count = WornCount;
            _wornButtons = new Button[count];
            _wornBorders = new Outline[count];
            _wornTexts = new Text[count];
            _wornIcons = new RawImage[count];
            for (int i = 0; i < count; i++)
            {
                var holder = CreateObject("InventoryWornSlot_" + EquipmentWornSlots.All[i], surface,
                    typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(Outline), typeof(EventTrigger));
                // Two columns from the left edge: index 3 lands at x = 16 + 60 = 76 and y = 62 +
                // 60 = 122.
                SetRect(holder.GetComponent<RectTransform>(),
                    Pad + (i % WornColumns) * Pitch, GridTop + (i / WornColumns) * Pitch, Cell, Cell);
                var button = holder.GetComponent<Button>();
                button.targetGraphic = holder.GetComponent<Image>();
                int captured = i;
                button.onClick.AddListener(() => PressWornSlot(captured, ShiftHeld()));
                _wornButtons[i] = button;
                _wornBorders[i] = holder.GetComponent<Outline>();
                var trigger = holder.GetComponent<EventTrigger>();
                // Worn cells accept drags out and drops in; EndDrag shares the bag's cleanup.
                AddSlotEvent(trigger, EventTriggerType.BeginDrag, data => BeginWornDrag(captured, data));
                AddSlotEvent(trigger, EventTriggerType.Drag, UpdateDragGhost);
                AddSlotEvent(trigger, EventTriggerType.Drop, _ => DropOnWornSlot(captured));
                AddSlotEvent(trigger, EventTriggerType.EndDrag, EndDragTransfer);
                AddSlotEvent(trigger, EventTriggerType.PointerEnter, _ => HoverWorn(captured));
                AddSlotEvent(trigger, EventTriggerType.PointerExit, _ => ClearHoveredWorn(captured));
                AddSlotEvent(trigger, EventTriggerType.PointerClick, data =>
                {
                    // Right click takes a piece off without opening the drill-down.
                    if (data is PointerEventData { button: PointerEventData.InputButton.Right, dragging: false })
                        UnequipToBag(captured, -1);
                });
                var label = CreateText(holder.transform, "Label", string.Empty, Points(10, 8), FontStyle.Normal);
                Stretch(label.rectTransform, S(3f));
                label.alignment = TextAnchor.MiddleCenter; label.verticalOverflow = VerticalWrapMode.Truncate;
                _wornTexts[i] = label;
                // The worn kind always shows, covered once the piece carries its texture.
                var icon = CreateObject("Icon", holder.transform, typeof(CanvasRenderer), typeof(RawImage)).GetComponent<RawImage>();
                icon.raycastTarget = false;
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = icon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                _wornIcons[i] = icon;
            }
        }

        /// <summary>The name a worn cell carries while it holds nothing.</summary>
        private string WornSlotName(int index)
            => IsekaiAccessoryContent.SlotName(EquipmentWornSlots.KindOf(EquipmentWornSlots.All[index]), _vietnamese);

        /// <summary>
        /// The icon and name of whatever each cell wears. Worn KINDS overlap
        /// (a glove and a ring are different cells that hold different things), so a
        /// cell's own kind never names it — the content does.
        /// </summary>
        private void RefreshWornSlots()
        {
            for (int i = 0; i < _wornButtons.Length; i++)
            {
                if (_wornButtons[i] == null) continue;
                var item = _worn[i];
                var texture = item.IsValid && _resolveIcon != null ? _resolveIcon(item) : null;
                var icon = _wornIcons[i];
                icon.texture = texture;
                icon.gameObject.SetActive(texture != null);
                if (texture != null)
                {
                    // Same aspect-preserving fit as the bag icons: the longer side becomes
                    // IconSize.
                    float icnScale = S(IconSize) / Math.Max(texture.width, texture.height);
                    icon.rectTransform.sizeDelta = new Vector2(texture.width * icnScale, texture.height * icnScale);
                }
                var label = _wornTexts[i];
                // Empty cells show their slot name in the secondary color; occupied cells show the
                // item's clipped name only when it has no icon.
                label.text = !item.IsValid ? WornSlotName(i) : texture == null ? ShortName(WornName(item)) : string.Empty;
                label.color = item.IsValid ? IxdeZaUiTheme.TextPrimary : IxdeZaUiTheme.TextSecondary;
            }
        }

        /// <summary>Selection, drag and hover reuse the bag's own borders and surfaces.</summary>
        private void RefreshWornSelection()
        {
            for (int i = 0; i < _wornButtons.Length; i++)
            {
                if (_wornButtons[i] == null) continue;
                var item = _worn[i];
                // Selection counts only while the cell still holds a piece.
                bool selected = i == _selectedWorn && item.IsValid;
                bool dragSource = i == _wornSource;
                bool hovered = i == _hoveredWorn && !selected;
                // Whether the piece traveling here is of this very kind, for the
                // drag's highlight: other cells light for the cue only.
                bool wearTarget = HasPendingTransfer && TransferredWearKind()
                    == EquipmentWornSlots.KindOf(EquipmentWornSlots.All[i]);
                var image = _wornButtons[i].targetGraphic as Image;
                if (image is not null)
                    image.color = dragSource ? IxdeZaUiTheme.SurfacePending : selected ? IxdeZaUiTheme.HudSelectedSurface :
                        hovered ? IxdeZaUiTheme.CardBackgroundHover : item.IsValid ? IxdeZaUiTheme.SurfaceRaised : IxdeZaUiTheme.HudTrack;
                // Gold marks each cell whose kind matches the dragged bag item, pointing at where
                // it can be dropped.
                _wornBorders[i].effectColor = selected ? IxdeZaUiTheme.HudSelected : wearTarget ? IxdeZaUiTheme.Gold : hovered ? IxdeZaUiTheme.HudBorderBright : IxdeZaUiTheme.HudBorder;
                float outlineSize = selected || hovered || wearTarget ? 2f : 1f;
                _wornBorders[i].effectDistance = new Vector2(outlineSize, -outlineSize);
            }
        }

        /// <summary>Which wear kind a pending transfer carries, if it comes from the bag.</summary>
        private EquipmentWearKind TransferredWearKind()
        {
            if (EquipmentSession is null || _snapshot is null || !_snapshot.HasInventorySnapshot
                || _transferSource < 0 || _transferSource >= _snapshot.InventorySlots.Count)
                return EquipmentWearKind.None;
            var source = _snapshot.InventorySlots[_transferSource];
            // The equipment session, not the panel, decides which wear kind an item has.
            return source.IsEmpty ? EquipmentWearKind.None : EquipmentSession.WearKindOf(source.ItemKey);
        }

        /// <summary>The worn cell the detail column follows, if any: the cursor's,
        /// else the selected one. -1 once a bag slot holds that role instead.</summary>
        private int DetailWorn()
        {
            if (!_wornShown) return -1;
            if (_hoveredWorn >= 0 && _hoveredWorn < _wornButtons.Length && _worn[_hoveredWorn].IsValid) return _hoveredWorn;
            // A hovered bag slot hands the card back to the bag even when a worn cell is selected.
            if (_hoveredSlot >= 0) return -1;
            if (_selectedWorn >= 0 && _selectedWorn < _wornButtons.Length && _worn[_selectedWorn].IsValid) return _selectedWorn;
            return -1;
        }

        private void ShowWornDetail(int index)
        {
            var item = _worn[index];
            var icon = _resolveIcon?.Invoke(item);
            _detailIcon.texture = icon;
            _detailIcon.color = icon != null ? Color.white : Color.clear;
            _detailName.text = WornName(item);
            _detailType.text = _vietnamese ? "Đang đeo" : "Worn";
            // The slot name is lowercased to read inside the sentence.
            _detailMeta.text = (_vietnamese ? "Ô " : "Slot: ") + WornSlotName(index).ToLowerInvariant()
                + (_vietnamese ? " · Chuột phải: tháo ra" : " · Right button: take off");
            _detail.text = ItemNotes?.Invoke(item) ?? string.Empty;
            _detailScroll.StopMovement();
            _detailScroll.content.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Resolved from the key alone, since no name key or display name is kept for worn pieces.
        /// </summary>
        private string WornName(ContentKey item)
            => IxdeZaItemDisplayName.Resolve(item, default, null, _resolve, _vietnamese);

        /// <summary>Whether the equipment session would accept this slot as a worn piece.</summary>
        private bool IsWearable(int slot)
        {
            if (EquipmentSession is null || !_wornShown || _snapshot is null || !_snapshot.HasInventorySnapshot
                || slot < 0 || slot >= _snapshot.InventorySlots.Count) return false;
            var source = _snapshot.InventorySlots[slot];
            // Only non-empty slots whose item the session gives a wear kind qualify.
            return !source.IsEmpty && EquipmentSession.WearKindOf(source.ItemKey) != EquipmentWearKind.None;
        }

        /// <summary>
        /// Equips the bag slot into a worn cell and reports the result like
        /// <see cref="Finish"/>. The equipment session owns the rules.
        /// </summary>
        public void EquipFromBag(int bagSlot, EquipmentSlot target)
        {
            if (EquipmentSession is null || !_wornShown) return;
            // Any pending drag ends before the request; Finish then reports accepted or rejected
            // and raises InventoryMoved on success.
            ClearTransfer(showCanceled: false);
            Finish(EquipmentSession.EquipFromBag(bagSlot, target));
        }

        /// <summary>
        /// Takes whatever a worn cell holds off into a bag slot (in the protocol's
        /// coordinates, -1 for the first empty one) and follows the receipt up.
        /// </summary>
        public void UnequipToBag(int wornIndex, int bagSlot)
        {
            if (EquipmentSession is null || !_wornShown || wornIndex < 0 || wornIndex >= _wornButtons.Length
                || !_worn[wornIndex].IsValid) return;
            ClearTransfer(showCanceled: false);
            // A cell about to be emptied stops being the selection.
            if (_selectedWorn == wornIndex) _selectedWorn = -1;
            // The cell is named by its entry in EquipmentWornSlots.All, the same order the worn
            // arrays use.
            Finish(EquipmentSession.UnequipToBag(EquipmentWornSlots.All[wornIndex], bagSlot));
        }

        /// <summary>Selects (and follows up) a worn cell, same as a bag slot.</summary>
        public void PressWornSlot(int index, bool shift)
        {
            if (index < 0 || index >= _wornButtons.Length) return;
            // A click on a worn cell while carrying a bag item wears it there; while carrying a
            // worn piece, the click only cancels the drag.
            if (HasPendingTransfer) { DropOnWornSlot(index); return; }
            if (_wornSource >= 0) { ClearTransfer(showCanceled: false); return; }
            if (shift) { UnequipToBag(index, -1); return; }
            // Clicking an empty cell clears the worn selection instead of selecting nothing
            // visible.
            _selectedWorn = _worn[index].IsValid ? index : -1;
            _transferFeedback = string.Empty;
            // Forces the card to redraw even if the subject index did not change.
            _detailShown = -1;
            RefreshSelection();
        }

        /// <summary>
        /// A drop on a worn cell either wears the pending bag slot in that cell or
        /// cancels a pending worn drag.
        /// </summary>
        private void DropOnWornSlot(int index)
        {
            if (HasPendingTransfer)
            {
                // EquipFromBag closes the transfer and follows the receipt up.
                int bagSlot = _transferSource;
                EquipFromBag(bagSlot, EquipmentWornSlots.All[index]);
                return;
            }
            // Dropping a worn piece onto a worn cell only ends the drag; no worn-to-worn move
            // happens here.
            if (_wornSource >= 0) ClearTransfer(showCanceled: false);
        }

        private void BeginWornDrag(int index, BaseEventData eventData)
        {
            // Only the left button picks a piece up; other buttons keep their own
            // meaning and must not leave a stale gesture behind.
            if (eventData is PointerEventData pointer && pointer.button != PointerEventData.InputButton.Left) return;
            if (index < 0 || index >= _wornButtons.Length || !_worn[index].IsValid || EquipmentSession is null) return;
            ClearTransfer(showCanceled: false);
            // _wornSource is set after ClearTransfer, which would otherwise reset it.
            _wornSource = index;
            // A worn piece always travels alone, so the ghost carries 1 and shows no count.
            CreateDragGhost(_worn[index], WornName(_worn[index]), 1);
            UpdateDragGhost(eventData);
            RefreshSelection();
        }

        private void CompleteWornToBag(int destination)
        {
            // The index is saved before the reset; UnequipToBag validates the cell and clears the
            // remaining state itself.
            int source = _wornSource;
            _wornSource = -1;
            DestroyDragGhost();
            UnequipToBag(source, destination);
        }

        /// <summary>
        /// No bounds check here; DetailWorn ignores out-of-range or empty hovered cells.
        /// </summary>
        private void HoverWorn(int index) { _hoveredWorn = index; RefreshSelection(); }
        private void ClearHoveredWorn(int index)
        {
            if (_hoveredWorn != index) return;
            _hoveredWorn = -1;
            RefreshSelection();
        }

        private bool TryGetCatalogItem(ContentKey itemKey, out IxdeZaItemCatalogItemView result)
        {
            if (_itemCatalogProjection is not null && itemKey.IsValid)
            {
                // Linear search where the first entry with a matching key wins; an invalid key or
                // a missing projection never matches.
                for (int i = 0; i < _itemCatalogProjection.Items.Count; i++)
                {
                    var item = _itemCatalogProjection.Items[i];
                    if (item.ItemKey == itemKey) { result = item; return true; }
                }
            }
            result = default; return false;
        }
        private bool TryGetCreativeSelection(out IxdeZaInventorySlotUiSnapshot item)
        {
            if (_creativeActionsAvailable && _snapshot is not null && _snapshot.HasInventorySnapshot &&
                _selectedSlot >= 0 && _selectedSlot < _snapshot.InventorySlots.Count)
            {
                item = _snapshot.InventorySlots[_selectedSlot];
                if (!item.IsEmpty && item.Quantity > 0) return true;
            }
            item = default; return false;
        }
        private void RefreshCreativeRemoveButtons(bool interactable)
        {
            // Both buttons are null when creative actions are off, so nothing changes then.
            if (_removeOneButton is not null) _removeOneButton.interactable = interactable;
            if (_removeStackButton is not null) _removeStackButton.interactable = interactable;
        }
        private int FirstPopulatedSlot()
        {
            for (int i = 0; i < _snapshot!.InventorySlots.Count; i++)
                if (!_snapshot.InventorySlots[i].IsEmpty) return i;
            // Also 0 when nothing is populated, which gives an all-empty inventory slot 0 as its
            // selection.
            return 0;
        }

        /// <summary>Everything that changes the generated chrome: labels, language and available actions.</summary>
        private string LayoutSignature() => _labels.Title + "|" + _labels.Catalog + "|" + _labels.Crafting
            + "|" + _vietnamese + "|" + _craftingAvailable + "|" + _catalogAvailable + "|" + _creativeActionsAvailable + "|" + _wornShown;

        /// <summary>Slot and worn contents; a change refreshes stacks, names and icons without recreating the clickable slot chrome.</summary>
        private string ContentSignature()
        {
            var text = new System.Text.StringBuilder(512);
            // A change in snapshot availability or in whether an icon resolver exists also forces
            // a refresh, since both change what the cells draw.
            text.Append(_snapshot!.HasInventorySnapshot).Append('|').Append(_resolveIcon != null);
            for (int i = 0; i < _snapshot.InventorySlots.Count; i++)
            {
                var item = _snapshot.InventorySlots[i];
                // Fields are joined with separators so a change in any of them, for example the
                // quantity or the hotbar Selected flag, gives a different string.
                text.Append(';').Append(item.Slot).Append(':').Append(item.ItemKey.Value).Append(':')
                    .Append(item.NameKey.Value).Append(':').Append(item.DisplayName).Append(':')
                    .Append(item.Quantity).Append(':').Append(item.Selected);
            }
            // Each worn key is appended; an empty cell contributes only the marker.
            for (int i = 0; i < _worn.Length; i++)
                text.Append("|w").Append(_worn[i].IsValid ? _worn[i].Value : string.Empty);
            return text.ToString();
        }

        private string Name(IxdeZaInventorySlotUiSnapshot item) =>
            IxdeZaItemDisplayName.Resolve(item.ItemKey, item.NameKey, item.DisplayName, _resolve, _vietnamese);

        private static string ShortName(string value)
        {
            const int japaneseVisible = 15;
            // Names longer than 15 characters keep 14 and gain an ellipsis, so the result never
            // exceeds 15: a 20-character name becomes 14 characters plus "…".
            return value.Length > japaneseVisible ? value.Substring(0, japaneseVisible - 1) + "…" : value;
        }

        private Button CreateButton(Transform parent, string name, string label, int size, float x, float y, float width, float height)
        {
            // Position and size are logical units scaled by SetRect; the label inset is scaled
            // here.
            var holder = CreateObject(name, parent, typeof(CanvasRenderer), typeof(Image), typeof(Button));
            SetRect(holder.GetComponent<RectTransform>(), x, y, width, height);
            var image = holder.GetComponent<Image>(); image.color = IxdeZaUiTheme.SurfaceRaised;
            var button = holder.GetComponent<Button>(); button.targetGraphic = image;
            var text = CreateText(holder.transform, "Label", label, size, FontStyle.Bold);
            Stretch(text.rectTransform, S(3f)); text.alignment = TextAnchor.MiddleCenter;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return button;
        }

        private static Text CreateText(Transform parent, string name, string value, int size, FontStyle style)
        {
            var text = CreateObject(name, parent, typeof(CanvasRenderer), typeof(Text)).GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont(); text.fontSize = size; text.fontStyle = style;
            text.color = IxdeZaUiTheme.TextPrimary; text.text = value ?? string.Empty;
            // Labels never catch raycasts, so clicks reach the button or cell image beneath; rich
            // text is off so item names render literally.
            text.raycastTarget = false; text.supportRichText = false; return text;
        }

        private static GameObject CreateObject(string name, Transform parent, params Type[] components)
        {
            // RectTransform goes first so the object is created as a UI node.
            var types = new Type[components.Length + 1]; types[0] = typeof(RectTransform);
            Array.Copy(components, 0, types, 1, components.Length);
            // The layer is copied from the parent so anything that filters by layer treats it like
            // its parent.
            var gameObject = new GameObject(name, types) { layer = parent.gameObject.layer };
            // SetParent with false keeps local values, so the object starts at its parent's
            // origin.
            gameObject.transform.SetParent(parent, false); return gameObject;
        }

        private void SetRect(RectTransform rect, float x, float y, float width, float height)
        {
            // Top-left anchor and pivot, with logical y running downward while Unity's y runs up,
            // hence the negation. Example at scale 0.5: x 16, y 62 becomes (8, -31).
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(S(x), -S(y));
            rect.sizeDelta = new Vector2(S(width), S(height));
        }

        private static void Stretch(RectTransform rect, float padding = 0f)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            // Padding is used as given; callers scale it with S.
            rect.offsetMin = new Vector2(padding, padding); rect.offsetMax = new Vector2(-padding, -padding);
        }

        /// <summary>
        /// Replaced by each Bind; null only before the first one.
        /// </summary>
        private IxdeZaPlayerUiSnapshot? _snapshot;
        private Func<ContentKey, string> _resolve = null!;
        private Func<ContentKey, Texture2D?>? _resolveIcon;
        private IxdeZaItemCatalogProjection? _itemCatalogProjection;
        private bool _vietnamese;
        private IxdeZaInventoryLabels _labels = null!;
        /// <summary>
        /// Root of the whole generated tree; null before the first Rebuild, which is how Bind knows
        /// it must build.
        /// </summary>
        private RectTransform? _generatedRoot;
        private GameObject _cardContent = null!;
        private RawImage _detailIcon = null!;
        private Text _detailName = null!, _detailType = null!, _detailMeta = null!, _detail = null!;
        private Text _placeholder = null!, _footerLine = null!;
        private ScrollRect _detailScroll = null!;
        /// <summary>
        /// Null before the first Bind, so the first comparison always differs.
        /// </summary>
        private string? _layoutSignature, _contentSignature;
        private bool _craftingAvailable, _catalogAvailable, _creativeActionsAvailable;
        private Button? _removeOneButton, _removeStackButton;
        private bool _rebuilding;
        private bool _wornShown;
        /// <summary>
        /// Inventory captured when the bag drag began; its Revision goes to MoveStack on drop and
        /// is compared by Bind for staleness.
        /// </summary>
        private InventorySnapshot? _transferSnapshot;
        /// <summary>
        /// How many items the drop will move: the whole stack, or half for a split.
        /// </summary>
        private ushort _transferQuantity;
        /// <summary>
        /// True only while MoveStack runs inside CompleteTransfer.
        /// </summary>
        private bool _transferring;
        private string? _transferFeedback;

        /// <summary>
        /// Stays 1 until the first Rebuild; S and Points multiply by it.
        /// </summary>
        private float _scale = 1f;
        private readonly Button[] _slotButtons = new Button[SlotCount];
        private readonly Outline[] _slotBorders = new Outline[SlotCount];
        private readonly Text[] _slotTexts = new Text[SlotCount], _slotBadges = new Text[SlotCount], _slotQuantities = new Text[SlotCount];
        private readonly RawImage[] _slotIcons = new RawImage[SlotCount];
        /// <summary>
        /// -1 forces the next RefreshSelection to redraw the card; otherwise it holds the last bag
        /// slot shown or WornDetailCode plus a worn index.
        /// </summary>
        private int _detailShown = -1;
        private int _selectedSlot = -1, _hoveredSlot = -1;

        // Worn equipment column. The presentation holds one content key per worn
        // cell and never treats it as authoritative state; the simulation adapter
        // does, through IIxdeZaEquipmentUiSession.
        private readonly ContentKey[] _worn = new ContentKey[10];
        /// <summary>
        /// Above the bag's slot range so the two kinds of subject cannot collide in _detailShown.
        /// </summary>
        private const int WornDetailCode = 1000;
        private Button[] _wornButtons = Array.Empty<Button>();
        private Outline[] _wornBorders = Array.Empty<Outline>();
        private Text[] _wornTexts = Array.Empty<Text>();
        private RawImage[] _wornIcons = Array.Empty<RawImage>();
        /// <summary>
        /// -1 means none for each: the worn piece being dragged, the hovered cell and the selected
        /// cell.
        /// </summary>
        private int _wornSource = -1, _hoveredWorn = -1, _selectedWorn = -1;
        private int _transferSource = -1; // -1 when idle
        private RectTransform? _dragGhost;
        /// <summary>
        /// Negative so the first LateUpdate always differs from a real scale factor.
        /// </summary>
        private float _detailCanvasScale = -1f;
    }
}
