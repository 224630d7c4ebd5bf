/*
 * Builds a hotbar view model from an inventory snapshot and pushes it to a replaceable view.
 * Present reads the first HotbarSlotCount slots and marks the one matching SelectedHotbarSlot. It
 * wraps them with the owner and revision in an immutable model, renders that model and returns the
 * same instance.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Presentation;

/// <summary>
/// A slot whose item handle is invalid reads as empty; the quantity is carried as given and is not
/// checked against emptiness.
/// </summary>
public readonly struct HotbarSlotView
{
    public HotbarSlotView(int index, ContentHandle item, ushort quantity, bool isSelected)
    {
        Index = index;
        Item = item;
        Quantity = quantity;
        IsSelected = isSelected;
    }

    public int Index { get; }
    public ContentHandle Item { get; }
    public ushort Quantity { get; }
    public bool IsSelected { get; }
    public bool IsEmpty => !Item.IsValid;
}

public sealed class HotbarViewModel
{
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<HotbarSlotView> _slots;

    public HotbarViewModel(
        EntityId owner,
        uint inventoryRevision,
        IReadOnlyList<HotbarSlotView> slots)
    {
        if (!owner.IsValid)
        {
            throw new ArgumentException("Hotbar owner must be valid.", nameof(owner));
        }

        if (slots is null)
        {
            throw new ArgumentNullException(nameof(slots));
        }

        Owner = owner;
        InventoryRevision = inventoryRevision;
        // The slots are copied into a private array, so the caller's list can change later without
        // affecting a rendered model.
        var copy = new HotbarSlotView[slots.Count];
        for (var index = 0; index < slots.Count; index++)
        {
            copy[index] = slots[index];
        }

        _slots = Array.AsReadOnly(copy);
    }

    public EntityId Owner { get; }
    public uint InventoryRevision { get; }
    public IReadOnlyList<HotbarSlotView> Slots => _slots;
}

/// <summary>
/// Replaceable UI presentation edge for the inventory hotbar.
/// </summary>
public interface IHotbarView
{
    void Render(HotbarViewModel model);
}

/// <summary>
/// Converts checkpoint/authoritative inventory state into deterministic hotbar presentation state.
/// The presenter neither owns inventory authority nor performs UI work.
/// </summary>
public sealed class HotbarPresenter
{
    private readonly IHotbarView _view;

    public HotbarPresenter(IHotbarView view)
    {
        _view = view ?? throw new ArgumentNullException(nameof(view));
    }

    public HotbarViewModel Present(InventorySnapshot inventory)
    {
        if (inventory is null)
        {
            throw new ArgumentNullException(nameof(inventory));
        }

        // Slot indexes run from 0 to HotbarSlotCount - 1. With 9 slots and SelectedHotbarSlot 2,
        // only the third view has IsSelected set. A selection outside that range marks none.
        var slots = new HotbarSlotView[inventory.HotbarSlotCount];
        for (var index = 0; index < slots.Length; index++)
        {
            var slot = inventory.GetSlot(index);
            slots[index] = new HotbarSlotView(
                index,
                slot.Item,
                slot.Quantity,
                index == inventory.SelectedHotbarSlot);
        }

        // The owner must be valid, or the model constructor throws before Render is called.
        var model = new HotbarViewModel(inventory.Owner, inventory.Revision, slots);
        _view.Render(model);
        return model;
    }
}
