/*
 * Keeps a one-to-one mapping between item handles and voxel handles, with a maximum stack size on
 * each binding. ItemBlockCatalogBuilder collects bindings through Declare and rejects a second
 * binding for either handle. BuildAndFreeze then checks each handle's kind against a
 * FrozenContentRegistry and passes both maps to FrozenItemBlockCatalog. The frozen catalog copies
 * the maps, answers lookups from either side, and exposes a list ordered by item. After a
 * successful freeze the builder accepts no more declarations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

/// <summary>An explicit item stack to voxel placement mapping.</summary>
public readonly struct ItemBlockBinding
{
    /// <summary>
    /// Both handles must be valid and the stack size must be at least 1, so a maximum of 0 throws.
    /// </summary>
    public ItemBlockBinding(ContentHandle item, ContentHandle voxel, ushort maximumStack)
    {
        if (!item.IsValid) throw new ArgumentException("Item handle must be valid.", nameof(item));
        if (!voxel.IsValid) throw new ArgumentException("Voxel handle must be valid.", nameof(voxel));
        if (maximumStack == 0) throw new ArgumentOutOfRangeException(nameof(maximumStack));
        Item = item;
        Voxel = voxel;
        MaximumStack = maximumStack;
    }

    public ContentHandle Item { get; }
    public ContentHandle Voxel { get; }
    public ushort MaximumStack { get; }
}

/// <summary>Immutable bidirectional item/voxel placement binding catalogue.</summary>
public sealed class FrozenItemBlockCatalog
{
    private readonly Dictionary<ContentHandle, ItemBlockBinding> _byItem;
    private readonly Dictionary<ContentHandle, ItemBlockBinding> _byVoxel;
    private readonly ReadOnlyCollection<ItemBlockBinding> _bindings;

    internal FrozenItemBlockCatalog(
        Dictionary<ContentHandle, ItemBlockBinding> byItem,
        Dictionary<ContentHandle, ItemBlockBinding> byVoxel)
    {
        // Copies the builder's maps so the frozen catalog shares no dictionary with it.
        _byItem = new Dictionary<ContentHandle, ItemBlockBinding>(byItem);
        _byVoxel = new Dictionary<ContentHandle, ItemBlockBinding>(byVoxel);
        var ordered = new List<ItemBlockBinding>(_byItem.Values);
        // Sorting by item handle gives Bindings an order that does not depend on dictionary
        // enumeration order.
        ordered.Sort((left, right) => left.Item.CompareTo(right.Item));
        _bindings = Array.AsReadOnly(ordered.ToArray());
    }

    /// <summary>
    /// Declare always adds to both maps together, so counting either side gives the same number.
    /// </summary>
    public int Count => _byItem.Count;
    public IReadOnlyList<ItemBlockBinding> Bindings => _bindings;

    public bool TryGetByItem(ContentHandle item, out ItemBlockBinding binding)
        => _byItem.TryGetValue(item, out binding);

    public bool TryGetByVoxel(ContentHandle voxel, out ItemBlockBinding binding)
        => _byVoxel.TryGetValue(voxel, out binding);
}

/// <summary>Mutable catalogue populated before content freeze.</summary>
public sealed class ItemBlockCatalogBuilder
{
    private readonly Dictionary<ContentHandle, ItemBlockBinding> _byItem = new();
    private readonly Dictionary<ContentHandle, ItemBlockBinding> _byVoxel = new();

    public bool IsFrozen { get; private set; }

    public void Declare(ItemBlockBinding binding)
    {
        if (IsFrozen) throw new InvalidOperationException("Item/block catalog is frozen.");
        // Both duplicate checks run before either Add, so a rejected binding leaves both maps
        // untouched and still in step.
        if (_byItem.ContainsKey(binding.Item))
            throw new InvalidOperationException($"Item handle {binding.Item} already has a block binding.");
        if (_byVoxel.ContainsKey(binding.Voxel))
            throw new InvalidOperationException($"Voxel handle {binding.Voxel} already has an item binding.");
        _byItem.Add(binding.Item, binding);
        _byVoxel.Add(binding.Voxel, binding);
    }

    public FrozenItemBlockCatalog BuildAndFreeze(FrozenContentRegistry content)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        if (IsFrozen) throw new InvalidOperationException("Item/block catalog is already frozen.");
        // Iterating one map covers every binding, because each binding sits in both maps. A failed
        // check throws before IsFrozen is set, so the builder stays open for more Declare calls
        // and another attempt.
        foreach (var binding in _byItem.Values)
        {
            if (content.GetDeclaration(binding.Item).Kind != ContentKind.Item)
                throw new InvalidOperationException($"Handle {binding.Item} is not item content.");
            if (content.GetDeclaration(binding.Voxel).Kind != ContentKind.Voxel)
                throw new InvalidOperationException($"Handle {binding.Voxel} is not voxel content.");
        }
        IsFrozen = true;
        return new FrozenItemBlockCatalog(_byItem, _byVoxel);
    }
}
