/*
 * Builds and runs an ability formula editor entirely in code. It creates a piece catalog, a 9×9
 * board, an inspector and a summary under one generated root, and sends clicks, Enter and keyboard
 * shortcuts to an AbilityFormulaEditorModel. Edits return a replacement model. CommitModel swaps
 * that model in, tears down and rebuilds every generated object, re-runs layout, and then raises
 * ModelChanged. Bind must run first, because it indexes the palette by piece handle, and building
 * a placed tile needs that index. Layout is recomputed from the root rect size on every rebuild
 * and whenever Unity reports a dimension change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace IxdeZa.UI.FormulaEditor
{
    public sealed class AbilityFormulaEditorView : MonoBehaviour
    {
        /// <summary>
        /// The board is GridSideLength × GridSideLength (81 cells). Coordinates are bytes 0–8, and
        /// cells are indexed row-major as y * 9 + x in _cells, RefreshCellColor and ApplyLayout.
        /// </summary>
        private const int GridSideLength = 9;
        private const float Padding = 16f;
        private const float RegionGap = 16f;
        private const float CellGap = 2f;
        private const float PortMarkerSize = 28f;
        /// <summary>
        /// CatalogRowHeight is the minimum height of a catalog row. LayoutCatalogEntries makes a
        /// row taller when its measured name, info and locked reason text need more room.
        /// </summary>
        private const float CatalogRowHeight = 96f;
        private const float SummaryPadding = 12f;
        private const float SummaryTitleHeight = 32f;
        private const float SummaryBudgetHeight = 40f;
        /// <summary>
        /// DiagnosticRowHeight is the minimum height of a diagnostic row in the summary list.
        /// BuildInspector also uses it as the top offset of the inspector hint text.
        /// </summary>
        private const float DiagnosticRowHeight = 38f;
        private const float DiagnosticGap = 2f;
        /// <summary>
        /// Every cell that is neither selected nor under the visible keyboard cursor gets this
        /// colour, including occupied cells, whose piece tile is drawn over it.
        /// </summary>
        private static readonly Color EmptyCellColor = new Color32(12, 34, 62, 255);

        private static readonly Color RegionGlass = new Color32(18, 48, 86, 235);

        private static readonly Color RegionRim = new Color32(42, 90, 134, 255);

        private static readonly Color BoardColor = new Color32(6, 18, 36, 250);

        private static readonly Color CardBack = new Color32(14, 40, 72, 240);

        /// <summary>
        /// CellColor checks the model selection before the keyboard cursor, so a selected cell
        /// shows this colour even when the cursor is on it.
        /// </summary>
        private static readonly Color SelectedCellColor = new Color32(244, 207, 106, 255);
        /// <summary>
        /// Filled by BuildGrid with y in the outer loop and x in the inner loop, so entry y * 9 + x
        /// is the cell at (x, y). The list is cleared and refilled on every rebuild.
        /// </summary>
        private readonly List<RectTransform> _cells = new List<RectTransform>(81);
        /// <summary>
        /// Holds one rect per preview diagnostic, in diagnostic order. It stays empty when there is
        /// no preview or no diagnostics, and ApplyLayout and LayoutSummary use that to decide
        /// whether to size and stack a diagnostic list.
        /// </summary>
        private readonly List<RectTransform> _diagnostics = new List<RectTransform>();
        /// <summary>
        /// Maps each palette entry's piece handle to its projection. Bind fills it with Add, which
        /// throws if two palette entries share a handle. BuildPlacedPiece throws for a placed piece
        /// that is missing here.
        /// </summary>
        private readonly Dictionary<ContentHandle, AbilityFormulaPieceProjection> _pieces = new Dictionary<ContentHandle, AbilityFormulaPieceProjection>();
        /// <summary>
        /// Created on first access of Cells. It wraps the same _cells list, so it reflects later
        /// rebuilds without being recreated.
        /// </summary>
        private ReadOnlyCollection<RectTransform> _cellProjection;
        private static readonly Color KeyboardCursorColor = new Color(0.96f, 0.62f, 0.04f, 1f);
        /// <summary>
        /// Parent of every generated region. ReplaceGeneratedRoot discards the whole subtree and
        /// creates a fresh one on each rebuild.
        /// </summary>
        private RectTransform _generatedRoot;
        private RectTransform _catalog;
        private RectTransform _catalogContent;
        private Text _categoryLabel;
        /// <summary>
        /// Kept in a field, and the search box is seeded from it, so the typed query survives the
        /// full rebuild that follows every model change.
        /// </summary>
        private string _catalogQuery = string.Empty;
        /// <summary>
        /// 0 means all categories. A value n &gt; 0 selects categories[n - 1] from
        /// CollectDistinctCategories, which is in order of first appearance. RefreshCatalogEntries
        /// clamps it to the current category count.
        /// </summary>
        private int _catalogCategory;
        /// <summary>
        /// Chooses between the two built-in languages for text this view writes itself. Text
        /// reached through content keys always goes through the supplied resolvers.
        /// </summary>
        private bool _vietnamese;

        /// <summary>
        /// Maps a category to the colour used for placed tiles, tile outlines, the catalog accent
        /// band, catalog name tints and the inspector accent. Any category not listed gets a
        /// neutral slate colour.
        /// </summary>
        private static Color PieceTileColor(FormulaPieceCategory category)
        {
            switch (category)
            {
                case FormulaPieceCategory.Origin:
                    return new Color32(34, 78, 138, 255);
                case FormulaPieceCategory.Reference:
                    return new Color32(62, 72, 92, 255);
                case FormulaPieceCategory.Literal:
                    return new Color32(86, 58, 132, 255);
                case FormulaPieceCategory.Conversion:
                    return new Color32(128, 92, 30, 255);
                case FormulaPieceCategory.Math:
                    return new Color32(30, 96, 104, 255);
                case FormulaPieceCategory.Test:
                    return new Color32(140, 52, 52, 255);
                case FormulaPieceCategory.Selector:
                    return new Color32(40, 110, 72, 255);
                default:
                    return new Color32(50, 60, 80, 255);
            }
        }
        private RectTransform _grid;
        private RectTransform _inspector;
        /// <summary>
        /// One entry per placed piece's name label. ApplyLayout adjusts their line spacing once the
        /// cell size is known.
        /// </summary>
        private readonly List<Text> _pieceNames = new List<Text>();
        private RectTransform _summary;
        private const float RegionTitleHeight = 30f;
        private RectTransform _summaryTitle;
        private RectTransform _summaryBudget;
        private RectTransform _diagnosticViewport;
        private RectTransform _diagnosticContent;
        private const float PieceTileInset = 4f;
        /// <summary>
        /// Replaced by CommitModel after each accepted edit. The view treats each model instance as
        /// a snapshot and asks it for new instances instead of mutating it.
        /// </summary>
        private AbilityFormulaEditorModel _model;
        private AbilityFormulaPiecePalette _palette;
        /// <summary>
        /// Resolve throws if this returns null, so the resolver must return a string for every key
        /// the palette, ports and diagnostics use.
        /// </summary>
        private Func<ContentKey, string> _labelResolver;
        /// <summary>
        /// Used only for prerequisite names in locked reasons. Bind falls back to the label
        /// resolver when none is given.
        /// </summary>
        private Func<ContentKey, string> _contentNameResolver;
        /// <summary>
        /// May be null. ResourceLabel then shows each cost's resource as "#" followed by the handle
        /// value.
        /// </summary>
        private Func<ContentHandle, string> _resourceLabelResolver;
        /// <summary>
        /// The cell that Enter acts on and that arrow keys move. Bind seeds it from the model
        /// selection, and CommitModel and OnCellClicked keep it in step with selection and clicks.
        /// </summary>
        private FormulaCoordinate _keyboardCoordinate;
        /// <summary>
        /// Meaningful only while _hasPendingPiece is true. A catalog click arms it, and a
        /// successful placement disarms it.
        /// </summary>
        private ContentHandle _pendingPiece;
        private bool _hasPendingPiece;
        /// <summary>
        /// Stays false until an arrow key moves the cursor, so the cursor highlight is hidden after
        /// Bind. Rebuilds do not reset it.
        /// </summary>
        private bool _keyboardCursorVisible;
        /// <summary>
        /// Set by the Select and Deselect triggers on every generated input field.
        /// RebuildGeneratedUi clears it because those fields are destroyed.
        /// </summary>
        private bool _literalInputFocused;
        private bool _dirty;
        /// <summary>
        /// Incremented on every rebuild. The literal field's end-edit listener captures the current
        /// value, so an end-edit that fires after its field has been replaced is ignored by
        /// CommitLiteral.
        /// </summary>
        private int _uiGeneration;
        /// <summary>
        /// At or above this cell side, ApplyLayout gives piece names 0.85 line spacing. Below it
        /// they keep the tighter 0.25.
        /// </summary>
        private const float ReadableCellSize = 64f;

        /// <summary>
        /// A read-only view over the live cell list, in row-major order (index y * 9 + x).
        /// </summary>
        public IReadOnlyList<RectTransform> Cells => _cellProjection ?? (_cellProjection = new ReadOnlyCollection<RectTransform>(_cells));
        public RectTransform Catalog => _catalog;
        public RectTransform Grid => _grid;
        public RectTransform Inspector => _inspector;
        public RectTransform Summary => _summary;
        public AbilityFormulaEditorModel CurrentModel => _model;
        public FormulaCoordinate KeyboardCoordinate => _keyboardCoordinate;
        public bool IsDirty => _dirty;

        /// <summary>
        /// Raised only by CommitModel, after the UI has been rebuilt for the new model. Bind does
        /// not raise it.
        /// </summary>
        public event Action<AbilityFormulaEditorModel> ModelChanged;

        // Live editing doesn't auto-save: the host tracks whether the on-screen
        // graph differs from what's persisted, and toggles this so the summary
        // title reflects whether there's something to save yet.
        public void SetDirtyState(bool dirty)
        {
            if (_dirty == dirty)
            {
                return;
            }
            _dirty = dirty;
            RefreshSummaryTitle();
        }

        /// <summary>
        /// English-text overload. The label resolver also serves as the content name resolver, and
        /// resource labels fall back to "#" plus the handle value.
        /// </summary>
        public void Bind(AbilityFormulaEditorModel model, AbilityFormulaPiecePalette palette, Func<ContentKey, string> labelResolver)
        {
            Bind(model, palette, labelResolver, false, labelResolver, null);
        }

        public void Bind(AbilityFormulaEditorModel model, AbilityFormulaPiecePalette palette, Func<ContentKey, string> labelResolver, bool vietnamese)
        {
            Bind(model, palette, labelResolver, vietnamese, labelResolver, null);
        }

        /// <summary>
        /// Validates the inputs, resets all transient editing state, re-indexes the palette and
        /// rebuilds the whole UI. The RectTransform check matters because ApplyLayout casts
        /// transform to RectTransform. A palette that lacks a piece placed in the model makes the
        /// rebuild throw in BuildPlacedPiece.
        /// </summary>
        public void Bind(AbilityFormulaEditorModel model, AbilityFormulaPiecePalette palette, Func<ContentKey, string> labelResolver, bool vietnamese, Func<ContentKey, string> contentNameResolver, Func<ContentHandle, string> resourceLabelResolver)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (palette == null) throw new ArgumentNullException(nameof(palette));
            if (labelResolver == null) throw new ArgumentNullException(nameof(labelResolver));
            if (!(transform is RectTransform)) throw new InvalidOperationException("AbilityFormulaEditorView requires a RectTransform.");
            _vietnamese = vietnamese;

            _model = model;
            _palette = palette;
            _labelResolver = labelResolver;
            _contentNameResolver = contentNameResolver ?? labelResolver;
            _resourceLabelResolver = resourceLabelResolver;
            // Enter and arrow keys start from the model's current selection, or from the corner
            // cell (0, 0) when nothing is selected.
            _keyboardCoordinate = model.SelectedCoordinate ?? new FormulaCoordinate(0, 0);
            _hasPendingPiece = false;
            _keyboardCursorVisible = false;
            _literalInputFocused = false;
            // The index is cleared before refilling so rebinding with another palette leaves no
            // stale handles. A duplicate handle within one palette makes Add throw.
            _pieces.Clear();
            foreach (var entry in palette.Entries) _pieces.Add(entry.Piece, entry);
            RebuildGeneratedUi();
        }

        /// <summary>
        /// The order of steps matters. The old tree is discarded before new regions are parented,
        /// the cached lists are emptied so they hold no destroyed objects, the regions exist before
        /// their builders run, and ApplyLayout runs last because it reads _cells, _pieceNames and
        /// _diagnostics.
        /// </summary>
        private void RebuildGeneratedUi()
        {
            _literalInputFocused = false;
            // Bumped before any field is built, so literal listeners created in this pass capture
            // the new value and listeners from the previous pass become stale.
            _uiGeneration += 1;
            ReplaceGeneratedRoot();
            _cells.Clear();
            _pieceNames.Clear();
            _diagnostics.Clear();
            // These are left null unless BuildSummary finds diagnostics to list. LayoutSummary
            // returns before touching them when _diagnostics is empty.
            _diagnosticViewport = null;
            _diagnosticContent = null;
            _catalog = CreateRegion("Catalog");
            _grid = CreateRegion("Grid");
            _inspector = CreateRegion("Inspector");
            _summary = CreateRegion("Summary");
            BuildCatalog(_palette);
            BuildGrid();
            BuildInspector();
            BuildSummary();
            ApplyLayout();
        }

        /// <summary>
        /// Polls the current keyboard once per frame and issues at most one command, because the
        /// checks form an else-if chain. Ctrl+Z and Ctrl+Y are tested before the plain keys, so
        /// holding Ctrl without Z or Y still lets arrows and other keys through. Nothing happens
        /// when no keyboard device exists.
        /// </summary>
        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            var control = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            // Every command goes through HandleKeyboardCommand, which ignores them all while an
            // input field has focus.
            if (control && keyboard.zKey.wasPressedThisFrame) HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Undo);
            else if (control && keyboard.yKey.wasPressedThisFrame) HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Redo);
            else if (keyboard.leftArrowKey.wasPressedThisFrame) HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Left);
            else if (keyboard.rightArrowKey.wasPressedThisFrame) HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Right);
            else if (keyboard.upArrowKey.wasPressedThisFrame) HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Up);
            else if (keyboard.downArrowKey.wasPressedThisFrame) HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Down);
            else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Enter);
            else if (keyboard.rKey.wasPressedThisFrame) HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Rotate);
            else if (keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame) HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Delete);
        }

        /// <summary>
        /// Unity calls this when the rect size changes. _grid is null until the first Bind, so
        /// layout is skipped before any UI exists.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (_grid != null) ApplyLayout();
        }

        /// <summary>
        /// Makes the bold gold title strip at the top of a region. It is 26 units high and sits 2
        /// units below the region top, inset 10 units from the left and 20 units narrower than the
        /// region.
        /// </summary>
        private Text CreateRegionTitle(RectTransform region, string name, string label)
        {
            var title = CreateText(region, name, label);
            title.raycastTarget = false;
            title.fontSize = 14;
            title.fontStyle = FontStyle.Bold;
            title.color = IxdeZaUiTheme.Gold;
            title.alignment = TextAnchor.MiddleLeft;
            // AnchorCatalogRow sets the anchors, pivot and height. The next two lines then
            // override the width and horizontal position to add the side inset.
            AnchorCatalogRow(title.rectTransform, 2f, RegionTitleHeight - 4f);
            title.rectTransform.sizeDelta = new Vector2(-20f, RegionTitleHeight - 4f);
            title.rectTransform.anchoredPosition = new Vector2(10f, -2f);
            return title;
        }

        /// <summary>
        /// Stacks the catalog header from the top: the title (0–30), the search box at 30 (36
        /// high), the category button at 72 (36 high), and the scrolling list from 116 down to the
        /// bottom of the region.
        /// </summary>
        private void BuildCatalog(AbilityFormulaPiecePalette palette)
        {
            CreateRegionTitle(_catalog, "CatalogTitle", _vietnamese
                ? "◆ MẢNH PHÉP"
                : "◆ PIECES");

            // Seeded with the saved query, so the rebuild after any edit keeps the user's filter.
            var searchField = CreateInputField(_catalog, "PaletteSearch", _catalogQuery);
            AnchorCatalogRow((RectTransform)searchField.transform, RegionTitleHeight, 36f);
            searchField.placeholder.GetComponent<Text>().text = _vietnamese ? "Tìm mảnh kỹ năng…" : "Search pieces…";
            searchField.characterLimit = 80;
            // Each keystroke stores the query and rebuilds only the catalog list, not the whole
            // UI.
            searchField.onValueChanged.AddListener(value =>
            {
                _catalogQuery = value;
                RefreshCatalogEntries();
            });

            // Single category filter button; tapping cycles
            // All -> cat1 -> cat2 -> ... -> All.
            var categoryButton = CreateImage(_catalog, "PaletteCategory", IxdeZaUiTheme.SurfaceRaised);
            AnchorCatalogRow(categoryButton.rectTransform, RegionTitleHeight + 42f, 36f);
            _categoryLabel = CreateText(categoryButton.transform, "CategoryLabel", string.Empty);
            Stretch(_categoryLabel.rectTransform);
            _categoryLabel.raycastTarget = false;
            _categoryLabel.alignment = TextAnchor.MiddleCenter;
            _categoryLabel.color = IxdeZaUiTheme.Gold;
            var cycleCategory = categoryButton.gameObject.AddComponent<Button>();
            cycleCategory.targetGraphic = categoryButton;
            // Categories are recomputed on every click, and the index wraps through count + 1
            // states. With 3 categories the value goes 0 → 1 → 2 → 3 → 0, where 0 shows all
            // categories.
            cycleCategory.onClick.AddListener(() =>
            {
                var categories = CollectDistinctCategories(palette.Entries);
                _catalogCategory = (_catalogCategory + 1) % (categories.Count + 1);
                RefreshCatalogEntries();
            });

            var viewport = CreateImage(_catalog, "PaletteViewport", IxdeZaUiTheme.Surface);
            Stretch(viewport.rectTransform);
            // Pulls the viewport's top edge down by 116 units (30 + 86), so the title, search box
            // and category button sit above the scrolling list.
            viewport.rectTransform.offsetMax = new Vector2(0, -(RegionTitleHeight + 86f));
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = CreateImage(viewport.transform, "PaletteContent", new Color(0, 0, 0, 0));
            _catalogContent = content.rectTransform;
            _catalogContent.anchorMin = new Vector2(0, 1);
            _catalogContent.anchorMax = Vector2.one;
            _catalogContent.pivot = new Vector2(0.5f, 1);
            // The content is pinned to the top with zero height. RefreshCatalogEntries and
            // LayoutCatalogEntries later set its height, and the ScrollRect scrolls by that
            // height.
            _catalogContent.sizeDelta = Vector2.zero;

            var scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
            scrollRect.viewport = viewport.rectTransform;
            scrollRect.content = _catalogContent;
            scrollRect.horizontal = false;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 24f;

            // Fills the list once at build time. Later changes to the query or category refill it
            // without a full rebuild.
            RefreshCatalogEntries();
        }

        /// <summary>
        /// Stretches rect across its parent's width and pins it to the parent's top edge, with its
        /// top edge `top` units down and a fixed height. For example, top 30 and height 36 cover
        /// the band from 30 to 66 units below the parent's top.
        /// </summary>
        private static void AnchorCatalogRow(RectTransform rect, float top, float height)
        {
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1);
            rect.anchoredPosition = new Vector2(0, -top);
            rect.sizeDelta = new Vector2(0, height);
        }

        /// <summary>
        /// Rebuilds the catalog list from the palette using the current category and query, then
        /// hands off to LayoutCatalogEntries for measured sizing. It returns early before
        /// BuildCatalog has created the list content.
        /// </summary>
        private void RefreshCatalogEntries()
        {
            if (_catalogContent == null) return;

            // Children are destroyed immediately, walking backwards so indices stay valid. Unity's
            // deferred Destroy would leave the old children counted by LayoutCatalogEntries later
            // in this same call.
            for (int i = _catalogContent.childCount - 1; i >= 0; i--)
            {
                var child = _catalogContent.GetChild(i).gameObject;
                DestroyImmediate(child);
            }

            var categories = CollectDistinctCategories(_palette.Entries);
            // Clamping keeps the filter index valid if a rebind brought in a palette with fewer
            // categories.
            _catalogCategory = Math.Min(_catalogCategory, categories.Count);
            // The category button's label comes from the category text key of the first palette
            // entry in the chosen category.
            _categoryLabel.text = _catalogCategory == 0 ? (_vietnamese ? "Tất cả nhóm ▸" : "All categories ▸") : Resolve(FindFirstCategoryTextKey(_palette.Entries, categories[_catalogCategory - 1])) + " ▸";

            int visibleCount = 0;
            for (int index = 0; index < _palette.Entries.Count; index++)
            {
                var entry = _palette.Entries[index];
                // With a category chosen, entries from other categories are skipped. Index 0 (all)
                // skips this test.
                if (_catalogCategory > 0 && !entry.Category.Equals(categories[_catalogCategory - 1])) continue;
                var name = Resolve(entry.NameTextKey);
                // A blank or whitespace-only query shows everything. Otherwise the trimmed query
                // must appear, ignoring case, in the resolved name or in the raw piece key.
                if (!string.IsNullOrWhiteSpace(_catalogQuery)
                    && name.IndexOf(_catalogQuery.Trim(), StringComparison.OrdinalIgnoreCase) < 0
                    && entry.PieceKey.Value.IndexOf(_catalogQuery.Trim(), StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Card and name text are siblings under the list content, paired by the shared
                // palette index suffix. The card is created first so it draws behind the text, and
                // LayoutCatalogEntries finds it by name.
                var card = CreateImage(_catalogContent, "CatalogCard_" + index, CardBack);
                card.raycastTarget = false;

                var accent = CreateImage(card.transform, "Band", PieceTileColor(entry.Category));
                accent.raycastTarget = false;
                accent.rectTransform.anchorMin = Vector2.zero;
                accent.rectTransform.anchorMax = new Vector2(0, 1);
                accent.rectTransform.pivot = new Vector2(0, 0.5f);
                accent.rectTransform.sizeDelta = new Vector2(5, 0);
                accent.rectTransform.anchoredPosition = Vector2.zero;

                // Locked entries get a darker, slightly transparent card, on top of the dimmer
                // text tint and the disabled button below.
                if (!entry.IsLearned)
                {
                    card.color = new Color32(12, 26, 44, 220);
                }

                var text = CreateText(_catalogContent, "CatalogEntry_" + index, name);
                text.raycastTarget = true;
                text.alignment = TextAnchor.UpperLeft;
                // Learned names are blended 60% toward white from the category colour, locked
                // names only 30%, so locked names stay darker.
                text.color = Color.Lerp(PieceTileColor(entry.Category), Color.white, entry.IsLearned ? 0.6f : 0.3f);
                text.fontStyle = FontStyle.Bold;
                // This fixed-height placement is provisional. LayoutCatalogEntries replaces every
                // row's position and height with measured values before the method returns.
                AnchorCatalogRow(text.rectTransform, visibleCount * CatalogRowHeight, CatalogRowHeight);

                var info = CreateText(text.transform, "PieceInfo", CatalogPieceInfo(entry));
                info.raycastTarget = false;
                info.color = IxdeZaUiTheme.TextSecondary;
                info.alignment = TextAnchor.UpperLeft;
                info.rectTransform.anchorMin = new Vector2(0f, 1f);
                info.rectTransform.anchorMax = new Vector2(1f, 1f);
                info.rectTransform.pivot = new Vector2(0.5f, 1f);
                info.rectTransform.anchoredPosition = new Vector2(0f, -24f);
                // These provisional sizes are overwritten in LayoutCatalogEntries, which measures
                // the wrapped text at the current width.
                info.rectTransform.sizeDelta = new Vector2(-8f, entry.IsLearned ? 68f : 48f);

                if (!entry.IsLearned)
                {
                    var reason = CreateText(text.transform, "LockedReason", LockedPieceReason(entry));
                    reason.raycastTarget = false;
                    reason.color = IxdeZaUiTheme.TextSecondary;
                    reason.alignment = TextAnchor.LowerLeft;
                    reason.rectTransform.anchorMin = new Vector2(0f, 0f);
                    reason.rectTransform.anchorMax = new Vector2(1f, 0f);
                    reason.rectTransform.pivot = new Vector2(0.5f, 0f);
                    reason.rectTransform.anchoredPosition = Vector2.zero;
                    reason.rectTransform.sizeDelta = new Vector2(-8f, 20f);
                }

                // The clickable area is the name text object, which also contains the info and
                // locked-reason children. Locked entries cannot be clicked, and OnCatalogClicked
                // repeats the learned check.
                var button = text.gameObject.AddComponent<Button>();
                button.targetGraphic = text;
                button.interactable = entry.IsLearned;
                // Each closure gets its own copy of the entry, so every button reports its own
                // piece.
                var captured = entry;
                button.onClick.AddListener(() => OnCatalogClicked(captured));
                visibleCount++;
            }

            // When no entry survives the filters, a message row fills the list. It has no
            // PieceInfo child, so layout gives it just the minimum row height.
            if (visibleCount == 0)
            {
                AnchorCatalogRow(CreateText(_catalogContent, "PaletteEmpty", _vietnamese ? "Không tìm thấy mảnh." : "No pieces found.").rectTransform, 0f, CatalogRowHeight);
                visibleCount = 1;
            }

            // Provisional height. LayoutCatalogEntries recomputes it from the measured rows, and
            // the scroll position is reset to the top.
            _catalogContent.sizeDelta = new Vector2(0f, visibleCount * CatalogRowHeight);
            _catalogContent.anchoredPosition = Vector2.zero;
            LayoutCatalogEntries();
        }

        /// <summary>
        /// Restacks the catalog rows top-down with measured heights, and runs after every refill
        /// and every ApplyLayout because width changes wrapping. The measuring width is the catalog
        /// width minus 22, matching the -22 width given to each name text. Each row's height is the
        /// name, plus 4 and the info, plus 4 and the locked reason if present, plus 8, with
        /// CatalogRowHeight as the minimum.
        /// </summary>
        private void LayoutCatalogEntries()
        {
            if (_catalogContent == null || _catalog == null) return;
            var width = Mathf.Max(1f, _catalog.rect.width - 14f - 8f);
            var y = 0f;
            for (int i = 0; i < _catalogContent.childCount; i++)
            {
                var text = _catalogContent.GetChild(i).GetComponent<Text>();
                // Cards carry an Image but no Text, so they are skipped here and positioned
                // together with their paired name text.
                if (text == null) continue;
                var height = MeasureTextHeight(text, width);
                var info = text.transform.Find("PieceInfo")?.GetComponent<Text>();
                if (info != null)
                {
                    var infoHeight = MeasureTextHeight(info, width - 8f);
                    AnchorCatalogRow(info.rectTransform, height + 4f, infoHeight);
                    info.rectTransform.sizeDelta = new Vector2(-8f, infoHeight);
                    height += 4f + infoHeight;
                }
                var reason = text.transform.Find("LockedReason")?.GetComponent<Text>();
                if (reason != null)
                {
                    var reasonHeight = MeasureTextHeight(reason, width - 8f);
                    AnchorCatalogRow(reason.rectTransform, height + 4f, reasonHeight);
                    reason.rectTransform.sizeDelta = new Vector2(-8f, reasonHeight);
                    height += 4f + reasonHeight;
                }
                // Worked example: a 20-unit name and 40-unit info give 20 + 4 + 40 = 64, plus 8
                // gives 72, and the 96-unit minimum wins. Long text makes the row taller than 96
                // instead.
                height = Mathf.Max(CatalogRowHeight, height + 8f);
                AnchorCatalogRow(text.rectTransform, y + 6f, height - 6f);
                text.rectTransform.sizeDelta = new Vector2(-22f, height - 6f);
                // The name text sits 6 units below the row top and 7 units in from the left edge.
                text.rectTransform.anchoredPosition = new Vector2(7f, -(y + 6f));
                // The card is found through the index suffix; for example, "CatalogEntry_3" maps
                // to "CatalogCard_3". The empty-list message has another name and no card.
                var card = text.name.StartsWith("CatalogEntry_", StringComparison.Ordinal) ? _catalogContent.Find("CatalogCard_" + text.name.Substring("CatalogEntry_".Length)) : null;
                if (card != null)
                {
                    // The card fills the row with a 2-unit margin above and below, and is 4 units
                    // narrower than the list.
                    AnchorCatalogRow((RectTransform)card, y + 2f, height - 4f);
                    ((RectTransform)card).sizeDelta = new Vector2(-4f, height - 4f);
                }
                y += height;
            }
            // The final content height is the sum of all row heights, which sets the ScrollRect's
            // range.
            _catalogContent.sizeDelta = new Vector2(0f, y);
        }

        /// <summary>
        /// Asks the text generator for the preferred height at the given width and unbounded
        /// height, using the text's own font settings. The result is divided by pixelsPerUnit to
        /// convert to rect units, then rounded up and padded by 2. Widths below 1 are raised to 1.
        /// </summary>
        private static float MeasureTextHeight(Text text, float width)
        {
            var settings = text.GetGenerationSettings(new Vector2(Mathf.Max(1f, width), 0f));
            return Mathf.Ceil(text.cachedTextGeneratorForLayout.GetPreferredHeight(text.text, settings) / text.pixelsPerUnit) + 2f;
        }

        /// <summary>
        /// Creates the 81 cells with y in the outer loop, giving row-major order. Cells are
        /// anchored at the bottom-left, and ApplyLayout positions them from there, so row y = 0 is
        /// the bottom row.
        /// </summary>
        private void BuildGrid()
        {
            for (byte y = 0; y < GridSideLength; y++)
                for (byte x = 0; x < GridSideLength; x++)
                {
                    var coordinate = new FormulaCoordinate(x, y);
                    // The initial colour already reflects the model selection and the keyboard
                    // cursor.
                    var cell = CreateImage(_grid, "GridCell_" + x + "_" + y, CellColor(coordinate));
                    var rect = cell.rectTransform;
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.zero;
                    rect.pivot = Vector2.zero;
                    _cells.Add(rect);

                    var button = cell.gameObject.AddComponent<Button>();
                    button.targetGraphic = cell;
                    var captured = coordinate;
                    button.onClick.AddListener(() => OnCellClicked(captured));

                    // Only coordinates holding a stored cell with a valid piece handle get a tile.
                    // Other cells stay plain buttons.
                    if (TryFindCell(coordinate, out var placed) && placed.Piece.IsValid) BuildPlacedPiece(rect, placed);
                }
        }

        /// <summary>
        /// Draws a placed piece inside a cell: a category-coloured tile inset 4 units, the piece
        /// name, and one marker per port for the cell's rotation. It throws if the placed piece is
        /// not in the palette index built by Bind.
        /// </summary>
        private void BuildPlacedPiece(RectTransform cell, AbilityFormulaCell placed)
        {
            if (!_pieces.TryGetValue(placed.Piece, out var entry)) throw new ArgumentException("The editor model contains a piece absent from the supplied palette.", nameof(placed));

            var tile = CreateImage(cell, "PieceTile", PieceTileColor(entry.Category));
            tile.raycastTarget = false;
            var outline = tile.gameObject.AddComponent<Outline>();
            outline.effectColor = Color.Lerp(PieceTileColor(entry.Category), Color.white, 0.35f);
            outline.effectDistance = new Vector2(1f, -1f);
            tile.rectTransform.anchorMin = Vector2.zero;
            tile.rectTransform.anchorMax = Vector2.one;
            tile.rectTransform.offsetMin = new Vector2(PieceTileInset, PieceTileInset);
            tile.rectTransform.offsetMax = new Vector2(-PieceTileInset, -PieceTileInset);

            var pieceName = CreateText(cell, "PieceName", Resolve(entry.NameTextKey));
            _pieceNames.Add(pieceName);
            pieceName.raycastTarget = false;
            pieceName.alignment = TextAnchor.MiddleCenter;
            // Ports are taken for the cell's stored rotation, so the markers and name insets
            // follow the rotated sides.
            var ports = entry.PortsForRotation(placed.QuarterTurns);
            // For every side that carries a port, the name label is pulled in 23 units so the text
            // does not run under that side's marker.
            var edgeInset = 23f;
            var hasEast = false;
            var hasWest = false;
            var hasSouth = false;
            var hasNorth = false;
            for (int i = 0; i < ports.Count; i++)
            {
                switch (ports[i].Direction)
                {
                    case FormulaDirection.East: hasEast = true; break;
                    case FormulaDirection.West: hasWest = true; break;
                    case FormulaDirection.North: hasNorth = true; break;
                    case FormulaDirection.South: hasSouth = true; break;
                }
            }
            var insetLeft = hasWest ? edgeInset : 0;
            var insetRight = hasEast ? edgeInset : 0;
            var insetBottom = hasSouth ? edgeInset : 0;
            var insetTop = hasNorth ? edgeInset : 0;
            pieceName.rectTransform.anchorMin = Vector2.zero;
            pieceName.rectTransform.anchorMax = Vector2.one;
            pieceName.rectTransform.offsetMin = new Vector2(insetLeft, insetBottom);
            pieceName.rectTransform.offsetMax = new Vector2(-insetRight, -insetTop);

            // Natural English localization can exceed one cell.
            pieceName.resizeTextForBestFit = true;
            pieceName.resizeTextMinSize = 14;
            pieceName.resizeTextMaxSize = 14;
            // This spacing is provisional. ApplyLayout raises it to 0.85 once cells are at least
            // 64 units wide.
            pieceName.lineSpacing = 0.25f;
            for (int i = 0; i < ports.Count; i++)
            {
                var port = ports[i];
                // The marker's name records its side, input or output role, and value type; its
                // colour comes from the value type.
                var marker = CreateImage(cell, "Port_" + port.Direction + "_" + (port.IsInput ? "Input" : "Output") + "_" + port.ValueType, PortColor(port.ValueType));
                marker.raycastTarget = false;
                CreatePortSymbols(marker.transform, port);
                var rect = marker.rectTransform;
                // Markers are 22 × 22 units, which is PortMarkerSize minus 6.
                rect.sizeDelta = new Vector2(PortMarkerSize - 6f, PortMarkerSize - 6f);
                SetPortPosition(rect, port.Direction);
                // SetPortPosition centres a marker 14 units inside its edge. Scaling the offset by
                // 22/28 moves the centre to 11 units, half the 22-unit marker, so each marker sits
                // flush against its cell edge.
                rect.anchoredPosition = rect.anchoredPosition * (22f / 28f);
            }
        }

        /// <summary>
        /// Shows a hint when nothing usable is selected. Otherwise it lists the selected piece's
        /// name, a category accent, one legend row per rotated port, and a value field when the
        /// piece has a parameter range. Everything is stacked at fixed offsets below the region
        /// title.
        /// </summary>
        private void BuildInspector()
        {
            CreateRegionTitle(_inspector, "InspectorTitle", _vietnamese ? "◆ CHI TIẾT" : "◆ DETAILS");

            var selected = default(AbilityFormulaCell);
            AbilityFormulaPieceProjection entry = null;
            // The hint is shown if there is no selection, if the selected coordinate has no stored
            // cell, if that cell's handle is invalid, or if the palette lacks the piece. The
            // checks short-circuit in order, and TryFindCell fills selected before its Piece is
            // read.
            if (_model.SelectedCoordinate == null || !TryFindCell(_model.SelectedCoordinate.Value, out selected) || !selected.Piece.IsValid || !_pieces.TryGetValue(selected.Piece, out entry))
            {
                var hint = CreateText(_inspector, "InspectorHint", _vietnamese ? "Chọn một mảnh ở cột trái rồi bấm vào ô trên bàn để đặt.\n\nBấm vào mảnh đã đặt để xem cổng vào/ra và chỉnh tham số." : "Pick a piece on the left, then click a cell on the board to place it.\n\nClick a placed piece to see its ports and set its value.");
                hint.raycastTarget = false;
                hint.color = IxdeZaUiTheme.TextSecondary;
                hint.alignment = TextAnchor.UpperLeft;
                AnchorCatalogRow(hint.rectTransform, DiagnosticRowHeight, 220f);
                hint.rectTransform.sizeDelta = new Vector2(-20f, 220f);
                return;
            }

            var pieceLabel = CreateText(_inspector, "InspectorPiece", Resolve(entry.NameTextKey));
            pieceLabel.raycastTarget = false;
            pieceLabel.alignment = TextAnchor.MiddleLeft;
            pieceLabel.fontStyle = FontStyle.Bold;
            pieceLabel.color = Color.Lerp(PieceTileColor(entry.Category), Color.white, 0.6f);
            pieceLabel.rectTransform.anchorMin = new Vector2(0f, 1f);
            pieceLabel.rectTransform.anchorMax = new Vector2(1f, 1f);
            pieceLabel.rectTransform.pivot = new Vector2(0.5f, 1f);
            pieceLabel.rectTransform.anchoredPosition = new Vector2(0f, -(RegionTitleHeight + 8f));
            pieceLabel.rectTransform.sizeDelta = new Vector2(-20f, 36f);

            var accent = CreateImage(_inspector, "InspectorAccent", PieceTileColor(entry.Category));
            accent.raycastTarget = false;
            AnchorCatalogRow(accent.rectTransform, RegionTitleHeight + 46f, 3f);
            accent.rectTransform.sizeDelta = new Vector2(-20f, 3f);

            // The legend block starts 86 units below the region top (30 + 56), just under the
            // accent line.
            var portLegendRoot = new GameObject("PortLegend", typeof(RectTransform)).GetComponent<RectTransform>();
            portLegendRoot.SetParent(_inspector, false);
            portLegendRoot.anchorMin = new Vector2(0f, 1f);
            portLegendRoot.anchorMax = new Vector2(1f, 1f);
            portLegendRoot.pivot = new Vector2(0.5f, 1f);
            portLegendRoot.anchoredPosition = new Vector2(0f, -(RegionTitleHeight + 56f));

            var portsForGraph = entry.PortsForRotation(selected.QuarterTurns);
            // One 32-unit row per port, with at least one row's height even for a piece with no
            // ports. For example, 3 ports give 96.
            var legendHeight = Mathf.Max(SummaryTitleHeight, portsForGraph.Count * SummaryTitleHeight);
            portLegendRoot.sizeDelta = new Vector2(-16f, legendHeight);

            for (int portIndex = 0; portIndex < portsForGraph.Count; portIndex++)
            {
                var port = portsForGraph[portIndex];
                var row = new GameObject("PortLegendRow_" + portIndex, typeof(RectTransform)).GetComponent<RectTransform>();
                row.SetParent(portLegendRoot, false);
                row.anchorMin = new Vector2(0f, 1f);
                row.anchorMax = Vector2.one;
                row.pivot = new Vector2(0.5f, 1f);
                // Rows are stacked top-down in port order.
                row.anchoredPosition = new Vector2(0f, -(portIndex * SummaryTitleHeight));
                row.sizeDelta = new Vector2(0f, SummaryTitleHeight);

                var marker = CreateImage(row, "LegendSymbol", PortColor(port.ValueType));
                marker.raycastTarget = false;
                marker.rectTransform.anchorMin = marker.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                marker.rectTransform.pivot = new Vector2(0f, 0.5f);
                marker.rectTransform.sizeDelta = new Vector2(PortMarkerSize - 6f, PortMarkerSize - 6f);
                CreatePortSymbols(marker.transform, port);

                // Each legend row reads "In:" or "Out:" followed by the resolved value type name.
                var portLabel = port.IsInput ? (_vietnamese ? "Vào: " : "In: ") : (_vietnamese ? "Ra: " : "Out: ");
                var valueType = CreateText(row, "PortLegendText", portLabel + Resolve(port.ValueTypeTextKey));
                valueType.raycastTarget = false;
                valueType.alignment = TextAnchor.MiddleLeft;
                valueType.resizeTextForBestFit = true;
                valueType.resizeTextMinSize = 14;
                valueType.resizeTextMaxSize = 14;
                Stretch(valueType.rectTransform);
                valueType.rectTransform.offsetMin = new Vector2(30f, 0f);
            }

            // Only pieces whose maximum exceeds their minimum get an editable value. A piece with
            // minimum equal to maximum shows no field.
            if (entry.ParameterMaximum > entry.ParameterMinimum)
            {
                var field = CreateInputField(_inspector, "LiteralInput", selected.LiteralValue.ToString());
                // Asks touch devices for a number pad keyboard. Parsing and range checks still
                // happen in CommitLiteral.
                field.keyboardType = TouchScreenKeyboardType.NumberPad;
                var rect = (RectTransform)field.transform;
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                // With 3 ports, the offset is 30 + 56 + 96 + 10 = 192. The range label occupies
                // 192–216, and the field starts at 218 and is 32 units high.
                var literalOffset = RegionTitleHeight + 56f + legendHeight + 10f;
                var literalLabel = CreateText(_inspector, "LiteralLabel", _vietnamese
                    ? "Giá trị (" + entry.ParameterMinimum + "–" + entry.ParameterMaximum + ")"
                    : "Value (" + entry.ParameterMinimum + "–" + entry.ParameterMaximum + ")");
                literalLabel.raycastTarget = false;
                literalLabel.color = IxdeZaUiTheme.TextSecondary;
                literalLabel.alignment = TextAnchor.LowerLeft;
                AnchorCatalogRow(literalLabel.rectTransform, literalOffset, 24f);
                literalLabel.rectTransform.sizeDelta = new Vector2(-16f, 24f);
                rect.anchoredPosition = new Vector2(0f, -(literalOffset + 26f));
                rect.sizeDelta = new Vector2(-16f, 32f);
                // Captured so that an end-edit from this field after the UI has been rebuilt is
                // ignored.
                var capturedGeneration = _uiGeneration;
                field.onEndEdit.AddListener(value =>
                {
                    // The coordinate and piece captured at build time let CommitLiteral refuse the
                    // value if that cell now holds something else.
                    CommitLiteral(selected.Coordinate, selected.Piece, capturedGeneration, value);
                });
            }
        }

        /// <summary>
        /// Creates the title, the budget line and, when the preview has diagnostics, a scrolling
        /// list of clickable diagnostic rows. All positions are set later by LayoutSummary.
        /// </summary>
        private void BuildSummary()
        {
            var summary = CreateText(_summary, "SummaryDraft", FormulaSummaryTitle());
            summary.raycastTarget = false;
            summary.alignment = TextAnchor.MiddleLeft;
            summary.fontStyle = FontStyle.Bold;
            summary.color = IxdeZaUiTheme.Gold;
            _summaryTitle = summary.rectTransform;
            // Clips the title, budget and diagnostic list to the summary region when their text
            // runs past it.
            _summary.gameObject.AddComponent<RectMask2D>();

            var budget = CreateText(_summary, "SummaryBudget", FormulaBudgetSummary());
            budget.raycastTarget = false;
            budget.alignment = TextAnchor.UpperLeft;
            budget.color = IxdeZaUiTheme.TextSecondary;
            _summaryBudget = budget.rectTransform;
            // Without a preview or without diagnostics, the viewport and content stay null and
            // _diagnostics stays empty, which ApplyLayout and LayoutSummary check before sizing a
            // list.
            if (_model.Preview == null || _model.Preview.Diagnostics.Count == 0) return;

            var viewport = CreateImage(_summary, "DiagnosticViewport", IxdeZaUiTheme.Surface);
            _diagnosticViewport = viewport.rectTransform;
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = CreateImage(viewport.transform, "DiagnosticContent", new Color(0, 0, 0, 0));
            _diagnosticContent = content.rectTransform;
            // The content is pinned to the viewport's top. LayoutSummary sets its height once the
            // rows are measured.
            AnchorCatalogRow(_diagnosticContent, 0f, 0f);
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = _diagnosticViewport;
            scroll.content = _diagnosticContent;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // One wheel step scrolls 32 units.
            scroll.scrollSensitivity = SummaryTitleHeight;
            for (int i = 0; i < _model.Preview.Diagnostics.Count; i++)
            {
                var diagnostic = _model.Preview.Diagnostics[i];
                var text = CreateText(_diagnosticContent, "Diagnostic_" + i, FormulaDiagnosticSummary(diagnostic));
                text.raycastTarget = true;
                text.alignment = TextAnchor.MiddleLeft;
                _diagnostics.Add(text.rectTransform);
                var button = text.gameObject.AddComponent<Button>();
                button.targetGraphic = text;
                var captured = i;
                // Clicking row i asks the model to select diagnostic i. SelectDiagnostic ignores
                // an index the model rejects as out of range.
                button.onClick.AddListener(() => SelectDiagnostic(captured));
            }
        }

        /// <summary>
        /// Updates only the title text for a dirty-state change, without rebuilding. It does
        /// nothing before the summary exists.
        /// </summary>
        private void RefreshSummaryTitle()
        {
            if (_summaryTitle == null) return;
            var text = _summaryTitle.GetComponent<Text>();
            if (text != null) text.text = FormulaSummaryTitle();
        }

        /// <summary>
        /// The title is the draft's display name, with an unsaved marker appended while dirty. A
        /// missing model or draft is treated as an empty name.
        /// </summary>
        private string FormulaSummaryTitle()
        {
            var title = ResolveDisplayName(_model?.Draft?.DisplayName ?? string.Empty);
            return _dirty ? title + (_vietnamese ? " • Chưa lưu" : " • Unsaved") : title;
        }

        /// <summary>
        /// Describes a catalog entry in two lines: the opcode's purpose, then its inputs and
        /// outputs, with the parameter range when there is one. Ports are read at rotation 0
        /// because catalog entries are not placed.
        /// </summary>
        private string CatalogPieceInfo(AbilityFormulaPieceProjection piece)
        {
            var purpose = FormulaPiecePurpose(piece.Opcode);
            var inputs = PortList(piece.PortsForRotation(0), true);
            var outputs = PortList(piece.PortsForRotation(0), false);
            var info = _vietnamese
                ? string.Concat("Vào: ", inputs, " • Ra: ", outputs)
                : string.Concat("In: ", inputs, " • Out: ", outputs);
            if (piece.ParameterMaximum > piece.ParameterMinimum)
            {
                info += _vietnamese
                    ? $" • Tham số {piece.ParameterMinimum}–{piece.ParameterMaximum}"
                    : $" • Param {piece.ParameterMinimum}–{piece.ParameterMaximum}";
            }
            return purpose + "\n" + info;
        }

        /// <summary>
        /// Lists the resolved type names of the ports on the requested side, starring required
        /// ones. For example, a required Entity input and an optional Number input give "Entity*,
        /// Number". An em dash stands for none.
        /// </summary>
        private string PortList(IReadOnlyList<AbilityFormulaPortProjection> ports, bool isInput)
        {
            var values = new List<string>(ports.Count);
            for (int i = 0; i < ports.Count; i++)
            {
                var port = ports[i];
                if (port.IsInput == isInput) values.Add(Resolve(port.ValueTypeTextKey) + (port.IsRequired ? "*" : string.Empty));
            }
            return values.Count == 0 ? "—" : string.Join(", ", values);
        }

        /// <summary>
        /// Appends the resolved names of every prerequisite to the resolved base reason. Pieces
        /// without prerequisites show only the base reason.
        /// </summary>
        private string LockedPieceReason(AbilityFormulaPieceProjection piece)
        {
            var baseReason = Resolve(piece.LockedReasonTextKey);
            var count = piece.Prerequisites.Count;
            if (count <= 0) return baseReason;
            var names = new string[count];
            for (int i = 0; i < count; i++) names[i] = ResolveContentName(piece.Prerequisites[i]);
            var list = string.Join(", ", names);
            return _vietnamese ? baseReason + " • Yêu cầu: " + list : baseReason + " • Requires: " + list;
        }

        /// <summary>
        /// Built-in purpose text per opcode in the selected language. These strings do not go
        /// through the label resolver, and any opcode not listed gets a generic sentence.
        /// </summary>
        private string FormulaPiecePurpose(FormulaOpcode opcode)
        {
            if (_vietnamese)
            {
                switch (opcode)
                {
                    case FormulaOpcode.CasterSelector: return "Chọn chính người thi triển.";
                    case FormulaOpcode.AimedEntitySelector: return "Lấy thực thể đang được ngắm làm đầu vào.";
                    case FormulaOpcode.AimedVoxelSelector: return "Lấy khối đang được ngắm làm đầu vào.";
                    case FormulaOpcode.NumberLiteral: return "Tạo một giá trị số có thể chỉnh.";
                    case FormulaOpcode.EntityPosition: return "Đổi thực thể thành vị trí của nó.";
                    case FormulaOpcode.VectorSubtract: return "Lấy hiệu hai vector để tạo hướng hoặc khoảng cách.";
                    case FormulaOpcode.VectorNormalize: return "Chuẩn hóa vector thành hướng đơn vị.";
                    case FormulaOpcode.NumberMultiply: return "Nhân giá trị số theo hệ số.";
                    case FormulaOpcode.IsHostile: return "Kiểm tra mục tiêu có thù địch hay không.";
                    case FormulaOpcode.IsAlive: return "Kiểm tra mục tiêu còn sống hay không.";
                    case FormulaOpcode.HasLineOfSight: return "Kiểm tra đường nhìn tới mục tiêu.";
                    case FormulaOpcode.SpawnProjectile: return "Tạo đạn bay theo dữ liệu hướng đầu vào.";
                    case FormulaOpcode.TargetsInRadius: return "Tìm các mục tiêu trong vùng ảnh hưởng.";
                    case FormulaOpcode.ApplyDamage: return "Áp dụng sát thương do graph tính được.";
                    case FormulaOpcode.ApplyHealing: return "Áp dụng hồi phục do graph tính được.";
                    case FormulaOpcode.ApplyStatus: return "Áp dụng trạng thái được piece định nghĩa.";
                    case FormulaOpcode.ApplyKnockback: return "Đẩy mục tiêu theo hướng và cường độ của graph.";
                    case FormulaOpcode.PackAction: return "Thực thi hành động chuyên biệt do WorldPack đang dùng định nghĩa.";
                    default: return "Mảnh xử lý dữ liệu của công thức.";
                }
            }

            switch (opcode)
            {
                case FormulaOpcode.CasterSelector: return "Selects the caster as an input.";
                case FormulaOpcode.AimedEntitySelector: return "Uses the currently aimed entity as an input.";
                case FormulaOpcode.AimedVoxelSelector: return "Uses the currently aimed voxel as an input.";
                case FormulaOpcode.NumberLiteral: return "Creates an editable numeric value.";
                case FormulaOpcode.EntityPosition: return "Converts an entity into its position.";
                case FormulaOpcode.VectorSubtract: return "Subtracts vectors to produce a direction or distance.";
                case FormulaOpcode.VectorNormalize: return "Normalizes a vector into a unit direction.";
                case FormulaOpcode.NumberMultiply: return "Multiplies a numeric value by a factor.";
                case FormulaOpcode.IsHostile: return "Checks whether the target is hostile.";
                case FormulaOpcode.IsAlive: return "Checks whether the target is alive.";
                case FormulaOpcode.HasLineOfSight: return "Checks line of sight to the target.";
                case FormulaOpcode.SpawnProjectile: return "Spawns a projectile from the incoming direction data.";
                case FormulaOpcode.TargetsInRadius: return "Finds targets inside an area of effect.";
                case FormulaOpcode.ApplyDamage: return "Applies damage calculated by the graph.";
                case FormulaOpcode.ApplyHealing: return "Applies healing calculated by the graph.";
                case FormulaOpcode.ApplyStatus: return "Applies the status defined by this piece.";
                case FormulaOpcode.ApplyKnockback: return "Pushes the target using the graph direction and strength.";
                case FormulaOpcode.PackAction: return "Runs an action defined by the active WorldPack.";
                default: return "Processes formula graph data.";
            }
        }

        /// <summary>
        /// Builds the budget line. With a compiled preview formula it reports the piece count,
        /// footprint, potency, reach, costs and cooldown. Without one, it reports only the piece
        /// count and the bounding box of the stored cells, plus a prompt to clear errors.
        /// </summary>
        private string FormulaBudgetSummary()
        {
            var formula = _model.Preview?.Formula;
            int complexity, width, height;
            if (formula != null)
            {
                complexity = formula.Metrics.Complexity;
                width = formula.Metrics.Width;
                height = formula.Metrics.Height;
            }
            else
            {
                // While the graph does not compile, the footprint is measured
                // straight from the stored cells.
                complexity = _model?.Draft?.Cells?.Count ?? 0;
                width = height = 0;
                // Bounding box example: cells at (2,3), (5,3) and (4,7) give X 2–5 and Y 3–7, so
                // the footprint is 4 × 5. With no cells the footprint stays 0 × 0.
                if (complexity > 0)
                {
                    var cells = _model.Draft.Cells;
                    int minX = cells[0].Coordinate.X, maxX = minX, minY = cells[0].Coordinate.Y, maxY = minY;
                    for (int index = 1; index < cells.Count; index++)
                    {
                        var coordinate = cells[index].Coordinate;
                        if (coordinate.X < minX) minX = coordinate.X;
                        if (coordinate.X > maxX) maxX = coordinate.X;
                        if (coordinate.Y < minY) minY = coordinate.Y;
                        if (coordinate.Y > maxY) maxY = coordinate.Y;
                    }
                    width = (maxX - minX) + 1;
                    height = (maxY - minY) + 1;
                }
            }
            var budget = _model.Budget;
            var footprint = _vietnamese
                ? $"Số mảnh: {complexity}/{budget.MaximumComplexity} • Kích thước {width}×{height} (tối đa {budget.MaximumWidth}×{budget.MaximumHeight})"
                : $"Graph: {complexity}/{budget.MaximumComplexity} cells • Footprint {width}×{height}/{budget.MaximumWidth}×{budget.MaximumHeight}";
            // Potency, reach and cost exist only for a compiled graph.
            if (formula == null)
                return footprint + (_vietnamese
                    ? " • Chi phí và cường độ: sửa hết lỗi bên dưới để tính"
                    : " • Cost/potency: fix graph errors to calculate");
            // Potency, cooldown and costs below come from the compiled metrics, and the limits
            // come from the model's budget.
            var metrics = formula.Metrics;
            // Reach is computed in millimeters; present it in meters against the limit.
            var reach = metrics.ReachMillimeters / 1000f;
            // Both values are shown with the "0.#" format, so 12500 mm appears as 12.5 and 30000
            // mm as 30.
            var maxReach = budget.MaximumReachMillimeters / 1000f;
            var costLabels = "—";
            // Each cost is shown as its resource label and amount, joined with commas. A formula
            // without costs shows an em dash.
            if (formula.Costs.Count != 0)
            {
                var costLabelsBuffer = new string[formula.Costs.Count];
                for (int index = 0; index < formula.Costs.Count; index++)
                {
                    var cost = formula.Costs[index];
                    costLabelsBuffer[index] = ResourceLabel(cost.Resource) + " " + cost.Amount;
                }
                costLabels = string.Join(", ", costLabelsBuffer);
            }
            return footprint + (_vietnamese
                ? $" • Cường độ {metrics.Potency}/{budget.MaximumPotency} • Tầm {reach:0.#}/{maxReach:0.#} m • Chi phí {costLabels} • Hồi chiêu {metrics.CooldownTicks} nhịp"
                : $" • Potency {metrics.Potency}/{budget.MaximumPotency} • Reach {reach:0.#}/{maxReach:0.#} m • Cost {costLabels} • Cooldown {metrics.CooldownTicks} ticks");
        }

        /// <summary>
        /// An invalid key shows a built-in "Unknown". A resolver result that is null or blank falls
        /// back to the raw key value.
        /// </summary>
        private string ResolveContentName(ContentKey key)
        {
            if (!key.IsValid) return _vietnamese ? "Không xác định" : "Unknown";
            var resolved = _contentNameResolver != null ? _contentNameResolver(key) : key.Value;
            return string.IsNullOrWhiteSpace(resolved) ? key.Value : resolved;
        }

        /// <summary>
        /// Falls back to "#" plus the handle value when no resolver was bound or the resolver
        /// returns a blank name.
        /// </summary>
        private string ResourceLabel(ContentHandle handle)
        {
            if (_resourceLabelResolver == null) return "#" + handle.Value;
            var resolved = _resourceLabelResolver(handle);
            return string.IsNullOrWhiteSpace(resolved) ? "#" + handle.Value : resolved;
        }

        /// <summary>
        /// Combines the resolved diagnostic text, the cell coordinate when the code concerns a
        /// single cell, and a built-in hint on how to resolve it.
        /// </summary>
        private string FormulaDiagnosticSummary(FormulaDiagnostic diagnostic)
        {
            var text = Resolve(DiagnosticTextKey(diagnostic.Code));
            var location = IsCellDiagnostic(diagnostic.Code) ? $" [{diagnostic.Coordinate.X},{diagnostic.Coordinate.Y}]" : string.Empty;
            return text + location + " • " + FormulaDiagnosticFix(diagnostic.Code);
        }

        /// <summary>
        /// Built-in guidance per diagnostic code in the selected language. Any code not listed gets
        /// a generic sentence.
        /// </summary>
        private string FormulaDiagnosticFix(FormulaDiagnosticCode code)
        {
            if (_vietnamese)
            {
                switch (code)
                {
                    case FormulaDiagnosticCode.TooManyPieces: return "Bớt mảnh để nằm trong giới hạn ô.";
                    case FormulaDiagnosticCode.FootprintTooLarge: return "Đưa các mảnh gần nhau hoặc thu nhỏ graph.";
                    case FormulaDiagnosticCode.UnknownPiece: return "Thay mảnh không còn có trong content đang hoạt động.";
                    case FormulaDiagnosticCode.LockedPiece: return "Mở điều kiện của mảnh hoặc bỏ mảnh đó khỏi graph.";
                    case FormulaDiagnosticCode.InvalidLiteral: return "Sửa tham số về khoảng hợp lệ của mảnh.";
                    case FormulaDiagnosticCode.UnsafeTargetingChain: return "Đổi chuỗi chọn mục tiêu sang kiểu được phép.";
                    case FormulaDiagnosticCode.PortTypeMismatch: return "Nối hai cổng có cùng kiểu dữ liệu.";
                    case FormulaDiagnosticCode.MissingRequiredInput: return "Nối đầu vào bắt buộc tại ô được đánh dấu.";
                    case FormulaDiagnosticCode.BrokenConnector: return "Xoay hoặc di chuyển mảnh để hai cổng chạm đúng hướng.";
                    case FormulaDiagnosticCode.DataCycle: return "Ngắt vòng lặp dữ liệu trong graph.";
                    case FormulaDiagnosticCode.ActionCycle: return "Ngắt vòng lặp thực thi giữa các action.";
                    case FormulaDiagnosticCode.UnreachableAction: return "Nối action này vào đường thực thi có thể tới được.";
                    case FormulaDiagnosticCode.PotencyLimitExceeded: return "Giảm giá trị hoặc mảnh làm tăng cường độ.";
                    case FormulaDiagnosticCode.ReachLimitExceeded: return "Giảm tham số hoặc mảnh làm tăng tầm.";
                    default: return "Sửa graph tại vị trí được đánh dấu.";
                }
            }

            switch (code)
            {
                case FormulaDiagnosticCode.TooManyPieces: return "Remove pieces until the graph fits the cell budget.";
                case FormulaDiagnosticCode.FootprintTooLarge: return "Move pieces closer together or shrink the graph.";
                case FormulaDiagnosticCode.UnknownPiece: return "Replace the piece that is no longer in active content.";
                case FormulaDiagnosticCode.LockedPiece: return "Unlock the prerequisite or remove this piece.";
                case FormulaDiagnosticCode.InvalidLiteral: return "Move the parameter back inside the piece limits.";
                case FormulaDiagnosticCode.UnsafeTargetingChain: return "Use an allowed targeting chain.";
                case FormulaDiagnosticCode.PortTypeMismatch: return "Connect ports with matching value types.";
                case FormulaDiagnosticCode.MissingRequiredInput: return "Connect the required input at the marked cell.";
                case FormulaDiagnosticCode.BrokenConnector: return "Rotate or move the piece so adjacent ports face each other.";
                case FormulaDiagnosticCode.DataCycle: return "Break the circular data dependency.";
                case FormulaDiagnosticCode.ActionCycle: return "Break the action execution loop.";
                case FormulaDiagnosticCode.UnreachableAction: return "Connect this action to a reachable execution path.";
                case FormulaDiagnosticCode.PotencyLimitExceeded: return "Reduce values or pieces that increase potency.";
                case FormulaDiagnosticCode.ReachLimitExceeded: return "Reduce parameters or pieces that increase reach.";
                default: return "Fix the graph at the marked location.";
            }
        }

        /// <summary>
        /// The four budget codes (too many pieces, footprint, potency, reach) and any unlisted code
        /// return false, so their summaries carry no [x,y] coordinate.
        /// </summary>
        private static bool IsCellDiagnostic(FormulaDiagnosticCode code)
        {
            return code == FormulaDiagnosticCode.UnknownPiece ||
                   code == FormulaDiagnosticCode.LockedPiece ||
                   code == FormulaDiagnosticCode.InvalidLiteral ||
                   code == FormulaDiagnosticCode.UnsafeTargetingChain ||
                   code == FormulaDiagnosticCode.PortTypeMismatch ||
                   code == FormulaDiagnosticCode.MissingRequiredInput ||
                   code == FormulaDiagnosticCode.BrokenConnector ||
                   code == FormulaDiagnosticCode.DataCycle ||
                   code == FormulaDiagnosticCode.ActionCycle ||
                   code == FormulaDiagnosticCode.UnreachableAction;
        }

        /// <summary>
        /// Only arms the next cell click to place this piece. There is no rebuild here, so nothing
        /// on screen changes. A locked entry disarms any pending piece instead.
        /// </summary>
        private void OnCatalogClicked(AbilityFormulaPieceProjection piece)
        {
            if (!piece.IsLearned) {
                _hasPendingPiece = false;
                return;
            }
            _pendingPiece = piece.Piece;
            _hasPendingPiece = true;
        }

        /// <summary>
        /// Decides what a click means, in this order: place the pending piece; select an occupied
        /// cell; move the selected piece to this empty cell; or select the empty cell. The keyboard
        /// cursor always moves to the clicked cell, and Enter reaches this same method.
        /// </summary>
        private void OnCellClicked(FormulaCoordinate coordinate)
        {
            _keyboardCoordinate = coordinate;
            if (_hasPendingPiece)
            {
                // Place is called with zero for its two trailing arguments. If the model rejects
                // the placement, the piece stays armed so another cell can be tried. The flag is
                // cleared only after CommitModel has rebuilt the UI.
                try { CommitModel(_model.Place(_pendingPiece, coordinate, 0, 0)); _hasPendingPiece = false; }
                catch (InvalidOperationException) { }
                return;
            }
            // An occupied cell always wins over moving, even when another piece is selected.
            if (TryFindCell(coordinate, out var selected))
            {
                // Clicking an existing piece only selects it for adjustment.
                CommitModel(_model.SelectCell(coordinate));
                return;
            }
            // Move a selected piece into an empty cell. Invalid destinations
            // leave the draft untouched.
            if (_model.SelectedCoordinate.HasValue && TryFindCell(_model.SelectedCoordinate.Value, out selected))
            {
                try { CommitModel(_model.Move(_model.SelectedCoordinate.Value, coordinate)); }
                catch (InvalidOperationException) { }
                return;
            }
            // Selecting an empty cell clears the inspector back to its hint, because
            // BuildInspector finds no stored cell there.
            CommitModel(_model.SelectCell(coordinate));
        }

        private void SelectDiagnostic(int index)
        {
            try { CommitModel(_model.SelectDiagnostic(index)); }
            catch (ArgumentOutOfRangeException) { }
        }

        /// <summary>
        /// Public so a host can send commands without a keyboard. It ignores every command when
        /// unbound, when the value is not a defined command, and while any input field has focus,
        /// so typing or Backspace in the search or value box never moves the cursor or deletes a
        /// piece.
        /// </summary>
        public void HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand command)
        {
            if (_model == null || !Enum.IsDefined(typeof(AbilityFormulaEditorKeyboardCommand), command) || IsInputFieldFocused()) return;
            // Arrow commands clamp to 0–8 before the byte cast, so Left on column 0 stays at 0. Up
            // adds one to Y, because row 0 is laid out at the bottom of the board.
            switch (command)
            {
                // Arrow commands move only a transient, unsaved editor cursor.
                // Enter reuses the same placement/selection path as a click.
                case AbilityFormulaEditorKeyboardCommand.Left: MoveKeyboardCursor(new FormulaCoordinate((byte)Mathf.Max(0, _keyboardCoordinate.X - 1), _keyboardCoordinate.Y)); break;
                case AbilityFormulaEditorKeyboardCommand.Right: MoveKeyboardCursor(new FormulaCoordinate((byte)Mathf.Min((GridSideLength - 1), _keyboardCoordinate.X + 1), _keyboardCoordinate.Y)); break;
                case AbilityFormulaEditorKeyboardCommand.Up: MoveKeyboardCursor(new FormulaCoordinate(_keyboardCoordinate.X, (byte)Mathf.Min((GridSideLength - 1), _keyboardCoordinate.Y + 1))); break;
                case AbilityFormulaEditorKeyboardCommand.Down: MoveKeyboardCursor(new FormulaCoordinate(_keyboardCoordinate.X, (byte)Mathf.Max(0, _keyboardCoordinate.Y - 1))); break;
                case AbilityFormulaEditorKeyboardCommand.Enter: OnCellClicked(_keyboardCoordinate); break;
                case AbilityFormulaEditorKeyboardCommand.Rotate:
                    // Rotate and Delete act only on the model's selection, and only when it holds
                    // a stored cell. The keyboard cursor's position does not matter, and a
                    // rejected edit is ignored.
                    if (_model.SelectedCoordinate != null && TryFindCell(_model.SelectedCoordinate.Value, out _)) { try { CommitModel(_model.Rotate(_model.SelectedCoordinate.Value, 1)); } catch (InvalidOperationException) { } }
                    break;
                case AbilityFormulaEditorKeyboardCommand.Delete:
                    if (_model.SelectedCoordinate != null && TryFindCell(_model.SelectedCoordinate.Value, out _)) { try { CommitModel(_model.Delete(_model.SelectedCoordinate.Value)); } catch (InvalidOperationException) { } }
                    break;
                // Undo and Redo are checked against the model's availability flags first. A
                // rejected step leaves the current model in place.
                case AbilityFormulaEditorKeyboardCommand.Undo: if (_model.CanUndo) { try { CommitModel(_model.Undo()); } catch (InvalidOperationException) { } } break;
                case AbilityFormulaEditorKeyboardCommand.Redo: if (_model.CanRedo) { try { CommitModel(_model.Redo()); } catch (InvalidOperationException) { } } break;
            }
        }

        /// <summary>
        /// Repaints just the old and new cells instead of rebuilding. The previous cell is
        /// repainted even when the cursor did not move, so the first arrow press at an edge still
        /// shows the now-visible highlight.
        /// </summary>
        private void MoveKeyboardCursor(FormulaCoordinate replacement)
        {
            var previous = _keyboardCoordinate;
            _keyboardCoordinate = replacement;
            _keyboardCursorVisible = true;
            RefreshCellColor(previous);
            if (replacement != previous) RefreshCellColor(replacement);
        }

        /// <summary>
        /// Maps a coordinate to its row-major index; for example, (3, 2) becomes 2 * 9 + 3 = 21.
        /// Indices outside the list are ignored.
        /// </summary>
        private void RefreshCellColor(FormulaCoordinate coordinate)
        {
            // Row-major 9×9 cells.
            var index = (int)coordinate.Y * GridSideLength + (int)coordinate.X;
            if (index < 0 || index >= _cells.Count) return;
            var image = _cells[index].GetComponent<Image>();
            if (image != null) image.color = CellColor(coordinate);
        }

        /// <summary>
        /// The model selection takes priority over the keyboard cursor. The cursor colour shows
        /// only after an arrow key has made it visible.
        /// </summary>
        private Color CellColor(FormulaCoordinate coordinate)
        {
            if (_model.SelectedCoordinate == coordinate) return SelectedCellColor;
            if (_keyboardCursorVisible && _keyboardCoordinate == coordinate) return KeyboardCursorColor;
            return EmptyCellColor;
        }

        /// <summary>
        /// A null model, or the same instance handed back, changes nothing and raises no event.
        /// Otherwise the keyboard cursor follows any new selection, the UI is rebuilt, and
        /// ModelChanged fires afterwards so handlers see the new model already on screen.
        /// </summary>
        private void CommitModel(AbilityFormulaEditorModel replacement)
        {
            if (replacement == null || ReferenceEquals(replacement, _model)) return;
            _model = replacement;
            if (_model.SelectedCoordinate != null) _keyboardCoordinate = _model.SelectedCoordinate.Value;
            RebuildGeneratedUi();
            ModelChanged?.Invoke(_model);
        }

        /// <summary>
        /// Linear scan of the draft's stored cells, returning the first match. On a miss it returns
        /// false with a default cell.
        /// </summary>
        private bool TryFindCell(FormulaCoordinate coordinate, out AbilityFormulaCell cell)
        {
            for (int index = 0; index < _model.Draft.Cells.Count; index++)
                if (_model.Draft.Cells[index].Coordinate == coordinate) { cell = _model.Draft.Cells[index]; return true; }
            cell = default(AbilityFormulaCell);
            return false;
        }

        /// <summary>
        /// Treats input as focused in three cases: a field has reported Select without a later
        /// Deselect; the EventSystem's selected object lies inside an InputField; or any InputField
        /// under this view, inactive ones included, reports isFocused.
        /// </summary>
        private bool IsInputFieldFocused()
        {
            if (_literalInputFocused) return true;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null && EventSystem.current.currentSelectedGameObject.GetComponentInParent<InputField>() != null) return true;
            var fields = GetComponentsInChildren<InputField>(true);
            for (int index = 0; index < fields.Length; index++) if (fields[index].isFocused) return true;
            return false;
        }

        /// <summary>
        /// Returns the distinct categories in order of first appearance. That order defines what
        /// the category cycle steps through and what _catalogCategory indexes.
        /// </summary>
        private static List<FormulaPieceCategory> CollectDistinctCategories(IReadOnlyList<AbilityFormulaPieceProjection> entries)
        {
            var list = new List<FormulaPieceCategory>();
            for (int index = 0; index < entries.Count; index++)
            {
                var category = entries[index].Category;
                if (!list.Contains(category))
                {
                    list.Add(category);
                }
            }
            return list;
        }

        /// <summary>
        /// Throws when no entry has the category. RefreshCatalogEntries only passes categories
        /// collected from the same entries.
        /// </summary>
        private static ContentKey FindFirstCategoryTextKey(IReadOnlyList<AbilityFormulaPieceProjection> entries, FormulaPieceCategory category)
        {
            for (int index = 0; index < entries.Count; index++)
            {
                if (entries[index].Category == category)
                {
                    return entries[index].CategoryTextKey;
                }
            }
            throw new InvalidOperationException("Sequence contains no matching element.");
        }

        /// <summary>
        /// Silently drops a value when the UI has been rebuilt since the field was built, the cell
        /// is gone or holds another piece, the piece is not in the palette, the text is not an
        /// integer, or the number is outside the piece's range. For example, with range 1–10, "12"
        /// and "abc" are both ignored. A successful Configure goes through CommitModel and rebuilds
        /// the UI.
        /// </summary>
        private void CommitLiteral(FormulaCoordinate coordinate, ContentHandle expectedPiece, int generation, string value)
        {
            if (generation != _uiGeneration || !TryFindCell(coordinate, out var cell) || cell.Piece != expectedPiece || !_pieces.TryGetValue(cell.Piece, out var entry) || !int.TryParse(value, out int literal) || literal < entry.ParameterMinimum || literal > entry.ParameterMaximum) return;
            try { CommitModel(_model.Configure(coordinate, literal)); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Splits the root rect into a summary band along the bottom and a workspace above it, with
        /// the catalog on the left, the inspector on the right and a square board centred between
        /// them. Then it sizes the 81 cells. Worked example: on a 1280 × 720 root with no
        /// diagnostics, the band is 115.2 high, the workspace 556.8, the rails 230.4 wide and the
        /// board 556.8 square. Each cell is then (556.8 − 16) / 9 ≈ 60.1, below the 64 threshold.
        /// </summary>
        private void ApplyLayout()
        {
            var root = (RectTransform)transform;
            var totalWidth = Mathf.Max(1f, root.rect.width);
            var totalHeight = Mathf.Max(1f, root.rect.height);
            // A list of diagnostics gets 32% of the height, clamped to 216–280. Without
            // diagnostics the band takes 16%, clamped to 112–140.
            var diagnosticHeight = _diagnostics.Count > 0
                ? Mathf.Clamp(totalHeight * 0.32f, 216f, 280f)
                : Mathf.Clamp(totalHeight * 0.16f, 112f, 140f);
            var workspaceHeight = Mathf.Max(1f, totalHeight - diagnosticHeight - SummaryTitleHeight - Padding);
            var railWidth = Mathf.Clamp(totalWidth * 0.18f, 190f, 300f);
            // The board's width allowance is the total width minus both rails and 64 units of
            // margin. The board is then the smaller of this and the workspace height, so it stays
            // square.
            var gridSide = Mathf.Max(1f, totalWidth - SummaryTitleHeight - railWidth * 2f - SummaryTitleHeight);
            var squareSide = Mathf.Max(1f, Mathf.Min(gridSide, workspaceHeight));

            // Both side rails start above the summary band, leaving a 32-unit gap (Padding +
            // RegionGap), and run the full workspace height.
            SetRect(_catalog, new Vector2(Padding, diagnosticHeight + Padding + RegionGap), new Vector2(railWidth, workspaceHeight));
            SetRect(_inspector, new Vector2(totalWidth - Padding - railWidth, diagnosticHeight + Padding + RegionGap), new Vector2(railWidth, workspaceHeight));
            // The summary spans the full width minus 32 units, leaving 16 on each side.
            SetRect(_summary, new Vector2(Padding, Padding), new Vector2(totalWidth - SummaryTitleHeight, diagnosticHeight));
            // The board is centred horizontally across the whole root and vertically within the
            // workspace.
            SetRect(_grid, new Vector2((totalWidth - squareSide) / 2f, diagnosticHeight + Padding + RegionGap + (workspaceHeight - squareSide) / 2f), new Vector2(squareSide, squareSide));
            // Summary and catalog rows are remeasured here because their wrapping depends on
            // region widths that have just changed.
            LayoutSummary();
            LayoutCatalogEntries();

            // Eight 2-unit gaps sit between the nine cells, so the cells plus the gaps exactly
            // fill the board side.
            var cellSide = (squareSide - CellGap * (GridSideLength - 1)) / GridSideLength;
            for (int index = 0; index < _pieceNames.Count; index++)
                if (_pieceNames[index] != null) _pieceNames[index].lineSpacing = cellSide >= ReadableCellSize ? 0.85f : 0.25f;
            // Cells are placed from the board's bottom-left corner. For example, index 10 is (1,
            // 1), positioned one cell plus one gap in from the left and from the bottom.
            for (int index = 0; index < _cells.Count; index++)
            {
                var rect = _cells[index];
                var x = index % GridSideLength;
                var y = index / GridSideLength;
                SetRect(rect, new Vector2(x * (cellSide + CellGap), y * (cellSide + CellGap)), new Vector2(cellSide, cellSide));
            }
        }

        /// <summary>
        /// Stacks the summary top-down, 12 units in from the edges: the 32-unit title, then the
        /// budget text (at least 40 high, more when it wraps), then a diagnostic viewport filling
        /// the rest. Diagnostic rows inside it are stacked with measured heights of at least 38 and
        /// 2-unit gaps.
        /// </summary>
        private void LayoutSummary()
        {
            var width = Mathf.Max(1f, _summary.rect.width - SummaryPadding * 2f);
            var budgetHeight = _summaryBudget == null ? SummaryBudgetHeight : Mathf.Max(SummaryBudgetHeight, MeasureTextHeight(_summaryBudget.GetComponent<Text>(), width));
            if (_summaryTitle != null) SetTopLeftRect(_summaryTitle, SummaryPadding, SummaryPadding, Mathf.Max(1f, _summary.rect.width - SummaryPadding * 2f), SummaryTitleHeight);
            if (_summaryBudget != null) SetTopLeftRect(_summaryBudget, SummaryPadding, SummaryPadding + SummaryTitleHeight, Mathf.Max(1f, _summary.rect.width - SummaryPadding * 2f), budgetHeight);
            if (_diagnostics.Count == 0) return;
            var viewportHeight = Mathf.Max(1f, _summary.rect.height - SummaryPadding * 2f - SummaryTitleHeight - budgetHeight);
            SetTopLeftRect(_diagnosticViewport, SummaryPadding, SummaryPadding + SummaryTitleHeight + budgetHeight, width, viewportHeight);
            var y = 0f;
            for (int index = 0; index < _diagnostics.Count; index++)
            {
                var text = _diagnostics[index].GetComponent<Text>();
                var rowHeight = Mathf.Max(DiagnosticRowHeight, MeasureTextHeight(text, width));
                AnchorCatalogRow(_diagnostics[index], y, rowHeight);
                y += rowHeight + DiagnosticGap;
            }
            // The content is at least as tall as the viewport. Three 38-unit rows give 3 × 40 − 2
            // = 118, so in a taller viewport the content simply matches it.
            _diagnosticContent.sizeDelta = new Vector2(0f, Mathf.Max(viewportHeight, y - DiagnosticGap));
        }

        /// <summary>
        /// Detaching the old root first removes it from this transform's hierarchy right away. In
        /// play mode Destroy is deferred to the end of the frame, so without the detach, searches
        /// such as IsInputFieldFocused would still see the old fields until then. Outside play mode
        /// the old root is destroyed immediately.
        /// </summary>
        private void ReplaceGeneratedRoot()
        {
            if (_generatedRoot != null)
            {
                _generatedRoot.SetParent(null, false);
                if (Application.isPlaying) Destroy(_generatedRoot.gameObject);
                else DestroyImmediate(_generatedRoot.gameObject);
            }
            var generatedGameObject = new GameObject("GeneratedRoot", typeof(RectTransform));
            _generatedRoot = generatedGameObject.GetComponent<RectTransform>();
            _generatedRoot.SetParent(transform, false);
            _generatedRoot.anchorMin = Vector2.zero;
            _generatedRoot.anchorMax = Vector2.one;
            _generatedRoot.pivot = new Vector2(0.5f, 0.5f);
            _generatedRoot.offsetMin = Vector2.zero;
            _generatedRoot.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Each region uses bottom-left anchors and pivot to match SetRect. The board gets a darker
        /// fill than the side panels, and the background ignores raycasts so it does not block its
        /// own children's input.
        /// </summary>
        private RectTransform CreateRegion(string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(_generatedRoot, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            var image = go.GetComponent<Image>();
            image.color = name == "Grid" ? BoardColor : RegionGlass;
            image.raycastTarget = false;
            var outline = go.AddComponent<Outline>();
            outline.effectColor = RegionRim;
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            return rect;
        }

        /// <summary>
        /// Adds an image child under the given parent with the given colour. Callers set the
        /// anchors and size.
        /// </summary>
        private static Image CreateImage(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// Every generated text starts in the theme body font at size 14, wrapping horizontally and
        /// truncating vertically. Callers adjust style and placement afterwards.
        /// </summary>
        private static Text CreateText(Transform parent, string name, string value)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = 14;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.text = value;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }

        /// <summary>
        /// Builds a single-line InputField from an image background, a placeholder and a text
        /// child, with the initial value set. Select and Deselect triggers keep
        /// _literalInputFocused current for both the search box and the value box.
        /// </summary>
        private InputField CreateInputField(Transform parent, string name, string value)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(InputField));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = new Color(0.08f, 0.12f, 0.18f, 1f);
            var field = go.GetComponent<InputField>();
            field.targetGraphic = image;
            var placeholder = CreateText(go.transform, "Placeholder", string.Empty);
            ConfigureInputText(placeholder, IxdeZaUiTheme.TextSecondary);
            Stretch(placeholder.rectTransform);
            var text = CreateText(go.transform, "InputText", string.Empty);
            ConfigureInputText(text, IxdeZaUiTheme.TextPrimary);
            Stretch(text.rectTransform);
            field.textComponent = text;
            field.placeholder = placeholder;
            field.lineType = InputField.LineType.SingleLine;
            field.text = value;
            var trigger = go.AddComponent<EventTrigger>();
            trigger.triggers = new List<EventTrigger.Entry>();
            AddFocusTrigger(trigger, EventTriggerType.Select, true);
            AddFocusTrigger(trigger, EventTriggerType.Deselect, false);
            return field;
        }

        private void AddFocusTrigger(EventTrigger trigger, EventTriggerType eventType, bool focused)
        {
            var entry = new EventTrigger.Entry { eventID = eventType };
            // Each trigger sets the shared flag to its fixed value, true on Select and false on
            // Deselect.
            entry.callback.AddListener(_ => _literalInputFocused = focused);
            trigger.triggers.Add(entry);
        }

        /// <summary>
        /// Rich text is off so characters typed into a field are shown as written rather than read
        /// as markup.
        /// </summary>
        private static void ConfigureInputText(Text text, Color color)
        {
            text.raycastTarget = false;
            text.color = color;
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// Each code maps to its built-in text key, and the potency and reach codes reuse the
        /// budget keys. An unlisted code throws, which aborts BuildSummary and the rebuild around
        /// it.
        /// </summary>
        private static ContentKey DiagnosticTextKey(FormulaDiagnosticCode code)
        {
            switch (code)
            {
                case FormulaDiagnosticCode.TooManyPieces: return BuiltInLocalizationKeys.FormulaDiagComplexity;
                case FormulaDiagnosticCode.FootprintTooLarge: return BuiltInLocalizationKeys.FormulaDiagFootprint;
                case FormulaDiagnosticCode.UnknownPiece: return BuiltInLocalizationKeys.FormulaDiagUnknown;
                case FormulaDiagnosticCode.LockedPiece: return BuiltInLocalizationKeys.FormulaDiagLocked;
                case FormulaDiagnosticCode.InvalidLiteral: return BuiltInLocalizationKeys.FormulaDiagInvalidLiteral;
                case FormulaDiagnosticCode.UnsafeTargetingChain: return BuiltInLocalizationKeys.FormulaDiagUnsafeTarget;
                case FormulaDiagnosticCode.PortTypeMismatch: return BuiltInLocalizationKeys.FormulaDiagPortMismatch;
                case FormulaDiagnosticCode.MissingRequiredInput: return BuiltInLocalizationKeys.FormulaDiagMissingInput;
                case FormulaDiagnosticCode.BrokenConnector: return BuiltInLocalizationKeys.FormulaDiagBrokenConnector;
                case FormulaDiagnosticCode.DataCycle: return BuiltInLocalizationKeys.FormulaDiagDataCycle;
                case FormulaDiagnosticCode.ActionCycle: return BuiltInLocalizationKeys.FormulaDiagActionCycle;
                case FormulaDiagnosticCode.UnreachableAction: return BuiltInLocalizationKeys.FormulaDiagUnreachableAction;
                case FormulaDiagnosticCode.PotencyLimitExceeded: return BuiltInLocalizationKeys.FormulaBudgetPotency;
                case FormulaDiagnosticCode.ReachLimitExceeded: return BuiltInLocalizationKeys.FormulaBudgetReach;
                default: throw new ArgumentOutOfRangeException(nameof(code));
            }
        }

        /// <summary>
        /// Places rect by its bottom-left corner at position within the parent's bottom-left
        /// origin, with a fixed size.
        /// </summary>
        private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Places rect by its top-left corner, x units from the parent's left and y units down from
        /// its top, with a fixed size.
        /// </summary>
        private static void SetTopLeftRect(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Makes rect fill its parent exactly.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Anchors a port marker at the middle of the named cell edge and moves its centre 14 units
        /// inward. BuildPlacedPiece then scales that offset to fit the smaller marker. Any other
        /// direction throws.
        /// </summary>
        private static void SetPortPosition(RectTransform rect, FormulaDirection direction)
        {
            switch (direction)
            {
                case FormulaDirection.North:
                    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
                    rect.anchoredPosition = new Vector2(0f, -PortMarkerSize / 2f);
                    break;
                case FormulaDirection.East:
                    rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
                    rect.anchoredPosition = new Vector2(-PortMarkerSize / 2f, 0f);
                    break;
                case FormulaDirection.South:
                    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
                    rect.anchoredPosition = new Vector2(0f, PortMarkerSize / 2f);
                    break;
                case FormulaDirection.West:
                    rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
                    rect.anchoredPosition = new Vector2(PortMarkerSize / 2f, 0f);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(direction));
            }
            rect.pivot = new Vector2(0.5f, 0.5f);
        }

        /// <summary>
        /// Adds a symbol overlay that fills its parent marker, bound to the port's input or output
        /// role and its value type.
        /// </summary>
        private static AbilityFormulaPortSymbols CreatePortSymbols(Transform parent, AbilityFormulaPortProjection port)
        {
            var go = new GameObject("PortSymbols", typeof(RectTransform), typeof(CanvasRenderer), typeof(AbilityFormulaPortSymbols));
            go.transform.SetParent(parent, false);
            var symbols = go.GetComponent<AbilityFormulaPortSymbols>();
            Stretch(symbols.rectTransform);
            symbols.Bind(port.IsInput, port.ValueType);
            return symbols;
        }

        /// <summary>
        /// One fixed colour per value type, shared by the board markers and the inspector legend.
        /// An unlisted type throws and aborts the build.
        /// </summary>
        private static Color PortColor(FormulaValueType valueType)
        {
            switch (valueType)
            {
                case FormulaValueType.Number: return new Color(0.9f, 0.8f, 0.2f, 1f);
                case FormulaValueType.Vector: return new Color(0.3f, 0.8f, 1f, 1f);
                case FormulaValueType.Bool: return new Color(0.35f, 1f, 0.6f, 1f);
                case FormulaValueType.Entity: return new Color(1f, 0.5f, 0.3f, 1f);
                case FormulaValueType.Block: return new Color(0.8f, 0.4f, 1f, 1f);
                case FormulaValueType.Packed: return new Color(0.65f, 0.5f, 0.3f, 1f);
                case FormulaValueType.Result: return new Color(1f, 0.45f, 0.65f, 1f);
                case FormulaValueType.Area: return new Color(0.4f, 0.85f, 0.8f, 1f);
                default: throw new ArgumentOutOfRangeException(nameof(valueType));
            }
        }

        /// <summary>
        /// Every label lookup goes through the bound resolver. A null result is treated as an error
        /// and stops the build or refresh in progress.
        /// </summary>
        private string Resolve(ContentKey key)
        {
            var result = _labelResolver(key); if (result == null) throw new InvalidOperationException("The formula editor label resolver returned null."); return result;
        }

        private string ResolveDisplayName(string displayName)
        {
            // Name slots may store either literal player text or a localization key.
            if (!ContentKey.TryParse(displayName, out var key)) return displayName;
            // Parsed keys go through Resolve, so an unresolvable title key throws just as other
            // labels do.
            return Resolve(key);
        }
    }
}
