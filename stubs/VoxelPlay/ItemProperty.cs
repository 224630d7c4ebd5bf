// Stand-in for Voxel Play's ItemProperty: a named text value on an item definition.
using System;

namespace VoxelPlay {
    [Serializable]
    public partial struct ItemProperty {
        public string name;
        public string value;
    }
}
