/*
 * Shows a crafting station's recipes in two lists beside the player's open window, with controls
 * for the chosen recipe, and raises events for crafting, arranging, pulling from the bag,
 * stopping, collecting and closing. A caller feeds it through BindBench or BindHolding. Bind
 * rebuilds the widget tree on the first call or when the language changes, then calls Refresh.
 * Refresh runs Sort, ChooseForThePlayer, RefreshReady, RefreshMissing and RefreshChosen;
 * RefreshChosen ends in LayOut, which stacks the visible parts, and Place, which positions and
 * scales the panel on its parent. Possible, TableEmpty and the missing lines all read the _onTable
 * tally, which Sort rebuilds from the bench's nine cells. Nothing is drawn until a Bind call has
 * built the surface.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    /// <summary>
    /// The bench's own sheet, split in two. The top half holds the recipes that what is on hand
    /// can make now. The bottom half holds those still short of some ingredient, and says which.
    /// It sits beside whatever window the player has open. When holding a machine, both halves
    /// are the bag's.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaStationSidePanel : MonoBehaviour
    {
        /// <summary>
        /// Unscaled width. Place shrinks the whole panel through localScale, so every layout figure
        /// here is in these units.
        /// </summary>
        public const float Width = 344f;
        /// <summary>
        /// The counts and index accessors below read the lists as the last Refresh left them. An
        /// index outside a count throws from the list indexer.
        /// </summary>
        public int ReadyCount { get { return _ready.Count; } }
        public int MissingCount { get { return _missing.Count; } }
        public ContentKey ReadyRecipe(int index) { return _ready[index].Recipe.RecipeKey; }
        public int ReadyTimes(int index) { return _ready[index].Times; }
        public ContentKey MissingRecipe(int index) { return _missing[index].Recipe.RecipeKey; }
        /// <summary>One line per ingredient still short, saying whether the bag holds any of it.</summary>
        public int MissingLineCount { get { return _lines.Count; } }
        /// <summary>
        /// Reads the label of the pooled line widget in that slot, so it returns whatever
        /// RefreshMissing last wrote there.
        /// </summary>
        public string MissingLineText(int index) { return _missingLines[index].Label.text; }

        /// <summary>
        /// The non-null recipe views from the last Bind, in the caller's order. FindSelected
        /// searches this list, not the sorted ones.
        /// </summary>
        private readonly List<IxdeZaCraftingRecipeView> _recipes = new List<IxdeZaCraftingRecipeView>();
        /// <summary>What is on hand can finish these right now, and how many times over.</summary>
        private readonly List<Entry> _ready = new List<Entry>();
        /// <summary>
        /// Recipes still short of something. Sort only keeps those that have some ingredient on
        /// hand, and all of them while holding.
        /// </summary>
        private readonly List<Entry> _missing = new List<Entry>();
        /// <summary>
        /// One entry per short ingredient, built by RefreshMissing. Entry i describes what line
        /// widget i shows, and PressMissingLine reads it by that index.
        /// </summary>
        private readonly List<MissingLine> _lines = new List<MissingLine>();
        /// <summary>
        /// Widget pools. They grow as lists lengthen and are only emptied when Build replaces the
        /// surface; unused entries are hidden, not destroyed.
        /// </summary>
        private readonly List<Row> _readyRows = new List<Row>();
        private readonly List<Row> _missingRows = new List<Row>();
        private readonly List<MissingLineRow> _missingLines = new List<MissingLineRow>();
        /// <summary>Rebuilt on every refresh from the cells themselves.</summary>
        private readonly Dictionary<ContentKey, int> _onTable = new Dictionary<ContentKey, int>();
        /// <summary>Whether the player made the current choice. Such a choice stays
        /// while the recipe is still listed.</summary>
        private bool _chosenByPlayer;
        /// <summary>
        /// Starting at true does not skip the first Build, because Bind also rebuilds while
        /// _surface is null.
        /// </summary>
        private bool _vietnamese = true;
        private bool _holding;
        /// <summary>
        /// Null while holding. _state is set to its default while at the bench, so each mode reads
        /// only its own snapshot.
        /// </summary>
        private IxdeZaBenchTableUiSnapshot _table;
        private IxdeZaHoldingStationUiSnapshot _state;
        private string _notice = string.Empty;
        private string _stationName = string.Empty;
        /// <summary>
        /// Further batches still to go, shown in the work label. BindHolding passes BatchesLeft
        /// minus one, so 3 batches left shows 2 more.
        /// </summary>
        private int _remaining;
        private ContentKey _station;
        private ContentKey _selected;
        /// <summary>
        /// Kept between 1 and Possible for the chosen recipe whenever nothing is working.
        /// </summary>
        private int _quantity = 1;
        /// <summary>
        /// Either delegate may be null. FillRow then shows no icon, and RefreshChosen then shows no
        /// time.
        /// </summary>
        private Func<ContentKey, Texture2D> _resolveIcon;
        private Func<ContentKey, float> _seconds;
        /// <summary>
        /// An order-sensitive hash of the listed recipe keys. It is set to -1 on a station change
        /// so the next Refresh is unlikely to match and resets both scroll views.
        /// </summary>
        private int _recipeListStamp = -1;

        /// <summary>The recipe, how many to make, and whether to keep making.</summary>
        public event Action<ContentKey, int, bool> CraftRequested;
        /// <summary>
        /// Raised only by Choose, when the player picks a ready recipe while the bench holds
        /// nothing.
        /// </summary>
        public event Action<ContentKey> ArrangeRequested;
        /// <summary>Pull this many of an item from the bag onto the bench.</summary>
        public event Action<ContentKey, int> PullRequested;
        public event Action StopRequested;
        public event Action CollectRequested;
        public event Action CloseRequested;

        /// <summary>
        /// Root of every widget. It stays null until the first Bind, and Refresh and Place return
        /// early while it is null.
        /// </summary>
        private RectTransform _surface;
        private IxdeZaUiWindowFrame _frame;
        private Text _readyHeader;
        private Text _missingHeader;
        private Text _readyEmpty;
        private Text _name;
        private Text _output;
        private Text _blocker;
        private Text _held;
        private Text _workLabel;
        private Text _noticeText;
        private Text _quantityText;
        private ScrollRect _readyScroll;
        private ScrollRect _missingScroll;
        private RectTransform _divider;
        private RectTransform _quantityRow;
        private RectTransform _workTrack;
        private RectTransform _workFill;
        private Button _make;
        private Button _continuous;
        private Button _stop;
        private Button _collect;
        private Button _less;
        private Button _more;
        private Button _most;
        private Text _collectLabel;
        /// <summary>
        /// Unscaled height worked out by LayOut. Place derives the scale from it.
        /// </summary>
        private float _height;
        /// <summary>Where the window the player has open sits, and whether any window is open. When there
        /// is none, the sheet sits in its corner.</summary>
        private Rect _besideScreen;
        private bool _hasBeside;
        /// <summary>The x the sheet may not cross: the right edge of the deck, when the deck is open and
        /// on the same side of the screen as the sheet. Zero when there is no deck to clear.</summary>
        private float _keepClearLeft;
        private const float Pad = 14f;
        /// <summary>
        /// 344 - 2 × 14 = 316, the width of every full-width part.
        /// </summary>
        private const float Inner = Width - 2f * Pad;
        private const float TitleHeight = 40f;
        private const float Control = 36f;
        /// <summary>One line of a recipe.</summary>
        private const float RowHeight = 34f;
        /// <summary>
        /// 36: one row plus a 2-unit gap. Rows sit at multiples of this.
        /// </summary>
        private const float RowPitch = RowHeight + 2f;
        private const float LineHeight = 22f;
        /// <summary>The tallest each list may grow. A longer list scrolls.</summary>
        private const float ReadyMaximum = 144f;
        private const float MissingMaximum = 186f;
        private const float HeaderHeight = 22f;
        private const float ScreenMargin = 16f;
        private const float BesideGap = 12f;
        /// <summary>
        /// Caps both Possible and Entry.Times. A recipe whose ingredients all need zero reports 99.
        /// </summary>
        public const int MaximumQuantity = 99;

        /// <summary>
        /// Bench mode: the snapshot's cells count as on hand, and the caller supplies the remaining
        /// count.
        /// </summary>
        public void BindBench(ContentKey station, string stationName,
            IReadOnlyList<IxdeZaCraftingRecipeView> recipes, IxdeZaBenchTableUiSnapshot table,
            int remaining, string notice, Func<ContentKey, float> seconds,
            Func<ContentKey, Texture2D> iconResolver, bool vietnamese)
        {
            _holding = false; _table = table; _state = default(IxdeZaHoldingStationUiSnapshot);
            Bind(station, stationName, recipes, remaining, notice, seconds, iconResolver, vietnamese);
        }

        public void BindHolding(ContentKey station, string stationName,
            IReadOnlyList<IxdeZaCraftingRecipeView> recipes, IxdeZaHoldingStationUiSnapshot state,
            string notice, Func<ContentKey, float> seconds, Func<ContentKey, Texture2D> iconResolver, bool vietnamese)
        {
            // Holding mode: the bag counts as on hand. There is no table, and remaining is
            // BatchesLeft - 1, floored at zero.
            _holding = true; _table = null; _state = state;
            Bind(station, stationName, recipes, Mathf.Max(0, state.BatchesLeft - 1), notice, seconds, iconResolver, vietnamese);
        }

        private void Bind(ContentKey station, string stationName, IReadOnlyList<IxdeZaCraftingRecipeView> recipes,
            int remaining, string notice, Func<ContentKey, float> seconds, Func<ContentKey, Texture2D> iconResolver,
            bool vietnamese)
        {
            // Both checks run before any state changes, so a failed call leaves the panel as it
            // was.
            if (recipes == null) throw new ArgumentNullException("recipes");
            if (!(transform is RectTransform)) throw new InvalidOperationException("The station panel requires a RectTransform.");
            // A station change drops the choice and quantity. Rebinding the same station keeps
            // them, so periodic refreshes do not undo the player's pick.
            if (station != _station)
            {
                _station = station; _selected = default(ContentKey); _chosenByPlayer = false; _quantity = 1;
                _recipeListStamp = -1;
            }
            // Build bakes Label text into its buttons, so a language switch needs a fresh tree.
            // The first Bind builds because _surface is still null.
            bool language = _surface == null || _vietnamese != vietnamese;
            _vietnamese = vietnamese;
            _stationName = stationName ?? string.Empty;
            _remaining = Mathf.Max(0, remaining); _notice = notice ?? string.Empty;
            _seconds = seconds; _resolveIcon = iconResolver;
            _recipes.Clear();
            // Null entries are skipped, so later code never checks recipes for null.
            for (int i = 0; i < recipes.Count; i++) if (recipes[i] != null) _recipes.Add(recipes[i]);
            if (language) Build();
            Refresh();
        }

        /// <summary>Where the nearest open window sits. The sheet sits beside it.</summary>
        public void PlaceBeside(Rect screen, bool known, float keepClearLeft)
        {
            // Stores the target and repositions at once. Place does nothing until Build has run.
            _besideScreen = screen; _hasBeside = known; _keepClearLeft = keepClearLeft;
            Place();
        }

        private string Label(string vietnamese, string english) { return _vietnamese ? vietnamese : english; }

        /// <summary>
        /// Items not on any cell count as zero.
        /// </summary>
        private int OnTable(ContentKey item) { int count; return _onTable.TryGetValue(item, out count) ? count : 0; }

        /// <summary>How many times over the bench's cells and the bag together cover this recipe.</summary>
        private int Possible(IxdeZaCraftingRecipeView recipe)
        {
            int times = MaximumQuantity;
            for (int i = 0; i < recipe.Ingredients.Count; i++)
            {
                IxdeZaCraftingIngredientView ingredient = recipe.Ingredients[i];
                if (ingredient.Need > 0) times = Mathf.Min(times, (OnTable(ingredient.ItemKey) + ingredient.Have) / ingredient.Need);
            }
            return times;
        }

        /// <summary>The whole sheet is these two lists. A recipe belongs to <b>ready</b> when
        /// what is on hand covers it. It belongs to <b>missing</b> when it falls short, provided
        /// the bench already holds part of it or the work is the bag's. Both lists are sorted
        /// by how many ingredients are in use, then by name.</summary>
        private void Sort()
        {
            // Sums each item across the nine cells, so an item lying in two cells with 3 each
            // counts as 6. Cells without a valid item are skipped.
            _onTable.Clear();
            if (_table != null)
            {
                for (int i = 0; i < 9; i++)
                {
                    ContentKey item = _table.ItemAt(i);
                    if (item.IsValid) { int have; _onTable.TryGetValue(item, out have); _onTable[item] = have + _table.QuantityAt(i); }
                }
            }
            _ready.Clear(); _missing.Clear();
            // When holding, or when the bench is empty, the bag's Have stands in for what is on
            // the table. TableEmpty here reads the tally just rebuilt.
            bool hand = _holding || TableEmpty;
            for (int i = 0; i < _recipes.Count; i++)
            {
                IxdeZaCraftingRecipeView recipe = _recipes[i];
                // Times starts at the cap and each ingredient can only lower it.
                Entry entry = new Entry { Recipe = recipe, Times = MaximumQuantity };
                bool anyOnTable = false;
                for (int l = 0; l < recipe.Ingredients.Count; l++)
                {
                    IxdeZaCraftingIngredientView ingredient = recipe.Ingredients[l];
                    int onTable = hand ? ingredient.Have : OnTable(ingredient.ItemKey);
                    // Used counts the ingredients present at all, whether or not there is enough
                    // of them. Both sorts rank by it first.
                    if (onTable > 0) { anyOnTable = true; entry.Used++; }
                    if (onTable < ingredient.Need)
                    {
                        entry.Short += ingredient.Need - onTable;
                        // Marks a bench recipe where the bag could make up some shortfall. It is
                        // never set in hand mode.
                        if (!hand && ingredient.Have > 0) entry.BagHelps = true;
                    }
                    // Counts only what is on hand, unlike Possible, which adds the bag. Example:
                    // need 3 with 7 on the table gives 2.
                    if (ingredient.Need > 0) entry.Times = Mathf.Min(entry.Times, onTable / ingredient.Need);
                }
                // A recipe that is short and has nothing on hand is left out of both lists at the
                // bench. While holding it still goes to missing.
                if (entry.Short == 0) _ready.Add(entry);
                else if (anyOnTable || _holding) _missing.Add(entry);
            }
            // With an empty bench and at least one recipe the bag can cover, the sheet lists only
            // what the bag can make.
            if (!_holding && TableEmpty && _ready.Count > 0) _missing.Clear();
            // List.Sort is unstable, so ByName supplies a full tie-break and the order does not
            // shift between refreshes.
            _ready.Sort(delegate(Entry left, Entry right)
            {
                return left.Used != right.Used
                    ? right.Used.CompareTo(left.Used)
                    : ByName(left, right);
            });
            // Most ingredients in use first, then recipes the bag can help with, then the smallest
            // total shortfall, then by name.
            _missing.Sort(delegate(Entry left, Entry right)
            {
                if (left.Used != right.Used) return right.Used.CompareTo(left.Used);
                if (left.BagHelps != right.BagHelps) return left.BagHelps ? -1 : 1;
                return left.Short != right.Short ? left.Short.CompareTo(right.Short) : ByName(left, right);
            });
        }

        private static int ByName(Entry left, Entry right)
        {
            // Names compare case-insensitively in the current culture. Equal names fall back to an
            // ordinal comparison of recipe keys, so no two distinct recipes tie.
            int byName = string.Compare(left.Recipe.ProductName, right.Recipe.ProductName, StringComparison.CurrentCultureIgnoreCase);
            return byName != 0 ? byName : string.CompareOrdinal(left.Recipe.RecipeKey.Value, right.Recipe.RecipeKey.Value);
        }

        /// <summary>While the table is working, its matched recipe is the choice. A recipe the
        /// player chose stays while it is still listed. Otherwise the first ready recipe is
        /// chosen, or else the first missing one.</summary>
        private void ChooseForThePlayer()
        {
            // The matched recipe is marked as the player's own, so it stays chosen after the work
            // ends as long as it is still listed.
            if (!_holding && _table != null && _table.Working)
            {
                // The table's own work decides what is chosen.
                ContentKey matched = _table.MatchedRecipe;
                if (matched.IsValid) { _selected = _table.MatchedRecipe; _chosenByPlayer = true; return; }
            }
            // A player's choice survives only if the recipe is in one of the lists. An automatic
            // choice is redone on every refresh.
            bool kept = Find(_ready, _selected) != null || Find(_missing, _selected) != null;
            if (_chosenByPlayer && kept) return;
            ContentKey next = _ready.Count > 0 ? _ready[0].Recipe.RecipeKey
                : _missing.Count > 0 ? _missing[0].Recipe.RecipeKey : default(ContentKey);
            // The quantity resets only when the choice actually moves to another recipe.
            if (next != _selected) _quantity = 1;
            _selected = next;
            _chosenByPlayer = false;
        }

        private static Entry Find(List<Entry> list, ContentKey recipe)
        {
            for (int i = 0; i < list.Count; i++) if (list[i].Recipe.RecipeKey == recipe) return list[i];
            return null;
        }

        public void Choose(ContentKey recipe)
        {
            // Ignored while working, and for keys that are in neither list.
            if (Working) return;
            Entry ready = Find(_ready, recipe);
            if (ready == null && Find(_missing, recipe) == null) return;
            if (_selected != recipe) _quantity = 1;
            _selected = recipe; _chosenByPlayer = true;
            // Worked out before Refresh. The event fires after Refresh, so handlers see the new
            // selection already drawn.
            bool arrange = !_holding && ready != null && TableEmpty;
            Refresh();
            if (arrange) { ArrangeRequested?.Invoke(recipe); }
        }

        /// <summary>
        /// True when no cell held a valid item at the last Sort. It is also true while holding,
        /// because there is no table to tally.
        /// </summary>
        private bool TableEmpty { get { return _onTable.Count == 0; } }

        /// <summary>
        /// Clamps to [1, max(1, Possible)]. Example: with Possible 4, asking for 7 gives 4; with
        /// Possible 0, or no selection, it gives 1. Only the detail area redraws, not the lists.
        /// </summary>
        public void SetQuantity(int quantity) { IxdeZaCraftingRecipeView recipe = FindSelected(); _quantity = Mathf.Clamp(quantity, 1, recipe == null ? 1 : Mathf.Max(1, Possible(recipe))); if (_surface != null) RefreshChosen(); }
        public void SetQuantityToMost() { SetQuantity(MaximumQuantity); }

        /// <summary>
        /// Example: with quantity 5 and Possible 3, a single request asks for 3. Keep making asks
        /// for Possible while holding and for 1 at the bench; the bool passed along tells the
        /// handler to keep going.
        /// </summary>
        public void Make(bool continuous)
        {
            IxdeZaCraftingRecipeView recipe = FindSelected();
            if (recipe == null || Working || !recipe.StationMet) return;
            int possible = Possible(recipe); if (possible < 1) return;
            int amount = !continuous ? Mathf.Min(_quantity, possible) : _holding ? possible : 1;
            CraftRequested?.Invoke(recipe.RecipeKey, amount, continuous);
        }
        /// <summary>
        /// Only raises the event; the handler does the stopping.
        /// </summary>
        public void Stop() { if (Working) StopRequested?.Invoke(); }

        private bool Working { get { return _holding ? _state.Working : _table != null && _table.Working; } }
        public ContentKey SelectedRecipe { get { return _selected; } }
        public int Quantity { get { return _quantity; } }
        public bool Holding { get { return _holding; } }
        /// <summary>
        /// These report the widgets as the last RefreshChosen and LayOut left them.
        /// </summary>
        public bool CanMake { get { return _make != null && _make.gameObject.activeSelf && _make.interactable; } }
        public bool ShowsStop { get { return _stop != null && _stop.gameObject.activeSelf; } }
        public string ReadyHeading { get { return _readyHeader != null ? _readyHeader.text : string.Empty; } }
        public string OutputText { get { return _output != null ? _output.text : string.Empty; } }
        public float Height { get { return _height; } }

        /// <summary>Pressing a missing line asks to pull from the bag as much of that ingredient
        /// as is short, as far as the bag holds it. An ingredient the bag lacks stays a line
        /// that says so.</summary>
        public void PressMissingLine(int index)
        {
            // Example: short 4 with 1 in the bag pulls 1. With none in the bag nothing is raised.
            // Out-of-range indexes are ignored, as are presses while holding or working.
            if (Working || _holding || index < 0 || index >= _lines.Count) return;
            MissingLine line = _lines[index];
            int take = Mathf.Min(line.Short, line.InBag);
            if (take > 0) PullRequested?.Invoke(line.Item, take);
        }

        /// <summary>
        /// Returns null when the chosen key is not among the bound recipes, which hides the detail
        /// controls.
        /// </summary>
        private IxdeZaCraftingRecipeView FindSelected()
        { for (int i = 0; i < _recipes.Count; i++) if (_recipes[i].RecipeKey == _selected) return _recipes[i]; return null; }

        private void Build()
        {
            // The old surface is deactivated first because Destroy in play mode only takes effect
            // at the end of the frame. The pools are cleared because their widgets were its
            // children.
            if (_surface != null) { _surface.gameObject.SetActive(false); if (Application.isPlaying) Destroy(_surface.gameObject); else DestroyImmediate(_surface.gameObject); _readyRows.Clear(); _missingRows.Clear(); _missingLines.Clear(); }
            _surface = IxdeZaStationUi.Object("StationSidePanel", transform, typeof(Image)).GetComponent<RectTransform>();
            // The anchors sit at the parent's centre and the pivot at the top-left, which is what
            // Place's anchoredPosition arithmetic assumes.
            _surface.anchorMin = _surface.anchorMax = new Vector2(0.5f, 0.5f); _surface.pivot = new Vector2(0f, 1f); _surface.sizeDelta = new Vector2(Width, 240f);
            _frame = IxdeZaUiSystemWindow.Apply(_surface, string.Empty, TitleHeight, true); _frame.TitleLabel.gameObject.name = "StationTitle";
            // Keeps the title clear of the close button at x 308.
            _frame.TitleLabel.rectTransform.offsetMax = new Vector2(-124f, 0f);
            IxdeZaStationUi.Button(_surface, "StationClose", "×", 18, 308f, 6f, 28f, 28f, delegate { CloseRequested?.Invoke(); });
            IxdeZaUiMovableWindow.Attach(_surface, "station", _vietnamese, TitleHeight);
            // Parts are created at y 0; LayOut moves each one to its place on every refresh.
            _readyHeader = Text(_surface, "ReadyHeader", 14, HeaderHeight); _readyHeader.color = IxdeZaUiTheme.Success; _readyHeader.fontStyle = FontStyle.Bold;
            _readyScroll = IxdeZaStationUi.Scroll(_surface, "ReadyScroll", Inner);
            _readyEmpty = Text(_surface, "ReadyEmpty", 14, 38f); _readyEmpty.color = IxdeZaUiTheme.TextSecondary;
            _missingHeader = Text(_surface, "MissingHeader", 14, HeaderHeight); _missingHeader.color = IxdeZaUiTheme.Warning; _missingHeader.fontStyle = FontStyle.Bold;
            _missingScroll = IxdeZaStationUi.Scroll(_surface, "MissingScroll", Inner);
            _divider = IxdeZaStationUi.Object("StationDivider", _surface, typeof(Image)).GetComponent<RectTransform>();
            IxdeZaStationUi.Rect(_divider, Pad, 0f, Inner, 2f);
            ((Graphic)_divider.GetComponent<Image>()).color = IxdeZaUiTheme.SystemDivider; ((Graphic)_divider.GetComponent<Image>()).raycastTarget = false;
            _name = Text(_surface, "StationRecipeName", 18, 26f); _name.color = IxdeZaUiTheme.Gold; _name.fontStyle = FontStyle.Bold;
            _name.resizeTextForBestFit = true; _name.resizeTextMinSize = 12; _name.resizeTextMaxSize = 18;
            _output = Text(_surface, "StationOutput", 14, LineHeight);
            _blocker = Text(_surface, "StationBlocker", 14, 38f); _blocker.color = IxdeZaUiTheme.Warning;
            _held = Text(_surface, "StationHeld", 14, 56f); _held.alignment = TextAnchor.UpperLeft; _held.color = IxdeZaUiTheme.TextSecondary;

            _quantityRow = IxdeZaStationUi.Object("StationQuantity", _surface).GetComponent<RectTransform>();
            IxdeZaStationUi.Rect(_quantityRow, Pad, 0f, Inner, Control);
            _less = IxdeZaStationUi.Button(_quantityRow, "QuantityLess", "−", 18, 0f, 0f, Control, Control, delegate { SetQuantity(_quantity - 1); });
            _quantityText = IxdeZaStationUi.Text(_quantityRow, "QuantityValue", 18, TitleHeight, 0f, 48f, Control); _quantityText.alignment = TextAnchor.MiddleCenter; _quantityText.font = IxdeZaUiTheme.LoadNumberFont();
            _more = IxdeZaStationUi.Button(_quantityRow, "QuantityMore", "+", 18, 92f, 0f, Control, Control, delegate { SetQuantity(_quantity + 1); });
            _most = IxdeZaStationUi.Button(_quantityRow, "QuantityMost", Label("Tối đa", "Most"), 14, 236f, 0f, 80f, Control, SetQuantityToMost);
            // (316 - 8) / 2 = 154, so Craft and Keep making share one row with an 8-unit gap.
            float half = (Inner - 8f) * 0.5f;
            _make = IxdeZaStationUi.Button(_surface, "StationMake", string.Empty, 14, Pad, 0f, half, Control, delegate { Make(false); });
            ((Graphic)_make.GetComponent<Image>()).color = IxdeZaUiTheme.AccentMintDark; _make.GetComponentInChildren<Text>().fontStyle = FontStyle.Bold;
            _continuous = IxdeZaStationUi.Button(_surface, "StationContinuous", Label("Làm liên tục", "Keep making"), 14, Pad + half + 8f, 0f, half, Control, delegate { Make(true); });

            _workTrack = IxdeZaStationUi.Object("StationWork", _surface, typeof(Image)).GetComponent<RectTransform>();
            IxdeZaStationUi.Rect(_workTrack, Pad, 0f, Inner, Control - 10f);
            ((Graphic)_workTrack.GetComponent<Image>()).color = IxdeZaUiTheme.HudTrack; ((Graphic)_workTrack.GetComponent<Image>()).raycastTarget = false;
            Image fill = IxdeZaStationUi.Object("StationWorkFill", _workTrack, typeof(Image)).GetComponent<Image>();
            ((Graphic)fill).color = IxdeZaUiTheme.AccentMintDark; ((Graphic)fill).raycastTarget = false; _workFill = fill.rectTransform;
            _workLabel = IxdeZaStationUi.Text(_workTrack, "StationWorkLabel", 14, 4f, 0f, Inner - 8f, Control - 10f); _workLabel.alignment = TextAnchor.MiddleCenter;
            // Centred: (344 - 120) / 2 = 112.
            _stop = IxdeZaStationUi.Button(_surface, "StationStop", Label("Dừng", "Stop"), 14, (Width - 120f) / 2f, 0f, 120f, Control, Stop);
            _collect = IxdeZaStationUi.Button(_surface, "StationCollect", string.Empty, 14, Pad, 0f, Inner, Control, delegate { CollectRequested?.Invoke(); });
            _collectLabel = _collect.GetComponentInChildren<Text>();
            _noticeText = Text(_surface, "StationNotice", 12, RowHeight); _noticeText.color = IxdeZaUiTheme.TextSecondary;
        }

        /// <summary>
        /// Every text made here spans the inner width at the left padding.
        /// </summary>
        private static Text Text(Transform parent, string name, int size, float height)
        { return IxdeZaStationUi.Text(parent, name, size, Pad, 0f, Inner, height); }

        private void Refresh()
        {
            // Before the first Build there are no widgets to fill.
            if (_surface == null) return;
            // Sort must come first: the choice, both lists and the detail area all read _ready,
            // _missing and _onTable.
            Sort(); ChooseForThePlayer();
            _frame.SetTitle(_stationName);
            RefreshReady(); RefreshMissing();
            RefreshChosen();

            // Hashes the ready keys in order, then a separator step, then the missing keys.
            // Overflow wraps under C#'s default unchecked arithmetic. The scroll views reset only
            // when membership or order changes, so routine refreshes keep the player's scroll.
            int stamp = 17;
            for (int i = 0; i < _ready.Count; i++) stamp = stamp * 31 + _ready[i].Recipe.RecipeKey.GetHashCode();
            stamp = stamp * 37;
            for (int i = 0; i < _missing.Count; i++) stamp = stamp * 31 + _missing[i].Recipe.RecipeKey.GetHashCode();
            if (stamp == _recipeListStamp) return;
            _recipeListStamp = stamp;
            _readyScroll.content.anchoredPosition = Vector2.zero; _missingScroll.content.anchoredPosition = Vector2.zero;
        }

        /// <summary>Rows are reused in place: the row count changes as the bench and the bag
        /// change under the sheet.</summary>
        private void RefreshReady()
        {
            for (int i = 0; i < _ready.Count; i++)
            {
                // Rows are made only when the list outgrows the pool. captured fixes this slot's
                // index, and the guard covers the list having shrunk since the row was made.
                if (i == _readyRows.Count) { int captured = i; _readyRows.Add(CreateRow(_readyScroll.content, "ReadyRow_" + i, delegate { if (captured < _ready.Count) Choose(_ready[captured].Recipe.RecipeKey); })); }
                Row row = _readyRows[i]; Entry entry = _ready[i];
                row.Rect.gameObject.SetActive(true);
                // Row i sits at -i × 36 from the top of the scroll content.
                row.Rect.anchoredPosition = new Vector2(0f, -i * RowPitch);
                FillRow(row, entry.Recipe);
                // Green when the station requirement is met, the warning colour otherwise.
                row.State.text = "×" + entry.Times;
                ((Graphic)row.State).color = entry.Recipe.StationMet ? IxdeZaUiTheme.Success : IxdeZaUiTheme.Warning;
            }
            for (int i = _ready.Count; i < _readyRows.Count; i++) _readyRows[i].Rect.gameObject.SetActive(false);
            // The content height drives the viewport height, which LayOut caps.
            _readyScroll.content.sizeDelta = new Vector2(0f, _ready.Count * RowPitch);
        }

        /// <summary>The missing rows, each followed by a line per short ingredient: how many are
        /// missing, and whether the bag has any at all. The lines are not buttons while holding
        /// or working, nor when the bag has none.</summary>
        private void RefreshMissing()
        {
            // Rebuilt from scratch each time, while the line widgets are reused.
            _lines.Clear();
            // Uses the same on-hand rule as Sort, so the lines agree with each entry's Short.
            float y = 0f; bool hand = _holding || TableEmpty;
            for (int i = 0; i < _missing.Count; i++)
            {
                if (i == _missingRows.Count) { int captured = i; _missingRows.Add(CreateRow(_missingScroll.content, "MissingRow_" + i, delegate { if (captured < _missing.Count) Choose(_missing[captured].Recipe.RecipeKey); })); }
                Row row = _missingRows[i]; IxdeZaCraftingRecipeView recipe = _missing[i].Recipe;
                row.Rect.gameObject.SetActive(true);
                row.Rect.anchoredPosition = new Vector2(0f, -y);
                FillRow(row, recipe);
                row.State.text = string.Empty;
                y += RowPitch;
                // its missing ingredients take the lines below
                for (int l = 0; l < recipe.Ingredients.Count; l++)
                {
                    IxdeZaCraftingIngredientView ingredient = recipe.Ingredients[l];
                    int onTable = hand ? ingredient.Have : OnTable(ingredient.ItemKey);
                    if (onTable >= ingredient.Need) continue;
                    int index = _lines.Count;
                    // Line widgets are made only on demand. Each keeps its slot index, so it acts
                    // on whatever ingredient currently fills that slot.
                    if (index == _missingLines.Count) _missingLines.Add(CreateLine(index));
                    MissingLineRow line = _missingLines[index];
                    int shortBy = ingredient.Need - onTable;
                    _lines.Add(new MissingLine { Item = ingredient.ItemKey, Short = shortBy, InBag = ingredient.Have });
                    // A line takes clicks only at the bench, when nothing is working and the bag
                    // holds some of the item.
                    bool pressable = !_holding && !Working && ingredient.Have > 0;
                    line.Rect.gameObject.SetActive(true);
                    // Indented 40 units so the line sits under the recipe name, past the icon.
                    line.Rect.anchoredPosition = new Vector2(TitleHeight, -y);
                    line.Button.interactable = pressable;
                    ((Graphic)line.Background).color = pressable ? IxdeZaUiTheme.CardBackground : Color.clear;
                    // For example "lacks 2 <name> (bag has 1)", or "(none in bag)" when the bag
                    // has none.
                    line.Label.text = Label("thiếu ", "lacks ") + shortBy + " " + ingredient.Name
                        + (ingredient.Have > 0 ? Label(" (túi có ", " (bag has ") + ingredient.Have + ")" : Label(" (túi không có)", " (none in bag)"));
                    ((Graphic)line.Label).color = pressable ? IxdeZaUiTheme.Warning : IxdeZaUiTheme.TextSecondary;
                    y += 24f;
                }
            }
            for (int i = _missing.Count; i < _missingRows.Count; i++) _missingRows[i].Rect.gameObject.SetActive(false);
            for (int i = _lines.Count; i < _missingLines.Count; i++) _missingLines[i].Rect.gameObject.SetActive(false);
            // Unused rows and lines are hidden, and the content height comes from the running y.
            _missingScroll.content.sizeDelta = new Vector2(0f, y);
        }

        private void FillRow(Row row, IxdeZaCraftingRecipeView recipe)
        {
            // With no resolver, no valid product key, or no texture, the icon becomes fully
            // transparent.
            Texture2D icon = _resolveIcon != null && recipe.ProductKey.IsValid ? _resolveIcon(recipe.ProductKey) : null;
            row.Icon.texture = icon; ((Graphic)row.Icon).color = icon != null ? Color.white : Color.clear;
            // The per-craft yield is added only when it exceeds one.
            row.Name.text = recipe.ProductName + (recipe.ResultQuantity > 1 ? "  ×" + recipe.ResultQuantity : string.Empty);
            ((Graphic)row.Background).color = recipe.RecipeKey == _selected ? IxdeZaUiTheme.HudSelectedSurface : IxdeZaUiTheme.SurfaceRaised;
            // While working, every recipe row is inert.
            row.Button.interactable = !Working;
        }

        private Row CreateRow(Transform parent, string name, Action action)
        {
            // Each row is a button 308 wide: icon at x 3, name at x 40 and 216 wide, and the count
            // right-aligned at x 256.
            Row row = new Row { Button = IxdeZaStationUi.Button(parent, name, null, 0, 0f, 0f, Inner - 8f, RowHeight, action) };
            row.Rect = (RectTransform)row.Button.transform; row.Background = row.Button.GetComponent<Image>();
            row.Icon = IxdeZaStationUi.Icon(row.Rect, "Icon", 3f, 2f, RowHeight - 4f);
            row.Name = IxdeZaStationUi.Text(row.Rect, "Name", 14, TitleHeight, 0f, 216f, RowHeight);
            row.State = IxdeZaStationUi.Text(row.Rect, "State", 14, 256f, 0f, 46f, RowHeight);
            row.State.alignment = TextAnchor.MiddleRight; row.State.fontStyle = FontStyle.Bold;
            return row;
        }

        private MissingLineRow CreateLine(int index)
        {
            // The slot index is fixed at creation, and PressMissingLine resolves it against _lines
            // at click time.
            MissingLineRow line = new MissingLineRow { Button = IxdeZaStationUi.Button(_missingScroll.content, "MissingLine_" + index, null, 0, TitleHeight, 0f, Inner - 48f, 22f, delegate { PressMissingLine(index); }) };
            line.Rect = (RectTransform)line.Button.transform; line.Background = line.Button.GetComponent<Image>();
            line.Label = IxdeZaStationUi.Text(line.Rect, "Label", 13, 4f, 0f, Inner - 54f, 22f);
            line.Label.resizeTextForBestFit = true; line.Label.resizeTextMinSize = 10; line.Label.resizeTextMaxSize = 13;
            return line;
        }

        private void RefreshChosen()
        {
            IxdeZaCraftingRecipeView recipe = FindSelected();
            bool running = Working; bool has = recipe != null;
            int possible = has ? Possible(recipe) : 0;
            // While work runs, the quantity is left alone.
            if (!running) _quantity = Mathf.Clamp(_quantity, 1, Mathf.Max(1, possible));
            bool canStart = has && !running && recipe.StationMet && possible >= 1;
            // With an empty bench the list shows what the bag can make; otherwise it shows what is
            // on hand.
            _readyHeader.text = _holding || !TableEmpty ? Label("Làm được ngay", "Ready now") : Label("Làm được từ túi", "The bag can make");
            _readyEmpty.text = _holding ? Label("Túi chưa đủ nguyên liệu cho món nào.", "The bag covers nothing yet.")
                : TableEmpty ? Label("Kéo đồ từ túi thả lên mặt bàn.", "Drag things from the bag onto the table.")
                : Label("Đồ trên bàn chưa đủ cho món nào.", "What lies here is not yet enough for anything.");
            _missingHeader.text = Label("Còn thiếu", "Still missing");
            // Shows the recipe name unless the held machine is running. While running with no
            // recipe chosen it shows the working label.
            _name.text = has && (!running || !_holding) ? recipe.ProductName : running ? Label("Đang làm", "Working") : string.Empty;
            float craft = has && _seconds != null ? _seconds(recipe.RecipeKey) : 0f;
            // Example: quantity 3, yield 2 and 4 seconds per craft show "In all 6  ·  12 s". The
            // time part is dropped when the time is zero or unknown.
            _output.text = !has ? string.Empty : Label("Tổng ", "In all ") + (_quantity * recipe.ResultQuantity) + Label(" cái", "") + (craft > 0f ? "  ·  " + Mathf.RoundToInt(_quantity * craft) + Label(" giây", " s") : string.Empty);
            _blocker.text = has && !recipe.StationMet ? recipe.Blocker : string.Empty;
            _quantityText.text = _quantity.ToString();
            // Plus stops at Possible, and Most is only offered when more than one can be made.
            _less.interactable = _quantity > 1; _more.interactable = _quantity < possible; _most.interactable = possible > 1; _make.interactable = canStart; _continuous.interactable = canStart;
            Text rq = _make.GetComponentInChildren<Text>(true); rq.text = _holding ? Label("Bỏ vào", "Put in") : Label("Chế tạo", "Craft");
            ((Graphic)rq).color = canStart ? IxdeZaUiTheme.TextBright : IxdeZaUiTheme.TextDisabled;
            ((Graphic)_continuous.GetComponentInChildren<Text>(true)).color = canStart ? IxdeZaUiTheme.TextPrimary : IxdeZaUiTheme.TextDisabled;
            // Progress is used as the fill's right anchor, so 0.25 fills a quarter of the track
            // and reads "25%".
            float progress = _holding ? _state.Progress : _table != null ? _table.Progress : 0f;
            _workFill.anchorMin = Vector2.zero; _workFill.anchorMax = new Vector2(progress, 1f); _workFill.offsetMin = _workFill.offsetMax = Vector2.zero;
            // The suffix is batches and seconds left while holding, then continuous mode at the
            // bench, then the remaining count; otherwise it is empty.
            string plural = _holding ? Label("còn " + _state.BatchesLeft + " mẻ · " + _state.SecondsLeft + " giây", _state.BatchesLeft + " to go · " + _state.SecondsLeft + " s")
                : _table != null && _table.Continuous ? Label("làm liên tục", "keeps going")
                : _remaining > 0 ? Label("còn " + _remaining + " món nữa", _remaining + " more") : string.Empty;
            _workLabel.text = Mathf.RoundToInt(progress * 100f) + "%" + (plural.Length > 0 ? "  ·  " + plural : string.Empty);
            _held.text = _holding ? (string.IsNullOrEmpty(_state.Held) ? Label("Bên trong chưa có gì.", "It holds nothing.") : Label("Bên trong: ", "It holds: ") + _state.Held) : string.Empty;
            _collectLabel.text = Label("Lấy đồ ra", "Take out") + " (" + _state.Collectable + ")";
            _noticeText.text = _notice;
            LayOut();
        }

        /// <summary>
        /// Each shown part is placed at the running y and pushes it down by its height plus its
        /// gap. Hidden parts take no room. y starts 46 below the top, under the title band.
        /// </summary>
        private void LayOut()
        {
            float h = 46f; // title band
            bool working = Working; bool setting = !working;
            h = Show(_readyHeader, HeaderHeight, setting, 2f, h);
            h = Show(_readyEmpty, 38f, setting && _ready.Count == 0, 4f, h);
            // 144 is four 36-unit rows. Longer lists scroll.
            h = Show(_readyScroll, Mathf.Min(_readyScroll.content.sizeDelta.y, ReadyMaximum), setting && _ready.Count > 0, 6f, h);
            h = Show(_missingHeader, HeaderHeight, setting && _missing.Count > 0, 2f, h);
            h = Show(_missingScroll, Mathf.Min(_missingScroll.content.sizeDelta.y, MissingMaximum), setting && _missing.Count > 0, 6f, h);
            bool selected = FindSelected() != null;
            h = Show(_divider, 2f, setting && selected, 4f, h);
            h = Show(_name, 26f, selected || working, 0f, h);
            h = Show(_output, LineHeight, selected && !working, 4f, h);
            h = Show(_blocker, 38f, !working && _blocker.text.Length > 0, 4f, h);
            // The held text grows with its content, between 22 and 92 units. At the bench it is
            // hidden.
            if (_holding) { float held = Mathf.Clamp(Mathf.Ceil(_held.preferredHeight) + 2f, 22f, 92f); h = Show(_held, held, true, 4f, h); }
            else h = Show(_held, 0f, false, 4f, h);
            h = Show(_workTrack, Control - 10f, working, 6f, h);
            h = Show(_stop, Control, working, 4f, h);
            h = Show(_quantityRow, Control, selected && !working, 6f, h);
            bool continuous = selected && !working;
            // Keep making shares Craft's row. Its y is set before Show advances past Craft, so
            // both sit at the same height.
            _continuous.gameObject.SetActive(continuous); if (continuous) _continuous.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(_continuous.transform.GetComponent<RectTransform>().anchoredPosition.x, -h);
            h = Show(_make, Control, continuous, 4f, h);
            h = Show(_collect, Control, _holding && _state.Collectable > 0, 4f, h);
            h = Show(_noticeText, Mathf.Clamp(Mathf.Ceil(_noticeText.preferredHeight) + 2f, RowHeight, 92f), _notice.Length > 0, 0f, h);
            // The bottom padding is the last gap added, adjusted to Pad.
            _height = h + Pad - 4f;
            // Place runs after every resize so a taller panel still fits on screen.
            _surface.sizeDelta = new Vector2(Width, _height); Place();
        }

        /// <summary>
        /// Only the y position and height change; x and width stay as Build set them.
        /// </summary>
        private static float Show(Component part, float height, bool shown, float gap, float y)
        {
            part.gameObject.SetActive(shown);
            if (!shown) return y;
            RectTransform rect = (RectTransform)part.transform;
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -y);
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
            return y + height + gap;
        }

        private void Place()
        {
            if (_surface == null) return;
            RectTransform parent = (RectTransform)transform; Rect available = parent.rect;
            // Skips a degenerate parent rect, for instance before the canvas has laid out.
            if (available.width < 1f || available.height < 1f) return;
            // Shrinks only, never enlarges. Example: a parent 700 tall and a panel 800 tall give
            // (700 - 32) / 800 = 0.835.
            float scale = Mathf.Min(1f, (available.height - 2f * ScreenMargin) / Mathf.Max(1f, _height));
            float width = Width * scale, height = _height * scale;
            // The right corner when nothing is open; beside the open window otherwise.
            float left = available.xMax - ScreenMargin - width, x = left;
            float centerY = available.center.y;
            if (_hasBeside)
            {
                Canvas canvas = GetComponentInParent<Canvas>();
                // A screen-space overlay canvas needs a null camera for the conversion below.
                Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
                Vector2 outer, inner;
                // The window rect's min and max screen corners become its lower-left and
                // upper-right points in the parent's local space. If either conversion fails, the
                // panel stays in its corner.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, _besideScreen.min, camera, out outer)
                    && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, _besideScreen.max, camera, out inner))
                {
                    // Right of the window first, then left of it. When neither side can hold
                    // the sheet, it stays in its corner.
                    float floor = available.xMin + Mathf.Max(ScreenMargin, _keepClearLeft + BesideGap);
                    // The right of the window is used when the panel fits before the corner
                    // position, pushed right to the limit if needed. Otherwise the left of the
                    // window is used if it stays at or past the limit.
                    if (inner.x + BesideGap <= left) x = Mathf.Max(inner.x + BesideGap, floor);
                    else if (outer.x - BesideGap - width >= floor) x = outer.x - BesideGap - width;
                    // The panel is centred vertically on the open window.
                    centerY = (outer.y + inner.y) * 0.5f;
                }
            }
            // Its own middle at that middle, but never off the screen.
            float top = Mathf.Min(available.yMax - ScreenMargin, Mathf.Max(centerY + height * 0.5f, available.yMin + ScreenMargin + height));
            _surface.localScale = new Vector3(scale, scale, 1f);
            // Anchors sit at the parent's centre, so positions are offsets from it. The top-left
            // pivot makes (x, top) the panel's corner.
            _surface.anchoredPosition = new Vector2(x - available.center.x, top - available.center.y);
        }

        /// <summary>
        /// One recipe's standing from a single Sort: times it can be made from what is on hand,
        /// total units short, ingredients present, and whether the bag could help.
        /// </summary>
        private sealed class Entry
        {
            public IxdeZaCraftingRecipeView Recipe;
            public int Times;
            public int Short;
            public int Used;
            public bool BagHelps;
        }

        /// <summary>
        /// Widgets of one pooled recipe row, reused across refreshes.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Rect;
            public Image Background;
            public Button Button;
            public RawImage Icon;
            public Text Name;
            public Text State;
        }

        /// <summary>
        /// Widgets of one pooled missing-ingredient line.
        /// </summary>
        private sealed class MissingLineRow
        {
            public RectTransform Rect;
            public Image Background;
            public Button Button;
            public Text Label;
        }

        /// <summary>
        /// What a missing line's press pulls: the item, how many are short, and how many the bag
        /// holds.
        /// </summary>
        private struct MissingLine
        {
            public ContentKey Item;
            public int Short;
            public int InBag;
        }
    }
}
