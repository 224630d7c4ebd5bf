/*
 * Shows the bench's 36-slot bag as a movable window and turns presses and drags into put or take
 * requests. Bind copies the given slot views into a fixed array, builds the UI objects on the
 * first call or after a language change, scales the window to fit and repaints. Nested components
 * on each slot and on a full-panel world layer forward pointer events to the panel. Clicking a
 * slot and then the world puts its item down, dragging a slot onto the world drops it directly,
 * and pressing the world with nothing selected asks for an item back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    /// <summary>One item in the bench's own bag, already resolved for the table.</summary>
    public readonly struct IxdeZaBenchBagSlotView
    {
        /// <summary>
        /// Nothing is checked here: Bind drops views whose Slot falls outside 0..35, and a Quantity
        /// of 0 marks the slot as empty.
        /// </summary>
        public IxdeZaBenchBagSlotView(int slot, ContentKey item, string name, int quantity)
        {
            Slot = slot;
            Item = item;
            Name = name;
            Quantity = quantity;
        }

        public int Slot { get; }
        public ContentKey Item { get; }
        public string Name { get; }
        public int Quantity { get; }
        /// <summary>
        /// A default-constructed view has Quantity 0, so the slots cleared in Bind count as empty.
        /// </summary>
        public bool IsEmpty => Quantity == 0;
    }

    /// <summary>
    /// The bench's bag, shown beside the table: a movable window at the left
    /// edge of the screen holding the hotbar column and three bag columns, and a
    /// nearly transparent layer over everything else that takes presses and
    /// drops onto the table.
    ///
    /// Nothing is built until the panel is first bound, and the grid is rebuilt
    /// only when the language changes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaBenchTablePanel : MonoBehaviour
    {
        private const int SlotCount = 36;
        private const int HotbarSlots = 9;
        private const int PerColumn = 9;
        private const int BagColumns = 3;
        private const float Pad = 14f;
        private const float Cell = 56f;
        private const float Pitch = 60f;
        private const float TitleHeight = 40f;
        /// <summary>
        /// Worked layout: GridTop = 50, HotbarX = 14 + 3*60 + 9 = 203, HintTop = 50 + 9*60 = 590,
        /// StripWidth = 203 + 56 + 14 = 273 and StripHeight = 638, all before Fit scales the strip.
        /// </summary>
        private const float GridTop = TitleHeight + 10f;
        private const float HotbarX = Pad + BagColumns * Pitch + 9f;
        private const float HintTop = GridTop + PerColumn * Pitch;
        private const float StripWidth = HotbarX + Cell + Pad;
        private const float StripHeight = HintTop + 48f;
        private const float Margin = 16f;
        private const float IconSize = Cell - 14f;

        /// <summary>
        /// Indexed by slot number: 0..8 form the hotbar column and 9..35 fill the three bag
        /// columns.
        /// </summary>
        private readonly IxdeZaBenchBagSlotView[] _bag = new IxdeZaBenchBagSlotView[SlotCount];
        private readonly Image[] _cells = new Image[SlotCount];
        private readonly Outline[] _borders = new Outline[SlotCount];
        private readonly RawImage[] _icons = new RawImage[SlotCount];
        private readonly Text[] _counts = new Text[SlotCount];
        private readonly Text[] _names = new Text[SlotCount];
        private Func<ContentKey, Texture2D> _resolveIcon;
        private bool _vietnamese = true;
        private RectTransform _strip;
        private RectTransform _world;
        private Text _hint;
        private RectTransform _ghost;
        private Image _ghostPlate;
        private RawImage _ghostIcon;
        private Text _ghostCount;
        /// <summary>
        /// -1 means none for the selection, hover and drag indices.
        /// </summary>
        private int _selected = -1;
        private int _hovered = -1;
        private int _dragged = -1;
        /// <summary>
        /// 0 means the whole stack; a right-button drag stores half the stack here.
        /// </summary>
        private int _draggedQuantity;

        /// <summary>Press then press again: the selected slot goes wherever on the bench is clicked.</summary>
        public event Action<int, Vector2, int> PutRequested;

        /// <summary>Press something already on the bench: it comes back off.</summary>
        public event Action<Vector2> TakeRequested;

        /// <summary>
        /// May an item be dropped at this point on the bench?
        ///
        /// It is asked while the drag is still going, not only at the release,
        /// so the dragged item's plate shows whether the drop will be taken.
        /// </summary>
        public Func<Vector2, bool> DropAccepted { get; set; }

        public int SelectedBagSlot => _selected;

        /// <summary>
        /// Unscaled with the default margin this is 16 + 273 = 289; it is 0 until the first Bind
        /// has built the strip.
        /// </summary>
        public float StripRightEdge => _strip == null ? 0f : _strip.anchoredPosition.x + StripWidth * _strip.localScale.x;

        /// <summary>
        /// Must run before the other members do anything visible, since Refresh returns early while
        /// _strip is null.
        /// </summary>
        public void Bind(IReadOnlyList<IxdeZaBenchBagSlotView> bag, Func<ContentKey, Texture2D> iconResolver, bool vietnamese)
        {
            if (!(transform is RectTransform))
            {
                throw new InvalidOperationException("The bench table requires a RectTransform.");
            }

            Array.Clear(_bag, 0, _bag.Length);
            if (bag != null)
            {
                for (var i = 0; i < bag.Count; i++)
                {
                    // Views with an out-of-range Slot are skipped, and if two views share a slot
                    // the later one wins.
                    if (bag[i].Slot >= 0 && bag[i].Slot < SlotCount)
                    {
                        _bag[bag[i].Slot] = bag[i];
                    }
                }
            }

            _resolveIcon = iconResolver;
            // Must be read before _vietnamese is overwritten, or a language change would never
            // rebuild the labels.
            var rebuild = _strip == null || _vietnamese != vietnamese;
            _vietnamese = vietnamese;
            // A selection left on a slot that the new contents empty would make the next world
            // press put nothing.
            if (_selected >= 0 && _bag[_selected].IsEmpty)
            {
                _selected = -1;
            }

            if (rebuild)
            {
                Build();
            }

            // Fit runs on every Bind, not only after a rebuild, so a resized panel rescales the
            // strip.
            Fit();
            Refresh();
        }

        public void SelectBagSlot(int slot)
        {
            // Acts as a toggle: an out-of-range, empty or already selected slot clears the
            // selection. The range checks come first so _bag is never indexed out of bounds.
            _selected = slot < 0 || slot >= SlotCount || _selected == slot || _bag[slot].IsEmpty ? -1 : slot;
            Refresh();
        }

        public void ClearSelection()
        {
            _selected = -1;
            Refresh();
        }

        /// <summary>The world is one big button: with a selection it puts, without one it takes back.</summary>
        public void PressWorld(Vector2 screen)
        {
            if (_selected >= 0)
            {
                // The selection is cleared and repainted before the event fires, so a handler that
                // reads SelectedBagSlot or rebinds sees no selection.
                var slot = _selected;
                _selected = -1;
                Refresh();
                // Quantity 0 here matches a left-button drag, which asks for the whole stack.
                PutRequested?.Invoke(slot, screen, 0);
                return;
            }

            TakeRequested?.Invoke(screen);
        }

        public void DropAt(int bagSlot, Vector2 screen, int quantity = 0)
        {
            // Empty or out-of-range slots raise no event at all.
            if (bagSlot < 0 || bagSlot >= SlotCount || _bag[bagSlot].IsEmpty)
            {
                return;
            }

            _selected = -1;
            PutRequested?.Invoke(bagSlot, screen, quantity);
        }

        private string Label(string vietnamese, string english)
        {
            return _vietnamese ? vietnamese : english;
        }

        private void OnDisable()
        {
            // Also clears the drag, so a release that arrives after the panel is hidden does
            // nothing in EndDrag.
            _selected = -1;
            _hovered = -1;
            _dragged = -1;
            if (_ghost != null)
            {
                _ghost.gameObject.SetActive(false);
            }
        }

        private void Build()
        {
            // Runs backwards because each child is removed from the hierarchy as it goes.
            // Deactivating first hides the child at once, since Destroy only takes effect at the
            // end of the frame. Outside play mode only DestroyImmediate can be used.
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i).gameObject;
                child.SetActive(false);
                if (Application.isPlaying)
                {
                    Destroy(child);
                }
                else
                {
                    DestroyImmediate(child);
                }
            }

            _dragged = -1;

            // The world: a nearly transparent layer over the whole panel. A press
            // on it either puts the selected item down or, with nothing selected,
            // takes one back from the pressed point.
            var world = IxdeZaStationUi.Object("BenchWorld", transform, typeof(Image), typeof(WorldPress));
            _world = world.GetComponent<RectTransform>();
            _world.anchorMin = Vector2.zero;
            _world.anchorMax = Vector2.one;
            _world.offsetMin = _world.offsetMax = Vector2.zero;
            // The alpha is almost zero but the Image is still a raycast target, so the layer
            // receives presses across the whole panel.
            world.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.002f);
            world.GetComponent<WorldPress>().Panel = this;

            // Created after the world layer so it draws on top and takes the pointer over its own
            // area.
            _strip = IxdeZaStationUi.Object("BenchBag", transform, typeof(Image)).GetComponent<RectTransform>();
            _strip.anchorMin = _strip.anchorMax = new Vector2(0f, 0.5f);
            _strip.pivot = new Vector2(0f, 0.5f);
            _strip.anchoredPosition = new Vector2(Margin, 0f);
            _strip.sizeDelta = new Vector2(StripWidth, StripHeight);
            IxdeZaUiSystemWindow.Apply(_strip, Label("Túi đồ", "Bag"), TitleHeight, true);
            IxdeZaUiMovableWindow.Attach(_strip, "bench_bag", _vietnamese, TitleHeight);

            var divider = IxdeZaStationUi.Object("BenchBagDivider", _strip, typeof(Image)).GetComponent<RectTransform>();
            IxdeZaStationUi.Rect(divider, HotbarX - 7f, GridTop, 2f, PerColumn * Pitch - 4f);
            divider.GetComponent<Image>().color = IxdeZaUiTheme.SystemDivider;
            // Left out of raycasts so the thin divider never blocks the hotbar slots next to it.
            divider.GetComponent<Image>().raycastTarget = false;

            for (var slot = 0; slot < SlotCount; slot++)
            {
                CreateSlot(slot);
            }

            _hint = IxdeZaStationUi.Text(_strip, "BenchBagHint", 12, Pad, HintTop, StripWidth - 2 * Pad, TitleHeight);
            _hint.color = IxdeZaUiTheme.TextSecondary;

            // Created last so it sits above the strip. BeginDrag also moves it to the last
            // sibling.
            var ghost = IxdeZaStationUi.Object("BenchDragGhost", transform, typeof(Image));
            _ghost = ghost.GetComponent<RectTransform>();
            _ghost.anchorMin = _ghost.anchorMax = _ghost.pivot = new Vector2(0.5f, 0.5f);
            _ghost.sizeDelta = new Vector2(Cell, Cell);
            _ghostPlate = ghost.GetComponent<Image>();
            // The plate must not catch raycasts, or the raycast under the pointer during a drag
            // would hit the ghost instead of the world and IsOverWorld would fail.
            _ghostPlate.raycastTarget = false;
            _ghostIcon = IxdeZaStationUi.Icon(_ghost, "Icon", 7f, 7f, IconSize);
            _ghostCount = Count(_ghost);
            ghost.SetActive(false);
        }

        private void CreateSlot(int slot)
        {
            var hotbar = slot < HotbarSlots;
            // Example: slot 20 is bag index 11, so its column is 11 / 9 = 1, giving x = 14 + 60 =
            // 74, and its row is 11 % 9 = 2, giving y = 50 + 120 = 170. Slot 3 is on the hotbar at
            // x = 203, y = 230.
            var x = hotbar ? HotbarX : Pad + (slot - HotbarSlots) / PerColumn * Pitch;
            var y = GridTop + (hotbar ? slot : (slot - HotbarSlots) % PerColumn) * Pitch;

            var holder = IxdeZaStationUi.Object("BenchBagSlot_" + slot, _strip, typeof(Image), typeof(Outline), typeof(BagSlot));
            IxdeZaStationUi.Rect((RectTransform)holder.transform, x, y, Cell, Cell);
            _cells[slot] = holder.GetComponent<Image>();
            _borders[slot] = holder.GetComponent<Outline>();
            _borders[slot].effectDistance = new Vector2(1f, -1f);
            var bag = holder.GetComponent<BagSlot>();
            bag.Panel = this;
            bag.Slot = slot;

            _icons[slot] = IxdeZaStationUi.Icon(holder.transform, "Icon", 7f, 7f, IconSize);
            _names[slot] = IxdeZaStationUi.Text(holder.transform, "Name", 10, 2f, 2f, Cell - 4f, Cell - 4f);
            _names[slot].alignment = TextAnchor.MiddleCenter;

            if (hotbar)
            {
                var badge = IxdeZaStationUi.Text(holder.transform, "Badge", 11, 3f, 1f, 20f, 18f);
                badge.alignment = TextAnchor.UpperLeft;
                badge.font = IxdeZaUiTheme.LoadNumberFont();
                badge.color = IxdeZaUiTheme.TextSecondary;
                // Hotbar badges count from 1, so slot 0 shows 1.
                badge.text = (slot + 1).ToString();
            }

            _counts[slot] = Count(holder.transform);
        }

        private static Text Count(Transform cell)
        {
            var count = IxdeZaStationUi.Text(cell, "Count", 15, 2f, 32f, Cell - 5f, 22f);
            count.alignment = TextAnchor.LowerRight;
            count.verticalOverflow = VerticalWrapMode.Overflow;
            count.font = IxdeZaUiTheme.LoadNumberFont();
            count.fontStyle = FontStyle.Bold;
            count.color = IxdeZaUiTheme.TextBright;
            return count;
        }

        private void Fit()
        {
            var height = ((RectTransform)transform).rect.height;
            // A height under 1 means the layout has not been computed yet, so the scale stays 1.
            // Otherwise the strip shrinks to fit with 32 units spare and is never enlarged. A
            // 500-high panel gives (500 - 32) / 638 ≈ 0.73.
            var scale = height < 1f ? 1f : Mathf.Min(1f, (height - 32f) / StripHeight);
            _strip.localScale = new Vector3(scale, scale, 1f);
        }

        private void Refresh()
        {
            if (_strip == null)
            {
                return;
            }

            for (var slot = 0; slot < SlotCount; slot++)
            {
                var bagSlot = _bag[slot];
                // The item name is shown as text only when no icon resolves, and a count is shown
                // only for stacks above 1.
                var icon = !bagSlot.IsEmpty && _resolveIcon != null ? _resolveIcon(bagSlot.Item) : null;
                _icons[slot].texture = icon;
                _icons[slot].color = icon != null ? Color.white : Color.clear;
                _names[slot].text = !bagSlot.IsEmpty && icon == null ? bagSlot.Name : string.Empty;
                _counts[slot].text = bagSlot.Quantity > 1 ? bagSlot.Quantity.ToString() : string.Empty;

                // Priority order: selected, then a hovered slot that holds an item, then empty,
                // then filled.
                _cells[slot].color = slot == _selected
                    ? IxdeZaUiTheme.HudSelectedSurface
                    : slot == _hovered && !bagSlot.IsEmpty
                        ? IxdeZaUiTheme.CardBackgroundHover
                        : bagSlot.IsEmpty ? IxdeZaUiTheme.HudTrack : IxdeZaUiTheme.SurfaceRaised;
                _borders[slot].effectColor = slot == _selected
                    ? IxdeZaUiTheme.Gold
                    : slot < HotbarSlots ? IxdeZaUiTheme.HudBorderBright : IxdeZaUiTheme.HudBorder;
            }

            // The hint shows the put instruction while a slot is selected, otherwise the hovered
            // item's name, otherwise the general help text.
            _hint.text = _selected >= 0
                ? Label("Bấm vào mặt bàn để đặt " + _bag[_selected].Name + ".", "Press the table to lay " + _bag[_selected].Name + " there.")
                : _hovered >= 0 && !_bag[_hovered].IsEmpty
                    ? _bag[_hovered].Name
                    : Label("Kéo lên mặt bàn · chuột phải: một nửa.\nBấm món trên bàn để lấy lại.", "Drag onto the table · right button: half.\nPress what lies there to take it back.");
        }

        private void Hover(int slot, bool entered)
        {
            if (entered)
            {
                _hovered = slot;
            }
            else if (_hovered == slot)
            {
                _hovered = -1;
            }

            Refresh();
        }

        private void BeginDrag(int slot, PointerEventData pointer)
        {
            // Middle-button drags and drags from empty slots start nothing. _dragged stays -1, so
            // MoveDrag and EndDrag ignore the rest of the gesture.
            if (pointer.button == PointerEventData.InputButton.Middle || _bag[slot].IsEmpty)
            {
                return;
            }

            _dragged = slot;
            var quantity = _bag[slot].Quantity;
            // A right-button drag carries half the stack, rounded down but at least 1: 7 gives 3
            // and 1 gives 1. A left-button drag stores 0 for the whole stack.
            _draggedQuantity = pointer.button == PointerEventData.InputButton.Right ? Mathf.Max(1, quantity / 2) : 0;
            _selected = -1;

            var carried = _draggedQuantity > 0 ? _draggedQuantity : quantity;
            var icon = _resolveIcon != null ? _resolveIcon(_bag[slot].Item) : null;
            _ghostIcon.texture = icon;
            _ghostIcon.color = icon != null ? Color.white : Color.clear;
            _ghostCount.text = carried > 1 ? carried.ToString() : string.Empty;
            _ghost.gameObject.SetActive(true);
            _ghost.SetAsLastSibling();
            // Places the ghost and colours its plate right away, before the first drag event
            // arrives.
            MoveDrag(pointer);
        }

        private void MoveDrag(PointerEventData pointer)
        {
            if (_dragged < 0)
            {
                return;
            }

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, pointer.position, pointer.pressEventCamera, out var local))
            {
                // The local point is measured from the panel's pivot, but the ghost is anchored at
                // the panel's centre, so the rect centre is subtracted to convert between the two.
                _ghost.anchoredPosition = local - ((RectTransform)transform).rect.center;
            }

            // Over the strip or anywhere off the world layer, the plate shows the track colour.
            // With no DropAccepted callback, any point on the world counts as valid.
            var valid = IsOverWorld(pointer) && (DropAccepted == null || DropAccepted(pointer.position));
            var plate = valid ? IxdeZaUiTheme.Success : IxdeZaUiTheme.HudTrack;
            plate.a = 0.45f;
            _ghostPlate.color = plate;
        }

        private void EndDrag(PointerEventData pointer)
        {
            if (_dragged < 0)
            {
                return;
            }

            var slot = _dragged;
            // The drag state is reset before DropAt raises its event, so a handler that rebinds
            // starts from a clean state.
            _dragged = -1;
            _ghost.gameObject.SetActive(false);
            if (IsOverWorld(pointer))
            {
                DropAt(slot, pointer.position, _draggedQuantity);
            }
        }

        private bool IsOverWorld(PointerEventData pointer)
        {
            var hit = pointer.pointerCurrentRaycast.gameObject;
            // Only a direct hit on the world layer counts. Releasing over the strip or a slot
            // drops nothing.
            return hit != null && _world != null && hit == _world.gameObject;
        }

        private sealed class BagSlot : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public IxdeZaBenchTablePanel Panel;
            public int Slot;

            public void OnPointerEnter(PointerEventData eventData)
            {
                if (Panel != null)
                {
                    Panel.Hover(Slot, true);
                }
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                if (Panel != null)
                {
                    Panel.Hover(Slot, false);
                }
            }

            public void OnPointerClick(PointerEventData eventData)
            {
                // A click that ends a drag is ignored, so dragging never also toggles the
                // selection. Only the left button selects.
                if (Panel != null && !eventData.dragging && eventData.button == PointerEventData.InputButton.Left)
                {
                    Panel.SelectBagSlot(Slot);
                }
            }

            public void OnBeginDrag(PointerEventData eventData)
            {
                if (Panel != null)
                {
                    Panel.BeginDrag(Slot, eventData);
                }
            }

            public void OnDrag(PointerEventData eventData)
            {
                if (Panel != null)
                {
                    Panel.MoveDrag(eventData);
                }
            }

            public void OnEndDrag(PointerEventData eventData)
            {
                if (Panel != null)
                {
                    Panel.EndDrag(eventData);
                }
            }
        }

        private sealed class WorldPress : MonoBehaviour, IPointerClickHandler
        {
            public IxdeZaBenchTablePanel Panel;

            public void OnPointerClick(PointerEventData eventData)
            {
                if (Panel != null && eventData.button == PointerEventData.InputButton.Left)
                {
                    Panel.PressWorld(eventData.position);
                }
            }
        }
    }
}
