// Stand-in for Voxel Play's ModelDefinition: a small voxel model (trees, buildings) placed in the
// world or turned into a GameObject by VoxelPlayConverter.
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Model Definition", fileName = "ModelDefinition", order = 104)]
    public partial class ModelDefinition : ScriptableObject {

        public int sizeX = 16, sizeY = 16, sizeZ = 16;
        public int offsetX, offsetY, offsetZ;
        public ModelBit[] bits;

        /// <summary>
        /// Gives every bit its final colour: its own colour, or its voxel definition's tint when
        /// the bit has no colour.
        /// </summary>
        public void ComputeFinalColors() {
            if (bits == null) return;
            for (int k = 0; k < bits.Length; k++) {
                Color32 c = bits[k].color;
                bool noColor = c.r == 0 && c.g == 0 && c.b == 0 && c.a == 0;
                VoxelDefinition vd = bits[k].voxelDefinition;
                bits[k].finalColor = noColor && vd != null ? vd.tintColor : c;
            }
        }
    }
}
