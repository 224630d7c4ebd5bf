// Stand-in for Voxel Play's TorchBit: a torch placed on one voxel of a model definition.
using System;
using UnityEngine;

namespace VoxelPlay {

    [Serializable]
    public partial class TorchBit {
        public int voxelIndex;
        public ItemDefinition itemDefinition;
        public Vector3 normal;
    }
}
