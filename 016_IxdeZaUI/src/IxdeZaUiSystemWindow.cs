using System;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// The system window treatment: the plate colour, a hairline border, a pair of
    /// cut corner brackets, an optional titled divider and an optional glow behind it.
    /// </summary>
    public static class IxdeZaUiSystemWindow
    {
        // The bracket is a right angle, placed a few pixels in from the plate's corner.
        private const float BracketSize = 22f;
        private const float BracketOverhang = 3f;

        // The title is a left-aligned label, not a centred one.
        private const float TitleInset = 20f;

        /// <summary>Height of a window's title bar.</summary>
        public const float CaptionHeight = 50f;

        /// <summary>
        /// Mounts the full system window treatment on <paramref name="surface"/>:
        /// the plate and hairline, an optional glow, cut brackets, and —
        /// when a title is given — a titled divider.
        ///
        /// The glow draws outside the plate, so a frame that clips its own content
        /// should pass <paramref name="withGlow"/> as false. A card <paramref name="held"/>
        /// inside another window draws no glow either; <paramref name="ownsHeight"/> says the
        /// caller sizes the surface's height, which the frame never changes.
        /// </summary>
        public static IxdeZaUiWindowFrame Apply(RectTransform surface, string title = null, float titleHeight = CaptionHeight, bool withGlow = true, bool held = false, bool ownsHeight = false)
        {
            if (surface == null)
            {
                throw new System.ArgumentNullException(nameof(surface));
            }

            // An Image already on the surface is reused and recoloured, so applying twice never
            // stacks a second plate.
            var background = surface.GetComponent<Image>();
            if (background == null)
            {
                background = surface.gameObject.AddComponent<Image>();
            }
            background.sprite = IxdeZaUiSprites.Plate;
            background.type = Image.Type.Sliced;
            background.color = IxdeZaUiTheme.SystemSurface;

            // An Outline left on the surface would draw a second edge beside the hairline border.
            // It is only disabled, so it can be re-enabled.
            var legacyOutline = surface.GetComponent<Outline>();
            if (legacyOutline != null)
            {
                legacyOutline.enabled = false;
            }

            Image glow = null;
            // Siblings draw in creation order, so the glow goes beneath the border, the brackets
            // and the title bar.
            if (withGlow && !held)
            {
                glow = CreateDecoration(surface, "WindowGlow", IxdeZaUiSprites.Glow, IxdeZaUiTheme.SystemGlow);
                glow.type = Image.Type.Sliced;
                glow.fillCenter = false;
                // The glow band is thicker than a hairline, so it sits outside
                // the plate rather than against it.
                Stretch(glow.rectTransform, -IxdeZaUiSprites.GlowWidth);
            }

            // Only the sliced edge of the border is drawn; it sits flush with the plate and leaves
            // the centre transparent.
            var border = CreateDecoration(surface, "WindowBorder", IxdeZaUiSprites.Border, IxdeZaUiTheme.SystemBorder);
            border.type = Image.Type.Sliced;
            border.fillCenter = false;
            Stretch(border.rectTransform, 0f);

            // Each bracket's centre sits 8 px in from its corner. With a half-width of 11 px, the
            // bracket reaches 3 px past both edges of the plate.
            var bracketInset = 8f;
            var topLeft = CreateBracket(surface, "WindowBracketTopLeft", new Vector2(0f, 1f), new Vector2(bracketInset, -bracketInset), 0f);
            // Turning the top-left shape by 180 degrees about its centre gives the bottom-right
            // bracket, so one sprite serves both.
            var bottomRight = CreateBracket(surface, "WindowBracketBottomRight", new Vector2(1f, 0f), new Vector2(-bracketInset, bracketInset), 180f);

            RectTransform titleBar = null;
            Text titleText = null;
            Image divider = null;
            // An empty title still builds the bar and divider, with an empty label; only null
            // skips them.
            if (title != null)
            {
                var barObject = new GameObject("WindowTitleBar", typeof(RectTransform), typeof(LayoutElement));
                barObject.layer = surface.gameObject.layer;
                // The bar is placed by its anchors alone, so a layout group on the surface must
                // not move it.
                barObject.GetComponent<LayoutElement>().ignoreLayout = true;
                titleBar = barObject.GetComponent<RectTransform>();
                titleBar.SetParent(surface, false);
                titleBar.anchorMin = new Vector2(0f, 1f);
                titleBar.anchorMax = Vector2.one;
                titleBar.pivot = new Vector2(0.5f, 1f);
                titleBar.anchoredPosition = Vector2.zero;
                titleBar.sizeDelta = new Vector2(0f, titleHeight);

                var labelObject = new GameObject("WindowTitle",
                    typeof(RectTransform), typeof(Text), typeof(IxdeZaUiLetterSpacing));
                labelObject.layer = surface.gameObject.layer;
                titleText = labelObject.GetComponent<Text>();
                titleText.rectTransform.SetParent(titleBar, false);
                Stretch(titleText.rectTransform, 0f);
                titleText.rectTransform.offsetMin = new Vector2(TitleInset, 0f);
                titleText.rectTransform.offsetMax = new Vector2(-TitleInset, 0f);
                titleText.font = IxdeZaUiTheme.LoadHeadingFont();
                // Scales 28 pt per 50 px of bar. A 50 px bar gives 28, a 40 px bar gives 22, and a
                // 30 px bar gives 17, which is raised to the floor of 18.
                titleText.fontSize = Mathf.Max(18, Mathf.RoundToInt(titleHeight * 28f / 50f));
                titleText.color = IxdeZaUiTheme.Gold;
                titleText.alignment = TextAnchor.MiddleLeft;
                // With rich text off, every non-whitespace character yields a glyph quad, which is
                // the count the letter-spacing effect checks.
                titleText.supportRichText = false;
                titleText.raycastTarget = false;
                // A title that wraps onto two lines keeps its wrapping but gets no extra letter
                // spacing, because that effect skips multi-line text.
                titleText.horizontalOverflow = HorizontalWrapMode.Wrap;
                titleText.verticalOverflow = VerticalWrapMode.Overflow;
                titleText.text = FormatTitle(title);

                divider = CreateDecoration(titleBar, "WindowDivider", null, IxdeZaUiTheme.SystemDivider);
                var dividerRect = divider.rectTransform;
                dividerRect.anchorMin = Vector2.zero;
                dividerRect.anchorMax = new Vector2(1f, 0f);
                dividerRect.pivot = new Vector2(0.5f, 0f);
                dividerRect.anchoredPosition = Vector2.zero;
                // The divider is 2 px tall on the bar's bottom edge and 20 px narrower than the
                // bar, so it is inset 10 px on each side by the centred pivot.
                dividerRect.sizeDelta = new Vector2(-TitleInset, 2f);
            }

            return new IxdeZaUiWindowFrame(surface, background, border, glow, topLeft, bottomRight, titleBar, titleText, divider);
        }

        /// <summary>
        /// Grows a window's height to its content, up to <paramref name="maximum"/>:
        /// the preferred height of <paramref name="column"/> after a forced layout
        /// rebuild, plus <paramref name="chrome"/>.
        /// </summary>
        internal static void FitHeight(RectTransform surface, RectTransform column, float chrome, float maximum)
        {
            // An inactive column reports no meaningful preferred height, so the surface keeps its
            // current size.
            if (surface == null || column == null || !column.gameObject.activeInHierarchy)
            {
                return;
            }

            // The rebuild runs first so the preferred height reflects children added this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(column);
            // For example, a preferred height of 213.4 plus 60 of chrome gives 273.4, which rounds
            // up to 274 unless the maximum is lower.
            var wanted = Mathf.Min(LayoutUtility.GetPreferredHeight(column) + chrome, maximum);
            surface.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Ceil(Mathf.Max(0f, wanted)));
        }

        /// <summary>
        /// A right-aligned channel for one row of buttons. Children are not expanded
        /// in width, so a single button keeps its own width instead of stretching
        /// across the whole row.
        /// </summary>
        internal static RectTransform CreateButtonRow(Transform column, string name)
        {
            var rowObject = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            rowObject.layer = column.gameObject.layer;
            rowObject.transform.SetParent(column, false);
            rowObject.GetComponent<LayoutElement>().preferredHeight = 36f;
            var row = rowObject.GetComponent<HorizontalLayoutGroup>();
            row.childAlignment = TextAnchor.MiddleRight;
            // Widths come from each child's preferred width, such as a LayoutElement set from
            // ButtonWidth; heights fill the row's 36 px.
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = true;
            return (RectTransform)rowObject.transform;
        }

        /// <summary>
        /// The natural width for an action button whose caption is <paramref name="label"/>:
        /// the caption's own preferred width with sixteen pixels of padding on either side,
        /// floored at 120.
        /// </summary>
        internal static float ButtonWidth(Text label)
        {
            // A 70.3 px caption gives 71 + 32 = 103, raised to 120. A 150.2 px caption gives 183.
            return Mathf.Max(120f, Mathf.Ceil(label.preferredWidth) + 32f);
        }

        /// <summary>
        /// The normalised, upper-cased title; empty for a null or empty title.
        /// </summary>
        internal static string FormatTitle(string title)
        {
            // Normalize() composes to Form C before upper-casing, so precomposed and decomposed
            // accents case the same way.
            return string.IsNullOrEmpty(title) ? string.Empty : title.Normalize().ToUpperInvariant();
        }

        private static Image CreateBracket(RectTransform parent, string name, Vector2 corner, Vector2 position, float angle)
        {
            var image = CreateDecoration(parent, name, IxdeZaUiSprites.Bracket, IxdeZaUiTheme.SystemBracket);
            var rect = image.rectTransform;
            rect.anchorMin = corner;
            rect.anchorMax = corner;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(BracketSize, BracketSize);
            rect.localRotation = Quaternion.Euler(0f, 0f, angle);
            return image;
        }

        private static Image CreateDecoration(RectTransform parent, string name, Sprite sprite, Color color)
        {
            // Decorations never take raycasts, so clicks pass through them to the window's own
            // controls.
            var imageObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            imageObject.layer = parent.gameObject.layer;
            imageObject.transform.SetParent(parent, false);
            // Ignored so the host layout splits its space between the sections
            // rather than offering it to the first decoration it happens to see.
            imageObject.GetComponent<LayoutElement>().ignoreLayout = true;
            var image = imageObject.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// A positive inset shrinks the rect inside its parent; a negative one grows it past every
        /// edge.
        /// </summary>
        private static void Stretch(RectTransform rect, float inset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }
    }

    /// <summary>
    /// The pixels behind a system window: a plate with cut corners, a two-pixel
    /// border, the corner bracket, and a glow that fades out over sixteen pixels.
    /// Each sprite is generated in code once and cached.
    /// </summary>
    internal static class IxdeZaUiSprites
    {
        // The distance over which the glow fades out, and how far it reaches past the plate.
        public const int GlowWidth = 16;

        private static Sprite _plate;
        private static Sprite _border;
        private static Sprite _bracket;
        private static Sprite _glow;

        public static Sprite Plate
        {
            // Unity's overloaded null check also catches a destroyed sprite, which is then
            // rebuilt.
            get { return _plate != null ? _plate : _plate = Build("SystemPlate", 16, 6, PlateAlpha); }
        }

        public static Sprite Border
        {
            get { return _border != null ? _border : _border = Build("SystemBorder", 8, 3, BorderAlpha); }
        }

        public static Sprite Bracket
        {
            get { return _bracket != null ? _bracket : _bracket = Build("SystemBracket", 22, 0, BracketAlpha); }
        }

        public static Sprite Glow
        {
            get { return _glow != null ? _glow : _glow = Build("SystemGlow", 48, 20, GlowAlpha); }
        }

        private static float PlateAlpha(int x, int y, int size)
        {
            // Texture rows count up from the bottom, so this cuts the top-left and bottom-right
            // corners diagonally. A pixel on diagonal 3 gets alpha 0, diagonal 4 gets 0.5, and
            // diagonal 5 and beyond are opaque.
            var down = x + (size - 1 - y);
            var across = (size - 1 - x) + y;
            return Mathf.Clamp01(Mathf.Min(down, across) - 5f + 1.5f);
        }

        private static float BorderAlpha(int x, int y, int size)
        {
            // The 2 px edge lies inside the 3 px slice border, so slicing never stretches it.
            return x < 2 || y < 2 || x >= size - 2 || y >= size - 2 ? 1f : 0f;
        }

        /// <summary>
        /// The result is a 4 px thick L along the left and top edges; y counts up from the bottom.
        /// </summary>
        private static float BracketAlpha(int x, int y, int size)
        {
            // The upper-left corner of the square, which the rotations turn to the
            // other position — so both brackets are one shape.
            return x < 4 || y >= size - 4 ? 1f : 0f;
        }

        private static float GlowAlpha(int x, int y, int size)
        {
            // Distances are measured from pixel centres to the inner 16..32 square, whose inside
            // stays empty.
            var dx = x + 0.5f;
            var dy = y + 0.5f;
            var offset = Mathf.Max(GlowWidth - dx, 0f, dx - (size - GlowWidth));
            var offsetUp = Mathf.Max(GlowWidth - dy, 0f, dy - (size - GlowWidth));
            var distance = Mathf.Sqrt(offset * offset + offsetUp * offsetUp);
            if (distance <= 0f)
            {
                return 0f;
            }

            // Cubic fall-off. A pixel 7.5 px out gets t = 0.53 and alpha of about 0.15; a corner
            // pixel 21.9 px out gets 0. This rounds the outer corners.
            var t = Mathf.Clamp01(1f - distance / GlowWidth);
            return t * t * t;
        }

        private static Sprite Build(string name, int size, int border, Func<int, int, int, float> alphaAt)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // Generated assets are neither saved with the scene nor unloaded with unused assets;
            // the static fields hold them for the session.
            texture.hideFlags = HideFlags.HideAndDontSave;

            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Pixels are white, so the Image colour alone sets the tint.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alphaAt(x, y, size) * 255f));
                }
            }

            texture.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is released once the texture is uploaded.
            texture.Apply(false, true);
            // The border vector is the nine-slice margin that sliced Images keep at native size.
            var sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect,
                new Vector4(border, border, border, border));
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
