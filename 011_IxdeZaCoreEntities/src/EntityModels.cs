/*
 * Hands out entity IDs from a rising high-water mark and models the replicated set of dropped
 * items through single-item snapshots, one-step deltas and full set snapshots. A delta must
 * advance the set revision by exactly one from the base revision it names. A full snapshot needs a
 * revision at least equal to its item count and no repeated entity. Each snapshot copies its input
 * and exposes it read-only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

public sealed class EntityIdAllocator : IEntityIdAllocator
{
    /// <summary>
    /// Highest ID handed out or reserved so far. A new allocator starts here, so passing a saved
    /// mark resumes numbering after it.
    /// </summary>
    private ulong _highWaterMark;

    public EntityIdAllocator(ulong highWaterMark = 0)
    {
        _highWaterMark = highWaterMark;
    }

    public ulong HighWaterMark => _highWaterMark;

    /// <summary>
    /// The mark is raised before the ID is built, so an allocator starting at 0 returns 1 first and
    /// never returns 0. At ulong.MaxValue it throws rather than wrapping around.
    /// </summary>
    public EntityId Allocate()
    {
        if (_highWaterMark == ulong.MaxValue)
            throw new OverflowException("Entity ID space is exhausted.");

        _highWaterMark++;
        return new EntityId(_highWaterMark);
    }

    public void Reserve(EntityId entity)
    {
        if (!entity.IsValid)
            throw new ArgumentException("Entity ID must be valid.", nameof(entity));

        // Reserving only ever raises the mark. With a mark of 10, reserving 15 makes the next
        // Allocate return 16, while reserving 7 leaves the mark at 10.
        if (entity.Value > _highWaterMark)
            _highWaterMark = entity.Value;
    }
}

/// <summary>
/// Immutable view of one reliable authoritative dropped item. A revision belongs
/// to this entity, not to the shared collection.
/// </summary>
public sealed class DroppedItemSnapshot
{
    public DroppedItemSnapshot(
        EntityId entity,
        uint revision,
        ItemStack stack,
        VoxelAddress origin)
    {
        // Each dropped item needs a valid entity and a non-empty stack. Revision is per item and
        // accepts any value, including 0.
        if (!entity.IsValid)
            throw new ArgumentException("Drop entity must be valid.", nameof(entity));

        if (stack.IsEmpty)
            throw new ArgumentException("Drop stack cannot be empty.", nameof(stack));

        Entity = entity;
        Revision = revision;
        Stack = stack;
        Origin = origin;
    }

    public EntityId Entity { get; }
    public uint Revision { get; }
    public ItemStack Stack { get; }
    public VoxelAddress Origin { get; }
}

/// <summary>
/// A monotonic whole-set mutation. A replica may apply it only when its current
/// revision equals <see cref="BaseRevision"/>; otherwise it must request a full
/// snapshot and cannot accept an unaudited base.
/// </summary>
public sealed class DroppedItemDelta
{
    public DroppedItemDelta(
        ulong baseRevision,
        ulong revision,
        DroppedItemDeltaKind kind,
        DroppedItemSnapshot item)
    {
        // The checked addition makes a base of ulong.MaxValue throw OverflowException instead of
        // wrapping to 0. Otherwise only base plus one passes, so a base of 7 needs revision 8.
        if (revision != checked(baseRevision + 1))
            throw new ArgumentException(
                "Drop-set deltas must advance exactly one revision.",
                nameof(revision));

        // Only Upserted and Removed are accepted; any other value of the enum throws.
        if (kind != DroppedItemDeltaKind.Upserted &&
            kind != DroppedItemDeltaKind.Removed)
            throw new ArgumentOutOfRangeException(nameof(kind));

        Item = item ?? throw new ArgumentNullException(nameof(item));
        BaseRevision = baseRevision;
        Revision = revision;
        Kind = kind;
    }

    public ulong BaseRevision { get; }
    public ulong Revision { get; }
    public DroppedItemDeltaKind Kind { get; }
    public DroppedItemSnapshot Item { get; }
}

/// <summary>
/// Complete current reliable drop state. The rendering/gameplay revision must
/// not be derived from faces, quads, or mesh uploads.
/// </summary>
public sealed class DroppedItemSetSnapshot
{
    private readonly ReadOnlyCollection<DroppedItemSnapshot> _items;

    public DroppedItemSetSnapshot(
        ulong revision,
        IReadOnlyList<DroppedItemSnapshot> items)
    {
        if (items is null)
            throw new ArgumentNullException(nameof(items));

        // The revision can never be lower than the number of live items. For example, 3 items at
        // revision 2 throw, and revision 0 allows only an empty set.
        if ((ulong)items.Count > revision)
            throw new ArgumentException(
                "Drop-set revision cannot be lower than its live item count.",
                nameof(revision));

        var copy = new DroppedItemSnapshot[items.Count];
        // Entities are tracked in a set so the same entity cannot appear twice. Null entries and
        // duplicates throw before anything is stored.
        var identities = new HashSet<EntityId>();
        for (var index = 0; index < items.Count; index++)
        {
            DroppedItemSnapshot item = items[index] ??
                throw new ArgumentException(
                    "Drop-set snapshots cannot contain null entries.",
                    nameof(items));
            if (!identities.Add(item.Entity))
                throw new ArgumentException(
                    $"Drop entity {item.Entity} is duplicated.",
                    nameof(items));

            copy[index] = item;
        }

        Revision = revision;
        _items = Array.AsReadOnly(copy);
    }

    public ulong Revision { get; }
    public IReadOnlyList<DroppedItemSnapshot> Items => _items;
}
