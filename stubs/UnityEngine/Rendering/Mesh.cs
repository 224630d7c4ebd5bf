// Stand-in for UnityEngine.Mesh: keeps its vertex, normal, UV, color and index arrays (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Color[] m_Colors = new Color[0];
        readonly List<Vector4>[] m_Uvs = new List<Vector4>[8];
        readonly List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        readonly List<MeshTopology> m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };

        public Mesh() { }

        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public Rendering.IndexFormat indexFormat { get; set; }
        public int vertexCount => m_Vertices.Length;

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) { m_SubMeshes.Add(new int[0]); m_Topologies.Add(MeshTopology.Triangles); }
                while (m_SubMeshes.Count > value && m_SubMeshes.Count > 1) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); m_Topologies.RemoveAt(m_Topologies.Count - 1); }
            }
        }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? new Color[0]).Clone(); }

        public Color32[] colors32
        {
            get
            {
                var r = new Color32[m_Colors.Length];
                for (int i = 0; i < r.Length; i++) r[i] = m_Colors[i];
                return r;
            }
            set
            {
                value = value ?? new Color32[0];
                m_Colors = new Color[value.Length];
                for (int i = 0; i < value.Length; i++) m_Colors[i] = value[i];
            }
        }

        public Vector2[] uv { get => GetUv2(0); set => SetUv2(0, value); }
        public Vector2[] uv2 { get => GetUv2(1); set => SetUv2(1, value); }
        public Vector2[] uv3 { get => GetUv2(2); set => SetUv2(2, value); }
        public Vector2[] uv4 { get => GetUv2(3); set => SetUv2(3, value); }

        Vector2[] GetUv2(int channel)
        {
            List<Vector4> l = m_Uvs[channel];
            if (l == null) return new Vector2[0];
            var r = new Vector2[l.Count];
            for (int i = 0; i < r.Length; i++) r[i] = l[i];
            return r;
        }

        void SetUv2(int channel, Vector2[] values)
        {
            var l = new List<Vector4>();
            if (values != null) foreach (Vector2 v in values) l.Add(v);
            m_Uvs[channel] = l;
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            // Does not recalculate bounds as Unity's assignment does; call RecalculateBounds
            // after.
            set
            {
                subMeshCount = 1;
                m_SubMeshes[0] = (int[])(value ?? new int[0]).Clone();
                m_Topologies[0] = MeshTopology.Triangles;
            }
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored and every stream is dropped, while Unity with true keeps the
        /// vertex layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Colors = new Color[0];
            for (int i = 0; i < m_Uvs.Length; i++) m_Uvs[i] = null;
            m_SubMeshes.Clear();
            m_SubMeshes.Add(new int[0]);
            m_Topologies.Clear();
            m_Topologies.Add(MeshTopology.Triangles);
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices, int start, int length) => m_Vertices = inVertices.GetRange(start, length).ToArray();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;

        public void SetColors(List<Color32> inColors)
        {
            m_Colors = new Color[inColors.Count];
            for (int i = 0; i < m_Colors.Length; i++) m_Colors[i] = inColors[i];
        }

        public void SetColors(Color32[] inColors) => colors32 = inColors;

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            var l = new List<Vector4>(uvs.Count);
            foreach (Vector2 v in uvs) l.Add(v);
            m_Uvs[channel] = l;
        }

        public void SetUVs(int channel, Vector2[] uvs) => SetUv2(channel, uvs);

        public void SetUVs(int channel, List<Vector3> uvs)
        {
            var l = new List<Vector4>(uvs.Count);
            foreach (Vector3 v in uvs) l.Add(v);
            m_Uvs[channel] = l;
        }

        public void SetUVs(int channel, List<Vector4> uvs) => m_Uvs[channel] = new List<Vector4>(uvs);
        public void SetUVs(int channel, Vector4[] uvs) => m_Uvs[channel] = new List<Vector4>(uvs);

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            if (m_Uvs[channel] != null) foreach (Vector4 v in m_Uvs[channel]) uvs.Add(v);
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (m_Uvs[channel] != null) uvs.AddRange(m_Uvs[channel]);
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh);
        public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh);
        /// <summary>
        /// calculateBounds is ignored in these overloads; bounds change only through
        /// RecalculateBounds.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh);

        /// <summary>
        /// Neither checks indices against the vertex count nor updates bounds; Unity logs an error
        /// for an index beyond the vertices.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = (int[])indices.Clone();
            m_Topologies[submesh] = topology;
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetIndices(indices.ToArray(), topology, submesh);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_SubMeshes[submesh]); }
        public int[] GetIndices(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => m_Topologies[submesh];
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_Topologies[s] != MeshTopology.Triangles) continue;
                int[] t = m_SubMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>
        /// Only gives zero tangents of the right count; Unity derives them from normals and UVs.
        /// </summary>
        public void RecalculateTangents() => m_Tangents = new Vector4[m_Vertices.Length];
        /// <summary>
        /// Both have no effect here; Unity reorders data in Optimize and marks the mesh for
        /// frequent updates in MarkDynamic.
        /// </summary>
        public void Optimize() { }
        public void MarkDynamic() { }

        /// <summary>
        /// Only clears isReadable; the arrays stay and reads keep working, whereas Unity refuses
        /// reads from a non-readable mesh.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }
    }
}
