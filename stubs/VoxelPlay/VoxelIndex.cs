// Stand-in for Voxel Play's VoxelIndex: one voxel named by its chunk and its index in that chunk.
using System;

namespace VoxelPlay {

    public partial struct VoxelIndex : IEquatable<VoxelIndex> {
        public VoxelChunk chunk;
        public int voxelIndex;
        public Vector3d position;
        public ushort typeIndex;

        public bool Equals(VoxelIndex other) => chunk == other.chunk && voxelIndex == other.voxelIndex;
        public override bool Equals(object obj) => obj is VoxelIndex other && Equals(other);
        public override int GetHashCode() => ((chunk != null ? chunk.GetHashCode() : 0) * 397) ^ voxelIndex;
    }
}
