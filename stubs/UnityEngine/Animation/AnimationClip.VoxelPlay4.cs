// Stand-in for UnityEngine.AnimationClip.SampleAnimation: the stand-in's clips hold no curves, so
// sampling a clip leaves the object's pose as it is.
namespace UnityEngine
{
    public sealed partial class AnimationClip
    {
        public void SampleAnimation(GameObject go, float time) { }
    }
}
