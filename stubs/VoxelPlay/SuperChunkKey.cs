// Stand-in for Voxel Play's SuperChunkKey: the X and Z index of one distant-terrain region (a square of 8 x 8 chunks, 128 units a side).
using System;

namespace VoxelPlay {

    public partial struct SuperChunkKey : IEquatable<SuperChunkKey> {
        public const float SIZE = 128f;
        public int x, z;

        public SuperChunkKey(int x, int z) { this.x = x; this.z = z; }

        public bool Equals(SuperChunkKey other) => x == other.x && z == other.z;
        public override bool Equals(object obj) => obj is SuperChunkKey other && Equals(other);
        public override int GetHashCode() => unchecked(x * 73856093 ^ z * 19349663);
    }
}
