// Stand-in for Voxel Play's ModelBitProperty: a named value attached to one voxel of a model definition.
using System;

namespace VoxelPlay {

    [Serializable]
    public partial struct ModelBitProperty {
        public string name;
        public string value;
    }
}
