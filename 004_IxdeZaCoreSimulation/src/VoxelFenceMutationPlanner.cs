/*
 * Holds plain, immutable records for a voxel mutation plan: the writes to apply, together with the
 * voxel values and chunk revisions they depend on. The two dependency structs only hold values.
 * The plan class turns its three arrays into read-only lists and exposes them through its
 * properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Pairs one voxel address with the value recorded for it as a read the plan depends on.
    /// </summary>
    public readonly struct VoxelFenceReadDependency
    {
        public VoxelFenceReadDependency(VoxelAddress address, VoxelValue value)
        {
            Address = address;
            Value = value;
        }

        public VoxelAddress Address { get; }

        public VoxelValue Value { get; }
    }

    /// <summary>
    /// Pairs a chunk coordinate with a revision number the plan depends on.
    /// </summary>
    public readonly struct VoxelChunkRevisionDependency
    {
        public VoxelChunkRevisionDependency(ChunkCoord chunk, uint revision)
        {
            Chunk = chunk;
            Revision = revision;
        }

        public ChunkCoord Chunk { get; }

        public uint Revision { get; }
    }

    public sealed class VoxelFenceMutationPlan
    {
        private readonly ReadOnlyCollection<VoxelWrite> _writes;
        private readonly ReadOnlyCollection<VoxelFenceReadDependency> _reads;
        private readonly ReadOnlyCollection<VoxelChunkRevisionDependency> _chunkRevisions;

        /// <summary>
        /// Array.AsReadOnly wraps each array without copying it, so later changes to these arrays
        /// show through the properties, and a null array throws ArgumentNullException.
        /// </summary>
        internal VoxelFenceMutationPlan(
            VoxelWrite[] writes,
            VoxelFenceReadDependency[] reads,
            VoxelChunkRevisionDependency[] chunkRevisions)
        {
            _writes = Array.AsReadOnly(writes);
            _reads = Array.AsReadOnly(reads);
            _chunkRevisions = Array.AsReadOnly(chunkRevisions);
        }

        public IReadOnlyList<VoxelWrite> Writes => _writes;

        public IReadOnlyList<VoxelFenceReadDependency> Reads => _reads;

        public IReadOnlyList<VoxelChunkRevisionDependency> ChunkRevisions => _chunkRevisions;
    }
}
