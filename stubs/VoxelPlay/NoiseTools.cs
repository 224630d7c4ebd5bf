// Stand-in for Voxel Play's NoiseTools: seeded gradient noise (a permutation table and twelve
// gradient directions) that the terrain generators sample.
using System;
using UnityEngine;

namespace VoxelPlay {

    public static partial class NoiseTools {

        public static Vector3 seedOffset;

        static readonly int[] grad3 = {
            1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1, 0,
            1, 0, 1, -1, 0, 1, 1, 0, -1, -1, 0, -1,
            0, 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1
        };

        static byte[] perm = MakePermutation(0);

        static byte[] MakePermutation(int seed) {
            System.Random random = new System.Random(seed);
            byte[] p = new byte[256];
            for (int k = 0; k < 256; k++) p[k] = (byte)k;
            for (int k = 255; k > 0; k--) {
                int j = random.Next(k + 1);
                byte t = p[k]; p[k] = p[j]; p[j] = t;
            }
            byte[] table = new byte[512];
            for (int k = 0; k < 512; k++) table[k] = p[k & 255];
            return table;
        }

        /// <summary>Reshuffles the permutation table and the sampling offset from a seed.</summary>
        public static void SetSeed(int seed) {
            perm = MakePermutation(seed);
            System.Random random = new System.Random(seed);
            seedOffset = new Vector3((float)(random.NextDouble() * 10000.0), (float)(random.NextDouble() * 10000.0), (float)(random.NextDouble() * 10000.0));
        }

        static double Fade(double t) {
            return t * t * t * (t * (t * 6 - 15) + 10);
        }

        static double Grad(int hash, double x, double y, double z) {
            int g = (hash % 12) * 3;
            return grad3[g] * x + grad3[g + 1] * y + grad3[g + 2] * z;
        }

        /// <summary>Gradient noise in -1..1.</summary>
        public static double Noise(double x, double y, double z) {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y), zi = (int)Math.Floor(z);
            double xf = x - xi, yf = y - yi, zf = z - zi;
            xi &= 255; yi &= 255; zi &= 255;
            double u = Fade(xf), v = Fade(yf), w = Fade(zf);
            int a = perm[xi] + yi, aa = perm[a] + zi, ab = perm[a + 1] + zi;
            int b = perm[xi + 1] + yi, ba = perm[b] + zi, bb = perm[b + 1] + zi;
            double x1 = Lerp(Grad(perm[aa], xf, yf, zf), Grad(perm[ba], xf - 1, yf, zf), u);
            double x2 = Lerp(Grad(perm[ab], xf, yf - 1, zf), Grad(perm[bb], xf - 1, yf - 1, zf), u);
            double y1 = Lerp(x1, x2, v);
            x1 = Lerp(Grad(perm[aa + 1], xf, yf, zf - 1), Grad(perm[ba + 1], xf - 1, yf, zf - 1), u);
            x2 = Lerp(Grad(perm[ab + 1], xf, yf - 1, zf - 1), Grad(perm[bb + 1], xf - 1, yf - 1, zf - 1), u);
            double y2 = Lerp(x1, x2, v);
            return Lerp(y1, y2, w);
        }

        static double Lerp(double a, double b, double t) {
            return a + (b - a) * t;
        }

        /// <summary>Noise in 0..1 at a horizontal position, summed over a few octaves.</summary>
        public static float GetNoiseValue(double x, double z, int octaves = 3) {
            double sum = 0, amplitude = 1, total = 0, frequency = 1;
            for (int o = 0; o < octaves; o++) {
                sum += Noise((x + seedOffset.x) * frequency, seedOffset.y, (z + seedOffset.z) * frequency) * amplitude;
                total += amplitude;
                amplitude *= 0.5;
                frequency *= 2;
            }
            return Mathf.Clamp01((float)(sum / total * 0.5 + 0.5));
        }
    }
}
