// Stand-in for Voxel Play's VoxelDefinition look settings: transparency, per-face opacity and
// emission, which faces hide their neighbours, and the materials of a custom model (held as values;
// nothing is drawn).
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelDefinition {

        [Range(0, 1)]
        public float alpha = 1f;
        public float opacityStrengthTop = 1f, opacityStrengthSide = 1f, opacityStrengthRight = 1f;
        public float opacityStrengthForward = 1f, opacityStrengthLeft = 1f, opacityStrengthBottom = 1f;
        public float emissionStrengthTop = 1f, emissionStrengthSide = 1f, emissionStrengthRight = 1f;
        public float emissionStrengthForward = 1f, emissionStrengthLeft = 1f, emissionStrengthBottom = 1f;
        public bool occludesTop = true, occludesBottom = true, occludesLeft = true;
        public bool occludesRight = true, occludesForward = true, occludesBack = true;
        public Material[] materials;
        public CustomVoxelMaterial prefabMaterial = CustomVoxelMaterial.Default;
    }
}
