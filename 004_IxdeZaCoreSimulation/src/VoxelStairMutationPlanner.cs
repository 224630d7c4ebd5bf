/*
 * Holds the outcome of planning a stair placement: the voxel writes to apply, the voxel reads the
 * plan was based on, and the chunk revisions it expects. The placement preview passes the writes
 * and revisions on to the fence planner, so neighbour connections are computed against the same
 * chunk state.
 */
using System;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    /// <summary>Voxel read that a stair mutation plan depends on.</summary>
    public readonly struct VoxelStairReadDependency
    {
        public VoxelStairReadDependency(VoxelAddress address, VoxelValue value)
        {
            Address = address;
            Value = value;
        }

        public VoxelAddress Address { get; }

        public VoxelValue Value { get; }
    }

    /// <summary>
    /// Only code in the same assembly can build a plan. Array.AsReadOnly wraps the given arrays
    /// without copying, so the arrays must not be changed after construction, and a null array
    /// throws.
    /// </summary>
    public sealed class VoxelStairMutationPlan
    {
        private readonly ReadOnlyCollection<VoxelWrite> _writes;
        private readonly ReadOnlyCollection<VoxelStairReadDependency> _reads;
        private readonly ReadOnlyCollection<VoxelChunkRevisionDependency> _chunkRevisions;

        internal VoxelStairMutationPlan(
            VoxelWrite[] writes,
            VoxelStairReadDependency[] reads,
            VoxelChunkRevisionDependency[] chunkRevisions)
        {
            _writes = Array.AsReadOnly(writes);
            _reads = Array.AsReadOnly(reads);
            _chunkRevisions = Array.AsReadOnly(chunkRevisions);
        }

        public System.Collections.Generic.IReadOnlyList<VoxelWrite> Writes => _writes;

        /// <summary>
        /// Each entry records an address and the value seen there when the plan was made.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<VoxelStairReadDependency> Reads =>
            _reads;

        public System.Collections.Generic.IReadOnlyList<VoxelChunkRevisionDependency> ChunkRevisions =>
            _chunkRevisions;
    }
}
