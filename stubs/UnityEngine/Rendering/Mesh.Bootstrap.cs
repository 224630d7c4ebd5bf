// Stand-in for UnityEngine.Mesh: the indices of a submesh with or without its base vertex (the
// stand-in's base vertex is 0, so both are the same).
namespace UnityEngine
{
    public sealed partial class Mesh
    {
        public int[] GetIndices(int submesh, bool applyBaseVertex) => GetIndices(submesh);
    }
}
