// Stand-in for Voxel Play's SuperChunkTreeCandidate: a tree a far column would show.
namespace VoxelPlay {

    public partial struct SuperChunkTreeCandidate {
        public Vector3d position;
        public ModelDefinition tree;
    }
}
