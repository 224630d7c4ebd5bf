// Stand-in for UnityEngine.Mesh: the base vertex of a submesh (the stand-in stores indices already
// offset, so it is 0) and the indices of a submesh into a list.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        public uint GetBaseVertex(int submesh) => 0;

        public void GetIndices(List<int> indices, int submesh, bool applyBaseVertex = true)
        {
            indices.Clear();
            indices.AddRange(m_SubMeshes[submesh]);
        }
    }
}
