// Stand-in for Voxel Play's BiomeSurfaceVoxel: another top voxel a biome mixes in, with its share.
using System;

namespace VoxelPlay {

    [Serializable]
    public partial class BiomeSurfaceVoxel {
        public VoxelDefinition voxelDefinition;
        public float probability;
    }
}
