// Stand-in for Voxel Play's VoxelDefinition: the texture array packer that holds this voxel's textures.
namespace VoxelPlay {

    public partial class VoxelDefinition {
        public TextureArrayPacker textureArrayPacker;
    }
}
