/*
 * Keeps one equipment snapshot per owning entity and changes it only through mutation scopes taken
 * from a shared reservation object, so an outstanding reservation blocks every create, equip,
 * unequip, replace and load. Each snapshot carries a revision, and equip or unequip calls must
 * pass the revision they last saw; each success stores a new snapshot with the revision raised by
 * one. An item instance may appear only once across all owners, and both bulk replacement and
 * binary loading check the whole input before touching the store. Reads and binary writes sort by
 * owner, so their order does not depend on dictionary order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

public sealed class EquipmentStore
{
    /// <summary>
    /// Shared by every mutating method; while a reservation from TryReserveMutations is held,
    /// EnterMutation reports IsEntered false, and callers throw or return false.
    /// </summary>
    private readonly StoreMutationReservation _mutations = new StoreMutationReservation();
    /// <summary>
    /// Keyed by owner, and each value's Owner matches its key because every insert uses the
    /// snapshot's own owner.
    /// </summary>
    private readonly Dictionary<EntityId, EquipmentSnapshot> _equipments = new Dictionary<EntityId, EquipmentSnapshot>();

    /// <summary>
    /// The caller must dispose the returned reservation to let mutations run again.
    /// </summary>
    public bool TryReserveMutations(out IDisposable reservation)
    {
        return _mutations.TryReserve(out reservation);
    }

    public bool TryGet(EntityId owner, out EquipmentSnapshot snapshot)
    {
        return _equipments.TryGetValue(owner, out snapshot);
    }

    /// <summary>
    /// Sorting by owner keeps the order stable between calls; for example, owners 7, 3 and 5 come
    /// back as 3, 5, 7 whatever order the dictionary holds them in.
    /// </summary>
    public IReadOnlyList<EquipmentSnapshot> CaptureAll()
    {
        var count = _equipments.Count;
        if (count == 0)
        {
            return Array.Empty<EquipmentSnapshot>();
        }

        var snapshots = new EquipmentSnapshot[count];
        var index = 0;
        foreach (var snapshot in _equipments.Values)
        {
            snapshots[index++] = snapshot;
        }

        // Zero or one entry needs no sorting.
        if (count > 1)
        {
            Array.Sort(snapshots, delegate(EquipmentSnapshot first, EquipmentSnapshot second)
            {
                return first.Owner.CompareTo(second.Owner);
            });
        }

        return snapshots;
    }

    internal bool ContainsOwner(EntityId owner)
    {
        return _equipments.ContainsKey(owner);
    }

    /// <summary>
    /// Writes an Int32 owner count, then per owner in sorted order the owner value, the revision, a
    /// one-byte item count and each item's fields; TryLoadEncodedEntries reads the fields back in
    /// this same order.
    /// </summary>
    internal void WriteEncodedEntries(BinaryWriter writer)
    {
        var count = _equipments.Count;
        writer.Write(count);
        if (count == 0)
        {
            return;
        }

        var owners = new EntityId[count];
        _equipments.Keys.CopyTo(owners, 0);
        Array.Sort(owners);

        for (var ownerIndex = 0; ownerIndex < owners.Length; ownerIndex++)
        {
            var snapshot = _equipments[owners[ownerIndex]];
            writer.Write(snapshot.Owner.Value);
            writer.Write(snapshot.Revision);
            // The checked cast throws OverflowException rather than writing a truncated count when
            // an owner holds more than 255 items.
            writer.Write(checked((byte)snapshot.Items.Count));
            for (var itemIndex = 0; itemIndex < snapshot.Items.Count; itemIndex++)
            {
                var item = snapshot.Items[itemIndex];
                writer.Write((byte)item.Slot);
                writer.Write(item.ItemInstanceId.Value);
                writer.Write(item.ItemType.Value);
                writer.Write(item.Capability.Value);
                writer.Write(item.FormulaBudget.MaximumComplexity);
                writer.Write(item.FormulaBudget.MaximumWidth);
                writer.Write(item.FormulaBudget.MaximumHeight);
                writer.Write(item.FormulaBudget.MaximumPotency);
                writer.Write(item.FormulaBudget.MaximumReachMillimeters);
            }
        }
    }

    /// <summary>
    /// A new owner starts at revision 0 with no items, so the first equip must pass
    /// expectedRevision 0.
    /// </summary>
    public void Create(EntityId owner)
    {
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered)
        {
            throw new InvalidOperationException("Store mutations are reserved.");
        }

        if (!owner.IsValid)
        {
            throw new ArgumentException("Owner must be valid.", "owner");
        }

        if (_equipments.ContainsKey(owner))
        {
            throw new InvalidOperationException($"Equipment already exists for {owner}.");
        }

        _equipments[owner] = new EquipmentSnapshot(owner, 0, Array.Empty<EquippedItem>());
    }

    /// <summary>
    /// On failure the out snapshot is the stored one when the owner exists, or null when the owner
    /// is unknown or mutations are reserved, so callers can retry with the latest revision.
    /// </summary>
    public bool TryEquip(
        EntityId owner,
        uint expectedRevision,
        EquipmentSlot slot,
        ItemInstanceId instanceId,
        ContentHandle itemType,
        out EquipmentSnapshot snapshot,
        ContentHandle capability = default,
        ItemFormulaBudget formulaBudget = default)
    {
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered)
        {
            snapshot = null;
            return false;
        }

        // TryGetValue leaves current as null for an unknown owner, and that null is what the
        // caller receives.
        if (!_equipments.TryGetValue(owner, out var current) || current.Revision != expectedRevision)
        {
            snapshot = current;
            return false;
        }

        // Scans every owner: an instance already equipped elsewhere, or in another slot of this
        // owner, is refused, while re-equipping it into the same slot of the same owner is
        // allowed.
        foreach (var ownerEntry in _equipments)
        {
            for (var itemIndex = 0; itemIndex < ownerEntry.Value.Items.Count; itemIndex++)
            {
                var empty = ownerEntry.Value.Items[itemIndex];
                if (empty.ItemInstanceId == instanceId)
                {
                    if (ownerEntry.Key != owner || empty.Slot != slot)
                    {
                        snapshot = current;
                        return false;
                    }
                }
            }
        }

        // Drops whatever occupies the target slot, so equipping replaces it; the extra capacity of
        // one leaves room for the new item.
        var items = CopyItemsExceptSlot(current.Items, slot, 1);
        items.Add(new EquippedItem(slot, instanceId, itemType, capability, formulaBudget));
        // The checked add throws OverflowException at uint.MaxValue instead of wrapping back to 0,
        // which would let an old revision match again.
        snapshot = new EquipmentSnapshot(owner, checked(current.Revision + 1U), items);
        _equipments[owner] = snapshot;
        return true;
    }

    public bool TryUnequip(EntityId owner, uint expectedRevision, EquipmentSlot slot, out EquipmentSnapshot snapshot)
    {
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered)
        {
            snapshot = null;
            return false;
        }

        if (!_equipments.TryGetValue(owner, out var current) || current.Revision != expectedRevision)
        {
            snapshot = current;
            return false;
        }

        // Unequipping an empty slot fails and leaves the revision unchanged.
        if (!current.TryGetEquipped(slot, out _))
        {
            snapshot = current;
            return false;
        }

        var items = CopyItemsExceptSlot(current.Items, slot, 0);
        snapshot = new EquipmentSnapshot(owner, checked(current.Revision + 1U), items);
        _equipments[owner] = snapshot;
        return true;
    }

    /// <summary>
    /// Builds a new list rather than editing the stored one, so a snapshot already returned to a
    /// caller keeps its items.
    /// </summary>
    private static List<EquippedItem> CopyItemsExceptSlot(
        IReadOnlyList<EquippedItem> currentItems,
        EquipmentSlot excludedSlot,
        int extraCapacity)
    {
        var items = new List<EquippedItem>(currentItems.Count + extraCapacity);
        for (var index = 0; index < currentItems.Count; index++)
        {
            var item = currentItems[index];
            if (item.Slot != excludedSlot)
            {
                items.Add(item);
            }
        }

        return items;
    }

    /// <summary>
    /// A null sequence clears the store; otherwise every entry is checked first, so a thrown
    /// ArgumentException leaves the stored snapshots unchanged.
    /// </summary>
    public void ReplaceAll(IEnumerable<EquipmentSnapshot> snapshots)
    {
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered)
        {
            throw new InvalidOperationException("Store mutations are reserved.");
        }

        var seenOwners = new Dictionary<EntityId, EquipmentSnapshot>();
        var seenItemInstances = new HashSet<ItemInstanceId>();
        if (snapshots is null)
        {
            _equipments.Clear();
            return;
        }

        foreach (var snapshot in snapshots)
        {
            if (snapshot is null)
            {
                throw new ArgumentException("Equipment snapshots cannot contain null entries.", "snapshots");
            }

            if (!seenOwners.TryAdd(snapshot.Owner, snapshot))
            {
                throw new ArgumentException($"Equipment owner {snapshot.Owner} is duplicated.", "snapshots");
            }

            for (var itemIndex = 0; itemIndex < snapshot.Items.Count; itemIndex++)
            {
                // One set spans all snapshots, so the same instance under two owners is rejected,
                // as is an instance listed twice for one owner.
                if (!seenItemInstances.Add(snapshot.Items[itemIndex].ItemInstanceId))
                {
                    throw new ArgumentException($"Equipped item instance {snapshot.Items[itemIndex].ItemInstanceId} is duplicated across owners.", "snapshots");
                }
            }
        }

        _equipments.Clear();
        foreach (var entry in seenOwners)
        {
            _equipments.Add(entry.Key, entry.Value);
        }
    }

    /// <summary>
    /// Fills a separate dictionary and swaps it in only at the end, so any false return leaves the
    /// store as it was, although the reader has already consumed bytes.
    /// </summary>
    internal bool TryLoadEncodedEntries(
        BinaryReader reader,
        int maximumEquipmentCount,
        out string? errorMessage,
        out byte errorKind)
    {
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered)
        {
            throw new InvalidOperationException("Store mutations are reserved.");
        }

        var count = reader.ReadInt32();
        // A negative count from a corrupt stream is refused along with one above the caller's
        // limit, before it is used as a dictionary capacity.
        if (count < 0 || count > maximumEquipmentCount)
        {
            errorMessage = $"Equipment count {count} exceeds the decode limit.";
            errorKind = 2;
            return false;
        }

        var loaded = new Dictionary<EntityId, EquipmentSnapshot>(count);
        var seenItemInstances = new HashSet<ItemInstanceId>();
        for (var index = 0; index < count; index++)
        {
            var owner = new EntityId(reader.ReadUInt64());
            if (!owner.IsValid)
            {
                errorMessage = "Equipment owner must be valid.";
                errorKind = 1;
                return false;
            }

            if (loaded.ContainsKey(owner))
            {
                errorMessage = $"Equipment owner {owner} appears more than once.";
                errorKind = 1;
                return false;
            }

            var revision = reader.ReadUInt32();
            var itemCount = reader.ReadByte();
            // Caps each owner at ten items and reports it with the same error kind as the count
            // limit.
            if (itemCount > 10)
            {
                errorMessage = $"Equipment {owner} exceeds the one-item-per-slot limit.";
                errorKind = 2;
                return false;
            }

            var items = new EquippedItem[itemCount];
            for (var itemIndex = 0; itemIndex < itemCount; itemIndex++)
            {
                var slot = (EquipmentSlot)reader.ReadByte();
                var instanceId = new ItemInstanceId(reader.ReadUInt64());
                var itemType = new ContentHandle(reader.ReadUInt32());
                var capabilityValue = reader.ReadUInt32();
                // A zero capability value is stored as the default handle rather than passed to
                // the constructor.
                var capability = capabilityValue == 0U ? default : new ContentHandle(capabilityValue);
                var budget = new ItemFormulaBudget(
                    maxComplexity: reader.ReadUInt16(),
                    maxWidth: reader.ReadByte(),
                    maxHeight: reader.ReadByte(),
                    maxPotency: reader.ReadUInt16(),
                    maxReachMm: reader.ReadUInt32());
                // Only duplicate instance ids are checked here; two items in the same slot are not
                // rejected.
                if (!seenItemInstances.Add(instanceId))
                {
                    errorMessage = $"Equipped item instance {instanceId} appears more than once.";
                    errorKind = 1;
                    return false;
                }

                items[itemIndex] = new EquippedItem(slot, instanceId, itemType, capability, budget);
            }

            loaded.Add(owner, new EquipmentSnapshot(owner, revision, items));
        }

        _equipments.Clear();
        foreach (var entry in loaded)
        {
            _equipments.Add(entry.Key, entry.Value);
        }

        errorMessage = null;
        errorKind = 0;
        return true;
    }
}
