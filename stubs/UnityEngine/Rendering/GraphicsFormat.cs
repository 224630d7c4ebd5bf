// Stand-in for UnityEngine.Experimental.Rendering.GraphicsFormat (the pixel format of a texture; the stand-in keeps
// 8-bit RGBA pixels, linear or sRGB).
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 4,
        R8G8B8A8_UNorm = 8
    }
}
