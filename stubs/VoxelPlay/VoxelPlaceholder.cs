// Stand-in for Voxel Play's VoxelPlaceholder: the GameObject that stands at one voxel of a chunk
// (for custom models, damage and attached objects); bounds are one voxel centred on it.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlaceholder : MonoBehaviour {

        public partial struct ModelParts {
            public MeshFilter meshFilter;
            public MeshRenderer meshRenderer;
        }

        public VoxelChunk chunk;
        public int voxelIndex;
        public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
        public GameObject modelTemplate;
        public GameObject modelInstance;
        public MeshFilter modelMeshFilter;
        public MeshRenderer[] modelMeshRenderers;
        public ModelParts[] parts;
        public Rigidbody rb;
    }
}
