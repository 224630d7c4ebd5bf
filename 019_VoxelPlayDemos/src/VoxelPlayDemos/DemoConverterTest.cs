using UnityEngine;
using VoxelPlay;

namespace VoxelPlayDemos {

    /// <summary>
    /// Quick test component that exercises ModelDefinition and VoxelDefinition conversion.
    /// Attach to any GameObject in the demo scene and assign a ModelDefinition + VoxelDefinition in the Inspector.
    /// Press T to regenerate both test objects in front of the camera.
    /// </summary>
    public class DemoConverterTest : MonoBehaviour {

        [Header("ModelDefinition Test")]
        [Tooltip("Assign a tree ModelDefinition (e.g. HQ_TreeForest1)")]
        public ModelDefinition treeModel;

        [Header("VoxelDefinition PBR Test")]
        [Tooltip("Assign a VoxelDefinition with PBR maps (e.g. Gold_Metallic)")]
        public VoxelDefinition pbrVoxel;

        [Header("Settings")]
        public float spawnDistance = 4f;
        public float modelScale = 0.2f;

        GameObject spawnedTree;
        GameObject spawnedPBR;

        void Update() {
            VoxelPlayEnvironment env = VoxelPlayEnvironment.instance;
            // Key presses are ignored until the environment and its input exist.
            if (env == null || env.input == null) return;

            // Press T to spawn both test objects fresh
            if (env.input.GetKeyDown("t")) {
                SpawnTestObjects();
            }
        }

        void SpawnTestObjects() {
            Camera cam = Camera.main;
            if (cam == null) return;

            // Spawn in front of the player, along the horizontal view direction
            Vector3 forward = cam.transform.forward;
            // Flattening keeps the objects at camera height. Looking straight up or down
            // normalizes a zero vector, which stays zero, so both objects then land beside the
            // camera.
            forward.y = 0;
            forward.Normalize();

            Vector3 position = cam.transform.position + forward * spawnDistance;

            // --- Tree Model Test ---
            if (treeModel != null) {
                // Only one copy is kept across repeated presses. Destroy takes effect at the end
                // of the frame, so the old object lingers briefly.
                if (spawnedTree != null) Destroy(spawnedTree);

                treeModel.ComputeFinalColors();
                spawnedTree = VoxelPlayConverter.GenerateVoxelObject(
                    treeModel,
                    Vector3.zero,
                    Vector3.one * modelScale,
                    true,
                    true,
                    false,
                    null
                );
                spawnedTree.name = "Test_TreeModel";
                // Vector3.left is the world axis, not the camera's left. With the default
                // distance, the tree sits 4 units ahead and 2 units toward world -X.
                spawnedTree.transform.position = position + Vector3.left * 2f;

                // This logs 0 when there is no MeshFilter or no mesh.
                int verts = spawnedTree.GetComponent<MeshFilter>()?.sharedMesh?.vertexCount ?? 0;
                Debug.Log($"[ConverterTest] Tree model created: {verts} vertices at {spawnedTree.transform.position}");
            }

            // --- PBR VoxelDefinition Test ---
            if (pbrVoxel != null) {
                if (spawnedPBR != null) Destroy(spawnedPBR);

                spawnedPBR = VoxelPlayConverter.GenerateVoxelObject(
                    pbrVoxel,
                    Vector3.zero,
                    Vector3.one,
                    true,
                    true,
                    true,
                    null,
                    false
                );
                spawnedPBR.name = "Test_PBRVoxel";
                // The world +X offset mirrors the tree, so the two objects stand 4 units apart.
                spawnedPBR.transform.position = position + Vector3.right * 2f;

                MeshRenderer r = spawnedPBR.GetComponent<MeshRenderer>();
                string shaderName = (r != null && r.sharedMaterial != null) ? r.sharedMaterial.shader.name : "none";
                int verts = spawnedPBR.GetComponent<MeshFilter>()?.sharedMesh?.vertexCount ?? 0;
                Debug.Log($"[ConverterTest] PBR voxel created: {verts} vertices, shader={shaderName} at {spawnedPBR.transform.position}");
            }
        }
    }
}
