using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaTemplatePreview
    {
        private static readonly Vector3Int[] FaceNormals =
        {
            Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down,
            new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1)
        };

        /// <summary>
        /// Draws the outline of the planned cells as lines: the edges of every face that no other
        /// planned cell covers, leaving out the edges inside a flat run of faces. The view has no
        /// collider, casts no shadow and is tinted with <paramref name="colour"/>.
        /// </summary>
        private void Show(List<Vector3> centers, Color colour)
        {
            if (centers == null || centers.Count == 0) { if (_view != null) _view.SetActive(false); return; }
            Vector3 origin = centers[0];
            var cells = new HashSet<Vector3Int>();
            foreach (Vector3 center in centers) cells.Add(CellKey(center, origin));
            var edges = new Dictionary<string, List<PreviewEdge>>();
            foreach (Vector3 center in centers)
            {
                Vector3Int cell = CellKey(center, origin);
                foreach (Vector3Int normal in FaceNormals)
                {
                    if (cells.Contains(cell + normal)) continue;
                    Vector3 n = normal;
                    // The two axes spanning the face, each half a cell long.
                    Vector3 u = normal.x != 0 ? new Vector3(0, .5f, 0) : new Vector3(.5f, 0, 0);
                    Vector3 v = normal.z != 0 ? new Vector3(0, .5f, 0) : new Vector3(0, 0, .5f);
                    Vector3 face = center + n * .5f;
                    Vector3 a = face - u - v, b = face + u - v, c = face + u + v, d = face - u + v;
                    AddEdge(edges, a, b, normal, cell); AddEdge(edges, b, c, normal, cell);
                    AddEdge(edges, c, d, normal, cell); AddEdge(edges, d, a, normal, cell);
                }
            }
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            var drawn = new HashSet<string>();
            foreach (List<PreviewEdge> shared in edges.Values)
            {
                // An edge shared by two faces of one normal lies inside a flat surface.
                if (shared.Count == 2 && shared[0].Normal == shared[1].Normal) continue;
                PreviewEdge edge = shared[0];
                if (!drawn.Add(ActualEdgeKey(edge.A, edge.B))) continue;
                indices.Add(vertices.Count); vertices.Add(edge.A);
                indices.Add(vertices.Count); vertices.Add(edge.B);
            }
            if (_view == null)
            {
                _view = new GameObject("Template preview") { hideFlags = HideFlags.DontSave };
                _mesh = new Mesh { name = "Template preview outline", hideFlags = HideFlags.DontSave };
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
                _material = new Material(shader) { name = "Template preview outline", hideFlags = HideFlags.DontSave };
                _view.AddComponent<MeshFilter>().sharedMesh = _mesh;
                MeshRenderer renderer = _view.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            _material.color = colour;
            _mesh.Clear();
            _mesh.SetVertices(vertices);
            _mesh.SetIndices(indices, MeshTopology.Lines, 0, true);
            _view.SetActive(true);
        }
    }
}
