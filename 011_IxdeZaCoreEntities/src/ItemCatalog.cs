/*
 * Holds per-item maximum stack sizes, separate from voxel placement. ItemCatalogBuilder gathers
 * entries through Declare, and BuildAndFreeze checks each handle against a FrozenContentRegistry
 * before producing an immutable FrozenItemCatalog. FromValidatedBindings builds the same kind of
 * catalog directly from a frozen item/voxel binding catalog. The frozen catalog offers lookup by
 * item and an Items list ordered by item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

/// <summary>Definition-only stack metadata for one item without identifying its owner.</summary>
public readonly struct ItemCatalogEntry : IEquatable<ItemCatalogEntry>
{
    public ItemCatalogEntry(ContentHandle item, ushort maximumStack)
    {
        if (!item.IsValid) throw new ArgumentException("Item handle must be valid.", nameof(item));
        if (maximumStack == 0) throw new ArgumentOutOfRangeException(nameof(maximumStack));
        Item = item;
        MaximumStack = maximumStack;
    }

    public ContentHandle Item { get; }
    public ushort MaximumStack { get; }

    public bool Equals(ItemCatalogEntry other) =>
        Item.Equals(other.Item) && MaximumStack.Equals(other.MaximumStack);

    public override bool Equals(object? obj) => obj is ItemCatalogEntry entry && Equals(entry);
    /// <summary>
    /// Multiplying the item hash by 397 before XOR-ing in the stack size mixes the two fields, and
    /// unchecked lets the product wrap instead of throwing. If Item hashes to 1 and MaximumStack is
    /// 64, the result is 397 ^ 64 = 461.
    /// </summary>
    public override int GetHashCode() => unchecked((Item.GetHashCode() * 397) ^ MaximumStack);
    public static bool operator ==(ItemCatalogEntry left, ItemCatalogEntry right) => left.Equals(right);
    public static bool operator !=(ItemCatalogEntry left, ItemCatalogEntry right) => !left.Equals(right);
}

/// <summary>Immutable item stack-definition catalogue, independent of block placement bindings.</summary>
public sealed class FrozenItemCatalog
{
    private readonly Dictionary<ContentHandle, ItemCatalogEntry> _byItem;
    private readonly ReadOnlyCollection<ItemCatalogEntry> _items;

    internal FrozenItemCatalog(Dictionary<ContentHandle, ItemCatalogEntry> byItem)
    {
        // The dictionary is copied, so later changes to the caller's map do not reach this
        // catalog.
        _byItem = new Dictionary<ContentHandle, ItemCatalogEntry>(byItem ?? throw new ArgumentNullException(nameof(byItem)));
        var ordered = new List<ItemCatalogEntry>(_byItem.Values);
        // Items is sorted by handle so its order does not depend on dictionary enumeration order.
        ordered.Sort((left, right) => left.Item.CompareTo(right.Item));
        _items = Array.AsReadOnly(ordered.ToArray());
    }

    public int Count => _byItem.Count;
    public IReadOnlyList<ItemCatalogEntry> Items => _items;
    public bool TryGet(ContentHandle item, out ItemCatalogEntry entry) => _byItem.TryGetValue(item, out entry);

    public static FrozenItemCatalog FromValidatedBindings(FrozenItemBlockCatalog bindings)
    {
        if (bindings is null) throw new ArgumentNullException(nameof(bindings));
        // Walks the Bindings list, which is already sorted and holds each item once, so Add cannot
        // hit a duplicate key. No content-kind checks run here.
        var byItem = new Dictionary<ContentHandle, ItemCatalogEntry>(bindings.Count);
        for (int index = 0; index < bindings.Bindings.Count; index++)
        {
            var binding = bindings.Bindings[index];
            byItem.Add(binding.Item, new ItemCatalogEntry(binding.Item, binding.MaximumStack));
        }
        return new FrozenItemCatalog(byItem);
    }
}

/// <summary>Mutable item stack-definition catalogue frozen after content validation.</summary>
public sealed class ItemCatalogBuilder
{
    private readonly Dictionary<ContentHandle, ItemCatalogEntry> _byItem = new();

    public bool IsFrozen { get; private set; }
    public int Count => _byItem.Count;

    public void Declare(ItemCatalogEntry entry)
    {
        if (IsFrozen) throw new InvalidOperationException("Item catalog is frozen.");
        // ItemCatalogEntry's constructor already enforces these two rules, but
        // default(ItemCatalogEntry) never runs it, and its MaximumStack of 0 is caught here.
        if (!entry.Item.IsValid) throw new ArgumentException("Item handle must be valid.", nameof(entry));
        if (entry.MaximumStack == 0) throw new ArgumentOutOfRangeException(nameof(entry));
        if (_byItem.ContainsKey(entry.Item))
            throw new InvalidOperationException($"Item handle {entry.Item} is already declared.");
        _byItem.Add(entry.Item, entry);
    }

    public FrozenItemCatalog BuildAndFreeze(FrozenContentRegistry content)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        if (IsFrozen) throw new InvalidOperationException("Item catalog is already frozen.");
        foreach (var entry in _byItem.Values)
        {
            ContentDeclaration declaration;
            // An ArgumentOutOfRangeException from the lookup is rethrown as an
            // InvalidOperationException that names the handle, with the original kept as the inner
            // exception.
            try { declaration = content.GetDeclaration(entry.Item); }
            catch (ArgumentOutOfRangeException ex)
            {
                throw new InvalidOperationException($"Item handle {entry.Item} is not present in the content registry.", ex);
            }
            if (declaration.Kind != ContentKind.Item)
                throw new InvalidOperationException($"Handle {entry.Item} is not item content.");
        }
        // Set only after every entry has passed, so a failed freeze leaves the builder open.
        IsFrozen = true;
        return new FrozenItemCatalog(_byItem);
    }
}
