/*
 * Holds a snapshot of an environment's custom voxel geometry, indexed by native definition index,
 * and serves it only on the thread and in the frame where it was captured. CaptureLegacySnapshot
 * builds a lenient snapshot that may stop early with ClassificationKnown false. CaptureStrictOwned
 * charges rows, captures and a validation workspace to a growing budget reservation, and it fails
 * on anything it cannot classify. Strict readers must first hold the single loan from BeginBorrow.
 * RequireCurrent re-checks the registry, per-row settings and geometry stamps against the live
 * environment, and DetachForReadinessCertificate hands an unborrowed strict catalogue to a
 * certificate that then owns it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4 {
    /// <summary>
    /// Native physical geometry snapshot for one environment setup, captured
    /// either as a legacy snapshot or as a strict, budget-owned catalogue.
    /// </summary>
    internal sealed class NativePhysicalGeometryCatalogue : IDisposable {
        /// <summary>
        /// Thread and frame are fixed at construction, and every accessor guarded by
        /// RequireLifetime rejects use from another thread or a later frame.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private readonly int _frame = Time.frameCount;
        private VoxelPlayEnvironment _environment;
        /// <summary>
        /// The strict catalogue keeps the exact array reference so that later checks can detect the
        /// environment swapping its definitions array.
        /// </summary>
        private VoxelDefinition[] _registry;
        private DefinitionRow[] _rows;
        private VoxelDefinition[] _legacyDefinitions;
        private VoxelPlay4CustomVoxelGeometry[] _legacyGeometry;
        /// <summary>
        /// Used only by legacy snapshots captured without a parent reservation; it is keyed by
        /// definition reference and takes the place of _legacyGeometry.
        /// </summary>
        private Dictionary<VoxelDefinition, VoxelPlay4CustomVoxelGeometry> _legacyUnpaidLookup;
        private NativeStorageBudget _budget;
        private NativeStorageBudget.GrowingReservation _storage;
        /// <summary>
        /// Legacy snapshots clear this flag because the reservation belongs to the caller; disposal
        /// then drops the reference without disposing it.
        /// </summary>
        private bool _ownsStorage = true;
        private Loan _loan;
        private NativeMeshValidationWorkspace _workspace;
        /// <summary>
        /// _operation marks a running validation, _historical marks transfer to a certificate, and
        /// _known is set only when a capture ran to its end.
        /// </summary>
        private bool _closed, _operation, _disposing, _hasGeometry, _legacy, _known, _historical;
        private double _reach;

        /// <summary>
        /// For strict catalogues these readers need the active loan; legacy ones need only the
        /// lifetime checks.
        /// </summary>
        internal bool HasGeometry { get { RequireLoan(); return _hasGeometry; } }
        internal double MaximumReach { get { RequireLoan(); return _reach; } }
        internal bool ClassificationKnown { get { RequireLoan(); return _known; } }
        internal bool IsStrict {
            get { RequireLifetime(); return !_legacy; }
        }

        /// <summary>
        /// With no parent, captures are unpaid and cached in a dictionary; with a parent, they are
        /// charged to it and stored per index. The snapshot returns early with ClassificationKnown
        /// false when definitions are missing, when a definition has a custom rendering provider,
        /// or when a capture fails. Slots processed before that point keep their geometry.
        /// </summary>
        internal static NativePhysicalGeometryCatalogue CaptureLegacySnapshot(VoxelPlayEnvironment environment, NativeStorageBudget.GrowingReservation parent) {
            NativePhysicalGeometryCatalogue result = new NativePhysicalGeometryCatalogue {
                _environment = environment,
                _storage = parent,
                _legacy = true,
                _ownsStorage = false
            };
            try {
                if (parent == null) result._legacyUnpaidLookup = new Dictionary<VoxelDefinition, VoxelPlay4CustomVoxelGeometry>();
                VoxelDefinition[] definitions = environment.voxelDefinitions;
                if (definitions == null) return result;
                // Cloning fixes the slot list, so later changes to the environment's array do not
                // shift indexes.
                result._legacyDefinitions = (VoxelDefinition[])definitions.Clone();
                if (parent != null)
                    result._legacyGeometry = new VoxelPlay4CustomVoxelGeometry[definitions.Length];
                int work = 0;
                for (int i = 0; i < definitions.Length; i++) {
                    VoxelDefinition definition = result._legacyDefinitions[i];
                    if (definition == null) continue;
                    // Returning here leaves _known false, which reports the classification as
                    // incomplete.
                    if (definition.customVoxelDefinitionForRendering != null) return result;
                    if (definition.isLiquid || definition.renderType != RenderType.Custom) continue;
                    VoxelPlay4CustomVoxelGeometry geometry = null;
                    if (parent == null) {
                        result._legacyUnpaidLookup.TryGetValue(definition, out geometry);
                    } else {
                        // Reuses geometry already stored for the same definition reference, so a
                        // definition listed twice is captured once. The counter caps the total
                        // inner iterations at 16,777,216 across the whole outer loop.
                        for (int j = 0; j < definitions.Length; j++) {
                            if (parent != null && ++work > 16777216)
                                throw new InvalidOperationException("Paid physical geometry lookup work bound exhausted.");
                            if (ReferenceEquals(result._legacyDefinitions[j], definition) && result._legacyGeometry[j] != null) {
                                geometry = result._legacyGeometry[j];
                                break;
                            }
                        }
                    }
                    if (geometry == null) {
                        if (!(parent == null
                            ? VoxelPlay4CustomVoxelGeometry.TryCapture(definition, out geometry)
                            : VoxelPlay4CustomVoxelGeometry.TryCapturePaid(definition, parent, out geometry))) return result;
                    }
                    // Zero-part geometry is not stored, so its slot reads as null and a repeated
                    // reference to it is captured again.
                    if (geometry.PartCount == 0) continue;
                    if (parent == null) result._legacyUnpaidLookup[definition] = geometry;
                    else result._legacyGeometry[i] = geometry;
                    result._hasGeometry = true;
                    result._reach = Math.Max(result._reach, geometry.MaximumReach);
                }
                result._known = true;
                return result;
            } catch {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// An index is unknown when it is out of range or its slot held no definition; a non-custom
        /// definition is still known. A legacy snapshot whose environment had no definitions
        /// reports every index as unknown.
        /// </summary>
        internal bool IsDefinitionUnknown(int index) {
            RequireLoan();
            return !_legacy ? (uint)index >= (uint)_rows.Length || _rows[index].Definition == null : _legacyDefinitions == null || (uint)index >= (uint)_legacyDefinitions.Length || _legacyDefinitions[index] == null;
        }

        /// <summary>
        /// Both checks are by reference, so only the exact environment and budget given to
        /// CaptureStrictOwned pass; legacy catalogues always fail.
        /// </summary>
        internal void RequireExternalBinding(VoxelPlayEnvironment environment, NativeStorageBudget budget) {
            RequireLifetime();
            if (_legacy || !ReferenceEquals(environment, _environment) || !ReferenceEquals(budget, _budget))
                throw new InvalidOperationException("Strict catalogue requires its original environment and budget.");
        }

        /// <summary>
        /// Grows the reservation by 128 while a loan is held; RemoveExternalScopeControl takes the
        /// same 128 back.
        /// </summary>
        internal void AddExternalScopeControl() { RequireLoan(); _storage.Add(128L); }
        internal void RequireBorrowedCurrent(NativeStorageBudget budget) {
            RequireLoan();
            if (_legacy || !ReferenceEquals(budget, _budget)) throw new InvalidOperationException("Strict catalogue requires its original budget.");
            RequireCurrent(_environment);
        }
        /// <summary>
        /// The refund does not need a loan or the capture frame. It refuses during validation or
        /// disposal, after transfer to a certificate, and for legacy or unowned storage.
        /// </summary>
        internal void RemoveExternalScopeControl() {
            if (Thread.CurrentThread.ManagedThreadId != _thread || _operation || _disposing || _closed || _historical || _legacy || !_ownsStorage || _storage == null || _budget == null)
                throw new InvalidOperationException("Strict catalogue scope refund ownership changed.");
            _storage.Remove(128L);
        }

        /// <summary>
        /// Passes only when the expected object is the very loan that BeginBorrow returned and it
        /// is still held, with no validation or disposal running.
        /// </summary>
        internal void RequireExactLoan(IDisposable expected, VoxelPlayEnvironment environment, NativeStorageBudget budget) {
            RequireExternalBinding(environment, budget);
            if (_operation || _disposing || _loan == null || !ReferenceEquals(_loan, expected)) throw new InvalidOperationException("Strict catalogue attachment no longer owns its exact loan.");
        }

        /// <summary>
        /// Requires an initialized environment with at most 65,536 definitions. Any failure after
        /// reserving disposes whatever currently owns the reservation. If that cleanup also throws,
        /// CaptureCleanupFailure carries both exceptions and the object that still owns it.
        /// </summary>
        internal static NativePhysicalGeometryCatalogue CaptureStrictOwned(VoxelPlayEnvironment environment, NativeStorageBudget budget) {
            if (budget == null) throw new ArgumentNullException("budget");
            if (environment == null || !environment.initialized || environment.voxelDefinitions == null) throw new InvalidOperationException("Strict geometry environment/definitions are unavailable.");
            VoxelDefinition[] registry = environment.voxelDefinitions;
            if (registry.Length > 65536) throw new InvalidOperationException("Strict geometry definition inventory exceeds65536.");
            // Up-front charge example: 100 definitions reserve 1064 + 160 × 100 = 17064, and each
            // geometry capture adds more later.
            NativeStorageBudget.GrowingReservation storage = budget.ReserveGrowing(1064L + 160L * registry.Length);
            NativePhysicalGeometryCatalogue result = null;
            try {
                result = new NativePhysicalGeometryCatalogue { _environment = environment, _registry = registry, _budget = budget, _storage = storage };
                // From here the catalogue owns the reservation; clearing the local stops the catch
                // block from disposing it a second time.
                storage = null;
                result._rows = new DefinitionRow[registry.Length];
                result.CaptureRows();
                result.InitializeWorkspace();
                // _known is set only after both rows and workspace succeed.
                result._known = true;
                return result;
            } catch (Exception error) {
                if (result != null) {
                    try { result.Dispose(); } catch (Exception cleanup) { throw new CaptureCleanupFailure(error, cleanup, result); }
                }
                else if (storage != null) {
                    try { storage.Dispose(); } catch (Exception cleanup) { throw new CaptureCleanupFailure(error, cleanup, storage); }
                }
                throw;
            }
        }

        /// <summary>
        /// Records a settings row for each live slot. Custom non-liquid definitions also get
        /// geometry, captured once per definition reference and charged to the reservation. Null
        /// slots keep a default row with a null Definition, and other render types keep
        /// FirstCaptureIndex -1 and no geometry.
        /// </summary>
        private void CaptureRows() {
            // Keep the alias lookup work bounded even at the 65,536-row cap.
            long aliasWork = 0L;
            for (int i = 0; i < _registry.Length; i++) {
                VoxelDefinition definition = _registry[i];
                if (ReferenceEquals(definition, null)) continue;
                // A reference that is not null yet compares equal to null through the type's
                // overloaded equality is rejected as destroyed.
                if (definition == null)
                    throw new InvalidOperationException("Strict geometry definition was destroyed.");
                DefinitionRow row = new DefinitionRow(definition);
                // Unlike the legacy snapshot, a custom rendering provider fails the whole capture
                // instead of leaving the classification unknown.
                if (definition.customVoxelDefinitionForRendering != null)
                    throw new InvalidOperationException("Strict geometry has an unsupported custom rendering provider.");
                if (!definition.isLiquid && definition.renderType == RenderType.Custom) {
                    row.FirstCaptureIndex = i;
                    // An alias copies geometry, stamp and FirstCaptureIndex from the earliest
                    // matching row. That way only the first row is sized into the workspace and
                    // re-stamped during validation. Scanning every earlier row makes the worst
                    // case quadratic, which the shared counter cuts off.
                    for (int j = 0; j < i; j++) {
                        if (++aliasWork > 16777216L)
                            throw new InvalidOperationException("Strict geometry alias lookup work bound exhausted.");
                        if (ReferenceEquals(_rows[j].Definition, definition)) {
                            row.Geometry = _rows[j].Geometry;
                            row.Stamp = _rows[j].Stamp;
                            row.FirstCaptureIndex = _rows[j].FirstCaptureIndex;
                            break;
                        }
                    }
                    if (row.Geometry == null) {
                        // Each new capture adds 128 and a fresh identity stamp, which later
                        // validation compares against the live definition.
                        _storage.Add(128L);
                        row.Stamp = new VoxelPlay4CustomVoxelGeometry.NativeIdentityStamp();
                        if (!VoxelPlay4CustomVoxelGeometry.TryCapturePaid(definition, _storage, row.Stamp, out row.Geometry))
                            throw new InvalidOperationException("Strict custom geometry classification is unavailable.");
                    }
                    // Zero-part geometry stays in the row but neither sets HasGeometry nor raises
                    // MaximumReach.
                    if (row.Geometry.PartCount != 0) {
                        _hasGeometry = true;
                        _reach = Math.Max(_reach, row.Geometry.MaximumReach);
                    }
                }
                _rows[i] = row;
            }
            // Checked after the loop, so a swap of the environment's array during capture is
            // caught.
            if (!ReferenceEquals(_environment.voxelDefinitions, _registry)) throw new InvalidOperationException("Strict geometry registry changed during capture.");
        }

        /// <summary>
        /// Sizes one shared validation workspace from the totals of first-capture rows only. It
        /// charges 336 plus 12 per triangle plus 4 per vertex, so 10 triangles and 30 vertices cost
        /// 336 + 120 + 120 = 576.
        /// </summary>
        private void InitializeWorkspace() {
            int triangles = 0, vertices = 0;
            for (int i = 0; i < _rows.Length; i++) {
                if (_rows[i].Geometry == null || _rows[i].FirstCaptureIndex != i) continue;
                _rows[i].Stamp.AccumulateWorkspace(ref triangles, ref vertices);
            }
            _storage.Add(336L + 12L * triangles + 4L * vertices);
            _workspace = new NativeMeshValidationWorkspace();
            _workspace.Initialize(triangles, vertices);
        }

        /// <summary>
        /// Only one loan may be outstanding. It costs 64, which is refunded if creating the loan
        /// fails or when the loan is disposed.
        /// </summary>
        internal IDisposable BeginBorrow() {
            RequireLifetime();
            if (_operation || _loan != null || _disposing) throw new InvalidOperationException("Strict geometry catalogue is already borrowed/in use.");
            _storage.Add(64L);
            try {
                _loan = new Loan(this);
                return _loan;
            } catch {
                _storage.Remove(64L);
                throw;
            }
        }

        /// <summary>
        /// Returns true only for geometry with parts; in strict mode the out value can still be a
        /// zero-part geometry when the result is false. Unpaid legacy looks up by definition
        /// reference, while paid legacy and strict read by index. Out-of-range indexes yield null.
        /// </summary>
        internal bool TryGetGeometryByNativeIndex(int index, out VoxelPlay4CustomVoxelGeometry geometry) {
            RequireLoan(); geometry = null;
            if (_legacyUnpaidLookup != null) {
                if (!IsDefinitionUnknown(index)) _legacyUnpaidLookup.TryGetValue(_legacyDefinitions[index], out geometry);
            } else
                geometry = _legacy ? _legacyGeometry != null && (uint)index < (uint)_legacyGeometry.Length ? _legacyGeometry[index] : null : (uint)index < (uint)_rows.Length ? _rows[index].Geometry : null;
            return geometry != null && geometry.PartCount != 0;
        }

        /// <summary>
        /// Legacy catalogues pass after the lifetime checks. Strict ones re-run the full comparison
        /// with the live environment, which may not overlap another validation or a disposal.
        /// </summary>
        internal void RequireCurrent(VoxelPlayEnvironment environment) {
            RequireLifetime();
            if (_legacy) return;
            if (_operation || _disposing) throw new InvalidOperationException("Strict geometry validation is already active.");
            if (!ReferenceEquals(environment, _environment)) throw new InvalidOperationException("Strict geometry environment differs.");
            ValidateOriginalFacts(environment, false);
        }

        /// <summary>
        /// _operation is held for the whole pass, so loan-guarded readers, borrowing and disposal
        /// fail while it runs. It checks the same registry array and length, the same reference in
        /// each slot and an unchanged settings header per live slot. Stamps are matched on
        /// first-capture rows only, since aliases share the stamp.
        /// </summary>
        private void ValidateOriginalFacts(VoxelPlayEnvironment environment, bool historical) {
            _operation = true;
            try {
                if (!ReferenceEquals(environment.voxelDefinitions, _registry) || _rows.Length != _registry.Length)
                    throw new InvalidOperationException("Strict geometry registry identity changed.");
                for (int i = 0; i < _rows.Length; i++) {
                    DefinitionRow row = _rows[i];
                    VoxelDefinition definition = _registry[i];
                    if (!ReferenceEquals(row.Definition, definition))
                        throw new InvalidOperationException("Strict geometry native definition slot changed.");
                    if (ReferenceEquals(definition, null)) continue;
                    if (definition == null || !row.SameHeader(new DefinitionRow(definition)))
                        throw new InvalidOperationException("Strict geometry authored classification changed.");
                    if (row.Geometry != null && row.FirstCaptureIndex == i && !row.Stamp.MatchesLiveSource(definition, _workspace))
                        throw new InvalidOperationException("Strict geometry source identity or authored semantics changed.");
                }
                // Ownership and identity are checked again after the row pass, so a change made
                // while stamps were being matched is also rejected.
                if (historical) RequireHistoricalBinding(environment, _budget);
                else RequireLifetime();
                if (!ReferenceEquals(environment, _environment) || !ReferenceEquals(environment.voxelDefinitions, _registry))
                    throw new InvalidOperationException("Strict geometry source identity or authored semantics changed.");
            } finally {
                _operation = false;
            }
        }

        /// <summary>
        /// Checks run in this order: thread, historical transfer, disposal, then frame and
        /// environment. A legacy catalogue skips the storage and environment parts but not the
        /// frame.
        /// </summary>
        private void RequireLifetime() {
            if (Thread.CurrentThread.ManagedThreadId != _thread) throw new InvalidOperationException("Strict geometry belongs to its original thread.");
            if (_historical) throw new InvalidOperationException("Strict geometry has transferred to historical ownership.");
            if (_closed || (!_legacy && _storage == null)) throw new ObjectDisposedException(nameof(NativePhysicalGeometryCatalogue));
            if (_frame != Time.frameCount || (!_legacy && (_environment == null || !_environment.initialized)))
                throw new InvalidOperationException("Strict geometry frame/environment changed.");
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so only strict catalogues need the loan, while an
        /// active validation or disposal blocks both kinds.
        /// </summary>
        private void RequireLoan() { RequireLifetime(); if (!_legacy && _loan == null || _operation || _disposing) throw new InvalidOperationException("Strict geometry access requires its active loan."); }

        /// <summary>
        /// Needs an owned, strict, unborrowed catalogue that still matches the live environment.
        /// The certificate takes its own 512 reservation from the same budget, and _historical
        /// switches on only once the certificate exists. From then on RequireLifetime rejects
        /// ordinary use, and Dispose refuses unless it is called through the certificate.
        /// </summary>
        internal ReadinessCertificate DetachForReadinessCertificate(VoxelPlayEnvironment environment, NativeStorageBudget budget) {
            RequireExternalBinding(environment, budget);
            if (!_ownsStorage || _legacy || _loan != null || _operation || _disposing)
                throw new InvalidOperationException("Strict owned catalogue must be unborrowed before transfer.");
            RequireCurrent(environment);
            NativeStorageBudget.GrowingReservation binding = budget.ReserveGrowing(512L);
            try {
                ReadinessCertificate certificate = new ReadinessCertificate(this, binding);
                _historical = true;
                return certificate;
            } catch {
                binding.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sole owner of a transferred catalogue. It can re-validate the original geometry against
        /// the environment and budget the catalogue was bound to. Disposing it frees the catalogue
        /// and then its own reservation, and repeated calls do nothing.
        /// </summary>
        internal sealed class ReadinessCertificate : IDisposable {
            private NativePhysicalGeometryCatalogue _catalogue;
            private NativeStorageBudget.GrowingReservation _storage;
            internal ReadinessCertificate(NativePhysicalGeometryCatalogue catalogue, NativeStorageBudget.GrowingReservation storage) {
                _catalogue = catalogue;
                _storage = storage;
            }

            /// <summary>
            /// Historical validation skips the frame check and the loan, but it still demands the
            /// original thread, environment and budget.
            /// </summary>
            internal void RequireOriginalGeometryCurrent(VoxelPlayEnvironment environment, NativeStorageBudget budget) {
                if (_catalogue == null) throw new ObjectDisposedException(nameof(ReadinessCertificate));
                _catalogue.RequireHistoricalBinding(environment, budget);
                if (_catalogue._operation || _catalogue._disposing) throw new InvalidOperationException("Historical validation is active.");
                _catalogue.ValidateOriginalFacts(environment, true);
            }

            public void Dispose() {
                if (_catalogue != null) { _catalogue.DisposeOwned(true); _catalogue = null; }
                if (_storage != null) { _storage.Dispose(); _storage = null; }
            }
        }

        /// <summary>
        /// CleanupOwner is the catalogue or reservation whose disposal threw; the inner
        /// AggregateException holds the capture error first and the cleanup error second.
        /// </summary>
        internal sealed class CaptureCleanupFailure : InvalidOperationException {
            internal IDisposable CleanupOwner { get; }
            internal CaptureCleanupFailure(Exception error, Exception cleanup, IDisposable owner) : base("Strict geometry capture cleanup remains owned.", new AggregateException(error, cleanup)) { CleanupOwner = owner; }
        }

        /// <summary>
        /// Unlike RequireLifetime, this requires _historical to be set and ignores the frame.
        /// </summary>
        private void RequireHistoricalBinding(VoxelPlayEnvironment environment, NativeStorageBudget budget) {
            if (Thread.CurrentThread.ManagedThreadId != _thread || !_historical || _closed || _storage == null || _environment == null || !_environment.initialized || !ReferenceEquals(environment, _environment) || !ReferenceEquals(budget, _budget))
                throw new InvalidOperationException("Historical geometry original ownership changed.");
        }

        public void Dispose() { DisposeOwned(false); }
        /// <summary>
        /// A historical catalogue that still holds storage can be disposed only through its
        /// certificate, and any loan must be returned first. _closed is set before clearing so
        /// later accessors fail, and a legacy parent's reservation is dropped without being
        /// disposed.
        /// </summary>
        private void DisposeOwned(bool certificate) {
            if (_historical && !certificate && _storage != null) throw new InvalidOperationException("Historical catalogue belongs to its certificate.");
            if (Thread.CurrentThread.ManagedThreadId != _thread) throw new InvalidOperationException("Strict geometry cleanup changed thread.");
            if (_operation || _loan != null || _disposing) throw new InvalidOperationException("Strict geometry catalogue is in use.");
            _disposing = true;
            _closed = true;
            try {
                _environment = null;
                _registry = null;
                if (_rows != null) { Array.Clear(_rows, 0, _rows.Length); _rows = null; }
                if (_legacyDefinitions != null) { Array.Clear(_legacyDefinitions, 0, _legacyDefinitions.Length); _legacyDefinitions = null; }
                if (_legacyGeometry != null) { Array.Clear(_legacyGeometry, 0, _legacyGeometry.Length); _legacyGeometry = null; }
                _legacyUnpaidLookup?.Clear();
                _legacyUnpaidLookup = null;
                if (_workspace != null) { _workspace.Dispose(); _workspace = null; }
                _budget = null;
                if (_storage != null) {
                    if (_ownsStorage) _storage.Dispose();
                    _storage = null;
                }
            }
            finally { _disposing = false; }
        }

        /// <summary>
        /// Disposing returns the loan's 64 to the reservation. A second call does nothing, and a
        /// loan that is no longer the owner's current one throws.
        /// </summary>
        private sealed class Loan : IDisposable {
            private NativePhysicalGeometryCatalogue _owner;
            internal Loan(NativePhysicalGeometryCatalogue owner) { _owner = owner; }
            public void Dispose() {
                NativePhysicalGeometryCatalogue owner = _owner;
                if (owner == null) return;
                if (Thread.CurrentThread.ManagedThreadId != owner._thread) throw new InvalidOperationException("Strict geometry loan cleanup changed thread.");
                if (owner._operation || owner._disposing || !ReferenceEquals(owner._loan, this)) throw new InvalidOperationException("Strict geometry loan is active or differs.");
                _owner = null;
                owner._loan = null;
                owner._storage.Remove(64L);
            }
        }

        /// <summary>
        /// Snapshot of the definition settings that SameHeader compares. Geometry, Stamp and
        /// FirstCaptureIndex stay outside the comparison, because validation compares against a
        /// freshly built row where they are unset.
        /// </summary>
        private struct DefinitionRow {
            internal VoxelDefinition Definition;
            private Delegate _provider;
            private GameObject _prefab;
            internal VoxelPlay4CustomVoxelGeometry Geometry;
            internal VoxelPlay4CustomVoxelGeometry.NativeIdentityStamp Stamp;
            internal int FirstCaptureIndex;
            private Vector3 _offset, _offsetRange, _rotation, _scale;
            private int _index;
            private RenderType _render;
            private bool _liquid, _dynamic, _gpu, _gameObject, _solid, _colliders, _prefabCollider, _randomOffset, _randomRotation;
            internal DefinitionRow(VoxelDefinition definition) {
                Definition = definition; _provider = definition.customVoxelDefinitionForRendering; _prefab = definition.prefab; Geometry = null;
                Stamp = null; FirstCaptureIndex = -1;
                _offset = definition.offset; _offsetRange = definition.offsetRandomRange; _rotation = definition.rotation; _scale = definition.scale;
                _index = definition.index; _render = definition.renderType; _liquid = definition.isLiquid; _dynamic = definition.isDynamic; _gpu = definition.gpuInstancing;
                _gameObject = definition.createGameObject; _solid = definition.isSolid; _colliders = definition.generateColliders; _prefabCollider = definition.prefabUsesCollider;
                _randomOffset = definition.offsetRandom; _randomRotation = definition.rotationRandomY;
            }
            internal bool SameHeader(DefinitionRow other) {
                // Vector3.Equals compares components exactly, so any change to offset, rotation or
                // scale, however small, counts as a change.
                if (!ReferenceEquals(Definition, other.Definition) || !ReferenceEquals(_provider, other._provider) || !ReferenceEquals(_prefab, other._prefab) || !_offset.Equals(other._offset) || !_offsetRange.Equals(other._offsetRange) || !_rotation.Equals(other._rotation) || !_scale.Equals(other._scale) || _index != other._index) return false;
                if (_render != other._render || _liquid != other._liquid || _dynamic != other._dynamic || _gpu != other._gpu || _gameObject != other._gameObject || _solid != other._solid || _colliders != other._colliders || _prefabCollider != other._prefabCollider || _randomOffset != other._randomOffset || _randomRotation != other._randomRotation) return false;
                return true;
            }
        }
    }
}
