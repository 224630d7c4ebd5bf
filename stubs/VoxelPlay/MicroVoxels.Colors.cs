// Stand-in for Voxel Play's MicroVoxels: the colour of each micro voxel (a palette index per cell)
// and the box the occupied micro voxels fill.
using UnityEngine;

namespace VoxelPlay {

    public partial class MicroVoxels {

        /// <summary>The colour of a micro voxel, or defaultColor when it has none.</summary>
        public Color32 GetCellColor(int index, Color32 defaultColor) {
            if (palette == null || colorIndices == null || index < 0 || index >= colorIndices.Length) return defaultColor;
            int entry = colorIndices[index];
            return entry > 0 && entry <= palette.Length ? palette[entry - 1] : defaultColor;
        }

        /// <summary>Colours a micro voxel (index 0 of colorIndices means uncoloured).</summary>
        public void SetCellColor(int index, Color32 color) {
            if (colorIndices == null) colorIndices = new byte[SIZE * SIZE * SIZE];
            int entry = -1;
            if (palette != null) {
                for (int k = 0; k < palette.Length; k++) {
                    if (palette[k].r == color.r && palette[k].g == color.g && palette[k].b == color.b && palette[k].a == color.a) { entry = k; break; }
                }
            }
            if (entry < 0) {
                int length = palette == null ? 0 : palette.Length;
                if (length >= 255) return;
                System.Array.Resize(ref palette, length + 1);
                palette[length] = color;
                entry = length;
            }
            colorIndices[index] = (byte)(entry + 1);
            needsMeshDataUpdate = true;
        }

        /// <summary>The inclusive box of the occupied micro voxels; false when none is occupied.</summary>
        public bool GetOccupiedBounds(out int minX, out int minY, out int minZ, out int maxX, out int maxY, out int maxZ) {
            minX = minY = minZ = int.MaxValue;
            maxX = maxY = maxZ = int.MinValue;
            bool any = false;
            for (int y = 0; y < SIZE; y++)
                for (int z = 0; z < SIZE; z++)
                    for (int x = 0; x < SIZE; x++) {
                        if (!IsOccupied(x, y, z)) continue;
                        any = true;
                        if (x < minX) minX = x; if (y < minY) minY = y; if (z < minZ) minZ = z;
                        if (x > maxX) maxX = x; if (y > maxY) maxY = y; if (z > maxZ) maxZ = z;
                    }
            if (!any) minX = minY = minZ = maxX = maxY = maxZ = 0;
            return any;
        }
    }
}
