// Stand-in for Voxel Play's MivEntry: one model-in-voxel entry a mesh job collects (the voxel and its model's place).
using UnityEngine;

namespace VoxelPlay {

    public partial struct MivEntry {
        public int voxelIndex;
        public VoxelDefinition voxelDefinition;
        public Matrix4x4 matrix;
    }
}
