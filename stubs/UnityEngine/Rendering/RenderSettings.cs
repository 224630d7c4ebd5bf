// Stand-in for UnityEngine.RenderSettings (scene lighting and fog settings; kept).
namespace UnityEngine
{
    public static partial class RenderSettings
    {
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        /// <summary>
        /// This stub keeps this apart from ambientSkyColor; in Unity both name one colour, so
        /// setting either changes the other.
        /// </summary>
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientSkyColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientGroundColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Material skybox { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }
}
