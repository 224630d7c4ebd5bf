/*
 * These types gate access to a VoxelPlay environment. A read-only reservation binding records one
 * root composition on the thread and frame that create it, and holds a 192-byte budget reservation
 * until it is disposed. Callers arm it for one batch, ask whether it can be preserved, and require
 * that later arguments still match it by reference. A static helper promotes one ready column of
 * the environment's height map cache to the head of its LRU list. It calls the environment's own
 * lookup through reflection, checks the cache's private layout and whole chain first, and verifies
 * afterwards that only the expected relinking happened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// A lease over one recorded composition, and every instance method first checks that it runs
    /// on the creating thread. _valid and _admittedBatch together mean armed: ArmForBatch sets both
    /// and Invalidate clears both.
    /// </summary>
    internal sealed class NativeRootReadOnlyReservationBinding : IDisposable
    {
        private object _root;
        private object _session;
        private object _caller;
        private VoxelPlay4AttachmentOccupancy _occupancy;
        private Func<Core.Kernel.VoxelAddress, bool?> _reader;
        private Func<IDisposable> _batchFactory;
        private IDisposable _scope;
        private IDisposable _payment;
        private IDisposable _admittedBatch;
        private NativePhysicalGeometryCatalogue _catalogue;
        private NativeStorageBudget _budget;
        /// <summary>
        /// Recorded by the constructor; later frame checks compare _frame with Time.frameCount, so
        /// arming and preserving only succeed within the creation frame.
        /// </summary>
        private readonly int _thread;
        private readonly int _frame;
        private readonly int _epoch;
        private readonly int _lifetime;
        private readonly ulong _generation;
        /// <summary>
        /// Starts false, so a new binding cannot be preserved until ArmForBatch admits a batch.
        /// </summary>
        private bool _valid;
        /// <summary>
        /// Set only by Dispose and never reset; once it is set, every check that reads it fails.
        /// </summary>
        private bool _closed;

        internal object BootstrapOwner => _root;

        /// <summary>
        /// Rejects any null argument with a parameterless ArgumentNullException. It then reserves
        /// 192 bytes of authority proof from the budget before constructing, and the new binding
        /// owns that reservation until Dispose.
        /// </summary>
        internal static NativeRootReadOnlyReservationBinding RegisterBootstrapComposition(
            object root,
            object session,
            object caller,
            VoxelPlay4AttachmentOccupancy occupancy,
            Func<Core.Kernel.VoxelAddress, bool?> originalReader,
            Func<IDisposable> originalBatchFactory,
            IDisposable scope,
            NativePhysicalGeometryCatalogue catalogue,
            NativeStorageBudget budget,
            int epoch,
            int lifetime,
            ulong generation)
        {
            if (root == null || session == null || caller == null || occupancy == null ||
                originalReader == null || originalBatchFactory == null || scope == null ||
                catalogue == null || budget == null)
            {
                throw new ArgumentNullException();
            }
            var payment = budget.ReserveAuthorityProof(192L);
            try
            {
                var result = new NativeRootReadOnlyReservationBinding(
                    root, session, caller, occupancy, originalReader,
                    originalBatchFactory, scope, catalogue, budget, epoch,
                    lifetime, generation, payment);
                // Clearing the local hands the reservation to the binding, so the finally block
                // disposes it only if the constructor threw.
                payment = null;
                return result;
            }
            finally
            {
                if (payment != null) payment.Dispose();
            }
        }

        /// <summary>
        /// Stores the arguments as given and records the current managed thread id and Unity frame
        /// count; _valid is left false.
        /// </summary>
        private NativeRootReadOnlyReservationBinding(
            object root,
            object session,
            object caller,
            VoxelPlay4AttachmentOccupancy occupancy,
            Func<Core.Kernel.VoxelAddress, bool?> reader,
            Func<IDisposable> batchFactory,
            IDisposable scope,
            NativePhysicalGeometryCatalogue catalogue,
            NativeStorageBudget budget,
            int epoch,
            int lifetime,
            ulong generation,
            IDisposable payment)
        {
            _root = root;
            _session = session;
            _caller = caller;
            _occupancy = occupancy;
            _reader = reader;
            _batchFactory = batchFactory;
            _scope = scope;
            _catalogue = catalogue;
            _budget = budget;
            _epoch = epoch;
            _lifetime = lifetime;
            _generation = generation;
            _payment = payment;
            _thread = Thread.CurrentThread.ManagedThreadId;
            _frame = Time.frameCount;
        }

        /// <summary>
        /// Disarms without closing, so a later ArmForBatch in the same frame can make the binding
        /// valid again.
        /// </summary>
        internal void Invalidate()
        {
            RequireThread();
            _valid = false;
            _admittedBatch = null;
        }

        internal void ValidateRootContext(
            object root,
            object session,
            object caller,
            int epoch,
            int lifetime,
            ulong generation)
        {
            RequireThread();
            // Disarming comes before the comparison, so even a fully matching context leaves the
            // binding unarmed and needs a new ArmForBatch. Root, session and caller are compared
            // by reference, because the operands are typed object.
            Invalidate();
            if (_closed || _frame != Time.frameCount || _root != root || _session != session ||
                _caller != caller || epoch != _epoch || lifetime != _lifetime ||
                generation != _generation)
            {
                throw new InvalidOperationException("Audited Root reservation composition changed.");
            }
        }

        internal void ArmForBatch(IDisposable batch)
        {
            RequireThread();
            if (_closed || _frame != Time.frameCount)
                throw new InvalidOperationException("Audited Root read window is closed.");
            // The strict batch check runs before any field changes, so if it throws, the
            // previously admitted batch and its validity stay as they were.
            _occupancy.RequireStrictGeometryCatalogueBatch(
                _scope, _catalogue, _budget, batch);
            _admittedBatch = batch;
            _valid = true;
        }

        internal void RevokeBatch(IDisposable batch)
        {
            RequireThread();
            // A batch other than the admitted one is ignored, so revoking an older batch cannot
            // disarm a newer one.
            if (ReferenceEquals(_admittedBatch, batch)) Invalidate();
        }

        /// <summary>
        /// Returns false without throwing for a closed, unarmed, other-frame or differently
        /// composed binding. Only when all of these match does it rerun the strict batch check,
        /// which can still throw.
        /// </summary>
        internal bool CanPreserve(
            VoxelPlay4AttachmentOccupancy occupancy,
            Func<Core.Kernel.VoxelAddress, bool?> reader)
        {
            RequireThread();
            if (_closed || !_valid || _admittedBatch == null ||
                _frame != Time.frameCount || !ReferenceEquals(_occupancy, occupancy) ||
                !ReferenceEquals(_reader, reader))
            {
                return false;
            }
            occupancy.RequireStrictGeometryCatalogueBatch(
                _scope, _catalogue, _budget, _admittedBatch);
            return true;
        }

        /// <summary>
        /// Unlike CanPreserve, this ignores arming and frame, throws on any mismatch, and checks
        /// the catalogue binding rather than a batch.
        /// </summary>
        internal void RequireOccupancy(
            VoxelPlay4AttachmentOccupancy occupancy,
            Func<Core.Kernel.VoxelAddress, bool?> reader)
        {
            RequireThread();
            if (_closed || !ReferenceEquals(_occupancy, occupancy) || !ReferenceEquals(_reader, reader))
                throw new InvalidOperationException("Audited Root reservation reader differs from its original composition.");
            occupancy.RequireStrictGeometryCatalogueBinding(_scope, _catalogue, _budget);
        }

        internal void RequireCaller(object caller, Func<IDisposable> originalBatchFactory)
        {
            RequireThread();
            if (_closed || !ReferenceEquals(_caller, caller) ||
                !ReferenceEquals(_batchFactory, originalBatchFactory))
            {
                throw new InvalidOperationException("Audited Root original batch binding changed.");
            }
        }

        /// <summary>
        /// Checks caller and factory identity first, then runs the strict batch check on the given
        /// batch, which need not be the admitted one.
        /// </summary>
        internal void RequireBatch(object caller, Func<IDisposable> originalBatchFactory, IDisposable batch)
        {
            RequireCaller(caller, originalBatchFactory);
            _occupancy.RequireStrictGeometryCatalogueBatch(
                _scope, _catalogue, _budget, batch);
        }

        private void RequireThread()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Audited Root reservation lease changed thread.");
        }

        /// <summary>
        /// Disarms, closes and drops every reference. The reservation is disposed once and then
        /// nulled, so a repeated call on the same thread releases nothing further.
        /// </summary>
        public void Dispose()
        {
            RequireThread();
            Invalidate();
            _closed = true;
            _root = null;
            _session = null;
            _caller = null;
            _occupancy = null;
            _reader = null;
            _batchFactory = null;
            _scope = null;
            _catalogue = null;
            _budget = null;
            if (_payment != null)
            {
                _payment.Dispose();
                _payment = null;
            }
        }
    }

    /// <summary>
    /// Raised when the environment or cache does not match the expected layout or state before the
    /// cache is touched, as opposed to the InvalidOperationException raised when something changed
    /// across the call.
    /// </summary>
    internal sealed class NativeRootReadyHeightProfileException : NotSupportedException
    {
        internal NativeRootReadyHeightProfileException(string reason)
            : base("UnsupportedGenerationAdmission: ready height cache: " + reason)
        {
        }
    }

    /// <summary>Touches one ready column in the height map cache LRU.</summary>
    internal static class NativeRootReadyHeightCacheHit
    {
        // Exact strict-profile layout; shapes are revalidated before mutation.
        private const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance;
        /// <summary>
        /// The byte count reserved from the budget for each touch and released when it ends.
        /// </summary>
        internal static long Quote()
        {
            return 1024L;
        }

        /// <summary>
        /// Precondition guard: a false value means the environment does not fit the expected
        /// profile.
        /// </summary>
        private static void Profile(bool value, string reason)
        {
            if (!value) throw new NativeRootReadyHeightProfileException(reason);
        }

        /// <summary>
        /// Postcondition guard used after the native call: a false value means the cache ended up
        /// in a state other than the expected one.
        /// </summary>
        private static void Need(bool value, string reason)
        {
            if (!value) throw new InvalidOperationException("Ready height cache changed: " + reason);
        }

        /// <summary>
        /// Requires the field to exist and to have exactly the expected type, so a renamed or
        /// retyped field fails as a profile mismatch.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type expected)
        {
            var field = type.GetField(name, Fields);
            Profile(field != null && field.FieldType == expected, "field " + name);
            return field;
        }

        /// <summary>
        /// Resolves the layout on each call. Entry must have exactly six instance fields, the
        /// columns dictionary must be Dictionary&lt;long, Entry&gt;, and the lookup must take
        /// (double, double, out HeightMapInfo[]).
        /// </summary>
        internal static Metadata Describe()
        {
            var cacheType = typeof(HeightMapCache);
            var entry = cacheType.GetNestedType("Entry", BindingFlags.NonPublic);
            Profile(entry != null && entry.GetFields(Fields).Length == 6, "entry layout");
            var columnsType = typeof(Dictionary<,>).MakeGenericType(typeof(long), entry);
            Metadata result = new Metadata
            {
                Entry = entry,
                Cache = Field(typeof(VoxelPlayEnvironment), "heightMapCache", cacheType),
                Columns = Field(cacheType, "columns", columnsType),
                Head = Field(cacheType, "head", entry),
                Tail = Field(cacheType, "tail", entry),
                Evictions = Field(cacheType, "evictions", typeof(long)),
                Max = Field(cacheType, "maxColumns", typeof(int)),
                Key = Field(entry, "key", typeof(long)),
                Heights = Field(entry, "heights", typeof(HeightMapInfo[])),
                Ready = Field(entry, "ready", typeof(bool)),
                Filling = Field(entry, "filling", typeof(bool)),
                Previous = Field(entry, "prev", entry),
                Next = Field(entry, "next", entry),
                Native = typeof(VoxelPlayEnvironment).GetMethod(
                    "GetHeightMapInfoFast",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new[]{ typeof(double), typeof(double), typeof(HeightMapInfo[]).MakeByRefType() },
                    null)
            };
            // Metadata must have exactly the 14 fields assigned above, and each must be a
            // reference type.
            Profile(typeof(Metadata).GetFields(Fields).Length == 14 &&
                result.Native != null && result.Native.ReturnType == typeof(void),
                "metadata/native layout");
            foreach (FieldInfo field in typeof(Metadata).GetFields(Fields))
            {
                Profile(!field.FieldType.IsValueType, "metadata reference layout");
            }
            return result;
        }

        /// <summary>
        /// Checks the deadline once before admission and discards the returned outcome.
        /// </summary>
        internal static void TouchReadyColumn(
            VoxelPlayEnvironment? environment,
            Core.Kernel.ChunkCoord coordinate,
            NativeStorageBudget? budget,
            NativeDeadline? deadline)
        {
            if (deadline == null) throw new ArgumentNullException("deadline");
            if (deadline.IsExpired) throw new TimeoutException("Original ready-height deadline expired.");
            TouchReadyColumnAfterClockAdmission(environment, coordinate, budget);
        }

        internal static NativeRootReadyHeightOutcome TouchReadyColumnAfterClockAdmission(
            VoxelPlayEnvironment? environment,
            Core.Kernel.ChunkCoord coordinate,
            NativeStorageBudget? budget)
        {
            // The envelope allows at most 67108864 bytes (64 MiB) and 64 reservations; the
            // reservation is taken before the try, so a failure there leaves nothing to release.
            if (budget == null || budget.MaximumBytes > 67108864L ||
                budget.MaximumReservations > 64)
                throw new InvalidOperationException("Ready height cache requires the original envelope.");
            IDisposable payment = budget.ReserveAuthorityProof(Quote());
            Metadata metadata = null;
            object cache = null;
            object target = null;
            object head = null;
            object tail = null;
            object previous = null;
            object next = null;
            IDictionary? columns = null;
            HeightMapInfo[]? expectedHeights = null;
            object[] arguments = null!;
            try
            {
                budget.RequireExactReservation(payment);
                Profile(environment != null && environment.GetType() == typeof(VoxelPlayEnvironment) &&
                    environment.world != null && environment.world.terrainGenerator != null &&
                    environment.world.terrainGenerator.usesHeightAndMoisture, "true-height environment");
                metadata = Describe();
                cache = metadata.Cache.GetValue(environment);
                Profile(cache != null && cache.GetType() == typeof(HeightMapCache), "cache type");
                columns = metadata.Columns.GetValue(cache) as IDictionary;
                // The dictionary must be non-empty, hold at most 8192 columns and use the default
                // long comparer, so lookups by the key built below behave as expected.
                Profile(columns != null && columns.GetType() == metadata.Columns.FieldType &&
                    columns.Count > 0 && columns.Count <= 8192 &&
                    columns.GetType().GetProperty("Comparer").GetValue(columns) ==
                    (object)EqualityComparer<long>.Default, "dictionary profile");
                // Packs X into the high 32 bits and Z, as unsigned, into the low bits; for example
                // X=1, Z=-1 gives 0x100000000 ^ 0xFFFFFFFF = 0x1FFFFFFFF.
                long key = ((long)coordinate.X << 32) ^ (uint)coordinate.Z;
                // The non-generic dictionary indexer returns null for an absent key, which the
                // next check reports as a cold column.
                target = columns[key];
                Profile(target != null && target.GetType() == metadata.Entry, "cold column");
                expectedHeights = metadata.Heights.GetValue(target) as HeightMapInfo[];
                Profile((bool)metadata.Ready.GetValue(target) && !(bool)metadata.Filling.GetValue(target) &&
                    expectedHeights != null && expectedHeights.Length == 256,
                    "ready nonfilling array");
                head = metadata.Head.GetValue(cache);
                tail = metadata.Tail.GetValue(cache);
                int count = columns.Count;
                int maximum = (int)metadata.Max.GetValue(cache);
                long before = (long)metadata.Evictions.GetValue(cache);
                // Walks the whole chain from head before any mutation, checking that each node's
                // prev equals the node visited before it and that the dictionary maps each node's
                // key back to that node.
                object lruCursor = head;
                int links = 0;
                bool found = false;
                while (lruCursor != null)
                {
                    // links is incremented before the bound check, so a cycle fails after count
                    // nodes rather than looping forever.
                    Profile((links = links + 1) <= count && lruCursor.GetType() == metadata.Entry &&
                        metadata.Previous.GetValue(lruCursor) == previous, "LRU chain");
                    long current = (long)metadata.Key.GetValue(lruCursor);
                    Profile(object.ReferenceEquals(columns[current], lruCursor) &&
                        metadata.Heights.GetValue(lruCursor) is HeightMapInfo[] currentArray &&
                        currentArray.Length == 256,
                        "LRU membership/array");
                    if (object.ReferenceEquals(lruCursor, target)) found = true;
                    previous = lruCursor;
                    lruCursor = metadata.Next.GetValue(lruCursor);
                }
                // The walk must visit exactly every dictionary entry, include the target and end
                // at the recorded tail.
                Profile(links == count && found && object.ReferenceEquals(previous, tail) &&
                    head != null && tail != null, "LRU coverage");
                // The neighbours before the call are kept to check the splice afterwards.
                previous = metadata.Previous.GetValue(target);
                next = metadata.Next.GetValue(target);
                bool alreadyHead = object.ReferenceEquals(head, target);
                // Coordinates are scaled by 16.0, so X=3, Z=-2 gives 48.0 and -32.0; the third
                // slot receives the out array.
                arguments = new object[]{ coordinate.X * 16.0, coordinate.Z * 16.0, null };
                try
                {
                    metadata.Native.Invoke(environment, arguments);
                }
                catch (TargetInvocationException exception) when (exception.InnerException != null)
                {
                    // Rethrows the inner exception with its original stack trace instead of the
                    // reflection wrapper.
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                    throw;
                }
                // The call must return the same heights array, keep the cache, dictionary, count,
                // eviction counter and maximum unchanged, and leave the target ready, not filling
                // and at the head with a null prev.
                Need(object.ReferenceEquals(arguments[2], expectedHeights) &&
                    object.ReferenceEquals(metadata.Cache.GetValue(environment), cache) &&
                    object.ReferenceEquals(metadata.Columns.GetValue(cache), columns) &&
                    columns.Count == count && (long)metadata.Evictions.GetValue(cache) == before &&
                    (int)metadata.Max.GetValue(cache) == maximum &&
                    object.ReferenceEquals(columns[key], target) &&
                    (long)metadata.Key.GetValue(target) == key && (bool)metadata.Ready.GetValue(target) &&
                    !(bool)metadata.Filling.GetValue(target) &&
                    object.ReferenceEquals(metadata.Heights.GetValue(target), expectedHeights) &&
                    object.ReferenceEquals(metadata.Head.GetValue(cache), target) &&
                    object.ReferenceEquals(metadata.Previous.GetValue(target), null), "native result");
                if (alreadyHead)
                {
                    // A head hit must not move anything: the target's next and the tail stay as
                    // they were.
                    Need(object.ReferenceEquals(metadata.Next.GetValue(target), next) &&
                        object.ReferenceEquals(metadata.Tail.GetValue(cache), tail), "head links");
                }
                else
                {
                    // Checks the splice: for list A,B,C with target B, the result B,A,C needs
                    // A.next==C, C.prev==A, B.next==A and A.prev==B. If C was the target, the new
                    // tail becomes B.
                    Need((previous != null && object.ReferenceEquals(metadata.Next.GetValue(previous), next)) &&
                        (next == null || object.ReferenceEquals(metadata.Previous.GetValue(next), previous)) &&
                        object.ReferenceEquals(metadata.Next.GetValue(target), head) &&
                        object.ReferenceEquals(metadata.Previous.GetValue(head), target) &&
                        object.ReferenceEquals(metadata.Tail.GetValue(cache),
                            object.ReferenceEquals(tail, target) ? previous : tail), "promoted links");
                }
                return alreadyHead
                    ? NativeRootReadyHeightOutcome.MaterialCacheHeadHit
                    : NativeRootReadyHeightOutcome.MaterialCacheLruTouch;
            }
            finally
            {
                // Runs on success and failure: it clears the argument array and local references,
                // then releases the reservation.
                if (arguments != null) Array.Clear(arguments, 0, arguments.Length);
                arguments = null!;
                expectedHeights = null!;
                columns = null!;
                cache = null!;
                target = null!;
                head = null!;
                tail = null!;
                previous = null!;
                next = null!;
                metadata = null!;
                payment.Dispose();
            }
        }

        /// <summary>
        /// Reflection handles resolved by Describe, which requires exactly these 14 reference-typed
        /// fields.
        /// </summary>
        internal sealed class Metadata
        {
            internal Type Entry;
            internal FieldInfo Cache;
            internal FieldInfo Columns;
            internal FieldInfo Head;
            internal FieldInfo Tail;
            internal FieldInfo Evictions;
            internal FieldInfo Max;
            internal FieldInfo Key;
            internal FieldInfo Heights;
            internal FieldInfo Ready;
            internal FieldInfo Filling;
            internal FieldInfo Previous;
            internal FieldInfo Next;
            internal MethodInfo Native;
        }
    }
}
