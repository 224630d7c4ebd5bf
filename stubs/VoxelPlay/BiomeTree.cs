// Stand-in for Voxel Play's BiomeTree: a tree model a biome may grow, with its share.
using System;

namespace VoxelPlay {

    [Serializable]
    public partial struct BiomeTree {
        public ModelDefinition tree;
        public float probability;
    }
}
