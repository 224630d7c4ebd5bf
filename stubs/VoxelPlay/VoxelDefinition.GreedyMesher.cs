// Stand-in for Voxel Play's VoxelDefinition: whether the voxel is meshed by the greedy mesher lit per corner.
namespace VoxelPlay {

    public partial class VoxelDefinition {
        public bool usesGreedyMesherLitAO;
    }
}
