/*
 * Maintains the skill-book selection on the Skills screen and equips the selected ability into one
 * of the three visible slots of the active ability page. The screen height is derived from the
 * number of skill cards and the number of learned-book rows. The counts read as zero while the
 * card root is hidden.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        // The skill book on the Skills screen lists every learned ability; selecting an entry picks it
        // for a slot, selecting it again clears the choice.
        public int SkillBookLearnedCount =>
            _skillCardsRoot != null && _skillCardsRoot.activeSelf ? _skillBookLearned.Count : 0;

        public ContentKey SkillBookSelected => _skillBookSelected;

        public void SelectSkillBookEntry(int index)
        {
            // Out-of-range indices are ignored rather than clearing the selection.
            if (index < 0 || index >= _skillBookLearned.Count)
            {
                return;
            }

            _skillBookSelected = _skillBookSelected == _skillBookLearned[index]
                ? default
                : _skillBookLearned[index];
            RefreshSkillScreen();
        }

        public void AssignSelectedSkillToSlot(int visibleSlot)
        {
            // Only visible slots 0 to 2 are accepted, and a selection must exist.
            if (!_skillBookSelected.IsValid || visibleSlot < 0 || visibleSlot >= 3)
            {
                return;
            }

            if (_latestSnapshot == null ||
                !_latestSnapshot.IsReady ||
                !_latestSnapshot.HasLearnedAuthoredAbility(_skillBookSelected))
            {
                return;
            }

            // The selection is cleared before submitting; the absolute slot is the page start plus
            // the visible slot, so a page start of 3 and visible slot 1 equip slot 4. The loadout
            // revision goes with the request.
            var ability = _skillBookSelected;
            _skillBookSelected = default;
            SubmitPlayerAction(IxdeZaPlayerUiAction.EquipAuthoredAbility(
                ActiveAbilityPageStart + visibleSlot,
                ability,
                _latestSnapshot.AbilityLoadoutRevision));
        }

        /// <summary>
        /// Ceiling division with four entries per row: five learned abilities give (5+3)/4 = 2
        /// rows.
        /// </summary>
        private int SkillBookRows => (_skillBookLearned.Count + 4 - 1) / 4;

        private float SkillScreenHeight()
        {
            // For example, 3 cards and 5 learned abilities give 162 + heading + 2×40 + 4; with
            // nothing learned, the book adds no height.
            var height = SkillCardCount * 54f;
            if (_skillBookLearned.Count > 0)
            {
                height += SkillBookHeadingHeight + SkillBookRows * 40f + 4f;
            }

            return height;
        }

        public int SkillCardCount =>
            _skillCardsRoot != null && _skillCardsRoot.activeSelf
                ? _skillCardsShown.Count
                : 0;
    }
}
