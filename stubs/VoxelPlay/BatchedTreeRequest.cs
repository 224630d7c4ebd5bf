// Stand-in for Voxel Play's BatchedTreeRequest: a tree a terrain generator asked to place.
namespace VoxelPlay {

    public partial struct BatchedTreeRequest {
        public VoxelChunk chunk;
        public Vector3d position;
        public ModelDefinition tree;
    }
}
