// Stand-in for UnityEngine.Mesh's submesh descriptors, colour copy and blend shape count (the stand-in keeps no blend shapes).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        public int blendShapeCount => 0;

        public void GetColors(List<Color32> colors)
        {
            colors.Clear();
            foreach (Color c in m_Colors) colors.Add(c);
        }

        public void GetColors(List<Color> colors)
        {
            colors.Clear();
            colors.AddRange(m_Colors);
        }

        /// <summary>Index range of a submesh in the mesh's index order, with the vertex range its indices reach and their bounds.</summary>
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int s = 0; s < index; s++) start += m_SubMeshes[s].Length;
            int[] indices = m_SubMeshes[index];
            int first = 0, last = -1;
            if (indices.Length > 0)
            {
                first = int.MaxValue;
                foreach (int i in indices) { if (i < first) first = i; if (i > last) last = i; }
            }
            var bounds = new Bounds();
            for (int i = 0; i < indices.Length; i++)
            {
                Vector3 p = m_Vertices[indices[i]];
                if (i == 0) bounds = new Bounds(p, Vector3.zero); else bounds.Encapsulate(p);
            }
            return new SubMeshDescriptor
            {
                indexStart = start,
                indexCount = indices.Length,
                topology = m_Topologies[index],
                baseVertex = 0,
                firstVertex = first,
                vertexCount = last - first + 1,
                bounds = bounds
            };
        }
    }
}
