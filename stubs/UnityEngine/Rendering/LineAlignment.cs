// Stand-in for UnityEngine.LineAlignment.
namespace UnityEngine
{
    public enum LineAlignment
    {
        View = 0,
        Local = 1,
        TransformZ = 1,
    }
}
