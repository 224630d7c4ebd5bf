/*
 * Binds one registered job-lifecycle object to the single mesher of a synchronous voxel world, and
 * admits only chunks from a fixed coordinate closure into that mesher's job ring. Prepare checks
 * the world and mesher shape and captures a shared deadline, then charges every array it will hold
 * against a growing budget reservation. Register hands the object and its ticket array to the
 * mesher. The optional witness, timing and custody helpers must then be set up on the owner thread
 * before managed slot lists are created. The mesher calls TryAdmit, Transition and Joined while it
 * holds its gate. ReleaseAfterRetirement wipes all state once native workers have joined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal sealed class NativeWorkerMesherLifecycle : VoxelPlay.MeshingThread.IJobLifecycle
    {
        /// <summary>
        /// Charged once in Prepare, before any reflection, to cover this object's own fields.
        /// </summary>
        internal const long MetadataBytes = 16L * 1024;
        private NativeWorkerWorldSession _session; private NativeStorageBudget _budget;
        private NativeStorageBudget.GrowingReservation _parent;
        private VoxelPlay.VoxelPlayEnvironment _environment; private VoxelPlay.WorldDefinition _world;
        private VoxelPlay.MeshingThread _mesher; private VoxelPlay.MeshJobData[] _ring; private object _gate;
        /// <summary>
        /// _tickets is given to the mesher at registration and is only cleared here; _slots holds
        /// this side's record for each ring index, and both have the ring's length.
        /// </summary>
        private HashSet<ChunkCoord> _closure; private ulong[] _tickets; private Slot[] _slots;
        /// <summary>
        /// _expiry is a Stopwatch timestamp that bounds every admission and custody step; _serial
        /// is the last ticket issued, so the first ticket is 1 and 0 always means empty.
        /// </summary>
        private long _expiry; private ulong _serial; private int _ownerThread;
        private bool _registered, _joined, _released;
        private NativeWorkerGreedyScratch _greedyScratch;
        private NativeWorkerManagedSlot _jobLists;
        private NativeWorkerWaterNoOp _waterNoOp;
        private NativeWorkerColliderOutputCustody _colliderOutputs;
        private FieldInfo _poolField; private VoxelPlay.VoxelChunk[] _initialPool;
        private long[] _slotTiming;
        /// <summary>
        /// 64-long record: [0] is a capture latch, [1] marks that it is enabled, [2] counts
        /// entries, [3..15] hold report facts, [16..31] hold outcome text and [32..63] hold failure
        /// text.
        /// </summary>
        private long[] _lightingWitness;
        internal void EnableLightingWitness()
        {
            // Allowed only after Register and before managed slot lists exist, so that the 544
            // bytes charged (32 + 64×8) come before slot preparation uses the budget.
            RequireOwnerThread();
            RequireFor(_session, _budget);
            RequireBudgetOwner();
            if (_released || !_registered || _jobLists != null || _lightingWitness != null) {
                throw new InvalidOperationException("Lighting witness must precede actual slot preparation.");
            }
            _parent.Add(ArrayBytes(sizeof(long), 64));
            _lightingWitness = new long[64];
            // Setting [1] lets a reader tell an enabled but idle witness from one that is all
            // zeros.
            _lightingWitness[1] = 1;
        }
        internal void BeginLightingWitnessEntry()
        {
            long[] data = _lightingWitness;
            // Once [0] is nonzero a rejection has already been captured, so later entries stop
            // counting and the record stays frozen.
            if (data == null || data.Length != 64 || data[0] != 0) {
                return;
            }
            // Saturating counter: it moves to -1 instead of overflowing, and it stays there
            // because the guard only allows values from 0 up to long.MaxValue-1 to grow.
            data[2] = data[2] >= 0 && data[2] < long.MaxValue ? data[2] + 1 : -1;
        }
        internal void CaptureLightingRejection(IxdeZaNativeLightingDrain.Report report, int timeout)
        {
            long[] data = _lightingWitness;
            if (data == null || data.Length != 64 || data[0] != 0) {
                return;
            }
            // A -1 entry means "no report" and keeps that case apart from a real zero or false.
            data[3] = report != null ? 1 : 0;
            data[4] = report == null ? -1 : report.completed ? 1 : 0;
            data[5] = report == null ? 1 : report.completed ? 0 : 2;
            string outcome = report == null ? null : report.outcome;
            string failure = report == null ? null : report.failure;
            data[6] = report == null ? -1 : outcome != null ? 1 : 0;
            data[7] = outcome == null ? -1 : outcome.Length;
            // Text is cut to 64 chars for outcome and 128 for failure; bits 1 and 2 of [15] record
            // the cut.
            int outcomeCount = outcome == null ? 0 : Math.Min(64, outcome.Length);
            data[8] = outcomeCount;
            data[9] = report == null ? -1 : failure != null ? 1 : 0;
            data[10] = failure == null ? -1 : failure.Length;
            int failureCount = failure == null ? 0 : Math.Min(128, failure.Length);
            data[11] = failureCount;
            data[12] = report == null ? -1 : report.iterations;
            data[13] = report == null ? -1 : report.elapsedMilliseconds;
            data[14] = timeout;
            data[15] = (outcome != null && outcome.Length > outcomeCount ? 1L : 0)
                | (failure != null && failure.Length > failureCount ? 2L : 0)
                | (outcome == "lighting-queues-drained" ? 4L : 0)
                | (outcome == "deadline-exhausted" ? 8L : 0)
                | (outcome == "iteration-cap-exhausted" ? 16L : 0);
            for (int i = 0; i < outcomeCount; i++) {
                // Four UTF-16 chars fill each long, 16 bits apiece; for example char 5 goes to
                // data[17] at bits 16–31. OR is safe here because the latch allows only one
                // capture into slots that start at zero.
                data[16 + (i >> 2)] |= (long)outcome[i] << ((i & 3) * 16);
            }
            for (int i = 0; i < failureCount; i++) {
                data[32 + (i >> 2)] |= (long)failure[i] << ((i & 3) * 16);
            }
            // Closing the latch last means a partial capture never looks complete; the stored
            // value is the entry count, or -1 when nothing counted, so it is never 0.
            data[0] = data[2] > 0 ? data[2] : -1;
        }
        internal long ReadLightingWitness(int index)
        {
            RequireOwnerThread();
            // Unlike the capture methods, reads throw when the witness is off or released, so a
            // caller cannot mistake a missing record for zeros.
            if (_released || _lightingWitness == null || index < 0 || index >= 64) {
                throw new InvalidOperationException("Lighting witness unavailable.");
            }
            return _lightingWitness[index];
        }
        internal void EnableSlotTiming()
        {
            RequireOwnerThread();
            RequireFor(_session, _budget);
            RequireBudgetOwner();
            // Does not check _registered itself, but RequireFor above already does. It costs
            // ArrayBytes(8,168) = 1376 bytes.
            if (_released || _jobLists != null || _slotTiming != null) {
                throw new InvalidOperationException("Slot timing must precede actual slot preparation.");
            }
            _parent.Add(ArrayBytes(sizeof(long), 168));
            _slotTiming = new long[168];
        }
        internal void CapturePublicationRejection(
            IxdeZaNativeLightingDrain.PublicationReport report)
        {
            long[] data = _slotTiming;
            // data[96] latches the publication rejection; the capture runs only while it is zero.
            if (data == null || data[96] != 0) {
                return;
            }
            data[97] = report != null ? 1 : 0;
            data[98] = report == null ? -1 : report.completed ? 1 : 0;
            string outcome = report == null ? null : report.outcome;
            data[99] = report == null ? -1 : outcome != null ? 1 : 0;
            data[100] = outcome == null ? -1 : outcome.Length;
            data[101] = report == null ? -1 : report.iterations;
            data[102] = report == null ? -1 : report.elapsedMilliseconds;
            int count = outcome == null ? 0 : Math.Min(128, outcome.Length);
            data[103] = count;
            for (int i = 0; i < count; i++) {
                // Up to 128 outcome chars are packed four per long into data[104..135], the same
                // way as the lighting witness.
                data[104 + (i >> 2)] |= (long)outcome[i] << ((i & 3) * 16);
            }
            // The latch is set to whatever LinkRejection returns, and that value decides whether a
            // later rejection may overwrite this one.
            data[96] =
                NativePublicationCost.LinkRejection(
                    data,
                    report == null ? -1 : report.elapsedMilliseconds);
        }
        internal NativePublicationCost.Timer MeasureCost(int group)
        {
            // Off the owner thread or after release this returns an inert default timer instead of
            // throwing, so timing can never break the calls it measures.
            return !_released && Thread.CurrentThread.ManagedThreadId == _ownerThread
                ? NativePublicationCost.Measure(_slotTiming, group)
                : default(NativePublicationCost.Timer);
        }
        internal void BeginPublicationCost(long started, int timeout)
        {
            if (!_released && Thread.CurrentThread.ManagedThreadId == _ownerThread) {
                NativePublicationCost.Begin(_slotTiming, started, timeout);
            }
        }
        internal void EndPublicationCost(long started, int timeout, long elapsed, bool normal)
        {
            if (!_released && Thread.CurrentThread.ManagedThreadId == _ownerThread) {
                NativePublicationCost.End(_slotTiming, started, timeout, elapsed, normal);
            }
        }
        /// <summary>
        /// Like the other cost hooks this quietly does nothing off the owner thread, and it passes
        /// a possibly null _slotTiming through.
        /// </summary>
        internal void CountNodeCensus(int nodes)
        {
            if (!_released && Thread.CurrentThread.ManagedThreadId == _ownerThread) {
                NativePublicationCost.Census(_slotTiming, nodes);
            }
        }
        internal long ReadSlotTiming(int index)
        {
            RequireOwnerThread();
            if (_released || _slotTiming == null || index < 0 || index >= 168) {
                throw new InvalidOperationException("Slot timing record unavailable.");
            }
            return _slotTiming[index];
        }
        internal static NativeWorkerMesherLifecycle Prepare(NativeWorkerWorldSession session,
            NativeStorageBudget budget, NativeStorageBudget.GrowingReservation parent,
            HashSet<ChunkCoord> closure, NativeDeadline deadline)
        {
            if (session == null || budget == null || parent == null || closure == null || deadline == null) {
                throw new ArgumentNullException();
            }
            // The transfer-owner check and metadata charge come before Qualify and environment
            // checks, so even a rejected world has its metadata cost on the reservation.
            parent.RequireTransferOwner(budget);
            parent.Add(MetadataBytes);
            Qualify();
            VoxelPlay.VoxelPlayEnvironment environment = session.Environment;
            // Only a world that is initialized, disabled and single-threaded in generation is
            // accepted, with a closure of 1–256 coords that uses default equality, since TryAdmit
            // relies on Contains.
            if (environment == null || !environment.initialized || environment.world == null ||
                environment.enabled || environment.multiThreadGeneration ||
                closure.Count == 0 || closure.Count > 256 ||
                closure.Comparer != EqualityComparer<ChunkCoord>.Default) {
                throw new NotSupportedException(
                    "Worker mesher lifecycle requires the existing bounded synchronous source world.");
            }
            // The mesher directory is private, so it is found by reflection and its exact
            // declaring type and field type are checked.
            FieldInfo directory = typeof(VoxelPlay.VoxelPlayEnvironment).GetField("meshingThreads",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (directory == null || directory.DeclaringType != typeof(VoxelPlay.VoxelPlayEnvironment) ||
                directory.FieldType != typeof(VoxelPlay.MeshingThread[])) {
                throw new NotSupportedException("Worker mesher directory changed.");
            }
            FieldInfo poolField = NativeBoundaryLayout.ContextField("chunksPool", typeof(VoxelPlay.VoxelChunk[]));
            VoxelPlay.VoxelChunk[] pool = (VoxelPlay.VoxelChunk[])poolField.GetValue(environment);
            // The pool is captured here so collider custody can later compare against it; more
            // than 3000 entries is rejected.
            if (pool == null || pool.Length == 0 || pool.Length > 3000) {
                throw new NotSupportedException("Worker collider pool profile changed.");
            }
            VoxelPlay.MeshingThread[] meshers = (VoxelPlay.MeshingThread[])directory.GetValue(environment);
            if (meshers == null || meshers.Length != 1 || meshers[0] == null ||
                meshers[0].meshJobs == null || meshers[0].indicesUpdating == null) {
                throw new NotSupportedException("Worker mesher lifecycle supports exactly one initialized mesher.");
            }
            // The ring length sets the size of both bookkeeping arrays. With 64 slots the charge
            // is ArrayBytes(8,64) = 544 plus ArrayBytes(24,64) = 1568, 2112 in all.
            int count = meshers[0].meshJobs.Length;
            if (count < 2 || count > 65536) {
                throw new NotSupportedException("Worker mesher lifecycle ring is outside its bounded profile.");
            }
            parent.Add(checked(ArrayBytes(sizeof(ulong), count) + ArrayBytes(24, count)));
            return new NativeWorkerMesherLifecycle { _session = session, _budget = budget, _parent = parent,
                _environment = environment, _world = environment.world, _poolField = poolField,
                _initialPool = pool,
                _mesher = meshers[0], _ring = meshers[0].meshJobs, _gate = meshers[0].indicesUpdating,
                _closure = closure, _tickets = new ulong[count], _slots = new Slot[count],
                _ownerThread = Thread.CurrentThread.ManagedThreadId,
                _expiry = deadline.CaptureSharedExpiry(() => Stopwatch.GetTimestamp(), Stopwatch.Frequency) };
        }
        // Deliberately conservative private allocation quote for a fixed, held-alive array object.
        private static long ArrayBytes(int stride, int count)
        {
            // Adds a 32-byte header to the payload rounded up to 8, since + binds tighter than &.
            // For example stride 1 and count 5 gives 32 + 8 = 40, and stride 24 and count 3 gives
            // 32 + 72 = 104.
            return checked(32L + (((long)stride * count) + 7 & ~7L));
        }

        private static void Qualify()
        {
            // Slot must be 24 bytes on a 64-bit process: an 8-byte reference, a 4-byte uint, a
            // 4-byte int and an 8-byte ulong.
            if (IntPtr.Size != sizeof(long) || Application.unityVersion != "6000.6.4f1" ||
                UnsafeUtility.SizeOf<Slot>() != 24) {
                throw new NotSupportedException("Worker mesher lifecycle slot layout is not qualified.");
            }
            // A rough metadata quote: 48 base bytes, plus 16 per owner type, plus 8 per declared
            // field. Today that is 25 lifecycle fields and 4 Slot fields, 312 bytes.
            int fieldCount = 0;
            long bytes = 48;
            Type[] owners = { typeof(NativeWorkerMesherLifecycle), typeof(Slot) };
            foreach (Type t in owners) {
                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic |
                    BindingFlags.Public | BindingFlags.DeclaredOnly);
                try {
                    fieldCount += fields.Length;
                    bytes += 16 + fields.Length * (long)sizeof(ulong);
                    foreach (FieldInfo f in fields) {
                        // Fields must be runtime reflection objects with short names. Value-type
                        // fields are limited to int, uint, long, ulong and bool, so any struct
                        // field is refused.
                        if (f.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || f.Name.Length > 32 ||
                            f.FieldType.IsPointer || f.FieldType.IsValueType && f.FieldType != typeof(int) &&
                            f.FieldType != typeof(uint) && f.FieldType != typeof(long) && f.FieldType != typeof(ulong)
                            && f.FieldType != typeof(bool)) {
                            throw new NotSupportedException("Worker mesher lifecycle declared field changed.");
                        }
                    }
                } finally {
                    // Clearing the reflection array drops its references as soon as the check
                    // ends, even when it throws.
                    Array.Clear(fields, 0, fields.Length);
                }
            }
            string[] names = { "jobLifecycle", "jobLifecycleTickets", "jobLifecycleRing",
                "jobLifecycleFlags", "jobLifecycleBodies" };
            // The mesher must declare these five private hook fields with exactly these types, or
            // registration would target an unknown layout.
            Type[] exact = { typeof(VoxelPlay.MeshingThread.IJobLifecycle), typeof(ulong[]),
                typeof(VoxelPlay.MeshJobData[]), typeof(int), typeof(int) };
            for (int i = 0; i < names.Length; i++) {
                FieldInfo f = typeof(VoxelPlay.MeshingThread).GetField(names[i],
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f == null || f.DeclaringType != typeof(VoxelPlay.MeshingThread) || f.FieldType != exact[i] ||
                    f.GetType().FullName != "System.Reflection.RuntimeFieldInfo") {
                    throw new NotSupportedException("Worker mesher native lifecycle fields changed.");
                }
                fieldCount++;
            }
            // With the current 34 fields this check passes (36 ≤ 48). Adding fields to this class
            // or Slot raises both the count and the byte quote.
            if (fieldCount + 2 > 48 || bytes > 1L << 10) {
                throw new NotSupportedException("Worker mesher lifecycle metadata quote exceeded.");
            }
        }

        internal void Register()
        {
            RequireOwnerThread();
            // Registration runs once. If the mesher refuses, because it is not idle or already has
            // a lifecycle, nothing is marked registered.
            if (_released || _registered || !_mesher.TryRegisterJobLifecycle(this, _tickets)) {
                throw new InvalidOperationException("Worker mesher lifecycle registration is not idle.");
            }
            _registered = true;
        }

        internal void RequireBudgetOwner()
        {
            _parent.RequireTransferOwner(_budget);
        }

        internal void EnsureGreedyScratch()
        {
            RequireOwnerThread();
            RequireFor(_session, _budget);
            RequireBudgetOwner();
            if (_greedyScratch != null) {
                _greedyScratch.RequireCurrent();
                return;
            }
            // A fixed charge is added before the scratch object exists. Later calls only recheck
            // the scratch and charge nothing.
            _parent.Add(118560L);
            _greedyScratch = new NativeWorkerGreedyScratch(_parent, _mesher, _environment);
            _greedyScratch.Prepare();
        }

        internal bool HasObservedOwnedGreedyQuads()
        {
            RequireOwnerThread();
            RequireFor(_session, _budget);
            RequireBudgetOwner();
            return _greedyScratch != null && _greedyScratch.HasObservedOwnedQuads();
        }

        internal bool HasObservedBorrowedColliderQuads()
        {
            RequireOwnerThread();
            RequireFor(_session, _budget);
            RequireBudgetOwner();
            return _greedyScratch != null && _greedyScratch.HasObservedBorrowedColliderQuads();
        }

        internal void EnsureLightingLookup()
        {
            RequireOwnerThread();
            RequireFor(_session, _budget);
            RequireBudgetOwner();
            // 8192 bytes are charged on every call, with no early return on repeat calls.
            _parent.Add(2L * 256 * 4 * sizeof(int));
            FieldInfo lookup = NativeBoundaryLayout.ContextField("lightIntensityByType", typeof(byte[]));
            FieldInfo lookupVersion = NativeBoundaryLayout.ContextField("lightIntensityLookupVersion", typeof(int));
            FieldInfo definitionsVersion = NativeBoundaryLayout.ContextField("voxelDefinitionsVersion", typeof(int));
            MethodInfo initializer = typeof(VoxelPlay.VoxelPlayEnvironment).GetMethod(
                "EnsureLightIntensityLookup",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
            // The private initializer must be a parameterless void instance method. A
            // lightRGBByType field must not exist, which limits this to the noncolored lighting
            // layout.
            if (initializer == null || initializer.DeclaringType != typeof(VoxelPlay.VoxelPlayEnvironment) ||
                initializer.IsStatic || initializer.IsGenericMethod || initializer.ReturnType != typeof(void) ||
                initializer.GetType().FullName != "System.Reflection.RuntimeMethodInfo" ||
                initializer.GetParameters().Length != 0 ||
                typeof(VoxelPlay.VoxelPlayEnvironment).GetField("lightRGBByType",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) != null) {
                throw new NotSupportedException(
                    "Worker lighting initializer layout is not the pinned noncolored VP52 profile.");
            }
            VoxelPlay.VoxelDefinition[] definitions = _environment.voxelDefinitions;
            int count = _environment.voxelDefinitionsCount;
            byte[] before = (byte[])lookup.GetValue(_environment);
            int epoch = (int)definitionsVersion.GetValue(_environment);
            if (definitions == null || count < 0 || count > 65536 ||
                count > definitions.Length || before == null) {
                throw new NotSupportedException(
                    "Worker lighting initializer table or lookup is outside the bounded profile.");
            }
            // Snapshot before the call. If the lookup is shorter than the definition count, the
            // initializer is expected to grow it to count+64. For example count 300 with length
            // 256 charges ArrayBytes(1,364) = 400, and the result must be a new 364-byte array.
            bool willGrowByExpectedFormula = before.Length < count;
            if (willGrowByExpectedFormula) {
                _parent.Add(ArrayBytes(sizeof(byte), checked(count + 64)));
            }
            initializer.Invoke(_environment, null);
            // The reflected call could run arbitrary code, so thread, identity and budget
            // ownership are checked again before the result is read.
            RequireOwnerThread();
            RequireFor(_session, _budget);
            RequireBudgetOwner();
            byte[] after = (byte[])lookup.GetValue(_environment);
            // Both version fields must still equal the epoch read before the call, and the array
            // must have grown exactly as expected or stayed the same object.
            if (!ReferenceEquals(_environment.voxelDefinitions, definitions) ||
                _environment.voxelDefinitionsCount != count ||
                (int)definitionsVersion.GetValue(_environment) != epoch ||
                (int)lookupVersion.GetValue(_environment) != epoch || after == null ||
                (willGrowByExpectedFormula
                    ? (after.Length != count + 64 ||
                        ReferenceEquals(after, before))
                    : !ReferenceEquals(after, before))) {
                throw new InvalidDataException(
                    "Worker lighting initializer changed outside its prepaid source profile.");
            }
        }

        internal Array EnsureSunSpreadCapacity(NativeLightQueueLayout layout,
            NativeLightQueueLayoutReceipt receipt, int nodes)
        {
            RequireOwnerThread();
            RequireFor(_session, _budget);
            RequireBudgetOwner();
            // Cap of 15×1048576 nodes. The fixed 8192-byte charge below applies even when the
            // current backing is large enough.
            if (layout == null || receipt == null || nodes < 0 || nodes > 15 * 1048576) {
                throw new ArgumentException("Sunlight capacity requires the original bounded lighting layout.");
            }
            _parent.Add(8192L);
            receipt.Require(layout);
            object queue = layout.Roots[0].GetValue(_environment);
            // Only the first spread queue is touched, and it must be empty, so swapping its
            // backing array loses no queued nodes.
            if (queue == null || queue.GetType() != layout.Lists[0] ||
                (int)layout.Count[0].GetValue(queue) != 0) {
                throw new NotSupportedException(
                    "Sunlight capacity provisioning requires the actual empty spread queue.");
            }
            Array backing = (Array)layout.Values[0].GetValue(queue);
            if (backing == null || backing.GetType() != layout.Values[0].FieldType) {
                throw new NotSupportedException("Sunlight capacity backing has an unsupported node layout.");
            }
            if (backing.Length >= nodes) {
                return backing;
            }
            // Each node is charged 16 bytes. For example 1000 nodes adds ArrayBytes(16,1000) =
            // 16032 before the array is allocated.
            _parent.Add(ArrayBytes(16, nodes));
            Array replacement = Array.CreateInstance(layout.Nodes[0], nodes);
            receipt.Require(layout);
            RequireOwnerThread();
            RequireFor(_session, _budget);
            RequireBudgetOwner();
            // Allocation may let other code run, so the queue, the backing and the zero count are
            // rechecked before the swap.
            if (!ReferenceEquals(layout.Roots[0].GetValue(_environment), queue) ||
                !ReferenceEquals(layout.Values[0].GetValue(queue), backing) ||
                (int)layout.Count[0].GetValue(queue) != 0) {
                throw new InvalidDataException("Sunlight queue changed before prepaid empty-backing publication.");
            }
            layout.Values[0].SetValue(queue, replacement);
            receipt.Require(layout);
            RequireFor(_session, _budget);
            RequireBudgetOwner();
            // Checked again after the swap to confirm the new array is the one now in place.
            if (!ReferenceEquals(layout.Roots[0].GetValue(_environment), queue) ||
                !ReferenceEquals(layout.Values[0].GetValue(queue), replacement) ||
                (int)layout.Count[0].GetValue(queue) != 0) {
                throw new InvalidDataException("Sunlight queue changed after prepaid backing publication.");
            }
            return replacement;
        }

        internal void RequireFor(NativeWorkerWorldSession session, NativeStorageBudget budget)
        {
            // Any change to session, budget, environment, world, ring, gate or registration, or a
            // joined or faulted mesher, ends all further owner-side work.
            if (_released || _joined || !_registered || !ReferenceEquals(session, _session) ||
                !ReferenceEquals(budget, _budget) || !ReferenceEquals(session.Environment, _environment) ||
                !ReferenceEquals(_environment.world, _world) || !ReferenceEquals(_mesher.meshJobs, _ring) ||
                !ReferenceEquals(_mesher.indicesUpdating, _gate) ||
                !ReferenceEquals(_mesher.RegisteredJobLifecycle, this) || _mesher.JobLifecycleFaulted) {
                throw new InvalidDataException("Worker mesher lifecycle identity or state changed.");
            }
            if (_greedyScratch != null) _greedyScratch.RequireCurrent();
        }

        private void RequireCallback(VoxelPlay.MeshingThread mesher, bool retiring = false)
        {
            // Callbacks must come from the same mesher while it holds the monitor on its gate.
            // With retiring set, the environment, world and greedy-root checks are skipped.
            if (_released || _joined || !ReferenceEquals(mesher, _mesher) || !ReferenceEquals(mesher.meshJobs, _ring) ||
                !ReferenceEquals(mesher.indicesUpdating, _gate) || !Monitor.IsEntered(_gate) ||
                !retiring && (!ReferenceEquals(_session.Environment, _environment) ||
                    !ReferenceEquals(_environment.world, _world))) {
                throw new InvalidDataException("Worker mesher lifecycle callback owner changed.");
            }
            if (!retiring && _greedyScratch != null) _greedyScratch.RequireCallbackRoots();
        }

        internal void PrepareWaterNoOp(Delegate callback, long boundaryExpiry)
        {
            RequireOwnerThread(); RequireFor(_session, _budget); RequireBudgetOwner();
            // The caller's boundary can only shorten the shared deadline, never extend it.
            boundaryExpiry = Math.Min(_expiry, boundaryExpiry);
            if (Stopwatch.GetTimestamp() >= boundaryExpiry) {
                throw new TimeoutException("Owned water custody boundary expired before capture.");
            }
            // A null callback is accepted only if no water custody was ever captured. Once
            // captured, the callback must stay present and keep the same identity.
            if (callback == null) {
                if (_waterNoOp != null) throw new InvalidOperationException("Owned water callback cannot disappear after capture.");
                return;
            }
            if (_waterNoOp == null) {
                if (_jobLists != null) {
                    throw new NotSupportedException(
                        "Water custody must precede managed slot preparation.");
                }
                _waterNoOp = NativeWorkerWaterNoOp.Create(_parent, _environment, callback, boundaryExpiry);
            } else {
                if (!ReferenceEquals(_waterNoOp.Callback, callback)) {
                    throw new InvalidOperationException("Owned water callback identity changed.");
                }
                // Each repeat check after capture charges 512 bytes.
                _parent.Add(512L);
                _waterNoOp.Require();
            }
        }

        internal void EnsureColliderOutputs(long boundaryExpiry)
        {
            RequireOwnerThread(); RequireFor(_session, _budget); RequireBudgetOwner();
            long original = Math.Min(_expiry, boundaryExpiry);
            long now = Stopwatch.GetTimestamp();
            if (now >= original) throw new TimeoutException("Collider custody original boundary expired.");
            // Custody gets at most two seconds from now. For example with a 10 MHz Stopwatch it is
            // capped at now+20,000,000 ticks, or sooner if the original boundary is earlier.
            long expiry = Math.Min(original, checked(now + 2 * Stopwatch.Frequency));
            if (_colliderOutputs == null) {
                // Collider custody must exist before managed slot lists, because those lists are
                // created with it.
                if (_jobLists != null)
                    throw new InvalidOperationException(
                        "Collider custody must precede managed output permission.");
                _parent.Add(NativeWorkerColliderOutputCustody.Quote(_initialPool.Length));
                _colliderOutputs = new NativeWorkerColliderOutputCustody(
                    _environment, _mesher, _initialPool, _poolField);
                _colliderOutputs.Capture(expiry);
            }
            else { _parent.Add(4096L); _colliderOutputs.RequireCurrent(expiry); }
        }

        internal void RequireSafeColliderDisposal()
        {
            RequireOwnerThread();
            // Three cases: retained custody decides on its own; slot lists without custody are
            // refused; with neither, all four mesher indices must match unless the mesher has
            // joined, which means no job is in flight.
            if (_colliderOutputs != null) {
                _colliderOutputs.RequireSafeDisposal();
            } else if (_jobLists != null) {
                throw new InvalidOperationException(
                    "Collider output permission lacks retained custody.");
            } else if (!_joined && (_mesher.meshJobMeshLastIndex !=
                    _mesher.meshJobMeshDataGenerationIndex ||
                    _mesher.meshJobMeshLastIndex !=
                    _mesher.meshJobMeshDataGenerationReadyIndex ||
                    _mesher.meshJobMeshLastIndex != _mesher.meshJobMeshUploadIndex)) {
                throw new InvalidOperationException(
                    "Unadopted collider output cannot be destroyed as an idle constructor world.");
            }
        }

        internal void PrepareManagedJobSlot(VoxelPlay.VoxelChunk[] candidates)
        {
            PrepareManagedJobSlotAt(candidates, _expiry);
        }

        internal void PrepareManagedJobSlotAt(VoxelPlay.VoxelChunk[] candidates,
            long boundaryExpiry)
        {
            RequireOwnerThread(); RequireFor(_session, _budget); RequireBudgetOwner();
            boundaryExpiry = Math.Min(_expiry, boundaryExpiry);
            // One timestamp starts both timers, so publication group 0 and managed group 1 share a
            // start.
            long started = Stopwatch.GetTimestamp();
            NativePublicationCost.Timer publication =
                NativePublicationCost.MeasureAt(_slotTiming, 0, started);
            NativePublicationCost.Timer managed =
                NativePublicationCost.MeasureAt(_slotTiming, 1, started);
            try {
                // Even on expiry the timing record is started and marked expired before the throw,
                // so a reader can see the rejection.
                if (started >= boundaryExpiry) {
                    NativeSlotTiming.Begin(_slotTiming, started, boundaryExpiry, 0,
                        candidates == null ? -1 : candidates.Length, _ring.Length,
                        1);
                    NativeSlotTiming.Expired(
                        _slotTiming, started, boundaryExpiry, boundaryExpiry);
                    throw new TimeoutException(
                        "Managed job-slot original deadline elapsed before preparation.");
                }
                long expiry = Math.Min(boundaryExpiry,
                    checked(started + 2 * Stopwatch.Frequency));
                NativeSlotTiming.Begin(_slotTiming, started, boundaryExpiry,
                    expiry, candidates == null ? -1 : candidates.Length, _ring.Length,
                    1);
                try {
                    // Collider custody is ensured before the lists are created; the lists are made
                    // once and prepared on every call.
                    EnsureColliderOutputs(boundaryExpiry);
                    if (_jobLists == null) {
                        _jobLists = NativeWorkerManagedSlot.Create(_parent, _environment,
                            _mesher, _expiry, expiry, _waterNoOp, _colliderOutputs,
                            _slotTiming);
                    }
                    _jobLists.Prepare(candidates, boundaryExpiry, expiry, ref managed);
                    NativeSlotTiming.Boundary(_slotTiming, 4, 15, 2);
                } catch {
                    NativeSlotTiming.ObservedFailure(
                        _slotTiming, Stopwatch.GetTimestamp());
                    throw;
                }
                // Completion is marked only on success; both timers are still disposed on every
                // path.
                publication.Complete();
            } finally {
                managed.Dispose();
                publication.Dispose();
            }
        }

        internal void EnterManagedJobGeneration()
        {
            EnterManagedJobGenerationAt(_expiry);
        }

        internal void EnterManagedJobGenerationAt(long boundaryExpiry)
        {
            RequireOwnerThread(); RequireFor(_session, _budget); RequireBudgetOwner();
            long expiry = Math.Min(_expiry, boundaryExpiry);
            long now = Stopwatch.GetTimestamp();
            NativePublicationCost.Timer timing =
                NativePublicationCost.MeasureAt(_slotTiming, 7, now);
            try {
                if (now >= expiry) {
                    NativeSlotTiming.Begin(_slotTiming, now, expiry, 0, -1,
                        _ring.Length, 2);
                    NativeSlotTiming.Expired(_slotTiming, now, expiry, expiry);
                    throw new TimeoutException("Managed generation original boundary expired.");
                }
                // Generation needs both the prepared slot lists and the greedy scratch, so
                // EnsureGreedyScratch and PrepareManagedJobSlot must both come first.
                if (_jobLists == null || _greedyScratch == null) {
                    throw new InvalidOperationException(
                        "Managed job generation has no prepaid slot/greedy custody.");
                }
                _greedyScratch.RequireGenerationReady(expiry);
                _jobLists.EnterGeneration(expiry);
                timing.Complete();
            } finally {
                timing.Dispose();
            }
        }

        internal void EnterManagedJobSlot()
        {
            // Only the thread is checked here, not RequireFor, so entry still works when the
            // session state has changed.
            RequireOwnerThread();
            NativePublicationCost.Timer timing = MeasureCost(6);
            try {
                if (_jobLists == null) {
                    throw new InvalidOperationException("Managed job slot has not been prepared.");
                }
                _jobLists.Enter();
                timing.Complete();
            } finally {
                timing.Dispose();
            }
        }

        internal void ExitManagedJobSlot()
        {
            RequireOwnerThread();
            // Exit does nothing if no slot was ever prepared, so cleanup paths may call it freely.
            _jobLists?.Exit();
        }

        public bool TryAdmit(VoxelPlay.MeshingThread mesher, int slot, VoxelPlay.VoxelChunk chunk, uint revision, out ulong ticket)
        {
            ticket = 0; RequireCallback(mesher);
            // Rejections return false instead of throwing, because the mesher calls this while
            // holding its gate. Only a broken callback owner throws.
            if (_session.TemplateSourceLifecycleAdmissionsStopped || Stopwatch.GetTimestamp() >= _expiry) return false;
            // A slot may be reused only when the mesher holds no ticket for it and the previous
            // local ticket reached phase 4, after four Transition steps.
            if (slot < 0 || slot >= _slots.Length || _tickets[slot] != 0 ||
                _slots[slot].Ticket != 0 && _slots[slot].Phase != 4) return false;
            // 4096 voxels is one 16×16×16 chunk.
            if (chunk == null || chunk.voxels == null || chunk.voxels.Length != 4096) return false;
            VoxelPlay.Vector3d p = chunk.position;
            // The position must be the exact center of a chunk cell. For example x=40 gives
            // floor(2.5)=2 and 2×16+8=40, and x=-8 gives floor(-0.5)=-1 and -16+8=-8.
            double chunkX = Math.Floor(p.x / 16.0), chunkY = Math.Floor(p.y / 16.0), chunkZ = Math.Floor(p.z / 16.0);
            // X and Z must fit 24-bit signed range and Y a short before the int casts, and the
            // cell must be in the closure. The serial must not be saturated.
            if (chunkX < -8388608d || chunkX > 8388607d || chunkY < short.MinValue || chunkY > short.MaxValue ||
                chunkZ < -8388608d || chunkZ > 8388607d || p.x != chunkX * 16 + 8 || p.y != chunkY * 16 + 8 ||
                p.z != chunkZ * 16 + 8 ||
                !_closure.Contains(new ChunkCoord((int)chunkX, (int)chunkY, (int)chunkZ)) || _serial == ulong.MaxValue) return false;
            // TryConsume runs last because it changes slot-list state; every cheaper check has
            // already passed by then.
            if (_jobLists == null || !_jobLists.TryConsume(slot, chunk, revision)) return false;
            ticket = ++_serial;
            // The ticket is stored only after consumption succeeds, and each new admission starts
            // at phase 0.
            _slots[slot] = new Slot { Chunk = chunk, Revision = revision, Ticket = ticket, Phase = 0 };
            return true;
        }

        public void Transition(VoxelPlay.MeshingThread mesher, int slot, ulong ticket, VoxelPlay.VoxelChunk chunk, uint revision, VoxelPlay.MeshingThread.JobLifecyclePhase phase)
        {
            RequireCallback(mesher);
            // _tickets[slot] must equal the ticket issued by TryAdmit. This class never writes
            // that array, so the value is the one the mesher recorded.
            if (slot < 0 || slot >= _slots.Length || ticket == 0 || _tickets[slot] != ticket)
                throw new InvalidDataException("Worker mesher lifecycle transition has no admission.");
            // Phases must arrive in order: the enum value passed must equal the stored phase,
            // which then advances by one.
            Slot s = _slots[slot]; int expected = (int)phase;
            if (s.Ticket != ticket || !ReferenceEquals(s.Chunk, chunk) ||
                s.Revision != revision || s.Phase != expected)
                throw new InvalidDataException("Worker mesher lifecycle transition changed token, chunk, revision or phase.");
            s.Phase = expected + 1; _slots[slot] = s;
        }

        public void Joined(VoxelPlay.MeshingThread mesher)
        {
            // Retiring mode skips the environment checks. After this, RequireFor and every later
            // callback throw.
            RequireCallback(mesher, true); _joined = true;
        }

        internal void ReleaseAfterRetirement()
        {
            RequireOwnerThread();
            if (_released) return;
            // Release waits until the session reports native workers joined and, if registered,
            // the mesher's Joined callback was seen.
            if (!_session.NativeWorkersJoined || _environment != null || (_registered && !_joined))
                throw new InvalidOperationException("Worker mesher lifecycle awaits observed native retirement.");
            // Arrays are zeroed before the references are dropped. Custody objects clear their own
            // state, and the released flag is set last.
            if (_slots != null) Array.Clear(_slots, 0, _slots.Length);
            if (_tickets != null) Array.Clear(_tickets, 0, _tickets.Length);
            if (_colliderOutputs != null) _colliderOutputs.ClearAfterRetirement();
            _colliderOutputs = null;
            if (_jobLists != null) _jobLists.Clear();
            _jobLists = null;
            if (_slotTiming != null) Array.Clear(_slotTiming, 0, _slotTiming.Length);
            _slotTiming = null;
            if (_lightingWitness != null) Array.Clear(_lightingWitness, 0, _lightingWitness.Length);
            _lightingWitness = null;
            if (_waterNoOp != null) _waterNoOp.Clear();
            _waterNoOp = null;
            if (_greedyScratch != null) _greedyScratch.Clear();
            _greedyScratch = null; _poolField = null; _initialPool = null;
            _slots = null; _tickets = null; _ring = null; _gate = null; _closure = null;
            _mesher = null; _session = null; _environment = null; _world = null;
            _budget = null; _parent = null; _released = true;
        }

        private void RequireOwnerThread()
        {
            // The owner is the thread that called Prepare. Every owner-side call checks it, and a
            // mismatch throws.
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
                throw new InvalidOperationException("Worker mesher lifecycle owner thread changed.");
        }

        /// <summary>
        /// Qualify holds this at 24 bytes. Phase 0 means admitted and 4 means reusable; Ticket 0
        /// means never admitted.
        /// </summary>
        private struct Slot { internal VoxelPlay.VoxelChunk Chunk; internal uint Revision; internal int Phase; internal ulong Ticket; }
    }
}
