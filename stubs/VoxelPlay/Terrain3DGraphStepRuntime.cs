// Stand-in for Voxel Play's Terrain3DGraphStepRuntime: runs the 3D terrain generator's density
// graph at a point (x, y, z relative to the ground offset). Noise gives gradient noise in 0..1 at
// frequency param (2D when param3 > 0, or the step's texture sampled at x/z when it has one);
// Constant gives param; Copy, Abs, Square, SquareRoot, Floor, Ceil and Round act on input0;
// Invert gives 1 - input0, Shift input0 + param, Scale input0 * param; ClampValue clamps input0 to
// min..max; HeightFalloff turns an altitude (0..1) into a density, input0 - y / maxHeight, positive
// below that altitude; Terrace rounds input0 down to steps of param; Select gives param when
// input0 reaches thresholdParam, else param2; Fill gives param where input0 is positive, else 0;
// Sum, Subtract, Multiply, Divide, Average combine input0 and input1, Last gives input1;
// BiomeBlend gives the index in the world's biomes of the biome whose zones hold altitude input0
// (0..1 of maxHeight) and moisture input1 (-1 for none).
using System;
using UnityEngine;

namespace VoxelPlay {

    public static partial class Terrain3DGraphStepRuntime {

        /// <summary>Points every input that reads the step itself or a later step at the previous step (-1).</summary>
        public static void SanitizeInputReferences(Terrain3DStepData[] steps) {
            if (steps == null) return;
            for (int k = 0; k < steps.Length; k++) {
                if (steps[k].inputIndex0 >= k) steps[k].inputIndex0 = -1;
                if (steps[k].inputIndex1 >= k) steps[k].inputIndex1 = -1;
            }
        }

        /// <summary>
        /// Runs the steps into scratch (one value a step). A step whose skip entry is set keeps
        /// the value scratch already holds (a value that does not change along a column).
        /// </summary>
        public static void EvaluateSteps3D(Terrain3DStepData[] steps, float[] scratch, double x, double y, double z, float inverseMaxHeight, VoxelPlayEnvironment env, float maxHeight, bool[] skip) {
            float previous = 0f;
            for (int k = 0; k < steps.Length; k++) {
                if (!steps[k].enabled) continue;
                if (skip != null && k < skip.Length && skip[k]) {
                    previous = scratch[k];
                    continue;
                }
                Terrain3DStepData s = steps[k];
                float a = s.inputIndex0 >= 0 && s.inputIndex0 < k ? scratch[s.inputIndex0] : previous;
                float b = s.inputIndex1 >= 0 && s.inputIndex1 < k ? scratch[s.inputIndex1] : previous;
                float v;
                switch (s.operation) {
                    case Terrain3DStepType.Noise: v = Noise(s, x, y, z); break;
                    case Terrain3DStepType.Constant: v = s.param; break;
                    case Terrain3DStepType.Copy: v = a; break;
                    case Terrain3DStepType.Invert: v = 1f - a; break;
                    case Terrain3DStepType.Shift: v = a + s.param; break;
                    case Terrain3DStepType.Scale: v = a * s.param; break;
                    case Terrain3DStepType.Abs: v = Mathf.Abs(a); break;
                    case Terrain3DStepType.Square: v = a * a; break;
                    case Terrain3DStepType.SquareRoot: v = Mathf.Sqrt(Mathf.Max(a, 0f)); break;
                    case Terrain3DStepType.Floor: v = Mathf.Floor(a); break;
                    case Terrain3DStepType.Ceil: v = Mathf.Ceil(a); break;
                    case Terrain3DStepType.Round: v = Mathf.Round(a); break;
                    case Terrain3DStepType.ClampValue: v = Mathf.Clamp(a, s.min, s.max); break;
                    case Terrain3DStepType.HeightFalloff: v = a - (float)(y * inverseMaxHeight); break;
                    case Terrain3DStepType.Terrace: v = s.param > 0f ? Mathf.Floor(a / s.param) * s.param : a; break;
                    case Terrain3DStepType.Select: v = a >= s.thresholdParam ? s.param : s.param2; break;
                    case Terrain3DStepType.Fill: v = a > 0f ? s.param : 0f; break;
                    case Terrain3DStepType.Sum: v = a + b; break;
                    case Terrain3DStepType.Subtract: v = a - b; break;
                    case Terrain3DStepType.Multiply: v = a * b; break;
                    case Terrain3DStepType.Divide: v = b != 0f ? a / b : 0f; break;
                    case Terrain3DStepType.Average: v = (a + b) * 0.5f; break;
                    case Terrain3DStepType.Last: v = b; break;
                    case Terrain3DStepType.BiomeBlend: v = BiomeIndex(env, a * maxHeight, b); break;
                    default: v = a; break;
                }
                scratch[k] = v;
                previous = v;
            }
        }

        static float Noise(Terrain3DStepData s, double x, double y, double z) {
            double frequency = s.param > 0 ? s.param : 1.0 / 128.0;
            int size = s.noiseTextureSize;
            if (s.noiseValues != null && size > 0 && s.noiseValues.Length >= size * size) {
                return TerrainGraphStepRuntime.SampleTexture(s.noiseValues, size, frequency, x, z);
            }
            if (s.param3 > 0f) return NoiseTools.GetNoiseValue(x * frequency, z * frequency);
            return Mathf.Clamp01((float)(NoiseTools.Noise(x * frequency + NoiseTools.seedOffset.x, y * frequency + NoiseTools.seedOffset.y, z * frequency + NoiseTools.seedOffset.z) * 0.5 + 0.5));
        }

        static float BiomeIndex(VoxelPlayEnvironment env, float altitude, float moisture) {
            BiomeDefinition[] biomes = env != null && env.world != null ? env.world.biomes : null;
            if (biomes == null) return -1f;
            for (int k = 0; k < biomes.Length; k++) {
                if (biomes[k] != null && biomes[k].Contains(altitude, moisture)) return k;
            }
            return -1f;
        }
    }
}
