// Stand-in for Voxel Play's VoxelPlayEnvironment: the number of voxel writes still waiting for their
// chunk (read by the game through reflection under this name), and the making of those chunks.
using System.Collections.Generic;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        int DeferredVoxelWritePendingCount {
            get {
                int count = 0;
                foreach (KeyValuePair<long, List<DeferredVoxelWrite>> pending in pendingDeferredVoxelWrites) count += pending.Value.Count;
                return count;
            }
        }

        /// <summary>Makes the chunks that deferred writes wait for, until endTime, so that the writes
        /// land even where the player does not go (Voxel Play queues such chunks for creation).</summary>
        void CreateDeferredWriteChunks(long endTime) {
            if (pendingDeferredVoxelWrites.Count == 0) return;
            foreach (long key in new List<long>(pendingDeferredVoxelWrites.Keys)) {
                if (stopWatch.ElapsedMilliseconds >= endTime) return;
                GetChunk(ChunkKeyPart(key >> (CHUNK_KEY_XZ_BITS + CHUNK_KEY_Y_BITS), CHUNK_KEY_XZ_BITS),
                    ChunkKeyPart(key >> CHUNK_KEY_XZ_BITS, CHUNK_KEY_Y_BITS), ChunkKeyPart(key, CHUNK_KEY_XZ_BITS), true);
            }
        }

        /// <summary>The signed chunk coordinate held in the low <paramref name="bits"/> bits of a chunk key.</summary>
        static int ChunkKeyPart(long value, int bits) => (int)((value << (64 - bits)) >> (64 - bits));
    }
}
