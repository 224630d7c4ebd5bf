/*
 * Two immutable view records describe loadout slots and learned spells, and a panel turns them
 * into text lines and buttons. Bind copies both lists, records the page and the workshop flag, and
 * moves SelectedSlot onto the current page before rebuilding. Each rebuild disposes the old button
 * handles and destroys the old content before laying out new rows. The panel changes no game
 * state: its buttons raise events carrying a slot index or a content key, except that picking a
 * slot only updates SelectedSlot and redraws. Static helpers map element names to orb colours and
 * glyphs and lazily create cached one-pixel white sprites.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace IxdeZa.UI
{
    /// <summary>
    /// One loadout slot as displayed. Slot is its absolute index across all pages.
    /// </summary>
    public sealed class IxdeZaSpellBookSlotUi
    {
        public IxdeZaSpellBookSlotUi(
            int slot,
            string keyLabel,
            string name,
            string element,
            int cost,
            string state,
            bool ready,
            bool ownMade,
            ContentKey abilityKey = default)
        {
            Slot = slot;
            // KeyLabel and State default to empty so label building never meets null. Name and
            // Element are stored as given.
            KeyLabel = keyLabel ?? string.Empty;
            Name = name;
            Element = element;
            Cost = cost;
            State = state ?? string.Empty;
            Ready = ready;
            OwnMade = ownMade;
            AbilityKey = abilityKey;
        }

        public int Slot { get; }
        public string KeyLabel { get; }
        public string Name { get; }
        public string Element { get; }
        public int Cost { get; }
        public string State { get; }
        public bool Ready { get; }
        public bool OwnMade { get; }
        public ContentKey AbilityKey { get; }
        /// <summary>
        /// A slot counts as empty when Name is null or "", which switches its button to the
        /// "(empty)" text without cost or state.
        /// </summary>
        public bool Empty => string.IsNullOrEmpty(Name);
    }

    /// <summary>
    /// One learned spell as listed in the book. Every string except Element is normalised to
    /// non-null.
    /// </summary>
    public sealed class IxdeZaSpellBookEntryUi
    {
        public IxdeZaSpellBookEntryUi(
            string id,
            ContentKey key,
            string name,
            string element,
            int cost,
            string description,
            string cooldown,
            string mastery,
            float masteryFill,
            bool ownMade)
        {
            Id = id ?? string.Empty;
            Key = key;
            Name = name ?? string.Empty;
            Element = element;
            Cost = cost;
            Description = description ?? string.Empty;
            Cooldown = cooldown ?? string.Empty;
            Mastery = mastery ?? string.Empty;
            // Clamped to 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
            MasteryFill = Mathf.Clamp01(masteryFill);
            OwnMade = ownMade;
        }

        public string Id { get; }
        public ContentKey Key { get; }
        public string Name { get; }
        public string Element { get; }
        public int Cost { get; }
        public string Description { get; }
        public string Cooldown { get; }
        public string Mastery { get; }
        public float MasteryFill { get; }
        public bool OwnMade { get; }
        /// <summary>
        /// Only spells with a valid key get an equip button.
        /// </summary>
        public bool CanEquip => Key.IsValid;
    }

    /// <summary>
    /// The spell book window: the six loadout slots on two pages of three, the learned spells with
    /// cost and mastery, and the buttons to equip, turn the page, open the workshop and close.
    /// A learned spell is equipped into the selected slot of the current page.
    /// </summary>
    public sealed class IxdeZaSpellBookPanel : MonoBehaviour
    {
        private static Sprite _ringSprite;
        private static Sprite _circleSprite;
        /// <summary>
        /// Handles for the buttons of the current build. Rebuild disposes them all before creating
        /// new ones.
        /// </summary>
        private readonly List<IxdeZaUiButtonHandle> _buttons = new List<IxdeZaUiButtonHandle>();
        private RectTransform _content;
        private IReadOnlyList<IxdeZaSpellBookSlotUi> _slots = Array.Empty<IxdeZaSpellBookSlotUi>();
        private IReadOnlyList<IxdeZaSpellBookEntryUi> _entries = Array.Empty<IxdeZaSpellBookEntryUi>();
        private string _manaLine;
        /// <summary>
        /// Page index. Page p shows the slots numbered 3p to 3p+2.
        /// </summary>
        private int _page;
        private bool _workshop;
        private bool _vietnamese;

        public event Action CloseRequested;
        /// <summary>
        /// Carries the selected slot index and the spell key. The panel does not change the loadout
        /// itself.
        /// </summary>
        public event Action<int, ContentKey> EquipRequested;
        public event Action CyclePageRequested;
        public event Action WorkshopRequested;

        /// <summary>The loadout slot a learned spell is equipped into.</summary>
        public int SelectedSlot { get; private set; }
        public IReadOnlyList<IxdeZaSpellBookSlotUi> Slots => _slots;
        public IReadOnlyList<IxdeZaSpellBookEntryUi> Entries => _entries;

        /// <summary>Placeholder art for an empty ability orb.</summary>
        public static Sprite RingSprite => _ringSprite != null ? _ringSprite : (_ringSprite = BlankSprite("Spell Ring"));

        /// <summary>Placeholder art for a filled ability orb and its cooldown sweep.</summary>
        public static Sprite CircleSprite => _circleSprite != null ? _circleSprite : (_circleSprite = BlankSprite("Spell Circle"));

        /// <summary>Orb colour of an element; own-made formula spells share one colour.</summary>
        public static Color ElementColor(string element, bool formula)
        {
            // The formula check comes first, so own-made spells get this colour whatever their
            // element. An unmatched element falls to the Gold colour.
            if (formula) return new Color32(190, 140, 255, 255);
            switch (element)
            {
                case "Hỏa": return new Color32(255, 128, 72, 255);
                case "Phong": return new Color32(140, 226, 160, 255);
                case "Quang": return new Color32(255, 232, 140, 255);
                case "Băng": return new Color32(140, 210, 255, 255);
                case "Thạch": return new Color32(196, 170, 120, 255);
                case "Huyền": return new Color32(170, 150, 255, 255);
                default: return IxdeZaUiTheme.Gold;
            }
        }

        /// <summary>Glyph drawn on the orb of an element.</summary>
        public static string ElementGlyph(string element, bool formula)
        {
            // Own-made spells use one shared glyph. Unmatched elements get the default star.
            if (formula) return "◈";
            switch (element)
            {
                case "Hỏa": return "火";
                case "Phong": return "風";
                case "Quang": return "光";
                case "Băng": return "氷";
                case "Thạch": return "石";
                case "Huyền": return "玄";
                default: return "✦";
            }
        }

        public void Bind(
            IReadOnlyList<IxdeZaSpellBookSlotUi> slots,
            IReadOnlyList<IxdeZaSpellBookEntryUi> entries,
            string manaLine,
            int page,
            bool workshopAvailable,
            bool vietnamese)
        {
            // Copies, because the HUD refills its lists in place.
            _slots = new List<IxdeZaSpellBookSlotUi>(slots ?? Array.Empty<IxdeZaSpellBookSlotUi>());
            _entries = new List<IxdeZaSpellBookEntryUi>(entries ?? Array.Empty<IxdeZaSpellBookEntryUi>());
            _manaLine = manaLine ?? string.Empty;
            _page = page;
            _workshop = workshopAvailable;
            _vietnamese = vietnamese;
            // Example: page 1 gives first 3. A SelectedSlot of 0 moves to 3, while 4 stays, so the
            // selection always lies on the shown page.
            int first = page * 3;
            if (SelectedSlot < first || SelectedSlot >= first + 3) SelectedSlot = first;
            Rebuild();
        }

        private void Rebuild()
        {
            // Old handles are disposed before their objects are destroyed with the content below.
            foreach (var button in _buttons) button.Dispose();
            _buttons.Clear();
            if (_content != null) DestroyImmediate(_content.gameObject);
            // The content gets a fresh layout group on each rebuild, with default settings and no
            // size fitter.
            var contentObject = new GameObject("Spell Book Content", typeof(RectTransform), typeof(VerticalLayoutGroup));
            contentObject.transform.SetParent(transform, false);
            _content = (RectTransform)contentObject.transform;
            _content.anchorMin = new Vector2(0.5f, 0.5f);
            _content.anchorMax = new Vector2(0.5f, 0.5f);
            // Fixed 720 by 560, centred in the panel by the centre anchors.
            _content.sizeDelta = new Vector2(720f, 560f);

            AddText(_vietnamese ? "Sách phép" : "Spell book", 20, FontStyle.Bold);
            AddText(_manaLine, 14, FontStyle.Normal);
            int first = _page * 3;
            foreach (var slot in _slots)
            {
                // Shows only the three slots of the current page. Slots from other pages are
                // skipped.
                if (slot.Slot < first || slot.Slot >= first + 3) continue;
                int index = slot.Slot;
                // Example: key "1", a spell named Spark, cost 12 and state Ready gives "[1] Spark
                // 12 MP  Ready". The arrow is added when this is the selected slot.
                string label = "[" + slot.KeyLabel + "] " + (slot.Empty ? (_vietnamese ? "(trống)" : "(empty)") : slot.Name)
                    + (slot.Empty ? string.Empty : "  " + slot.Cost + " MP  " + slot.State)
                    + (index == SelectedSlot ? "  ◀" : string.Empty);
                // Selecting rebuilds at once, so the arrow marker and the slot number on every
                // equip button follow the new choice.
                AddButton(label, () => { SelectedSlot = index; Rebuild(); }, true);
            }

            foreach (var entry in _entries)
            {
                AddText(entry.Name + (string.IsNullOrEmpty(entry.Element) ? string.Empty : " · " + entry.Element)
                    + "  " + entry.Cost + " MP", 15, FontStyle.Bold);
                if (entry.Description.Length > 0) AddText(entry.Description, 13, FontStyle.Normal);
                if (entry.Mastery.Length > 0) AddText(entry.Mastery, 13, FontStyle.Italic);
                // Spells without a valid key are listed but get no equip button.
                if (entry.CanEquip)
                {
                    // Copied into a local, so each button's closure holds its own entry's key.
                    ContentKey key = entry.Key;
                    // The label shows SelectedSlot plus one as a one-based number. The click
                    // handler reads SelectedSlot when clicked.
                    AddButton((_vietnamese ? "Gắn vào ô " : "Equip in slot ") + (SelectedSlot + 1) + ": " + entry.Name,
                        () => EquipRequested?.Invoke(SelectedSlot, key), true);
                }
            }

            AddButton(_vietnamese ? "Trang kế" : "Next page", () => CyclePageRequested?.Invoke(), true);
            // The workshop button is shown disabled when the workshop is unavailable. Next page
            // and close are always enabled.
            AddButton(_vietnamese ? "◈ Xưởng phép" : "◈ Spell workshop", () => WorkshopRequested?.Invoke(), _workshop);
            AddButton(_vietnamese ? "Đóng" : "Close", () => CloseRequested?.Invoke(), true);
        }

        /// <summary>
        /// Text rows have no LayoutElement, so their height comes from the content's layout group
        /// and the text's preferred size.
        /// </summary>
        private void AddText(string value, int size, FontStyle style)
        {
            var textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(_content, false);
            var text = textObject.GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = size;
            text.fontStyle = style;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.text = value;
        }

        private void AddButton(string label, Action onClick, bool enabled)
        {
            var button = IxdeZaUiComponents.CreateButton(_content, "Button", label, onClick);
            // Disabled state is set through the shared button handle, while the click callback is
            // registered regardless.
            button.SetState(enabled ? IxdeZaUiVisualState.Normal : IxdeZaUiVisualState.Disabled);
            _buttons.Add(button);
        }

        private static Sprite BlankSprite(string name)
        {
            // A 1x1 white texture, so an Image using the sprite shows exactly its own colour, such
            // as ElementColor. HideAndDontSave keeps it out of the hierarchy and out of saved
            // scenes.
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixel(0, 0, Color.white);
            texture.Apply();
            // Covers the whole single pixel, with its pivot at the centre.
            return Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        }
    }
}
