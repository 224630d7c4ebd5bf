// Stand-in for Voxel Play's VoxelChunkUnloadEvent delegate: Event raised before a chunk is reused; a handler may keep it.
namespace VoxelPlay {

    public delegate void VoxelChunkUnloadEvent(VoxelChunk chunk, out bool canUnload);
}
