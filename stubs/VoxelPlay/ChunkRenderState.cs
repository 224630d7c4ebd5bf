// Stand-in for Voxel Play's ChunkRenderState: where a chunk is in its render cycle.
namespace VoxelPlay {
    public enum ChunkRenderState {
        Pending = 0,
        RenderingRequested = 1,
        RenderingDone = 2,
        Ready = 3
    }
}
