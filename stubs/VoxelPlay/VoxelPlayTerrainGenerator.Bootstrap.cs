// Stand-in for Voxel Play's VoxelPlayTerrainGenerator: the switch that lets the generator paint new
// chunks (left empty while it is off).
namespace VoxelPlay {

    public abstract partial class VoxelPlayTerrainGenerator {
        public bool enabled = true;
    }
}
