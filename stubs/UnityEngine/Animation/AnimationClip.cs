// Stand-in for UnityEngine.AnimationClip (an animation asset: length and settings; no curves are played).
namespace UnityEngine
{
    public sealed partial class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool empty => length <= 0f;
        public Bounds localBounds { get; set; }
    }
}
