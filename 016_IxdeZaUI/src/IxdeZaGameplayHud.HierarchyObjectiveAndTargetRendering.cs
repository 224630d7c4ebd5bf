/*
 * Builds the gameplay HUD's widget tree and fills those widgets each frame from player, status and
 * target snapshots. BuildHierarchy creates the panels, texts, buttons and images and stores them
 * in fields of the partial class. The Render methods read those fields, and most of them do not
 * check for null, so the build has to run first. Several panels start inactive and are switched on
 * only when a render method finds something to show. Text goes through the shared localization
 * service, and argument dictionaries held in fields are reused across calls.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI;

public sealed partial class IxdeZaGameplayHud : MonoBehaviour
{
    /// <summary>
    /// When UiRoot.SafeArea is non-null, the whole build is handed to BuildConceptHierarchy and
    /// nothing below runs. The rest of this method is reached only when SafeArea is null, and it
    /// passes that same root value to Panel and AddText.
    /// </summary>
    private void BuildHierarchy()
    {
        var root = UiRoot.SafeArea;
        if (root != null) { BuildConceptHierarchy(root); return; }
        var vitals = Panel("Vitals", root, Vector2.zero, Vector2.zero, new Vector2(SkillBookHeadingHeight, 250), new Vector2(310, 116), Vector2.zero);
        // The vertical layout group stacks children in sibling order, so the order of the AddText
        // calls below sets the top-to-bottom order: health, mana, status, then needs.
        ConfigureVertical(vitals.gameObject.AddComponent<VerticalLayoutGroup>(), 10, 8, 2);
        _healthText = AddText(vitals, 18, FontStyle.Bold, NeedStripHeight);
        _manaText = AddText(vitals, 18, FontStyle.Bold, NeedStripHeight, new Color32(121, 218, 211, 255));
        _statusText = AddText(vitals, 14, FontStyle.Normal, 34, IxdeZaUiTheme.TextSecondary);
        _needsText = AddText(vitals, 13, FontStyle.Normal, 26, IxdeZaUiTheme.HudGold);

        var objective = Panel("Objective", root, Vector2.one, Vector2.one, new Vector2(-24, -24), new Vector2(320, 120), Vector2.one);
        ConfigureVertical(objective.gameObject.AddComponent<VerticalLayoutGroup>(), KeyHintFontSize, 10, 3);
        // The heading is resolved once here and not stored in a field, so nothing in this file
        // refreshes it later.
        AddText(objective, 13, FontStyle.Bold, 20, IxdeZaUiTheme.Primary).text = _localization.Resolve(IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.HudObjective);
        _objectiveTitleText = AddText(objective, 17, FontStyle.Bold, NeedStripHeight);
        _objectiveStepText = AddText(objective, 14, FontStyle.Normal, 44, IxdeZaUiTheme.TextSecondary);

        // Commission tracker (Story 3-1), positioned below the main objective
        // panel and hidden until a commission is in progress.
        var commissionRect = Panel("Commission Tracker", root, Vector2.one, Vector2.one, new Vector2(-24, -154), new Vector2(320, 112), Vector2.one);
        _commissionTrackerRect = commissionRect;
        _commissionTrackerPanel = commissionRect.gameObject;
        ConfigureVertical(_commissionTrackerPanel.AddComponent<VerticalLayoutGroup>(), 14, 14, 4);
        _commissionTrackerTitleText = AddText(commissionRect, 14, FontStyle.Bold, 28,
            IxdeZaUiTheme.Primary);
        // This English title is only a placeholder. RenderCommissionTracker sets the title for the
        // current locale before it shows the panel.
        _commissionTrackerTitleText.text = "ACTIVE COMMISSIONS";
        _commissionTrackerContentText = AddText(commissionRect, 14, FontStyle.Normal, 90,
            IxdeZaUiTheme.TextSecondary);
        // The panel stays hidden until RenderCommissionTracker finds at least one in-progress
        // slot.
        _commissionTrackerPanel.SetActive(false);

        var waypoint = Panel("Guild Waypoint", root, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(32f, -240f), new Vector2(470f, 54f), new Vector2(0f, 1f));
        // This relies on Panel having put an Image on the panel; GetComponent returns that Image
        // so its colour can be overridden.
        waypoint.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;
        _waypointRect = waypoint;
        _guildWaypointPanel = waypoint.gameObject;
        _guildWaypointText = AddText(waypoint, 14, FontStyle.Bold, 50,
            IxdeZaUiTheme.PrimaryHighlighted);
        // Anchor the child text directly to the panel so a usable rectangle
        // is present before the host assigns fresh screen bounds.
        var waypointRect = _guildWaypointText.rectTransform;
        waypointRect.anchorMin = Vector2.zero;
        waypointRect.anchorMax = Vector2.one;
        waypointRect.offsetMin = new Vector2(KeyHintChipGap, 0f);
        waypointRect.offsetMax = new Vector2(-12f, 0f);
        _guildWaypointText.alignment = TextAnchor.MiddleCenter;
        // The panel stays hidden until RenderGuildWaypoint sees one of the three guild
        // first-commission steps.
        _guildWaypointPanel.SetActive(false);

        // Story 3-2 dungeon HUD: a title, a countdown and a compass for the
        // expedition.  Top-centre so it never collides with the guild waypoint
        // (top-left) or the quest/commission trackers (top-right).
        var dungeon = Panel("Dungeon Expedition", root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -60f), new Vector2(620f, 96f), new Vector2(0.5f, 1f));
        _dungeonRect = dungeon;
        _dungeonPanel = dungeon.gameObject;
        ConfigureVertical(_dungeonPanel.AddComponent<VerticalLayoutGroup>(), KeyHintFontSize, 8, 3);
        _dungeonTitleText = AddText(dungeon, 18, FontStyle.Bold, 28, IxdeZaUiTheme.PrimaryHighlighted);
        _dungeonTitleText.alignment = TextAnchor.MiddleCenter;
        _dungeonCountdownText = AddText(dungeon, 14, FontStyle.Bold, SkillBookHeadingHeight, IxdeZaUiTheme.Warning);
        _dungeonCountdownText.alignment = TextAnchor.MiddleCenter;
        _dungeonCompassText = AddText(dungeon, 14, FontStyle.Normal, 22, IxdeZaUiTheme.TextSecondary);
        _dungeonCompassText.alignment = TextAnchor.MiddleCenter;
        // Nothing in this file turns the dungeon panel on, so it stays hidden until code elsewhere
        // activates it.
        _dungeonPanel.SetActive(false);

        var simulation = Panel("SimulationTier", root, Vector2.zero, Vector2.zero, new Vector2(SkillBookHeadingHeight, 150f), new Vector2(300f, SkillBookRowHeight), Vector2.zero);
        _simulationTierPanel = simulation.gameObject;
        _simulationTierText = AddText(simulation, 14, FontStyle.Normal, SkillBookRowHeight, IxdeZaUiTheme.TextSecondary);
        _simulationTierText.alignment = TextAnchor.MiddleLeft;
        // Like the dungeon panel, the simulation-tier panel is only hidden here and is activated
        // elsewhere.
        _simulationTierPanel.SetActive(false);

        var target = Panel("Target", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -42), new Vector2(650, 184), new Vector2(0.5f, 0.5f));
        _targetRect = target;
        _targetPanel = target.gameObject;
        ConfigureVertical(target.gameObject.AddComponent<VerticalLayoutGroup>(), 14, 14, 4);
        _targetText = AddText(target, 18, FontStyle.Bold, 42);
        _targetText.alignment = TextAnchor.MiddleCenter;
        _targetPromptText = AddText(target, 14, FontStyle.Normal, 38, IxdeZaUiTheme.PrimaryHighlighted);
        _targetPromptText.alignment = TextAnchor.MiddleCenter;
        // The context-action widgets are children of the target panel, so they are shown and
        // hidden with it. RenderTarget refreshes them on every call.
        BuildContextActions(target);

        var abilities = Panel("Abilities", root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 102), new Vector2(720, 110), new Vector2(0.5f, 0f));
        _abilityRect = abilities;
        _abilityPanel = abilities.gameObject;
        var abilityFrame = abilities.gameObject.AddComponent<Outline>(); abilityFrame.effectColor = new Color32(62, 143, 137, 180); abilityFrame.effectDistance = new Vector2(1f, 1f);
        _abilityPageText = AddAnchoredText(abilities, "Ability Set", 13, FontStyle.Bold, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(10f, -22f), new Vector2(-10f, -2f), TextAnchor.MiddleRight, IxdeZaUiTheme.PrimaryHighlighted);
        var abilityCards = CreateObject("Ability Cards", abilities, typeof(HorizontalLayoutGroup)); var abilityCardsRect = abilityCards.GetComponent<RectTransform>(); abilityCardsRect.anchorMin = Vector2.zero; abilityCardsRect.anchorMax = Vector2.one; abilityCardsRect.offsetMin = new Vector2(8, 7); abilityCardsRect.offsetMax = new Vector2(-8, -26);
        ConfigureHorizontal(abilityCards.GetComponent<HorizontalLayoutGroup>(), 0, 0, 7);
        // The loop length comes from _abilityTexts. _abilityButtons, _abilityImages,
        // _abilityKeyTexts and _abilityStateTexts use the same index, so each of them must be at
        // least that long.
        for (var slot = 0; slot < _abilityTexts.Length; slot++)
        {
            // A C# for-loop variable is shared by all iterations. Without this per-iteration copy,
            // every button's lambda would see slot's final value; with four slots, each button
            // would call InvokeVisibleAbility(4).
            var capturedSlot = slot;
            // Object names count from one, so slot 0 becomes "Ability 1".
            var ability = Slot("Ability " + (slot + 1), abilityCardsRect, 228, 77, () => InvokeVisibleAbility(capturedSlot));
            _abilityButtons[slot] = ability.GetComponent<Button>(); _abilityImages[slot] = ability.GetComponent<Image>();
            var abilityOutline = ability.gameObject.AddComponent<Outline>(); abilityOutline.effectColor = new Color32((byte)KeyHintFontSize, 18, 22, 230); abilityOutline.effectDistance = new Vector2(1f, -1f);
            var badge = AddBadge(ability, "Key Badge", new Vector2(7f, 45f), new Vector2(35, PauseKeysRight));
            _abilityKeyTexts[slot] = AddAnchoredText(badge, "Key", 16, FontStyle.Bold, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter, new Color32(246, 232, 196, 255));
            _abilityTexts[slot] = AddAnchoredText(ability, "Name", 16, FontStyle.Bold, Vector2.zero, new Vector2(1f, 0f), new Vector2(41f, SkillBookRowHeight), new Vector2(-7f, 74f), TextAnchor.MiddleLeft, IxdeZaUiTheme.TextPrimary);
            // Rich text is turned off so an ability name that contains angle brackets is drawn
            // literally and not read as markup.
            _abilityTexts[slot].supportRichText = false;
            _abilityStateTexts[slot] = AddAnchoredText(ability, "State", KeyHintFontSize, FontStyle.Normal, Vector2.zero, new Vector2(1f, 0f), new Vector2(7f, 7f), new Vector2(-7f, 34f), TextAnchor.MiddleLeft, IxdeZaUiTheme.TextSecondary);
        }

        var items = Panel("Items", root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 14), new Vector2(720, 84), new Vector2(0.5f, 0f));
        ConfigureHorizontal(items.gameObject.AddComponent<HorizontalLayoutGroup>(), 7, 7, 4);
        // The item loop uses the same rule: _itemImages, _itemOutlines, _itemKeyTexts and
        // _itemCountTexts are indexed by the slot bounded by _itemTexts.Length.
        for (var slot = 0; slot < _itemTexts.Length; slot++)
        {
            // This copy exists for the same reason as in the ability loop: each hotbar lambda
            // needs its own slot value.
            var capturedSlot = slot;
            var rect = Slot("Item " + (slot + 1), items, 74, 70, () => InvokeHotbar(capturedSlot));
            _itemImages[slot] = rect.GetComponent<Image>();
            AddHotbarIcon(rect, slot);
            // The outline is kept in _itemOutlines. Only its distance is set here, and its colour
            // stays at the component default.
            _itemOutlines[slot] = rect.gameObject.AddComponent<Outline>(); _itemOutlines[slot].effectDistance = new Vector2(1f, -1f);
            var badge = AddBadge(rect, "Key Badge", new Vector2(4f, PauseEntryHeight), new Vector2(SkillBookHeadingHeight, 68));
            _itemKeyTexts[slot] = AddAnchoredText(badge, "Key", KeyHintFontSize, FontStyle.Bold, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter, new Color32(246, 232, 196, 255));
            _itemTexts[slot] = AddAnchoredText(rect, "Name", 10, FontStyle.Normal, Vector2.zero, new Vector2(1f, 0f), new Vector2(5f, 19f), new Vector2(-5f, ControlsHintHeight), TextAnchor.MiddleCenter, IxdeZaUiTheme.TextPrimary);
            _itemCountTexts[slot] = AddAnchoredText(rect, "Count", KeyHintCapFontSize, FontStyle.Bold, Vector2.zero, new Vector2(1f, 0f), new Vector2(VitalRowHeight, 1f), new Vector2(-4f, 20f), TextAnchor.MiddleRight, IxdeZaUiTheme.TextSecondary);
        }

        // The notification is a bare text on the root, not inside a panel. Its anchors pin its
        // centre at 72% of the root's height, centred horizontally, with a fixed 760-wide box.
        _notificationText = AddText(root, 14, FontStyle.Bold, TargetPromptHeight, IxdeZaUiTheme.TextPrimary);
        var notificationRect = _notificationText.rectTransform; notificationRect.anchorMin = new Vector2(0.5f, 0.72f); notificationRect.anchorMax = new Vector2(0.5f, 0.72f); notificationRect.pivot = new Vector2(0.5f, 0.5f); notificationRect.sizeDelta = new Vector2(760, TargetPromptHeight); _notificationText.alignment = TextAnchor.MiddleCenter;
        // The hint line is anchored and pivoted at the top-left corner, so its anchored position
        // is measured from that corner.
        var hints = AddText(root, KeyHintFontSize, FontStyle.Normal, SkillBookHeadingHeight, IxdeZaUiTheme.TextSecondary); var hintsRect = hints.rectTransform; hintsRect.anchorMin = new Vector2(0f, 1f); hintsRect.anchorMax = new Vector2(0f, 1f); hintsRect.pivot = new Vector2(0f, 1f); hintsRect.anchoredPosition = new Vector2(SkillBookHeadingHeight, -24f); hintsRect.sizeDelta = new Vector2(300f, SkillBookHeadingHeight); hints.alignment = TextAnchor.MiddleLeft;
        // The hint joins the localized pointer help, a literal F1 label and the localized
        // menu-help text into one line.
        hints.text = _localization.Resolve(IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.HelpUiPointer) + "     F1  •  " + _localization.Resolve(IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.MenuHelp);

        // These are built last and become later siblings under the root. Unity UI draws later
        // siblings on top, so these widgets render over the panels created above.
        BuildPlacementHint(root);
        BuildPlayerSurfaceHierarchy(root);
    }

    private void BuildPlacementHint(RectTransform root)
    {
        // Prompt below the crosshair for placing blocks. Centered horizontally,
        // pivot at top.
        var panel = Panel("Placement Hint", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0f, -22f), new Vector2(480f, 42f), new Vector2(0.5f, 1f));
        _placementHintRect = panel;
        _placementHintPanel = panel.gameObject;
        _placementHintBackground = panel.GetComponent<Image>();
        _placementHintBackground.color = PlacementHintBackgroundColor;
        // Turning off raycasts on the background means the hint never catches pointer clicks meant
        // for what lies under it.
        _placementHintBackground.raycastTarget = false;

        _placementHintOutline = panel.gameObject.AddComponent<Outline>();
        _placementHintOutline.effectColor = PlacementHintValidBorderColor;
        _placementHintOutline.effectDistance = new Vector2(1f, -1f);
        // With useGraphicAlpha on, the outline's alpha is multiplied by the background's alpha, so
        // fading the panel fades its border too.
        _placementHintOutline.useGraphicAlpha = true;

        AddShadow(panel.gameObject, new Color32(0, 0, 0, 170), new Vector2(3f, -3f));

        _placementHintText = AddAnchoredText(panel, "Placement Hint Text", 13, FontStyle.Bold,
            Vector2.zero, Vector2.one, new Vector2(KeyHintChipGap, 2f), new Vector2(-12f, -2f),
            TextAnchor.MiddleCenter, IxdeZaUiTheme.HudText, VerticalWrapMode.Overflow);
        // The label also ignores raycasts, so neither part of the hint can block input.
        _placementHintText.raycastTarget = false;
        // The hint starts hidden; nothing in this file shows it.
        _placementHintPanel.SetActive(false);
    }

    private void RenderStatuses(IReadOnlyList<IxdeZaStatusUiSnapshot> statuses)
    {
        // An empty list clears and hides the status line, so the vertical layout does not keep a
        // blank row.
        if (statuses.Count == 0) {
            _statusText.text = string.Empty; _statusText.gameObject.SetActive(false); return;
        }

        _statusText.gameObject.SetActive(true); var text = new System.Text.StringBuilder();
        for (var index = 0; index < statuses.Count; index++)
        {
            // Entries are joined with a bullet separator. For example, Burn at 3 and Slow at 5
            // with 2 stacks gives "Burn 3s  •  Slow 5s ×2".
            if (index > 0) text.Append("  •  ");
            // The time is formatted with the invariant culture, so a decimal separator does not
            // change with the machine's locale.
            var status = statuses[index]; text.Append(_localization.Resolve(status.NameKey)); text.Append(' '); text.Append(status.RemainingSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)); text.Append('s');
            // A stack count is appended only when it is above one; a single stack shows no
            // multiplier.
            if (status.Stacks > 1) text.Append(" ×").Append(status.Stacks);
        }
        _statusText.text = text.ToString();
    }

    private void RenderObjective(IxdeZaPlayerUiSnapshot snapshot)
    {
        // Without a valid title key, all objective texts are cleared. _objectiveProgressText is
        // optional and is only written when it exists.
        if (!snapshot.ObjectiveTitleKey.IsValid)
        {
            _objectiveTitleText.text = string.Empty; _objectiveStepText.text = string.Empty;
            if (_objectiveProgressText != null) _objectiveProgressText.text = string.Empty;
            return;
        }
        // The title is a fixed phrase picked by IsVietnameseHud. The snapshot's title key is used
        // only to decide whether an objective exists at all.
        _objectiveTitleText.text = IsVietnameseHud ? "Ủy thác hiện tại" : "Current commission";
        // When a requirement is set, the localized step receives current and required values
        // through the reused _objectiveArguments dictionary. The counter is then stripped from the
        // step text and shown separately, for example "2/5".
        if (snapshot.ObjectiveRequired > 0)
        {
            _objectiveArguments["current"] = snapshot.ObjectiveCurrent; _objectiveArguments["required"] = snapshot.ObjectiveRequired;
            var formatted = _localization.Format(snapshot.ObjectiveStepKey, _objectiveArguments);
            _objectiveStepText.text = CompactObjectiveStep(formatted, snapshot.ObjectiveCurrent, snapshot.ObjectiveRequired);
            if (_objectiveProgressText != null) _objectiveProgressText.text = snapshot.ObjectiveCurrent + "/" + snapshot.ObjectiveRequired;
        }
        else
        {
            // When the required count is zero or less, the step key is resolved plainly with no
            // counter arguments.
            _objectiveStepText.text = _localization.Resolve(snapshot.ObjectiveStepKey);
            if (_objectiveProgressText != null) _objectiveProgressText.text = string.Empty;
        }
    }

    /// <summary>Strips the "current/required" counter (and any separator or
    /// opening parenthesis in front of it) from a formatted objective step.</summary>
    private static string CompactObjectiveStep(string formatted, int current, int required)
    {
        // Blank or whitespace-only input gives an empty string.
        if (string.IsNullOrWhiteSpace(formatted)) return string.Empty;
        // The counter text is rebuilt from the same two integers, and IndexOf finds its first
        // occurrence. If there is no match, the trimmed step is returned as it is.
        var counterStart = formatted.IndexOf(current + "/" + required, System.StringComparison.Ordinal);
        if (counterStart < 0) return formatted.Trim();
        var end = counterStart;
        while (end > 0 && (char.IsWhiteSpace(formatted[end - 1]) || formatted[end - 1] == '(')) end--;
        // Trailing separators are trimmed, so "Ore: 2/5" becomes "Ore:" and then "Ore".
        var head = formatted.Substring(0, end).TrimEnd(' ', '.', ':', '-', '•');
        // If the counter begins the text, nothing is left in front of it, so the whole trimmed
        // text is returned.
        return string.IsNullOrEmpty(head) ? formatted.Trim() : head;
    }

    private void RenderGuildWaypoint(IxdeZaPlayerUiSnapshot snapshot)
    {
        // The waypoint shows only for the three guild first-commission steps, and only when both
        // the player and view transforms are set.
        var visible = (snapshot.ObjectiveStepKey == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.GuildFirstCommissionGather
            || snapshot.ObjectiveStepKey == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.GuildFirstCommissionCraft
            || snapshot.ObjectiveStepKey == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.GuildFirstCommissionTurnIn)
            && _guildWaypointPlayer != null && _guildWaypointView != null;
        _guildWaypointPanel.SetActive(visible);
        // Layout is recomputed right after the visibility change, on every call, whether or not
        // the panel is visible.
        UpdateResponsiveLayout();
        if (!visible) { _guildWaypointText.text = string.Empty; return; }
        var turningIn = snapshot.ObjectiveStepKey == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.GuildFirstCommissionTurnIn;
        var source = turningIn ? _guildTurnInTarget : _guildWaypointTarget;
        // The height difference is dropped, so both the arrow and the distance are measured on the
        // horizontal plane.
        var direction = source - _guildWaypointPlayer.position; direction.y = 0f;
        var forward = _guildWaypointView.forward; forward.y = 0f;
        // A view looking almost straight up or down flattens to nearly zero length (under 0.01).
        // In that case the player's forward is used instead.
        if (forward.sqrMagnitude < .0001f) forward = _guildWaypointPlayer.forward;
        // With Vector3.up as the axis, a positive angle means the target lies to the right. A
        // target standing at the player's own spot counts as straight ahead.
        var angle = direction.sqrMagnitude < .0001f ? 0f : Vector3.SignedAngle(forward.normalized, direction.normalized, Vector3.up);
        _guildWaypointArguments["arrow"] = GuildDirectionArrow(angle);
        // The distance is rounded up, so 3.2 units displays as 4.
        _guildWaypointArguments["distance"] = Mathf.CeilToInt(direction.magnitude);
        if (!turningIn) { _guildWaypointText.text = _localization.Format(IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.HudGuildWaypoint, _guildWaypointArguments); return; }
        // During turn-in, being inside the interaction radius swaps the arrow and distance for a
        // plain prompt.
        _guildWaypointText.text = direction.magnitude <= GuildTurnInInteractionRadius
            ? _localization.Resolve(IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.HudGuildTurnInPrompt)
            : _localization.Format(IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.HudGuildTurnInWaypoint, _guildWaypointArguments);
    }

    /// <summary>Maps a signed view-relative angle to one of eight arrows.</summary>
    private static string GuildDirectionArrow(float angle)
    {
        // Each arrow covers a 45° band centred on its direction, and a value on a boundary goes to
        // the band above it. For example, 30 gives "↗", -100 gives "←", and exactly 157.5 gives
        // "↓".
        if (angle < -157.5f || angle >= 157.5f) return "↓";
        return angle < -112.5f ? "↙"
            : angle < -67.5f ? "←"
            : angle < -22.5f ? "↖"
            : angle < 22.5f ? "↑"
            : angle < 67.5f ? "↗"
            : angle < 112.5f ? "→"
            : "↘";
    }

    /// <summary>Render the commission tracker under the main objective panel.
    /// Hides when no commission slot is in progress.</summary>
    private void RenderCommissionTracker(IxdeZaPlayerUiSnapshot snapshot)
    {
        // The method does nothing if the tracker panel was never built.
        if (_commissionTrackerPanel == null) { return; }
        if (snapshot.ActiveCommissions == null || snapshot.ActiveCommissions.Count == 0)
        {
            _commissionTrackerPanel.SetActive(false);
            return;
        }

        // Filter to InProgress slots only.
        var inProgressCount = 0;
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < snapshot.ActiveCommissions.Count; i++)
        {
            var slot = snapshot.ActiveCommissions[i];
            // Slots that are not in progress are skipped, and a newline goes only between entries
            // that are written.
            if (slot.Status != IxdeZa.Core.Entities.CommissionSlotStatus.InProgress) { continue; }
            if (inProgressCount > 0) { sb.Append('\n'); }
            // Boss-slaying commissions get a sword symbol, and every other category gets a package
            // symbol.
            var symbol = slot.Category == IxdeZa.Core.Entities.CommissionCategory.BossSlaying ? "⚔" : "📦";
            var name = _localization.Resolve(slot.CommissionKey);
            sb.Append(symbol).Append(' ').Append(name);
            // Objective counters follow in parentheses. For example, two objectives at 1 of 3 and
            // 0 of 2 give "⚔ Name (1/3, 0/2)".
            if (slot.Objectives != null && slot.Objectives.Count > 0)
            {
                sb.Append(" (");
                for (var o = 0; o < slot.Objectives.Count; o++)
                {
                    if (o > 0) { sb.Append(", "); }
                    sb.Append(slot.Objectives[o].CurrentProgress)
                      .Append('/').Append(slot.Objectives[o].TargetProgress);
                }
                sb.Append(')');
            }
            inProgressCount++;
        }

        // If every slot was skipped, the panel is hidden and the previous content text is left in
        // place.
        if (inProgressCount == 0)
        {
            _commissionTrackerPanel.SetActive(false);
            return;
        }

        // The title is chosen by comparing the player's locale with a freshly parsed "vi-VN" on
        // each call. With no settings object, the English title is used.
        _commissionTrackerTitleText.text = _playerUiSettings != null
            && _playerUiSettings.Locale == IxdeZa.Core.Content.LocaleId.Parse("vi-VN")
            ? "ỦY THÁC HOẠT ĐỘNG" : "ACTIVE COMMISSIONS";
        _commissionTrackerContentText.text = sb.ToString();
        _commissionTrackerPanel.SetActive(true);
    }


    private void RenderTarget(IxdeZaTargetUiSnapshot target)
    {
        // The panel shows only with a target present and no station view, pause overlay or story
        // input capture active.
        _targetPanel.SetActive(target.HasTarget && !IsStationInView && !PauseCoversPlay && !_storyInputCaptured);
        // When the target is lost, both texts are cleared, but context actions are still rendered
        // so they can clear as well.
        if (!target.HasTarget) { _targetText.text = string.Empty; _targetPromptText.text = string.Empty; RenderContextActions(target); return; }
        // The ?? operator binds more loosely than +, so a non-null DisplayName is used alone.
        // Otherwise the result is the localized "Target" label, a bullet and the localized name.
        _targetText.text = target.DisplayName ?? _localization.Resolve(IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.HudTarget) + "  •  " + _localization.Resolve(target.NameKey);
        // The prompt appears only for an actionable target with a primary action and no display
        // name.
        _targetPromptText.text = target.Actionable && target.PrimaryAction != IxdeZaTargetPrimaryActionKind.None && target.DisplayName == null ? _localization.Resolve(target.PromptKey) : string.Empty;
        // An actionable non-creature target without a display name hides the title, leaving only
        // the prompt.
        var showTitle = target.DisplayName != null || !target.Actionable
            || target.PrimaryAction == IxdeZaTargetPrimaryActionKind.Creature;
        // The active state is compared first, so SetActive is called only when visibility actually
        // changes.
        if (_targetText.gameObject.activeSelf != showTitle) _targetText.gameObject.SetActive(showTitle);
        RenderContextActions(target);
    }
}
