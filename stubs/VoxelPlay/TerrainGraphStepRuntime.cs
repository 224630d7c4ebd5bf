// Stand-in for Voxel Play's TerrainGraphStepRuntime: runs the default terrain generator's height
// steps for a column. Noise and NOISE_MAP give gradient noise in 0..1 at frequency param (or the
// step's texture when it has one); HEIGHT_MAP and VORONOI sample the step's texture at frequency
// param (repeating); REMAP looks input0 up in the texture as a curve; Constant gives param; Random
// the next WorldRand value; Abs, Round, Floor and Ceil act on input0; Exponent raises input0 to
// param; ClampValue and Clamp clamp input0 to min..max; Remap maps input0 from 0..1 to min..max;
// Min and Max take the lesser or greater of input0 and input1 (param when inputIndex1 is
// negative); VOXELS_3D passes input0 on.
using System;
using UnityEngine;

namespace VoxelPlay {

    public static partial class TerrainGraphStepRuntime {

        /// <summary>True for operations whose negative inputIndex1 stands for param rather than the previous step.</summary>
        public static bool UsesImplicitFlowSentinel(TerrainStepType operation) {
            return operation == TerrainStepType.Min || operation == TerrainStepType.Max;
        }

        /// <summary>Points every input that reads the step itself or a later step at the previous step (-1).</summary>
        public static void SanitizeInputReferences(StepData[] steps) {
            if (steps == null) return;
            for (int k = 0; k < steps.Length; k++) {
                if (steps[k].inputIndex0 >= k) steps[k].inputIndex0 = -1;
                if (steps[k].inputIndex1 >= k) steps[k].inputIndex1 = -1;
            }
        }

        /// <summary>Runs the steps at column x/z (relative to the ground offset) into values; returns the last enabled step's value.</summary>
        public static float Evaluate(StepData[] steps, float[] values, double x, double z) {
            float result = 0f;
            for (int k = 0; k < steps.Length; k++) {
                if (!steps[k].enabled) continue;
                StepData s = steps[k];
                float a = s.inputIndex0 >= 0 && s.inputIndex0 < k ? values[s.inputIndex0] : result;
                float b = s.inputIndex1 >= 0 && s.inputIndex1 < k ? values[s.inputIndex1] : UsesImplicitFlowSentinel(s.operation) ? s.param : result;
                float v;
                switch (s.operation) {
                    case TerrainStepType.Noise:
                    case TerrainStepType.NOISE_MAP:
                        v = HasTexture(s) ? SampleTexture(s, x, z) : NoiseTools.GetNoiseValue(x * Frequency(s), z * Frequency(s));
                        break;
                    case TerrainStepType.HEIGHT_MAP:
                    case TerrainStepType.VORONOI:
                        v = HasTexture(s) ? SampleTexture(s, x, z) : 0f;
                        break;
                    case TerrainStepType.REMAP:
                        v = HasTexture(s) ? s.noiseValues[Mathf.Clamp((int)(a * (s.noiseValues.Length - 1)), 0, s.noiseValues.Length - 1)] : a;
                        break;
                    case TerrainStepType.Constant: v = s.param; break;
                    case TerrainStepType.Random: v = WorldRand.GetValue(); break;
                    case TerrainStepType.Abs: v = Mathf.Abs(a); break;
                    case TerrainStepType.Round: v = Mathf.Round(a); break;
                    case TerrainStepType.Floor: v = Mathf.Floor(a); break;
                    case TerrainStepType.Ceil: v = Mathf.Ceil(a); break;
                    case TerrainStepType.Exponent: v = Mathf.Pow(Mathf.Max(a, 0f), s.param); break;
                    case TerrainStepType.ClampValue:
                    case TerrainStepType.Clamp: v = Mathf.Clamp(a, s.min, s.max); break;
                    case TerrainStepType.Remap: v = s.min + a * (s.max - s.min); break;
                    case TerrainStepType.Min: v = Mathf.Min(a, b); break;
                    case TerrainStepType.Max: v = Mathf.Max(a, b); break;
                    default: v = a; break;
                }
                values[k] = v;
                result = v;
            }
            return result;
        }

        static double Frequency(StepData s) {
            return s.param > 0 ? s.param : 1.0 / 128.0;
        }

        static bool HasTexture(StepData s) {
            return s.noiseValues != null && s.noiseTextureSize > 0 && s.noiseValues.Length >= s.noiseTextureSize * s.noiseTextureSize;
        }

        /// <summary>The texel under x/z, the texture covering 1/param voxels and repeating.</summary>
        internal static float SampleTexture(float[] texels, int size, double frequency, double x, double z) {
            int tx = (int)Math.Floor(x * frequency * size) % size;
            int tz = (int)Math.Floor(z * frequency * size) % size;
            if (tx < 0) tx += size;
            if (tz < 0) tz += size;
            return texels[tz * size + tx];
        }

        static float SampleTexture(StepData s, double x, double z) {
            return SampleTexture(s.noiseValues, s.noiseTextureSize, Frequency(s), x, z);
        }
    }
}
