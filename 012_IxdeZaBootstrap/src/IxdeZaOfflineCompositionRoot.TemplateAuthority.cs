/*
 * Holds the checks and ownership objects that keep a root template-source capture bound to the
 * exact root, session, request and budget state it started from. A TemplateSourceCaptureRequest
 * snapshots the root when it is constructed and collects the leases that a capture acquires.
 * RootSourceReadDependencyPermit is issued against that request and re-checks every snapshotted
 * value before each use, until its directory membership is copied or it is disposed.
 * KnownEmptyCompletion measures its own layout against a budget reservation and then inspects one
 * loaded chunk and its pool graph. It releases its storage only after the native side reports
 * disposal. The permit and the request compare objects by reference and scalars exactly, and throw
 * InvalidOperationException on any difference.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// Permit that lends the request's read directory to one capture on the creating thread
        /// during the creating frame; it owns the payment lease and keeps references to the root
        /// state it must still match.
        /// </summary>
        internal sealed class RootSourceReadDependencyPermit : IDisposable
        {
            /// <summary>
            /// Context references are cleared by DropContext once membership is copied or the
            /// permit is disposed; Qualify requires exactly eleven reference fields in this class.
            /// </summary>
            private IxdeZaOfflineCompositionRoot _root; private TemplateSourceCaptureRequest _request;
            private object _session, _callers, _authority, _intent;
            private VoxelPlayEnvironment _environment;
            private NativeCurrentValueTransfer _transfer;
            private NativeStorageBudget _budget;
            private NativeTemplatePotentialReadDirectory _directory;
            private IDisposable _payment;
            /// <summary>
            /// Snapshots that are compared against the root and the request on every RequireContext
            /// call.
            /// </summary>
            private int _epoch, _lifetime;
            private ulong _generation, _sequence;
            private EntityId _actor; private VoxelAddress _anchor;
            private uint _revision; private int _slot, _turns;
            /// <summary>
            /// _copied ends full context validation, _closed marks a completed Dispose, and
            /// _disposing blocks re-entry while Dispose runs.
            /// </summary>
            private bool _copied, _closed, _disposing;
            /// <summary>
            /// These are set at construction, so RequireContext and Dispose reject calls from
            /// another thread, and RequireContext also rejects use in any later frame.
            /// </summary>
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId, _frame = Time.frameCount;
            private RootSourceReadDependencyPermit() { }
            /// <summary>
            /// Checks by reflection that the permit's declared instance fields keep a fixed shape:
            /// a value field of any type other than int, uint, ulong, bool, EntityId or
            /// VoxelAddress throws, and each known type adds its byte size to the scalar total.
            /// </summary>
            internal static void Qualify()
            {
                FieldInfo[] fields = typeof(RootSourceReadDependencyPermit).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic);
                int refs = 0, scalar = 0;
                foreach (FieldInfo field in fields)
                {
                    Type type = field.FieldType;
                    // Every reference-typed field counts as one reference, whatever its type.
                    if (!type.IsValueType) refs++;
                    else if (type == typeof(int) || type == typeof(uint)) scalar += 4;
                    else if (type == typeof(ulong)) scalar += 8;
                    else if (type == typeof(bool)) scalar++;
                    else if (type == typeof(EntityId)) scalar += UnsafeUtility.SizeOf<EntityId>();
                    else if (type == typeof(VoxelAddress)) scalar += UnsafeUtility.SizeOf<VoxelAddress>();
                    else throw new NotSupportedException("Root source dependency permit has an unpriced value field.");
                }
                // Requires exactly 11 reference fields, at most 80 scalar bytes, and 32 + 8 per
                // reference + scalars within 200. With 11 references the fixed part is 32 + 88 =
                // 120, so the 80-byte scalar cap is what keeps the total at or below 200. Adding
                // or removing a field changes these counts and makes this throw.
                if (refs != 11 || scalar > 80 || 32 + refs * 8 + scalar > 200)
                    throw new NotSupportedException("Root source dependency permit exceeds its paid fixed512 profile.");
            }
            /// <summary>
            /// Issues a permit only for the root's current, active, non-terminal request in its
            /// read-directory stage, whose RootSourcePermit is this payment object and whose
            /// transfer needs root read dependencies. Any other request throws before any state is
            /// captured.
            /// </summary>
            internal static RootSourceReadDependencyPermit Create(IxdeZaOfflineCompositionRoot root,
                object opaqueRequest, IDisposable payment)
            {
                // An argument of any other type yields null here and is rejected by the same
                // check.
                TemplateSourceCaptureRequest request = opaqueRequest as TemplateSourceCaptureRequest;
                if (request == null || payment == null || root._templateSourceRequest != request || !request.Active ||
                    request.Terminal || !ReferenceEquals(request.RootSourcePermit, payment) || !request.ReadDirectoryStage ||
                    request.Transfer == null || !request.Transfer.RequiresRootSourceReadDependencies)
                    throw new InvalidOperationException("Root source dependency private request issuance differs.");
                // Copies every value that RequireContext later compares. RequireContext demands
                // that request.RootSourcePermit be the permit itself rather than the payment, so
                // the caller must store the returned permit on the request before the first
                // context check.
                return new RootSourceReadDependencyPermit { _root = root, _request = request,
                    _session = root._identitySession, _callers = root._templateCallers, _environment = root.environment,
                    _authority = request.Authority, _intent = request.SourceIntent, _transfer = request.Transfer,
                    _budget = request.Budget, _directory = (NativeTemplatePotentialReadDirectory)request.ReadDirectory, _payment = payment,
                    _epoch = root._runtimeAttemptEpoch, _lifetime = root._templateSourceLifetime, _generation = root.SaveGeneration,
                    _actor = request.Actor, _sequence = request.Sequence, _anchor = request.Anchor,
                    _revision = request.InventoryRevision, _slot = request.SelectedSlot, _turns = request.Turns };
            }
            /// <summary>
            /// Hands out the directory only after a full context check, and only until
            /// MembershipCopied is called.
            /// </summary>
            internal NativeTemplatePotentialReadDirectory Directory
            {
                get
                {
                    RequireContext();
                    if (_copied) throw new InvalidOperationException("Root source dependency permit already consumed.");
                    return _directory;
                }
            }
            /// <summary>
            /// Validation shared by every accessor. Thread, closed, disposing and payment are
            /// always checked; the full snapshot comparison runs only while membership has not been
            /// copied.
            /// </summary>
            internal void RequireContext()
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId || _closed || _disposing || _payment == null)
                    throw new InvalidOperationException("Root source dependency permit is closed or foreign.");
                // After MembershipCopied the context references are null, so only the lightweight
                // checks above still apply.
                if (_copied) return;
                IxdeZaOfflineCompositionRoot root = _root; TemplateSourceCaptureRequest request = _request;
                if (root == null || request == null) throw new InvalidOperationException("Root source dependency context was released.");
                // The request's own currency and source-intent checks run before the snapshot
                // comparison, so a stale request fails with its own error first.
                request.RequireCurrent(); request.RequireSourceIntentCurrent();
                // Each snapshotted reference must still be the identical object and each scalar
                // must be unchanged. The source intent's fields are also compared to the snapshot,
                // which ties intent, request and permit together. A change of actor, save
                // generation, epoch or frame invalidates the permit.
                if (root == null || _frame != Time.frameCount || !root.isActiveAndEnabled || !root.IsReady ||
                    !ReferenceEquals(root._templateSourceRequest, request) || !request.Active || request.Terminal || !ReferenceEquals(request.RootSourcePermit, this) ||
                    !ReferenceEquals(root._identitySession, _session) ||
                    !root._identitySession.IsAdmitted || !ReferenceEquals(root._templateCallers, _callers) ||
                    !ReferenceEquals(root.environment, _environment) || !ReferenceEquals(root._templateAuthority, _authority) ||
                    !ReferenceEquals(request.Authority, _authority) || !ReferenceEquals(request.SourceIntent, _intent) ||
                    !ReferenceEquals(request.Transfer, _transfer) || !ReferenceEquals(request.Budget, _budget) ||
                    !ReferenceEquals(request.ReadDirectory, _directory) || root._runtimeAttemptEpoch != _epoch ||
                    root._templateSourceLifetime != _lifetime || root.SaveGeneration != _generation ||
                    root._actor != _actor || request.Actor != _actor || request.Sequence != _sequence ||
                    request.Anchor != _anchor || request.InventoryRevision != _revision ||
                    request.SelectedSlot != _slot || request.Turns != _turns ||
                    request.SourceIntent.Actor != _actor || request.SourceIntent.Sequence != _sequence ||
                    request.SourceIntent.Anchor != _anchor || request.SourceIntent.InventoryRevision != _revision ||
                    request.SourceIntent.SelectedSlot != _slot || request.SourceIntent.QuarterTurns != _turns)
                    throw new InvalidOperationException("Root source dependency original session/request/intent context changed.");
                // Last, the directory's present sources must still be bound to the captured
                // environment and budget.
                _directory.RequirePresentSourcesBoundTo(_environment, _budget);
            }
            /// <summary>
            /// Confirms that the caller's transfer and budget are the exact instances captured when
            /// the permit was issued.
            /// </summary>
            internal void RequireBoundTransfer(NativeCurrentValueTransfer transfer, NativeStorageBudget budget)
            {
                RequireContext();
                // RequireContext returns early once membership is copied, so this explicit _copied
                // test is what rejects a consumed permit.
                if (_copied || !ReferenceEquals(_transfer, transfer) || !ReferenceEquals(_budget, budget))
                    throw new InvalidOperationException("Root source dependency original transfer/budget differs.");
            }
            /// <summary>
            /// The strictest check, used at capture: context, transfer, budget, environment and the
            /// whole original directory must all match.
            /// </summary>
            internal void RequireCapture(VoxelPlayEnvironment environment, NativeTemplatePotentialReadDirectory directory, NativeCurrentValueTransfer transfer, NativeStorageBudget budget)
            {
                RequireBoundTransfer(transfer, budget);
                if (!ReferenceEquals(environment, _environment) || !ReferenceEquals(directory, _directory))
                    throw new InvalidOperationException("Root source dependency requires the complete original directory.");
            }
            /// <summary>
            /// Marks the directory membership as taken and drops every context reference. Later
            /// Directory and capture checks then throw, while Dispose can still release the
            /// payment.
            /// </summary>
            internal void MembershipCopied() { _copied = true; DropContext(); }
            private void DropContext() { _root = null; _request = null; _session = _callers = _authority = _intent = null; _environment = null; _transfer = null; _budget = null; _directory = null; }
            /// <summary>
            /// Releases the transfer's hold on this permit, then the payment lease. A second call
            /// after a successful one returns early because the payment is null.
            /// </summary>
            public void Dispose()
            {
                // Also rejects a nested Dispose reached while the transfer release is still
                // running.
                if (_thread != Thread.CurrentThread.ManagedThreadId || _disposing)
                    throw new InvalidOperationException("Root source dependency cleanup is foreign or active.");
                if (_payment == null) return;
                _disposing = true;
                try
                {
                    // If the transfer release throws, _closed stays false and the payment is kept,
                    // so Dispose can be called again. The payment is disposed only after the
                    // transfer has let go.
                    _transfer?.ReleaseRootSourcePermit(this); _closed = true; DropContext();
                    _payment.Dispose(); _payment = null;
                }
                finally { _disposing = false; }
            }
        }

        /// <summary>
        /// Fixed pairing of the task that yields the outbound bundle with its retirement handle and
        /// an optional transfer, which defaults to null.
        /// </summary>
        internal sealed class SourceRetirementRequest
        {
            internal Task<NativeTemplateOutboundSourceBundleV2> Completion
            {
                get;
            }

            internal NativeRootSourceRetirementHandle Retirement
            {
                get;
            }

            internal NativeCurrentValueTransfer Transfer
            {
                get;
            }

            internal SourceRetirementRequest(Task<NativeTemplateOutboundSourceBundleV2> completion,
                NativeRootSourceRetirementHandle retirement, NativeCurrentValueTransfer transfer = null)
            {
                Completion = completion; Retirement = retirement; Transfer = transfer;
            }
        }

        /// <summary>
        /// Exception that carries the object whose cleanup is still owed, so the code that catches
        /// it can finish releasing that object.
        /// </summary>
        internal sealed class SourceRetirementPostingFailure : InvalidOperationException
        {
            internal readonly object CleanupOwner;

            internal SourceRetirementPostingFailure(object owner)
                : base("Source retirement posting retains exact cleanup ownership.")
            {
                CleanupOwner = owner;
            }
        }

        private sealed partial class TemplateSourceCaptureRequest
        {
            /// <summary>
            /// Root state captured once in the constructor; later checks compare against these
            /// fields rather than against fresh reads from the root.
            /// </summary>
            private readonly IxdeZaOfflineCompositionRoot _root;
            private readonly OfflineWorldReadySession _session;
            private readonly InventoryStore _inventories;
            private readonly ChunkRevisionStore _revisions;
            private readonly IVoxelTemplateReadView _view;
            private readonly RootTemplateCallerBinding _callers;
            private readonly int _epoch;
            private readonly int _lifetime;
            private readonly ulong _generation;
            private readonly ulong _sessionGeneration;
            /// <summary>
            /// The actor's last accepted sequence, read from the authority at construction.
            /// </summary>
            private readonly ulong _acceptedSequence;
            internal readonly VoxelTemplateAuthority Authority;
            internal readonly VoxelPlay4Backend Backend;
            internal readonly EntityId Actor;
            internal readonly VoxelAddress Anchor;
            internal readonly int Turns;
            internal readonly int SelectedSlot;
            internal readonly ulong Sequence;
            internal readonly uint InventoryRevision;
            internal readonly NativeStorageBudget Budget;
            internal readonly NativeDeadline Deadline;
            private readonly CancellationToken _cancellation;
            internal readonly bool CaptureHeightCache;
            internal readonly bool SourceReadiness;
            /// <summary>
            /// Readiness fields are set after construction; RequireReadinessCurrent accepts only
            /// the AwaitingGenerationAdmission or RebindingExistingSources stage.
            /// </summary>
            internal NativeTemplateSourceReadinessInventory ReadinessOwner; internal SourceReadinessStage ReadinessStage;
            internal int ReadinessFrame;
            internal readonly bool ReadInputIntent;
            internal readonly bool ReadDirectoryStage;
            internal VoxelTemplateAuthority.SourceIntentDescription SourceIntent;
            /// <summary>
            /// Set by the capture stages. Permit issuance requires RootSourcePermit to be the
            /// payment lease, while the permit's context checks later require it to be the permit
            /// itself.
            /// </summary>
            internal IDisposable RootSourcePermit, ReadDirectory;
            internal VoxelPlay4AttachmentOccupancy SourceOccupancy;
            internal NativePhysicalGeometryCatalogue GeometryCatalogue;
            internal IDisposable GeometryCatalogueCleanup, GeometryCatalogueScope;
            internal NativeRootReadOnlyReservationBinding ReadOnlyReservationBinding;
            internal VoxelPlay4WorldContentRegistry HeightRegistry;
            internal CancellationTokenRegistration Registration;
            internal IDisposable Metadata;
            internal SourceWriterCutProfile _sourceWriterCutProfile;
            internal TemplateManagedOccupancyLease Phase;
            internal VoxelTemplateAuthority.PendingTemplateCapture Core;
            internal TemplateCaptureDiagnostic CaptureDiagnostic;
            internal NativeRootSourceRetirementHandle Retirement;
            internal NativeCurrentValueTransfer Transfer;
            internal NativeStorageBudget.PayloadTrackingMetadataLease TrackingMetadata;
            internal NativeRootModelInputFence ModelFence;
            internal NativeRootSeedInputs SeedInputs;
            internal NativeRootColumnInputs ColumnInputs;
            internal NativeRootProducerInputs ProducerInputs;
            internal NativeRootBiomeMaterialInputs MaterialInputs;
            internal WorldGenerationProvenance ModelProvenance;
            internal NativeTemplateRootInputV2 Input;
            internal PreApplyTemplateProofV2 Proof;
            internal NativeTemplateOutboundSourceBundleV2 Bundle;
            /// <summary>
            /// Lifecycle flags: permit issuance and the permit's checks require Active to be true
            /// and Terminal to be false.
            /// </summary>
            internal bool Active;
            internal bool Terminal;
            internal bool Cleaning;
            private int _outcome;
            internal Exception Failure;
            internal PreparedPassiveValidation _preparedValidation;
            /// <summary>
            /// Creates the single writer-cut profile for this request on the template source
            /// thread, funded by an 8192-byte authority proof reserved from the request's budget.
            /// </summary>
            internal SourceWriterCutProfile PrepareSourceWriterCutProfile()
            {
                _root.RequireTemplateSourceThread();
                // Throws if the transfer does not require a writer cut or a profile already
                // exists, so a request never holds two profiles.
                if (Transfer == null || !Transfer.RequiresSourceWriterCut || _sourceWriterCutProfile != null)
                    throw new InvalidOperationException("SOURCE writer-cut mode or preparation owner differs.");
                IDisposable proof = Budget.ReserveAuthorityProof(8192L);
                SourceWriterCutProfile profile = null;
                try
                {
                    profile = new SourceWriterCutProfile(this, proof);
                    // From here the profile owns the proof; clearing the local keeps the catch
                    // block from disposing the proof a second time.
                    _sourceWriterCutProfile = profile; proof = null;
                    profile.Initialize();
                    return profile;
                }
                catch (Exception first)
                {
                    // If the constructor failed, only the proof exists and it is disposed; if
                    // Initialize failed, the profile is disposed instead. The field is cleared
                    // only when that disposal succeeds.
                    IDisposable cleanup = (IDisposable)profile ?? proof;
                    try { if (cleanup != null) cleanup.Dispose(); _sourceWriterCutProfile = null; }
                    catch (Exception second) { throw new SourceWriterCutFailure(first, second, cleanup); }
                    throw;
                }
            }
            private void CloseSourceWriterCutProfile()
            {
                if (_sourceWriterCutProfile != null) { _sourceWriterCutProfile.Dispose(); _sourceWriterCutProfile = null; }
            }
            /// <summary>
            /// Read with Volatile so that an outcome of 1 stored by another thread is observed
            /// here.
            /// </summary>
            internal bool Canceled
            {
                get
                {
                    return Volatile.Read(ref _outcome) == 1;
                }
            }

            /// <summary>
            /// Continuations run asynchronously, so setting the result never runs awaiting code
            /// inline on the completing thread.
            /// </summary>
            internal readonly TaskCompletionSource<NativeTemplateOutboundSourceBundleV2> Completion =
                new TaskCompletionSource<NativeTemplateOutboundSourceBundleV2>(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>
            /// Captures the root's session, stores, callers, epoch, lifetime and save generations.
            /// SourceOccupancy is bound only when readInputIntent is set and stays null otherwise.
            /// </summary>
            internal TemplateSourceCaptureRequest(IxdeZaOfflineCompositionRoot root, VoxelAddress anchor, int turns,
                ulong sequence, uint inventoryRevision, int selectedSlot, NativeStorageBudget budget, NativeDeadline deadline,
                CancellationToken cancellation, IDisposable metadata, bool captureHeightCache, bool readInputIntent, bool readDirectory, bool sourceReadiness)
            {
                _root = root; _session = root._identitySession; _inventories = root._inventories; _revisions = root._chunkRevisions;
                _view = root._templateReadView; _callers = root._templateCallers;
                _epoch = root._runtimeAttemptEpoch; _lifetime = root._templateSourceLifetime; _generation = root.SaveGeneration;
                _sessionGeneration = _session.Generation;
                Authority = root._templateAuthority; Backend = root._backend; Actor = root._actor; _acceptedSequence = Authority.LastAcceptedSequence(Actor);
                Anchor = anchor; Turns = turns; Sequence = sequence; InventoryRevision = inventoryRevision; SelectedSlot = selectedSlot;
                Budget = budget; Deadline = deadline; _cancellation = cancellation; Metadata = metadata;
                CaptureHeightCache = captureHeightCache; SourceReadiness = sourceReadiness; ReadDirectoryStage = readDirectory; ReadInputIntent = readInputIntent; SourceOccupancy = readInputIntent ? root._templateOccupancy : null;
            }
            /// <summary>
            /// Every field of the source intent must equal the request's own actor, sequence,
            /// revision, slot, anchor and turns.
            /// </summary>
            private void RequireSourceIntentBinding()
            {
                if (SourceIntent == null || SourceIntent.Actor != Actor || SourceIntent.Sequence != Sequence ||
                    SourceIntent.InventoryRevision != InventoryRevision || SourceIntent.SelectedSlot != SelectedSlot ||
                    SourceIntent.Anchor != Anchor || SourceIntent.QuarterTurns != Turns)
                    throw new InvalidOperationException("Root source intent request binding changed.");
            }
            /// <summary>
            /// Does nothing unless the request reads input intent. The binding is checked both
            /// before and after the authority check, and any read-only reservation binding is
            /// invalidated before the authority runs.
            /// </summary>
            internal void RequireSourceIntentCurrent()
            {
                if (!ReadInputIntent) return;
                RequireSourceIntentBinding();
                ReadOnlyReservationBinding?.Invalidate();
                Authority.RequireSourceIntentCurrent(SourceIntent); RequireSourceIntentBinding();
                // The catalogue is checked only once a catalogue scope exists.
                if (GeometryCatalogueScope != null) RequireGeometryCatalogueCurrent();
            }
            /// <summary>
            /// Follows the same sequence as RequireSourceIntentCurrent but validates through the
            /// pending capture against a borrowed plan, and the catalogue check always runs.
            /// </summary>
            internal void RequireBorrowedSourceIntentCurrent(VoxelTemplatePlan plan)
            {
                if (!ReadInputIntent) return;
                RequireSourceIntentBinding(); ReadOnlyReservationBinding?.Invalidate();
                Core.RequireBorrowedSourceIntentCurrent(Authority, plan, SourceIntent); RequireSourceIntentBinding(); RequireGeometryCatalogueCurrent();
            }
            internal void RequireReadinessCurrent()
            {
                bool rebinding = ReadinessStage == SourceReadinessStage.RebindingExistingSources;
                // Rebinding may already hold a catalogue and directory, but awaiting admission may
                // not. In either stage, occupancy must be the root's current one and no phase,
                // core capture or permit may exist yet.
                if (!SourceReadiness || ReadinessOwner == null ||
                    (!rebinding && ReadinessStage != SourceReadinessStage.AwaitingGenerationAdmission) ||
                    SourceOccupancy == null || !ReferenceEquals(SourceOccupancy, _root._templateOccupancy) ||
                    (!rebinding && (GeometryCatalogue != null || GeometryCatalogueScope != null || GeometryCatalogueCleanup != null || ReadDirectory != null)) ||
                    Phase != null || Core != null || RootSourcePermit != null)
                    throw new InvalidOperationException("Root readiness ownership changed.");
                // The readiness inventory must then still be certified for this budget, and its
                // geometry certificate must be current for the root environment.
                ReadinessOwner.RequireCertifiedBudget(Budget);
                ReadinessOwner.GeometryCertificate.RequireOriginalGeometryCurrent(_root.environment, Budget);
            }
            /// <summary>
            /// For each source marked Missing, drains background saving and then rejects the
            /// coordinate if it has recorded revision history or a saved baseline, so a chunk with
            /// history is never accepted as missing.
            /// </summary>
            internal void RequireMissingSourceHistoryAbsent()
            {
                for (int i = 0; i < ReadinessOwner.Count; i++) if (ReadinessOwner.GetAvailability(i) == NativeTemplateSourceAvailability.Missing)
                {
                    ChunkCoord coordinate = ReadinessOwner.GetCoordinate(i); _root.DrainBackgroundSave();
                    if (_revisions.HasRecordedHistory(coordinate) || _session.HasSavedChunkBaseline(coordinate))
                        throw new InvalidOperationException("SourceHistoryRequiresHydration: coordinate=" + coordinate);
                }
            }
            /// <summary>
            /// The check depends on the stage. While awaiting generation admission only readiness
            /// is checked. During rebinding without a scope, a catalogue may be absent but, if
            /// present, must be its own cleanup. Otherwise the catalogue, scope, cleanup and
            /// occupancy attachment must all match strictly.
            /// </summary>
            internal void RequireGeometryCatalogueCurrent()
            {
                if (ReadinessStage == SourceReadinessStage.AwaitingGenerationAdmission) { RequireReadinessCurrent(); return; }
                bool rebinding = ReadinessStage == SourceReadinessStage.RebindingExistingSources;
                if (rebinding) RequireReadinessCurrent();
                if (!ReadInputIntent) return;
                if (rebinding && GeometryCatalogueScope == null)
                {
                    if (GeometryCatalogue != null && !ReferenceEquals(GeometryCatalogueCleanup, GeometryCatalogue))
                        throw new InvalidOperationException("Root rebinding catalogue cleanup differs.");
                    return;
                }
                if (SourceOccupancy == null || !ReferenceEquals(SourceOccupancy, _root._templateOccupancy))
                    throw new InvalidOperationException("Root strict catalogue ownership or occupancy binding changed.");
                if (GeometryCatalogue == null || !ReferenceEquals(GeometryCatalogueCleanup, GeometryCatalogue) || GeometryCatalogueScope == null)
                    throw new InvalidOperationException("Root strict catalogue ownership or occupancy binding changed.");
                SourceOccupancy.RequireStrictGeometryCatalogueAttachment(GeometryCatalogueScope, GeometryCatalogue, Budget);
                // The directory binding check is skipped during rebinding unless a read-only
                // reservation binding exists.
                if (ReadDirectoryStage && ReadDirectory != null) { if (!rebinding || ReadOnlyReservationBinding != null) ((NativeTemplatePotentialReadDirectory)ReadDirectory).RequirePresentSourcesBoundTo(_root.environment, Budget); }
                // The reservation binding is validated against the root's live session, callers,
                // epoch, lifetime and save generation.
                ReadOnlyReservationBinding?.ValidateRootContext((object)_root, (object)_root._identitySession, (object)_root._templateCallers, _root._runtimeAttemptEpoch, _root._templateSourceLifetime, _root.SaveGeneration);
            }
            /// <summary>
            /// Releases the read-only reservation in a fixed order: invalidate, release from
            /// callers, release from occupancy, dispose, then clear the field. It does nothing when
            /// no binding is held.
            /// </summary>
            internal void CloseReadOnlyReservationBinding()
            {
                NativeRootReadOnlyReservationBinding binding = ReadOnlyReservationBinding;
                if (binding == null) return;
                binding.Invalidate(); _callers.ReleaseReadOnlyReservation(binding);
                SourceOccupancy.ReleaseBootstrapReadOnlyReservation(binding); binding.Dispose();
                ReadOnlyReservationBinding = null;
            }
        }

        private sealed partial class KnownEmptyCompletion : INativeRootKnownEmptyCompletionCustody
        {
            /// <summary>
            /// The row layout is pinned to 64 bytes, and Prepare checks that UnsafeUtility.SizeOf
            /// agrees.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Size = 64)]
            private struct Neighbor
            {
                internal ChunkCoord Coordinate;
                internal object Row;
                internal VoxelChunk Chunk, Reciprocal;
                internal Voxel[] Voxels;
                internal bool Mesh, Populated;
            }

            /// <summary>
            /// Reserves 3048 bytes from the budget, checks that the reservation is exact and that
            /// the row and owner layouts fit, then builds the owner with six neighbor rows and
            /// captures the chunk state.
            /// </summary>
            internal static KnownEmptyCompletion Prepare(VoxelPlayEnvironment environment,
                ChunkCoord coordinate, NativeStorageBudget budget)
            {
                IDisposable storage = budget.ReserveAuthorityProof(3048L);
                KnownEmptyCompletion owner = null;

                try
                {
                    budget.RequireExactReservation(storage);
                    Profile(UnsafeUtility.SizeOf<Neighbor>() == 64, "neighbor row layout");
                    FieldInfo[] fields = typeof(KnownEmptyCompletion).GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // The sum starts at 16, and each field adds its size rounded up to 8 bytes.
                    // For example, a bool adds 8, a 12-byte struct adds 16 and a reference adds 8.
                    // Fields over 32 bytes fail, and the total must stay within 512 across at most
                    // 64 fields.
                    long control = 16L;
                    foreach (FieldInfo field in fields)
                    {
                        long bytes = !field.FieldType.IsValueType ? 8L :
                            field.FieldType == typeof(bool) ? 1L :
                            System.Runtime.InteropServices.Marshal.SizeOf(field.FieldType);
                        Profile(bytes <= 32L, "owner inline field shape");
                        control += (bytes + 7L) & ~7L;
                    }
                    Profile(fields.Length <= 64 && control <= 512L, "owner control layout");
                    fields = null;

                    owner = new KnownEmptyCompletion(environment, coordinate, storage)
                    {
                        _neighbors = new Neighbor[6]
                    };
                    owner.Capture();
                    return owner;
                }
                catch
                {
                    // Once the owner exists it holds the reservation and DropUninstalled releases
                    // it; before that point the reservation is disposed directly.
                    if (owner != null)
                        owner.DropUninstalled();
                    else
                        storage.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Accepts a chunk only if it is exactly a VoxelChunk in a pool slot below _loaded and
            /// is that slot's object. It must also be parented to _root, hold 4096 voxels and sit
            /// at the centre of its coordinate's cell: for X = 2, position.x must be 2 * 16 + 8 =
            /// 40.
            /// </summary>
            private void RequireMember(VoxelChunk chunk, ChunkCoord coordinate, string reason)
            {
                Profile(chunk != null && chunk.GetType() == typeof(VoxelChunk) &&
                    chunk.poolIndex >= 0 && chunk.poolIndex < _loaded && ReferenceEquals(_pool[chunk.poolIndex], chunk) &&
                    chunk.transform.parent == _root && chunk.position.x == coordinate.X * 16d + 8d &&
                    chunk.position.y == coordinate.Y * 16d + 8d && chunk.position.z == coordinate.Z * 16d + 8d &&
                    chunk.voxels != null && chunk.voxels.Length == 4096, reason);
            }

            /// <summary>
            /// Confirms that the candidate is the current pool entry and a childless game object
            /// with exactly one each of Transform, MeshFilter, MeshRenderer, MeshCollider and
            /// VoxelChunk. It must also have no materials and empty meshes.
            /// </summary>
            private void RequireCandidateGraph()
            {
                RequireMember(_candidate, _coordinate, "candidate loaded membership/position");
                Profile(_candidate.poolIndex == _current && ReferenceEquals(_pool[_current], _candidate), "candidate current pool slot");
                GameObject owner = _candidate.gameObject;
                Profile(owner.transform.childCount == 0, "candidate component children");
                // Looked up by reflection, including non-public members, and the method's
                // signature is checked before it is invoked.
                MethodInfo count = typeof(GameObject).GetMethod("GetComponentCount",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                Profile(count != null && count.ReturnType == typeof(int) && count.GetParameters().Length == 0, "candidate component count signature");
                Profile((int)count.Invoke(owner, null) == 5, "candidate component count");
                Component[] components = null;
                try
                {
                    components = owner.GetComponents<Component>();
                    Profile(components.Length == 5, "candidate component array");
                    int flags = 0;
                    foreach (Component entry in components)
                    {
                        Type type = entry == null ? null : entry.GetType();
                        // Each allowed type maps to its own bit. An unknown or null entry gives 0
                        // and a repeated type finds its bit already set, so five entries pass only
                        // when each type appears once.
                        int bit = type == typeof(Transform) ? 1 : type == typeof(MeshFilter) ? 2 :
                            type == typeof(MeshRenderer) ? 4 : type == typeof(MeshCollider) ? 8 :
                            type == typeof(VoxelChunk) ? 16 : 0;
                        Profile(bit != 0 && (flags & bit) == 0, "candidate component type");
                        flags |= bit;
                    }
                }
                finally
                {
                    // The component array is cleared so that it keeps no references after the
                    // check.
                    if (components != null)
                        Array.Clear(components, 0, components.Length);
                    components = null;
                    owner = null;
                }
                // The chunk's cached mf, mc and mr fields must be the same objects as the live
                // components.
                Profile(ReferenceEquals(_candidate.mf, _candidate.GetComponent<MeshFilter>()) &&
                    ReferenceEquals(_candidate.mc, _candidate.GetComponent<MeshCollider>()) &&
                    ReferenceEquals(_candidate.mr, _candidate.GetComponent<MeshRenderer>()) &&
                    _candidate.mf != null && _candidate.mc != null && _candidate.mr != null, "candidate component bindings");
                MethodInfo materialCount = typeof(Renderer).GetMethod("GetMaterialCount",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                Profile(materialCount != null && materialCount.ReturnType == typeof(int) && materialCount.GetParameters().Length == 0 &&
                    (int)materialCount.Invoke(_candidate.mr, null) == 0, "candidate component material payload");
                Mesh visual = _candidate.mf.sharedMesh;
                Mesh requested = Read(_candidate, "preparedColliderMesh") as Mesh;
                // Both meshes must have no vertices and at most one submesh, and the collider must
                // have no mesh assigned. If visual or collider meshes were recorded earlier, the
                // same objects must still be in place.
                Profile(visual != null && requested != null && visual.vertexCount == 0 && requested.vertexCount == 0 &&
                    visual.subMeshCount <= 1 && requested.subMeshCount <= 1 && _candidate.mc.sharedMesh == null &&
                    (_visual == null || ReferenceEquals(visual, _visual)) && (_collider == null || ReferenceEquals(requested, _collider)), "candidate empty mesh graph");
                visual = requested = null;
            }

            /// <summary>
            /// Confirms that a caller borrows the very candidate and voxel array this owner
            /// recorded.
            /// </summary>
            internal void RequireSameCandidate(VoxelChunk candidate)
            {
                Need(ReferenceEquals(candidate, _candidate) && candidate != null && candidate.voxels == _voxels,
                    "completion does not borrow the parent's exact paid candidate");
            }

            /// <summary>
            /// Drops every observed reference, clearing the neighbor rows first; storage,
            /// environment and world are left to the callers.
            /// </summary>
            private void DropObservations()
            {
                if (_neighbors != null)
                    Array.Clear(_neighbors, 0, _neighbors.Length);
                _neighbors = null; _cache = null; _row = null; _candidate = null; _path = null; _table = null; _oldHead = null;
                _pool = null; _voxels = null; _root = null; _visual = null; _collider = null; _details = null; _illumination = null;
                _buckets = null; _locks = null; _counts = null; _key = _value = _nodeHash = _next = null;
            }

            /// <summary>
            /// Teardown for an owner that was never installed: drops observations and references
            /// and releases the storage reservation at once.
            /// </summary>
            internal void DropUninstalled()
            {
                DropObservations();
                _environment = null; _world = null;
                _storage?.Dispose(); _storage = null;
            }

            /// <summary>
            /// Accepts the disposal notice only for the same environment and world on the owning
            /// thread. It marks the owner joined and drops observations but keeps storage until
            /// Release.
            /// </summary>
            public void ObserveNativeDisposed(VoxelPlayEnvironment environment, WorldDefinition world)
            {
                Need(ReferenceEquals(environment, _environment) && ReferenceEquals(world, _world) &&
                    _thread == Thread.CurrentThread.ManagedThreadId, "foreign native retirement");
                _joined = true;
                DropObservations();
            }

            /// <summary>
            /// Requires ObserveNativeDisposed to have run on the owning thread first; it then
            /// releases the storage reservation and the remaining references.
            /// </summary>
            public void Release()
            {
                Need(_joined && _thread == Thread.CurrentThread.ManagedThreadId, "native join still pending");
                DropObservations();
                _storage?.Dispose(); _storage = null;
                _environment = null; _world = null;
            }
        }
    }
}
