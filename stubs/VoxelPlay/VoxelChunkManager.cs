// Stand-in for Voxel Play's chunk manager: the positions of the chunks that are being created.
using System.Collections.Generic;

namespace VoxelPlay {

    public partial class VoxelChunkManager {

        /// <summary>Centres of the chunks whose creation has started and not yet finished.</summary>
        public readonly HashSet<Vector3d> creationQueue = new HashSet<Vector3d>();
    }
}
