// Stand-in for Voxel Play's VoxelPlayConverter: turns a model definition or a single voxel
// definition into a GameObject with a mesh of the faces that show (four vertices a face), a
// MeshRenderer and optionally a BoxCollider and a Rigidbody. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public static partial class VoxelPlayConverter {

        static readonly Vector3[] FACE_NORMALS = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };

        /// <summary>A GameObject showing a model; each voxel is scale big, the model's origin shifted by offset.</summary>
        public static GameObject GenerateVoxelObject(ModelDefinition model, Vector3 offset, Vector3 scale, bool addCollider = true, bool addRigidbody = false, bool useTextures = false, Material material = null) {
            HashSet<Vector3Int> cells = new HashSet<Vector3Int>();
            Dictionary<Vector3Int, Color32> cellColors = new Dictionary<Vector3Int, Color32>();
            if (model != null && model.bits != null) {
                int sx = Mathf.Max(1, model.sizeX), sz = Mathf.Max(1, model.sizeZ);
                foreach (ModelBit bit in model.bits) {
                    if (bit.isEmpty || bit.voxelDefinition == null) continue;
                    Vector3Int cell = new Vector3Int(bit.voxelIndex % sx, bit.voxelIndex / (sx * sz), bit.voxelIndex / sx % sz);
                    cells.Add(cell);
                    cellColors[cell] = bit.finalColor;
                }
            }
            GameObject go = Build(model != null ? model.name : "Model", cells, cellColors, offset, scale, material);
            AddPhysics(go, addCollider, addRigidbody);
            return go;
        }

        /// <summary>A GameObject showing one voxel of a definition as a cube.</summary>
        public static GameObject GenerateVoxelObject(VoxelDefinition voxelDefinition, Vector3 offset, Vector3 scale, bool addCollider, bool addRigidbody, bool useTextures, Material material = null, bool castShadows = false) {
            HashSet<Vector3Int> cells = new HashSet<Vector3Int>();
            Dictionary<Vector3Int, Color32> cellColors = new Dictionary<Vector3Int, Color32>();
            if (voxelDefinition != null) {
                cells.Add(Vector3Int.zero);
                cellColors[Vector3Int.zero] = voxelDefinition.tintColor;
            }
            GameObject go = Build(voxelDefinition != null ? voxelDefinition.name : "Voxel", cells, cellColors, offset, scale, material);
            AddPhysics(go, addCollider, addRigidbody);
            return go;
        }

        static GameObject Build(string name, HashSet<Vector3Int> cells, Dictionary<Vector3Int, Color32> cellColors, Vector3 offset, Vector3 scale, Material material) {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Color32> colors = new List<Color32>();
            List<int> triangles = new List<int>();
            foreach (Vector3Int cell in cells) {
                foreach (Vector3 n in FACE_NORMALS) {
                    Vector3Int neighbour = cell + new Vector3Int((int)n.x, (int)n.y, (int)n.z);
                    if (cells.Contains(neighbour)) continue;
                    AddFace(cell, n, offset, scale, vertices, normals, triangles);
                    for (int k = 0; k < 4; k++) colors.Add(cellColors[cell]);
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            GameObject go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            if (material != null) renderer.sharedMaterial = material;
            return go;
        }

        static void AddFace(Vector3Int cell, Vector3 n, Vector3 offset, Vector3 scale, List<Vector3> vertices, List<Vector3> normals, List<int> triangles) {
            Vector3 center = new Vector3(cell.x + 0.5f, cell.y + 0.5f, cell.z + 0.5f) + n * 0.5f;
            Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 v = Vector3.Cross(n, u);
            int start = vertices.Count;
            Vector3[] corners = { center - u * 0.5f - v * 0.5f, center + u * 0.5f - v * 0.5f, center + u * 0.5f + v * 0.5f, center - u * 0.5f + v * 0.5f };
            foreach (Vector3 corner in corners) {
                vertices.Add(Vector3.Scale(corner + offset, scale));
                normals.Add(n);
            }
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
        }

        static void AddPhysics(GameObject go, bool addCollider, bool addRigidbody) {
            if (addCollider) {
                BoxCollider box = go.AddComponent<BoxCollider>();
                Mesh mesh = go.GetComponent<MeshFilter>().sharedMesh;
                box.center = mesh.bounds.center;
                box.size = mesh.bounds.size;
            }
            if (addRigidbody) go.AddComponent<Rigidbody>();
        }
    }
}
