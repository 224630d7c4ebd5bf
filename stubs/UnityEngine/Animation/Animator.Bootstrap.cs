// Stand-in for UnityEngine.Animator: the state the animator is in (the one last asked for; the
// stand-in changes state at once, so it is never in a transition), layer names and the
// write-defaults-on-disable switch.
namespace UnityEngine
{
    public partial class Animator
    {
        public bool writeDefaultValuesOnDisable { get; set; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(m_FullPathHash, m_ShortNameHash);

        /// <summary>The state a transition leads to; empty, since the stand-in is never in one.</summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default(AnimatorStateInfo);

        public bool IsInTransition(int layerIndex) => false;

        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "Layer " + layerIndex;

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset) => Play(stateName);
    }
}
