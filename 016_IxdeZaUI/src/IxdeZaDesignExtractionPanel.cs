/*
 * Builds and runs a Unity UI modal that lets the player name a design, pick one of four categories
 * and a pivot, and start exporting a 3D grid region. Create builds the whole control tree in code,
 * hides it, and then the host drives it: Bind and BindSelection supply callbacks, Present,
 * PresentSelection and SetSelectionBounds push state in, and button handlers such as Submit,
 * ApplyBounds and the undo/redo/reset actions call those callbacks back. Shared fields for
 * corners, counts and the exporting flag feed UpdateValidation and RefreshSelectionControls, which
 * set the error text and which buttons can be pressed. Layout is recomputed from the canvas and
 * safe-area size whenever the canvas rect changes. Build must run before any Present call, because
 * Present uses the built widgets directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    // A focused modal for turning the player-selected 3D region into a project design.
    [DisallowMultipleComponent]
    public sealed class IxdeZaDesignExtractionPanel : MonoBehaviour
    {
        /// <summary>
        /// Index order must match the display options added in MakeDropdown, because Category maps
        /// the dropdown's selected index straight into this array.
        /// </summary>
        private static readonly string[] Categories = { "tree", "house", "road", "structure" };
        private static readonly Color Ink = new Color(0.910f, 0.940f, 0.970f, 1f);
        private static readonly Color Muted = new Color(0.660f, 0.720f, 0.790f, 1f);
        private static readonly Color Accent = new Color(0.240f, 0.690f, 0.930f, 1f);
        private static readonly Color SurfaceColor = IxdeZaUiTheme.Surface;
        private static readonly Color Warning = new Color(1.000f, 0.670f, 0.400f, 1f);

        /// <summary>
        /// Required export callback, given the trimmed-free name text, category key and pivot; Bind
        /// rejects null for it, while every other callback may be null and simply disables its
        /// button.
        /// </summary>
        private Action<string, string, Vector3Int> _beginExport;
        private Action _cancel;
        private Action _close;
        private RectTransform _surface;
        private InputField _name;
        private InputField[] _pivot;
        private InputField[] _cornerA;
        private InputField[] _cornerB;
        private Dropdown _category;
        private Text _corners;
        private Text _bounds;
        private Text _status;
        private Text _validation;
        private Button _exportButton;
        private Text _exportLabel;
        private Text _selectionValidation;
        private Text _selectionMode;
        private Text _maskHint;
        private Text _includedLabel;
        private Text _excludedLabel;
        private Button _applyBoundsButton;
        private Button _editInGameButton;
        private Button _undoButton;
        private Button _redoButton;
        private Button _resetButton;
        private ScrollRect _formScroll;
        private RectTransform _formContent;
        private Button _cancelButton;
        private Vector2 _lastCanvasSize;
        /// <summary>
        /// A value of -1 means no layout has run yet, so the next LayoutResponsiveContent call
        /// cannot be skipped by its same-width check.
        /// </summary>
        private float _lastFormWidth = -1f;
        /// <summary>
        /// While true, every user action returns early and the inputs and selection buttons are
        /// made non-interactable.
        /// </summary>
        private bool _exporting;
        /// <summary>
        /// The box corners last set by Present or a successful ApplyBounds; both must have a value
        /// before box-mode export, editing in game or reset are allowed.
        /// </summary>
        private Vector3Int? _firstCorner;
        private Vector3Int? _secondCorner;
        /// <summary>
        /// The corners last written into the coordinate fields, compared in Present so fields are
        /// only rewritten when the host sends different corners and in-progress typing is left
        /// alone otherwise.
        /// </summary>
        private Vector3Int? _lastPresentedFirst;
        private Vector3Int? _lastPresentedSecond;
        private bool _hasPresentedBounds;
        /// <summary>
        /// Stays false until PresentSelection runs; until then the included and excluded counts are
        /// ignored by validation and by the reset guard.
        /// </summary>
        private bool _hasSelectionPresentation;
        private bool _dragSelectionMode;
        /// <summary>
        /// Starts at 1 rather than 0, but is only consulted once _hasSelectionPresentation is true,
        /// when PresentSelection overwrites it.
        /// </summary>
        private int _includedCount = 1;
        private int _excludedCount;
        private int _undoCount;
        private int _redoCount;
        private Func<Vector3Int, Vector3Int, string> _applyBounds;
        private Action _editInGame;
        private Action _undo;
        private Action _redo;
        private Action _reset;

        public bool IsOpen => gameObject.activeSelf;
        public string DesignName => _name == null ? string.Empty : _name.text;
        /// <summary>
        /// Falls back to the first key when the dropdown is missing or its index is outside the
        /// array, so the property never throws.
        /// </summary>
        public string Category => _category != null && _category.value >= 0 && _category.value < Categories.Length
            ? Categories[_category.value]
            : Categories[0];
        /// <summary>
        /// Any axis that does not parse as an int reads as 0 here; validation is what stops such a
        /// pivot from reaching export.
        /// </summary>
        public Vector3Int Pivot => new Vector3Int(ReadPivot(0), ReadPivot(1), ReadPivot(2));

        /// <summary>
        /// Stretches a new root to fill the parent, binds callbacks, builds the widgets and leaves
        /// the panel inactive, so the caller must call Show to display it.
        /// </summary>
        public static IxdeZaDesignExtractionPanel Create(Transform parent, Action<string, string, Vector3Int> beginExport, Action cancel, Action close)
        {
            if (parent == null) throw new ArgumentNullException(nameof(parent));
            var root = new GameObject("IxdeZaDesignExtractionPanel", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var rect = (RectTransform)root.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            var panel = root.AddComponent<IxdeZaDesignExtractionPanel>();
            panel.Bind(beginExport, cancel, close);
            panel.Build();
            root.SetActive(false);
            return panel;
        }

        /// <summary>
        /// Can be called again to swap callbacks; a null beginExport throws before any field
        /// changes.
        /// </summary>
        public void Bind(Action<string, string, Vector3Int> beginExport, Action cancel, Action close)
        {
            _beginExport = beginExport ?? throw new ArgumentNullException(nameof(beginExport));
            _cancel = cancel;
            _close = close;
        }

        /// <summary>
        /// Rebinds the selection callbacks and immediately refreshes the buttons, since each
        /// button's interactable state depends on its callback being non-null.
        /// </summary>
        public void BindSelection(
            Func<Vector3Int, Vector3Int, string> applyBounds,
            Action editInGame,
            Action undo,
            Action redo,
            Action reset)
        {
            _applyBounds = applyBounds;
            _editInGame = editInGame;
            _undo = undo;
            _redo = redo;
            _reset = reset;
            RefreshSelectionControls();
        }

        // Hide the manual box controls when the drag-only selector owns this dialog.
        public void EnableDragSelectionMode()
        {
            // Returns early on repeat calls, so the controls are hidden and relabelled only once.
            if (_dragSelectionMode) return;
            _dragSelectionMode = true;
            // These names must match the GameObject names given in Build and
            // BuildCoordinateInputs; a mismatch leaves that control visible without any error.
            string[] manualControlNames =
            {
                "BoundsHeading", "BoundsGuidance", "CornerALabel", "CornerBLabel",
                "CornerAXLabel", "CornerAYLabel", "CornerAZLabel",
                "CornerBXLabel", "CornerBYLabel", "CornerBZLabel",
                "CornerAX", "CornerAY", "CornerAZ", "CornerBX", "CornerBY", "CornerBZ",
                "SelectionValidation", "Corners", "Bounds", "ApplyBounds"
            };
            for (var i = 0; i < manualControlNames.Length; i++)
            {
                // Transform.Find with a plain name only searches direct children of the form
                // content, which is where Build places each of these controls.
                var control = _formContent == null ? null : _formContent.Find(manualControlNames[i]);
                if (control != null) control.gameObject.SetActive(false);
            }
            if (_maskHint != null)
            {
                _maskHint.text = "Giữ phải kéo để thêm • Giữ trái kéo để bớt • Thả chuột để áp dụng";
            }
            SetButtonLabel(_editInGameButton, "Chọn vùng trong game");
            SetButtonLabel(_resetButton, "Xóa vùng chọn");
            UpdateSelectionModeLabel();
            // Reuses the current form width, then clears the cached width so
            // LayoutResponsiveContent does not skip; in drag mode it places the mask heading at
            // 112 instead of below the hidden corner controls.
            var width = _lastFormWidth > 0f ? _lastFormWidth : 780f;
            _lastFormWidth = -1f;
            LayoutResponsiveContent(width);
            RefreshSelectionControls();
            UpdateValidation();
        }

        /// <summary>
        /// Negative counts are clamped to 0 before use, so undo or redo with a count of -3 shows 0
        /// and leaves its button disabled.
        /// </summary>
        public void PresentSelection(bool editingMask, int included, int excluded, int undoCount, int redoCount)
        {
            _hasSelectionPresentation = true;
            _includedCount = Math.Max(0, included);
            _excludedCount = Math.Max(0, excluded);
            _undoCount = Math.Max(0, undoCount);
            _redoCount = Math.Max(0, redoCount);
            UpdateSelectionModeLabel(editingMask);
            // The N0 format groups thousands using the current culture, for example 12345 shown
            // with a group separator.
            if (_includedLabel != null) _includedLabel.text = $"Được giữ: {_includedCount:N0}";
            if (_excludedLabel != null) _excludedLabel.text = $"Đã loại: {_excludedCount:N0}";
            if (_undoButton != null) SetButtonLabel(_undoButton, $"Hoàn tác ({_undoCount})");
            if (_redoButton != null) SetButtonLabel(_redoButton, $"Làm lại ({_redoCount})");
            RefreshSelectionControls();
            UpdateValidation();
        }

        /// <summary>
        /// Writes the corner fields and marks them as presented, so a later Present with the same
        /// corners will not overwrite them; _firstCorner and _secondCorner stay unchanged here.
        /// </summary>
        public void SetSelectionBounds(Vector3Int first, Vector3Int second)
        {
            SetCoordinateFields(_cornerA, first);
            SetCoordinateFields(_cornerB, second);
            _lastPresentedFirst = first;
            _lastPresentedSecond = second;
            _hasPresentedBounds = true;
            if (_selectionValidation != null) _selectionValidation.text = string.Empty;
        }

        public void ApplyBounds()
        {
            // Nothing happens while hidden, during export or without an applyBounds callback,
            // matching the button's disabled state.
            if (!IsOpen || _exporting || _applyBounds == null) return;
            // Corner fields use invariant-culture integer parsing, so blank text or a value past
            // the Int32 range fails here.
            if (!TryReadCorner(_cornerA, out var first) || !TryReadCorner(_cornerB, out var second))
            {
                SetSelectionIssue("Tọa độ góc A và B phải là số nguyên 32-bit có dấu.");
                return;
            }
            // Each axis is checked on its own: corners (0,0,0) and (63,10,5) pass, but (0,0,0) and
            // (64,0,0) give 65 cells on X and are rejected.
            if (!WithinAxisLimit(first.x, second.x) || !WithinAxisLimit(first.y, second.y) || !WithinAxisLimit(first.z, second.z))
            {
                SetSelectionIssue("Mỗi chiều của vùng chọn tối đa 64 ô; đổi hộp sẽ đặt lại mặt nạ và lịch sử.");
                return;
            }
            // The host callback returns an error message to show, or null or empty when it
            // accepted the box.
            var issue = _applyBounds(first, second);
            if (!string.IsNullOrEmpty(issue))
            {
                SetSelectionIssue(issue);
                return;
            }

            // Only after the host accepts are the corners stored and marked presented, so a
            // rejected box leaves the previous selection in place.
            _firstCorner = first;
            _secondCorner = second;
            _lastPresentedFirst = first;
            _lastPresentedSecond = second;
            _hasPresentedBounds = true;
            if (_selectionValidation != null) _selectionValidation.text = "";
            UpdateSelectionSummary();
            RefreshSelectionControls();
            UpdateValidation();
        }

        public void RequestEditInGame()
        {
            // In box mode a full pair of corners is needed; in drag mode editing in game is
            // allowed even with no box.
            if (!IsOpen || _exporting || (!_dragSelectionMode && (!_firstCorner.HasValue || !_secondCorner.HasValue))) return;
            _editInGame?.Invoke();
        }

        public void UndoSelection()
        {
            // Relies on the count from PresentSelection, so undo stays a no-op until the host
            // reports at least one step.
            if (!IsOpen || _exporting || _undoCount <= 0) return;
            _undo?.Invoke();
        }

        public void RedoSelection()
        {
            if (!IsOpen || _exporting || _redoCount <= 0) return;
            _redo?.Invoke();
        }

        public void ResetSelection()
        {
            // Also blocked once the host has reported both zero included and zero excluded cells,
            // the same case in which the reset button is disabled outside drag mode.
            if (!IsOpen || _exporting || (!_dragSelectionMode && (!_firstCorner.HasValue || !_secondCorner.HasValue) ||
                (_hasSelectionPresentation && _includedCount == 0 && _excludedCount == 0))) return;
            _reset?.Invoke();
        }

        /// <summary>
        /// Takes the host's full state on every call: the exporting flag and corners are always
        /// replaced, and all dependent text, interactability and validation are recomputed.
        /// </summary>
        public void Present(Vector3Int? first, Vector3Int? second, string status, bool exporting)
        {
            _exporting = exporting;
            _firstCorner = first;
            _secondCorner = second;

            // Nullable equality is lifted, so two nulls compare equal and null versus a value
            // compares unequal; the first call always writes because _hasPresentedBounds starts
            // false.
            if (!_hasPresentedBounds || first != _lastPresentedFirst || second != _lastPresentedSecond)
            {
                SetCoordinateFields(_cornerA, first);
                SetCoordinateFields(_cornerB, second);
                _lastPresentedFirst = first;
                _lastPresentedSecond = second;
                _hasPresentedBounds = true;
            }

            UpdateSelectionSummary();
            // A null, empty or whitespace status falls back to the idle text.
            _status.text = string.IsNullOrWhiteSpace(status) ? "Sẵn sàng" : status;
            _exportLabel.text = exporting ? "Đang xuất…" : "Xuất thiết kế";
            _name.interactable = !exporting;
            _category.interactable = !exporting;
            for (var i = 0; i < _pivot.Length; i++) _pivot[i].interactable = !exporting;
            // The corner fields lock during export along with the name, category and pivot inputs.
            SetCoordinateFieldsInteractable(!exporting);
            RefreshSelectionControls();
            UpdateValidation();
        }

        public void Show()
        {
            // Activating first matters because RefreshSelectionControls treats an inactive panel
            // as locked.
            gameObject.SetActive(true);
            RefreshSelectionControls();
            UpdateValidation();
        }

        public void Hide()
        {
            // After deactivation IsOpen is false, so the refresh disables every selection button.
            gameObject.SetActive(false);
            RefreshSelectionControls();
        }

        /// <summary>
        /// Writes invariant-culture text, which changes each pivot field's value and so triggers
        /// the UpdateValidation listener on each of the three fields.
        /// </summary>
        public void SetPivot(Vector3Int pivot)
        {
            _pivot[0].text = pivot.x.ToString(CultureInfo.InvariantCulture);
            _pivot[1].text = pivot.y.ToString(CultureInfo.InvariantCulture);
            _pivot[2].text = pivot.z.ToString(CultureInfo.InvariantCulture);
        }

        public void Submit()
        {
            // Rechecks the full submission rules rather than trusting the export button's state,
            // so calling Submit from code cannot bypass validation.
            if (!IsOpen || _exporting) return;
            if (!IsValidSubmission()) return;
            _beginExport?.Invoke(_name.text, Category, Pivot);
        }

        /// <summary>
        /// Only forwards to the host; this panel does not change its own exporting state, which the
        /// host is expected to send through Present.
        /// </summary>
        public void CancelExport() => _cancel?.Invoke();

        public void RequestClose()
        {
            // The callback is read before Hide so it runs after the panel is already inactive.
            var close = _close;
            Hide();
            close?.Invoke();
        }

        private void Build()
        {
            // Throws instead of building controls that would never render, since the panel has no
            // parent Canvas.
            if (GetComponentInParent<Canvas>() == null)
                throw new InvalidOperationException("The design extraction panel requires a parent Canvas.");
            var font = IxdeZaUiTheme.LoadBodyFont();
            // The 840x680 centred size is only a starting value; ResizeToCanvas at the end of
            // Build replaces it.
            _surface = Rect(transform, "Surface", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(840f, 680f));
            _surface.gameObject.AddComponent<Image>().color = SurfaceColor;
            var outline = _surface.gameObject.AddComponent<Outline>();
            outline.effectColor = IxdeZaUiTheme.HudBorderBright;
            outline.effectDistance = new Vector2(1f, -1f);

            // Title and close button are children of the surface, not of the scrolled form, so
            // they stay fixed while the form scrolls.
            Label(_surface, font, "Title", "Trích xuất thiết kế", 25, Ink, new Vector2(20f, -14f), new Vector2(380f, 42f), FontStyle.Bold);
            MakeButton(_surface, font, "Close", "×", new Vector2(-18f, -12f), new Vector2(42f, 42f), Muted)
                .onClick.AddListener(RequestClose);

            var scroll = Rect(_surface, "Scroll View", Vector2.zero, Vector2.zero, Vector2.zero);
            scroll.anchorMin = Vector2.zero;
            scroll.anchorMax = Vector2.one;
            // The bottom inset of 78 sits above the footer buttons, which end 60 units up (offset
            // 14 plus height 46), and the top inset of 68 clears the title row.
            scroll.offsetMin = new Vector2(18f, 78f);
            scroll.offsetMax = new Vector2(-18f, -68f);
            scroll.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, .08f);
            scroll.gameObject.AddComponent<RectMask2D>();

            _formScroll = scroll.gameObject.AddComponent<ScrollRect>();
            _formScroll.horizontal = false;
            _formScroll.vertical = true;
            _formScroll.movementType = ScrollRect.MovementType.Clamped;

            var viewport = Rect(scroll, "Viewport", Vector2.zero, Vector2.zero, Vector2.zero);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = Vector2.zero;
            viewport.gameObject.AddComponent<Image>().color = Color.clear;
            viewport.gameObject.AddComponent<RectMask2D>();
            // Content is anchored to the top edge and pivoted at its top, so increasing its height
            // extends it downward and the ScrollRect scrolls through it; its height is later set
            // by LayoutDesignDetails.
            var content = Rect(viewport, "Content", Vector2.zero, Vector2.zero, new Vector2(0f, 1200f));
            _formContent = content;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, 1200f);
            _formScroll.viewport = viewport;
            _formScroll.content = content;
            _formScroll.scrollSensitivity = 30f;
            BuildFormScrollbar(scroll, font);

            // These starting coordinates only give each control an initial place;
            // LayoutResponsiveContent repositions every laid-out control by name or reference.
            var y = -14f;
            var formWidth = 780f;
            Label(content, font, "Intro", "Cuộn để chỉnh vùng và xuất.", 14, Muted, new Vector2(20f, y), new Vector2(formWidth, 30f));
            y -= 42f;
            Label(content, font, "BoundsHeading", "Hộp vùng", 17, Ink, new Vector2(20f, y), new Vector2(formWidth, 26f), FontStyle.Bold);
            y -= 28f;
            Label(content, font, "BoundsGuidance", "Mỗi chiều tối đa 64 ô. Đổi hộp sẽ đặt lại mặt nạ và lịch sử hoàn tác.",
                13, Muted, new Vector2(20f, y), new Vector2(formWidth, 24f));
            y -= 38f;
            // The top passed is -y, a positive distance from the content's top edge, because
            // BuildCoordinateInputs negates it again.
            _cornerA = BuildCoordinateInputs(content, font, "A", "Góc A", -y, formWidth);
            y -= 90f;
            _cornerB = BuildCoordinateInputs(content, font, "B", "Góc B", -y, formWidth);
            _selectionValidation = Label(content, font, "SelectionValidation", "", 13, Warning, new Vector2(20f, -294f), new Vector2(formWidth, 34f));
            _corners = Label(content, font, "Corners", "Chưa chọn góc", 13, Ink, new Vector2(20f, -330f), new Vector2(formWidth, 26f));
            _bounds = Label(content, font, "Bounds", "Hãy chọn hai góc để bắt đầu.", 13, Muted, new Vector2(20f, -358f), new Vector2(formWidth, 26f));
            _applyBoundsButton = MakeButton(content, font, "ApplyBounds", "Áp dụng hộp",
                new Vector2(20f, -278f), new Vector2(150f, 42f), Accent);
            _applyBoundsButton.onClick.AddListener(ApplyBounds);

            // The mask section starts from a fixed offset of 448 rather than from the running y.
            y = 448f;
            Label(content, font, "MaskHeading", "Mặt nạ chọn ô", 17, Ink, new Vector2(20f, -y), new Vector2(formWidth, 26f), FontStyle.Bold);
            y += 30f;
            _selectionMode = Label(content, font, "SelectionMode", "Chế độ: chọn hộp", 14, Accent, new Vector2(20f, -y), new Vector2(240f, 26f));
            _includedLabel = Label(content, font, "IncludedCount", "Được giữ: 0", 14, Ink, new Vector2(270f, -y), new Vector2(170f, 26f));
            _excludedLabel = Label(content, font, "ExcludedCount", "Đã loại: 0", 14, Muted, new Vector2(450f, -y), new Vector2(170f, 26f));
            y += 44f;
            _editInGameButton = MakeButton(content, font, "EditInGame", "Chỉnh vùng trong game", new Vector2(-20f, -y), new Vector2(230f, 42f), Accent);
            _editInGameButton.onClick.AddListener(RequestEditInGame);
            _undoButton = MakeButton(content, font, "UndoSelection", "Hoàn tác (0)", new Vector2(-274f, -y), new Vector2(130f, 42f), new Color(.17f, .22f, .28f, 1f));
            _undoButton.onClick.AddListener(UndoSelection);
            _redoButton = MakeButton(content, font, "RedoSelection", "Làm lại (0)", new Vector2(-418f, -y), new Vector2(130f, 42f), new Color(.17f, .22f, .28f, 1f));
            _redoButton.onClick.AddListener(RedoSelection);
            _resetButton = MakeButton(content, font, "ResetSelection", "Đặt lại mặt nạ", new Vector2(-562f, -y), new Vector2(150f, 42f), new Color(.17f, .22f, .28f, 1f));
            _resetButton.onClick.AddListener(ResetSelection);
            y += 54f;
            _maskHint = Label(content, font, "MaskHint",
                "Trái: bỏ ô · Phải: chọn lại; ngoài hộp sẽ mở rộng và chọn toàn bộ phần mới · Shift: ô kề mặt · Ctrl+Z/Y: hoàn tác/làm lại · Enter: mở bảng.",
                12, Muted, new Vector2(20f, -y), new Vector2(formWidth, 22f));
            _maskHint.verticalOverflow = VerticalWrapMode.Overflow;
            y += 46f;

            Label(content, font, "DetailsHeading", "Thông tin thiết kế", 17, Ink, new Vector2(20f, -y), new Vector2(formWidth, 26f), FontStyle.Bold);
            y += 32f;
            Label(content, font, "NameLabel", "Tên thiết kế", 13, Muted, new Vector2(20f, -y), new Vector2(formWidth, 20f));
            y += 24f;
            _name = MakeInput(content, font, "DesignName", "Ví dụ: Nhà ven sông", new Vector2(20f, -y), new Vector2(formWidth, 42f));
            // Each name edit revalidates so the error text and export button follow the text as it
            // is typed.
            _name.onValueChanged.AddListener(_ => UpdateValidation());
            y += 58f;
            Label(content, font, "CategoryLabel", "Loại thiết kế", 13, Muted, new Vector2(20f, -y), new Vector2(formWidth, 20f));
            y += 24f;
            _category = MakeDropdown(content, font, new Vector2(20f, -y), new Vector2(formWidth, 42f));
            y += 56f;
            Label(content, font, "PivotLabel", "Điểm xoay · tọa độ lưới có dấu", 13, Muted, new Vector2(20f, -y), new Vector2(formWidth, 20f));
            y += 20f;
            _pivot = new InputField[3];
            var axes = new[] { "X", "Y", "Z" };
            for (var i = 0; i < 3; i++)
            {
                var x = 20f + i * (formWidth / 3f);
                Label(content, font, "PivotAxis" + axes[i], axes[i], 12, Muted, new Vector2(x, -(y + 2f)), new Vector2(24f, 18f));
                _pivot[i] = MakeInput(content, font, "Pivot" + axes[i], "0", new Vector2(x + 28f, -y), new Vector2(formWidth / 3f - 36f, 38f));
                // Pivot fields accept any text, unlike the corner fields which restrict input to
                // integers, so non-numeric pivots are caught only by validation.
                _pivot[i].contentType = InputField.ContentType.Standard;
                _pivot[i].onValueChanged.AddListener(_ => UpdateValidation());
            }
            // Status and validation labels are placed at the top of the scrolled content, above
            // the intro line, once layout runs.
            _status = Label(content, font, "Status", "Sẵn sàng", 12, Muted, new Vector2(20f, -14f), new Vector2(formWidth, 20f));
            _validation = Label(content, font, "Validation", "", 12, Warning, new Vector2(20f, -38f), new Vector2(formWidth, 20f));

            _cancelButton = MakeBottomButton(_surface, font, "Cancel", "Hủy", new Vector2(-184f, 14f), new Vector2(150f, 46f),
                new Color(0.17f, 0.22f, 0.28f, 1f));
            _cancelButton.onClick.AddListener(CancelExport);
            _exportButton = MakeBottomButton(_surface, font, "Export", "Xuất thiết kế", new Vector2(-20f, 14f),
                new Vector2(150f, 46f), Accent);
            _exportLabel = _exportButton.GetComponentInChildren<Text>();
            _exportButton.onClick.AddListener(Submit);
            // The first real layout happens here: ResizeToCanvas computes the surface size and
            // passes a content width to LayoutResponsiveContent.
            ResizeToCanvas();
            RefreshSelectionControls();
        }

        private void Update()
        {
            // Polls each frame and resizes only when the parent canvas rect size differs from the
            // one recorded at the last resize.
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var canvasRect = canvas.transform as RectTransform;
            if (canvasRect != null && canvasRect.rect.size != _lastCanvasSize) ResizeToCanvas();
        }

        private void ResizeToCanvas()
        {
            var canvas = GetComponentInParent<Canvas>();
            var canvasRect = canvas == null ? null : canvas.transform as RectTransform;
            if (canvasRect == null || _surface == null) return;
            _lastCanvasSize = canvasRect.rect.size;
            var safe = Screen.safeArea;
            var width = _lastCanvasSize.x;
            var height = _lastCanvasSize.y;
            // Scales the canvas size by the fraction of the screen inside the safe area and
            // centres the surface on that area; for example a 1920x1080 canvas with a full safe
            // area keeps 1920x1080 and a centre of (0.5, 0.5).
            if (Screen.width > 0 && Screen.height > 0)
            {
                width = _lastCanvasSize.x * safe.width / Screen.width;
                height = _lastCanvasSize.y * safe.height / Screen.height;
                var center = new Vector2(
                    Mathf.Clamp01((safe.xMin + safe.xMax) * .5f / Screen.width),
                    Mathf.Clamp01((safe.yMin + safe.yMax) * .5f / Screen.height));
                _surface.anchorMin = _surface.anchorMax = center;
            }
            // A 32-unit margin is kept and the result is clamped to at least 1 so the size never
            // goes zero or negative.
            var usableWidth = Mathf.Max(1f, width - 32f);
            var usableHeight = Mathf.Max(1f, height - 32f);
            // Caps at 880x720: a 1920x1080 canvas gives 880x720, while a 400-wide canvas gives a
            // surface 368 wide.
            _surface.sizeDelta = new Vector2(Mathf.Min(880f, usableWidth), Mathf.Min(720f, usableHeight));
            _surface.anchoredPosition = Vector2.zero;
            _surface.localScale = Vector3.one;
            // Form width is the surface width minus 36 and kept within 200..780, so an 880 surface
            // gives 780 and a 368 surface gives 332.
            var contentWidth = Mathf.Min(780f, Mathf.Max(200f, _surface.sizeDelta.x - 36f));
            LayoutResponsiveContent(contentWidth);
            // Surfaces 500 or wider use 150-unit footer buttons; narrower ones split the width,
            // for example 368 gives max(96, 159) = 159.
            var buttonWidth = _surface.sizeDelta.x >= 500f
                ? 150f
                : Mathf.Max(96f, (_surface.sizeDelta.x - 50f) * .5f);
            SetFooterButton(_exportButton, buttonWidth, 18f);
            // Export sits 18 from the right edge and Cancel at buttonWidth + 30, leaving a 12-unit
            // gap between them.
            SetFooterButton(_cancelButton, buttonWidth, buttonWidth + 30f);
        }

        private void LayoutResponsiveContent(float width)
        {
            // Skips work when the width changed by less than half a unit, which is why callers set
            // _lastFormWidth to -1 to force a pass.
            if (_formContent == null || width <= 0f || Mathf.Abs(width - _lastFormWidth) < .5f) return;
            _lastFormWidth = width;
            var fieldWidth = Mathf.Max(1f, width - 40f);

            SetTextLayout(_status, 20f, 14f, fieldWidth, 20f);
            SetTextLayout(_validation, 20f, 38f, fieldWidth, 22f);
            SetTextLayout("Intro", 20f, 70f, fieldWidth, 30f);

            // Two breakpoints choose the layout: below 430 every coordinate triple stacks
            // vertically, and below 660 the mask buttons leave their single row; 780 uses neither,
            // 600 uses only the second, 332 uses both.
            var compactSelection = width < 430f;
            float selectionTop;
            if (_dragSelectionMode)
            {
                selectionTop = 112f;
            }
            else
            {
                SetTextLayout("BoundsHeading", 20f, 112f, fieldWidth, 26f);
                SetTextLayout("BoundsGuidance", 20f, 140f, fieldWidth, 24f);
                // Stacking the corners adds 168 units to the selection height, which shifts the
                // mask section and everything below it by the same amount.
                var coordinateOffset = compactSelection ? 168f : 0f;
                LayoutCoordinateInputs(_cornerA, "A", 178f, width, compactSelection);
                LayoutCoordinateInputs(_cornerB, "B", compactSelection ? 336f : 268f, width, compactSelection);
                var controlsTop = compactSelection ? 502f : 334f;
                PositionButton(_applyBoundsButton, 20f, controlsTop, Mathf.Min(150f, fieldWidth), 42f);
                SetTextLayout(_selectionValidation, 20f, controlsTop + 56f, fieldWidth, 34f);
                SetTextLayout(_corners, 20f, controlsTop + 96f, fieldWidth, 26f);
                SetTextLayout(_bounds, 20f, controlsTop + 124f, fieldWidth, 26f);
                // In box mode the mask section starts at 504, or 672 when stacked; drag mode
                // starts it at 112 because the box controls are hidden.
                selectionTop = 504f + coordinateOffset;
            }
            SetTextLayout("MaskHeading", 20f, selectionTop, fieldWidth, 26f);

            var stackSelectionButtons = width < 660f;
            SetTextLayout(_selectionMode, 20f, selectionTop + 30f, stackSelectionButtons ? fieldWidth : 240f, 26f);
            float buttonsTop;
            float buttonHeight;
            float hintTop;
            float detailsTop;
            // Each branch sets where the buttons start, how tall the hint is and where the design
            // details start, so later sections never overlap earlier ones.
            if (!stackSelectionButtons)
            {
                SetTextLayout(_includedLabel, 270f, selectionTop + 30f, 170f, 26f);
                SetTextLayout(_excludedLabel, 450f, selectionTop + 30f, 170f, 26f);
                buttonsTop = selectionTop + 74f;
                LayoutMaskButtonsSingleRow(buttonsTop);
                hintTop = buttonsTop + 54f;
                buttonHeight = 42f;
                detailsTop = selectionTop + 174f;
            }
            else if (!compactSelection)
            {
                // Two half-width count labels with a 10-unit gap, for example 275 each at width
                // 600.
                var halfWidth = (fieldWidth - 10f) * .5f;
                SetTextLayout(_includedLabel, 20f, selectionTop + 58f, halfWidth, 26f);
                SetTextLayout(_excludedLabel, 30f + halfWidth, selectionTop + 58f, halfWidth, 26f);
                buttonsTop = selectionTop + 92f;
                LayoutMaskButtonsGrid(width, buttonsTop);
                hintTop = buttonsTop + 104f;
                buttonHeight = 48f;
                detailsTop = selectionTop + 246f;
            }
            else
            {
                SetTextLayout(_includedLabel, 20f, selectionTop + 58f, fieldWidth, 24f);
                SetTextLayout(_excludedLabel, 20f, selectionTop + 82f, fieldWidth, 24f);
                buttonsTop = selectionTop + 116f;
                LayoutMaskButtonsStack(width, buttonsTop);
                hintTop = buttonsTop + 204f;
                // The hint gets 104 units here because its text wraps much more at the narrowest
                // widths.
                buttonHeight = 104f;
                detailsTop = selectionTop + 438f;
            }
            // buttonHeight is passed as the hint label's height, not as a button height.
            SetTextLayout(_maskHint, 20f, hintTop, fieldWidth, buttonHeight);
            LayoutDesignDetails(detailsTop, width, compactSelection);
        }

        private void LayoutCoordinateInputs(InputField[] fields, string prefix, float top, float width, bool stack)
        {
            // Label names follow the "Corner" + prefix + "Label" scheme created in
            // BuildCoordinateInputs, so the lookup finds them by name.
            SetTextLayout("Corner" + prefix + "Label", 20f, top, width - 40f, 20f);
            var axes = new[] { "X", "Y", "Z" };
            if (stack)
            {
                for (var i = 0; i < fields.Length; i++)
                {
                    // Stacked layout uses one row per axis, 44 units apart, below the 24-unit
                    // corner label, with the input spanning from 56 to 20 units before the right
                    // edge.
                    var rowTop = top + 24f + i * 44f;
                    SetTextLayout("Corner" + prefix + axes[i] + "Label", 20f, rowTop + 9f, 28f, 18f);
                    PositionInput(fields[i], 56f, rowTop, width - 76f, 38f);
                }
                return;
            }

            // Three columns share the width with 6-unit gaps; at width 780 each column is about
            // 242.67 wide and starts at 20, 268.67 and 517.33.
            var singleWidth = (width - 52f) / 3f;
            for (var i = 0; i < fields.Length; i++)
            {
                var x = 20f + i * (singleWidth + 6f);
                SetTextLayout("Corner" + prefix + axes[i] + "Label", x, top + 24f, 24f, 18f);
                PositionInput(fields[i], x + 28f, top + 21f, singleWidth - 32f, 38f);
            }
        }

        private void LayoutDesignDetails(float top, float width, bool stack)
        {
            var fieldWidth = width - 40f;
            SetTextLayout("DetailsHeading", 20f, top, fieldWidth, 26f);
            SetTextLayout("NameLabel", 20f, top + 32f, fieldWidth, 20f);
            PositionInput(_name, 20f, top + 56f, fieldWidth, 42f);

            SetTextLayout("CategoryLabel", 20f, top + 114f, fieldWidth, 20f);
            // The dropdown is placed through PositionRect, which takes a negative y directly,
            // unlike the helpers that take a positive top.
            var categoryRect = _category.transform as RectTransform;
            PositionRect(categoryRect, 20f, -(top + 138f), fieldWidth, 42f);
            // The caption and arrow are children created in MakeDropdown and are resized to follow
            // the new dropdown width.
            var label = categoryRect.Find("Label");
            if (label != null) PositionRect(label as RectTransform, 12f, -2f, fieldWidth - 38f, 38f);
            var arrow = categoryRect.Find("DropdownArrow");
            if (arrow != null) ((RectTransform)arrow).anchoredPosition = new Vector2(fieldWidth - 32f, -2f);

            SetTextLayout("PivotLabel", 20f, top + 194f, fieldWidth, 20f);
            var axes = new[] { "X", "Y", "Z" };
            if (stack)
            {
                for (var i = 0; i < 3; i++)
                {
                    // Same stacked pattern as the corner inputs: one pivot axis per row, 44 units
                    // apart.
                    var rowTop = top + 216f + i * 44f;
                    SetTextLayout("PivotAxis" + axes[i], 20f, rowTop + 9f, 28f, 18f);
                    PositionInput(_pivot[i], 56f, rowTop, width - 76f, 38f);
                }
            }
            else
            {
                var singleWidth = (width - 40f) / 3f;
                for (var i = 0; i < 3; i++)
                {
                    var x = 20f + i * singleWidth;
                    SetTextLayout("PivotAxis" + axes[i], x, top + 216f, 24f, 18f);
                    PositionInput(_pivot[i], x + 28f, top + 214f, singleWidth - 36f, 38f);
                }
            }
            // Sets the scrollable height from the last section; at width 780 in box mode the
            // details start at 678, giving a content height of 948.
            _formContent.sizeDelta = new Vector2(0f, top + (stack ? 390f : 270f));
        }

        private void BuildFormScrollbar(RectTransform parent, Font font)
        {
            // The scrollbar is a child of the scroll view, anchored to its right edge and inset 8
            // units at the top and bottom.
            var scrollbar = Rect(parent, "Form Vertical Scrollbar", Vector2.zero, Vector2.zero, new Vector2(10f, 0f));
            scrollbar.anchorMin = new Vector2(1f, 0f);
            scrollbar.anchorMax = new Vector2(1f, 1f);
            scrollbar.pivot = new Vector2(1f, .5f);
            scrollbar.offsetMin = new Vector2(-14f, 8f);
            scrollbar.offsetMax = new Vector2(-4f, -8f);
            scrollbar.gameObject.AddComponent<Image>().color = new Color(0.04f, 0.07f, 0.10f, .75f);
            var widget = scrollbar.gameObject.AddComponent<Scrollbar>();
            widget.direction = Scrollbar.Direction.BottomToTop;
            widget.transition = Selectable.Transition.ColorTint;

            var handle = Rect(scrollbar, "Handle", Vector2.zero, Vector2.zero, Vector2.zero);
            handle.anchorMin = Vector2.zero;
            handle.anchorMax = Vector2.one;
            handle.offsetMin = new Vector2(1f, 1f);
            handle.offsetMax = new Vector2(-1f, -1f);
            var image = handle.gameObject.AddComponent<Image>();
            image.color = new Color(0.42f, 0.68f, 0.88f, 1f);
            widget.handleRect = handle;
            widget.targetGraphic = image;
            _formScroll.verticalScrollbar = widget;
            _formScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            // Negative spacing lets the permanent scrollbar overlap the viewport instead of
            // shrinking it.
            _formScroll.verticalScrollbarSpacing = -10f;
        }

        private void LayoutMaskButtonsSingleRow(float top)
        {
            // Buttons are placed left to right, each x advancing by its width plus 8.
            var buttons = new[] { _editInGameButton, _undoButton, _redoButton, _resetButton };
            var widths = new[] { 230f, 130f, 130f, 150f };
            var x = 20f;
            for (var i = 0; i < buttons.Length; i++)
            {
                PositionButton(buttons[i], x, top, widths[i], 42f);
                x += widths[i] + 8f;
            }
        }

        private void LayoutMaskButtonsGrid(float width, float top)
        {
            var buttons = new[] { _editInGameButton, _undoButton, _redoButton, _resetButton };
            var buttonWidth = (width - 50f) * .5f;
            for (var i = 0; i < buttons.Length; i++)
            {
                // Index i % 2 picks the column and i / 2 the row, giving a 2x2 grid; at width 600
                // each button is 275 wide at x 20 or 305, with rows 48 apart.
                PositionButton(buttons[i], 20f + (i % 2) * (buttonWidth + 10f), top + (i / 2) * 48f, buttonWidth, 42f);
            }
        }

        private void LayoutMaskButtonsStack(float width, float top)
        {
            var buttons = new[] { _editInGameButton, _undoButton, _redoButton, _resetButton };
            for (var i = 0; i < buttons.Length; i++)
            {
                // One full-width button per row, 48 units apart.
                PositionButton(buttons[i], 20f, top + i * 48f, width - 40f, 42f);
            }
        }

        private void SetTextLayout(string name, float x, float top, float width, float height)
        {
            // Finds only direct children of the form content; a missing name or a child without a
            // Text component is skipped silently.
            var transform = _formContent.Find(name);
            if (transform != null) SetTextLayout(transform.GetComponent<Text>(), x, top, width, height);
        }

        /// <summary>
        /// Every text is anchored and pivoted at the top-left, so top is a positive distance
        /// downward that becomes a negative y.
        /// </summary>
        private void SetTextLayout(Text text, float x, float top, float width, float height)
        {
            if (text == null) return;
            var rect = (RectTransform)text.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -top);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void PositionInput(InputField input, float x, float top, float width, float height)
        {
            if (input == null) return;
            PositionRect((RectTransform)input.transform, x, -top, width, height);
        }

        private static void PositionRect(RectTransform rect, float x, float y, float width, float height)
        {
            if (rect == null) return;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void PositionButton(Button button, float x, float top, float width, float height)
        {
            if (button == null) return;
            var rect = (RectTransform)button.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -top);
            rect.sizeDelta = new Vector2(width, height);
            // Keeps the button's child label the same size as the button so centred text stays
            // centred after resizing.
            ResizeButtonLabel(button, width, height);
        }

        private static void SetFooterButton(Button button, float width, float rightOffset)
        {
            if (button == null) return;
            var rect = (RectTransform)button.transform;
            rect.sizeDelta = new Vector2(width, 46f);
            // Footer buttons keep the bottom-right anchor from MakeBottomButton, so a negative x
            // moves them left from that corner.
            rect.anchoredPosition = new Vector2(-rightOffset, 14f);
            ResizeButtonLabel(button, width, 46f);
        }

        private static void ResizeButtonLabel(Button button, float width, float height)
        {
            var label = button.GetComponentInChildren<Text>();
            if (label != null) ((RectTransform)label.transform).sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Called after every change that can affect validity; returns early if Build has not yet
        /// created the validation label.
        /// </summary>
        private void UpdateValidation()
        {
            if (_validation == null) return;
            // Checks run in a fixed order and only the first failure is shown: empty name, name
            // over 64 characters, missing corners in box mode, zero kept cells after a
            // presentation, an unparseable pivot axis, then a pivot outside the box.
            var issue = string.IsNullOrWhiteSpace(_name.text)
                ? "Vui lòng nhập tên thiết kế."
                : _name.text.Length > 64
                    ? "Tên tối đa 64 ký tự."
                    : !_dragSelectionMode && (!_firstCorner.HasValue || !_secondCorner.HasValue)
                        ? "Vui lòng chọn đủ hai góc vùng."
                        : _hasSelectionPresentation && _includedCount <= 0
                            ? "Cần giữ lại ít nhất một ô để xuất thiết kế."
                            : !TryReadPivot(0, out _) || !TryReadPivot(1, out _) || !TryReadPivot(2, out _)
                                ? "Tọa độ điểm xoay phải là số nguyên 32-bit có dấu."
                                : !PivotInsideSelection()
                                    ? "Điểm xoay phải nằm trong vùng đã chọn."
                                    : string.Empty;
            _validation.text = issue;
            // The export button needs an empty issue, no export in progress and the same rules
            // rechecked through IsValidSubmission.
            if (_exportButton != null) _exportButton.interactable = !_exporting && issue.Length == 0 && IsValidSubmission();
        }

        private bool IsValidSubmission()
        {
            // Same rules as UpdateValidation, returning only a yes or no, so Submit can recheck
            // without touching the text.
            return !string.IsNullOrWhiteSpace(_name.text) &&
                   _name.text.Length <= 64 &&
                   (_dragSelectionMode || (_firstCorner.HasValue && _secondCorner.HasValue)) &&
                   (!_hasSelectionPresentation || _includedCount > 0) &&
                   TryReadPivot(0, out _) && TryReadPivot(1, out _) && TryReadPivot(2, out _) &&
                   PivotInsideSelection();
        }

        private bool PivotInsideSelection()
        {
            // Returns true when the box or the pivot is incomplete, leaving those cases to the
            // other checks; in drag mode with no corners the pivot is not range-checked at all.
            if (!_firstCorner.HasValue || !_secondCorner.HasValue ||
                !TryReadPivot(0, out var x) || !TryReadPivot(1, out var y) || !TryReadPivot(2, out var z))
                return true;
            var first = _firstCorner.Value;
            var second = _secondCorner.Value;
            // Corners may be given in either order; with (0,0,0) and (3,5,-2) the pivot must have
            // x 0..3, y 0..5 and z -2..0, inclusive.
            return x >= Math.Min(first.x, second.x) && x <= Math.Max(first.x, second.x) &&
                   y >= Math.Min(first.y, second.y) && y <= Math.Max(first.y, second.y) &&
                   z >= Math.Min(first.z, second.z) && z <= Math.Max(first.z, second.z);
        }

        private int ReadPivot(int axis) => TryReadPivot(axis, out var value) ? value : 0;

        private bool TryReadPivot(int axis, out int value)
        {
            // This overload parses with the current culture, unlike TryReadCorner, which uses the
            // invariant culture.
            return int.TryParse(_pivot[axis].text, out value);
        }

        private bool TryReadCorner(InputField[] fields, out Vector3Int value)
        {
            // value is reset first so every failed parse reports the default vector.
            value = default;
            if (fields == null || fields.Length != 3 ||
                !int.TryParse(fields[0].text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) ||
                !int.TryParse(fields[1].text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var y) ||
                !int.TryParse(fields[2].text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var z)) return false;
            value = new Vector3Int(x, y, z);
            return true;
        }

        private static bool WithinAxisLimit(int first, int second)
        {
            // Widening to long keeps the difference from overflowing for extreme ints; 0 and 63
            // give 64 cells and pass, 0 and 64 give 65 and fail.
            return Math.Abs((long)second - first) + 1L <= 64L;
        }

        private static void SetCoordinateFields(InputField[] fields, Vector3Int value)
        {
            if (fields == null || fields.Length != 3) return;
            // Invariant-culture text matches the invariant parsing in TryReadCorner, so written
            // values read back unchanged.
            fields[0].text = value.x.ToString(CultureInfo.InvariantCulture);
            fields[1].text = value.y.ToString(CultureInfo.InvariantCulture);
            fields[2].text = value.z.ToString(CultureInfo.InvariantCulture);
        }

        private static void SetCoordinateFields(InputField[] fields, Vector3Int? value)
        {
            if (!value.HasValue)
            {
                // A null corner clears the three fields, so the summary and fields both show an
                // unset corner.
                if (fields != null) for (var i = 0; i < fields.Length; i++) fields[i].text = string.Empty;
                return;
            }
            SetCoordinateFields(fields, value.Value);
        }

        private void SetCoordinateFieldsInteractable(bool interactable)
        {
            SetInteractable(_cornerA, interactable);
            SetInteractable(_cornerB, interactable);
        }

        private static void SetInteractable(InputField[] fields, bool interactable)
        {
            if (fields == null) return;
            for (var i = 0; i < fields.Length; i++) fields[i].interactable = interactable;
        }

        private void SetSelectionIssue(string issue)
        {
            if (_selectionValidation != null) _selectionValidation.text = issue ?? string.Empty;
        }

        private void UpdateSelectionSummary()
        {
            if (_corners == null) return;
            // With neither corner set a single prompt is shown; with at least one, each side shows
            // its coordinates or an unset marker.
            _corners.text = _firstCorner.HasValue || _secondCorner.HasValue
                ? (_firstCorner.HasValue ? "A  " + Format(_firstCorner.Value) : "A  chưa chọn") + "     " +
                  (_secondCorner.HasValue ? "B  " + Format(_secondCorner.Value) : "B  chưa chọn")
                : "Chưa chọn góc. Nhập A và B hoặc chọn vùng trong game.";

            if (_firstCorner.HasValue && _secondCorner.HasValue)
            {
                // Sizes count cells inclusively and use long so extreme corners cannot overflow;
                // (0,0,0) and (3,5,-2) give 4 × 6 × 3.
                var size = Math.Abs((long)_secondCorner.Value.x - _firstCorner.Value.x) + 1L;
                var height = Math.Abs((long)_secondCorner.Value.y - _firstCorner.Value.y) + 1L;
                var depth = Math.Abs((long)_secondCorner.Value.z - _firstCorner.Value.z) + 1L;
                _bounds.text = $"Kích thước: {size} × {height} × {depth} ô  ·  Điểm xoay phải nằm trong vùng";
            }
            else
            {
                _bounds.text = "Chọn đủ hai góc để xem kích thước vùng.";
            }
        }

        private void RefreshSelectionControls()
        {
            var hasBox = _firstCorner.HasValue && _secondCorner.HasValue;
            // A hidden panel or an export in progress locks every selection button, whatever the
            // counts or callbacks.
            var locked = _exporting || !IsOpen;
            if (_applyBoundsButton != null) _applyBoundsButton.interactable = !locked && _applyBounds != null;
            if (_editInGameButton != null) _editInGameButton.interactable = !locked && (_dragSelectionMode || hasBox) && _editInGame != null;
            if (_undoButton != null) _undoButton.interactable = !locked && _undoCount > 0 && _undo != null;
            if (_redoButton != null) _redoButton.interactable = !locked && _redoCount > 0 && _redo != null;
            // In box mode reset needs a full box and, once counts are presented, at least one
            // included or excluded cell; drag mode skips both conditions.
            if (_resetButton != null) _resetButton.interactable = !locked && (_dragSelectionMode || hasBox) && _reset != null &&
                (_dragSelectionMode || !_hasSelectionPresentation || _includedCount > 0 || _excludedCount > 0);
        }

        private void UpdateSelectionModeLabel(bool editingMask = true)
        {
            if (_selectionMode == null) return;
            // Drag mode always wins; otherwise the flag picks between the mask-editing and
            // box-choosing labels, and the no-argument call shows the mask-editing label.
            _selectionMode.text = _dragSelectionMode ? "Chế độ: kéo vùng" :
                editingMask ? "Chế độ: chỉnh mặt nạ" : "Chế độ: chọn hộp";
        }

        private static void SetButtonLabel(Button button, string text)
        {
            var label = button == null ? null : button.GetComponentInChildren<Text>();
            if (label != null) label.text = text;
        }

        private static string Format(Vector3Int value) => $"({value.x}, {value.y}, {value.z})";

        /// <summary>
        /// Creates a child with a RectTransform anchored and pivoted at the parent's top-left;
        /// callers usually override anchors, pivot and position afterwards.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 size)
        {
            var target = new GameObject(name, typeof(RectTransform));
            target.transform.SetParent(parent, false);
            var rect = (RectTransform)target.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // A width of exactly 560 or a height of exactly 520 gets a fixed starting offset; all
            // other sizes start at the anchor.
            rect.anchoredPosition = new Vector2(size.x == 560f ? -280f : 0f, size.y == 520f ? 260f : 0f);
            rect.sizeDelta = size;
            // For the object named Surface, anchorMin sets both anchors and anchorMax is used as
            // the pivot, with the position reset to zero.
            if (name == "Surface") { rect.anchorMin = rect.anchorMax = anchorMin; rect.pivot = anchorMax; rect.anchoredPosition = Vector2.zero; }
            return rect;
        }

        private static Text Label(Transform parent, Font font, string name, string value, int size, Color color,
            Vector2 topLeft, Vector2 dimensions, FontStyle style = FontStyle.Normal)
        {
            var rect = Rect(parent, name, Vector2.zero, Vector2.zero, dimensions);
            // Labels wrap horizontally and truncate vertically, so text longer than the set height
            // is cut off unless the caller changes the overflow, as Build does for the mask hint.
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = topLeft;
            var text = rect.gameObject.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.text = value;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }

        private static InputField MakeInput(Transform parent, Font font, string name, string placeholder, Vector2 topLeft, Vector2 dimensions)
        {
            var rect = Rect(parent, name, Vector2.zero, Vector2.zero, dimensions);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = topLeft;
            rect.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.15f, 0.19f, 1f);
            // Text and placeholder both stretch over the field with 10 units of horizontal and 4
            // of vertical padding.
            var textRect = Rect(rect, "Text", Vector2.zero, Vector2.zero, new Vector2(-20f, -8f));
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(10f, 4f);
            textRect.offsetMax = new Vector2(-10f, -4f);
            var text = textRect.gameObject.AddComponent<Text>();
            text.font = font;
            text.fontSize = 15;
            text.color = Ink;
            // Rich text is off so typed characters such as angle brackets show literally.
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            var placeholderRect = Rect(rect, "Placeholder", Vector2.zero, Vector2.zero, new Vector2(-20f, -8f));
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            placeholderRect.offsetMin = new Vector2(10f, 4f);
            placeholderRect.offsetMax = new Vector2(-10f, -4f);
            var placeholderText = placeholderRect.gameObject.AddComponent<Text>();
            placeholderText.font = font;
            placeholderText.fontSize = 15;
            placeholderText.fontStyle = FontStyle.Italic;
            placeholderText.color = Muted;
            placeholderText.text = placeholder;
            var input = rect.gameObject.AddComponent<InputField>();
            input.textComponent = text;
            input.placeholder = placeholderText;
            input.contentType = InputField.ContentType.Standard;
            input.lineType = InputField.LineType.SingleLine;
            return input;
        }

        private static InputField[] BuildCoordinateInputs(Transform parent, Font font, string prefix, string title, float top, float width)
        {
            // Child names built from the prefix and axis are the names used by
            // LayoutCoordinateInputs and EnableDragSelectionMode to find these controls.
            Label(parent, font, "Corner" + prefix + "Label", title, 13, Muted, new Vector2(20f, -top), new Vector2(width - 40f, 20f));
            var fields = new InputField[3];
            var axes = new[] { "X", "Y", "Z" };
            var singleWidth = (width - 52f) / 3f;
            for (var i = 0; i < fields.Length; i++)
            {
                var x = 20f + i * (singleWidth + 6f);
                Label(parent, font, "Corner" + prefix + axes[i] + "Label", axes[i], 12, Muted, new Vector2(x, -(top + 24f)), new Vector2(24f, 18f));
                fields[i] = MakeInput(parent, font, "Corner" + prefix + axes[i], "0", new Vector2(x + 28f, -(top + 21f)), new Vector2(singleWidth - 32f, 38f));
                fields[i].contentType = InputField.ContentType.Standard;
                // Integer character validation limits typing to digits and a leading minus, but
                // text set from code is not filtered, and the range is only checked by parsing in
                // ApplyBounds.
                fields[i].characterValidation = InputField.CharacterValidation.Integer;
                fields[i].lineType = InputField.LineType.SingleLine;
            }
            return fields;
        }

        private static Dropdown MakeDropdown(Transform parent, Font font, Vector2 topLeft, Vector2 dimensions)
        {
            var rect = Rect(parent, "Category", Vector2.zero, Vector2.zero, dimensions);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = topLeft;
            var root = rect.gameObject.AddComponent<Image>();
            root.color = new Color(0.12f, 0.15f, 0.19f, 1f);
            // The caption starts with placeholder text; RefreshShownValue below replaces it with
            // the selected option's display text.
            var label = Label(rect, font, "Label", "tree", 15, Ink,
                new Vector2(12f, -2f), new Vector2(dimensions.x - 38f, dimensions.y - 4f));
            var dropdown = rect.gameObject.AddComponent<Dropdown>();
            dropdown.targetGraphic = root;
            dropdown.captionText = label;
            dropdown.options = new List<Dropdown.OptionData>();
            // Display names are added in the same order as the Categories keys, so index 0 maps to
            // the first key and so on.
            var categories = new[] { "Cây", "Nhà", "Đường", "Công trình" };
            for (var i = 0; i < categories.Length; i++) dropdown.options.Add(new Dropdown.OptionData(categories[i]));

            var arrow = Label(rect, font, "DropdownArrow", "⌄", 18, Muted, new Vector2(dimensions.x - 32f, -2f),
                new Vector2(24f, dimensions.y - 4f));
            arrow.alignment = TextAnchor.MiddleCenter;

            // The template hangs just below the dropdown, 160 units tall, with content sized for
            // 36 units per category.
            var templateRect = Rect(rect, "Template", Vector2.zero, Vector2.zero, new Vector2(dimensions.x, 160f));
            templateRect.anchorMin = new Vector2(0f, 0f);
            templateRect.anchorMax = new Vector2(1f, 0f);
            templateRect.pivot = new Vector2(0f, 1f);
            templateRect.anchoredPosition = new Vector2(0f, -dimensions.y);
            templateRect.sizeDelta = new Vector2(0f, 160f);
            templateRect.gameObject.AddComponent<Image>().color = new Color(0.09f, 0.12f, 0.15f, 1f);
            var templateScroll = templateRect.gameObject.AddComponent<ScrollRect>();
            templateScroll.horizontal = false;
            var viewport = Rect(templateRect, "Viewport", Vector2.zero, Vector2.zero, Vector2.zero);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = Vector2.zero;
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = Color.clear;
            var content = Rect(viewport, "Content", Vector2.zero, Vector2.zero, new Vector2(0f, Categories.Length * 36f));
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, Categories.Length * 36f);
            templateScroll.viewport = viewport;
            templateScroll.content = content;

            // The single item with a Toggle and label is the pattern the Dropdown copies for each
            // option.
            var item = Rect(content, "Item", Vector2.zero, Vector2.zero, new Vector2(0f, 36f));
            item.anchorMin = new Vector2(0f, 1f);
            item.anchorMax = new Vector2(1f, 1f);
            item.pivot = new Vector2(.5f, 1f);
            var itemBack = item.gameObject.AddComponent<Image>();
            itemBack.color = new Color(0.14f, 0.19f, 0.24f, 1f);
            var toggle = item.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = itemBack;
            var itemLabelRect = Rect(item, "Item Label", Vector2.zero, Vector2.zero, Vector2.zero);
            itemLabelRect.anchorMin = Vector2.zero;
            itemLabelRect.anchorMax = Vector2.one;
            itemLabelRect.offsetMin = new Vector2(12f, 0f);
            itemLabelRect.offsetMax = new Vector2(-8f, 0f);
            var itemLabel = itemLabelRect.gameObject.AddComponent<Text>();
            itemLabel.font = font;
            itemLabel.fontSize = 14;
            itemLabel.color = Ink;
            itemLabel.alignment = TextAnchor.MiddleLeft;
            // The template must be inactive; the Dropdown shows copies of it only while the list
            // is open.
            templateRect.gameObject.SetActive(false);
            dropdown.template = templateRect;
            dropdown.itemText = itemLabel;
            dropdown.RefreshShownValue();
            dropdown.value = 0;
            return dropdown;
        }

        private static Button MakeButton(Transform parent, Font font, string name, string title, Vector2 anchored, Vector2 dimensions, Color color)
        {
            var rect = Rect(parent, name, Vector2.zero, Vector2.zero, dimensions);
            // Regular buttons anchor to the parent's top-right, so their positions are negative x
            // offsets from the right edge.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = anchored;
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // The label fills the button and is centred; only the close button uses the larger
            // 22-point size.
            Label(rect, font, "Label", title, name == "Close" ? 22 : 14, Ink, Vector2.zero, dimensions, FontStyle.Bold).alignment = TextAnchor.MiddleCenter;
            return button;
        }

        private static Button MakeBottomButton(Transform parent, Font font, string name, string title,
            Vector2 offset, Vector2 dimensions, Color color)
        {
            var button = MakeButton(parent, font, name, title, offset, dimensions, color);
            var rect = (RectTransform)button.transform;
            // Re-anchors to the bottom-right while keeping the anchored position from MakeButton,
            // so (-184, 14) is measured from that corner.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            return button;
        }

        private void OnDestroy()
        {
            // Clearing the callbacks stops the destroyed panel from keeping the host's delegates
            // and their targets referenced.
            _beginExport = null;
            _cancel = null;
            _close = null;
            _applyBounds = null;
            _editInGame = null;
            _undo = null;
            _redo = null;
            _reset = null;
        }
    }
}
