/*
 * Builds and drives a read-only, paged Canvas panel that shows one page of items from an
 * IxdeZaItemCatalogProjection, with search, three filters, a detail pane and optional creative
 * grant and clear buttons. Bind must run first: it stores the catalog and icon resolver, calls
 * Build to create the whole widget tree when there is none yet or the language changes, and then
 * calls Refresh. Refresh asks the projection for one page from the current query, page index and
 * filter, fills the reused cells, and keeps the selection on a visible item. Search, SetFilter and
 * ChangePage change that state and refresh. Creative actions only raise events, and a resize of
 * the available area rebuilds the tree.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    /// <summary>
    /// A bounded read-only Canvas list for the active world content set.
    /// Only one page is built and row instances are reused; filtering
    /// and navigation never scan the full catalogue in this MonoBehaviour.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaItemCatalogPanel : MonoBehaviour
    {
        /// <summary>
        /// Matches the grid built in Build: 6 fixed columns times 3 rows. At scale 1 that is 3*96 +
        /// 2*6 = 300 high, the grid's height, and 6*84 + 5*6 = 534 wide, inside its 536.
        /// </summary>
        public const int PageSize = 18;
        /// <summary>
        /// All layout numbers in Build are in this 860x562 design space and are multiplied by the
        /// scale Build picks, which lies between 0.5 and 1.
        /// </summary>
        private const float DesignWidth = 860f;
        private const float DesignHeight = 562f;
        private const float Margin = 16f;

        /// <summary>
        /// The size Build last laid out for; the resize callback compares against it to decide
        /// whether a rebuild is needed.
        /// </summary>
        private Vector2 _lastCanvasSize;

        /// <summary>
        /// These three arrays are parallel and indexed by page slot, so slot i of CurrentPage.Items
        /// is always shown by _cells[i], _names[i] and _icons[i].
        /// </summary>
        private readonly UnityEngine.UI.Button[] _cells = new UnityEngine.UI.Button[PageSize];
        private readonly UnityEngine.UI.Text[] _names = new UnityEngine.UI.Text[PageSize];
        private readonly UnityEngine.UI.RawImage[] _icons = new UnityEngine.UI.RawImage[PageSize];
        /// <summary>
        /// Index i of these buttons is cast to IxdeZaItemCatalogFilter, and Refresh highlights the
        /// one equal to (int)_filter, so button order follows the enum values 0 to 2.
        /// </summary>
        private readonly UnityEngine.UI.Button[] _filters = new UnityEngine.UI.Button[3];
        private IxdeZaItemCatalogProjection _catalog;
        private Func<ContentKey, Texture2D> _resolveIcon;
        private bool _vietnamese;
        private UnityEngine.UI.InputField _search;
        private UnityEngine.UI.Text _count, _detail, _modeHint, _pageLabel;
        private UnityEngine.UI.Button _previous, _next;
        private UnityEngine.UI.Button _grantOne, _grantStack, _clearInventory;
        private UnityEngine.UI.Text _grantStackLabel, _clearInventoryLabel;
        private ScrollRect _detailScroll;
        private RectTransform _surface;
        private int _pageIndex;
        private IxdeZaItemCatalogFilter _filter = IxdeZaItemCatalogFilter.All;
        private ContentKey _selectedKey;
        private bool _creativeActionsEnabled;
        /// <summary>
        /// Unscaled-time deadline for the second clear press; 0 means disarmed.
        /// </summary>
        private float _clearConfirmationUntil;
        /// <summary>
        /// Kept after Build so Refresh can size icons and name rects to the same scale without
        /// rebuilding.
        /// </summary>
        private float _currentScale = 1f;
        private string _query = string.Empty;
        /// <summary>
        /// Set while the resize callback rebuilds, so layout changes made by Build and Refresh do
        /// not run the callback again.
        /// </summary>
        private bool _building;

        public event Action CloseRequested;
        public event Action InventoryRequested;
        public event Action<ContentKey, ushort> GrantRequested;
        public event Action ClearInventoryRequested;

        /// <summary>Current read-only page, exposed for deterministic tests.</summary>
        public IxdeZaItemCatalogPage CurrentPage { get; private set; }

        /// <summary>Currently selected key for tests and diagnostics.</summary>
        public ContentKey SelectedItemKey { get { return _selectedKey; } }

        /// <summary>Current filter, exposed for deterministic tests.</summary>
        public IxdeZaItemCatalogFilter Filter { get { return _filter; } }

        /// <summary>Current bounded search text, exposed for deterministic tests.</summary>
        public string Query { get { return _query; } }

        /// <summary>Whether the creative grant and clear actions are active.</summary>
        public bool CreativeActionsEnabled { get { return _creativeActionsEnabled; } }

        /// <summary>Whether a second clear press is currently armed.</summary>
        public bool ClearConfirmationArmed { get { return _creativeActionsEnabled && Time.unscaledTime <= _clearConfirmationUntil; } }

        /// <summary>Optional bounded local note for the selected item.</summary>
        public Func<ContentKey, string> ItemNotes { get; set; }

        /// <summary>
        /// Rebinding with the same catalog, resolver, language and mode does nothing. Otherwise it
        /// rebuilds only on a language change or the first bind, and refreshes on any change. A
        /// resolver counts as changed when delegate Equals differs, meaning a different target or
        /// method.
        /// </summary>
        public void Bind(IxdeZaItemCatalogProjection catalog, Func<ContentKey, Texture2D> iconResolver, bool vietnamese, bool creativeActions = false)
        {
            if (catalog == null)
            {
                throw new ArgumentNullException("catalog");
            }

            if (!(transform is RectTransform))
            {
                throw new InvalidOperationException("The item catalog requires a RectTransform.");
            }

            // All change flags are taken before the fields below are overwritten; afterwards every
            // comparison would see equal values.
            var catalogChanged = !ReferenceEquals(_catalog, catalog);
            var languageChanged = _surface == null || _vietnamese != vietnamese;
            var actionsChanged = _creativeActionsEnabled != creativeActions;
            var changed = catalogChanged
                || languageChanged
                || actionsChanged
                || !Equals(_resolveIcon, iconResolver);
            _catalog = catalog;
            _resolveIcon = iconResolver;
            _vietnamese = vietnamese;
            _creativeActionsEnabled = creativeActions;
            // Turning creative mode off also disarms a pending clear, so re-enabling it cannot
            // finish an old confirmation.
            if (!creativeActions)
            {
                _clearConfirmationUntil = 0f;
            }

            // A different catalog starts over at page 0 with no selection; Refresh then selects
            // the first item on that page.
            if (catalogChanged)
            {
                _pageIndex = 0;
                _selectedKey = default(ContentKey);
            }

            // Build reads _vietnamese through Label, so the assignment above must come first.
            if (languageChanged)
            {
                Build();
            }

            if (changed)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Also wired as the search field's onValueChanged listener, so every keystroke lands here,
        /// resets to page 0 and queries a fresh page.
        /// </summary>
        public void Search(string query)
        {
            var normalized = query ?? string.Empty;
            // 256 matches the input field's characterLimit; longer text can only come from direct
            // callers, and it throws.
            if (normalized.Length > 256)
            {
                throw new ArgumentOutOfRangeException("query");
            }

            _query = normalized;
            _pageIndex = 0;
            if (_search != null && _search.text != normalized)
            {
                // Writing without notify keeps the field in step when called from code, without
                // calling Search a second time through the listener.
                _search.SetTextWithoutNotify(normalized);
            }

            Refresh();
        }

        public void SetFilter(IxdeZaItemCatalogFilter filter)
        {
            // Rejects integers cast to the enum that name no defined value.
            if (!Enum.IsDefined(typeof(IxdeZaItemCatalogFilter), filter))
            {
                throw new ArgumentOutOfRangeException("filter");
            }

            _filter = filter;
            _pageIndex = 0;
            Refresh();
        }

        /// <summary>
        /// Moves by delta and clamps to the existing pages. Example: 40 matches gives (40 + 17) /
        /// 18 = 3 pages, indices 0 to 2, so +1 from page 2 stays at 2. With 0 matches the upper
        /// bound is max(0, -1) = 0. The sum is widened to long so a huge delta cannot overflow int.
        /// </summary>
        public void ChangePage(int delta)
        {
            if (CurrentPage == null)
            {
                return;
            }

            var pageCount = (CurrentPage.MatchingCount + PageSize - 1) / PageSize;
            _pageIndex = (int)Math.Max(0L, Math.Min(Math.Max(0L, pageCount - 1L), _pageIndex + (long)delta));
            Refresh();
        }

        /// <summary>
        /// Slots outside the current page are ignored. Changing the selection disarms a pending
        /// clear and only repaints the selection, without querying a new page.
        /// </summary>
        public void SelectItem(int pageSlot)
        {
            if (CurrentPage == null || pageSlot < 0 || pageSlot >= CurrentPage.Items.Count)
            {
                return;
            }

            _selectedKey = CurrentPage.Items[pageSlot].ItemKey;
            _clearConfirmationUntil = 0f;
            RefreshSelection();
        }

        /// <summary>
        /// Does nothing when creative mode is off, when the selected key is not on the current
        /// page, or when nothing subscribes. The grant itself is left to the event handler.
        /// </summary>
        public void GrantSelectedOne()
        {
            IxdeZaItemCatalogItemView selected;
            if (!_creativeActionsEnabled || !TryGetSelectedItem(out selected) || GrantRequested == null)
            {
                return;
            }

            GrantRequested(selected.ItemKey, 1);
        }

        /// <summary>
        /// Same guards as the single grant, but asks for the item's full MaximumStack in one event.
        /// </summary>
        public void GrantSelectedStack()
        {
            IxdeZaItemCatalogItemView selected;
            if (!_creativeActionsEnabled || !TryGetSelectedItem(out selected) || GrantRequested == null)
            {
                return;
            }

            GrantRequested(selected.ItemKey, selected.MaximumStack);
        }

        /// <summary>Runs the in-panel two-step inventory clear confirmation.</summary>
        public void RequestClearInventory()
        {
            // The first press arms a 3 second window and the second press inside it fires the
            // event. Example: a press at t = 10 arms until 13, and a press at 12 fires and
            // disarms. A press at 14 only arms again, until 17.
            if (!_creativeActionsEnabled)
            {
                return;
            }

            var now = Time.unscaledTime;
            // This uses > while ClearConfirmationArmed uses <=, so at exactly the deadline the
            // panel still counts as armed and the press goes through.
            if (now > _clearConfirmationUntil)
            {
                _clearConfirmationUntil = now + 3f;
                RefreshCreativeControls();
                return;
            }

            _clearConfirmationUntil = 0f;
            if (ClearInventoryRequested != null)
            {
                ClearInventoryRequested();
            }

            RefreshCreativeControls();
        }

        private string Label(string vi, string en) { return _vietnamese ? vi : en; }

        /// <summary>
        /// Drops keyboard focus when the panel hides, so a hidden search field under this object
        /// does not keep receiving typed input.
        /// </summary>
        private void OnDisable()
        {
            ReleaseTextFocus();
        }

        private void ReleaseTextFocus()
        {
            var current = EventSystem.current;
            if (current == null)
            {
                return;
            }

            var selected = current.currentSelectedGameObject;
            // Only clears focus held by this panel's own children, leaving focus elsewhere in the
            // UI alone.
            if (selected != null && selected.transform.IsChildOf(transform))
            {
                current.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Gives the area the panel may fill: the parent canvas size, narrowed to this object's own
        /// rect when that rect is at least 320x240. It falls back to 1920x1080 when there is no
        /// canvas or the canvas is smaller than that minimum. Example: canvas 1280x720 with a
        /// 800x600 panel rect gives 800x600.
        /// </summary>
        private Vector2 GetAvailableCanvasSize()
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return new Vector2(1920f, 1080f);
            }

            var canvasRt = canvas.transform as RectTransform;
            if (canvasRt == null || canvasRt.rect.width < 320f || canvasRt.rect.height < 240f)
            {
                return new Vector2(1920f, 1080f);
            }

            float fallback = canvasRt.rect.width, fallbackY = canvasRt.rect.height;
            var fallbackRt = transform as RectTransform;
            if (fallbackRt != null && fallbackRt != canvasRt && fallbackRt.rect.width >= 320f && fallbackRt.rect.height >= 240f)
            {
                fallback = Mathf.Min(fallback, fallbackRt.rect.width);
                fallbackY = Mathf.Min(fallbackY, fallbackRt.rect.height);
            }

            if (fallback < 320f || fallbackY < 240f)
            {
                return new Vector2(1920f, 1080f);
            }

            return new Vector2(fallback, fallbackY);
        }

        /// <summary>
        /// Unity calls this when this RectTransform's size changes. A rebuild happens only once
        /// bound and only when the available size differs from the one Build last used.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (_building)
            {
                return;
            }

            var available = GetAvailableCanvasSize();
            if (!Mathf.Approximately(available.x, _lastCanvasSize.x)
                || !Mathf.Approximately(available.y, _lastCanvasSize.y))
            {
                if (_catalog != null)
                {
                    _building = true;
                    try
                    {
                        Build();
                        Refresh();
                    }
                    finally
                    {
                        _building = false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the panel by destroying the previous surface and recreating every widget, so
        /// every cached widget reference is replaced. The old surface is hidden first because
        /// Destroy in play mode only takes effect at the end of the frame. In edit mode
        /// DestroyImmediate is used instead.
        /// </summary>
        private void Build()
        {
            if (_surface != null)
            {
                ReleaseTextFocus();
                _surface.gameObject.SetActive(false);
                if (Application.isPlaying)
                {
                    Destroy(_surface.gameObject);
                }
                else
                {
                    DestroyImmediate(_surface.gameObject);
                }

                _surface = null;
            }

            var available = GetAvailableCanvasSize();
            var maxW = Mathf.Max(320f, available.x - Margin);
            var maxH = Mathf.Max(240f, available.y - Margin);
            var scaleX = maxW / DesignWidth;
            var scaleY = maxH / DesignHeight;
            // Fits the design size into the area minus the margin, never above 1 and never below
            // 0.5. Example: 640x480 gives 624/860 = 0.726 and 464/562 = 0.826, so 0.726. At
            // 320x240 both ratios fall below 0.5, and the panel is built at 430x281 even though
            // that is larger than the area.
            var scale = Mathf.Clamp(Mathf.Min(scaleX, scaleY, 1f), 0.5f, 1f);
            _lastCanvasSize = available;

            _currentScale = scale;
            var width = DesignWidth * scale;
            var height = DesignHeight * scale;

            _surface = Object("CatalogSurface", transform, typeof(Image)).GetComponent<RectTransform>();
            _surface.pivot = _surface.anchorMin = _surface.anchorMax = new Vector2(.5f, .5f);
            _surface.sizeDelta = new Vector2(width, height);
            IxdeZaUiSystemWindow.Apply(_surface, Label("Danh mục vật phẩm", "Item catalog"), 50f * scale, true).TitleLabel.gameObject.name = "CatalogTitle";
            // The Max floors keep text readable at small scales: at scale 0.5, 14*0.5 = 7 becomes
            // 11.
            _modeHint = TextAt(_surface, "CatalogModeHint", string.Empty, Mathf.Max(11, Mathf.RoundToInt(14 * scale)), Margin * scale, 56 * scale, 828 * scale, 24 * scale);
            var field = Object("CatalogSearch", _surface, typeof(Image), typeof(InputField)).GetComponent<RectTransform>();
            Rect(field, Margin * scale, 84 * scale, 306 * scale, 36 * scale);
            field.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;
            _search = field.GetComponent<InputField>();
            _search.characterLimit = 256;
            _search.lineType = InputField.LineType.SingleLine;
            var placeholder = TextAt(field, "Placeholder", Label("Tìm tên hoặc mã vật phẩm…", "Search name or stable key…"), Mathf.Max(12, Mathf.RoundToInt(14 * scale)), 10 * scale, 0, 286 * scale, 36 * scale);
            placeholder.color = IxdeZaUiTheme.TextSecondary;
            _search.placeholder = placeholder;
            _search.textComponent = TextAt(field, "Value", string.Empty, Mathf.Max(12, Mathf.RoundToInt(14 * scale)), 10 * scale, 0, 286 * scale, 36 * scale);
            // The stored query is restored before the listener is attached, so a rebuild neither
            // loses the search text nor resets the page through Search.
            _search.SetTextWithoutNotify(_query);
            _search.onValueChanged.AddListener(Search);
            var names = new[] { Label("Tất cả", "All"), Label("Đặt được", "Placeable"), Label("Vật phẩm khác", "Other items") };
            for (var i = 0; i < _filters.Length; i++)
            {
                // Each loop iteration copies i into its own variable, so each button's lambda
                // keeps its own filter index.
                var captured = i;
                _filters[i] = ButtonAt(_surface, "CatalogFilter_" + i, names[i], (332 + i * 173) * scale, 84 * scale, 165 * scale, 36 * scale, () => SetFilter((IxdeZaItemCatalogFilter)captured));
            }

            _count = TextAt(_surface, "CatalogCount", string.Empty, Mathf.Max(11, Mathf.RoundToInt(14 * scale)), Margin * scale, 126 * scale, 828 * scale, 24 * scale);
            var grid = Object("CatalogGrid", _surface, typeof(GridLayoutGroup)).GetComponent<RectTransform>();
            Rect(grid, Margin * scale, 156 * scale, 536 * scale, 300 * scale);
            var layout = grid.GetComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(84 * scale, 96 * scale);
            layout.spacing = new Vector2(6 * scale, 6 * scale);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = 6;
            for (var i = 0; i < PageSize; i++)
            {
                var captured = i;
                // The button's own Label text becomes the item name. It is moved to the lower part
                // of the cell, under the icon.
                _cells[i] = ButtonAt(grid, "CatalogCell_" + i, string.Empty, 0, 0, 84 * scale, 96 * scale, () => SelectItem(captured));
                _names[i] = _cells[i].GetComponentInChildren<Text>();
                Rect(_names[i].rectTransform, 3 * scale, 54 * scale, 78 * scale, 40 * scale);
                _names[i].fontSize = Mathf.Max(9, Mathf.RoundToInt(12 * scale));
                var icon = Object("Icon", _cells[i].transform, typeof(RawImage)).GetComponent<RectTransform>();
                icon.anchorMin = icon.anchorMax = new Vector2(.5f, 1f);
                icon.pivot = new Vector2(.5f, .5f);
                // The icon is anchored to the cell's top centre with its centre 29 units down.
                // Refresh sets its size for each texture.
                icon.anchoredPosition = new Vector2(0f, -29f * scale);
                _icons[i] = icon.GetComponent<RawImage>();
                _icons[i].raycastTarget = false;
            }

            var detail = Object("CatalogDetail", _surface, typeof(Image), typeof(ScrollRect)).GetComponent<RectTransform>();
            Rect(detail, 568 * scale, 156 * scale, 276 * scale, 300 * scale);
            detail.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;
            // The mask clips the detail text to the padded viewport, and showMaskGraphic false
            // hides the mask's image while it still clips.
            var viewport = Object("Viewport", detail, typeof(Image), typeof(Mask)).GetComponent<RectTransform>();
            Stretch(viewport, 12 * scale);
            viewport.GetComponent<Mask>().showMaskGraphic = false;
            // The content is anchored to the top and stretched across, and the fitter sets its
            // height to the text's preferred height. Long details and notes therefore scroll
            // vertically.
            var content = Object("Content", viewport).GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(.5f, 1f);
            content.sizeDelta = Vector2.zero;
            _detail = content.gameObject.AddComponent<Text>();
            StyleText(_detail, Mathf.Max(12, Mathf.RoundToInt(14 * scale)));
            _detail.alignment = TextAnchor.UpperLeft;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = detail.GetComponent<ScrollRect>();
            _detailScroll = scroll;
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            _previous = ButtonAt(_surface, "CatalogPrevious", Label("Trước", "Previous"), Margin * scale, 466 * scale, 120 * scale, 36 * scale, () => ChangePage(-1));
            _pageLabel = TextAt(_surface, "CatalogPage", string.Empty, Mathf.Max(12, Mathf.RoundToInt(14 * scale)), 144 * scale, 466 * scale, 280 * scale, 36 * scale);
            _pageLabel.alignment = TextAnchor.MiddleCenter;
            _next = ButtonAt(_surface, "CatalogNext", Label("Sau", "Next"), 432 * scale, 466 * scale, 120 * scale, 36 * scale, () => ChangePage(1));
            // Creative buttons are always created. RefreshCreativeControls shows or hides them, so
            // switching mode needs no rebuild.
            _grantOne = ButtonAt(_surface, "CatalogCreativeGrantOne", "+1", 568 * scale, 466 * scale, 78 * scale, 36 * scale, GrantSelectedOne);
            _grantStack = ButtonAt(_surface, "CatalogCreativeGrantStack", string.Empty, 652 * scale, 466 * scale, 90 * scale, 36 * scale, GrantSelectedStack);
            _grantStackLabel = _grantStack.GetComponentInChildren<Text>();
            _clearInventory = ButtonAt(_surface, "CatalogCreativeClearInventory", string.Empty, 748 * scale, 466 * scale, 96 * scale, 36 * scale, RequestClearInventory);
            _clearInventoryLabel = _clearInventory.GetComponentInChildren<Text>();
            // These two buttons only raise events; any listener decides what happens.
            ButtonAt(_surface, "CatalogInventory", Label("Về túi đồ", "Inventory"), 588 * scale, 510 * scale, 120 * scale, 36 * scale, () => InventoryRequested?.Invoke());
            ButtonAt(_surface, "CatalogClose", Label("Đóng", "Close"), 724 * scale, 510 * scale, 120 * scale, 36 * scale, () => CloseRequested?.Invoke());
            // Drag the panel by the title bar to reposition it.
            IxdeZaUiMovableWindow.Attach(_surface, "catalog", _vietnamese, 50 * scale);
        }

        /// <summary>
        /// Needs both a bound catalog and a built surface. Example: 0 matches shows "0 / 0" with
        /// both page buttons off, and 40 matches on page index 2 shows "3 / 3" with Next off.
        /// </summary>
        private void Refresh()
        {
            if (_catalog == null || _surface == null)
            {
                return;
            }

            CurrentPage = _catalog.GetPage(_query, _pageIndex, PageSize, _filter);
            var pageCount = (int)((CurrentPage.MatchingCount + PageSize - 1) / PageSize);
            _previous.interactable = _pageIndex > 0;
            _next.interactable = _pageIndex + 1 < pageCount;
            _pageLabel.text = (pageCount == 0 ? 0 : _pageIndex + 1) + " / " + pageCount;
            _count.text = Label("Kết quả: ", "Matches: ") + CurrentPage.MatchingCount + " / " + CurrentPage.TotalCount;
            var selectedVisible = false;
            for (var i = 0; i < PageSize; i++)
            {
                var hasItem = i < CurrentPage.Items.Count;
                _cells[i].gameObject.SetActive(hasItem);
                // Unused slots are hidden and their texture reference is dropped, so the cell
                // holds no icon from an earlier page.
                if (!hasItem)
                {
                    _icons[i].texture = null;
                    continue;
                }

                var item = CurrentPage.Items[i];
                selectedVisible |= item.ItemKey == _selectedKey;
                _names[i].text = item.DisplayText;
                var icon = _resolveIcon != null ? _resolveIcon(item.ItemKey) : null;
                _icons[i].texture = icon;
                _icons[i].gameObject.SetActive(icon != null);
                if (icon != null)
                {
                    // Scales the longest side to 48 units while keeping the aspect ratio. Example:
                    // a 32x16 texture at scale 1 gives a factor of 1.5, so the icon is 48x24.
                    var maxSource = Mathf.Max(icon.width, icon.height);
                    var iconScale = 48f * _currentScale / maxSource;
                    _icons[i].rectTransform.sizeDelta = new Vector2(icon.width * iconScale, icon.height * iconScale);
                }
                // With an icon the name sits below it; without one the name fills the cell from 6
                // down, 84 high.
                Rect(_names[i].rectTransform, 3 * _currentScale, icon != null ? 54 * _currentScale : 6 * _currentScale, 78 * _currentScale, icon != null ? 40 * _currentScale : 84 * _currentScale);
            }

            for (var i = 0; i < _filters.Length; i++)
            {
                _filters[i].GetComponent<Image>().color = i == (int)_filter
                    ? IxdeZaUiTheme.HudSelectedSurface
                    : IxdeZaUiTheme.SurfaceRaised;
            }

            // A selection that is no longer on this page is replaced by the page's first item, or
            // cleared when the page is empty. This keeps grant actions tied to something on
            // screen.
            if (!selectedVisible)
            {
                _selectedKey = CurrentPage.Items.Count == 0 ? default(ContentKey) : CurrentPage.Items[0].ItemKey;
            }

            RefreshSelection();
            RefreshCreativeControls();
        }

        /// <summary>
        /// The detail pane scrolls back to the top and starts with the no-match message, which is
        /// overwritten only if the selected key is on this page. Only populated cells are
        /// recoloured; hidden cells are skipped.
        /// </summary>
        private void RefreshSelection()
        {
            if (CurrentPage == null)
            {
                return;
            }

            _detailScroll.StopMovement();
            _detailScroll.content.anchoredPosition = Vector2.zero;
            _detail.text = Label("Không có vật phẩm khớp. Thử đổi bộ lọc hoặc từ khóa.", "No matching items. Try another filter or search.");
            for (var i = 0; i < CurrentPage.Items.Count; i++)
            {
                var item = CurrentPage.Items[i];
                var selected = item.ItemKey == _selectedKey;
                _cells[i].GetComponent<Image>().color = selected ? IxdeZaUiTheme.HudSelectedSurface : IxdeZaUiTheme.SurfaceRaised;
                if (!selected)
                {
                    continue;
                }

                _detail.text = item.DisplayText + "\n\n"
                    + Label("Giới hạn mỗi chồng: ", "Maximum stack: ") + item.MaximumStack + "\n\n"
                    + (item.IsPlaceable
                        ? Label("Có thể đặt thành block", "Placeable block")
                        : Label("Vật phẩm không đặt thành block", "Non-placeable item"));
                // The notes callback is optional; an empty or null note adds nothing.
                var note = ItemNotes != null ? ItemNotes(item.ItemKey) : null;
                if (!string.IsNullOrEmpty(note))
                {
                    _detail.text += "\n\n" + note;
                }
            }

            RefreshCreativeControls();
        }

        /// <summary>
        /// Looks only at the current page, so a key that left the page counts as no selection.
        /// </summary>
        private bool TryGetSelectedItem(out IxdeZaItemCatalogItemView selected)
        {
            if (CurrentPage != null)
            {
                for (var i = 0; i < CurrentPage.Items.Count; i++)
                {
                    var item = CurrentPage.Items[i];
                    if (item.ItemKey == _selectedKey)
                    {
                        selected = item;
                        return true;
                    }
                }
            }

            selected = default(IxdeZaItemCatalogItemView);
            return false;
        }

        /// <summary>
        /// Returns before the first Build. Otherwise it sets the mode hint and shows or hides the
        /// creative buttons, enabling grants only when a selected item is on the page. Example: a
        /// selected item with MaximumStack 64 labels the stack button "+64".
        /// </summary>
        private void RefreshCreativeControls()
        {
            if (_modeHint == null)
            {
                return;
            }

            _modeHint.text = _creativeActionsEnabled
                ? Label("Sáng tạo · Chọn vật phẩm rồi cấp trực tiếp vào túi đồ", "Creative · Select an item to grant it directly to inventory")
                : Label("Tra cứu nội dung của thế giới hiện tại · Chỉ xem", "Browse this world's active content · Read only");
            IxdeZaItemCatalogItemView selected = default(IxdeZaItemCatalogItemView);
            var hasSelection = _creativeActionsEnabled && TryGetSelectedItem(out selected);
            if (_grantOne != null)
            {
                _grantOne.gameObject.SetActive(_creativeActionsEnabled);
                _grantOne.interactable = hasSelection;
            }

            if (_grantStack != null)
            {
                _grantStack.gameObject.SetActive(_creativeActionsEnabled);
                _grantStack.interactable = hasSelection;
            }

            if (_grantStackLabel != null)
            {
                _grantStackLabel.text = hasSelection ? "+" + selected.MaximumStack : Label("+chồng", "+stack");
            }

            if (_clearInventory != null)
            {
                _clearInventory.gameObject.SetActive(_creativeActionsEnabled);
                _clearInventory.interactable = _creativeActionsEnabled;
            }

            // Shows Confirm while a second press would clear. The label is only updated when this
            // method runs.
            if (_clearInventoryLabel != null)
            {
                _clearInventoryLabel.text = ClearConfirmationArmed
                    ? Label("Xác nhận", "Confirm")
                    : Label("Xóa túi", "Clear");
            }
        }
        /// <summary>
        /// RectTransform is put first among the components, so the object is a UI element from
        /// creation. It copies the parent's layer and is parented with worldPositionStays false, so
        /// its local layout values apply as given.
        /// </summary>
        private static GameObject Object(string name, Transform parent, params Type[] components)
        {
            var all = new Type[components.Length + 1];
            all[0] = typeof(RectTransform);
            Array.Copy(components, 0, all, 1, components.Length);
            var go = new GameObject(name, all) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// The button's label uses a fixed font size of 14 at every scale and is inset 4 units on
        /// each side and 2 units from the top and bottom of the button.
        /// </summary>
        private static UnityEngine.UI.Button ButtonAt(Transform parent, string name, string label, float x, float y, float width, float height, Action action)
        {
            var go = Object(name, parent, typeof(Image), typeof(UnityEngine.UI.Button));
            Rect((RectTransform)go.transform, x, y, width, height);
            var image = go.GetComponent<Image>();
            image.color = IxdeZaUiTheme.SurfaceRaised;
            var button = go.GetComponent<UnityEngine.UI.Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => action());
            TextAt(go.transform, "Label", label, 14, 4, 2, width - 8, height - 4).alignment = TextAnchor.MiddleCenter;
            return button;
        }

        private static Text TextAt(Transform parent, string name, string value, int size, float x, float y, float width, float height)
        {
            var text = Object(name, parent, typeof(Text)).GetComponent<Text>();
            StyleText(text, size);
            text.text = value;
            Rect(text.rectTransform, x, y, width, height);
            return text;
        }

        /// <summary>
        /// Rich text is off, so markup in item names or notes is shown literally. Text wraps across
        /// and is cut off at the bottom instead of overflowing the cell.
        /// </summary>
        private static void StyleText(Text text, int size)
        {
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = size;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = false;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// Anchors to the parent's top-left corner and measures y downward. Example: y = 84 gives
        /// anchoredPosition.y = -84.
        /// </summary>
        private static void Rect(RectTransform rect, float x, float y, float width, float height)
        {
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Fills the parent, inset by the padding on every side.
        /// </summary>
        private static void Stretch(RectTransform rect, float padding)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(padding, padding);
            rect.offsetMax = new Vector2(-padding, -padding);
        }
    }
}
