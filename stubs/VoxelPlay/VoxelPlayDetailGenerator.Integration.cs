// Stand-in for Voxel Play's VoxelPlayDetailGenerator: the chunks a generator still has to detail
// and whether it is working, for generators that spread their work over frames.
using System.Collections.Generic;

namespace VoxelPlay {

    public abstract partial class VoxelPlayDetailGenerator {

        public readonly Queue<VoxelChunk> pendingDetailChunks = new Queue<VoxelChunk>();
        public bool busy;

        /// <summary>Position of this generator in the current world's detail generators, or -1.</summary>
        public int detailGeneratorIndex {
            get {
                VoxelPlayEnvironment env = VoxelPlayEnvironment.instance;
                VoxelPlayDetailGenerator[] generators = env != null && env.world != null ? env.world.detailGenerators : null;
                return generators != null ? System.Array.IndexOf(generators, this) : -1;
            }
        }
    }
}
