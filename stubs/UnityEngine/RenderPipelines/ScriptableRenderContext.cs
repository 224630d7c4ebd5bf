// Stand-in for UnityEngine.Rendering.ScriptableRenderContext (the render state handed to camera callbacks).
namespace UnityEngine.Rendering
{
    public partial struct ScriptableRenderContext
    {
        public void Submit() { }
    }
}
