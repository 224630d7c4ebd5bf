// Stand-in for UnityEngine.HorizontalWrapMode.
namespace UnityEngine
{
    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1,
    }
}
