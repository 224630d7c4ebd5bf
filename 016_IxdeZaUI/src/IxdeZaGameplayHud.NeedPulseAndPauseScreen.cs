/*
 * Drives two parts of the gameplay HUD: the hunger and thirst icons, and the in-world pause
 * screen. Each frame the need icons fade in and out while their value is low, and their two 16×16
 * sprites are drawn from character grids once and then cached. The pause screen has a left-hand
 * column with a resume card and command entries, plus a keys card on the right. EnsurePauseScreen
 * builds the screen once per language and resets the key-row cache, so the next RefreshPauseKeys
 * call rebuilds the rows. TrackPauseReturn and TryReturnToPause share the `_pauseReturn` and
 * `_controlsOpenedFromPause` flags, which decide whether Settings, Controls or Help close back to
 * the pause menu.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Presentation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        /// <summary>
        /// Sets the alpha of each visible need icon from one shared wave. With Mathf.Abs(Sin) the
        /// wave repeats every π/3.2 ≈ 0.98 s and stays between 0.55 and 1.0. It reads unscaled
        /// time, so the pulse keeps running when the time scale is zero.
        /// </summary>
        private void PulseNeedIcons()
        {
            // With no snapshot yet, or no need strip, the icon colours are left exactly as they
            // are.
            if (_latestSnapshot == null || _needStripRect == null)
            {
                return;
            }

            // A symmetric pulse between a solid icon and a faint one, applied to every low need.
            // A need that is no longer low goes back to solid white.
            float pulse = 0.55f + (0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3.2f)));

            // The comparison is inclusive, so a value exactly at NeedLowThreshold already pulses.
            // An icon that is hidden is skipped and keeps whatever colour it last had.
            if (_hungerNeedFill != null && HungerIconVisible)
            {
                _hungerNeedFill.color = _latestSnapshot.Hunger.Current <= NeedLowThreshold
                    ? new Color(1f, 1f, 1f, pulse)
                    : Color.white;
            }

            if (_thirstNeedFill != null && ThirstIconVisible)
            {
                _thirstNeedFill.color = _latestSnapshot.Thirst.Current <= NeedLowThreshold
                    ? new Color(1f, 1f, 1f, pulse)
                    : Color.white;
            }
        }

        /// <summary>
        /// Built on first access and then cached in a static field, so every HUD instance shares
        /// one sprite. The assignment inside the conditional both stores the new sprite and returns
        /// it. In the grid, any character without a case below, such as '.', becomes fully
        /// transparent.
        /// </summary>
        private static Sprite DrumstickSprite =>
            _drumstickSprite != null
                ? _drumstickSprite
                // Tan body and a pale bone on dark outlines.
                : _drumstickSprite = PixelSprite("Hunger Drumstick", new[]
                {
                    "................",
                    "........oooo....",
                    "......oohhmmo...",
                    ".....ohhmmmmmo..",
                    "....ohmmmmmmmdo.",
                    "....ommmmmmmmdo.",
                    "....ommmmmmmddo.",
                    "....ommmmmmmddo.",
                    ".....ommmmmddo..",
                    "....oodmdddoo...",
                    "...obgoooooo....",
                    "..obbgo.........",
                    "oobbgo..........",
                    "obbbbo..........",
                    "oobgo...........",
                    ".ooo............",
                }, c => c switch
                {
                    'h' => new Color32(244, 190, 120, 255),
                    'm' => new Color32(205, 120, 52, 255),
                    'd' => new Color32(150, 76, 32, 255),
                    'b' => new Color32(246, 238, 222, 255),
                    'g' => new Color32(196, 184, 166, 255),
                    'o' => new Color32(58, 30, 18, 255),
                    _ => new Color32(0, 0, 0, 0),
                });

        /// <summary>
        /// Cached the same way as the drumstick. Its sixteen 16-character rows become a 16×16
        /// texture, and '.' cells fall through to transparent.
        /// </summary>
        private static Sprite WaterDropSprite =>
            _waterDropSprite != null
                ? _waterDropSprite
                // Two blues give the drop its depth, with a pale highlight down its left side.
                : _waterDropSprite = PixelSprite("Thirst Water Drop", new[]
                {
                    "................",
                    ".......oo.......",
                    "......obbo......",
                    "......obbo......",
                    ".....obbbbo.....",
                    ".....ohbbbo.....",
                    "....ohbbbbbo....",
                    "....ohbbbbbo....",
                    "...ohhbbbbbbo...",
                    "...ohbbbbbbbo...",
                    "...ohbbbbbbdo...",
                    "...obbbbbbbdo...",
                    "....obbbbbddo...",
                    ".....oddddoo....",
                    "......oooo......",
                    "................",
                }, c => c switch
                {
                    'o' => new Color32(18, 40, 78, 255),
                    'h' => new Color32(220, 244, 255, 255),
                    'b' => new Color32(70, 170, 236, 255),
                    'd' => new Color32(36, 108, 190, 255),
                    _ => new Color32(0, 0, 0, 0),
                });

        /// <summary>
        /// Turns a grid of characters into a square point-filtered sprite. The row count sets both
        /// dimensions, so each row needs at least that many characters. Each character is passed
        /// through `colour` to get its pixel.
        /// </summary>
        private static Sprite PixelSprite(string name, string[] rows, Func<char, Color32> colour)
        {
            int size = rows.Length;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            Color32[] pixels = new Color32[size * size];
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    // Texture rows count up from the bottom, while the grid is written from the
                    // top, so each row is flipped. With size 16, grid row 0, column 3 lands at
                    // index (15 × 16) + 3 = 243.
                    pixels[((size - 1 - row) * size) + column] = colour(rows[row][column]);
                }
            }

            texture.SetPixels32(pixels);
            // No mipmaps are generated, and the CPU-side pixel copy is released. After this the
            // texture can no longer be read back or edited.
            texture.Apply(false, makeNoLongerReadable: true);
            // The pivot is the centre, at 100 pixels per unit. Point filtering and clamping keep
            // the cells' hard edges without bleeding at the borders.
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                100f);
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // In-world escape menu.
        public bool IsPauseShown => _activePanel == IxdeZaGameplayPanel.Pause;

        /// <summary>Key rows the pause screen's keys card laid out on its last rebuild.</summary>
        public int PauseKeyRowCount { get; private set; }

        /// <summary>
        /// The three panels that can be opened from the pause menu and that can close back to it.
        /// </summary>
        private static bool IsPauseChild(IxdeZaGameplayPanel panel)
        {
            return panel is IxdeZaGameplayPanel.Settings
                or IxdeZaGameplayPanel.Controls
                or IxdeZaGameplayPanel.Help;
        }

        /// <summary>
        /// Called with the outgoing and incoming panels. For example, Pause → Settings sets
        /// `_pauseReturn`. Settings → Help keeps it, because `from` is a pause child while the flag
        /// is already set. Help → any non-child panel clears it.
        /// </summary>
        private void TrackPauseReturn(IxdeZaGameplayPanel from, IxdeZaGameplayPanel to)
        {
            // Settings, Controls and Help opened from the pause menu close back to it
            // rather than to the world. Remembered independently of `_activePanel`.
            bool fromPause = from == IxdeZaGameplayPanel.Pause;
            // A child counts only while the return flag is still set. So Settings opened straight
            // from the world never leads back to the pause menu.
            bool fromChild = _pauseReturn && IsPauseChild(from);
            _pauseReturn = IsPauseChild(to) && (fromPause || fromChild);

            // Opening Controls records whether it came directly from Pause. Going Settings →
            // Controls therefore sets this to false, even while `_pauseReturn` stays true.
            if (to == IxdeZaGameplayPanel.Controls)
            {
                _controlsOpenedFromPause = fromPause;
                return;
            }

            // Moving to Settings leaves the Controls flag untouched. Any other destination clears
            // it.
            if (to != IxdeZaGameplayPanel.Settings)
            {
                _controlsOpenedFromPause = false;
            }
        }

        /// <summary>
        /// Reopens the pause menu only when the current panel is a pause child that was reached
        /// from Pause. Both flags are cleared before the toggle. The result reports whether Pause
        /// actually became active, so the caller can fall back to its own handling when it is
        /// false.
        /// </summary>
        private bool TryReturnToPause()
        {
            if (!_pauseReturn || !IsPauseChild(_activePanel))
            {
                return false;
            }

            _pauseReturn = false;
            _controlsOpenedFromPause = false;
            TogglePanel(IxdeZaGameplayPanel.Pause);
            return _activePanel == IxdeZaGameplayPanel.Pause;
        }

        /// <summary>
        /// Does nothing when the screen already exists in the current language. A change of
        /// language destroys the screen and builds it again, since every label is fixed text set at
        /// build time.
        /// </summary>
        private void EnsurePauseScreen()
        {
            bool vietnamese = HudVietnamese;
            if (_pauseRoot != null && _pauseBuiltVietnamese == vietnamese)
            {
                return;
            }

            if (_pauseRoot != null)
            {
                DestroyHudObject(_pauseRoot);
            }

            // Destroying `_pauseRoot` tears down its children, so every reference into them is
            // void from here - including the rows the keys card built inside it.
            _pauseKeyRows.Clear();
            // A flags value of -1 can never match the 0–31 that RefreshPauseKeys computes.
            // Together with the null bindings, this forces that method to lay out fresh rows.
            _pauseKeysBindings = null;
            _pauseKeysFlags = -1;

            _pauseBuiltVietnamese = vietnamese;
            // Stretched to fill the panel backdrop so the shade covers the whole screen.
            _pauseRoot = CreateObject("Pause Screen", _panelBackdrop.transform, typeof(RawImage));
            RectTransform root = (RectTransform)_pauseRoot.transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            RawImage shade = _pauseRoot.GetComponent<RawImage>();
            shade.texture = PauseShade();
            shade.color = Color.white;
            // The shade takes raycasts, so clicks on empty parts of the screen stop here and do
            // not reach anything behind it.
            shade.raycastTarget = true;

            // A column anchored to the left edge at full height, PauseColumnWidth wide, with its
            // left side 88 units in from the edge.
            RectTransform column = (RectTransform)CreateObject("Pause Menu", root, typeof(VerticalLayoutGroup)).transform;
            column.anchorMin = new Vector2(0f, 0f);
            column.anchorMax = new Vector2(0f, 1f);
            column.pivot = new Vector2(0f, 0.5f);
            column.sizeDelta = new Vector2(PauseColumnWidth, 0f);
            column.anchoredPosition = new Vector2(88f, 0f);

            VerticalLayoutGroup layout = column.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            // The layout sizes each child from its LayoutElement. Because expansion is off, every
            // entry keeps its preferred height and the spacing stays fixed at 8.
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;


            // The title takes the heading face and a soft shadow in the system border colour.
            Text title = PausePlainText(column, "Pause Title",
                (vietnamese ? "Tạm dừng" : "Paused").ToUpperInvariant(), 52, IxdeZaUiTheme.TextBright,
                70f);
            title.font = IxdeZaUiTheme.LoadHeadingFont();
            title.gameObject.AddComponent<IxdeZaUiLetterSpacing>();

            Shadow titleShadow = title.gameObject.AddComponent<Shadow>();
            Color systemEdge = IxdeZaUiTheme.SystemBorder;
            // The border colour is reused at 55% alpha, and the shadow sits 3 units below the
            // title.
            titleShadow.effectColor = new Color(systemEdge.r, systemEdge.g, systemEdge.b, 0.55f);
            titleShadow.effectDistance = new Vector2(0f, -3f);

            Text notice = PausePlainText(column, "Pause Notice",
                vietnamese ? "[ HỆ THỐNG ]  Thế giới đang chờ bạn quay lại." : "[ SYSTEM ]  The world is waiting for you.",
                16, IxdeZaUiTheme.SystemBorder, 26f);
            notice.font = IxdeZaUiTheme.LoadHeadingFont();
            Outline noticeOutline = notice.gameObject.AddComponent<Outline>();
            noticeOutline.effectColor = new Color(0.01f, 0.04f, 0.09f, 0.85f);
            noticeOutline.effectDistance = new Vector2(1.5f, -1.5f);

            // Gaps are empty LayoutElements whose preferred height acts as extra spacing on top of
            // the layout's own 8.
            PauseGap(column, 14f);

            // The resume card goes first in the column, directly under the notice.
            _pauseResume = BuildPauseResumeCard(column, vietnamese);
            PauseGap(column, 6f);

            // The label Text of each ordinary entry is discarded. Only the reset entry keeps its
            // label, in `_pauseResetLabel`.
            _pauseSave = PauseEntry(column, "Pause Save",
                vietnamese ? "Lưu ngay" : "Save now", PanelCommand.Save, out _);
            _pauseSettings = PauseEntry(column, "Pause Settings",
                _localization.Resolve(BuiltInLocalizationKeys.MenuSettings), PanelCommand.Settings, out _);
            _pauseControls = PauseEntry(column, "Pause Controls",
                vietnamese ? "Đổi phím" : "Change keys", PanelCommand.Controls, out _);
            _pauseHelp = PauseEntry(column, "Pause Help",
                _localization.Resolve(BuiltInLocalizationKeys.MenuHelp), PanelCommand.Help, out _);

            // Unlike the other gaps and headings, this gap and the leave header are stored in
            // fields, so code outside this builder can reach them.
            _pauseLeaveGap = PauseGap(column, 10f);
            Text leaveHeader = PausePlainText(column, "Pause Leave Header",
                vietnamese ? "RỜI THẾ GIỚI" : "LEAVE THE WORLD", 13, IxdeZaUiTheme.TextSecondary, 22f);
            leaveHeader.font = IxdeZaUiTheme.LoadHeadingFont();
            leaveHeader.gameObject.AddComponent<IxdeZaUiLetterSpacing>();
            _pauseLeaveHeader = leaveHeader.gameObject;

            _pauseReturnToMenu = PauseEntry(column, "Pause Return To Menu",
                vietnamese ? "Lưu và về menu chính" : "Save and return to menu",
                PanelCommand.SaveAndReturnToMenu, out _);
            _pauseQuit = PauseEntry(column, "Pause Save And Quit",
                vietnamese ? "Lưu và thoát trò chơi" : "Save and quit the game",
                PanelCommand.SaveAndQuit, out _);
            // `danger: true` switches the hover and press tints, the marker and the label text to
            // red tones.
            _pauseReset = PauseEntry(column, "Pause Reset Profile",
                _localization.Resolve(BuiltInLocalizationKeys.PauseResetProfile),
                PanelCommand.ResetProfile, out _pauseResetLabel, danger: true);

            // Starts empty, in the success colour, so it takes up its 22-unit height even before
            // any message is shown.
            _pauseStatusText = PausePlainText(column, "Pause Status", string.Empty, 14, IxdeZaUiTheme.Success, 22f);

            // Parented to the root rather than the column, so the vertical layout does not
            // position it. The whole screen is then left inactive until it is shown.
            BuildPauseKeysCard(root, vietnamese);
            _pauseRoot.SetActive(false);
        }

        /// <summary>
        /// Builds the 104-unit card at the top of the column. It shows a gold "continue" label, the
        /// place name and a hint line, and clicking it runs PanelCommand.Close through
        /// RunPauseCommand.
        /// </summary>
        private Button BuildPauseResumeCard(RectTransform column, bool vietnamese)
        {
            GameObject card = CreateObject("Pause Resume", column, typeof(Image), typeof(Button), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            LayoutElement cardLayout = card.GetComponent<LayoutElement>();
            cardLayout.preferredHeight = 104f;
            cardLayout.preferredWidth = PauseColumnWidth;

            RectTransform cardRoot = (RectTransform)card.transform;
            IxdeZaUiSystemWindow.Apply(cardRoot, null, 50f, held: true);
            VerticalLayoutGroup cardInner = card.GetComponent<VerticalLayoutGroup>();
            // KeyHintFontSize serves as both the top and bottom padding, so the card's inner
            // margin follows the key-hint size.
            cardInner.padding = new RectOffset(26, 22, KeyHintFontSize, KeyHintFontSize);
            cardInner.spacing = 2f;
            cardInner.childControlWidth = cardInner.childControlHeight = true;
            cardInner.childForceExpandWidth = true;
            cardInner.childForceExpandHeight = false;
            cardInner.childAlignment = TextAnchor.MiddleLeft;

            Button button = card.GetComponent<Button>();
            // A light veil rather than the panel's standard darkening: this card is the screen's
            // one primary action, so hovering brightens it instead of pressing it into the background.
            ColorBlock delta = button.colors;
            delta.normalColor = Color.white;
            delta.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
            delta.selectedColor = delta.highlightedColor;
            delta.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            // The multiplier scales the tint of every state, the normal white included.
            delta.colorMultiplier = 1.4f;
            button.colors = delta;
            // UnityEvent listeners run in the order they were added, so the click sound plays
            // before the close command.
            button.onClick.AddListener(() => IxdeZaUiAudio.Click(gameObject));
            button.onClick.AddListener(() => RunPauseCommand(PanelCommand.Close));

            Text label = PausePlainText(cardRoot, "Label",
                (vietnamese ? "Tiếp tục chơi" : "Continue playing").ToUpperInvariant(), 15,
                IxdeZaUiTheme.Gold, SkillBookHeadingHeight);
            label.font = IxdeZaUiTheme.LoadHeadingFont();
            label.gameObject.AddComponent<IxdeZaUiLetterSpacing>();

            // The place is worth more size than the button's own label: it is the
            // location the player is about to step back into.
            _pausePlaceText = PausePlainText(cardRoot, "Place", string.Empty, 24, IxdeZaUiTheme.TextBright,
                34f, FontStyle.Bold);
            _pausePlaceText.horizontalOverflow = HorizontalWrapMode.Overflow;

            GameObject hint = PausePlainText(cardRoot, "Hint", string.Empty, 14, IxdeZaUiTheme.TextSecondary, 20f).gameObject;
            // The object is renamed after it is created, so in the hierarchy it is called "Escape
            // Hint", not the "Hint" passed to the builder.
            hint.name = "Escape Hint";
            return button;
        }

        /// <summary>
        /// Builds one column entry as a sliced plate with a button, a rotated marker and a bold
        /// label. Its click plays the sound and then forwards `command` to RunPauseCommand. The
        /// label Text comes back through `text`.
        /// </summary>
        private Button PauseEntry(
            RectTransform column,
            string objectName,
            string label,
            PanelCommand command,
            out Text text,
            bool danger = false)
        {
            GameObject entry = CreateObject(objectName, column, typeof(Image), typeof(Button), typeof(LayoutElement));
            entry.GetComponent<LayoutElement>().preferredHeight = PauseEntryHeight;
            // A fixed preferred width of 380. The column does not force-expand its children, so
            // entries stay this wide whatever PauseColumnWidth is.
            entry.GetComponent<LayoutElement>().preferredWidth = 380f;

            Image plate = entry.GetComponent<Image>();
            plate.sprite = IxdeZaUiSprites.Plate;
            plate.type = Image.Type.Sliced;
            plate.color = Color.white;

            Button button = entry.GetComponent<Button>();
            ColorBlock colors = button.colors;
            Color surfaceTint = IxdeZaUiTheme.SystemSurface;
            // At rest the plate shows the surface colour at 62% alpha. Hover and press then swap
            // in the theme or danger colours.
            colors.normalColor = new Color(surfaceTint.r, surfaceTint.g, surfaceTint.b, 0.62f);
            colors.highlightedColor = danger ? new Color(0.36f, 0.1f, 0.14f, 0.95f) : IxdeZaUiTheme.CardBackgroundHover;
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = danger ? new Color(0.5f, 0.12f, 0.16f, 1f) : IxdeZaUiTheme.AccentMintDark;
            colors.disabledColor = new Color(0.1f, 0.15f, 0.2f, 0.5f);
            button.colors = colors;
            button.onClick.AddListener(() => IxdeZaUiAudio.Click(gameObject));
            button.onClick.AddListener(() => RunPauseCommand(command));

            // A small diamond marker at the entry's left edge.
            GameObject marker = CreateObject("Marker", entry.transform, typeof(Image));
            RectTransform markerRect = (RectTransform)marker.transform;
            markerRect.anchorMin = markerRect.anchorMax = new Vector2(0f, 0.5f);
            markerRect.anchoredPosition = new Vector2(22f, 0f);
            markerRect.sizeDelta = new Vector2(8f, 8f);
            // An 8×8 square turned 45° draws as a diamond, 22 units in from the left. It ignores
            // raycasts, so the button gets the click.
            markerRect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Image markerImage = marker.GetComponent<Image>();
            markerImage.color = danger ? IxdeZaUiTheme.Danger : IxdeZaUiTheme.SystemBorder;
            markerImage.raycastTarget = false;

            // The label starts 44 units from the left, which clears the marker ending near 26, and
            // stops 16 units short of the right edge. Danger entries use a light red, and the
            // others use the primary text colour.
            text = AddAnchoredText(entry.transform, "Label", 19, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(44f, 0f), new Vector2(-16f, 0f), TextAnchor.MiddleLeft, (Color)(danger ? new Color32(255, 150, 150, 255) : (Color32)IxdeZaUiTheme.TextPrimary), VerticalWrapMode.Overflow, HorizontalWrapMode.Overflow);
            // Rich text is off, so a label that contains angle brackets is shown literally.
            text.supportRichText = false;
            text.text = label;
            return button;
        }

        /// <summary>
        /// Makes a layout-sized text line in the body font. Callers that want the heading face
        /// replace the font afterwards. The preferred height sets its slot in the parent layout,
        /// and vertical overflow lets taller text spill past that slot instead of being clipped.
        /// </summary>
        private Text PausePlainText(RectTransform parent, string name, string value, int size, Color color, float height, FontStyle style = FontStyle.Normal)
        {
            GameObject gameObject = CreateObject(name, parent, typeof(Text), typeof(LayoutElement));
            Text text = gameObject.GetComponent<Text>();
            text.font = UiRoot.BodyFont;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = false;
            // Text ignores raycasts, so labels laid over buttons never swallow their clicks.
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.text = value;
            gameObject.GetComponent<LayoutElement>().preferredHeight = height;
            return text;
        }

        /// <summary>
        /// An empty spacer whose only effect is its preferred height in the column. The object is
        /// returned so callers can keep it.
        /// </summary>
        private GameObject PauseGap(RectTransform column, float height)
        {
            GameObject gap = CreateObject("Gap", column, typeof(LayoutElement));
            gap.GetComponent<LayoutElement>().preferredHeight = height;
            return gap;
        }

        /// <summary>
        /// Builds the empty keys card, pinned to the right middle of the screen 72 units in from
        /// the edge. Its rows are added later by RefreshPauseKeys.
        /// </summary>
        private void BuildPauseKeysCard(RectTransform root, bool vietnamese)
        {
            GameObject card = CreateObject("Pause Keys", root, typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            _pauseKeysCard = (RectTransform)card.transform;
            _pauseKeysCard.anchorMin = _pauseKeysCard.anchorMax = new Vector2(1f, 0.5f);
            _pauseKeysCard.pivot = new Vector2(1f, 0.5f);
            _pauseKeysCard.anchoredPosition = new Vector2(-72f, 0f);
            // Height grows with the rows `RefreshPauseKeys` adds under the header.
            _pauseKeysCard.sizeDelta = new Vector2(PauseKeysWidth, 200f);

            IxdeZaUiSystemWindow.Apply(_pauseKeysCard, vietnamese ? "PHÍM ĐIỀU KHIỂN" : "CONTROLS",
                50f, held: true);

            VerticalLayoutGroup inner = card.GetComponent<VerticalLayoutGroup>();
            const int pad = 16;
            // The 56-unit top padding keeps the rows below the header drawn by
            // IxdeZaUiSystemWindow.Apply. The sides get 20 and the bottom 16.
            inner.padding = new RectOffset(pad + 4, pad + 4, 56, pad);
            inner.spacing = 2f;
            inner.childControlWidth = inner.childControlHeight = true;
            inner.childForceExpandWidth = true;
            inner.childForceExpandHeight = false;

            ContentSizeFitter fit = card.GetComponent<ContentSizeFitter>();
            // The fitter replaces the starting 200-unit height with the rows' preferred total.
            // Width is left unconstrained, so it stays at PauseKeysWidth.
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        }

        /// <summary>
        /// Shows or hides the keys card to suit the canvas width, then rebuilds its rows if
        /// anything they depend on has changed. The rows are still rebuilt while the card is
        /// hidden.
        /// </summary>
        private void RefreshPauseKeys(bool vietnamese)
        {
            if (_pauseKeysCard == null)
            {
                return;
            }

            // Hidden rather than rebuilt when the window has nowhere to put it. A card moved to
            // the left edge would drift through the menu plates it was meant to sit beside.
            float canvasWidth = UiRoot != null && UiRoot.SafeArea != null && UiRoot.SafeArea.rect.width > 0f
                ? UiRoot.SafeArea.rect.width
                : 1920f;
            // When the safe area is missing or has zero width, 1920 is used as the width.
            bool fits = canvasWidth >= PauseKeysMinimumCanvasWidth;
            // SetActive is only called when visibility actually changes.
            if (_pauseKeysCard.gameObject.activeSelf != fits)
            {
                _pauseKeysCard.gameObject.SetActive(fits);
            }

            // What the key groups depend on, so a change to any of them rebuilds the rows.
            int flags = (SupportsPanel(IxdeZaGameplayPanel.Quests) ? 1 : 0)
                | (SupportsPanel(IxdeZaGameplayPanel.Spells) ? 2 : 0)
                | (_characterSession is not null ? 4 : 0)
                | (_currentMarketKey.IsValid ? 8 : 0)
                | (!_sharedWorld && _regionalMapSession is not null ? 16 : 0);

            // Rebuilt only when the bindings, the flags or the session line change, not every refresh.
            if (ReferenceEquals(_pauseKeysBindings, _inputBindings) && _pauseKeysFlags == flags && _pauseKeysSessionLine == _keyHint)
            {
                return;
            }

            // The new inputs are recorded before building, so the next call with the same inputs
            // returns early.
            _pauseKeysBindings = _inputBindings;
            _pauseKeysFlags = flags;
            _pauseKeysSessionLine = _keyHint;

            // Headings are also stored in `_pauseKeyRows`, so this loop removes both headings and
            // rows.
            for (int i = 0; i < _pauseKeyRows.Count; i++)
            {
                DestroyHudObject(_pauseKeyRows[i]);
            }

            _pauseKeyRows.Clear();
            int rows = 0;
            foreach ((string group, List<KeyHintEntry> entries) in CollectPauseKeyGroups(vietnamese))
            {
                // A group with no entries adds no heading.
                if (entries.Count == 0)
                {
                    continue;
                }

                // Every non-empty group gets a heading, but only entries are counted. Two groups
                // of 3 and 2 entries give 7 objects in `_pauseKeyRows`, while PauseKeyRowCount is
                // 5.
                Text heading = PausePlainText(_pauseKeysCard, "Group " + group, group.ToUpperInvariant(), KeyHintFontSize,
                    IxdeZaUiTheme.Gold, SkillBookHeadingHeight);
                heading.font = IxdeZaUiTheme.LoadHeadingFont();
                heading.gameObject.AddComponent<IxdeZaUiLetterSpacing>();
                heading.alignment = TextAnchor.LowerLeft;
                _pauseKeyRows.Add(heading.gameObject);

                foreach (KeyHintEntry entry in entries)
                {
                    _pauseKeyRows.Add(BuildPauseKeyRow(entry));
                    rows++;
                }
            }

            PauseKeyRowCount = rows;
            // Forces the layout and the fitter to run now, so the card has its final height in
            // this same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_pauseKeysCard);
        }

        /// <summary>
        /// Builds one 26-unit row with the key caps at its right edge and the label filling the
        /// space to their left. Each BuildKeyCap call gets the running width as its offset and
        /// returns the width it used, plus 3 between caps. Caps of 30 and 40 go at 0 and 33, for a
        /// total of 73.
        /// </summary>
        private GameObject BuildPauseKeyRow(KeyHintEntry entry)
        {
            GameObject row = CreateObject("Key Row " + entry.Label, _pauseKeysCard, typeof(LayoutElement));
            row.GetComponent<LayoutElement>().preferredHeight = 26f;

            GameObject keys = CreateObject("Keys", row.transform);
            RectTransform keysRect = (RectTransform)keys.transform;
            // The pivot and anchors sit at the bottom-right, so the caps grow leftward from the
            // row's right edge. The anchored position then raises them by 1 unit.
            keysRect.pivot = keysRect.anchorMin = keysRect.anchorMax = new Vector2(1f, 0f);
            float width = 0f;
            for (int i = 0; i < entry.Keys.Length; i++)
            {
                if (i > 0)
                {
                    width += 3f;
                }

                width += BuildKeyCap(keys.transform, entry.Keys[i], width, SkillBookHeadingHeight, KeyHintFontSize);
            }

            keysRect.sizeDelta = new Vector2(width, SkillBookHeadingHeight);
            keysRect.anchoredPosition = new Vector2(0f, 1f);

            // The label's right inset is the caps' width plus 10, so its text wraps before it
            // reaches the keys. With 73 units of caps, the label ends 83 units from the right.
            AddAnchoredText(row.transform, "Label", 15, FontStyle.Normal, Vector2.zero, Vector2.one,
                Vector2.zero, new Vector2(-(width + 10f), 0f), TextAnchor.MiddleLeft, IxdeZaUiTheme.TextPrimary,
                VerticalWrapMode.Overflow, HorizontalWrapMode.Wrap).text = entry.Label;
            return row;
        }
    }
}
