/*
 * Converts live per-dimension workstation stores into save state built on content keys instead of
 * handles, and back again. Capture walks each store's snapshot and turns the handles for
 * dimension, station, slot items and recipe into keys, checking each against the registry and the
 * item catalog. StageRestore does the reverse: it resolves each key to a handle, repeats the kind,
 * catalog and stack checks, and loads the rows into new stores returned by dimension key. Any
 * failed check throws, so neither method returns partial results.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    /// <summary>Capture/restore of workstations across a dimension-keyed store map.</summary>
    public static class WorkstationPersistence
    {
        /// <summary>
        /// Records layout.ChunkEdge with the rows so that StageRestore can refuse a checkpoint made
        /// for a different grid. The stores are enumerated once, and their order becomes the
        /// dimension order of the checkpoint.
        /// </summary>
        public static WorkstationCheckpoint Capture(IEnumerable<KeyValuePair<ContentKey, WorkstationStore>> stores,
            FrozenContentRegistry content, FrozenItemCatalog items, VoxelGridLayout layout,
            long capturedUnixSeconds)
        {
            if (stores == null) throw new ArgumentNullException(nameof(stores));
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (layout == null) throw new ArgumentNullException(nameof(layout));

            var dimensions = new List<WorkstationDimensionSaveState>();
            foreach (var entry in stores)
            {
                if (entry.Value == null)
                    throw new ArgumentException("The workstation store of a dimension must not be null.", nameof(stores));
                var dimension = default(Kernel.ContentHandle);
                if (!content.TryResolve(entry.Key, out dimension) ||
                    content.GetDeclaration(dimension).Kind != ContentKind.Dimension)
                    throw new InvalidOperationException("Workstations must belong to a dimension of the active registry.");

                // The revision and the rows are both read from this one snapshot object rather
                // than from the live store.
                var snapshot = entry.Value.CaptureSnapshot();
                var rows = new List<WorkstationSaveState>(snapshot.Items.Count);
                foreach (var station in snapshot.Items) rows.Add(CaptureRow(station, content, items));
                dimensions.Add(new WorkstationDimensionSaveState(entry.Key, snapshot.Revision, rows));
            }
            return new WorkstationCheckpoint(layout.ChunkEdge, capturedUnixSeconds, dimensions);
        }

        /// <summary>
        /// Converts one station to save form. The station must be voxel content, and each occupied
        /// slot must hold an item-kind entry that the catalog lists, with a quantity no larger than
        /// its MaximumStack. A working station must name a crafting recipe.
        /// </summary>
        private static WorkstationSaveState CaptureRow(WorkstationSnapshot station,
            FrozenContentRegistry content, FrozenItemCatalog items)
        {
            var kind = content.GetDeclaration(station.Station).Kind;
            if (kind != ContentKind.Voxel)
                throw new InvalidOperationException(
                    "A workstation must be voxel content of the active registry.");

            var slots = new WorkstationSlotSaveState[station.Slots.Count];
            for (int index = 0; index < slots.Length; index++)
            {
                var slot = station.Slots[index];
                // Empty slots stay default, so slot positions survive. For slots [full, empty,
                // full], the saved array has a default entry at index 1.
                if (slot.IsEmpty) continue;
                var declaration = content.GetDeclaration(slot.Item);
                var entry = default(ItemCatalogEntry);
                if (declaration.Kind != ContentKind.Item || !items.TryGet(slot.Item, out entry) ||
                    slot.Quantity > entry.MaximumStack)
                    throw new InvalidOperationException(
                        "A workstation holds an item or quantity the active item catalog does not admit.");
                slots[index] = new WorkstationSlotSaveState(declaration.Key, slot.Quantity);
            }

            // An idle station keeps a default recipe key, and WriteEncoded never writes it because
            // the idle marker skips the recipe.
            var recipeKey = default(ContentKey);
            if (station.IsWorking)
            {
                var recipe = content.GetDeclaration(station.Recipe);
                if (recipe.Kind != ContentKind.CraftingRecipe)
                    throw new InvalidOperationException(
                        "Workstation work must name a crafting recipe of the active registry.");
                recipeKey = recipe.Key;
            }

            return new WorkstationSaveState(station.Origin, station.Revision, content.GetDeclaration(station.Station).Key,
                slots, recipeKey, station.BatchTicks, station.ProgressTicks, station.BatchesQueued);
        }

        /// <summary>
        /// Builds new stores from the checkpoint and does not modify any store passed in elsewhere.
        /// The dictionary is returned only after every dimension and row has passed validation.
        /// </summary>
        public static Dictionary<ContentKey, WorkstationStore> StageRestore(WorkstationCheckpoint checkpoint,
            FrozenContentRegistry content, FrozenItemCatalog items, VoxelGridLayout layout)
        {
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            // A checkpoint captured under a different chunk edge is refused before any store is
            // built.
            if (checkpoint.ChunkEdge != layout.ChunkEdge)
                throw new InvalidOperationException("Workstation grid mismatch.");

            var stores = new Dictionary<ContentKey, WorkstationStore>(checkpoint.Dimensions.Count);
            foreach (var dimension in checkpoint.Dimensions)
            {
                var handle = default(Kernel.ContentHandle);
                if (!content.TryResolve(dimension.Dimension, out handle) ||
                    content.GetDeclaration(handle).Kind != ContentKind.Dimension)
                    throw new InvalidOperationException(
                        "Workstation dimension is not a dimension of the active registry.");

                var rows = new List<WorkstationSnapshot>(dimension.Items.Count);
                foreach (var row in dimension.Items) rows.Add(StageRow(row, content, items));

                var store = new WorkstationStore();
                // ApplySnapshot loads the saved revision and rows into the new, empty store in one
                // call.
                store.ApplySnapshot(new WorkstationSetSnapshot(dimension.Revision, rows));
                // Dictionary.Add throws ArgumentException if the checkpoint lists the same
                // dimension key twice.
                stores.Add(dimension.Dimension, store);
            }
            return stores;
        }

        /// <summary>
        /// Mirror of CaptureRow: each key is resolved back to a handle and must pass the same kind,
        /// catalog and stack checks, otherwise the restore throws.
        /// </summary>
        private static WorkstationSnapshot StageRow(WorkstationSaveState row, FrozenContentRegistry content,
            FrozenItemCatalog items)
        {
            var station = default(Kernel.ContentHandle);
            if (!content.TryResolve(row.StationKey, out station) ||
                content.GetDeclaration(station).Kind != ContentKind.Voxel)
                throw new InvalidOperationException(
                    "Workstation key is not voxel content of the active registry.");

            var slots = new ItemStack[row.Slots.Count];
            for (int index = 0; index < slots.Length; index++)
            {
                var slot = row.Slots[index];
                // Empty saved slots remain default ItemStack entries at the same index.
                if (slot.IsEmpty) continue;
                var item = default(Kernel.ContentHandle);
                var entry = default(ItemCatalogEntry);
                if (!content.TryResolve(slot.ItemKey, out item) ||
                    content.GetDeclaration(item).Kind != ContentKind.Item ||
                    !items.TryGet(item, out entry) || slot.Quantity > entry.MaximumStack)
                    throw new InvalidOperationException(
                        "Workstation item key or quantity is not admitted by the active item catalog.");
                slots[index] = new ItemStack(item, slot.Quantity);
            }

            // An idle row is restored with the default handle as its recipe.
            var recipe = default(Kernel.ContentHandle);
            if (row.IsWorking)
            {
                if (!content.TryResolve(row.RecipeKey, out recipe) ||
                    content.GetDeclaration(recipe).Kind != ContentKind.CraftingRecipe)
                    throw new InvalidOperationException(
                        "Workstation work does not name a crafting recipe of the active registry.");
            }

            return new WorkstationSnapshot(row.Origin, row.Revision, station, slots, recipe,
                row.BatchTicks, row.ProgressTicks, row.BatchesQueued);
        }
    }
}
