/*
 * Builds and drives an on-canvas dialogue overlay made entirely in code. Create adds the component
 * and runs Build, which makes the speaker name, role caption, typed line, choice column, top
 * buttons and a hidden log window. Other members expect those objects to exist. Callers feed
 * content through SetSpeaker, ShowLine and SetChoices. Update reveals the line letter by letter,
 * runs auto-play and reads keyboard and mouse each frame, routing them to Press, Choose,
 * MoveHighlight or ToggleLog. Results leave through the Advanced, CancelRequested and
 * SkipRequested events and each choice's own Choose callback, while every shown line is kept in a
 * history for the log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// Sealed MonoBehaviour that owns every child object it creates; the fields below stay null
    /// until Build has run.
    /// </summary>
    public sealed class IxdeZaUiDialogueView : MonoBehaviour
    {
        /// <summary>
        /// Typewriter speed in letters per unscaled second, so an 84-letter line takes about two
        /// seconds to write out.
        /// </summary>
        public const float LettersPerSecond = 42f;
        /// <summary>In auto-play a line has this long on screen once it is
        /// fully written, plus a small reading allowance per letter; the next
        /// line then comes on its own.</summary>
        public const float AutoPauseSeconds = 1.6f;
        public const float AutoSecondsPerLetter = 0.045f;
        /// <summary>
        /// Choice plates are 46 tall and 8 apart, so each row steps down 54 units in the column.
        /// </summary>
        private const float ChoiceHeight = 46f;
        private const float ChoiceGap = 8f;
        private const float ChoiceWidth = 380f;
        /// <summary>
        /// Height of the dark band drawn across the top edge of the view.
        /// </summary>
        private const float LetterboxHeight = 54f;
        /// <summary>
        /// Background of the top buttons, and of the auto button while auto-play is off.
        /// </summary>
        private static readonly Color PillColor = new Color32(4, 14, 30, 170);
        private static readonly Color AutoOnColor = new Color32(18, 66, 112, 230);
        private static readonly Color PlateColor = new Color32(12, 40, 74, 220);
        private static readonly Color PlateHighlight = new Color32(28, 86, 138, 240);
        private static readonly Color PlateBorder = new Color32(47, 108, 156, 255);

        /// <summary>
        /// One entry per current choice, in the order given to SetChoices; the highlight and the
        /// digit keys index into it.
        /// </summary>
        private readonly List<ChoicePlate> _plates = new List<ChoicePlate>();
        /// <summary>
        /// Every non-empty line passed to ShowLine, prefixed with the speaker name when there is
        /// one; RefreshLog renders it.
        /// </summary>
        private readonly List<string> _history = new List<string>();

        private RectTransform _root;
        private Text _speaker;
        private Text _role;
        private Text _line;
        private Text _next;
        private RectTransform _rule;
        private RectTransform _choiceColumn;
        private GameObject _logWindow;
        private Text _logText;
        private Button _autoButton;
        private Text _autoLabel;
        private string _fullLine = string.Empty;
        private string _speakerName = string.Empty;
        /// <summary>
        /// Letters revealed so far, kept as a float so fractional per-frame progress adds up; it
        /// reaches _fullLine.Length when the line is complete.
        /// </summary>
        private float _revealed;
        /// <summary>
        /// Unscaled time at which the current line became fully visible; -1 means it is still being
        /// written or auto-play has already advanced from it.
        /// </summary>
        private float _fullSince = -1f;
        private int _highlight;
        /// <summary>
        /// Frame on which Build ran; ReadInput ignores input on that frame, so the press that
        /// opened the dialogue is not also handled here.
        /// </summary>
        private int _openedFrame;
        private bool _autoPlay;
        private bool _skipVisible = true;
        private RectTransform _bottomFade;
        /// <summary>
        /// Widest the speech caption may be; LayoutSpeech narrows it on small roots.
        /// </summary>
        private const float SpeechWidth = 900f;
        /// <summary>
        /// Canvas units between the bottom edge and the bottom of the typed line; the rule, role
        /// and speaker are stacked above it.
        /// </summary>
        private const float SpeechBottom = 58f;
        private const float SpeechMinHeight = 56f;

        public event Action Advanced;
        public event Action CancelRequested;
        public event Action SkipRequested;

        public string Speaker => _speakerName;
        public string Line => _fullLine;
        /// <summary>
        /// True while some letters of the current line are still hidden; an empty line is never
        /// writing.
        /// </summary>
        public bool IsWriting => _revealed < _fullLine.Length;
        public int ChoiceCount => _plates.Count;
        public int Highlight => _highlight;
        /// <summary>
        /// False before BuildLog has created the window.
        /// </summary>
        public bool IsLogOpen => _logWindow != null && _logWindow.activeSelf;
        public IReadOnlyList<string> History => _history;

        /// <summary>Whether the dialogue advances on its own (AUTO).</summary>
        public bool AutoPlay
        {
            get { return _autoPlay; }
            // Both recolours are guarded, so the value can be set before the buttons exist; Build
            // then sets it to false to apply the off colours.
            set
            {
                _autoPlay = value;
                if (_autoLabel != null) _autoLabel.color = value ? IxdeZaUiTheme.HudSelected : IxdeZaUiTheme.TextSecondary;
                if (_autoButton != null) _autoButton.GetComponent<Image>().color = value ? AutoOnColor : PillColor;
            }
        }

        /// <summary>Whether this dialogue offers BO QUA (Skip).</summary>
        public bool SkipVisible
        {
            get { return _skipVisible; }
            // Looks the button up by the names Build gives the row and the pill, so renaming
            // either stops this from hiding it. Before Build the value is only stored.
            set
            {
                _skipVisible = value;
                var button = _root != null ? _root.Find("TopButtons/SkipButton") : null;
                if (button != null) button.gameObject.SetActive(value);
            }
        }

        /// <summary>
        /// Only supported way to make the view: it parents a new stretched object under the canvas
        /// on the canvas's layer and builds all children. A null canvas throws
        /// ArgumentNullException.
        /// </summary>
        public static IxdeZaUiDialogueView Create(Transform canvas)
        {
            if (canvas == null) throw new ArgumentNullException(nameof(canvas));
            var go = new GameObject("IxdeZa Dialogue View", typeof(RectTransform)) { layer = canvas.gameObject.layer };
            go.transform.SetParent(canvas, false);
            var view = go.AddComponent<IxdeZaUiDialogueView>();
            view.Build();
            return view;
        }

        /// <summary>
        /// Creates every child in drawing order, so later siblings such as the choices, buttons and
        /// log draw over the fades and caption. The positions given here for the caption pieces are
        /// placeholders that LayoutSpeech replaces at the end.
        /// </summary>
        private void Build()
        {
            _root = (RectTransform)transform;
            Stretch(_root);
            _openedFrame = Time.frameCount;

            // Fade anchored to the bottom edge across the full width; LayoutSpeech later grows its
            // height to cover the stacked caption.
            var fade = AddImage(_root, "BottomFade", IxdeZaUiDialogueSprites.BottomFade, new Color(0.016f, 0.055f, 0.118f, 1f)).rectTransform;
            fade.anchorMin = Vector2.zero;
            fade.anchorMax = new Vector2(1f, 0f);
            fade.pivot = new Vector2(0.5f, 0f);
            fade.anchoredPosition = Vector2.zero;
            fade.sizeDelta = new Vector2(0f, 300f);
            var letterbox = AddImage(_root, "Letterbox", null, new Color(0.008f, 0.03f, 0.063f, 0.94f)).rectTransform;
            letterbox.anchorMin = new Vector2(0f, 1f);
            letterbox.anchorMax = Vector2.one;
            letterbox.pivot = new Vector2(0.5f, 1f);
            letterbox.anchoredPosition = Vector2.zero;
            letterbox.sizeDelta = new Vector2(0f, LetterboxHeight);

            _speaker = AddText(_root, "Speaker", 25, IxdeZaUiTheme.Gold, TextAnchor.MiddleCenter, true);
            Place(_speaker.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 176f), new Vector2(720f, 32f));
            _speaker.fontStyle = FontStyle.Bold;
            _speaker.verticalOverflow = VerticalWrapMode.Overflow;
            _role = AddText(_root, "Role", 13, IxdeZaUiTheme.TextSecondary, TextAnchor.MiddleCenter, false);
            Place(_role.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 155f), new Vector2(720f, 18f));
            _role.verticalOverflow = VerticalWrapMode.Overflow;
            _role.gameObject.AddComponent<IxdeZaUiLetterSpacing>();
            _rule = AddImage(_root, "Rule", IxdeZaUiDialogueSprites.RuleFade, IxdeZaUiTheme.SystemBorder).rectTransform;
            Place(_rule, new Vector2(0.5f, 0f), new Vector2(0f, 142f), new Vector2(560f, 2f));
            // A small square rotated 45 degrees with a darker 6-unit core sits in the middle of
            // the rule as an ornament.
            var diamond = AddImage(_rule, "Diamond", null, IxdeZaUiTheme.SystemBorder);
            Place(diamond.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(10f, 10f));
            diamond.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Place(AddImage(diamond.rectTransform, "Core", null, new Color32(4, 16, 32, 255)).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(6f, 6f));

            _line = AddText(_root, "Line", 21, Color.white, TextAnchor.UpperCenter, false);
            Place(_line.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 84f), new Vector2(SpeechWidth, 96f));
            _line.verticalOverflow = VerticalWrapMode.Overflow;
            _line.lineSpacing = 1.12f;
            // Dark offset shadow keeps the white line readable over bright scenery.
            var lineShadow = _line.gameObject.AddComponent<Shadow>();
            lineShadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            lineShadow.effectDistance = new Vector2(1.5f, -1.5f);

            _next = AddText(_root, "Next", 16, IxdeZaUiTheme.HudSelected, TextAnchor.MiddleCenter, false);
            Place(_next.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 26f), new Vector2(40f, 22f));
            _next.text = "▼";
            _bottomFade = fade;

            // Column anchored to the right middle of the screen with its pivot on the right edge,
            // so it grows leftward; SetChoices sets its height.
            var columnObject = new GameObject("Choices", typeof(RectTransform));
            columnObject.layer = gameObject.layer;
            _choiceColumn = (RectTransform)columnObject.transform;
            _choiceColumn.SetParent(_root, false);
            _choiceColumn.anchorMin = _choiceColumn.anchorMax = new Vector2(1f, 0.5f);
            _choiceColumn.pivot = new Vector2(1f, 0.5f);
            _choiceColumn.anchoredPosition = new Vector2(-84f, 40f);
            _choiceColumn.sizeDelta = new Vector2(ChoiceWidth, 0f);

            // Top-right row whose layout group sizes the pills from their LayoutElement widths and
            // aligns them to the right edge.
            var rowObject = new GameObject("TopButtons", typeof(RectTransform), typeof(HorizontalLayoutGroup))
            { layer = gameObject.layer };
            var row = (RectTransform)rowObject.transform;
            row.SetParent(_root, false);
            row.anchorMin = row.anchorMax = row.pivot = Vector2.one;
            row.anchoredPosition = new Vector2(-24f, -66f);
            row.sizeDelta = new Vector2(340f, 30f);
            var rowLayout = rowObject.GetComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 8f;
            rowLayout.childAlignment = TextAnchor.MiddleRight;
            rowLayout.childControlWidth = rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = true;
            // The auto label is kept so the AutoPlay setter can recolour it; the Skip button only
            // raises SkipRequested and leaves the handling to subscribers.
            _autoButton = AddPill(row, "AutoButton", "▶ Tự động", () => AutoPlay = !AutoPlay, out _autoLabel);
            AddPill(row, "LogButton", "≡ Nhật ký", ToggleLog, out _);
            AddPill(row, "SkipButton", "» Bỏ qua", () => SkipRequested?.Invoke(), out _);

            // These four calls come last because each touches objects made above: the setters
            // recolour or find the buttons, and LayoutSpeech and RefreshPieces position and show
            // the caption pieces.
            AutoPlay = false;
            SkipVisible = _skipVisible;
            BuildLog();
            LayoutSpeech();
            RefreshPieces();
        }

        /// <summary>
        /// A null name becomes empty. The role line is hidden when the role is empty or equal to
        /// the name, otherwise it is shown as formatted by IxdeZaUiSystemWindow.FormatTitle. Call
        /// this before ShowLine, because the history entry takes the speaker name current at that
        /// moment.
        /// </summary>
        public void SetSpeaker(string name, string role = null)
        {
            _speakerName = name ?? string.Empty;
            _speaker.text = _speakerName;
            _role.text = string.IsNullOrEmpty(role) || role == name ? string.Empty
                : IxdeZaUiSystemWindow.FormatTitle(role);
            LayoutSpeech();
        }

        /// <summary>
        /// Top edge of the speaker name, measured upward from the bottom of the view, as last
        /// placed by LayoutSpeech.
        /// </summary>
        public float SpeakerTop => _speaker.rectTransform.anchoredPosition.y + _speaker.rectTransform.sizeDelta.y;
        public float LineTop => _line.rectTransform.anchoredPosition.y + _line.rectTransform.sizeDelta.y;
        /// <summary>
        /// Height of the divider's bottom edge above the bottom of the view.
        /// </summary>
        public float RuleHeight => _rule.anchoredPosition.y;

        /// <summary>
        /// Stacks the caption bottom-up: line, rule, role, speaker. Example: with a 56-tall line
        /// the rule sits at 58+56+12=126 and the role at 138. The speaker goes at 159 when a role
        /// is shown and at 138 when it is not, and the fade becomes max(300, 159+128)=300.
        /// </summary>
        private void LayoutSpeech()
        {
            if (_line == null || _speaker == null || _rule == null) return;
            float width = SpeechWidth;
            // Keep the visible caption inside the same world-picture width as
            // the frame.
            if (_root != null && _root.rect.width > 200f)
                width = Mathf.Min(SpeechWidth, _root.rect.width - 96f);

            float lineHeight = SpeechMinHeight;
            if (_line.font != null && !string.IsNullOrEmpty(_fullLine))
            {
                // Measures the full line, not the revealed part, so the box is tall enough for the
                // finished text from the first letter on. Pixels-per-unit scaling is divided out,
                // and 6 units of slack are added above the 56-unit minimum.
                var settings = _line.GetGenerationSettings(new Vector2(width, 0f));
                float preferred = _line.cachedTextGeneratorForLayout.GetPreferredHeight(_fullLine, settings);
                float scale = _line.pixelsPerUnit > 0f ? _line.pixelsPerUnit : 1f;
                lineHeight = Mathf.Max(SpeechMinHeight, (preferred / scale) + 6f);
            }
            Place(_line.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, SpeechBottom), new Vector2(width, lineHeight));

            float ruleY = SpeechBottom + lineHeight + 12f;
            Place(_rule, new Vector2(0.5f, 0f), new Vector2(0f, ruleY), new Vector2(Mathf.Min(560f, width), 2f));
            bool hasRole = _role != null && !string.IsNullOrEmpty(_role.text);
            float roleY = ruleY + 12f;
            if (_role != null)
                Place(_role.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, roleY), new Vector2(Mathf.Min(720f, width), 18f));
            float speakerY = hasRole ? roleY + 21f : ruleY + 12f;
            Place(_speaker.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, speakerY), new Vector2(Mathf.Min(720f, width), 32f));

            if (_bottomFade != null)
            {
                // Keeps the dark fade at least 128 units taller than the top of the speaker box.
                _bottomFade.sizeDelta = new Vector2(0f, Mathf.Max(300f, speakerY + 32f + 96f));
            }
        }

        /// <summary>
        /// Any line containing '&lt;' is shown at once, so the letter-index split in DrawLine never
        /// has to cut through rich-text markup. A line that starts complete stamps _fullSince
        /// immediately, which starts the auto-play timer. Empty text is shown but is not added to
        /// the history.
        /// </summary>
        public void ShowLine(string text, bool instant = false)
        {
            _fullLine = text ?? string.Empty;
            _revealed = instant || _fullLine.IndexOf('<') >= 0 ? _fullLine.Length : 0f;
            _fullSince = IsWriting ? -1f : Time.unscaledTime;
            if (_fullLine.Length > 0)
                _history.Add(string.IsNullOrEmpty(_speakerName) ? _fullLine : _speakerName + ": " + _fullLine);
            if (IsLogOpen) RefreshLog();
            LayoutSpeech();
            DrawLine();
            RefreshPieces();
        }

        /// <summary>
        /// Does nothing once the line is complete. Otherwise it reveals everything and restarts the
        /// auto-play wait from now.
        /// </summary>
        public void FinishWriting()
        {
            if (!IsWriting) return;
            _revealed = _fullLine.Length;
            _fullSince = Time.unscaledTime;
            DrawLine();
            RefreshPieces();
        }

        /// <summary>
        /// Replaces all plates: old ones are destroyed, the highlight resets to the first plate,
        /// and a null or empty list leaves no choices. Example: three choices give a column
        /// 3*46+2*8=154 tall, with rows at y = 0, -54 and -108 from its top.
        /// </summary>
        public void SetChoices(IReadOnlyList<IxdeZaDialogueChoice> choices)
        {
            foreach (var plate in _plates) Destroy(plate.Root);
            _plates.Clear();
            _highlight = 0;
            if (choices != null)
                for (int i = 0; i < choices.Count; i++) _plates.Add(BuildPlate(i, choices[i]));

            float height = _plates.Count * ChoiceHeight + Mathf.Max(0, _plates.Count - 1) * ChoiceGap;
            _choiceColumn.sizeDelta = new Vector2(ChoiceWidth, height);
            for (int i = 0; i < _plates.Count; i++)
                _plates[i].Root.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -i * (ChoiceHeight + ChoiceGap));
            RefreshPieces();
        }

        /// <summary>
        /// Out-of-range indexes return false and do nothing. Otherwise the line is completed, the
        /// highlight moves to the picked plate before its callback runs, and true is returned even
        /// when the choice has no callback.
        /// </summary>
        public bool Choose(int index)
        {
            if (index < 0 || index >= _plates.Count) return false;
            if (IsWriting) FinishWriting();
            _highlight = index;
            RefreshHighlight();
            _plates[index].Choice.Choose?.Invoke();
            return true;
        }

        /// <summary>
        /// Wraps in both directions; the double modulo keeps negative steps positive. Example with
        /// three plates: highlight 0 and step -1 gives (-1 % 3 + 3) % 3 = 2.
        /// </summary>
        public void MoveHighlight(int step)
        {
            if (_plates.Count == 0) return;
            _highlight = ((_highlight + step) % _plates.Count + _plates.Count) % _plates.Count;
            RefreshHighlight();
        }

        /// <summary>
        /// Single confirm action with a fixed priority: close an open log, else finish a line still
        /// being typed, else pick the highlighted choice, else raise Advanced.
        /// </summary>
        public void Press()
        {
            if (IsLogOpen) { ToggleLog(); return; }
            if (IsWriting) { FinishWriting(); return; }
            if (_plates.Count > 0) Choose(_highlight);
            else Advanced?.Invoke();
        }

        /// <summary>
        /// Does nothing before BuildLog has run; the log text is rebuilt each time the window
        /// opens.
        /// </summary>
        public void ToggleLog()
        {
            if (_logWindow == null) return;
            bool open = !_logWindow.activeSelf;
            _logWindow.SetActive(open);
            if (open) RefreshLog();
        }

        /// <summary>
        /// Uses unscaled time throughout, so typing, the bobbing marker and auto-play keep running
        /// while the game's time scale is zero.
        /// </summary>
        private void Update()
        {
            if (IsWriting)
            {
                _revealed = Mathf.Min(_fullLine.Length, _revealed + LettersPerSecond * Time.unscaledDeltaTime);
                // Stamps the moment the reveal completes, and refreshes the pieces only on that
                // frame so the next-marker appears.
                if (!IsWriting) _fullSince = Time.unscaledTime;
                DrawLine();
                if (!IsWriting) RefreshPieces();
            }
            if (_next != null && _next.gameObject.activeSelf)
                _next.rectTransform.anchoredPosition = new Vector2(0f,
                    26f - Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f)) * 4f);
            // Auto-advance needs a complete line, no choices, a closed log and a stamped finish
            // time. The wait is 1.6 s plus 0.045 s per letter, so a 40-letter line stays 3.4 s
            // after it is fully written. Resetting _fullSince makes it fire once per line, and
            // returning skips input for that frame.
            if (_autoPlay && !IsWriting && _plates.Count == 0 && !IsLogOpen
                && _fullSince >= 0f
                && Time.unscaledTime - _fullSince >= AutoPauseSeconds + _fullLine.Length * AutoSecondsPerLetter)
            {
                _fullSince = -1f;
                Advanced?.Invoke();
                return;
            }
            ReadInput();
        }

        /// <summary>
        /// Each branch handles one action and returns, so the earlier checks win when several keys
        /// are pressed in the same frame. Escape closes the log first and only otherwise raises
        /// CancelRequested.
        /// </summary>
        private void ReadInput()
        {
            if (Time.frameCount == _openedFrame) return;
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            if (keyboard != null)
            {
                if (keyboard.escapeKey.wasPressedThisFrame) { if (IsLogOpen) ToggleLog(); else CancelRequested?.Invoke(); return; }
                var digits = new[] { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6 };
                var numpad = new[] { Key.Numpad1, Key.Numpad2, Key.Numpad3, Key.Numpad4, Key.Numpad5, Key.Numpad6 };
                // Digits and numpad keys 1 to 6 pick a choice directly, but only up to the number
                // of plates shown.
                for (int i = 0; i < _plates.Count && i < digits.Length; i++)
                    if (keyboard[digits[i]].wasPressedThisFrame || keyboard[numpad[i]].wasPressedThisFrame) { Choose(i); return; }
                if (keyboard.upArrowKey.wasPressedThisFrame || keyboard.wKey.wasPressedThisFrame) { MoveHighlight(-1); return; }
                if (keyboard.downArrowKey.wasPressedThisFrame || keyboard.sKey.wasPressedThisFrame) { MoveHighlight(1); return; }
                if (keyboard.lKey.wasPressedThisFrame) { ToggleLog(); return; }
                if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame
                    || keyboard.spaceKey.wasPressedThisFrame || keyboard.eKey.wasPressedThisFrame
                    || keyboard.fKey.wasPressedThisFrame) { Press(); return; }
            }
            if (mouse != null)
            {
                // Scroll moves the highlight only past half a unit in either direction. A left
                // click confirms only when there are no choices and the pointer is not over a UI
                // object, leaving plates and buttons to handle their own clicks.
                float scroll = mouse.scroll.ReadValue().y;
                if (scroll > 0.5f) MoveHighlight(-1);
                else if (scroll < -0.5f) MoveHighlight(1);
                if (mouse.leftButton.wasPressedThisFrame && _plates.Count == 0 && !PointerOverUi()) Press();
            }
        }

        /// <summary>
        /// False when the scene has no EventSystem. Only objects that are raycast targets count,
        /// and the decorations built here are not.
        /// </summary>
        private static bool PointerOverUi()
        {
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }

        /// <summary>
        /// Example: for "Hello" with 2.7 letters revealed the text becomes
        /// "He&lt;color=#00000000&gt;llo&lt;/color&gt;". The hidden rest is still laid out,
        /// transparent, so word wrapping does not jump as letters appear.
        /// </summary>
        private void DrawLine()
        {
            int shown = Mathf.Clamp(Mathf.FloorToInt(_revealed), 0, _fullLine.Length);
            if (shown >= _fullLine.Length) { _line.text = _fullLine; return; }
            const string clear = "<color=#00000000>";
            _line.text = _fullLine.Substring(0, shown) + clear + _fullLine.Substring(shown) + "</color>";
        }

        /// <summary>
        /// The next-marker shows only for a complete, non-empty line with no choices, and the
        /// column shows only when plates exist.
        /// </summary>
        private void RefreshPieces()
        {
            if (_next != null) _next.gameObject.SetActive(!IsWriting && _plates.Count == 0 && _fullLine.Length > 0);
            if (_choiceColumn != null) _choiceColumn.gameObject.SetActive(_plates.Count > 0);
            RefreshHighlight();
        }

        /// <summary>
        /// Exactly the plate at _highlight is lit, with brighter surface and border plus its glow
        /// and arrow; the rest use the plain plate colours.
        /// </summary>
        private void RefreshHighlight()
        {
            for (int i = 0; i < _plates.Count; i++)
            {
                var plate = _plates[i];
                bool on = i == _highlight;
                plate.Surface.color = on ? PlateHighlight : PlateColor;
                plate.Border.color = on ? IxdeZaUiTheme.SystemBorder : PlateBorder;
                plate.Glow.enabled = on;
                plate.Arrow.enabled = on;
            }
        }

        /// <summary>
        /// Builds one plate whose root Image is the button surface and the only raycast target on
        /// it. Children are added in drawing order: glow, border, arrow, kind marker, label and key
        /// hint. The index becomes the plate's key number, shown from 1.
        /// </summary>
        private ChoicePlate BuildPlate(int index, IxdeZaDialogueChoice choice)
        {
            var buttonObject = new GameObject("Choice_" + index, typeof(RectTransform), typeof(Image), typeof(Button));
            buttonObject.layer = gameObject.layer;
            var rect = (RectTransform)buttonObject.transform;
            rect.SetParent(_choiceColumn, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(ChoiceWidth, ChoiceHeight);
            var plate = new ChoicePlate { Root = buttonObject, Choice = choice };

            plate.Glow = AddImage(rect, "Glow", IxdeZaUiSprites.Glow, IxdeZaUiTheme.SystemGlow);
            plate.Glow.type = Image.Type.Sliced;
            plate.Glow.fillCenter = false;
            // A negative inset makes the glow extend 16 units beyond the plate on every side.
            Stretch(plate.Glow.rectTransform, -16f);
            plate.Surface = buttonObject.GetComponent<Image>();
            plate.Surface.sprite = IxdeZaUiSprites.Plate;
            plate.Surface.type = Image.Type.Sliced;
            plate.Border = AddImage(rect, "Border", IxdeZaUiSprites.Border, PlateBorder);
            plate.Border.type = Image.Type.Sliced;
            plate.Border.fillCenter = false;
            Stretch(plate.Border.rectTransform, 0f);
            plate.Arrow = AddImage(rect, "Arrow", IxdeZaUiDialogueSprites.Arrow, IxdeZaUiTheme.HudSelected);
            // The arrow sits just outside the plate's left edge.
            Place(plate.Arrow.rectTransform, new Vector2(0f, 0.5f), new Vector2(-14f, 0f), new Vector2(12f, 16f));

            var mark = AddImage(rect, "Mark", IxdeZaUiDialogueSprites.Disc, MarkColor(choice.Kind));
            Place(mark.rectTransform, new Vector2(0f, 0.5f), new Vector2(26f, 0f), new Vector2(28f, 28f));
            var glyph = AddText(mark.rectTransform, "Glyph", 16, MarkInk(choice.Kind), TextAnchor.MiddleCenter, true);
            Stretch(glyph.rectTransform, 0f);
            glyph.fontStyle = FontStyle.Bold;
            glyph.text = MarkGlyph(choice.Kind);

            var label = AddText(rect, "Label", 18, IxdeZaUiTheme.TextPrimary, TextAnchor.MiddleLeft, false);
            Stretch(label.rectTransform, 0f);
            // The label keeps 52 units clear on the left for the marker and 44 on the right for
            // the key hint, and shrinks from 18 down to 13 to fit.
            label.rectTransform.offsetMin = new Vector2(52f, 0f);
            label.rectTransform.offsetMax = new Vector2(-44f, 0f);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 13;
            label.resizeTextMaxSize = 18;
            label.text = choice.Label;

            var key = AddText(rect, "Key", 13, IxdeZaUiTheme.TextSecondary, TextAnchor.MiddleRight, true);
            Stretch(key.rectTransform, 0f);
            key.rectTransform.offsetMax = new Vector2(-14f, 0f);
            // Shows the 1-based number key, and for Leave choices an Escape hint after it.
            key.text = (choice.Kind == IxdeZaDialogueChoiceKind.Leave ? (index + 1) + " · Esc" : (index + 1).ToString());

            var button = buttonObject.GetComponent<Button>();
            button.targetGraphic = plate.Surface;
            button.transition = Selectable.Transition.None;
            // A copy of the index for the closures below, so each plate chooses and highlights
            // itself.
            int captured = index;
            button.onClick.AddListener(() => Choose(captured));
            var trigger = buttonObject.AddComponent<EventTrigger>();
            var hover = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            // Hovering moves the keyboard highlight to this plate, so mouse and keys share one
            // highlight.
            hover.callback.AddListener(_ => { _highlight = captured; RefreshHighlight(); });
            trigger.triggers.Add(hover);
            return plate;
        }

        /// <summary>
        /// Disc colour for each choice kind; any kind not listed gets the default blue.
        /// </summary>
        public static Color MarkColor(IxdeZaDialogueChoiceKind kind)
        {
            switch (kind)
            {
                case IxdeZaDialogueChoiceKind.Quest: return IxdeZaUiTheme.Gold;
                case IxdeZaDialogueChoiceKind.Trade: return new Color32(45, 122, 82, 255);
                case IxdeZaDialogueChoiceKind.Service: return new Color32(54, 116, 170, 255);
                case IxdeZaDialogueChoiceKind.Leave: return new Color32(59, 70, 86, 255);
                case IxdeZaDialogueChoiceKind.Story: return new Color32(95, 200, 255, 255);
                default: return new Color32(42, 93, 140, 255);
            }
        }

        /// <summary>
        /// Dark glyph ink for two kinds and light ink for every other kind.
        /// </summary>
        private static Color MarkInk(IxdeZaDialogueChoiceKind kind)
        {
            return kind == IxdeZaDialogueChoiceKind.Goodbye ? new Color32(4, 34, 62, 255)
                : kind == IxdeZaDialogueChoiceKind.Quest ? new Color32(58, 42, 5, 255) : new Color32(223, 244, 255, 255);
        }

        /// <summary>
        /// One-character glyph drawn on the kind marker; unlisted kinds get an ellipsis.
        /// </summary>
        public static string MarkGlyph(IxdeZaDialogueChoiceKind kind)
        {
            switch (kind)
            {
                case IxdeZaDialogueChoiceKind.Quest: return "!";
                case IxdeZaDialogueChoiceKind.Trade: return "$";
                case IxdeZaDialogueChoiceKind.Service: return "+";
                case IxdeZaDialogueChoiceKind.Leave: return "×";
                case IxdeZaDialogueChoiceKind.Story: return "»";
                default: return "…";
            }
        }

        /// <summary>
        /// Builds the log hidden: a centred 780x470 window styled by IxdeZaUiSystemWindow.Apply,
        /// with a vertical-only scroll view inset 24 at the sides, 18 at the bottom and 60 at the
        /// top.
        /// </summary>
        private void BuildLog()
        {
            var windowObject = new GameObject("Log", typeof(RectTransform), typeof(Image));
            windowObject.layer = gameObject.layer;
            var window = (RectTransform)windowObject.transform;
            window.SetParent(_root, false);
            Place(window, new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(780f, 470f));
            IxdeZaUiSystemWindow.Apply(window, "Nhật ký hội thoại", 50f, true);

            var scrollObject = new GameObject("Scroll", typeof(RectTransform), typeof(ScrollRect), typeof(Image), typeof(Mask))
            { layer = gameObject.layer };
            var scroll = (RectTransform)scrollObject.transform;
            scroll.SetParent(window, false);
            Stretch(scroll);
            scroll.offsetMin = new Vector2(24f, 18f);
            scroll.offsetMax = new Vector2(-24f, -60f);
            // The mask clips the lines to the viewport, while its nearly transparent graphic is
            // itself hidden.
            scrollObject.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);
            scrollObject.GetComponent<Mask>().showMaskGraphic = false;
            var scrollRect = scrollObject.GetComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 30f;

            _logText = AddText(scroll, "Lines", 16, IxdeZaUiTheme.TextPrimary, TextAnchor.UpperLeft, false);
            var content = _logText.rectTransform;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            _logText.verticalOverflow = VerticalWrapMode.Overflow;
            _logText.lineSpacing = 1.15f;
            // The fitter grows the text to its preferred height so the scroll view has something
            // to scroll; the content is pinned to the viewport's top edge.
            var fit = _logText.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.viewport = scroll;
            scrollRect.content = content;
            windowObject.SetActive(false);
            _logWindow = windowObject;
        }

        /// <summary>
        /// Each history entry is followed by a blank line and trailing whitespace is trimmed; with
        /// no history a placeholder is shown.
        /// </summary>
        private void RefreshLog()
        {
            if (_logText == null) return;
            var builder = new StringBuilder();
            foreach (var lineText in _history) builder.AppendLine(lineText).AppendLine();
            _logText.text = builder.Length == 0 ? "Chưa có lời nào." : builder.ToString().TrimEnd();
            var scroll = _logWindow.GetComponentInChildren<ScrollRect>(true);
            if (scroll != null)
            {
                // Forces layout first so the fitter's new content height is in place before
                // scrolling.
                Canvas.ForceUpdateCanvases();
                scroll.verticalNormalizedPosition = 0f; // the newest lines are at the bottom
            }
        }

        /// <summary>
        /// Makes a top-row button with a border and label. Its preferred width is the label's
        /// measured width rounded up plus 26, and never below 84. The label comes back through the
        /// out parameter so the caller can recolour it.
        /// </summary>
        private Button AddPill(RectTransform parent, string name, string label, Action click, out Text text)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.layer = gameObject.layer;
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = PillColor;
            Image border = AddImage((RectTransform)go.transform, "Border", IxdeZaUiSprites.Border, PlateBorder);
            border.type = Image.Type.Sliced;
            border.fillCenter = false;
            Stretch(border.rectTransform);
            text = AddText((RectTransform)go.transform, "Label", 13, IxdeZaUiTheme.TextSecondary, TextAnchor.MiddleCenter, false);
            Stretch(text.rectTransform);
            text.text = label;
            LayoutElement cell = go.GetComponent<LayoutElement>();
            cell.preferredWidth = Mathf.Ceil(text.preferredWidth) + 26f;
            cell.minWidth = 84f;
            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => click());
            return button;
        }

        /// <summary>
        /// A sprite with borders is switched to sliced drawing automatically. Raycasts are off so
        /// the image never blocks clicks or counts as UI under the pointer.
        /// </summary>
        private Image AddImage(RectTransform parent, string name, Sprite sprite, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = gameObject.layer };
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            if (sprite != null && sprite.border != Vector4.zero) image.type = Image.Type.Sliced;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Rich text is on for every label, which the transparent colour tag in DrawLine relies on.
        /// Headings use the heading font and everything else the body font.
        /// </summary>
        private Text AddText(RectTransform parent, string name, int size, Color color, TextAnchor anchor, bool heading)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text)) { layer = gameObject.layer };
            go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            text.font = heading ? IxdeZaUiTheme.LoadHeadingFont() : IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = size;
            text.color = color;
            text.alignment = anchor;
            text.raycastTarget = false;
            text.supportRichText = true;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            return text;
        }

        /// <summary>
        /// Anchors to one point with a horizontally centred pivot whose y matches the anchor, so a
        /// bottom anchor places the box's bottom edge at the given position and it grows upward.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, anchor.y);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Fills the parent minus the inset on every side; a negative inset extends the rect beyond
        /// the parent.
        /// </summary>
        private static void Stretch(RectTransform rect, float inset = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>
        /// Keeps the pieces of one choice row so highlighting and teardown need no child lookups;
        /// Root is what SetChoices destroys.
        /// </summary>
        private sealed class ChoicePlate
        {
            public GameObject Root;
            public IxdeZaDialogueChoice Choice;
            public Image Surface;
            public Image Border;
            public Image Glow;
            public Image Arrow;
        }
    }
}
