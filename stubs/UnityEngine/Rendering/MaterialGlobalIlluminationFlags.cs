// Stand-in for UnityEngine.MaterialGlobalIlluminationFlags (how a material emits light for global illumination).
namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3,
    }
}
