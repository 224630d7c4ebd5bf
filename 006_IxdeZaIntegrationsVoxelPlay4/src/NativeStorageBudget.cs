/*
 * Keeps a locked ledger of reserved bytes and live reservation slots, capped by MaximumBytes and
 * MaximumReservations, and hands out disposable tokens that charge the ledger when created and
 * refund it when disposed. Every counter, including the ones the nested token types change, is
 * guarded by the one `_gate` lock. Core storage is a state machine tied to the thread that
 * prepared it: 0 idle, 1 building, 2 ready, 3 retiring, 4 retired, 5 failed. Payload byte arrays
 * are counted by owner in a dictionary, and while a metadata lease is enrolled, each growth of
 * that dictionary is paid through the lease before it happens. Proof scopes carve leases out of
 * one growing reservation and release it when the last lease goes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using Unity.Collections.LowLevel.Unsafe;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class NativeStorageBudget : IVoxelAuthorityProofBudget
    {
        /// <summary>
        /// The single lock for this ledger; the nested token types lock their owning budget's
        /// `_gate` rather than one of their own, so every counter changes under the same lock.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Keyed by array identity, because the default comparer for byte[] uses reference
        /// equality; two arrays with equal contents are tracked as separate records.
        /// </summary>
        private Dictionary<byte[], PayloadRecord> _payloads = new Dictionary<byte[], PayloadRecord>();
        private CoreMemoryAccount _coreStorageAccount;
        private ProjectileCapturePool _coreStoragePool;
        /// <summary>
        /// `_coreStorageHeld` is what core storage still has charged against `_reserved`: the full
        /// maximum while ready, and only the control bytes after retirement.
        /// </summary>
        private long _coreStorageMaximum, _coreStorageHeld;
        /// <summary>
        /// `_coreStorageState` holds the state codes 0 to 5 listed above; `_coreStorageOwnerThread`
        /// is the managed thread id that first prepared core storage.
        /// </summary>
        private int _coreStorageReservations, _coreStorageState, _coreStorageOwnerThread;
        private PayloadTrackingMetadataLease _payloadTracking;
        private bool _payloadTrackingRetired;
        /// <summary>
        /// Enrollment and lease disposal both require all three to be zero; `_payloadEffects` is
        /// nonzero only while the dictionary's EnsureCapacity is running.
        /// </summary>
        private int _livePayloadPlans, _pendingPayloadAllocations, _payloadEffects;
        private long _reserved, _peak;
        private int _active, _peakActive;
        private long _payloadOwners, _payloadBufferAllocations;
        /// <summary>
        /// Records promised by live plans and pending allocations but not yet added to the
        /// dictionary, so capacity is sized for them ahead of time.
        /// </summary>
        private int _plannedRecords;

        /// <summary>
        /// Fixed control cost of core storage: seven longs (56 bytes) plus the account's and the
        /// pool's own quotes for the same reservation count. Preparation rejects any owned-byte
        /// budget smaller than this.
        /// </summary>
        public static long QuoteCoreStorageControl(int reservations)
        {
            return 7 * sizeof(long) + CoreMemoryAccount.QuoteControl(reservations)
                + ProjectileCapturePool.QuoteControl(reservations);
        }
        /// <summary>
        /// Builds the account and pool once and returns the same pair on later calls from the owner
        /// thread with the same arguments; any mismatch or wrong state yields a status rather than
        /// an exception.
        /// </summary>
        public CoreMemoryStatus TryPrepareCoreStorage(long maximumOwnedBytes, int reservations,
            out CoreMemoryAccount account, out ProjectileCapturePool pool)
        {
            account = null; pool = null;
            lock (_gate)
            {
                // Once any preparation has started, only the thread that started it may call
                // again.
                if (_coreStorageState != 0 && System.Threading.Thread.CurrentThread.ManagedThreadId != _coreStorageOwnerThread)
                    return CoreMemoryStatus.WrongOwnerThread;
                // The ledger's own limits are checked first and report LimitExceeded; the caller's
                // arguments are checked against the same bounds after that and report
                // InvalidArgument.
                if (MaximumBytes > 67108864L
                    || MaximumReservations > 64) return CoreMemoryStatus.LimitExceeded;
                if (reservations < 1 || reservations > 64
                    || maximumOwnedBytes > 67108864L) return CoreMemoryStatus.InvalidArgument;
                long control = QuoteCoreStorageControl(reservations);
                if (maximumOwnedBytes < control) return CoreMemoryStatus.InvalidArgument;
                // Already ready: the call is an idempotent lookup, valid only while the account
                // still admits and the arguments match those of the first call.
                if (_coreStorageState == 2)
                {
                    if (!_coreStorageAccount.IsAdmissionOpen) return CoreMemoryStatus.Quiescent;
                    if (_coreStorageMaximum != maximumOwnedBytes || _coreStorageReservations != reservations)
                        return CoreMemoryStatus.InvalidArgument;
                    account = _coreStorageAccount; pool = _coreStoragePool;
                    return CoreMemoryStatus.Ok;
                }
                // State 1 reports Mutating; states 3, 4 and 5 report Quiescent.
                if (_coreStorageState != 0) return _coreStorageState == 1 ? CoreMemoryStatus.Mutating : CoreMemoryStatus.Quiescent;
                // The whole owned maximum is charged up front, and so is one slot per reservation.
                // For example, reservations = 4 takes 4 of the MaximumReservations slots at once.
                if (reservations > MaximumReservations - _active || maximumOwnedBytes > MaximumBytes - _reserved)
                    return CoreMemoryStatus.TotalExceeded;
                // The byte peak is updated here; ObserveActivePeak updates only the slot peak.
                _reserved += maximumOwnedBytes; _active += reservations; ObserveActivePeak();
                if (_reserved > _peak) _peak = _reserved;
                _coreStorageMaximum = _coreStorageHeld = maximumOwnedBytes;
                _coreStorageReservations = reservations;
                _coreStorageOwnerThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
                // Set to building before the account and pool are constructed, so a call that
                // re-enters during construction sees Mutating instead of starting a second build.
                _coreStorageState = 1;
                try
                {
                    // Passing this as lifetime owner is what IsCoreStorageOwner later checks
                    // through HasLifetimeOwner.
                    _coreStorageAccount = CoreMemoryAccount.CreateWithLifetimeOwner(maximumOwnedBytes, reservations, control, this);
                    var status = ProjectileCapturePool.TryCreate(_coreStorageAccount, out _coreStoragePool);
                    if (status != CoreMemoryStatus.Ok) { _coreStorageState = 5; return status; }
                    _coreStorageState = 2;
                    account = _coreStorageAccount; pool = _coreStoragePool;
                    return CoreMemoryStatus.Ok;
                }
                catch { _coreStorageState = 5; throw; }
            }
        }

        /// <summary>
        /// True only in the ready state, on the owner thread, for the exact account and pool
        /// instances handed out, and while the account still admits.
        /// </summary>
        public bool IsCoreStorageOwner(CoreMemoryAccount account,
            ProjectileCapturePool pool)
        {
            lock (_gate)
                return _coreStorageState == 2
                    && System.Threading.Thread.CurrentThread.ManagedThreadId == _coreStorageOwnerThread
                    && ReferenceEquals(account, _coreStorageAccount)
                    && ReferenceEquals(pool, _coreStoragePool)
                    && account.HasLifetimeOwner(this) && account.IsAdmissionOpen;
        }

        /// <summary>
        /// Moves core storage from ready to retired, keeping only the control bytes and one slot
        /// charged. In state 4, a repeat call returns Ok and reports invalidated as whether a pool
        /// exists.
        /// </summary>
        public CoreMemoryStatus TryRetireCoreStorage(out bool invalidated)
        {
            invalidated = false;
            lock (_gate)
            {
                if (_coreStorageState == 0) return CoreMemoryStatus.Quiescent;
                if (System.Threading.Thread.CurrentThread.ManagedThreadId != _coreStorageOwnerThread)
                    return CoreMemoryStatus.WrongOwnerThread;
                if (_coreStorageState == 1) return CoreMemoryStatus.Mutating;
                if (_coreStorageState == 4) { invalidated = !(_coreStoragePool is null); return CoreMemoryStatus.Ok; }
                // Marked retiring before the account is touched. If a later step returns a non-Ok
                // status, the state stays 3, and the next call runs the whole sequence again.
                _coreStorageState = 3;
                // Retirement is attempted before quiescing the pool and again after it; the first
                // attempt may return Mutating, but the second must return Ok.
                var accountStatus = _coreStorageAccount?.TryRetire() ?? CoreMemoryStatus.Ok;
                switch (accountStatus)
                {
                    case CoreMemoryStatus.Ok:
                    case CoreMemoryStatus.Mutating:
                        if (!(_coreStoragePool is null))
                        {
                            var quiesce = _coreStoragePool.TryQuiesceAll(out invalidated);
                            if (quiesce != CoreMemoryStatus.Ok) return quiesce;
                        }
                        if (!(_coreStorageAccount is null))
                        {
                            var ready = _coreStorageAccount.TryRetire();
                            if (ready != CoreMemoryStatus.Ok) return ready;
                        }
                        // Worked example: held = 1,000,000, reservations = 4, and control quotes
                        // totalling C. Then `_reserved` drops by 1,000,000 − C, `_active` drops by
                        // 3, and one slot stays charged for core storage.
                        long retainedControl = 7 * sizeof(long);
                        if (!(_coreStorageAccount is null)) retainedControl += CoreMemoryAccount.QuoteControl(_coreStorageReservations);
                        if (!(_coreStoragePool is null)) retainedControl += ProjectileCapturePool.QuoteControl(_coreStorageReservations);
                        _reserved -= _coreStorageHeld - retainedControl;
                        _active -= _coreStorageReservations - 1;
                        _coreStorageHeld = retainedControl;
                        _coreStorageState = 4;
                        return CoreMemoryStatus.Ok;
                    default:
                        return accountStatus;
                }
            }
        }

        /// <summary>Pays fixed prime-table key/value growth only while no owner/index exists.</summary>
        internal PayloadTrackingMetadataLease EnrollPayloadTrackingMetadata()
        {
            lock (_gate)
            {
                if (_payloadTracking != null || _payloads.Count != 0 || _payloadOwners != 0 || _plannedRecords != 0
                    || _livePayloadPlans != 0 || _pendingPayloadAllocations != 0 || _payloadEffects != 0)
                    throw new InvalidOperationException("Payload tracking requires an idle unclaimed epoch.");

                int[] primes;
                var proof = ReserveAuthorityProof(8192);
                try
                {
                    primes = QualifyPayloadTracking();
                }
                finally
                {
                    // If releasing the proof reservation throws, that failure replaces any
                    // qualification exception, and the proof is handed to the caller inside
                    // PayloadTrackingEnrollmentFailure so it can still be released.
                    try { proof.Dispose(); }
                    catch { throw new PayloadTrackingEnrollmentFailure(proof); }
                    proof = null;
                }
                // 512 bytes of fixed lease cost plus the dictionary's current backing. For
                // example, capacity 0 gives 512, and capacity 3 gives 512 + 64 + 84 = 660. The
                // lease records the backing part (initial − 512) as already paid.
                long initial = checked(512L + PayloadBackingBytes(PayloadCapacity()));
                var growth = ReserveGrowing(initial);
                try
                {
                    var t = new PayloadTrackingMetadataLease(this, growth, primes, initial - 512L);
                    _payloadTracking = t;
                    _payloadTrackingRetired = false;
                    return t;
                }
                catch
                {
                    try { growth.Dispose(); }
                    catch { throw new PayloadTrackingEnrollmentFailure(growth); }
                    throw;
                }
            }
        }

        /// <summary>
        /// Thrown when a cleanup dispose fails during enrollment; CleanupOwner is the reservation
        /// that still needs disposing.
        /// </summary>
        internal sealed class PayloadTrackingEnrollmentFailure : InvalidOperationException
        {
            internal readonly IDisposable CleanupOwner;
            internal PayloadTrackingEnrollmentFailure(IDisposable owner)
                : base("Payload tracking enrollment retains exact cleanup ownership.") { CleanupOwner = owner; }
        }

        /// <summary>
        /// Tied to the creating thread and to one budget. Admit charges dictionary growth into
        /// `_growth`, and Dispose swaps in a fresh dictionary and releases the growing reservation.
        /// </summary>
        internal sealed class PayloadTrackingMetadataLease : IDisposable
        {
            private NativeStorageBudget _budget;
            private GrowingReservation _growth;
            private IDisposable _ticket;
            private int[] _primes;
            /// <summary>
            /// Largest backing byte count already paid for; growth is charged only for bytes above
            /// this mark.
            /// </summary>
            private long _arrayHighwater;
            private long _capabilityBytes;
            internal bool _retiring;
            private bool _reset, _closed;
            private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            internal PayloadTrackingMetadataLease(NativeStorageBudget budget, GrowingReservation growth,
                int[] primes, long initial) { _budget = budget; _growth = growth; _ticket = growth; _primes = primes; _arrayHighwater = initial; }
            internal void RequireActive(NativeStorageBudget budget)
            {
                if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId || _closed || _retiring
                    || !ReferenceEquals(_budget, budget) || !ReferenceEquals(budget._payloadTracking, this))
                    throw new InvalidOperationException("Payload tracking lease differs from its active exact budget.");
            }
            /// <summary>
            /// Computes the target capacity as the first qualified prime at or above required.
            /// While a resize happens, both the old and the new arrays exist, so their costs are
            /// added. Example: current 3, required 4, next prime 7 gives backings (64+84)+(64+196)
            /// = 408; with a high-water of 148, delta = capabilities + 260.
            /// </summary>
            internal void Admit(int required, long capabilities, long payloadBytes)
            {
                RequireActive(_budget);
                var current = _budget.PayloadCapacity();
                var target = current;
                if (!ReferenceEquals(_budget._payloads.Comparer, EqualityComparer<byte[]>.Default))
                    throw new InvalidOperationException("Payload comparer changed.");
                if (required > current)
                {
                    target = 0;
                    foreach (var p in _primes) if (p >= required) { target = p; break; }
                    if (target == 0) throw new InvalidOperationException("Payload growth exceeds the qualified prime table.");
                }
                long backings = current == target ? PayloadBackingBytes(current)
                    : checked(PayloadBackingBytes(current) + PayloadBackingBytes(target));
                long metadataDelta = checked(capabilities + Math.Max(0, backings - _arrayHighwater));
                // Metadata and payload bytes are both checked against the remaining budget before
                // anything is charged, so a rejection leaves no effect; payloadBytes itself is
                // charged by the caller afterwards.
                if (payloadBytes < 0 || metadataDelta > _budget.MaximumBytes - _budget._reserved
                    || payloadBytes > _budget.MaximumBytes - _budget._reserved - metadataDelta)
                    throw new InvalidOperationException("Payload metadata/backing admission is unavailable before effects.");
                long total = checked(_capabilityBytes + capabilities);
                // The capability bytes are inside metadataDelta, so they are charged into the
                // growing reservation; `_capabilityBytes` only keeps their running total.
                if (metadataDelta != 0) _growth.Add(metadataDelta);
                _capabilityBytes = total;
                _arrayHighwater = Math.Max(_arrayHighwater, backings);
            }
            /// <summary>
            /// Flags the lease as retiring so RequirePayloadAdmission rejects new payload work,
            /// without tearing anything down yet.
            /// </summary>
            internal void BeginRetirement()
            {
                if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Payload tracking cleanup belongs to its owner thread.");
                if (_closed) return;
                lock (_budget._gate) _retiring = true;
            }
            /// <summary>
            /// On the first call with nothing live, resets the dictionary and drops the prime
            /// table, then disposes the growth ticket, which refunds its bytes and one slot. If
            /// anything is live, it throws after setting `_retiring`, so admissions stay closed and
            /// Dispose can be retried.
            /// </summary>
            public void Dispose()
            {
                if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Payload tracking cleanup belongs to its owner thread.");
                if (_closed) return;
                var b = _budget;
                lock (b._gate)
                {
                    _retiring = true;
                    // `_reset` keeps the reset from running twice if the ownership check below
                    // throws and Dispose is called again.
                    if (!_reset)
                    {
                        if (b._payloads.Count != 0 || b._payloadOwners != 0 || b._plannedRecords != 0 || b._livePayloadPlans != 0
                            || b._pendingPayloadAllocations != 0 || b._payloadEffects != 0)
                            throw new InvalidOperationException("Payload tracking still has live records/plans/owners/effects.");
                        b._payloads = new Dictionary<byte[], PayloadRecord>(); _primes = null; _growth = null; _reset = true;
                    }
                    if (!ReferenceEquals(_ticket, null)) { _ticket.Dispose(); _ticket = null; }
                    if (!ReferenceEquals(b._payloadTracking, this))
                        throw new InvalidOperationException("Payload tracking cleanup owner changed.");
                    // Admission stays closed until a later enrollment clears this flag.
                    b._payloadTrackingRetired = true;
                    b._payloadTracking = null;
                    _budget = null;
                    _closed = true;
                }
            }
        }

        public long MaximumBytes { get; }
        public int MaximumReservations { get; }

        public long ReservedBytes { get { lock (_gate) return _reserved; } }
        public long PeakReservedBytes { get { lock (_gate) return _peak; } }
        public int ActiveReservations { get { lock (_gate) return _active; } }

        /// <summary>
        /// Both limits must be positive; they are fixed for the life of the ledger.
        /// </summary>
        public NativeStorageBudget(long maximumBytes, int maximumReservations)
        {
            if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            if (maximumReservations <= 0) throw new ArgumentOutOfRangeException(nameof(maximumReservations));
            MaximumBytes = maximumBytes; MaximumReservations = maximumReservations;
        }

        /// <summary>
        /// Returns false, rather than throwing, when bytes or slots are exhausted; a non-positive
        /// size is still an argument error.
        /// </summary>
        public bool TryReserve(long bytes, out IDisposable reservation)
        {
            reservation = null;
            if (bytes <= 0) throw new ArgumentOutOfRangeException(nameof(bytes));
            lock (_gate) return TryReserveLocked(bytes, out reservation);
        }

        /// <summary>Reserves shared proof scratch immediately before owning capture begins.</summary>
        public IDisposable ReserveAuthorityProof(long modeledBytes)
        {
            // Unlike TryReserve, running out of capacity throws, with the current byte and slot
            // usage in the message.
            if (modeledBytes <= 0) throw new ArgumentOutOfRangeException(nameof(modeledBytes));
            lock (_gate)
                if (TryReserveLocked(modeledBytes, out var value)) return value;
                else throw new InvalidOperationException(
                    "Shared authority fingerprint scratch capacity exhausted before capture. requestedBytes=" + modeledBytes +
                    "; bytes=" + _reserved + "/" + MaximumBytes + "; reservations=" + _active + "/" + MaximumReservations);
        }

        public int PeakActiveReservations { get { lock (_gate) return _peakActive; } }
        /// <summary>
        /// Callers must already hold `_gate`; this only raises the slot high-water mark.
        /// </summary>
        private void ObserveActivePeak() { if (_active > _peakActive) _peakActive = _active; }
        public long PayloadBufferAllocations { get { lock (_gate) return _payloadBufferAllocations; } }
        public long ActivePayloadOwners { get { lock (_gate) return _payloadOwners; } }

        /// <summary>
        /// A zero-byte reservation that takes up one slot only.
        /// </summary>
        internal IDisposable ReserveImageSet()
        {
            lock (_gate)
            {
                if (_active == MaximumReservations) throw new InvalidOperationException("Shared image-set owner capacity exhausted.");
                var t = new Reservation(this, 0);
                _active++; ObserveActivePeak(); return t;
            }
        }

        /// <summary>
        /// Retaining an array that is already tracked just adds an owner, with a 32-byte capability
        /// charge; a new array also charges its full length and a 96-byte capability charge.
        /// </summary>
        internal IDisposable RetainPayload(byte[] payload)
        {
            lock (_gate)
            {
                RequirePayloadAdmission();
                bool create = !_payloads.TryGetValue(payload, out var record);
                // Checked before EnsurePayloadCapacity, so no dictionary growth happens for a
                // payload that cannot be paid for.
                if (create && payload.Length > MaximumBytes - _reserved) throw new InvalidOperationException(
                    "Shared retained payload budget exhausted.");
                // Capacity covers existing records, all planned records and this new one, so bound
                // plans never force unpaid growth later.
                EnsurePayloadCapacity(checked(_payloads.Count + _plannedRecords + (create ? 1 : 0)),
                    create ? 96 : 32, create ? payload.Length : 0);
                // The record and the token are built before the dictionary is changed, so a
                // failure here leaves the counters untouched.
                if (create) record = new PayloadRecord(this, payload);
                var token = new PayloadOwner(record);
                if (create)
                {
                    _payloads.Add(payload, record); _reserved += payload.Length; if (_reserved > _peak) _peak = _reserved; }
                record.Owners++; _payloadOwners++;
                return token;
            }
        }

        /// <summary>
        /// Escrows maximumBytes and one slot for count future records, with 64 + 96 × count
        /// capability bytes; for example, count = 3 gives 352.
        /// </summary>
        internal PayloadPlan ReservePayloadPlan(int count, long maximumBytes)
        {
            lock (_gate)
            {
                if (_active == MaximumReservations || maximumBytes > MaximumBytes - _reserved) throw new InvalidOperationException(
                        "Shared journal payload escrow capacity exhausted before Apply.");
                checked { EnsurePayloadCapacity(_payloads.Count + _plannedRecords + count, 64L + 96L * count, maximumBytes); }
                var plan = new PayloadPlan(this, count, maximumBytes);
                _reserved += maximumBytes; _active++; ObserveActivePeak();
                _plannedRecords += count; _livePayloadPlans++;
                if (_reserved > _peak) _peak = _reserved;
                return plan;
            }
        }

        /// <summary>
        /// Charges exactly length bytes and one planned record, but takes no slot; the buffer
        /// itself is made later by CreateBuffer.
        /// </summary>
        internal PayloadAllocation ReservePayloadAllocation(int length)
        {
            lock (_gate)
            {
                if (length <= 0 || length > MaximumBytes - _reserved) throw new InvalidOperationException(
                    "Decoded payload byte budget exhausted before allocation.");
                EnsurePayloadCapacity(checked(_payloads.Count + _plannedRecords + 1), 128L, length);
                var token = new PayloadAllocation(this, length);
                _reserved += length; _plannedRecords++; _pendingPayloadAllocations++;
                if (_reserved > _peak) _peak = _reserved;
                return token;
            }
        }

        /// <summary>
        /// EnsureCapacity(0) returns the current capacity without growing the dictionary; an
        /// unallocated dictionary reports 0.
        /// </summary>
        private int PayloadCapacity() { return _payloads.EnsureCapacity(0); }

        /// <summary>
        /// Backing cost model: 64 bytes plus 28 per slot, which is the 24-byte entry stride checked
        /// during qualification plus a 4-byte bucket. For example, capacity 7 gives 260.
        /// </summary>
        private static long PayloadBackingBytes(int capacity)
        {
            return capacity == 0 ? 0 : checked(64L + 28 * (long)capacity);
        }

        private void RequirePayloadAdmission()
        {
            if (_payloadTrackingRetired || _payloadTracking?._retiring == true)
                throw new InvalidOperationException("Payload tracking epoch is permanently retiring.");
        }

        /// <summary>
        /// Charges the lease first and only then grows the dictionary. `_payloadEffects` marks the
        /// growth as in flight, so enrollment and lease disposal see a non-idle epoch.
        /// </summary>
        private void EnsurePayloadCapacity(int required, long capabilityBytes, long payloadBytes)
        {
            RequirePayloadAdmission();
            _payloadTracking?.Admit(required, capabilityBytes, payloadBytes);
            _payloadEffects++;
            try { _payloads.EnsureCapacity(required); }
            finally { _payloadEffects--; }
        }

        /// <summary>
        /// Accepts only a 64-bit process running one exact core-library module, with the expected
        /// field counts, a 24-byte dictionary entry, and an ascending prime table that starts at 3.
        /// Any difference throws before anything is charged.
        /// </summary>
        private static int[] QualifyPayloadTracking()
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            if (IntPtr.Size != 8 || typeof(object).Assembly.ManifestModule.ModuleVersionId != new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb"))
                throw new InvalidOperationException("Payload tracking runtime is not qualified.");
            var dictionary = typeof(Dictionary<byte[], PayloadRecord>);
            // Any change to a field count in these types, or in the dictionary, makes the backing
            // cost model untrustworthy, so it is rejected.
            if (dictionary.GetFields(all).Length != 10 || typeof(PayloadRecord).GetFields(all).Length != 3
                || typeof(PayloadAllocation).GetFields(all).Length != 4 || typeof(PayloadOwner).GetFields(all).Length != 1
                || typeof(PayloadPlan).GetFields(all).Length != 5 || typeof(PayloadTrackingMetadataLease).GetFields(all).Length != 10
                || typeof(GrowingReservation).GetFields(all).Length != 2)
                throw new InvalidOperationException("Payload capability field profile changed.");
            var entriesField = dictionary.GetField("_entries", all);
            var sizeOf = typeof(UnsafeUtility).GetMethod("SizeOf", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (entriesField == null || sizeOf == null
                || (int)sizeOf.MakeGenericMethod(entriesField.FieldType.GetElementType()).Invoke(null, null) != 24)
                throw new InvalidOperationException("Payload dictionary entry stride changed.");
            // Reads the runtime's own resize prime table through reflection, so Admit predicts the
            // same capacities the dictionary will choose.
            var primesField = typeof(object).Assembly.GetType("System.Collections.HashHelpers")
                ?.GetField("primes", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            if (!(primesField?.GetValue(null) is int[] primes) || primes.Length == 0 || primes[0] != 3) throw new InvalidOperationException("Payload prime profile is unavailable.");
            int previous = 0;
            foreach (var p in primes) { if (p <= previous) throw new InvalidOperationException("Payload prime table is not ordered."); previous = p; }
            return primes;
        }

        /// <summary>
        /// Owners counts the live tokens for Buffer, and Buffer is also the dictionary key; the
        /// last owner removes the record.
        /// </summary>
        internal sealed class PayloadRecord
        {
            internal readonly NativeStorageBudget Budget;
            internal byte[] Buffer;
            internal long Owners;
            internal PayloadRecord(NativeStorageBudget budget, byte[] buffer) { Budget = budget; Buffer = buffer; }
        }

        /// <summary>
        /// Dispose runs once per token because of the Interlocked swap. Releasing the last owner
        /// removes the array and refunds its length.
        /// </summary>
        internal sealed class PayloadOwner : IDisposable
        {
            private PayloadRecord _record;
            /// <summary>
            /// Created unbound so a PayloadPlan can attach a record later through Bind.
            /// </summary>
            internal PayloadOwner() { }
            internal PayloadOwner(PayloadRecord record) { _record = record; }
            internal void Bind(PayloadRecord record) { _record = record; }
            public void Dispose()
            {
                var record = Interlocked.Exchange(ref _record, null); if (record == null) return;
                var budget = record.Budget;
                lock (budget._gate)
                {
                    budget._payloadOwners--;
                    if (--record.Owners != 0) return;
                    budget._payloads.Remove(record.Buffer); budget._reserved -= record.Buffer.Length;
                }
            }
        }

        /// <summary>
        /// Escrow for a batch of records. Bind consumes escrow only for arrays not already tracked.
        /// Complete refunds unused escrow once all records are bound, and Dispose also releases the
        /// slot and any records still pending.
        /// </summary>
        internal sealed class PayloadPlan : IDisposable
        {
            private readonly NativeStorageBudget _budget;
            private long _remaining;
            private int _pending;
            private bool _disposed;
            internal readonly long MaximumBytes;
            internal PayloadPlan(NativeStorageBudget budget, int count, long bytes)
            { _budget = budget; _pending = count; _remaining = MaximumBytes = bytes; }
            internal void Bind(byte[] payload, PayloadRecord spare, PayloadOwner token)
            {
                lock (_budget._gate)
                {
                    _budget.RequirePayloadAdmission();
                    if (_disposed || _pending == 0) throw new InvalidOperationException("Payload plan is not active.");
                    if (!_budget._payloads.TryGetValue(payload, out var record))
                    {
                        // Example: escrow 100, binding a new 40-byte array leaves 60; binding that
                        // same array again costs nothing and leaves 60.
                        if (payload.Length > _remaining) throw new InvalidOperationException("Payload exceeds its reserved escrow.");
                        // The caller supplies the spare record, so Bind allocates no record of its
                        // own.
                        record = spare; record.Buffer = payload;
                        _budget._payloads.Add(payload, record);
                        _remaining -= payload.Length;
                    }
                    token.Bind(record); record.Owners++; _budget._payloadOwners++;
                    _pending--; _budget._plannedRecords--;
                }
            }
            /// <summary>
            /// Bound payload bytes stay charged afterwards; they are refunded by their owners. The
            /// plan's slot is freed only on Dispose.
            /// </summary>
            internal void Complete()
            { lock (_budget._gate) { if (_disposed || _pending != 0) throw new InvalidOperationException("Payload plan is incomplete."); _budget._reserved -= _remaining; _remaining = 0; } }
            public void Dispose()
            {
                lock (_budget._gate)
                {
                    if (_disposed) return; _disposed = true;
                    _budget._reserved -= _remaining; _remaining = 0;
                    _budget._plannedRecords -= _pending; _pending = 0; _budget._active--;
                    _budget._livePayloadPlans--;
                }
            }
        }

        /// <summary>
        /// A pre-paid buffer. CreateBuffer makes exactly one array and registers it with one owner;
        /// disposing before that refunds the reservation, and disposing after acts as that owner's
        /// release.
        /// </summary>
        internal sealed class PayloadAllocation : IDisposable
        {
            private readonly NativeStorageBudget _budget;
            private readonly int _length;
            private PayloadRecord _record;
            private bool _bound;
            internal PayloadAllocation(NativeStorageBudget budget, int length)
            { _budget = budget; _length = length; _record = new PayloadRecord(budget, null); }
            internal void RequireTransferOwner(NativeStorageBudget budget, byte[] buffer)
            {
                if (!ReferenceEquals(_budget, budget) || !_bound || _record == null || !ReferenceEquals(_record.Buffer, buffer))
                    throw new InvalidOperationException("Transfer payload differs from its exact paid owner.");
            }
            /// <summary>
            /// The dictionary already has capacity for this record from ReservePayloadAllocation,
            /// so the Add here needs no new charge.
            /// </summary>
            internal byte[] CreateBuffer()
            {
                lock (_budget._gate)
                {
                    _budget.RequirePayloadAdmission();
                    if (_record == null || _bound) throw new InvalidOperationException("Payload allocation is no longer pending.");
                    var buffer = new byte[_length]; _budget._payloadBufferAllocations++;
                    _record.Buffer = buffer; _budget._payloads.Add(buffer, _record); _record.Owners = 1;
                    _budget._payloadOwners++; _budget._plannedRecords--; _budget._pendingPayloadAllocations--; _bound = true;
                    return buffer;
                }
            }
            public void Dispose()
            {
                lock (_budget._gate)
                {
                    var record = _record; _record = null;
                    if (record == null) return;
                    // Never bound: give back the prepaid length and the planned-record count.
                    if (!_bound)
                    {
                        _budget._reserved -= _length; _budget._plannedRecords--;
                        _budget._pendingPayloadAllocations--;
                        record.Buffer = null; return;
                    }
                    _budget._payloadOwners--;
                    if (--record.Owners != 0) return;
                    _budget._payloads.Remove(record.Buffer); _budget._reserved -= _length;
                    record.Buffer = null;
                }
            }
        }

        /// <summary>
        /// Holds one slot and a byte amount that can grow and shrink; Dispose refunds whatever is
        /// left and the slot.
        /// </summary>
        internal sealed class GrowingReservation : IDisposable
        {
            private NativeStorageBudget _owner;
            private long _bytes;
            internal void RequireTransferOwner(NativeStorageBudget owner)
            { if (!ReferenceEquals(_owner, owner)) throw new InvalidOperationException("Growing storage differs from its exact live ledger."); }
            internal GrowingReservation(NativeStorageBudget owner, long bytes) { _owner = owner; _bytes = bytes; }
            internal void Add(long bytes)
            {
                if (bytes <= 0) throw new ArgumentOutOfRangeException(nameof(bytes));
                // `_owner` is read outside the lock and checked again inside it, so a concurrent
                // Dispose shows up as ObjectDisposedException rather than charging a released
                // ledger.
                var owner = _owner ?? throw new ObjectDisposedException(nameof(GrowingReservation));
                lock (owner._gate)
                {
                    if (!ReferenceEquals(_owner, owner)) throw new ObjectDisposedException(nameof(GrowingReservation));
                    if (bytes > owner.MaximumBytes - owner._reserved) throw new InvalidOperationException(
                        "Shared growing storage budget exhausted.");
                    owner._reserved += bytes; _bytes += bytes;
                    if (owner._reserved > owner._peak) owner._peak = owner._reserved;
                }
            }
            internal void Remove(long bytes)
            {
                if (bytes <= 0) throw new ArgumentOutOfRangeException(nameof(bytes));
                var owner = _owner ?? throw new ObjectDisposedException(nameof(GrowingReservation));
                lock (owner._gate)
                {
                    if (!ReferenceEquals(_owner, owner)) throw new ObjectDisposedException(nameof(GrowingReservation));
                    // Cannot refund more than this reservation holds, so `_reserved` never drops
                    // below what the other holders have charged.
                    if (bytes > _bytes) throw new ArgumentOutOfRangeException(nameof(bytes));
                    _bytes -= bytes; owner._reserved -= bytes;
                }
            }
            public void Dispose()
            {
                var owner = _owner; if (owner == null) return;
                lock (owner._gate)
                {
                    if (!ReferenceEquals(_owner, owner)) return;
                    _owner = null; owner._reserved -= _bytes; owner._active--; _bytes = 0;
                }
            }
        }

        /// <summary>
        /// Caller holds `_gate`. The comparison is written as bytes &gt; Maximum − reserved so it
        /// cannot overflow the way reserved + bytes could.
        /// </summary>
        private bool TryReserveLocked(long bytes, out IDisposable reservation)
        {
            reservation = null;
            if (_active == MaximumReservations || bytes > MaximumBytes - _reserved) return false;
            var t = new Reservation(this, bytes); _reserved += bytes; _active++; ObserveActivePeak();
            if (_reserved > _peak) _peak = _reserved; reservation = t; return true;
        }

        /// <summary>
        /// Same checks as TryReserveLocked, but a shortage throws; the result starts holding bytes
        /// and one slot.
        /// </summary>
        internal GrowingReservation ReserveGrowing(long bytes)
        {
            if (bytes <= 0) throw new ArgumentOutOfRangeException(nameof(bytes));
            lock (_gate)
            {
                if (_active == MaximumReservations || bytes > MaximumBytes - _reserved) throw new InvalidOperationException(
                    "Shared growing storage budget exhausted.");
                var t = new GrowingReservation(this, bytes); _reserved += bytes; _active++; ObserveActivePeak();
                if (_reserved > _peak) _peak = _reserved;
                return t;
            }
        }

        /// <summary>
        /// Checks that a transferred buffer is the exact bound array of an allocation on this
        /// ledger.
        /// </summary>
        internal void RequireExactPayloadAllocation(PayloadAllocation value, byte[] buffer)
        {
            if (value == null) throw new InvalidOperationException("Transfer payload owner is missing.");
            value.RequireTransferOwner(this, buffer);
        }

        /// <summary>
        /// Accepts only this ledger's own Reservation type, still owned by this ledger.
        /// </summary>
        internal void RequireExactReservation(IDisposable value)
        {
            if (!(value is Reservation reservation)) throw new InvalidOperationException(
                "Transfer cleanup requires exact same-ledger reservations.");
            reservation.RequireTransferOwner(this);
        }

        /// <summary>
        /// A fixed byte amount plus one slot. Dispose refunds both once, using an Interlocked swap.
        /// </summary>
        private sealed class Reservation : IDisposable
        {
            private NativeStorageBudget _owner;
            private readonly long _bytes;
            internal Reservation(NativeStorageBudget owner, long bytes) { _owner = owner; _bytes = bytes; }
            public void Dispose()
            {
                var owner = Interlocked.Exchange(ref _owner, null); if (owner == null) return;
                lock (owner._gate) { owner._reserved -= _bytes; owner._active--; }
            }
            internal void RequireTransferOwner(NativeStorageBudget owner)
            {
                if (!ReferenceEquals(_owner, owner)) throw new InvalidOperationException(
                    "Transfer cleanup reservation differs from exact ledger.");
            }
        }

        /// <summary>
        /// One growing reservation pays for a 1024-byte table, 128 bytes per lease, and the initial
        /// lease. Example: 8 leases and 4096 initial bytes reserve 1024 + 1024 + 4096 = 6144.
        /// initialOwner is the first lease, and the scope lives until its last lease is released.
        /// </summary>
        public IVoxelAuthorityProofBudgetScope CreateProofScope(long initialBytes, int maximumLeases,
            out IDisposable initialOwner)
        {
            initialOwner = null;
            if (initialBytes <= 0 || maximumLeases < 1 || maximumLeases > 8)
                throw new ArgumentOutOfRangeException();
            long table = checked(1024L + maximumLeases * 128L);
            var storage = ReserveGrowing(checked(table + initialBytes));
            try
            {
                var scope = new ProofScope(this, storage, maximumLeases);
                initialOwner = scope.Initial(initialBytes);
                return scope;
            }
            catch { storage.Dispose(); throw; }
        }

        /// <summary>
        /// Tied to its creating thread. Leases add their bytes to the shared storage, and releasing
        /// the last lease disposes that storage, freeing the table bytes and the slot.
        /// </summary>
        private sealed class ProofScope : IVoxelAuthorityProofBudgetScope, IVoxelAuthorityProofBudget
        {
            private readonly NativeStorageBudget _parent;
            private readonly int _limit;
            private GrowingReservation _storage;
            private int _live;
            private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            internal ProofScope(NativeStorageBudget parent, GrowingReservation storage, int limit)
            { _parent = parent; _storage = storage; _limit = limit; }
            public IVoxelAuthorityProofBudget ParentBudget { get { return _parent; } }
            private void RequireThread()
            {
                if (System.Threading.Thread.CurrentThread.ManagedThreadId != _thread)
                    throw new InvalidOperationException("Proof scope belongs to its original authority thread.");
            }
            /// <summary>
            /// The initial bytes were already included in the storage reservation, so only the live
            /// count is set here.
            /// </summary>
            internal IDisposable Initial(long bytes)
            {
                var lease = new Lease(this, bytes);
                _live = 1;
                return lease;
            }
            public IDisposable ReserveAuthorityProof(long bytes)
            {
                RequireThread();
                if (_storage == null) throw new ObjectDisposedException(nameof(ProofScope));
                if (bytes <= 0) throw new ArgumentOutOfRangeException(nameof(bytes));
                // The limit counts the initial lease, so at most maximumLeases leases are live at
                // once.
                if (_live == _limit) throw new InvalidOperationException("Bounded proof scope lease capacity exhausted.");
                var lease = new Lease(this, bytes);
                _storage.Add(bytes);
                _live++;
                return lease;
            }
            private void Release(Lease lease)
            {
                RequireThread();
                if (lease.Owner == null) return;
                _storage.Remove(lease.Bytes);
                lease.Owner = null;
                // When the live count reaches zero, the storage is disposed and the scope can no
                // longer reserve.
                if (--_live == 0)
                {
                    var storage = _storage; _storage = null;
                    storage.Dispose();
                }
            }
            /// <summary>
            /// Dispose becomes a no-op after the first release, because Release clears Owner.
            /// </summary>
            private sealed class Lease : IDisposable
            {
                internal ProofScope Owner;
                internal readonly long Bytes;
                internal Lease(ProofScope owner, long bytes) { Owner = owner; Bytes = bytes; }
                public void Dispose() { Owner?.Release(this); }
            }
        }
    }
}
