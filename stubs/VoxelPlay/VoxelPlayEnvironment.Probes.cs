// Stand-in for Voxel Play's VoxelPlayEnvironment.DisposeAll, its static stage marker, the chunk
// counters and NotifyCameraMove, which the game's diagnostics read or call. DisposeAll releases the
// chunk pool and caches and leaves the environment uninitialized; the stand-in has no chunk
// GameObjects, so the flag changes nothing here. Streaming follows the anchor every frame, so
// NotifyCameraMove has nothing to wake, and there are no mesh or render queues.
namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        public static int stage;

        /// <summary>Chunks taken from the pool so far.</summary>
        public int chunksUsed => chunksPoolLoadIndex;
        public int chunksInMeshQueueCount => 0;
        public int chunksInRenderQueueCount => 0;

        public void NotifyCameraMove() { }

        public void DisposeAll(bool destroyChunkObjects = true) {
            DisposeChunks();
            initialized = false;
        }
    }
}
