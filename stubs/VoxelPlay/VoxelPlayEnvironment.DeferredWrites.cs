// Stand-in for Voxel Play's VoxelPlayEnvironment: the number of voxel writes still waiting for their
// chunk (read by the game through reflection under this name).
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
    }
}
