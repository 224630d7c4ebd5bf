// Stand-in for UnityEngine.Mesh's vertex layout queries and CombineMeshes. The stand-in keeps every stream as
// 32-bit floats in stream 0 (colours as four 8-bit values), uvs with two components.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        public bool HasVertexAttribute(VertexAttribute attribute)
        {
            if (m_Vertices.Length == 0) return false;
            switch (attribute)
            {
                case VertexAttribute.Position: return true;
                case VertexAttribute.Normal: return m_Normals.Length == m_Vertices.Length;
                case VertexAttribute.Tangent: return m_Tangents.Length == m_Vertices.Length;
                case VertexAttribute.Color: return m_Colors.Length == m_Vertices.Length;
            }
            int channel = attribute - VertexAttribute.TexCoord0;
            return channel >= 0 && channel < m_Uvs.Length && m_Uvs[channel] != null && m_Uvs[channel].Count == m_Vertices.Length;
        }

        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute)
        {
            return attribute == VertexAttribute.Color ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32;
        }

        /// <summary>Components of a stream the mesh has; 0 for one it lacks.</summary>
        public int GetVertexAttributeDimension(VertexAttribute attribute)
        {
            if (!HasVertexAttribute(attribute)) return 0;
            switch (attribute)
            {
                case VertexAttribute.Position:
                case VertexAttribute.Normal: return 3;
                case VertexAttribute.Tangent:
                case VertexAttribute.Color: return 4;
                // In this stub uvs always report 2 components, though they are stored as Vector4;
                // Unity reports 3 or 4 when the uvs were set with that many.
                default: return 2;
            }
        }

        /// <summary>Stream index of an attribute the mesh has; -1 for one it lacks.</summary>
        public int GetVertexAttributeStream(VertexAttribute attribute)
        {
            return HasVertexAttribute(attribute) ? 0 : -1;
        }

        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            var result = new List<VertexAttributeDescriptor>();
            // The loop stops at TexCoord7, so blend weight and blend index streams are never
            // listed here; Unity lists them for a mesh with bone weights.
            for (VertexAttribute a = VertexAttribute.Position; a <= VertexAttribute.TexCoord7; a++)
                if (HasVertexAttribute(a)) result.Add(new VertexAttributeDescriptor(a, GetVertexAttributeFormat(a), GetVertexAttributeDimension(a), 0));
            return result.ToArray();
        }

        /// <summary>Appends each instance's submesh into this mesh, moved by its matrix when useMatrices is set;
        /// with mergeSubMeshes all indices go into one submesh, else each instance gets its own. Lightmap data is not kept.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var tangents = new List<Vector4>();
            var colors = new List<Color>();
            var uvs = new List<Vector4>[m_Uvs.Length];
            var subMeshes = new List<List<int>>();
            bool withNormals = false, withTangents = false, withColors = false;
            var withUv = new bool[m_Uvs.Length];
            foreach (CombineInstance part in combine)
            {
                if (part.mesh == null) continue;
                withNormals |= part.mesh.HasVertexAttribute(VertexAttribute.Normal);
                withTangents |= part.mesh.HasVertexAttribute(VertexAttribute.Tangent);
                withColors |= part.mesh.HasVertexAttribute(VertexAttribute.Color);
                for (int c = 0; c < withUv.Length; c++) withUv[c] |= part.mesh.HasVertexAttribute(VertexAttribute.TexCoord0 + c);
            }
            for (int c = 0; c < uvs.Length; c++) if (withUv[c]) uvs[c] = new List<Vector4>();
            foreach (CombineInstance part in combine)
            {
                Mesh mesh = part.mesh;
                if (mesh == null) continue;
                int offset = positions.Count;
                Matrix4x4 m = part.transform;
                for (int i = 0; i < mesh.m_Vertices.Length; i++)
                {
                    positions.Add(useMatrices ? m.MultiplyPoint3x4(mesh.m_Vertices[i]) : mesh.m_Vertices[i]);
                    if (withNormals)
                    {
                        Vector3 n = mesh.m_Normals.Length == mesh.m_Vertices.Length ? mesh.m_Normals[i] : Vector3.up;
                        normals.Add(useMatrices ? m.MultiplyVector(n).normalized : n);
                    }
                    if (withTangents)
                    {
                        Vector4 t = mesh.m_Tangents.Length == mesh.m_Vertices.Length ? mesh.m_Tangents[i] : new Vector4(1, 0, 0, 1);
                        Vector3 d = useMatrices ? m.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized : new Vector3(t.x, t.y, t.z);
                        tangents.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    if (withColors) colors.Add(mesh.m_Colors.Length == mesh.m_Vertices.Length ? mesh.m_Colors[i] : Color.white);
                    for (int c = 0; c < uvs.Length; c++)
                    {
                        if (uvs[c] == null) continue;
                        List<Vector4> source = mesh.m_Uvs[c];
                        uvs[c].Add(source != null && source.Count == mesh.m_Vertices.Length ? source[i] : Vector4.zero);
                    }
                }
                if (mergeSubMeshes && subMeshes.Count == 0) subMeshes.Add(new List<int>());
                List<int> target = mergeSubMeshes ? subMeshes[0] : new List<int>();
                if (!mergeSubMeshes) subMeshes.Add(target);
                int sub = part.subMeshIndex;
                if (sub >= 0 && sub < mesh.m_SubMeshes.Count)
                    foreach (int index in mesh.m_SubMeshes[sub]) target.Add(index + offset);
            }
            Clear();
            m_Vertices = positions.ToArray();
            m_Normals = normals.ToArray();
            m_Tangents = tangents.ToArray();
            m_Colors = colors.ToArray();
            for (int c = 0; c < uvs.Length; c++) m_Uvs[c] = uvs[c];
            subMeshCount = subMeshes.Count > 0 ? subMeshes.Count : 1;
            for (int s = 0; s < subMeshes.Count; s++) SetTriangles(subMeshes[s], s);
            RecalculateBounds();
        }
    }
}
