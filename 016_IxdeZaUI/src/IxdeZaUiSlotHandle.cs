/*
 * Drives an item slot made of an icon or a text fallback, a quantity, a badge and a selected mark,
 * all recoloured by one visual state. SetContent decides what is visible. SetState decides the
 * colours and whether the button accepts clicks. Neither method resets what the other sets, so
 * they can be called in either order. As with the button handle, the Unity listener calls
 * InvokeClick, which runs the callback only while the slot is undisposed, interactive and active
 * in the hierarchy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace IxdeZa.UI
{
    public sealed class IxdeZaUiSlotHandle : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose removes the same delegate instance that was added.
        /// </summary>
        private readonly UnityAction _unityClickHandler;
        /// <summary>
        /// Active only while the state is Selected.
        /// </summary>
        private readonly GameObject _selectedMark;
        private Action _onClick;
        private bool _disposed;

        internal IxdeZaUiSlotHandle(RectTransform root, Button button, Image background, Outline border, RawImage icon, Text fallbackLabel, Text badgeLabel, Text quantityLabel, GameObject selectedMark, Action onClick)
        {
            _selectedMark = selectedMark;
            Root = root;
            Button = button;
            Background = background;
            Border = border;
            Icon = icon;
            FallbackLabel = fallbackLabel;
            BadgeLabel = badgeLabel;
            QuantityLabel = quantityLabel;
            _onClick = onClick;

            _unityClickHandler = OnUnityClick;
            if (Button != null) Button.onClick.AddListener(_unityClickHandler);

            // The slot starts empty, with icon, fallback label, quantity and badge all hidden, and
            // in the Normal state.
            SetContent(null, null, 0);
            SetState(IxdeZaUiVisualState.Normal);
        }

        public RectTransform Root { get; }
        public Button Button { get; }
        public Image Background { get; }
        public Outline Border { get; }
        public RawImage Icon { get; }
        public Text FallbackLabel { get; }
        public Text BadgeLabel { get; }
        public Text QuantityLabel { get; }

        public IxdeZaUiVisualState State { get; private set; }
        public bool HasItem { get; private set; }
        public bool IsInteractive => State != IxdeZaUiVisualState.Disabled && State != IxdeZaUiVisualState.Pending;

        public void SetContent(Texture icon, string fallbackName, int quantity, string badge = null)
        {
            // The slot counts as holding an item when any of a name, an icon or a positive
            // quantity is given. A badge alone does not count.
            HasItem = !string.IsNullOrEmpty(fallbackName) || icon != null || quantity > 0;

            // The icon takes priority over the name: when an icon is present, the fallback label
            // is cleared and hidden.
            if (icon != null)
            {
                if (Icon != null)
                {
                    Icon.texture = icon;
                    Icon.gameObject.SetActive(true);
                }
                if (FallbackLabel != null)
                {
                    FallbackLabel.text = string.Empty;
                    FallbackLabel.gameObject.SetActive(false);
                }
            }
            else
            {
                if (Icon != null)
                {
                    Icon.texture = null;
                    Icon.gameObject.SetActive(false);
                }

                if (FallbackLabel != null)
                {
                    // Without an icon, the name shows only when HasItem is true. A quantity of 3
                    // with no name sets HasItem but leaves the label hidden.
                    var content = HasItem ? (fallbackName ?? string.Empty) : string.Empty;
                    FallbackLabel.text = content;
                    FallbackLabel.gameObject.SetActive(!string.IsNullOrEmpty(content));
                }
            }

            if (QuantityLabel != null)
            {
                // Zero or negative quantities hide the label, while 5 shows "5".
                var hasQuantity = quantity > 0;
                QuantityLabel.text = hasQuantity ? quantity.ToString() : string.Empty;
                QuantityLabel.gameObject.SetActive(hasQuantity);
            }

            if (BadgeLabel != null)
            {
                // A null or empty badge hides the badge label.
                var text = badge ?? string.Empty;
                BadgeLabel.text = text;
                BadgeLabel.gameObject.SetActive(!string.IsNullOrEmpty(text));
            }
        }

        public void SetState(IxdeZaUiVisualState state)
        {
            State = state;

            if (Background != null) Background.color = IxdeZaUiTheme.GetStateBackground(state);
            if (Border != null) Border.effectColor = IxdeZaUiTheme.GetStateBorder(state);
            if (FallbackLabel != null) FallbackLabel.color = IxdeZaUiTheme.GetStateTextColor(state);
            // Quantity and badge keep their own colours, and only Disabled greys them.
            if (QuantityLabel != null) QuantityLabel.color = state == IxdeZaUiVisualState.Disabled ? IxdeZaUiTheme.TextDisabled : IxdeZaUiTheme.TextBright;
            if (BadgeLabel != null) BadgeLabel.color = state == IxdeZaUiVisualState.Disabled ? IxdeZaUiTheme.TextDisabled : IxdeZaUiTheme.HudGold;
            if (_selectedMark != null) _selectedMark.SetActive(state == IxdeZaUiVisualState.Selected);

            if (Icon != null)
            {
                // Disabled icons are drawn at 0.42 alpha, and every other state draws them in full
                // white.
                var iconColor = state == IxdeZaUiVisualState.Disabled
                    ? new Color(1f, 1f, 1f, 0.42f)
                    : Color.white;
                Icon.color = iconColor;
            }

            if (Button != null)
            {
                Button.interactable = IsInteractive;
                IxdeZaUiTheme.ApplyButtonColors(Button, state);
            }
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
    }
}
