// Stand-in for Voxel Play's TerrainDefaultGenerator: the paint settings the game reads by name
// (whether painting lays shore voxels, and the graph's edit generation, which the stand-in never
// edits).
namespace VoxelPlay {

    public partial class TerrainDefaultGenerator {

        bool paintShore;
        int generation;
    }
}
