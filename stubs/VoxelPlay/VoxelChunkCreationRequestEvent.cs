// Stand-in for Voxel Play's VoxelChunkCreationRequestEvent delegate: asked before a chunk at a position is
// created; setting cancel keeps the chunk from being created.
namespace VoxelPlay {

    public delegate void VoxelChunkCreationRequestEvent(Vector3d chunkPosition, ref bool cancel);
}
