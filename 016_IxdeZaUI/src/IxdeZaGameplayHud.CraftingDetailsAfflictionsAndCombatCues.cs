/*
 * Builds and refreshes the gameplay HUD's crafting details list, affliction icon row, full-screen
 * affliction layers, swing and poise meters and combat call-out. RefreshCraftingDetails builds the
 * optional guild-ward guide and the selected recipe page, and sends each line through
 * BindCraftingRow. BindCraftingRow reuses pooled rows in _craftingRows and adds one new row only
 * when the pool runs out. BuildAfflictionHud creates the affliction and combat widgets that the
 * Show methods update. Until it has run, each Show method returns early, although ShowAfflictions
 * still caches its entries and breath value first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        /// <summary>
        /// Binds the pooled row at position index to one line of crafting text and advances index
        /// by one. Callers start index at zero and bind rows in order, so index can reach the pool
        /// size but never pass it. A new row is created only in that case. For the label colour,
        /// heading takes precedence over warning. An invalid item hides both the icon and its
        /// fallback.
        /// </summary>
        private void BindCraftingRow(ref int index, string text, ContentKey item = default, bool heading = false, bool warning = false)
        {
            // The pool has no row at this index yet, so one is built and appended. Later refreshes
            // reuse it instead of creating it again.
            if (index == _craftingRows.Count)
            {
                var row = CreateObject("CraftingRow_" + index, _craftingDetails.content, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                row.GetComponent<LayoutElement>().minHeight = TargetPromptHeight;
                var horizontal = row.GetComponent<HorizontalLayoutGroup>();
                horizontal.spacing = KeyHintChipGap;
                horizontal.childAlignment = TextAnchor.MiddleLeft;
                horizontal.childControlWidth = horizontal.childControlHeight = true;
                horizontal.childForceExpandWidth = horizontal.childForceExpandHeight = false;
                var iconObject = CreateObject("ItemIcon", row.transform, typeof(RawImage), typeof(LayoutElement));
                var iconLayout = iconObject.GetComponent<LayoutElement>();
                // Fixed 44-unit square icon cell. The '?' text placed inside it stands in when the
                // item has no resolved texture.
                iconLayout.minWidth = iconLayout.preferredWidth = iconLayout.minHeight = iconLayout.preferredHeight = 44f;
                var fallback = AddText(iconObject.transform, 24, FontStyle.Bold, 44f, null, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
                StretchCraftingRect(fallback.rectTransform);
                fallback.text = "?"; fallback.alignment = TextAnchor.MiddleCenter; fallback.raycastTarget = false;
                var label = AddText(row.transform, 22, FontStyle.Normal, 0f, null, VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
                // Rich text is off so item names and counts are shown literally.
                label.supportRichText = false;
                label.alignment = TextAnchor.MiddleLeft;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Text wraps horizontally while height is free to grow. With preferredHeight at -1
                // the layout decides the height, so long text makes a taller row. flexibleWidth 1
                // gives the label all the width beside the icon.
                label.verticalOverflow = VerticalWrapMode.Overflow;
                label.raycastTarget = false;
                var labelLayout = label.GetComponent<LayoutElement>();
                labelLayout.preferredHeight = -1f;
                labelLayout.flexibleWidth = 1f;
                _craftingRows.Add(new CraftingDetailRow { Root = row, Icon = iconObject.GetComponent<RawImage>(), Fallback = fallback, Label = label });
            }

            // index++ returns this row and moves the caller's counter. RefreshCraftingDetails
            // later uses that counter to hide the rows it did not bind.
            CraftingDetailRow current = _craftingRows[index++];
            current.Root.SetActive(true);
            current.Label.text = text;
            current.Label.fontStyle = heading ? FontStyle.Bold : FontStyle.Normal;
            current.Label.color = heading ? IxdeZaUiTheme.AccentMint
                : warning ? IxdeZaUiTheme.Warning : IxdeZaUiTheme.TextPrimary;
            current.Icon.gameObject.SetActive(item.IsValid);
            // If the resolver is null or returns null, the texture is null. The icon then takes
            // the surface colour and the fallback '?' shows instead.
            current.Icon.texture = item.IsValid ? _itemIconResolver?.Invoke(item) : null;
            current.Icon.color = current.Icon.texture != null ? Color.white : IxdeZaUiTheme.Surface;
            current.Fallback.gameObject.SetActive(item.IsValid && current.Icon.texture == null);
        }

        /// <summary>
        /// Reports the status of a recipe's tool, station and knowledge prerequisites. When the
        /// session implements the crafting UI interface, the session is asked, keyed by the
        /// recipe's declaration key. Otherwise only the trivial case can be settled: a recipe with
        /// none of the three requirements counts as Succeeded, and any requirement yields null,
        /// meaning unknown.
        /// </summary>
        private CraftingTransactionStatus? RecipeRequirementStatus(ResolvedCraftingRecipeDefinition recipe)
        {
            if (_session is IIxdeZaCraftingUiSession uiSession)
            {
                return uiSession.CaptureCraftingRequirements(
                    _playerUiActivePack.Content.GetDeclaration(recipe.Recipe).Key);
            }
            return !recipe.RequiredTool.IsValid && !recipe.RequiredStation.IsValid && !recipe.RequiredKnowledge.IsValid
                ? (CraftingTransactionStatus?)CraftingTransactionStatus.Succeeded : null;
        }

        /// <summary>
        /// Maps a prerequisite status to one line of text, in Vietnamese when vi is true and in
        /// English otherwise. Null and any unlisted status fall through to the 'not confirmed'
        /// message.
        /// </summary>
        private static string RequirementMessage(CraftingTransactionStatus? status, bool vi)
        {
            switch (status)
            {
                case CraftingTransactionStatus.Succeeded: return vi ? "Điều kiện bổ sung: đủ." : "Additional prerequisites met.";
                case CraftingTransactionStatus.ToolRequired: return vi ? "Chưa trang bị dụng cụ yêu cầu." : "Required tool is not equipped.";
                case CraftingTransactionStatus.ToolTierInsufficient: return vi ? "Cấp dụng cụ chưa đủ." : "Tool tier is too low.";
                case CraftingTransactionStatus.StationRequired: return vi ? "Chưa sử dụng trạm yêu cầu." : "Required station is not active.";
                case CraftingTransactionStatus.StationTierInsufficient: return vi ? "Cấp trạm chưa đủ." : "Station tier is too low.";
                case CraftingTransactionStatus.StationOutOfRange: return vi ? "Ngoài tầm trạm chế tạo." : "Outside crafting station range.";
                case CraftingTransactionStatus.KnowledgeRequired: return vi ? "Chưa học kiến thức yêu cầu." : "Required knowledge has not been learned.";
                default: return vi ? "Chưa xác nhận điều kiện chế tạo." : "Crafting prerequisites are not confirmed.";
            }
        }

        /// <summary>
        /// Rebuilds the whole crafting list on each call. First comes an optional guild-ward guide.
        /// The current recipe page then adds a heading, one row per grouped ingredient, rows for
        /// tool, station and knowledge, and a prerequisite status row. A capacity row follows only
        /// when HasRecipeIngredients is true. used counts the rows bound so far and is passed by
        /// ref to every bind.
        /// </summary>
        private void RefreshCraftingDetails()
        {
            // Language choice is binary: the vi-VN locale gets the Vietnamese literals, and every
            // other locale gets English.
            bool vi = _playerUiSettings.Locale == LocaleId.Parse("vi-VN");
            int used = 0;
            if (IxdeZaPlayerUiCapabilities.SupportsGuildWardCraft(_playerUiActivePack))
            {
                var guildGuide = new StringBuilder();
                guildGuide.AppendLine(_localization.Resolve(BuiltInLocalizationKeys.CraftGuildWardName));
                guildGuide.AppendLine(_localization.Resolve(BuiltInLocalizationKeys.CraftGuildWardDescription));
                guildGuide.AppendLine(_localization.Format(BuiltInLocalizationKeys.CraftGuildWardRequirements, _craftArguments));
                // Material progress lines are added only while the objective is on the first
                // commission's gather step or craft step.
                if (_latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionGather ||
                    _latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionCraft)
                {
                    AppendCommissionMaterialProgress(guildGuide, BuiltInLocalizationKeys.ItemBambooPlank);
                    AppendCommissionMaterialProgress(guildGuide, BuiltInLocalizationKeys.ItemPaperWall);
                    AppendCommissionMaterialProgress(guildGuide, BuiltInLocalizationKeys.ItemSpiritStone);
                }
                // The whole guide goes into a single row, with AppendLine newlines between its
                // lines. The label's vertical overflow lets that row grow taller.
                BindCraftingRow(ref used, guildGuide.ToString());
            }
            var recipes = SimpleCraftingRecipes();
            // A negative page is treated as 0 for indexing. A page past the end binds no recipe
            // rows; with a non-empty list nothing more than the guide is shown.
            int page = _recipePage < 0 ? 0 : _recipePage;
            if (page < recipes.Count)
            {
                var recipe = recipes[page];
                var result = _playerUiActivePack.Content.GetDeclaration(recipe.ResultItem).Key;
                // Heading row with the result's name and the amount one craft yields, in the form
                // 'Name — 1 craft → ×4'.
                BindCraftingRow(ref used, ItemDisplayName(result) + (vi ? " — 1 lần → ×" : " — 1 craft → ×") + recipe.ResultQuantity, result, true);
                // Repeated entries for the same item are merged, so each item is checked against
                // its total need.
                var ingredients = GroupCraftingIngredients(recipe.Ingredients);
                for (int i = 0; i < ingredients.Count; i++)
                {
                    var ingredient = ingredients[i];
                    result = _playerUiActivePack.Content.GetDeclaration(ingredient.Item).Key;
                    int needed = ingredient.Amount;
                    int held = InventoryQuantity(result);
                    int available = InventoryQuantityWithSubstitutes(result);
                    bool sufficient = available >= needed;
                    // held counts only the exact item, while available also counts substitutes.
                    // Example with 5 needed: 3 held and 6 available shows '6/5 (substitutable) ·
                    // Enough'. 3 held and 4 available shows '4/5 · Missing 1' as a warning row. 5
                    // or more held shows the held count with '· Enough'.
                    string suffix = held >= needed ? (vi ? " · Đủ" : " · Enough")
                        : sufficient ? (vi ? " (có thay thế) · Đủ" : " (substitutable) · Enough")
                        : (vi ? " · Thiếu " : " · Missing ") + (needed - available);
                    BindCraftingRow(ref used, ItemDisplayName(result) + ": " + (held >= needed ? held : available) + "/" + needed + suffix, result, false, !sufficient);
                }
                if (recipe.RequiredTool.IsValid)
                {
                    result = _playerUiActivePack.Content.GetDeclaration(recipe.RequiredTool).Key;
                    BindCraftingRow(ref used, (vi ? "Dụng cụ: " : "Tool: ") + ItemDisplayName(result) + " ≥ " + recipe.RequiredToolTier, result);
                }
                if (recipe.RequiredStation.IsValid)
                {
                    // Station and knowledge rows have no icon and show the raw declaration key
                    // value rather than a display name.
                    BindCraftingRow(ref used, (vi ? "Trạm: " : "Station: ") + _playerUiActivePack.Content.GetDeclaration(recipe.RequiredStation).Key.Value + " ≥ " + recipe.RequiredStationTier);
                }
                if (recipe.RequiredKnowledge.IsValid)
                {
                    BindCraftingRow(ref used, (vi ? "Kiến thức: " : "Knowledge: ") + _playerUiActivePack.Content.GetDeclaration(recipe.RequiredKnowledge).Key.Value);
                }
                // The 'nothing required' text needs both a Succeeded status and a recipe with no
                // requirements. A Succeeded status from the session for a recipe that has
                // requirements shows 'prerequisites met' instead. Any status other than Succeeded,
                // null included, makes this a warning row.
                CraftingTransactionStatus? extraStatus = RecipeRequirementStatus(recipe);
                BindCraftingRow(ref used,
                    extraStatus == CraftingTransactionStatus.Succeeded
                        && !recipe.RequiredTool.IsValid && !recipe.RequiredStation.IsValid && !recipe.RequiredKnowledge.IsValid
                        ? (vi ? "Không yêu cầu dụng cụ, trạm hay kiến thức." : "No tool, station or knowledge required.")
                        : RequirementMessage(extraStatus, vi),
                    warning: extraStatus != CraftingTransactionStatus.Succeeded);
                if (HasRecipeIngredients(recipe))
                {
                    // A null result means capacity could not be decided here, and it shows as a
                    // neutral 'checked when crafting' row. Only false is a warning.
                    bool? canReceive = HasRecipeCapacity(recipe);
                    BindCraftingRow(ref used, canReceive == false
                        ? (vi ? "Túi không đủ chỗ cho thành phẩm." : "Not enough room for the result.")
                        : canReceive == true ? (vi ? "Đủ chỗ sau khi dùng nguyên liệu." : "Room available after consuming ingredients.")
                        : (vi ? "Sức chứa: kiểm tra khi chế tạo." : "Capacity checked when crafting."),
                        warning: canReceive == false);
                }
            }
            // An empty recipe list still gets a 'no recipes' row, placed after the guild guide if
            // there is one.
            if (recipes.Count == 0) BindCraftingRow(ref used, vi ? "Không tìm thấy công thức." : "No recipes found.");
            // Pooled rows beyond the ones bound this time are hidden rather than destroyed. This
            // keeps a shorter page from showing stale lines.
            for (int i = used; i < _craftingRows.Count; i++) _craftingRows[i].Root.SetActive(false);
            // The page number and search text together form an identity. The scroll view jumps
            // back to the top only when that identity changes, so refreshing the same page keeps
            // the player's scroll position. The raw _recipePage is used here, so -1 and 0 count as
            // different identities even though both show the first recipe.
            string pageIdentity = _recipePage + ":" + _recipeSearch.text;
            if (_craftingPageIdentity != pageIdentity)
            {
                _craftingDetails.StopMovement();
                _craftingDetails.verticalNormalizedPosition = 1f;
                _craftingPageIdentity = pageIdentity;
            }
        }

        /// <summary>
        /// Merges ingredient entries that share an item into one bucket per item, summing their
        /// quantities and keeping first-appearance order. Lookup is a linear scan, so cost grows
        /// with the square of the list length. Example: [A×2, B×1, A×3] becomes [A×5, B×1].
        /// </summary>
        private static List<CraftingIngredientBucket> GroupCraftingIngredients(IReadOnlyList<ResolvedCraftingIngredient> ingredients)
        {
            var buckets = new List<CraftingIngredientBucket>(ingredients.Count);
            for (int i = 0; i < ingredients.Count; i++)
            {
                ResolvedCraftingIngredient ingredient = ingredients[i];
                int existing = -1;
                for (int j = 0; j < buckets.Count; j++)
                    if (buckets[j].Item == ingredient.Item) { existing = j; break; }
                if (existing >= 0)
                {
                    // The bucket is copied out, updated and stored back, so the new sum is kept
                    // even if the bucket type is a struct.
                    CraftingIngredientBucket bucket = buckets[existing];
                    bucket.Amount += ingredient.Quantity;
                    buckets[existing] = bucket;
                }
                else
                {
                    buckets.Add(new CraftingIngredientBucket { Item = ingredient.Item, Amount = ingredient.Quantity });
                }
            }
            return buckets;
        }

        /// <summary>Number of affliction icons currently shown.</summary>
        public int AfflictionIconCount
        {
            // Counts active cells among the seven slots, skipping null slots.
            get
            {
                int count = 0;
                for (int i = 0; i < 7; i++)
                    if (_afflictionCells[i] != null && _afflictionCells[i].activeSelf) count++;
                return count;
            }
        }

        /// <summary>The afflictions most recently passed to the HUD.</summary>
        public IReadOnlyList<IxdeZaAfflictionHudEntry> ShownAfflictions => _afflictions;

        /// <summary>Opacity of the affliction veil overlay; zero while it is hidden.</summary>
        public float AfflictionVeilAlpha
        {
            get
            {
                // A hidden veil reports 0, even if its colour still has some alpha.
                if (_afflictionVeil == null || !_afflictionVeil.gameObject.activeSelf) return 0f;
                return _afflictionVeil.color.a;
            }
        }

        /// <summary>
        /// Creates the affliction and combat cue widgets under root, all starting hidden. The Show
        /// methods below reveal and update them and do nothing visible until this has run.
        /// </summary>
        private void BuildAfflictionHud(RectTransform root)
        {
            // Full-screen dim and vignette layers, placed behind the rest of the HUD.
            _afflictionDim = FullScreenRaw(root, "Affliction Dim");
            _afflictionVeil = FullScreenRaw(root, "Affliction Veil");
            _afflictionVeil.texture = VignetteTexture;
            // The dim layer goes to sibling index 0 and the veil to index 1. Both therefore draw
            // beneath every other element under root, with the veil over the dim.
            _afflictionDim.rectTransform.SetAsFirstSibling();
            _afflictionVeil.rectTransform.SetSiblingIndex(1);
            _afflictionDim.gameObject.SetActive(false);
            _afflictionVeil.gameObject.SetActive(false);

            _afflictionBanner = AddAnchoredText(root, "Affliction Banner", 22, FontStyle.Bold,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-160f, 40f),
                new Vector2(160f, AbilitySlotWidth), TextAnchor.MiddleCenter,
                new Color32(255, 226, 120, 255), VerticalWrapMode.Overflow, HorizontalWrapMode.Overflow);
            AddShadow(_afflictionBanner.gameObject, new Color32(0, 0, 0, 230), new Vector2(2f, -2f));
            _afflictionBanner.gameObject.SetActive(false);

            _swingMeter = Group("Swing Meter", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -46f), new Vector2(SkillBookRowHeight, 5f), new Vector2(0.5f, 0.5f));
            var swingTrack = AddAnchoredImage(_swingMeter, "Track", new Color(0f, 0f, 0f, 0.55f),
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var swingFill = AddAnchoredImage(swingTrack, "Fill", IxdeZaUiTheme.HudGold,
                Vector2.zero, Vector2.one, new Vector2(1f, 1f), new Vector2(-1f, -1f));
            // Only the fill Image is kept. ShowSwingCharge and ShowBowDraw both drive this same
            // meter.
            _swingFill = swingFill.GetComponent<Image>();
            _swingMeter.gameObject.SetActive(false);

            // Target poise readout beneath the swing meter.
            _poiseMeter = Group("Poise Meter", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -54f), new Vector2(ControlsHintHeight, 5f), new Vector2(0.5f, 0.5f));
            var poiseTrack = AddAnchoredImage(_poiseMeter, "Track", new Color(0f, 0f, 0f, 0.55f),
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var poiseFill = AddAnchoredImage(poiseTrack, "Fill", PoiseInk,
                Vector2.zero, Vector2.one, new Vector2(1f, 1f), new Vector2(-1f, -1f));
            _poiseFill = poiseFill.GetComponent<Image>();
            _poiseMeter.gameObject.SetActive(false);

            _combatCallout = AddAnchoredText(root, "Combat Callout", 18, FontStyle.Bold,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-140f, 22f),
                new Vector2(140f, ControlsHintHeight), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudGold,
                VerticalWrapMode.Overflow, HorizontalWrapMode.Overflow);
            AddShadow(_combatCallout.gameObject, new Color32(0, 0, 0, 230), new Vector2(2f, -2f));
            _combatCallout.gameObject.SetActive(false);

            // Persistent afflictions: one icon + time-remaining cell each.
            _afflictionRow = Group("Affliction Icons", root, Vector2.zero, Vector2.zero,
                new Vector2(152f, 97f), new Vector2(490f, NeedStripHeight),
                new Vector2(0f, 1f));
            // Seven fixed cells are laid out at 70-unit steps, so cell 3 starts at x = 210. Each
            // cell holds a 2-unit timer bar along its bottom, a 22-unit icon at the left and a
            // time label to the right of the icon.
            for (int i = 0; i < 7; i++)
            {
                float x = i * 70f;
                var cell = AddAnchoredImage(_afflictionRow, "Affliction " + i, IxdeZaUiTheme.HudSurface,
                    Vector2.zero, Vector2.zero, new Vector2(x, 0f), new Vector2(x + AfflictionCellWidth, NeedStripHeight));
                AddOutline(cell.gameObject, IxdeZaUiTheme.HudBorder, new Vector2(1f, -1f));
                var timer = AddAnchoredImage(cell, "Timer", new Color(1f, 1f, 1f, 0.55f),
                    Vector2.zero, new Vector2(1f, 0f), new Vector2(2f, 1f), new Vector2(-2f, 3f));
                var icon = AddAnchoredImage(cell, "Icon", Color.white, Vector2.zero, Vector2.zero,
                    new Vector2(4f, 4f), new Vector2(26f, 26f));
                icon.GetComponent<Image>().preserveAspect = true;
                var value = AddAnchoredText(cell, "Time", KeyHintCapFontSize, FontStyle.Bold, Vector2.zero, Vector2.one,
                    new Vector2(28f, 0f), new Vector2(-2f, 0f), TextAnchor.MiddleCenter,
                    IxdeZaUiTheme.HudText, VerticalWrapMode.Overflow, HorizontalWrapMode.Overflow);
                AddShadow(value.gameObject, new Color32(0, 0, 0, 220), new Vector2(1f, -1f));
                // All four arrays are filled at the same index i, so one slot number addresses a
                // whole cell.
                _afflictionCells[i] = cell.gameObject;
                _afflictionIcons[i] = icon.GetComponent<Image>();
                _afflictionTimers[i] = timer.GetComponent<Image>();
                _afflictionTexts[i] = value;
                cell.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Creates a click-through RawImage that stretches over all of root. It starts fully
        /// transparent and stays invisible until its colour is changed.
        /// </summary>
        private RawImage FullScreenRaw(RectTransform root, string name)
        {
            var image = CreateObject(name, root, typeof(RawImage)).GetComponent<RawImage>();
            image.raycastTarget = false;
            image.color = Color.clear;
            var r = image.rectTransform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
            return image;
        }

        /// <summary>
        /// Shows the affliction icon row (breath first, then the given entries in order). Display-only:
        /// it caches what the caller passed in and never touches simulation state.
        /// </summary>
        public void ShowAfflictions(IReadOnlyList<IxdeZaAfflictionHudEntry> entries, float breath)
        {
            // Entries are copied before the null-widget check, so ShownAfflictions reflects the
            // last call even before the HUD is built. A null list simply clears the cache.
            _afflictions.Clear();
            if (entries != null)
                for (int i = 0; i < entries.Count; i++)
                    _afflictions.Add(entries[i]);
            _breath = breath;
            if (_afflictionRow == null) return;

            // Shift the row right past any visible need strips.
            float afflictionX = 22f
                + (HungerIconVisible ? 64f : 0f)
                + (ThirstIconVisible ? 64f : 0f) + 6f;
            _afflictionRow.anchoredPosition = new Vector2(afflictionX, _afflictionRow.anchoredPosition.y);

            int cells = 0;
            // Breath first.
            if (breath >= 0f && breath < 1f && cells < 7)
                ShowAfflictionCell(cells++, BreathSprite, Mathf.CeilToInt(breath * 10f).ToString(),
                    breath, breath < 0.3f ? IxdeZaUiTheme.Warning : IxdeZaUiTheme.HudText);
            // Entries beyond the free cells are dropped, so only six fit while breath is showing.
            for (int i = 0; i < _afflictions.Count && cells < 7; i++)
            {
                IxdeZaAfflictionHudEntry entry = _afflictions[i];
                // Infinite remaining time shows '!'. Otherwise seconds round up, so 2.1 shows
                // '3s', and more than one stack adds a prefix such as 'x2 '.
                string seconds = float.IsInfinity(entry.RemainingSeconds)
                    ? "!" : Mathf.CeilToInt(entry.RemainingSeconds) + "s";
                string label = entry.Stacks > 1 ? "x" + entry.Stacks + " " + seconds : seconds;
                ShowAfflictionCell(cells++, AfflictionSprite(entry.Look), label,
                    Mathf.Clamp01(entry.Fraction), AfflictionInk(entry.Look));
            }
            // Cells after the last one filled are hidden, so a shorter list leaves no stale icons.
            for (; cells < 7; cells++)
                if (_afflictionCells[cells] != null) _afflictionCells[cells].SetActive(false);
        }

        /// <summary>Swing-meter readout: the windup charge filling behind the crosshair.</summary>
        public void ShowSwingCharge(float charge)
        {
            if (_swingMeter == null) return;
            // The meter shows only while charge is below 0.999 and input is not captured, so a
            // full charge hides it.
            bool visible = charge < 0.999f && !InputCaptured;
            _swingMeter.gameObject.SetActive(visible);
            if (!visible) return;
            SetAnchoredFill(_swingFill, charge, 1f, 1f);
            _swingFill.color = charge >= CombatCalloutSeconds ? IxdeZaUiTheme.HudGold
                : new Color(0.85f, 0.85f, 0.85f, CombatCalloutSeconds);
        }

        /// <summary>Bow draw readout: the draw filling up toward full.</summary>
        public void ShowBowDraw(float draw)
        {
            if (_swingMeter == null) return;
            // Any non-negative draw shows the meter, and a negative draw hides it. The fill is at
            // least 0.02 so a draw that has just started is still visible. The colour is gold from
            // 0.95, light grey from 0.2 and dim grey below that.
            bool visible = draw >= 0f && !InputCaptured;
            _swingMeter.gameObject.SetActive(visible);
            if (!visible) return;
            SetAnchoredFill(_swingFill, Mathf.Max(0.02f, draw), 1f, 1f);
            _swingFill.color = draw >= 0.95f ? IxdeZaUiTheme.HudGold
                : draw >= 0.2f ? new Color(0.85f, 0.85f, 0.85f, CombatCalloutSeconds)
                : new Color(0.6f, 0.6f, 0.6f, 0.7f);
        }

        /// <summary>
        /// The aim target's remaining poise (1 = full), or a share under zero to hide the readout.
        /// While staggered the fill pulses in gold. Display-only.
        /// </summary>
        public void ShowTargetPoise(float share, bool staggered)
        {
            if (_poiseMeter == null) return;
            // A negative share or captured input hides the poise readout.
            bool visible = share >= 0f && !InputCaptured;
            _poiseMeter.gameObject.SetActive(visible);
            if (!visible) return;
            SetAnchoredFill(_poiseFill, share, 1f, 1f);
            if (staggered)
            {
                // Alpha swings between 0.65 and 1. Unscaled time keeps the pulse running while the
                // time scale is slowed or paused. |sin(10t)| repeats every π/10, about 0.31 s.
                float pulse = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 10f));
                Color gold = IxdeZaUiTheme.HudGold;
                _poiseFill.color = new Color(gold.r, gold.g, gold.b, pulse);
            }
            else _poiseFill.color = PoiseInk;
        }

        /// <summary>
        /// Shows a short combat phrase in the given colour and restarts its display hold.
        /// Empty text is ignored.
        /// </summary>
        public void ShowCombatCallout(string text, Color ink)
        {
            // Null or empty text returns early and leaves any current call-out unchanged.
            if (_combatCallout == null || string.IsNullOrEmpty(text)) return;
            _combatCallout.text = text;
            // The chosen colour is also kept in _combatCalloutInk, separately from the text's
            // colour.
            _combatCalloutInk = ink;
            _combatCallout.color = ink;
            // Each call restarts the hold by setting its end time from unscaled time.
            _combatCalloutUntil = Time.unscaledTime + CombatCalloutSeconds;
            _combatCallout.gameObject.SetActive(true);
        }

        /// <summary>The call-out currently shown; empty while it is hidden.</summary>
        public string CombatCalloutText =>
            _combatCallout != null && _combatCallout.gameObject.activeSelf ? _combatCallout.text : string.Empty;
    }
}
