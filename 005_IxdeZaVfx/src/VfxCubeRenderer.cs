/*
 * Draws many particles as instanced cubes: the caller passes a flat list of instance records plus
 * parallel lists that split it into texture groups, and each group that has instances becomes one
 * RenderMeshPrimitives call. The constructor decides IsSupported and, only when it is true, builds
 * the material, a 24-vertex cube mesh and a blank texture array. Draw uploads the whole list into
 * one structured GraphicsBuffer, grown by EnsureCapacity. Each group's property block then points
 * the shader at that shared buffer with its own start offset. Dispose releases the buffer and
 * destroys the three owned objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace IxdeZa.Vfx
{
    /// <summary>
    /// Renders particles as instanced cubes, one draw per texture group, all reading from one shared
    /// instance buffer that grows as needed. `IsSupported` lets the caller fall back when the shader or
    /// instancing cannot be used here.
    /// </summary>
    public sealed class VfxCubeRenderer : IDisposable
    {
        /// <summary>
        /// Property IDs are resolved once per type, so each draw sets shader values by integer ID
        /// rather than by name.
        /// </summary>
        static readonly int InstancesId = Shader.PropertyToID("_Instances");
        static readonly int OffsetId = Shader.PropertyToID("_InstanceOffset");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        /// <summary>One particle's GPU record; stride 96.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Instance
        {
            /// <summary>
            /// Six 16-byte fields (five Vector4 and one Quaternion, four floats each) make the 96
            /// bytes in Stride. The order and sizes here must match the shader's structured buffer
            /// layout, and adding a field means updating Stride too.
            /// </summary>
            public Vector4 PositionLight;
            public Quaternion Rotation;
            public Vector4 Scale;
            public Vector4 UvRect;
            public Vector4 Tint;
            public Vector4 Slices;
            public const int Stride = 96;
        }

        readonly Material _material;
        readonly Mesh _cube;
        readonly Texture2DArray _blank;
        readonly List<MaterialPropertyBlock> _blocks = new List<MaterialPropertyBlock>();

        /// <summary>
        /// Shared by every group's property block. It is null until the first non-empty Draw, and
        /// it is replaced rather than resized when a pass needs more records.
        /// </summary>
        GraphicsBuffer _buffer;

        /// <summary>Whether the cube and its shaders can run here. When false the caller falls back.</summary>
        public bool IsSupported { get; }

        /// <summary>Draws submitted in the last pass -- one per texture group that has instances.</summary>
        public int LastDrawCalls { get; private set; }

        /// <summary>Instances submitted in the last pass.</summary>
        public int LastInstanceCount { get; private set; }

        public VfxCubeRenderer()
        {
            var shader = Resources.Load<Shader>("IxdeZa/VoxelVfx");
            // A missing shader, batch mode, no instancing or no vertex-stage buffer support each
            // leave IsSupported false. The constructor then returns before creating anything, so
            // the material, mesh and blank texture all stay null.
            IsSupported = shader != null && shader.isSupported && SystemInfo.supportsInstancing
                          && SystemInfo.maxComputeBufferInputsVertex > 0 && !Application.isBatchMode;
            if (!IsSupported)
                return;

            _material = new Material(shader) { name = "Voxel VFX (runtime)", enableInstancing = true, hideFlags = HideFlags.DontSave };
            _cube = BuildCube();

            // A blank white texture stands in when the group names none.
            _blank = new Texture2DArray(1, 1, 1, TextureFormat.RGBA32, mipChain: false)
                { name = "Voxel VFX blank", hideFlags = HideFlags.DontSave };
            // One white texel goes into slice 0; Apply uploads it and drops the CPU copy, so the
            // array cannot be written again later.
            _blank.SetPixels32(new[] { new Color32(255, 255, 255, 255) }, 0);
            _blank.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        }

        /// <summary>Draws particle instances grouped by texture array; groups without instances are skipped.</summary>
        /// <param name="starts">First instance index of each group.</param>
        /// <param name="counts">Instances in each group.</param>
        public void Draw(List<Instance> instances, List<Texture2DArray> groups,
            List<int> starts, List<int> counts, Bounds bounds, Camera camera = null, int layer = 0, bool shadows = true)
        {
            // Reset before the early return so a skipped pass reports zero instead of the previous
            // pass's figures.
            LastDrawCalls = 0;
            LastInstanceCount = 0;
            if (!IsSupported || instances.Count == 0)
                return;

            // The buffer is sized for the whole list before upload. starts and counts must have at
            // least groups.Count entries, since both are indexed by group.
            EnsureCapacity(instances.Count);
            _buffer.SetData(instances, 0, 0, instances.Count);

            int batches = groups.Count;
            for (int i = 0; i < batches; i++)
            {
                // An empty group makes no draw and adds nothing to LastDrawCalls, but its index
                // still lines up with the block list.
                if (counts[i] <= 0)
                    continue;

                // Each group index keeps its own property block, created on first need and reused
                // on later passes; the list only grows.
                while (_blocks.Count <= i)
                    _blocks.Add(new MaterialPropertyBlock());
                var block = _blocks[i];
                block.SetBuffer(InstancesId, _buffer);
                // The offset tells the shader where group i's records begin in the shared buffer,
                // and the draw below covers counts[i] instances.
                block.SetInteger(OffsetId, starts[i]);
                // A null group entry falls back to the blank white array.
                block.SetTexture(MainTexId, groups[i] != null ? (Texture)groups[i] : _blank);

                var rp = new RenderParams(_material)
                {
                    worldBounds = bounds,
                    matProps = block,
                    shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On
                                                : UnityEngine.Rendering.ShadowCastingMode.Off,
                    receiveShadows = shadows,
                    layer = layer,
                    camera = camera
                };
                Graphics.RenderMeshPrimitives(in rp, _cube, 0, counts[i]);
                LastDrawCalls++;
            }
            // Counts every uploaded record, including any that no non-empty group covers.
            LastInstanceCount = instances.Count;
        }

        void EnsureCapacity(int count)
        {
            if (_buffer != null && _buffer.count >= count)
                return;

            // Capacity is a power of two no smaller than 256, so a request for 10 gets 256 and 300
            // gets 512, and slowly rising counts do not reallocate on every pass. The old contents
            // are not kept, because Draw uploads the full list straight afterwards.
            int capacity = Mathf.NextPowerOfTwo(Mathf.Max(256, count));
            _buffer?.Release();
            _buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity, Instance.Stride);
        }

        /// <summary>A unit cube centred on the origin, every face outward and each corner UVed.</summary>
        static Mesh BuildCube()
        {
            var vertices = new List<Vector3>(24);
            var normals = new List<Vector3>(24);
            var uvs = new List<Vector2>(24);
            var triangles = new List<int>(36);

            void Face(Vector3 normal, Vector3 up, Vector3 right)
            {
                // Each face adds its own four vertices, so faces share no corners and every vertex
                // carries its face's normal and a full 0..1 UV square. Six faces give 24 vertices
                // and 36 indices.
                int first = vertices.Count;
                // The face centre sits half a unit out along its normal, and right and up span the
                // unit square around it. For example, the forward face centres at (0, 0, 0.5).
                Vector3 center = normal * 0.5f;
                vertices.Add(center - right * 0.5f - up * 0.5f); uvs.Add(new Vector2(0f, 0f));
                vertices.Add(center + right * 0.5f - up * 0.5f); uvs.Add(new Vector2(1f, 0f));
                vertices.Add(center + right * 0.5f + up * 0.5f); uvs.Add(new Vector2(1f, 1f));
                vertices.Add(center - right * 0.5f + up * 0.5f); uvs.Add(new Vector2(0f, 1f));
                for (int i = 0; i < 4; i++)
                    normals.Add(normal);
                // Two triangles split the quad along the corner 0 to corner 2 diagonal; the index
                // order decides which side is the front.
                triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 1);
                triangles.Add(first); triangles.Add(first + 3); triangles.Add(first + 2);
            }

            Face(Vector3.forward, Vector3.up, Vector3.left);
            Face(Vector3.back, Vector3.up, Vector3.right);
            Face(Vector3.right, Vector3.up, Vector3.forward);
            Face(Vector3.left, Vector3.up, Vector3.back);
            Face(Vector3.up, Vector3.forward, Vector3.right);
            Face(Vector3.down, Vector3.back, Vector3.right);

            var mesh = new Mesh { name = "Voxel VFX cube", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // After upload the CPU copy is dropped, so script cannot read or edit the mesh
            // afterwards.
            mesh.UploadMeshData(markNoLongerReadable: true);
            return mesh;
        }

        public void Dispose()
        {
            // Nulling the field means a second Dispose skips the release.
            _buffer?.Release();
            _buffer = null;
            Destroy(_material);
            Destroy(_cube);
            Destroy(_blank);
        }

        static void Destroy(UnityEngine.Object resource)
        {
            // Unity's overloaded null check also treats already-destroyed objects as null. Fields
            // left null by an unsupported constructor, or destroyed elsewhere, are therefore
            // skipped.
            if (resource == null)
                return;
            // Object.Destroy is for play mode. Outside play mode, DestroyImmediate is used because
            // deferred destruction does not run in the editor.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(resource);
            else
                UnityEngine.Object.DestroyImmediate(resource);
        }
    }
}
