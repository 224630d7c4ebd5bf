/*
 * Captures the greedy-mesher object graph of one VoxelPlay meshing thread and later proves, by
 * reference identity, that none of it was swapped out. Prepare checks struct sizes and field
 * profiles, then captures the two borrowed roots (collider and navigation). It then captures the
 * 16 lit and 16 AO graphs, creating any missing graph only after growing the parent reservation
 * for it. The Require methods re-walk those captured references and throw
 * InvalidOperationException on any mismatch. The HasObserved methods read quad contents, and Clear
 * drops every reference so that every later check fails.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Captures and verifies the greedy mesher graphs of a VoxelPlay meshing thread,
    /// reserving capacity for any graph that has to be created first.
    /// </summary>
    internal sealed class NativeWorkerGreedyScratch
    {
        internal const long InitialBytes = 118560L;
        /// <summary>
        /// Reservation that Prepare grows before VoxelPlay allocates a missing graph, and that
        /// RequireGenerationReady grows again on each call.
        /// </summary>
        private IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation _parent;
        private VoxelPlay.MeshingThread _mesher;
        private VoxelPlay.VoxelPlayGreedyMesherLit[] _lit;
        private VoxelPlay.VoxelPlayGreedyMesherLitAO[] _ao;
        /// <summary>
        /// _instances and _slices hold one entry per graph (32), while _sliceObjects and _quads
        /// hold one per graph and slice, at index graph * 96 + dir.
        /// </summary>
        private object[] _instances;
        private Array[] _slices;
        private Array[] _quads;
        private object[] _sliceObjects;
        /// <summary>
        /// Field handles resolved and validated by Prepare; the Require methods reuse them to
        /// re-read the live references.
        /// </summary>
        private FieldInfo _litSlices, _aoSlices, _litQuads, _aoQuads;
        private bool _prepared, _cleared;
        // graph index is q * 2 + kind (even lit, odd AO); bit i set means this Prepare created graph i.
        private uint _ownedGraphs;
        private VoxelPlay.VoxelPlayEnvironment _environment;
        /// <summary>
        /// Entry 0 is the collider root and entry 1 the navigation root, which stays null when
        /// navigation is off. Slice objects and quad arrays are flattened as root * 96 + dir.
        /// </summary>
        private VoxelPlay.VoxelPlayGreedyMesher[] _borrowedRoots;
        private Array[] _borrowedSlices;
        private object[] _borrowedObjects;
        private VoxelPlay.Quad[][] _borrowedQuads;
        private FieldInfo _borrowedSlicesField, _borrowedQuadsField, _borrowedCountField;
        private FieldInfo _colliderFlag, _navFlag;
        private bool _colliders, _navigation;
        // bit 0 collider root, bit 1 navigation root; a set bit means every
        // quad of that root was zero when it was captured.
        private uint _pristineBorrowed;

        /// <summary>
        /// Only stores the references; nothing is validated until Prepare runs.
        /// </summary>
        internal NativeWorkerGreedyScratch(IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation parent, VoxelPlay.MeshingThread mesher, VoxelPlay.VoxelPlayEnvironment environment)
        {
            _parent = parent;
            _mesher = mesher;
            _environment = environment;
        }

        /// <summary>
        /// Pads stride * count up to a multiple of 8 and adds 32; for example A(16, 256) = 32 +
        /// 4096 = 4128, and A(28, 256) = 32 + 7168 = 7200. Overflow throws OverflowException
        /// through checked.
        /// </summary>
        private static long A(int stride, int count) { return checked(32L + ((((long)stride * (long)count) + 7L) & ~7L)); }
        /// <summary>
        /// Every identity or shape check funnels through here, so any mismatch surfaces as
        /// InvalidOperationException.
        /// </summary>
        private static void Need(bool value) { if (!value) throw new InvalidOperationException("Worker base greedy scratch identity or shape changed."); }
        /// <summary>
        /// Accepts only an instance field declared directly on the type, with exactly the expected
        /// field type, and backed by the runtime FieldInfo class; anything else throws
        /// NotSupportedException.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type expected)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || field.DeclaringType != type || field.IsStatic || field.FieldType != expected || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo")
                throw new NotSupportedException("Worker greedy constructor field profile changed.");
            return field;
        }

        /// <summary>
        /// One-shot: a second call or a call after Clear fails the first Need. The flags must be
        /// read before CaptureBorrowed, which depends on _navigation, and the graphs are captured
        /// last, followed by a full RequireCurrent.
        /// </summary>
        internal void Prepare()
        {
            Need(!_prepared && !_cleared && _parent != null && _mesher != null);
            // Requires a 64-bit process and fixed unmanaged sizes of 16, 28 and 4 bytes, matching
            // the strides used in the reservation arithmetic below.
            if (IntPtr.Size != 8 || UnsafeUtility.SizeOf<VoxelPlay.QuadFull>() != 16 || UnsafeUtility.SizeOf<VoxelPlay.QuadFullAO>() != 28
                || UnsafeUtility.SizeOf<VoxelPlay.Quad>() != 4 || UnsafeUtility.SizeOf<Color32>() != 4)
                throw new NotSupportedException("Worker greedy typed constructor layout is not qualified.");
            // Counts instance fields and an estimated metadata size across ten types. Every field
            // must use the runtime FieldInfo class, have a name of 64 characters or fewer and a
            // non-pointer type.
            int fields = 6; long metadata = 0;
            foreach (Type type in new[] { typeof(NativeWorkerGreedyScratch), typeof(VoxelPlay.VoxelPlayGreedyMesherLit), typeof(VoxelPlay.VoxelPlayGreedyMesherLitAO), typeof(VoxelPlay.VoxelPlayGreedySliceLit), typeof(VoxelPlay.VoxelPlayGreedySliceLitAO), typeof(VoxelPlay.QuadFull), typeof(VoxelPlay.QuadFullAO), typeof(VoxelPlay.VoxelPlayGreedyMesher), typeof(VoxelPlay.VoxelPlayGreedySlice), typeof(VoxelPlay.Quad) })
            {
                FieldInfo[] actual = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                try
                {
                    fields = checked(fields + actual.Length); metadata = checked(metadata + 16 + 8L * actual.Length);
                    foreach (FieldInfo info in actual) Need(info.GetType().FullName == "System.Reflection.RuntimeFieldInfo" && info.Name.Length <= 64 && !info.FieldType.IsPointer);
                    // The 28 is this class's own instance-field count, so adding or removing a
                    // field here makes Prepare throw until this number is changed too.
                    int expected = type == typeof(NativeWorkerGreedyScratch) ? 28 : type == typeof(VoxelPlay.Quad) ? 4 : type == typeof(VoxelPlay.QuadFull) ? 7 : type == typeof(VoxelPlay.QuadFullAO) ? 10 : type == typeof(VoxelPlay.VoxelPlayGreedyMesherLit) || type == typeof(VoxelPlay.VoxelPlayGreedyMesherLitAO) || type == typeof(VoxelPlay.VoxelPlayGreedyMesher) ? 1 : 2;
                    Need(actual.Length == expected);
                }
                finally { Array.Clear(actual, 0, actual.Length); }
            }
            // With the expected counts, fields = 6 + 58 = 64 and metadata = 10 * 16 + 8 * 58 =
            // 624, both within these limits.
            Need(fields <= 96 && metadata <= 4096);
            foreach (Type type in new[] { typeof(VoxelPlay.QuadFull), typeof(VoxelPlay.QuadFullAO) })
            {
                Need(type.IsValueType && type.IsLayoutSequential);
                foreach (string name in new[] { "x", "y", "w", "h" }) Field(type, name, typeof(byte));
                Field(type, "color", typeof(Color32)); Field(type, "textureIndex", typeof(int));
            }
            Field(typeof(VoxelPlay.QuadFull), "light", typeof(float));
            foreach (string name in new[] { "l0", "l1", "l2", "l3" }) Field(typeof(VoxelPlay.QuadFullAO), name, typeof(float));
            _litSlices = Field(typeof(VoxelPlay.VoxelPlayGreedyMesherLit), "slicesFull", typeof(VoxelPlay.VoxelPlayGreedySliceLit[]));
            _aoSlices = Field(typeof(VoxelPlay.VoxelPlayGreedyMesherLitAO), "slicesFull", typeof(VoxelPlay.VoxelPlayGreedySliceLitAO[]));
            _litQuads = Field(typeof(VoxelPlay.VoxelPlayGreedySliceLit), "qq", typeof(VoxelPlay.QuadFull[]));
            _aoQuads = Field(typeof(VoxelPlay.VoxelPlayGreedySliceLitAO), "qq", typeof(VoxelPlay.QuadFullAO[]));
            Field(typeof(VoxelPlay.VoxelPlayGreedySliceLit), "qqCount", typeof(int));
            Field(typeof(VoxelPlay.VoxelPlayGreedySliceLitAO), "qqCount", typeof(int));
            Need(typeof(VoxelPlay.Quad).IsValueType && typeof(VoxelPlay.Quad).IsLayoutSequential);
            foreach (string name in new[] { "x", "y", "w", "h" })
                Field(typeof(VoxelPlay.Quad), name, typeof(byte));
            _borrowedSlicesField = Field(typeof(VoxelPlay.VoxelPlayGreedyMesher), "slices", typeof(VoxelPlay.VoxelPlayGreedySlice[]));
            _borrowedQuadsField = Field(typeof(VoxelPlay.VoxelPlayGreedySlice), "qq", typeof(VoxelPlay.Quad[]));
            _borrowedCountField = Field(typeof(VoxelPlay.VoxelPlayGreedySlice), "qqCount", typeof(int));
            _colliderFlag = Field(typeof(VoxelPlay.MeshingThread), "enableColliders", typeof(bool));
            _navFlag = Field(typeof(VoxelPlay.MeshingThread), "enableNavMesh", typeof(bool));
            Need(_environment != null);
            // The thread's own flags must agree with the environment; they are rechecked in
            // RequireBorrowedCurrent and RequireGenerationReady.
            _colliders = (bool)_colliderFlag.GetValue(_mesher); _navigation = (bool)_navFlag.GetValue(_mesher);
            Need(_environment.enableColliders == _colliders && _environment.enableNavMesh == _navigation);
            CaptureBorrowed();
            _lit = _mesher.greedyMesherLit; _ao = _mesher.greedyMesherLitAO;
            // Exactly 16 entries of each kind are required, which gives 32 graphs and fits the 32
            // bits of _ownedGraphs.
            Need(_lit != null && _ao != null && _lit.GetType() == typeof(VoxelPlay.VoxelPlayGreedyMesherLit[])
                && _ao.GetType() == typeof(VoxelPlay.VoxelPlayGreedyMesherLitAO[]) && _lit.Length == 16 && _ao.Length == 16);
            // 3 * 1024 = 32 graphs * 96 slices.
            _instances = new object[32]; _slices = new Array[32]; _sliceObjects = new object[3 * 1024]; _quads = new Array[3 * 1024];
            for (int q = 0; q < 16; q++) for (int kind = 0; kind < 2; kind++)
            {
                int graph = q * 2 + kind; object current = kind == 0 ? (object)_lit[q] : _ao[q];
                if (current == null)
                {
                    // Reserve the 96-entry slices array plus every slice object
                    // and its 256-quad array before VoxelPlay creates the graph.
                    int quadStride = kind == 0 ? 16 : 28;
                    long quadBytes = checked(32L + A(quadStride, 256));
                    // For lit, quadBytes = 32 + 4128 = 4160, so the total is 24 + 800 + 96 * 4160
                    // = 400184. For AO, quadBytes = 7232 and the total is 695096.
                    _parent.Add(checked(24 + A(8, 96) + 96L * quadBytes));
                    // The ownership bit is set before creation, so only graphs this call created
                    // are later scanned by HasObservedOwnedQuads.
                    _ownedGraphs |= 1u << graph;
                    current = kind == 0 ? (object)_mesher.GetGreedyLit(q) : _mesher.GetGreedyLitAO(q);
                }
                _instances[graph] = current; CaptureGraph(graph, kind, current);
            }
            // _prepared must be set first, because RequireCurrent itself requires it.
            _prepared = true; RequireCurrent();
        }

        private void CaptureBorrowed()
        {
            // The collider root is always required; the navigation root exists
            // exactly when navigation meshes are enabled.
            _borrowedRoots = new[] { _mesher.greedyCollider, _mesher.greedyNavMesh };
            _borrowedSlices = new Array[2]; _borrowedObjects = new object[2 * 96]; _borrowedQuads = new VoxelPlay.Quad[2 * 96][];
            Need(_borrowedRoots[0] != null && (_navigation ? _borrowedRoots[1] != null : _borrowedRoots[1] == null));
            for (int root = 0; root < 2; root++)
            {
                VoxelPlay.VoxelPlayGreedyMesher current = _borrowedRoots[root];
                if (current == null) continue;
                Need(current.GetType() == typeof(VoxelPlay.VoxelPlayGreedyMesher) && (root == 0 || _borrowedRoots[0] != current));
                // Each root must expose exactly 96 slices of the exact base slice type.
                Array slices = (Array)_borrowedSlicesField.GetValue(current); Need(slices != null && slices.GetType() == typeof(VoxelPlay.VoxelPlayGreedySlice[]) && slices.Length == 96);
                _borrowedSlices[root] = slices; bool checkedPristine = true;
                for (int dir = 0; dir < 96; dir++)
                {
                    int index = root * 96 + dir; object slice = slices.GetValue(dir);
                    Need(slice != null && slice.GetType() == typeof(VoxelPlay.VoxelPlayGreedySlice));
                    // Each slice needs its own 256-quad array and a zero qqCount at capture time.
                    VoxelPlay.Quad[] quads = (VoxelPlay.Quad[])_borrowedQuadsField.GetValue(slice); Need(quads != null && quads.GetType() == typeof(VoxelPlay.Quad[]) && quads.Length == 256 && (int)_borrowedCountField.GetValue(slice) == 0);
                    // Rejects any slice object or quad array that is shared with an earlier index
                    // in either root. This is quadratic, up to 192 entries.
                    for (int previous = 0; previous < index; previous++) Need(slice != _borrowedObjects[previous] && quads != _borrowedQuads[previous]);
                    _borrowedObjects[index] = slice; _borrowedQuads[index] = quads;
                    // The root counts as pristine only if all 96 * 256 quads have x, y, w and h
                    // equal to zero.
                    foreach (VoxelPlay.Quad q in quads) if (q.x != 0 || q.y != 0 || q.w != 0 || q.h != 0) checkedPristine = false;
                }
                if (checkedPristine) _pristineBorrowed |= 1u << root;
            }
        }

        /// <summary>
        /// Checks identity only, not quad contents. The environment flags, both roots, each root's
        /// slices array, every slice object and every quad array must be the same references that
        /// were captured.
        /// </summary>
        private void RequireBorrowedCurrent()
        {
            Need(_environment != null && _environment.enableColliders == _colliders && _environment.enableNavMesh == _navigation
                && _mesher.greedyCollider == _borrowedRoots[0] && _mesher.greedyNavMesh == _borrowedRoots[1]);
            for (int root = 0; root < 2; root++)
            {
                VoxelPlay.VoxelPlayGreedyMesher current = _borrowedRoots[root];
                if (current == null) continue;
                Need(_borrowedSlicesField.GetValue(current) == _borrowedSlices[root]);
                for (int dir = 0; dir < 96; dir++)
                {
                    int index = root * 96 + dir; object slice = _borrowedSlices[root].GetValue(dir);
                    Need(slice == _borrowedObjects[index] && _borrowedQuadsField.GetValue(slice) == _borrowedQuads[index]);
                }
            }
        }

        /// <summary>
        /// Records the slices array, each slice object and each 256-quad array of graph i. The
        /// array type and element type are chosen by kind.
        /// </summary>
        private void CaptureGraph(int i, int kind, object current)
        {
            Need(current != null && current.GetType() == (kind == 0 ? typeof(VoxelPlay.VoxelPlayGreedyMesherLit) : typeof(VoxelPlay.VoxelPlayGreedyMesherLitAO)));
            Array slices = (Array)(kind == 0 ? _litSlices : _aoSlices).GetValue(current);
            Need(slices != null && slices.GetType() == (kind == 0 ? typeof(VoxelPlay.VoxelPlayGreedySliceLit[]) : typeof(VoxelPlay.VoxelPlayGreedySliceLitAO[])) && slices.Length == 96);
            _slices[i] = slices;
            for (int dir = 0; dir < 96; dir++)
            {
                int index = i * 96 + dir; object slice = slices.GetValue(dir);
                Need(slice != null && slice.GetType() == (kind == 0 ? typeof(VoxelPlay.VoxelPlayGreedySliceLit) : typeof(VoxelPlay.VoxelPlayGreedySliceLitAO)));
                Array quads = (Array)(kind == 0 ? _litQuads : _aoQuads).GetValue(slice);
                Need(quads != null && quads.GetType() == (kind == 0 ? typeof(VoxelPlay.QuadFull[]) : typeof(VoxelPlay.QuadFullAO[])) && quads.Length == 256);
                _sliceObjects[index] = slice; _quads[index] = quads;
            }
        }

        /// <summary>
        /// Full identity walk: the two root arrays, all 32 graph instances, their slices arrays,
        /// and all 3072 slice objects and quad arrays.
        /// </summary>
        internal void RequireCurrent()
        {
            Need(_prepared && !_cleared && _mesher != null && _mesher.greedyMesherLit == _lit && _mesher.greedyMesherLitAO == _ao);
            RequireBorrowedCurrent();
            for (int i = 0; i < 32; i++)
            {
                int kind = i & 1; object current = kind == 0 ? (object)_lit[i / 2] : _ao[i / 2];
                Need(current == _instances[i] && (kind == 0 ? _litSlices : _aoSlices).GetValue(current) == _slices[i]);
                for (int dir = 0; dir < 96; dir++)
                    Need(_slices[i].GetValue(dir) == _sliceObjects[i * 96 + dir] && (kind == 0 ? _litQuads : _aoQuads).GetValue(_sliceObjects[i * 96 + dir]) == _quads[i * 96 + dir]);
            }
        }

        /// <summary>
        /// A lighter check than RequireCurrent. It compares the roots and the 32 graph instances
        /// but walks no slices.
        /// </summary>
        internal void RequireCallbackRoots()
        {
            Need(_prepared && !_cleared && _mesher != null && _mesher.greedyMesherLit == _lit && _mesher.greedyMesherLitAO == _ao);
            Need((object)_environment != null && _environment.enableColliders == _colliders && _environment.enableNavMesh == _navigation
                && _mesher.greedyCollider == _borrowedRoots[0] && _mesher.greedyNavMesh == _borrowedRoots[1]);
            for (int graph = 0; graph < 16; graph++) Need(_lit[graph] == _instances[graph * 2] && _ao[graph] == _instances[graph * 2 + 1]);
        }

        /// <summary>
        /// Reports true as soon as any graph this instance created has a nonzero w in element 0 of
        /// any slice. Graphs that already existed are never inspected.
        /// </summary>
        internal bool HasObservedOwnedQuads()
        {
            RequireCurrent();
            for (int i = 0; i < 32; i++) if ((_ownedGraphs & (1u << i)) != 0)
                for (int dir = 0; dir < 96; dir++) { Array q = _quads[i * 96 + dir]; if ((i & 1) == 0 ? ((VoxelPlay.QuadFull[])q)[0].w != 0 : ((VoxelPlay.QuadFullAO[])q)[0].w != 0) return true; }
            return false;
        }

        /// <summary>
        /// boundaryExpiry is compared with Stopwatch.GetTimestamp, so it is in Stopwatch ticks. The
        /// deadline is tested at entry, before each group of 32 slices (dir 0, 32 and 64 per root)
        /// and once more at the end.
        /// </summary>
        internal void RequireGenerationReady(long boundaryExpiry)
        {
            Need(_prepared && !_cleared && _parent != null);
            if (Stopwatch.GetTimestamp() >= boundaryExpiry)
                throw new TimeoutException("Borrowed greedy generation boundary expired before scalar snapshot.");
            // Every call grows the parent reservation by another 64 * 128 = 8192 bytes before any
            // checks run.
            _parent.Add(64 * 128);
            RequireCurrent();
            Need((bool)_colliderFlag.GetValue(_mesher) == _colliders && (bool)_navFlag.GetValue(_mesher) == _navigation);
            for (int root = 0; root < 2; root++) if (_borrowedRoots[root] != null)
                for (int dir = 0; dir < 96; dir++)
                {
                    if ((dir & 31) == 0 && Stopwatch.GetTimestamp() >= boundaryExpiry)
                        throw new TimeoutException("Borrowed greedy scalar snapshot exceeded generation boundary.");
                    // Every borrowed slice must still report qqCount == 0.
                    Need((int)_borrowedCountField.GetValue(_borrowedObjects[root * 96 + dir]) == 0);
                }
            if (Stopwatch.GetTimestamp() >= boundaryExpiry)
                throw new TimeoutException("Borrowed greedy scalar snapshot exceeded generation boundary.");
        }

        /// <summary>
        /// Returns false unless the collider root was pristine when captured. Otherwise it returns
        /// true on the first collider quad that has both w and h nonzero.
        /// </summary>
        internal bool HasObservedBorrowedColliderQuads()
        {
            RequireCurrent();
            if ((_pristineBorrowed & 1u) == 0) return false;
            // Indices 0 to 95 of _borrowedQuads belong to root 0, the collider root.
            for (int dir = 0; dir < 96; dir++) for (int quad = 0; quad < 256; quad++) { VoxelPlay.Quad value = _borrowedQuads[dir][quad]; if (value.w != 0 && value.h != 0) return true; }
            return false;
        }

        /// <summary>
        /// Terminal state: with _cleared set and the references dropped, Prepare and every Require
        /// method fail their first check.
        /// </summary>
        internal void Clear()
        {
            _parent = null; _mesher = null; _lit = null; _ao = null; _instances = null; _slices = null; _sliceObjects = null; _quads = null;
            _litSlices = _aoSlices = _litQuads = _aoQuads = null; _cleared = true; _ownedGraphs = _pristineBorrowed = 0;
            _environment = null; _borrowedRoots = null; _borrowedSlices = null; _borrowedObjects = null; _borrowedQuads = null;
            _borrowedSlicesField = _borrowedQuadsField = _borrowedCountField = _colliderFlag = _navFlag = null;
        }
    }
}
