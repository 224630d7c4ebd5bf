// Stand-in for Voxel Play's MicroVoxels: a 16x16x16 occupancy grid that shapes a single voxel.
using System;

namespace VoxelPlay {

    [Serializable]
    public partial class MicroVoxels {

        public const int SIZE = 16;

        public ulong[] gridData = new ulong[SIZE * SIZE * SIZE / 64];

        static int Index(int x, int y, int z) {
            return y * SIZE * SIZE + z * SIZE + x;
        }

        public bool IsOccupied(int x, int y, int z) {
            return IsOccupied(Index(x, y, z));
        }

        /// <summary>Cell index laid out y, then z, then x (y * 256 + z * 16 + x).</summary>
        public bool IsOccupied(int index) {
            return (gridData[index >> 6] & (1UL << (index & 63))) != 0;
        }

        public void SetOccupied(int x, int y, int z) {
            int i = Index(x, y, z);
            gridData[i >> 6] |= 1UL << (i & 63);
        }

        public void SetUnoccupied(int x, int y, int z) {
            int i = Index(x, y, z);
            gridData[i >> 6] &= ~(1UL << (i & 63));
        }

        public void Fill() {
            for (int k = 0; k < gridData.Length; k++) gridData[k] = ulong.MaxValue;
        }

        public void Clear() {
            Array.Clear(gridData, 0, gridData.Length);
        }

        public int occupiedCount {
            get {
                int count = 0;
                for (int k = 0; k < gridData.Length; k++) count += System.Numerics.BitOperations.PopCount(gridData[k]);
                return count;
            }
        }

        public bool isEmpty => occupiedCount == 0;

        public MicroVoxels Clone() {
            MicroVoxels copy = new MicroVoxels();
            Array.Copy(gridData, copy.gridData, gridData.Length);
            return copy;
        }
    }
}
