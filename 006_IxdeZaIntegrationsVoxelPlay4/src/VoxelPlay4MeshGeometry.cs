/*
 * Captures an immutable copy of a MeshCollider's mesh together with the chain of local poses from
 * the collider's transform up to a given root. Vertex, index, pose and topology limits reject
 * unusable input by returning false. The paid capture path charges every array to a
 * NativeStorageBudget.GrowingReservation before allocating it, and can also record per-submesh
 * layout. That strict metadata is what MatchesLiveSource needs: it re-reads the live mesh into a
 * NativeMeshValidationWorkspace with fixed capacities and compares values exactly. SameMesh and
 * SameCapturedRecipe compare two captures with no Unity access. The workspace must be initialized
 * with at least ValidationVertexCapacity and ValidationIndexCapacity, or live matching returns
 * false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4MeshGeometry
    {
        /// <summary>
        /// Null unless strict metadata was captured. Null makes MatchesLiveSource return false and
        /// ValidationIndexCapacity return 0.
        /// </summary>
        private readonly SubmeshFact[] _strictSubmeshes;

        internal readonly Vector3[] Vertices;
        /// <summary>
        /// All submeshes' triangle indices concatenated in submesh order, which MatchesLiveSource
        /// relies on when it walks them with a running offset.
        /// </summary>
        internal readonly int[] Indices;
        internal readonly bool Convex;
        internal readonly MeshColliderCookingOptions Cooking;
        /// <summary>
        /// Ordered root first and collider owner last, after the reversal at the end of the pose
        /// capture.
        /// </summary>
        internal readonly LocalPose[] Poses;
        /// <summary>
        /// Order-sensitive combination of convexity, cooking flags, every vertex and every index.
        /// SameMesh uses it only to reject quickly and still checks the full data.
        /// </summary>
        internal readonly int Hash;
        internal readonly Bounds SourceBounds;

        // Live Unity validation must fit both cooking inputs. Index counts are
        // checked per submesh, but some Unity APIs reject the max count as one
        // global destination capacity, so reserve for the largest submesh.
        internal int ValidationVertexCapacity => Vertices.Length;

        /// <summary>
        /// The largest single submesh, not the total. For example, submeshes with 36 and 12 indices
        /// need a capacity of 36.
        /// </summary>
        internal int ValidationIndexCapacity
        {
            get
            {
                int largest = 0;
                if (_strictSubmeshes != null)
                {
                    foreach (SubmeshFact submesh in _strictSubmeshes)
                    {
                        largest = Math.Max(largest, submesh.Count);
                    }
                }
                return largest;
            }
        }

        /// <summary>
        /// Only TryCaptureCore calls this, and only with at least three vertices, so vertices[0]
        /// exists for the bounds seed.
        /// </summary>
        private VoxelPlay4MeshGeometry(
            Vector3[] vertices,
            int[] indices,
            MeshCollider source,
            LocalPose[] poses,
            SubmeshFact[] strictSubmeshes = null)
        {
            Vertices = vertices;
            Indices = indices;
            Convex = source.convex;
            Cooking = source.cookingOptions;
            Poses = poses;
            _strictSubmeshes = strictSubmeshes;
            // Seeding with the first vertex and zero size keeps the origin out of the bounds
            // unless a vertex lies there.
            var bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 vertex in vertices) bounds.Encapsulate(vertex);
            SourceBounds = bounds;

            unchecked
            {
                // Multiplication binds tighter than XOR, so this is (convex hash * 397) ^ cooking.
                // A non-convex collider hashes false to 0 and starts from the cooking flags alone.
                // unchecked lets overflow wrap.
                int hash = Convex.GetHashCode() * 397 ^ (int)Cooking;
                foreach (Vector3 vertex in vertices) hash = hash * 397 ^ vertex.GetHashCode();
                foreach (int index in indices) hash = hash * 397 ^ index;
                Hash = hash;
            }
        }

        /// <summary>
        /// An unbudgeted capture without strict metadata, so its result can never pass
        /// MatchesLiveSource.
        /// </summary>
        public static bool TryCapture(
            MeshCollider source,
            Transform root,
            Vector3 rootScale,
            out VoxelPlay4MeshGeometry geometry)
        {
            return TryCaptureCore(source, root, rootScale, null, out geometry);
        }

        internal static bool TryCapturePaid(
            MeshCollider source,
            Transform root,
            Vector3 rootScale,
            NativeStorageBudget.GrowingReservation storage,
            out VoxelPlay4MeshGeometry geometry,
            bool strictMetadata = false)
        {
            // A null reservation throws rather than falling back to the unbudgeted path.
            return TryCaptureCore(source, root, rootScale,
                storage ?? throw new ArgumentNullException(nameof(storage)),
                out geometry, strictMetadata);
        }

        private static bool TryCaptureCore(
            MeshCollider source,
            Transform root,
            Vector3 rootScale,
            NativeStorageBudget.GrowingReservation storage,
            out VoxelPlay4MeshGeometry geometry,
            bool strictMetadata = false)
        {
            // geometry stays null on every false return. Charges already added to storage are not
            // removed by this method.
            geometry = null;
            Mesh mesh = source == null ? null : source.sharedMesh;
            // Accepts 3 to 16384 vertices in general, and 4 to 256 for convex colliders.
            if (mesh == null || !mesh.isReadable || mesh.vertexCount < 3 ||
                mesh.vertexCount > 0x4000 ||
                (source.convex && (mesh.vertexCount < 4 || mesh.vertexCount > 256)))
                return false;
            // The 256-submesh cap applies only to the paid path, bounding the strict-metadata
            // charge.
            if (root == null || storage != null && mesh.subMeshCount > 256) return false;

            // Account for the pose array before it is allocated.
            List<LocalPose> poses = null;
            LocalPose[] precommittedPoses = null;
            int depth = 0;
            if (storage == null)
            {
                poses = new List<LocalPose>();
            }
            else
            {
                // The first walk only counts the chain length so the pose array can be charged and
                // sized before any pose is read.
                int countedDepth = 0;
                for (Transform probe = source.transform;; probe = probe.parent)
                {
                    // Fails when root is not an ancestor, because the walk reaches null, or when
                    // the chain is longer than 64 transforms.
                    if (probe == null || countedDepth == 64) return false;
                    countedDepth++;
                    if (ReferenceEquals(probe, root)) break;
                }
                // 40 bytes per pose matches one LocalPose's two Vector3 fields and one Quaternion
                // field. For example, a collider one level below root gives depth 2 and a charge
                // of 40 + 80 = 120.
                storage.Add(checked(40L + 40L * countedDepth));
                precommittedPoses = new LocalPose[countedDepth];
            }
            for (Transform cursor = source.transform;; cursor = cursor.parent)
            {
                if (cursor == null || depth == 64) return false;
                // The root's own localScale is replaced by the caller's rootScale, and
                // MatchesLiveSource makes the same substitution.
                Vector3 localScale = ReferenceEquals(cursor, root)
                    ? rootScale
                    : cursor.localScale;
                Quaternion rotation = cursor.localRotation;
                // Rejects non-finite values and any scale axis whose magnitude is below 0.000001,
                // a near-zero scale.
                if (!Finite(localScale) ||
                    Mathf.Min(Mathf.Abs(localScale.x),
                        Mathf.Min(Mathf.Abs(localScale.y), Mathf.Abs(localScale.z))) <
                        0.000001f ||
                    !Finite(cursor.localPosition) ||
                    !Finite(new Vector3(rotation.x, rotation.y, rotation.z)) ||
                    float.IsNaN(rotation.w) || float.IsInfinity(rotation.w))
                    return false;
                var pose = new LocalPose(cursor.localPosition, rotation,
                    localScale);
                if (storage == null)
                {
                    poses.Add(pose);
                }
                else
                {
                    // Guards against the hierarchy changing between the counting walk and this
                    // walk.
                    if (depth >= precommittedPoses.Length) return false;
                    precommittedPoses[depth] = pose;
                }
                depth++;
                if (ReferenceEquals(cursor, root)) break;
            }
            if (storage == null)
            {
                // Reversed so Poses runs root first and owner last.
                poses.Reverse();
            }
            else
            {
                if (depth != precommittedPoses.Length) return false;
                Array.Reverse(precommittedPoses);
            }

            long totalIndexCount = 0;
            SubmeshFact[] strictSubmeshes = null;
            // Strict metadata is reachable only through TryCapturePaid, so storage is non-null
            // here.
            if (strictMetadata)
            {
                storage.Add(checked(40L + 16L * mesh.subMeshCount));
                strictSubmeshes = new SubmeshFact[mesh.subMeshCount];
            }
            for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                totalIndexCount += mesh.GetIndexCount(submesh);
                // The total index budget across all submeshes: 1536 (256 triangles) for convex
                // colliders and 12288 otherwise. The check is cumulative, so the submesh that
                // crosses the limit fails the capture.
                int maximum = source.convex ? 256 * 3 * 2 : 12288;
                if (totalIndexCount > maximum ||
                    mesh.GetTopology(submesh) != MeshTopology.Triangles) return false;
                if (strictSubmeshes != null)
                {
                    strictSubmeshes[submesh] = new SubmeshFact(
                        (int)mesh.GetIndexCount(submesh),
                        mesh.GetBaseVertex(submesh),
                        mesh.GetTopology(submesh));
                }
            }
            // A mesh whose submeshes are all empty is rejected.
            if (totalIndexCount == 0) return false;

            // Reserve the vertex array before the Unity accessor can
            // materialize it.
            if (storage != null)
            {
                // 12 bytes per Vector3. For example, 24 vertices are charged 40 + 288 = 328.
                storage.Add(checked(40L + 12L * mesh.vertexCount));
            }
            Vector3[] vertices = mesh.vertices;
            foreach (Vector3 vertex in vertices)
                if (!Finite(vertex)) return false;
            var indices = storage == null
                ? new List<int>((int)totalIndexCount)
                : null;
            if (storage != null)
            {
                // Charges the combined index array. The per-submesh copies below are charged
                // separately.
                storage.Add(checked(40L + 4L * totalIndexCount));
            }
            int[] preallocatedIndices = storage == null
                ? null
                : new int[(int)totalIndexCount];
            int indexWriteOffset = 0;
            for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                // Unity materializes the destination array before our code can
                // inspect it. Account for every exact submesh copy before that
                // uninspectable allocation.
                if (storage != null)
                {
                    storage.Add(checked(40L + 4L *
                        unchecked((long)mesh.GetIndexCount(submesh))));
                }
                int[] values = mesh.GetIndices(submesh);
                // Any triangle with zero area fails the capture, including one with a repeated
                // index.
                if (values.Length % 3 != 0) return false;
                for (int i = 0; i < values.Length; i += 3)
                    if (Vector3.Cross(vertices[values[i + 1]] - vertices[values[i]],
                            vertices[values[i + 2]] - vertices[values[i]]).sqrMagnitude == 0f)
                        return false;
                if (storage == null)
                {
                    indices.AddRange(values);
                }
                else
                {
                    // Guards against index counts changing between the counting loop and the copy.
                    if (values.Length >
                        preallocatedIndices.Length - indexWriteOffset) return false;
                    Array.Copy(values, 0, preallocatedIndices, indexWriteOffset,
                        values.Length);
                    indexWriteOffset += values.Length;
                }
            }
            if (storage != null)
            {
                // Requires the copies to fill the preallocated array exactly.
                if (indexWriteOffset != preallocatedIndices.Length) return false;
                // LocalPose and SubmeshFact are fixed runtime-only records.
                storage.Add(192L);
            }

            geometry = new VoxelPlay4MeshGeometry(
                vertices,
                storage == null ? indices.ToArray() : preallocatedIndices,
                source,
                storage == null ? poses.ToArray() : precommittedPoses,
                strictSubmeshes);
            return true;
        }

        /// <summary>
        /// Needs strict metadata. Checks cheap facts first, then vertex values, then each submesh's
        /// indices, then the pose chain, and returns false at the first difference.
        /// </summary>
        internal bool MatchesLiveSource(
            MeshCollider source,
            Transform root,
            Vector3 rootScale,
            NativeMeshValidationWorkspace workspace)
        {
            Mesh mesh = source == null ? null : source.sharedMesh;
            if (_strictSubmeshes == null || mesh == null || !mesh.isReadable ||
                mesh.vertexCount != Vertices.Length ||
                mesh.subMeshCount != _strictSubmeshes.Length ||
                source.convex != Convex ||
                source.cookingOptions != Cooking) return false;
            for (int submesh = 0; submesh < _strictSubmeshes.Length; submesh++)
            {
                if ((long)mesh.GetIndexCount(submesh) !=
                        _strictSubmeshes[submesh].Count ||
                    mesh.GetBaseVertex(submesh) !=
                        _strictSubmeshes[submesh].BaseVertex ||
                    mesh.GetTopology(submesh) !=
                        _strictSubmeshes[submesh].Topology) return false;
            }
            // Checked before any Unity call fills the lists, so an undersized workspace is
            // rejected before it can grow.
            if (!workspace.Fits(Vertices.Length, ValidationIndexCapacity)) return false;

            mesh.GetVertices(workspace.Vertices);
            // Unity may grow these managed lists as it fills them. Reject
            // anything outside the prepared capacities before value checks.
            if (!workspace.Fits(Vertices.Length, ValidationIndexCapacity) ||
                workspace.Vertices.Count != Vertices.Length) return false;
            for (int index = 0; index < Vertices.Length; index++)
            {
                // Vector3.Equals compares components exactly, unlike Vector3 ==, which tolerates
                // small differences.
                if (!Vertices[index].Equals(workspace.Vertices[index])) return false;
            }

            // offset runs through the concatenated Indices in the same submesh order that capture
            // used.
            int offset = 0;
            for (int submesh = 0; submesh < _strictSubmeshes.Length; submesh++)
            {
                int expectedCount = _strictSubmeshes[submesh].Count;
                if (!workspace.Fits(Vertices.Length, expectedCount) ||
                    (long)mesh.GetIndexCount(submesh) != expectedCount) return false;
                mesh.GetIndices(workspace.Indices, submesh, true);
                if (!workspace.Fits(Vertices.Length, expectedCount) ||
                    workspace.Indices.Count != expectedCount ||
                    expectedCount > Indices.Length - offset) return false;
                for (int index = 0; index < expectedCount; index++)
                {
                    if (Indices[offset++] != workspace.Indices[index]) return false;
                }
            }
            // Every stored index must be consumed, so the stored and live index totals match
            // exactly.
            if (offset != Indices.Length) return false;

            // Capture stores the owner first and the immutable root last.
            int expectedPoseIndex = Poses.Length - 1;
            for (Transform cursor = source.transform;; cursor = cursor.parent)
            {
                if (cursor == null || expectedPoseIndex < 0) return false;
                Vector3 localScale = ReferenceEquals(cursor, root) ? rootScale : cursor.localScale;
                if (!cursor.localPosition.Equals(Poses[expectedPoseIndex].Position) ||
                    !cursor.localRotation.Equals(Poses[expectedPoseIndex].Rotation) ||
                    !localScale.Equals(Poses[expectedPoseIndex].Scale))
                    return false;
                expectedPoseIndex--;
                // Matches only when the root is reached at pose index 0, so a longer or shorter
                // chain fails.
                if (ReferenceEquals(cursor, root)) return expectedPoseIndex == -1;
            }
        }

        /// <summary>
        /// Compares convexity, cooking flags, vertices and indices only. Poses, bounds and submesh
        /// layout are left to SameCapturedRecipe.
        /// </summary>
        internal bool SameMesh(VoxelPlay4MeshGeometry other)
        {
            if (Hash != other.Hash || Convex != other.Convex ||
                Cooking != other.Cooking || Vertices.Length != other.Vertices.Length ||
                Indices.Length != other.Indices.Length) return false;
            for (int i = 0; i < Vertices.Length; i++)
                if (!Vertices[i].Equals(other.Vertices[i])) return false;
            for (int i = 0; i < Indices.Length; i++)
                if (Indices[i] != other.Indices[i]) return false;
            return true;
        }

        /// <summary>
        /// Compares a whole captured recipe: the geometry, the submesh layout, the source bounds
        /// and every pose from owner to root.
        /// </summary>
        internal bool SameCapturedRecipe(VoxelPlay4MeshGeometry other)
        {
            // other is checked for null before SameMesh, which dereferences it.
            if (other == null || !SameMesh(other) || !SourceBounds.Equals(other.SourceBounds) ||
                (_strictSubmeshes == null) != (other._strictSubmeshes == null) ||
                Poses.Length != other.Poses.Length) return false;
            if (_strictSubmeshes != null)
            {
                if (_strictSubmeshes.Length != other._strictSubmeshes.Length) return false;
                for (int i = 0; i < _strictSubmeshes.Length; i++)
                    if (_strictSubmeshes[i].Count != other._strictSubmeshes[i].Count ||
                        _strictSubmeshes[i].BaseVertex != other._strictSubmeshes[i].BaseVertex ||
                        _strictSubmeshes[i].Topology != other._strictSubmeshes[i].Topology) return false;
            }
            for (int i = 0; i < Poses.Length; i++)
                if (!Poses[i].Position.Equals(other.Poses[i].Position) ||
                    !Poses[i].Rotation.Equals(other.Poses[i].Rotation) ||
                    !Poses[i].Scale.Equals(other.Poses[i].Scale)) return false;
            return true;
        }

        /// <summary>
        /// Rejects NaN and both infinities on any axis.
        /// </summary>
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
        /// <summary>
        /// Per-submesh layout recorded at capture, so MatchesLiveSource can detect a changed
        /// submesh split even when the flattened indices look the same.
        /// </summary>
        private readonly struct SubmeshFact
        {
            internal readonly int Count;
            internal readonly uint BaseVertex;
            internal readonly MeshTopology Topology;

            internal SubmeshFact(int count, uint baseVertex, MeshTopology topology)
            {
                Count = count;
                BaseVertex = baseVertex;
                Topology = topology;
            }
        }

        internal readonly struct LocalPose
        {
            public readonly Vector3 Position;
            public readonly Vector3 Scale;
            public readonly Quaternion Rotation;

            public LocalPose(
                Vector3 position,
                Quaternion rotation,
                Vector3 scale)
            {
                Position = position;
                Rotation = rotation;
                Scale = scale;
            }
        }
    }

    // A single-threaded capture session owns reusable live-validation lists.
    // Dispose is part of that session, not an authority-exit release.
    internal sealed class NativeMeshValidationWorkspace : IDisposable
    {
        /// <summary>
        /// Refilled by Unity's GetVertices and GetIndices during MatchesLiveSource, so their
        /// contents are valid only until the next fill.
        /// </summary>
        internal List<Vector3> Vertices;
        internal List<int> Indices;

        private int _vertexCapacity;
        private int _indexCapacity;

        /// <summary>
        /// A List created with a capacity argument starts with exactly that capacity, which Fits
        /// depends on.
        /// </summary>
        internal void Initialize(int vertices, int indices)
        {
            _vertexCapacity = vertices;
            _indexCapacity = indices;
            Vertices = new List<Vector3>(vertices);
            Indices = new List<int>(indices);
        }

        /// <summary>
        /// A capacity that no longer equals the prepared value means a list grew while being
        /// filled, so the workspace no longer fits and matching fails.
        /// </summary>
        internal bool Fits(int vertices, int indices)
        {
            return Vertices != null && Indices != null &&
                vertices <= _vertexCapacity && indices <= _indexCapacity &&
                Vertices.Capacity == _vertexCapacity &&
                Indices.Capacity == _indexCapacity;
        }

        public void Dispose()
        {
            // After Dispose, Fits returns false until Initialize runs again.
            Vertices?.Clear();
            Indices?.Clear();
            Vertices = null;
            Indices = null;
        }
    }
}
