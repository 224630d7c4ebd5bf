// Stand-in for Voxel Play's Terrain3DGenerator: a terrain given by a density (positive is solid)
// at every point, from the generator's steps (Terrain3DGraphStepRuntime; the density is the
// value of the density terminal step). With no steps the density is the height of a noise
// surface above the point. Chunks are painted cell by cell from the density, so caves, overhangs
// and floating islands come out as the steps make them.
using System;
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Terrain Generators/3D Terrain Generator", fileName = "Terrain3DGenerator", order = 102)]
    public partial class Terrain3DGenerator : VoxelPlayTerrainGenerator {

        [Tooltip("Density graph")]
        public Terrain3DStepData[] Steps;
        [Tooltip("Step giving the density; -1 takes the last enabled step")]
        public int densityTerminalStepIndex = -1;
        [Tooltip("Step giving the biome index of a cell (BiomeBlend); -1 takes the column's biome")]
        public int voxelTerminalStepIndex = -1;
        public int vegetationTerminalStepIndex = -1;
        public int treeTerminalStepIndex = -1;
        public int waterTerminalStepIndex = -1;

        /// <summary>Lowest world height the terrain reaches.</summary>
        public float MinWorldY => minHeight + groundOffset.y;

        /// <summary>Length of the scratch buffer EvaluateDensity takes: one value a step.</summary>
        public virtual int GetSmoothStepValuesScratchSize() {
            return Steps != null ? Steps.Length : 0;
        }

        int DensityTerminal() {
            if (densityTerminalStepIndex >= 0 && densityTerminalStepIndex < Steps.Length) return densityTerminalStepIndex;
            for (int k = Steps.Length - 1; k >= 0; k--) {
                if (Steps[k].enabled) return k;
            }
            return -1;
        }

        /// <summary>
        /// Density at a point: positive inside the terrain, zero or less in the air. scratch takes
        /// the steps' values (null makes a new one); skip marks steps whose value scratch already
        /// holds.
        /// </summary>
        public float EvaluateDensity(double x, double y, double z, float[] scratch = null, bool[] skip = null) {
            Terrain3DStepData[] steps = Steps;
            if (steps == null || steps.Length == 0) {
                double ground = Math.Max(NoiseTools.GetNoiseValue((x - groundOffset.x) / 128.0, (z - groundOffset.z) / 128.0) * maxHeight, minHeight) + groundOffset.y;
                return (float)(ground - y);
            }
            if (scratch == null || scratch.Length < steps.Length) scratch = new float[steps.Length];
            Terrain3DGraphStepRuntime.EvaluateSteps3D(steps, scratch, x - groundOffset.x, y - groundOffset.y, z - groundOffset.z, maxHeight != 0f ? 1f / maxHeight : 0f, env, maxHeight, skip);
            int terminal = DensityTerminal();
            return terminal >= 0 ? scratch[terminal] : 0f;
        }

        /// <summary>The column's altitude is where the density, scanned down from maxHeight, first turns solid.</summary>
        public override void GetHeightAndMoisture(double x, double z, out float altitude, out float moisture) {
            moisture = GetMoisture(x, z);
            float[] scratch = new float[Math.Max(GetSmoothStepValuesScratchSize(), 1)];
            double top = maxHeight + groundOffset.y;
            altitude = TryGetSurfaceYNear(x, top, z, scratch, top - MinWorldY, out double surface) && maxHeight != 0f
                ? (float)((surface - groundOffset.y) / maxHeight)
                : minHeight / (maxHeight != 0f ? maxHeight : 1f);
        }

        /// <summary>
        /// Scans down from yStart, one voxel a step, for at most scanDepth voxels, and gives the
        /// height where the density turns solid. False when yStart is already solid or no
        /// surface lies within the scan.
        /// </summary>
        public bool TryGetSurfaceYNear(double x, double yStart, double z, float[] scratch, double scanDepth, out double surfaceY) {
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

        public bool TryGetSurfaceYNear(double x, double yStart, double z, double scanDepth, out double surfaceY) {
            return TryGetSurfaceYNear(x, yStart, z, null, scanDepth, out surfaceY);
        }

        /// <summary>True when the cell holding the point is solid in the painted chunk.</summary>
        public bool IsSolidCellKept(double x, double y, double z, float[] scratch = null) {
            return EvaluateDensity(Math.Floor(x) + 0.5, Math.Floor(y), Math.Floor(z) + 0.5, scratch) > 0f;
        }

        /// <summary>
        /// A cell is solid when the density at its bottom is positive. The top solid cell of a run
        /// gets the biome's top voxel, those below its dirt voxel; the biome is the voxel terminal
        /// step's (a BiomeBlend index) or the column's. Then water fills the open cells below the
        /// water level, and the biomes' ores, trees and plants come.
        /// </summary>
        public override bool PaintChunk(VoxelChunk chunk) {
            paintGeneration++;
            int minX = (int)Math.Floor(chunk.position.x) - VoxelChunk.SIZE / 2;
            int minY = (int)Math.Floor(chunk.position.y) - VoxelChunk.SIZE / 2;
            int minZ = (int)Math.Floor(chunk.position.z) - VoxelChunk.SIZE / 2;
            float[] scratch = new float[Math.Max(GetSmoothStepValuesScratchSize(), 1)];
            bool useVoxelTerminal = Steps != null && voxelTerminalStepIndex >= 0 && voxelTerminalStepIndex < Steps.Length && world != null && world.biomes != null;
            bool painted = false;
            bool aboveSurface = true;
            for (int z = 0; z < VoxelChunk.SIZE; z++) {
                for (int x = 0; x < VoxelChunk.SIZE; x++) {
                    double wx = minX + x + 0.5, wz = minZ + z + 0.5;
                    HeightMapInfo column = GetColumn(wx, wz);
                    if (column.height > minY) aboveSurface = false;
                    bool solidAbove = EvaluateDensity(wx, minY + VoxelChunk.SIZE, wz, scratch) > 0f;
                    for (int y = VoxelChunk.SIZE - 1; y >= 0; y--) {
                        bool solid = EvaluateDensity(wx, minY + y, wz, scratch) > 0f;
                        if (solid) {
                            BiomeDefinition biome = column.biome;
                            if (useVoxelTerminal) {
                                int index = (int)scratch[voxelTerminalStepIndex];
                                if (index >= 0 && index < world.biomes.Length) biome = world.biomes[index];
                            }
                            VoxelDefinition voxel = minY + y < MinWorldY && bedrockVoxel != null ? bedrockVoxel : GetColumnVoxel(biome, !solidAbove);
                            if (voxel != null) {
                                // A cell filled before painting (a hole or reserved mark, or content) is left as it is.
                                if (chunk.voxels[y * 256 + z * 16 + x].typeIndex != 0) continue;
                                chunk.voxels[y * 256 + z * 16 + x].Set(voxel);
                                painted = true;
                            }
                        }
                        solidAbove = solid;
                    }
                }
            }
            FillPaintHalo(minX, minY, minZ, scratch, useVoxelTerminal);
            painted |= PaintWater(chunk);
            painted |= PaintBiomeDetails(chunk);
            chunk.isAboveSurface = aboveSurface;
            return painted;
        }

        /// <summary>
        /// Fills the paint context's halo, the chunk and one cell around it (18 cells a side,
        /// index z * 324 + y * 18 + x): the density and the voxel and water terminal values of each
        /// cell, sampled as the chunk's own cells are.
        /// </summary>
        void FillPaintHalo(int minX, int minY, int minZ, float[] scratch, bool useVoxelTerminal) {
            PaintChunkContext ctx = defaultContext;
            const int edge = VoxelChunk.SIZE + 2;
            if (ctx.densityHalo == null || ctx.densityHalo.Length < edge * edge * edge) return;
            bool useWaterTerminal = Steps != null && waterTerminalStepIndex >= 0 && waterTerminalStepIndex < Steps.Length;
            for (int z = 0; z < edge; z++) {
                for (int y = 0; y < edge; y++) {
                    for (int x = 0; x < edge; x++) {
                        int i = z * edge * edge + y * edge + x;
                        ctx.densityHalo[i] = EvaluateDensity(minX - 1 + x + 0.5, minY - 1 + y, minZ - 1 + z + 0.5, scratch);
                        ctx.voxelIDHalo[i] = useVoxelTerminal ? scratch[voxelTerminalStepIndex] : -1f;
                        ctx.waterIDHalo[i] = useWaterTerminal ? scratch[waterTerminalStepIndex] : -1f;
                    }
                }
            }
        }
    }
}
