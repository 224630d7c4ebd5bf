// Stand-in for Voxel Play's VoxelChunkBeforeDetailGenerationEvent delegate: Event raised before a detail generator adds detail to a chunk; a handler may cancel it.
namespace VoxelPlay {

    public delegate void VoxelChunkBeforeDetailGenerationEvent(VoxelChunk chunk, VoxelPlayDetailGenerator generator, out bool cancel);
}
