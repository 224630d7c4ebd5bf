// Stand-in for Voxel Play's VoxelChunk.lightSources: the light sources placed in the chunk, null
// until one is added.
using System.Collections.Generic;

namespace VoxelPlay {

    public partial class VoxelChunk {

        public List<LightSource> lightSources;
    }
}
