/*
 * Builds several parts of the gameplay HUD from the player-UI snapshot and the active content
 * pack: resource bars for the status window, crafting and nourishment notes for an item, a
 * key-hint chip row, and hunger and thirst icons. The key-hint path runs RefreshKeyHints, then
 * CollectHudKeyHints, then RebuildKeyHints, which creates each chip through BuildKeyHintChip and
 * BuildKeyCap. The last inputs used for a rebuild are cached in the _keyHint* fields and compared
 * on each refresh. BuildKeyHints and BuildNeedIcons create their roots once, and RefreshKeyHints
 * and RenderNeedIcons return early until those roots exist.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        /// <summary>
        /// Returns an empty list when no snapshot has arrived. The builder holds a reference to the
        /// same list that is returned, so bars added through it end up in the result. Health and
        /// mana get a bar only when their Maximum is positive, and hunger and thirst only when the
        /// snapshot flags them. The mana label comes from localization, while the other labels are
        /// chosen inline by the vietnamese flag.
        /// </summary>
        private List<IxdeZaStatusBarView> StatusWindowBars(bool vietnamese)
        {
            var bars = new List<IxdeZaStatusBarView>(4);
            if (_latestSnapshot == null) return bars;
            var builder = new StatusBarBuilder { bars = bars };
            if (_latestSnapshot.Health.Maximum > 0)
                AddResourceBar(vietnamese ? "Máu" : "Health", _latestSnapshot.Health, IxdeZaUiTheme.HudHealth, ref builder);
            if (_latestSnapshot.Mana.Maximum > 0)
                AddResourceBar(_localization.Resolve(BuiltInLocalizationKeys.HudMana), _latestSnapshot.Mana, IxdeZaUiTheme.HudMana, ref builder);
            if (_latestSnapshot.HasHunger)
                AddResourceBar(vietnamese ? "Đói" : "Hunger", _latestSnapshot.Hunger, new Color32(196, 138, 58, 255), ref builder);
            if (_latestSnapshot.HasThirst)
                AddResourceBar(vietnamese ? "Khát" : "Thirst", _latestSnapshot.Thirst, new Color32(64, 164, 196, 255), ref builder);
            return bars;
        }

        /// <summary>
        /// Returns an empty string when there is no active pack, the key is invalid, or the key
        /// does not resolve to a valid handle. Otherwise it makes one pass over every crafting
        /// recipe that is not superseded. A recipe whose result is the item becomes a "made from"
        /// line. A recipe that consumes the item adds its product name to "used in" only once,
        /// because that list is checked for duplicates by display name.
        /// </summary>
        private string BuildItemNotes(ContentKey itemKey)
        {
            ContentHandle item = default;
            if (_playerUiActivePack == null || !itemKey.IsValid
                || !_playerUiActivePack.Content.TryResolve(itemKey, out item) || !item.IsValid)
            {
                return string.Empty;
            }
            // A null settings object counts as Vietnamese, so the Vietnamese strings are the
            // default here.
            bool vietnamese = _playerUiSettings == null || _playerUiSettings.Locale == LocaleId.Parse("vi-VN");
            FrozenContentRegistry content = _playerUiActivePack.Content;
            var madeFrom = new List<string>();
            var usedIn = new List<string>();
            foreach (ResolvedCraftingRecipeDefinition recipe in _playerUiActivePack.CraftingRecipes)
            {
                if (IsekaiMaterialContent.IsSupersededIn(content, content.GetDeclaration(recipe.Recipe).Key)) continue;
                // A recipe that both produces and consumes this item is listed only under "made
                // from", because of the continue below.
                if (recipe.ResultItem == item)
                {
                    var line = new StringBuilder();
                    // Each bucket carries an amount and an item, which are joined with " + ". For
                    // example, a result of 4 from two buckets at a station reads "2 A + 1 B  (at
                    // C)  → gives 4".
                    List<CraftingIngredientBucket> buckets = GroupCraftingIngredients(recipe.Ingredients);
                    for (int i = 0; i < buckets.Count; i++)
                    {
                        if (i > 0) line.Append(" + ");
                        line.Append(buckets[i].Amount).Append(' ').Append(ItemDisplayName(content.GetDeclaration(buckets[i].Item).Key));
                    }
                    if (recipe.RequiredStation.IsValid)
                    {
                        line.Append(vietnamese ? "  (tại " : "  (at ")
                            .Append(StationDisplayName(content.GetDeclaration(recipe.RequiredStation).Key)).Append(')');
                    }
                    // The yield suffix appears only for multi-unit results, so a single-output
                    // recipe has no "→" part.
                    if (recipe.ResultQuantity > 1)
                    {
                        line.Append(vietnamese ? "  → được " : "  → gives ").Append(recipe.ResultQuantity);
                    }
                    madeFrom.Add(line.ToString());
                    continue;
                }
                for (int i = 0; i < recipe.Ingredients.Count; i++)
                {
                    if (recipe.Ingredients[i].Item != item) continue;
                    string product = ItemDisplayName(content.GetDeclaration(recipe.ResultItem).Key);
                    if (!usedIn.Contains(product)) usedIn.Add(product);
                    // Only the first matching ingredient matters, since a recipe contributes at
                    // most one product name.
                    break;
                }
            }

            string notes = NourishmentLine(itemKey, vietnamese);
            // When both lines exist, the wear line goes first and a blank line separates it from
            // the nourishment line.
            string wear = IsekaiAccessoryContent.WearLine(itemKey, vietnamese);
            if (wear.Length > 0)
            {
                notes = notes.Length > 0 ? wear + "\n\n" + notes : wear;
            }
            // With no recipe links, the result is just the wear and nourishment text, which may be
            // empty.
            if (madeFrom.Count == 0 && usedIn.Count == 0) return notes;

            var builder = new StringBuilder(notes);
            if (notes.Length > 0) builder.Append("\n\n");
            if (usedIn.Count > 0)
            {
                // "Used to make" is sorted case-insensitively and capped at six entries. For
                // example, nine products show six bullets followed by "and 3 more".
                usedIn.Sort(StringComparer.CurrentCultureIgnoreCase);
                builder.Append(vietnamese ? "Dùng để làm:" : "Used to make:");
                int shown = Math.Min(usedIn.Count, 6);
                for (int i = 0; i < shown; i++) builder.Append("\n  • ").Append(usedIn[i]);
                if (usedIn.Count > shown)
                {
                    int rest = usedIn.Count - shown;
                    builder.Append("\n  ").Append(vietnamese ? "và " + rest + " món khác" : "and " + rest + " more");
                }
            }
            // "Made from" keeps recipe order and is capped at four. For example, five recipes show
            // four bullets followed by "and 1 more ways". It is separated from the "used in" block
            // by a blank line only when that block exists.
            if (madeFrom.Count > 0)
            {
                if (usedIn.Count > 0) builder.Append("\n\n");
                builder.Append(vietnamese ? "Làm từ:" : "Made from:");
                for (int i = 0; i < madeFrom.Count && i < 4; i++) builder.Append("\n  • ").Append(madeFrom[i]);
                if (madeFrom.Count > 4)
                {
                    int rest = madeFrom.Count - 4;
                    builder.Append("\n  ").Append(vietnamese ? "và " + rest + " cách khác" : "and " + rest + " more ways");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns an empty string when the item has no nourishment entry or when all three values
        /// are zero. For example, Hunger 3, Thirst 0 and Health -2 give "When eaten: +3 food  ·  -2
        /// health". Zero values are left out.
        /// </summary>
        public static string NourishmentLine(ContentKey itemKey, bool vietnamese)
        {
            if (!IsekaiProvisionContent.TryGetNourishment(itemKey, out IsekaiProvisionContent.Nourishment nourishment))
            {
                return string.Empty;
            }
            var parts = new List<string>(3);
            if (nourishment.Hunger != 0) parts.Add(Signed(nourishment.Hunger) + (vietnamese ? " no" : " food"));
            if (nourishment.Thirst != 0) parts.Add(Signed(nourishment.Thirst) + (vietnamese ? " nước" : " water"));
            if (nourishment.Health != 0) parts.Add(Signed(nourishment.Health) + (vietnamese ? " máu" : " health"));
            if (parts.Count == 0) return string.Empty;
            return (vietnamese ? "Khi ăn: " : "When eaten: ") + string.Join("  ·  ", parts);
        }

        /// <summary>
        /// Only positive values get an explicit "+". Negative values already carry their minus sign
        /// from ToString.
        /// </summary>
        private static string Signed(int value) => (value > 0 ? "+" : string.Empty) + value.ToString();

        /// <summary>
        /// For a key like "ns:voxel/bench", this first tries the matching "ns:item/bench" key and
        /// uses the item's display name if that key resolves in the pack. Otherwise it falls back
        /// to the text after the last slash, or the whole value if there is no slash. The
        /// requirement voxel &gt; 0 rules out a key with nothing before ":voxel/", and 7 is the
        /// length of ":voxel/". The pack is not null-checked here; BuildItemNotes calls this only
        /// after its own null check.
        /// </summary>
        private string StationDisplayName(ContentKey station)
        {
            string value = station.Value;
            int voxel = value.IndexOf(":voxel/", StringComparison.Ordinal);
            if (voxel > 0
                && ContentKey.TryParse(value.Substring(0, voxel) + ":item/" + value.Substring(voxel + 7), out ContentKey itemKey)
                && _playerUiActivePack.Content.TryResolve(itemKey, out ContentHandle handle)
                && handle.IsValid)
            {
                return ItemDisplayName(itemKey);
            }
            int slash = value.LastIndexOf('/');
            return slash < 0 ? value : value.Substring(slash + 1);
        }

        // Key hints: a chip row near the bottom edge, hidden while a panel or modal owns the screen.
        // Its content tracks the active bindings / locale (RefreshKeyHints); the typed chips and the
        // session's objective line are rebuilt at most once per (bindings, locale, session text,
        // feature set, width) key, so the call on every snapshot is an identity comparison in
        // steady state.
        private void BuildKeyHints(RectTransform root)
        {
            // The row is anchored to the bottom-left corner at an offset of 22,16, with a starting
            // size that RebuildKeyHints later overwrites. It starts hidden until RefreshKeyHints
            // decides whether it is visible.
            _keyHintRect = Group("Key Hints", root, Vector2.zero, Vector2.zero,
                new Vector2(22f, 16f), new Vector2(240f, 26f), Vector2.zero);
            Image background = _keyHintRect.gameObject.AddComponent<Image>();
            background.sprite = IxdeZaUiSprites.Plate;
            background.type = Image.Type.Sliced;
            Color surface = IxdeZaUiTheme.SystemSurface;
            background.color = new Color(surface.r, surface.g, surface.b, 0.55f);
            // The background is translucent at 0.55 alpha and does not block raycasts, so clicks
            // pass through the hint row.
            background.raycastTarget = false;
            _keyHintRect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reports zero while the row is hidden, even though _keyHintChips may still hold the chips
        /// from the last rebuild.
        /// </summary>
        public int KeyHintCount => _keyHintRect != null && _keyHintRect.gameObject.activeSelf
            ? _keyHintChips.Count
            : 0;

        /// <summary>
        /// The hint row as plain text; empty while a modal or another gameplay panel owns the screen.
        /// </summary>
        public string KeyHintPanelText => _keyHintRect != null && _keyHintRect.gameObject.activeSelf
            ? _keyHintPanelText
            : string.Empty;

        private void RefreshKeyHints()
        {
            if (_keyHintRect == null) return;
            // The row shows only when no panel is open, the formula modal is closed, and neither
            // story nor authoring input is captured.
            bool visible = _activePanel == IxdeZaGameplayPanel.None
                && !_formulaModalOpen
                && !_storyInputCaptured
                && !_authoringInputCaptured;

            // The row is rebuilt only on a change of its inputs, so steady-state frames stay allocation
            // free; binding edits go through a new profile instance, so identity is a valid key.
            bool vietnamese = HudVietnamese;
            // The bit mask mirrors the optional entries in CollectHudKeyHints: quests 1, market 2,
            // map 4, character 8 and spells 16. For example, quests plus an active market gives 3,
            // and any change to it forces a rebuild.
            int featureFlags = (SupportsPanel(IxdeZaGameplayPanel.Quests) ? 1 : 0)
                | (_currentMarketKey.IsValid ? 2 : 0)
                | (!_sharedWorld && (_regionalMapSession != null) ? 4 : 0)
                | (_characterSession != null ? 8 : 0)
                | (SupportsPanel(IxdeZaGameplayPanel.Spells) ? 16 : 0);
            // Rounding to an int lets width changes under half a pixel compare equal, so they do
            // not trigger a rebuild.
            int maxWidth = Mathf.RoundToInt(KeyHintMaxWidth());
            bool changed = !ReferenceEquals(_keyHintBindings, _inputBindings)
                || _keyHintVietnamese != vietnamese
                || _keyHintSessionLine != _keyHint
                || _keyHintFlags != featureFlags
                || _keyHintWidth != maxWidth;
            // Visibility is applied before the change check. While the row is hidden the cache is
            // not updated, so changes made during that time still differ from the cache and are
            // rebuilt on the next visible refresh.
            if (_keyHintRect.gameObject.activeSelf != visible)
            {
                _keyHintRect.gameObject.SetActive(visible);
            }
            if (!visible) return;
            if (!changed) return;

            _keyHintBindings = _inputBindings;
            _keyHintVietnamese = vietnamese;
            _keyHintSessionLine = _keyHint;
            _keyHintFlags = featureFlags;
            _keyHintWidth = maxWidth;
            RebuildKeyHints(CollectHudKeyHints(vietnamese), maxWidth);
        }

        /// <summary>
        /// Chips wrap to a second row only when a row overflows the straits between the items
        /// toggle and the compass, so the widest-locale labels never bleed into either control.
        /// </summary>
        private float KeyHintMaxWidth()
        {
            // Falls back to a width of 1920 when the safe area is missing or has zero width. The
            // deducted width is half the items rect, or 276 when that rect is missing. For
            // example, with a 1920 safe area and a 552-wide items rect: 960 - 276 - 22 - 16 = 646.
            // The result is then clamped to the range 200 to 760.
            float screenWidth = 1920f;
            if (UiRoot != null && UiRoot.SafeArea != null && UiRoot.SafeArea.rect.width > 0f)
            {
                screenWidth = UiRoot.SafeArea.rect.width;
            }
            const float compassInset = 22f;
            float compassWidth = _itemsRect != null && _itemsRect.rect.width > 0f
                ? _itemsRect.rect.width * 0.5f
                : 276f;
            return Mathf.Clamp(screenWidth * 0.5f - compassWidth - compassInset - 16f, 200f, 760f);
        }

        private List<KeyHintEntry> CollectHudKeyHints(bool vietnamese)
        {
            // Uses the default profile when no bindings are set, so the caps still have labels.
            IxdeZaGameplayInputBindingProfile bindings = _inputBindings ?? IxdeZaGameplayInputBindingProfile.Default;
            var entries = new List<KeyHintEntry>(16)
            {
                new KeyHintEntry(vietnamese ? "Di chuyển" : "Move", MoveKeyCaps(bindings)),
                new KeyHintEntry(vietnamese ? "Nhảy" : "Jump", KeyCaps(bindings, IxdeZaGameplayInputAction.Jump)),
                new KeyHintEntry(vietnamese ? "Chạy" : "Sprint", KeyCaps(bindings, IxdeZaGameplayInputAction.Sprint)),
                new KeyHintEntry(vietnamese ? "Đánh / đào" : "Attack / mine", new[] { vietnamese ? "Chuột trái" : "LMB" }),
                new KeyHintEntry(vietnamese ? "Dùng / đặt" : "Use / place", new[] { vietnamese ? "Chuột phải" : "RMB" }),
                new KeyHintEntry(vietnamese ? "Túi đồ" : "Bag", KeyCaps(bindings, IxdeZaGameplayInputAction.Inventory)),
                new KeyHintEntry(vietnamese ? "Menu" : "Menu", KeyCaps(bindings, IxdeZaGameplayInputAction.Escape)),
            };
            // Status goes in at index 6, just before Menu. The session hint, Quests and Spells are
            // each inserted at Count - 1, so they also land before Menu in that order. Help,
            // Pointer and Market or Map are appended after Menu.
            if (_characterSession != null) entries.Insert(6, new KeyHintEntry(vietnamese ? "Trạng thái" : "Status", KeyCaps(bindings, IxdeZaGameplayInputAction.Character)));
            if (TryParseSessionKeyHint(_keyHint, out KeyHintEntry sessionHint)) entries.Insert(entries.Count - 1, sessionHint);
            if (SupportsPanel(IxdeZaGameplayPanel.Quests)) entries.Insert(entries.Count - 1, new KeyHintEntry(vietnamese ? "Nhiệm vụ" : "Quests", KeyCaps(bindings, IxdeZaGameplayInputAction.Quests)));
            if (SupportsPanel(IxdeZaGameplayPanel.Spells)) entries.Insert(entries.Count - 1, new KeyHintEntry(vietnamese ? "Sổ phép" : "Spells", KeyCaps(bindings, IxdeZaGameplayInputAction.Spells)));
            entries.Add(new KeyHintEntry(vietnamese ? "Trợ giúp" : "Help", KeyCaps(bindings, IxdeZaGameplayInputAction.Help)));
            entries.Add(new KeyHintEntry(vietnamese ? "Hiện chuột" : "Pointer", KeyCaps(bindings, IxdeZaGameplayInputAction.PointerMode)));
            // Market and Map share one action, and Market wins when both would apply.
            if (_currentMarketKey.IsValid) entries.Add(new KeyHintEntry(vietnamese ? "Chợ" : "Market", KeyCaps(bindings, IxdeZaGameplayInputAction.MapOrMarket)));
            else if (!_sharedWorld && _regionalMapSession != null) entries.Add(new KeyHintEntry(vietnamese ? "Bản đồ" : "Map", KeyCaps(bindings, IxdeZaGameplayInputAction.MapOrMarket)));
            return entries;
        }

        /// <summary>
        /// Expects "keys • label" and splits at the first bullet. The bullet may not be the first
        /// or last character. For example, "F • Talk" becomes the label "Talk" with a single cap
        /// "F". The key text is kept as one cap and is not split.
        /// </summary>
        private static bool TryParseSessionKeyHint(string line, out KeyHintEntry entry)
        {
            entry = default;
            if (string.IsNullOrWhiteSpace(line)) return false;
            int separator = line.IndexOf('•');
            if (separator <= 0 || separator >= line.Length - 1) return false;
            string keys = line.Substring(0, separator).Trim();
            string label = line.Substring(separator + 1).Trim();
            if (keys.Length == 0 || label.Length == 0) return false;
            entry = new KeyHintEntry(label, new[] { keys });
            return true;
        }

        private static string[] MoveKeyCaps(IxdeZaGameplayInputBindingProfile bindings) => new[]
        {
            KeyCapText(bindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveForward)),
            KeyCapText(bindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveLeft)),
            KeyCapText(bindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveBackward)),
            KeyCapText(bindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveRight)),
        };

        /// <summary>
        /// A combined label is split on " + " into separate caps, each shortened by KeyCapText. For
        /// example, "LeftControl + Minus" gives the caps "LeftControl" and "-".
        /// </summary>
        private static string[] KeyCaps(IxdeZaGameplayInputBindingProfile bindings, IxdeZaGameplayInputAction action)
        {
            string[] parts = bindings.GetDisplayLabel(action).Split(new[] { " + " }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) parts[i] = KeyCapText(parts[i]);
            return parts;
        }

        /// <summary>
        /// Known names map to short glyphs by exact, case-sensitive match. Names starting with
        /// "Numpad" become "Num " plus the remainder, so "Numpad5" becomes "Num 5". Any other name
        /// is returned unchanged.
        /// </summary>
        private static string KeyCapText(string key)
        {
            switch (key)
            {
                case "Escape": return "Esc";
                case "UpArrow": return "↑";
                case "DownArrow": return "↓";
                case "LeftArrow": return "←";
                case "RightArrow": return "→";
                case "Backquote": return "`";
                case "Minus": return "-";
                case "Equals": return "=";
                case "Comma": return ",";
                case "Period": return ".";
                case "Slash": return "/";
                case "Semicolon": return ";";
                case "Quote": return "'";
                case "LeftBracket": return "[";
                case "RightBracket": return "]";
                case "Backslash": return "\\";
                case "Backspace": return "⌫";
            }
            return key.StartsWith("Numpad", StringComparison.Ordinal) ? "Num " + key.Substring(6) : key;
        }

        private void RebuildKeyHints(List<KeyHintEntry> entries, float maxWidth)
        {
            // Every previous chip is destroyed first, because each rebuild creates all chips anew.
            for (int i = 0; i < _keyHintChips.Count; i++) DestroyHudObject(_keyHintChips[i]);
            _keyHintChips.Clear();

            // Chips fill at most two rows. Each chip is built before placement so that its
            // measured width decides where it goes.
            float maxRow = maxWidth - 6f;
            var rows = new List<List<(GameObject Chip, float Width)>> { new List<(GameObject, float)>() };
            var rowWidths = new List<float> { 0f };
            var textRow = new StringBuilder();
            for (int i = 0; i < entries.Count; i++)
            {
                GameObject chip = BuildKeyHintChip(entries[i], out float chipWidth);
                int row = rows.Count - 1;
                float projected = rows[row].Count == 0 ? chipWidth : rowWidths[row] + KeyHintChipGap + chipWidth;
                // When the chip would overflow the current row, it is destroyed and skipped if the
                // row is empty, if this is already the second row, or if the chip alone is wider
                // than a row. A narrower entry later in the list can still fit, and a skipped
                // entry is also left out of the panel text.
                if (projected > maxRow)
                {
                    if (rows[row].Count == 0 || rows.Count >= 2 || chipWidth > maxRow)
                    {
                        DestroyHudObject(chip);
                        continue;
                    }
                    rows.Add(new List<(GameObject, float)>());
                    rowWidths.Add(0f);
                    row++;
                    projected = chipWidth;
                }
                rows[row].Add((chip, chipWidth));
                rowWidths[row] = projected;
                _keyHintChips.Add(chip);
                if (textRow.Length > 0) textRow.Append(" · ");
                textRow.Append(string.Join(" ", entries[i].Keys)).Append(' ').Append(entries[i].Label);
            }
            _keyHintPanelText = textRow.ToString();

            // A new row always gets a chip right away, so only the initial row can be empty. A row
            // count of zero therefore means no chip fitted, and the rect collapses to zero size.
            int rowCount = rows[rows.Count - 1].Count == 0 ? rows.Count - 1 : rows.Count;
            if (rowCount <= 0)
            {
                _keyHintRect.sizeDelta = Vector2.zero;
                return;
            }
            float totalWidth = 0f;
            for (int row = 0; row < rowCount; row++) totalWidth = Mathf.Max(totalWidth, rowWidths[row]);
            const float rowHeight = 20f;
            const float rowGap = 3f;
            const float padding = 6f;
            // For example, two rows give a height of 6 + 2·20 + 3 = 49. The width is the widest
            // row plus 10, rounded up.
            float height = padding + rowCount * rowHeight + (rowCount - 1) * rowGap;
            _keyHintRect.sizeDelta = new Vector2(Mathf.Ceil(totalWidth + padding + 4f), height);
            for (int row = 0; row < rowCount; row++)
            {
                // Chips use a bottom-left pivot, so the first row is placed highest. With two
                // rows, row 0 sits at y = 49 - 3 - 20 = 26 and row 1 at 26 - 23 = 3.
                float y = height - padding * 0.5f - rowHeight - row * (rowHeight + rowGap);
                float x = padding - 1f;
                foreach ((GameObject chip, float width) in rows[row])
                {
                    RectTransform cr = (RectTransform)chip.transform;
                    cr.anchorMin = cr.anchorMax = cr.pivot = Vector2.zero;
                    cr.anchoredPosition = new Vector2(x, y);
                    cr.sizeDelta = new Vector2(width, rowHeight);
                    x += width + KeyHintChipGap;
                }
            }
        }

        /// <summary>
        /// Key caps are laid out left to right with 2 px between them, followed by a 5 px gap and
        /// the label. The label starts 200 wide and is then trimmed to its preferred width, and its
        /// right edge is reported as the chip width. The chip's own rect is positioned and sized
        /// later by RebuildKeyHints.
        /// </summary>
        private GameObject BuildKeyHintChip(KeyHintEntry entry, out float width)
        {
            GameObject chip = CreateObject("Key Hint " + entry.Label, _keyHintRect);
            const float rowHeight = 20f;
            float x = 0f;
            for (int i = 0; i < entry.Keys.Length; i++)
            {
                if (i > 0) x += 2f;
                x += BuildKeyCap(chip.transform, entry.Keys[i], x, rowHeight, KeyHintCapFontSize);
            }
            x += 5f;
            Text label = AddAnchoredText(chip.transform, "Label", KeyHintFontSize, FontStyle.Normal,
                Vector2.zero, Vector2.zero, new Vector2(x, 0f), new Vector2(x + 200f, rowHeight),
                TextAnchor.MiddleLeft, IxdeZaUiTheme.HudText, VerticalWrapMode.Overflow);
            label.text = entry.Label;
            AddShadow(label.gameObject, new Color32(0, 0, 0, 220), new Vector2(1f, -1f));
            width = x + Mathf.Ceil(label.preferredWidth);
            label.rectTransform.offsetMax = new Vector2(width, rowHeight);
            return chip;
        }

        private float BuildKeyCap(Transform parent, string key, float x, float rowHeight, int fontSize)
        {
            RectTransform cap = AddAnchoredImage(parent, "Key " + key, IxdeZaUiTheme.HudSurfaceRaised,
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            Image capImage = cap.GetComponent<Image>();
            capImage.sprite = IxdeZaUiSprites.Plate;
            capImage.type = Image.Type.Sliced;
            AddOutline(cap.gameObject, IxdeZaUiTheme.HudBorderBright, new Vector2(1f, -1f));
            Text text = AddAnchoredText(cap, "Key Text", fontSize, FontStyle.Bold,
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
                TextAnchor.MiddleCenter, IxdeZaUiTheme.TextBright);
            text.text = key;
            // A cap is at least 20 wide and otherwise fits its text plus 10. It is inset 1 px at
            // the top and bottom of the row.
            float width = Mathf.Max(20f, Mathf.Ceil(text.preferredWidth) + 10f);
            cap.offsetMin = new Vector2(x, 1f);
            cap.offsetMax = new Vector2(x + width, rowHeight - 1f);
            return width;
        }

        /// <summary>
        /// Null targets are ignored. The object is deactivated first so it disappears at once,
        /// since Destroy in play mode takes effect only at the end of the frame. Outside play mode,
        /// DestroyImmediate is used instead.
        /// </summary>
        private static void DestroyHudObject(GameObject target)
        {
            if (target == null) return;
            target.SetActive(false);
            if (Application.isPlaying) Destroy(target);
            else DestroyImmediate(target);
        }

        // Hunger / thirst as two small status icons. Each icon is an empty drumstick / water drop
        // with a white fill image drained to the normalized need, shown only when the session tracks
        // that need (RenderNeedIcons), so content without those needs keeps the plain HUD.
        public bool HungerIconVisible => _hungerNeed != null && _hungerNeed.activeSelf;
        public bool ThirstIconVisible => _thirstNeed != null && _thirstNeed.activeSelf;
        /// <summary>
        /// While the cells are unbuilt, these accessors report an empty value text and a zero fill.
        /// </summary>
        public string HungerIconValue => _hungerNeedValue == null ? string.Empty : _hungerNeedValue.text;
        public string ThirstIconValue => _thirstNeedValue == null ? string.Empty : _thirstNeedValue.text;
        public float HungerIconFill => _hungerNeedFill == null ? 0f : _hungerNeedFill.fillAmount;
        public float ThirstIconFill => _thirstNeedFill == null ? 0f : _thirstNeedFill.fillAmount;

        /// <summary>
        /// The strip hangs from its top-left pivot at 22,97 above the bottom-left corner. It is
        /// wide enough for two cells with a 4 px gap, and both cells start hidden until
        /// RenderNeedIcons runs.
        /// </summary>
        private void BuildNeedIcons(RectTransform root)
        {
            _needStripRect = Group("Survival Need Icons", root, Vector2.zero, Vector2.zero,
                new Vector2(22f, 97f),
                new Vector2(NeedCellWidth * 2f + 4f, NeedStripHeight), new Vector2(0f, 1f));
            _hungerNeed = BuildNeedCell(_needStripRect, "Hunger Icon", 0f, DrumstickSprite,
                out _hungerNeedFill, out _hungerNeedValue);
            _thirstNeed = BuildNeedCell(_needStripRect, "Thirst Icon", NeedCellWidth + 4f, WaterDropSprite,
                out _thirstNeedFill, out _thirstNeedValue);
            _hungerNeed.SetActive(false);
            _thirstNeed.SetActive(false);
        }

        /// <summary>
        /// Each cell stacks a background, a dim copy of the icon, and a white copy in the same 26
        /// px rect. The white copy is added later, so it draws on top. Its vertical fill from the
        /// bottom means fillAmount 0.5 shows the lower half of the icon over the dim copy. The
        /// value text fills the area to the right of the icon.
        /// </summary>
        private GameObject BuildNeedCell(RectTransform strip, string name, float x, Sprite sprite,
            out Image fill, out Text value)
        {
            RectTransform cell = AddAnchoredImage(strip, name, IxdeZaUiTheme.HudSurface,
                Vector2.zero, Vector2.zero, new Vector2(x, 0f), new Vector2(x + NeedCellWidth, NeedStripHeight));
            AddOutline(cell.gameObject, IxdeZaUiTheme.HudBorder, new Vector2(1f, -1f));
            float inset = 2f;
            Image empty = AddAnchoredImage(cell, name + " Empty", new Color(0.22f, 0.22f, 0.26f, 0.85f),
                Vector2.zero, Vector2.zero, new Vector2(inset + 1f, inset), new Vector2(inset + 1f + 26f, inset + 26f)).GetComponent<Image>();
            empty.sprite = sprite;
            empty.preserveAspect = true;
            RectTransform fillRect = AddAnchoredImage(cell, name + " Fill", Color.white,
                Vector2.zero, Vector2.zero, new Vector2(inset + 1f, inset), new Vector2(inset + 1f + 26f, inset + 26f));
            fill = fillRect.GetComponent<Image>();
            fill.sprite = sprite;
            fill.preserveAspect = true;
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical;
            fill.fillOrigin = (int)Image.OriginVertical.Bottom;
            fill.fillAmount = 1f;
            value = AddAnchoredText(cell, name + " Value", 14, FontStyle.Bold,
                Vector2.zero, Vector2.one, new Vector2(inset + 26f + 3f, 0f), new Vector2(-4f, 0f),
                TextAnchor.MiddleCenter, IxdeZaUiTheme.HudText);
            AddShadow(value.gameObject, new Color32(0, 0, 0, 220), new Vector2(1f, -1f));
            return cell.gameObject;
        }

        private void RenderNeedIcons(IxdeZaPlayerUiSnapshot snapshot)
        {
            if (_needStripRect == null) return;
            RenderNeedIcon(_hungerNeed, _hungerNeedFill, _hungerNeedValue, snapshot.HasHunger, snapshot.Hunger);
            RenderNeedIcon(_thirstNeed, _thirstNeedFill, _thirstNeedValue, snapshot.HasThirst, snapshot.Thirst);
            // The thirst cell slides to the strip's start when there is no hunger cell beside it.
            if (_thirstNeed != null)
            {
                RectTransform thirstRect = (RectTransform)_thirstNeed.transform;
                // Hunger sits at x 0, so thirst sits at NeedCellWidth + 4 when hunger is shown and
                // at x 0 when it is not.
                float start = snapshot.HasHunger ? (NeedCellWidth + 4f) : 0f;
                thirstRect.offsetMin = new Vector2(start, thirstRect.offsetMin.y);
                thirstRect.offsetMax = new Vector2(start + NeedCellWidth, thirstRect.offsetMax.y);
            }
        }

        /// <summary>
        /// Hidden needs return right after deactivating the cell. The fill is the normalized value
        /// clamped to 0..1, or 0 when Maximum is not positive. The value text is formatted with the
        /// invariant culture. When Current is at or below NeedLowThreshold, only the number turns
        /// to the warning color, and the fill stays white.
        /// </summary>
        private static void RenderNeedIcon(GameObject cell, Image fill, Text value, bool shown, IxdeZaResourceUiSnapshot need)
        {
            if (cell == null) return;
            cell.SetActive(shown);
            if (!shown) return;
            fill.fillAmount = need.Maximum > 0 ? Mathf.Clamp01(need.Normalized) : 0f;
            value.text = need.Current.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool low = need.Current <= NeedLowThreshold;
            value.color = low ? IxdeZaUiTheme.Warning : IxdeZaUiTheme.HudText;
            fill.color = Color.white;
        }
    }
}
