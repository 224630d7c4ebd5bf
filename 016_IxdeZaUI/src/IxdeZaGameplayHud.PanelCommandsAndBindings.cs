/*
 * Builds and runs the gameplay HUD's modal panel. It fills in the panel's title, its body text and
 * a fixed pool of command buttons, sizes the panel surface to fit that content, and carries out
 * button presses. Panel builders first reset the pool with ClearPanelButtons, then mark buttons
 * visible through SetButtonLiteral and its wrappers, which store a PanelCommand per index and,
 * where needed, a recipe key or binding action in parallel arrays. ApplyPanelButtonVisibility and
 * ApplyGameplayPanelLayout then read those arrays. ExecutePanelCommand looks up the command stored
 * at the pressed index, acts on it, and refreshes the open panel, while ApplySettings rebuilds,
 * saves and re-applies the client settings before re-rendering the latest snapshot.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Vfx;

namespace IxdeZa.UI;

public sealed partial class IxdeZaGameplayHud : MonoBehaviour
{
    /// <summary>
    /// Sizes the panel surface from the canvas and the content. Width is the active panel's
    /// preferred width, capped at the canvas width minus a 32 px margin, but that cap never drops
    /// below 320. Height is chrome plus body, capped at the canvas height minus 32, with a floor of
    /// 240. Example: an 800×600 canvas with three visible buttons gives chrome = 32 + 40 + 8 + 3×44
    /// = 212, so the body gets at most 568 − 212 = 356.
    /// </summary>
    private void ApplyGameplayPanelLayout()
    {
        // Without both the surface rect and its layout there is nothing to size, so the method
        // returns without changing anything.
        if (_panelSurface == null || _panelSurfaceLayout == null) { return; }
        var available = GetAvailableCanvasSize();
        float maximumWidth = Mathf.Max(320f, available.x - 32f);
        float maximumHeight = Mathf.Max(240f, available.y - 32f);
        float width = Mathf.Min(PanelWidth(_activePanel), maximumWidth);
        const float padding = 16f;
        // Content width is what remains inside 16 px of padding on each side. It bounds the
        // buttons, the body text measurement and the scroll host.
        float contentWidth = width - padding * 2f;
        // Buttons auto-size to their own text, so the panel grows to hold its widest row
        // instead of clipping it. One shared width keeps the buttons aligned.
        int visibleButtonCount = 0;
        // Buttons start from a 120 px floor and grow to fit the widest visible label. Hidden
        // buttons count toward neither this width nor the chrome height.
        float buttonWidth = 120f;
        for (int i = 0; i < _panelButtons.Length; i++)
        {
            if (!_panelButtonVisible[i]) { continue; }
            visibleButtonCount++;
            buttonWidth = Mathf.Max(buttonWidth, IxdeZaUiSystemWindow.ButtonWidth(_panelButtonTexts[i]));
        }
        // Capped at the content width so that one long label cannot push the buttons past the
        // panel edge.
        buttonWidth = Mathf.Min(buttonWidth, contentWidth);
        // The shared width goes on every button, hidden ones included, so a button shown later
        // already matches its row.
        for (int i = 0; i < _panelButtons.Length; i++)
        {
            _panelButtons[i].GetComponent<LayoutElement>().preferredWidth = buttonWidth;
        }
        float bodyHeight;
        if (_activePanel == IxdeZaGameplayPanel.Settings)
        {
            bodyHeight = SettingsControlsHeight();
        }
        else if (_activePanel == IxdeZaGameplayPanel.Controls)
        {
            // The controls list uses a fixed content height.
            bodyHeight = ControlsContentHeight;
        }
        else if (_activePanel == IxdeZaGameplayPanel.Spells && SkillCardCount > 0)
        {
            // The skill screen fixes its own height so paging never resizes the surface.
            bodyHeight = SkillScreenHeight();
        }
        else
        {
            // Other panels measure the body text wrapped at content width with no height limit.
            // The result is divided by pixelsPerUnit to turn generator pixels into layout units,
            // rounded up, and given 2 extra units.
            bodyHeight = Mathf.Ceil(_panelBody.cachedTextGeneratorForLayout.GetPreferredHeight(_panelBody.text, _panelBody.GetGenerationSettings(new Vector2(contentWidth, 0f))) / _panelBody.pixelsPerUnit) + 2f;
        }
        // Chrome is top and bottom padding, a 40-unit title row, an 8-unit gap and 44 units per
        // visible button.
        float chromeHeight = padding * 2f + 40f + 8f + visibleButtonCount * 44f;
        // The body keeps its full height unless that would overflow the space left after chrome.
        // The SkillBookHeadingHeight floor keeps at least that much body on a very short canvas,
        // and in that case the clamp on the next line trims the surface back to maximumHeight.
        float panelHeight = Mathf.Min(bodyHeight, Mathf.Max(SkillBookHeadingHeight, maximumHeight - chromeHeight));
        _panelSurface.sizeDelta = new Vector2(width, Mathf.Min(Mathf.Ceil(chromeHeight + panelHeight), maximumHeight));
        // Size the body viewport for the content it actually has, so the scrollbar tracks the
        // text instead of always being maximumHeight-chrome tall (which made every panel look
        // scrollable).
        if (_panelBodyScrollHost != null)
        {
            var hostLayout = _panelBodyScrollHost.GetComponent<LayoutElement>();
            hostLayout.preferredHeight = panelHeight;
            hostLayout.preferredWidth = contentWidth;
        }
        if (_settingsControls != null)
        {
            // The settings controls share the same column width as the body text.
            _settingsControls.GetComponent<LayoutElement>().preferredWidth = contentWidth;
        }
        var bodyLayout = _panelBody.GetComponent<LayoutElement>();
        // Only the Controls list and the card-based spell screen pin the body to a fixed height.
        // For text panels, −1 clears the preferred height so the layout system uses the text's own
        // size.
        bodyLayout.preferredHeight = _activePanel == IxdeZaGameplayPanel.Controls || (_activePanel == IxdeZaGameplayPanel.Spells && SkillCardCount > 0) ? bodyHeight : -1f;
        bodyLayout.minHeight = -1f;
    }

    /// <summary>
    /// Offline only: meditation occupies one of the three visible spell slots on each page
    /// when the active pack provides the meditation ability.
    /// </summary>
    private bool UsesOfflineMeditationLoadout()
    {
        ContentHandle meditation;
        // Only whether the active pack resolves the meditation ability matters; the handle is
        // discarded. A null snapshot, an online mode or a null pack yields false before
        // TryResolveAbility is reached.
        return _latestSnapshot != null
               && _latestSnapshot.Mode == IxdeZaPlayerUiMode.Offline
               && _playerUiActivePack != null
               && _playerUiActivePack.TryResolveAbility(BuiltInWorldPackIds.MeditationAbility, out meditation);
    }

    private void SetMeditationEquipButton(int buttonIndex, int visibleSlot, PanelCommand command, bool interactable)
    {
        string label = _localization.Resolve(BuiltInLocalizationKeys.ActionMeditate)
                       + " → " + _inputBindings.GetDisplayLabel(AbilityInputActions[visibleSlot])
                       + "  [" + (ActiveAbilityPage == 0 ? "I" : "II") + "]";
        SetButtonLiteral(buttonIndex, label, command, interactable);
    }

    /// <summary>
    /// Shows the current page and the page it switches to, out of two. The Ctrl+Tab hint is fixed
    /// text and is not read from the binding profile, so it stays the same after a rebind.
    /// </summary>
    private string AbilityPageCycleLabel()
        => (ActiveAbilityPage == 0 ? "I / II → II / II" : "II / II → I / II") + "  •  Ctrl+Tab";

    /// <summary>
    /// Equips meditation into a visible slot of the active page. The target global slot is the page
    /// start plus the visible slot: for example, visible slot 1 on a page starting at 3 targets
    /// slot 4.
    /// </summary>
    private void EquipMeditationInVisibleSlot(int visibleSlot)
    {
        // Any failed condition makes the press a silent no-op: the offline loadout must apply, the
        // snapshot must be ready, and meditation must already be learned. No action is submitted
        // otherwise.
        if (!UsesOfflineMeditationLoadout()
            || !_latestSnapshot.IsReady
            || !_latestSnapshot.HasLearnedAuthoredAbility(BuiltInWorldPackIds.MeditationAbility))
        {
            return;
        }

        // The loadout revision guards against a layout that shifted since the player read the row.
        SubmitPlayerAction(
            IxdeZaPlayerUiAction.EquipAuthoredAbility(
                ActiveAbilityPageStart + visibleSlot,
                BuiltInWorldPackIds.MeditationAbility,
                _latestSnapshot.AbilityLoadoutRevision));
    }

    /// <summary>
    /// Produces one line per ability: the page numeral, the key bound to its visible slot, the
    /// display name, then the mana cost and a bracketed state. Slots map to pages of three by
    /// integer division, so slot 4 is page 4 / 3 = 1 (shown as II) and visible slot 4 % 3 = 1.
    /// </summary>
    private string BuildSpellsBody()
    {
        var body = new StringBuilder();
        // Read once so the page filter stays the same for the whole loop.
        bool offlineLoadout = UsesOfflineMeditationLoadout();
        foreach (var ability in _latestSnapshot.Abilities)
        {
            // Global slots across pages of three; with the offline loadout only the active
            // page is listed.
            int slot = ability.Slot;
            int page = slot / 3;
            // With the offline loadout only the active page is listed. Otherwise every page is
            // listed, and any page other than 0 is prefixed II.
            if (offlineLoadout && page != ActiveAbilityPage) { continue; }
            int visibleSlot = slot % 3;
            body.Append(page == 0 ? "I " : "II ").Append(_inputBindings.GetDisplayLabel(AbilityInputActions[visibleSlot]))
                .Append("  ").Append(AbilityDisplayName(ability));
            // Cost is rendered as-is with the authored mana term.
            if (ability.Availability != IxdeZaAbilityAvailability.Unavailable)
            {
                body.Append("  •  ").Append(ability.ResourceCost).Append(' ').Append(_localization.Resolve(BuiltInLocalizationKeys.HudMana));
            }
            // Unavailable abilities show only their state text and no cost. Formula abilities show
            // their state text after the cost. All others show unlocked or locked-commission, plus
            // the cooldown in seconds when the ability is unlocked and the cooldown is positive.
            if (ability.Availability == IxdeZaAbilityAvailability.Unavailable)
            {
                body.Append("  [").Append(AbilityStateText(ability)).Append(']');
            }
            else if (ability.PresentationKind == IxdeZaAbilityPresentationKind.Formula)
            {
                // Formula abilities show their state instead of a cooldown.
                body.Append("  [").Append(AbilityStateText(ability)).Append(']');
            }
            else
            {
                body.Append("  [").Append(_localization.Resolve(ability.Unlocked ? BuiltInLocalizationKeys.AbilityStateUnlocked : BuiltInLocalizationKeys.AbilityStateLockedCommission)).Append(']');
                if (ability.Unlocked && ability.CooldownSeconds > 0)
                {
                    body.Append("  [").Append(ability.CooldownSeconds).Append("s]");
                }
            }
            body.AppendLine();
            // Meditation-formula abilities get an extra line holding the localized description
            // looked up from the ability's name key.
            if (ability.PresentationKind == IxdeZaAbilityPresentationKind.MeditationFormula)
            {
                body.AppendLine(_localization.Resolve(IxdeZaPlayerUiLocalizationMap.AbilityDescription(ability.NameKey)));
            }
        }

        // This check is evaluated again rather than reusing offlineLoadout. When it holds, a blank
        // line, the meditate term and the meditation description follow the ability list.
        if (UsesOfflineMeditationLoadout())
        {
            body.AppendLine();
            body.AppendLine(_localization.Resolve(BuiltInLocalizationKeys.ActionMeditate));
            body.AppendLine(_localization.Resolve(BuiltInLocalizationKeys.AbilityMeditationDescription));
        }

        return body.ToString();
    }

    /// <summary>
    /// Progress shows as 1/1 or 0/1 based on presence alone. Any positive count completes it, so
    /// holding 7 of the item still shows 1/1.
    /// </summary>
    private void AppendCommissionMaterialProgress(StringBuilder body, ContentKey itemName)
    {
        // Unlimited stacking: one full stack still completes the requirement.
        body.Append(_localization.Resolve(itemName)).Append(": ").Append(CountItem(itemName) > 0 ? 1 : 0).AppendLine("/1");
    }

    /// <summary>
    /// Adds up quantities across all non-empty snapshot entries with a matching name key, so an
    /// item split over several stacks is counted in full. Returns 0 when nothing matches.
    /// </summary>
    private int CountItem(ContentKey itemName)
    {
        int total = 0;
        for (int i = 0; i < _latestSnapshot.Items.Count; i++)
        {
            var item = _latestSnapshot.Items[i];
            if (!item.IsEmpty && item.NameKey == itemName) { total += item.Quantity; }
        }

        return total;
    }

    private int MissingCommissionMaterialCount()
    {
        // Only the first-commission gather step can have a material shortfall; for any other
        // objective step the answer is 0.
        if (_latestSnapshot.ObjectiveStepKey != BuiltInLocalizationKeys.GuildFirstCommissionGather) { return 0; }
        // Clamped at zero so that overshooting reports no shortfall: 5 gathered of 3 required
        // gives 0, not −2.
        return Math.Max(0, _latestSnapshot.ObjectiveRequired - _latestSnapshot.ObjectiveCurrent);
    }

    /// <summary>
    /// Lists controls as "label: key" lines read live from the binding profile, so a rebind changes
    /// this text. Quests appear when a guild quest exists. Guild craft, turn-in and bond appear
    /// only outside the shared world. Spell keys appear when that panel is supported, the status
    /// window appears with a character session, and map/market appears when a market key is valid
    /// or a regional map exists outside the shared world.
    /// </summary>
    private string BuildHelpBody()
    {
        var body = new StringBuilder();
        // The four movement keys share one line, in forward, left, backward, right order.
        body.Append(IsVietnameseHud ? "Di chuyển" : "Move")
            .Append(": ")
            .Append(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveForward))
            .Append(" / ")
            .Append(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveLeft))
            .Append(" / ")
            .Append(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveBackward))
            .Append(" / ")
            .AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveRight));
        body.Append(BindingActionLabel(IxdeZaGameplayInputAction.Jump)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Jump));
        body.Append(BindingActionLabel(IxdeZaGameplayInputAction.Sprint)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Sprint));
        body.Append(BindingActionLabel(IxdeZaGameplayInputAction.Crouch)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Crouch));
        body.AppendLine(_localization.Resolve(BuiltInLocalizationKeys.HelpLook));
        // Right mouse and Alt are written as fixed text and not read from the binding profile.
        body.AppendLine(IsVietnameseHud ? "Chuột phải: tương tác; Alt: con trỏ." : "RMB: interact; Alt: pointer.");
        body.Append(BindingActionLabel(IxdeZaGameplayInputAction.Inventory)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Inventory));
        if (_latestSnapshot.Mode == IxdeZaPlayerUiMode.Offline)
        {
            // Quick save is offered only offline.
            body.Append(BindingActionLabel(IxdeZaGameplayInputAction.QuickSave)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.QuickSave));
        }
        body.Append(BindingActionLabel(IxdeZaGameplayInputAction.ExitSession)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.ExitSession));
        if (HasGuildQuest)
        {
            body.Append(BindingActionLabel(IxdeZaGameplayInputAction.Quests)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Quests));
            if (!_sharedWorld)
            {
                body.Append(BindingActionLabel(IxdeZaGameplayInputAction.GuildCraft)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.GuildCraft));
                body.Append(BindingActionLabel(IxdeZaGameplayInputAction.GuildTurnIn)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.GuildTurnIn));
                body.Append(BindingActionLabel(IxdeZaGameplayInputAction.GuildBond)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.GuildBond));
            }
        }
        if (SupportsPanel(IxdeZaGameplayPanel.Spells))
        {
            body.Append(BindingActionLabel(IxdeZaGameplayInputAction.Spells)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Spells));
            // The three ability slots share one line: their labels joined by slashes, then their
            // keys in the same order.
            body.Append(BindingActionLabel(IxdeZaGameplayInputAction.AbilitySlot0)).Append("/").Append(BindingActionLabel(IxdeZaGameplayInputAction.AbilitySlot1)).Append("/").Append(BindingActionLabel(IxdeZaGameplayInputAction.AbilitySlot2)).Append(": ").Append(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.AbilitySlot0)).Append(" / ").Append(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.AbilitySlot1)).Append(" / ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.AbilitySlot2));
            body.Append(BindingActionLabel(IxdeZaGameplayInputAction.CycleAbilityPage)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.CycleAbilityPage));
        }
        if (_characterSession != null)
        {
            body.Append(BindingActionLabel(IxdeZaGameplayInputAction.Character)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Character));
        }
        if (_currentMarketKey.IsValid || (!_sharedWorld && _regionalMapSession != null))
        {
            body.Append(BindingActionLabel(IxdeZaGameplayInputAction.MapOrMarket)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.MapOrMarket));
        }
        body.Append(BindingActionLabel(IxdeZaGameplayInputAction.Help)).Append(": ").AppendLine(_inputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Help));
        body.AppendLine(_localization.Resolve(BuiltInLocalizationKeys.HelpPause));
        body.AppendLine(_localization.Resolve(BuiltInLocalizationKeys.HelpUiPointer));
        return body.ToString();
    }

    /// <summary>
    /// Sets only the title. The body controls come from BuildSettingsControls, and layout sizes the
    /// body from SettingsControlsHeight.
    /// </summary>
    private void BuildSettingsPanel()
    {
        _panelTitle.text = _localization.Resolve(BuiltInLocalizationKeys.SettingsTitle);
        BuildSettingsControls();
    }

    // Local-only input remapping; like language, scale, and audio, the chosen profile is a
    // per-device preference.
    private void BuildControlsPanel()
    {
        _panelTitle.text = IsVietnameseHud ? "Điều khiển" : "Controls";
        var body = new StringBuilder();
        // A pending-rebind or reset message replaces the instructions until it is cleared.
        if (!string.IsNullOrWhiteSpace(_rebindFeedback))
        {
            body.Append(_rebindFeedback);
        }
        else
        {
            body.Append(IsVietnameseHud
                ? "Bấm một hành động rồi nhấn phím mới. Esc hủy. Esc và Alt (con trỏ) được giữ cố định để luôn thoát được giao diện."
                : "Press an action, then a new key. Esc cancels. Esc and Alt (pointer) stay fixed so the UI can always be left.");
        }
        _panelBody.text = body.ToString();
        // The list is refreshed on every build so that it shows current bindings and the current
        // binding page.
        RefreshControlsList();
        // Both buttons are disabled while a key is being captured, so the profile can't be reset
        // or the panel left in the middle of a capture.
        SetButtonLiteral(0, IsVietnameseHud ? "Khôi phục phím mặc định" : "Reset default bindings", PanelCommand.ResetBindings, !_rebindCaptureActive);
        // Back closes outright when Controls was opened from the pause menu; otherwise it toggles
        // to Settings.
        SetButton(1, BuiltInLocalizationKeys.CommonBack, _controlsOpenedFromPause ? PanelCommand.Close : PanelCommand.Settings, !_rebindCaptureActive);
    }

    /// <summary>
    /// Looks up the command stored for the pressed button index and acts on it. Per-index data,
    /// such as recipe keys and binding actions, comes from the parallel arrays filled by the button
    /// helpers. Afterwards, any panel that is still open is refreshed so its labels and button
    /// states reflect the change.
    /// </summary>
    private void ExecutePanelCommand(int index)
    {
        switch (_panelCommands[index])
        {
            case PanelCommand.Close: ClosePanel(); break;
            case PanelCommand.Craft: SubmitPlayerAction(IxdeZaPlayerUiAction.CraftGuildWard()); break;
            case PanelCommand.CraftRecipe:
                // An invalid key means this slot holds no recipe. The recipe revision is sent
                // along with the recipe key.
                if (_panelRecipeKeys[index].IsValid) { SubmitPlayerAction(IxdeZaPlayerUiAction.CraftRecipe(_panelRecipeKeys[index], _recipeRevision)); }
                break;
            case PanelCommand.TurnIn: SubmitPlayerAction(IxdeZaPlayerUiAction.TurnInCommission()); break;
            case PanelCommand.Meditate:
                SubmitPlayerAction(IxdeZaPlayerUiAction.Meditate());
                break;
            case PanelCommand.EquipMeditationVisibleSlot0: EquipMeditationInVisibleSlot(0); break;
            case PanelCommand.EquipMeditationVisibleSlot1: EquipMeditationInVisibleSlot(1); break;
            case PanelCommand.EquipMeditationVisibleSlot2: EquipMeditationInVisibleSlot(2); break;
            case PanelCommand.CycleAbilityPage: CycleAbilityPage(); break;
            case PanelCommand.Save: SubmitPlayerAction(IxdeZaPlayerUiAction.Save()); break;
            // Returning to the menu only invokes the callback and submits no action here; a null
            // callback makes it a no-op.
            case PanelCommand.SaveAndReturnToMenu: _returnToMenu?.Invoke(); break;
            case PanelCommand.SaveAndQuit: SubmitPlayerAction(IxdeZaPlayerUiAction.SaveAndQuit()); break;
            case PanelCommand.ResetProfile:
                var resetStatus = SubmitPlayerAction(IxdeZaPlayerUiAction.ResetProfile());
                // The confirmation flag is set only when the submission status is Rejected and
                // cleared for any other status.
                _resetConfirmationArmed = resetStatus == IxdeZaPlayerUiSubmissionStatus.Rejected;
                break;
            case PanelCommand.Help: TogglePanel(IxdeZaGameplayPanel.Help); break;
            case PanelCommand.Settings: TogglePanel(IxdeZaGameplayPanel.Settings); break;
            case PanelCommand.Controls: TogglePanel(IxdeZaGameplayPanel.Controls); break;
            case PanelCommand.BeginRebind:
                // Only buttons set through SetBindingButton carry an action; a null entry is
                // ignored.
                if (_panelBindingActions[index].HasValue) { BeginRebind(_panelBindingActions[index]!.Value); }
                break;
            case PanelCommand.NextBindingPage:
                // Pages hold four actions. The page count is the ceiling of actions / 4, at least
                // 1, and the index wraps: 10 actions give (10 + 3) / 4 = 3 pages, so page 2
                // advances to 0. Stale feedback is cleared so the instructions show again.
                _bindingPage = (_bindingPage + 1) % Math.Max(1, (RebindableActions.Length + 4 - 1) / 4);
                _rebindFeedback = string.Empty;
                break;
            case PanelCommand.ResetBindings:
                _rebindFeedback = IsVietnameseHud ? "Đã khôi phục phím mặc định." : "Default bindings restored.";
                // The message is set before the new default profile is applied, so the refresh
                // that follows displays it.
                ApplyInputBindingProfile(IxdeZaGameplayInputBindingProfile.CreateDefault());
                break;
            case PanelCommand.ToggleLocale:
                // Toggles only between vi-VN and en-US; any other locale switches to vi-VN.
                ApplySettings(_playerUiSettings.Locale == LocaleId.Parse("vi-VN") ? LocaleId.Parse("en-US") : LocaleId.Parse("vi-VN"), _playerUiSettings.UiScale, _playerUiSettings.MasterVolume, _playerUiSettings.MouseSensitivity, _playerUiSettings.OnboardingEnabled);
                break;
            case PanelCommand.CycleScale:
                // Scale steps by 0.25 and wraps to 0.75 once it is at or above 1.5: 0.75 → 1.0 →
                // 1.25 → 1.5 → 0.75.
                ApplySettings(_playerUiSettings.Locale, _playerUiSettings.UiScale >= 1.5f ? 0.75f : _playerUiSettings.UiScale + 0.25f, _playerUiSettings.MasterVolume, _playerUiSettings.MouseSensitivity, _playerUiSettings.OnboardingEnabled);
                break;
            case PanelCommand.CycleVolume:
                // Volume steps through 0, 0.25, 0.5, 0.75 and 1, then wraps to 0.
                ApplySettings(_playerUiSettings.Locale, _playerUiSettings.UiScale, _playerUiSettings.MasterVolume >= 1f ? 0f : _playerUiSettings.MasterVolume + 0.25f, _playerUiSettings.MouseSensitivity, _playerUiSettings.OnboardingEnabled);
                break;
            case PanelCommand.CycleSensitivity:
                // Sensitivity steps by 0.2 from 0.25 and wraps to 0.25 once it reaches 5. For
                // example, about 4.85 steps to about 5.05, and the next press returns to 0.25.
                ApplySettings(_playerUiSettings.Locale, _playerUiSettings.UiScale, _playerUiSettings.MasterVolume, _playerUiSettings.MouseSensitivity >= 5f ? 0.25f : _playerUiSettings.MouseSensitivity + 0.2f, _playerUiSettings.OnboardingEnabled);
                break;
            case PanelCommand.ToggleOnboarding:
                ApplySettings(_playerUiSettings.Locale, _playerUiSettings.UiScale, _playerUiSettings.MasterVolume, _playerUiSettings.MouseSensitivity, !_playerUiSettings.OnboardingEnabled);
                break;
            case PanelCommand.PreviousRecipes:
                // Previous is clamped at page 0. Next below increments with no upper bound at this
                // point.
                _recipePage = Math.Max(0, _recipePage - 1);
                break;
            case PanelCommand.NextRecipes:
                _recipePage++;
                break;
            case PanelCommand.OpenFormulaEditor:
                OpenFormulaEditorModal();
                break;
        }

        // Commands that closed the panel leave _activePanel at None and skip the refresh.
        if (_activePanel != IxdeZaGameplayPanel.None) { RefreshPanel(); }
    }

    /// <summary>
    /// Creates a new settings record from the five given values and carries every other setting
    /// over from the current record. The binding profile is the explicit argument if given, else
    /// the current one, else the defaults. The record is then applied in this order: bindings,
    /// saving, localization, catalog language, UI scale, audio, the change event and a full render.
    /// </summary>
    private void ApplySettings(LocaleId locale, float scale, float volume, float sensitivity, bool onboarding, IxdeZaGameplayInputBindingProfile? inputBindings = null)
    {
        var effectiveInputBindings = inputBindings ?? _playerUiSettings?.InputBindings ?? IxdeZaGameplayInputBindingProfile.CreateDefault();
        _playerUiSettings = new IxdeZaClientSettings(locale, scale, volume, sensitivity, onboarding,
            _playerUiSettings.EffectsVolume, _playerUiSettings.EnvironmentVolume, _playerUiSettings.MusicVolume, _playerUiSettings.UiVolume,
            effectiveInputBindings, _playerUiSettings.ViewDistanceChunks,
            _playerUiSettings.Fullscreen, _playerUiSettings.VerticalSync, _playerUiSettings.FrameRateLimit, _playerUiSettings.ShadowQuality,
            _playerUiSettings.AntiAliasing, _playerUiSettings.SmoothLighting, _playerUiSettings.Bloom, _playerUiSettings.EffectsDetail,
            _playerUiSettings.DistantTerrain, _playerUiSettings.ShadowDistance, _playerUiSettings.ShaderDetail, _playerUiSettings.SimulationDistance,
            _playerUiSettings.DetailDistance, _playerUiSettings.CaveCulling);
        ConfigureInputBindings(effectiveInputBindings);
        _playerUiSettingsRepository?.Save(_playerUiSettings);
        // The localization service is built for a single locale, so it is replaced here. Every
        // later Resolve call, including the render below, uses the new locale.
        _localization = new LocalizationService(_playerUiActivePack, _playerUiSettings.Locale);
        // The catalog projection only tells Vietnamese apart from everything else; a null
        // projection stays null.
        _itemCatalogProjection = _itemCatalogProjection?.WithLanguage(locale == LocaleId.Parse("vi-VN"));
        UiRoot.SetUiScale(_playerUiSettings.UiScale);
        IxdeZaAudioChannel.Apply(_playerUiSettings);
        ClientSettingsChanged?.Invoke(_playerUiSettings);
        // The render comes last so that it sees the updated localization, scale and bindings.
        Render(_latestSnapshot);
    }

    private void SetButton(int index, ContentKey label, PanelCommand command, bool interactable = true)
    {
        // Resolves the label with the current localization. The requested interactable state is
        // applied on the next line, after SetButtonLiteral has set it to true.
        SetButtonLiteral(index, _localization.Resolve(label), command, true);
        _panelButtons[index].interactable = interactable;
    }

    /// <summary>
    /// Marks the slot visible and records its label and command. The button's GameObject is not
    /// activated until ApplyPanelButtonVisibility runs.
    /// </summary>
    private void SetButtonLiteral(int index, string label, PanelCommand command, bool interactable = true)
    {
        _panelButtonVisible[index] = true;
        _panelButtons[index].interactable = interactable;
        _panelButtonTexts[index].text = label;
        _panelCommands[index] = command;
    }

    private void SetCraftRecipeButton(int index, string label, ContentKey recipeKey, bool interactable)
    {
        SetButtonLiteral(index, label, PanelCommand.CraftRecipe, interactable);
        // The recipe key is stored against the same index so that ExecutePanelCommand can read it
        // when this button is pressed.
        _panelRecipeKeys[index] = recipeKey;
    }

    private void SetBindingButton(int index, string label, IxdeZaGameplayInputAction action, bool interactable)
    {
        SetButtonLiteral(index, label, PanelCommand.BeginRebind, interactable);
        // The action is stored against the same index, and BeginRebind receives it when this
        // button is pressed.
        _panelBindingActions[index] = action;
    }

    /// <summary>
    /// Resets every slot's visibility, command, recipe key and binding action, but leaves labels
    /// and interactable state untouched. Builders call this before setting buttons so that
    /// per-index data from the previous panel can't be executed.
    /// </summary>
    private void ClearPanelButtons()
    {
        for (int i = 0; i < _panelButtons.Length; i++)
        {
            _panelButtonVisible[i] = false;
            _panelCommands[i] = PanelCommand.None;
            _panelRecipeKeys[i] = default;
            _panelBindingActions[i] = null;
        }
    }

    private void ApplyPanelButtonVisibility()
    {
        for (int i = 0; i < _panelButtons.Length; i++)
        {
            // Only buttons whose active state differs from the flag are toggled, which avoids
            // redundant SetActive calls on every refresh.
            if (_panelButtons[i].gameObject.activeSelf != _panelButtonVisible[i])
            {
                _panelButtons[i].gameObject.SetActive(_panelButtonVisible[i]);
            }
        }
    }

    /// <summary>
    /// Returns a Vietnamese or English display name for each listed action; any unlisted action
    /// falls back to its enum member name.
    /// </summary>
    private string BindingActionLabel(IxdeZaGameplayInputAction action)
    {
        switch (action)
        {
            case IxdeZaGameplayInputAction.Inventory: return IsVietnameseHud ? "Túi đồ" : "Inventory";
            case IxdeZaGameplayInputAction.Quests: return IsVietnameseHud ? "Nhiệm vụ" : "Quests";
            case IxdeZaGameplayInputAction.Spells: return IsVietnameseHud ? "Phép / Kỹ năng" : "Spells / Skills";
            case IxdeZaGameplayInputAction.Help: return IsVietnameseHud ? "Trợ giúp" : "Help";
            case IxdeZaGameplayInputAction.Character: return IsVietnameseHud ? "Bảng trạng thái" : "Status window";
            case IxdeZaGameplayInputAction.MapOrMarket: return IsVietnameseHud ? "Bản đồ / Chợ" : "Map / Market";
            case IxdeZaGameplayInputAction.AbilitySlot0: return IsVietnameseHud ? "Kỹ năng 1" : "Ability 1";
            case IxdeZaGameplayInputAction.AbilitySlot1: return IsVietnameseHud ? "Kỹ năng 2" : "Ability 2";
            case IxdeZaGameplayInputAction.AbilitySlot2: return IsVietnameseHud ? "Kỹ năng 3" : "Ability 3";
            case IxdeZaGameplayInputAction.CycleAbilityPage: return IsVietnameseHud ? "Đổi trang kỹ năng" : "Cycle ability page";
            case IxdeZaGameplayInputAction.MoveForward: return IsVietnameseHud ? "Đi tới" : "Move forward";
            case IxdeZaGameplayInputAction.MoveBackward: return IsVietnameseHud ? "Đi lùi" : "Move backward";
            case IxdeZaGameplayInputAction.MoveLeft: return IsVietnameseHud ? "Đi trái" : "Move left";
            case IxdeZaGameplayInputAction.MoveRight: return IsVietnameseHud ? "Đi phải" : "Move right";
            case IxdeZaGameplayInputAction.Jump: return IsVietnameseHud ? "Nhảy" : "Jump";
            case IxdeZaGameplayInputAction.Sprint: return IsVietnameseHud ? "Chạy nhanh" : "Sprint";
            case IxdeZaGameplayInputAction.Crouch: return IsVietnameseHud ? "Cúi" : "Crouch";
            case IxdeZaGameplayInputAction.QuickSave: return IsVietnameseHud ? "Lưu nhanh" : "Quick save";
            case IxdeZaGameplayInputAction.ExitSession: return IsVietnameseHud ? "Thoát phiên" : "Exit session";
            case IxdeZaGameplayInputAction.GuildCraft: return IsVietnameseHud ? "Chế tác công hội" : "Guild craft";
            case IxdeZaGameplayInputAction.GuildTurnIn: return IsVietnameseHud ? "Báo cáo nhiệm vụ" : "Turn in commission";
            case IxdeZaGameplayInputAction.GuildBond: return IsVietnameseHud ? "Kết bạn mục tiêu" : "Bond with target";
            case IxdeZaGameplayInputAction.HotbarSlot1: return IsVietnameseHud ? "Ô nhanh 1" : "Hotbar 1";
            case IxdeZaGameplayInputAction.HotbarSlot2: return IsVietnameseHud ? "Ô nhanh 2" : "Hotbar 2";
            case IxdeZaGameplayInputAction.HotbarSlot3: return IsVietnameseHud ? "Ô nhanh 3" : "Hotbar 3";
            case IxdeZaGameplayInputAction.HotbarSlot4: return IsVietnameseHud ? "Ô nhanh 4" : "Hotbar 4";
            case IxdeZaGameplayInputAction.HotbarSlot5: return IsVietnameseHud ? "Ô nhanh 5" : "Hotbar 5";
            case IxdeZaGameplayInputAction.HotbarSlot6: return IsVietnameseHud ? "Ô nhanh 6" : "Hotbar 6";
            case IxdeZaGameplayInputAction.HotbarSlot7: return IsVietnameseHud ? "Ô nhanh 7" : "Hotbar 7";
            case IxdeZaGameplayInputAction.HotbarSlot8: return IsVietnameseHud ? "Ô nhanh 8" : "Hotbar 8";
            case IxdeZaGameplayInputAction.HotbarSlot9: return IsVietnameseHud ? "Ô nhanh 9" : "Hotbar 9";
            case IxdeZaGameplayInputAction.CreativeFlight: return IsVietnameseHud ? "Bay (sáng tạo)" : "Fly (creative)";
            case IxdeZaGameplayInputAction.MagicEye: return IsVietnameseHud ? "Ma nhãn" : "Magic eye";
            case IxdeZaGameplayInputAction.EarthRend: return IsVietnameseHud ? "Địa phá (phá khối)" : "Earth rend";
            default: return action.ToString();
        }
    }

    /// <summary>
    /// Records which action is waiting for a new key and turns on capture mode, which disables the
    /// Controls panel buttons. The waiting message is shown through BuildControlsPanel.
    /// </summary>
    private void BeginRebind(IxdeZaGameplayInputAction action)
    {
        _rebindAction = action;
        _rebindCaptureActive = true;
        _rebindFeedback = IsVietnameseHud
            ? "Đang chờ phím mới cho " + BindingActionLabel(action) + "…"
            : "Waiting for a new binding for " + BindingActionLabel(action) + "…";
    }

    /// <summary>
    /// Leaves capture mode. Callers pass false to keep the current feedback message on screen, or
    /// true to bring the instructions back.
    /// </summary>
    private void CancelRebindCapture(bool clearFeedback)
    {
        _rebindCaptureActive = false;
        if (clearFeedback) { _rebindFeedback = string.Empty; }
    }
}
