// Stand-in for Voxel Play's chunk colliders: with enableColliders a chunk's game object holds a
// MeshCollider (chunk.mc) whose mesh, made anew after each render the first time it is read, has the
// faces its solid voxels turn to cells that are not solid (a neighbour chunk not generated yet counts
// as open); a chunk with none has no collider mesh. Bodies meet the terrain through Physics.staticGeometryOverlap, so the queries
// over colliders leave these out, but for the ray queries (Physics.Raycast and kin, and a ray cast on the
// collider itself), which meet its faces.
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        // Each face: its normal, then two edges whose cross product is the normal.
        static readonly Vector3[,] ColliderFaces = {
            { Vector3.right, Vector3.up, Vector3.forward }, { Vector3.left, Vector3.forward, Vector3.up },
            { Vector3.up, Vector3.forward, Vector3.right }, { Vector3.down, Vector3.right, Vector3.forward },
            { Vector3.forward, Vector3.right, Vector3.up }, { Vector3.back, Vector3.up, Vector3.right } };

        void UpdateChunkCollider(VoxelChunk chunk) {
            if (!enableColliders || chunk.voxels == null) return;
            if (chunk.mc == null) { chunk.mc = chunk.gameObject.AddComponent<MeshCollider>(); chunk.mc.staticGeometry = true; }
            chunk.mc.SetMeshSource(() => BuildColliderMesh(chunk), new Bounds(Vector3.zero, Vector3.one * CHUNK_SIZE));
        }

        static Mesh BuildColliderMesh(VoxelChunk chunk) {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int i = 0; i < chunk.voxels.Length; i++) {
                if (!chunk.voxels[i].isSolid || !chunk.voxels[i].type.generateColliders) continue;
                int x = i % CHUNK_SIZE, z = i / CHUNK_SIZE % CHUNK_SIZE, y = i / (CHUNK_SIZE * CHUNK_SIZE);
                var center = new Vector3(x - CHUNK_HALF_SIZE + 0.5f, y - CHUNK_HALF_SIZE + 0.5f, z - CHUNK_HALF_SIZE + 0.5f);
                for (int f = 0; f < 6; f++) {
                    Vector3 n = ColliderFaces[f, 0], u = ColliderFaces[f, 1] * 0.5f, v = ColliderFaces[f, 2] * 0.5f;
                    if (IsSolidBeside(chunk, x + (int)n.x, y + (int)n.y, z + (int)n.z)) continue;
                    Vector3 c = center + n * 0.5f;
                    int first = vertices.Count;
                    vertices.Add(c - u - v); vertices.Add(c + u - v); vertices.Add(c + u + v); vertices.Add(c - u + v);
                    triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
                    triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
                }
            }
            if (vertices.Count == 0) return null;
            // The mesh made before is filled again (the source is let go before it runs).
            Mesh mesh = chunk.mc.sharedMesh != null ? chunk.mc.sharedMesh : new Mesh();
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        static bool IsSolidBeside(VoxelChunk chunk, int x, int y, int z) {
            VoxelChunk owner = x < 0 ? chunk.left : x >= CHUNK_SIZE ? chunk.right : y < 0 ? chunk.bottom : y >= CHUNK_SIZE ? chunk.top
                : z < 0 ? chunk.back : z >= CHUNK_SIZE ? chunk.forward : chunk;
            if (owner == null || !owner.isPopulated || owner.voxels == null) return false;
            x = (x + CHUNK_SIZE) % CHUNK_SIZE; y = (y + CHUNK_SIZE) % CHUNK_SIZE; z = (z + CHUNK_SIZE) % CHUNK_SIZE;
            return owner.voxels[x + z * CHUNK_SIZE + y * CHUNK_SIZE * CHUNK_SIZE].isSolid;
        }
    }
}
