using IxdeZa.Core.Content;
using IxdeZa.Simulation;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace IxdeZa.UI
{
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
            // KeyLabel and State turn null into empty. Name and Element are kept as given, so a
            // null name is possible and reads as Empty.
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
        /// Only Name decides this. A slot with a valid AbilityKey but no name still counts as
        /// empty.
        /// </summary>
        public bool Empty => string.IsNullOrEmpty(Name);
    }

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
            // Unlike the other strings, Element is not replaced when null.
            Element = element;
            Cost = cost;
            Description = description ?? string.Empty;
            Cooldown = cooldown ?? string.Empty;
            Mastery = mastery ?? string.Empty;
            // Kept between 0 and 1 for fill display. 1.3 is stored as 1, and -0.2 as 0.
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
        /// Only the key's validity decides this. An entry with a name but an invalid key cannot be
        /// equipped.
        /// </summary>
        public bool CanEquip => Key.IsValid;
    }
}
