/*
 * Immutable inventory values: an item stack pairing a content handle with a nonzero quantity,
 * whose default value stands for an empty slot, and a snapshot holding an owner, a revision,
 * hotbar settings and a fixed list of slots. The snapshot copies the caller's slots at
 * construction and hands out a read-only view or a fresh clone, so nothing outside can change its
 * contents.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

public readonly struct ItemStack : IEquatable<ItemStack>
{
    /// <summary>
    /// Rejecting an invalid handle and a zero quantity means the default value is the only empty
    /// stack.
    /// </summary>
    public ItemStack(ContentHandle item, ushort quantity)
    {
        if (!item.IsValid)
        {
            throw new ArgumentException("An item stack requires a valid content handle.", "item");
        }

        if (quantity == 0)
        {
            throw new ArgumentOutOfRangeException("quantity");
        }

        Item = item;
        Quantity = quantity;
    }

    public ContentHandle Item { get; }

    public ushort Quantity { get; }

    public bool IsEmpty
    {
        get { return !Item.IsValid; }
    }

    public bool Equals(ItemStack other)
    {
        return Item.Equals(other.Item) && Quantity == other.Quantity;
    }

    public override bool Equals(object? obj)
    {
        return obj is ItemStack other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Multiplication binds tighter than XOR, so this is (hash * 397) ^ Quantity.
        return Item.GetHashCode() * 397 ^ Quantity;
    }

    public static readonly ItemStack Empty = default(ItemStack);

    public override string ToString()
    {
        return IsEmpty ? "empty" : $"{Item}x{Quantity}";
    }

    public static bool operator ==(ItemStack left, ItemStack right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(ItemStack left, ItemStack right)
    {
        return !left.Equals(right);
    }
}

public sealed class InventorySnapshot
{
    private readonly ItemStack[] _slots;
    private readonly ReadOnlyCollection<ItemStack> _readOnlySlots;

    /// <summary>
    /// The hotbar occupies the first hotbarSlotCount slots; for example, 10 slots with
    /// hotbarSlotCount 4 allow selectedHotbarSlot 0 to 3 only.
    /// </summary>
    public InventorySnapshot(
        EntityId owner,
        uint revision,
        int hotbarSlotCount,
        int selectedHotbarSlot,
        IReadOnlyList<ItemStack> slots)
    {
        if (!owner.IsValid)
        {
            throw new ArgumentException("Inventory owner must be valid.", "owner");
        }

        if (slots is null)
        {
            throw new ArgumentNullException("slots");
        }

        if (slots.Count == 0)
        {
            throw new ArgumentException("Inventory requires at least one slot.", "slots");
        }

        if (hotbarSlotCount <= 0 || hotbarSlotCount > slots.Count)
        {
            throw new ArgumentOutOfRangeException("hotbarSlotCount");
        }

        if (selectedHotbarSlot < 0 || selectedHotbarSlot >= hotbarSlotCount)
        {
            throw new ArgumentOutOfRangeException("selectedHotbarSlot");
        }

        Owner = owner;
        Revision = revision;
        HotbarSlotCount = hotbarSlotCount;
        SelectedHotbarSlot = selectedHotbarSlot;
        // Copying the input means later changes to the caller's list do not reach this snapshot.
        _slots = new ItemStack[slots.Count];
        for (var index = 0; index < slots.Count; index++)
        {
            _slots[index] = slots[index];
        }

        _readOnlySlots = Array.AsReadOnly(_slots);
    }

    public EntityId Owner { get; }

    public uint Revision { get; }

    public int HotbarSlotCount { get; }

    public int SelectedHotbarSlot { get; }

    public int SlotCount
    {
        get { return _slots.Length; }
    }

    public IReadOnlyList<ItemStack> Slots
    {
        get { return _readOnlySlots; }
    }

    /// <summary>
    /// An index outside 0 to SlotCount - 1 throws IndexOutOfRangeException from the array.
    /// </summary>
    public ItemStack GetSlot(int slot)
    {
        return _slots[slot];
    }

    /// <summary>
    /// Returns a new array each call, so a caller editing it does not change the snapshot.
    /// </summary>
    public ItemStack[] CopySlots()
    {
        return (ItemStack[])_slots.Clone();
    }
}
