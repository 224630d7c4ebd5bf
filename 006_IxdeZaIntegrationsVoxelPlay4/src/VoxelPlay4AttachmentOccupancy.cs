/*
 * Decides whether one voxel cell is physically occupied and answers true, false, or null when the
 * answer cannot be established; each null comes with a diagnostic that gives the reason. Read
 * first asks the caller-supplied reservation callback, then runs a Unity OverlapBox in the
 * environment's scene, then scans nearby source voxels whose custom geometry could reach the cell.
 * ReadPhysical skips the reservation step and needs a worker owner callback. Outside a ReadBatch
 * the geometry is rebuilt from voxel definitions on every call; inside a batch it comes from a
 * catalogue and a per-frame chunk cache. Paid worker instances draw on a NativeStorageBudget, are
 * pinned to their creating thread, and are closed with DisposePaidWorkerPhysical.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Supplements flood reachability with Unity overlap and reservation decisions.
    /// Equivalent queries can be serviced from a loan-backed snapshot; raw scene
    /// queries remain live-owner only.
    /// </summary>
    public sealed class VoxelPlay4AttachmentOccupancy
    {
        /// <summary>
        /// Reason a read returned null. None marks a definite answer; ReadPhysical also resets the
        /// diagnostic to None whenever it returns true or false.
        /// </summary>
        internal enum PhysicalUnknownReason { None, OwnerClosed, BatchRequired, OwnerNotCurrent, BatchChanged, ReadReentrant, BatchNotCurrent, EnvironmentUnavailable, InvalidTarget, TargetRangeUnsupported, ReservationUnknown, SceneUnavailable, PhysicsUnavailable, OverlapTruncated, DefinitionsUnavailable, UnsupportedRenderProvider, GeometryCaptureUnknown, CandidateVolumeExceeded, SourceRangeUnsupported, SourceChunkMissing, SourceChunkUnpopulated, SourceBufferMalformed, SourceVoxelUnavailable, SourceDefinitionUnknown, GeometryClassificationUnknown, GeometryMayOverlap, BatchClassificationUnknown, BatchChunkCapacityExceeded, CachedSourceUnavailable }
        /// <summary>
        /// Record of one failed read: the requested cell, the source chunk when one was involved,
        /// and the candidate cell box and reach being scanned. The box and reach stay zero for
        /// failures raised before a projection existed.
        /// </summary>
        internal readonly struct PhysicalReadDiagnostic
        {
            internal readonly PhysicalUnknownReason Reason; internal readonly VoxelAddress Requested;
            internal readonly bool HasSource; internal readonly ChunkCoord Source;
            internal readonly int MinX, MinY, MinZ, MaxX, MaxY, MaxZ; internal readonly double Reach;
            /// <summary>
            /// Unknown builds every diagnostic through this constructor, so the optional arguments
            /// keep their zero defaults for early failures.
            /// </summary>
            internal PhysicalReadDiagnostic(PhysicalUnknownReason reason, VoxelAddress requested, bool hasSource = false, ChunkCoord source = default, int minX = 0, int minY = 0, int minZ = 0, int maxX = 0, int maxY = 0, int maxZ = 0, double reach = 0.0) { Reason = reason; Requested = requested; HasSource = hasSource; Source = source; MinX = minX; MinY = minY; MinZ = minZ; MaxX = maxX; MaxY = maxY; MaxZ = maxZ; Reach = reach; }
        }

        /// <summary>
        /// The single live ReadBatch. While it is non-null, ReadCore delegates the source scan to
        /// its catalogue and chunk cache and does not call SyncTransforms for each read.
        /// </summary>
        private ReadBatch _batch;
        /// <summary>
        /// True only while OpenTemplateReadBatch runs, so a nested batch, a catalogue attachment or
        /// a root binding started from inside it is rejected.
        /// </summary>
        private bool _openingBatch;
        /// <summary>
        /// When set, Read returns null outside a batch, and each new batch borrows this scope's
        /// catalogue instead of capturing its own snapshot.
        /// </summary>
        private StrictCatalogueScope _strictCatalogueScope;
        /// <summary>
        /// True only while UseStrictGeometryCatalogue is building a scope. It blocks batch opening,
        /// and StrictCatalogueScope.Dispose refuses to run while it is set.
        /// </summary>
        private bool _openingCatalogueScope;
        /// <summary>
        /// Only instances made by the public constructor can hold this binding, because binding
        /// requires _physicalOwnerCurrent to be null. When the binding agrees, reads re-verify only
        /// the catalogue loan and skip the full currency check.
        /// </summary>
        private NativeRootReadOnlyReservationBinding _rootReadOnlyBinding;
        /// <summary>The query box must contain at most this many candidate cells.</summary>
        private const long MaximumCandidateCells = 32_768;
        /// <summary>
        /// Set to null by DisposePaidWorkerPhysical. ReadCore then reports EnvironmentUnavailable.
        /// </summary>
        private VoxelPlayEnvironment _environment;
        /// <summary>
        /// Null for worker instances, which come from the private constructor; Read therefore
        /// always returns null for them.
        /// </summary>
        private readonly Func<VoxelAddress, bool?> _reservations;
        /// <summary>Paid worker attachments also fence retirement with the read.</summary>
        private Func<bool> _physicalOwnerCurrent;
        /// <summary>
        /// Guards against reentrancy, for example a reservation callback that calls Read again.
        /// Both read entry points set and clear it.
        /// </summary>
        private bool _reading;
        /// <summary>
        /// Non-null only for instances made by ForPaidWorkerPhysical. Its presence requires a batch
        /// for physical reads and pins calls to _paidThread.
        /// </summary>
        private NativeStorageBudget _paidBudget;
        /// <summary>
        /// Reservation held for the lifetime of a paid instance and released in
        /// DisposePaidWorkerPhysical.
        /// </summary>
        private NativeStorageBudget.GrowingReservation _paidOwner;
        /// <summary>
        /// Managed thread id captured at paid construction; RequirePaidThread compares against it.
        /// </summary>
        private int _paidThread;
        /// <summary>
        /// Set once when a paid instance closes. It stays set after _paidBudget is cleared, so
        /// thread pinning and closed checks keep working.
        /// </summary>
        private bool _paidClosed;
        /// <summary>
        /// Fixed result buffer for OverlapBox. A call that fills all 128 slots may have dropped
        /// colliders, so a full buffer without a blocker is reported as OverlapTruncated. Both read
        /// methods clear it afterwards so no collider references are kept.
        /// </summary>
        private Collider[] _overlaps = new Collider[128];

        /// <summary>Opens the bounded live physical read phase for one tick/request.</summary>
        public IDisposable BeginTemplateReadBatch()
        {
            // Paid instances may only open batches on the thread that created them. Unpaid
            // instances skip this check.
            RequirePaidThread();
            if (_paidClosed) throw new ObjectDisposedException(nameof(VoxelPlay4AttachmentOccupancy));
            // Only one phase may be active at a time: no batch inside a read, a batch, or while a
            // batch or catalogue scope is being opened.
            if (_reading || _batch != null || _openingBatch || _openingCatalogueScope)
                throw new InvalidOperationException("Occupancy read phases cannot nest.");
            // The flag stays set for the whole open, including Physics.SyncTransforms and the
            // snapshot capture, and the finally clears it whether the open succeeds or throws.
            _openingBatch = true;
            try { return OpenTemplateReadBatch(); }
            finally { _openingBatch = false; }
        }

        private IDisposable OpenTemplateReadBatch()
        {
            // The retired owner is detected before any transform sync or storage reservation is
            // done.
            if (_physicalOwnerCurrent != null && !_physicalOwnerCurrent())
                throw new InvalidOperationException("Worker physical occupancy owner retired before read phase.");
            if (_paidClosed) throw new ObjectDisposedException(nameof(VoxelPlay4AttachmentOccupancy));
            // Use one physical timestep for preview/player-contact overlaps in
            // the batch, including a manual fixed step already in progress.
            Physics.SyncTransforms();
            NativeStorageBudget.GrowingReservation storage = null;
            ReadBatch batch = null;
            try
            {
                // A paid instance charges its own budget; an unpaid instance with a strict scope
                // charges the scope's budget; otherwise no storage is reserved and the batch uses
                // the unbounded dictionary cache.
                var budget = _paidBudget ?? _strictCatalogueScope?.Budget;
                if (budget != null)
                {
                    // Definition indices must fit the native bound of 65,536 before the
                    // per-definition cost is reserved.
                    int definitionCount = _environment.voxelDefinitions?.Length ?? 0;
                    if (definitionCount > 65_536)
                        throw new InvalidOperationException("Paid definition inventory exceeds its native index bound.");
                    // Without a strict scope the batch captures its own snapshot, so the
                    // reservation grows with the definition count. For example, 100 definitions
                    // give 8,824 + 1,600 = 10,424. With a strict scope the fixed 8,744 is reserved
                    // instead.
                    storage = budget.ReserveGrowing(_strictCatalogueScope == null ? 8_824 + (long)definitionCount * 16 : 8_744);
                }
                // The batch takes ownership of storage; clearing the local means the finally
                // disposes it only if ReadBatch's constructor threw first.
                batch = new ReadBatch(this, storage);
                _batch = batch;
                storage = null;
                // Checked again after the batch is installed, so a retirement or close during
                // construction disposes the batch instead of returning it.
                if (_physicalOwnerCurrent != null && !_physicalOwnerCurrent())
                    throw new InvalidOperationException("Worker physical occupancy owner retired during read phase.");
                if (_paidClosed || batch.IsDisposed) throw new ObjectDisposedException(nameof(VoxelPlay4AttachmentOccupancy));
                // May throw if the attached catalogue is no longer current; the catch then
                // disposes the new batch.
                _strictCatalogueScope?.RequireCurrent();
                return batch;
            }
            catch
            {
                // ReadBatch.Dispose also detaches itself from _batch and releases its storage.
                batch?.Dispose();
                throw;
            }
            finally { storage?.Dispose(); }
        }

        /// <summary>
        /// Adds to the binding check that the live batch is the expected one, still undisposed, on
        /// its creating thread and in its creating frame.
        /// </summary>
        internal void RequireStrictGeometryCatalogueBatch(
            IDisposable expectedScope,
            NativePhysicalGeometryCatalogue expectedCatalogue,
            NativeStorageBudget expectedBudget,
            IDisposable expectedBatch)
        {
            RequireStrictGeometryCatalogueBinding(expectedScope, expectedCatalogue, expectedBudget);
            if (_batch == null || _batch != expectedBatch || !_batch.HasExactLifetime)
                throw new InvalidOperationException("Exact live strict geometry batch changed.");
        }

        /// <summary>
        /// Only allowed on an idle, unbound, non-worker instance. The binding validates itself
        /// against this occupancy and its reservation callback before it is stored; a null binding
        /// skips validation and throws ArgumentNullException.
        /// </summary>
        internal void BindBootstrapReadOnlyReservation(NativeRootReadOnlyReservationBinding binding)
        {
            if (_reading || _openingBatch || _batch != null || _rootReadOnlyBinding != null || _physicalOwnerCurrent != null)
                throw new InvalidOperationException("Audited Root reservation binding is unavailable.");
            binding?.RequireOccupancy(this, _reservations);
            _rootReadOnlyBinding = binding ?? throw new ArgumentNullException(nameof(binding));
        }
        /// <summary>
        /// No-op when nothing is bound. Otherwise the caller must pass the same binding, and no
        /// read or batch may be active.
        /// </summary>
        internal void ReleaseBootstrapReadOnlyReservation(NativeRootReadOnlyReservationBinding binding)
        {
            if (_rootReadOnlyBinding == null) return;
            if (_reading || _openingBatch || _batch != null || _rootReadOnlyBinding != binding)
                throw new InvalidOperationException("Audited Root reservation binding still has readers or differs.");
            _rootReadOnlyBinding = null;
        }
        /// <summary>
        /// True only for non-worker instances whose bound root binding confirms it can be
        /// preserved. Read and ReadBatch.CheckCurrent then fall back to the lighter RequireBinding
        /// check.
        /// </summary>
        private bool CanPreserveAuditedRootReservation()
            => _physicalOwnerCurrent == null && _rootReadOnlyBinding != null
                && _rootReadOnlyBinding.CanPreserve(this, _reservations);

        /// <summary>
        /// Confirms the exact scope, catalogue and budget are still attached, then re-verifies only
        /// the loan. RequireStrictGeometryCatalogueAttachment makes the same identity check but
        /// also requires the catalogue to be current.
        /// </summary>
        internal void RequireStrictGeometryCatalogueBinding(
            IDisposable expectedScope,
            NativePhysicalGeometryCatalogue expectedCatalogue,
            NativeStorageBudget expectedBudget)
        {
            RequirePaidThread();
            var scope = _strictCatalogueScope;
            if (_paidClosed || scope == null || scope != expectedScope
                || scope.Catalogue != expectedCatalogue || scope.Budget != expectedBudget)
                throw new InvalidOperationException("Exact strict geometry catalogue attachment changed.");
            scope.RequireBinding();
        }

        /// <summary>
        /// Identical identity checks to RequireStrictGeometryCatalogueBinding; RequireCurrent adds
        /// a currency check of the catalogue against the environment.
        /// </summary>
        internal void RequireStrictGeometryCatalogueAttachment(
            IDisposable expectedScope,
            NativePhysicalGeometryCatalogue expectedCatalogue,
            NativeStorageBudget expectedBudget)
        {
            RequirePaidThread();
            var scope = _strictCatalogueScope;
            if (_paidClosed || scope == null || scope != expectedScope
                || scope.Catalogue != expectedCatalogue || scope.Budget != expectedBudget)
                throw new InvalidOperationException("Exact strict geometry catalogue attachment changed.");
            scope.RequireCurrent();
        }

        /// <summary>
        /// Attaches a catalogue for later batches. The sequence is: verify the external binding,
        /// borrow a loan, add a scope control, then hand both the loan and the control to the new
        /// scope. A paid instance must supply its own budget.
        /// </summary>
        internal IDisposable UseStrictGeometryCatalogue(
            NativePhysicalGeometryCatalogue catalogue,
            NativeStorageBudget budget)
        {
            RequirePaidThread();
            // No parameter name is given, so the exception does not say which argument was null.
            if (catalogue == null || budget == null)
                throw new ArgumentNullException();
            if (_paidClosed || _reading || _openingBatch || _batch != null
                || _strictCatalogueScope != null || _openingCatalogueScope)
                throw new InvalidOperationException("Physical catalogue attachment is unavailable.");
            if (_paidBudget != null && _paidBudget != budget)
                throw new InvalidOperationException("Physical catalogue requires the original physical budget.");
            _openingCatalogueScope = true;
            // loan and feeAdded track what the finally must undo if any step before the hand-off
            // throws.
            IDisposable loan = null;
            bool feeAdded = false;
            try
            {
                catalogue.RequireExternalBinding(_environment, budget);
                loan = catalogue.BeginBorrow();
                catalogue.AddExternalScopeControl();
                feeAdded = true;
                var scope = new StrictCatalogueScope(this, catalogue, loan, budget);
                // Once the scope owns the loan and the control, clearing these locals keeps the
                // finally from undoing them.
                loan = null;
                feeAdded = false;
                _strictCatalogueScope = scope;
                return scope;
            }
            finally
            {
                try
                {
                    // On failure, the scope control is removed before the loan is released. The
                    // inner finally still clears _openingCatalogueScope if either call throws.
                    if (feeAdded) catalogue.RemoveExternalScopeControl();
                    loan?.Dispose();
                }
                finally { _openingCatalogueScope = false; }
            }
        }

        /// <summary>
        /// Always returns null so callers can write return Unknown(...) and fill the diagnostic in
        /// the same statement.
        /// </summary>
        private static bool? Unknown(out PhysicalReadDiagnostic diagnostic, PhysicalUnknownReason reason, VoxelAddress requested,
            bool hasSource = false, ChunkCoord source = default, int minX = 0, int minY = 0, int minZ = 0,
            int maxX = 0, int maxY = 0, int maxZ = 0, double reach = 0.0)
        { diagnostic = new PhysicalReadDiagnostic(reason, requested, hasSource, source, minX, minY, minZ, maxX, maxY, maxZ, reach); return null; }

        /// <summary>
        /// Creates a budget-charged worker instance. It reserves 1,320 for the owner's lifetime and
        /// pins the current thread. If construction throws, the finally releases the reservation,
        /// because owner is cleared only after the instance takes it.
        /// </summary>
        internal static VoxelPlay4AttachmentOccupancy ForPaidWorkerPhysical(VoxelPlayEnvironment environment, Func<bool> current, NativeStorageBudget budget)
        {
            if (environment == null || current == null || budget == null) throw new ArgumentNullException();
            var owner = budget.ReserveGrowing(1_320);
            try
            {
                var occupancy = new VoxelPlay4AttachmentOccupancy(environment, current)
                {
                    _paidBudget = budget,
                    _paidOwner = owner,
                    _paidThread = System.Threading.Thread.CurrentThread.ManagedThreadId
                };
                owner = null;
                return occupancy;
            }
            finally { owner?.Dispose(); }
        }

        private void RequirePaidThread()
        {
            // _paidClosed is included so a closed instance, whose budget reference was cleared,
            // still rejects calls from other threads.
            if ((_paidBudget != null || _paidClosed) && _paidThread != System.Threading.Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Paid physical observation changed owner thread.");
        }

        /// <summary>
        /// Closes a paid instance. It returns quietly if already closed and throws while a batch,
        /// read or catalogue scope is live. Afterwards ReadPhysical reports OwnerClosed and
        /// BeginTemplateReadBatch throws.
        /// </summary>
        internal void DisposePaidWorkerPhysical()
        {
            RequirePaidThread();
            if (_paidClosed) return;
            if (_paidBudget == null) throw new InvalidOperationException("Not a paid physical owner.");
            if (_reading || _batch != null || _openingCatalogueScope || _strictCatalogueScope != null)
                throw new InvalidOperationException("Physical read phase or catalogue scope is still active.");
            // The overlap buffer is dropped, so any later use of _overlaps would fail; every entry
            // point checks _paidClosed or _environment first.
            _paidClosed = true; Array.Clear(_overlaps, 0, _overlaps.Length); _overlaps = null;
            _environment = null; _physicalOwnerCurrent = null; _paidBudget = null;
            _paidOwner.Dispose(); _paidOwner = null;
        }

        /// <param name="authoritativeReservations">Returns true/false for every
        /// active authoritative or retained reservation; null for an unavailable
        /// mapping or ownership read. This preserves the intermediate-occupant
        /// repair contract without making the authoritative owner depend on
        /// VoxelPlay object lifetime.</param>
        public VoxelPlay4AttachmentOccupancy(VoxelPlayEnvironment environment, Func<VoxelAddress, bool?> authoritativeReservations)
        {
            // Reservation-aware instance. Read works here, but ReadPhysical always yields
            // OwnerNotCurrent because no owner callback is set.
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            _environment = environment;
            _reservations = authoritativeReservations ?? throw new ArgumentNullException(nameof(authoritativeReservations));
        }
        /// <summary>
        /// Leaves _reservations null, so Read on worker instances always returns null.
        /// </summary>
        private VoxelPlay4AttachmentOccupancy(VoxelPlayEnvironment environment, Func<bool> physicalOwnerCurrent)
        {
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            _environment = environment;
            _physicalOwnerCurrent = physicalOwnerCurrent ?? throw new ArgumentNullException(nameof(physicalOwnerCurrent));
        }
        /// <summary>
        /// Unpaid worker instance: it has no budget and no thread pinning, and batches it opens use
        /// the dictionary cache.
        /// </summary>
        public static VoxelPlay4AttachmentOccupancy ForWorkerPhysical(VoxelPlayEnvironment environment, Func<bool> physicalOwnerCurrent)
        {
            return new VoxelPlay4AttachmentOccupancy(environment, physicalOwnerCurrent);
        }

        /// <summary>
        /// False only after the exactly documented exact-unit physical box misses
        /// every collider/preview and every supported worldgen/player source cell
        /// misses the supported miniature unit-cell solids. Existing player or
        /// intersecting preview colliders return true;
        /// coordinate/source uncertainty or an unsupported renderer returns null.
        /// This Physics.OverlapBox call does not initialize Physics2D, so a pure
        /// Physics2D scene cannot contribute blocking evidence.
        /// </summary>
        public bool? Read(VoxelAddress target)
        {
            // Worker instances have no reservation callback.
            if (_reservations == null) return null;
            // A reentrant call, for example from inside the reservation callback, gets null
            // instead of throwing.
            if (_reading) return null;
            // With a strict catalogue attached, reads are only answered inside a batch.
            if (_strictCatalogueScope != null && _batch == null) return null;
            // Captured so that a batch or scope replaced or disposed during ReadCore, for example
            // by the reservation callback, turns the answer into null.
            var previousBatch = _batch;
            var attachment = _strictCatalogueScope;
            _reading = true;
            try
            {
                // includeReservations is true here, so a reserved cell returns true before
                // physics, and envelope-only geometry can yield true.
                bool? result = ReadCore(target, true, out var diagnostic, out bool strictCompared);
                if (attachment != null && (_strictCatalogueScope != attachment || _batch != previousBatch
                    || previousBatch == null || previousBatch.IsDisposed)) return null;
                // A batched strict comparison or a preserved root binding needs only the loan
                // re-verified; otherwise the attached catalogue must still be current. Either
                // check throws instead of returning null.
                if (strictCompared || CanPreserveAuditedRootReservation()) _strictCatalogueScope?.RequireBinding();
                else _strictCatalogueScope?.RequireCurrent();
                return result;
            }
            finally { Array.Clear(_overlaps, 0, _overlaps.Length); _reading = false; }
        }
        /// <summary>
        /// Discards the diagnostic; see the overload below for the checks.
        /// </summary>
        public bool? ReadPhysical(VoxelAddress target)
        {
            return ReadPhysical(target, out _);
        }

        /// <summary>
        /// Physical-only read for worker instances. State is checked before ReadCore and again
        /// after it, so a retirement, close, scope change or batch swap during the read makes the
        /// result null with the matching reason.
        /// </summary>
        internal bool? ReadPhysical(VoxelAddress target, out PhysicalReadDiagnostic diagnostic)
        {
            // Preset so every early return path hands back a diagnostic naming the requested cell.
            diagnostic = new PhysicalReadDiagnostic(PhysicalUnknownReason.None, target);
            RequirePaidThread();
            if (_paidClosed) return Unknown(out diagnostic, PhysicalUnknownReason.OwnerClosed, target);
            var attachment = _strictCatalogueScope;
            // Paid instances and strict attachments may only read inside a batch.
            if ((_paidBudget != null || attachment != null) && _batch == null)
                return Unknown(out diagnostic, PhysicalUnknownReason.BatchRequired, target);
            var batch = _batch;
            // The owner callback runs here, and the checks below repeat because it may have closed
            // the instance or changed the batch or scope.
            if (_physicalOwnerCurrent == null || !_physicalOwnerCurrent())
                return Unknown(out diagnostic, PhysicalUnknownReason.OwnerNotCurrent, target);
            if (_paidClosed) return Unknown(out diagnostic, PhysicalUnknownReason.OwnerClosed, target);
            if (attachment != null && _strictCatalogueScope != attachment)
                return Unknown(out diagnostic, PhysicalUnknownReason.BatchChanged, target);
            if ((_paidBudget != null || attachment != null) && _batch == null)
                return Unknown(out diagnostic, PhysicalUnknownReason.BatchRequired, target);
            if ((_paidBudget != null || attachment != null) && _batch != batch)
                return Unknown(out diagnostic, PhysicalUnknownReason.BatchChanged, target);
            // Reentrancy is reported last, after the owner and batch checks.
            if (_reading) return Unknown(out diagnostic, PhysicalUnknownReason.ReadReentrant, target);
            _reading = true;
            try
            {
                // Reservations are skipped, so only colliders and exact source geometry decide the
                // result.
                bool? result = ReadCore(target, false, out diagnostic);
                if (_physicalOwnerCurrent == null || !_physicalOwnerCurrent())
                    return Unknown(out diagnostic, PhysicalUnknownReason.OwnerNotCurrent, target);
                if (_paidClosed) return Unknown(out diagnostic, PhysicalUnknownReason.OwnerClosed, target);
                if (attachment != null && _strictCatalogueScope != attachment)
                    return Unknown(out diagnostic, PhysicalUnknownReason.BatchChanged, target);
                if ((_paidBudget != null || attachment != null)
                    && (_batch != batch || batch == null || batch.IsDisposed))
                    return Unknown(out diagnostic, PhysicalUnknownReason.BatchChanged, target);
                // Unlike Read, a successful read always requires the attached catalogue to be
                // fully current, not just bound.
                _strictCatalogueScope?.RequireCurrent();
                // A definite answer always carries a None diagnostic.
                if (result != null) diagnostic = new PhysicalReadDiagnostic(PhysicalUnknownReason.None, target);
                return result;
            }
            finally { Array.Clear(_overlaps, 0, _overlaps.Length); _reading = false; }
        }

        /// <summary>
        /// Both overloads forward to the full ReadCore and discard the outputs they do not return.
        /// </summary>
        private bool? ReadCore(VoxelAddress target, bool includeReservations)
        {
            return ReadCore(target, includeReservations, out _);
        }

        private bool? ReadCore(VoxelAddress target, bool includeReservations, out PhysicalReadDiagnostic diagnostic)
        {
            return ReadCore(target, includeReservations, out diagnostic, out _);
        }

        /// <summary>
        /// Checks run in this order: batch and environment validity, the target's range,
        /// reservations when requested, non-voxel colliders via OverlapBox, then either the batch's
        /// frozen source scan or a fresh scan built from the environment's definitions.
        /// strictCompared is only set by the batch path.
        /// </summary>
        private bool? ReadCore(VoxelAddress target, bool includeReservations,
            out PhysicalReadDiagnostic diagnostic, out bool strictCompared)
        {
            strictCompared = false;
            diagnostic = new PhysicalReadDiagnostic(PhysicalUnknownReason.None, target);
            // With compareStrict false, CheckCurrent re-verifies only the scope binding; it may
            // throw rather than return false.
            if (_batch != null && !_batch.CheckCurrent(false))
                return Unknown(out diagnostic, PhysicalUnknownReason.BatchNotCurrent, target);
            if (_environment == null || !_environment.initialized)
                return Unknown(out diagnostic, PhysicalUnknownReason.EnvironmentUnavailable, target);
            // The unsigned cast also rejects negative indices, so only 0 to 4095 (16 cubed cells)
            // pass.
            if ((uint)target.LocalIndex >= 4096u)
                return Unknown(out diagnostic, PhysicalUnknownReason.InvalidTarget, target);
            // Local index layout is x + 16z + 256y. For example, index 300 in chunk (1,0,-1) gives
            // local (12,1,2) and world centre (28.5, 1.5, -13.5).
            double x = target.Chunk.X * 16.0 + target.LocalIndex % 16 + 0.5;
            double y = target.Chunk.Y * 16.0 + target.LocalIndex / 256 + 0.5;
            double z = target.Chunk.Z * 16.0 + target.LocalIndex / 16 % 16 + 0.5;
            // Centres at or beyond 32,768 in any axis are refused before any float conversion for
            // the physics query.
            if (Math.Abs(x) >= 32768.0 || Math.Abs(y) >= 32768.0 || Math.Abs(z) >= 32768.0)
                return Unknown(out diagnostic, PhysicalUnknownReason.TargetRangeUnsupported, target);
            if (includeReservations)
            {
                // A reservation of true is definitive occupancy; false only means physics and
                // geometry still decide; null makes the whole read unknown.
                var reservation = _reservations(target);
                if (reservation == null) return Unknown(out diagnostic, PhysicalUnknownReason.ReservationUnknown, target);
                if (reservation == true) return true;
            }
            var scene = _environment.gameObject.scene;
            if (!scene.IsValid() || !scene.isLoaded)
                return Unknown(out diagnostic, PhysicalUnknownReason.SceneUnavailable, target);
            // The overlap query runs in the physics scene of the environment's own scene, not in
            // the default physics scene.
            var physicsScene = scene.GetPhysicsScene();
            if (!physicsScene.IsValid())
                return Unknown(out diagnostic, PhysicalUnknownReason.PhysicsUnavailable, target);
            // Outside a batch, transforms are synced on every read; a batch synced once when it
            // opened.
            if (_batch == null) Physics.SyncTransforms();
            // Half-extents of 0.5 make the box exactly the target unit cell. All layers are tested
            // and triggers are ignored.
            int count = physicsScene.OverlapBox(new UnityEngine.Vector3((float)x, (float)y, (float)z),
                Vector3.one * 0.5f, _overlaps, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var candidate = _overlaps[i];
                // Destroyed Unity references are truthfully unoccupied.
                if (candidate == null) continue;
                // Chunk and placeholder colliders are left to the source cell
                // scan below; any other solid blocks.
                if (candidate.GetComponentInParent<VoxelChunk>() != null
                    || candidate.GetComponentInParent<VoxelPlaceholder>() != null) continue;
                // Any other non-trigger collider in the cell counts as occupancy.
                return true;
            }
            // Tested only after the loop, so a blocking collider found in a full buffer is still a
            // definite true.
            if (count == _overlaps.Length) return Unknown(out diagnostic, PhysicalUnknownReason.OverlapTruncated, target);
            if (_batch != null)
            {
                // Inside a batch the scan uses the batch catalogue and chunk cache. That path
                // never returns true and never uses envelope geometry.
                bool? frozen = _batch.ReadCustom(new AbilityVector(x, y, z), target, out diagnostic, out strictCompared);
                return frozen;
            }
            // Unbatched path: geometry is recaptured from the live definitions on every call.
            var definitions = _environment.voxelDefinitions;
            if (definitions == null) return Unknown(out diagnostic, PhysicalUnknownReason.DefinitionsUnavailable, target);
            // geometries maps each custom definition to its captured shape. volumes marks the
            // definitions captured only as an envelope, where a possible overlap counts as
            // occupied.
            var geometries = new Dictionary<VoxelDefinition, VoxelPlay4CustomVoxelGeometry>();
            HashSet<VoxelDefinition> volumes = null;
            double maximumReach = 0.0;
            foreach (var definition in definitions)
            {
                if (definition == null) continue;
                // One definition with a custom rendering provider anywhere in the table makes
                // every unbatched read unknown, whatever its position.
                if (definition.customVoxelDefinitionForRendering != null)
                    return Unknown(out diagnostic, PhysicalUnknownReason.UnsupportedRenderProvider, target);
                // Liquids and non-custom render types contribute nothing to this scan.
                if (definition.isLiquid || definition.renderType != RenderType.Custom) continue;
                // Exact capture is preferred. The envelope fallback is only accepted for Read,
                // because includeReservations is true only there; ReadPhysical reports
                // GeometryCaptureUnknown instead.
                if (!VoxelPlay4CustomVoxelGeometry.TryCapture(definition, out var captured))
                {
                    if (!includeReservations || !VoxelPlay4CustomVoxelGeometry.TryCaptureEnvelope(
                        definition, out captured))
                        return Unknown(out diagnostic, PhysicalUnknownReason.GeometryCaptureUnknown, target);
                    // Empty envelopes are skipped before they are recorded in volumes.
                    if (captured.PartCount == 0) continue;
                    (volumes ??= new HashSet<VoxelDefinition>()).Add(definition);
                }
                // Zero-size authored parts contribute no solid occupancy.
                if (captured.PartCount == 0) continue;
                // maximumReach becomes the largest reach of any captured definition and sets the
                // size of the candidate box.
                geometries[definition] = captured;
                maximumReach = Math.Max(maximumReach, captured.MaximumReach);
            }
            // Without any solid custom geometry, the overlap check above is the whole answer.
            if (geometries.Count == 0) return false;
            var destination = new AbilityVector(x, y, z);
            // Project miniature radii back to the same conservative source cells
            // used by the flood preview. Sweep each radius rather than testing
            // only centers, including the independent center grid's inclusive
            // upper boundary.
            bool canProject = VoxelPlay4PhysicalReadProjection.TryCreate(
                destination, maximumReach, out var projection);
            // The bounds are read before canProject is tested so a CandidateVolumeExceeded
            // diagnostic can report the box that was too large.
            int minimumX = projection.MinX, maximumX = projection.MaxX, minimumY = projection.MinY,
                maximumY = projection.MaxY, minimumZ = projection.MinZ, maximumZ = projection.MaxZ;
            if (!canProject)
                return Unknown(out diagnostic, PhysicalUnknownReason.CandidateVolumeExceeded, target,
                    minX: minimumX, minY: minimumY, minZ: minimumZ, maxX: maximumX, maxY: maximumY, maxZ: maximumZ, reach: maximumReach);
            var projectedLow = projection.Low;
            var projectedHigh = projection.High;
            // Every cell in the projected box is a candidate; TryHit against the projected bounds
            // filters out cells whose reach cannot touch the target.
            for (int cellY = minimumY; cellY <= maximumY; cellY++)
            for (int cellZ = minimumZ; cellZ <= maximumZ; cellZ++)
            for (int cellX = minimumX; cellX <= maximumX; cellX++)
            {
                var center = new AbilityVector(cellX + 0.5, cellY + 0.5, cellZ + 0.5);
                if (!VoxelPlay4SphereSweep.TryHit(center, center, maximumReach, projectedLow, projectedHigh, out _)) continue;
                // Math.Floor keeps negative coordinates in the right chunk; for example, centre x
                // -13.5 gives -0.84, which floors to chunk -1.
                var sourceChunk = new ChunkCoord((int)Math.Floor(center.X / 16.0),
                    (int)Math.Floor(center.Y / 16.0), (int)Math.Floor(center.Z / 16.0));
                if (Math.Abs(center.X) >= 32768.0 || Math.Abs(center.Y) >= 32768.0 || Math.Abs(center.Z) >= 32768.0)
                    return Unknown(out diagnostic, PhysicalUnknownReason.SourceRangeUnsupported, target, true, sourceChunk,
                        minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                // The final false argument is passed to GetVoxelIndex unchanged; any lookup
                // failure is reported with the source chunk for context.
                if (!_environment.GetVoxelIndex(new Vector3d(center.X, center.Y, center.Z), out var chunk, out int voxelIndex, false))
                    return Unknown(out diagnostic, PhysicalUnknownReason.SourceVoxelUnavailable, target, true, sourceChunk,
                        minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                if (chunk == null) return Unknown(out diagnostic, PhysicalUnknownReason.SourceChunkMissing, target, true, sourceChunk,
                    minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                if (!chunk.isPopulated) return Unknown(out diagnostic, PhysicalUnknownReason.SourceChunkUnpopulated, target, true, sourceChunk,
                    minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                if (chunk.voxels == null || (uint)voxelIndex >= (uint)chunk.voxels.Length)
                    return Unknown(out diagnostic, PhysicalUnknownReason.SourceBufferMalformed, target, true, sourceChunk,
                        minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                var voxel = chunk.voxels[voxelIndex];
                // Empty cells cannot overlap.
                if (!voxel.hasContent) continue;
                // A type index outside the definition table, or pointing at a null slot, cannot be
                // classified.
                if (voxel.typeIndex >= definitions.Length || definitions[voxel.typeIndex] == null)
                    return Unknown(out diagnostic, PhysicalUnknownReason.SourceDefinitionUnknown, target, true, sourceChunk,
                        minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                // Source cells whose definition has no captured solid geometry are skipped.
                if (!geometries.TryGetValue(definitions[voxel.typeIndex], out var geometry)) continue;
                // The source's texture rotation is passed as its orientation when testing overlap
                // with the target centre.
                if (!geometry.TryMayOverlapCell(
                        center, voxel.GetTextureRotation(), destination, out bool mayOverlap))
                    return Unknown(out diagnostic, PhysicalUnknownReason.GeometryClassificationUnknown,
                        target, true, sourceChunk, minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                if (mayOverlap)
                {
                    // Envelope-only definitions turn a possible overlap into occupied; exact
                    // geometry that may overlap stays unknown.
                    if (volumes != null && volumes.Contains(definitions[voxel.typeIndex])) return true;
                    return Unknown(out diagnostic, PhysicalUnknownReason.GeometryMayOverlap, target, true, sourceChunk,
                        minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                }
            }
            // Reached only after every candidate cell was checked without a blocker or an
            // uncertainty.
            return false;
        }

        /// <summary>
        /// One frame's read phase: it holds a catalogue, either borrowed from the strict scope or
        /// captured as its own snapshot, plus a per-chunk cache of source cells. It is valid only
        /// on its creating thread, in its creating frame, while its owner still points at it.
        /// </summary>
        private sealed class ReadBatch : IDisposable
        {
            /// <summary>
            /// Cache entry for paid batches. Sources is null when capture of that chunk failed.
            /// </summary>
            private readonly struct PaidChunk
            {
                internal readonly ChunkCoord Coordinate;
                internal readonly Source[] Sources;
                internal PaidChunk(ChunkCoord coordinate, Source[] sources) { Coordinate = coordinate; Sources = sources; }
            }

            /// <summary>
            /// A source cell in world cell coordinates with its rotation. A null Geometry marks a
            /// voxel whose definition the catalogue reports as unknown.
            /// </summary>
            private readonly struct Source
            {
                internal readonly long X, Y, Z; internal readonly int Yaw; internal readonly VoxelPlay4CustomVoxelGeometry Geometry;
                internal Source(long x, long y, long z, int yaw, VoxelPlay4CustomVoxelGeometry geometry)
                { X = x; Y = y; Z = z; Yaw = yaw; Geometry = geometry; }
            }
            private readonly VoxelPlay4AttachmentOccupancy _owner;
            private NativePhysicalGeometryCatalogue _catalogue;
            /// <summary>
            /// Only a snapshot captured by this batch is disposed with it; a strict scope's
            /// catalogue is left to the scope.
            /// </summary>
            private readonly bool _ownsCatalogue;
            /// <summary>
            /// Unpaid batches cache every chunk they touch in this unbounded dictionary; a null
            /// list records a failed capture.
            /// </summary>
            private Dictionary<ChunkCoord, List<Source>> _chunks;
            /// <summary>
            /// Paid batches use a fixed 256-entry array, searched linearly, so cache growth stays
            /// within the reserved storage.
            /// </summary>
            private PaidChunk[] _paidChunks;
            private int _paidChunkCount;
            /// <summary>
            /// Null for unpaid batches; this field decides which of the two caches is used.
            /// </summary>
            private NativeStorageBudget.GrowingReservation _storage;
            private bool _disposed;
            internal bool IsDisposed => _disposed;
            /// <summary>
            /// Stricter than IsDisposed: it also requires the creating thread, the creating frame,
            /// and that the owner still uses this batch.
            /// </summary>
            internal bool HasExactLifetime => !_disposed
                && _thread == System.Threading.Thread.CurrentThread.ManagedThreadId
                && _frame == Time.frameCount && _owner._batch == this;
            internal bool IsCurrent => CheckCurrent(true);
            /// <summary>
            /// Returns false for an expired thread or frame, a disposed batch, a retired owner or a
            /// closed owner. A strict scope's failure throws instead of returning false.
            /// </summary>
            internal bool CheckCurrent(bool compareStrict)
            {
                if (_disposed || _thread != System.Threading.Thread.CurrentThread.ManagedThreadId
                    || _frame != Time.frameCount) return false;
                if (_owner._physicalOwnerCurrent != null && !_owner._physicalOwnerCurrent()
                    || _disposed || _owner._paidClosed) return false;
                // Only a strict comparison without a preserved root binding requires full
                // catalogue currency; every other case re-verifies just the binding.
                if (compareStrict && !_owner.CanPreserveAuditedRootReservation())
                    _owner._strictCatalogueScope?.RequireCurrent();
                else _owner._strictCatalogueScope?.RequireBinding();
                return true;
            }
            /// <summary>
            /// Thread and frame are fixed when the batch is constructed, so the batch expires as
            /// soon as Time.frameCount advances.
            /// </summary>
            private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            private readonly int _frame = Time.frameCount;
            internal ReadBatch(VoxelPlay4AttachmentOccupancy owner, NativeStorageBudget.GrowingReservation storage)
            {
                _owner = owner;
                _storage = storage;
                try
                {
                    // Unpaid batches use the dictionary cache; paid batches use the array, charged
                    // to storage.
                    if (storage == null) _chunks = new Dictionary<ChunkCoord, List<Source>>();
                    else _paidChunks = new PaidChunk[256];
                    // A strict scope must be current at batch creation. Without one, a legacy
                    // snapshot is captured from the environment, charged to storage when present.
                    if (owner._strictCatalogueScope != null)
                    {
                        owner._strictCatalogueScope.RequireCurrent();
                        _catalogue = owner._strictCatalogueScope.Catalogue;
                    }
                    else
                    {
                        _catalogue = NativePhysicalGeometryCatalogue.CaptureLegacySnapshot(owner._environment, storage);
                        _ownsCatalogue = true;
                    }
                }
                catch { ClearReferences(); _storage = null; throw; }
            }

            /// <summary>
            /// Batched source scan around the target centre. It returns false only for a complete
            /// scan without a possible overlap and null otherwise; unlike the unbatched path it
            /// never reports true.
            /// </summary>
            internal bool? ReadCustom(AbilityVector center, VoxelAddress requested, out PhysicalReadDiagnostic diagnostic,
                out bool strictCompared)
            {
                strictCompared = false;
                diagnostic = new PhysicalReadDiagnostic(PhysicalUnknownReason.None, requested);
                // Uses the strict form of CheckCurrent, which may throw for an attached scope.
                if (!IsCurrent)
                    return Unknown(out diagnostic, PhysicalUnknownReason.BatchNotCurrent, requested);
                // Tells Read that a strict catalogue was compared, so only the binding needs
                // re-verifying afterwards.
                strictCompared = _owner._strictCatalogueScope != null;
                if (!_catalogue.ClassificationKnown)
                    return Unknown(out diagnostic, PhysicalUnknownReason.BatchClassificationUnknown, requested);
                // No source/mirror/provider scan when no miniature collider
                // exists; account-aware GameObject state has already decided.
                // Explicit u3 barriers and absent primitives make zero exact
                // work above the captured zero finite-state baseline.
                if (!_catalogue.HasGeometry) return false;
                // One reach from the catalogue covers every geometry, so the candidate box is the
                // same size for all chunks.
                double maximumReach = _catalogue.MaximumReach;
                bool canProject = VoxelPlay4PhysicalReadProjection.TryCreate(
                    center, maximumReach, out var projection);
                int minimumX = projection.MinX, maximumX = projection.MaxX, minimumY = projection.MinY,
                    maximumY = projection.MaxY, minimumZ = projection.MinZ, maximumZ = projection.MaxZ;
                if (!canProject)
                    return Unknown(out diagnostic, PhysicalUnknownReason.CandidateVolumeExceeded, requested,
                        minX: minimumX, minY: minimumY, minZ: minimumZ,
                        maxX: maximumX, maxY: maximumY, maxZ: maximumZ, reach: maximumReach);
                var low = projection.Low;
                var high = projection.High;
                // Chunks are visited over the projection's chunk range, and those the projected
                // box does not actually touch are skipped.
                for (int chunkY = projection.MinChunkY; chunkY <= projection.MaxChunkY; chunkY++)
                for (int chunkZ = projection.MinChunkZ; chunkZ <= projection.MaxChunkZ; chunkZ++)
                for (int chunkX = projection.MinChunkX; chunkX <= projection.MaxChunkX; chunkX++)
                {
                    if (!projection.IntersectsChunk(chunkX, chunkY, chunkZ)) continue;
                    // Chunks outside the supported coordinate range stop the scan with the chunk
                    // in the diagnostic.
                    if (!VoxelPlay4PhysicalReadProjection.IsSupportedChunk(chunkX, chunkY, chunkZ))
                        return Unknown(out diagnostic, PhysicalUnknownReason.SourceRangeUnsupported, requested, true,
                            new ChunkCoord(chunkX, chunkY, chunkZ), minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                    var coordinate = new ChunkCoord(chunkX, chunkY, chunkZ);
                    List<Source> sources = null;
                    Source[] paidSources = null;
                    // Default for the case where a cached entry records an earlier failed capture,
                    // so the original failure reason is no longer known.
                    PhysicalUnknownReason sourceFailure = PhysicalUnknownReason.CachedSourceUnavailable;
                    if (_storage == null)
                    {
                        // Failed captures are stored as null, so later reads in the same batch
                        // fail without reading the chunk again.
                        if (!_chunks.TryGetValue(coordinate, out sources))
                        {
                            sources = CaptureChunk(coordinate, out sourceFailure);
                            _chunks.Add(coordinate, sources);
                        }
                    }
                    else
                    {
                        // Linear search over the paid entries in use; the cache is bounded at 256.
                        int paidIndex = 0;
                        while (paidIndex < _paidChunkCount && _paidChunks[paidIndex].Coordinate != coordinate) paidIndex++;
                        if (paidIndex == _paidChunkCount)
                        {
                            // When all 256 slots are used, the read becomes unknown instead of
                            // growing the cache.
                            if (paidIndex == _paidChunks.Length)
                                return Unknown(out diagnostic, PhysicalUnknownReason.BatchChunkCapacityExceeded,
                                    requested, true, coordinate, minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                            // A failed capture is still stored, with null Sources, and the actual
                            // reason is kept in sourceFailure for this read only.
                            var captured = CapturePaidChunk(coordinate, out sourceFailure);
                            _paidChunks[paidIndex] = new PaidChunk(coordinate, captured);
                            _paidChunkCount++;
                        }
                        paidSources = _paidChunks[paidIndex].Sources;
                    }
                    // A null source set for the active cache kind means the chunk could not be
                    // captured, now or earlier in the batch.
                    if (_storage == null ? sources == null : paidSources == null)
                        return Unknown(out diagnostic, sourceFailure, requested, true, coordinate,
                            minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                    int sourceCount = _storage == null ? sources.Count : paidSources.Length;
                    for (int i = 0; i < sourceCount; i++)
                    {
                        var source = _storage == null ? sources[i] : paidSources[i];
                        // Cached sources cover the whole chunk; only those inside this read's
                        // candidate box are tested.
                        if (source.X < minimumX || source.X > maximumX || source.Y < minimumY || source.Y > maximumY
                            || source.Z < minimumZ || source.Z > maximumZ) continue;
                        var sourceCenter = new AbilityVector(source.X + 0.5, source.Y + 0.5, source.Z + 0.5);
                        if (!VoxelPlay4SphereSweep.TryHit(sourceCenter, sourceCenter, maximumReach, low, high, out _)) continue;
                        // An unknown definition inside the candidate box makes the answer
                        // uncertain.
                        if (source.Geometry == null)
                            return Unknown(out diagnostic, PhysicalUnknownReason.SourceDefinitionUnknown, requested, true,
                                coordinate, minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                        if (!source.Geometry.TryMayOverlapCell(sourceCenter, source.Yaw, center, out bool mayOverlap))
                            return Unknown(out diagnostic, PhysicalUnknownReason.GeometryClassificationUnknown,
                                requested, true, coordinate, minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                        // In the batch path every possible overlap is unknown; envelope geometry
                        // is never used here.
                        if (mayOverlap)
                            return Unknown(out diagnostic, PhysicalUnknownReason.GeometryMayOverlap, requested, true,
                                coordinate, minimumX, minimumY, minimumZ, maximumX, maximumY, maximumZ, maximumReach);
                    }
                }
                // A genuine complete read is the only definitive False.
                return false;
            }

            /// <summary>
            /// Reads the chunk containing its first cell; for example, coord (-1,0,2) is looked up
            /// at (-15.5, 0.5, 32.5). The chunk must be populated with exactly 4096 voxels, and the
            /// result lists each non-empty voxel with catalogue geometry or an unknown definition.
            /// </summary>
            private List<Source> CaptureChunk(ChunkCoord coord, out PhysicalUnknownReason failure)
            {
                failure = PhysicalUnknownReason.None;
                // Use exactly the generator/raycast geometry. Never infer
                // occupancy from stale outlines, renderer bounds, or identity.
                var chunk = _owner._environment.GetChunk(new Vector3d(coord.X * 16 + .5, coord.Y * 16 + .5, coord.Z * 16 + .5), false);
                // A missing chunk is reported before an unpopulated one, and the buffer shape is
                // checked last.
                if (chunk == null || !chunk.isPopulated || chunk.voxels == null || chunk.voxels.Length != 4096)
                {
                    failure = chunk == null ? PhysicalUnknownReason.SourceChunkMissing
                        : !chunk.isPopulated ? PhysicalUnknownReason.SourceChunkUnpopulated
                        : PhysicalUnknownReason.SourceBufferMalformed;
                    return null;
                }
                var sources = new List<Source>();
                for (int i = 0; i < chunk.voxels.Length; i++)
                {
                    var voxel = chunk.voxels[i];
                    if (!voxel.hasContent) continue;
                    VoxelPlay4CustomVoxelGeometry geometry = null;
                    // Unknown definitions are kept with null geometry so ReadCustom can report
                    // them when they fall inside the candidate box.
                    if (_catalogue.IsDefinitionUnknown(voxel.typeIndex)
                        || _catalogue.TryGetGeometryByNativeIndex(voxel.typeIndex, out geometry))
                        sources.Add(new Source(coord.X * 16 + i % 16,
                            coord.Y * 16 + i / 256, coord.Z * 16 + i / 16 % 16, voxel.GetTextureRotation(), geometry));
                }
                return sources;
            }
            /// <summary>
            /// Two passes over the same 4096 voxels: first count the sources, then charge the
            /// budget for the exact array before allocating and filling it.
            /// </summary>
            private Source[] CapturePaidChunk(ChunkCoord coord, out PhysicalUnknownReason failure)
            {
                failure = PhysicalUnknownReason.None;
                var chunk = _owner._environment.GetChunk(new Vector3d(coord.X * 16 + .5, coord.Y * 16 + .5, coord.Z * 16 + .5), false);
                if (chunk == null || !chunk.isPopulated || chunk.voxels == null || chunk.voxels.Length != 4096)
                {
                    failure = chunk == null ? PhysicalUnknownReason.SourceChunkMissing
                        : !chunk.isPopulated ? PhysicalUnknownReason.SourceChunkUnpopulated
                        : PhysicalUnknownReason.SourceBufferMalformed;
                    return null;
                }
                // Reserve the exact counting array and the full one-chunk
                // miniature list together before allocation. Required Solid
                // rotations are a bounded parsed-state scan, never selected
                // dynamically by caller capacity.
                int sourceCount = 0;
                for (int i = 0; i < 4096; i++)
                    if (IsSource(chunk.voxels[i], out _)) sourceCount++;
                // The charge is 40 plus 48 per source; for example, 3 sources charge 184. checked
                // turns an overflow into an exception instead of a wrapped charge.
                _storage.Add(checked((long)40 + (long)48 * sourceCount));
                var sources = new Source[sourceCount]; int sourcesWritten = 0;
                for (int i = 0; i < 4096; i++)
                {
                    var voxel = chunk.voxels[i]; VoxelPlay4CustomVoxelGeometry geometry;
                    if (!IsSource(voxel, out geometry)) continue;
                    // The two passes must agree; more or fewer sources on the second pass throws
                    // instead of writing past the array or leaving slots unset.
                    if (sourcesWritten == sourceCount)
                        throw new InvalidOperationException("Physical source inventory changed during capture.");
                    sources[sourcesWritten++] = new Source(coord.X * 16 + i % 16,
                            coord.Y * 16 + i / 256, coord.Z * 16 + i / 16 % 16, voxel.GetTextureRotation(), geometry);
                }
                if (sourcesWritten != sourceCount)
                    throw new InvalidOperationException("Physical source inventory changed during capture.");
                return sources;
            }
            /// <summary>
            /// Same rule as CaptureChunk: an unknown definition counts with null geometry, and a
            /// known definition counts only if the catalogue has geometry for it.
            /// </summary>
            private bool IsSource(Voxel voxel, out VoxelPlay4CustomVoxelGeometry geometry)
            {
                geometry = null;
                if (!voxel.hasContent) return false;
                if (_catalogue.IsDefinitionUnknown(voxel.typeIndex)) return true;
                return _catalogue.TryGetGeometryByNativeIndex(voxel.typeIndex, out geometry);
            }

            /// <summary>
            /// Drops both caches and disposes the catalogue only when this batch captured it. Also
            /// used by the constructor's failure path.
            /// </summary>
            private void ClearReferences()
            {
                _chunks?.Clear();
                _chunks = null;
                if (_paidChunks != null) Array.Clear(_paidChunks, 0, _paidChunks.Length);
                _paidChunks = null;
                if (_ownsCatalogue) _catalogue?.Dispose();
                _catalogue = null;
            }

            /// <summary>
            /// Must run on the creating thread. The root binding is told to revoke this batch on
            /// every call, including repeated ones, before the disposed check.
            /// </summary>
            public void Dispose()
            {
                if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Occupancy read phase changed thread.");
                _owner._rootReadOnlyBinding?.RevokeBatch(this);
                if (_disposed) return;
                _disposed = true;
                // The owner's slot is cleared only if it still points at this batch.
                if (_owner._batch == this) _owner._batch = null;
                ClearReferences();
                // Storage is released after the cached arrays and any owned catalogue are dropped.
                _storage?.Dispose(); _storage = null;
            }
        }

        /// <summary>
        /// Holds a catalogue loan and a scope control for one owner, one thread and one frame.
        /// Disposing it detaches it from the owner and releases the loan and the control.
        /// </summary>
        private sealed class StrictCatalogueScope : IDisposable
        {
            private VoxelPlay4AttachmentOccupancy _owner;
            /// <summary>
            /// Compared by identity in the owner's Require methods and shared with batches created
            /// while attached.
            /// </summary>
            internal NativePhysicalGeometryCatalogue Catalogue;
            internal NativeStorageBudget Budget;
            private IDisposable _loan;
            private bool _disposing;
            private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            private readonly int _frame = Time.frameCount;
            /// <summary>
            /// True from construction because UseStrictGeometryCatalogue adds the scope control
            /// before building the scope. Dispose removes it once.
            /// </summary>
            private bool _fee = true;
            internal StrictCatalogueScope(
                VoxelPlay4AttachmentOccupancy owner,
                NativePhysicalGeometryCatalogue catalogue,
                IDisposable loan,
                NativeStorageBudget budget)
            {
                _owner = owner; Catalogue = catalogue; _loan = loan; Budget = budget;
            }
            /// <summary>
            /// Throws when used on another thread, in a later frame, after detachment or while
            /// disposing, or when the owner closed; then the catalogue confirms the loan,
            /// environment and budget still match.
            /// </summary>
            internal void RequireBinding()
            {
                if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId
                    || _frame != Time.frameCount || _owner == null || _disposing
                    || _owner._strictCatalogueScope != this || _owner._paidClosed)
                    throw new InvalidOperationException("Strict physical catalogue scope changed lifetime.");
                Catalogue.RequireExactLoan(_loan, _owner._environment, Budget);
            }
            /// <summary>
            /// Adds a check that the catalogue is still current for the owner's environment.
            /// </summary>
            internal void RequireCurrent()
            {
                RequireBinding();
                Catalogue.RequireCurrent(_owner._environment);
            }
            /// <summary>
            /// Must run on the creating thread and only when the owner has no active read, opening
            /// phase or batch.
            /// </summary>
            public void Dispose()
            {
                if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Strict physical catalogue scope cleanup changed thread.");
                // _disposing also rejects a Dispose re-entered from the loan or control release
                // below.
                if (_disposing || _owner != null && (_owner._reading || _owner._openingBatch
                    || _owner._openingCatalogueScope || _owner._batch != null))
                    throw new InvalidOperationException("Strict physical catalogue scope still has live readers.");
                _disposing = true;
                try
                {
                    if (_owner != null)
                    {
                        // The owner must still point at this scope; otherwise Dispose throws and
                        // the loan and control are kept.
                        if (_owner._strictCatalogueScope != this)
                            throw new InvalidOperationException("Strict physical catalogue attachment differs.");
                        _owner._strictCatalogueScope = null;
                        _owner = null;
                    }
                    Budget = null;
                    // The loan is released before the scope control is removed. Each is nulled or
                    // flagged off, so a second Dispose finds nothing left to release.
                    if (_loan != null) { _loan.Dispose(); _loan = null; }
                    if (_fee) { Catalogue.RemoveExternalScopeControl(); _fee = false; }
                    Catalogue = null;
                }
                finally { _disposing = false; }
            }
        }
    }
}
