// Stand-in for Voxel Play's Terrain3DGenerator: a terrain given by a density (positive is solid)
// at every point. Here the density is the height of the column's surface (from the steps, as in
// the default generator) above the point, so the generator answers the same surface, solidity
// and density questions as the painted chunks.
using System;
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Terrain Generators/3D Terrain Generator", fileName = "Terrain3DGenerator", order = 102)]
    public partial class Terrain3DGenerator : VoxelPlayTerrainGenerator {

        /// <summary>Lowest world height the terrain reaches.</summary>
        public float MinWorldY => minHeight + groundOffset.y;

        /// <summary>Length of the scratch buffer that EvaluateDensity may use.</summary>
        public virtual int GetSmoothStepValuesScratchSize() {
            return Steps != null ? Steps.Length : 0;
        }

        /// <summary>Density at a point: positive inside the terrain, zero or less in the air.</summary>
        public float EvaluateDensity(double x, double y, double z, float[] scratch = null, bool[] skip = null) {
            SampleColumn(x, z, scratch, out float altitude, out _);
            double ground = Math.Max(altitude * maxHeight, minHeight) + groundOffset.y;
            return (float)(ground - y);
        }

        /// <summary>
        /// Scans down from yStart, one voxel a step, for at most scanDepth voxels, and gives the
        /// height where the density turns solid. False when yStart is already solid or no
        /// surface lies within the scan.
        /// </summary>
        public bool TryGetSurfaceYNear(double x, double yStart, double z, float[] scratch, float scanDepth, out double surfaceY) {
            surfaceY = double.NaN;
            double prevY = yStart;
            float prevDensity = EvaluateDensity(x, prevY, z, scratch);
            if (prevDensity > 0f) return false;
            for (double y = yStart - 1; y >= yStart - scanDepth - 1e-9; y -= 1) {
                float density = EvaluateDensity(x, y, z, scratch);
                if (density > 0f) {
                    surfaceY = y + (prevY - y) * density / (density - prevDensity);
                    return true;
                }
                prevY = y;
                prevDensity = density;
            }
            return false;
        }

        public bool TryGetSurfaceYNear(double x, double yStart, double z, float scanDepth, out double surfaceY) {
            return TryGetSurfaceYNear(x, yStart, z, null, scanDepth, out surfaceY);
        }

        /// <summary>True when the cell holding the point is solid in the painted chunk.</summary>
        public bool IsSolidCellKept(double x, double y, double z, float[] scratch = null) {
            return EvaluateDensity(Math.Floor(x) + 0.5, Math.Floor(y), Math.Floor(z) + 0.5, scratch) > 0f;
        }
    }
}
