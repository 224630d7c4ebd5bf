// Stand-in for UnityEngine.UI.VertexHelper (builds the vertices and triangles of a UI graphic).
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public partial class VertexHelper : IDisposable
    {
        readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }
        /// <summary>
        /// Only positions and triangles are copied, with white vertices; Unity's also copies the
        /// mesh's colors, UVs, normals and tangents.
        /// </summary>
        public VertexHelper(Mesh m)
        {
            Vector3[] v = m.vertices;
            foreach (Vector3 p in v) m_Vertices.Add(new UIVertex { position = p, color = new Color32(255, 255, 255, 255) });
            m_Indices.AddRange(m.triangles);
        }

        public int currentVertCount => m_Vertices.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear() { m_Vertices.Clear(); m_Indices.Clear(); }
        public void Dispose() => Clear();

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_Vertices[i] = vertex;

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
            => m_Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f) });

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
            => m_Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, normal = normal, tangent = tangent });

        public void AddVert(UIVertex v) => m_Vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++) AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            int start = currentVertCount;
            m_Vertices.AddRange(verts);
            foreach (int i in indices) m_Indices.Add(start + i);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            int start = currentVertCount;
            m_Vertices.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) m_Indices.Add(start + i);
        }

        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in m_Indices) stream.Add(m_Vertices[i]);
        }

        /// <summary>
        /// Only positions and triangles are written; Unity's also writes colors, UV channels,
        /// normals and tangents.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            var positions = new List<Vector3>();
            foreach (UIVertex v in m_Vertices) positions.Add(v.position);
            mesh.SetVertices(positions);
            mesh.SetTriangles(m_Indices, 0);
            mesh.RecalculateBounds();
        }
    }
}
