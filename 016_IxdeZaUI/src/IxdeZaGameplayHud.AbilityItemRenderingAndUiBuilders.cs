/*
 * Draws the gameplay HUD's ability bar, item hotbar and notification popup from session snapshots,
 * and holds the helpers that build UI objects in code. RenderAbilities and RenderItems rewrite
 * each visible slot on every call, keeping small caches (caption, icon keys) that are refreshed
 * only when their inputs change. SubmitPlayerAction and ShowInteractionFeedback store a local
 * feedback key, severity and expiry time that RenderNotification reads whenever the session
 * supplies no message of its own. Every builder goes through CreateObject, and
 * BuildConceptHierarchy calls the section builders in a fixed order that decides sibling order and
 * so which elements draw on top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IxdeZa.Core.Content;
using IxdeZa.Core.Presentation;
using IxdeZa.Packs.BuiltIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        /// <summary>
        /// Hides the whole panel for an empty list. Otherwise each visible index is mapped to a
        /// slot number by adding ActiveAbilityPageStart, and the list is scanned for the snapshot
        /// with that Slot. For example, with a page start of 4, visible index 1 looks for Slot 5. A
        /// slot with no match keeps the default snapshot, and HasAbilityPresentation then decides
        /// whether it counts as empty.
        /// </summary>
        private void RenderAbilities(IReadOnlyList<IxdeZaAbilityUiSnapshot> abilities)
        {
            _abilityPanel.SetActive(abilities.Count > 0);
            if (abilities.Count == 0)
            {
                return;
            }

            // The caption is rebuilt only when the bindings or settings object is replaced by
            // another instance (compared by reference) or the page changes. Otherwise the cached
            // string is reused, so the caption does not depend on anything else.
            if (_abilityCaption == null
                || !ReferenceEquals(_abilityCaptionBindings, _inputBindings)
                || !ReferenceEquals(_abilityCaptionSettings, _playerUiSettings)
                || _abilityCaptionPage != _activeAbilityPage)
            {
                // Only two pages are labelled: page 0 gives "I / II" and any other page value
                // gives "II / II".
                string pageLabel = _activeAbilityPage == 0 ? "I / II" : "II / II";
                _abilityCaption = (IsVietnameseHud ? "Kỹ năng " : "Skills ")
                    + pageLabel
                    + "  ·  "
                    + _inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.CycleAbilityPage);
                _abilityCaptionBindings = _inputBindings;
                _abilityCaptionSettings = _playerUiSettings;
                _abilityCaptionPage = _activeAbilityPage;
            }

            _abilityPageText.text = _abilityCaption;
            for (int index = 0; index < _abilityTexts.Length; index++)
            {
                int slot = ActiveAbilityPageStart + index;
                Text abilityText = _abilityTexts[index];
                Text stateText = _abilityStateTexts[index];
                Button button = _abilityButtons[index];
                IxdeZaAbilityUiSnapshot ability = default;
                foreach (IxdeZaAbilityUiSnapshot snapshot in abilities)
                {
                    if (snapshot.Slot == slot)
                    {
                        ability = snapshot;
                        break;
                    }
                }

                // The key label is written for every visible index before the empty check.
                // AbilityInputActions is indexed by visible position, so it must be at least as
                // long as _abilityTexts.
                _abilityKeyTexts[index].text = _inputBindings.GetDisplayLabel(AbilityInputActions[index]);

                // Every slot stays visible, so an unbound slot still shows its key with an empty rune.
                button.gameObject.SetActive(true);
                // An empty slot is greyed out and disabled, and its orb is presented with false
                // instead of true.
                if (!HasAbilityPresentation(ability))
                {
                    abilityText.text = "—";
                    stateText.text = string.Empty;
                    _abilityIconTexts[index].text = "·";
                    _abilityIconTexts[index].color = IxdeZaUiTheme.HudTextMuted;
                    abilityText.color = IxdeZaUiTheme.HudTextMuted;
                    stateText.color = IxdeZaUiTheme.HudTextMuted;
                    button.interactable = false;
                    _abilityImages[index].color = IxdeZaUiTheme.HudSurfaceRaised;
                    PresentAbilityOrb(index, ability, false);
                    continue;
                }
                string availabilityLabel = AbilityStateText(ability);
                abilityText.text = AbilityDisplayName(ability);
                _abilityIconTexts[index].text = AbilityIconGlyph(ability, index);
                // Locked and Unavailable abilities show only their state label. Every other state
                // puts the cost and the localized mana word in front of it. For example, a cost of
                // 12 on a 3.5-second cooldown reads "12 <mana> · 3.5s".
                stateText.text = ability.Availability == IxdeZaAbilityAvailability.Unavailable
                    || ability.Availability == IxdeZaAbilityAvailability.Locked
                    ? availabilityLabel
                    : ability.ResourceCost.ToString()
                        + " " + _localization.Resolve(BuiltInLocalizationKeys.HudMana)
                        + " · " + availabilityLabel;
                // Only Unavailable disables the button; a Locked ability stays clickable.
                button.interactable = ability.Availability != IxdeZaAbilityAvailability.Unavailable;
                abilityText.color = ability.IsReady ? IxdeZaUiTheme.HudText : IxdeZaUiTheme.HudTextMuted;
                stateText.color = ability.IsReady ? IxdeZaUiTheme.HudGoldMuted : IxdeZaUiTheme.HudTextMuted;
                // Locked icons are muted whatever their readiness. Other icons use the selected
                // colour when ready and gold otherwise.
                _abilityIconTexts[index].color = ability.Availability == IxdeZaAbilityAvailability.Locked
                    ? IxdeZaUiTheme.HudTextMuted
                    : ability.IsReady ? IxdeZaUiTheme.HudSelected : IxdeZaUiTheme.HudGold;
                _abilityImages[index].color = ability.IsReady
                    ? new Color32(22, 48, 47, 246)
                    : IxdeZaUiTheme.HudSurfaceRaised;
                PresentAbilityOrb(index, ability, true);
            }
        }

        /// <summary>
        /// Formula abilities always count as presentable because AbilityDisplayName gives them a
        /// fallback label. Every other kind needs a valid NameKey.
        /// </summary>
        private static bool HasAbilityPresentation(IxdeZaAbilityUiSnapshot ability)
        {
            if (ability.PresentationKind != IxdeZaAbilityPresentationKind.Formula)
            {
                return ability.NameKey.IsValid;
            }

            return true;
        }

        /// <summary>
        /// Formula names are shown as given, except that a name that is a localization key (a
        /// copied template's) is resolved, as the formula editor does. A null or whitespace-only
        /// name falls back to the unavailable label.
        /// </summary>
        private string AbilityDisplayName(IxdeZaAbilityUiSnapshot ability)
        {
            // Non-formula abilities always take their name from NameKey; only formulas use
            // DisplayName.
            if (ability.PresentationKind != IxdeZaAbilityPresentationKind.Formula)
            {
                return _localization.Resolve(ability.NameKey);
            }

            if (!string.IsNullOrWhiteSpace(ability.DisplayName))
            {
                return ResolveFormulaName(ability.DisplayName);
            }

            return _localization.Resolve(BuiltInLocalizationKeys.CommonUnavailable);
        }

        /// <summary>A formula's name slot holds either the player's own text or a localization key.</summary>
        private string ResolveFormulaName(string displayName)
            => ContentKey.TryParse(displayName, out ContentKey nameKey) ? _localization.Resolve(nameKey) : displayName;

        /// <summary>
        /// The glyph depends on the visible position, not on the ability, so the same ability shows
        /// a different glyph on another page position. Locked or Unavailable abilities get the box
        /// glyph, and positions 2 and above all share one glyph.
        /// </summary>
        private static string AbilityIconGlyph(IxdeZaAbilityUiSnapshot ability, int visibleSlot)
        {
            if (ability.Availability == IxdeZaAbilityAvailability.Locked
                || ability.Availability == IxdeZaAbilityAvailability.Unavailable)
            {
                return "▣";
            }

            switch (visibleSlot)
            {
                case 0: return "╱";
                case 1: return "✦";
                default: return "◇";
            }
        }

        /// <summary>
        /// Cooldown seconds use the invariant culture, so 2.5 always prints as "2.5s", never
        /// "2,5s", under a Vietnamese locale. An availability value outside the four cases throws,
        /// and the exception propagates out of RenderAbilities.
        /// </summary>
        private string AbilityStateText(IxdeZaAbilityUiSnapshot ability)
        {
            switch (ability.Availability)
            {
                case IxdeZaAbilityAvailability.Locked:
                    return _localization.Resolve(BuiltInLocalizationKeys.HudAbilityLocked);
                case IxdeZaAbilityAvailability.Ready:
                    return _localization.Resolve(BuiltInLocalizationKeys.HudAbilityReady);
                case IxdeZaAbilityAvailability.Cooldown:
                    return ability.CooldownSeconds.ToString(CultureInfo.InvariantCulture) + "s";
                case IxdeZaAbilityAvailability.Unavailable:
                    return _localization.Resolve(BuiltInLocalizationKeys.CommonUnavailable);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Creates the slot's icon hidden, centred and raised 3 units, in a 38×38 box. RenderItems
        /// enables and resizes it once a texture exists. Raycasts are off so clicks reach the slot
        /// button underneath. The icon is stored by slot index, so _itemIcons must already be
        /// sized.
        /// </summary>
        private void AddHotbarIcon(RectTransform slotRoot, int slot)
        {
            GameObject iconObject = CreateObject("Item Icon", slotRoot, typeof(RawImage));
            RawImage icon = iconObject.GetComponent<RawImage>();
            icon.raycastTarget = false;
            icon.enabled = false;
            RectTransform iconRect = icon.rectTransform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            icon.rectTransform.anchoredPosition = new Vector2(0f, 3f);
            icon.rectTransform.sizeDelta = new Vector2(38f, 38f);
            _itemIcons[slot] = icon;
        }

        /// <summary>
        /// Each slot is filled from one source in priority order. The inventory snapshot is used
        /// when the snapshot is ready and has one; the HUD item list is used when the snapshot is
        /// only ready; otherwise the slot stays empty. InventorySlots is indexed directly by the
        /// hotbar index, so it needs at least _itemTexts.Length entries.
        /// </summary>
        private void RenderItems(IReadOnlyList<IxdeZaItemSlotUiSnapshot> items)
        {
            for (int index = 0; index < _itemTexts.Length; index++)
            {
                Text itemText = _itemTexts[index];
                // Only the inventory path assigns itemKey; the fallback path leaves it at its
                // default.
                ContentKey itemKey = default;
                string itemName = string.Empty;
                ushort quantity = 0;
                bool selected = false;
                if (_latestSnapshot.IsReady && _latestSnapshot.HasInventorySnapshot)
                {
                    IxdeZaInventorySlotUiSnapshot inventorySlot = _latestSnapshot.InventorySlots[index];
                    itemKey = inventorySlot.ItemKey;
                    quantity = inventorySlot.Quantity;
                    selected = inventorySlot.Selected;
                    if (!inventorySlot.IsEmpty)
                    {
                        // The Vietnamese flag is computed by comparing the player's locale with a
                        // freshly parsed vi-VN on each call.
                        itemName = IxdeZaItemDisplayName.Resolve(
                            inventorySlot.ItemKey,
                            inventorySlot.NameKey,
                            inventorySlot.DisplayName,
                            _localization.Resolve,
                            _playerUiSettings.Locale == LocaleId.Parse("vi-VN"));
                    }
                }
                else if (_latestSnapshot.IsReady)
                {
                    // Before an inventory snapshot exists, fall back to the HUD item slots.
                    for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                    {
                        IxdeZaItemSlotUiSnapshot item = items[itemIndex];
                        if (item.Slot != index)
                        {
                            continue;
                        }

                        quantity = item.Quantity;
                        selected = item.Selected;
                        if (item.IsEmpty)
                        {
                            break;
                        }

                        // Here item.NameKey is passed in both key positions.
                        itemName = IxdeZaItemDisplayName.Resolve(
                            item.NameKey,
                            item.NameKey,
                            item.DisplayName,
                            _localization.Resolve,
                            _playerUiSettings.Locale == LocaleId.Parse("vi-VN"));
                        break;
                    }
                }

                // Assumes the item actions are consecutive enum values starting at Item1, so index
                // 2 maps to Item1 + 2.
                _itemKeyTexts[index].text = _inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Item1 + index);
                itemText.text = itemName;
                RawImage icon = _itemIcons[index];
                // The resolver runs only when the slot's key changes, so a resolved texture is
                // kept across calls until the key differs. With no resolver set, the texture
                // becomes null.
                if (_itemIconKeys[index] != itemKey)
                {
                    _itemIconKeys[index] = itemKey;
                    icon.texture = itemKey.IsValid ? _itemIconResolver?.Invoke(itemKey) : null;
                }

                Texture iconTexture = icon.texture;
                // The icon and the name text exclude each other: the name is shown only when no
                // texture is present.
                icon.enabled = iconTexture != null;
                itemText.enabled = iconTexture == null;
                if (iconTexture != null)
                {
                    // Fits the texture inside 38×38 while keeping its aspect ratio. A 64×32
                    // texture gives aspect 2 and a 38×19 box; a 32×64 texture gives aspect 0.5 and
                    // a 19×38 box. Mathf.Max guards against a zero height.
                    float aspect = (float)iconTexture.width / Mathf.Max(1, iconTexture.height);
                    icon.rectTransform.sizeDelta = aspect >= 1f ? new Vector2(38f, 38f / aspect) : new Vector2(38f * aspect, 38f);
                }

                // Quantities of 0 or 1 show no number; 5 shows "5".
                _itemCountTexts[index].text = quantity <= 1
                    ? string.Empty
                    : quantity.ToString(CultureInfo.InvariantCulture);
                itemText.fontStyle = selected ? FontStyle.Bold : FontStyle.Normal;
                itemText.color = selected ? IxdeZaUiTheme.HudText : IxdeZaUiTheme.HudTextMuted;
                _itemCountTexts[index].color = selected ? IxdeZaUiTheme.HudSelected : IxdeZaUiTheme.HudTextMuted;
                _itemImages[index].color = selected
                    ? IxdeZaUiTheme.HudSelectedSurface
                    : IxdeZaUiTheme.HudSurfaceRaised;
                _itemOutlines[index].effectColor = selected
                    ? IxdeZaUiTheme.HudSelected
                    : IxdeZaUiTheme.HudBorder;
            }
        }

        /// <summary>
        /// Acts only when the popup and the backdrop share a parent, because sibling indices are
        /// compared. On the first call that gets past this check, the popup's sibling index is
        /// recorded as its home position.
        /// </summary>
        private void KeepNotificationAboveBackdrop(bool above)
        {
            Transform popup = _notificationText.transform;
            if (_panelBackdrop == null || popup.parent != _panelBackdrop.transform.parent)
            {
                return;
            }

            if (_notificationHomeSibling < 0)
            {
                _notificationHomeSibling = popup.GetSiblingIndex();
            }

            int backdropIndex = _panelBackdrop.transform.GetSiblingIndex();
            if (above)
            {
                // The popup must paint over the open window's backdrop.
                if (popup.GetSiblingIndex() < backdropIndex)
                {
                    // Moving the popup from a lower index to the backdrop's index shifts the
                    // backdrop down one, so the popup lands just after it. For example, with the
                    // popup at 2 and the backdrop at 5, the popup goes to 5 and the backdrop to 4.
                    popup.SetSiblingIndex(backdropIndex);
                }
            }
            else if (popup.GetSiblingIndex() != _notificationHomeSibling
                     && popup.GetSiblingIndex() > backdropIndex)
            {
                // Put it back where it was built.
                popup.SetSiblingIndex(Mathf.Min(_notificationHomeSibling, backdropIndex));
            }
        }

        /// <summary>
        /// True only when both objects exist, share a parent and the popup is a later sibling, that
        /// is, drawn over the backdrop.
        /// </summary>
        public bool IsNotificationAbovePanelBackdrop =>
            _panelBackdrop != null
            && _notificationText != null
            && _notificationText.transform.parent == _panelBackdrop.transform.parent
            && _notificationText.transform.GetSiblingIndex() > _panelBackdrop.transform.GetSiblingIndex();

        /// <summary>
        /// A session notification wins. Without one, the local feedback key is shown until
        /// unscaledTime passes its expiry, after which the key falls back to default, and an
        /// invalid key gives empty text.
        /// </summary>
        private void RenderNotification(IxdeZaUiMessage notification)
        {
            ContentKey visibleKey = notification.HasValue
                ? notification.Key
                : (Time.unscaledTime <= _submissionFeedbackExpiresAt ? _submissionFeedbackKey : default);
            IxdeZaUiMessageSeverity severity = notification.HasValue
                ? notification.Severity
                : _submissionFeedbackSeverity;
            string latestEvent = DescribeJustDone();
            // Accepted and rejected feedback from a local submission is replaced by
            // DescribeJustDone's text when that is not null. Every other key is always resolved
            // through localization.
            bool transientResultStale = !notification.HasValue
                && (visibleKey == BuiltInLocalizationKeys.SubmissionAccepted
                    || visibleKey == BuiltInLocalizationKeys.SubmissionRejected);
            _notificationText.text = !visibleKey.IsValid
                ? string.Empty
                : transientResultStale && latestEvent is not null
                    ? latestEvent
                    : _localization.Resolve(visibleKey);

            // Only the Container panel lifts the popup above its window; every other panel keeps
            // it on NotificationLine.
            float targetLine = _activePanel == IxdeZaGameplayPanel.Container
                ? NotificationLineAboveWindow
                : NotificationLine;
            RectTransform popupRect = _notificationText.rectTransform;
            // Anchors are rewritten only when the line changes, so an unchanged popup is not
            // marked dirty again on each render.
            if (!Mathf.Approximately(popupRect.anchorMin.y, targetLine))
            {
                popupRect.anchorMin = new Vector2(popupRect.anchorMin.x, targetLine);
                popupRect.anchorMax = new Vector2(popupRect.anchorMax.x, targetLine);
            }

            // Runs on every render, so closing the Container panel puts the popup back in its
            // recorded sibling slot.
            KeepNotificationAboveBackdrop(_activePanel == IxdeZaGameplayPanel.Container);

            // A rejection must not read as success.
            _notificationText.color = severity switch
            {
                IxdeZaUiMessageSeverity.Success => IxdeZaUiTheme.PrimaryHighlighted,
                IxdeZaUiMessageSeverity.Warning => new Color32(245, 190, 80, 255),
                IxdeZaUiMessageSeverity.Error => IxdeZaUiTheme.Danger,
                _ => IxdeZaUiTheme.TextPrimary
            };
        }

        /// <summary>
        /// Builds a plain background rectangle in the Surface colour. Raycasts are off so the panel
        /// never blocks clicks on what lies beneath.
        /// </summary>
        private RectTransform Panel(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, Vector2 pivot)
        {
            GameObject gameObject = CreateObject(name, parent, typeof(Image));
            Image image = gameObject.GetComponent<Image>();
            image.color = IxdeZaUiTheme.Surface;
            image.raycastTarget = false;
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// Builds a clickable tile sized through LayoutElement preferred values, so a parent layout
        /// group decides where it goes. The given action becomes the button's click listener.
        /// </summary>
        private RectTransform Slot(string name, Transform parent, float width, float height, UnityAction action)
        {
            GameObject gameObject = CreateObject(name, parent, typeof(Image), typeof(Button), typeof(LayoutElement));
            gameObject.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;
            LayoutElement layout = gameObject.GetComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.preferredHeight = height;
            gameObject.GetComponent<Button>().onClick.AddListener(action);
            return gameObject.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Builds layout-driven text, left-aligned and vertically centred, with its height given by
        /// the parent layout group. Under a Button it is stretched to fill the button's rect, so
        /// the label covers the whole tile.
        /// </summary>
        private Text AddText(
            Transform parent,
            int size,
            FontStyle style,
            float preferredHeight,
            Color? color = null,
            VerticalWrapMode verticalOverflow = VerticalWrapMode.Truncate,
            HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap)
        {
            GameObject gameObject = CreateObject("Text", parent, typeof(Text), typeof(LayoutElement));
            Text text = gameObject.GetComponent<Text>();
            text.font = UiRoot.BodyFont;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color ?? IxdeZaUiTheme.TextPrimary;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = horizontalOverflow;
            text.verticalOverflow = verticalOverflow;
            text.raycastTarget = false;
            gameObject.GetComponent<LayoutElement>().preferredHeight = preferredHeight;
            if (parent.GetComponent<Button>() != null)
            {
                RectTransform textRect = text.rectTransform;
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = Vector2.zero;
                textRect.offsetMax = Vector2.zero;
            }
            return text;
        }

        /// <summary>
        /// Unlike AddText, this adds no LayoutElement and places the text purely by anchors and
        /// offsets, for parents whose children are positioned by hand.
        /// </summary>
        private Text AddAnchoredText(Transform parent, string name, int size, FontStyle style, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, TextAnchor alignment, Color color, VerticalWrapMode verticalOverflow = VerticalWrapMode.Truncate, HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap)
        {
            GameObject gameObject = CreateObject(name, parent, typeof(Text));
            Text text = gameObject.GetComponent<Text>();
            text.font = UiRoot.BodyFont;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.alignment = alignment;
            text.horizontalOverflow = horizontalOverflow;
            text.verticalOverflow = verticalOverflow;
            text.raycastTarget = false;
            RectTransform rect = text.rectTransform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return text;
        }

        /// <summary>
        /// Both anchors sit at the parent's bottom-left corner, so the offsets give the badge's
        /// corners directly. For example, offsetMin (4,4) with offsetMax (30,20) gives a 26×16 box.
        /// </summary>
        private RectTransform AddBadge(Transform parent, string name, Vector2 offsetMin, Vector2 offsetMax)
        {
            GameObject gameObject = CreateObject(name, parent, typeof(Image));
            Image image = gameObject.GetComponent<Image>();
            image.color = new Color32(13, 22, 24, 245);
            image.raycastTarget = false;
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }

        /// <summary>
        /// Feedback lasts 3 seconds of unscaled time, so it still expires while the game's time
        /// scale is 0. The notification is redrawn at once rather than waiting for the next
        /// snapshot.
        /// </summary>
        public void ShowInteractionFeedback(ContentKey messageKey, IxdeZaUiMessageSeverity severity = IxdeZaUiMessageSeverity.Warning)
        {
            _submissionFeedbackKey = messageKey;
            _submissionFeedbackSeverity = severity;
            _submissionFeedbackExpiresAt = Time.unscaledTime + 3f;
            RenderNotification(IxdeZaUiMessage.None);
        }

        private IxdeZaPlayerUiSubmissionStatus SubmitPlayerAction(IxdeZaPlayerUiAction action)
        {
            // Interacting with a target that has a name is handled specially when accepted: the
            // HUD re-renders at once and no "accepted" feedback is set.
            bool containerMustFollowAdmission =
                action.Kind == IxdeZaPlayerUiActionKind.InteractTarget
                && _latestSnapshot != null
                && _latestSnapshot.Target.DisplayName != null;
            // An action the active pack does not support never reaches the session and is reported
            // as Unsupported.
            IxdeZaPlayerUiSubmissionStatus submissionStatus =
                IxdeZaPlayerUiCapabilities.SupportsAction(_playerUiActivePack, action)
                    ? _session.Execute(action)
                    : IxdeZaPlayerUiSubmissionStatus.Unsupported;
            if (containerMustFollowAdmission && submissionStatus == IxdeZaPlayerUiSubmissionStatus.Accepted)
            {
                // The action is already accepted; a failed refresh is only logged.
                try { Render(_session.CaptureSnapshot()); }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogWarning("IxdeZa HUD refresh failed: " + exception.Message, this);
                }
                return submissionStatus;
            }

            // NotReady and Pending share one message. Every status not listed, including any added
            // later, shows the rejected message.
            switch (submissionStatus)
            {
                case IxdeZaPlayerUiSubmissionStatus.Accepted:
                    _submissionFeedbackKey = BuiltInLocalizationKeys.SubmissionAccepted;
                    _submissionFeedbackSeverity = IxdeZaUiMessageSeverity.Success;
                    break;
                case IxdeZaPlayerUiSubmissionStatus.NotReady:
                case IxdeZaPlayerUiSubmissionStatus.Pending:
                    _submissionFeedbackKey = BuiltInLocalizationKeys.SubmissionNotReady;
                    _submissionFeedbackSeverity = IxdeZaUiMessageSeverity.Warning;
                    break;
                case IxdeZaPlayerUiSubmissionStatus.Unsupported:
                    _submissionFeedbackKey = BuiltInLocalizationKeys.SubmissionUnsupported;
                    _submissionFeedbackSeverity = IxdeZaUiMessageSeverity.Warning;
                    break;
                default:
                    _submissionFeedbackKey = BuiltInLocalizationKeys.SubmissionRejected;
                    _submissionFeedbackSeverity = IxdeZaUiMessageSeverity.Warning;
                    break;
            }

            _submissionFeedbackExpiresAt = Time.unscaledTime + 3f;
            // If the refresh fails, the notification is still drawn, so the player sees the
            // feedback just set.
            try
            {
                Render(_session.CaptureSnapshot());
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("IxdeZa HUD refresh after action failed: " + exception.Message, this);
                RenderNotification(IxdeZaUiMessage.None);
            }

            return submissionStatus;
        }

        /// <summary>
        /// Shows or hides the dungeon banner with its title, countdown and compass lines.
        /// </summary>
        public void UpdateDungeonStatus(bool visible, string title, string countdownInfo = null, string compassInfo = null)
        {
            if (_dungeonPanel == null)
            {
                return;
            }

            _dungeonPanel.SetActive(visible);
            // Layout is recalculated before the early return, so hiding the banner also reflows
            // the HUD.
            UpdateResponsiveLayout();
            if (!visible)
            {
                return;
            }

            if (_dungeonTitleText != null)
            {
                _dungeonTitleText.text = title ?? string.Empty;
            }

            if (_dungeonCountdownText != null)
            {
                // A null or empty line hides its text object instead of leaving a blank row.
                _dungeonCountdownText.gameObject.SetActive(!string.IsNullOrEmpty(countdownInfo));
                _dungeonCountdownText.text = countdownInfo ?? string.Empty;
            }

            if (_dungeonCompassText != null)
            {
                _dungeonCompassText.gameObject.SetActive(!string.IsNullOrEmpty(compassInfo));
                _dungeonCompassText.text = compassInfo ?? string.Empty;
            }
        }

        /// <summary>
        /// Children are stretched to the group's width, and their heights come from their preferred
        /// sizes.
        /// </summary>
        private static void ConfigureVertical(VerticalLayoutGroup layout, int horizontal, int vertical, float spacing)
        {
            layout.padding = new RectOffset(horizontal, horizontal, vertical, vertical);
            layout.spacing = spacing;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
        }

        /// <summary>
        /// Children keep their preferred sizes in both directions and are centred in the row.
        /// </summary>
        private static void ConfigureHorizontal(HorizontalLayoutGroup layout, int horizontal, int vertical, float spacing)
        {
            layout.padding = new RectOffset(horizontal, horizontal, vertical, vertical);
            layout.spacing = spacing;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;
            layout.childAlignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// RectTransform is always the first component, so every UI object gets one before any
        /// graphic is added. SetParent with false keeps local values relative to the new parent.
        /// The new object becomes the last sibling and draws over earlier ones.
        /// </summary>
        private static GameObject CreateObject(string name, Transform parent, params Type[] components)
        {
            Type[] allComponents = new Type[components.Length + 1];
            allComponents[0] = typeof(RectTransform);
            Array.Copy(components, 0, allComponents, 1, components.Length);
            var gameObject = new GameObject(name, allComponents);
            gameObject.transform.SetParent(parent, false);
            return gameObject;
        }

        /// <summary>Shows the current dimension and, when given, the portal destination.</summary>
        public void PresentDimension(string dimensionName, string portalDestination = null)
        {
            if (_dimensionText == null)
            {
                return;
            }
            // A null or empty destination shows only the dimension name. Names A and B read "A  >
            // B".
            _dimensionText.text = string.IsNullOrEmpty(portalDestination)
                ? dimensionName
                : dimensionName + "  >  " + portalDestination;
        }

        /// <summary>
        /// Sections built later become later siblings of root and draw over earlier ones. The
        /// layout is updated last, once every section's fields have been assigned.
        /// </summary>
        private void BuildConceptHierarchy(RectTransform root)
        {
            BuildConceptBrand(root);
            BuildConceptVitals(root);
            BuildNeedIcons(root);
            BuildAfflictionHud(root);
            BuildBossBar(root);
            BuildConceptObjective(root);
            BuildConceptSecondaryTrackers(root);
            BuildConceptTarget(root);
            BuildConceptAbilities(root);
            BuildConceptHotbar(root);
            BuildConceptCrosshair(root);
            BuildPlacementHint(root);
            BuildConceptNotificationAndHelp(root);
            BuildPlayerSurfaceHierarchy(root);
            UpdateResponsiveLayout();
        }

        private void BuildConceptBrand(RectTransform root)
        {
            // The brand block is pinned to the top-left, 22 units in and 16 down, in a 350×82 box.
            // The emblem takes a 58-unit column on its left.
            _brandRect = Group("IxdeZa Brand", root, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(22f, -16f), new Vector2(350f, 82f), new Vector2(0f, 1f));
            RectTransform brand = _brandRect;
            AddAnchoredText(brand, "Brand Emblem", 42, FontStyle.Normal, Vector2.zero, new Vector2(0f, 1f), new Vector2(0f, 20f), new Vector2(58f, 0f), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudGold).text = "✦";
            AddAnchoredText(brand, "Brand Title", 34, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(58f, 34f), new Vector2(0f, 0f), TextAnchor.MiddleLeft, IxdeZaUiTheme.HudText).text = "IxdeZa";
            Text location = AddAnchoredText(brand, "Brand Location", 15, FontStyle.Normal, Vector2.zero, Vector2.one, new Vector2(82f, 2f), new Vector2(0f, -42f), TextAnchor.MiddleLeft, IxdeZaUiTheme.HudGoldMuted);
            AddShadow(location.gameObject, new Color32(0, 0, 0, 220), new Vector2(1f, -1f));
            // The location line doubles as the dimension text, so PresentDimension later
            // overwrites the initial text chosen from HasGuildQuest.
            _dimensionText = location;
            location.text = HasGuildQuest ? "Moonfall" : string.Empty;
        }
    }
}
