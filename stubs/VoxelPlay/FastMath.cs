// Stand-in for Voxel Play's FastMath: floor and round of doubles to ints.
using System;

namespace VoxelPlay {

    public static partial class FastMath {

        public static int FloorToInt(double v) {
            return (int)Math.Floor(v);
        }

        public static int FloorToInt(float v) {
            return (int)Math.Floor(v);
        }

        public static void FloorToInt(double x, double y, double z, out int fx, out int fy, out int fz) {
            fx = (int)Math.Floor(x);
            fy = (int)Math.Floor(y);
            fz = (int)Math.Floor(z);
        }

        public static void FloorToInt(double x, double z, out int fx, out int fz) {
            fx = (int)Math.Floor(x);
            fz = (int)Math.Floor(z);
        }

        public static int RoundToInt(double v) {
            return (int)Math.Round(v, MidpointRounding.ToEven);
        }

        public static void RoundToInt(double x, double y, double z, out int rx, out int ry, out int rz) {
            rx = RoundToInt(x);
            ry = RoundToInt(y);
            rz = RoundToInt(z);
        }
    }
}
