// Stand-in for UnityEngine.Rendering.Universal.TonemappingMode.
namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode
    {
        None = 0,
        Neutral = 1,
        ACES = 2,
    }
}
