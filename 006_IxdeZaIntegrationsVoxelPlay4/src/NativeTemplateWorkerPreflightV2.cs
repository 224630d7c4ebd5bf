/*
 * Decodes a received template body against the backend's current frozen content registry, turns it
 * into an execution plan, asks the backend to prepare a native mutation, and captures owned
 * digests of the prepared payloads. It then requires that each projected write matches the plan's
 * write target at the same ordinal, and that its before-hash equals the hash of the read target at
 * that coordinate. Thread, frame and both deadlines are rechecked after every stage. On success
 * one preflight owns the plan, mutation, projected payloads, a metadata reservation and, through
 * the input overload, the taken input. Its list views recheck thread, disposal, frame, deadlines
 * and registry identity on every access, and Dispose releases everything once, on the creating
 * thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Prepares a worker's one typed read view and its exact native-owned WNP2
    /// projections under a non-resettable owner identity, frame and deadline.
    /// </summary>
    internal sealed class NativeTemplateWorkerPreflightV2 : IDisposable
    {
        private NativeDeadline _callerDeadline;
        private NativeDeadline _phaseDeadline;
        private VoxelPlay4Backend _backend;
        private NativeTemplateExecutionPlanV2 _plan;
        private IPreparedVoxelMutation _mutation;
        private NativeOwnedPreparedPayloadBatchV2 _projected;
        /// <summary>
        /// Doubles as the liveness flag: null means disposed, and RequireCurrent and Dispose test
        /// it before touching any other field.
        /// </summary>
        private IDisposable _metadata;
        /// <summary>
        /// Set only by the input overload of Prepare after construction; otherwise null, which
        /// Dispose tolerates.
        /// </summary>
        private NativeTemplateWorkerInputV2 _input;
        private readonly OwnedView<NativeChunkHash> _reads;
        private readonly OwnedView<ChunkCoord> _writes;
        private readonly OwnedView<NativePreparedDigestV2> _projectedWrites;
        /// <summary>
        /// Captured when the instance is built; RequireRoot compares every access, including
        /// disposal, against this thread.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Captured during construction, so the preflight is usable only within the frame in which
        /// Prepare built it.
        /// </summary>
        private readonly int _frame = Time.frameCount;

        /// <summary>
        /// Adopts already-validated resources without checking them; Prepare calls it only after
        /// every fence has passed.
        /// </summary>
        private NativeTemplateWorkerPreflightV2(NativeDeadline caller, NativeDeadline phase,
            VoxelPlay4Backend backend, NativeTemplateExecutionPlanV2 plan,
            IPreparedVoxelMutation mutation, NativeOwnedPreparedPayloadBatchV2 projected,
            IDisposable metadata)
        {
            _callerDeadline = caller;
            _phaseDeadline = phase;
            _backend = backend;
            _plan = plan;
            _mutation = mutation;
            _projected = projected;
            _metadata = metadata;
            // The lambdas read the owner's fields at each access rather than capturing the lists,
            // so after Dispose a view cannot reach freed data; RequireCurrent throws before the
            // null plan is read.
            _reads = new OwnedView<NativeChunkHash>(
                this,
                owner => owner._plan.ReadTargets);
            _writes = new OwnedView<ChunkCoord>(
                this,
                owner => owner._plan.WriteTargets);
            _projectedWrites = new OwnedView<NativePreparedDigestV2>(
                this,
                owner => owner._projected);
        }

        /// <summary>
        /// Returns the long-lived view rather than a copy, so a caller who keeps it still gets the
        /// owner checks on every later call.
        /// </summary>
        public IReadOnlyList<NativeChunkHash> ReadTargets
        {
            get
            {
                RequireCurrent();
                return _reads;
            }
        }

        public IReadOnlyList<ChunkCoord> WriteTargets
        {
            get
            {
                RequireCurrent();
                return _writes;
            }
        }

        public IReadOnlyList<NativePreparedDigestV2> ProjectedWrites
        {
            get
            {
                RequireCurrent();
                return _projectedWrites;
            }
        }
        /// <summary>
        /// Checks only the thread, so Dispose and iterator disposal still work after the frame has
        /// moved on or a deadline has expired.
        /// </summary>
        void RequireRoot()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread)
                throw new InvalidOperationException(
                    "V2 worker preflight belongs to its native owner thread.");
        }

        /// <summary>
        /// The disposal test comes before the registry comparison, because Dispose clears _backend
        /// and _plan and the comparison would otherwise dereference null.
        /// </summary>
        void RequireCurrent()
        {
            RequireRoot();
            if (_metadata == null) throw new ObjectDisposedException(nameof(NativeTemplateWorkerPreflightV2));
            if (Time.frameCount != _frame) throw new InvalidOperationException("V2 worker preflight changed frame.");
            if (_callerDeadline.IsExpired || _phaseDeadline.IsExpired) throw new TimeoutException("V2 worker preflight deadline expired.");
            if (!ReferenceEquals(_backend.Content, _plan.Content)) throw new InvalidOperationException("V2 worker preflight changed its frozen native registry.");
        }

        /// <summary>
        /// Static form used inside Prepare before any instance exists; unlike RequireCurrent it
        /// does not compare registries.
        /// </summary>
        static void Check(int thread, int frame, NativeDeadline caller, NativeDeadline phase)
        {
            if (Thread.CurrentThread.ManagedThreadId != thread || Time.frameCount != frame)
                throw new InvalidOperationException(
                    "V2 worker preflight changed native owner thread or frame.");

            if (caller.IsExpired || phase.IsExpired)
                throw new TimeoutException("V2 worker preflight deadline expired.");
        }

        static NativeTemplateWorkerPreflightV2 Prepare(byte[] body, VoxelPlay4Backend backend,
            NativeStorageBudget budget, NativeDeadline deadline)
        {
            if (body == null || backend == null || budget == null || deadline == null) throw new ArgumentNullException();

            int createdThread = Thread.CurrentThread.ManagedThreadId;
            int createdFrame = Time.frameCount;
            // The caller's remaining budget, capped at a fixed 2 s preflight ceiling.
            NativeDeadline phase = new NativeDeadline(Stopwatch.GetTimestamp,
                Stopwatch.Frequency, deadline.Remaining,
                TimeSpan.FromSeconds(2d));
            // Runs before any reservation, so a caller deadline that has already expired fails
            // without touching the budget.
            Check(createdThread, createdFrame, deadline, phase);

            IDisposable metadata;
            // This reservation becomes the instance's _metadata; until ownership passes, the
            // finally block releases it.
            if (!budget.TryReserve(1024L, out metadata))
                throw new InvalidOperationException(
                    "V2 worker preflight owner capacity is unavailable.");

            // Each local stays non-null only while this method still owns it; every hand-off nulls
            // it so the finally block disposes exactly what remains.
            NativeTemplatePreparationV2 preparation = null;
            NativeTemplateExecutionPlanV2 plan = null;
            IPreparedVoxelMutation mutation = null;
            NativeOwnedPreparedPayloadBatchV2 projected = null;
            try
            {
                FrozenContentRegistry contentSnapshot = backend.Content;
                preparation = NativeTemplatePreparationV2Codec.Decode(body, contentSnapshot, budget);
                Check(createdThread, createdFrame, deadline, phase);
                plan = NativeTemplateExecutionPlanV2.Take(preparation, contentSnapshot, budget);
                // Take moves ownership into the plan; nulling it keeps the finally block from
                // disposing it a second time.
                preparation = null;
                Check(createdThread, createdFrame, deadline, phase);

                VoxelBackendResult prepared = backend.TryPrepareNativeTemplate(plan, budget, out mutation);
                Check(createdThread, createdFrame, deadline, phase);
                if (!prepared.IsSuccess || !(mutation is ISealableVoxelMutation)
                    || !(mutation is INativeOwnedPreparedPayloadEvidenceV2))
                    throw new InvalidOperationException(
                        "V2 worker native preflight lacks its exact sealable prepared payload: " +
                        prepared.Message);

                if (!ReferenceEquals(backend.Content, contentSnapshot))
                    throw new InvalidOperationException("V2 worker registry changed during native preflight.");

                // Capture owned copies of the prepared payloads, independent of the mutation.
                projected = ((INativeOwnedPreparedPayloadEvidenceV2)(object)mutation)
                    .CaptureOwnedPreparedPayloads(budget);
                Check(createdThread, createdFrame, deadline, phase);
                // For example, three write targets with two projected payloads fail here, before
                // any ordinal is compared.
                if (projected.Count != plan.WriteTargets.Count)
                    throw new InvalidOperationException(
                        "V2 projected write inventory differs from WNP2 WriteTargets.");

                // Ordinal agreement independent of payload shape — a pair both sides
                // hash identically must not satisfy a fence over the wrong ordinal.
                for (int i = 0; i < projected.Count; i++)
                {
                    // Rechecked per item so that a long inventory cannot run past the deadline
                    // between comparisons.
                    Check(createdThread, createdFrame, deadline, phase);
                    NativePreparedDigestV2 digest = projected[i];
                    if (digest.Coordinate != plan.WriteTargets[i])
                        throw new InvalidOperationException(
                            "V2 projected write coordinate differs from WNP2 WriteTargets.");

                    bool readImage = false;
                    // A linear scan in which the first read target with the same coordinate
                    // decides, so cost grows with writes times reads.
                    foreach (NativeChunkHash read in plan.ReadTargets)
                    {
                        if (read.Coordinate != digest.Coordinate) continue;

                        if (!read.PayloadHash.Equals(digest.BeforeHash))
                            throw new InvalidOperationException(
                                "V2 projected before image differs from WNP2 ReadTargets.");

                        readImage = true;
                        break;
                    }

                    if (!readImage)
                        throw new InvalidOperationException(
                            "V2 projected write lacks its WNP2 read image.");
                }

                // Re-check the read fence over the exact images just hashed.
                ((INativeOwnedPreparedPayloadEvidenceV2)(object)mutation).RequireCurrentReadFence();
                Check(createdThread, createdFrame, deadline, phase);

                NativeTemplateWorkerPreflightV2 result = new NativeTemplateWorkerPreflightV2(
                    deadline, phase, backend, plan, mutation, projected, metadata);
                // Revalidates through the instance path, which also confirms the registry identity
                // that Check does not cover.
                result.RequireCurrent();
                // Ownership now belongs to result; clearing the locals leaves the finally block
                // nothing to dispose on success.
                plan = null; mutation = null; projected = null; metadata = null;
                return result;
            }
            finally
            {
                // The nested try/finally lets each later disposal run even if an earlier one
                // throws, in the order mutation, projected, plan, preparation, metadata.
                try { ((IDisposable)mutation)?.Dispose(); }
                finally
                {
                    try { projected?.Dispose(); }
                    finally
                    {
                        try { plan?.Dispose(); }
                        finally
                        {
                            try { preparation?.Dispose(); }
                            finally { metadata?.Dispose(); }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the received input and prepares a preflight that owns it.
        /// </summary>
        internal static NativeTemplateWorkerPreflightV2 Prepare(NativeTemplateWorkerInputV2 input,
            VoxelPlay4Backend backend,
            NativeStorageBudget budget, NativeDeadline deadline)
        {
            if (input == null || budget == null || deadline == null) throw new ArgumentNullException();
            // The input is moved into a new instance before preparing; if anything below throws,
            // the catch disposes that taken copy.
            NativeTemplateWorkerInputV2 taken = input.Take(budget, deadline);
            try
            {
                NativeTemplateWorkerPreflightV2 preflight = Prepare(
                    taken.Body, backend, budget, deadline);
                // Attached only after a successful Prepare, so the preflight's Dispose releases it
                // from then on.
                preflight._input = taken;
                return preflight;
            }
            catch { taken.Dispose(); throw; }
        }

        public void Dispose()
        {
            // Dispose is idempotent: a second call finds _metadata null and returns.
            RequireRoot();
            IDisposable metadata = _metadata;
            if (metadata == null) return;
            _metadata = null;

            // All fields are cleared before any Dispose runs, so a throwing disposal cannot leave
            // the instance half-live.
            IPreparedVoxelMutation mutation = _mutation;
            _mutation = null;
            NativeOwnedPreparedPayloadBatchV2 projected = _projected;
            _projected = null;
            NativeTemplateExecutionPlanV2 plan = _plan;
            _plan = null;
            NativeTemplateWorkerInputV2 input = _input;
            _input = null;
            _backend = null;
            _callerDeadline = null;
            _phaseDeadline = null;

            // Same nested pattern as Prepare: mutation, projected, plan, metadata and then input
            // each get disposed even if an earlier step throws.
            try { ((IDisposable)mutation).Dispose(); }
            finally
            {
                try { projected.Dispose(); }
                finally
                {
                    try { plan.Dispose(); }
                    finally { try { metadata.Dispose(); } finally { input?.Dispose(); } }
                }
            }
        }

        // A read-only view that revalidates its owner on every access.
        private sealed class OwnedView<T> : IReadOnlyList<T>
        {
            private readonly NativeTemplateWorkerPreflightV2 _owner;
            private readonly Func<NativeTemplateWorkerPreflightV2, IReadOnlyList<T>> _source;

            internal OwnedView(NativeTemplateWorkerPreflightV2 owner,
                Func<NativeTemplateWorkerPreflightV2, IReadOnlyList<T>> source)
            {
                _owner = owner;
                _source = source;
            }

            /// <summary>
            /// The source list is fetched again on every call, after the owner check, so no stale
            /// list reference is cached.
            /// </summary>
            public int Count { get { _owner.RequireCurrent(); return _source(_owner).Count; } }

            public T this[int index] { get { _owner.RequireCurrent(); return _source(_owner)[index]; } }

            public IEnumerator<T> GetEnumerator()
            {
                _owner.RequireCurrent();
                return new Iterator(this);
            }

            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

            private sealed class Iterator : IEnumerator<T>
            {
                private readonly OwnedView<T> _view;
                private bool _disposed;
                private int _index = -1;

                internal Iterator(OwnedView<T> view) { _view = view; }

                private void Check()
                {
                    _view._owner.RequireCurrent();
                    if (_disposed) throw new ObjectDisposedException(nameof(Iterator));
                }

                /// <summary>
                /// The index stops at Count: with Count 2 it goes -1→0 (true), 0→1 (true), 1→2
                /// (false) and then stays 2 (false). Every Count read revalidates the owner.
                /// </summary>
                public bool MoveNext()
                {
                    Check();
                    if (_index < _view.Count) _index++;
                    return _index < _view.Count;
                }

                public T Current
                {
                    get
                    {
                        Check();
                        // The unsigned cast rejects both -1 (before the first MoveNext) and any
                        // index at or past Count in a single comparison.
                        if ((uint)_index >= (uint)_view.Count) throw new InvalidOperationException();
                        return _view[_index];
                    }
                }

                object IEnumerator.Current { get { return Current; } }

                public void Reset() { Check(); _index = -1; }

                /// <summary>
                /// Only the thread is checked, so a foreach can still dispose its enumerator after
                /// the frame or deadline check would fail.
                /// </summary>
                public void Dispose() { _view._owner.RequireRoot(); _disposed = true; }
            }
        }
    }
}
