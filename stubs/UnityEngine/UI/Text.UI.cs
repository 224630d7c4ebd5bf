// Stand-in for the text measuring members of UnityEngine.UI.Text: the settings it lays out with and
// its generators, which estimate sizes from the font size as the rest of this Text does.
namespace UnityEngine.UI
{
    public partial class Text
    {
        TextGenerator m_Generator;
        TextGenerator m_LayoutGenerator;

        public TextGenerator cachedTextGenerator
        {
            get
            {
                m_Generator ??= new TextGenerator();
                m_Generator.Populate(m_Text, GetGenerationSettings(rectTransform != null ? rectTransform.rect.size : Vector2.zero));
                return m_Generator;
            }
        }

        public TextGenerator cachedTextGeneratorForLayout => m_LayoutGenerator ??= new TextGenerator();

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                font = font,
                fontSize = fontSize,
                fontStyle = fontStyle,
                lineSpacing = lineSpacing,
                richText = supportRichText,
                textAnchor = alignment,
                generationExtents = extents,
                pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f),
                horizontalOverflow = horizontalOverflow,
                verticalOverflow = verticalOverflow,
                resizeTextForBestFit = resizeTextForBestFit,
                resizeTextMinSize = resizeTextMinSize,
                resizeTextMaxSize = resizeTextMaxSize,
                scaleFactor = 1f
            };
        }

        /// <summary>The pivot of a text anchor: x 0, 0.5 or 1 from left to right, y 0, 0.5 or 1 from bottom to top.</summary>
        public static Vector2 GetTextAnchorPivot(TextAnchor anchor)
        {
            int index = (int)anchor;
            return new Vector2((index % 3) * 0.5f, 1f - (index / 3) * 0.5f);
        }
    }
}
