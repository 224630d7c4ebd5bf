// Stand-in for Voxel Play's VoxelPlayEvent delegate: Event with no arguments (OnInitialized).
namespace VoxelPlay {

    public delegate void VoxelPlayEvent();
}
