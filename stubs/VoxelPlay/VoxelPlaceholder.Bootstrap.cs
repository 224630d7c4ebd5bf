// Stand-in for Voxel Play's VoxelPlaceholder: whether the placeholder carries a model of its own
// (not the shared template), the micro voxels it shows, the source mesh and colours each model part
// keeps, and the bounds of its model in the model's own space.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlaceholder {

        public partial struct ModelParts {
            public Mesh originalMesh;
            public Color32[] originalColors32;
        }

        public bool dedicatedModel;
        public MicroVoxels microVoxels;

        /// <summary>The transform of the model's mesh and the mesh's bounds in that transform's space; false when no model stands here.</summary>
        public bool TryGetModelLocalBounds(out Transform model, out Bounds localBounds) {
            MeshFilter filter = modelMeshFilter != null ? modelMeshFilter : modelInstance != null ? modelInstance.GetComponentInChildren<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null) {
                model = null;
                localBounds = default(Bounds);
                return false;
            }
            model = filter.transform;
            localBounds = filter.sharedMesh.bounds;
            return true;
        }
    }
}
