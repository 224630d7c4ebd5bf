// Stand-in for Voxel Play's VoxelPlayCharacterControllerBase: which of the built-in player actions
// the controller handles itself (the game turns them off while its own tools are in charge).
namespace VoxelPlay {

    public partial class VoxelPlayCharacterControllerBase {
        public bool manageAttack = true;
        public bool manageBuild = true;
        public bool managePlaceVoxels = true;
        public bool manageSelectVoxel = true;
        public bool manageVoxelRotation = true;
        /// <summary>Micro voxel brush size for build actions; 0 builds whole voxels.</summary>
        public int microVoxels;
    }
}
