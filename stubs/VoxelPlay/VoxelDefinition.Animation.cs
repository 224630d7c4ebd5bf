// Stand-in for Voxel Play's VoxelDefinition: the voxel's animation frames (none are played by the stand-in).
namespace VoxelPlay {

    public partial class VoxelDefinition {
        public AnimationTextureSet[] animationTextures;
    }
}
