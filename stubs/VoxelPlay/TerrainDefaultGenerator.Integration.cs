// Stand-in for Voxel Play's TerrainDefaultGenerator: which steps end the altitude and moisture
// graphs, and the graph's version (graphs before 2 have no terminal step and use the last enabled one).
namespace VoxelPlay {

    public partial class TerrainDefaultGenerator {

        public int terminalStepIndex = -1;
        public int moistureTerminalStepIndex = -1;
        public int graphVersion = 1;
    }
}
