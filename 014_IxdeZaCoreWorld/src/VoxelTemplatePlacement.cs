/*
 * Turns a fixed voxel template into a checked, all-or-nothing write plan at a given anchor and
 * rotation. FrozenVoxelTemplateDefinition validates the cell list once. TryPlan maps each explicit
 * cell through TryAddress and reads its target through a template read view, then extends marked
 * cells downward as foundations until a supporting solid is reached. Every read records the chunk
 * revision and the cell state it saw. The VoxelTemplatePlan keeps these so that IsCurrent and
 * ValidateReads can later reject it if the world changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
    /// <summary>Explicit all-or-nothing voxel template definition with optional contact foundations.</summary>
    public sealed class FrozenVoxelTemplateDefinition
    {
        /// <summary>
        /// Bad input throws rather than returning a status. A built definition therefore holds
        /// between one and maxPlannedCells cells, with unique coordinates and foundation flags only
        /// on column bottoms.
        /// </summary>
        public FrozenVoxelTemplateDefinition(Content.FrozenContentRegistry content,
            IEnumerable<VoxelTemplateCell> cells, int maxFoundationDepth, bool replaceTerrain,
            int maxPlannedCells = 65536)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            if (cells == null) throw new ArgumentNullException(nameof(cells));
            if (maxFoundationDepth < 0 || maxFoundationDepth > 128)
                throw new ArgumentOutOfRangeException(nameof(maxFoundationDepth));
            if (maxPlannedCells < 1 || maxPlannedCells > 65536)
                throw new ArgumentOutOfRangeException(nameof(maxPlannedCells));
            var list = new List<VoxelTemplateCell>();
            var seen = new HashSet<(int, int, int)>();
            var materials = new HashSet<ContentHandle>();
            var lowest = new Dictionary<(int, int), int>();
            foreach (var cell in cells)
            {
                // The check runs before the cell is added, so exactly maxPlannedCells cells pass;
                // with the default of 65536, cell 65537 throws.
                if (list.Count == maxPlannedCells)
                    throw new ArgumentException("Template exceeds its planned-cell limit.", nameof(cells));
                if (!seen.Add((cell.X, cell.Y, cell.Z)))
                    throw new ArgumentException("Duplicate template coordinate.", nameof(cells));
                // An explicit empty cell clears its target. It must carry no material, no
                // foundation flag, zero yaw and an Rgba of 0xffffffff, which is the state TryPlan
                // writes for it.
                if (cell.State.Value.IsEmpty)
                {
                    if (cell.Material.IsValid || cell.ExtendFoundation ||
                        cell.State.YawQuarterTurns != 0 || cell.State.Rgba != 0xffffffffu)
                        throw new ArgumentException(
                            "Explicit empty cells cannot consume material or extend foundations.",
                            nameof(cells));
                }
                else
                {
                    if (content.GetDeclaration(cell.State.Value.Content).Kind != ContentKind.Voxel ||
                        !cell.Material.IsValid ||
                        content.GetDeclaration(cell.Material).Kind != ContentKind.Item)
                        throw new ArgumentException(
                            "Each solid cell requires a voxel and an explicit item material.",
                            nameof(cells));
                    materials.Add(cell.Material);
                }
                // Empty cells count here too. In a column whose lowest cell is empty, no cell may
                // extend a foundation.
                var column = (cell.X, cell.Z);
                if (!lowest.TryGetValue(column, out int y) || cell.Y < y) lowest[column] = cell.Y;
                list.Add(cell);
            }
            if (list.Count == 0) throw new ArgumentException("Template requires explicit cells.", nameof(cells));
            // This is a second pass because a column's lowest Y is known only after every cell is
            // seen. Example: cells at (0,2,0) and (0,5,0) give a lowest Y of 2, so only the Y=2
            // cell may set ExtendFoundation.
            foreach (var c in list)
                if (c.ExtendFoundation && c.Y != lowest[(c.X, c.Z)])
                    throw new ArgumentException(
                        "Only the lowest explicit cell in a column may extend its foundation.",
                        nameof(cells));
            Cells = Array.AsReadOnly(list.ToArray());
            DistinctMaterialCount = materials.Count;
            MaxFoundationDepth = maxFoundationDepth;
            ReplaceTerrain = replaceTerrain;
            MaxPlannedCells = maxPlannedCells;
        }
        public Content.FrozenContentRegistry Content { get; }
        public IReadOnlyList<VoxelTemplateCell> Cells { get; }
        public int DistinctMaterialCount { get; }
        public int MaxFoundationDepth { get; }
        public int MaxPlannedCells { get; }
        public bool ReplaceTerrain { get; }
    }

    /// <summary>
    /// One cell as seen by a template read view. ValidateReads compares every field except Reserved
    /// against a later read; Reserved only has to be false.
    /// </summary>
    public readonly struct VoxelTemplateRead
    {
        public VoxelTemplateRead(VoxelValue value, bool reserved, bool supportsUpperFace, uint chunkRevision,
            bool canReplaceForFoundation = false)
        {
            Value = value;
            Reserved = reserved;
            SupportsUpperFace = supportsUpperFace;
            ChunkRevision = chunkRevision;
            CanReplaceForFoundation = canReplaceForFoundation;
        }
        public VoxelValue Value { get; }
        public bool Reserved { get; }
        public bool SupportsUpperFace { get; }
        public bool CanReplaceForFoundation { get; }
        public uint ChunkRevision { get; }
    }
    public readonly struct VoxelTemplateWrite
    {
        public VoxelTemplateWrite(VoxelAddress address, VoxelTemplateState state)
        {
            Address = address;
            State = state;
        }
        public VoxelAddress Address { get; }
        public VoxelTemplateState State { get; }
    }
    /// <summary>
    /// The immutable result of TryPlan. The constructor copies the builder collections, so later
    /// changes to them cannot reach the plan.
    /// </summary>
    public sealed class VoxelTemplatePlan : IVoxelTemplateExecutionPlan
    {
        internal VoxelTemplatePlan(Content.FrozenContentRegistry content, List<VoxelTemplateWrite> writes,
            Dictionary<ContentHandle, int> materials, Dictionary<ChunkCoord, uint> revisions,
            Dictionary<VoxelAddress, VoxelTemplateRead> reads)
        {
            Content = content;
            Writes = Array.AsReadOnly(writes.ToArray());
            Materials = new ReadOnlyDictionary<ContentHandle, int>(new Dictionary<ContentHandle, int>(materials));
            ReadRevisions = new ReadOnlyDictionary<ChunkCoord, uint>(new Dictionary<ChunkCoord, uint>(revisions));
            Reads = new ReadOnlyDictionary<VoxelAddress, VoxelTemplateRead>(
                new Dictionary<VoxelAddress, VoxelTemplateRead>(reads));
        }
        public IReadOnlyList<VoxelTemplateWrite> Writes { get; }
        public Content.FrozenContentRegistry Content { get; }
        public IReadOnlyDictionary<ContentHandle, int> Materials { get; }
        public IReadOnlyDictionary<ChunkCoord, uint> ReadRevisions { get; }
        public IReadOnlyDictionary<VoxelAddress, VoxelTemplateRead> Reads { get; }
        /// <summary>
        /// Checks only the recorded chunk revisions against the store. One moved revision makes the
        /// plan out of date, and a plan with no reads is always current.
        /// </summary>
        public bool IsCurrent(ChunkRevisionStore revisions)
        {
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            foreach (var read in ReadRevisions)
                if (revisions.GetRevision(read.Key) != read.Value) return false;
            return true;
        }
        /// <summary>
        /// Re-reads every recorded address and returns the first failure found. It returns Ready
        /// only when every read still matches.
        /// </summary>
        public VoxelTemplatePlanStatus ValidateReads(IVoxelTemplateReadView view)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (!ReferenceEquals(Content, view.Content)) return VoxelTemplatePlanStatus.InvalidRequest;
            // A view that implements IVoxelTemplateReadBatchProvider runs all reads in one batch.
            // For other views the cast gives null and the using statement disposes nothing.
            using ((view as IVoxelTemplateReadBatchProvider)?.BeginTemplateReadBatch())
            {
                foreach (var read in Reads)
                {
                    if (!view.TryRead(read.Key, out var current))
                        return VoxelTemplatePlanStatus.Unavailable;
                    // This check repeats after each read because the view's registry can change
                    // while reads are in progress.
                    if (!ReferenceEquals(Content, view.Content)) return VoxelTemplatePlanStatus.InvalidRequest;
                    if (current.Reserved) return VoxelTemplatePlanStatus.Occupied;
                    if (current.ChunkRevision != read.Value.ChunkRevision || current.Value != read.Value.Value ||
                        current.SupportsUpperFace != read.Value.SupportsUpperFace ||
                        current.CanReplaceForFoundation != read.Value.CanReplaceForFoundation)
                        return VoxelTemplatePlanStatus.StaleRead;
                }
                return VoxelTemplatePlanStatus.Ready;
            }
        }
    }
    public static class VoxelTemplatePlacement
    {
        /// <summary>
        /// Checks only the explicit cells, not the foundation addresses below them. Returns false
        /// for an anchor outside the layout, turns outside 0..3, or a chunk coordinate that would
        /// overflow int.
        /// </summary>
        public static bool HasValidExplicitAddresses(VoxelGridLayout layout,
            FrozenVoxelTemplateDefinition definition, VoxelAddress anchor, int quarterTurns)
        {
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (!layout.Contains(anchor) || (uint)quarterTurns > 3) return false;
            foreach (var cell in definition.Cells)
                if (!TryAddress(layout, anchor, cell.X, cell.Y, cell.Z, quarterTurns, out _)) return false;
            return true;
        }

        /// <summary>Computes the address a template plan may read for one cell at a given foundation depth.</summary>
        public static bool TryGetPotentialReadAddress(VoxelGridLayout layout,
            FrozenVoxelTemplateDefinition definition, VoxelAddress anchor, int quarterTurns,
            int cellIndex, int foundationDepth, out VoxelAddress address)
        {
            address = default;
            if (layout == null || definition == null || !layout.Contains(anchor) ||
                (uint)quarterTurns > 3 || (uint)cellIndex >= definition.Cells.Count || foundationDepth < 0) return false;
            var cell = definition.Cells[cellIndex];
            if (foundationDepth > 0)
            {
                // The bound allows one depth past the deepest write TryPlan can make, because
                // TryPlan reads that cell to test for support before it rejects the depth.
                // Example: MaxFoundationDepth 2 with 10 cells and MaxPlannedCells 12 gives min(3,
                // 3) = 3.
                long maximumDepth = Math.Min((long)definition.MaxFoundationDepth + 1L,
                    (long)definition.MaxPlannedCells - definition.Cells.Count + 1L);
                if (!cell.ExtendFoundation || foundationDepth > maximumDepth) return false;
            }
            return TryAddress(layout, anchor, cell.X, (long)cell.Y - foundationDepth, cell.Z,
                quarterTurns, out address);
        }
        /// <summary>
        /// Null arguments throw and every other failure comes back as a status. The plan is
        /// non-null only when Ready is returned.
        /// </summary>
        public static VoxelTemplatePlanStatus TryPlan(IVoxelTemplateReadView view, VoxelGridLayout layout,
            FrozenVoxelTemplateDefinition definition, VoxelAddress anchor, int quarterTurns,
            out VoxelTemplatePlan plan)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            plan = null;
            if (!ReferenceEquals(view.Content, definition.Content) ||
                !layout.Contains(anchor) || (uint)quarterTurns > 3)
                return VoxelTemplatePlanStatus.InvalidRequest;

            using ((view as IVoxelTemplateReadBatchProvider)?.BeginTemplateReadBatch())
            {
                var writes = new List<VoxelTemplateWrite>();
                var materials = new Dictionary<ContentHandle, int>();
                var revisions = new Dictionary<ChunkCoord, uint>();
                var reads = new Dictionary<VoxelAddress, VoxelTemplateRead>();
                var reserved = new HashSet<VoxelAddress>();
                // First pass. Each explicit cell must map to an address, read cleanly and not be
                // reserved. Without ReplaceTerrain, a non-empty target returns Occupied.
                foreach (var cell in definition.Cells)
                {
                    if (!TryAddress(layout, anchor, cell.X, cell.Y, cell.Z, quarterTurns, out var address))
                        return VoxelTemplatePlanStatus.InvalidRequest;
                    var status = Read(address, out var state);
                    if (status != VoxelTemplatePlanStatus.Ready) return status;
                    if (state.Reserved ||
                        (!definition.ReplaceTerrain && !state.Value.IsEmpty))
                        return VoxelTemplatePlanStatus.Occupied;
                    reserved.Add(address);
                    // An empty cell is written as an empty value with yaw 0 and an Rgba of
                    // uint.MaxValue. A solid cell adds the placement turns to its own yaw modulo
                    // 4, so yaw 3 placed with 2 turns becomes 1.
                    var resultingState = cell.State.Value.IsEmpty
                        ? new VoxelTemplateState(VoxelValue.Empty, 0, uint.MaxValue)
                        : new VoxelTemplateState(cell.State.Value,
                            (cell.State.YawQuarterTurns + quarterTurns) % 4,
                            cell.State.Rgba);
                    AddWrite(address, resultingState, cell.Material);
                }
                // Second pass, run after all explicit cells are reserved. Each foundation column
                // grows downward from depth 1 until it meets a non-empty cell that supports its
                // upper face.
                foreach (var cell in definition.Cells)
                {
                    if (!cell.ExtendFoundation) continue;
                    for (int depth = 1; ; depth++)
                    {
                        if (!TryAddress(layout, anchor, cell.X, (long)cell.Y - depth, cell.Z,
                            quarterTurns, out var address))
                            return VoxelTemplatePlanStatus.InvalidRequest;
                        var status = Read(address, out var state);
                        if (status != VoxelTemplatePlanStatus.Ready) return status;
                        if (state.Reserved) return VoxelTemplatePlanStatus.Occupied;
                        // The support test comes before the depth limit. A supporting cell at
                        // MaxFoundationDepth + 1 can still end the column; only a cell there that
                        // would need filling fails.
                        if (state.SupportsUpperFace && !state.Value.IsEmpty) break;
                        // A non-empty cell that gives no support may be overwritten only when the
                        // template replaces terrain and the read marks the cell replaceable.
                        if ((!state.Value.IsEmpty && (!definition.ReplaceTerrain ||
                            !state.CanReplaceForFoundation)) || depth > definition.MaxFoundationDepth)
                            return VoxelTemplatePlanStatus.UnsupportedFoundation;
                        // Explicit and foundation writes count together, so the planned-cell limit
                        // covers the whole plan.
                        if (writes.Count == definition.MaxPlannedCells)
                            return VoxelTemplatePlanStatus.LimitExceeded;
                        // An address already planned, whether explicit or foundation, is rejected
                        // rather than written twice.
                        if (!reserved.Add(address)) return VoxelTemplatePlanStatus.InvalidRequest;
                        // A foundation cell copies the extending cell's voxel, rotated yaw, colour
                        // and material, so each one adds a use of that material.
                        AddWrite(address, new VoxelTemplateState(cell.State.Value,
                            (cell.State.YawQuarterTurns + quarterTurns) % 4,
                            cell.State.Rgba), cell.Material);
                    }
                }
                plan = new VoxelTemplatePlan(definition.Content, writes, materials, revisions, reads);
                return VoxelTemplatePlanStatus.Ready;

                VoxelTemplatePlanStatus Read(VoxelAddress address, out VoxelTemplateRead state)
                {
                    if (!view.TryRead(address, out state)) return VoxelTemplatePlanStatus.Unavailable;
                    if (!ReferenceEquals(view.Content, definition.Content))
                        return VoxelTemplatePlanStatus.InvalidRequest;
                    // The handle value is range-checked before GetDeclaration uses it, and any
                    // non-empty cell must be a voxel of this registry.
                    if (!state.Value.IsEmpty && (state.Value.Content.Value > definition.Content.Count ||
                        definition.Content.GetDeclaration(state.Value.Content).Kind != Content.ContentKind.Voxel))
                        return VoxelTemplatePlanStatus.InvalidRequest;
                    // A revision of uint.MaxValue is refused. All reads from one chunk must agree
                    // on its revision, so a chunk that changes during planning ends as StaleRead.
                    if (state.ChunkRevision == uint.MaxValue ||
                        (revisions.TryGetValue(address.Chunk, out uint c) && c != state.ChunkRevision))
                        return VoxelTemplatePlanStatus.StaleRead;
                    revisions[address.Chunk] = state.ChunkRevision;
                    reads[address] = state;
                    return VoxelTemplatePlanStatus.Ready;
                }

                // Empty cells carry no valid material, so they add a write but no material use.
                // Example: three stone cells plus two foundation cells under one of them count
                // stone as 5.
                void AddWrite(VoxelAddress address, VoxelTemplateState state, ContentHandle material)
                {
                    writes.Add(new VoxelTemplateWrite(address, state));
                    if (material.IsValid)
                        materials[material] = materials.TryGetValue(material, out int c) ? c + 1 : 1;
                }
            }
        }

        /// <summary>
        /// Rotates the offset in the x/z plane, adds the anchor's world position, then splits the
        /// result into chunk and local index. It fails only when a chunk coordinate leaves the int
        /// range.
        /// </summary>
        private static bool TryAddress(VoxelGridLayout layout, VoxelAddress anchor, long x, long y, long z,
            int turns, out VoxelAddress address)
        {
            address = default;
            // Each quarter turn maps (x, z) to (z, -x): (1, 2) becomes (2, -1) after one turn and
            // (-1, -2) after two.
            for (int i = 0; i < turns; i++)
            {
                long nextX = z;
                z = -x;
                x = nextX;
            }
            long edge = layout.ChunkEdge;
            // Floor division, because C# division truncates toward zero. With edge 16, -1 gives
            // -1, -17 gives -2 and 17 gives 1.
            long Floor(long value) => value < 0 ? (value - edge + 1) / edge : value / edge;
            // The anchor's local index decodes as x = index % edge, z = (index / edge) % edge and
            // y = index / PlaneSize, the same layout used to rebuild local below.
            x += anchor.Chunk.X * edge + anchor.LocalIndex % edge;
            y += anchor.Chunk.Y * edge + anchor.LocalIndex / layout.PlaneSize;
            z += anchor.Chunk.Z * edge + (anchor.LocalIndex / edge) % edge;
            long cx = Floor(x), cy = Floor(y), cz = Floor(z);
            if (cx < int.MinValue || cx > int.MaxValue || cy < int.MinValue || cy > int.MaxValue ||
                cz < int.MinValue || cz > int.MaxValue) return false;
            // Subtracting each chunk origin leaves offsets in 0..edge-1, which recombine as x +
            // z*edge + y*PlaneSize.
            int local = (int)(x - cx * edge + (z - cz * edge) * edge + (y - cy * edge) * layout.PlaneSize);
            address = new VoxelAddress(new ChunkCoord((int)cx, (int)cy, (int)cz), local);
            return true;
        }
    }
}
