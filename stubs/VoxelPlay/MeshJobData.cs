// Stand-in for Voxel Play's MeshJobData: one slot of a meshing thread's job ring (the chunk and the mesh streams built for it).
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial struct MeshJobData {
        public VoxelChunk chunk;
        uint geometryRevision;
        public int totalVoxels;
        public bool uploaded;
        public List<Vector3> vertices, normals;
        public List<Vector4> uv0, uv1, uv2, uv3, uv4;
        public List<Color32> colors;
        public List<int>[] indexBuffers;
        public List<Vector3> colliderVertices, navMeshVertices;
        public List<int> colliderIndices, navMeshIndices;
        public FastList<MivEntry> mivs;

        /// <summary>Allocates the streams and the 16 per-material index buffers.</summary>
        public void Init() {
            vertices = new List<Vector3>(); normals = new List<Vector3>();
            uv0 = new List<Vector4>(); uv1 = new List<Vector4>(); uv2 = new List<Vector4>(); uv3 = new List<Vector4>(); uv4 = new List<Vector4>();
            colors = new List<Color32>();
            indexBuffers = new List<int>[16];
            for (int i = 0; i < indexBuffers.Length; i++) indexBuffers[i] = new List<int>();
            colliderVertices = new List<Vector3>(); navMeshVertices = new List<Vector3>();
            colliderIndices = new List<int>(); navMeshIndices = new List<int>();
            mivs = new FastList<MivEntry>();
        }
    }
}
