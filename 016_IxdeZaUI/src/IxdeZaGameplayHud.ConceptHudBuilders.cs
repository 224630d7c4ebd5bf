/*
 * Builds the concept-styled gameplay HUD under a given root: vitals bars, objective card,
 * secondary trackers, target prompt, ability cards, item hotbar, crosshair and notification line.
 * Each builder keeps the objects it creates in fields of this partial class so that refresh code
 * can update them later. Many optional pieces start inactive, including the status and needs
 * texts, the hunger and thirst bars, the stations plate and the trackers. LayoutVitals must run
 * after BuildConceptVitals; it sizes the vitals panel to the number of active bar rows and stacks
 * those rows. SetKeyHint normalizes the hint before refreshing the hint display.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxdeZa.UI
{
  public sealed partial class IxdeZaGameplayHud : MonoBehaviour {
      /// <summary>
      /// Anchors the vitals panel to the root's bottom-left corner at (22, 101), with width 356 and
      /// height VitalMinimumHeight. The emblem fills the left column. The bars share the column
      /// from x 91 to 342, and LayoutVitals rewrites their vertical offsets afterwards.
      /// </summary>
      private void BuildConceptVitals(RectTransform root) {
        RectTransform panel = Panel("Vitals", root, Vector2.zero, Vector2.zero, new Vector2(22f, 101f), new Vector2(356f, VitalMinimumHeight), Vector2.zero);
        _vitalsPanel = panel.gameObject;
        StyleConceptPanel(panel, IxdeZaUiTheme.HudSurface, IxdeZaUiTheme.HudBorder);
        // The emblem keeps a 9-unit bottom margin here, and LayoutVitals sets its top to panel
        // height minus 9.
        RectTransform emblem = AddAnchoredImage(panel, "Vitals Emblem Panel", IxdeZaUiTheme.HudSurfaceRaised, Vector2.zero, Vector2.zero, new Vector2(8f, 9f), new Vector2(AbilitySlotWidth, 85f));
        _vitalsEmblemRect = emblem;
        AddOutline(emblem.gameObject, IxdeZaUiTheme.HudGoldMuted, new Vector2(1f, -1f));
        Text cross = AddAnchoredText(emblem, "Vitals Emblem", 38, FontStyle.Normal, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter, IxdeZaUiTheme.HudGold, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
        cross.text = "◇"; _vitalsEmblemText = cross;
        _healthTrack = AddBar(panel, "Health Track", new Vector2(91f, 49f), new Vector2(342f, 74f), IxdeZaUiTheme.HudHealth, out _healthFill, out _healthText);
        _manaTrack = AddBar(panel, "Mana Track", new Vector2(91f, 20f), new Vector2(342f, 45f), IxdeZaUiTheme.HudMana, out _manaFill, out _manaText);
        // The status line starts at y 74 and ends at VitalMinimumHeight, and it stays hidden until
        // enabled elsewhere. LayoutVitals later moves it to a 20-unit strip just above the panel.
        _statusText = AddAnchoredText(panel, "Statuses", KeyHintCapFontSize, FontStyle.Normal, Vector2.zero, Vector2.zero, new Vector2(92f, 74f), new Vector2(342f, VitalMinimumHeight), TextAnchor.MiddleLeft, IxdeZaUiTheme.HudGoldMuted, VerticalWrapMode.Overflow, HorizontalWrapMode.Wrap);
        _statusText.gameObject.SetActive(false);
        // The plate uses the panel's bottom-left anchors but has offsets above 120, so it sits
        // outside the panel's top edge; LayoutVitals repositions it as the panel height changes.
        RectTransform stationsPlate = AddAnchoredImage(panel, "Stations At Work Plate", IxdeZaUiTheme.HudSurface, Vector2.zero, Vector2.zero, new Vector2(0f, 120f), new Vector2(390f, 154f));
        AddOutline(stationsPlate.gameObject, IxdeZaUiTheme.HudGoldMuted, new Vector2(1f, -1f));
        // Horizontal overflow is forced after creation, replacing the Wrap passed in, so the
        // stations line stays on a single line even if it runs past the plate.
        _stationsLine = AddAnchoredText(stationsPlate, "Stations At Work", 18, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(KeyHintChipGap, 0f), new Vector2(-8f, 0f), TextAnchor.MiddleLeft, IxdeZaUiTheme.HudGold, VerticalWrapMode.Overflow, HorizontalWrapMode.Wrap); _stationsLine.horizontalOverflow = HorizontalWrapMode.Overflow;
        _stationsPlateRect = stationsPlate; _stationsPlate = stationsPlate.gameObject; _stationsPlate.SetActive(false);
        // Hunger and thirst use the same rectangle as the mana bar, so they would overlap it until
        // LayoutVitals stacks every active row.
        _hungerTrack = AddBar(panel, "Hunger Track", new Vector2(91f, 20f), new Vector2(342f, 45f), IxdeZaUiTheme.StatHunger, out _hungerFill, out _hungerText);
        _thirstTrack = AddBar(panel, "Thirst Track", new Vector2(91f, 20f), new Vector2(342f, 45f), IxdeZaUiTheme.StatThirst, out _thirstFill, out _thirstText);
        _hungerTrack.SetActive(false); _thirstTrack.SetActive(false);
        _needsText = AddAnchoredText(panel, "Survival Needs", KeyHintCapFontSize, FontStyle.Normal, Vector2.zero, Vector2.zero, new Vector2(92f, 0f), new Vector2(342f, 20f), TextAnchor.MiddleLeft, IxdeZaUiTheme.HudGold, VerticalWrapMode.Overflow, HorizontalWrapMode.Wrap);
        _needsText.gameObject.SetActive(false);
      }

      /// <summary>
      /// The panel height is 50 when at most one row is active and VitalMinimumHeight otherwise.
      /// Rows share the height left after 8 units of padding top and bottom and 2-unit gaps, and no
      /// row is taller than VitalRowHeight. The stack is centred vertically. Example with one
      /// active row and VitalRowHeight of at least 34: rowHeight = min(VitalRowHeight, (50 - 16) /
      /// 1) = 34, and top = 50 - 8 - max(0, (34 - 34) * 0.5) = 42, so the row spans y 8 to 42.
      /// </summary>
      private void LayoutVitals() {
        // The method returns early until BuildConceptVitals has created the panel and the hunger
        // track. Every other field is null-checked on its own below.
        if (_vitalsPanel == null || _hungerTrack == null) return;
        GameObject[] rows = { _healthTrack, _manaTrack, _hungerTrack, _thirstTrack };
        int activeRows = 0;
        // activeSelf reads only each row's own flag, so a row counts even while the vitals panel
        // itself is hidden.
        for (int i = 0; i < rows.Length; i++) if (rows[i] != null && rows[i].activeSelf) activeRows++;

        float panelHeight = activeRows <= 1 ? 50f : VitalMinimumHeight;
        RectTransform panelRect = (RectTransform)_vitalsPanel.transform;
        // The height is written only when it differs, so repeated layout passes leave an unchanged
        // panel alone.
        if (!Mathf.Approximately(panelRect.sizeDelta.y, panelHeight)) panelRect.sizeDelta = new Vector2(panelRect.sizeDelta.x, panelHeight);
        if (_vitalsEmblemRect != null) _vitalsEmblemRect.offsetMax = new Vector2(_vitalsEmblemRect.offsetMax.x, panelHeight - 9f);
        // The short one-row panel gets a 24-point glyph so it fits the reduced emblem height.
        if (_vitalsEmblemText != null) _vitalsEmblemText.fontSize = panelHeight < VitalMinimumHeight ? 24 : 38;
        // The stations plate follows the panel top: its bottom is 26 units above the panel and its
        // top is NeedCellWidth units above it.
        if (_stationsPlateRect != null) { _stationsPlateRect.offsetMin = new Vector2(_stationsPlateRect.offsetMin.x, panelHeight + 26f); _stationsPlateRect.offsetMax = new Vector2(_stationsPlateRect.offsetMax.x, panelHeight + NeedCellWidth); }
        // With zero active rows the division is skipped, avoiding a divide by zero. The loop below
        // then positions nothing.
        float rowHeight = activeRows == 0 ? VitalRowHeight : Mathf.Min(VitalRowHeight, (panelHeight - 16f - (activeRows - 1) * 2f) / activeRows);
        // Mathf.Max(0, activeRows - 1) keeps the gap count from going negative when no row is
        // active. The outer Max stops the centring offset from pushing rows upward when they
        // overfill the space.
        float top = panelHeight - 8f - Mathf.Max(0f, (panelHeight - 16f - activeRows * rowHeight - Mathf.Max(0, activeRows - 1) * 2f) * 0.5f);
        // Rows are stacked top-down in the fixed order health, mana, hunger, thirst, with a 2-unit
        // gap between them. Only vertical offsets change, so each bar keeps its horizontal extent
        // from the build.
        for (int i = 0; i < rows.Length; i++) if (rows[i] != null && rows[i].activeSelf) { RectTransform rect = (RectTransform)rows[i].transform; rect.offsetMax = new Vector2(rect.offsetMax.x, top); rect.offsetMin = new Vector2(rect.offsetMin.x, top - rowHeight); top -= rowHeight + 2f; }
        Text[] rowTexts = { _healthText, _manaText, _hungerText, _thirstText };
        // Vertical overflow lets the bar labels draw beyond their rows, so text is not clipped
        // when rows shrink below VitalRowHeight.
        foreach (Text text in rowTexts) if (text != null) text.verticalOverflow = VerticalWrapMode.Overflow;
        if (_statusText != null) { RectTransform statusRect = _statusText.rectTransform; statusRect.offsetMin = new Vector2(statusRect.offsetMin.x, panelHeight); statusRect.offsetMax = new Vector2(statusRect.offsetMax.x, panelHeight + 20f); }
      }

      /// <summary>
      /// Pins the objective card to the top-right corner, 24 units in and 22 down, at 370 by 112. A
      /// header row with an icon sits above a divider, with the step text and a right-aligned
      /// progress value below. Stretched anchors with negative right offsets act as insets. For
      /// example, the icon runs from x 15 to 370 - 319 = 51, so it is 36 wide.
      /// </summary>
      private void BuildConceptObjective(RectTransform root) {
        RectTransform panel = Panel("Objective", root, Vector2.one, Vector2.one, new Vector2(-24f, -22f), new Vector2(370f, 112f), Vector2.one);
        _objectivePanel = panel.gameObject; StyleConceptPanel(panel, IxdeZaUiTheme.HudSurface, IxdeZaUiTheme.HudBorder);
        Text marker = AddAnchoredText(panel, "Objective Icon", 22, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(15f, 78f), new Vector2(-319f, -8f), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudGold, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap); marker.text = "▣";
        _objectiveTitleText = AddAnchoredText(panel, "Objective Header", 18, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(55f, 78f), new Vector2(-18f, -8f), TextAnchor.MiddleLeft, IxdeZaUiTheme.HudGold, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
        AddAnchoredImage(panel, "Objective Divider", IxdeZaUiTheme.HudBorder, Vector2.zero, Vector2.one, new Vector2(18f, 75f), new Vector2(-18f, -35f));
        Text marker2 = AddAnchoredText(panel, "Objective Marker", NeedLowThreshold, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(17f, 6f), new Vector2(-319f, -36f), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudGold, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap); marker2.text = "◇";
        _objectiveStepText = AddAnchoredText(panel, "Objective Step", 16, FontStyle.Normal, Vector2.zero, Vector2.one, new Vector2(55f, 6f), new Vector2(-72f, -36f), TextAnchor.MiddleLeft, IxdeZaUiTheme.HudText, VerticalWrapMode.Overflow, HorizontalWrapMode.Wrap);
        // The progress value spans x 290 to 352, in the lower band that runs from y 6 up to 112 -
        // 36 = 76.
        _objectiveProgressText = AddAnchoredText(panel, "Objective Progress", 18, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(290f, 6f), new Vector2(-18f, -36f), TextAnchor.MiddleRight, IxdeZaUiTheme.HudGold, VerticalWrapMode.Overflow, HorizontalWrapMode.Wrap);
      }

      /// <summary>
      /// Builds four hidden trackers. The commission panel is top-right at y -146, 12 units below
      /// the objective card, which ends at -134. The guild waypoint and the dungeon panel are
      /// centred at the top. The simulation tier strip sits bottom-left at y 205.
      /// </summary>
      private void BuildConceptSecondaryTrackers(RectTransform root) {
        RectTransform commission = Panel("Commission Tracker", root, Vector2.one, Vector2.one, new Vector2(-24f, -146f), new Vector2(370f, 92f), Vector2.one); _commissionTrackerRect = commission; _commissionTrackerPanel = commission.gameObject; StyleConceptPanel(commission, IxdeZaUiTheme.HudSurface, IxdeZaUiTheme.HudBorder);
        // The vertical layout group stacks children in the order they are added, so the title
        // appears above the content text.
        ConfigureVertical(_commissionTrackerPanel.AddComponent<VerticalLayoutGroup>(), 14, 10, 2f);
        _commissionTrackerTitleText = AddText(commission, KeyHintFontSize, FontStyle.Bold, 20f, IxdeZaUiTheme.HudGold, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
        _commissionTrackerContentText = AddText(commission, KeyHintFontSize, FontStyle.Normal, 54f, IxdeZaUiTheme.HudTextMuted, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap); _commissionTrackerPanel.SetActive(false);

        RectTransform guild = Panel("Guild Waypoint", root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -24f), new Vector2(440f, PauseEntryHeight), new Vector2(0.5f, 1f)); _waypointRect = guild; StyleConceptPanel(guild, IxdeZaUiTheme.HudSurface, IxdeZaUiTheme.HudBorder); _guildWaypointPanel = guild.gameObject;
        _guildWaypointText = AddAnchoredText(guild, "Guild Waypoint Text", 13, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(KeyHintChipGap, 0f), new Vector2(-12f, 0f), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudGold, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap); _guildWaypointPanel.SetActive(false);

        // The dungeon panel starts 80 units below the top edge, under the waypoint panel that
        // starts at -24. Its three texts are centre-aligned after creation because AddText takes
        // no alignment argument.
        RectTransform dungeon = Panel("Dungeon Expedition", root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -80f), new Vector2(520f, 88f), new Vector2(0.5f, 1f)); _dungeonRect = dungeon; StyleConceptPanel(dungeon, IxdeZaUiTheme.HudSurface, IxdeZaUiTheme.HudBorder); _dungeonPanel = dungeon.gameObject;
        ConfigureVertical(_dungeonPanel.AddComponent<VerticalLayoutGroup>(), KeyHintFontSize, 8, 2f);
        _dungeonTitleText = AddText(dungeon, 16, FontStyle.Bold, 26f, IxdeZaUiTheme.HudGold, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap); _dungeonTitleText.alignment = TextAnchor.MiddleCenter;
        _dungeonCountdownText = AddText(dungeon, 13, FontStyle.Bold, 22f, IxdeZaUiTheme.Warning, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap); _dungeonCountdownText.alignment = TextAnchor.MiddleCenter;
        _dungeonCompassText = AddText(dungeon, KeyHintFontSize, FontStyle.Normal, 20f, IxdeZaUiTheme.HudTextMuted, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap); _dungeonCompassText.alignment = TextAnchor.MiddleCenter;
        _dungeonPanel.SetActive(false);

        RectTransform identity = Panel("SimulationTier", root, Vector2.zero, Vector2.zero, new Vector2(22f, 205f), new Vector2(330f, 34f), Vector2.zero); _simulationTierPanel = identity.gameObject; StyleConceptPanel(identity, IxdeZaUiTheme.HudSurface, IxdeZaUiTheme.HudBorder);
        _simulationTierText = AddAnchoredText(identity, "Simulation Tier Text", KeyHintCapFontSize, FontStyle.Normal, Vector2.zero, Vector2.one, new Vector2(10f, 0f), new Vector2(-10f, 0f), TextAnchor.MiddleLeft, IxdeZaUiTheme.HudTextMuted, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap); _simulationTierPanel.SetActive(false);
      }

      /// <summary>
      /// Centres the target prompt 98 units below screen centre and clears its background. Only
      /// shadowed text and the restyled context buttons remain visible. The stacked texts are
      /// centred from the top with 2-unit spacing.
      /// </summary>
      private void BuildConceptTarget(RectTransform root) {
        RectTransform panel = Panel("Target", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -98f), new Vector2(TargetPromptWidth, TargetPromptHeight), new Vector2(0.5f, 0.5f)); _targetRect = panel; _targetPanel = panel.gameObject;
        Image targetPanelImage = panel.GetComponent<Image>();
        // The Image is looked up with a null check, so the code still works if Panel did not add
        // an Image.
        if (targetPanelImage != null) targetPanelImage.color = Color.clear;
        VerticalLayoutGroup targetLayout = panel.gameObject.AddComponent<VerticalLayoutGroup>(); ConfigureVertical(targetLayout, 0, 0, 2f); targetLayout.childAlignment = TextAnchor.UpperCenter;
        _targetText = AddText(panel, 13, FontStyle.Bold, 20f, IxdeZaUiTheme.HudText, VerticalWrapMode.Overflow, HorizontalWrapMode.Overflow); _targetText.alignment = TextAnchor.MiddleCenter; AddShadow(_targetText.gameObject, new Color32(0, 0, 0, 220), new Vector2(1.5f, -1.5f));
        _targetPromptText = AddText(panel, KeyHintFontSize, FontStyle.Normal, 18f, IxdeZaUiTheme.HudGoldMuted, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap); _targetPromptText.alignment = TextAnchor.MiddleCenter; _targetPromptText.gameObject.SetActive(false);
        BuildContextActions(panel);
        // The context row is found by its child name, so the height override is skipped without
        // error if BuildContextActions names the row differently.
        Transform contextRow = panel.Find("Context Actions");
        if (contextRow != null && contextRow.TryGetComponent<LayoutElement>(out var contextLayout)) contextLayout.preferredHeight = SkillBookHeadingHeight;
        // Restyles each non-null entry of _targetActionButtons after BuildContextActions runs.
        // _targetActionTexts must be at least as long as the button array, because it is indexed
        // with the same i.
        for (int i = 0; i < _targetActionButtons.Length; i++) {
          Button action = _targetActionButtons[i]; if (action == null) continue;
          // A clear button image with no transition leaves only the label visible, with no tint on
          // hover or press.
          if (action.TryGetComponent<Image>(out var actionImage)) actionImage.color = Color.clear;
          action.transition = Selectable.Transition.None;
          if (action.TryGetComponent<LayoutElement>(out var actionLayout)) { actionLayout.preferredWidth = TargetPromptWidth; actionLayout.preferredHeight = SkillBookHeadingHeight; }
          Text label = _targetActionTexts[i]; if (label == null) continue;
          // Rich text is enabled so labels can carry markup. The labels get the same black shadow
          // as the target name so they stay readable over the scene.
          label.fontSize = 15; label.supportRichText = true; label.color = IxdeZaUiTheme.HudText; label.horizontalOverflow = HorizontalWrapMode.Overflow; label.verticalOverflow = VerticalWrapMode.Overflow; AddShadow(label.gameObject, new Color32(0, 0, 0, 220), new Vector2(1.5f, -1.5f));
        }
      }

      /// <summary>
      /// Anchors the ability panel to the bottom-right, 22 units in and 16 up. The page label fills
      /// the top strip from y 96. The card row below is laid out horizontally with 6-unit spacing,
      /// and there is one card per entry of _abilityTexts. _abilityButtons, _abilityImages,
      /// _abilityKeyTexts, _abilityIconTexts and _abilityStateTexts must each be at least that
      /// long.
      /// </summary>
      private void BuildConceptAbilities(RectTransform root) {
        RectTransform panel = Panel("Abilities", root, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-22f, 16f), new Vector2(AbilityPanelWidth, AbilityPanelHeight), new Vector2(1f, 0f)); _abilityRect = panel; _abilityPanel = panel.gameObject; StyleConceptPanel(panel, IxdeZaUiTheme.HudSurface, IxdeZaUiTheme.HudBorder);
        _abilityPageText = AddAnchoredText(panel, "Ability Set", 10, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(8f, 96f), new Vector2(-8f, -1f), TextAnchor.MiddleRight, IxdeZaUiTheme.HudGoldMuted, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
        GameObject cards = CreateObject("Ability Cards", panel, new[] { typeof(HorizontalLayoutGroup) });
        RectTransform cardsRect = cards.GetComponent<RectTransform>(); cardsRect.anchorMin = Vector2.zero; cardsRect.anchorMax = Vector2.one; cardsRect.offsetMin = new Vector2(8f, 7f); cardsRect.offsetMax = new Vector2(-8f, -22f);
        ConfigureHorizontal(cards.GetComponent<HorizontalLayoutGroup>(), 0, 0, 6f);
        for (int i = 0; i < _abilityTexts.Length; i++) {
          // A for-loop variable is shared across iterations, so the callback captures this
          // per-iteration copy. Without it, every card would invoke the index after the last one.
          int visibleSlot = i;
          // Names use invariant-culture numbers starting at 1, so slot 0 is named Ability 1.
          RectTransform slot = Slot("Ability " + (i + 1).ToString(CultureInfo.InvariantCulture), cardsRect, AbilitySlotWidth, 88f, () => InvokeVisibleAbility(visibleSlot));
          _abilityButtons[i] = slot.GetComponent<Button>(); _abilityImages[i] = slot.GetComponent<Image>(); _abilityImages[i].color = IxdeZaUiTheme.HudSurfaceRaised; AddOutline(slot.gameObject, IxdeZaUiTheme.HudBorder, new Vector2(1f, -1f));
          RectTransform badge = AddBadge(slot, "Key Badge", new Vector2(3f, 67f), new Vector2(21f, 85f)); AddOutline(badge.gameObject, IxdeZaUiTheme.HudBorderBright, new Vector2(1f, -1f));
          _abilityKeyTexts[i] = AddAnchoredText(badge, "Key", 10, FontStyle.Bold, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter, IxdeZaUiTheme.HudText, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
          // The orb is added before the icon and texts. Later siblings draw on top in uGUI, so the
          // text stays above the orb.
          BuildAbilityOrb(slot, i);
          _abilityIconTexts[i] = AddAnchoredText(slot, "Icon", NeedLowThreshold, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(16f, 37f), new Vector2(-16f, -22f), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudSelected, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
          _abilityStateTexts[i] = AddAnchoredText(slot, "State", 9, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(1f, 18f), new Vector2(-1f, -52f), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudGoldMuted, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
          // Rich text is off so that any markup characters in an ability name show as plain
          // characters.
          _abilityTexts[i] = AddAnchoredText(slot, "Name", 10, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(2f, 0f), new Vector2(-2f, -70f), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudText, VerticalWrapMode.Overflow, HorizontalWrapMode.Wrap); _abilityTexts[i].supportRichText = false;
          BuildAbilityCooldown(i);
        }
      }

      /// <summary>
      /// Centres the hotbar at the bottom, 16 units up, at 552 by 70, and fills it with one 56-unit
      /// square slot per entry of _itemTexts. Each slot has an icon, an outline, a key badge, a
      /// name and a count. The parallel item arrays must be at least as long as _itemTexts.
      /// </summary>
      private void BuildConceptHotbar(RectTransform root) {
        RectTransform panel = Panel("Items", root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 16f), new Vector2(552f, 70f), new Vector2(0.5f, 0f)); _itemsRect = panel; StyleConceptPanel(panel, IxdeZaUiTheme.HudSurface, IxdeZaUiTheme.HudBorder);
        ConfigureHorizontal(panel.gameObject.AddComponent<HorizontalLayoutGroup>(), 8, 7, 4f);
        for (int i = 0; i < _itemTexts.Length; i++) {
          // The copy of the index keeps each slot's callback bound to its own hotbar index, for
          // the same reason as the ability loop.
          int capturedSlot = i;
          RectTransform slot = Slot("Item " + (i + 1).ToString(CultureInfo.InvariantCulture), panel, 56f, 56f, () => InvokeHotbar(capturedSlot));
          _itemImages[i] = slot.GetComponent<Image>();
          // The icon is added before the badge and texts so they render above it.
          AddHotbarIcon(slot, i);
          // The Outline is kept per slot, and only its distance is set here, so its colour stays
          // at the component default until changed elsewhere.
          _itemImages[i].color = IxdeZaUiTheme.HudSurfaceRaised; _itemOutlines[i] = slot.gameObject.AddComponent<Outline>(); _itemOutlines[i].effectDistance = new Vector2(1f, -1f);
          RectTransform badge = AddBadge(slot, "Key Badge", new Vector2(2f, 35f), new Vector2(21f, 54f));
          _itemKeyTexts[i] = AddAnchoredText(badge, "Key", 10, FontStyle.Bold, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter, IxdeZaUiTheme.HudText, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
          _itemTexts[i] = AddAnchoredText(slot, "Name", 9, FontStyle.Normal, Vector2.zero, Vector2.one, new Vector2(5f, 8f), new Vector2(-5f, -19f), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudText, VerticalWrapMode.Overflow, HorizontalWrapMode.Wrap); _itemTexts[i].horizontalOverflow = HorizontalWrapMode.Wrap; _itemTexts[i].verticalOverflow = VerticalWrapMode.Overflow;
          // The count is anchored to the lower right, starting 20 units in from the left so it
          // clears the key badge column.
          _itemCountTexts[i] = AddAnchoredText(slot, "Count", 10, FontStyle.Bold, Vector2.zero, Vector2.one, new Vector2(20f, 1f), new Vector2(-3f, -35f), TextAnchor.LowerRight, IxdeZaUiTheme.HudTextMuted, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
        }
      }

      private void BuildConceptCrosshair(RectTransform root) {
        // Two thin images cross at the root's centre: one is 20 by 2 and the other is 2 by 20.
        _crosshair = new[] { AddAnchoredImage(root, "Crosshair Horizontal", IxdeZaUiTheme.HudCrosshair, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-10f, -1f), new Vector2(10f, 1f)).gameObject, AddAnchoredImage(root, "Crosshair Vertical", IxdeZaUiTheme.HudCrosshair, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-1f, -10f), new Vector2(1f, 10f)).gameObject };
      }

      private void BuildConceptNotificationAndHelp(RectTransform root) {
        // The notification is centred horizontally at height fraction NotificationLine of the
        // root, and it is 760 by 52 units.
        _notificationText = AddAnchoredText(root, "Notification", 13, FontStyle.Bold, new Vector2(0.5f, NotificationLine), new Vector2(0.5f, NotificationLine), new Vector2(-380f, -26f), new Vector2(380f, 26f), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudText, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
        BuildKeyHints(root);
      }
      /// <summary>
      /// Null, empty or whitespace-only text is stored as null, which clears the hint. The hint
      /// display is refreshed on every call, even if the value is unchanged.
      /// </summary>
      public void SetKeyHint(string text) { _keyHint = string.IsNullOrWhiteSpace(text) ? null : text; RefreshKeyHints(); }
      /// <summary>
      /// Returns an empty string instead of null when no hint is set.
      /// </summary>
      public string KeyHint => _keyHint ?? string.Empty;
  }
}
