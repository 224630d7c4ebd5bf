// Stand-in for UnityEngine.QualitySettings (one quality level; values kept).
namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static float resolutionScalingFixedDPIFactor { get; set; } = 1f;
        /// <summary>
        /// One fixed level here: SetQualityLevel ignores its index and GetQualityLevel stays 0,
        /// unlike Unity.
        /// </summary>
        public static string[] names => new[] { "Default" };
        public static int GetQualityLevel() => 0;
        public static void SetQualityLevel(int index) { }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }
    }
}
