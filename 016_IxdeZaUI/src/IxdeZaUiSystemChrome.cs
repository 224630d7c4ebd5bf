/*
 * Wraps pre-built Unity UI objects for five chrome elements: a tooltip, a confirm/cancel modal, a
 * toast, a progress bar and an empty/error state banner. Each handle gets its objects through an
 * internal constructor and puts them in a starting state: hidden, closed, or at zero progress.
 * After that it only toggles active flags, sets text and applies colors from IxdeZaUiTheme. The
 * modal and the banner own their button handles and dispose them. The modal also routes button
 * clicks through guards that ignore input while it is closed or pending.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// Shows a title/body popup at a requested point and keeps the whole box inside the canvas rect
    /// with a fixed edge padding.
    /// </summary>
    public sealed class IxdeZaUiTooltipHandle
    {
        /// <summary>
        /// Used twice: once to cap the tooltip size against the canvas and once as the clamp
        /// margin, so a capped box always fits between the paddings.
        /// </summary>
        private const float TooltipEdgePaddingPx = 8f;

        private readonly RectTransform _canvasRoot;

        internal IxdeZaUiTooltipHandle(RectTransform canvasRoot, RectTransform root, Text titleLabel, Text bodyLabel)
        {
            _canvasRoot = canvasRoot;
            Root = root;
            TitleLabel = titleLabel;
            BodyLabel = bodyLabel;
            // Starts hidden, so IsVisible is false until the first Show.
            Hide();
        }

        public RectTransform Root { get; }
        public Text TitleLabel { get; }
        public Text BodyLabel { get; }

        public bool IsVisible => Root != null && Root.gameObject.activeSelf;

        /// <summary>
        /// The position is treated as the tooltip's center in the canvas rect's coordinates,
        /// because the clamp subtracts half the size on each side.
        /// </summary>
        public void Show(string title, string body, Vector2 anchoredPositionInCanvas)
        {
            if (Root == null) return;

            string t = title ?? string.Empty;
            string b = body ?? string.Empty;

            if (TitleLabel != null)
            {
                TitleLabel.text = t;
                // An empty or null title hides its label entirely instead of showing a blank line;
                // the body label below follows the same rule.
                TitleLabel.gameObject.SetActive(!string.IsNullOrEmpty(t));
            }

            if (BodyLabel != null)
            {
                BodyLabel.text = b;
                BodyLabel.gameObject.SetActive(!string.IsNullOrEmpty(b));
            }

            // Without a canvas root, a 1920x1080 rect centered on the origin is assumed for sizing
            // and clamping.
            Rect canvasRect = _canvasRoot != null ? _canvasRoot.rect : new Rect(-960f, -540f, 1920f, 1080f);
            Vector2 size = Root.sizeDelta;
            // A zero or negative sizeDelta, such as a root still stretched by its anchors, falls
            // back to 280x112.
            if (size.x <= 0f) size.x = 280f;
            if (size.y <= 0f) size.y = 112f;

            if (canvasRect.width > 0f)
            {
                // Example: a 300-wide canvas gives maxWidth 300 - 16 = 284. A 50-wide canvas gives
                // max(64, 34) = 64, so the box can still be wider than a tiny canvas; the clamp
                // then centers it.
                float maxWidth = Mathf.Max(64f, canvasRect.width - TooltipEdgePaddingPx * 2f);
                size.x = Mathf.Min(size.x, maxWidth);
            }

            if (canvasRect.height > 0f)
            {
                float maxHeight = Mathf.Max(48f, canvasRect.height - TooltipEdgePaddingPx * 2f);
                size.y = Mathf.Min(size.y, maxHeight);
            }

            Root.sizeDelta = size;
            Root.anchoredPosition = ClampToCanvas(anchoredPositionInCanvas, size, canvasRect, TooltipEdgePaddingPx);
            Root.gameObject.SetActive(true);
            // Moving the root to the last sibling draws it above the other children of its parent.
            Root.SetAsLastSibling();
        }

        public void Hide()
        {
            if (Root != null) Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Clamps a center point per axis so a box of the given size stays margin units inside the
        /// rect. Example with rect (-960,-540,1920,1080), size 280x112, margin 8: the x range is
        /// -812..812, so a desired x of 900 becomes 812. If the box is too big for an axis (min
        /// &gt; max), it is centered on that axis instead. An axis with zero or negative extent is
        /// returned unchanged.
        /// </summary>
        public static Vector2 ClampToCanvas(Vector2 desiredCenter, Vector2 size, Rect canvasRect, float margin = TooltipEdgePaddingPx)
        {
            // A negative margin is treated as zero.
            float pad = Mathf.Max(0f, margin);
            float outX = desiredCenter.x;
            float outY = desiredCenter.y;

            if (canvasRect.width > 0f)
            {
                float halfW = Mathf.Max(0f, size.x) * 0.5f;
                float minX = canvasRect.xMin + pad + halfW;
                float maxX = canvasRect.xMax - pad - halfW;
                outX = minX <= maxX ? Mathf.Clamp(desiredCenter.x, minX, maxX) : canvasRect.center.x;
            }

            if (canvasRect.height > 0f)
            {
                float halfH = Mathf.Max(0f, size.y) * 0.5f;
                float minY = canvasRect.yMin + pad + halfH;
                float maxY = canvasRect.yMax - pad - halfH;
                outY = minY <= maxY ? Mathf.Clamp(desiredCenter.y, minY, maxY) : canvasRect.center.y;
            }

            return new Vector2(outX, outY);
        }

    }

    /// <summary>
    /// Confirm/cancel dialog. Callbacks can be swapped at any time, and a pending flag freezes
    /// input while the confirm action runs.
    /// </summary>
    public sealed class IxdeZaUiModalHandle : IDisposable
    {
        private Action _onConfirm;
        private Action _onCancel;
        private bool _disposed;

        internal IxdeZaUiModalHandle(
            RectTransform root,
            Text titleLabel,
            Text messageLabel,
            IxdeZaUiButtonHandle confirmButton,
            IxdeZaUiButtonHandle cancelButton,
            Action onConfirm,
            Action onCancel)
        {
            Root = root;
            TitleLabel = titleLabel;
            MessageLabel = messageLabel;
            ConfirmButton = confirmButton;
            CancelButton = cancelButton;
            _onConfirm = onConfirm;
            _onCancel = onCancel;

            // Clicks go through the private handlers so the open/pending guards run before any
            // callback.
            ConfirmButton?.SetOnClick(HandleConfirmClick);
            CancelButton?.SetOnClick(HandleCancelClick);
            // Starts closed and not pending.
            Close();
        }

        public RectTransform Root { get; }
        public Text TitleLabel { get; }
        public Text MessageLabel { get; }
        public IxdeZaUiButtonHandle ConfirmButton { get; }
        public IxdeZaUiButtonHandle CancelButton { get; }
        public bool IsOpen { get; private set; }
        public bool IsPending { get; private set; }

        public void Open()
        {
            // Does nothing after Dispose or without a root.
            if (_disposed || Root == null) return;
            IsOpen = true;
            Root.gameObject.SetActive(true);
            Root.SetAsLastSibling();
        }

        public void Close()
        {
            IsOpen = false;
            // Clearing pending here means a reopened dialog always starts interactive.
            SetPending(false);
            if (Root != null) Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only changes the button looks (confirm pressed, cancel disabled). The click handlers
        /// block input by checking IsPending themselves.
        /// </summary>
        public void SetPending(bool pending)
        {
            IsPending = pending;
            ConfirmButton?.SetState(pending ? IxdeZaUiVisualState.Pressed : IxdeZaUiVisualState.Normal);
            CancelButton?.SetState(pending ? IxdeZaUiVisualState.Disabled : IxdeZaUiVisualState.Normal);
        }

        public void SetContent(string title, string message)
        {
            if (TitleLabel != null)
                TitleLabel.text = IxdeZaUiSystemWindow.FormatTitle(title);
            if (MessageLabel != null)
                MessageLabel.text = message ?? string.Empty;
        }

        public void SetCallbacks(Action onConfirm, Action onCancel)
        {
            _onConfirm = onConfirm;
            _onCancel = onCancel;
        }

        /// <summary>
        /// Returns whether Escape was consumed: false only when closed. While pending it is
        /// swallowed without closing. Close runs before the cancel callback, so a callback that
        /// calls Open again leaves the dialog open.
        /// </summary>
        public bool HandleEscape()
        {
            if (!IsOpen) return false;
            if (IsPending) return true;
            Close();
            _onCancel?.Invoke();
            return true;
        }

        /// <summary>
        /// Disposes both buttons and drops the callbacks, but does not hide the root. Close still
        /// works afterwards, while Open is ignored.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            ConfirmButton?.Dispose();
            CancelButton?.Dispose();
            _onConfirm = null;
            _onCancel = null;
        }

        /// <summary>
        /// Confirm does not close the dialog. The callback must call Close or SetPending itself.
        /// </summary>
        private void HandleConfirmClick()
        {
            if (!IsOpen || IsPending) return;
            _onConfirm?.Invoke();
        }

        private void HandleCancelClick()
        {
            if (!IsOpen || IsPending) return;
            Close();
            _onCancel?.Invoke();
        }
    }

    /// <summary>
    /// Single-line notification whose background, border and accent colors follow a tone.
    /// </summary>
    public sealed class IxdeZaUiToastHandle
    {
        private readonly Image _accent;

        internal IxdeZaUiToastHandle(RectTransform root, Image background, Outline border, Image accent, Text tagLabel, Text messageLabel)
        {
            _accent = accent;
            TagLabel = tagLabel;
            Root = root;
            Background = background;
            Border = border;
            MessageLabel = messageLabel;
            Hide();
        }

        public RectTransform Root { get; }
        public Image Background { get; }
        public Outline Border { get; }
        public Text MessageLabel { get; }
        public Text TagLabel { get; }
        public bool IsVisible => Root != null && Root.gameObject.activeSelf;
        public IxdeZaUiTone Tone { get; private set; }
        public string Message { get; private set; } = string.Empty;
        public bool IsPending { get; private set; }

        /// <summary>
        /// Every call re-applies text and all colors, so a visible toast can be retargeted in
        /// place.
        /// </summary>
        public void Show(string message, IxdeZaUiTone tone = IxdeZaUiTone.Info, bool pending = false)
        {
            Tone = tone;
            IsPending = pending;
            Message = message ?? string.Empty;
            if (MessageLabel != null)
            {
                if (pending)
                    MessageLabel.text = string.IsNullOrEmpty(Message) ? "…" : Message.EndsWith("…", StringComparison.Ordinal) ? Message : Message + "…";
                else
                    MessageLabel.text = Message;
                MessageLabel.color = IxdeZaUiTheme.TextPrimary;
            }
            if (Background != null)
                Background.color = GetToneBackground(tone);
            if (Border != null)
                Border.effectColor = GetToneBorder(tone);
            // The accent strip uses the same tone color as the border.
            if (_accent != null)
                _accent.color = GetToneBorder(tone);
            if (Root != null) Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            if (Root != null) Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Info, and any other value without a case, gets the info background.
        /// </summary>
        private static Color GetToneBackground(IxdeZaUiTone tone)
        {
            switch (tone)
            {
                case IxdeZaUiTone.Success: return IxdeZaUiTheme.ToastSuccessBackground;
                case IxdeZaUiTone.Warning: return IxdeZaUiTheme.ToastWarningBackground;
                case IxdeZaUiTone.Error: return IxdeZaUiTheme.ToastErrorBackground;
                default: return IxdeZaUiTheme.ToastInfoBackground;
            }
        }

        /// <summary>
        /// Border colors reuse the theme's status colors; the default case falls back to the system
        /// border.
        /// </summary>
        private static Color GetToneBorder(IxdeZaUiTone tone)
        {
            switch (tone)
            {
                case IxdeZaUiTone.Success: return IxdeZaUiTheme.Success;
                case IxdeZaUiTone.Warning: return IxdeZaUiTheme.Warning;
                case IxdeZaUiTone.Error: return IxdeZaUiTheme.Danger;
                default: return IxdeZaUiTheme.SystemBorder;
            }
        }
    }

    /// <summary>
    /// Horizontal fill bar driven by a 0..1 value, with optional detail and numeric labels.
    /// </summary>
    public sealed class IxdeZaUiProgressHandle
    {
        private readonly Color _fillColor;

        internal IxdeZaUiProgressHandle(RectTransform root, RectTransform fillRect, Image fillImage, Text detailLabel, Text valueLabel, Color fillColor)
        {
            _fillColor = fillColor;
            ValueLabel = valueLabel;
            Root = root;
            FillRect = fillRect;
            FillImage = fillImage;
            DetailLabel = detailLabel;
            // Starts at zero fill, with an empty detail and the normal fill color.
            SetProgress(0f);
        }

        public RectTransform Root { get; }
        public RectTransform FillRect { get; }
        public Image FillImage { get; }
        public Text DetailLabel { get; }
        public Text ValueLabel { get; }
        public float NormalizedValue { get; private set; }
        public bool IsPending { get; private set; }

        public void SetProgress(float normalized01, string detailText = null, bool pending = false)
        {
            // Out-of-range input is clamped, so -0.2 shows as 0 and 1.5 shows as 1.
            float v = Mathf.Clamp01(normalized01);
            NormalizedValue = v;
            IsPending = pending;

            if (FillRect != null)
            {
                // The fill is anchored from the left edge to v of the parent width with zero
                // offsets. For example, v = 0.25 gives anchorMax (0.25, 1), a quarter-width bar.
                FillRect.anchorMin = Vector2.zero;
                FillRect.anchorMax = new Vector2(v, 1f);
                FillRect.offsetMin = Vector2.zero;
                FillRect.offsetMax = Vector2.zero;
            }

            if (FillImage != null)
                FillImage.color = pending ? IxdeZaUiTheme.ProgressPendingFill : _fillColor;

            // A null detail clears the label rather than keeping the old text.
            if (DetailLabel != null)
                DetailLabel.text = detailText ?? string.Empty;
        }

        /// <summary>
        /// Always passes pending = false, so it clears any pending color. A maximum of zero or less
        /// yields 0 fill. Example: 30 of 120 gives 0.25 fill and the text "30 / 120". The "0"
        /// format rounds, so 29.6 prints as 30. Invariant culture keeps the separator and digits
        /// the same on every locale.
        /// </summary>
        public void SetValue(float current, float maximum, string label = null)
        {
            float n = maximum > 0f ? current / maximum : 0f;
            SetProgress(n, label);
            if (ValueLabel != null)
                ValueLabel.text = string.Format(CultureInfo.InvariantCulture, "{0:0} / {1:0}", current, maximum);
        }
    }

    /// <summary>
    /// Inline panel that shows either an empty-state message or an error with a retry button.
    /// IsEmpty and IsError are never both true.
    /// </summary>
    public sealed class IxdeZaUiStateBannerHandle : IDisposable
    {
        private readonly Image _background;
        private readonly Outline _border;
        private readonly Image _accent;
        private bool _disposed;

        internal IxdeZaUiStateBannerHandle(RectTransform root, Image background, Outline border, Image accent, Text titleLabel, Text detailLabel, IxdeZaUiButtonHandle retryButton)
        {
            Root = root;
            _background = background;
            _border = border;
            _accent = accent;
            TitleLabel = titleLabel;
            DetailLabel = detailLabel;
            RetryButton = retryButton;
            Hide();
        }

        public RectTransform Root { get; }
        public Text TitleLabel { get; }
        public Text DetailLabel { get; }
        public IxdeZaUiButtonHandle RetryButton { get; }
        public bool IsVisible => Root != null && Root.gameObject.activeSelf;
        public bool IsEmpty { get; private set; }
        public bool IsError { get; private set; }

        public void SetEmpty(string title, string detail)
        {
            // After Dispose both setters do nothing, though Hide still works.
            if (_disposed) return;
            IsEmpty = true;
            IsError = false;
            if (_background != null) _background.color = IxdeZaUiTheme.SurfaceRaised;
            if (_border != null)
            {
                // The accent is only recolored when a border exists.
                if (_accent != null) _accent.color = IxdeZaUiTheme.SystemBorder;
                _border.effectColor = IxdeZaUiTheme.HudBorder;
            }
            if (TitleLabel != null)
            {
                TitleLabel.text = title ?? string.Empty;
                TitleLabel.color = IxdeZaUiTheme.TextPrimary;
            }
            if (DetailLabel != null)
            {
                DetailLabel.text = detail ?? string.Empty;
                DetailLabel.color = IxdeZaUiTheme.TextSecondary;
            }
            if (RetryButton != null)
            {
                // Clearing the click handler before hiding means a stale retry action cannot fire
                // from the empty state.
                RetryButton.SetOnClick(null);
                RetryButton.Root.gameObject.SetActive(false);
            }
            if (Root != null) Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// onRetry may be null, and the button is still shown. Pending only shows the button as
        /// pressed; it does not block clicks here.
        /// </summary>
        public void SetError(string title, string detail, Action onRetry = null, bool pending = false)
        {
            if (_disposed) return;
            IsEmpty = false;
            IsError = true;
            if (_background != null) _background.color = IxdeZaUiTheme.ToastErrorBackground;
            if (_border != null)
            {
                if (_accent != null) _accent.color = IxdeZaUiTheme.Danger;
                _border.effectColor = IxdeZaUiTheme.Danger;
            }
            if (TitleLabel != null)
            {
                TitleLabel.text = title ?? string.Empty;
                TitleLabel.color = IxdeZaUiTheme.TextBright;
            }
            if (DetailLabel != null)
            {
                DetailLabel.text = detail ?? string.Empty;
                DetailLabel.color = IxdeZaUiTheme.TextPrimary;
            }
            if (RetryButton != null)
            {
                RetryButton.SetOnClick(onRetry);
                RetryButton.SetState(pending ? IxdeZaUiVisualState.Pressed : IxdeZaUiVisualState.Normal);
                RetryButton.Root.gameObject.SetActive(true);
            }
            if (Root != null) Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            // Clears both flags, so a hidden banner reports neither empty nor error.
            IsEmpty = false;
            IsError = false;
            if (Root != null) Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Disposes only the retry button and leaves the root visible as it was.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            RetryButton?.Dispose();
        }
    }
}
