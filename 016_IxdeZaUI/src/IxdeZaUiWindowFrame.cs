/*
 * Holds the parts of one built system window, each fixed at construction. The internal constructor
 * limits building to this assembly. SetTitle formats text through IxdeZaUiSystemWindow.FormatTitle
 * and does nothing when the frame has no title label.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// The built widget of a <see cref="IxdeZaUiSystemWindow"/>: root, background, border,
    /// glow, bracket corners, title bar, title label and divider.
    /// </summary>
    public sealed class IxdeZaUiWindowFrame
    {
        /// <summary>
        /// No argument is checked here; TitleLabel is the only part tested for null, and only in
        /// SetTitle.
        /// </summary>
        internal IxdeZaUiWindowFrame(
            RectTransform root,
            Image background,
            Image border,
            Image glow,
            Image topLeftBracket,
            Image bottomRightBracket,
            RectTransform titleBar,
            Text titleLabel,
            Image divider)
        {
            Root = root;
            Background = background;
            Border = border;
            Glow = glow;
            TopLeftBracket = topLeftBracket;
            BottomRightBracket = bottomRightBracket;
            TitleBar = titleBar;
            TitleLabel = titleLabel;
            Divider = divider;
        }

        public RectTransform Root { get; }

        public Image Background { get; }

        public Image Border { get; }

        public Image Glow { get; }

        public Image TopLeftBracket { get; }

        public Image BottomRightBracket { get; }

        public RectTransform TitleBar { get; }

        public Text TitleLabel { get; }

        public Image Divider { get; }

        public void SetTitle(string title)
        {
            if (TitleLabel != null)
            {
                // Formatting happens on every call, so callers pass the plain title.
                TitleLabel.text = IxdeZaUiSystemWindow.FormatTitle(title);
            }
        }
    }
}
