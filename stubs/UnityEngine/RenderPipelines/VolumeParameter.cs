// Stand-in for UnityEngine.Rendering.VolumeParameter (a post-processing setting that a volume may override).
namespace UnityEngine.Rendering
{
    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }
    }
}
