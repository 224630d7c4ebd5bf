// Stand-in for Voxel Play's VoxelChunkEvent delegate: Event about one chunk (OnChunkAfterCreate, OnChunkChanged, OnChunkRender).
namespace VoxelPlay {

    public delegate void VoxelChunkEvent(VoxelChunk chunk);
}
