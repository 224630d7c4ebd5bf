/*
 * Wraps a built button together with its background, border and label, and keeps their colours,
 * interactability and label text in step with one visual state. Clicks from the Unity button go
 * through InvokeClick. InvokeClick runs the current callback only while the handle is undisposed,
 * interactive and active in the hierarchy. SetOnClick swaps that callback without touching the
 * listener, and Dispose detaches the listener once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace IxdeZa.UI
{
    public sealed class IxdeZaUiButtonHandle : IDisposable
    {
        /// <summary>
        /// The delegate is kept so that Dispose removes the same instance that was added.
        /// </summary>
        private readonly UnityAction _unityClickHandler;
        private Action _onClick;
        /// <summary>
        /// Label text without the pending ellipsis. UpdateLabelText derives the shown text from it
        /// on every state or label change.
        /// </summary>
        private string _baseLabel;
        private bool _disposed;

        internal IxdeZaUiButtonHandle(RectTransform root, Button button, Image background, Outline border, Text label, string initialLabel, Action onClick)
        {
            Root = root;
            Button = button;
            Background = background;
            Border = border;
            Label = label;
            _baseLabel = initialLabel ?? string.Empty;
            _onClick = onClick;

            _unityClickHandler = OnUnityClick;
            if (Button != null) Button.onClick.AddListener(_unityClickHandler);

            // Applying Normal here sets colours, interactability and label text before the handle
            // is first used.
            SetState(IxdeZaUiVisualState.Normal);
        }

        public RectTransform Root { get; }
        public Button Button { get; }
        public Image Background { get; }
        public Outline Border { get; }
        public Text Label { get; }
        public IxdeZaUiVisualState State { get; private set; }
        /// <summary>
        /// Both Disabled and Pending block clicks.
        /// </summary>
        public bool IsInteractive => State != IxdeZaUiVisualState.Disabled && State != IxdeZaUiVisualState.Pending;

        public void SetState(IxdeZaUiVisualState state)
        {
            State = state;

            if (Background != null) Background.color = IxdeZaUiTheme.GetStateBackground(state);
            if (Border != null) Border.effectColor = IxdeZaUiTheme.GetStateBorder(state);
            if (Label != null) Label.color = IxdeZaUiTheme.GetStateTextColor(state);

            if (Button != null)
            {
                Button.interactable = IsInteractive;
                IxdeZaUiTheme.ApplyButtonColors(Button, state);
            }

            UpdateLabelText();
        }

        public void SetLabel(string label)
        {
            _baseLabel = label ?? string.Empty;
            UpdateLabelText();
        }

        public void SetOnClick(Action onClick)
        {
            _onClick = onClick;
        }

        public bool InvokeClick()
        {
            // Returns false when the click was ignored, so callers can tell whether the callback
            // ran.
            if (_disposed || !IsInteractive || Root == null || !Root.gameObject.activeInHierarchy) return false;
            _onClick?.Invoke();
            return true;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (Button != null && _unityClickHandler != null) Button.onClick.RemoveListener(_unityClickHandler);
            _onClick = null;
        }

        private void OnUnityClick()
        {
            InvokeClick();
        }

        private void UpdateLabelText()
        {
            if (Label == null) return;

            // Pending adds a trailing ellipsis only once. "Save" shows as "Save…", "Save…" stays
            // as it is, and an empty label shows just "…".
            if (State == IxdeZaUiVisualState.Pending)
            {
                if (string.IsNullOrEmpty(_baseLabel)) Label.text = "…";
                else if (_baseLabel.EndsWith("…", StringComparison.Ordinal)) Label.text = _baseLabel;
                else Label.text = _baseLabel + "…";
            }
            else
            {
                Label.text = _baseLabel;
            }

            var layout = Root != null ? Root.GetComponent<LayoutElement>() : null;
            // When the root has a LayoutElement, its preferred width is recomputed after every
            // text change, so the ellipsis does not overflow.
            if (layout != null) layout.preferredWidth = IxdeZaUiSystemWindow.ButtonWidth(Label);
        }
    }
}
