/*
 * Finds a character's child mesh renderers and merges groups of them into skinned meshes. Each
 * former part becomes a bone weighted 1 to its own transform, so the merged geometry still follows
 * animated parts. IxdeZaPropBatchBuilder does the grouping. The parts it merges are hidden with
 * forceRenderingOff and shown again when they leave a group or when merging is released. A
 * hierarchy hash is checked on a staggered 10-frame cycle, and a rebuild runs only when the hash
 * changes or a hidden part has reappeared. When the global batching switch is off, everything is
 * undone.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Replaces a character's rigid per-part mesh renderers with skinned merged meshes.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(10000)]
    public sealed class IxdeZaRigidPartMerger : MonoBehaviour
    {
        public const string MergedObjectName = "IxdeZaMergedParts";
        /// <summary>
        /// Once built, each instance hashes its hierarchy only on one frame out of every 10.
        /// </summary>
        private const int CheckEveryFrames = 10;
        /// <summary>
        /// Padding on each side of the merged renderer's bounds.
        /// </summary>
        private const float BoundsMargin = 0.75f;

        private readonly List<MeshRenderer> _scan = new List<MeshRenderer>();
        /// <summary>
        /// Renderers this component has hidden; each one is restored before it is dropped from the
        /// list.
        /// </summary>
        private readonly List<MeshRenderer> _hidden = new List<MeshRenderer>();
        private readonly HashSet<MeshRenderer> _hiddenSet = new HashSet<MeshRenderer>();
        /// <summary>
        /// Holder objects, reused by index across rebuilds.
        /// </summary>
        private readonly List<Merged> _merged = new List<Merged>();
        private readonly IxdeZaPropBatchBuilder _builder = new IxdeZaPropBatchBuilder();
        /// <summary>
        /// Hierarchy hash at the last rebuild.
        /// </summary>
        private ulong _signature;
        private bool _built;
        private int _phase;

        /// <summary>
        /// Static scratch lists shared by every instance and by the public BuildSkinned. They are
        /// reused to avoid allocation on each build, so builds must not overlap.
        /// </summary>
        private static readonly List<Vector3> s_positions = new List<Vector3>();
        private static readonly List<Vector3> s_normals = new List<Vector3>();
        private static readonly List<Vector3> s_partPositions = new List<Vector3>();
        private static readonly List<Vector3> s_partNormals = new List<Vector3>();
        private static readonly List<Vector2> s_uv0 = new List<Vector2>();
        private static readonly List<Vector2> s_uv1 = new List<Vector2>();
        private static readonly List<Vector2> s_partUv = new List<Vector2>();
        private static readonly List<Color32> s_colours = new List<Color32>();
        private static readonly List<Color32> s_partColours = new List<Color32>();
        private static readonly List<int> s_indices = new List<int>();
        private static readonly List<int> s_partIndices = new List<int>();

        public int MergedPartCount => _hidden.Count;
        public int MergedRendererCount => _merged.Count;

        /// <summary>
        /// Returns the existing merger when there is one, so repeated calls never add a second
        /// component.
        /// </summary>
        public static IxdeZaRigidPartMerger Attach(GameObject character)
        {
            var merger = character.GetComponent<IxdeZaRigidPartMerger>();
            return merger != null ? merger : character.AddComponent<IxdeZaRigidPartMerger>();
        }

        private void Awake()
        {
            // Masking the sign bit keeps the hash non-negative, so each instance gets a phase of 0
            // to 9 and checks are spread across frames.
            _phase = (GetHashCode() & int.MaxValue) % CheckEveryFrames;
        }

        private void LateUpdate()
        {
            if (!IxdeZaStaticPropBatcher.Enabled)
            {
                if (_built) Release();
                return;
            }
            // Until the first build, every frame goes on to build.
            if (_built && (Time.frameCount + _phase) % CheckEveryFrames != 0) return;
            ulong signature = Signature();
            // A rebuild also runs when a hidden part was destroyed or something turned its
            // rendering back on.
            if (_built && signature == _signature && !HiddenPartShown()) return;
            Rebuild(signature);
        }

        /// <summary>
        /// Recomputes the merged meshes immediately.
        /// </summary>
        public void Refresh()
        {
            // Skips the frame throttle and the hash comparison.
            if (IxdeZaStaticPropBatcher.Enabled && isActiveAndEnabled) Rebuild(Signature());
        }

        private void OnDestroy() => Release();

        /// <summary>
        /// Hashes every child mesh renderer, inactive ones included. Each step folds in the
        /// builder's signature for the renderer, its active state and its parent's hash, so
        /// toggling or reparenting a part changes the result.
        /// </summary>
        private ulong Signature()
        {
            GetComponentsInChildren(true, _scan);
            ulong hash = 14695981039346656037ul;
            foreach (MeshRenderer candidate in _scan)
            {
                hash = IxdeZaPropBatchBuilder.RendererSignature(candidate, hash);
                Transform parent = candidate.transform.parent;
                hash = (hash ^ (ulong)(candidate.gameObject.activeInHierarchy ? 29L : 31L)) * 1099511628211ul;
                hash = (hash ^ (uint)(parent != null ? parent.GetHashCode() : 37)) * 1099511628211ul;
            }
            return hash;
        }

        private bool HiddenPartShown()
        {
            // A destroyed entry counts as shown, which forces a rebuild that drops it.
            foreach (MeshRenderer renderer in _hidden)
                if (renderer == null || !renderer.forceRenderingOff) return true;
            return false;
        }

        /// <summary>
        /// Groups the renderers, builds one merged object per group that is worth merging, trims
        /// unused holders, and then swaps which renderers are hidden.
        /// </summary>
        private void Rebuild(ulong signature)
        {
            _signature = signature;
            _built = true;
            Transform root = transform;
            _builder.Begin(root.worldToLocalMatrix);
            GetComponentsInChildren(true, _scan);
            foreach (MeshRenderer candidate in _scan) _builder.Add(candidate);

            // A renderer is consumed when any group with two or more sources contains it.
            var consumed = new HashSet<MeshRenderer>();
            foreach (var pair in _builder.Groups)
                if (pair.Value.Sources.Count >= 2)
                    foreach (MeshRenderer source in pair.Value.Sources) consumed.Add(source);
            int groupIndex = 0;
            Matrix4x4 rootToWorld = root.localToWorldMatrix;
            foreach (var pair in _builder.Groups)
            {
                // A group with one source would save no draw calls, so it stays as it is unless
                // its renderer is hidden because another of its submeshes is merged.
                if (pair.Value.Sources.Count < 2 &&
                    (pair.Value.Sources.Count == 0 || !consumed.Contains(pair.Value.Sources[0]))) continue;
                // Holders are reused in group order and created only when more groups need one.
                if (groupIndex == _merged.Count) _merged.Add(CreateMerged());
                Merged merged = _merged[groupIndex++];
                BuildSkinned(pair.Value, merged, rootToWorld);
                pair.Key.ApplyTo(merged.Renderer);
                merged.Object.layer = pair.Key.Layer;
                foreach (MeshRenderer source in pair.Value.Sources) consumed.Add(source);
            }

            // Holders left over from an earlier, larger build are destroyed from the end.
            for (int i = _merged.Count - 1; i >= groupIndex; i--)
            {
                DestroyMerged(_merged[i]);
                _merged.RemoveAt(i);
            }

            // Renderers no longer consumed get their rendering back; this must happen before
            // _hidden is cleared, or they would stay hidden.
            foreach (MeshRenderer renderer in _hidden)
                if (renderer != null && !consumed.Contains(renderer)) renderer.forceRenderingOff = false;
            _hidden.Clear();
            _hiddenSet.Clear();
            foreach (MeshRenderer renderer in consumed)
            {
                renderer.forceRenderingOff = true;
                _hidden.Add(renderer);
                _hiddenSet.Add(renderer);
            }
        }

        /// <summary>
        /// The holder is parented without keeping its world position, so it sits at the root's
        /// local origin; its mesh is a separate object that DestroyMerged frees.
        /// </summary>
        private Merged CreateMerged()
        {
            GameObject holder = new GameObject(MergedObjectName);
            holder.transform.SetParent(transform, false);
            var merged = new Merged
            {
                Object = holder,
                Renderer = holder.AddComponent<SkinnedMeshRenderer>()
            };
            merged.Mesh = new Mesh { name = MergedObjectName };
            // With offscreen updating off, culling relies on localBounds, which is why those
            // bounds are padded.
            merged.Renderer.updateWhenOffscreen = false;
            merged.Renderer.skinnedMotionVectors = false;
            // One bone per vertex matches the single weights that BuildSkinned writes.
            merged.Renderer.quality = SkinQuality.Bone1;
            return merged;
        }

        /// <summary>
        /// Builds one mesh from a group, with each part bound to its own bone. Parts and Sources
        /// are paired by index, so Sources needs at least as many entries as Parts.
        /// </summary>
        public static void BuildSkinned(IxdeZaPropBatchBuilder.Group group, Mesh target,
            Matrix4x4 rootToWorld, out Transform[] bones)
        {
            s_positions.Clear(); s_normals.Clear(); s_uv0.Clear(); s_uv1.Clear();
            s_colours.Clear(); s_indices.Clear();
            int partCount = group.Parts.Count;
            bones = new Transform[partCount];
            Matrix4x4[] bindPoses = new Matrix4x4[partCount];
            // Attribute presence is the union over all parts. A part that lacks an attribute gets
            // filler values, so every array stays in step with the vertex count.
            bool hasNormals = false, hasUv1 = false, hasColours = false;
            foreach (CombineInstance part in group.Parts)
            {
                hasNormals |= part.mesh.HasVertexAttribute(VertexAttribute.Normal);
                hasUv1 |= part.mesh.HasVertexAttribute(VertexAttribute.TexCoord1);
                hasColours |= part.mesh.HasVertexAttribute(VertexAttribute.Color);
            }
            var weightBone = new List<byte>();
            var weights = new List<BoneWeight1>();
            for (int i = 0; i < partCount; i++)
            {
                CombineInstance source = group.Parts[i];
                Mesh mesh = source.mesh;
                bones[i] = group.Sources[i].transform;
                // The bind pose treats merged vertices as being in the root's local space and maps
                // them into the bone's local space at build time. Skinning then reproduces the
                // original position and follows the part when it moves.
                bindPoses[i] = bones[i].worldToLocalMatrix * rootToWorld;
                Matrix4x4 matrix = source.transform;
                int vertexOffset = s_positions.Count;
                mesh.GetVertices(s_partPositions);
                int count = s_partPositions.Count;
                // Vertices are baked through the part's matrix; normals go through MultiplyVector
                // and are renormalized in case the matrix scales.
                foreach (Vector3 position in s_partPositions) s_positions.Add(matrix.MultiplyPoint3x4(position));
                if (hasNormals)
                {
                    mesh.GetNormals(s_partNormals);
                    if (s_partNormals.Count == count)
                        foreach (Vector3 normal in s_partNormals) s_normals.Add(matrix.MultiplyVector(normal).normalized);
                    else for (int n = 0; n < count; n++) s_normals.Add(Vector3.up);
                }
                mesh.GetUVs(0, s_partUv);
                // A UV set whose length differs from the vertex count is replaced with zeros.
                if (s_partUv.Count == count) s_uv0.AddRange(s_partUv);
                else for (int n = 0; n < count; n++) s_uv0.Add(Vector2.zero);
                if (hasUv1)
                {
                    mesh.GetUVs(1, s_partUv);
                    if (s_partUv.Count == count) s_uv1.AddRange(s_partUv);
                    else for (int n = 0; n < count; n++) s_uv1.Add(Vector2.zero);
                }
                if (hasColours)
                {
                    mesh.GetColors(s_partColours);
                    if (s_partColours.Count == count) s_colours.AddRange(s_partColours);
                    else for (int n = 0; n < count; n++) s_colours.Add(new Color32(255, 255, 255, 255));
                }
                // Takes only the part's own submesh and shifts its indices past the vertices
                // already added; every part ends up in submesh 0.
                mesh.GetIndices(s_partIndices, source.subMeshIndex);
                foreach (int index in s_partIndices) s_indices.Add(index + vertexOffset);
                for (int n = 0; n < count; n++)
                {
                    // Every vertex of part i gets one weight of 1 on bone i.
                    weightBone.Add(1);
                    weights.Add(new BoneWeight1 { boneIndex = i, weight = 1f });
                }
            }
            target.Clear();
            // For example, 70,000 vertices need 32-bit indices, because 16-bit indices reach only
            // 65,536 vertices.
            target.indexFormat = s_positions.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
            target.SetVertices(s_positions);
            if (hasNormals) target.SetNormals(s_normals);
            target.SetUVs(0, s_uv0);
            if (hasUv1) target.SetUVs(1, s_uv1);
            if (hasColours) target.SetColors(s_colours);
            target.SetIndices(s_indices, MeshTopology.Triangles, 0, calculateBounds: true);
            // Temp native arrays are freed by the using blocks right after the upload.
            using (NativeArray<byte> perVertex = new NativeArray<byte>(weightBone.ToArray(), Allocator.Temp))
            using (NativeArray<BoneWeight1> oneWeights = new NativeArray<BoneWeight1>(weights.ToArray(), Allocator.Temp))
                target.SetBoneWeights(perVertex, oneWeights);
            target.bindposes = bindPoses;
            target.RecalculateBounds();
        }

        private void BuildSkinned(IxdeZaPropBatchBuilder.Group group, Merged merged, Matrix4x4 rootToWorld)
        {
            // The bone array and root are set while no mesh is attached, then the rebuilt mesh is
            // attached.
            BuildSkinned(group, merged.Mesh, rootToWorld, out Transform[] bones);
            merged.Renderer.sharedMesh = null;
            merged.Renderer.bones = bones;
            merged.Renderer.rootBone = transform;
            merged.Renderer.sharedMesh = merged.Mesh;
            Bounds bounds = merged.Mesh.bounds;
            // Expand adds 1.5 to the size, which is 0.75 on each side, so parts can move from
            // their bind positions before being culled.
            bounds.Expand(BoundsMargin * 2f);
            merged.Renderer.localBounds = bounds;
        }

        /// <summary>
        /// Shows every hidden part and destroys every holder; clearing _built makes the next
        /// enabled LateUpdate build from scratch.
        /// </summary>
        private void Release()
        {
            foreach (MeshRenderer renderer in _hidden)
                if (renderer != null) renderer.forceRenderingOff = false;
            _hidden.Clear();
            _hiddenSet.Clear();
            foreach (Merged merged in _merged) DestroyMerged(merged);
            _merged.Clear();
            _built = false;
        }

        private static void DestroyMerged(Merged merged)
        {
            // The mesh is not a component of the holder, so it has to be destroyed separately;
            // Destroy takes effect at the end of the frame.
            if (merged.Mesh != null) Destroy(merged.Mesh);
            if (merged.Object != null) Destroy(merged.Object);
        }

        private sealed class Merged
        {
            public GameObject Object;
            public SkinnedMeshRenderer Renderer;
            public Mesh Mesh;
        }
    }
}
