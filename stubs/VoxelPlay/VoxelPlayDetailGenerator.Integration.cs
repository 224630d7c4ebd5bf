// Stand-in for Voxel Play's VoxelPlayDetailGenerator: the chunks a generator still has to detail
// and whether it is working, for generators that spread their work over frames.
using System.Collections.Generic;

namespace VoxelPlay {

    public abstract partial class VoxelPlayDetailGenerator {

        protected readonly List<VoxelChunk> pendingDetailChunks = new List<VoxelChunk>();
        protected bool busy;
    }
}
