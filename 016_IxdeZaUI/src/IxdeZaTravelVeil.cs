/*
 * Shows a full-screen cover while a gate's destination is being prepared, with a world name, a
 * stage title and detail, a percent readout and a progress bar. Callers get the component through
 * For, call Show for each trip, feed Report with progress and stage text as work finishes, and
 * then call Hide. The UI is built on the first Show and reused after that. Update eases the drawn
 * bar toward the highest progress reported so far, using unscaled time. The backdrop fades from
 * mostly opaque to fully opaque during the first quarter second.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// A veil over the screen while walking into a gate whose destination has not been built yet, with
    /// the work behind it reported.
    /// </summary>
    public sealed class IxdeZaTravelVeil : MonoBehaviour
    {
        private IxdeZaUiRoot _root;
        private RectTransform _fill;
        private Text _title;
        private Text _detail;
        private Text _percent;
        private Text _worldName;
        private Image _backdrop;
        /// <summary>
        /// Highest progress reported since the last Show, from 0 to 1. The bar chases this value.
        /// </summary>
        private float _target;
        /// <summary>
        /// Progress currently drawn. It lags behind _target and only catches up through Animate.
        /// </summary>
        private float _shown;
        /// <summary>
        /// Unscaled time of the last Show, which is where the backdrop fade starts.
        /// </summary>
        private float _shownSince;
        /// <summary>
        /// Chooses the language for Say. Build reads it only once, so the fixed texts keep the
        /// language of the first Show.
        /// </summary>
        private bool _vietnamese = true;

        public bool IsShowing => _root != null && _root.gameObject.activeSelf;
        public float Progress => _target;

        /// <summary>
        /// Returns the host's existing veil or adds one, so repeated calls share one instance and
        /// one built UI.
        /// </summary>
        public static IxdeZaTravelVeil For(GameObject host)
        {
            var existing = host.GetComponent<IxdeZaTravelVeil>();
            return existing != null ? existing : host.AddComponent<IxdeZaTravelVeil>();
        }

        /// <summary>
        /// Both progress values reset to zero, so a new trip starts from an empty bar even after an
        /// earlier trip reached 100%. A blank or whitespace-only name falls back to a generic
        /// label.
        /// </summary>
        public void Show(string worldName, bool vietnamese)
        {
            _vietnamese = vietnamese;
            // Build must run before the Report call below, because Report skips any text field
            // that does not exist yet.
            if (_root == null) Build();
            _root.gameObject.SetActive(true);
            _target = 0f;
            _shown = 0f;
            _shownSince = Time.unscaledTime;
            _worldName.text = string.IsNullOrWhiteSpace(worldName) ? Say("Thế giới khác", "Another world") : worldName.Trim();
            Report(0f, Say("Mở cánh cổng", "Opening the gate"), Say("Đất trời nơi đến đang hình thành", "The land beyond is taking shape"));
            // Animate(0) draws the reset bar and percent at once instead of waiting for the next
            // Update.
            Animate(0f);
        }

        /// <summary>Progress never moves backwards, so the bar cannot flinch when a slower stage
        /// finishes after a faster one.</summary>
        public void Report(float progress, string title, string detail)
        {
            // Out-of-range input is clamped, so 1.3 counts as 1 and -0.2 leaves the bar where it
            // is. A null or empty title keeps the previous title. An empty detail clears the
            // detail, and only a null detail keeps it.
            _target = Mathf.Max(_target, Mathf.Clamp01(progress));
            if (_title != null && !string.IsNullOrEmpty(title)) _title.text = title;
            if (_detail != null && detail != null) _detail.text = detail;
        }

        public void Hide()
        {
            // Only deactivates the UI. The built objects are kept for the next Show.
            if (_root != null) _root.gameObject.SetActive(false);
        }

        public string Say(string vietnamese, string english) => _vietnamese ? vietnamese : english;

        private void Update()
        {
            // Unscaled delta keeps the bar moving even when the time scale is zero.
            if (IsShowing) Animate(Time.unscaledDeltaTime);
        }

        private void OnDestroy()
        {
            if (_root != null) Destroy(_root.gameObject);
        }

        private void Animate(float deltaTime)
        {
            if (_fill == null) return;
            // Each frame's step is four times the remaining gap per second, with a floor of 0.002,
            // so the bar lands exactly on the target instead of creeping toward it forever.
            // Example: shown 0.1, target 0.5 and delta 0.016 give a step of 0.0256, so shown
            // becomes 0.1256.
            _shown = Mathf.MoveTowards(_shown, _target, Mathf.Max(0.002f, (_target - _shown) * 4f * deltaTime));
            _fill.anchorMax = new Vector2(Mathf.Clamp01(_shown), 1f);
            // The value is floored, so 0.999 reads 99% and 100% appears only once the bar is full.
            _percent.text = Mathf.FloorToInt(_shown * 100f) + "%";

            // The veil fades in, so the gate being routed feels like an event of its own
            // instead of a stutter in the game.
            float fade = Mathf.Clamp01((Time.unscaledTime - _shownSince) / 0.25f);
            // Alpha rises from 0.85 to 1. For example, 0.125 s after Show the fade is 0.5 and the
            // alpha is 0.925.
            _backdrop.color = new Color(0.01f, 0.03f, 0.07f, Mathf.Lerp(0.85f, 1f, fade));
        }

        private void Build()
        {
            // The UI root is created under this component's own transform.
            _root = IxdeZaUiRoot.Create(transform, 1f);
            _root.name = "IxdeZa Travel Veil";
            _root.Canvas.sortingOrder = 25000;
            var safe = _root.SafeArea;

            // Everything behind the veil is dimmed, so the gate vanishing and the next world
            // forming is felt rather than watched hitch by hitch.
            var backdrop = new GameObject("Veil Backdrop", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            backdrop.SetParent(_root.Canvas.transform, false);
            // The first sibling is drawn first, so the backdrop sits behind every text and window
            // added later.
            backdrop.SetAsFirstSibling();
            backdrop.anchorMin = Vector2.zero;
            backdrop.anchorMax = Vector2.one;
            backdrop.offsetMin = backdrop.offsetMax = Vector2.zero;
            _backdrop = backdrop.GetComponent<Image>();
            _backdrop.color = new Color(0.010f, 0.030f, 0.070f, 1f);
            // The backdrop takes raycasts, so clicks stop at the veil instead of reaching the UI
            // underneath.
            _backdrop.raycastTarget = true;

            var heading = IxdeZaUiTheme.LoadHeadingFont();
            var eyebrow = MakeText(safe, "Veil Notice", 16, IxdeZaUiTheme.SystemBorder, TextAnchor.UpperLeft, heading);
            // Place pins the top-left corner, so -64 puts the text 64 units below the top edge of
            // the safe area.
            Place(eyebrow.rectTransform, new Vector2(0, 1), new Vector2(88, -64), new Vector2(900, 26));
            eyebrow.text = Say("[ HỆ THỐNG ]  Cánh cổng đang mở tới", "[ SYSTEM ]  The gate is opening to");

            _worldName = MakeText(safe, "Veil World Name", 46, IxdeZaUiTheme.TextBright, TextAnchor.UpperLeft, heading);
            Place(_worldName.rectTransform, new Vector2(0, 1), new Vector2(88, -94), new Vector2(1100, 64));

            // The window sits low, so the message is read instead of chased across the screen.
            var window = new GameObject("Veil Window", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            window.SetParent(safe, false);
            window.anchorMin = window.anchorMax = new Vector2(0.5f, 0);
            window.pivot = new Vector2(0.5f, 0);
            window.sizeDelta = new Vector2(1120, 150);
            window.anchoredPosition = new Vector2(0, 48);
            IxdeZaUiSystemWindow.Apply(window, null, 50f, true);

            _title = MakeText(window, "Veil Stage Title", 26, IxdeZaUiTheme.Gold, TextAnchor.MiddleLeft, heading);
            // The three stage columns sit side by side: 32+422.4 = 454.4, 454.4+475.2 = 929.6, and
            // 929.6+158.4 = 1088. This leaves 32 units of margin on each side of the 1120-wide
            // window.
            Place(_title.rectTransform, new Vector2(0, 1), new Vector2(32, -24), new Vector2(422.4f, 38));
            _detail = MakeText(window, "Veil Stage Detail", 16, IxdeZaUiTheme.TextPrimary, TextAnchor.MiddleLeft, _root.BodyFont);
            Place(_detail.rectTransform, new Vector2(0, 1), new Vector2(454.4f, -24), new Vector2(475.2f, 38));
            _percent = MakeText(window, "Veil Percent", 26, IxdeZaUiTheme.TextBright, TextAnchor.MiddleRight, heading);
            Place(_percent.rectTransform, new Vector2(0, 1), new Vector2(929.6f, -24), new Vector2(158.4f, 38));

            var track = new GameObject("Veil Progress Track", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            track.SetParent(window, false);
            Place(track, new Vector2(0, 1), new Vector2(32, -82), new Vector2(1056, 12));
            var trackImage = track.GetComponent<Image>();
            trackImage.color = IxdeZaUiTheme.StatTrack;
            trackImage.raycastTarget = false;
            var fill = new GameObject("Veil Progress Fill", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _fill = fill;
            fill.SetParent(track, false);
            fill.anchorMin = Vector2.zero;
            // With zero offsets, the fill's width comes only from anchorMax.x, which is all that
            // Animate changes. At 0 the fill has no width.
            fill.anchorMax = new Vector2(0, 1);
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            var fillImage = fill.GetComponent<Image>();
            fillImage.color = IxdeZaUiTheme.SystemBorder;
            fillImage.raycastTarget = false;

            var tip = MakeText(window, "Veil Tip", 15, IxdeZaUiTheme.TextSecondary, TextAnchor.MiddleLeft, _root.BodyFont);
            Place(tip.rectTransform, new Vector2(0, 1), new Vector2(32, -104), new Vector2(1056, 34));
            tip.text = Say("Bạn sẽ bước vào khi cảnh vật trong tầm nhìn đã dựng xong, để chơi mượt ngay từ đầu.",
                "You step in once everything in sight is built, so play is smooth from the first moment.");
            // The veil is built hidden, and Show activates it.
            _root.gameObject.SetActive(false);
        }

        private static Text MakeText(RectTransform parent, string name, int size, Color color, TextAnchor alignment, Font font)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<Text>();
            // A null font falls back to the theme's body font.
            text.font = font != null ? font : IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Rich text is off, so angle brackets in a world name or stage text are printed as
            // typed.
            text.supportRichText = false;
            text.raycastTarget = false;
            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0.010f, 0.040f, 0.090f, 0.85f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            return text;
        }

        private static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = anchor;
            // The top-left pivot makes the position the corner of the rect, with the size growing
            // right and down.
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}
