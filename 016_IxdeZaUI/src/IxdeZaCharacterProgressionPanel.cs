/*
 * Builds a right-docked, scrollable character progression sheet out of generated Unity UI objects
 * and turns button presses into progression actions sent to a session. Callers first push optional
 * status, equipment and undress data through the setters, which only store it. Bind then validates
 * its inputs and runs Rebuild, which tears down the previous generated hierarchy and creates the
 * surface, scroll view, content rows and layout in that order. Rows read the bound presentation
 * and turn content keys into display names through the supplied resolver. Allocate and retrain
 * clicks go through Submit, which executes the action on the session and reports the resulting
 * status through SubmissionCompleted without redrawing the panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    /// <summary>
    /// Holds no view until Bind is called; all generated objects live under one root child so a
    /// rebind can discard them in one step.
    /// </summary>
    public sealed class IxdeZaCharacterProgressionPanel : MonoBehaviour
    {
        private const float StatusBarHeight = 22f;
        /// <summary>
        /// Filled by SetStatus and drawn only while a status name is set, one bar per entry in
        /// stored order.
        /// </summary>
        private IxdeZaStatusBarView[] _statusBars = Array.Empty<IxdeZaStatusBarView>();
        private string _statusName;
        private string _statusTitle;
        /// <summary>
        /// Accent colour for section headings; StatusTrack is the empty background behind each
        /// status bar fill.
        /// </summary>
        private static readonly Color StatusAccent = new Color32(132, 214, 255, 255);
        private static readonly Color StatusTrack = new Color32(8, 16, 32, 255);
        private KeyValuePair<string, string>[] _equipmentRows = Array.Empty<KeyValuePair<string, string>>();
        /// <summary>
        /// Surface width rules used by ApplyResponsiveLayout: 24% of the panel width, kept between
        /// 420 and 460, but never wider than the panel minus a 16-unit margin on each side.
        /// </summary>
        private const float MaximumSurfaceWidth = 460f;
        private const float MinimumPreferredSurfaceWidth = 420f;
        private const float HorizontalScreenMargin = 16f;
        private const float VerticalScreenMargin = 16f;
        private const float SurfaceWidthRatio = 0.24f;
        private const float ContentPadding = 2f;
        private const float RowSpacing = 4f;
        private const float HeadingHeight = 28f;
        private const float SummaryHeight = 20f;
        /// <summary>
        /// Preferred heights handed to each row's LayoutElement, because the content's vertical
        /// layout group sizes its children from them.
        /// </summary>
        private const float AttributeRowHeight = 36f;
        private const float MasteryRowHeight = 36f;
        private const float UnlockRowHeight = 20f;
        private const float PrerequisiteRowHeight = 42f;

        /// <summary>
        /// Parent of everything this panel generates; replaced wholesale on each rebuild.
        /// </summary>
        private RectTransform _generatedRoot;
        private RectTransform _surface;
        private RectTransform _content;
        private IxdeZaCharacterProgressionPresentation _presentation;
        private IIxdeZaCharacterProgressionUiSession _session;
        private Func<ContentKey, string> _contentNameResolver;
        private IxdeZaCharacterProgressionLabels _labels;

        /// <summary>
        /// Stores status header data for the next rebuild without redrawing, so it must be called
        /// before Bind, or be followed by another Bind, to show up. The list is copied element by
        /// element, so later changes to the caller's list do not reach the panel; null and empty
        /// lists both become an empty array.
        /// </summary>
        public void SetStatus(
            string name,
            string title,
            IReadOnlyList<IxdeZaStatusBarView> bars)
        {
            _statusName = name;
            _statusTitle = title;
            if (bars == null || bars.Count == 0)
            {
                _statusBars = Array.Empty<IxdeZaStatusBarView>();
            }
            else
            {
                _statusBars = new IxdeZaStatusBarView[bars.Count];
                for (int index = 0; index < bars.Count; index++)
                {
                    _statusBars[index] = bars[index];
                }
            }
        }

        public int StatusBarCount
        {
            get { return _statusBars.Length; }
        }

        public IxdeZaCharacterProgressionPresentation CurrentPresentation
        {
            get { return _presentation; }
        }

        private string _equipmentHeading;
        private string _undressLabel;
        private Action _undress;
        /// <summary>
        /// Same storage-only contract as SetStatus: rows appear after the next Bind, and a null or
        /// empty list hides the whole equipment section, including the undress button.
        /// </summary>
        public void SetEquipment(string heading, IReadOnlyList<KeyValuePair<string, string>> rows)
        {
            _equipmentHeading = heading;
            if (rows == null || rows.Count == 0)
            {
                _equipmentRows = Array.Empty<KeyValuePair<string, string>>();
            }
            else
            {
                _equipmentRows = new KeyValuePair<string, string>[rows.Count];
                for (int index = 0; index < rows.Count; index++)
                {
                    _equipmentRows[index] = rows[index];
                }
            }
        }

        public int EquipmentRowCount
        {
            get { return _equipmentRows.Length; }
        }

        /// <summary>
        /// Stores the undress callback; a button for it is created only at the next rebuild, and
        /// only if equipment rows exist then.
        /// </summary>
        public void SetUndress(string label, Action undress)
        {
            _undressLabel = label;
            _undress = undress;
        }

        /// <summary>
        /// Runs the undress callback directly, without going through the button; returns false when
        /// none is set.
        /// </summary>
        public bool PressUndress()
        {
            if (_undress == null) return false;
            _undress();
            return true;
        }

        /// <summary>
        /// Raised after each allocate or retrain submission with the action that was sent and the
        /// status the session returned.
        /// </summary>
        public event Action<IxdeZaCharacterProgressionAction, IxdeZaPlayerUiSubmissionStatus> SubmissionCompleted;

        /// <summary>
        /// Checks all inputs and that the component sits on a RectTransform before storing
        /// anything, so a failed call leaves the previous binding untouched; then rebuilds the
        /// whole view. Calling it again with a new presentation is how the panel shows changed
        /// state.
        /// </summary>
        public void Bind(
            IxdeZaCharacterProgressionPresentation presentation,
            IIxdeZaCharacterProgressionUiSession session,
            Func<ContentKey, string> contentNameResolver,
            IxdeZaCharacterProgressionLabels labels)
        {
            if (presentation == null) throw new ArgumentNullException("presentation");
            if (session == null) throw new ArgumentNullException("session");
            if (contentNameResolver == null) throw new ArgumentNullException("contentNameResolver");
            if (labels == null) throw new ArgumentNullException("labels");
            if (!(transform is RectTransform)) throw new InvalidOperationException("The character progression panel requires a RectTransform.");

            _presentation = presentation;
            _session = session;
            _contentNameResolver = contentNameResolver;
            _labels = labels;
            Rebuild();
        }

        private void Rebuild()
        {
            // Order matters: content rows need the scroll content created by CreateSurface as
            // their parent, and the responsive layout needs both the surface and the filled
            // content to size the window.
            ReplaceGeneratedRoot();
            CreateSurface();
            BuildContent();
            ApplyResponsiveLayout();
            // Forces canvas and layout updates now so the content size fitter has computed its
            // height before anything reads it in the same frame.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        }

        /// <summary>
        /// Unity calls this when the panel's rect changes size; it can arrive before Bind, when no
        /// surface exists yet.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (_surface != null) ApplyResponsiveLayout();
        }

        private void ReplaceGeneratedRoot()
        {
            if (_generatedRoot != null)
            {
                // Detaching first takes the old root out of the hierarchy at once, because Destroy
                // only takes effect at the end of the frame and the old rows would otherwise still
                // count in this frame's layout.
                _generatedRoot.SetParent(null, false);
                // Destroy is deferred and meant for play mode; outside play mode the object is
                // removed with DestroyImmediate instead.
                if (Application.isPlaying) Destroy(_generatedRoot.gameObject);
                else DestroyImmediate(_generatedRoot.gameObject);
            }

            GameObject rootObject = CreateObject("CharacterProgressionGeneratedRoot", transform);
            _generatedRoot = rootObject.GetComponent<RectTransform>();
            Stretch(_generatedRoot);
        }

        private void CreateSurface()
        {
            GameObject surfaceObject = CreateObject("CharacterProgressionSurface", _generatedRoot, typeof(CanvasRenderer), typeof(Image));
            _surface = surfaceObject.GetComponent<RectTransform>();
            Image surface = surfaceObject.GetComponent<Image>();
            surface.raycastTarget = false;
            IxdeZaUiSystemWindow.Apply(_surface, null, 50f, true);

            GameObject scrollObject = CreateObject("CharacterProgressionScroll", _surface, typeof(ScrollRect));
            RectTransform scrollRect = scrollObject.GetComponent<RectTransform>();
            // The scroll view fills the surface with a 16-unit inset on every side.
            Stretch(scrollRect, 16f);
            ScrollRect scroll = scrollObject.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 32f;

            // The mask clips rows scrolled outside the viewport; its image is nearly transparent
            // but stays a raycast target so drags and wheel input over empty space still reach the
            // scroll rect, while the mask graphic itself is hidden.
            GameObject viewportObject = CreateObject("Viewport", scrollRect, typeof(CanvasRenderer), typeof(Image), typeof(Mask));
            RectTransform viewport = viewportObject.GetComponent<RectTransform>();
            Stretch(viewport);
            Image viewportImage = viewportObject.GetComponent<Image>();
            viewportImage.color = new Color(1f, 1f, 1f, 0.01f);
            viewportImage.raycastTarget = true;
            viewportObject.GetComponent<Mask>().showMaskGraphic = false;

            // Content is pinned to the top edge and spans the viewport width; with the size fitter
            // on preferred height it grows downward as rows are added, which is what gives the
            // scroll rect something to scroll.
            GameObject contentObject = CreateObject("Content", viewport, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            _content = contentObject.GetComponent<RectTransform>();
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = Vector2.zero;

            VerticalLayoutGroup layout = contentObject.GetComponent<VerticalLayoutGroup>();
            // RectOffset takes integers, so the 2-unit padding is cast.
            layout.padding = new RectOffset(
                (int)ContentPadding,
                (int)ContentPadding,
                (int)ContentPadding,
                (int)ContentPadding);
            layout.spacing = RowSpacing;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = contentObject.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = viewport;
            scroll.content = _content;
        }

        /// <summary>
        /// Adds rows top to bottom in a fixed order: title, optional status block, summary lines,
        /// optional equipment block, attributes, masteries, knowledge, titles, unmet prerequisites,
        /// then the retrain button.
        /// </summary>
        private void BuildContent()
        {
            Text title = AddText(
                "PanelTitle",
                "[ " + _labels.PanelTitle + " ]",
                28,
                FontStyle.Normal,
                38f,
                IxdeZaUiTheme.Gold);
            title.font = IxdeZaUiTheme.LoadHeadingFont();
            title.verticalOverflow = VerticalWrapMode.Overflow;

            // Status title and bars depend on the name: with no name, neither is drawn even if
            // they were set.
            if (!string.IsNullOrEmpty(_statusName))
            {
                AddText("StatusName", _statusName, 18, FontStyle.Bold, HeadingHeight);
                if (!string.IsNullOrEmpty(_statusTitle))
                    AddText("StatusTitle", _statusTitle, 14, FontStyle.Normal, SummaryHeight, IxdeZaUiTheme.HudGold);
                for (int index = 0; index < _statusBars.Length; index++)
                    AddStatusBar(index, _statusBars[index]);
            }

            AddText("SummaryPoints",
                Pair(_labels.UnspentPointsLabel, Number(_presentation.UnspentAttributePoints)),
                14, FontStyle.Normal, SummaryHeight);
            AddText("SummaryGuild",
                Pair(
                    _labels.GuildAvailabilityLabel,
                    _presentation.CanRetrainAtGuild
                        ? _labels.GuildAvailableLabel
                        : _labels.GuildUnavailableLabel),
                14, FontStyle.Normal, SummaryHeight);

            if (_equipmentRows.Length > 0)
            {
                AddHeading("EquipmentHeading", _equipmentHeading ?? string.Empty);
                for (int index = 0; index < _equipmentRows.Length; index++)
                    AddText("EquipmentRow_" + index.ToString(CultureInfo.InvariantCulture),
                        Pair(_equipmentRows[index].Key, _equipmentRows[index].Value),
                        14, FontStyle.Normal, SummaryHeight);
                if (_undress != null)
                {
                    Button undress = AddButton("UndressButton", _undressLabel ?? string.Empty);
                    // Reads the field at click time, so a later SetUndress with a null callback
                    // makes this button do nothing rather than call the old callback.
                    undress.onClick.AddListener(delegate
                    {
                        var action = _undress;
                        if (action != null) action();
                    });
                }
            }

            AddHeading("AttributesHeading", _labels.AttributesHeading);
            for (int index = 0; index < _presentation.Attributes.Count; index++)
                AddAttributeRow(index, _presentation.Attributes[index]);

            AddHeading("MasteriesHeading", _labels.MasteriesHeading);
            for (int index = 0; index < _presentation.Masteries.Count; index++)
                AddMasteryRow(index, _presentation.Masteries[index]);

            AddHeading("KnowledgeHeading", _labels.KnowledgeHeading);
            // An empty section shows the empty label instead of a bare heading; the loop below
            // then adds nothing.
            if (_presentation.Knowledge.Count == 0)
                AddEmpty("KnowledgeEmpty");
            for (int index = 0; index < _presentation.Knowledge.Count; index++)
                AddUnlockRow("KnowledgeRow_" + index.ToString(CultureInfo.InvariantCulture), _presentation.Knowledge[index].Key);

            AddHeading("TitlesHeading", _labels.TitlesHeading);
            if (_presentation.Titles.Count == 0)
                AddEmpty("TitlesEmpty");
            for (int index = 0; index < _presentation.Titles.Count; index++)
                AddUnlockRow("TitleRow_" + index.ToString(CultureInfo.InvariantCulture), _presentation.Titles[index].Key);

            AddHeading("PrerequisitesHeading", _labels.UnmetPrerequisitesHeading);
            if (_presentation.UnmetPrerequisites.Count == 0)
                AddEmpty("PrerequisitesEmpty");
            for (int index = 0; index < _presentation.UnmetPrerequisites.Count; index++)
                AddPrerequisiteRow(index, _presentation.UnmetPrerequisites[index]);

            // Always present, but clickable only when the presentation allows guild retraining;
            // otherwise an explanation line follows it.
            Button retrain = AddButton("RetrainButton", _labels.RetrainLabel);
            retrain.interactable = _presentation.CanRetrainAtGuild;
            // The revision is read from the bound presentation when the button is clicked, not
            // when it is built.
            retrain.onClick.AddListener(delegate
            {
                Submit(IxdeZaCharacterProgressionAction.RetrainAttributes(_presentation.ProgressionRevision));
            });
            if (!_presentation.CanRetrainAtGuild)
                AddText("RetrainExplanation", _labels.GuildOnlyExplanation, 14, FontStyle.Normal, SummaryHeight, IxdeZaUiTheme.TextSecondary);
        }

        /// <summary>
        /// One horizontal row: the name takes the leftover width (preferred 0, flexible 1), the
        /// rank reading a fixed 130 units and the allocate button 120 units.
        /// </summary>
        private void AddAttributeRow(int index, IxdeZaAttributeUiSnapshot attribute)
        {
            GameObject rowObject = CreateObject(
                "AttributeRow_" + index.ToString(CultureInfo.InvariantCulture),
                _content,
                typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            RectTransform row = rowObject.GetComponent<RectTransform>();
            LayoutElement rowLayout = rowObject.GetComponent<LayoutElement>();
            rowLayout.preferredHeight = AttributeRowHeight;
            HorizontalLayoutGroup horizontal = rowObject.GetComponent<HorizontalLayoutGroup>();
            horizontal.spacing = 10f;
            horizontal.childAlignment = TextAnchor.MiddleLeft;
            horizontal.childControlHeight = true;
            horizontal.childControlWidth = true;
            horizontal.childForceExpandHeight = true;
            horizontal.childForceExpandWidth = false;

            Text name = CreateText(row, "AttributeName", Resolve(attribute.AttributeKey));
            ConfigureLayout(name.gameObject, 0f, 1f);
            // For example, rank 3 of maximum 5 reads as the rank label followed by ": 3 / 5".
            Text rank = CreateText(row, "AttributeRank",
                Pair(_labels.RankLabel, Number(attribute.Rank) + " / " + Number(attribute.MaximumRank)));
            rank.alignment = TextAnchor.MiddleRight;
            ConfigureLayout(rank.gameObject, 130f, 0f);

            Button allocate = CreateButton(row, "AttributeAllocate_" + index.ToString(CultureInfo.InvariantCulture), _labels.AllocateLabel);
            ConfigureLayout(allocate.gameObject, 120f, 0f);
            // Allocation needs at least one unspent point and a rank below the maximum; for
            // example, rank 5 of 5 leaves the button disabled even when points are left to spend.
            allocate.interactable = _presentation.UnspentAttributePoints > 0
                && attribute.Rank < attribute.MaximumRank;
            // The key is copied to a local so the click handler sends this row's key; each click
            // asks to allocate exactly one point.
            ContentKey key = attribute.AttributeKey;
            allocate.onClick.AddListener(delegate
            {
                Submit(IxdeZaCharacterProgressionAction.AllocateAttribute(_presentation.ProgressionRevision, key, 1));
            });
        }

        /// <summary>
        /// Produces a two-line text row: the resolved mastery name, then experience, level and
        /// either the next threshold or the maximum level label, separated by three spaces. For
        /// example, experience 1200, level 3 and next threshold 1500 give three "label: value"
        /// parts on the second line.
        /// </summary>
        private void AddMasteryRow(int index, IxdeZaMasteryPresentationRow mastery)
        {
            string threshold = mastery.HasNextThreshold
                ? Pair(_labels.NextThresholdLabel, Number(mastery.NextThreshold))
                : _labels.MaximumLevelLabel;
            string reading = Pair(_labels.ExperienceLabel, Number(mastery.TotalExperience))
                + "   " + Pair(_labels.LevelLabel, Number(mastery.Level))
                + "   " + threshold;
            AddText("MasteryRow_" + index.ToString(CultureInfo.InvariantCulture),
                Resolve(mastery.MasteryKey) + "\n" + reading,
                14, FontStyle.Normal, MasteryRowHeight);
        }

        private void AddUnlockRow(string name, ContentKey key)
        {
            AddText(name, Resolve(key), 14, FontStyle.Normal, UnlockRowHeight);
        }

        /// <summary>
        /// Each prerequisite kind maps to its own label; any other value throws, so a new kind has
        /// to be added here before such rows can be drawn.
        /// </summary>
        private void AddPrerequisiteRow(int index, IxdeZaUnmetPrerequisitePresentationRow prerequisite)
        {
            string kind;
            switch (prerequisite.Kind)
            {
                case IxdeZaPrerequisiteKind.Knowledge:
                    kind = _labels.KnowledgeKindLabel;
                    break;
                case IxdeZaPrerequisiteKind.Title:
                    kind = _labels.TitleKindLabel;
                    break;
                case IxdeZaPrerequisiteKind.Mastery:
                    kind = _labels.MasteryKindLabel;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            string text = Pair(_labels.SourceLabel, Resolve(prerequisite.SourceKey))
                + "   " + kind + "   " + Pair(_labels.RequiredKeyLabel, Resolve(prerequisite.RequiredKey));
            // Only mastery prerequisites carry levels, so only they append the required and the
            // current mastery level.
            if (prerequisite.Kind == IxdeZaPrerequisiteKind.Mastery)
            {
                text += "   " + Pair(_labels.RequiredLabel, Number(prerequisite.RequiredMasteryLevel))
                    + "   " + Pair(_labels.CurrentLabel, Number(prerequisite.CurrentMasteryLevel));
            }

            AddText("PrerequisiteRow_" + index.ToString(CultureInfo.InvariantCulture),
                text,
                14, FontStyle.Normal, PrerequisiteRowHeight,
                IxdeZaUiTheme.TextSecondary);
        }

        private void AddHeading(string name, string value)
        {
            AddText(name, "◆ " + value, 18, FontStyle.Bold, HeadingHeight, StatusAccent);
        }

        /// <summary>
        /// The track image fills one row of StatusBarHeight. The fill child spans from the left
        /// edge to Normalized of the track width, inset 2 units on every side; for example,
        /// Normalized 0.25 on a 400-unit track puts the right edge at 100 and then 2 units in, at
        /// 98. The label and reading are centred over the whole track.
        /// </summary>
        private void AddStatusBar(int index, IxdeZaStatusBarView bar)
        {
            GameObject trackObject = CreateObject(
                "StatusBar_" + index.ToString(CultureInfo.InvariantCulture),
                _content, typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement));
            RectTransform track = trackObject.GetComponent<RectTransform>();
            Image trackImage = trackObject.GetComponent<Image>();
            trackImage.color = StatusTrack;
            trackImage.raycastTarget = false;
            LayoutElement trackLayout = trackObject.GetComponent<LayoutElement>();
            trackLayout.preferredHeight = StatusBarHeight;
            GameObject fillObject = CreateObject("Fill", trackObject.transform, typeof(CanvasRenderer), typeof(Image));
            RectTransform rect = fillObject.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(bar.Normalized, 1f);
            rect.offsetMin = new Vector2(2f, 2f);
            rect.offsetMax = new Vector2(-2f, -2f);
            fillObject.GetComponent<Image>().color = bar.Colour;
            fillObject.GetComponent<Image>().raycastTarget = false;

            Text reading = CreateText(track, "Reading", bar.Label + "   " + bar.Reading);
            reading.fontSize = 14;
            reading.font = IxdeZaUiTheme.LoadNumberFont();
            reading.fontStyle = FontStyle.Bold;
            reading.alignment = TextAnchor.MiddleCenter;
            reading.verticalOverflow = VerticalWrapMode.Overflow;
            reading.color = IxdeZaUiTheme.TextPrimary;
            Stretch((RectTransform)reading.transform);
        }

        private void AddEmpty(string name)
        {
            AddText(name, _labels.EmptyLabel, 14, FontStyle.Normal, UnlockRowHeight, IxdeZaUiTheme.TextSecondary);
        }

        /// <summary>
        /// Each text row goes into the content with a LayoutElement height, because the content
        /// layout group controls child heights and would otherwise use the text's own preferred
        /// height. The colour defaults to the theme's primary text colour.
        /// </summary>
        private Text AddText(
            string name,
            string value,
            int fontSize,
            FontStyle fontStyle,
            float height,
            Color? color = null)
        {
            Text text = CreateText(_content, name, value);
            text.fontSize = fontSize;
            text.fontStyle = fontStyle;
            text.color = color ?? IxdeZaUiTheme.TextPrimary;
            LayoutElement layout = text.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = height;
            return text;
        }

        private Button AddButton(string name, string label)
        {
            Transform row = IxdeZaUiSystemWindow.CreateButtonRow(_content, name + "Row");
            Button button = CreateButton(row, name, label);
            // The preferred width is derived from the label text so the button fits it inside its
            // row. The panel is bound while still hidden, so the search includes inactive objects.
            LayoutElement layout = button.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = IxdeZaUiSystemWindow.ButtonWidth(
                button.GetComponentInChildren<Text>(true));
            return button;
        }

        /// <summary>
        /// Shared text defaults: body font, size 14, middle-left alignment, wrapping horizontally
        /// and truncating vertically, so text taller than its row is cut off rather than spilling
        /// into the next row. Not a raycast target, so it never takes clicks meant for what lies
        /// beneath.
        /// </summary>
        private static Text CreateText(Transform parent, string name, string value)
        {
            GameObject textObject = CreateObject(name, parent, typeof(CanvasRenderer), typeof(Text));
            Text text = textObject.GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = 14;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.text = value;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Creates a themed button with a centred bold label inset 4 units; a disabled button keeps
        /// the raised surface colour at 45% opacity.
        /// </summary>
        private static Button CreateButton(Transform parent, string name, string label)
        {
            GameObject buttonObject = CreateObject(name, parent, typeof(CanvasRenderer), typeof(Image), typeof(Button));
            Image image = buttonObject.GetComponent<Image>();
            image.color = IxdeZaUiTheme.SurfaceRaised;
            Button button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            ColorBlock colors = button.colors;
            colors.highlightedColor = IxdeZaUiTheme.PrimaryHighlighted;
            colors.pressedColor = IxdeZaUiTheme.Primary;
            colors.disabledColor = new Color(
                IxdeZaUiTheme.SurfaceRaised.r,
                IxdeZaUiTheme.SurfaceRaised.g,
                IxdeZaUiTheme.SurfaceRaised.b,
                0.45f);
            button.colors = colors;
            Text text = CreateText(buttonObject.transform, "Label", label);
            text.alignment = TextAnchor.MiddleCenter;
            text.fontStyle = FontStyle.Bold;
            Stretch(text.rectTransform, 4f);
            return button;
        }

        /// <summary>
        /// Executes the action on the session and forwards the returned status; the panel is not
        /// rebuilt here, so a new presentation has to be bound to show the result.
        /// </summary>
        private void Submit(IxdeZaCharacterProgressionAction action)
        {
            IxdeZaPlayerUiSubmissionStatus status = _session.Execute(action);
            // Copied to a local before the null check, so the handler that gets invoked is the one
            // that was just checked.
            Action<IxdeZaCharacterProgressionAction, IxdeZaPlayerUiSubmissionStatus> handler = SubmissionCompleted;
            if (handler != null) handler(action, status);
        }

        /// <summary>
        /// Every displayed content name passes through here; a null, empty or whitespace name
        /// throws instead of drawing a blank label, which aborts the rebuild in progress.
        /// </summary>
        private string Resolve(ContentKey key)
        {
            string name = _contentNameResolver(key);
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("The content-name resolver returned an empty label.");
            return name;
        }

        /// <summary>
        /// Docks the surface to the right edge, vertically centred, 16 units in from the side. For
        /// a 1920 x 1080 panel the available width is 1888 and the preferred width 1920 x 0.24 =
        /// 460.8 is clamped to 460, so the surface is 460 wide and 1048 tall. At width 1280 the
        /// preferred 307.2 is raised to 420, and at width 400 the available 368 wins over 420.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            RectTransform self = (RectTransform)transform;

            // Never negative, so a panel narrower than both margins gives a zero-width surface
            // rather than a negative size.
            float availableWidth = Mathf.Max(
                0f,
                self.rect.width - HorizontalScreenMargin * 2f);
            float preferredWidth = Mathf.Clamp(
                self.rect.width * SurfaceWidthRatio,
                MinimumPreferredSurfaceWidth,
                MaximumSurfaceWidth);
            float width = Mathf.Min(availableWidth, preferredWidth);
            float availableHeight = Mathf.Max(0f, self.rect.height - VerticalScreenMargin * 2f);
            _surface.anchorMin = new Vector2(1f, 0.5f);
            _surface.anchorMax = new Vector2(1f, 0.5f);
            _surface.pivot = new Vector2(1f, 0.5f);
            _surface.anchoredPosition = new Vector2(-HorizontalScreenMargin, 0f);
            _surface.sizeDelta = new Vector2(width, availableHeight);
            // The final height is left to the shared window helper, which is given the content,
            // the 32-unit total vertical margin and the available height.
            IxdeZaUiSystemWindow.FitHeight(_surface, _content, VerticalScreenMargin * 2f, availableHeight);
        }

        /// <summary>
        /// Public way to re-run the responsive sizing, for example after the content height
        /// changes; does nothing before the first Bind.
        /// </summary>
        public void FitToContent()
        {
            if (_surface != null) ApplyResponsiveLayout();
        }

        private static string Pair(string label, string value)
        {
            return label + ": " + value;
        }

        /// <summary>
        /// Formats with the invariant culture so numbers read the same whatever the player's
        /// locale; int and ushort values widen to long.
        /// </summary>
        private static string Number(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Puts RectTransform first in the component list, so every generated object is a UI
        /// element from the moment it is created.
        /// </summary>
        private static GameObject CreateObject(string name, Transform parent, params Type[] components)
        {
            Type[] allComponents = new Type[components.Length + 1];
            allComponents[0] = typeof(RectTransform);
            Array.Copy(components, 0, allComponents, 1, components.Length);
            GameObject value = new GameObject(name, allComponents);
            // With worldPositionStays false the new object keeps its local layout values instead
            // of compensating for the parent's transform.
            value.transform.SetParent(parent, false);
            return value;
        }

        private static void ConfigureLayout(GameObject target, float preferredWidth, float flexibleWidth)
        {
            LayoutElement layout = target.AddComponent<LayoutElement>();
            layout.preferredWidth = preferredWidth;
            layout.flexibleWidth = flexibleWidth;
        }

        /// <summary>
        /// Makes the rect fill its parent, shrunk by inset on every side; for example, inset 16
        /// leaves a 16-unit border.
        /// </summary>
        private static void Stretch(RectTransform rect, float inset = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }
    }
}
