// Stand-in for Voxel Play's VoxelChunkBeforeCreationEvent delegate: Event raised before a chunk is generated; a handler may fill it itself.
namespace VoxelPlay {

    public delegate void VoxelChunkBeforeCreationEvent(Vector3d chunkCenter, out bool overrideDefaultContents, VoxelChunk chunk, out bool isAboveSurface);
}
