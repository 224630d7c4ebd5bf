/*
 * Central style table for the Unity UI: font resource paths, font sizes, spacing, and a palette in
 * which many names are aliases of a few base colors, so editing a base value recolors every alias.
 * Three lookups map IxdeZaUiVisualState to background, border and text colors, and
 * ApplyButtonColors writes matching tints into a Button's ColorBlock. Fonts are loaded lazily from
 * Resources, fall back to one shared font, and are cached in static fields.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    public static class IxdeZaUiTheme
    {
        /// <summary>
        /// Paths are relative to a Resources folder and carry no file extension, as Resources.Load
        /// expects. NumberFontResourcePath is the same string as FallbackFontResourcePath, so the
        /// number font and the fallback resolve to one asset.
        /// </summary>
        public const string BodyFontResourcePath = "IxdeZa/Fonts/BeVietnamPro-Regular";
        public const string HeadingFontResourcePath = "IxdeZa/Fonts/ChakraPetch-SemiBold";
        public const string FallbackFontResourcePath = "IxdeZa/Fonts/NotoSans-Regular";
        public const string NumberFontResourcePath = "IxdeZa/Fonts/NotoSans-Regular";
        /// <summary>
        /// Sizes rise in steps: small 14, body 18, heading 24, title 28.
        /// </summary>
        public const int BodyFontSize = 18;
        public const int SmallFontSize = 14;
        public const int HeadingFontSize = 24;
        public const int TitleFontSize = 28;
        /// <summary>
        /// Spacing scale from extra small to large: 6, 10, 16, 24.
        /// </summary>
        public const float SpacingXs = 6f;
        public const float SpacingSm = 10f;
        public const float SpacingMd = 16f;
        public const float SpacingLg = 24f;
        public const float MinimumControlHeight = 36f;
        public const float MinimumButtonWidth = 120f;
        public const float ButtonPadding = 16f;
        /// <summary>
        /// A row of n slots spans n × 56 + (n − 1) × 4; four slots, for example, need 224 + 12 =
        /// 236.
        /// </summary>
        public const float MinimumSlotSize = 56f;
        public const float SlotGap = 4f;
        public const float WindowPadding = 16f;
        public const float TooltipMargin = 8f;
        public const float WindowTitleHeight = 50f;
        public const float TitleLetterSpacing = 0.12f;

        // Dark space-sci-fi palette. Cool blue is the system language.
        public static readonly Color SystemSurface = new Color32(12, 40, 74, 235);
        /// <summary>
        /// Glow and Divider reuse this border's RGB with alpha lowered to 96 and 120, so they read
        /// as translucent versions of it.
        /// </summary>
        public static readonly Color SystemBorder = new Color32(95, 200, 255, 255);
        public static readonly Color SystemGlow = new Color32(95, 200, 255, 96);
        public static readonly Color SystemBracket = new Color32(174, 232, 255, 255);
        public static readonly Color SystemDivider = new Color32(95, 200, 255, 120);
        /// <summary>
        /// Status colors are reused by the state helpers and aliases: Warning doubles as the
        /// pending border and fill, Danger as the missing-badge border, and Gold as the focused
        /// border.
        /// </summary>
        public static readonly Color Gold = new Color32(244, 207, 106, 255);
        public static readonly Color Success = new Color32(92, 194, 111, 255);
        public static readonly Color Warning = new Color32(242, 193, 78, 255);
        public static readonly Color Danger = new Color32(239, 91, 91, 255);
        public static readonly Color TextPrimary = new Color32(223, 244, 255, 255);
        public static readonly Color TextSecondary = new Color32(143, 184, 214, 255);
        /// <summary>
        /// Stat bar fills; StatTrack is the dark bar background shared by HudTrack and
        /// ProgressTrack.
        /// </summary>
        public static readonly Color StatHealth = new Color32(224, 70, 79, 255);
        public static readonly Color StatHunger = new Color32(229, 160, 59, 255);
        public static readonly Color StatThirst = new Color32(63, 167, 232, 255);
        public static readonly Color StatMana = new Color32(139, 108, 255, 255);
        public static readonly Color StatTrack = new Color32(4, 16, 34, 250);
        public static readonly Color StatTrackBorder = new Color32(104, 150, 184, 255);
        public static readonly Color TextMana = new Color32(188, 172, 255, 255);

        /// <summary>
        /// Static readonly fields initialize in declaration order, so each alias below copies a
        /// color already set above. An alias moved above its source would copy the default, fully
        /// transparent black.
        /// </summary>
        public static readonly Color Background = new Color32(4, 16, 32, 242);
        public static readonly Color Surface = SystemSurface;
        public static readonly Color SurfaceRaised = new Color32(16, 50, 88, 250);
        /// <summary>
        /// Primary is itself the source of further aliases below: CardSelectedBorder, AccentMint
        /// and ProgressFill all resolve to the SystemBorder color.
        /// </summary>
        public static readonly Color Primary = SystemBorder;
        public static readonly Color PrimaryHighlighted = new Color32(160, 225, 255, 255);
        public static readonly Color HudSurface = SystemSurface;
        public static readonly Color HudSurfaceRaised = SurfaceRaised;
        public static readonly Color HudTrack = StatTrack;
        /// <summary>
        /// HudBorder is the default border for cards, badges and the unstyled state in
        /// GetStateBorder.
        /// </summary>
        public static readonly Color HudBorder = new Color32(52, 118, 168, 255);
        public static readonly Color HudBorderBright = SystemBorder;
        public static readonly Color HudGold = Gold;
        public static readonly Color HudGoldMuted = new Color32(214, 188, 124, 255);
        public static readonly Color HudSelectedSurface = new Color32(18, 66, 112, 255);
        public static readonly Color HudSelected = new Color32(174, 238, 255, 255);
        public static readonly Color HudHealth = StatHealth;
        public static readonly Color HudMana = StatMana;
        public static readonly Color HudText = TextPrimary;
        public static readonly Color HudTextMuted = TextSecondary;
        public static readonly Color HudCrosshair = new Color32(236, 250, 255, 235);

        /// <summary>
        /// Navigation, card, badge, banner, modal, toast and progress colors; some are fresh
        /// values, while others alias the HUD and system colors above.
        /// </summary>
        public static readonly Color NavBackground = new Color32(8, 28, 54, 247);
        public static readonly Color NavBorder = new Color32(34, 78, 120, 255);
        public static readonly Color CardBackground = new Color32(14, 42, 76, 244);
        public static readonly Color CardBackgroundHover = new Color32(22, 68, 114, 255);
        public static readonly Color CardBorder = HudBorder;
        public static readonly Color CardSelectedBorder = Primary;
        public static readonly Color CardSelectedBackground = HudSelectedSurface;
        public static readonly Color AccentMint = Primary;
        public static readonly Color AccentMintDark = new Color32(33, 124, 178, 255);
        public static readonly Color AccentMintHover = PrimaryHighlighted;
        public static readonly Color AccentAmber = Warning;
        public static readonly Color AccentAmberBorder = new Color32(204, 154, 48, 255);
        public static readonly Color AccentAmberMuted = new Color32(160, 118, 36, 255);
        public static readonly Color BadgeBackground = new Color32(10, 34, 62, 250);
        public static readonly Color BadgeBorder = HudBorder;
        public static readonly Color BadgeMissingBorder = Danger;
        public static readonly Color BadgeMissingBackground = new Color32(52, 18, 30, 250);
        public static readonly Color TextMuted = TextSecondary;
        public static readonly Color TextBright = new Color32(240, 250, 255, 255);
        public static readonly Color TextDarkOnMint = new Color32(6, 22, 42, 255);
        public static readonly Color BannerGradientTop = new Color32(20, 70, 118, 255);
        public static readonly Color BannerGradientBottom = new Color32(8, 28, 54, 255);
        /// <summary>
        /// SurfaceDisabled and SurfacePending are the backgrounds GetStateBackground returns for
        /// the Disabled and Pending states.
        /// </summary>
        public static readonly Color SurfaceDisabled = new Color32(10, 28, 48, 250);
        public static readonly Color SurfacePending = new Color32(58, 46, 24, 250);
        public static readonly Color BorderFocused = Gold;
        public static readonly Color BorderSelected = SystemBorder;
        public static readonly Color BorderPending = Warning;
        public static readonly Color TextDisabled = new Color32(118, 145, 168, 255);
        public static readonly Color TooltipBackground = new Color32(8, 30, 58, 250);
        public static readonly Color TooltipBorder = SystemBorder;
        public static readonly Color ModalBackdrop = new Color32(2, 8, 18, 196);
        public static readonly Color ModalSurface = new Color32(10, 34, 64, 255);
        public static readonly Color ToastInfoBackground = new Color32(12, 44, 80, 250);
        public static readonly Color ToastSuccessBackground = new Color32(14, 54, 50, 250);
        public static readonly Color ToastWarningBackground = new Color32(62, 48, 22, 250);
        public static readonly Color ToastErrorBackground = new Color32(68, 24, 36, 250);
        public static readonly Color ProgressTrack = StatTrack;
        public static readonly Color ProgressFill = Primary;
        public static readonly Color ProgressPendingFill = Warning;

        /// <summary>
        /// Selected, Focused, Disabled and Pending have their own backgrounds; every other value,
        /// including any undefined number cast to the enum, falls to SurfaceRaised.
        /// </summary>
        public static Color GetStateBackground(IxdeZaUiVisualState state)
        {
            switch (state)
            {
                case IxdeZaUiVisualState.Selected: return HudSelectedSurface;
                case IxdeZaUiVisualState.Focused: return CardBackgroundHover;
                case IxdeZaUiVisualState.Disabled: return SurfaceDisabled;
                case IxdeZaUiVisualState.Pending: return SurfacePending;
                default: return SurfaceRaised;
            }
        }

        public static Color GetStateBorder(IxdeZaUiVisualState state)
        {
            switch (state)
            {
                case IxdeZaUiVisualState.Selected: return BorderSelected;
                case IxdeZaUiVisualState.Focused: return BorderFocused;
                // Disabled borders reuse NavBorder, a darker blue than the default HudBorder.
                case IxdeZaUiVisualState.Disabled: return NavBorder;
                case IxdeZaUiVisualState.Pending: return BorderPending;
                default: return HudBorder;
            }
        }

        public static Color GetStateTextColor(IxdeZaUiVisualState state)
        {
            switch (state)
            {
                // Selected and Focused share bright text; they differ only in background and
                // border.
                case IxdeZaUiVisualState.Selected:
                case IxdeZaUiVisualState.Focused:
                    return TextBright;
                case IxdeZaUiVisualState.Disabled: return TextDisabled;
                // HudGold equals Gold, the same color as the focused border.
                case IxdeZaUiVisualState.Pending: return HudGold;
                default: return TextPrimary;
            }
        }

        /// <summary>
        /// ColorBlock is a struct, so the button's block is read as a copy, edited and assigned
        /// back at the end; without that final assignment the button would keep its old tints. A
        /// null button is ignored. Under the color-tint transition, Unity multiplies these tints
        /// with the target graphic's color, which is why the values stay near white.
        /// </summary>
        public static void ApplyButtonColors(Button button, IxdeZaUiVisualState state)
        {
            if (button == null) return;
            ColorBlock colors = button.colors;
            switch (state)
            {
                case IxdeZaUiVisualState.Selected:
                    colors.normalColor = Color.white;
                    colors.highlightedColor = new Color32(226, 244, 255, 255);
                    colors.pressedColor = new Color32(184, 214, 236, 255);
                    colors.selectedColor = Color.white;
                    colors.disabledColor = new Color32(188, 200, 212, 220);
                    break;
                case IxdeZaUiVisualState.Focused:
                    colors.normalColor = new Color32(255, 248, 228, 255);
                    colors.highlightedColor = Color.white;
                    colors.pressedColor = new Color32(214, 204, 180, 255);
                    // Assigned after normalColor, so selected takes the warm focused tint.
                    colors.selectedColor = colors.normalColor;
                    colors.disabledColor = new Color32(188, 200, 212, 220);
                    break;
                case IxdeZaUiVisualState.Disabled:
                    // Disabled and Pending set highlighted, pressed and selected equal to normal,
                    // so hovering or clicking shows no change.
                    colors.normalColor = new Color32(188, 200, 212, 220);
                    colors.highlightedColor = colors.normalColor;
                    colors.pressedColor = colors.normalColor;
                    colors.selectedColor = colors.normalColor;
                    colors.disabledColor = new Color32(176, 188, 200, 210);
                    break;
                case IxdeZaUiVisualState.Pending:
                    colors.normalColor = new Color32(246, 226, 188, 255);
                    colors.highlightedColor = colors.normalColor;
                    colors.pressedColor = colors.normalColor;
                    colors.selectedColor = colors.normalColor;
                    colors.disabledColor = new Color32(230, 206, 162, 240);
                    break;
                // Covers the unstyled state and any value not listed above.
                default:
                    colors.normalColor = Color.white;
                    colors.highlightedColor = new Color32(210, 238, 255, 255);
                    colors.pressedColor = new Color32(172, 208, 232, 255);
                    colors.selectedColor = new Color32(230, 246, 255, 255);
                    colors.disabledColor = new Color32(176, 188, 200, 210);
                    break;
            }

            button.colors = colors;
        }

        /// <summary>
        /// Per-font caches, null until the first successful load and shared by all callers.
        /// </summary>
        static Font _bodyFont;
        static Font _headingFont;
        static Font _numberFont;

        public static Font LoadBodyFont() { return LoadFont(ref _bodyFont, BodyFontResourcePath); }
        public static Font LoadHeadingFont() { return LoadFont(ref _headingFont, HeadingFontResourcePath); }
        public static Font LoadNumberFont() { return LoadFont(ref _numberFont, NumberFontResourcePath); }

        /// <summary>
        /// Returns the cached font when present; otherwise it loads the requested path, then the
        /// fallback, and stores whichever succeeds. A font that resolved to the fallback stays
        /// cached as the fallback, so its own path is not tried again.
        /// </summary>
        private static Font LoadFont(ref Font cached, string resourcePath)
        {
            // Unity overloads == for Objects, so a destroyed Font also counts as null here and is
            // reloaded.
            if (cached != null) return cached;

            cached = Resources.Load<Font>(resourcePath);
            if (cached == null)
                cached = Resources.Load<Font>(FallbackFontResourcePath);

            // If both loads fail, cached is left null and the exception is thrown, so the next
            // call tries both paths again.
            if (cached == null)
                throw new System.InvalidOperationException(
                    "Neither the bundled font Resources/" + resourcePath +
                    " nor its fallback Resources/" + FallbackFontResourcePath + " was found.");

            return cached;
        }
    }
}
