/*
 * Shows a side panel where the player restyles one skill's visual effect. Each stepper click edits
 * a working style, clamps it and marks it as the player's choice. The edit is stored through the
 * session when the draft has a valid id, and the preview and the rows are then redrawn. Open or
 * Refresh loads the style the session captures for a draft, and Automatic clears the stored choice
 * before loading again. A preview stage renders the composed effect into a texture, is ticked
 * every frame and is disposed when the panel closes, is disabled or is destroyed; the next load
 * rebuilds it. The widgets exist only after Create has run Build; without them RebuildRows does
 * nothing.
 */
using System;
using IxdeZa.Core.Simulation;
using IxdeZa.UI;
using IxdeZa.Vfx;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI.FormulaEditor
{
    /// <summary>
    /// The floating, reversible look editor for a skill's cast. It sits on top of the screen,
    /// drives a small live preview of the composed effect with the selected element's impact pulse,
    /// and reads and writes the player's choice through the game session.
    /// </summary>
    public sealed class AbilityVfxStylePanel : MonoBehaviour
    {
        /// <summary>
        /// Eight fixed primary and secondary colour pairs for the Colour stepper. _swatch indexes
        /// into this array, with -1 meaning the element's own colours, so the stepper cycles
        /// through Length + 1 positions.
        /// </summary>
        private static readonly (Color Primary, Color Secondary)[] Swatches =
        {
            (new Color32(255, 138, 32, 255), new Color32(90, 42, 34, 255)),
            (new Color32(92, 192, 255, 255), new Color32(36, 80, 122, 255)),
            (new Color32(180, 140, 255, 255), new Color32(58, 36, 112, 255)),
            (new Color32(255, 228, 138, 255), new Color32(160, 112, 32, 255)),
            (new Color32(124, 216, 80, 255), new Color32(30, 90, 46, 255)),
            (new Color32(255, 96, 150, 255), new Color32(110, 24, 64, 255)),
            (new Color32(122, 48, 192, 255), new Color32(26, 12, 44, 255)),
            (new Color32(240, 240, 240, 255), new Color32(90, 90, 110, 255)),
        };

        /// <summary>
        /// Set by Open and never cleared. With no session, Refresh does nothing and Load falls back
        /// to a default style.
        /// </summary>
        private IIxdeZaSkillVfxUiSession _session;
        /// <summary>
        /// The draft the style belongs to. A valid Id decides whether edits are saved and which
        /// status text is shown.
        /// </summary>
        private AbilityFormulaBlueprint _draft;
        /// <summary>
        /// Working copy that Change edits in place and re-clamps after each edit. CurrentStyle
        /// hands out clones, so outside code cannot alter it.
        /// </summary>
        private VfxSkillStyle _style;
        /// <summary>
        /// True when the style is the player's choice rather than the automatic one. It is set by
        /// the session on load and by any edit, and cleared by Automatic.
        /// </summary>
        private bool _custom;
        private bool _vietnamese;
        private VfxPreviewStage _stage;
        private RawImage _preview;
        private Text _status;
        private RectTransform _rows;
        private Font _font;
        /// <summary>
        /// Every Load resets this to -1, so after a reload the Colour stepper starts again from the
        /// element colours.
        /// </summary>
        private int _swatch = -1;

        /// <summary>
        /// Reads only the panel's own active flag, so it stays true while a parent is hidden.
        /// </summary>
        public bool IsOpen => gameObject.activeSelf;
        public VfxSkillStyle CurrentStyle => _style?.Clone();
        public bool IsCustom => _custom;

        /// <summary>
        /// Anchors the panel to the parent's right edge at full height, 390 units wide (offsets
        /// -400 to -10) and inset 78 below and 68 above. Build runs while the object is active, and
        /// the panel then stays hidden until Open.
        /// </summary>
        public static AbilityVfxStylePanel Create(RectTransform parent, bool vietnamese)
        {
            var host = new GameObject("Skill VFX Style Panel",
                typeof(RectTransform), typeof(Image));
            var rectangle = (RectTransform)host.transform;
            rectangle.SetParent(parent, false);
            rectangle.anchorMin = new Vector2(1f, 0f);
            rectangle.anchorMax = new Vector2(1f, 1f);
            rectangle.pivot = new Vector2(1f, 0.5f);
            rectangle.offsetMin = new Vector2(-400f, 78f);
            rectangle.offsetMax = new Vector2(-10f, -68f);
            var background = host.GetComponent<Image>();
            background.color = IxdeZaUiTheme.Background;
            // The background catches raycasts, so clicks on empty panel space do not reach what
            // lies beneath.
            background.raycastTarget = true;
            var edge = host.AddComponent<Outline>();
            edge.effectColor = IxdeZaUiTheme.SystemBorder;
            edge.effectDistance = new Vector2(2f, -2f);
            var panel = host.AddComponent<AbilityVfxStylePanel>();
            panel._vietnamese = vietnamese;
            panel.Build();
            host.SetActive(false);
            return panel;
        }

        /// <summary>
        /// The session is stored before Load so the capture can use it. Moving to the last sibling
        /// draws the panel above the parent's other children.
        /// </summary>
        public void Open(IIxdeZaSkillVfxUiSession session, AbilityFormulaBlueprint draft)
        {
            _session = session;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            Load(draft);
        }

        public void Refresh(AbilityFormulaBlueprint draft)
        {
            // A closed or never-opened panel ignores refreshes. A different draft, or one that is
            // not customised, is reloaded from the session.
            if (!IsOpen || _session == null) return;
            // A customised panel keeps its rows when the same draft comes back recompiled, so the
            // buttons under the pointer are not rebuilt and the player's choice stays as edited.
            if (_custom && draft != null && _draft != null && draft.Id == _draft.Id)
            {
                _draft = draft;
                return;
            }
            Load(draft);
        }

        public void Close()
        {
            // Deactivating runs OnDisable at once, which disposes and nulls the stage, so the
            // Dispose below meets null. Clearing the texture stops the RawImage from holding the
            // disposed stage's texture.
            gameObject.SetActive(false);
            _stage?.Dispose();
            _stage = null;
            if (_preview != null) _preview.texture = null;
        }

        // --- Core ---------------------------------------------------------------

        private void Load(AbilityFormulaBlueprint draft)
        {
            _draft = draft;
            // The session returns the style and reports through _custom whether it is the player's
            // choice. Clamped bounds the values before they are shown.
            _style = (_session?.CaptureSkillVfxStyle(draft, out _custom) ?? new VfxSkillStyle()).Clamped();
            _swatch = -1;
            ApplyToPreview();
        }

        private void Update()
        {
            // Unscaled time keeps the preview animating while the game's time scale is zero or
            // slowed.
            _stage?.Tick(Time.unscaledDeltaTime);
        }

        private void OnDisable()
        {
            // Covers deactivation by any path, not only Close. The next ApplyToPreview creates a
            // fresh stage.
            _stage?.Dispose();
            _stage = null;
        }

        private void OnDestroy()
        {
            _stage?.Dispose();
        }

        /// <summary>
        /// Every stepper routes through here. The edit mutates _style, Clamped re-bounds it as Load
        /// does, and the choice is marked custom. It is passed to SaveSkillVfxStyle only for a
        /// draft with a valid id, and then the preview and rows are redrawn.
        /// </summary>
        private void Change(Action<VfxSkillStyle> edit)
        {
            if (_style == null) return;
            edit(_style);
            _style = _style.Clamped();
            _custom = true;
            if (_draft != null && _draft.Id.IsValid) _session?.SaveSkillVfxStyle(_draft, _style);
            ApplyToPreview();
        }

        private void ResetToAutomatic()
        {
            // Passing null clears the stored choice for a draft with a valid id. Load then
            // recaptures the style from the session and resets the swatch.
            if (_draft != null && _draft.Id.IsValid) _session?.SaveSkillVfxStyle(_draft, null);
            _custom = false;
            Load(_draft);
        }

        private void ApplyToPreview()
        {
            if (_style == null) return;
            // The stage is created lazily on the first load after opening. In batch mode it is
            // skipped and _stage stays null, so the preview stays empty while the rows are still
            // rebuilt.
            if (_stage == null && !Application.isBatchMode)
            {
                _stage = new VfxPreviewStage(480, 270);
                if (_preview != null) _preview.texture = _stage.Texture;
            }
            // Each call recomposes the whole effect from the current style and pairs it with the
            // pulse chosen for its element.
            _stage?.Show(VfxSkillComposer.Compose(_style), PreviewPulse(_style.element));
            RebuildRows();
        }

        /// <summary>
        /// Elements not listed here get the plain status pulse in the preview.
        /// </summary>
        private static VfxPulseKind PreviewPulse(VfxElement element)
        {
            // Fire, Frost, Lightning, Shadow and Physical fall to the last arm and get None.
            return element switch
            {
                VfxElement.Holy or VfxElement.Nature => VfxPulseKind.Burst,
                VfxElement.Wind => VfxPulseKind.Shock,
                VfxElement.Arcane or VfxElement.Earth or VfxElement.Water => VfxPulseKind.Ring,
                _ => VfxPulseKind.None,
            };
        }

        // --- Construction -------------------------------------------------------

        private void Build()
        {
            // Loaded first because Label assigns _font to every text it makes.
            _font = IxdeZaUiTheme.LoadBodyFont();
            var content = (RectTransform)transform;

            // Stacks title, status, preview, rows and footer top to bottom. Children set only
            // their heights; widths stretch to the panel.
            var stack = gameObject.AddComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(12, 12, 12, 12);
            stack.spacing = 6f;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandHeight = false;
            stack.childForceExpandWidth = true;

            Label(content, _vietnamese ? "Hiệu ứng skill" : "Skill look", 18, FontStyle.Bold, 26f);
            // Starts empty; RebuildRows fills it on every redraw.
            _status = Label(content, string.Empty, 14, FontStyle.Normal, 36f);
            _status.color = IxdeZaUiTheme.TextSecondary;

            var previewObject = new GameObject("Preview", typeof(RectTransform), typeof(RawImage), typeof(LayoutElement));
            previewObject.transform.SetParent(content, false);
            _preview = previewObject.GetComponent<RawImage>();
            _preview.color = Color.white;
            _preview.raycastTarget = false;
            var previewSize = previewObject.GetComponent<LayoutElement>();
            // Fixed at 200 units. A flexible height of 0 leaves the extra space to the argument
            // rows.
            previewSize.preferredHeight = 200f;
            previewSize.flexibleHeight = 0f;

            var rowsObject = new GameObject("Arguments", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            rowsObject.transform.SetParent(content, false);
            _rows = (RectTransform)rowsObject.transform;
            var rowStack = rowsObject.GetComponent<VerticalLayoutGroup>();
            rowStack.spacing = 3f;
            rowStack.childControlWidth = true;
            rowStack.childControlHeight = true;
            rowStack.childForceExpandHeight = false;
            // A flexible height of 1 gives the row container all the vertical space left between
            // the preview and the footer.
            rowsObject.GetComponent<LayoutElement>().flexibleHeight = 1f;

            var footer = Row(content, 38f);
            // Both footer buttons have flexible width 1, so they split the footer evenly.
            Button(footer, _vietnamese ? "↺ Tự động" : "↺ Automatic", ResetToAutomatic, 1f);
            Button(footer, _vietnamese ? "× Đóng" : "× Close", Close, 1f);
        }

        private void RebuildRows()
        {
            // Rows are destroyed and rebuilt after every change, so the value labels and the
            // lambdas show the current style. Destroy takes effect later in the frame, so the
            // clicked button goes only after its handler returns.
            if (_rows == null || _style == null) return;
            for (var i = _rows.childCount - 1; i >= 0; i--)
            {
                Destroy(_rows.GetChild(i).gameObject);
            }

            // Uses the same condition Change uses before calling SaveSkillVfxStyle. The status
            // says the choice is kept only when edits were sent there.
            var saved = _draft != null && _draft.Id.IsValid;
            _status.text = _custom
                ? (_vietnamese
                    ? (saved ? "Do bạn chọn (đã lưu trên máy này)" : "Do bạn chọn. Lưu skill để giữ lựa chọn.")
                    : (saved ? "Your choice (kept on this computer)" : "Your choice. Save the skill to keep it."))
                : (_vietnamese ? "Tự động theo tên, mẫu và mảnh công thức" : "Automatic from name, template and pieces");

            Stepper(_vietnamese ? "Nguyên tố" : "Element", ElementName(_style.element),
                direction => Change(style =>
                {
                    style.element = Cycle(style.element, direction);
                    // Unless the player picked a fixed swatch, changing the element also swaps in
                    // that element's default primary and secondary colours.
                    if (!style.customColors)
                    {
                        style.primary = VfxSkillStyle.ElementPrimary(style.element);
                        style.secondary = VfxSkillStyle.ElementSecondary(style.element);
                    }
                }));
            Stepper(_vietnamese ? "Dạng bay" : "Flight", MotifName(_style.motif),
                direction => Change(style => style.motif = Cycle(style.motif, direction)));
            Stepper(_vietnamese ? "Va chạm" : "Impact", ImpactName(_style.impact),
                direction => Change(style => style.impact = Cycle(style.impact, direction)));
            // One cycle owns the colour so a selection always shows the colour it paints: Element
            // follows the chosen element, then the eight fixed colours, then back.
            Stepper(_vietnamese ? "Màu" : "Colour",
                _style.customColors ? (_vietnamese ? "Tùy chỉnh " : "Custom ") + (_swatch + 1) : (_vietnamese ? "Theo nguyên tố" : "Element"),
                direction => Change(style =>
                {
                    // With 8 swatches this cycles -1..7 modulo 9; the +10 shifts -1 to 0 and keeps
                    // the dividend positive for direction -1. From -1, › gives (-1+1+10)%9-1 = 0.
                    // From 7, › gives 18%9-1 = -1 (Element). From -1, ‹ gives 8%9-1 = 7.
                    _swatch = ((_swatch + direction + Swatches.Length + 2) % (Swatches.Length + 1)) - 1;
                    style.customColors = _swatch >= 0;
                    if (style.customColors)
                    {
                        style.primary = Swatches[_swatch].Primary;
                        style.secondary = Swatches[_swatch].Secondary;
                    }
                }),
                _style.customColors ? _style.primary : null);
            // Size, density and glow move 0.1 (10 percentage points) per click, and trail and
            // twist move 0.2. Clamped bounds the result after each step.
            Stepper(_vietnamese ? "Kích cỡ" : "Size", Percent(_style.size), direction => Change(style => style.size += direction * 0.1f));
            Stepper(_vietnamese ? "Mật độ" : "Density", Percent(_style.density), direction => Change(style => style.density += direction * 0.1f));
            Stepper(_vietnamese ? "Vệt bay" : "Trail", Percent(_style.trail), direction => Change(style => style.trail += direction * 0.2f));
            Stepper(_vietnamese ? "Độ sáng" : "Glow", Percent(_style.glow), direction => Change(style => style.glow += direction * 0.1f));
            Stepper(_vietnamese ? "Xoáy" : "Twist", Percent(_style.spiral), direction => Change(style => style.spiral += direction * 0.2f));
        }

        /// <summary>
        /// Builds one row in _rows. The name takes 1.1 shares of spare width and the value 1.3
        /// shares. The ‹ and › buttons are fixed at 30 units wide and pass -1 and +1 to step.
        /// </summary>
        private void Stepper(string label, string value, Action<int> step, Color? swatch = null)
        {
            var line = Row(_rows, 30f);
            var name = Label(line, label, 14, FontStyle.Normal, 30f);
            name.color = IxdeZaUiTheme.TextSecondary;
            name.GetComponent<LayoutElement>().flexibleWidth = 1.1f;
            Button(line, "‹", () => step(-1), 0f, 30f);
            var current = Label(line, value, 14, FontStyle.Bold, 30f);
            current.alignment = TextAnchor.MiddleCenter;
            current.GetComponent<LayoutElement>().flexibleWidth = 1.3f;
            if (swatch.HasValue) current.color = swatch.Value;
            Button(line, "›", () => step(1), 0f, 30f);
        }

        private RectTransform Row(Transform parent, float height)
        {
            // Setting both min and preferred height fixes the row's height in the parent's
            // vertical layout. Children are not force-expanded, so their flexibleWidth values
            // share the spare width.
            var element = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            element.transform.SetParent(parent, false);
            var stack = element.GetComponent<HorizontalLayoutGroup>();
            stack.spacing = 4f;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = false;
            stack.childAlignment = TextAnchor.MiddleLeft;
            var size = element.GetComponent<LayoutElement>();
            size.preferredHeight = height;
            size.minHeight = height;
            return (RectTransform)element.transform;
        }

        private Text Label(Transform parent, string text, int size, FontStyle style, float height)
        {
            // The text is not a raycast target, so clicks reach the buttons and background. Long
            // text wraps and is cut at the fixed height rather than growing the row.
            var element = new GameObject("Label", typeof(RectTransform), typeof(Text), typeof(LayoutElement));
            element.transform.SetParent(parent, false);
            var label = element.GetComponent<Text>();
            label.font = _font;
            label.fontSize = size;
            label.fontStyle = style;
            label.text = text;
            label.color = IxdeZaUiTheme.TextPrimary;
            label.alignment = TextAnchor.MiddleLeft;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            var bounds = element.GetComponent<LayoutElement>();
            bounds.preferredHeight = height;
            bounds.minHeight = height;
            return label;
        }

        /// <summary>
        /// With width 0, only flexibleWidth sizes the button. A positive width pins both preferred
        /// and minimum width.
        /// </summary>
        private void Button(Transform parent, string text, Action onClick, float flexibleWidth, float width = 0f)
        {
            var element = new GameObject("Button " + text, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            element.transform.SetParent(parent, false);
            var image = element.GetComponent<Image>();
            image.color = IxdeZaUiTheme.SurfaceRaised;
            var button = element.GetComponent<Button>();
            button.targetGraphic = image;
            IxdeZaUiTheme.ApplyButtonColors(button, IxdeZaUiVisualState.Normal);
            button.onClick.AddListener(() => onClick());
            var layout = element.GetComponent<LayoutElement>();
            layout.flexibleWidth = flexibleWidth;
            if (width > 0f)
            {
                layout.preferredWidth = width;
                layout.minWidth = width;
            }
            layout.preferredHeight = 30f;

            // The label is stretched over the whole button through its anchors, since the button
            // has no layout group to size it.
            var labelObject = Label(element.transform, text, 14, FontStyle.Bold, 30f);
            labelObject.alignment = TextAnchor.MiddleCenter;
            var labelRectangle = labelObject.rectTransform;
            labelRectangle.anchorMin = Vector2.zero;
            labelRectangle.anchorMax = Vector2.one;
            labelRectangle.offsetMin = Vector2.zero;
            labelRectangle.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Steps through the enum's values in Enum.GetValues order, which is sorted by underlying
        /// value, and wraps both ways. The double modulo keeps negative indexes in range: index 0,
        /// delta -1, 4 values gives (-1 % 4 + 4) % 4 = 3. A value not in the list has index -1, so
        /// › lands on the first value.
        /// </summary>
        private static T Cycle<T>(T value, int delta) where T : Enum
        {
            var all = (T[])Enum.GetValues(typeof(T));
            var index = Array.IndexOf(all, value);
            return all[((index + delta) % all.Length + all.Length) % all.Length];
        }

        /// <summary>
        /// Rounds to a whole percent, so 1.25 shows as "125%".
        /// </summary>
        private static string Percent(float value) => Mathf.RoundToInt(value * 100f) + "%";

        /// <summary>
        /// The English text is the enum name. The last arm labels every element not listed, and
        /// MotifName and ImpactName below work the same way.
        /// </summary>
        private string ElementName(VfxElement e) => _vietnamese ? e switch
        {
            VfxElement.Fire => "Lửa",
            VfxElement.Frost => "Băng",
            VfxElement.Lightning => "Sét",
            VfxElement.Holy => "Thánh quang",
            VfxElement.Nature => "Mộc",
            VfxElement.Earth => "Đất",
            VfxElement.Wind => "Gió",
            VfxElement.Shadow => "Bóng tối",
            VfxElement.Water => "Nước",
            VfxElement.Physical => "Vật lý",
            _ => "Bí thuật",
        } : e.ToString();

        private string MotifName(VfxMotif m) => _vietnamese ? m switch
        {
            VfxMotif.Shard => "Mảnh nhọn",
            VfxMotif.Arrow => "Mũi tên",
            VfxMotif.Spark => "Tia lửa điện",
            _ => "Quả cầu",
        } : m.ToString();

        private string ImpactName(VfxImpactShape i) => _vietnamese ? i switch
        {
            VfxImpactShape.Ring => "Vòng sóng",
            VfxImpactShape.Pillar => "Cột sáng",
            _ => "Nổ tung",
        } : i.ToString();
    }
}
