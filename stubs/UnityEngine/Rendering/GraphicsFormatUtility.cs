// Stand-in for UnityEngine.Experimental.Rendering.GraphicsFormatUtility (questions about a graphics format).
namespace UnityEngine.Experimental.Rendering
{
    public static partial class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format)
        {
            return format == GraphicsFormat.R8G8B8A8_SRGB;
        }
    }
}
