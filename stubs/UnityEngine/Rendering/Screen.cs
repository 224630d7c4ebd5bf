// Stand-in for UnityEngine.Screen: the window the player would open (1920x1080 unless SetResolution changes it).
namespace UnityEngine
{
    public static partial class Screen
    {
        static int s_Width = 1920;
        static int s_Height = 1080;

        public static int width => s_Width;
        public static int height => s_Height;
        /// <summary>
        /// Unity reports the real display; this stub gives a fixed 96 dpi and lists just one
        /// resolution, the current size at 60 Hz.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Rect safeArea => new Rect(0f, 0f, s_Width, s_Height);
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static int sleepTimeout { get; set; }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            s_Width = width;
            s_Height = height;
            fullScreen = fullscreen;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            s_Width = width;
            s_Height = height;
            fullScreenMode = fullscreenMode;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }
}
