// Stand-in for Unity.Mathematics.math (scalar helpers of the Mathematics package).
using System;

namespace Unity.Mathematics
{
    public static partial class math
    {
        public const float PI = (float)Math.PI;
        public static float abs(float x) => Math.Abs(x);
        /// <summary>
        /// Math.Abs throws OverflowException for int.MinValue, whereas Unity.Mathematics returns
        /// int.MinValue unchanged.
        /// </summary>
        public static int abs(int x) => Math.Abs(x);
        public static float min(float x, float y) => Math.Min(x, y);
        public static int min(int x, int y) => Math.Min(x, y);
        public static float max(float x, float y) => Math.Max(x, y);
        public static int max(int x, int y) => Math.Max(x, y);
        public static float clamp(float x, float a, float b) => Math.Max(a, Math.Min(b, x));
        public static int clamp(int x, int a, int b) => Math.Max(a, Math.Min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float floor(float x) => (float)Math.Floor(x);
        public static float ceil(float x) => (float)Math.Ceiling(x);
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float sin(float x) => (float)Math.Sin(x);
        public static float cos(float x) => (float)Math.Cos(x);
        public static float radians(float x) => x * PI / 180f;
        public static float degrees(float x) => x * 180f / PI;
    }
}
