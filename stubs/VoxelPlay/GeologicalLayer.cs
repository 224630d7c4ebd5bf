// Stand-in for Voxel Play's GeologicalLayer: a voxel the world places underground between two altitudes with a probability.
using System;

namespace VoxelPlay {

    [Serializable]
    public partial class GeologicalLayer {
        public VoxelDefinition voxelDefinition;
        public float probability = 1f;
        public float altitudeMin, altitudeMax;
    }
}
