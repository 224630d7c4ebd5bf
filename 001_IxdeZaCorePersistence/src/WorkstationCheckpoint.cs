/*
 * Holds immutable, validated snapshots of workstations for a save image, nested as slot,
 * workstation, dimension and whole checkpoint. Each constructor rejects inconsistent input, such
 * as an idle station that carries progress or duplicate origins, and copies what it keeps.
 * Dimensions sort their workstations by origin, and the checkpoint sorts dimensions by the ordinal
 * order of their keys, so the same contents always produce the same order. The checkpoint also
 * caps dimension and workstation counts and requires every origin to lie within a grid built from
 * the chunk edge.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    /// <summary>One immutable workstation-slot snapshot for an accepted save image.</summary>
    public readonly struct WorkstationSlotSaveState
    {
        public WorkstationSlotSaveState(ContentKey itemKey, ushort quantity)
        {
            // A valid item key requires a nonzero quantity, and an invalid key requires zero. Item
            // X with quantity 0 is rejected, and so is no item with quantity 3.
            if (itemKey.IsValid != (quantity != 0)) throw new ArgumentException("A saved slot holds an item and a positive quantity, or nothing.");
            ItemKey = itemKey; Quantity = quantity;
        }

        public ContentKey ItemKey { get; }
        public ushort Quantity { get; }
        /// <summary>
        /// Emptiness depends only on the key, which the constructor ties to a zero quantity.
        /// </summary>
        public bool IsEmpty { get { return !ItemKey.IsValid; } }
    }

    /// <summary>Immutable reconstruction spine for one workstation and any batch it holds.</summary>
    public sealed class WorkstationSaveState
    {
        /// <summary>
        /// A private copy, so later changes to the caller's list do not reach the snapshot.
        /// </summary>
        private readonly WorkstationSlotSaveState[] _slots;

        public WorkstationSaveState(
            VoxelAddress origin,
            uint revision,
            ContentKey stationKey,
            IReadOnlyList<WorkstationSlotSaveState> slots,
            ContentKey recipeKey = default(ContentKey),
            uint batchTicks = 0u,
            uint progressTicks = 0u,
            ushort batchesQueued = 0)
        {
            if (!stationKey.IsValid) throw new ArgumentException("A workstation requires a stable station key.");
            if (slots == null) throw new ArgumentNullException("slots");
            // A workstation keeps between 1 and 32 slots.
            if (slots.Count < 1 || slots.Count > 32) throw new ArgumentException("A saved workstation holds between one and the most slots allowed.", "slots");
            bool working = recipeKey.IsValid;
            // Work needs a nonzero batch length, at least one queued batch, and progress below the
            // length. With BatchTicks 40, progress 39 is accepted and progress 40 is rejected.
            if (working && (batchTicks == 0u || batchesQueued == 0 || progressTicks >= batchTicks)) throw new ArgumentException("Saved work needs a batch length, a batch to make and progress short of that length.");
            // An idle station must have all three work fields at zero, so IsWorking alone
            // describes its state.
            if (!working && (batchTicks != 0u || progressTicks != 0u || batchesQueued != 0)) throw new ArgumentException("An idle saved workstation carries no work.");
            _slots = new WorkstationSlotSaveState[slots.Count];
            for (int i = 0; i < _slots.Length; i++) _slots[i] = slots[i];
            Origin = origin; Revision = revision; StationKey = stationKey; RecipeKey = recipeKey;
            BatchTicks = batchTicks; ProgressTicks = progressTicks; BatchesQueued = batchesQueued;
        }

        public VoxelAddress Origin { get; }
        public uint Revision { get; }
        public ContentKey StationKey { get; }
        public IReadOnlyList<WorkstationSlotSaveState> Slots { get { return _slots; } }
        /// <summary>The active batch and the work already done on it; the key is invalid when idle.</summary>
        public ContentKey RecipeKey { get; }
        public uint BatchTicks { get; }
        public uint ProgressTicks { get; }
        public ushort BatchesQueued { get; }
        public bool IsWorking { get { return RecipeKey.IsValid; } }
    }

    /// <summary>Deterministic workstation membership and revision for one dimension.</summary>
    public sealed class WorkstationDimensionSaveState
    {
        /// <summary>
        /// Items are copied and sorted by origin. Their count is capped, their origins must be
        /// unique, and the revision must be at least the number of items.
        /// </summary>
        public WorkstationDimensionSaveState(ContentKey dimension, ulong revision, IEnumerable<WorkstationSaveState> items)
        {
            if (!dimension.IsValid) throw new ArgumentException("A stable dimension key is required.", "dimension");
            if (items == null) throw new ArgumentNullException("items");
            var saved = new List<WorkstationSaveState>();
            var origins = new HashSet<VoxelAddress>();
            foreach (WorkstationSaveState item in items)
            {
                // The cap is checked before adding, so the 1025th item throws and 1024 is the
                // maximum.
                if (saved.Count == 1024 || item == null || !origins.Add(item.Origin)) throw new ArgumentException("Invalid, duplicate or excessive workstation entries.", "items");
                saved.Add(item);
            }
            // The revision may not be smaller than the item count. Three workstations with
            // revision 2 are rejected.
            if ((ulong)saved.Count > revision) throw new ArgumentException("Workstation-set revision is below its live count.", "revision");
            // Sorting uses the store's origin comparison, so the saved order matches the store's
            // ordering.
            saved.Sort(delegate(WorkstationSaveState a, WorkstationSaveState b) { return WorkstationStore.CompareOrigins(a.Origin, b.Origin); });
            Items = new ReadOnlyCollection<WorkstationSaveState>(saved);
            Dimension = dimension; Revision = revision;
        }

        public ContentKey Dimension { get; }
        public ulong Revision { get; }
        public IReadOnlyList<WorkstationSaveState> Items { get; }
    }

    /// <summary>Coordinated immutable image of the workstation reconstruction spine.</summary>
    public sealed class WorkstationCheckpoint
    {
        public const int MaximumDimensions = 16;
        public const int MaximumEntries = 4096;

        /// <summary>
        /// Builds a grid layout from the chunk edge and uses it to check that every workstation
        /// origin lies inside the world grid.
        /// </summary>
        public WorkstationCheckpoint(int chunkEdge, long capturedUnixSeconds, IEnumerable<WorkstationDimensionSaveState> dimensions)
        {
            if (dimensions == null) throw new ArgumentNullException("dimensions");
            if (capturedUnixSeconds < 0L) throw new ArgumentOutOfRangeException("capturedUnixSeconds");
            VoxelGridLayout layout = new VoxelGridLayout(chunkEdge);
            var copied = new List<WorkstationDimensionSaveState>();
            var dimensionKeys = new HashSet<ContentKey>();
            int entries = 0;
            foreach (WorkstationDimensionSaveState dimension in dimensions)
            {
                // The cap is checked before adding, so at most 16 dimensions are kept. Null
                // entries and repeated dimension keys are rejected.
                if (copied.Count == MaximumDimensions || dimension == null || !dimensionKeys.Add(dimension.Dimension)) throw new ArgumentException("Invalid, duplicate or excessive workstation dimensions.", "dimensions");
                entries += dimension.Items.Count;
                // The 4096 limit applies to the total across all dimensions, not to each dimension
                // separately. Two dimensions of 1024 and 3100 items fail on the second.
                if (entries > MaximumEntries) throw new ArgumentException("Too many workstations in one world.", "dimensions");
                for (int i = 0; i < dimension.Items.Count; i++)
                    if (!layout.Contains(dimension.Items[i].Origin)) throw new ArgumentException("A workstation stands outside the world grid.", "dimensions");
                copied.Add(dimension);
            }
            // Ordinal comparison of the key strings gives an order that does not depend on
            // culture.
            copied.Sort(delegate(WorkstationDimensionSaveState a, WorkstationDimensionSaveState b) { return string.CompareOrdinal(a.Dimension.Value, b.Dimension.Value); });
            Dimensions = new ReadOnlyCollection<WorkstationDimensionSaveState>(copied);
            // Count holds the total number of workstations across all dimensions, computed during
            // validation.
            ChunkEdge = chunkEdge; CapturedUnixSeconds = capturedUnixSeconds; Count = entries;
        }

        public int ChunkEdge { get; }
        public long CapturedUnixSeconds { get; }
        public IReadOnlyList<WorkstationDimensionSaveState> Dimensions { get; }
        public int Count { get; }
    }
}
