using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    /// <summary>Capture/restore of the dropped items lying in the world.</summary>
    public static class DroppedItemPersistence
    {
        /// <summary>
        /// Every drop must hold an item of the active registry within the catalog's stack limit.
        /// One bad drop fails the capture, and no partial checkpoint is returned. Without a store
        /// there is nothing to capture, and null is returned.
        /// </summary>
        public static DroppedItemCheckpoint Capture(DroppedItemStore drops, FrozenContentRegistry content,
            FrozenItemCatalog items, VoxelGridLayout layout)
        {
            if (drops == null) return null;
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            DroppedItemSetSnapshot snapshot = drops.CaptureSnapshot();
            var rows = new List<DroppedItemSaveState>(snapshot.Items.Count);
            foreach (DroppedItemSnapshot drop in snapshot.Items)
            {
                var declaration = content.GetDeclaration(drop.Stack.Item);
                if (declaration.Kind != ContentKind.Item || !items.TryGet(drop.Stack.Item, out ItemCatalogEntry entry) ||
                    drop.Stack.Quantity > entry.MaximumStack)
                    throw new InvalidOperationException("A drop holds an item or quantity the active item catalog does not admit.");
                rows.Add(new DroppedItemSaveState(drop.Entity, drop.Revision, declaration.Key, drop.Stack.Quantity, drop.Origin));
            }
            return new DroppedItemCheckpoint(layout.ChunkEdge, snapshot.Revision, rows);
        }

        /// <summary>
        /// Builds a new store and changes no existing one. Item keys are resolved again against
        /// the active registry and catalog; every drop entity must lie within the allocator's
        /// reservation and belong to no other restored entity.
        /// </summary>
        public static DroppedItemStore StageRestore(DroppedItemCheckpoint checkpoint, FrozenContentRegistry content,
            FrozenItemCatalog items, VoxelGridLayout layout, ulong reservedEntityHighWaterMark,
            IEnumerable<EntityId> reserved)
        {
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            if (checkpoint.ChunkEdge != layout.ChunkEdge)
                throw new InvalidOperationException("Drop grid mismatch.");
            var taken = new HashSet<EntityId>(reserved ?? Array.Empty<EntityId>());
            var rows = new List<DroppedItemSnapshot>(checkpoint.Items.Count);
            foreach (DroppedItemSaveState drop in checkpoint.Items)
            {
                if (drop.Entity.Value > reservedEntityHighWaterMark || taken.Contains(drop.Entity))
                    throw new InvalidOperationException("A drop entity lies outside the allocator reservation or belongs to another entity.");
                if (!content.TryResolve(drop.ItemKey, out ContentHandle item) ||
                    content.GetDeclaration(item).Kind != ContentKind.Item ||
                    !items.TryGet(item, out ItemCatalogEntry entry) || drop.Quantity > entry.MaximumStack)
                    throw new InvalidOperationException("A drop holds an item or quantity the active item catalog does not admit.");
                rows.Add(new DroppedItemSnapshot(drop.Entity, drop.Revision, new ItemStack(item, drop.Quantity), drop.Origin));
            }
            var store = new DroppedItemStore();
            store.ApplySnapshot(new DroppedItemSetSnapshot(checkpoint.Revision, rows));
            return store;
        }
    }
}
