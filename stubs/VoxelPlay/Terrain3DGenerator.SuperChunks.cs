// Stand-in for Voxel Play's Terrain3DGenerator super-chunk sampling: a far column scanned down
// through the density graph at a coarse step into solid intervals (top voxel of the column's
// biome on top, its dirt below), the water surface over a column, and no far trees.
using UnityEngine;

namespace VoxelPlay {

    public partial class Terrain3DGenerator {

        /// <summary>True when the column's ground lies below the water level; waterY is the water's top.</summary>
        public bool TrySampleSuperChunkWaterSurface(double x, double z, float[] scratch, out double waterY, out ushort waterTypeIndex) {
            waterY = 0;
            waterTypeIndex = 0;
            if (!addWater || waterVoxel == null) return false;
            double level = waterLevel + groundOffset.y;
            if (!TryGetSurfaceYNear(x, maxHeight + groundOffset.y, z, scratch, maxHeight - minHeight + 1, out double surface) || surface >= level) return false;
            waterY = level;
            waterTypeIndex = waterVoxel.index;
            return true;
        }

        /// <summary>
        /// Scans a column top down every yStep and writes its solid runs (at most capacity), then
        /// one water run above the top solid run when waterCapacity allows and the column is under
        /// water. solidCount is the number of solid runs; the return value counts both kinds.
        /// </summary>
        public int ScanSuperChunkColumnIntervals(double x, double z, float[] scratch, float yStep, int capacity, int waterCapacity, ColumnInterval[] intervals, out int solidCount) {
            solidCount = 0;
            if (intervals == null || capacity <= 0) return 0;
            if (yStep <= 0) yStep = 8f;
            capacity = Mathf.Min(capacity, intervals.Length);
            BiomeDefinition biome = GetHeightMapInfo(x, z).biome;
            if (biome == null && world != null) biome = world.defaultBiome;
            ushort top = biome != null && biome.voxelTop != null ? biome.voxelTop.index : (ushort)0;
            ushort side = biome != null && biome.voxelDirt != null ? biome.voxelDirt.index : top;
            double maxY = maxHeight + groundOffset.y, minY = MinWorldY;
            bool inside = false;
            for (double y = maxY; y >= minY && solidCount < capacity; y -= yStep) {
                bool solid = EvaluateDensity(x, y, z, scratch) > 0f;
                if (solid && !inside) {
                    intervals[solidCount] = new ColumnInterval { yTop = y, yBottom = minY, topTypeIndex = top, sideTypeIndex = side, bottomTypeIndex = side };
                    inside = true;
                } else if (!solid && inside) {
                    intervals[solidCount++].yBottom = y;
                    inside = false;
                }
            }
            if (inside) solidCount++;
            int count = solidCount;
            if (waterCapacity > 0 && count < intervals.Length && TrySampleSuperChunkWaterSurface(x, z, scratch, out double waterY, out ushort water)) {
                double bottom = solidCount > 0 ? intervals[0].yTop : minY;
                if (waterY > bottom) intervals[count++] = new ColumnInterval { yTop = waterY, yBottom = bottom, topTypeIndex = water, sideTypeIndex = water, bottomTypeIndex = water };
            }
            return count;
        }

        /// <summary>The stand-in grows no trees on far columns.</summary>
        public bool TrySampleSuperChunkTreeCandidate(double x, double z, double groundY, float[] scratch, ref SuperChunkTreeCandidate tree) {
            return false;
        }
    }
}
