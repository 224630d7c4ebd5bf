/*
 * Builds and refreshes the pause overlay: its key-hint groups, its place and escape lines, which
 * leave/save entries are visible, the reset-profile label and the last-saved line.
 * RefreshPauseScreen lazily builds the overlay via EnsurePauseScreen and then touches only
 * visibility and text that differ from what is already shown. RunPauseCommand handles pause-menu
 * buttons only while the Pause panel is active, then redraws the overlay if Pause is still active.
 * The flags _pauseSavedAt and _resetConfirmationArmed carry state from one command to the next
 * redraw. PauseShade lazily builds one static gradient texture shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Presentation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        /// <summary>
        /// Lazy iterator that yields three groups in a fixed order: movement, actions and windows.
        /// Rows for spells, quests, the character sheet and the map or market appear only when that
        /// feature is available in the current session.
        /// </summary>
        private IEnumerable<(string Heading, List<KeyHintEntry> Entries)> CollectPauseKeyGroups(bool vietnamese)
        {
            // With no binding profile configured, the default profile supplies the key labels.
            var profile = _inputBindings ?? IxdeZaGameplayInputBindingProfile.Default;
            var movement = new List<KeyHintEntry>();
            movement.Add(new KeyHintEntry(vietnamese ? "Di chuyển" : "Move", MoveKeyCaps(profile)));
            movement.Add(new KeyHintEntry(BindingActionLabel(IxdeZaGameplayInputAction.Jump), KeyCaps(profile, IxdeZaGameplayInputAction.Jump)));
            movement.Add(new KeyHintEntry(BindingActionLabel(IxdeZaGameplayInputAction.Sprint), KeyCaps(profile, IxdeZaGameplayInputAction.Sprint)));
            movement.Add(new KeyHintEntry(BindingActionLabel(IxdeZaGameplayInputAction.Crouch), KeyCaps(profile, IxdeZaGameplayInputAction.Crouch)));
            // A session-specific hint parsed from _keyHint is appended to the movement group only
            // when parsing succeeds.
            if (TryParseSessionKeyHint(_keyHint, out var sessionHint))
            {
                movement.Add(sessionHint);
            }

            yield return (vietnamese ? "Di chuyển" : "Movement", movement);

            var actions = new List<KeyHintEntry>();
            actions.Add(new KeyHintEntry(vietnamese ? "Đánh / đào khối" : "Attack / mine", new[] { vietnamese ? "Chuột trái" : "LMB" }));
            actions.Add(new KeyHintEntry(vietnamese ? "Dùng / đặt / nói chuyện" : "Use / place / talk", new[] { vietnamese ? "Chuột phải" : "RMB" }));
            // The nine hotbar keys are shortened to the first key, an ellipsis and the last key.
            actions.Add(new KeyHintEntry(vietnamese ? "Chọn ô đồ" : "Pick a hotbar slot", new[]
            {
                KeyCapText(profile.GetDisplayLabel(IxdeZaGameplayInputAction.HotbarSlot1)),
                "…",
                KeyCapText(profile.GetDisplayLabel(IxdeZaGameplayInputAction.HotbarSlot9)),
            }));
            if (SupportsPanel(IxdeZaGameplayPanel.Spells))
            {
                actions.Add(new KeyHintEntry(vietnamese ? "Kỹ năng 1 / 2 / 3" : "Abilities 1 / 2 / 3", new[]
                {
                    KeyCapText(profile.GetDisplayLabel(IxdeZaGameplayInputAction.AbilitySlot0)),
                    KeyCapText(profile.GetDisplayLabel(IxdeZaGameplayInputAction.AbilitySlot1)),
                    KeyCapText(profile.GetDisplayLabel(IxdeZaGameplayInputAction.AbilitySlot2)),
                }));
                actions.Add(new KeyHintEntry(BindingActionLabel(IxdeZaGameplayInputAction.CycleAbilityPage),
                    KeyCaps(profile, IxdeZaGameplayInputAction.CycleAbilityPage)));
            }

            yield return (vietnamese ? "Thao tác" : "Actions", actions);

            var windows = new List<KeyHintEntry>();
            windows.Add(new KeyHintEntry(BindingActionLabel(IxdeZaGameplayInputAction.Inventory), KeyCaps(profile, IxdeZaGameplayInputAction.Inventory)));
            if (SupportsPanel(IxdeZaGameplayPanel.Quests))
            {
                windows.Add(new KeyHintEntry(BindingActionLabel(IxdeZaGameplayInputAction.Quests), KeyCaps(profile, IxdeZaGameplayInputAction.Quests)));
            }

            if (SupportsPanel(IxdeZaGameplayPanel.Spells))
            {
                windows.Add(new KeyHintEntry(BindingActionLabel(IxdeZaGameplayInputAction.Spells), KeyCaps(profile, IxdeZaGameplayInputAction.Spells)));
            }

            if (_characterSession != null)
            {
                windows.Add(new KeyHintEntry(BindingActionLabel(IxdeZaGameplayInputAction.Character),
                    KeyCaps(profile, IxdeZaGameplayInputAction.Character)));
            }

            // The row appears when a market key is valid, or when the world is not shared and a
            // regional map session exists.
            if (_currentMarketKey.IsValid || (!_sharedWorld && _regionalMapSession != null))
            {
                windows.Add(new KeyHintEntry(BindingActionLabel(IxdeZaGameplayInputAction.MapOrMarket),
                    KeyCaps(profile, IxdeZaGameplayInputAction.MapOrMarket)));
            }

            windows.Add(new KeyHintEntry(vietnamese ? "Hiện chuột (giữ)" : "Show pointer (hold)",
                KeyCaps(profile, IxdeZaGameplayInputAction.PointerMode)));
            windows.Add(new KeyHintEntry(BindingActionLabel(IxdeZaGameplayInputAction.Help),
                KeyCaps(profile, IxdeZaGameplayInputAction.Help)));
            windows.Add(new KeyHintEntry(vietnamese ? "Menu / đóng cửa sổ" : "Menu / close window",
                KeyCaps(profile, IxdeZaGameplayInputAction.Escape)));
            yield return (vietnamese ? "Cửa sổ" : "Windows", windows);
        }

        private void RefreshPauseScreen()
        {
            EnsurePauseScreen();
            // Activation and bringing the overlay to the front happen only on the first refresh
            // after it was hidden, so later refreshes keep the sibling order.
            if (!_pauseRoot.activeSelf)
            {
                _pauseRoot.SetActive(true);
                _pauseRoot.transform.SetAsLastSibling();
            }

            var vietnamese = HudVietnamese;
            // Gates the save, leave and reset entries; it is true only when a snapshot exists and
            // its mode is Offline, so _latestSnapshot is non-null wherever this flag is checked
            // below.
            var online = _latestSnapshot != null && _latestSnapshot.Mode == IxdeZaPlayerUiMode.Offline;
            // Reuses the HUD's dimension label, falling back to a generic world name when that
            // label is missing or blank.
            var place = _dimensionText != null && !string.IsNullOrWhiteSpace(_dimensionText.text)
                ? _dimensionText.text
                : vietnamese
                    ? "Thế giới hiện tại"
                    : "Current world";
            // Text is assigned only when it differs, so repeated refreshes leave unchanged labels
            // alone.
            if (_pausePlaceText.text != place)
            {
                _pausePlaceText.text = place;
            }

            // The hint is looked up by child name under the resume button; if no such child
            // exists, the line is skipped.
            var escapeHint = _pauseResume.transform.Find("Escape Hint")?.GetComponent<Text>();
            if (escapeHint != null)
            {
                var escapeKey = KeyCapText(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Escape));
                var escapeText = vietnamese ? $"Bấm {escapeKey} để quay lại thế giới" : $"Press {escapeKey} to return to the world";
                if (escapeHint.text != escapeText)
                {
                    escapeHint.text = escapeText;
                }
            }

            SetPauseEntryShown(_pauseSave, online);
            SetPauseEntryShown(_pauseSettings, true);
            SetPauseEntryShown(_pauseControls, true);
            SetPauseEntryShown(_pauseHelp, true);
            var canReturnToMenu = online && _returnToMenu != null;
            var canResetProfile = online && _latestSnapshot.CanResetProfile;
            SetShown(_pauseLeaveGap, online);
            SetShown(_pauseLeaveHeader, online);
            SetPauseEntryShown(_pauseReturnToMenu, canReturnToMenu);
            SetPauseEntryShown(_pauseQuit, online);
            SetPauseEntryShown(_pauseReset, canResetProfile);
            if (canResetProfile)
            {
                // While confirmation is armed, the label gets the localized confirm word as a
                // prefix, so the player sees that a second press is needed.
                var resetText = _resetConfirmationArmed
                    ? $"{_localization.Resolve(BuiltInLocalizationKeys.CommonConfirm)}: {_localization.Resolve(BuiltInLocalizationKeys.PauseResetProfile)}"
                    : _localization.Resolve(BuiltInLocalizationKeys.PauseResetProfile);
                if (_pauseResetLabel.text != resetText)
                {
                    _pauseResetLabel.text = resetText;
                }
            }

            // The saved time comes from a successful Save command; an empty line also hides the
            // status object below.
            var saveLine = online && _pauseSavedAt != null
                ? (vietnamese ? $"✓ Đã lưu lúc {_pauseSavedAt}" : $"✓ Saved at {_pauseSavedAt}")
                : string.Empty;
            if (_pauseStatusText.text != saveLine)
            {
                _pauseStatusText.text = saveLine;
            }

            SetShown(_pauseStatusText.gameObject, saveLine.Length > 0);
            RefreshPauseKeys(vietnamese);
        }

        /// <summary>
        /// Tolerates a null button and calls SetActive only when the state actually changes.
        /// </summary>
        private static void SetPauseEntryShown(Button entry, bool shown)
        {
            if (entry != null && entry.gameObject.activeSelf != shown)
            {
                entry.gameObject.SetActive(shown);
            }
        }

        private static void SetShown(GameObject target, bool shown)
        {
            if (target != null && target.activeSelf != shown)
            {
                target.SetActive(shown);
            }
        }

        /// <summary>
        /// True on the pause screen itself, or on a child panel opened from pause that will return
        /// to it.
        /// </summary>
        private bool PauseCoversPlay => _activePanel == IxdeZaGameplayPanel.Pause ||
                                        (_pauseReturn && IsPauseChild(_activePanel));
        private void RefreshPanelHudExtras()
        {
            RefreshKeyHints();
            // The target panel is hidden while pause covers play; nothing here turns it back on.
            if (_targetPanel != null && PauseCoversPlay && _targetPanel.activeSelf)
            {
                _targetPanel.SetActive(false);
            }
        }

        private void HidePauseScreen()
        {
            if (_pauseRoot != null && _pauseRoot.activeSelf)
            {
                _pauseRoot.SetActive(false);
            }
        }

        private void RunPauseCommand(PanelCommand command)
        {
            // Commands arriving while another panel is active are ignored.
            if (_activePanel != IxdeZaGameplayPanel.Pause)
            {
                return;
            }

            switch (command)
            {
                case PanelCommand.Close:
                    ClosePanel();
                    return;
                case PanelCommand.Save:
                    if (SubmitPlayerAction(IxdeZaPlayerUiAction.Save()) == IxdeZaPlayerUiSubmissionStatus.Accepted)
                    {
                        // Records a 24-hour hour:minute stamp, such as "14:05", only when the save
                        // was accepted; a rejected save keeps the previous stamp.
                        _pauseSavedAt = DateTime.Now.ToString("HH:mm");
                    }

                    break;
                case PanelCommand.Settings:
                    TogglePanel(IxdeZaGameplayPanel.Settings);
                    return;
                case PanelCommand.Controls:
                    TogglePanel(IxdeZaGameplayPanel.Controls);
                    return;
                case PanelCommand.Help:
                    TogglePanel(IxdeZaGameplayPanel.Help);
                    return;
                case PanelCommand.SaveAndReturnToMenu:
                    _returnToMenu?.Invoke();
                    return;
                case PanelCommand.SaveAndQuit:
                    SubmitPlayerAction(IxdeZaPlayerUiAction.SaveAndQuit());
                    break;
                case PanelCommand.ResetProfile:
                    // Makes profile reset two-step: a Rejected submission arms confirmation, and
                    // any other status disarms it.
                    _resetConfirmationArmed = SubmitPlayerAction(IxdeZaPlayerUiAction.ResetProfile()) ==
                                              IxdeZaPlayerUiSubmissionStatus.Rejected;
                    break;
            }

            // Re-checked after the submission so the overlay is redrawn only if Pause is still the
            // active panel.
            if (_activePanel == IxdeZaGameplayPanel.Pause)
            {
                RefreshPauseScreen();
            }
        }

        /// <summary>
        /// Builds the 128×1 gradient once and caches it in a static field, so it is shared across
        /// instances; HideAndDontSave keeps it out of saved scenes and the hierarchy.
        /// </summary>
        private static Texture2D PauseShade()
        {
            if (_pauseShadeTexture != null)
            {
                return _pauseShadeTexture;
            }

            _pauseShadeTexture = new Texture2D(128, 1, TextureFormat.RGBA32, false)
            {
                name = "Pause Shade",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            for (var x = 0; x < 128; x++)
            {
                var t = x / 127f;
                // Unity's SmoothStep eases from 0.2 to 0.75 here, so alpha runs from 0.88×0.8 =
                // 0.704 at x=0, through about 0.462 at the midpoint, to 0.88×0.25 = 0.22 at x=127.
                var alpha = Mathf.Lerp(0.88f, 0f, Mathf.SmoothStep(0.2f, 0.75f, t));
                _pauseShadeTexture.SetPixel(x, 0, new Color(0.01f, 0.04f, 0.09f, alpha));
            }

            // Apply uploads the SetPixel changes to the GPU; without it the texture would not show
            // the gradient.
            _pauseShadeTexture.Apply();
            return _pauseShadeTexture;
        }
    }
}
