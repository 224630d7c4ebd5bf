// Stand-in for Voxel Play's VoxelDefinition: how the greedy mesher treats the voxel (lit per corner; its
// override material merged by the greedy mesher too).
namespace VoxelPlay {

    public partial class VoxelDefinition {
        public bool usesGreedyMesherLitAO;
        public bool overrideMaterialGreedyMeshing;
    }
}
