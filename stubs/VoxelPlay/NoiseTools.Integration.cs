// Stand-in for Voxel Play's NoiseTools: reading a square noise texture or a terrain heightmap into
// a flat array of samples (row by row, values 0..1).
using System;
using UnityEngine;

namespace VoxelPlay {

    public static partial class NoiseTools {

        /// <summary>The red channel of a square texture, row by row; size is its width.</summary>
        public static float[] LoadNoiseTexture(Texture2D texture, out int size) {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            size = texture.width;
            Color[] pixels = texture.GetPixels();
            float[] values = new float[pixels.Length];
            for (int k = 0; k < pixels.Length; k++) values[k] = pixels[k].r;
            return values;
        }

        /// <summary>The heights of a terrain's heightmap, row by row; size is its resolution.</summary>
        public static float[] LoadHeightmapFromTerrainData(TerrainData terrain, out int size) {
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            size = terrain.heightmapResolution;
            float[,] heights = terrain.GetHeights(0, 0, size, size);
            float[] values = new float[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) values[y * size + x] = heights[y, x];
            return values;
        }
    }
}
