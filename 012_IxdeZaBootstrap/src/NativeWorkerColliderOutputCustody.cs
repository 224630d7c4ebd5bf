/*
 * Records a one-time snapshot of every pooled voxel chunk's collider, filter, transform and
 * prepared collider mesh, then re-checks the environment and those rows against it each time a
 * caller asks. Capture must run first. RequireCurrent re-validates it, and BeginUploads,
 * AdmitReadyChunk and EndUploads bracket a window in which only admitted chunks may change their
 * collider state. Every check runs against a Stopwatch deadline passed in as the operation value.
 * Any failure sets a faulted flag that blocks later checks and admissions. RequireSafeDisposal and
 * ClearAfterRetirement cover teardown.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using VoxelPlay;
using Unity.Collections.LowLevel.Unsafe;

namespace IxdeZa.Bootstrap
{
    internal sealed class NativeWorkerColliderOutputCustody
    {
        /// <summary>
        /// One row per pool slot. The Before fields and MayChange are filled only inside an upload
        /// window.
        /// </summary>
        private struct Row
        {
            internal VoxelChunk Chunk; internal MeshCollider Collider; internal MeshFilter Filter; internal Transform Transform; internal Mesh Prepared; internal Mesh BeforeAssigned; internal int Index; internal bool BeforeEnabled; internal bool MayChange;
        }
        private readonly VoxelPlayEnvironment _environment; private readonly WorldDefinition _world; private readonly MeshingThread _mesher;
        private readonly VoxelChunk[] _pool; private readonly FieldInfo _poolField; private FieldInfo _rootField, _preparedField, _loadField;
        private Transform _root; private Transform _worldRoot; private Row[] _rows; private int _loaded; private int _maximum;
        /// <summary>
        /// _entered is true between BeginUploads and EndUploads. Once _faulted is set,
        /// RequireCurrent and AdmitReadyChunk refuse to run.
        /// </summary>
        private bool _captured, _entered, _faulted; private long _operation;
        /// <summary>
        /// Returns a checked byte figure of 65568 plus 56 per row, so 100 rows quote 71168. It
        /// first requires a 64-bit process, a 56-byte Row and a count from 1 to 3000.
        /// </summary>
        internal static long Quote(int count) { Need(IntPtr.Size == 8 && UnsafeUtility.SizeOf<Row>() == 56 && count > 0 && count <= 3000); return checked(65568L + 56L * count); }
        internal NativeWorkerColliderOutputCustody(VoxelPlayEnvironment environment, MeshingThread mesher, VoxelChunk[] pool, FieldInfo poolField)
        { _environment = environment; _world = environment.world; _mesher = mesher; _pool = pool; _poolField = poolField; }
        private static void Need(bool value) { if (!value) throw new InvalidOperationException("Worker collider prepared-reuse custody changed or is unsupported."); }
        /// <summary>
        /// The operation value is an absolute Stopwatch timestamp deadline, not a duration.
        /// </summary>
        private void TimeCheck() { if (Stopwatch.GetTimestamp() >= _operation) throw new TimeoutException("Collider custody observation exceeded its original bounded scan."); }
        internal void Capture(long operation)
        {
            _operation = operation;
            try
            {
                TimeCheck();
                // Capture runs only once, and only on one exact engine version string on a
                // non-mobile platform.
                Need(!_captured && Application.unityVersion == "6000.6.4f1" && !Application.isMobilePlatform);
                // Guards the field layout that Quote's size arithmetic relies on.
                Need(typeof(Row).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Length == 9 && typeof(NativeWorkerColliderOutputCustody).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Length <= 32);
                _rootField = NativeBoundaryLayout.ContextField("chunksRoot",typeof(Transform)); _loadField = NativeBoundaryLayout.ContextField("chunksPoolLoadIndex",typeof(int));
                _preparedField = typeof(VoxelChunk).GetField("preparedColliderMesh", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                Need(_preparedField != null && _preparedField.FieldType == typeof(Mesh) && _preparedField.GetType().FullName == "System.Reflection.RuntimeFieldInfo");
                _root = (Transform)_rootField.GetValue(_environment); _worldRoot = _environment.worldRoot; _loaded = (int)_loadField.GetValue(_environment); _maximum = _environment.maxChunks;
                Header();
                _rows = new Row[_pool.Length];
                for (int index = 0; index < _pool.Length; index++)
                {
                    // Checking the deadline every 32 slots, rather than on every slot, keeps the
                    // bounded scan cheap.
                    if ((index & 31) == 0) TimeCheck();
                    VoxelChunk chunk = _pool[index];
                    // A reference-null slot is allowed only at or beyond the pool load index.
                    if ((object)chunk == null) { Need(index >= _loaded); continue; }
                    // The overloaded != also rejects chunks that Unity has destroyed.
                    Need(chunk != null && chunk.GetType() == typeof(VoxelChunk) && chunk.poolIndex == index && chunk.mc != null && chunk.mf != null);
                    Row row = new Row { Chunk=chunk, Collider=chunk.mc, Filter=chunk.mf, Transform=chunk.transform, Prepared=(Mesh)_preparedField.GetValue(chunk), Index=index };
                    Need(row.Prepared != null && row.Transform != null && row.Transform.parent == _root && row.Collider.transform == row.Transform && row.Filter.transform == row.Transform);
                    // A pairwise scan over earlier rows, so each chunk, collider, filter and
                    // prepared mesh belongs to one slot only. The cost is quadratic, so the
                    // deadline is checked every 256 steps.
                    for (int before=0; before<index; before++)
                    {
                        if ((before & 255) == 0) TimeCheck();
                        if ((object)_rows[before].Chunk != null) Need(row.Chunk != _rows[before].Chunk && row.Collider != _rows[before].Collider && row.Filter != _rows[before].Filter && row.Prepared != _rows[before].Prepared);
                    }
                    _rows[index] = row;
                }
                // Confirms that the just-built rows match live state before the snapshot is marked
                // captured.
                CheckRows(false, false);
                TimeCheck(); _captured = true;
            }
            catch { _faulted = true; throw; }
        }
        private void Header()
        {
            // The environment must be disabled, in server mode, with colliders on and navmesh off,
            // and no live meshing thread. Pool, load index, roots and chunk count must all still
            // equal the captured values.
            Need(_environment != null && _environment.world == _world && !_environment.enabled && _environment.isServerMode && !_environment.multiThreadGeneration && _environment.enableColliders && !_environment.enableNavMesh && _poolField.GetValue(_environment) == _pool && _pool.Length == _maximum && _maximum <= 3000 && _environment.maxChunks == _maximum && _loaded >= 0 && _loaded <= _pool.Length && (int)_loadField.GetValue(_environment) == _loaded && _root != null && _worldRoot != null && _rootField.GetValue(_environment) == _root && _environment.worldRoot == _worldRoot && _root.parent == _worldRoot && (_mesher.meshGenerationThread == null || !_mesher.meshGenerationThread.IsAlive));
        }
        private void CheckRows(bool disposing,bool compareUnmarked)
        {
            for (int i = 0; i < _rows.Length; i++)
            {
                if ((i & 31) == 0) TimeCheck();
                Row row = _rows[i]; Need((object)_pool[i] == row.Chunk);
                if ((object)row.Chunk == null) continue;
                // Only during disposal may a row's chunk be destroyed, and then its collider and
                // filter must be destroyed too.
                if (disposing && row.Chunk == null) { Need(row.Collider == null && row.Filter == null); continue; }
                // Filters must carry no shared mesh and chunks no navmesh. The prepared mesh may
                // be destroyed only when disposing.
                Need(row.Chunk != null && row.Collider != null && row.Filter != null && row.Transform != null && row.Chunk.poolIndex == row.Index && row.Chunk.mc == row.Collider && row.Chunk.mf == row.Filter && row.Chunk.transform == row.Transform && row.Transform.parent == _root && row.Collider.transform == row.Transform && row.Filter.transform == row.Transform && _preparedField.GetValue(row.Chunk) == row.Prepared && (disposing || row.Prepared != null) && (object)row.Filter.sharedMesh == null && (object)row.Chunk.navMesh == null);
                // A collider holds either nothing or exactly its chunk's prepared mesh.
                Mesh assigned = row.Collider.sharedMesh; Need((object)assigned == null || (object)assigned == row.Prepared);
                // Outside disposal, a collider is enabled exactly when it has a mesh. With
                // compareUnmarked, rows that were never admitted as may-change must equal their
                // BeginUploads snapshot.
                if (!disposing) { Need(row.Collider.enabled == ((object)assigned != null)); if (compareUnmarked && !row.MayChange) Need((object)assigned == row.BeforeAssigned && row.Collider.enabled == row.BeforeEnabled); }
            }
        }
        internal void RequireCurrent(long operation) { try { Need(_captured && !_faulted && !_entered); _operation = operation; TimeCheck(); Header(); CheckRows(false,false); TimeCheck(); } catch { _faulted = true; throw; } }
        internal void BeginUploads(long operation)
        {
            RequireCurrent(operation);
            // Snapshots each live row's collider mesh and enabled flag and clears MayChange, so
            // EndUploads can detect unadmitted changes.
            for (int index=0; index<_rows.Length; index++) { if((index & 31)==0) TimeCheck(); if((object)_rows[index].Chunk!=null){_rows[index].BeforeAssigned=_rows[index].Collider.sharedMesh;_rows[index].BeforeEnabled=_rows[index].Collider.enabled;_rows[index].MayChange=false;}}
            TimeCheck(); _entered = true;
        }
        /// <summary>
        /// Admission needs an open, unfaulted window and the exact chunk stored at its pool index.
        /// A false mayChange leaves an earlier true mark in place.
        /// </summary>
        internal void AdmitReadyChunk(VoxelChunk chunk,bool mayChange)
        { Need(_entered && !_faulted && (object)chunk != null); int index=chunk.poolIndex; Need(index>=0 && index<_rows.Length && (object)_rows[index].Chunk==chunk); if(mayChange)_rows[index].MayChange=true; }
        internal void EndUploads()
        {
            // Without an open window this does nothing. Otherwise the window closes even when
            // validation throws.
            if (!_entered) return;
            try { TimeCheck(); Header(); CheckRows(false,true); TimeCheck(); }
            catch { _faulted = true; throw; }
            finally { _entered = false; }
        }
        /// <summary>
        /// Closes the window and faults the instance without validating anything.
        /// </summary>
        internal void AbortValidationWindow() { _entered=false; _faulted=true; }
        internal void RequireSafeDisposal()
        {
            Need(_captured);
            // Sets its own two-second deadline instead of taking one from the caller.
            _operation = checked(Stopwatch.GetTimestamp() + 2L * Stopwatch.Frequency);
            TimeCheck();
            Header(); CheckRows(true,false); TimeCheck();
        }
        internal void ClearAfterRetirement()
        {
            if (_rows!=null)
            {
                // The overloaded == on a non-null reference passes only when Unity has already
                // destroyed that prepared mesh.
                foreach(Row row in _rows) if ((object)row.Prepared!=null) Need(row.Prepared==null);
                Array.Clear(_rows,0,_rows.Length);
            }
            _rows=null; _root=_worldRoot=null; _entered=false; _captured=false; _faulted=true;
        }
    }
}
