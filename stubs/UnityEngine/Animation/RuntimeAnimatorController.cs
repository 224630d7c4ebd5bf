// Stand-in for UnityEngine.RuntimeAnimatorController (an animation state machine asset).
namespace UnityEngine
{
    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
}
