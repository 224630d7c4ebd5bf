// Stand-in for Voxel Play's VoxelDefinition: the connected texture asset the voxel uses, if any.
namespace VoxelPlay {

    public partial class VoxelDefinition {
        public ConnectedTexture connectedTextures;
    }
}
