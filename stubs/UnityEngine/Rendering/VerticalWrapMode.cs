// Stand-in for UnityEngine.VerticalWrapMode.
namespace UnityEngine
{
    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1,
    }
}
