// Stand-in for UnityEngine.TextMesh (its renderer): as in Unity, adding a TextMesh adds the
// MeshRenderer that shows it.
namespace UnityEngine
{
    [RequireComponent(typeof(MeshRenderer))]
    public sealed partial class TextMesh
    {
    }
}
