/*
 * Records a snapshot of Voxel Play's native producer state: environment switches, each detail
 * generator slot and the settlement counts. Later calls prove, on the same thread and frame, that
 * none of it has changed. Capture requires an initialized environment with every detail generator
 * disabled and at most 64 slots, and it holds a reservation sized by slot count until Dispose.
 * RequireCurrent recompares everything through a fresh settlement capture.
 * PrepareCurrentValidation instead builds a PreparedValidation that resolves private fields by
 * reflection once and re-reads the same counts on each poll. Disposing the inputs makes every
 * prepared validation over them throw on its next poll.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using IxdeZa.Integrations.VoxelPlay4;
using ChunkQueue = System.Collections.Generic.Queue<VoxelPlay.VoxelChunk>;

namespace IxdeZa.Bootstrap
{
    /// <summary>Native PRODUCER observation: foreign roots run zero offline units.</summary>
    internal sealed class NativeRootProducerInputs : IDisposable
    {
        /// <summary>
        /// Capture thread and frame. Every later check rejects another thread or any later frame.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private readonly int _frame = Time.frameCount;
        private VoxelPlay.VoxelPlayEnvironment _environment;
        private VoxelPlay.WorldDefinition _world;
        private VoxelPlay.VoxelPlayDetailGenerator[] _details;
        /// <summary>
        /// Per-slot copies of reference, liveness, enabled, busy and pending-chunk count,
        /// index-aligned with _details.
        /// </summary>
        private Slot[] _slots;
        /// <summary>
        /// Eleven flags in the fixed order produced by Switches; both validators compare them by
        /// index.
        /// </summary>
        private bool[] _switches;
        private IxdeZaNativeProducerSettlement.State _state;
        private NativeStorageBudget _budget;
        private IDisposable _retained;
        private bool _closed;
        private bool _disposing;
        /// <summary>
        /// Reserved only while Capture or RequireCurrent runs, then released.
        /// </summary>
        private const long ScratchBytes = 16384L;

        internal static NativeRootProducerInputs Capture(
            VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget)
        {
            if (budget == null) throw new ArgumentNullException("budget");
            IDisposable scratch = null;
            IDisposable retained = null;
            NativeRootProducerInputs inputs = null;
            try
            {
                // The scratch reservation is taken first, so a budget refusal fails before the
                // environment is touched.
                scratch = budget.ReserveAuthorityProof(ScratchBytes);
                CheckContext(environment);
                VoxelPlay.VoxelPlayDetailGenerator[] details = environment.world.detailGenerators;
                int count = details != null ? details.Length : 0;
                // More than 64 slots is rejected before the retained reservation is sized.
                if (count > 64) throw new InvalidOperationException("Native producer observation supports at most 64 detail slots.");
                // Sizing is 8192 bytes plus 128 per slot. For example, 64 slots reserve 8192 +
                // 8192 = 16384 bytes, and a null array reserves 8192.
                retained = budget.ReserveAuthorityProof(8192L + 128L * count);
                CheckDisabled(details);
                // The object is created before the settlement capture, so a later failure disposes
                // it in the catch. _retained is not set yet at that point, so the local retained
                // reservation is released separately.
                inputs = new NativeRootProducerInputs
                {
                    _environment = environment, _world = environment.world,
                    _details = details, _slots = new Slot[count], _budget = budget,
                    _switches = Switches(environment)
                };
                for (int i = 0; i < count; ++i)
                {
                    VoxelPlay.VoxelPlayDetailGenerator generator = details[i];
                    bool live = generator != null;
                    // A null slot is recorded as not live, with every flag false and zero pending.
                    inputs._slots[i] = new Slot
                    {
                        Reference = generator, Live = live, Enabled = live && generator.enabled,
                        Busy = live && generator.busy, Pending = live ? generator.pendingDetailChunks.Count : 0
                    };
                }
                inputs._state = IxdeZaNativeProducerSettlement.Capture(environment);
                // Ownership of the retained reservation moves to inputs. Nulling the local keeps
                // the catch from releasing it a second time.
                inputs._retained = retained;
                retained = null;
                scratch.Dispose();
                scratch = null;
                return inputs;
            }
            catch
            {
                // Nested finally blocks attempt to release inputs, scratch and retained in that
                // order, each even when an earlier release throws.
                try { if (inputs != null) inputs.Dispose(); }
                finally
                {
                    try { if (scratch != null) scratch.Dispose(); }
                    finally { if (retained != null) retained.Dispose(); }
                }
                throw;
            }
        }

        private static void CheckContext(VoxelPlay.VoxelPlayEnvironment environment)
        {
            // A null environment, an uninitialized one and a missing world all fail the same way.
            if (environment == null || !environment.initialized || environment.world == null)
                throw new InvalidOperationException("Initialized native producer context is unavailable.");
        }

        private static void CheckDisabled(VoxelPlay.VoxelPlayDetailGenerator[] details)
        {
            // A null detail array passes, matching Capture's zero-slot case.
            if (details == null) return;
            foreach (VoxelPlay.VoxelPlayDetailGenerator generator in details)
                if (generator != null && generator.enabled)
                    throw new InvalidOperationException("Plain producer observation requires every detail slot disabled.");
        }

        /// <summary>
        /// Order matters: PreparedValidation.RequireCurrent fills its reusable array in this same
        /// index order, so reordering here breaks the comparison.
        /// </summary>
        private static bool[] Switches(VoxelPlay.VoxelPlayEnvironment e) => new bool[] {
            e.enabled, e.enableGeneration, e.generateAroundCamera, e.multiThreadGeneration,
            e.serverMode, e.enableTrees, e.enableVegetation, e.enableDetailGenerators,
            e.initialized, e.applicationIsPlaying, e.executePendingTasks };

        /// <summary>
        /// Raised when preparation failed and disposing the reservation's holder also failed.
        /// CleanupOwner is whichever object still holds the 64 KiB reservation.
        /// </summary>
        internal sealed class PreparedConstructionFailure : InvalidOperationException
        {
            internal readonly IDisposable CleanupOwner;

            internal PreparedConstructionFailure(Exception error, IDisposable owner)
                : base("Prepared PRODUCER construction cleanup remains owned.", error)
            {
                CleanupOwner = owner;
            }
        }

        /// <summary>
        /// Reserves 64 KiB, which the PreparedValidation keeps until its own Dispose. On failure
        /// the reservation's current holder is disposed, and if that throws, the failure carries
        /// the holder for a retry.
        /// </summary>
        internal IDisposable PrepareCurrentValidation()
        {
            CheckThread();
            if (_closed) throw new ObjectDisposedException(nameof(NativeRootProducerInputs));
            IDisposable scratch = _budget.ReserveAuthorityProof(65536L);
            PreparedValidation prepared = null;
            try
            {
                prepared = new PreparedValidation(this, scratch);
                // From here the prepared object owns the reservation, so the catch disposes
                // prepared rather than scratch.
                scratch = null;
                prepared.Initialize();
                return prepared;
            }
            catch (Exception error)
            {
                IDisposable owner = prepared ?? scratch;
                try { if (owner != null) owner.Dispose(); }
                catch { throw new PreparedConstructionFailure(error, owner); }
                throw;
            }
        }

        /// <summary>
        /// Full recheck under a 16 KiB scratch reservation. It confirms the same world and detail
        /// array instances, all generators still disabled, the eleven switches, and each slot's
        /// reference, liveness, flags and pending count. It then compares every settlement count
        /// captured at construction.
        /// </summary>
        internal void RequireCurrent()
        {
            CheckThread();
            if (_closed) throw new ObjectDisposedException(nameof(NativeRootProducerInputs));
            if (_frame != Time.frameCount) throw new InvalidOperationException("Producer observation belongs to its original frame.");
            using (_budget.ReserveAuthorityProof(ScratchBytes))
            {
                CheckContext(_environment);
                if (!ReferenceEquals(_environment.world, _world) || _world == null || _world.detailGenerators != _details)
                    throw new InvalidOperationException("Native producer world or detail array changed.");
                CheckDisabled(_details);
                bool[] switches = Switches(_environment);
                for (int i = 0; i < switches.Length; ++i)
                    if (switches[i] != _switches[i]) throw new InvalidOperationException("Native producer switch changed.");
                for (int i = 0; i < _slots.Length; ++i)
                {
                    VoxelPlay.VoxelPlayDetailGenerator generator = _details[i];
                    Slot slot = _slots[i];
                    bool live = generator != null;
                    // A non-live slot only needs the same null reference; its flags and pending
                    // count are compared only while live.
                    if (!ReferenceEquals(generator, slot.Reference) || live != slot.Live ||
                        live && (generator.enabled != slot.Enabled || generator.busy != slot.Busy ||
                                 generator.pendingDetailChunks.Count != slot.Pending))
                        throw new InvalidOperationException("Native producer detail slot changed.");
                }
                IxdeZaNativeProducerSettlement.State state = IxdeZaNativeProducerSettlement.Capture(_environment);
                if (state.trees != _state.trees || state.vegetation != _state.vegetation ||
                    state.deferredVegetation != _state.deferredVegetation ||
                    state.deferredWriteTargets != _state.deferredWriteTargets ||
                    state.deferredCreateQueue != _state.deferredCreateQueue ||
                    state.deferredReadyQueue != _state.deferredReadyQueue ||
                    state.detailPending != _state.detailPending ||
                    state.detailProducerWork != _state.detailProducerWork ||
                    state.detailPublicationPending != _state.detailPublicationPending ||
                    state.detailBusy != _state.detailBusy || state.detailFaulted != _state.detailFaulted ||
                    state.detailUnknownLifecycle != _state.detailUnknownLifecycle)
                    throw new InvalidOperationException("Observed native producer counts changed.");
            }
        }

        private void CheckThread()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Producer inputs belong to their original thread.");
        }

        /// <summary>
        /// Prepares once, and then revalidates only this fixed descriptor and
        /// scalar view on each poll.
        /// </summary>
        internal sealed class PreparedValidation : IDisposable
        {
            private NativeRootProducerInputs _source;
            /// <summary>
            /// Three reflected collection fields: index 0 holds pending deferred write chunks, 1
            /// ready deferred write hashes, and 2 pending deferred writes.
            /// </summary>
            private Descriptor[] _descriptors;
            /// <summary>
            /// Reused on every poll and filled in the order Switches uses, instead of building a
            /// new array each time.
            /// </summary>
            private bool[] _switches;
            /// <summary>
            /// The 64 KiB reservation handed over by PrepareCurrentValidation, released in Dispose.
            /// </summary>
            private IDisposable _ticket;
            /// <summary>
            /// Busy blocks a reentrant poll and blocks Dispose during a poll.
            /// </summary>
            private bool _closed, _busy;
            private FieldInfo _deferredVegetation;
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
            internal PreparedValidation(NativeRootProducerInputs source, IDisposable ticket)
            { _source = source; _ticket = ticket; }

            internal void Initialize()
            {
                // Preparation is refused unless the editor version string, the platform, 64-bit
                // pointers and the core library's module identity all match exactly. Any mismatch
                // throws NotSupportedException before reflection begins.
                if (Application.unityVersion != "6000.6.4f1" ||
                    Application.platform != RuntimePlatform.LinuxEditor || IntPtr.Size != 8 ||
                    typeof(object).Assembly.ManifestModule.ModuleVersionId !=
                    new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb"))
                    throw new NotSupportedException("Prepared PRODUCER runtime is not qualified.");
                _descriptors = new Descriptor[3];
                // Queues expose their length through the private _size field and the dictionary
                // through _count; Count reads these below.
                _descriptors[0] = Describe("pendingDeferredVoxelWriteChunks", typeof(Queue<>), "_size", false);
                _descriptors[1] = Describe("readyDeferredVoxelWriteHashes", typeof(Queue<>), "_size", false);
                _descriptors[2] = Describe("pendingDeferredVoxelWrites", typeof(Dictionary<,>), "_count", true);
                // The ready queue must be exactly Queue<long> and the dictionary must be keyed by
                // long. The pending-chunk queue is checked only as a generic Queue.
                if (_descriptors[1].Type != typeof(Queue<long>) ||
                    _descriptors[2].Type.GetGenericArguments()[0] != typeof(long))
                    throw new NotSupportedException("Prepared PRODUCER native field signature changed.");
                // This private int is read on every poll and compared with the captured deferred
                // vegetation count.
                _deferredVegetation = typeof(VoxelPlay.VoxelPlayEnvironment).GetField(
                    "pendingDeferredVegetationCount", BindingFlags.NonPublic | BindingFlags.Instance);
                if (_deferredVegetation == null || _deferredVegetation.FieldType != typeof(int))
                    throw new NotSupportedException("Prepared PRODUCER native scalar signature changed.");
                _switches = new bool[11];
                // Initialization ends with a first poll, so preparing fails if the state has
                // already drifted since capture.
                RequireCurrent();
            }

            /// <summary>
            /// Resolves an environment field and requires its type to close the given generic
            /// definition. It then resolves the int count field, plus _freeCount when free is set.
            /// Any missing or non-int field throws NotSupportedException.
            /// </summary>
            private static Descriptor Describe(string name, Type generic, string count, bool free)
            {
                FieldInfo field = typeof(VoxelPlay.VoxelPlayEnvironment).GetField(
                    name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                Type type = field != null ? field.FieldType : null;
                if (type == null || !type.IsGenericType || type.GetGenericTypeDefinition() != generic)
                    throw new NotSupportedException("Prepared PRODUCER native field signature changed.");
                Descriptor d = new Descriptor { Field = field, Type = type };
                d.Count = type.GetField(count, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                d.Free = free
                    ? type.GetField("_freeCount", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    : null;
                if (d.Count == null || d.Count.FieldType != typeof(int) || free && (d.Free == null || d.Free.FieldType != typeof(int)))
                    throw new NotSupportedException("Prepared PRODUCER native count layout changed.");
                return d;
            }

            private static int Bounded(int count)
            {
                // Accepts 0 through 1048576 inclusive; anything outside that range throws.
                if (count < 0 || count > 1048576)
                    throw new InvalidOperationException("Prepared PRODUCER native count is invalid.");
                return count;
            }

            /// <summary>
            /// The live value must have exactly the prepared type, not a subtype. For the
            /// dictionary, entries are the backing count minus the free count; for example, _count
            /// 10 with _freeCount 3 gives 7.
            /// </summary>
            private int Count(int index)
            {
                Descriptor d = _descriptors[index];
                object value = d.Field.GetValue(_source._environment);
                if (value == null || value.GetType() != d.Type)
                    throw new InvalidOperationException(
                        "Prepared PRODUCER requires exact native collection types");
                int count = (int)d.Count.GetValue(value);
                if (count < 0) throw new InvalidOperationException(
                    "Prepared PRODUCER native backing count is invalid.");
                if (d.Free != null)
                {
                    int free = (int)d.Free.GetValue(value);
                    if (free < 0 || free > count) throw new InvalidOperationException(
                        "Prepared PRODUCER native free count is invalid.");
                    count -= free;
                }
                return Bounded(count);
            }

            /// <summary>
            /// Mirrors the outer RequireCurrent, but reads counts through reflection and the
            /// environment's queue counts instead of capturing a new settlement state. It also
            /// reuses its switch array rather than allocating one.
            /// </summary>
            internal void RequireCurrent()
            {
                RequireThread();
                if (_closed) throw new ObjectDisposedException(nameof(PreparedValidation));
                if (_busy) throw new InvalidOperationException("Prepared PRODUCER validation is busy.");
                _busy = true;
                try
                {
                    NativeRootProducerInputs s = _source;
                    s.CheckThread();
                    if (s._closed) throw new ObjectDisposedException(nameof(NativeRootProducerInputs));
                    if (s._frame != Time.frameCount)
                        throw new InvalidOperationException("Producer observation belongs to its original frame.");
                    CheckContext(s._environment);
                    if (!ReferenceEquals(s._environment.world, s._world) || s._world.detailGenerators != s._details)
                        throw new InvalidOperationException("Native producer world or detail array changed.");
                    // The three collection counts are read before the disabled check and the
                    // switch comparison, so a changed collection type fails first.
                    int deferred = Count(0), ready = Count(1), targets = Count(2);
                    CheckDisabled(s._details);
                    VoxelPlay.VoxelPlayEnvironment e = s._environment;
                    _switches[0] = e.enabled; _switches[1] = e.enableGeneration;
                    _switches[2] = e.generateAroundCamera; _switches[3] = e.multiThreadGeneration;
                    _switches[4] = e.serverMode; _switches[5] = e.enableTrees;
                    _switches[6] = e.enableVegetation; _switches[7] = e.enableDetailGenerators;
                    _switches[8] = e.initialized; _switches[9] = e.applicationIsPlaying;
                    _switches[10] = e.executePendingTasks;
                    for (int i = 0; i < _switches.Length; ++i)
                        if (_switches[i] != s._switches[i])
                            throw new InvalidOperationException("Native producer switch changed.");
                    for (int i = 0; i < s._slots.Length; ++i)
                    {
                        VoxelPlay.VoxelPlayDetailGenerator generator = s._details[i];
                        Slot slot = s._slots[i];
                        bool live = generator != null;
                        // Beyond the outer check, each live generator's pending queue must be
                        // exactly Queue<VoxelChunk>.
                        if (!ReferenceEquals(generator, slot.Reference) || live != slot.Live ||
                            live && (generator.enabled != slot.Enabled || generator.busy != slot.Busy ||
                                     generator.pendingDetailChunks.GetType() != typeof(ChunkQueue) ||
                                     generator.pendingDetailChunks.Count != slot.Pending))
                            throw new InvalidOperationException("Native producer detail slot changed.");
                    }
                    // Only the tree, vegetation and deferred counts are re-read. The detail fields
                    // must have been zero or false at capture, so any detail work seen then makes
                    // every poll fail.
                    IxdeZaNativeProducerSettlement.State expected = s._state;
                    if (Bounded(e.treesInCreationQueueCount) != expected.trees ||
                        Bounded(e.vegetationInCreationQueueCount) != expected.vegetation ||
                        ReadDeferredVegetation(e) != expected.deferredVegetation ||
                        deferred != expected.deferredCreateQueue ||
                        ready != expected.deferredReadyQueue ||
                        targets != expected.deferredWriteTargets ||
                        expected.detailPending != 0 || expected.detailProducerWork != 0 ||
                        expected.detailPublicationPending != 0 || expected.detailBusy ||
                        expected.detailFaulted || expected.detailUnknownLifecycle)
                        throw new InvalidOperationException("Observed native producer counts changed.");
                }
                finally { _busy = false; }
            }

            private int ReadDeferredVegetation(VoxelPlay.VoxelPlayEnvironment environment)
            {
                return Bounded((int)_deferredVegetation.GetValue(environment));
            }

            private void RequireThread()
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Prepared PRODUCER belongs to its owner thread.");
            }

            /// <summary>
            /// Does not check _closed: a second call finds the ticket null and releases nothing.
            /// The source inputs are left undisposed.
            /// </summary>
            public void Dispose()
            {
                RequireThread();
                if (_busy) throw new InvalidOperationException("Prepared PRODUCER validation is busy.");
                _closed = true; _source = null; _descriptors = null; _switches = null;
                _deferredVegetation = null;
                if (_ticket != null) { _ticket.Dispose(); _ticket = null; }
            }

            private sealed class Descriptor
            {
                internal FieldInfo Field, Count, Free;
                internal Type Type;
            }
        }

        /// <summary>
        /// Nulls references and releases the retained reservation, but leaves _closed set.
        /// RequireCurrent and every prepared validation over this object then throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            CheckThread();
            if (_disposing) throw new InvalidOperationException("Producer inputs are being disposed.");
            _disposing = true;
            _closed = true;
            try
            {
                _environment = null; _world = null; _details = null;
                _slots = null; _switches = null; _state = null; _budget = null;
                if (_retained != null) { _retained.Dispose(); _retained = null; }
            }
            finally { _disposing = false; }
        }

        private struct Slot
        {
            internal VoxelPlay.VoxelPlayDetailGenerator Reference;
            internal bool Live, Enabled, Busy;
            internal int Pending;
        }
    }
}
