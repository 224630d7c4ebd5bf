/*
 * Builds the skill panel of the gameplay HUD. When the Spells panel is open and the latest
 * snapshot has abilities, RefreshSkillScreen hides the panel body text and rebuilds a vertical
 * stack of skill cards over it from scratch, then appends a book of learned authored abilities.
 * Card buttons call AssignSelectedSkillToSlot with their visible slot, and book chips call
 * SelectSkillBookEntry with their index, so _skillCardsShown and _skillBookLearned must stay in
 * step with the built children until the next rebuild. Static helpers tag a skill's kind and
 * element, while instance helpers build description and mastery lines from the localization
 * service and the session. SkillMasteryText reads a card's mastery line back out of the built
 * hierarchy by object name.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud
    {
        /// <summary>
        /// Rebuilds every card on each call rather than patching the old ones. It does nothing
        /// until both the panel surface and the body text exist.
        /// </summary>
        private void RefreshSkillScreen()
        {
            if (_panelSurface is null || _panelBody is null)
            {
                return;
            }

            // The cards appear only on the Spells panel with a non-null snapshot that has at least
            // one ability; otherwise the panel shows its plain body text.
            var skillsOpen = _activePanel == IxdeZaGameplayPanel.Spells
                && _latestSnapshot is not null
                && _latestSnapshot.Abilities.Count > 0;

            // The skill window draws its cards on top of the panel body, so the
            // body text must stay invisible while it is open.
            var bodyColour = IxdeZaUiTheme.TextSecondary;
            if (skillsOpen)
            {
                bodyColour.a = 0f;
            }
            _panelBody.color = bodyColour;

            // Closing the cards also drops the shown list, the learned list and the book
            // selection, so a selection never carries over into a later opening.
            if (!skillsOpen)
            {
                if (_skillCardsRoot is not null)
                {
                    _skillCardsRoot.SetActive(false);
                }

                _skillCardsShown.Clear();
                _skillBookLearned.Clear();
                _skillBookSelected = default;
                return;
            }

            // The root is created once and then reused. It is stretched to fill the body with zero
            // offsets, and its layout sizes the children, widening them to the full width while
            // leaving heights at their preferred values.
            if (_skillCardsRoot is null)
            {
                _skillCardsRoot = CreateObject(
                    "Skill Cards",
                    _panelBody.transform,
                    typeof(VerticalLayoutGroup));
                var rootT = _skillCardsRoot.GetComponent<RectTransform>();
                rootT.anchorMin = Vector2.zero;
                rootT.anchorMax = Vector2.one;
                rootT.offsetMin = rootT.offsetMax = Vector2.zero;
                var layout = _skillCardsRoot.GetComponent<VerticalLayoutGroup>();
                layout.spacing = 4f;
                layout.childAlignment = TextAnchor.UpperLeft;
                layout.childControlWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = false;
            }

            _skillCardsRoot.SetActive(true);

            // Children are removed from the last index down, so the remaining indices stay valid.
            // In play mode Destroy only takes effect at the end of the frame, so each child is
            // deactivated and detached first; otherwise a lookup such as Find("Skill Card
            // 0/Mastery") could still hit an old card with the same name. In edit mode
            // DestroyImmediate removes the child at once.
            for (var i = _skillCardsRoot.transform.childCount - 1; i >= 0; i--)
            {
                var child = _skillCardsRoot.transform.GetChild(i).gameObject;
                child.SetActive(false);
                if (Application.isPlaying)
                {
                    child.transform.SetParent(null, false);
                    Destroy(child);
                }
                else
                {
                    DestroyImmediate(child);
                }
            }

            _skillCardsShown.Clear();
            // In the offline loadout only the active page is shown, where the page is Slot / 3.
            // For example, slot 4 is on page 1 and shows only when ActiveAbilityPage is 1. The
            // index passed on is the position in _skillCardsShown, so card names run 0..n-1 with
            // no gaps even when abilities are skipped.
            var offline = UsesOfflineMeditationLoadout();
            for (var index = 0; index < _latestSnapshot.Abilities.Count; index++)
            {
                var ability = _latestSnapshot.Abilities[index];
                if (offline && ability.Slot / 3 != ActiveAbilityPage)
                {
                    continue;
                }

                _skillCardsShown.Add(ability);
                AddSkillCard(_skillCardsShown.Count - 1, ability);
            }

            // The book goes under the same root, after all cards, so it always sits below them in
            // the vertical layout.
            AddSkillBook();
        }

        // The spell book: the authored spells this character has learned. Selecting
        // an entry, then a card above, assigns it to that card's slot.
        private void AddSkillBook()
        {
            // The learned keys are copied on every rebuild, so a chip's index still maps to the
            // right key when it is clicked. Outside the offline loadout, or before the snapshot is
            // ready, the selection is cleared and no book is drawn.
            _skillBookLearned.Clear();
            if (!UsesOfflineMeditationLoadout() || !_latestSnapshot.IsReady)
            {
                _skillBookSelected = default;
                return;
            }

            for (var i = 0; i < _latestSnapshot.LearnedAuthoredAbilities.Count; i++)
            {
                _skillBookLearned.Add(_latestSnapshot.LearnedAuthoredAbilities[i]);
            }

            // A selection that is no longer among the learned keys is dropped, so the heading and
            // the highlight never point at a spell the character lacks.
            if (!_skillBookLearned.Contains(_skillBookSelected))
            {
                _skillBookSelected = default;
            }

            // With nothing learned, no heading and no rows are added.
            if (_skillBookLearned.Count == 0)
            {
                return;
            }

            var vietnamese = IsVietnameseHud;
            // With a valid selection, the heading asks for a slot; without one, it asks for a
            // skill. The text follows the HUD language.
            var heading = _skillBookSelected.IsValid
                ? vietnamese
                    ? "◆ Bấm vào ô phía trên để gán kỹ năng đã chọn"
                    : "◆ Press a slot above to set the chosen skill there"
                : vietnamese
                    ? "◆ Kỹ năng đã học (chọn một kỹ năng để gán vào ô)"
                    : "◆ Learned skills (choose one to set into a slot)";
            var headingText = AddText(
                _skillCardsRoot.transform,
                14,
                FontStyle.Bold,
                SkillBookHeadingHeight,
                SkillAccent,
                VerticalWrapMode.Overflow,
                HorizontalWrapMode.Overflow);
            headingText.gameObject.name = "Skill Book Heading";
            headingText.text = heading;

            // Entries wrap onto further rows of four.
            const int EntriesPerBookRow = 4;
            var row = CreateObject("Skill Book", _skillCardsRoot.transform, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.GetComponent<LayoutElement>().preferredHeight = SkillBookRowHeight;
            var rowLayout = row.GetComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 8f;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = true;

            for (var entry = 0; entry < _skillBookLearned.Count; entry++)
            {
                // A new row starts at entries 4, 8, 12 and so on. For example, six entries give a
                // first row of 0–3 and a second row of 4–5.
                if (entry > 0 && entry % EntriesPerBookRow == 0)
                {
                    row = CreateObject("Skill Book", _skillCardsRoot.transform, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                    row.GetComponent<LayoutElement>().preferredHeight = SkillBookRowHeight;
                    var extraLayout = row.GetComponent<HorizontalLayoutGroup>();
                    extraLayout.spacing = 8f;
                    extraLayout.childAlignment = TextAnchor.MiddleLeft;
                    extraLayout.childControlWidth = true;
                    extraLayout.childControlHeight = true;
                    extraLayout.childForceExpandWidth = false;
                    extraLayout.childForceExpandHeight = true;
                }

                var key = _skillBookLearned[entry];
                var selected = key == _skillBookSelected;
                var chip = CreateObject("Skill Book Entry " + entry, row.transform, typeof(Image), typeof(Button), typeof(LayoutElement));
                var chipImage = chip.GetComponent<Image>();
                chipImage.color = selected ? IxdeZaUiTheme.HudGold : SkillCard;
                var chipButton = chip.GetComponent<Button>();
                chipButton.targetGraphic = chipImage;
                // The loop variable of a for loop is shared across iterations. Without this copy,
                // every listener would see the final value of entry instead of its own index.
                var captured = entry;
                chipButton.onClick.AddListener(() => SelectSkillBookEntry(captured));

                var chipText = AddText(
                    chip.transform,
                    14,
                    FontStyle.Bold,
                    SkillBookRowHeight,
                    selected ? IxdeZaUiTheme.TextDarkOnMint : IxdeZaUiTheme.TextPrimary,
                    VerticalWrapMode.Overflow,
                    HorizontalWrapMode.Overflow);
                chipText.text = _localization.Resolve(IxdeZaPlayerUiLocalizationMap.AbilityName(key));
                chipText.alignment = TextAnchor.MiddleCenter;
                // A chip is at least 120 wide; otherwise it is the text's preferred width plus 28.
                // For example, text 150 wide gives a chip 178 wide.
                chip.GetComponent<LayoutElement>().preferredWidth = Mathf.Max(120f, chipText.preferredWidth + 28f);
            }
        }

        // The skill card: a glyph sigil, the ability name, its mana cost and its
        // state, all readable at once without scrolling.
        private void AddSkillCard(int index, IxdeZaAbilityUiSnapshot ability)
        {
            // Both Ready and Cooldown get the full card and text colours; every other availability
            // is drawn dim.
            var ready = ability.Availability == IxdeZaAbilityAvailability.Ready
                        || ability.Availability == IxdeZaAbilityAvailability.Cooldown;

            // The slot within its page, for example slot 4 gives 1. It picks the input action for
            // the key hint and the slot that the card's button assigns to.
            var visibleSlot = ability.Slot % 3;
            var card = CreateObject("Skill Card " + index, _skillCardsRoot.transform, typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            card.GetComponent<Image>().color = ready ? SkillCard : SkillCardDim;
            // The Button is added here rather than in CreateObject, and it uses the card's Image
            // as its target graphic.
            var cardButton = card.AddComponent<Button>();
            cardButton.targetGraphic = card.GetComponent<Image>();
            cardButton.onClick.AddListener(() => AssignSelectedSkillToSlot(visibleSlot));

            const int CardHeight = 50;
            card.GetComponent<LayoutElement>().preferredHeight = CardHeight;
            var row = card.GetComponent<HorizontalLayoutGroup>();
            row.padding = new RectOffset(10, 14, 4, 4);
            row.spacing = KeyHintChipGap;
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = true;

            // Glyph sigil.
            var sigil = AddSkillText(card.transform, "Sign", AbilityIconGlyph(ability, visibleSlot), NeedLowThreshold, FontStyle.Bold, ready ? SkillAccent : IxdeZaUiTheme.TextMuted, 28f, TextAnchor.MiddleCenter);
            sigil.gameObject.name = "Sign";

            // The prefix is "I " for slots 0–2 and "II " for every other slot, followed by the
            // bound key's label.
            var keyHint = (ability.Slot / 3 == 0 ? "I " : "II ")
                + _inputBindings.GetDisplayLabel(AbilityInputActions[visibleSlot]);
            AddSkillText(card.transform, "Key", keyHint, 14, FontStyle.Bold, IxdeZaUiTheme.HudGold, TargetPromptHeight, TextAnchor.MiddleLeft);

            // The kind of magic the skill belongs to.
            AddSkillText(card.transform, "Kind", SkillKindTag(ability), 14, FontStyle.Bold, ready ? SkillKindColour(ability) : IxdeZaUiTheme.TextMuted, 86f, TextAnchor.MiddleLeft);

            var wordsHost = CreateObject("Words", card.transform, typeof(VerticalLayoutGroup), typeof(LayoutElement));
            var wordsLayout = wordsHost.GetComponent<VerticalLayoutGroup>();
            wordsLayout.spacing = 0f;
            wordsLayout.childAlignment = TextAnchor.MiddleLeft;
            wordsLayout.childControlWidth = true;
            wordsLayout.childControlHeight = true;
            wordsLayout.childForceExpandWidth = true;
            wordsLayout.childForceExpandHeight = false;
            wordsHost.GetComponent<LayoutElement>().flexibleWidth = 1f;

            // A width of -1 leaves the name without a fixed width. The words host has flexible
            // width 1, so it takes whatever space the fixed columns leave.
            var nameText = AddSkillText(wordsHost.transform, "Name", AbilityDisplayName(ability), 18, FontStyle.Bold, ready ? IxdeZaUiTheme.TextPrimary : IxdeZaUiTheme.TextMuted, -1f, TextAnchor.MiddleLeft);
            nameText.GetComponent<LayoutElement>().preferredHeight = 22f;

            // What the skill does, from its description when it has one.
            var whatItDoes = SkillDescription(ability);
            // A card with no description has no About line, only the name.
            if (whatItDoes.Length > 0)
            {
                var description = AddSkillText(wordsHost.transform, "About", whatItDoes, 13, FontStyle.Normal, IxdeZaUiTheme.TextSecondary, -1f, TextAnchor.MiddleLeft);
                description.GetComponent<LayoutElement>().preferredHeight = 18f;
            }

            // The Mastery child is created only when the line is non-empty, which is why
            // SkillMasteryText can find no match and return empty.
            var mastery = SkillMasteryLine(ability);
            if (mastery.Length > 0)
            {
                AddSkillText(card.transform, "Mastery", mastery, 14, FontStyle.Normal, ready ? SkillAccent : IxdeZaUiTheme.TextMuted, 168f, TextAnchor.MiddleRight);
            }

            // Unavailable abilities show an empty cost, but the Cost text is still added and keeps
            // its fixed 84 width.
            var cost = ability.Availability == IxdeZaAbilityAvailability.Unavailable
                ? string.Empty
                : ability.ResourceCost + " " + _localization.Resolve(BuiltInLocalizationKeys.HudMana);
            AddSkillText(card.transform, "Cost", cost, 14, FontStyle.Normal, IxdeZaUiTheme.TextMana, 84f, TextAnchor.MiddleRight);

            // Ready uses the ready colour, Cooldown the warning colour, and anything else the
            // muted colour.
            var stateColour = ability.Availability == IxdeZaAbilityAvailability.Ready
                ? SkillReady
                : ability.Availability == IxdeZaAbilityAvailability.Cooldown
                    ? IxdeZaUiTheme.Warning
                    : IxdeZaUiTheme.TextMuted;
            AddSkillText(card.transform, "State", AbilityStateText(ability), 14, FontStyle.Bold, stateColour, 124f, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Where a skill comes from, in plain words: own-made for a formula spell,
        /// otherwise magic, tagged with its element when it has one.
        /// </summary>
        public static string SkillKindTag(IxdeZaAbilityUiSnapshot ability)
        {
            // A formula spell is tagged as own-made. Any other skill gets the magic tag, with its
            // element in front when SkillElementName knows one.
            if (ability.PresentationKind == IxdeZaAbilityPresentationKind.Formula)
            {
                // An own spell answers to no element.
                return "〔Tự tạo〕";
            }

            var element = SkillElementName(ability.NameKey);
            return element is null ? "〔Ma thuật〕" : "〔" + element + " · Ma thuật〕";
        }

        /// <summary>The element a built-in skill carries, or null when unknown.</summary>
        public static string SkillElementName(ContentKey nameKey)
        {
            // Only six built-in name keys map to an element; every other key, including any
            // authored name not listed, gives null.
            if (nameKey == BuiltInLocalizationKeys.AbilityEmberBoltName)
            {
                return "Hỏa";
            }

            if (nameKey == BuiltInLocalizationKeys.AbilityWindStepName)
            {
                return "Phong";
            }

            if (nameKey == BuiltInLocalizationKeys.AbilityHealingLightName)
            {
                return "Quang";
            }

            if (nameKey == BuiltInLocalizationKeys.AbilityFrostBindName)
            {
                return "Băng";
            }

            if (nameKey == BuiltInLocalizationKeys.AbilityStoneSkinName)
            {
                return "Thạch";
            }

            if (nameKey == BuiltInLocalizationKeys.AbilityArcaneWardName)
            {
                return "Huyền";
            }

            return null;
        }

        /// <summary>
        /// What a skill is for: a fixed line for a formula spell, otherwise the
        /// localized description the skill names, or empty when it has none.
        /// </summary>
        private string SkillDescription(IxdeZaAbilityUiSnapshot ability)
        {
            // A formula spell gets a fixed line in the HUD language. Other skills give empty for
            // an invalid name key, a description key that is invalid or equals CommonUnavailable,
            // or a resolved text that is blank or equal to the key's own value.
            if (ability.PresentationKind == IxdeZaAbilityPresentationKind.Formula)
            {
                // A formula effect has no preset description; it is the formula itself.
                return IsVietnameseHud
                    ? "Phép tự viết ở Xưởng phép."
                    : "A spell written in the spell workshop.";
            }

            if (!ability.NameKey.IsValid)
            {
                return string.Empty;
            }

            var descriptionKey = IxdeZaPlayerUiLocalizationMap.AbilityDescription(ability.NameKey);
            if (!descriptionKey.IsValid || descriptionKey == BuiltInLocalizationKeys.CommonUnavailable)
            {
                return string.Empty;
            }

            var resolved = _localization.Resolve(descriptionKey);
            return !string.IsNullOrWhiteSpace(resolved) && resolved != descriptionKey.Value
                ? resolved
                : string.Empty;
        }

        // Own spells carry their own colour; every other skill keeps the skill accent.
        private static Color SkillKindColour(IxdeZaAbilityUiSnapshot ability)
        {
            // Formula spells use SkillOwnMade; all other kinds use SkillAccent.
            return ability.PresentationKind == IxdeZaAbilityPresentationKind.Formula ? SkillOwnMade : SkillAccent;
        }

        /// <summary>
        /// Mastery progress for one skill: "Thuần thục cấp N · gained/needed",
        /// or max-level wording. Blank when the skill is unavailable or the session cannot
        /// surface progress.
        /// </summary>
        private string SkillMasteryLine(IxdeZaAbilityUiSnapshot ability)
        {
            // Empty unless the ability is available, the session implements the mastery interface,
            // and TryDescribeSkillMastery succeeds. Needed ≤ 0 gives the max wording; for example,
            // Level 3 with 40 of 100 gives "Thuần thục cấp 3 · 40/100".
            if (ability.Availability == IxdeZaAbilityAvailability.Unavailable
                || _session is not IIxdeZaSkillMasteryUiSession masterySession
                || !masterySession.TryDescribeSkillMastery(ability, out var mastery))
            {
                return string.Empty;
            }

            return mastery.Needed <= 0
                ? "Thuần thục cấp " + mastery.Level + " · tối đa"
                : "Thuần thục cấp " + mastery.Level + " · " + mastery.Gained + "/" + mastery.Needed;
        }

        /// <summary>The mastery line of the skill card at the given panel index, or empty.</summary>
        public string SkillMasteryText(int card)
        {
            // The bounds come from _skillCardsShown, whose count matches the "Skill Card N" names
            // built in RefreshSkillScreen. The lookup finds the Mastery text on that card.
            if (_skillCardsRoot is null || card < 0 || card >= _skillCardsShown.Count)
            {
                return string.Empty;
            }

            var mastery = _skillCardsRoot.transform.Find("Skill Card " + card + "/Mastery");
            return mastery is not null ? mastery.GetComponent<Text>().text : string.Empty;
        }

        private Text AddSkillText(
            Transform parent,
            string name,
            string value,
            int size,
            FontStyle style,
            Color colour,
            float width,
            TextAnchor anchor)
        {
            // Every skill text starts from height 42. A positive width pins both the preferred and
            // the minimum width, so the layout cannot shrink that column; a width of zero or less
            // leaves the text free to size itself.
            var text = AddText(parent, size, style, 42f, colour, VerticalWrapMode.Overflow, HorizontalWrapMode.Overflow);
            text.gameObject.name = name;
            text.text = value;
            text.alignment = anchor;
            if (width > 0f)
            {
                var size2 = text.GetComponent<LayoutElement>();
                size2.preferredWidth = width;
                size2.minWidth = width;
            }

            return text;
        }
    }
}
