/*
 * Holds a character's progression state for the UI as read-only, ordered collections. The
 * constructor rejects null lists and negative unspent points. It turns each list into an array
 * with IxdeZaPlayerUiSnapshot.CopyToArray, sorts it by the ordinal string value of its key, and
 * throws on a duplicate key. As a result, masteries, knowledge, titles and attributes each come
 * out in a fixed order. Equipment starts empty and is replaced through WithEquipment, which
 * changes this instance and returns it. TryGetEquipped then scans that list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;

namespace IxdeZa.UI;

public sealed class IxdeZaCharacterProgressionSnapshot
{
    /// <summary>
    /// Shared empty list used by every instance until WithEquipment runs, so Equipment is never
    /// null.
    /// </summary>
    private static readonly ReadOnlyCollection<IxdeZaEquippedItemUiSnapshot> NoEquipment =
        Array.AsReadOnly(Array.Empty<IxdeZaEquippedItemUiSnapshot>());

    /// <summary>
    /// Unlike the constructor's lists, this replaces Equipment on the existing object rather than
    /// building a new snapshot, so every holder of this instance sees the change. A null sequence
    /// throws; an empty one leaves Equipment empty.
    /// </summary>
    public IxdeZaCharacterProgressionSnapshot WithEquipment(
        IEnumerable<IxdeZaEquippedItemUiSnapshot> equipment)
    {
        if (equipment is null)
            throw new ArgumentNullException(nameof(equipment));
        // The sequence is enumerated once into a new list, so the duplicate check and the sort
        // below work on that copy and not on the source.
        var items = new List<IxdeZaEquippedItemUiSnapshot>(equipment);
        // Pairwise check on Slot, quadratic in the item count; for slots A, B, A it throws at
        // index 2 when comparing with index 0. Equipment is only assigned after this passes, so a
        // throw leaves the old equipment in place.
        for (var index = 0; index < items.Count; index++)
        {
            for (var previous = 0; previous < index; previous++)
            {
                if (items[previous].Slot == items[index].Slot)
                    throw new ArgumentException($"Duplicate equipment slot: {items[index].Slot}");
            }
        }
        // Slots are unique by now, so even though List.Sort is unstable, the result is a single
        // fixed order by slot.
        items.Sort((left, right) => left.Slot.CompareTo(right.Slot));
        Equipment = items.AsReadOnly();
        return this;
    }

    /// <summary>
    /// Returns false with a default key when no item holds the slot, including before WithEquipment
    /// has ever been called.
    /// </summary>
    public bool TryGetEquipped(EquipmentSlot slot, out ContentKey itemKey)
    {
        for (var index = 0; index < Equipment.Count; index++)
        {
            if (Equipment[index].Slot != slot)
                continue;
            itemKey = Equipment[index].ItemKey;
            return true;
        }
        itemKey = default;
        return false;
    }

    public ReadOnlyCollection<IxdeZaEquippedItemUiSnapshot> Equipment { get; private set; } = NoEquipment;
    public uint ProgressionRevision { get; }
    public int UnspentAttributePoints { get; }
    public bool CanRetrainAtGuild { get; }
    public ReadOnlyCollection<IxdeZaMasteryUiSnapshot> Masteries { get; }
    public ReadOnlyCollection<ContentKey> Knowledge { get; }
    public ReadOnlyCollection<ContentKey> Titles { get; }
    public ReadOnlyCollection<IxdeZaAttributeUiSnapshot> Attributes { get; }

    public IxdeZaCharacterProgressionSnapshot(
        uint progressionRevision,
        int unspentAttributePoints,
        bool canRetrainAtGuild,
        IReadOnlyList<IxdeZaMasteryUiSnapshot> masteries,
        IReadOnlyList<ContentKey> knowledge,
        IReadOnlyList<ContentKey> titles,
        IReadOnlyList<IxdeZaAttributeUiSnapshot> attributes)
    {
        if (masteries is null) throw new ArgumentNullException(nameof(masteries));
        if (knowledge is null) throw new ArgumentNullException(nameof(knowledge));
        if (titles is null) throw new ArgumentNullException(nameof(titles));
        if (attributes is null) throw new ArgumentNullException(nameof(attributes));
        // Zero unspent points is allowed; only a negative count is rejected. The revision is
        // stored without any check.
        if (unspentAttributePoints < 0) throw new ArgumentOutOfRangeException(nameof(unspentAttributePoints));
        ProgressionRevision = progressionRevision;
        UnspentAttributePoints = unspentAttributePoints;
        CanRetrainAtGuild = canRetrainAtGuild;

        var orderedMasteries = IxdeZaPlayerUiSnapshot.CopyToArray(masteries);
        // Sorting before the uniqueness check means the published order and the duplicate error
        // both follow ordinal key order; handles "b", "a", "b" become "a", "b", "b", and the check
        // throws on the second "b".
        Array.Sort(orderedMasteries, CompareMasteriesByHandleValue);
        EnsureUniqueMasteries(orderedMasteries);
        Masteries = Array.AsReadOnly(orderedMasteries);

        var orderedKnowledge = IxdeZaPlayerUiSnapshot.CopyToArray(knowledge);
        Array.Sort(orderedKnowledge, CompareContentKeysByValue);
        EnsureUnique(orderedKnowledge, "Knowledge");
        Knowledge = Array.AsReadOnly(orderedKnowledge);

        var orderedTitles = IxdeZaPlayerUiSnapshot.CopyToArray(titles);
        Array.Sort(orderedTitles, CompareContentKeysByValue);
        EnsureUnique(orderedTitles, "Title");
        Titles = Array.AsReadOnly(orderedTitles);

        var orderedAttributes = IxdeZaPlayerUiSnapshot.CopyToArray(attributes);
        Array.Sort(orderedAttributes, CompareAttributesByKeyValue);
        EnsureUniqueAttributes(orderedAttributes);
        Attributes = Array.AsReadOnly(orderedAttributes);
    }

    /// <summary>
    /// Ordinal comparison ignores culture, so the same keys sort the same way on every machine.
    /// </summary>
    private static int CompareMasteriesByHandleValue(
        IxdeZaMasteryUiSnapshot left,
        IxdeZaMasteryUiSnapshot right) =>
        StringComparer.Ordinal.Compare(left.Handle.Value, right.Handle.Value);

    private static int CompareContentKeysByValue(ContentKey left, ContentKey right) =>
        StringComparer.Ordinal.Compare(left.Value, right.Value);

    private static int CompareAttributesByKeyValue(
        IxdeZaAttributeUiSnapshot left,
        IxdeZaAttributeUiSnapshot right) =>
        StringComparer.Ordinal.Compare(left.AttributeKey.Value, right.AttributeKey.Value);

    /// <summary>
    /// Duplicates are found by ContentKey equality in a HashSet, not by the ordinal string
    /// comparison used for sorting.
    /// </summary>
    private static void EnsureUnique(ContentKey[] keys, string label)
    {
        var seen = new HashSet<ContentKey>();
        foreach (var key in keys)
            if (!seen.Add(key))
                throw new ArgumentException($"Duplicate {label} key: {key.Value}");
    }

    /// <summary>
    /// Same check as EnsureUnique, keyed by each mastery's Handle.
    /// </summary>
    private static void EnsureUniqueMasteries(IxdeZaMasteryUiSnapshot[] items)
    {
        var seen = new HashSet<ContentKey>();
        foreach (var item in items)
        {
            var key = item.Handle;
            if (!seen.Add(key))
                throw new ArgumentException($"Duplicate Mastery key: {key.Value}");
        }
    }

    /// <summary>
    /// Same check as EnsureUnique, keyed by each attribute's AttributeKey.
    /// </summary>
    private static void EnsureUniqueAttributes(IxdeZaAttributeUiSnapshot[] items)
    {
        var seen = new HashSet<ContentKey>();
        foreach (var item in items)
        {
            var key = item.AttributeKey;
            if (!seen.Add(key))
                throw new ArgumentException($"Duplicate Attribute key: {key.Value}");
        }
    }
}
