// Stand-in for UnityEngine.GUIStyle (how immediate-mode GUI draws; nothing is drawn).
namespace UnityEngine
{
    public partial class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            font = other.font;
            wordWrap = other.wordWrap;
            richText = other.richText;
            alignment = other.alignment;
            clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;

        /// <summary>
        /// Estimates size from the character count instead of measuring the font as Unity does: 10
        /// characters at the default size 13 give a width of 71.5 plus the horizontal padding.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 13;
            string text = content?.text ?? "";
            return new Vector2(text.Length * size * 0.55f + padding.horizontal, lineHeight + padding.vertical);
        }

        /// <summary>
        /// Ignores width, so wrapped text never adds lines, unlike Unity's CalcHeight.
        /// </summary>
        public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;

        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
    }
}
