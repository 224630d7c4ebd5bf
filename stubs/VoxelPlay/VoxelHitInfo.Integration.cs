// Stand-in for Voxel Play's VoxelHitInfo: the voxel at the hit cell as the chunk holds it now.
namespace VoxelPlay {

    public partial struct VoxelHitInfo {

        public Voxel GetVoxelNow() {
            if (chunk == null || chunk.voxels == null || voxelIndex < 0 || voxelIndex >= chunk.voxels.Length) return Voxel.Empty;
            return chunk.voxels[voxelIndex];
        }
    }
}
