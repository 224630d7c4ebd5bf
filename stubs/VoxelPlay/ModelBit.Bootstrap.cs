// Stand-in for Voxel Play's ModelBit: the bit's named properties, its own micro voxels and its smoothing override.
using System.Collections.Generic;

namespace VoxelPlay {

    public partial struct ModelBit {
        List<ModelBitProperty> _properties;

        public List<ModelBitProperty> properties { get => _properties; set => _properties = value; }
        public MicroVoxels microVoxels;
        /// <summary>True when this bit is smoothed whatever its voxel definition says.</summary>
        public bool smoothOverride;
    }
}
