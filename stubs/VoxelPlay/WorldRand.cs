// Stand-in for Voxel Play's WorldRand: a table of random values made from the world seed, read
// either by position (no state) or through a moving cursor.
using System;
using UnityEngine;

namespace VoxelPlay {

    public static partial class WorldRand {

        const int TABLE_SIZE = 8192;

        static float[] rnd = MakeTable(0);
        static int rndIndex;

        static float[] MakeTable(int seed) {
            System.Random random = new System.Random(seed);
            float[] table = new float[TABLE_SIZE];
            for (int k = 0; k < TABLE_SIZE; k++) {
                table[k] = (float)random.NextDouble();
            }
            return table;
        }

        /// <summary>Refills the table from a seed and rewinds the cursor.</summary>
        public static void Randomize(int seed) {
            rnd = MakeTable(seed);
            rndIndex = 0;
        }

        /// <summary>Next value of the table, in 0..1.</summary>
        public static float GetValue() {
            rndIndex = (rndIndex + 1) & (TABLE_SIZE - 1);
            return rnd[rndIndex];
        }

        /// <summary>A value in 0..1 that depends on the position and the cursor.</summary>
        public static float GetValue(Vector3d position) {
            rndIndex = (rndIndex + 1) & (TABLE_SIZE - 1);
            return rnd[(Hash(position.x, position.y, position.z, 0) + rndIndex) & (TABLE_SIZE - 1)];
        }

        /// <summary>An integer in min..max-1 that depends on the position and the cursor.</summary>
        public static int Range(int min, int max, Vector3d position) {
            return min + (int)(GetValue(position) * 0.99999f * (max - min));
        }

        public static int Range(int min, int max) {
            return min + (int)(GetValue() * 0.99999f * (max - min));
        }

        public static float GetValueNoState(Vector3d position, int salt = 0) {
            return rnd[Hash(position.x, position.y, position.z, salt) & (TABLE_SIZE - 1)];
        }

        public static float GetValueNoState(Vector3 position) {
            return GetValueNoState((Vector3d)position, 0);
        }

        public static float GetValueNoState(double x, double z) {
            return rnd[Hash(x, 0, z, 0) & (TABLE_SIZE - 1)];
        }

        public static float GetValueNoState(double x, double y, double z) {
            return rnd[Hash(x, y, z, 0) & (TABLE_SIZE - 1)];
        }

        public static int RangeNoState(int min, int max, Vector3d position, int salt = 0) {
            return min + (int)(GetValueNoState(position, salt) * 0.99999f * (max - min));
        }

        static int Hash(double x, double y, double z, int salt) {
            unchecked {
                int ix = (int)Math.Floor(x);
                int iy = (int)Math.Floor(y);
                int iz = (int)Math.Floor(z);
                uint h = (uint)(ix * 73856093 ^ iy * 19349663 ^ iz * 83492791 ^ salt * 2654435761u);
                h ^= h >> 13;
                h *= 0x5bd1e995;
                h ^= h >> 15;
                return (int)(h & 0x7fffffff);
            }
        }
    }
}
