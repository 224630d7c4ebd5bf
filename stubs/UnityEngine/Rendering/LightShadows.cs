// Stand-in for UnityEngine.LightShadows (shadows of a light).
namespace UnityEngine
{
    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }
}
