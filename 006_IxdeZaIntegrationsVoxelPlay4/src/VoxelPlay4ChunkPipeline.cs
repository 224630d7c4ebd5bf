/*
 * Paints chunks that Voxel Play is about to create ahead of time on thread pool workers. Each slot
 * owns a generator clone and a shadow chunk. Pump runs on the calling thread: it reads the
 * upcoming creations, fills free slots with prepared jobs and queues them. TryCommit is called for
 * a chunk being created and looks up its slot by key; it paints inline, waits or takes the
 * finished result, then commits it or returns false so the caller paints the legacy way. Slot
 * State moves Free to Queued to Running to Done and back to Free. Workers touch only State, the
 * job, Finished and the two interlocked counters; _byKey, _checking and the plain counters belong
 * to the calling thread. In check mode every TryCommit must be followed by Verify, which compares
 * and then frees the kept slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Integrations.VoxelPlay4
{
    // Preemptive chunk paint. Upcoming chunk creations are painted on pool workers with detached
    // generator clones into shadow chunks; when VoxelManager asks for a chunk, a finished result is
    // committed, a still queued job is painted inline, and a running one is waited for.
    // IXDEZA_CHUNK_PIPELINE=off disables the path; =check paints both ways without committing
    // and compares the worker result to the legacy path.
    internal sealed class VoxelPlay4ChunkPipeline : IDisposable
    {
        public enum PipelineMode { Off, On, Check }

        public const string Variable = "IXDEZA_CHUNK_PIPELINE";
        /// <summary>
        /// True only when the variable is unset or empty; assigning Mode clears it, and RestoreMode
        /// writes mode and flag back as a pair to undo such an assignment.
        /// </summary>
        public static bool ModeIsDefault { get; private set; } = string.IsNullOrEmpty(Environment.GetEnvironmentVariable(Variable));

        private static PipelineMode _mode = ReadMode();
        public static PipelineMode Mode { get { return _mode; } set { _mode = value; ModeIsDefault = false; } }
        public static void RestoreMode(PipelineMode mode, bool isDefault) { _mode = mode; ModeIsDefault = isDefault; }

        /// <summary>
        /// Plain counters changed without synchronization by Pump, TryCommit and Verify;
        /// worker-side counts go through the interlocked private fields below.
        /// </summary>
        public static long Commits;
        public static long LegacyPaints;
        public static long InlinePaints;
        public static long Waits;
        public static long WaitTicks;
        public static long Discarded;
        public static long Failures;
        public static long Uncommittable;
        public static long Scheduled;
        public static long CheckMismatches;
        private static long _workerPaints;
        private static long _workerTicks;
        public static long WorkerPaints { get { return Interlocked.Read(ref _workerPaints); } }
        public static long WorkerTicks { get { return Interlocked.Read(ref _workerTicks); } }

        public static void ResetCounters()
        {
            Commits = LegacyPaints = InlinePaints = Waits = WaitTicks = Discarded = Failures = Uncommittable = Scheduled = CheckMismatches = 0;
            Interlocked.Exchange(ref _workerPaints, 0);
            Interlocked.Exchange(ref _workerTicks, 0);
        }

        private static PipelineMode ReadMode()
        {
            // No knob means on; "0" or "off" disables the path, "check" compares without committing,
            // and any other value is on.
            string value = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(value)) return PipelineMode.On;
            // Trimmed first, so " off " disables the path; "0" must match exactly, while "off" and
            // "check" ignore case.
            value = value.Trim();
            if (value == "0" || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)) return PipelineMode.Off;
            if (string.Equals(value, "check", StringComparison.OrdinalIgnoreCase)) return PipelineMode.Check;
            return PipelineMode.On;
        }

        /// <summary>
        /// A positive IXDEZA_CHUNK_PIPELINE_WORKERS is capped at 16. A missing, non-numeric, zero
        /// or negative value falls back to a third of the cores, clamped to 1..6: 8 cores give 2,
        /// 24 give 6, and 2 give 0, raised to 1.
        /// </summary>
        public static int WorkerCount
        {
            get
            {
                int configured;
                if (int.TryParse(Environment.GetEnvironmentVariable("IXDEZA_CHUNK_PIPELINE_WORKERS"), out configured)
                    && configured > 0) return Math.Min(configured, 16);
                return Mathf.Clamp(Environment.ProcessorCount / 3, 1, 6);
            }
        }

        /// <summary>
        /// A reusable job holder. Key and Age mean something only while State is not Free. Callback
        /// is built once per slot and reused on every queueing.
        /// </summary>
        private sealed class Slot
        {
            public VoxelPlay4WaterAwareTerrain3DGenerator.DetachedPaint Job;
            public int State;
            public long Key;
            public int Age;
            public WaitCallback Callback;
            public readonly ManualResetEventSlim Finished = new ManualResetEventSlim(false);
        }

        private const int Free = 0, Queued = 1, Running = 2, Done = 3;

        private readonly VoxelPlay4WaterAwareTerrain3DGenerator _owner;
        private readonly VoxelPlayEnvironment _env;
        private readonly Slot[] _slots;
        /// <summary>
        /// Sized four positions per worker, so one Pump looks at most at workers * 4 upcoming
        /// creations.
        /// </summary>
        private readonly Vector3Int[] _peek;
        private bool _disposed;

        private readonly HashSet<long> _peekKeys = new HashSet<long>();
        // One slot per chunk position.
        private readonly Dictionary<long, Slot> _byKey = new Dictionary<long, Slot>();

        /// <summary>
        /// If building any clone or shadow chunk throws, Dispose destroys the ones already made
        /// (null slots are skipped) and the exception is rethrown.
        /// </summary>
        internal VoxelPlay4ChunkPipeline(VoxelPlay4WaterAwareTerrain3DGenerator owner, VoxelPlayEnvironment env, int workers)
        {
            _owner = owner; _env = env;
            _slots = new Slot[workers];
            _peek = new Vector3Int[workers * 4];
            try
            {
                for (int i = 0; i < workers; i++)
                {
                    Slot s = new Slot { Job = new VoxelPlay4WaterAwareTerrain3DGenerator.DetachedPaint { Clone = owner.CreateWorkerClone(), Shadow = VoxelPlay4WaterAwareTerrain3DGenerator.CreateShadowChunk() } };
                    s.Callback = delegate { RunOnWorker(s); };
                    _slots[i] = s;
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Divides by 16 and floors, so a chunk centre (40, 8, -8) gives chunk (2, 0, -1), the same
        /// key Pump builds from the peeked coordinate.
        /// </summary>
        private static long Key(Vector3d position)
        {
            int cx, cy, cz;
            FastMath.FloorToInt(position.x / 16.0, position.y / 16.0, position.z / 16.0, out cx, out cy, out cz);
            return Key(cx, cy, cz);
        }

        private static long Key(int x, int y, int z)
        {
            // Keeps the low 21 bits of each axis, so -1 becomes 0x1FFFFF, and coordinates exactly
            // 2^21 chunks apart share one key.
            return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);
        }

        private static void RunOnWorker(Slot slot)
        {
            // A worker that arrives after the Unity thread has taken the job back to paint inline must
            // not paint it a second time, or two writers share one array.
            if (Interlocked.CompareExchange(ref slot.State, Running, Queued) != Queued) return;
            Execute(slot);
        }

        private static void Execute(Slot slot)
        {
            // Done is written before Finished is set, so a thread woken from Wait, or Pump's Done
            // check, sees a finished job.
            long t0 = Stopwatch.GetTimestamp();
            VoxelPlay4WaterAwareTerrain3DGenerator.PaintDetached(slot.Job);
            Interlocked.Add(ref _workerTicks, Stopwatch.GetTimestamp() - t0);
            Interlocked.Increment(ref _workerPaints);
            Volatile.Write(ref slot.State, Done);
            slot.Finished.Set();
        }

        /// <summary>
        /// Returns true when the pipeline handled the chunk, with result set to CommitDetached's
        /// answer; false tells the caller to paint the legacy way. The key is removed first, so a
        /// slot is matched at most once.
        /// </summary>
        internal bool TryCommit(VoxelChunk chunk, out bool result)
        {
            result = false;
            if (_disposed) return false;
            Slot slot;
            if (!_byKey.TryGetValue(Key(chunk.position), out slot)) return false;
            _byKey.Remove(slot.Key);
            // If the worker is mid-paint we must not let the main thread touch the chunk's arrays;
            // a job that is still Queued is taken back and run here.
            if (Interlocked.CompareExchange(ref slot.State, Running, Queued) == Queued)
            {
                InlinePaints++;
                Execute(slot);
            }
            else if (Volatile.Read(ref slot.State) == Running)
            {
                long t0 = Stopwatch.GetTimestamp();
                slot.Finished.Wait();
                Waits++;
                WaitTicks += Stopwatch.GetTimestamp() - t0;
            }
            VoxelPlay4WaterAwareTerrain3DGenerator.DetachedPaint job = slot.Job;
            try
            {
                if (job.Failure != null)
                {
                    Failures++;
                    // Only the first four failures are logged; every one is counted.
                    if (Failures <= 4) Debug.LogWarning("IXDEZA_CHUNK_PIPELINE worker paint failed, painting legacy: " + job.Failure);
                    return false;
                }
                // A chunk VoxelManager removed out of band, or one repainted under different inputs,
                // is not the column the worker saw.
                if (!VoxelPlay4WaterAwareTerrain3DGenerator.CanCommitDetached(job, chunk) || Volatile.Read(ref job.PollutedSnapshot) != 0
                    || chunk.manager == null || !chunk.manager.creationQueue.Contains(chunk.position))
                {
                    Uncommittable++;
                    return false;
                }
                // Check mode returns false so the legacy paint still runs; the finally block keeps
                // the slot for Verify.
                if (Mode == PipelineMode.Check) return false;
                result = _owner.CommitDetached(job, chunk);
                Commits++;
                return true;
            }
            finally
            {
                // Runs on every return path. In check mode the slot is not freed here and stays in
                // _checking until Verify.
                job.Shadow.microVoxels = null;
                if (Mode != PipelineMode.Check) Release(slot);
                else _checking = slot;
            }
        }

        /// <summary>
        /// At most one slot is held between a check-mode TryCommit and the Verify that follows it.
        /// </summary>
        private Slot _checking;

        // Check mode commits nothing, so the legacy path runs with the worker result still attached.
        internal void Verify(VoxelChunk chunk, bool legacyResult)
        {
            Slot slot = _checking;
            _checking = null;
            // Nothing to compare when the last TryCommit kept no slot.
            if (slot == null) return;
            try
            {
                VoxelPlay4WaterAwareTerrain3DGenerator.DetachedPaint job = slot.Job;
                // Failed or mismatched-position jobs are skipped, but the finally block still
                // frees the slot.
                if (job.Failure != null || job.Position != chunk.position) return;
                // Indices with batched vegetation requests are left out of the comparison. Native
                // requests count whenever the chunk reference is set at all (ReferenceEquals);
                // project requests use the type's == operator.
                HashSet<int> deferred = new HashSet<int>();
                foreach (BatchedVegetationRequest request in job.NativeVegetation)
                    if (!ReferenceEquals(request.chunk, null)) deferred.Add(request.voxelIndex);
                foreach (BatchedVegetationRequest request in job.ProjectVegetation)
                    if (request.chunk != null) deferred.Add(request.voxelIndex);
                string mismatch = null;
                // Checks run in order (result, isAboveSurface, then voxels) and only the first
                // difference is reported. Result is compared only when the job needs no completion
                // check.
                if (!job.NeedsCompletionCheck && job.Result != legacyResult) mismatch = "result";
                else if (job.Shadow.isAboveSurface != chunk.isAboveSurface) mismatch = "isAboveSurface";
                else
                {
                    Voxel[] a = job.Shadow.voxels, b = chunk.voxels;
                    // Stops at the first index where type, opaque, content, water or color differ.
                    for (int i = 0; i < a.Length && mismatch == null; i++)
                        if (!deferred.Contains(i) && (a[i].typeIndex != b[i].typeIndex || a[i].opaque != b[i].opaque
                            || a[i].hasContent != b[i].hasContent || a[i].hasWater != b[i].hasWater || !a[i].color.Equals(b[i].color)))
                            mismatch = "voxel " + i;
                }
                if (mismatch != null)
                {
                    CheckMismatches++;
                    // Logs only the first eight mismatches.
                    if (CheckMismatches <= 8) Debug.LogError("IXDEZA_CHUNK_PIPELINE check mismatch at " + chunk.position + ": " + mismatch);
                }
            }
            finally
            {
                Release(slot);
            }
        }

        private void Release(Slot slot)
        {
            slot.Job.Shadow.microVoxels = null;
            // The event is reset before the slot becomes Free, so the next job's waiter blocks
            // until that job's Execute sets it.
            slot.Finished.Reset();
            Volatile.Write(ref slot.State, Free);
        }

        internal void Pump()
        {
            if (_disposed) return;
            // Finite worlds skip preemptive painting; a null world does not.
            if (_env.world != null && !_env.world.infinite) return;
            int count = _env.PeekUpcomingChunkCreations(_peek, _peek.Length);

            _peekKeys.Clear();
            for (int i = 0; i < count; i++)
                _peekKeys.Add(Key(_peek[i].x, _peek[i].y, _peek[i].z));

            // A finished job whose chunk has left the creation queue for long is discarded, so the
            // slot and its _byKey entry are not held forever.
            foreach (Slot s in _slots)
                if (s.State != Free && !_peekKeys.Contains(s.Key) && ++s.Age > 64 && Volatile.Read(ref s.State) == Done)
                {
                    // Age rises only in Pump calls where a non-free slot's key is missing from the
                    // peek list, not necessarily in a row. After the 65th such call a Done slot is
                    // dropped; Queued and Running slots keep aging but are not dropped.
                    _byKey.Remove(s.Key);
                    Discarded++;
                    Release(s);
                }

            for (int i = 0; i < count; i++)
            {
                long key = Key(_peek[i].x, _peek[i].y, _peek[i].z);
                // Positions that already have a slot are not scheduled twice.
                if (_byKey.ContainsKey(key)) continue;
                Slot s = null;
                for (int j = 0; j < _slots.Length; j++)
                    if (Volatile.Read(ref _slots[j].State) == Free) { s = _slots[j]; break; }
                // With no free slot left, the remaining peeked positions wait for a later Pump.
                if (s == null) return;
                // Chunk centre in world units: chunk (2, 0, -1) gives (40, 8, -8).
                Vector3d pos = new Vector3d(_peek[i].x * 16 + 8, _peek[i].y * 16 + 8, _peek[i].z * 16 + 8);
                // When preparation fails the slot stays Free and is offered to the next position.
                if (!_owner.PrepareDetached(s.Job, pos)) continue;
                s.Key = key;
                s.Age = 0;
                _byKey[key] = s;
                // Queued is published before queuing, so the worker's compare-exchange can claim
                // it.
                Volatile.Write(ref s.State, Queued);
                Scheduled++;
                // If the pool refuses the item, the job is painted here through the same claim
                // step.
                if (!ThreadPool.UnsafeQueueUserWorkItem(s.Callback, null)) RunOnWorker(s);
            }
        }

        internal void DropAll()
        {
            // The null check covers a constructor that failed partway.
            foreach (Slot s in _slots)
                if (s != null)
                {
                    // Only a job nobody began is taken back.
                    if (Interlocked.CompareExchange(ref s.State, Free, Queued) == Queued) s.Finished.Reset();
                    else
                    {
                        // Waiting here keeps Dispose from destroying a clone that a running paint
                        // still uses.
                        if (Volatile.Read(ref s.State) == Running) s.Finished.Wait();
                        // Done slots, and Running ones that just finished, are freed here.
                        if (s.State != Free) Release(s);
                    }
                }
            _byKey.Clear();
            _checking = null;
        }

        /// <summary>
        /// DropAll runs before _disposed is set, so running paints finish before their clones are
        /// destroyed. Later calls return at once, and Pump and TryCommit become no-ops.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            DropAll();
            _disposed = true;
            foreach (Slot s in _slots)
                if (s != null)
                {
                    if (s.Job.Clone != null) UnityEngine.Object.DestroyImmediate(s.Job.Clone);
                    if (s.Job.Shadow != null) UnityEngine.Object.DestroyImmediate(s.Job.Shadow.gameObject);
                    s.Finished.Dispose();
                }
        }
    }
}
