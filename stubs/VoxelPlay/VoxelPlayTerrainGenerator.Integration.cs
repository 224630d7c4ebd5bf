// Stand-in for Voxel Play's VoxelPlayTerrainGenerator: the heights of all columns of one chunk.
namespace VoxelPlay {

    public abstract partial class VoxelPlayTerrainGenerator {

        /// <summary>Fills output with the 16 x 16 columns from (chunkMinX, chunkMinZ), x fastest.</summary>
        public virtual void GetColumnInfo(double chunkMinX, double chunkMinZ, HeightMapInfo[] output) {
            const int size = VoxelPlayEnvironment.CHUNK_SIZE;
            for (int z = 0; z < size; z++) {
                for (int x = 0; x < size; x++) {
                    output[z * size + x] = GetHeightMapInfo(chunkMinX + x, chunkMinZ + z);
                }
            }
        }
    }
}
