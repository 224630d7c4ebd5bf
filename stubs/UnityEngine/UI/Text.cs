// Stand-in for UnityEngine.UI.Text (a text label; its size is estimated from the font size).
namespace UnityEngine.UI
{
    public partial class Text : MaskableGraphic, ILayoutElement
    {
        [TextArea(3, 10)] [SerializeField] protected string m_Text = "";

        public virtual string text
        {
            get => m_Text;
            set
            {
                if (m_Text == value) return;
                m_Text = value ?? "";
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool alignByGeometry { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        /// <summary>
        /// This is fixed at 1; Unity's value depends on the canvas scale factor and the font sizes.
        /// </summary>
        public float pixelsPerUnit => 1f;
        public override Texture mainTexture => font != null && font.material != null ? font.material.mainTexture : base.mainTexture;

        string[] Lines => (m_Text ?? "").Split('\n');

        /// <summary>
        /// Both preferred sizes are estimates from character and line counts times fontSize; Unity
        /// measures the text laid out with the font.
        /// </summary>
        public virtual float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (string l in Lines) longest = Mathf.Max(longest, l.Length);
                return longest * fontSize * 0.55f;
            }
        }

        public virtual float preferredHeight => Lines.Length * fontSize * lineSpacing * 1.15f;
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public void FontTextureChanged() { }
        public override string ToString() => m_Text;
    }
}
