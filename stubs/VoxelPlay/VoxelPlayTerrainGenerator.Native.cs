// Stand-in for Voxel Play's VoxelPlayTerrainGenerator: whether the generator answers heights and moisture per column.
namespace VoxelPlay {

    public abstract partial class VoxelPlayTerrainGenerator {

        /// <summary>True when GetHeightAndMoisture gives the column heights; every stand-in generator does.</summary>
        public bool usesHeightAndMoisture = true;
    }
}
