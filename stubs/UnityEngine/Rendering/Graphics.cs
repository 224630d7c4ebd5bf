// Stand-in for UnityEngine.Graphics: draw calls draw nothing; they are counted (stand-in counters).
using System;

namespace UnityEngine
{
    public static partial class Graphics
    {
        /// <summary>Draw calls submitted since start (stand-in diagnostics).</summary>
        public static int drawCallCount { get; private set; }

        /// <summary>Instances submitted through RenderMeshPrimitives / RenderMeshInstanced since start.</summary>
        public static long instanceCount { get; private set; }

        /// <summary>Instance count of the last RenderMeshPrimitives call.</summary>
        public static int lastInstanceCount { get; private set; }

        static void Count(Mesh mesh, int instances)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            drawCallCount++;
            instanceCount += instances;
            lastInstanceCount = instances;
        }

        public static void RenderMeshPrimitives(in RenderParams rparams, Mesh mesh, int submeshIndex, int instanceCount = 1)
        {
            if (rparams.material == null) throw new ArgumentNullException("material");
            Count(mesh, instanceCount);
        }

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null)
            => Count(mesh, 1);

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged
            => Count(mesh, instanceCount < 0 ? instanceData.Length : instanceCount);

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) => Count(mesh, 1);
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) => Count(mesh, 1);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) => Count(mesh, 1);

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count)
            => Count(mesh, count);

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties)
            => Count(mesh, count);

        /// <summary>
        /// The Blit overloads copy nothing here, whereas Unity copies the source into the
        /// destination through the material.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
        public static void Blit(Texture source, Material mat) { }
    }
}
