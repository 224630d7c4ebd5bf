/*
 * Defines the saved form of a dropped item entity and a checkpoint holding a bounded,
 * duplicate-free set of them, ordered by entity, for one chunk edge size.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence;

public sealed class DroppedItemSaveState
{
    public DroppedItemSaveState(
        EntityId entity,
        uint revision,
        ContentKey itemKey,
        ushort quantity,
        VoxelAddress origin)
    {
        // Revision and origin are not checked here; the origin is checked against the grid layout
        // when a checkpoint is built.
        if (!entity.IsValid || !itemKey.IsValid || quantity == 0)
            throw new ArgumentException("Drop requires a stable entity, item key and positive quantity.");
        Entity = entity; Revision = revision; ItemKey = itemKey; Quantity = quantity; Origin = origin;
    }

    public EntityId Entity { get; }
    public uint Revision { get; }
    public ContentKey ItemKey { get; }
    public ushort Quantity { get; }
    public VoxelAddress Origin { get; }
}

public sealed class DroppedItemCheckpoint
{
    public const int MaximumEntries = 4096;

    public DroppedItemCheckpoint(
        int chunkEdge,
        ulong revision,
        IEnumerable<DroppedItemSaveState> items)
    {
        if (items is null) throw new ArgumentNullException(nameof(items));
        var layout = new VoxelGridLayout(chunkEdge);
        var copy = new List<DroppedItemSaveState>();
        var seen = new HashSet<EntityId>();
        foreach (var item in items)
        {
            // The count test runs before each add, so the 4097th entry throws; each entity may
            // appear once, and its origin must lie inside the layout for this chunk edge.
            if (copy.Count == MaximumEntries || item is null || !seen.Add(item.Entity) ||
                !layout.Contains(item.Origin))
                throw new ArgumentException("Invalid, duplicate or excessive drop entries.", nameof(items));
            copy.Add(item);
        }
        // The drop-set revision may not fall below the entry count; for example, three drops with
        // revision 2 throw.
        if ((ulong)copy.Count > revision) throw new ArgumentException("Drop-set revision is below its live count.", nameof(revision));
        // Sorting by entity makes the stored order independent of input order.
        copy.Sort((a, b) => a.Entity.CompareTo(b.Entity));
        // The checkpoint exposes its private list only through a read-only wrapper.
        Items = new System.Collections.ObjectModel.ReadOnlyCollection<DroppedItemSaveState>(copy);
        ChunkEdge = chunkEdge; Revision = revision;
    }

    public int ChunkEdge { get; }
    public ulong Revision { get; }
    public IReadOnlyList<DroppedItemSaveState> Items { get; }
}
