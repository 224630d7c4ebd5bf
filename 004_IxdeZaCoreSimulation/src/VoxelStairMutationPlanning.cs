/*
 * Plans a stair placement or removal as a sorted set of voxel writes, without applying anything.
 * Both public entry points feed TryPlan, which reads the target, its four horizontal neighbours,
 * and the front and back cells of every neighbour that is a stair. Each read is cached once, and
 * the owning chunk's revision is recorded before its first read. After reading, every recorded
 * revision is checked again. The planner then recomputes the shape of the target and of each stair
 * neighbour, keeps only the values that change, and returns the writes together with the sorted
 * read values and chunk revisions they depend on.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    public static class VoxelStairMutationPlanner
    {
        /// <summary>
        /// The four horizontal neighbours in a fixed order; both neighbour loops in TryPlan index
        /// the horizontal array by position in this array.
        /// </summary>
        private static readonly VoxelFenceMask[] Directions = { VoxelFenceMask.NegativeX, VoxelFenceMask.PositiveX, VoxelFenceMask.NegativeZ, VoxelFenceMask.PositiveZ };

        /// <summary>
        /// Checks the yaw here because DirectionForYaw throws on anything outside 0..3;
        /// familyDefault must be the default content of a registered family, or the method returns
        /// false with a message.
        /// </summary>
        public static bool TryPlanPlacement(IVoxelBackend readView, ChunkRevisionStore revisions, VoxelGridLayout layout, FrozenVoxelShapeGraph graph, VoxelAddress target, ContentHandle familyDefault, int yawQuarterTurns, bool inverted, out VoxelStairMutationPlan plan, out string error)
        {
            if (graph == null) throw new ArgumentNullException("graph");
            if (yawQuarterTurns < 0 || yawQuarterTurns > 3) throw new ArgumentOutOfRangeException("yawQuarterTurns");
            VoxelShapeVariantFamily family;
            if (!graph.TryGetFamilyByDefault(familyDefault, out family)) { plan = null; error = "Placement content is not a registered stair shape family default."; return false; }
            return TryPlan(readView, revisions, layout, graph, target, family, yawQuarterTurns, inverted, false, out plan, out error);
        }

        /// <summary>
        /// Removal takes no family, yaw or inversion; TryPlan reads them back from the stair
        /// content already at the target.
        /// </summary>
        public static bool TryPlanRemoval(IVoxelBackend readView, ChunkRevisionStore revisions, VoxelGridLayout layout, FrozenVoxelShapeGraph graph, VoxelAddress target, out VoxelStairMutationPlan plan, out string error)
        {
            return TryPlan(readView, revisions, layout, graph, target, null, 0, false, true, out plan, out error);
        }

        /// <summary>
        /// Returns false with a message and a null plan for recoverable failures such as an unready
        /// view, an unreadable cell or a changed chunk; throws only on null arguments or an
        /// invariant broken later in ComputeShape.
        /// </summary>
        private static bool TryPlan(IVoxelBackend readView, ChunkRevisionStore revisions, VoxelGridLayout layout, FrozenVoxelShapeGraph graph, VoxelAddress target, VoxelShapeVariantFamily placementFamily, int placementYaw, bool placementInverted, bool removal, out VoxelStairMutationPlan plan, out string error)
        {
            if (readView == null) throw new ArgumentNullException("readView");
            if (revisions == null) throw new ArgumentNullException("revisions");
            if (layout == null) throw new ArgumentNullException("layout");
            if (graph == null) throw new ArgumentNullException("graph");
            plan = null;
            if (!readView.IsReady) { error = "Voxel read view is not ready."; return false; }
            if (!layout.Contains(target)) { error = "Target local index is outside the configured chunk layout."; return false; }
            // reads holds each address at most once; revisionSet holds the revision recorded for
            // each chunk just before the first read in it.
            Dictionary<VoxelAddress, VoxelValue> reads = new Dictionary<VoxelAddress, VoxelValue>();
            Dictionary<ChunkCoord, uint> revisionSet = new Dictionary<ChunkCoord, uint>();
            if (!TryRead(readView, revisions, target, reads, revisionSet, out error)) return false;
            VoxelValue targetValue = reads[target];
            VoxelShapeVariantFamily logicalFamily;
            int logicalYaw;
            bool logicalInverted;
            if (removal)
            {
                // The current shape is discarded because removal only needs the family and facing,
                // and neighbour shapes are recomputed from scratch.
                VoxelStairShape unusedShape;
                if (!graph.TryGetStair(targetValue.Content, out logicalFamily, out unusedShape, out logicalYaw, out logicalInverted)) { error = "Removal target is not a registered stair variant."; return false; }
            }
            else
            {
                logicalFamily = placementFamily;
                logicalYaw = placementYaw;
                logicalInverted = placementInverted;
                // Placement never overwrites; any non-empty target fails before neighbours are
                // read.
                if (!targetValue.IsEmpty) { error = "Placement target is occupied."; return false; }
            }

            VoxelAddress[] horizontal = new VoxelAddress[Directions.Length];
            for (int direction = 0; direction < Directions.Length; direction++)
            {
                VoxelAddress expanded;
                // Fails if a neighbour would step outside world coordinates, so later lookups of
                // these addresses can assume they exist.
                if (!layout.TryStepHorizontal(target, Directions[direction], out expanded)) { error = "A required cardinal stair address exceeds the world coordinate range."; return false; }
                horizontal[direction] = expanded;
                if (!TryRead(readView, revisions, expanded, reads, revisionSet, out error)) return false;
            }
            // A stair neighbour's shape depends on the cells in front of and behind it, so those
            // cells are read too; when one of them is the target or another cached cell, TryRead
            // returns at once.
            for (int index = 0; index < horizontal.Length; index++)
            {
                VoxelAddress source = horizontal[index];
                VoxelShapeVariantFamily sourceFamily;
                VoxelStairShape ignoredShape;
                int sourceYaw;
                bool sourceInverted;
                if (!graph.TryGetStair(reads[source].Content, out sourceFamily, out ignoredShape, out sourceYaw, out sourceInverted)) continue;
                VoxelAddress front;
                VoxelAddress back;
                if (!TryGetForwardBack(source, sourceYaw, layout, out front, out back, out error)) return false;
                if (!TryRead(readView, revisions, front, reads, revisionSet, out error)) return false;
                if (!TryRead(readView, revisions, back, reads, revisionSet, out error)) return false;
            }
            // If any chunk's revision moved between the first read and now, the cached values may
            // mix old and new states, so the plan is refused.
            foreach (KeyValuePair<ChunkCoord, uint> capturedRevision in revisionSet)
            {
                if (revisions.GetRevision(capturedRevision.Key) != capturedRevision.Value) { error = "Chunk " + capturedRevision.Key + " changed while stair dependencies were read."; return false; }
            }

            // For placement the target counts as a straight stair when neighbours look at it; for
            // removal it becomes Invalid content, so neighbours no longer see a stair there.
            ContentHandle logicalTarget = removal ? ContentHandle.Invalid : logicalFamily.ResolveStair(logicalYaw, logicalInverted, VoxelStairShape.Straight);
            Dictionary<VoxelAddress, VoxelWrite> writes = new Dictionary<VoxelAddress, VoxelWrite>();
            if (removal) writes[target] = new VoxelWrite(target, VoxelValue.Empty);
            else
            {
                // The target's own front and back are among the four cardinal cells already read,
                // so logicalTarget is never substituted here.
                VoxelStairShape newShape = ComputeShape(target, logicalYaw, logicalInverted, target, logicalTarget, reads, layout, graph);
                VoxelValue desired = new VoxelValue(logicalFamily.ResolveStair(logicalYaw, logicalInverted, newShape));
                // Writes are keyed by address, so each cell appears at most once in the plan.
                if (desired != targetValue) writes[target] = new VoxelWrite(target, desired);
            }
            // Each stair neighbour is recomputed against the target's new logical content; a
            // neighbour whose resolved value is unchanged gets no write.
            for (int index = 0; index < horizontal.Length; index++)
            {
                VoxelAddress source = horizontal[index];
                VoxelValue sourceValue = reads[source];
                VoxelShapeVariantFamily sourceFamily;
                VoxelStairShape ignoredShape;
                int sourceYaw;
                bool sourceInverted;
                if (!graph.TryGetStair(sourceValue.Content, out sourceFamily, out ignoredShape, out sourceYaw, out sourceInverted)) continue;
                VoxelStairShape newShape = ComputeShape(source, sourceYaw, sourceInverted, target, logicalTarget, reads, layout, graph);
                VoxelValue desired = new VoxelValue(sourceFamily.ResolveStair(sourceYaw, sourceInverted, newShape));
                if (desired != sourceValue) writes[source] = new VoxelWrite(source, desired);
            }
            // Sorting by chunk and then local index gives the same write order for the same
            // inputs, whatever order the dictionary enumerates in.
            VoxelWrite[] plannedWrites = new VoxelWrite[writes.Count];
            writes.Values.CopyTo(plannedWrites, 0);
            Array.Sort(plannedWrites, WriteComparer.Instance);
            // Every written address went through TryRead, so its chunk is in revisionSet; a
            // revision already at uint.MaxValue could not be incremented, so the plan is refused.
            for (int write = 0; write < plannedWrites.Length; write++)
            {
                ChunkCoord chunk = plannedWrites[write].Address.Chunk;
                if (revisionSet[chunk] == uint.MaxValue) { error = "Chunk " + chunk + " revision space is exhausted."; return false; }
            }
            // The plan carries every value read and every revision recorded, each sorted,
            // alongside the writes.
            VoxelStairReadDependency[] readSet = CreateReadDependencies(reads);
            VoxelChunkRevisionDependency[] revisionValues = CreateChunkDependencies(revisionSet);
            plan = new VoxelStairMutationPlan(plannedWrites, readSet, revisionValues);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Finds the cells in front of and behind source. If either is the target, it uses
        /// logicalTarget in place of the cached value. It then asks the resolver for the shape
        /// given each side's stair facing. The throw covers a step that TryPlan had already
        /// validated for every source it passes.
        /// </summary>
        private static VoxelStairShape ComputeShape(VoxelAddress source, int yawQuarterTurns, bool inverted, VoxelAddress target, ContentHandle logicalTarget, IReadOnlyDictionary<VoxelAddress, VoxelValue> reads, VoxelGridLayout layout, FrozenVoxelShapeGraph graph)
        {
            VoxelAddress front;
            VoxelAddress back;
            string ignoredError;
            if (!TryGetForwardBack(source, yawQuarterTurns, layout, out front, out back, out ignoredError)) throw new InvalidOperationException("A validated stair dependency became unavailable.");
            // reads always holds front and back here because TryPlan read them, either as cardinal
            // neighbours of the target or in its second neighbour loop.
            ContentHandle forward = front == target ? logicalTarget : reads[front].Content;
            ContentHandle backward = back == target ? logicalTarget : reads[back].Content;
            VoxelShapeVariantFamily family;
            VoxelStairShape ignoredShape;
            int forwardYaw;
            int backwardYaw;
            bool forwardInverted;
            bool backwardInverted;
            // The family output is unused; one variable takes both calls, and only stair-ness, yaw
            // and inversion reach the resolver.
            bool forwardIsStair = graph.TryGetStair(forward, out family, out ignoredShape, out forwardYaw, out forwardInverted);
            bool backwardIsStair = graph.TryGetStair(backward, out family, out ignoredShape, out backwardYaw, out backwardInverted);
            return VoxelShapeResolver.ResolveStairShape(yawQuarterTurns, inverted, forwardIsStair, forwardYaw, forwardInverted, backwardIsStair, backwardYaw, backwardInverted);
        }

        /// <summary>
        /// Front is one step in the facing direction and back one step the opposite way; for yaw 1,
        /// front is +X and back is -X.
        /// </summary>
        private static bool TryGetForwardBack(VoxelAddress source, int yawQuarterTurns, VoxelGridLayout layout, out VoxelAddress front, out VoxelAddress back, out string error)
        {
            VoxelFenceMask direction = DirectionForYaw(yawQuarterTurns);
            VoxelFenceMask opposite = Opposite(direction);
            // back gets a default value here only because an out parameter must be assigned before
            // returning.
            if (!layout.TryStepHorizontal(source, direction, out front)) { back = default(VoxelAddress); error = "An expanded stair dependency exceeds the world coordinate range."; return false; }
            if (!layout.TryStepHorizontal(source, opposite, out back)) { error = "An expanded stair dependency exceeds the world coordinate range."; return false; }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Maps quarter turns to the facing direction: 0 is +Z, 1 is +X, 2 is -Z, 3 is -X.
        /// </summary>
        private static VoxelFenceMask DirectionForYaw(int yawQuarterTurns)
        {
            switch (yawQuarterTurns)
            {
                case 0: return VoxelFenceMask.PositiveZ;
                case 1: return VoxelFenceMask.PositiveX;
                case 2: return VoxelFenceMask.NegativeZ;
                case 3: return VoxelFenceMask.NegativeX;
                default: throw new ArgumentOutOfRangeException("yawQuarterTurns");
            }
        }

        private static VoxelFenceMask Opposite(VoxelFenceMask direction)
        {
            switch (direction)
            {
                case VoxelFenceMask.NegativeX: return VoxelFenceMask.PositiveX;
                case VoxelFenceMask.PositiveX: return VoxelFenceMask.NegativeX;
                case VoxelFenceMask.NegativeZ: return VoxelFenceMask.PositiveZ;
                case VoxelFenceMask.PositiveZ: return VoxelFenceMask.NegativeZ;
                default: throw new ArgumentOutOfRangeException("direction");
            }
        }

        /// <summary>
        /// Reading an address a second time is a no-op. The chunk revision is recorded before the
        /// voxel read, so a change during or after the read shows up in TryPlan's later recheck.
        /// The revision is kept even if the read then fails.
        /// </summary>
        private static bool TryRead(IVoxelBackend readView, ChunkRevisionStore revisions, VoxelAddress address, IDictionary<VoxelAddress, VoxelValue> reads, IDictionary<ChunkCoord, uint> capturedRevisions, out string error)
        {
            if (reads.ContainsKey(address)) { error = string.Empty; return true; }
            // Only the first read in a chunk records its revision; later reads in the same chunk
            // keep the earlier value.
            if (!capturedRevisions.ContainsKey(address.Chunk)) capturedRevisions.Add(address.Chunk, revisions.GetRevision(address.Chunk));
            VoxelValue value;
            if (!readView.TryRead(address, out value)) { error = "Required stair dependency " + address + " is unavailable."; return false; }
            reads.Add(address, value);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Copies the cached reads into an array sorted by address, so the dependency order does
        /// not depend on dictionary enumeration.
        /// </summary>
        private static VoxelStairReadDependency[] CreateReadDependencies(Dictionary<VoxelAddress, VoxelValue> reads)
        {
            VoxelStairReadDependency[] values = new VoxelStairReadDependency[reads.Count];
            int index = 0;
            foreach (KeyValuePair<VoxelAddress, VoxelValue> read in reads) values[index++] = new VoxelStairReadDependency(read.Key, read.Value);
            Array.Sort(values, ReadComparer.Instance);
            return values;
        }

        /// <summary>
        /// Copies the recorded chunk revisions into an array sorted by chunk coordinate.
        /// </summary>
        private static VoxelChunkRevisionDependency[] CreateChunkDependencies(Dictionary<ChunkCoord, uint> revisions)
        {
            VoxelChunkRevisionDependency[] values = new VoxelChunkRevisionDependency[revisions.Count];
            int index = 0;
            foreach (KeyValuePair<ChunkCoord, uint> revision in revisions) values[index++] = new VoxelChunkRevisionDependency(revision.Key, revision.Value);
            Array.Sort(values, ChunkComparer.Instance);
            return values;
        }
        /// <summary>
        /// Write and read dependency comparers both defer to VoxelAddressComparer; chunk
        /// dependencies compare by chunk alone.
        /// </summary>
        private sealed class WriteComparer : IComparer<VoxelWrite> { public static readonly WriteComparer Instance = new WriteComparer(); public int Compare(VoxelWrite left, VoxelWrite right) { return VoxelAddressComparer.Instance.Compare(left.Address, right.Address); } }
        private sealed class ReadComparer : IComparer<VoxelStairReadDependency> { public static readonly ReadComparer Instance = new ReadComparer(); public int Compare(VoxelStairReadDependency left, VoxelStairReadDependency right) { return VoxelAddressComparer.Instance.Compare(left.Address, right.Address); } }
        private sealed class ChunkComparer : IComparer<VoxelChunkRevisionDependency> { public static readonly ChunkComparer Instance = new ChunkComparer(); public int Compare(VoxelChunkRevisionDependency left, VoxelChunkRevisionDependency right) { return left.Chunk.CompareTo(right.Chunk); } }
        /// <summary>
        /// Orders by chunk first and then by local index inside the same chunk, so cells of one
        /// chunk stay together.
        /// </summary>
        private sealed class VoxelAddressComparer : IComparer<VoxelAddress> { public static readonly VoxelAddressComparer Instance = new VoxelAddressComparer(); public int Compare(VoxelAddress left, VoxelAddress right) { int chunk = left.Chunk.CompareTo(right.Chunk); return chunk == 0 ? left.LocalIndex.CompareTo(right.LocalIndex) : chunk; } }
    }
}
