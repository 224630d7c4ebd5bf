// Stand-in for UnityEngine.ScaleMode (how a texture fits its rectangle).
namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }
}
