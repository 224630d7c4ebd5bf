/*
 * Runs a crafting window that lists recipe views, filters and pages them, and shows the chosen
 * recipe's ingredients, quantity and make controls. Bind copies the recipes in and collects up to
 * six station keys; Build creates every UI object once per language or canvas size; Refresh reruns
 * the filters and sort and fills the rows; RefreshDetail fills the detail column; LayOutWindow
 * stacks the detail parts and sizes and places the window. Making, stopping and closing are only
 * raised as events, and the owner reports progress back through SetWork. The window may also be
 * docked beside a screen rectangle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    /// <summary>
    /// The screen for making things.
    /// <para>
    /// Left to right: the recipes being looked at, then the chosen recipe with an honest "what is
    /// missing" and the <b>ingredients on hand</b>, so a player can decide what to make without
    /// having to remember.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaCraftingPanel : MonoBehaviour
    {
        /// <summary>
        /// RowsPerPage is also the smallest font size Build allows. MaximumStationChips caps how
        /// many distinct stations Bind keeps.
        /// </summary>
        public const int RowsPerPage = 11, MaximumStationChips = 6;
        /// <summary>
        /// Layout sizes are in design units at scale 1. Build and LayOutWindow multiply them by
        /// _scale.
        /// </summary>
        const float Margin = 16f, Pad = 16f, Control = 36f, DesignWidth = 820f, ListWidth = 428f,
            DetailX = 452f, DetailWidth = 352f,
            ListTop = 156f, RowHeight = 36f, RowPitch = 40f;
        /// <summary>
        /// Matches the quantity field's two-character limit, so anything that can be typed fits the
        /// clamp.
        /// </summary>
        public const int MaximumQuantity = 99;
        /// <summary>
        /// Recipes with more ingredients show only the first eight, and LayOutWindow sizes the
        /// column for at most eight.
        /// </summary>
        public const int MaximumIngredientRows = 8;

        /// <summary>
        /// The first ingredient row sits 120 units below the detail top, and each further row is 30
        /// units lower. Slot 7 is at 120 + 7 × 30 = 330.
        /// </summary>
        const float IngredientTop = 120f, IngredientPitch = 30f, DesignHeight = 648f;
        /// <summary>
        /// In a dock, the window keeps DockGap away from the docked rectangle and never shrinks
        /// below 62% of its design size.
        /// </summary>
        const float DockGap = 24f, DockMinimumScale = 0.62f;

        /// <summary>
        /// _all holds every non-null recipe from the last Bind. _shown is the filtered, sorted
        /// subset the rows page through.
        /// </summary>
        readonly List<IxdeZaCraftingRecipeView> _all = new List<IxdeZaCraftingRecipeView>();
        readonly List<IxdeZaCraftingRecipeView> _shown = new List<IxdeZaCraftingRecipeView>();
        /// <summary>
        /// Parallel lists: a station's key and its display name share an index, in the order Bind
        /// first met them.
        /// </summary>
        readonly List<ContentKey> _stationKeys = new List<ContentKey>();
        readonly List<string> _stationNames = new List<string>();
        /// <summary>
        /// One slot per visible row, created in Build and reused on every page.
        /// </summary>
        readonly Button[] _rows = new Button[RowsPerPage];
        readonly Image[] _rowImages = new Image[RowsPerPage];
        readonly RawImage[] _rowIcons = new RawImage[RowsPerPage];
        readonly Text[] _rowNames = new Text[RowsPerPage];
        readonly Text[] _rowStates = new Text[RowsPerPage];
        /// <summary>
        /// One chip per status filter. A chip's index is cast straight to
        /// IxdeZaCraftingStatusFilter, so the label order must follow the enum's order.
        /// </summary>
        readonly Button[] _statusChips = new Button[3];
        readonly RawImage[] _ingredientIcons = new RawImage[MaximumIngredientRows];
        readonly Text[] _ingredientNames = new Text[MaximumIngredientRows];
        readonly Text[] _ingredientCounts = new Text[MaximumIngredientRows];
        RectTransform _surface;
        InputField _search;
        Text _pageLabel, _count, _detailName, _detailStation, _detailBlocker, _detailEmpty;
        RawImage _detailIcon;
        Button _craft, _previous, _next, _featured;
        Text _workLabel;
        Text _placeHint;
        InputField _quantityInput;
        GameObject _workTrack;
        Image _workFill;
        /// <summary>
        /// Last values from SetWork, kept so RefreshWork can redraw them after a rebuild.
        /// </summary>
        bool _workUnderWay;
        bool _continuous;
        Text _continuousLabel;
        bool _holding;
        float _workProgress;
        /// <summary>
        /// How many batches are left after the one under way.
        /// </summary>
        int _workRemaining;
        Text _featuredLabel, _featuredNoteText;
        string _featuredText, _featuredNote;
        bool _featuredEnabled;
        Action _featuredAction;
        Text _craftLabel;
        /// <summary>
        /// Kept-in-sync copies of the inputs, so CHANGING the resolution rebuilds from whatever is
        /// live rather than resetting the page or losing the search text.
        /// </summary>
        IxdeZaCraftingStatusFilter _status;
        /// <summary>
        /// 0 means hand-made recipes. 1 to _stationKeys.Count means the station at index _station −
        /// 1.
        /// </summary>
        int _station;
        /// <summary>
        /// Not clamped when it is set; Refresh clamps it against PageCount.
        /// </summary>
        int _page;
        /// <summary>
        /// Survives filtering only while it stays in _shown. Otherwise Refresh moves it to the
        /// first row of the current page.
        /// </summary>
        ContentKey _selected;
        IxdeZaUiWindowFrame _frame;
        /// <summary>
        /// Recipes at the current station or made by hand, counted before the status and search
        /// filters. LayOutWindow sizes the list area from it, so the pager does not move as filters
        /// change.
        /// </summary>
        int _madeHereCount;
        RectTransform _detail;
        /// <summary>
        /// The available size used by the last Build. Update rebuilds when it changes.
        /// </summary>
        Vector2 _lastCanvasSize;
        RectTransform _quantityRow;
        RectTransform _continuousRect;
        /// <summary>
        /// Set while Update rebuilds, so a size change seen during the rebuild cannot start
        /// another.
        /// </summary>
        bool _building;
        bool _docked;
        /// <summary>
        /// False means no screen rectangle could be given. PlaceSurface then treats both sides as
        /// equal and docks on the right.
        /// </summary>
        bool _dockKnown;
        UnityEngine.Rect _dockScreen;
        Func<ContentKey, Texture2D> _resolveIcon;
        bool _vietnamese = true;
        int _quantity = 1;
        string _query = string.Empty;
        float _scale = 1f;

        /// <summary>
        /// When on, CraftSelected ignores the quantity field and asks for the largest allowed
        /// count.
        /// </summary>
        public Boolean Continuous => _continuous;

        /// <summary>
        /// Turns the keep-making checkbox on or off.
        /// </summary>
        public void SetContinuous(bool continuous)
        {
            _continuous = continuous;
            if (_continuousLabel != null)
            {
                // The label has to be rewritten by hand because the button text is not bound to
                // the flag.
                _continuousLabel.text = (_continuous ? "[x] " : "[  ] ") + Label("Làm liên tục", "Keep making");
            }
        }

        public event System.Action StopWorkRequested;
        public Boolean Holding => _holding;
        public void SetHolding(Boolean holding)
        {
            // Returns early on an unchanged value to avoid a full Refresh. Holding changes the
            // place hint, the craft label and the count CraftSelected asks for.
            if (_holding == holding)
            {
                return;
            }
            _holding = holding;
            Refresh();
        }
        /// <summary>
        /// Asks to STOP the job under way. The owner decides what stopping costs.
        /// </summary>
        public void StopWork()
        {
            // Only raises the event while SetWork has reported work under way, so a press on an
            // idle bar does nothing.
            if (_workUnderWay)
            {
                StopWorkRequested?.Invoke();
            }
        }

        public Boolean Docked => _docked;

        /// <summary>
        /// Docks the window beside the given screen rectangle, on whichever side has more room,
        /// scaled down to fit within <see cref="DockMinimumScale"/>.
        /// </summary>
        public void DockBeside(UnityEngine.Rect screen, bool known)
        {
            // Stores the request before placing, so later layout passes (LayOutWindow calls
            // PlaceSurface) keep the window docked.
            _docked = true;
            _dockScreen = screen;
            _dockKnown = known;
            PlaceSurface();
        }

        public void Undock()
        {
            if (!_docked)
            {
                return;
            }
            _docked = false;
            PlaceSurface();
        }

        /// <summary>
        /// Scales and shifts _surface inside this component's rect. The rect is assumed centred on
        /// the host, because the result is written as an offset from area.center.
        /// </summary>
        void PlaceSurface()
        {
            if (_surface == null)
            {
                return;
            }
            // Undocked: full size, centred.
            if (!_docked)
            {
                _surface.localScale = Vector3.one;
                _surface.anchoredPosition = Vector2.zero;
                return;
            }
            var host = (RectTransform)transform;
            var area = host.rect;
            // A host with no size yet, as before the first layout pass, would give meaningless
            // room figures. The window stays where it is until a later call.
            if (area.width < 1f || area.height < 1f)
            {
                return;
            }
            // Without a known rectangle, both edges sit at the centre, so the two sides have equal
            // room.
            float left = area.center.x;
            float right = area.center.x;
            if (_dockKnown)
            {
                var canvas = GetComponentInParent<Canvas>();
                // Screen-space-overlay canvases convert screen points with a null camera. Other
                // render modes need the root canvas's camera.
                var eventCamera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(host, _dockScreen.min, eventCamera, out Vector2 low)
                    && RectTransformUtility.ScreenPointToLocalPointInRectangle(host, _dockScreen.max, eventCamera, out Vector2 high))
                {
                    // Both corners are converted and ordered, and the edges are clamped to the
                    // host, so a rectangle partly off screen still gives usable edges.
                    left = Mathf.Clamp(Mathf.Min(low.x, high.x), area.xMin, area.xMax);
                    right = Mathf.Clamp(Mathf.Max(low.x, high.x), area.xMin, area.xMax);
                }
            }
            // Free width on each side after the outer margin and the gap. Example: host x from
            // −960 to 960, dock edges at −100 and 200: roomRight = 960 − 16 − 224 = 720, and
            // roomLeft = −124 + 944 = 820.
            float roomRight = area.xMax - Margin - (right + DockGap);
            float roomLeft = left - DockGap - (area.xMin + Margin);
            // Ties go to the right.
            bool onRight = roomRight >= roomLeft;
            var size = _surface.sizeDelta;
            // The scale is the share of the design width that fits the roomier side, between 0.62
            // and 1. With 820 free and an 820-wide surface it is 1, and the window is placed at
            // −944 + 410 = −534 on the left.
            float scale = Mathf.Clamp(Mathf.Max(roomRight, roomLeft) / Mathf.Max(1f, size.x), DockMinimumScale, 1f);
            float halfWidth = size.x * scale * 0.5f;
            // The window hugs the outer margin of the chosen side, not the docked rectangle, so
            // the gap can be wider than DockGap.
            float centre = onRight ? area.xMax - Margin - halfWidth : area.xMin + Margin + halfWidth;
            _surface.localScale = new Vector3(scale, scale, 1f);
            _surface.anchoredPosition = new Vector2(centre - area.center.x, 0f);
        }

        public event Action<ContentKey, Int32> CraftRequested;
        public event Action CloseRequested;
        public Int32 ShownCount => _shown.Count;
        public Int32 PageIndex => _page;
        /// <summary>
        /// Rounds up and shows at least one page. 23 shown gives (23 + 10) / 11 = 3 pages, and 0
        /// shown gives 1.
        /// </summary>
        public Int32 PageCount => Math.Max(1, (_shown.Count + RowsPerPage - 1) / RowsPerPage);
        /// <summary>
        /// Can be the default key when nothing is shown.
        /// </summary>
        public ContentKey SelectedRecipe => _selected;
        public IxdeZaCraftingStatusFilter StatusFilter => _status;
        public IReadOnlyList<IxdeZaCraftingRecipeView> Shown => _shown;

        /// <summary>
        /// The station this window is narrowed to; an invalid key when it shows what is made by
        /// hand. At most <see cref="MaximumStationChips"/> stations are kept.
        /// </summary>
        public ContentKey StationFilter => _station < 1 || _station > _stationKeys.Count ? default : _stationKeys[_station - 1];

        /// <summary>
        /// True when the window shows recipes made by hand.
        /// </summary>
        public Boolean HandOnly => _station == 0;

        /// <summary>
        /// How many of the selected recipe the next Make will craft — clamped to
        /// <see cref="MaximumQuantity"/> and to at least 1 by the setter, so a cleared
        /// or unparsable entry can never ask for zero.
        /// </summary>
        public Int32 Quantity => _quantity;

        /// <summary>
        /// Clamps to 1..99 and puts the result back in the field without firing its listeners.
        /// Typing 0 or −4 shows 1, and 150 shows 99.
        /// </summary>
        public void SetQuantity(Int32 quantity)
        {
            _quantity = Mathf.Clamp(quantity, 1, MaximumQuantity);
            if (_quantityInput != null)
            {
                _quantityInput.SetTextWithoutNotify(_quantity.ToString());
            }
            // Only the detail column changes, so the list is not rebuilt.
            RefreshDetail();
        }

        /// <summary>
        /// Sets the quantity to how many times the selected recipe's ingredients allow.
        /// </summary>
        public void SetQuantityToMost()
        {
            var selected = FindSelected();
            // Zero possible batches still gives 1, and more than 99 is capped by SetQuantity.
            SetQuantity(selected == null ? 1 : Mathf.Max(1, selected.TimesByIngredients));
        }

        public bool CanCraftSelected
        {
            get
            {
                var selected = FindSelected();
                // Looks in _all, so a recipe hidden by the filters can still report true if it is
                // selected.
                return selected != null && selected.CanCraft;
            }
        }
        public void SetWork(Boolean underWay, Single progress, Int32 remaining)
        {
            // Progress is clamped to 0..1 and remaining to at least 0 before drawing.
            _workUnderWay = underWay;
            _workProgress = Mathf.Clamp01(progress);
            _workRemaining = Math.Max(0, remaining);
            RefreshWork();
            // The work bar appearing or disappearing changes the detail column's height, so the
            // layout is redone.
            LayOutWindow();
        }

        void RefreshWork()
        {
            if (_workTrack == null)
            {
                return;
            }
            // The bar shows only at a station, never in the hand-made view, even if work is
            // reported.
            bool visible = _workUnderWay && _station >= 1;
            _workTrack.SetActive(visible);
            if (!visible)
            {
                return;
            }
            // The bar reads off the fraction.
            _workFill.rectTransform.anchorMin = Vector2.zero;
            // The fill's right anchor follows the fraction: 0.4 covers the left 40% of the track
            // and the label reads 40%.
            _workFill.rectTransform.anchorMax = new Vector2(_workProgress, 1f);
            _workFill.rectTransform.offsetMin = _workFill.rectTransform.offsetMax = Vector2.zero;
            // The suffix is "keeps going" in continuous mode, otherwise the count left if any. The
            // Vietnamese count word changes with _holding.
            _workLabel.text = Label("Đang làm… " + Mathf.RoundToInt(_workProgress * 100f) + "%", "Working… " + Mathf.RoundToInt(_workProgress * 100f) + "%") +
                (_continuous && _workRemaining > 0 ? Label("  ·  làm liên tục", "  ·  keeps going") : _workRemaining > 0 ? Label("  ·  còn " + _workRemaining + (_holding ? " mẻ nữa" : " món nữa"), "  ·  " + _workRemaining + " more to go") : string.Empty) +
                Label("  ·  bấm để dừng", "  ·  press to stop");
        }
        /// <summary>
        /// Can be called again with new recipe views. The station choice and the page are kept, and
        /// the UI is rebuilt only when needed.
        /// </summary>
        public void Bind(IReadOnlyList<IxdeZaCraftingRecipeView> recipes,
            Func<ContentKey, Texture2D> iconResolver, Boolean vietnamese)
        {
            if (recipes == null)
            {
                // Throws only for a null list. Null entries inside it are skipped.
                throw new ArgumentNullException(nameof(recipes));
            }
            // Build, AvailableSize and PlaceSurface all cast transform to RectTransform, so a
            // plain Transform is rejected here.
            if (!(transform is RectTransform))
            {
                throw new InvalidOperationException("The crafting screen requires a RectTransform.");
            }

            // Read before the station lists are cleared, because StationFilter looks its key up in
            // _stationKeys.
            var rememberedStation = StationFilter;
            var handOnly = HandOnly;
            _all.Clear();
            _stationKeys.Clear();
            _stationNames.Clear();
            for (int index = 0; index < recipes.Count; index++)
            {
                var recipe = recipes[index];
                if (recipe == null)
                {
                    continue;
                }
                _all.Add(recipe);
                // Keeps the first six distinct valid station keys in the order met. Recipes at a
                // seventh station stay in _all, but no station index can select them.
                if (recipe.StationKey.IsValid && !_stationKeys.Contains(recipe.StationKey) && _stationKeys.Count < MaximumStationChips)
                {
                    _stationKeys.Add(recipe.StationKey);
                    _stationNames.Add(recipe.StationName);
                }
            }
            // The remembered station is found again in the new list; hand-only stays hand-only.
            _station = handOnly || !rememberedStation.IsValid ? 0 : _stationKeys.IndexOf(rememberedStation) + 1;

            // Text is written in the chosen language only when Build runs, so a language change
            // forces a full rebuild. The first Bind also builds, because there is no surface yet.
            bool first = _surface == null || _vietnamese != vietnamese;
            _resolveIcon = iconResolver;
            _vietnamese = vietnamese;
            if (first)
            {
                Build();
            }
            // Runs on every Bind, so new CanCraft and ingredient counts show even without a
            // rebuild.
            Refresh();
        }

        /// <summary>
        /// Puts one call to action in the detail column, with an optional note under the
        /// ingredients. Null text hides it.
        /// </summary>
        public void SetFeaturedAction(string text, bool enabled, Action action, string note = null)
        {
            // Stored in fields so Build's closing RefreshFeatured can show the same action again
            // after a rebuild.
            _featuredNote = note;
            _featuredText = text;
            _featuredEnabled = enabled;
            _featuredAction = action;
            RefreshFeatured();
            LayOutWindow();
        }

        void RefreshFeatured()
        {
            if (_featured == null)
            {
                return;
            }
            // An empty string hides the action just as null does. The note is hidden whenever the
            // action is, even if a note was given.
            bool present = !string.IsNullOrEmpty(_featuredText);
            _featured.gameObject.SetActive(present);
            if (_featuredNoteText != null)
            {
                _featuredNoteText.gameObject.SetActive(present && !string.IsNullOrEmpty(_featuredNote));
                _featuredNoteText.text = _featuredNote ?? string.Empty;
            }
            if (!present)
            {
                return;
            }
            _featuredLabel.text = _featuredText;
            // A disabled action stays visible but greys its label and stops clicks.
            _featured.interactable = _featuredEnabled;
            _featuredLabel.color = _featuredEnabled ? IxdeZaUiTheme.TextPrimary : IxdeZaUiTheme.TextSecondary;
        }
        /// <summary>
        /// Tries to select a recipe by its own key. Returns false when that recipe is not among
        /// the currently shown rows.
        /// </summary>
        public bool SelectRecipe(ContentKey recipe)
        {
            // Searches only _shown, so a recipe hidden by the current filters cannot be selected
            // this way.
            for (int index = 0; index < _shown.Count; index++)
            {
                if (_shown[index].RecipeKey == recipe)
                {
                    _selected = recipe;
                    // Jumps to the page that holds it. Index 25 is on page 25 / 11 = 2.
                    _page = index / RowsPerPage;
                    Refresh();
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Wired to the search field's onValueChanged, so each keystroke filters again and goes
        /// back to the first page.
        /// </summary>
        public void Search(string query)
        {
            _query = query ?? string.Empty;
            _page = 0;
            // Writing the text back without notification stops a call from code from running this
            // method a second time through the field's listener.
            if (_search != null && _search.text != _query)
            {
                _search.SetTextWithoutNotify(_query);
            }
            Refresh();
        }
        public void SetStatusFilter(IxdeZaCraftingStatusFilter filter)
        {
            _status = filter;
            _page = 0;
            Refresh();
        }
        /// <summary>
        /// A key that is not among the kept stations gives IndexOf −1, which becomes 0 and falls
        /// back to the hand-made view.
        /// </summary>
        public void SetStationFilter(ContentKey station)
        {
            _station = station.IsValid ? _stationKeys.IndexOf(station) + 1 : 0;
            _page = 0;
            // Changing place starts the quantity over, as choosing another recipe does.
            _quantity = 1;
            Refresh();
        }
        /// <summary>
        /// Narrows to recipes made by hand.
        /// </summary>
        public void SetHandOnly()
        {
            _station = 0;
            _page = 0;
            _quantity = 1;
            Refresh();
        }
        public void ChangePage(Int32 delta)
        {
            // Clamped against the current page count, so extra presses on the first or last page
            // do nothing.
            _page = Mathf.Clamp(_page + delta, 0, PageCount - 1);
            Refresh();
        }
        public void SelectRow(Int32 row)
        {
            // Maps a row slot on the current page to its index in _shown. Row 3 on page 2 is 2 ×
            // 11 + 3 = 25.
            int index = _page * RowsPerPage + row;
            if (row < 0 || row >= RowsPerPage || index >= _shown.Count)
            {
                return;
            }
            // Choosing a DIFFERENT recipe starts its quantity over at 1; choosing the one already
            // chosen does NOT.
            if (_selected != _shown[index].RecipeKey)
            {
                _quantity = 1;
            }
            _selected = _shown[index].RecipeKey;
            Refresh();
        }
        public void CraftSelected()
        {
            var selected = FindSelected();
            if (selected == null || !selected.CanCraft)
            {
                return;
            }
            // Continuous mode asks for 99, or, when holding, for as many batches as the
            // ingredients allow (1 to 99). Otherwise it asks for the typed quantity.
            CraftRequested?.Invoke(selected.RecipeKey, _continuous ? (_holding ? Mathf.Clamp(selected.TimesByIngredients, 1, MaximumQuantity) : MaximumQuantity) : _quantity);
        }
        /// <summary>
        /// Linear search of _all by key. Returns null when nothing is selected or the key is no
        /// longer bound.
        /// </summary>
        IxdeZaCraftingRecipeView FindSelected()
        {
            for (int index = 0; index < _all.Count; index++)
            {
                if (_all[index].RecipeKey == _selected)
                {
                    return _all[index];
                }
            }
            return null;
        }
        string Label(string vietnamese, string english)
        {
            return _vietnamese ? vietnamese : english;
        }
        /// <summary>
        /// Polls every frame for a change in available size, because the layout is baked into
        /// absolute positions at Build time.
        /// </summary>
        void Update()
        {
            // Re-building from the kept inputs at the new available size keeps the page, the
            // status filter and the search text.
            if (_building || _surface == null)
            {
                return;
            }
            var available = AvailableSize();
            // Approximate comparison so small float noise in the rect does not cause rebuilds.
            if (Mathf.Approximately(available.x, _lastCanvasSize.x) && Mathf.Approximately(available.y, _lastCanvasSize.y))
            {
                return;
            }
            _building = true;
            try
            {
                // Rebuild and Refresh run together, because Build leaves the new rows and labels
                // empty.
                Build();
                Refresh();
            }
            finally
            {
                _building = false;
            }
        }
        /// <summary>
        /// Both sides must be over one unit, otherwise the reference size is used.
        /// </summary>
        Vector2 AvailableSize()
        {
            // The window's own size, falling back to the 1920x1080 reference canvas while it has
            // none yet.
            var size = ((RectTransform)transform).rect.size;
            return size.x > 1f && size.y > 1f
                ? size
                : new Vector2(1920f, 1080f);
        }

        void Build()
        {
            // The old surface is deactivated first because Destroy only takes effect later in the
            // frame, and until then the old copy would still draw and catch clicks. Edit mode
            // cannot use Destroy, so it uses DestroyImmediate.
            if (_surface != null)
            {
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
            var available = AvailableSize();
            _lastCanvasSize = available;
            // The screen has a FIXED design size (~820x648 at scale 1) and scales DOWN to fit
            // on a small canvas.
            _scale = Mathf.Clamp(Mathf.Min(
                (available.x - Margin) / DesignWidth,
                (available.y - Margin) / DesignHeight, 1f), 0.45f, 1f);
            const float loDesignHeight = DesignHeight;

            // Font sizes scale too but never drop below RowsPerPage points. At scale 0.5, 14
            // becomes 7 and is raised to 11.
            int pt(int points) => Mathf.Max(RowsPerPage, Mathf.RoundToInt(points * _scale));

            int small = pt(14), large = pt(18);
            _surface = Object("CraftingSurface", transform, typeof(Image)).GetComponent<RectTransform>();
            _surface.pivot = _surface.anchorMin = _surface.anchorMax = new Vector2(0.5f, 0.5f);
            // The designed size, scaled by the same factor.
            _surface.sizeDelta = new Vector2(DesignWidth * _scale, loDesignHeight * _scale);
            // The window frame supplies the title bar (50 units high, scaled) that Refresh writes
            // the title into.
            _frame = IxdeZaUiSystemWindow.Apply(_surface, string.Empty, 50f * _scale, true);
            _frame.TitleLabel.gameObject.name = "CraftingTitle";
            _frame.TitleLabel.verticalOverflow = VerticalWrapMode.Truncate;
            // Pulls the title's right edge in so a long title is cut short before reaching the
            // close button at the top right.
            _frame.TitleLabel.rectTransform.offsetMax = new Vector2(
                -60f * _scale - 84f,
                0f);
            ButtonAt(_surface, "CraftingClose", "×", pt(24), 768f * _scale, 7f * _scale, 36f * _scale, 36f * _scale, () => CloseRequested?.Invoke());
            IxdeZaUiMovableWindow.Attach(_surface, "crafting", _vietnamese, 50f * _scale);

            var searchObject = Object("CraftingScreenSearch", _surface, typeof(Image), typeof(InputField));
            var searchRect = searchObject.GetComponent<RectTransform>();
            Rect(searchRect, 16f * _scale, 58f * _scale, 272f * _scale, 36f * _scale);
            searchObject.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;
            _search = searchObject.GetComponent<InputField>();
            _search.characterLimit = 48;
            _search.lineType = InputField.LineType.SingleLine;
            var prompt = TextAt(searchRect, "Placeholder", Label("Tìm tên món cần làm…", "Search what to make…"),
                small, 10f * _scale, 0f, 252f * _scale, 36f * _scale);
            prompt.color = IxdeZaUiTheme.TextSecondary;
            _search.placeholder = prompt;
            _search.textComponent = TextAt(searchRect, "Value", string.Empty, small, 10f * _scale, 0f, 252f * _scale, 36f * _scale);
            // Puts the kept query back into the new field without firing Search, so a rebuild does
            // not reset the page.
            _search.SetTextWithoutNotify(_query);
            _search.onValueChanged.AddListener(Search);

            var filterLabels = new[]
            {
                Label("Tất cả", "All"),
                Label("Làm được ngay", "Ready now"),
                Label("Còn thiếu", "Missing"),
            };
            for (int index = 0; index < _statusChips.Length; index++)
            {
                // A copy per pass, so each chip's lambda keeps its own index instead of the loop
                // variable's final value.
                int captured = index;
                _statusChips[index] = ButtonAt(_surface, "CraftingStatus_" + index, filterLabels[index], small,
                    (298f + index * 126f) * _scale, 58f * _scale, 120f * _scale, 36f * _scale,
                    () => SetStatusFilter((IxdeZaCraftingStatusFilter)captured));
            }

            _placeHint = TextAt(_surface, "CraftingPlace", string.Empty, small, 16f * _scale, 100f * _scale, 788f * _scale, 26f * _scale);
            _placeHint.color = IxdeZaUiTheme.TextSecondary;
            _count = TextAt(_surface, "CraftingCount", string.Empty, small, 16f * _scale, 126f * _scale, ListWidth * _scale, 24f * _scale);
            _count.color = IxdeZaUiTheme.TextSecondary;

            for (int row = 0; row < RowsPerPage; row++)
            {
                int captured = row;
                GameObject rowObject = Object("CraftingRow_" + row, _surface, typeof(Image), typeof(Button));
                // Rows sit 40 units apart with 36-unit buttons, leaving a 4-unit gap. Row 10
                // starts at 156 + 400 = 556 before scaling.
                Rect(rowObject.transform as RectTransform, 16f * _scale, (ListTop + row * 40f) * _scale, ListWidth * _scale, 36f * _scale);
                _rowImages[row] = rowObject.GetComponent<Image>();
                _rows[row] = rowObject.GetComponent<Button>();
                _rows[row].targetGraphic = _rowImages[row];
                _rows[row].onClick.AddListener(() => SelectRow(captured));
                _rowIcons[row] = Object("Icon", rowObject.transform, typeof(RawImage)).GetComponent<RawImage>();
                _rowIcons[row].raycastTarget = false;
                Rect(_rowIcons[row].rectTransform, 4f * _scale, 2f * _scale, 32f * _scale, 32f * _scale);
                _rowNames[row] = TextAt(rowObject.transform, "Name", string.Empty, small, 44f * _scale, 0f, 254f * _scale, 36f * _scale);
                _rowStates[row] = TextAt(rowObject.transform, "State", string.Empty, small, 298f * _scale, 0f, 122f * _scale, 36f * _scale);
                _rowStates[row].alignment = TextAnchor.MiddleRight;
            }

            // Created at the origin; LayOutWindow moves the pager under the last row the station
            // can fill.
            _previous = ButtonAt(_surface, "CraftingPrevious", "◀", small, 0f, 0f, 72f * _scale, 36f * _scale, () => ChangePage(-1));
            _next = ButtonAt(_surface, "CraftingNext", "▶", small, 0f, 0f, 72f * _scale, 36f * _scale, () => ChangePage(1));
            _pageLabel = TextAt(_surface, "CraftingPage", string.Empty, small, 0f, 0f, 268f * _scale, 36f * _scale);
            _pageLabel.alignment = TextAnchor.MiddleCenter;
            _pageLabel.color = IxdeZaUiTheme.TextSecondary;

            var detailObject = Object("CraftingDetail", _surface, typeof(Image));
            _detail = detailObject.GetComponent<RectTransform>();
            Rect(detailObject.transform as RectTransform, DetailX * _scale, 126f * _scale, DetailWidth * _scale, 300f * _scale);
            detailObject.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;

            // Content width of the detail column: the 352 width less 12 on each side.
            float sectionWidth = 328f;
            _detailEmpty = TextAt(_detail, "Empty", Label("Chọn một món ở danh sách bên trái.", "Choose something from the list on the left."),
                small, 12f * _scale, 12f * _scale, sectionWidth * _scale, 40f * _scale);
            _detailEmpty.color = IxdeZaUiTheme.TextSecondary;

            _detailIcon = Object("Icon", _detail, typeof(RawImage)).GetComponent<RawImage>();
            _detailIcon.raycastTarget = false;
            Rect(_detailIcon.rectTransform, 12f * _scale, 10f * _scale, 48f * _scale, 48f * _scale);
            _detailName = TextAt(_detail, "Name", string.Empty, large, 68f * _scale, 8f * _scale, (sectionWidth - 56f) * _scale, 46f * _scale);
            _detailName.color = IxdeZaUiTheme.HudGold;
            _detailStation = TextAt(_detail, "Station", string.Empty, small, 12f * _scale, 58f * _scale, sectionWidth * _scale, 22f * _scale);
            _detailBlocker = TextAt(_detail, "Blocker", string.Empty, small, 12f * _scale, 78f * _scale, sectionWidth * _scale, 22f * _scale);
            var ingredientHeading = TextAt(_detail, "IngredientsHeading", Label("Nguyên liệu", "Ingredients"), small, 12f * _scale, 100f * _scale, sectionWidth * _scale, 20f * _scale);
            ingredientHeading.color = IxdeZaUiTheme.HudGold;
            for (int slot = 0; slot < MaximumIngredientRows; slot++)
            {
                float rowY = IngredientTop + slot * IngredientPitch;
                _ingredientIcons[slot] = Object("IngredientIcon_" + slot, _detail, typeof(RawImage)).GetComponent<RawImage>();
                _ingredientIcons[slot].raycastTarget = false;
                Rect(_ingredientIcons[slot].rectTransform, 12f * _scale, rowY * _scale, 28f * _scale, 28f * _scale);
                // Name and count share one line. The name area is 214 wide from x = 46, and the
                // count is right-aligned in 80 units from x = 260.
                _ingredientNames[slot] = TextAt(_detail, "IngredientName_" + slot, string.Empty, small, 46f * _scale, rowY * _scale, (sectionWidth - 114f) * _scale, 28f * _scale);
                _ingredientCounts[slot] = TextAt(_detail, "IngredientCount_" + slot, string.Empty, small, 260f * _scale, rowY * _scale, 80f * _scale, 28f * _scale);
                _ingredientCounts[slot].alignment = TextAnchor.MiddleRight;
            }

            // Every part from here on is created at y = 0. LayOutWindow stacks them under the
            // ingredient list to suit what is showing.
            _featuredNoteText = TextAt(_detail, "FeaturedNote", string.Empty, small, 12f * _scale, 0f, sectionWidth * _scale, 40f * _scale);
            _featuredNoteText.alignment = TextAnchor.UpperLeft;
            _featuredNoteText.color = IxdeZaUiTheme.HudGoldMuted;
            _featured = ButtonAt(_detail, "CraftingFeatured", string.Empty, small, 12f * _scale, 0f, sectionWidth * _scale, 36f * _scale,
                () => _featuredAction?.Invoke());
            _featuredLabel = _featured.GetComponentInChildren<Text>(true);

            // HOW MANY — a stepper and a direct entry.
            _quantityRow = Object("QuantityRow", _detail).GetComponent<RectTransform>();
            Rect(_quantityRow, 12f * _scale, 0f, sectionWidth * _scale, 36f * _scale);
            var quantityLabel = TextAt(_quantityRow, "QuantityLabel", Label("Số lượng", "How many"), small,
                0f, 0f, 72f * _scale, 36f * _scale);
            quantityLabel.color = IxdeZaUiTheme.TextSecondary;
            ButtonAt(_quantityRow, "QuantityLess", "−", large, 74f * _scale, 0f, 36f * _scale, 36f * _scale, () => SetQuantity(_quantity - 1));
            var inputObject = Object("QuantityInput", _quantityRow, typeof(Image), typeof(InputField));
            var inputRect = inputObject.GetComponent<RectTransform>();
            Rect(inputRect, 114f * _scale, 0f, 48f * _scale, 36f * _scale);
            inputObject.GetComponent<Image>().color = IxdeZaUiTheme.Surface;
            _quantityInput = inputObject.GetComponent<InputField>();
            _quantityInput.contentType = InputField.ContentType.IntegerNumber;
            // Two digits cap typed values at 99. IntegerNumber still accepts a minus sign, which
            // SetQuantity clamps to 1.
            _quantityInput.characterLimit = 2;
            _quantityInput.textComponent = TextAt(inputRect, "Value", string.Empty, large, 2f * _scale, 0f, 44f * _scale, 36f * _scale);
            _quantityInput.textComponent.alignment = TextAnchor.MiddleCenter;
            _quantityInput.SetTextWithoutNotify(_quantity.ToString());
            // Parsed only when editing ends. Text that cannot be parsed, such as an empty field,
            // becomes 1.
            _quantityInput.onEndEdit.AddListener(text => SetQuantity(int.TryParse(text, out int typed) ? typed : 1));
            ButtonAt(_quantityRow, "QuantityMore", "+", large, 166f * _scale, 0f, 36f * _scale, 36f * _scale, () => SetQuantity(_quantity + 1));
            ButtonAt(_quantityRow, "QuantityMost", Label("Tối đa", "Most"), small, 206f * _scale, 0f, 80f * _scale, 36f * _scale, SetQuantityToMost);

            var continuousButton = ButtonAt(_detail, "CraftingContinuous", string.Empty, small, 12f * _scale, 0f, 160f * _scale, 36f * _scale, () => SetContinuous(!_continuous));
            _continuousRect = (RectTransform)continuousButton.transform;
            _continuousLabel = continuousButton.GetComponentInChildren<Text>(true);
            // Writes the label text onto the new button while keeping the current setting across
            // rebuilds.
            SetContinuous(_continuous);

            // Progress; pressing the track asks to stop the work.
            _workTrack = Object("WorkTrack", _detail, typeof(Image));
            Rect(_workTrack.transform as RectTransform, 12f * _scale, 0f, sectionWidth * _scale, 26f * _scale);
            _workTrack.GetComponent<Image>().color = IxdeZaUiTheme.HudTrack;
            _workFill = Object("WorkFill", _workTrack.transform, typeof(Image)).GetComponent<Image>();
            _workFill.color = IxdeZaUiTheme.Primary;
            _workFill.raycastTarget = false;
            _workLabel = TextAt(_workTrack.transform, "WorkLabel", string.Empty, small, 4f * _scale, 0f, (sectionWidth - 8f) * _scale, 26f * _scale);
            _workLabel.alignment = TextAnchor.MiddleCenter;
            _workLabel.raycastTarget = false;
            // Whole-panel hit target: the label is a child with raycastTarget off, so a press inside
            // the track's rect lands here.
            var stopButton = _workTrack.AddComponent<Button>();
            stopButton.targetGraphic = _workTrack.GetComponent<Image>();
            stopButton.onClick.AddListener(StopWork);
            // Sets the new track's visibility and fill from the stored work state.
            RefreshWork();

            _craft = ButtonAt(_detail, "CraftingMake", string.Empty, small, 12f * _scale, 0f, sectionWidth * _scale, 36f * _scale, CraftSelected);
            _craftLabel = _craft.GetComponentInChildren<Text>(true);
            // Shows the stored featured action again on the new objects.
            RefreshFeatured();
        }
        /// <summary>
        /// Lays out the DETAIL column's content from the TOP — ingredients, the optional note and
        /// action, work progress, then quantity and make.
        /// <para>
        /// The window itself is content-sized: the taller of the recipe list and the detail
        /// column decides its height, bounded by the available height.
        /// </para>
        /// </summary>
        void LayOutWindow()
        {
            if (_surface == null || _detail == null)
            {
                return;
            }
            float s = _scale;
            // Changes only the vertical position of a part, keeping the x given in Build. The y is
            // a top offset in design units.
            void Place(Component part, float y)
            {
                ((RectTransform)part.transform).anchoredPosition = new Vector2(((RectTransform)part.transform).anchoredPosition.x, -y * s);
            }
            const float secW = 328f;
            const float rowH = 40f;
            var shown = FindSelected();
            // With nothing selected, only the 56-unit hint is allowed for. With three ingredients
            // the column starts at 120 + 3 × 30 + 8 = 218.
            float body = shown == null
                ? 56f
                : IngredientTop + Mathf.Min(shown.Ingredients.Count, MaximumIngredientRows) * IngredientPitch + 8f;
            if (_featuredNoteText.gameObject.activeSelf)
            {
                // The note's wanted height is turned back into design units and capped at 170. A
                // note needing 60 scaled units at scale 0.5 takes 122 design units.
                float noteH = Mathf.Min(170f, Mathf.Ceil(_featuredNoteText.preferredHeight / s) + 2f);
                _featuredNoteText.rectTransform.sizeDelta = new Vector2(secW * s, noteH * s);
                Place(_featuredNoteText, body);
                body += noteH + 8f;
            }
            // Relies on RefreshFeatured having already set visibility, since activeSelf decides
            // whether space is made.
            if (_featured.gameObject.activeSelf)
            {
                Place(_featured, body);
                body += 44f;
            }

            if (_workTrack.activeSelf)
            {
                Place(_workTrack.transform, body);
                body += 34f;
            }
            // The stepper and the keep-making toggle are hidden with nothing selected. The make
            // button is already hidden by RefreshDetail.
            _quantityRow.gameObject.SetActive(shown != null);
            _continuousRect.gameObject.SetActive(shown != null);
            if (shown != null)
            {
                Place(_quantityRow, body);
                body += rowH;
                Place(_continuousRect, body);
                body += rowH;
                Place(_craft, body);
                body += 46f;
            }
            // The detail column's panel grows to exactly its stacked content.
            _detail.sizeDelta = new Vector2(DetailWidth * s, body * s);

            // The pager goes under the last row the station can fill, one to eleven rows. With 5
            // recipes it is at 156 + 5 × 40 = 356.
            float bodyH = ListTop + Mathf.Max(1, Mathf.Min(_madeHereCount, RowsPerPage)) * 40f;
            ((RectTransform)_previous.transform).anchoredPosition = new Vector2(16f * s, -bodyH * s);
            ((RectTransform)_next.transform).anchoredPosition = new Vector2(372f * s, -bodyH * s);
            _pageLabel.rectTransform.anchoredPosition = new Vector2(
                96f * s, -bodyH * s);
            // The window fits the taller of the list plus pager and the detail column (starting at
            // 126), plus a margin. It is then capped to the canvas height less the margin.
            float height = Mathf.Max(bodyH + 36f, 126f + body) + Margin;
            _surface.sizeDelta = new Vector2(DesignWidth * s, Mathf.Min(height * s, _lastCanvasSize.y - Margin));
            // Resizing moves the half-width used when docked, so placement is redone.
            PlaceSurface();
        }

        /// <summary>
        /// Rebuilds _shown from _all in four steps: place, status, search, sort. It then fixes the
        /// page and selection and redraws the list and the detail column.
        /// </summary>
        void Refresh()
        {
            if (_surface == null)
            {
                return;
            }
            _shown.Clear();
            // Surrounding spaces are ignored, and a blank query matches everything.
            string filter = _query.Trim();
            int hereTotal = 0;
            int hereAvailable = 0;
            _madeHereCount = 0;
            for (int index = 0; index < _all.Count; index++)
            {
                var recipe = _all[index];
                // A station index means recipes made at that station; index 0 means recipes made
                // with no station at all.
                bool inStation = _station != 0
                    ? (_station <= _stationKeys.Count && recipe.StationKey == _stationKeys[_station - 1])
                    : !recipe.StationKey.IsValid;
                // The ready and made-here totals are counted before the status and search filters,
                // so they describe the whole place.
                if (inStation && recipe.CanCraft)
                {
                    hereAvailable++;
                }
                if (inStation)
                {
                    _madeHereCount++;
                }
                if (_status == IxdeZaCraftingStatusFilter.Ready && !recipe.CanCraft)
                {
                    continue;
                }
                if (_status == IxdeZaCraftingStatusFilter.Missing && recipe.CanCraft)
                {
                    continue;
                }
                bool atStation = _station != 0
                    ? (_station <= _stationKeys.Count && recipe.StationKey == _stationKeys[_station - 1])
                    : !recipe.StationKey.IsValid;
                if (!atStation)
                {
                    continue;
                }
                // Counted after the status filter but before the search, so "showing X of Y" shows
                // what the search removed.
                hereTotal++;
                // Matches a substring of either the product name or the recipe key, ignoring case.
                if (filter.Length > 0 && recipe.ProductName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                    && recipe.RecipeKey.Value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                _shown.Add(recipe);
            }
            // Craftable recipes first, then by product name in the current culture, ignoring case.
            _shown.Sort((left, right) =>
                left.CanCraft != right.CanCraft ? (left.CanCraft ? -1 : 1) : string.Compare(left.ProductName, right.ProductName, StringComparison.CurrentCultureIgnoreCase));
            // The list may have shrunk since _page was set, so the page is pulled back into range
            // before it is used.
            _page = Mathf.Clamp(_page, 0, PageCount - 1);
            bool selectedShown = false;
            for (int index = 0; index < _shown.Count; index++)
            {
                selectedShown |= _shown[index].RecipeKey == _selected;
            }
            if (!selectedShown)
            {
                // Falls back to the first row of the current page, or to the default key when the
                // list is empty.
                _selected = _shown.Count > 0 ? _shown[_page * RowsPerPage].RecipeKey : default;
            }

            // A station index out of range is treated like the hand-made view for the title and
            // hint.
            bool stationKnown = _station >= 1 && _station <= _stationKeys.Count;
            _frame.SetTitle(stationKnown ? _stationNames[_station - 1] : Label("Chế tạo bằng tay", "Made by hand"));
            _placeHint.text = stationKnown
                ? (_holding
                    ? Label("Những món làm tại " + _stationNames[_station - 1] + ". Bàn này tự làm: bỏ nguyên liệu vào rồi cứ đi việc khác, quay lại lấy thành phẩm.",
                        "What is made at the " + _stationNames[_station - 1] + ". It works by itself: put the ingredients in, go and do something else, come back for what it made.")
                    : Label("Những món làm tại " + _stationNames[_station - 1] + ". Làm xong mới nhận được, rời bàn thì dừng.",
                        "What is made at the " + _stationNames[_station - 1] + ". Work takes time; walking away stops it."))
                : Label("Làm ở đâu cũng được. Món cần bàn nghề thì mở tại bàn đó (chuột phải vào bàn).",
                    "What is made by hand, anywhere. For what needs a workstation, use that workstation.");
            // Reads, for example, "4 ready now · showing 3 of 9": ready counts the whole place,
            // while 9 counts what passes the status filter.
            _count.text = Label(hereAvailable + " món làm được ngay · đang hiện " + _shown.Count + " trên " + hereTotal,
                hereAvailable + " ready now · showing " + _shown.Count + " of " + hereTotal);

            for (int tab = 0; tab < _statusChips.Length; tab++)
            {
                // The chip whose index equals the filter's integer value is drawn as chosen.
                Tint(_statusChips[tab], (int)_status == tab);
            }

            for (int row = 0; row < RowsPerPage; row++)
            {
                int index = _page * RowsPerPage + row;
                bool visible = index < _shown.Count;
                _rows[row].gameObject.SetActive(visible);
                if (!visible)
                {
                    continue;
                }
                var recipe = _shown[index];
                // Adds "×n" when one craft yields more than one item.
                _rowNames[row].text = recipe.ProductName + (recipe.ResultQuantity > 1 ? "  ×" + recipe.ResultQuantity : string.Empty);
                // The state shows the first reason that applies: ready, then missing ingredient
                // kinds, then a station out of reach, then a generic "not yet".
                _rowStates[row].text = recipe.CanCraft ? Label("✓ làm được", "✓ ready") :
                    recipe.MissingIngredients > 0 ? Label("thiếu " + recipe.MissingIngredients + " loại", "missing " + recipe.MissingIngredients) :
                    recipe.StationKey.IsValid && !recipe.StationMet ? Label("cần " + recipe.StationName, "needs " + recipe.StationName) :
                    Label("chưa đủ điều kiện", "not yet");
                _rowStates[row].color = recipe.CanCraft ? IxdeZaUiTheme.Primary : IxdeZaUiTheme.Warning;
                _rowImages[row].color = recipe.RecipeKey == _selected ? IxdeZaUiTheme.HudSelectedSurface : IxdeZaUiTheme.CardBackground;
                SetIcon(_rowIcons[row], recipe.ProductKey);
            }
            _previous.interactable = _page > 0;
            _next.interactable = _page + 1 < PageCount;
            // An empty list puts the no-match message where the page number goes.
            _pageLabel.text = _shown.Count == 0 ? Label("Không có món nào khớp bộ lọc.", "Nothing matches the filters.")
                : Label("Trang " + (_page + 1) + " / " + PageCount, "Page " + (_page + 1) + " / " + PageCount);
            RefreshDetail();
        }

        /// <summary>
        /// Called both from Refresh and on its own by SetQuantity, so it reads the selection afresh
        /// and ends with a layout pass.
        /// </summary>
        void RefreshDetail()
        {
            var selected = FindSelected();
            bool has = selected != null;
            _detailEmpty.gameObject.SetActive(!has);
            _detailIcon.gameObject.SetActive(has);
            _detailName.gameObject.SetActive(has);
            _detailStation.gameObject.SetActive(has);
            _detailBlocker.gameObject.SetActive(has);
            _craft.gameObject.SetActive(has);
            for (int slot = 0; slot < MaximumIngredientRows; slot++)
            {
                // Only the first eight ingredients get a row. Hidden slots keep their old text
                // until reused.
                bool visible = has && slot < selected.Ingredients.Count;
                _ingredientIcons[slot].gameObject.SetActive(visible);
                _ingredientNames[slot].gameObject.SetActive(visible);
                _ingredientCounts[slot].gameObject.SetActive(visible);
                if (!visible)
                {
                    continue;
                }
                var ingredient = selected.Ingredients[slot];
                SetIcon(_ingredientIcons[slot], ingredient.ItemKey);
                _ingredientNames[slot].text = ingredient.Name;
                _ingredientCounts[slot].text = Label("có ", "have ") + ingredient.Have + " / " + ingredient.Need;
                _ingredientCounts[slot].color = ingredient.IsMet ? IxdeZaUiTheme.Primary : IxdeZaUiTheme.Danger;
            }
            // The layout still has to run with nothing selected, to shrink the column and hide the
            // stepper.
            if (!has)
            {
                LayOutWindow();
                return;
            }
            SetIcon(_detailIcon, selected.ProductKey);
            _detailName.text = selected.ProductName + (selected.ResultQuantity > 1 ? "  ×" + selected.ResultQuantity : string.Empty);
            _detailStation.text = !selected.StationKey.IsValid
                ? Label("Làm bằng tay, ở đâu cũng được.", "Made by hand, anywhere.")
                : selected.StationMet
                ? Label("Làm tại: " + selected.StationName + " (đang đứng gần)", "Made at: " + selected.StationName + " (within reach)")
                : Label("Làm tại: " + selected.StationName + " (chưa đứng gần)", "Made at: " + selected.StationName + " (not within reach)");
            // Warning colour only when a station is needed and not within reach.
            _detailStation.color = !selected.StationKey.IsValid || selected.StationMet ? IxdeZaUiTheme.TextSecondary : IxdeZaUiTheme.Warning;
            _detailBlocker.text = selected.CanCraft ? Label("Đủ điều kiện để làm.", "Ready to make.") : selected.Blocker;
            _detailBlocker.color = selected.CanCraft ? IxdeZaUiTheme.Primary : IxdeZaUiTheme.Warning;
            _craft.interactable = selected.CanCraft;
            // Total items is batches times yield: 3 batches of a 2-item recipe reads "→ 6 ×".
            int units = _quantity * selected.ResultQuantity;
            _craftLabel.text = selected.CanCraft
                ? (_holding
                    ? Label("Bỏ vào bàn " + _quantity + " mẻ  →  " + units + " × " + selected.ProductName, "Put in " + _quantity + " batch(es)  →  " + units + " × " + selected.ProductName)
                    : Label("Làm " + _quantity + " lần  →  " + units + " × " + selected.ProductName, "Make " + _quantity + " time(s)  →  " + units + " × " + selected.ProductName))
                : Label("Chưa làm được", "Cannot make yet");
            // The work label depends on _holding and _continuous as well, so it is redrawn with
            // the detail.
            RefreshWork();
            _craftLabel.color = selected.CanCraft ? IxdeZaUiTheme.TextPrimary : IxdeZaUiTheme.TextSecondary;
            LayOutWindow();
        }

        void SetIcon(RawImage image, ContentKey item)
        {
            // Asks the resolver only for valid keys. Without a texture the image stays as a faint
            // 6%-alpha square so the row keeps its shape.
            var icon = _resolveIcon != null && item.IsValid ? _resolveIcon(item) : null;
            image.texture = icon;
            image.color = icon != null ? Color.white : new Color(1f, 1f, 1f, 0.06f);
        }

        static void Tint(Button button, bool chosen)
        {
            // Only buttons drawn with an Image are tinted; others are left alone.
            var surface = button.targetGraphic as Image;
            if (surface != null)
            {
                surface.color = chosen ? IxdeZaUiTheme.HudSelectedSurface : IxdeZaUiTheme.SurfaceRaised;
            }
        }

        static GameObject Object(string name, Transform parent, params System.Type[] components)
        {
            // RectTransform is put first in the component list so the object is created as a UI
            // element.
            var types = new System.Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            Array.Copy(components, 0, types, 1, components.Length);
            var created = new GameObject(name, types)
            {
                layer = parent.gameObject.layer,
            };
            // Passing false keeps local position and scale as set, rather than keeping the world
            // position under the parent's scaling.
            created.transform.SetParent(parent, false);
            return created;
        }

        static Button ButtonAt(Transform parent, string name, string label, int size, float x, float y, float width, float height,
            System.Action action)
        {
            var buttonObject = Object(name, parent, typeof(Image), typeof(Button));
            Rect(buttonObject.transform as RectTransform, x, y, width, height);
            var image = buttonObject.GetComponent<Image>();
            image.color = IxdeZaUiTheme.SurfaceRaised;
            var button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => action());
            // The label fills the button less 6 units on each side and is centred on both axes.
            var text = TextAt(buttonObject.transform, "Label", label, size, 6f, 0f, width - 12f, height);
            text.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        static Text TextAt(Transform parent, string name, string value, int size, float x, float y, float width, float height)
        {
            var text = Object(name, parent, typeof(Text)).GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = size;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.alignment = TextAnchor.MiddleLeft;
            // Rich text is off, so recipe names show tags literally. Raycasting is off, so presses
            // on text reach the button or track underneath.
            text.supportRichText = false;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.text = value;
            Rect(text.rectTransform, x, y, width, height);
            return text;
        }

        static void Rect(RectTransform rect, float x, float y, float width, float height)
        {
            // Top-left anchoring with the y axis flipped, so every call site reads downwards
            // from the parent's top edge.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
