// Stand-in for UnityEngine.ScreenCapture: nothing is drawn, so a capture is a blank texture of the
// screen's size; CaptureScreenshot writes it through ImageConversion.
namespace UnityEngine
{
    public static partial class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            return new Texture2D(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height), TextureFormat.RGBA32, false);
        }

        public static void CaptureScreenshot(string filename)
        {
            System.IO.File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeToPNG());
        }
    }
}
