/*
 * Rebuilds the gameplay HUD's active side panel from the latest snapshot and supplies the
 * simple-crafting queries it relies on. RefreshPanel first sends the live quest journal and spell
 * book to their own refreshers. Otherwise it toggles the shared surfaces and clears the buttons,
 * then either hands off to a dedicated screen (pause, crafting, container, catalogue, inventory)
 * or fills the generic title, body and numbered buttons for the panel. The crafting helpers filter
 * and sort the pack's recipes and test ingredients against summed inventory counts, using the
 * substitution catalogue when one is set. They also replay the exchange on a throwaway inventory
 * store to see whether the product fits. All of them read _latestSnapshot and _playerUiActivePack,
 * and most assume both are set unless they check first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        private void RefreshPanel()
        {
            // With no snapshot yet, nothing is touched, so whatever the panel showed before stays
            // on screen until a snapshot arrives.
            if (_latestSnapshot == null) return;
            // A panel that repaints itself (the journal's live progress, the book's mana)
            // is refreshed in place instead of being rebuilt from the snapshot path.
            if (_activePanel == IxdeZaGameplayPanel.Quests && IsQuestJournalOpen)
            {
                RefreshQuestJournalIfChanged();
                return;
            }
            if (_activePanel == IxdeZaGameplayPanel.Spells && IsSpellBookOpen)
            {
                RefreshSpellBookIfChanged();
                return;
            }

            ApplyPanelSurroundings();
            if (_settingsControls != null)
                _settingsControls.SetActive(_activePanel == IxdeZaGameplayPanel.Settings);
            // This runs before any branch below assigns buttons by index, so each branch only has
            // to set the slots it uses.
            ClearPanelButtons();
            // The recipe search only belongs to the simple crafting screen.
            _recipeSearch.gameObject.SetActive(false);
            // The bulk crafting diagram only belongs to (paged) bulk stations.
            _craftingDetails.gameObject.SetActive(false);
            // Only the text-body panels use the scrolling host; every other panel hides both the
            // host and the body text.
            bool usesBodyScroll = _activePanel == IxdeZaGameplayPanel.Quests
                || _activePanel == IxdeZaGameplayPanel.Spells
                || _activePanel == IxdeZaGameplayPanel.Help
                || _activePanel == IxdeZaGameplayPanel.Controls;
            if (_panelBodyScrollHost != null) _panelBodyScrollHost.SetActive(usesBodyScroll);
            _panelBody.gameObject.SetActive(usesBodyScroll);
            // Page-open only: the scroll is reset once when the page is opened.
            if (usesBodyScroll && _bodyScrollNeedsReset && _panelBodyScroll != null)
            {
                // The flag is cleared at once, so later refreshes while the page stays open keep
                // the reader's scroll position; a vertical normalized position of 1 is the top of
                // a Unity ScrollRect.
                _bodyScrollNeedsReset = false;
                _panelBodyScroll.verticalNormalizedPosition = 1f;
            }

            bool usesInventoryPanel = _activePanel == IxdeZaGameplayPanel.Inventory;
            bool usesItemCatalog = _activePanel == IxdeZaGameplayPanel.ItemCatalog;
            bool usesCraftingScreen = _activePanel == IxdeZaGameplayPanel.Crafting;
            bool usesContainerScreen = _activePanel == IxdeZaGameplayPanel.Container;
            bool usesPauseScreen = _activePanel == IxdeZaGameplayPanel.Pause;
            // The generic surface is shown only when none of the five dedicated screens is active.
            _panelSurface.gameObject.SetActive(!usesInventoryPanel && !usesItemCatalog && !usesCraftingScreen && !usesContainerScreen && !usesPauseScreen);
            if (!usesPauseScreen)
            {
                HidePauseScreen();
            }
            // The container root is only switched off when it is currently active; opening the
            // container screen itself is left to RefreshContainerScreen.
            if (!usesContainerScreen && _containerScreenRoot != null && _containerScreenRoot.activeSelf)
            {
                _containerScreenRoot.SetActive(false);
            }
            _inventoryPanelRoot.SetActive(usesInventoryPanel);
            if (!usesCraftingScreen)
            {
                if (_craftingScreenRoot != null)
                    _craftingScreenRoot.SetActive(false);
                // Leaving the crafting panel resets this flag together with the station panels, so
                // the crafting screen's next refresh starts from its not-shown state.
                _craftingScreenWasShown = false;
                HideStationPanels();
            }
            // The inventory panel's Catalogue button and the dedicated screen share one
            // projection; the screen's own panel binds to it.
            if (_itemCatalogPanelRoot != null) _itemCatalogPanelRoot.SetActive(usesItemCatalog);
            // Vietnamese text is used only when the locale equals vi-VN; any other locale, or
            // missing settings, gives English.
            bool isVietnamese = _playerUiSettings != null && _playerUiSettings.Locale == LocaleId.Parse("vi-VN");
            _recipeSearchHint.text = isVietnamese ? "Tìm công thức / thành phẩm…" : "Search recipes / products…";

            // Pause, crafting, container, catalogue and inventory render into their own screens.
            if (usesPauseScreen)
            {
                // Each dedicated-screen branch returns right after fixing button visibility, so
                // the skill screen, the controls list and ApplyGameplayPanelLayout run only for
                // the generic panels.
                RefreshPauseScreen();
                ApplyPanelButtonVisibility();
                return;
            }
            if (usesCraftingScreen)
            {
                RefreshCraftingScreen(isVietnamese);
                ApplyPanelButtonVisibility();
                return;
            }
            if (usesContainerScreen)
            {
                RefreshContainerScreen(isVietnamese);
                ApplyPanelButtonVisibility();
                return;
            }
            if (usesItemCatalog)
            {
                // Creative access is passed as false when there is no creative session, so the
                // catalogue panel never reads a null session.
                _itemCatalogPanel.Bind(
                    _itemCatalogProjection, _itemIconResolver, isVietnamese,
                    _creativeInventorySession != null && _creativeInventorySession.IsCreativeInventoryAvailable);
                ApplyPanelButtonVisibility();
                return;
            }

            if (usesInventoryPanel)
            {
                var labels = isVietnamese ? IxdeZaInventoryLabels.Vietnamese : IxdeZaInventoryLabels.English;
                // The inventory's crafting entry counts as available when the pack supports the
                // guild ward craft or has at least one simple recipe; the catalogue button depends
                // only on whether a projection exists.
                _inventoryPanel.Bind(_latestSnapshot,
                    key => _localization.Resolve(key),
                    labels,
                    IxdeZaPlayerUiCapabilities.SupportsGuildWardCraft(_playerUiActivePack) || HasSimpleRecipeCrafting(),
                    _itemIconResolver,
                    _itemCatalogProjection != null,
                    _creativeInventorySession != null && _creativeInventorySession.IsCreativeInventoryAvailable,
                    _itemCatalogProjection,
                    isVietnamese);
                ApplyPanelButtonVisibility();
                return;
            }

            // These two run for every panel that reaches the generic layout, whichever case the
            // switch below then takes.
            RefreshSkillScreen();
            RefreshControlsList();

            switch (_activePanel)
            {
                case IxdeZaGameplayPanel.Crafting:
                    {
                        _panelTitle.text = isVietnamese ? "Chế tạo" : "Crafting";
                        // Clamp the page to the current recipe set.
                        _recipeRevision = _latestSnapshot.InventoryRevision;
                        var recipes = SimpleCraftingRecipes();
                        int pageCount = Math.Max(1, recipes.Count);
                        _recipePage = Math.Min(_recipePage, pageCount - 1);
                        RefreshCraftingDetails();
                        int craftButton = 0;
                        bool craftStep = _latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionCraft;
                        if (IxdeZaPlayerUiCapabilities.SupportsGuildWardCraft(_playerUiActivePack) && craftStep)
                        {
                            SetButton(craftButton++, BuiltInLocalizationKeys.CraftGuildWardAction,
                                IxdeZaGameplayHud.PanelCommand.Craft, true);
                        }
                        else if (IxdeZaPlayerUiCapabilities.SupportsGuildWardCraft(_playerUiActivePack)
                            && _latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionGather)
                        {
                            // Show the missing material count as a disabled hint.
                            _countArguments["count"] = MissingCommissionMaterialCount();
                            SetButtonLiteral(craftButton++, _localization.Format(BuiltInLocalizationKeys.CraftGuildWardLocked, _countArguments),
                                IxdeZaGameplayHud.PanelCommand.Craft, false);
                        }
                        else if (IxdeZaPlayerUiCapabilities.SupportsGuildWardCraft(_playerUiActivePack))
                        {
                            SetButton(craftButton++, BuiltInLocalizationKeys.CraftGuildWardSuccess,
                                IxdeZaGameplayHud.PanelCommand.None, false);
                        }
                        int page = _recipePage < 0 ? 0 : _recipePage;
                        if (page < recipes.Count)
                        {
                            var r = recipes[page];
                            var recipeKey = _playerUiActivePack.Content.GetDeclaration(r.Recipe).Key;
                            var resultKey = _playerUiActivePack.Content.GetDeclaration(r.ResultItem).Key;
                            var resultName = ItemDisplayName(resultKey);
                            bool canCraft = HasRecipeIngredients(r) && HasRecipeCapacity(r) != false
                                && RecipeRequirementStatus(r) == CraftingTransactionStatus.Succeeded;
                            var italic = _playerUiSettings != null && _playerUiSettings.Locale == LocaleId.Parse("vi-VN");
                            var verb = italic ? "Chế tạo " : "Craft ";
                            var label = verb + resultName + " ×" + r.ResultQuantity;
                            SetCraftRecipeButton(craftButton++, label, recipeKey, canCraft);
                        }
                        SetButtonLiteral(3, (isVietnamese ? "← Trang trước " : "← Previous ") + (_recipePage + 1) + "/" + pageCount, IxdeZaGameplayHud.PanelCommand.PreviousRecipes, _recipePage > 0);
                        SetButtonLiteral(4, isVietnamese ? "Trang sau →" : "Next →", IxdeZaGameplayHud.PanelCommand.NextRecipes, _recipePage + 1 < pageCount);
                        SetButton(5, BuiltInLocalizationKeys.CommonClose, IxdeZaGameplayHud.PanelCommand.Close, true);
                        break;
                    }
                case IxdeZaGameplayPanel.Quests:
                    {
                        _panelTitle.text = _localization.Resolve(BuiltInLocalizationKeys.PanelQuests);
                        _panelBody.text = BuildQuestBody();
                        // Without an objective only Close is offered.
                        if (!_latestSnapshot.ObjectiveTitleKey.IsValid)
                        {
                            SetButton(0, BuiltInLocalizationKeys.CommonClose,
                                IxdeZaGameplayHud.PanelCommand.Close, true);
                            break;
                        }
                        // Only the turn-in step enables the button. For the label, the turn-in
                        // step shows the turn-in text, a completed commission shows the completion
                        // text, and every other step shows the locked text.
                        bool ready = _latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionTurnIn;
                        var turnInKey = ready
                            ? BuiltInLocalizationKeys.GuildFirstCommissionTurnIn
                            : (_latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionComplete
                                ? BuiltInLocalizationKeys.GuildFirstCommissionComplete
                                : BuiltInLocalizationKeys.GuildFirstCommissionTurnInLocked);
                        // The TurnIn button is disabled unless ready, so on the gather step it
                        // shows the locked label and cannot be pressed.
                        SetButton(0, turnInKey, IxdeZaGameplayHud.PanelCommand.TurnIn, ready);
                        SetButton(1, BuiltInLocalizationKeys.CommonClose,
                            IxdeZaGameplayHud.PanelCommand.Close, true);
                        break;
                    }
                case IxdeZaGameplayPanel.Spells:
                    _panelTitle.text = _localization.Resolve(BuiltInLocalizationKeys.PanelSpells);
                    _panelBody.text = BuildSpellsBody();
                    // A world without mana shows the locked-magic notice.
                    if (_latestSnapshot.Mana.Maximum <= 0 && _latestSnapshot.Abilities.Count == 0
                        && _playerUiActivePack != null
                        && _playerUiActivePack.TryGetStat(BuiltInWorldPackIds.Mana, out _))
                    {
                        _panelBody.text = isVietnamese
                            ? "[ Chưa mở khóa: Ma thuật ]\n\nThế giới này không có mana. Ma thuật, sổ kỹ năng và xưởng phép sẽ mở khi bạn đặt chân tới dị giới lần đầu."
                            : "[ Locked: Magic ]\n\nNo mana flows in this world. Magic, the skill book and the spell workshop open when you first set foot in the other world.";
                        SetButton(0, BuiltInLocalizationKeys.CommonClose,
                            IxdeZaGameplayHud.PanelCommand.Close, true);
                    }
                    else if (UsesOfflineMeditationLoadout())
                    {
                        // Equip buttons are enabled only once the snapshot is ready and the
                        // meditation ability has been learned; before that they are drawn
                        // disabled.
                        bool magicLearned = _latestSnapshot.IsReady
                            && _latestSnapshot.HasLearnedAuthoredAbility(BuiltInWorldPackIds.MeditationAbility);
                        // In a shared world the three equip slots are left out, and page cycling,
                        // the workshop and Close move up to buttons 0 to 2.
                        if (_sharedWorld)
                        {
                            SetButtonLiteral(0, AbilityPageCycleLabel(), IxdeZaGameplayHud.PanelCommand.CycleAbilityPage, true);
                            SetButtonLiteral(1, isVietnamese ? "◈ Xưởng phép" : "◈ Spell workshop",
                                IxdeZaGameplayHud.PanelCommand.OpenFormulaEditor, _formulaSession != null);
                            SetButton(2, BuiltInLocalizationKeys.CommonClose,
                                IxdeZaGameplayHud.PanelCommand.Close, true);
                            break;
                        }
                        SetMeditationEquipButton(0, 0,
                            IxdeZaGameplayHud.PanelCommand.EquipMeditationVisibleSlot0, magicLearned);
                        SetMeditationEquipButton(1, 1,
                            IxdeZaGameplayHud.PanelCommand.EquipMeditationVisibleSlot1, magicLearned);
                        SetMeditationEquipButton(2, 2,
                            IxdeZaGameplayHud.PanelCommand.EquipMeditationVisibleSlot2, magicLearned);
                        SetButtonLiteral(3, AbilityPageCycleLabel(), IxdeZaGameplayHud.PanelCommand.CycleAbilityPage, true);
                        SetButtonLiteral(4, isVietnamese ? "◈ Xưởng phép" : "◈ Spell workshop",
                            IxdeZaGameplayHud.PanelCommand.OpenFormulaEditor, _formulaSession != null);
                        SetButton(5, BuiltInLocalizationKeys.CommonClose,
                            IxdeZaGameplayHud.PanelCommand.Close, true);
                    }
                    else
                    {
                        // Meditation needs the finished commission and mana below maximum. With
                        // the commission complete and mana at 5 of 10, the label is ActionMeditate
                        // and the button is enabled; at 10 of 10 it reads ActionMeditateManaFull
                        // and is disabled. Before completion it always shows the locked label.
                        bool canMeditate = _latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionComplete;
                        bool canRegen = _latestSnapshot.Mana.Current < _latestSnapshot.Mana.Maximum;
                        var meditateLabel = !canMeditate
                            ? BuiltInLocalizationKeys.ActionMeditateLockedCommission
                            : (canRegen ? BuiltInLocalizationKeys.ActionMeditate : BuiltInLocalizationKeys.ActionMeditateManaFull);
                        SetButton(0, meditateLabel,
                            IxdeZaGameplayHud.PanelCommand.Meditate, canMeditate && canRegen);
                        SetButtonLiteral(1, isVietnamese ? "◈ Xưởng phép" : "◈ Spell workshop",
                            IxdeZaGameplayHud.PanelCommand.OpenFormulaEditor, _formulaSession != null);
                        SetButton(2, BuiltInLocalizationKeys.CommonClose,
                            IxdeZaGameplayHud.PanelCommand.Close, true);
                    }
                    break;
                case IxdeZaGameplayPanel.Help:
                    _panelTitle.text = _localization.Resolve(BuiltInLocalizationKeys.HelpTitle);
                    _panelBody.text = BuildHelpBody();
                    SetButton(0, BuiltInLocalizationKeys.CommonClose, IxdeZaGameplayHud.PanelCommand.Close, true);
                    break;
                case IxdeZaGameplayPanel.Settings:
                    // Settings and Controls build their own contents, including their buttons,
                    // inside these helpers.
                    BuildSettingsPanel();
                    break;
                case IxdeZaGameplayPanel.Controls:
                    BuildControlsPanel();
                    break;
            }
            // Layout runs after the switch so the panel is sized for the content just written.
            ApplyGameplayPanelLayout();
            ApplyPanelButtonVisibility();
        }

        /// <summary>
        /// Reports whether simple-mode crafting has any recipe at all. Outside Simple mode, or
        /// without a snapshot or pack, the answer is false.
        /// </summary>
        private bool HasSimpleRecipeCrafting()
        {
            if (_latestSnapshot == null
                || _latestSnapshot.Mode != IxdeZaPlayerUiMode.Simple
                || _playerUiActivePack == null)
            {
                return false;
            }

            // The loop returns on its first element, which tests the enumerable for emptiness
            // without needing a Count. It checks the raw recipe set, without the hidden,
            // superseded or search filters that SimpleCraftingRecipes applies.
            foreach (var _ in _playerUiActivePack.CraftingRecipes)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Produces the recipe list shown in simple crafting: filtered by hidden products,
        /// superseded recipes and the search box, then ordered by recipe key. Outside Simple mode
        /// it returns a shared empty array.
        /// </summary>
        private IReadOnlyList<ResolvedCraftingRecipeDefinition> SimpleCraftingRecipes()
        {
            if (_latestSnapshot == null || _latestSnapshot.Mode != IxdeZaPlayerUiMode.Simple || _playerUiActivePack == null)
                return Array.Empty<ResolvedCraftingRecipeDefinition>();
            // Blank or whitespace-only search text counts as no search; otherwise the text is
            // trimmed, so " plank " searches for "plank".
            var search = string.IsNullOrWhiteSpace(_recipeSearch?.text) ? null : _recipeSearch.text.Trim();
            var recipes = new List<ResolvedCraftingRecipeDefinition>();
            foreach (var recipe in _playerUiActivePack.CraftingRecipes)
            {
                // Hiding is decided by the product's key, not the recipe's, so every recipe that
                // makes a hidden item is dropped.
                if (BuiltInPlayerHiddenContent.IsHidden(_playerUiActivePack.Content.GetDeclaration(recipe.ResultItem).Key)) continue;
                // Recipes superseded by side content are left out.
                if (IsekaiMaterialContent.IsSupersededIn(_playerUiActivePack.Content,
                    _playerUiActivePack.Content.GetDeclaration(recipe.Recipe).Key)) continue;
                // Search matches the product's display name (and the recipe id as a fallback).
                if (search != null)
                {
                    var productName = ItemDisplayName(_playerUiActivePack.Content.GetDeclaration(recipe.ResultItem).Key);
                    // Both checks are case-insensitive substring matches. A search "plank" keeps a
                    // recipe whose product is shown as "Oak Plank", or whose recipe key contains
                    // "plank", even if the product name does not.
                    if (productName.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0
                        && _playerUiActivePack.Content.GetDeclaration(recipe.Recipe).Key.Value.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                }
                recipes.Add(recipe);
            }
            // Stable, deterministic order (Ordinal).
            recipes.Sort(CompareCraftingRecipesOrdinal);
            return recipes;
        }

        /// <summary>
        /// Orders two recipes by their recipe declaration keys; equal keys compare as 0.
        /// </summary>
        private int CompareCraftingRecipesOrdinal(ResolvedCraftingRecipeDefinition left, ResolvedCraftingRecipeDefinition right)
        {
            var leftKey = _playerUiActivePack.Content.GetDeclaration(left.Recipe).Key.Value;
            var rightKey = _playerUiActivePack.Content.GetDeclaration(right.Recipe).Key.Value;
            return string.Compare(leftKey, rightKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Answers whether the inventory currently holds enough of every ingredient, through the
        /// substitution catalogue when one is set and the snapshot has slots, or else by plain
        /// per-item counts.
        /// </summary>
        private bool HasRecipeIngredients(ResolvedCraftingRecipeDefinition recipe)
        {
            // Substitution-aware fit: the inventory is counted by handle and the
            // substitution catalogue decides whether the recipe can be fulfilled.
            if (_substitutionCatalog != null && _latestSnapshot?.InventorySlots != null)
            {
                var counts = new Dictionary<ContentHandle, int>();
                for (int slot = 0; slot < _latestSnapshot.InventorySlots.Count; slot++)
                {
                    var entry = _latestSnapshot.InventorySlots[slot];
                    if (entry.IsEmpty) continue;
                    // Slots whose key does not resolve, or resolves to an invalid handle, are
                    // ignored rather than failing the check.
                    if (!_playerUiActivePack.Content.TryResolve(entry.ItemKey, out var handle)
                        || !handle.IsValid) continue;
                    counts.TryGetValue(handle, out int sum);
                    // Quantities add up across slots, so stacks of 30 and 20 of the same item
                    // count as 50.
                    counts[handle] = sum + entry.Quantity;
                }
                return _substitutionCatalog.CanFulfill(recipe.Ingredients, counts);
            }

            // This plain path needs exact items, with no substitutes. Each grouped bucket is
            // checked against the total held, and the first shortfall returns false.
            var buckets = GroupCraftingIngredients(recipe.Ingredients);
            for (int i = 0; i < buckets.Count; i++)
            {
                var bucket = buckets[i];
                var ingredientKey = _playerUiActivePack.Content.GetDeclaration(bucket.Item).Key;
                if (InventoryQuantity(ingredientKey) < bucket.Amount) return false;
            }
            return true;
        }

        /// <summary>
        /// Answers whether the product would still fit after the ingredients are taken. The result
        /// is true or false from a simulated exchange, or null whenever the inputs cannot support
        /// an answer.
        /// </summary>
        private bool? HasRecipeCapacity(ResolvedCraftingRecipeDefinition recipe)
        {
            // After the ingredients are removed, does the complete result stack fit the
            // inventory? Null when the snapshot cannot answer the question.
            if (_itemCatalogProjection == null || !_latestSnapshot.HasInventorySnapshot) return null;
            var result = _playerUiActivePack.Content.GetDeclaration(recipe.ResultItem).Key;
            // The stack limit comes from the catalogue projection. If the product is missing
            // there, or its limit is 0, the answer is null rather than false.
            ushort stackLimit = 0;
            for (int i = 0; i < _itemCatalogProjection.Items.Count; i++)
            {
                var item = _itemCatalogProjection.Items[i];
                if (item.ItemKey != result) continue;
                stackLimit = item.MaximumStack;
                break;
            }
            if (stackLimit == 0) return null;

            // Stacks are placed by each entry's Slot number, so every Slot must be below the slot
            // count; slots with no entry stay as default stacks.
            var stacks = new ItemStack[_latestSnapshot.InventorySlots.Count];
            foreach (var entry in _latestSnapshot.InventorySlots)
            {
                if (entry.IsEmpty) continue;
                // A single slot whose key does not resolve makes the whole answer unknown.
                if (!_playerUiActivePack.Content.TryResolve(entry.ItemKey, out var handle)) return null;
                stacks[entry.Slot] = new ItemStack(handle, entry.Quantity);
            }

            var owner = new EntityId(1);
            // The store exists only inside this method and is filled from the snapshot's stacks,
            // so TryExchange below changes no game state.
            var inventory = new InventoryStore();
            inventory.RestoreExact(new InventorySnapshot(
                owner, 0, 9, 0, stacks));
            const int craftStation = 0;

            // When a substitution catalogue applies, use its resolved costs.
            var requirements = default(List<ItemStack>);
            if (_substitutionCatalog != null)
            {
                // Counts are built from the simulated stacks, so they match what the exchange will
                // see.
                var counts = new Dictionary<ContentHandle, int>();
                for (int i = 0; i < stacks.Length; i++)
                {
                    if (stacks[i].IsEmpty) continue;
                    var item = stacks[i].Item;
                    if (!item.IsValid) continue;
                    counts.TryGetValue(stacks[i].Item, out int sum);
                    counts[stacks[i].Item] = sum + stacks[i].Quantity;
                }
                // When the catalogue resolves concrete costs, those items are removed in the
                // simulation; if it cannot, the raw ingredient list is used below.
                if (_substitutionCatalog.TryResolveCosts(recipe.Ingredients, counts, out var costs))
                {
                    requirements = new List<ItemStack>(costs.Count);
                    for (int i = 0; i < costs.Count; i++)
                        requirements.Add(new ItemStack(costs[i].Item, costs[i].Quantity));
                }
            }
            if (requirements == null)
            {
                requirements = new List<ItemStack>(recipe.Ingredients.Count);
                for (int i = 0; i < recipe.Ingredients.Count; i++)
                {
                    var ingredient = recipe.Ingredients[i];
                    requirements.Add(new ItemStack(ingredient.Item, ingredient.Quantity));
                }
            }
            var product = new ItemStack(recipe.ResultItem, recipe.ResultQuantity);

            // Succeeds only if every requirement can be removed and the full product quantity can
            // then be placed within stackLimit; the out results are discarded.
            return inventory.TryExchange(
                owner, craftStation, requirements, product, stackLimit, out _, out _);
        }

        /// <summary>
        /// Sums the quantity of one item across all slots, so slots holding 12 and 5 of it give 17.
        /// Without an inventory snapshot the result is 0.
        /// </summary>
        private int InventoryQuantity(ContentKey itemKey)
        {
            if (_latestSnapshot == null || !_latestSnapshot.HasInventorySnapshot) return 0;
            var quantity = 0;
            for (int i = 0; i < _latestSnapshot.InventorySlots.Count; i++)
            {
                var slot = _latestSnapshot.InventorySlots[i];
                if (!slot.IsEmpty && slot.ItemKey == itemKey)
                    quantity += slot.Quantity;
            }
            return quantity;
        }

        // Counts an ingredient together with the substitutes registered for it.
        private int InventoryQuantityWithSubstitutes(ContentKey itemKey)
        {
            // The item's own count is the base. Substitutes are added only when a catalogue
            // exists, the key resolves and substitutes are registered; with substitutes holding 4
            // and 2 next to 3 of the item, the result is 9.
            var quantity = InventoryQuantity(itemKey);
            ContentHandle handle = default;
            if (_substitutionCatalog != null && _playerUiActivePack != null
                && _playerUiActivePack.Content.TryResolve(itemKey, out handle)
                && _substitutionCatalog.TryGetSubstitutes(handle, out var substitutes))
            {
                for (int i = 0; i < substitutes.Count; i++)
                {
                    var key = _playerUiActivePack.Content.GetDeclaration(substitutes[i]).Key;
                    quantity += InventoryQuantity(key);
                }
            }
            return quantity;
        }

        /// <summary>
        /// Returns the first catalogue entry whose key matches, so duplicate catalogue entries
        /// resolve to the earlier one.
        /// </summary>
        private string ItemDisplayName(ContentKey itemKey)
        {
            // Prefer the item catalogue's selected-language view, then the
            // localization map's name for the item.
            if (_itemCatalogProjection != null)
            {
                for (int i = 0; i < _itemCatalogProjection.Items.Count; i++)
                {
                    var item = _itemCatalogProjection.Items[i];
                    if (item.ItemKey == itemKey) return item.DisplayText;
                }
            }

            // Without a catalogue match, the name comes from the localization map's item name
            // passed through the shared display-name resolver, in Vietnamese when the locale is
            // vi-VN.
            var fallback = IxdeZaPlayerUiLocalizationMap.ItemName(itemKey);
            return IxdeZaItemDisplayName.Resolve(itemKey, fallback, null,
                _localization.Resolve, _playerUiSettings.Locale == LocaleId.Parse("vi-VN"));
        }

        /// <summary>
        /// Builds the quest panel's body text from the snapshot's objective. When there is no valid
        /// objective, it shows the world hint if a hint callback is set, and a fixed no-quest
        /// message otherwise.
        /// </summary>
        private string BuildQuestBody()
        {
            if (!_latestSnapshot.ObjectiveTitleKey.IsValid && _worldHint != null)
                return (IsVietnameseHud ? "Việc nên làm tiếp\n\n" : "What to do next\n\n") + _worldHint(IsVietnameseHud);
            if (!_latestSnapshot.ObjectiveTitleKey.IsValid)
            {
                return IsVietnameseHud
                    ? "Chưa có nhiệm vụ nào.\n\nỞ quê nhà bạn tự do sinh sống và xây dựng. Nhiệm vụ của Hội chỉ có ở dị giới."
                    : "No quest yet.\n\nAt home you are free to live and build. The Guild's commissions belong to the other world.";
            }
            // The body is the objective title, the summary line, a blank line, then the step text.
            var builder = new StringBuilder();
            builder.AppendLine(_localization.Resolve(_latestSnapshot.ObjectiveTitleKey));
            builder.AppendLine(_localization.Resolve(BuiltInLocalizationKeys.GuildFirstCommissionSummary));
            builder.AppendLine();
            // A positive requirement formats the step with current and required counts, for
            // example 2 and 5 for two of five items. Otherwise the step key is resolved as plain
            // text.
            if (_latestSnapshot.ObjectiveRequired > 0)
            {
                // The argument dictionary is a reused field, so its values are overwritten on
                // every call before they are formatted.
                _objectiveArguments["current"] = _latestSnapshot.ObjectiveCurrent;
                _objectiveArguments["required"] = _latestSnapshot.ObjectiveRequired;
                builder.Append(_localization.Format(_latestSnapshot.ObjectiveStepKey, _objectiveArguments));
            }
            else
            {
                builder.Append(_localization.Resolve(_latestSnapshot.ObjectiveStepKey));
            }
            // Only the gather step adds the supply hint, separated from the step text by one blank
            // line.
            if (_latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionGather)
            {
                // Supply-step hint.
                builder.AppendLine();
                builder.AppendLine();
                builder.Append(_localization.Resolve(BuiltInLocalizationKeys.GuildFirstCommissionSupplyHint));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Gives the fixed width of each panel. The Controls width is twice the control cell width
        /// plus 40, and every panel not listed here uses the boss bar width.
        /// </summary>
        private static float PanelWidth(IxdeZaGameplayPanel panel)
        {
            switch (panel)
            {
                case IxdeZaGameplayPanel.Pause: return 360f;
                case IxdeZaGameplayPanel.Settings: return IxdeZaGameplayHud.SettingsPanelWidth;
                case IxdeZaGameplayPanel.Spells: return 780f;
                case IxdeZaGameplayPanel.Controls: return IxdeZaGameplayHud.ControlsCell.x * 2f + 8f + 32f;
                default: return IxdeZaGameplayHud.BossBarWidth;
            }
        }
    }
}
