/*
 * Drives the spell book window, which UseSpellBookWindow can put in place of the Skills panel.
 * ToggleSpellBook closes other panels and opens the window, and EnsureSpellBook creates it once
 * under the backdrop's parent and wires its events. RefreshSpellBookIfChanged rebuilds the slot
 * and entry view models through CollectSpellBook and rebinds the panel only when a text signature
 * of them changes. Setting _spellBookSignature to null forces the next refresh to rebind, which
 * happens on opening, closing, equipping and page cycling. Learned spell costs come from the
 * active content pack, with the equipped ability's cost used when the pack gives none.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    /// <summary>The spell book window: the equipped slots and the learned spells, each
    /// with its cost and mastery line.</summary>
    public sealed partial class IxdeZaGameplayHud
    {
        /// <summary>
        /// Whether the spell book window replaces the Skills panel.
        /// </summary>
        public bool UseSpellBookWindow { get; set; }

        /// <summary>True while the spell book window is open.</summary>
        public bool IsSpellBookOpen => _spellBookRoot is not null && _spellBookRoot.activeSelf;

        /// <summary>The book window's panel, for test harnesses to drive and read.</summary>
        public IxdeZaSpellBookPanel SpellBookPanel => _spellBookPanel;

        /// <summary>
        /// True only when the window is enabled, the snapshot is ready, it has at least one
        /// ability, maximum mana is above zero, and the offline loadout is in use; for example, a
        /// maximum mana of 0 rules it out.
        /// </summary>
        private bool SpellBookWanted => UseSpellBookWindow
                                        && _latestSnapshot is { IsReady: true }
                                        && _latestSnapshot.Abilities.Count > 0
                                        && _latestSnapshot.Mana.Maximum > 0
                                        && UsesOfflineMeditationLoadout();

        /// <summary>
        /// A second toggle while the book is open on Spells closes it and leaves no panel active.
        /// The capture state is read before anything changes, so ApplyInputCaptureTransition can
        /// compare the old state with the new one.
        /// </summary>
        private void ToggleSpellBook()
        {
            if (_formulaModalOpen)
            {
                // A modal already owns the screen.
                return;
            }

            var captureBefore = InputCaptured;
            if (_activePanel == IxdeZaGameplayPanel.Spells && IsSpellBookOpen)
            {
                DeactivateSpellBook();
                _activePanel = IxdeZaGameplayPanel.None;
                ApplyInputCaptureTransition(captureBefore);
                return;
            }

            // Switching windows: close whatever window was open first.
            _pointerModeActive = false;
            _panelBackdrop.SetActive(false);
            if (_activePanel == IxdeZaGameplayPanel.Character)
            {
                DeactivateCharacterPanel();
            }

            if (_activePanel == IxdeZaGameplayPanel.Market)
            {
                DeactivateMarketPanel();
            }

            if (_activePanel == IxdeZaGameplayPanel.CommissionBoard)
            {
                DeactivateCommissionBoardPanel();
            }

            if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
            {
                DeactivateRegionalMapPanel();
            }

            if (_activePanel == IxdeZaGameplayPanel.Quests)
            {
                DeactivateQuestJournal();
            }

            if (_activePanel is not IxdeZaGameplayPanel.None)
            {
                HidePauseScreen();
                _pauseReturn = false;
            }

            _activePanel = IxdeZaGameplayPanel.None;

            // The signature is set to null so the window rebinds even when the data matches the
            // last binding. Moving it to the last sibling draws it above the other HUD children.
            EnsureSpellBook();
            _activePanel = IxdeZaGameplayPanel.Spells;
            _spellBookSignature = null;
            _spellBookRoot.SetActive(true);
            _spellBookRoot.transform.SetAsLastSibling();
            // This runs after the panel is set to Spells and the root is activated, because
            // RefreshSpellBookIfChanged does nothing while the root is inactive and closes the
            // book for any other panel.
            RefreshSpellBookIfChanged();
            ApplyInputCaptureTransition(captureBefore);
        }

        private void EnsureSpellBook()
        {
            if (_spellBookRoot is not null)
            {
                return;
            }

            // The window shares the backdrop's parent and layer and fills it. Its semi-transparent
            // image takes raycasts, so clicks land on it rather than on the HUD below.
            var parent = _panelBackdrop.transform.parent;
            _spellBookRoot = new GameObject("Spell Book Panel", typeof(RectTransform), typeof(Image));
            _spellBookRoot.layer = parent.gameObject.layer;
            _spellBookRoot.transform.SetParent(parent, false);
            var rect = (RectTransform)_spellBookRoot.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var dim = _spellBookRoot.GetComponent<Image>();
            dim.color = new Color(0f, 0.02f, 0.05f, 0.55f);
            dim.raycastTarget = true;
            _spellBookPanel = _spellBookRoot.AddComponent<IxdeZaSpellBookPanel>();
            // Close, equip and workshop requests go to their handlers. A page cycle also clears
            // the signature and refreshes, so the new page's slots rebind at once. The window
            // starts inactive.
            _spellBookPanel.CloseRequested += ClosePanel;
            _spellBookPanel.EquipRequested += EquipFromSpellBook;
            _spellBookPanel.CyclePageRequested += () =>
            {
                CycleAbilityPage();
                _spellBookSignature = null;
                RefreshSpellBookIfChanged();
            };
            _spellBookPanel.WorkshopRequested += OpenWorkshopFromSpellBook;
            _spellBookRoot.SetActive(false);
        }

        private void DeactivateSpellBook()
        {
            if (_spellBookRoot is not null)
            {
                _spellBookRoot.SetActive(false);
            }

            // Clearing the signature here means the next opening always rebinds.
            _spellBookSignature = null;
        }

        private void EquipFromSpellBook(int slot, ContentKey key)
        {
            // The request is ignored unless the snapshot is ready and the key is among the learned
            // authored abilities. The action carries the current AbilityLoadoutRevision.
            if (_latestSnapshot is null || !_latestSnapshot.IsReady
                                        || !_latestSnapshot.HasLearnedAuthoredAbility(key))
            {
                return;
            }

            SubmitPlayerAction(IxdeZaPlayerUiAction.EquipAuthoredAbility(
                slot, key, _latestSnapshot.AbilityLoadoutRevision));
            // Force a rebind on the next refresh.
            _spellBookSignature = null;
        }

        private void OpenWorkshopFromSpellBook()
        {
            // With no formula session there is no workshop, so the book stays as it is.
            if (_formulaSession is null)
            {
                return;
            }

            // The book closes and the spell workshop opens.
            DeactivateSpellBook();
            OpenFormulaEditorModal();
            if (!_formulaModalOpen && _activePanel == IxdeZaGameplayPanel.Spells)
            {
                // The modal failed to open: the book stays open rather than
                // leaving the player with a spell panel and no spells to read.
                _spellBookRoot.SetActive(true);
                RefreshSpellBookIfChanged();
            }
        }

        private void RefreshSpellBookIfChanged()
        {
            // Does nothing while the window is missing or hidden. If another panel is now active,
            // the book closes instead of rebinding.
            if (_spellBookPanel is null || !_spellBookRoot.activeSelf)
            {
                return;
            }

            if (_activePanel != IxdeZaGameplayPanel.Spells)
            {
                // Another window took over; the book closes.
                DeactivateSpellBook();
                return;
            }

            CollectSpellBook();
            // The signature joins the language, page, current and maximum mana, workshop
            // availability, and every slot and entry field shown. For example, mana dropping from
            // 30/100 to 25/100 changes it and causes a rebind.
            var signature = new StringBuilder(256);
            signature.Append(IsVietnameseHud).Append('|').Append(_activeAbilityPage)
                .Append('|').Append(_latestSnapshot.Mana.Current).Append('/')
                .Append(_latestSnapshot.Mana.Maximum)
                .Append('|').Append(_formulaSession is not null);
            foreach (var slot in _spellBookSlots)
            {
                signature.Append('\n').Append(slot.Slot).Append(slot.Name).Append(slot.Cost)
                    .Append(slot.State).Append(slot.Ready).Append((object)slot.AbilityKey);
            }

            foreach (var entry in _spellBookEntries)
            {
                signature.Append('\n').Append(entry.Id).Append(entry.Name).Append(entry.Cost)
                    .Append(entry.Mastery);
            }

            var value = signature.ToString();
            if (value == _spellBookSignature)
            {
                return;
            }

            _spellBookSignature = value;
            // Current and maximum mana, for example "Mana 25 / 100".
            var manaLine = "Mana " + _latestSnapshot.Mana.Current + " / " + _latestSnapshot.Mana.Maximum;
            _spellBookPanel.Bind(
                _spellBookSlots,
                _spellBookEntries,
                manaLine,
                _activeAbilityPage,
                _formulaSession is not null,
                IsVietnameseHud);
        }

        private void CollectSpellBook()
        {
            // Both lists are cleared on every call and refilled in slot order, then learned order.
            _spellBookSlots.Clear();
            _spellBookEntries.Clear();
            var learned = _latestSnapshot.LearnedAuthoredAbilities;

            // Six slots on two pages of three; each page answers the same three keys.
            var bySlot = new IxdeZaAbilityUiSnapshot?[6];
            // Abilities outside slots 0–5 are ignored. If two share a slot, the later one in the
            // list wins.
            foreach (var ability in _latestSnapshot.Abilities)
            {
                if (ability.Slot >= 0 && ability.Slot < 6)
                {
                    bySlot[ability.Slot] = ability;
                }
            }

            for (var slot = 0; slot < 6; slot++)
            {
                // Slot 5 uses action 5 % 3 = 2, the same key as slot 2.
                var key = _inputBindings.GetDisplayLabel(AbilityInputActions[slot % 3]);
                var ability = bySlot[slot];
                // An empty or unavailable slot still gets a row with only its key label: no name,
                // element or state, a cost of 0, and not ready.
                if (ability is null
                    || ability.Value.Availability == IxdeZaAbilityAvailability.Unavailable)
                {
                    _spellBookSlots.Add(new IxdeZaSpellBookSlotUi(
                        slot, key, null, null, 0, null, false, false, default));
                    continue;
                }

                var value = ability.Value;
                var own = value.PresentationKind == IxdeZaAbilityPresentationKind.Formula;
                // An equipped authored ability names its nameKey: find its asset key
                // for the slot.
                var assetKey = default(ContentKey);
                // For an authored ability, the first learned key whose mapped name key equals the
                // slot's name key becomes its asset key; if none matches it stays default. Formula
                // spells skip the search.
                if (!own)
                {
                    for (var i = 0; i < learned.Count; i++)
                    {
                        if (IxdeZaPlayerUiLocalizationMap.AbilityName(learned[i]) == value.NameKey)
                        {
                            assetKey = learned[i];
                            break;
                        }
                    }
                }

                // Only Ready counts here; unlike the skill card, a slot on cooldown is not ready.
                var ready = value.Availability == IxdeZaAbilityAvailability.Ready;
                _spellBookSlots.Add(new IxdeZaSpellBookSlotUi(
                    slot,
                    key,
                    AbilityDisplayName(value),
                    own ? null : SkillElementName(value.NameKey),
                    value.ResourceCost,
                    AbilityStateText(value),
                    ready,
                    own,
                    assetKey));
                // An own spell equipped in a slot also gets an entry, so its
                // mastery progress shows next to the equipped version.
                if (own)
                {
                    // The entry id is "own:" plus the slot, for example "own:4", with a default
                    // asset key and the final flag set to true.
                    _spellBookEntries.Add(new IxdeZaSpellBookEntryUi(
                        "own:" + slot,
                        default,
                        AbilityDisplayName(value),
                        null,
                        value.ResourceCost,
                        SkillDescription(value),
                        string.Empty,
                        SkillMasteryLine(value),
                        MasteryFill(value),
                        true));
                }
            }

            // Each learned key becomes an entry. Its description follows the same rules as
            // SkillDescription: it is empty when the key is invalid, is CommonUnavailable, or
            // resolves to blank or to the key's own value.
            for (var i = 0; i < learned.Count; i++)
            {
                var assetKey = learned[i];
                var nameKey = IxdeZaPlayerUiLocalizationMap.AbilityName(assetKey);
                var name = _localization.Resolve(nameKey);
                var description = string.Empty;
                var descriptionKey = IxdeZaPlayerUiLocalizationMap.AbilityDescription(nameKey);
                if (descriptionKey.IsValid && descriptionKey != BuiltInLocalizationKeys.CommonUnavailable)
                {
                    var resolved = _localization.Resolve(descriptionKey);
                    if (!string.IsNullOrWhiteSpace(resolved) && resolved != descriptionKey.Value)
                    {
                        description = resolved;
                    }
                }

                // The spell's cost from the loaded pack.
                var cost = LearnedSpellCost(assetKey);
                // Its progress from the equipped ability of the same name, if any;
                // that ability's cost stands in when the pack gives none.
                var mastery = string.Empty;
                var fraction = 0f;
                // Mastery comes from the first authored ability in the snapshot with the same name
                // key. If the pack's cost is 0 or less, that ability's cost is used; with no such
                // ability, mastery stays empty and the fill stays 0.
                foreach (var ability in _latestSnapshot.Abilities)
                {
                    if (ability.PresentationKind == IxdeZaAbilityPresentationKind.Authored
                        && ability.NameKey == nameKey)
                    {
                        mastery = SkillMasteryLine(ability);
                        fraction = MasteryFill(ability);
                        if (cost <= 0)
                        {
                            cost = ability.ResourceCost;
                        }

                        break;
                    }
                }

                // The entry id is the asset key's string form.
                _spellBookEntries.Add(new IxdeZaSpellBookEntryUi(
                    assetKey.ToString(),
                    assetKey,
                    name,
                    SkillElementName(nameKey),
                    cost,
                    description,
                    string.Empty,
                    mastery,
                    fraction,
                    false));
            }
        }

        private int LearnedSpellCost(ContentKey key)
        {
            // Returns the amount of the first cost entry. It gives 0 when there is no active pack,
            // the key does not resolve, the ability cannot be read, or it lists no costs.
            if (_playerUiActivePack is not null
                && _playerUiActivePack.TryResolveAbility(key, out var handle)
                && _playerUiActivePack.TryGetAbility(handle, out var ability)
                && ability.Costs.Count > 0)
            {
                return ability.Costs[0].Amount;
            }

            return 0;
        }
    }
}
