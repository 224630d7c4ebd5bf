/*
 * Turns dropped-item snapshots and deltas from the entity layer into immutable view models and
 * passes them to a pluggable view. A full set snapshot goes through Present(snapshot), which
 * rebuilds every item and calls Replace. A single delta goes through Present(delta, status), which
 * calls Spawn or Remove only when the delta was applied. Both paths use ToViewModel, so a snapshot
 * item that fails the view model's checks throws before the view is touched.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Presentation;

/// <summary>
/// Construction rejects an invalid entity, an invalid item or a zero quantity, so every instance
/// describes a real, non-empty stack.
/// </summary>
public readonly struct DroppedItemViewModel
{
    public DroppedItemViewModel(
        EntityId entity,
        uint revision,
        ContentHandle item,
        ushort quantity,
        VoxelAddress origin)
    {
        if (!entity.IsValid) throw new ArgumentException("Drop view entity must be valid.", nameof(entity));
        if (!item.IsValid) throw new ArgumentException("Drop view item must be valid.", nameof(item));
        if (quantity == 0) throw new ArgumentOutOfRangeException(nameof(quantity));
        Entity = entity;
        Revision = revision;
        Item = item;
        Quantity = quantity;
        Origin = origin;
    }
    public EntityId Entity { get; }
    public uint Revision { get; }
    public ContentHandle Item { get; }
    public ushort Quantity { get; }
    public VoxelAddress Origin { get; }
}

public sealed class DroppedItemSetViewModel
{
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<DroppedItemViewModel> _items;

    public DroppedItemSetViewModel(ulong revision, IReadOnlyList<DroppedItemViewModel> items)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        // The entries are copied into a private array, so later changes to the caller's list
        // cannot alter the published set.
        var copy = new DroppedItemViewModel[items.Count];
        for (var index = 0; index < items.Count; index++) copy[index] = items[index];
        Revision = revision;
        _items = Array.AsReadOnly(copy);
    }
    public ulong Revision { get; }
    public IReadOnlyList<DroppedItemViewModel> Items => _items;
}

public interface IDroppedItemView
{
    /// <summary>Full authoritative replacement for the world checkpoint.</summary>
    void Replace(DroppedItemSetViewModel model);
    /// <summary>Create a newly accepted drop entity.</summary>
    void Spawn(DroppedItemViewModel model, ulong setRevision);
    /// <summary>Remove a taken or decayed drop entity.</summary>
    void Remove(EntityId entity, ulong setRevision);
}

public sealed class DroppedItemPresenter
{
    private readonly IDroppedItemView _view;
    public DroppedItemPresenter(IDroppedItemView view)
    {
        _view = view ?? throw new ArgumentNullException(nameof(view));
    }

    public DroppedItemSetViewModel Present(DroppedItemSetSnapshot snapshot)
    {
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
        var items = new DroppedItemViewModel[snapshot.Items.Count];
        for (var index = 0; index < items.Length; index++) items[index] = ToViewModel(snapshot.Items[index]);
        var model = new DroppedItemSetViewModel(snapshot.Revision, items);
        _view.Replace(model);
        return model;
    }

    public void Present(DroppedItemDelta delta, DroppedItemApplyStatus status)
    {
        if (delta == null) throw new ArgumentNullException(nameof(delta));
        // Deltas that were rejected or otherwise not applied leave the view untouched; only
        // Applied changes reach it.
        if (status != DroppedItemApplyStatus.Applied)
        {
            return;
        }
        if (delta.Kind == DroppedItemDeltaKind.Spawn)
        {
            _view.Spawn(ToViewModel(delta.Item), delta.Revision);
            return;
        }
        // Any delta kind other than Spawn or Remove falls through without a view call.
        if (delta.Kind == DroppedItemDeltaKind.Remove)
        {
            // Removal needs only the entity id, so the item is not converted and its stack is not
            // validated here.
            _view.Remove(delta.Item.Entity, delta.Revision);
        }
    }

    private static DroppedItemViewModel ToViewModel(DroppedItemSnapshot item)
    {
        return new DroppedItemViewModel(item.Entity, item.Revision, item.Stack.Item, item.Stack.Quantity, item.Origin);
    }
}
