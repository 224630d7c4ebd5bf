// Stand-in for Voxel Play's BatchedVegetationRequest: a plant a terrain generator asked to place,
// either in a given chunk cell or at a world position.
namespace VoxelPlay {

    public partial struct BatchedVegetationRequest {
        public Vector3d position;
        public VoxelDefinition vd;
        public VoxelChunk chunk;
        public int voxelIndex;
    }
}
