// Stand-in for Voxel Play's VoxelClickEvent delegate: Event raised when a voxel is clicked.
namespace VoxelPlay {

    public delegate void VoxelClickEvent(VoxelChunk chunk, int voxelIndex, int buttonIndex);
}
