// Stand-in for UnityEngine.Rendering.RenderPipelineAsset (settings of a render pipeline).
namespace UnityEngine.Rendering
{
    public abstract partial class RenderPipelineAsset : ScriptableObject
    {
    }
}
