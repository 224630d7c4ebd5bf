/*
 * Arbitrates voxel template placement for actors. A request is checked against its sequence,
 * inventory revision, selected item, range and creative status, then planned against the read
 * view. It is turned into an inventory exchange plus a backend mutation, which
 * PreparedTemplatePlacement applies, completes or rolls back. The authority keeps a receipt ledger
 * and a per-actor last-accepted-sequence ledger, and placement, restore and adoption replace those
 * dictionaries whole so rollback can reinstall the earlier references. Each mutating step first
 * takes a shared mutation reservation, and most entry points also insist on the constructing
 * thread. When a rollback cannot be proven, the authority flags itself for reconciliation, and the
 * recovery section then restores or adopts a selected ledger and backend in a fixed order: Apply,
 * optional adoption, validation, retention and cleanup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    // Sole owner of intent history. Backends provide all-or-nothing placement;
    // this class owns atomic inventory, revision, and receipt visibility.
    public sealed class VoxelTemplateAuthority
    {
        /// <summary>
        /// Ledger storage handed over by AggregateFinalization.Retain when an adopted ledger is
        /// kept. It is released through ReleaseAdoptedLedgerStorage, which DiscardRecoveryState
        /// calls. AggregateFinalization.Cleanup disposes the value it found here when its ticket
        /// was created.
        /// </summary>
        private IDisposable _adoptedLedgerStorage;
        /// <summary>
        /// Set only while ReleaseAdoptedLedgerStorage runs, so a Dispose that calls back into the
        /// release throws instead of disposing twice.
        /// </summary>
        private bool _adoptedLedgerStorageReleasing;
        private readonly InventoryStore _inventories;
        private readonly IEntityIdAllocator _ids;
        private readonly FrozenVoxelTemplateUseCatalog _catalog;
        /// <summary>
        /// Backend and view are not readonly because BackendAdoption.Apply swaps in a new pair and
        /// BackendAdoption.Dispose puts the earlier pair back. Capture and intent code keeps its
        /// own copies and compares them by reference to notice such a swap.
        /// </summary>
        private IVoxelTemplateTransactionalBackend _backend;
        private IVoxelTemplateReadView _view;
        private readonly VoxelGridLayout _layout;
        private readonly ChunkRevisionStore _revisions;
        /// <summary>
        /// Given as distanceSquared: it returns a squared distance or null, and InRange compares it
        /// against the square of a definition's range.
        /// </summary>
        private readonly Func<EntityId, VoxelAddress, double?> _distance;
        /// <summary>
        /// Reports whether the actor places without paying materials. Its answer is captured at
        /// preparation and rechecked before Apply and completion, so a change in between becomes a
        /// Conflict or an exception.
        /// </summary>
        private readonly Func<EntityId, bool> _creative;
        /// <summary>
        /// Set when a rollback cannot be proven, when a completion seal quarantines or retains, or
        /// when recovery is discarded; no code in this class sets it back to false. While it is
        /// set, TryReserveMutations, TryPrepareCore, TryDescribeSourceIntent and CaptureCheckpoint
        /// refuse, and PrepareRecoveryRestore requires it.
        /// </summary>
        private bool _requiresReconciliation;
        /// <summary>
        /// The one retained set of recovery images. RetainImages throws rather than replace an
        /// earlier set, and DiscardRecoveryState disposes it.
        /// </summary>
        private VoxelTemplateRecoveryImages _recoveryImages;
        /// <summary>
        /// Once set, RequireRecoveryOwnerReadable throws ObjectDisposedException and both ledgers
        /// are null.
        /// </summary>
        private bool _recoveryDiscarded;
        /// <summary>
        /// True from BackendAdoption.Apply until BackendAdoption.Dispose. Ledger reads, capture
        /// context checks and intent tail checks are refused while it is set.
        /// </summary>
        private bool _recoveryAdoptionStaged;
        /// <summary>
        /// Shared admission token for the mutating steps here: preparations, intent checks,
        /// recovery freeze and teardown all take it first. A PreparedTemplatePlacement or
        /// PendingTemplateCapture keeps it until disposal.
        /// </summary>
        private readonly StoreMutationReservation _mutations =
            new StoreMutationReservation();
        /// <summary>
        /// Receipt ledger keyed by receipt id. Placement, restore and adoption assign a whole new
        /// dictionary reference rather than editing this one, which lets rollback reinstall the
        /// earlier reference.
        /// </summary>
        private Dictionary<EntityId, TemplatePlacementReceipt> _receipts =
            new Dictionary<EntityId, TemplatePlacementReceipt>();
        /// <summary>
        /// Last accepted request sequence per actor. An actor with no entry counts as zero.
        /// </summary>
        private Dictionary<EntityId, ulong> _sequences =
            new Dictionary<EntityId, ulong>();
        /// <summary>
        /// Thread that constructed the authority. Ledger reads, recovery freeze and teardown throw
        /// from any other thread.
        /// </summary>
        private readonly int _ownerThread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Fresh for each instance. Intent descriptions copy it and compare it in IsIssuedBy, and
        /// preparation passes it into recovery fingerprints.
        /// </summary>
        private readonly Guid _recoveryOwnerEpoch = Guid.NewGuid();

        /// <summary>
        /// Requires every dependency to be non-null. It then checks that catalog, backend and view
        /// share one frozen content registry and that the backend is bound to the given revision
        /// store; a mismatch throws ArgumentException.
        /// </summary>
        public VoxelTemplateAuthority(
            InventoryStore inventories,
            IEntityIdAllocator ids,
            FrozenVoxelTemplateUseCatalog catalog,
            IVoxelTemplateTransactionalBackend backend,
            IVoxelTemplateReadView view,
            VoxelGridLayout layout,
            ChunkRevisionStore revisions,
            Func<EntityId, VoxelAddress, double?> distanceSquared,
            Func<EntityId, bool> creativeAuthorization)
        {
            _inventories = inventories ?? throw new ArgumentNullException(nameof(inventories));
            _ids = ids ?? throw new ArgumentNullException(nameof(ids));
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _backend = backend ?? throw new ArgumentNullException(nameof(backend));
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _layout = layout ?? throw new ArgumentNullException(nameof(layout));
            _revisions = revisions ?? throw new ArgumentNullException(nameof(revisions));
            _distance = distanceSquared ?? throw new ArgumentNullException(nameof(distanceSquared));
            _creative = creativeAuthorization ?? throw new ArgumentNullException(nameof(creativeAuthorization));
            if (!ReferenceEquals(catalog.Content, backend.Content) ||
                !ReferenceEquals(catalog.Content, view.Content) ||
                !backend.IsBoundTo(revisions))
            {
                throw new ArgumentException(
                    "Template authority requires one frozen registry and revision admission store.");
            }
        }

        public Guid RecoveryOwnerEpoch => _recoveryOwnerEpoch;

        public bool RequiresReconciliation => _requiresReconciliation;

        public FrozenContentRegistry Content => _catalog.Content;

        /// <summary>
        /// Reports whether the mutation reservation is currently held, and may only be read from
        /// the owner thread.
        /// </summary>
        public bool HasHeldMutationOwnership
        {
            get
            {
                if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
                {
                    throw new InvalidOperationException(
                        "Authority ledger reads belong to its original thread.");
                }
                return _mutations.HasHeldMutationOwnership;
            }
        }

        /// <summary>
        /// Returns a read-only copy of the receipts sorted by receipt id, so callers see a stable
        /// order independent of dictionary layout, and later ledger swaps leave the copy as it was.
        /// </summary>
        public IReadOnlyList<TemplatePlacementReceipt> Capture()
        {
            RequireRecoveryOwnerReadable();
            var receipts = new TemplatePlacementReceipt[_receipts.Count];
            _receipts.Values.CopyTo(receipts, 0);
            Array.Sort(receipts, (left, right) => left.Id.CompareTo(right.Id));
            return Array.AsReadOnly(receipts);
        }

        /// <summary>
        /// An actor with no ledger entry returns 0, so its first request must use sequence 1 or
        /// higher; the prepare paths also reject sequence 0 as invalid.
        /// </summary>
        public ulong LastAcceptedSequence(EntityId actor)
        {
            RequireRecoveryOwnerReadable();
            return _sequences.TryGetValue(actor, out ulong accepted)
                ? accepted
                : 0UL;
        }

        /// <summary>
        /// Gate for ledger reads. A wrong thread, a discarded recovery owner and a staged but
        /// unpublished adoption each throw, checked in that order.
        /// </summary>
        private void RequireRecoveryOwnerReadable()
        {
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
            {
                throw new InvalidOperationException(
                    "Authority ledger reads belong to its original thread.");
            }
            if (_recoveryDiscarded)
            {
                throw new ObjectDisposedException(nameof(VoxelTemplateAuthority));
            }
            if (_recoveryAdoptionStaged)
            {
                throw new InvalidOperationException(
                    "Core adoption has not been published by its owning composition.");
            }
        }

        /// <summary>
        /// Disposes and clears the adopted ledger storage. If Dispose throws, the field keeps its
        /// value so a later call can retry, and the guard flag is reset in the finally block either
        /// way.
        /// </summary>
        private void ReleaseAdoptedLedgerStorage()
        {
            if (_adoptedLedgerStorageReleasing)
            {
                throw new InvalidOperationException(
                    "Adopted Core ledger cleanup is reentrant.");
            }
            _adoptedLedgerStorageReleasing = true;
            try
            {
                _adoptedLedgerStorage?.Dispose();
                _adoptedLedgerStorage = null;
            }
            finally
            {
                _adoptedLedgerStorageReleasing = false;
            }
        }

        /// <summary>
        /// Hands the shared reservation to outside callers, but not while reconciliation is
        /// pending; on that refusal TryReserve is not called and the reservation stays null.
        /// </summary>
        public bool TryReserveMutations(out IDisposable reservation)
        {
            reservation = null;
            return !_requiresReconciliation &&
                _mutations.TryReserve(out reservation);
        }

        /// <summary>
        /// Reference identity checks that let composing code confirm this authority was built over
        /// the exact same store instances, not equal copies.
        /// </summary>
        public bool IsBoundTo(
            InventoryStore inventories,
            IEntityIdAllocator ids)
        {
            return ReferenceEquals(_inventories, inventories) &&
                ReferenceEquals(_ids, ids);
        }

        public bool IsBoundTo(ChunkRevisionStore revisions)
        {
            return ReferenceEquals(_revisions, revisions);
        }

        /// <summary>
        /// The backend is compared by reference against the current _backend, so this stops
        /// matching while an adoption has swapped in another backend.
        /// </summary>
        public bool IsBoundTo(
            InventoryStore inventories,
            IEntityIdAllocator ids,
            ChunkRevisionStore revisions,
            IVoxelBackend backend)
        {
            return IsBoundTo(inventories, ids) &&
                ReferenceEquals(_revisions, revisions) &&
                ReferenceEquals(_backend, backend);
        }

        /// <summary>
        /// Public preparation without a capture budget. The core routine skips every budgeted
        /// capture step and, on success, returns a PreparedTemplatePlacement that holds the
        /// reservation until it is disposed.
        /// </summary>
        public TemplatePlacementStatus TryPrepare(
            EntityId actor,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            VoxelAddress anchor,
            int turns,
            out PreparedTemplatePlacement prepared)
        {
            return TryPrepareCore(
                actor,
                sequence,
                inventoryRevision,
                selectedSlot,
                anchor,
                turns,
                null,
                out prepared,
                out _);
        }

        /// <summary>
        /// Thrown when a prepared capture cannot finish its retained phase. CleanupOwner carries
        /// the still-live PendingTemplateCapture so the caller can dispose it and release its
        /// reservations.
        /// </summary>
        internal sealed class CaptureRetainedPhaseFailure
            : InvalidOperationException
        {
            internal readonly PendingTemplateCapture CleanupOwner;

            internal CaptureRetainedPhaseFailure(
                PendingTemplateCapture owner,
                Exception cause)
                : base(
                    "Capture retained phase failed; exact pending cleanup ownership remains available.",
                    cause)
            {
                CleanupOwner = owner;
            }
        }

        /// <summary>
        /// Thrown when disposing a rejected intent description fails. CleanupOwner is the
        /// description whose payment may still be held.
        /// </summary>
        internal sealed class SourceIntentCleanupFailure : InvalidOperationException
        {
            internal SourceIntentDescription CleanupOwner
            {
                get;
            }

            internal SourceIntentCleanupFailure(
                Exception error,
                SourceIntentDescription owner)
                : base("Source intent cleanup remains owned.", error)
            {
                CleanupOwner = owner;
            }
        }

        /// <summary>
        /// Snapshot of an intent (actor, sequence, inventory revision, selected slot, anchor and
        /// turns) plus the facts gathered while describing it. It holds a budget payment and is
        /// valid only on its issuing thread, for its issuing authority and epoch, until disposed.
        /// </summary>
        internal sealed class SourceIntentDescription : IDisposable
        {
            private VoxelTemplateAuthority _issuer;
            private IVoxelTemplateTransactionalBackend _backend;
            private IVoxelTemplateReadView _view;
            private VoxelTemplateUseDefinition _definition;
            private InventorySnapshot _inventory;
            private ContentHandle _selectedItem;
            /// <summary>
            /// Budget storage owned by this description. IsIssuedBy treats a null payment as not
            /// issued, and Dispose releases it.
            /// </summary>
            private IDisposable _payment;
            private readonly int _thread;
            private readonly Guid _epoch;
            private ulong _acceptedSequence;
            private bool _closed;
            private bool _disposing;
            /// <summary>
            /// Set between BeginValidation and EndValidation so Dispose cannot run while a check is
            /// reading this description.
            /// </summary>
            private bool _validating;

            internal IVoxelTemplateTransactionalBackend Backend => _backend;

            internal IVoxelTemplateReadView View => _view;

            internal VoxelTemplateUseDefinition UseDefinition => _definition;

            internal InventorySnapshot Inventory => _inventory;

            internal ContentHandle SelectedItem => _selectedItem;

            internal ulong AcceptedSequence => _acceptedSequence;

            internal EntityId Actor { get; }

            internal ulong Sequence { get; }

            internal uint InventoryRevision { get; }

            internal int SelectedSlot { get; }

            internal VoxelAddress Anchor { get; }

            internal int QuarterTurns { get; }

            internal bool Creative { get; private set; }

            /// <summary>
            /// Unlike UseDefinition, this accessor insists that the description is still issued by
            /// its authority. After Dispose, _issuer is null and the check throws.
            /// </summary>
            internal VoxelTemplateUseDefinition Definition
            {
                get
                {
                    RequireIssuedBy(_issuer);
                    return _definition;
                }
            }

            internal FrozenVoxelTemplateDefinition Footprint => Definition.Footprint;

            /// <summary>
            /// Captures identity and request values only. The inventory, definition, item, creative
            /// flag and accepted sequence arrive later through Initialize, once they have been
            /// checked.
            /// </summary>
            internal SourceIntentDescription(
                VoxelTemplateAuthority issuer,
                IVoxelTemplateTransactionalBackend backend,
                IVoxelTemplateReadView view,
                IDisposable payment,
                EntityId actor,
                ulong sequence,
                uint revision,
                int slot,
                VoxelAddress anchor,
                int turns)
            {
                _issuer = issuer;
                _backend = backend;
                _view = view;
                _payment = payment;
                _thread = Thread.CurrentThread.ManagedThreadId;
                _epoch = issuer._recoveryOwnerEpoch;
                Actor = actor;
                Sequence = sequence;
                InventoryRevision = revision;
                SelectedSlot = slot;
                Anchor = anchor;
                QuarterTurns = turns;
            }

            /// <summary>
            /// Called after TryDescribeSourceIntent has validated the selection, item, footprint
            /// and range. These values become the baseline that SourceIntentFactsCurrent and
            /// SourceIntentTailCurrent compare against.
            /// </summary>
            internal void Initialize(
                InventorySnapshot inventory,
                VoxelTemplateUseDefinition definition,
                ContentHandle item,
                bool creative,
                ulong accepted)
            {
                _inventory = inventory;
                _definition = definition;
                _selectedItem = item;
                Creative = creative;
                _acceptedSequence = accepted;
            }

            /// <summary>
            /// True only while the description is open, not disposing and paid for, on the issuing
            /// thread, with the same authority reference and epoch.
            /// </summary>
            internal bool IsIssuedBy(VoxelTemplateAuthority issuer)
            {
                return !_closed && !_disposing && _payment != null &&
                    ReferenceEquals(_issuer, issuer) && issuer != null &&
                    _epoch == issuer._recoveryOwnerEpoch &&
                    Thread.CurrentThread.ManagedThreadId == _thread;
            }

            internal void RequireIssuedBy(VoxelTemplateAuthority issuer)
            {
                if (!IsIssuedBy(issuer))
                {
                    throw new InvalidOperationException(
                        "Source intent issuer, thread or lifetime changed.");
                }
            }

            /// <summary>
            /// Refuses a second overlapping validation. Each BeginValidation must be matched by
            /// EndValidation, which callers place in finally blocks.
            /// </summary>
            internal void BeginValidation(VoxelTemplateAuthority issuer)
            {
                RequireIssuedBy(issuer);
                if (_validating)
                {
                    throw new InvalidOperationException(
                        "Source intent validation is already active.");
                }
                _validating = true;
            }

            internal void EndValidation()
            {
                _validating = false;
            }

            /// <summary>
            /// Order matters here. _closed is set before anything is released, so IsIssuedBy turns
            /// false at once; then references are dropped and the payment is released. If the
            /// payment's Dispose throws, the field stays set and _disposing is reset, so a second
            /// Dispose retries the release.
            /// </summary>
            public void Dispose()
            {
                if (Thread.CurrentThread.ManagedThreadId != _thread)
                {
                    throw new InvalidOperationException(
                        "Source intent belongs to its original thread.");
                }
                if (_validating)
                {
                    throw new InvalidOperationException(
                        "Source intent cannot be disposed during active validation.");
                }
                if (_disposing)
                {
                    throw new InvalidOperationException(
                        "Source intent cleanup is already active.");
                }
                _disposing = true;
                _closed = true;
                try
                {
                    _issuer = null;
                    _backend = null;
                    _view = null;
                    _definition = null;
                    _inventory = null;
                    if (_payment != null)
                    {
                        _payment.Dispose();
                        _payment = null;
                    }
                }
                finally
                {
                    _disposing = false;
                }
            }
        }

        /// <summary>
        /// Owns everything a budgeted capture gathered: the plan, the inventory exchange, the
        /// mutation reservation, the revision admission and the budget reservations. It starts in a
        /// temporary phase holding snapshot and plan storage, and CompleteRetainedPhase moves it to
        /// a retained phase. Only after that does BorrowPlan lend the plan out.
        /// </summary>
        internal sealed class PendingTemplateCapture : IDisposable
        {
            private VoxelTemplateAuthority _owner;
            private VoxelTemplatePlan _plan;
            private VoxelTemplateUseDefinition _definition;
            private InventoryStore.PreparedInventoryExchange _inventory;
            private IDisposable _reservation;
            private IDisposable _admission;
            private IDisposable _snapshotStorage;
            private IDisposable _planStorage;
            /// <summary>
            /// Budget storage sized for the retained plan and both inventories.
            /// CompleteRetainedPhase reserves it and only Dispose releases it.
            /// </summary>
            private IDisposable _retainedStorage;
            private IVoxelTemplateTransactionalBackend _backend;
            private IVoxelTemplateReadView _view;
            private readonly EntityId _actor;
            private readonly ulong _sequence;
            private readonly int _turns;
            private readonly VoxelAddress _anchor;
            private readonly bool _creative;
            private bool _borrowing;
            private bool _disposing;
            private bool _cleanupComplete;
            private bool _retainedComplete;
            private bool _transitioning;
            /// <summary>
            /// The budget that admitted this capture. CompleteRetainedPhase must be called with
            /// this same instance.
            /// </summary>
            private IVoxelAuthorityProofBudget _captureBudget;
            private bool _checkingBorrow;
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId;

            internal PendingTemplateCapture(
                VoxelTemplateAuthority owner,
                EntityId actor,
                ulong sequence,
                VoxelAddress anchor,
                int turns,
                bool creative,
                VoxelTemplateUseDefinition definition,
                VoxelTemplatePlan plan,
                InventoryStore.PreparedInventoryExchange inventory,
                IDisposable reservation,
                IDisposable admission,
                IDisposable snapshotStorage,
                IDisposable planStorage,
                IVoxelTemplateTransactionalBackend backend,
                IVoxelTemplateReadView view,
                IVoxelAuthorityProofBudget captureBudget)
            {
                _owner = owner;
                _actor = actor;
                _sequence = sequence;
                _anchor = anchor;
                _turns = turns;
                _creative = creative;
                _definition = definition;
                _plan = plan;
                _inventory = inventory;
                _reservation = reservation;
                _admission = admission;
                _snapshotStorage = snapshotStorage;
                _planStorage = planStorage;
                _backend = backend;
                _view = view;
                _captureBudget = captureBudget;
            }

            /// <summary>
            /// Swaps the temporary snapshot and plan reservations for one retained reservation. The
            /// retained storage is reserved and the capture facts validated before the temporary
            /// reservations are released, so owned storage is held throughout. A call after success
            /// returns at once.
            /// </summary>
            internal void CompleteRetainedPhase(
                IVoxelAuthorityProofBudget budget)
            {
                CheckThread();
                if (_transitioning || _borrowing || _disposing)
                {
                    throw new InvalidOperationException(
                        "Capture retained transition is in use.");
                }
                if (_owner == null)
                {
                    throw new ObjectDisposedException(
                        nameof(PendingTemplateCapture));
                }
                if (budget == null || !ReferenceEquals(
                    _captureBudget,
                    budget))
                {
                    throw new InvalidOperationException(
                        "Retained capture budget differs.");
                }
                if (_retainedComplete)
                {
                    return;
                }
                _transitioning = true;
                try
                {
                    // Reserved only once: if a later Validate throws, a retry reuses this
                    // reservation instead of taking a second one.
                    if (_retainedStorage == null)
                    {
                        _retainedStorage = budget.ReserveAuthorityProof(
                            CaptureRetainedModelBytes(
                                _plan,
                                _inventory.Before.SlotCount,
                                _inventory.After.SlotCount))
                            ?? throw new InvalidOperationException(
                                "Retained capture requires owned overlap storage.");
                    }
                    Validate();
                    if (_planStorage != null)
                    {
                        _planStorage.Dispose();
                        _planStorage = null;
                    }
                    if (_snapshotStorage != null)
                    {
                        _snapshotStorage.Dispose();
                        _snapshotStorage = null;
                    }
                    // Confirms the capture facts still hold after the releases, before the phase
                    // is marked complete.
                    Validate();
                    _retainedComplete = true;
                }
                finally
                {
                    _transitioning = false;
                }
            }

            /// <summary>
            /// Lends the plan to the callback between two full validations.
            /// RequireBorrowedPlanCurrent and RequireBorrowedSourceIntentCurrent succeed only while
            /// this borrow is active.
            /// </summary>
            internal void BorrowPlan(
                Action<VoxelTemplatePlan> callback)
            {
                CheckThread();
                if (_owner == null)
                {
                    throw new ObjectDisposedException(
                        nameof(PendingTemplateCapture));
                }
                if (!_retainedComplete || _transitioning)
                {
                    throw new InvalidOperationException(
                        "Capture retained transition is incomplete.");
                }
                if (callback == null)
                {
                    throw new ArgumentNullException(nameof(callback));
                }
                if (_borrowing)
                {
                    throw new InvalidOperationException(
                        "Capture borrow is already active.");
                }
                _borrowing = true;
                try
                {
                    Validate();
                    callback(_plan);
                    Validate();
                }
                finally
                {
                    _borrowing = false;
                }
            }

            /// <summary>
            /// Succeeds only from inside the active BorrowPlan callback, with the same authority
            /// and plan reference. _checkingBorrow refuses a nested call made while its Validate
            /// runs.
            /// </summary>
            internal void RequireBorrowedPlanCurrent(
                VoxelTemplateAuthority authority,
                VoxelTemplatePlan plan)
            {
                CheckThread();
                if (_owner == null)
                {
                    throw new ObjectDisposedException(
                        nameof(PendingTemplateCapture));
                }
                if (!_retainedComplete || _transitioning ||
                    !_borrowing || _checkingBorrow ||
                    !ReferenceEquals(_owner, authority) ||
                    !ReferenceEquals(_plan, plan))
                {
                    throw new InvalidOperationException(
                        "Exact capture plan must remain inside its original borrow.");
                }
                // The flag is cleared in finally, so a failed validation does not leave later
                // borrow checks locked out.
                _checkingBorrow = true;
                try { Validate(); }
                finally { _checkingBorrow = false; }
            }

            /// <summary>
            /// Checks that an intent described separately refers to exactly this capture. Actor,
            /// sequence, anchor, turns, creative flag, backend, view, definition and pre-exchange
            /// inventory must all match, and the authority must still consider the intent current.
            /// </summary>
            internal void RequireBorrowedSourceIntentCurrent(
                VoxelTemplateAuthority authority,
                VoxelTemplatePlan plan,
                SourceIntentDescription intent)
            {
                CheckThread();
                if (_owner == null)
                {
                    throw new ObjectDisposedException(
                        nameof(PendingTemplateCapture));
                }
                if (intent == null)
                {
                    throw new ArgumentNullException(nameof(intent));
                }
                if (!_retainedComplete || _transitioning || _disposing ||
                    !_borrowing || _checkingBorrow ||
                    !ReferenceEquals(_owner, authority) ||
                    !ReferenceEquals(_plan, plan) ||
                    !_owner._mutations.OwnsReservation(_reservation))
                {
                    throw new InvalidOperationException(
                        "Source intent requires its exact original capture borrow.");
                }
                _checkingBorrow = true;
                var revalidationStarted = false;
                try
                {
                    // Marks the intent as under validation first, so it cannot be disposed while
                    // its facts are being compared.
                    intent.BeginValidation(_owner);
                    revalidationStarted = true;
                    Validate();
                    if (intent.Actor != _actor ||
                        intent.Sequence != _sequence ||
                        intent.Anchor != _anchor ||
                        intent.QuarterTurns != _turns ||
                        intent.Creative != _creative ||
                        !ReferenceEquals(
                            intent.Backend,
                            _backend) ||
                        !ReferenceEquals(
                            intent.View,
                            _view) ||
                        !ReferenceEquals(
                            intent.UseDefinition,
                            _definition) ||
                        !SameCaptureInventory(
                            intent.Inventory,
                            _inventory.Before) ||
                        !_owner.SourceIntentFactsCurrent(intent))
                    {
                        throw new InvalidOperationException(
                            "Source intent does not match the borrowed capture.");
                    }
                    Validate();
                    // Reservation ownership and the tail facts are checked again after the second
                    // Validate, so the result reflects the latest state.
                    if (!_owner._mutations.OwnsReservation(_reservation) ||
                        !_owner.SourceIntentTailCurrent(intent))
                    {
                        throw new InvalidOperationException(
                            "Source intent capture ownership changed after validation.");
                    }
                }
                finally
                {
                    // EndValidation runs only if this call began validation. A BeginValidation
                    // that failed because another check was active therefore does not clear that
                    // other check's flag.
                    if (revalidationStarted)
                    {
                        intent.EndValidation();
                    }
                    _checkingBorrow = false;
                }
            }

            /// <summary>
            /// Throws unless every captured fact still holds: the same backend, view and content
            /// registry; a backend that is bound and ready; no reconciliation; the reservation
            /// still owned; the actor in range; the creative flag unchanged; plan reads still valid
            /// and revisions current. The backend and view references are compared again at the
            /// end, after the range, creative and read calls, and CaptureContextCurrent then
            /// re-reads the context.
            /// </summary>
            private void Validate()
            {
                _owner.RequireRecoveryOwnerReadable();
                if (!ReferenceEquals(_owner._backend, _backend) ||
                    !ReferenceEquals(_owner._view, _view) ||
                    !ReferenceEquals(_owner.Content, _backend.Content) ||
                    !ReferenceEquals(_owner.Content, _view.Content) ||
                    !_backend.IsBoundTo(_owner._revisions) ||
                    !_backend.IsReady || _owner._requiresReconciliation ||
                    !_owner._mutations.OwnsReservation(_reservation) ||
                    !_owner.InRange(_actor, _anchor, _definition.Range) ||
                    _owner._creative(_actor) != _creative ||
                    _plan.ValidateReads(_view) !=
                        VoxelTemplatePlanStatus.Success ||
                    !_plan.IsCurrent(_owner._revisions) ||
                    !ReferenceEquals(_owner._backend, _backend) ||
                    !ReferenceEquals(_owner._view, _view))
                {
                    throw new InvalidOperationException(
                        "Pending capture facts changed.");
                }
                _owner.RequireRecoveryOwnerReadable();
                if (!_backend.IsReady ||
                    !_owner.CaptureContextCurrent(_backend, _view) ||
                    !_owner._mutations.OwnsReservation(_reservation))
                {
                    throw new InvalidOperationException(
                        "Pending capture context changed after validation.");
                }
                _owner.RequireRecoveryOwnerReadable();
            }

            private void CheckThread()
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                {
                    throw new InvalidOperationException(
                        "Capture preparation belongs to its original authority thread.");
                }
            }

            /// <summary>
            /// Releases in a fixed order: inventory exchange, revision admission, mutation
            /// reservation, then the budget reservations. Each field is nulled after its own
            /// release, so if one Dispose throws, _cleanupComplete stays false and a later call
            /// resumes with the remaining resources.
            /// </summary>
            public void Dispose()
            {
                CheckThread();
                if (_borrowing || _disposing || _transitioning)
                {
                    throw new InvalidOperationException(
                        "Capture preparation is in use.");
                }
                if (_cleanupComplete)
                {
                    return;
                }
                // References are dropped before the releases, so any later Validate, borrow or
                // transition sees _owner as null and throws ObjectDisposedException.
                _disposing = true;
                _owner = null;
                _plan = null;
                _definition = null;
                _backend = null;
                _view = null;
                try
                {
                    if (_inventory != null)
                    {
                        _inventory.Dispose();
                        _inventory = null;
                    }
                    if (_admission != null)
                    {
                        _admission.Dispose();
                        _admission = null;
                    }
                    if (_reservation != null)
                    {
                        _reservation.Dispose();
                        _reservation = null;
                    }
                    if (_planStorage != null)
                    {
                        _planStorage.Dispose();
                        _planStorage = null;
                    }
                    if (_snapshotStorage != null)
                    {
                        _snapshotStorage.Dispose();
                        _snapshotStorage = null;
                    }
                    if (_retainedStorage != null)
                    {
                        _retainedStorage.Dispose();
                        _retainedStorage = null;
                    }
                    _captureBudget = null;
                    _cleanupComplete = true;
                }
                finally
                {
                    _disposing = false;
                }
            }
        }

        /// <summary>
        /// Wraps a plain revision-store mutation scope so it can be held as an IDisposable. Dispose
        /// is idempotent and disposes the scope once.
        /// </summary>
        private sealed class RevisionAdmission : IDisposable
        {
            private ChunkRevisionStore.MutationScope _scope;
            private bool _disposed;

            internal RevisionAdmission(ChunkRevisionStore.MutationScope scope)
            {
                _scope = scope;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _scope.Dispose();
            }
        }

        /// <summary>
        /// A prepared placement that is not yet committed. Apply runs the native mutation, applies
        /// the inventory exchange, bumps chunk revisions and installs the post-placement ledgers.
        /// Complete or a CompletionSeal makes it final. Dispose before completion restores
        /// revisions and ledgers, and Dispose in every case releases the native mutation, exchange,
        /// admission and reservation.
        /// </summary>
        public sealed class PreparedTemplatePlacement : IDisposable
        {
            private readonly VoxelTemplateAuthority _owner;
            private readonly IPreparedVoxelMutation _native;
            private readonly InventoryStore.PreparedInventoryExchange _inventory;
            private readonly VoxelTemplateUseDefinition _definition;
            private readonly IDisposable _reservation;
            private readonly IDisposable _admission;
            private readonly int _thread;
            /// <summary>
            /// Revision and dirty flag of each written chunk at construction, recorded once per
            /// chunk. Apply commits these chunks and Dispose restores exactly these values.
            /// </summary>
            private readonly Dictionary<ChunkCoord, (uint Revision, bool Dirty)> _beforeRevisions;
            /// <summary>
            /// The before ledgers are the live dictionary references at construction; the after
            /// ledgers are copies with this receipt added. Apply installs the after pair and
            /// Dispose reinstalls the before pair.
            /// </summary>
            private readonly Dictionary<EntityId, TemplatePlacementReceipt> _beforeReceipts;
            private readonly Dictionary<EntityId, TemplatePlacementReceipt> _afterReceipts;
            private readonly Dictionary<EntityId, ulong> _beforeSequences;
            private readonly Dictionary<EntityId, ulong> _afterSequences;
            private bool _applied;
            private bool _completed;
            private bool _disposed;
            /// <summary>
            /// Set by PrepareCompletion. It blocks Complete, BindDurablePublication and a second
            /// PrepareCompletion.
            /// </summary>
            private bool _completionSealed;
            private bool _rollbackVerified;
            /// <summary>
            /// Set by CompletionSeal.RetainForRecovery when it quarantines through the seal, so
            /// Dispose leaves the native mutation alone.
            /// </summary>
            private bool _skipNativeDisposal;
            /// <summary>
            /// Set just before the native Apply is attempted. After that, a disposal without
            /// completion needs a verified native rollback, or the authority is flagged for
            /// reconciliation.
            /// </summary>
            private bool _nativeApplyAttempted;
            private VoxelTemplateRecoveryImages _images;
            /// <summary>
            /// Durable publication decision bound to this receipt. It is set only when the native
            /// mutation supports durable recovery and is null otherwise.
            /// </summary>
            private readonly VoxelDurablePublicationDecision _recovery;

            internal PreparedTemplatePlacement(
                VoxelTemplateAuthority owner,
                IPreparedVoxelMutation native,
                InventoryStore.PreparedInventoryExchange inventory,
                VoxelTemplatePlan plan,
                VoxelTemplateUseDefinition definition,
                TemplatePlacementReceipt receipt,
                IDisposable reservation,
                IDisposable admission,
                Dictionary<EntityId, TemplatePlacementReceipt> afterReceipts,
                Dictionary<EntityId, ulong> afterSequences,
                VoxelDurablePublicationDecision recovery = null,
                VoxelTemplateRecoveryImages images = null)
            {
                _owner = owner;
                _native = native;
                _inventory = inventory;
                Plan = plan;
                _definition = definition;
                Receipt = receipt;
                _recovery = recovery;
                _images = images;
                _reservation = reservation;
                _admission = admission;
                _thread = Thread.CurrentThread.ManagedThreadId;
                _beforeRevisions = new Dictionary<ChunkCoord, (uint Revision, bool Dirty)>();
                // Several writes may fall in one chunk, and only the first occurrence records
                // state. For example, writes in chunks A, A and B record two entries.
                for (int i = 0; i < plan.Writes.Count; i++)
                {
                    ChunkCoord chunk = plan.Writes[i].Address.Chunk;
                    if (!_beforeRevisions.ContainsKey(chunk))
                    {
                        _beforeRevisions.Add(
                            chunk,
                            (owner._revisions.GetRevision(chunk),
                                owner._revisions.IsDirty(chunk)));
                    }
                }
                // Held by reference: Apply and Dispose swap whole dictionaries, so reinstalling
                // this reference puts back the ledger object that was live at construction.
                _beforeReceipts = owner._receipts;
                _beforeSequences = owner._sequences;
                _afterReceipts = afterReceipts;
                _afterSequences = afterSequences;
            }

            public VoxelTemplatePlan Plan { get; }

            public TemplatePlacementReceipt Receipt { get; }

            public InventorySnapshot BeforeInventory => _inventory.Before;

            public InventorySnapshot AfterInventory => _inventory.After;

            /// <summary>
            /// Reads false again once disposed, even if the native mutation applied.
            /// </summary>
            public bool IsApplied => _applied && !_disposed;

            /// <summary>
            /// True only after an uncompleted placement was disposed and its ledger restore,
            /// resource release and native rollback check all succeeded.
            /// </summary>
            public bool IsRollbackVerified =>
                _disposed && !_completed && _rollbackVerified;

            /// <summary>
            /// True once the native Apply has been attempted and the placement has not completed.
            /// Dispose uses the same condition to decide whether an unverified rollback flags
            /// reconciliation.
            /// </summary>
            public bool RequiresRollbackVerification =>
                _nativeApplyAttempted && !_completed;

            /// <summary>
            /// The admission, typed as a template mutation lease, when the budgeted or
            /// revision-admission path reserved one; null when a plain mutation scope was used.
            /// </summary>
            internal ChunkRevisionStore.TemplateMutationLease RevisionLease
            {
                get
                {
                    CheckThread();
                    return _admission as ChunkRevisionStore.TemplateMutationLease;
                }
            }

            /// <summary>
            /// Allowed only between a successful Apply and sealing or completion. It returns null
            /// without binding when the native mutation offered no durable recovery.
            /// </summary>
            public VoxelDurablePublicationDecision BindDurablePublication(
                VoxelDurablePublicationCandidate candidate)
            {
                CheckThread();
                if (_disposed || !_applied || _completed || _completionSealed)
                {
                    throw new InvalidOperationException(
                        "Durable publication binds before final completion sealing.");
                }
                _recovery?.BindCandidate(candidate);
                return _recovery;
            }

            public bool IsOwnedBy(VoxelTemplateAuthority authority)
            {
                return ReferenceEquals(_owner, authority);
            }

            /// <summary>
            /// True for a placement this authority prepared that has not been applied, completed,
            /// sealed or disposed, with its authority facts still current.
            /// </summary>
            public bool IsPendingFor(VoxelTemplateAuthority authority)
            {
                CheckThread();
                return ReferenceEquals(_owner, authority) && !_disposed &&
                    !_applied && !_completed && !_completionSealed &&
                    AuthorityCurrent();
            }

            /// <summary>
            /// Matches the catalog by reference but the layout only by chunk edge length. A null
            /// layout does not match.
            /// </summary>
            public bool UsesPolicy(
                FrozenVoxelTemplateUseCatalog catalog,
                VoxelGridLayout layout)
            {
                return ReferenceEquals(_owner._catalog, catalog) &&
                    layout != null &&
                    _owner._layout.ChunkEdge == layout.ChunkEdge;
            }

            /// <summary>
            /// Confirms that a captured chunk payload belongs to this applied placement. The chunk
            /// must be one this placement wrote, the given revision must be exactly one above the
            /// recorded revision and equal to the current one, and a fresh backend capture must
            /// match byte for byte. For example, recorded revision 41 accepts only revision 42;
            /// checked throws OverflowException if the recorded revision is uint.MaxValue.
            /// </summary>
            public bool MatchesCapturedChunk(
                ChunkCoord chunk,
                uint revision,
                byte[] payload)
            {
                CheckThread();
                if (!IsApplied || _completed || _completionSealed ||
                    payload == null ||
                    !_beforeRevisions.TryGetValue(
                        chunk,
                        out (uint Revision, bool Dirty) before) ||
                    revision != checked(before.Revision + 1u) ||
                    _owner._revisions.GetRevision(chunk) != revision)
                {
                    return false;
                }
                VoxelBackendResult result = _owner._backend.CaptureChunk(
                    chunk,
                    out byte[] captured);
                return result.IsSuccess && BytesEqual(captured, payload);
            }

            /// <summary>
            /// Reference-equal arrays, including two nulls, match. Otherwise both must be non-null,
            /// of equal length and equal byte by byte.
            /// </summary>
            private static bool BytesEqual(byte[] left, byte[] right)
            {
                if (left == right)
                {
                    return true;
                }
                if (left == null || right == null ||
                    left.Length != right.Length)
                {
                    return false;
                }
                for (int i = 0; i < left.Length; i++)
                {
                    if (left[i] != right[i])
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Throws if the placement is already applied, completed or disposed. It returns
            /// Conflict or BackendRejected without touching authority state when the pre-checks or
            /// the native Apply fail.
            /// </summary>
            public TemplatePlacementStatus Apply()
            {
                CheckThread();
                if (_disposed || _applied || _completed)
                {
                    throw new InvalidOperationException(
                        "Template placement is not pending.");
                }
                // Range, creative status, backend readiness, plan revisions and read contents are
                // checked before the native mutation runs, so a stale plan returns Conflict with
                // no side effect.
                if (!AuthorityCurrent() ||
                    !Plan.IsCurrent(_owner._revisions) ||
                    Plan.ValidateReads(_owner._view) !=
                        VoxelTemplatePlanStatus.Success)
                {
                    return TemplatePlacementStatus.Conflict;
                }
                // Recorded before the call, so a native Apply that throws or fails still leaves
                // the placement marked as needing rollback verification on Dispose.
                _nativeApplyAttempted = true;
                VoxelBackendResult result = _native.Apply();
                if (!result.IsSuccess)
                {
                    return TemplatePlacementStatus.BackendRejected;
                }
                // From here on the native change exists, so any failure must go through Dispose to
                // restore revisions and ledgers.
                _applied = true;
                try
                {
                    // Rechecks authority and revisions after the native call. On a change the
                    // placement disposes itself, which rolls back, and the caller gets Conflict on
                    // an already disposed placement.
                    if (!AuthorityCurrent() ||
                        !Plan.IsCurrent(_owner._revisions))
                    {
                        Dispose();
                        return TemplatePlacementStatus.Conflict;
                    }
                    _inventory.Apply();
                    // Commits each written chunk once, through the lease when one was reserved, so
                    // the revision store sees the matching admission.
                    foreach (ChunkCoord chunk in _beforeRevisions.Keys)
                    {
                        var lease =
                            _admission as ChunkRevisionStore.TemplateMutationLease;
                        if (lease == null)
                        {
                            _owner._revisions.CommitAccepted(chunk);
                        }
                        else
                        {
                            _owner._revisions.CommitAccepted(chunk, lease);
                        }
                    }
                    // The ledger swap comes last, so the new receipt and accepted sequence become
                    // visible only after the inventory and revisions were committed.
                    _owner._receipts = _afterReceipts;
                    _owner._sequences = _afterSequences;
                    return TemplatePlacementStatus.Applied;
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Makes an applied placement final without a seal: completion facts are validated,
            /// then the native mutation completes, then the inventory exchange. A repeat call
            /// returns quietly; a pending reconciliation or an earlier PrepareCompletion throws.
            /// Completion does not release the reservation, so Dispose must still be called.
            /// </summary>
            public void Complete()
            {
                CheckThread();
                if (_owner._requiresReconciliation)
                {
                    throw new InvalidOperationException(
                        "Uncertain publication cannot be accepted without verified recovery.");
                }
                if (_completed)
                {
                    return;
                }
                if (_completionSealed)
                {
                    throw new InvalidOperationException(
                        "Template completion is sealed.");
                }
                // ValidateCompletion returns early only when the placement is already completed,
                // which the check below covers.
                ValidateCompletion();
                if (_completed)
                {
                    return;
                }
                _native.Complete();
                _inventory.Complete();
                _completed = true;
            }

            /// <summary>
            /// Requires an applied, undisposed placement with unchanged authority facts. It expects
            /// every read chunk at its planned revision, plus one for chunks this placement wrote.
            /// </summary>
            private void ValidateCompletion()
            {
                CheckThread();
                if (_completed)
                {
                    return;
                }
                if (_disposed || !_applied)
                {
                    throw new InvalidOperationException(
                        "Template placement is not applied.");
                }
                if (!AuthorityCurrent())
                {
                    throw new InvalidOperationException(
                        "Template actor authorization changed before completion.");
                }
                // For example, a read chunk planned at revision 10 that this placement also wrote
                // must now be 11, while a chunk that was only read must still be 10.
                foreach (KeyValuePair<ChunkCoord, uint> read in Plan.ReadRevisions)
                {
                    uint expected = _beforeRevisions.ContainsKey(read.Key)
                        ? checked(read.Value + 1u)
                        : read.Value;
                    if (_owner._revisions.GetRevision(read.Key) != expected)
                    {
                        throw new InvalidOperationException(
                            "Template revision changed before completion.");
                    }
                }
            }

            /// <summary>
            /// Alternative to Complete for backends that can seal. It validates completion, obtains
            /// a native seal and returns a CompletionSeal whose Accept, Quarantine,
            /// RetainForRecovery or Dispose decides the outcome. Once sealed, Complete throws.
            /// </summary>
            public CompletionSeal PrepareCompletion()
            {
                ValidateCompletion();
                if (_completed || _completionSealed)
                {
                    throw new InvalidOperationException(
                        "Template completion is not pending.");
                }
                // Backends whose mutation does not implement ISealableVoxelMutation cannot take
                // this path and must use Complete.
                var sealable = _native as ISealableVoxelMutation;
                if (sealable == null)
                {
                    throw new NotSupportedException(
                        "Template backend does not support final completion sealing.");
                }
                IVoxelMutationCompletionSeal seal = sealable.PrepareCompletion();
                if (seal == null)
                {
                    throw new InvalidOperationException(
                        "Native completion preparation returned no seal.");
                }
                _completionSealed = true;
                return new CompletionSeal(this, seal);
            }

            /// <summary>
            /// Idempotent. An applied but uncompleted placement first restores each written chunk's
            /// revision and dirty flag and the before ledgers. Whether or not that succeeds, the
            /// native mutation (unless skipped) and the exchange are disposed and the rollback is
            /// judged. Reconciliation is flagged when an attempted native Apply has no verified
            /// rollback, unretained images are released, and the admission and reservation are
            /// released last.
            /// </summary>
            public void Dispose()
            {
                CheckThread();
                if (_disposed)
                {
                    return;
                }
                bool ledgerRestored = false;
                bool resourcesReleased = false;
                try
                {
                    if (_applied && !_completed)
                    {
                        foreach (var before in _beforeRevisions)
                        {
                            var lease =
                                _admission as ChunkRevisionStore.TemplateMutationLease;
                            if (lease == null)
                            {
                                _owner._revisions.RestoreRevision(
                                    before.Key,
                                    before.Value.Revision,
                                    before.Value.Dirty);
                            }
                            else
                            {
                                _owner._revisions.RestoreRevision(
                                    before.Key,
                                    before.Value.Revision,
                                    before.Value.Dirty,
                                    lease);
                            }
                        }
                        _owner._receipts = _beforeReceipts;
                        _owner._sequences = _beforeSequences;
                    }
                    // Reached only if restoration did not throw. An exception leaves
                    // ledgerRestored false, which makes the rollback unverified.
                    ledgerRestored = true;
                }
                finally
                {
                    try
                    {
                        try
                        {
                            if (!_skipNativeDisposal)
                            {
                                _native.Dispose();
                            }
                        }
                        finally
                        {
                            _inventory.Dispose();
                        }
                        resourcesReleased = true;
                    }
                    finally
                    {
                        _disposed = true;
                        // A completed placement never counts as rolled back. Otherwise all three
                        // steps must have succeeded and the native mutation must report a verified
                        // rollback.
                        _rollbackVerified = !_completed && ledgerRestored &&
                            resourcesReleased && NativeRollbackVerified();
                        try
                        {
                            // Retention moves the recovery images to the authority for a later
                            // recovery session. RetainImages throws if earlier images are still
                            // retained, but the surrounding finally blocks still release the
                            // images, admission and reservation.
                            if (_nativeApplyAttempted && !_completed &&
                                !_rollbackVerified)
                            {
                                _owner._requiresReconciliation = true;
                                RetainImages();
                            }
                        }
                        finally
                        {
                            try
                            {
                                // RetainImages nulls the images when it keeps them, so only
                                // unretained images are released here.
                                _images?.Dispose();
                                _images = null;
                            }
                            finally
                            {
                                // The admission and reservation are released last, after the
                                // ledger and native state are settled; the reservation is released
                                // even if the admission's Dispose throws.
                                try
                                {
                                    _admission.Dispose();
                                }
                                finally
                                {
                                    _reservation.Dispose();
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Moves this placement's recovery images to the authority and binds them to the
            /// durable decision's evidence. Images exist only on the proof-budget path, which also
            /// requires durable recovery, so _recovery is set whenever _images is. Without images
            /// it does nothing, and it throws when the authority already holds unresolved images.
            /// </summary>
            private void RetainImages()
            {
                if (_images == null)
                {
                    return;
                }
                _images.BindEvidence(_recovery.Evidence);
                if (_owner._recoveryImages != null)
                {
                    throw new InvalidOperationException(
                        "An unresolved Core recovery image cannot be overwritten.");
                }
                _owner._recoveryImages = _images;
                _images = null;
                _owner._requiresReconciliation = true;
            }

            /// <summary>
            /// Counts an exception from the native check as unverified, so Dispose can finish its
            /// cleanup.
            /// </summary>
            private bool NativeRollbackVerified()
            {
                try
                {
                    var verification =
                        _native as IVoxelMutationRollbackVerification;
                    return verification != null &&
                        verification.IsRollbackVerified;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Authority facts that must stay true from preparation to completion: the backend is
            /// ready, the creative flag matches the receipt, and the actor is still within range of
            /// the anchor.
            /// </summary>
            private bool AuthorityCurrent()
            {
                return _owner._backend.IsReady &&
                    _owner._creative(Receipt.Actor) == Receipt.Creative &&
                    _owner.InRange(
                        Receipt.Actor,
                        Receipt.Anchor,
                        _definition.Range);
            }

            private void CheckThread()
            {
                if (Thread.CurrentThread.ManagedThreadId != _thread)
                {
                    throw new InvalidOperationException(
                        "Template placement changed authority thread.");
                }
            }

            /// <summary>
            /// Single-use completion decision over a sealed native mutation. Each terminal method
            /// sets _finished, so the seal cannot decide twice.
            /// </summary>
            public sealed class CompletionSeal : IDisposable
            {
                private readonly PreparedTemplatePlacement _placement;
                private readonly IVoxelMutationCompletionSeal _native;
                private bool _finished;

                internal CompletionSeal(
                    PreparedTemplatePlacement placement,
                    IVoxelMutationCompletionSeal native)
                {
                    _placement = placement;
                    _native = native;
                }

                /// <summary>
                /// Accepts the sealed native mutation, then completes the inventory exchange and
                /// marks the placement completed, so its later Dispose performs no rollback.
                /// </summary>
                public void Accept()
                {
                    _placement.CheckThread();
                    if (_finished || _placement._disposed)
                    {
                        throw new InvalidOperationException(
                            "Template completion seal is consumed.");
                    }
                    _native.Accept();
                    _placement._inventory.Complete();
                    _placement._completed = true;
                    _finished = true;
                }

                /// <summary>
                /// Quarantines the outcome: images are retained, the native seal quarantines, the
                /// inventory completes and the authority is flagged for reconciliation. The
                /// placement counts as completed, so Dispose does not roll it back.
                /// </summary>
                public void Quarantine()
                {
                    _placement.CheckThread();
                    if (_finished || _placement._disposed)
                    {
                        throw new InvalidOperationException(
                            "Template completion seal is consumed.");
                    }
                    _placement.RetainImages();
                    _native.Quarantine();
                    _placement._inventory.Complete();
                    _placement._owner._requiresReconciliation = true;
                    _placement._completed = true;
                    _finished = true;
                }

                /// <summary>
                /// An unfinished seal is abandoned: the native seal is disposed and then the
                /// placement is disposed, which rolls back the uncompleted placement.
                /// </summary>
                public void Dispose()
                {
                    _placement.CheckThread();
                    if (_finished)
                    {
                        return;
                    }
                    try
                    {
                        _native.Dispose();
                    }
                    finally
                    {
                        _placement.Dispose();
                        _finished = true;
                    }
                }

                /// <summary>
                /// For an uncertain outcome. The authority is flagged first, even if the placement
                /// is already disposed. Otherwise images are retained, and if the seal is still
                /// open the native mutation either retains the uncertain outcome itself or is
                /// quarantined through the seal with native disposal skipped. Inventory completion
                /// and the completed flags are set in finally on both paths.
                /// </summary>
                public void RetainForRecovery()
                {
                    _placement.CheckThread();
                    _placement._owner._requiresReconciliation = true;
                    if (_placement._disposed)
                    {
                        return;
                    }
                    _placement.RetainImages();
                    if (_finished)
                    {
                        return;
                    }
                    try
                    {
                        var retention =
                            _placement._native as IVoxelMutationRecoveryRetention;
                        if (retention != null)
                        {
                            retention.RetainUncertainOutcome();
                            return;
                        }
                        _placement._skipNativeDisposal = true;
                        _native.Quarantine();
                    }
                    finally
                    {
                        _placement._inventory.Complete();
                        _placement._completed = true;
                        _finished = true;
                    }
                }
            }
        }

        #region Durable recovery session

        /// <summary>
        /// Starts a recovery session for one actor. It reserves 768 bytes of metadata, takes both
        /// the authority and inventory mutation reservations, fingerprints the ledgers and the
        /// actor's inventory through a budgeted workspace, and hands the reservations and metadata
        /// to a new lease. Anything not handed over is released in the finally block in reverse
        /// order.
        /// </summary>
        public VoxelAuthorityRecoveryLease FreezeRecoveryState(
            EntityId actor,
            IVoxelAuthorityProofBudget budget)
        {
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
            {
                throw new InvalidOperationException(
                    "Authority recovery capture belongs to its original thread.");
            }
            if (budget == null)
            {
                throw new ArgumentNullException(nameof(budget));
            }
            if (_recoveryDiscarded)
            {
                throw new ObjectDisposedException("Core recovery owner");
            }
            IDisposable metadata = budget.ReserveAuthorityProof(768)
                ?? throw new InvalidOperationException(
                    "Recovery lease requires owned metadata.");
            IDisposable authority = null;
            IDisposable inventoryMutations = null;
            VoxelTemplateRecoveryFingerprint.Workspace workspace = null;
            InventorySnapshot selectedInventorySnapshot = null;
            try
            {
                // Both stores must be idle. If either reservation fails the method throws, and the
                // finally block releases whichever token was obtained.
                if (!_mutations.TryReserve(out authority) ||
                    !_inventories.TryReserveMutations(
                        out inventoryMutations))
                {
                    throw new InvalidOperationException(
                        "Recovery requires idle authority and inventory admission.");
                }
                if (!_inventories.TryGetSlotCount(
                    actor,
                    out int inventorySlotCount))
                {
                    throw new InvalidOperationException(
                        "Recovery actor inventory is unavailable.");
                }
                // The workspace is sized from the ledger counts, the largest receipt cost and the
                // slot count read just before, against the caller's budget.
                workspace = new VoxelTemplateRecoveryFingerprint.Workspace(
                    _receipts.Count,
                    _sequences.Count,
                    VoxelTemplateRecoveryFingerprint.MaximumCosts(
                        _receipts.Values),
                    budget,
                    inventorySlotCount);
                if (!_inventories.TryGetSnapshot(
                    actor,
                    out selectedInventorySnapshot))
                {
                    throw new InvalidOperationException(
                        "Recovery inventory disappeared.");
                }
                VoxelAuthorityRecoveryState state = workspace.Capture(
                    selectedInventorySnapshot,
                    Content,
                    _catalog.ConfigurationHash(),
                    _layout.ChunkEdge,
                    _receipts.Values,
                    _receipts.Count,
                    _sequences);
                // Locals are nulled once ownership moves, so the finally block does not release
                // what the workspace or lease now owns.
                selectedInventorySnapshot = null;
                workspace.Dispose();
                workspace = null;
                var lease = new VoxelAuthorityRecoveryLease(
                    this,
                    state,
                    authority,
                    inventoryMutations,
                    metadata,
                    budget);
                authority = null;
                inventoryMutations = null;
                metadata = null;
                return lease;
            }
            finally
            {
                selectedInventorySnapshot = null;
                try
                {
                    workspace?.Dispose();
                }
                finally
                {
                    try
                    {
                        if (inventoryMutations != null)
                        {
                            inventoryMutations.Dispose();
                        }
                    }
                    finally
                    {
                        try
                        {
                            if (authority != null)
                            {
                                authority.Dispose();
                            }
                        }
                        finally
                        {
                            if (metadata != null)
                            {
                                metadata.Dispose();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the retained evidence only when retained images exist and belong to this actor;
        /// otherwise it throws.
        /// </summary>
        internal VoxelMutationRecoveryEvidence RetainedEvidence(
            EntityId actor)
        {
            if (_recoveryImages == null ||
                !_recoveryImages.Evidence.Receipt.Actor.Equals(actor))
            {
                throw new InvalidOperationException(
                    "No retained Core images own this actor.");
            }
            return _recoveryImages.Evidence;
        }

        /// <summary>
        /// Validates the actor through RetainedEvidence, then asks the retained images for the
        /// proposed or the other side, using the current configuration hash and chunk edge.
        /// </summary>
        internal VoxelAuthorityRecoveryState CaptureRetainedState(
            EntityId actor,
            bool proposed,
            IVoxelAuthorityProofBudget budget)
        {
            _ = RetainedEvidence(actor);
            return _recoveryImages.Capture(
                proposed,
                this,
                budget,
                _catalog.ConfigurationHash(),
                _layout.ChunkEdge);
        }

        /// <summary>
        /// Ends recovery ownership for good. With both stores idle, it flags reconciliation, marks
        /// the owner discarded, drops the ledgers, and disposes the retained images and then the
        /// adopted ledger storage. A second call only retries releasing the adopted storage, so a
        /// release that threw the first time can still be finished.
        /// </summary>
        public void DiscardRecoveryState()
        {
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
            {
                throw new InvalidOperationException(
                    "Core recovery teardown belongs to its original thread.");
            }
            if (_recoveryDiscarded)
            {
                ReleaseAdoptedLedgerStorage();
                return;
            }
            IDisposable authority = null;
            IDisposable inventoryMutations = null;
            try
            {
                if (!_mutations.TryReserve(out authority) ||
                    !_inventories.TryReserveMutations(
                        out inventoryMutations))
                {
                    throw new InvalidOperationException(
                        "Core recovery teardown requires idle stores.");
                }
                _requiresReconciliation = true;
                _recoveryDiscarded = true;
                _receipts = null;
                _sequences = null;
                VoxelTemplateRecoveryImages retained = _recoveryImages;
                _recoveryImages = null;
                try
                {
                    if (retained != null)
                    {
                        retained.Dispose();
                    }
                }
                finally
                {
                    ReleaseAdoptedLedgerStorage();
                }
            }
            finally
            {
                try
                {
                    if (inventoryMutations != null)
                    {
                        inventoryMutations.Dispose();
                    }
                }
                finally
                {
                    if (authority != null)
                    {
                        authority.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a restore plan while reconciliation is pending and the caller holds the authority
        /// reservation. It selects the retained side that the live state matches and the side the
        /// resolution chooses, and checks that the live ledger equals the entry side. It then
        /// prepares the inventory target and returns a RecoveryRestore that owns the metadata and
        /// the target.
        /// </summary>
        internal RecoveryRestore PrepareRecoveryRestore(
            VoxelAuthorityRecoveryLease source,
            IDisposable authorityToken,
            IDisposable inventoryToken,
            VoxelDurableRecoveryResolution resolution,
            IVoxelAuthorityProofBudget budget,
            VoxelAuthorityRecoveryState entryState)
        {
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread ||
                !_requiresReconciliation || _recoveryDiscarded ||
                !_mutations.OwnsReservation(authorityToken) ||
                !source.IsFor(this, entryState.Actor))
            {
                throw new InvalidOperationException(
                    "Core restore requires its exact closed owner and held authority token.");
            }
            VoxelAuthorityRecoveryState selected =
                source.CaptureResolvedState(resolution);
            // The same BorrowSide flag serves twice below. The first call uses whether the live
            // state equals the witness's after-state to borrow the entry side; the second uses
            // whether the outcome is Restored to borrow the selected side.
            bool restoreNative = resolution.Outcome ==
                VoxelDurablePublicationOutcome.Restored;
            bool currentStateIsSelected = entryState.Equals(
                source.RetainedEvidence.AuthorityWitness.After);
            // When the entry and selected states differ, the lease is asked to capture retained
            // state for the side the live state currently matches.
            if (!entryState.Equals(selected))
            {
                source.CaptureRetainedState(currentStateIsSelected);
            }
            _recoveryImages.BorrowSide(
                currentStateIsSelected,
                out InventorySnapshot entryInventory,
                out Dictionary<EntityId, TemplatePlacementReceipt>
                    entryReceipts,
                out Dictionary<EntityId, ulong> entrySequences);
            _recoveryImages.BorrowSide(
                restoreNative,
                out InventorySnapshot selectedInventory,
                out Dictionary<EntityId, TemplatePlacementReceipt>
                    selectedReceipts,
                out Dictionary<EntityId, ulong> selectedSequences);
            // For example, 36 inventory slots give 2048 + 576 = 2624 bytes plus the model size of
            // the live ledger; checked throws on overflow.
            long metadataBytes = checked(
                2048L + entryInventory.SlotCount * 16L +
                VoxelTemplateRecoveryImages.LedgerModelBytes(
                    _receipts,
                    _sequences.Count));
            IDisposable metadata = budget.ReserveAuthorityProof(
                metadataBytes) ?? throw new InvalidOperationException(
                    "Core restore plan requires owned metadata and entry graph retention.");
            InventoryStore.HeldRecoveryTarget inventory = null;
            try
            {
                // The live ledger must hold the same receipt objects and sequence values as the
                // retained entry side. Otherwise the plan throws and the finally block releases
                // the metadata.
                if (!MatchesLedger(
                    _receipts,
                    _sequences,
                    entryReceipts,
                    entrySequences))
                {
                    throw new InvalidOperationException(
                        "Live Core ledger differs from its exact retained entry side.");
                }
                inventory = _inventories.PrepareRecoveryTarget(
                    inventoryToken,
                    entryInventory,
                    selectedInventory);
                // The live ledger references fill the constructor's entry slots and the borrowed
                // retained entry side fills its proof slots. Apply can therefore demand that the
                // live references are unchanged and still match the retained side.
                var restore = new RecoveryRestore(
                    this,
                    source,
                    resolution,
                    budget,
                    authorityToken,
                    inventory,
                    entryState,
                    selected,
                    _receipts,
                    _sequences,
                    entryReceipts,
                    entrySequences,
                    selectedReceipts,
                    selectedSequences,
                    metadata);
                metadata = null;
                inventory = null;
                return restore;
            }
            finally
            {
                try
                {
                    inventory?.Dispose();
                }
                finally
                {
                    if (metadata != null)
                    {
                        metadata.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Counts must match, receipts must be the same objects per key, and sequences must be
        /// equal values. For example, the same keys with one receipt recreated as an equal but new
        /// object do not match.
        /// </summary>
        private static bool MatchesLedger(
            Dictionary<EntityId, TemplatePlacementReceipt> receipts,
            Dictionary<EntityId, ulong> sequences,
            Dictionary<EntityId, TemplatePlacementReceipt> expectedReceipts,
            Dictionary<EntityId, ulong> expectedSequences)
        {
            if (receipts.Count != expectedReceipts.Count ||
                sequences.Count != expectedSequences.Count)
            {
                return false;
            }
            foreach (var pair in receipts)
            {
                if (!expectedReceipts.TryGetValue(
                    pair.Key,
                    out TemplatePlacementReceipt expected) ||
                    !ReferenceEquals(pair.Value, expected))
                {
                    return false;
                }
            }
            foreach (var pair in sequences)
            {
                if (!expectedSequences.TryGetValue(
                    pair.Key,
                    out ulong expected) || pair.Value != expected)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One Core restore step inside a recovery lease. Apply installs the selected inventory and
        /// ledgers, and Complete ends the plan when no adoption was prepared. PrepareAdoption and
        /// BackendAdoption swap in a new backend and view, and AggregateFinalization hands final
        /// ownership to an outer aggregate. Dispose before finishing reverts an applied restore to
        /// the entry ledgers and state.
        /// </summary>
        public sealed class RecoveryRestore : IDisposable
        {
            private BackendAdoption _adoption;
            private bool _preparingAdoption;
            private AggregateFinalization _aggregateFinalization;
            private VoxelTemplateAuthority _owner;
            private VoxelAuthorityRecoveryLease _source;
            private VoxelDurableRecoveryResolution _resolution;
            private IVoxelAuthorityProofBudget _budget;
            private IDisposable _authorityToken;
            private IDisposable _metadata;
            private InventoryStore.HeldRecoveryTarget _inventory;
            private VoxelAuthorityRecoveryState _entryState;
            private VoxelAuthorityRecoveryState _selectedState;
            /// <summary>
            /// The entry pair is the live ledger at plan time, the proof pair is the retained entry
            /// side, and the selected pair is the side to install.
            /// </summary>
            private Dictionary<EntityId, TemplatePlacementReceipt> _entryReceipts;
            private Dictionary<EntityId, TemplatePlacementReceipt> _proofReceipts;
            private Dictionary<EntityId, TemplatePlacementReceipt> _selectedReceipts;
            private Dictionary<EntityId, ulong> _entrySequences;
            private Dictionary<EntityId, ulong> _proofSequences;
            private Dictionary<EntityId, ulong> _selectedSequences;
            private bool _applied;
            private bool _finished;

            /// <summary>
            /// Allowed once per applied restore. Selection and target are validated, ledger storage
            /// sized from the selected ledger is reserved, and the selection is checked again. The
            /// adoption then receives new dictionaries copied from the selected ledger, so its
            /// ledger is a separate object that later checks compare by contents.
            /// </summary>
            public BackendAdoption PrepareAdoption(
                IVoxelTemplateTransactionalBackend backend,
                IVoxelTemplateReadView view)
            {
                RequireActive();
                if (!_applied || _adoption != null || _preparingAdoption)
                {
                    throw new InvalidOperationException(
                        "Adoption requires one applied, unclaimed Core restore.");
                }
                if (backend == null || view == null)
                {
                    throw new ArgumentNullException(
                        backend == null ? nameof(backend) : nameof(view));
                }
                _preparingAdoption = true;
                IDisposable storage = null;
                Dictionary<EntityId, TemplatePlacementReceipt> receipts = null;
                Dictionary<EntityId, ulong> sequences = null;
                try
                {
                    // Validation runs before and after the budget reservation, so the storage is
                    // bound to a selection that still holds once the reservation returns.
                    ValidateSelected();
                    ValidateAdoptionTarget(backend, view);
                    RequireActive();
                    ValidateSelected();
                    long metadataBytes = checked(
                        2048L + VoxelTemplateRecoveryImages
                            .LedgerModelBytes(
                                _selectedReceipts,
                                _selectedSequences.Count));
                    storage = _budget.ReserveAuthorityProof(metadataBytes)
                        ?? throw new InvalidOperationException(
                            "Core adoption requires owned ledger storage.");
                    RequireActive();
                    ValidateSelected();
                    receipts = new Dictionary<EntityId, TemplatePlacementReceipt>(
                        _selectedReceipts);
                    sequences = new Dictionary<EntityId, ulong>(
                        _selectedSequences);
                    var adoption = new BackendAdoption(
                        this,
                        backend,
                        view,
                        receipts,
                        sequences,
                        storage);
                    _adoption = adoption;
                    storage = null;
                    return adoption;
                }
                finally
                {
                    // _preparingAdoption is cleared even on failure, and the storage is released
                    // only when it was not handed to the adoption.
                    receipts = null;
                    sequences = null;
                    _preparingAdoption = false;
                    if (storage != null)
                    {
                        storage.Dispose();
                    }
                }
            }

            /// <summary>
            /// The resolution must be the same object this restore was built with.
            /// </summary>
            internal void RequireAdoptionResolution(
                VoxelDurableRecoveryResolution resolution)
            {
                RequireActive();
                if (resolution == null ||
                    !ReferenceEquals(_resolution, resolution))
                {
                    throw new InvalidOperationException(
                        "Core adoption requires its exact original durable resolution.");
                }
            }

            /// <summary>
            /// Runs the full adoption checks twice, with an activity check between, and returns the
            /// selected state that the aggregate will publish.
            /// </summary>
            internal VoxelAuthorityRecoveryState ValidateAdoption(
                BackendAdoption adoption,
                IVoxelTemplateTransactionalBackend backend,
                IVoxelTemplateReadView view)
            {
                RequireActive();
                RequireAppliedAdoption(adoption, backend, view);
                ValidateSelected();
                ValidateAdoptionTarget(backend, view);
                RequireActive();
                RequireAppliedAdoption(adoption, backend, view);
                ValidateSelected();
                return _selectedState;
            }

            private void RequireAppliedAdoption(
                BackendAdoption adoption,
                IVoxelTemplateTransactionalBackend backend,
                IVoxelTemplateReadView view)
            {
                if (!_applied || adoption == null ||
                    !ReferenceEquals(_adoption, adoption))
                {
                    throw new InvalidOperationException(
                        "Aggregate preflight requires this exact applied Core adoption.");
                }
                adoption.RequireAppliedPair(this, backend, view);
            }

            /// <summary>
            /// The backend must also be the view, and it must be a proof budget bound to this
            /// restore's budget. It must share the owner's content registry and be bound to the
            /// owner's revision store.
            /// </summary>
            private void ValidateAdoptionTarget(
                IVoxelTemplateTransactionalBackend backend,
                IVoxelTemplateReadView view)
            {
                VoxelTemplateAuthority owner = _owner;
                if (!ReferenceEquals(backend, view) ||
                    !(backend is IVoxelAuthorityProofBudget) ||
                    !(backend is IVoxelAuthorityProofBudgetBinding binding) ||
                    !binding.IsBoundToProofBudget(_budget) ||
                    !ReferenceEquals(owner.Content, backend.Content) ||
                    !ReferenceEquals(owner.Content, view.Content) ||
                    !backend.IsBoundTo(owner._revisions))
                {
                    throw new InvalidOperationException(
                        "Adoption requires one execution owner, the exact frozen registry, original revision store and shared proof budget.");
                }
            }

            /// <summary>
            /// Creates the aggregate ticket, taking its storage from this restore's own budget.
            /// </summary>
            internal AggregateFinalization PrepareAggregateFinalization(
                object aggregateOwner,
                BackendAdoption adoption)
            {
                return AggregateFinalization.Create(
                    this,
                    aggregateOwner,
                    adoption,
                    null);
            }

            /// <summary>
            /// Same as above, but the ticket storage comes from a scope whose parent must be this
            /// restore's budget.
            /// </summary>
            internal AggregateFinalization
                PrepareAggregateFinalizationWithMetadataScope(
                    object aggregateOwner,
                    BackendAdoption adoption,
                    IVoxelAuthorityProofBudgetScope metadataScope)
            {
                if (metadataScope == null ||
                    !ReferenceEquals(
                        metadataScope.ParentBudget,
                        _budget))
                {
                    throw new InvalidOperationException(
                        "Aggregate metadata must retain the exact original proof budget.");
                }
                return AggregateFinalization.Create(
                    this,
                    aggregateOwner,
                    adoption,
                    metadataScope);
            }

            /// <summary>
            /// Lets the adoption or Dispose cancel a pending ticket. It throws if the ticket was
            /// already retained or cleaned up.
            /// </summary>
            private void AbortAggregateFromParticipant()
            {
                _aggregateFinalization?.AbortFromParticipant();
            }

            /// <summary>
            /// Constructing thread; every RecoveryRestore entry point goes through RequireThread.
            /// </summary>
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId;

            internal RecoveryRestore(
                VoxelTemplateAuthority owner,
                VoxelAuthorityRecoveryLease source,
                VoxelDurableRecoveryResolution resolution,
                IVoxelAuthorityProofBudget budget,
                IDisposable authorityToken,
                InventoryStore.HeldRecoveryTarget inventory,
                VoxelAuthorityRecoveryState entryState,
                VoxelAuthorityRecoveryState selectedState,
                Dictionary<EntityId, TemplatePlacementReceipt> entryReceipts,
                Dictionary<EntityId, ulong> entrySequences,
                Dictionary<EntityId, TemplatePlacementReceipt> proofReceipts,
                Dictionary<EntityId, ulong> proofSequences,
                Dictionary<EntityId, TemplatePlacementReceipt> selectedReceipts,
                Dictionary<EntityId, ulong> selectedSequences,
                IDisposable metadata)
            {
                _owner = owner;
                _source = source;
                _resolution = resolution;
                _budget = budget;
                _authorityToken = authorityToken;
                _inventory = inventory;
                _entryState = entryState;
                _selectedState = selectedState;
                _entryReceipts = entryReceipts;
                _entrySequences = entrySequences;
                _proofReceipts = proofReceipts;
                _proofSequences = proofSequences;
                _selectedReceipts = selectedReceipts;
                _selectedSequences = selectedSequences;
                _metadata = metadata;
            }

            private void RequireThread()
            {
                if (Thread.CurrentThread.ManagedThreadId != _thread)
                {
                    throw new InvalidOperationException(
                        "Core restoration belongs to its original thread.");
                }
            }

            /// <summary>
            /// Abort mode still requires the same thread, an unfinished restore, the lease's
            /// acceptance of this plan, pending reconciliation and the held authority reservation.
            /// It skips only the budget, resolution and evidence checks.
            /// </summary>
            private void RequireActive(bool abort = false)
            {
                RequireThread();
                if (_finished)
                {
                    throw new ObjectDisposedException(nameof(RecoveryRestore));
                }
                _source.RequireRestorePlan(this, abort);
                if (!_owner._requiresReconciliation ||
                    _owner._recoveryDiscarded ||
                    !_owner._mutations.OwnsReservation(_authorityToken))
                {
                    throw new InvalidOperationException(
                        "Core restore lost its exact closed authority reservation.");
                }
                if (!abort &&
                    (!_source.UsesProofBudget(_budget) ||
                        !_resolution.IsBoundTo(_source) ||
                        !_resolution.SourceEvidence.Equals(
                            _source.RetainedEvidence)))
                {
                    throw new InvalidOperationException(
                        "Core restoration lost its exact live durable/source proof.");
                }
            }

            /// <summary>
            /// Requires the lease state and the live ledger references to be unchanged since
            /// planning, and the live ledger to still equal the retained entry side. It then
            /// applies the inventory target, installs the selected ledgers and records the selected
            /// state on the lease.
            /// </summary>
            public void Apply()
            {
                RequireActive();
                if (_applied)
                {
                    throw new InvalidOperationException(
                        "Core restoration is already applied.");
                }
                if (!_source.State.Equals(_entryState) ||
                    !ReferenceEquals(_owner._receipts, _entryReceipts) ||
                    !ReferenceEquals(_owner._sequences, _entrySequences) ||
                    !MatchesLedger(
                        _entryReceipts,
                        _entrySequences,
                        _proofReceipts,
                        _proofSequences))
                {
                    throw new InvalidOperationException(
                        "Core restore entry changed before Apply.");
                }
                _inventory.Apply();
                _owner._receipts = _selectedReceipts;
                _owner._sequences = _selectedSequences;
                _source.SetRestoredState(_selectedState);
                _applied = true;
            }

            /// <summary>
            /// Finishes a restore applied without adoption. With an adoption prepared it throws,
            /// because that adoption ends through the aggregate path or its own Dispose instead.
            /// </summary>
            public void Complete()
            {
                RequireActive();
                if (_adoption != null || _preparingAdoption)
                {
                    throw new InvalidOperationException(
                        "Core adoption must remain reversible until aggregate publication.");
                }
                if (!_applied)
                {
                    throw new InvalidOperationException(
                        "Core restoration has not been applied.");
                }
                ValidateSelected();
                _finished = true;
                Clear();
            }

            /// <summary>
            /// With an applied adoption, the adoption's own checks replace the ledger reference
            /// check, because the owner then holds the adoption's copied ledgers.
            /// </summary>
            private void ValidateSelected()
            {
                if (_adoption != null && _adoption.IsApplied)
                {
                    _adoption.ValidateApplied();
                }
                else if (!ReferenceEquals(_owner._receipts, _selectedReceipts) ||
                    !ReferenceEquals(_owner._sequences, _selectedSequences))
                {
                    throw new InvalidOperationException(
                        "Applied Core restore ledgers changed.");
                }
                if (!_source.RestoreStateEquals(_selectedState))
                {
                    throw new InvalidOperationException(
                        "Applied Core restore state changed.");
                }
                _inventory.ValidateTarget();
            }

            /// <summary>
            /// Cancels any aggregate ticket and any adoption first. If the restore was applied, it
            /// checks the selection in abort mode and reverts inventory, ledgers and lease state to
            /// the entry values before clearing.
            /// </summary>
            public void Dispose()
            {
                RequireThread();
                if (_finished)
                {
                    return;
                }
                AbortAggregateFromParticipant();
                if (_adoption != null)
                {
                    _adoption.Dispose();
                }
                if (_applied)
                {
                    RequireActive(true);
                    ValidateSelected();
                    _inventory.Revert();
                    _owner._receipts = _entryReceipts;
                    _owner._sequences = _entrySequences;
                    _source.SetRestoredState(_entryState);
                    _applied = false;
                }
                _finished = true;
                Clear();
            }

            /// <summary>
            /// Releases the inventory target, tells the lease that the restore ended and drops
            /// every reference. Metadata is released last inside finally, so it is freed even when
            /// the inventory disposal throws.
            /// </summary>
            private void Clear()
            {
                IDisposable metadata = _metadata;
                _metadata = null;
                try
                {
                    _inventory?.Dispose();
                }
                finally
                {
                    _source?.EndRestore(this);
                    _owner = null;
                    _source = null;
                    _resolution = null;
                    _budget = null;
                    _authorityToken = null;
                    _inventory = null;
                    _entryReceipts = null;
                    _proofReceipts = null;
                    _selectedReceipts = null;
                    _entrySequences = null;
                    _proofSequences = null;
                    _selectedSequences = null;
                    _entryState = default(VoxelAuthorityRecoveryState);
                    _selectedState = default(VoxelAuthorityRecoveryState);
                    if (metadata != null)
                    {
                        metadata.Dispose();
                    }
                }
            }

            /// <summary>
            /// Stages a replacement backend and view, with their own ledger copies, on the owner.
            /// Apply switches the owner to them and sets the staged flag; Dispose switches back to
            /// the earlier backend and view and to the restore's selected ledgers.
            /// </summary>
            public sealed class BackendAdoption : IDisposable
            {
                private RecoveryRestore _restore;
                /// <summary>
                /// Backend and view the owner used when the adoption was created. Apply requires
                /// the owner to still use them, and Dispose reinstalls them.
                /// </summary>
                private IVoxelTemplateTransactionalBackend _beforeBackend;
                private IVoxelTemplateTransactionalBackend _backend;
                private IVoxelTemplateReadView _beforeView;
                private IVoxelTemplateReadView _view;
                private Dictionary<EntityId, TemplatePlacementReceipt>
                    _receipts;
                private Dictionary<EntityId, ulong> _sequences;
                private IDisposable _metadata;
                private bool _applied;

                internal BackendAdoption(
                    RecoveryRestore restore,
                    IVoxelTemplateTransactionalBackend backend,
                    IVoxelTemplateReadView view,
                    Dictionary<EntityId, TemplatePlacementReceipt> receipts,
                    Dictionary<EntityId, ulong> sequences,
                    IDisposable metadata)
                {
                    _restore = restore;
                    _beforeBackend = restore._owner._backend;
                    _beforeView = restore._owner._view;
                    _backend = backend;
                    _view = view;
                    _receipts = receipts;
                    _sequences = sequences;
                    _metadata = metadata;
                }

                /// <summary>
                /// Reports false for every adoption.
                /// </summary>
                public bool IsReady => false;

                internal bool IsApplied => _applied;

                /// <summary>
                /// Beyond the restore's own checks, requires that this object is still the
                /// restore's adoption and that the restore is applied.
                /// </summary>
                private void RequireActive(bool abort = false)
                {
                    if (_restore == null)
                    {
                        throw new ObjectDisposedException(
                            nameof(BackendAdoption));
                    }
                    _restore.RequireActive(abort);
                    if (!ReferenceEquals(_restore._adoption, this) ||
                        !_restore._applied)
                    {
                        throw new InvalidOperationException(
                            "Adoption lost its exact applied Core restore.");
                    }
                }

                /// <summary>
                /// Checks the target and selection again and requires the owner's backend and view
                /// to be unchanged. No other adoption may be staged, and the copies must still
                /// equal the selection. Only then are all four references switched and the owner
                /// marked staged.
                /// </summary>
                public void Apply()
                {
                    RequireActive();
                    if (_applied)
                    {
                        throw new InvalidOperationException(
                            "Core adoption is already staged.");
                    }
                    RecoveryRestore restore = _restore;
                    restore.ValidateAdoptionTarget(_backend, _view);
                    RequireActive();
                    restore.ValidateSelected();
                    VoxelTemplateAuthority owner = restore._owner;
                    if (!ReferenceEquals(owner._backend, _beforeBackend) ||
                        !ReferenceEquals(owner._view, _beforeView) ||
                        owner._recoveryAdoptionStaged ||
                        !MatchesLedger(
                            _receipts,
                            _sequences,
                            restore._selectedReceipts,
                            restore._selectedSequences))
                    {
                        throw new InvalidOperationException(
                            "Core adoption entry or independent ledger changed.");
                    }
                    owner._backend = _backend;
                    owner._view = _view;
                    owner._receipts = _receipts;
                    owner._sequences = _sequences;
                    owner._recoveryAdoptionStaged = true;
                    _applied = true;
                }

                /// <summary>
                /// Confirms that the staged pair is exactly the given backend and view for the
                /// given restore.
                /// </summary>
                internal void RequireAppliedPair(
                    RecoveryRestore restore,
                    IVoxelTemplateTransactionalBackend backend,
                    IVoxelTemplateReadView view)
                {
                    RequireActive();
                    if (!_applied ||
                        !ReferenceEquals(_restore, restore) ||
                        !ReferenceEquals(_backend, backend) ||
                        !ReferenceEquals(_view, view))
                    {
                        throw new InvalidOperationException(
                            "Aggregate preflight requires the exact staged execution pair.");
                    }
                }

                /// <summary>
                /// Requires the owner to still use this adoption's backend, view and ledger
                /// objects, and the copies to still equal the selected ledger. A mismatch throws so
                /// the source can be kept for repair.
                /// </summary>
                internal void ValidateApplied()
                {
                    VoxelTemplateAuthority owner = _restore._owner;
                    if (!_applied ||
                        !owner._recoveryAdoptionStaged ||
                        !ReferenceEquals(owner._backend, _backend) ||
                        !ReferenceEquals(owner._view, _view) ||
                        !ReferenceEquals(owner._receipts, _receipts) ||
                        !ReferenceEquals(owner._sequences, _sequences) ||
                        !MatchesLedger(
                            _receipts,
                            _sequences,
                            _restore._selectedReceipts,
                            _restore._selectedSequences))
                    {
                        throw new InvalidOperationException(
                            "Staged Core adoption changed; retain the source for repair.");
                    }
                }

                /// <summary>
                /// Idempotent. It cancels any aggregate ticket, then in abort mode undoes a staged
                /// adoption: the owner's backend and view return to the earlier pair, its ledgers
                /// return to the restore's selected dictionaries, and the staged flag is cleared
                /// before the ledger storage is released.
                /// </summary>
                public void Dispose()
                {
                    if (_restore == null)
                    {
                        return;
                    }
                    _restore.AbortAggregateFromParticipant();
                    RequireActive(true);
                    if (_applied)
                    {
                        ValidateApplied();
                        VoxelTemplateAuthority owner = _restore._owner;
                        owner._backend = _beforeBackend;
                        owner._view = _beforeView;
                        owner._receipts = _restore._selectedReceipts;
                        owner._sequences = _restore._selectedSequences;
                        owner._recoveryAdoptionStaged = false;
                        _applied = false;
                    }
                    _restore._adoption = null;
                    _restore = null;
                    _beforeBackend = null;
                    _backend = null;
                    _beforeView = null;
                    _view = null;
                    _receipts = null;
                    _sequences = null;
                    IDisposable metadata = _metadata;
                    _metadata = null;
                    if (metadata != null)
                    {
                        metadata.Dispose();
                    }
                }

                /// <summary>
                /// Snapshot of the staged pair, ledger objects and ledger storage for the
                /// aggregate. It throws once the storage has been taken.
                /// </summary>
                internal AggregateCapture CaptureAggregate(
                    RecoveryRestore restore)
                {
                    RequireAppliedPair(restore, _backend, _view);
                    ValidateApplied();
                    if (_metadata == null)
                    {
                        throw new InvalidOperationException(
                            "Staged Core ledger has no owned storage.");
                    }
                    return new AggregateCapture(
                        _backend,
                        _view,
                        _receipts,
                        _sequences,
                        _metadata);
                }

                internal void RequireAggregateCapture(
                    RecoveryRestore restore,
                    AggregateCapture capture)
                {
                    RequireAppliedPair(restore, capture.Backend, capture.View);
                    ValidateApplied();
                    if (!ReferenceEquals(_receipts, capture.Receipts) ||
                        !ReferenceEquals(_sequences, capture.Sequences) ||
                        !ReferenceEquals(_metadata, capture.LedgerStorage) ||
                        _metadata == null)
                    {
                        throw new InvalidOperationException(
                            "Core aggregate ledger ownership changed.");
                    }
                }

                /// <summary>
                /// Gives the ledger storage to the caller and forgets it. Retain uses this to move
                /// ownership to the authority.
                /// </summary>
                internal IDisposable TakeAggregateLedgerStorageNoThrow()
                {
                    IDisposable storage = _metadata;
                    _metadata = null;
                    return storage;
                }

                /// <summary>
                /// Drops references without undoing anything; used once the aggregate owns the
                /// adopted state.
                /// </summary>
                internal void ClearAggregateNoThrow()
                {
                    _restore = null;
                    _beforeBackend = null;
                    _backend = null;
                    _beforeView = null;
                    _view = null;
                    _receipts = null;
                    _sequences = null;
                    _applied = false;
                }
            }

            /// <summary>
            /// Record of what an aggregate ticket was issued for. RequireAggregateCapture compares
            /// its ledger and storage members by reference, and the backend and view through
            /// RequireAppliedPair.
            /// </summary>
            internal readonly struct AggregateCapture
            {
                internal readonly IVoxelTemplateTransactionalBackend Backend;
                internal readonly IVoxelTemplateReadView View;
                internal readonly Dictionary<EntityId, TemplatePlacementReceipt>
                    Receipts;
                internal readonly Dictionary<EntityId, ulong> Sequences;
                internal readonly IDisposable LedgerStorage;

                internal AggregateCapture(
                    IVoxelTemplateTransactionalBackend backend,
                    IVoxelTemplateReadView view,
                    Dictionary<EntityId, TemplatePlacementReceipt> receipts,
                    Dictionary<EntityId, ulong> sequences,
                    IDisposable storage)
                {
                    Backend = backend;
                    View = view;
                    Receipts = receipts;
                    Sequences = sequences;
                    LedgerStorage = storage;
                }
            }

            /// <summary>
            /// Ticket that lets an outer aggregate owner publish a staged adoption. By the code,
            /// state 0 is created or mid-validation, 1 validated, 2 retained, 3 cleaned up and 4
            /// aborted. Validate may repeat before retention, Retain needs state 1 and moves ledger
            /// storage into the authority, Cleanup needs state 2, and abort is refused once
            /// retained.
            /// </summary>
            internal sealed class AggregateFinalization
            {
                private RecoveryRestore _restore;
                private BackendAdoption _adoption;
                private readonly object _aggregateOwner;
                private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
                private VoxelAuthorityRecoveryLease _source;
                private VoxelDurableRecoveryResolution _resolution;
                private InventoryStore.HeldRecoveryTarget _inventory;
                private AggregateCapture _capture;
                private VoxelAuthorityRecoveryState _selected;
                private IDisposable _metadata;
                private IDisposable _previousStorage;
                private int _state;
                private bool _cleaning;

                internal bool IsRetained => _state == 2;

                /// <summary>
                /// Checks the restore and adoption, then reserves 4096 bytes of ticket storage from
                /// the scope or the restore budget. Every check is repeated after that reservation
                /// before the ticket is registered on the restore. The ticket storage is released
                /// in finally unless the new ticket took it.
                /// </summary>
                internal static AggregateFinalization Create(
                    RecoveryRestore restore,
                    object aggregateOwner,
                    BackendAdoption adoption,
                    IVoxelAuthorityProofBudgetScope metadataScope = null)
                {
                    restore.RequireActive();
                    if (aggregateOwner == null || adoption == null)
                    {
                        throw new ArgumentNullException();
                    }
                    if (restore._aggregateFinalization != null)
                    {
                        throw new InvalidOperationException(
                            "An aggregate finalization already owns this Core participant.");
                    }
                    AggregateCapture capture =
                        adoption.CaptureAggregate(restore);
                    restore.ValidateAdoption(
                        adoption,
                        capture.Backend,
                        capture.View);
                    IVoxelAuthorityProofBudget reservationBudget =
                        (IVoxelAuthorityProofBudget)metadataScope ??
                        restore._budget;
                    IDisposable ticket = reservationBudget.ReserveAuthorityProof(
                        4096) ?? throw new InvalidOperationException(
                            "Core aggregate ticket requires owned metadata.");
                    try
                    {
                        if (metadataScope != null &&
                            !ReferenceEquals(
                                metadataScope.ParentBudget,
                                restore._budget))
                        {
                            throw new InvalidOperationException(
                                "Aggregate metadata parent changed during reservation.");
                        }
                        restore.ValidateAdoption(
                            adoption,
                            capture.Backend,
                            capture.View);
                        if (restore._aggregateFinalization != null)
                        {
                            throw new InvalidOperationException(
                                "Core acquired an aggregate owner during reservation.");
                        }
                        adoption.RequireAggregateCapture(
                            restore,
                            capture);
                        var finalization = new AggregateFinalization(
                            restore,
                            adoption,
                            aggregateOwner,
                            capture,
                            ticket);
                        restore._aggregateFinalization = finalization;
                        ticket = null;
                        return finalization;
                    }
                    finally
                    {
                        if (ticket != null)
                        {
                            ticket.Dispose();
                        }
                    }
                }

                private AggregateFinalization(
                    RecoveryRestore restore,
                    BackendAdoption adoption,
                    object aggregateOwner,
                    AggregateCapture capture,
                    IDisposable metadata)
                {
                    _restore = restore;
                    _adoption = adoption;
                    _aggregateOwner = aggregateOwner;
                    _source = restore._source;
                    _resolution = restore._resolution;
                    _inventory = restore._inventory;
                    _selected = restore._selectedState;
                    _capture = capture;
                    _metadata = metadata;
                    // The authority's adopted ledger storage at ticket creation. RequireCurrent
                    // insists it is unchanged, and Cleanup disposes it after Retain installed the
                    // new storage.
                    _previousStorage =
                        restore._owner._adoptedLedgerStorage;
                }

                /// <summary>
                /// Only the aggregate owner object given at creation, on the creating thread, may
                /// drive the ticket.
                /// </summary>
                private void RequireOwner(object owner)
                {
                    if (!ReferenceEquals(owner, _aggregateOwner))
                    {
                        throw new InvalidOperationException(
                            "Core aggregate ticket belongs to another exact owner.");
                    }
                    if (Thread.CurrentThread.ManagedThreadId != _thread)
                    {
                        throw new InvalidOperationException(
                            "Core aggregate ticket belongs to its original root thread.");
                    }
                }

                /// <summary>
                /// Uses the restore's abort-mode check, then confirms the ticket is still
                /// registered, the lease and resolution are still held and unchanged, the inventory
                /// target and selected state are the same, and the authority's adopted storage is
                /// the recorded one. Finally it rechecks the adoption capture and the selection.
                /// </summary>
                private void RequireCurrent()
                {
                    RecoveryRestore restore = _restore;
                    restore.RequireActive(true);
                    if (!ReferenceEquals(restore._aggregateFinalization, this) ||
                        !_source.IsHeld ||
                        !_resolution.IsInspectionHeld ||
                        !ReferenceEquals(restore._source, _source) ||
                        !ReferenceEquals(restore._resolution, _resolution) ||
                        !ReferenceEquals(restore._inventory, _inventory) ||
                        !restore._selectedState.Equals(_selected) ||
                        !ReferenceEquals(restore._owner._adoptedLedgerStorage, _previousStorage))
                    {
                        throw new InvalidOperationException(
                            "Core aggregate ticket lost its exact staged source/selection/owner.");
                    }
                    _adoption.RequireAggregateCapture(restore, _capture);
                    restore.ValidateSelected();
                }

                /// <summary>
                /// The state drops to 0 while checking, so a failed check leaves the ticket
                /// unvalidated and Retain refused.
                /// </summary>
                internal void Validate(object owner)
                {
                    RequireOwner(owner);
                    if (_state != 0 && _state != 1)
                    {
                        throw new InvalidOperationException(
                            "Core aggregate ticket cannot validate in this terminal phase.");
                    }
                    _state = 0;
                    RequireCurrent();
                    _state = 1;
                }

                /// <summary>
                /// Requires exactly one prior successful Validate. After the final check the state
                /// becomes 2 and the adoption's ledger storage moves to the authority; from then on
                /// abort is refused.
                /// </summary>
                internal void Retain(object owner)
                {
                    RequireOwner(owner);
                    if (_state != 1)
                    {
                        throw new InvalidOperationException(
                            "Core aggregate ticket needs current validation and exactly one retention.");
                    }
                    RequireCurrent();
                    _state = 2;
                    _restore._owner._adoptedLedgerStorage =
                        _adoption.TakeAggregateLedgerStorageNoThrow();
                }

                internal void Abort(object owner)
                {
                    RequireOwner(owner);
                    AbortFromParticipant();
                }

                /// <summary>
                /// Idempotent once references are cleared. It releases the ticket storage and
                /// unregisters the ticket, leaving the adoption and restore to their own Dispose.
                /// </summary>
                internal void AbortFromParticipant()
                {
                    if (_state == 2 || _state == 3)
                    {
                        throw new InvalidOperationException(
                            "Retained Core state cannot roll back; its aggregate owns cleanup.");
                    }
                    if (_restore == null)
                    {
                        return;
                    }
                    _restore.RequireThread();
                    if (_cleaning)
                    {
                        throw new InvalidOperationException(
                            "Core aggregate cleanup is reentrant.");
                    }
                    _state = 4;
                    _cleaning = true;
                    try
                    {
                        _metadata?.Dispose();
                        _metadata = null;
                        if (ReferenceEquals(
                            _restore._aggregateFinalization,
                            this))
                        {
                            _restore._aggregateFinalization = null;
                        }
                        ClearReferences();
                    }
                    finally
                    {
                        _cleaning = false;
                    }
                }

                /// <summary>
                /// Final teardown once retained. It drops the restore's ledger references and
                /// releases the previous adopted storage, the restore metadata and the ticket
                /// storage. It then clears the adoption, disposes the inventory target, ends the
                /// restore on the lease and marks the restore finished without reverting anything.
                /// </summary>
                internal void Cleanup(object owner)
                {
                    RequireOwner(owner);
                    if (_state != 2 || _cleaning)
                    {
                        throw new InvalidOperationException(
                            "Core aggregate cleanup requires its retained owner.");
                    }
                    _cleaning = true;
                    try
                    {
                        _restore._entryReceipts = null;
                        _restore._proofReceipts = null;
                        _restore._selectedReceipts = null;
                        _restore._entrySequences = null;
                        _restore._proofSequences = null;
                        _restore._selectedSequences = null;
                        _previousStorage?.Dispose();
                        _previousStorage = null;
                        _restore._metadata?.Dispose();
                        _restore._metadata = null;
                        _metadata?.Dispose();
                        _metadata = null;
                        _adoption.ClearAggregateNoThrow();
                        _restore._inventory.Dispose();
                        _restore._inventory = null;
                        _source.EndRestore(_restore);
                        _restore._finished = true;
                        _restore._applied = false;
                        _restore._adoption = null;
                        _restore._aggregateFinalization = null;
                        _restore._owner = null;
                        _restore._source = null;
                        _restore._resolution = null;
                        _restore._budget = null;
                        _restore._authorityToken = null;
                        _restore._entryState =
                            default(VoxelAuthorityRecoveryState);
                        _restore._selectedState =
                            default(VoxelAuthorityRecoveryState);
                        _state = 3;
                        ClearReferences();
                    }
                    finally
                    {
                        _cleaning = false;
                    }
                }

                private void ClearReferences()
                {
                    _restore = null;
                    _adoption = null;
                    _source = null;
                    _resolution = null;
                    _inventory = null;
                    _capture = default(AggregateCapture);
                    _selected = default(VoxelAuthorityRecoveryState);
                }
            }
        }

        #endregion

        /// <summary>
        /// Records where a preparation decided and passes the status through, so each return site
        /// also fills the diagnostic.
        /// </summary>
        private static TemplatePlacementStatus CaptureDecision(
            ref TemplateCaptureDiagnostic diagnostic,
            TemplateCapturePoint point,
            TemplatePlacementStatus status)
        {
            diagnostic.Point = point;
            return status;
        }

        /// <summary>
        /// Records the latest context binding result; later calls overwrite earlier ones.
        /// </summary>
        private static bool CaptureBindingFact(
            ref TemplateCaptureDiagnostic diagnostic,
            bool current)
        {
            diagnostic.HasBindingCurrent = true;
            diagnostic.BindingCurrent = current;
            return current;
        }

        /// <summary>
        /// Records the latest read validation result and the point where it was taken.
        /// </summary>
        private static VoxelTemplatePlanStatus CaptureReadFact(
            ref TemplateCaptureDiagnostic diagnostic,
            TemplateCapturePoint point,
            VoxelTemplatePlanStatus status)
        {
            diagnostic.HasReadStatus = true;
            diagnostic.ReadPoint = point;
            diagnostic.ReadStatus = status;
            return status;
        }

        /// <summary>
        /// Describes an intent without preparing anything. While holding the mutation reservation,
        /// it validates input, sequence, capacity, readiness, inventory selection, item, footprint
        /// and range, pays for the description from the budget and initializes it. Only Described
        /// hands the description to the caller; every other outcome after payment disposes it, and
        /// the reservation is released before returning.
        /// </summary>
        internal SourceIntentStatus TryDescribeSourceIntent(
            EntityId actor,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            VoxelAddress anchor,
            int turns,
            IVoxelAuthorityProofBudget budget,
            out SourceIntentDescription intent)
        {
            RequireRecoveryOwnerReadable();
            if (budget == null)
            {
                throw new ArgumentNullException(nameof(budget));
            }
            intent = null;
            IDisposable mutations;
            if (_requiresReconciliation ||
                !_mutations.TryReserve(out mutations))
            {
                return SourceIntentStatus.NotReady;
            }
            SourceIntentDescription description = null;
            try
            {
                // The uint cast also rejects negative turns: -1 becomes 4294967295, which is above
                // 3, so only 0 to 3 quarter turns pass.
                if (!actor.IsValid || sequence == 0UL ||
                    !_layout.Contains(anchor) || (uint)turns > 3U)
                {
                    return SourceIntentStatus.Invalid;
                }
                ulong accepted = LastAcceptedSequence(actor);
                // Sequences must strictly increase per actor. For example, after 7 was accepted, 7
                // is a Conflict and 8 continues.
                if (sequence <= accepted)
                {
                    return SourceIntentStatus.Conflict;
                }
                // Capacity, readiness and the slot count are checked before paying, so a NotReady
                // outcome costs no budget storage.
                if (!SourceIntentCapacity(actor) ||
                    !_backend.IsReady ||
                    !_inventories.TryGetSlotCount(
                        actor,
                        out int slots))
                {
                    return SourceIntentStatus.NotReady;
                }
                IVoxelTemplateTransactionalBackend backend = _backend;
                IVoxelTemplateReadView view = _view;
                // For example, 36 slots reserve 8192 + 2304 + 1024 = 11520 bytes; checked throws
                // on overflow.
                IDisposable payment = budget.ReserveAuthorityProof(
                    checked(8192L + 64L * slots + 1024L));
                if (payment == null)
                {
                    throw new InvalidOperationException(
                        "Source intent requires owned storage.");
                }
                description = new SourceIntentDescription(
                    this,
                    backend,
                    view,
                    payment,
                    actor,
                    sequence,
                    inventoryRevision,
                    selectedSlot,
                    anchor,
                    turns);
                // After paying, the context and slot count are read again, and a change since the
                // first read is a Conflict.
                if (!CaptureContextCurrent(backend, view) ||
                    !backend.IsReady ||
                    !_inventories.TryGetSlotCount(
                        actor,
                        out int currentSlots) ||
                    currentSlots != slots ||
                    !_inventories.TryGetSnapshot(
                        actor,
                        out InventorySnapshot inventory))
                {
                    return SourceIntentStatus.Conflict;
                }
                if (inventory.Revision != inventoryRevision ||
                    selectedSlot != inventory.SelectedHotbarSlot)
                {
                    return SourceIntentStatus.Conflict;
                }
                // An empty slot, or an item without a template use definition, is Invalid rather
                // than Conflict.
                ItemStack selected = inventory.GetSlot(selectedSlot);
                if (selected.IsEmpty ||
                    !_catalog.TryGet(
                        selected.Item,
                        out VoxelTemplateUseDefinition use))
                {
                    return SourceIntentStatus.Invalid;
                }
                if (!VoxelTemplatePlacement.HasValidExplicitAddresses(
                    _layout,
                    use.Footprint,
                    anchor,
                    turns))
                {
                    return SourceIntentStatus.Invalid;
                }
                // The creative flag is captured before the range check and becomes the baseline
                // that later checks compare against.
                bool creative = _creative(actor);
                if (!InRange(actor, anchor, use.Range))
                {
                    return SourceIntentStatus.Invalid;
                }
                description.Initialize(
                    inventory,
                    use,
                    selected.Item,
                    creative,
                    accepted);
                // A final full recheck after initialization: facts that changed during description
                // make the result Conflict.
                if (!SourceIntentFactsCurrent(
                    description))
                {
                    return SourceIntentStatus.Conflict;
                }
                // Moving the description to the out parameter and nulling the local keeps the
                // finally block from disposing it.
                intent = description;
                description = null;
                return SourceIntentStatus.Described;
            }
            finally
            {
                // A failed disposal is wrapped together with the description so the caller can
                // still finish cleanup. The reservation is released in the inner finally even
                // then.
                try
                {
                    if (description != null)
                    {
                        description.Dispose();
                    }
                }
                catch (Exception error)
                {
                    throw new SourceIntentCleanupFailure(
                        error,
                        description);
                }
                finally
                {
                    mutations.Dispose();
                }
            }
        }

        /// <summary>
        /// Both ledgers are capped at 4096 entries. An actor already in the sequence ledger may
        /// continue when that ledger is full, because accepting it only overwrites its entry. For
        /// example, with 4096 sequence entries a known actor passes and a new actor fails.
        /// </summary>
        private bool SourceIntentCapacity(EntityId actor)
        {
            return _receipts.Count < 4096 &&
                (_sequences.ContainsKey(actor) ||
                    _sequences.Count < 4096);
        }

        /// <summary>
        /// Rechecks every fact an intent depends on: issuance, context binding and readiness,
        /// capacity, an unchanged accepted sequence, footprint addresses, range and creative flag,
        /// then the tail checks. The context is checked again after the range and creative
        /// delegates have run.
        /// </summary>
        private bool SourceIntentFactsCurrent(
            SourceIntentDescription intent)
        {
            RequireRecoveryOwnerReadable();
            if (!intent.IsIssuedBy(this) ||
                !CaptureContextCurrent(
                    intent.Backend,
                    intent.View) || !intent.Backend.IsReady ||
                !SourceIntentCapacity(intent.Actor) ||
                LastAcceptedSequence(intent.Actor) !=
                    intent.AcceptedSequence ||
                intent.Sequence <= intent.AcceptedSequence ||
                !VoxelTemplatePlacement.HasValidExplicitAddresses(
                    _layout,
                    intent.UseDefinition.Footprint,
                    intent.Anchor,
                    intent.QuarterTurns))
            {
                return false;
            }
            if (!InRange(
                intent.Actor,
                intent.Anchor,
                intent.UseDefinition.Range) ||
                _creative(intent.Actor) != intent.Creative)
            {
                return false;
            }
            if (!CaptureContextCurrent(
                intent.Backend,
                intent.View) || !intent.Backend.IsReady ||
                !CaptureContextCurrent(intent.Backend, intent.View))
            {
                return false;
            }
            return SourceIntentTailCurrent(
                intent);
        }

        /// <summary>
        /// Checks authority state without calling the range or creative delegates. It requires the
        /// same backend and view; no reconciliation, discard or staged adoption; capacity; and an
        /// unchanged accepted sequence. The selected item must still map to the same definition
        /// object in the same content registry, and the actor's inventory must match slot by slot.
        /// </summary>
        private bool SourceIntentTailCurrent(
            SourceIntentDescription intent)
        {
            if (!intent.IsIssuedBy(this) ||
                !ReferenceEquals(_backend, intent.Backend) ||
                !ReferenceEquals(_view, intent.View) ||
                _requiresReconciliation || _recoveryDiscarded ||
                _recoveryAdoptionStaged ||
                !SourceIntentCapacity(intent.Actor))
            {
                return false;
            }
            ulong accepted = _sequences.TryGetValue(
                intent.Actor,
                out ulong value)
                ? value
                : 0UL;
            if (accepted != intent.AcceptedSequence ||
                intent.Sequence <= accepted ||
                !ReferenceEquals(
                    _catalog.Content,
                    intent.UseDefinition.Footprint.Content) ||
                !_catalog.TryGet(
                    intent.SelectedItem,
                    out VoxelTemplateUseDefinition definition) ||
                !ReferenceEquals(definition, intent.UseDefinition) ||
                !_inventories.TryGetSlotCount(
                    intent.Actor,
                    out int slots) ||
                slots != intent.Inventory.SlotCount ||
                !_inventories.TryGetSnapshot(
                    intent.Actor,
                    out InventorySnapshot inventory) ||
                !SameCaptureInventory(
                    intent.Inventory,
                    inventory))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Throwing counterpart for callers holding an intent. It marks validation active and takes
        /// the reservation for the check only, releasing it afterwards; a busy reservation throws
        /// instead of waiting.
        /// </summary>
        internal void RequireSourceIntentCurrent(
            SourceIntentDescription intent)
        {
            RequireRecoveryOwnerReadable();
            if (intent == null)
            {
                throw new ArgumentNullException(nameof(intent));
            }
            intent.BeginValidation(this);
            try
            {
                if (!_mutations.TryReserve(out IDisposable reservation))
                {
                    throw new InvalidOperationException(
                        "Source intent authority is busy.");
                }
                try
                {
                    if (!SourceIntentFactsCurrent(intent))
                    {
                        throw new InvalidOperationException(
                            "Source intent facts changed.");
                    }
                }
                finally
                {
                    reservation.Dispose();
                }
            }
            finally
            {
                intent.EndValidation();
            }
        }

        /// <summary>
        /// Convenience overload that discards the diagnostic.
        /// </summary>
        internal TemplatePlacementStatus TryPrepareCapture(
            EntityId actor,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            VoxelAddress anchor,
            int turns,
            IVoxelAuthorityProofBudget budget,
            out PendingTemplateCapture pending)
        {
            return TryPrepareCapture(
                actor,
                sequence,
                inventoryRevision,
                selectedSlot,
                anchor,
                turns,
                budget,
                out pending,
                out _);
        }

        /// <summary>
        /// Budgeted capture: runs the core preparation in capture mode and, on Prepared, moves the
        /// capture to its retained phase at once. A failure there is rethrown as
        /// CaptureRetainedPhaseFailure carrying the pending capture, which the caller must dispose.
        /// The diagnostic's Status is set only when a status is returned.
        /// </summary>
        internal TemplatePlacementStatus TryPrepareCapture(
            EntityId actor,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            VoxelAddress anchor,
            int turns,
            IVoxelAuthorityProofBudget budget,
            out PendingTemplateCapture pending,
            out TemplateCaptureDiagnostic diagnostic)
        {
            diagnostic = default;
            RequireRecoveryOwnerReadable();
            if (budget == null)
            {
                throw new ArgumentNullException(nameof(budget));
            }
            TemplatePlacementStatus status = TryPrepareCore(
                actor,
                sequence,
                inventoryRevision,
                selectedSlot,
                anchor,
                turns,
                budget,
                out PreparedTemplatePlacement placement,
                out pending,
                out diagnostic);
            if (status == TemplatePlacementStatus.Prepared)
            {
                try
                {
                    pending.CompleteRetainedPhase(budget);
                }
                catch (Exception error)
                {
                    throw new CaptureRetainedPhaseFailure(
                        pending,
                        error);
                }
            }
            diagnostic.Status = status;
            diagnostic.HasReturnedStatus = true;
            return status;
        }

        /// <summary>
        /// Overload that discards the diagnostic.
        /// </summary>
        private TemplatePlacementStatus TryPrepareCore(
            EntityId actor,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            VoxelAddress anchor,
            int turns,
            IVoxelAuthorityProofBudget captureBudget,
            out PreparedTemplatePlacement prepared,
            out PendingTemplateCapture pending)
        {
            return TryPrepareCore(
                actor,
                sequence,
                inventoryRevision,
                selectedSlot,
                anchor,
                turns,
                captureBudget,
                out prepared,
                out pending,
                out _);
        }

        /// <summary>
        /// Core preparation shared by plain and capture mode. A null captureBudget produces a
        /// PreparedTemplatePlacement with a native mutation; a non-null budget stops before native
        /// preparation and returns a PendingTemplateCapture. Each check returns a status with its
        /// decision point recorded. Resources are acquired into locals and handed to the result by
        /// nulling those locals, and the finally block disposes whatever is still held.
        /// </summary>
        private TemplatePlacementStatus TryPrepareCore(
            EntityId actor,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            VoxelAddress anchor,
            int turns,
            IVoxelAuthorityProofBudget captureBudget,
            out PreparedTemplatePlacement prepared,
            out PendingTemplateCapture pending,
            out TemplateCaptureDiagnostic diagnostic)
        {
            prepared = null;
            pending = null;
            diagnostic = default;
            // Refused before the reservation is taken, so a pending reconciliation does not
            // consume it.
            if (_requiresReconciliation)
            {
                return CaptureDecision(
                    ref diagnostic,
                    TemplateCapturePoint.Reconciliation,
                    TemplatePlacementStatus.NotReady);
            }
            IDisposable reservation;
            // On success this reservation travels into the result and is released by that result's
            // Dispose.
            if (!_mutations.TryReserve(out reservation))
            {
                return CaptureDecision(
                    ref diagnostic,
                    TemplateCapturePoint.MutationReservation,
                    TemplatePlacementStatus.NotReady);
            }
            InventoryStore.PreparedInventoryExchange exchange = null;
            IPreparedVoxelMutation native = null;
            VoxelTemplateRecoveryImages images = null;
            IDisposable revisionScope = null;
            IDisposable captureAdmission = null;
            IDisposable planStorage = null;
            // Backend and view are copied now; the capture checks compare these copies against the
            // live fields to notice an adoption swap.
            IVoxelTemplateTransactionalBackend backend = _backend;
            IVoxelTemplateReadView view = _view;
            InventorySnapshot inventory = null;
            InventorySnapshot actorInventory = null;
            VoxelTemplatePlan plan = null;
            Dictionary<ContentHandle, int> materials = null;
            List<ItemStack> additions = null;

            try
            {
                if (!actor.IsValid || sequence == 0UL ||
                    !_layout.Contains(anchor) || (uint)turns > 3U)
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.Input,
                        TemplatePlacementStatus.Invalid);
                }
                ulong accepted = LastAcceptedSequence(actor);
                diagnostic.HasAcceptedSequence = true;
                diagnostic.AcceptedSequence = accepted;
                if (sequence <= accepted)
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.Sequence,
                        TemplatePlacementStatus.Conflict);
                }
                // Same capacity rule as SourceIntentCapacity.
                if (_receipts.Count >= 4096 ||
                    (!_sequences.ContainsKey(actor) &&
                     _sequences.Count >= 4096))
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.ReceiptCapacity,
                        TemplatePlacementStatus.NotReady);
                }
                int inventoryCaptureSlots = 0;
                if (captureBudget != null)
                {
                    if (!_inventories.TryGetSlotCount(
                        actor,
                        out inventoryCaptureSlots))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.InventorySlots,
                            TemplatePlacementStatus.NotReady);
                    }
                    // For example, 36 slots reserve 8192 + 2304 = 10496 bytes for the snapshot
                    // phase; the plan reservation later tops this up to the full preparation size.
                    captureAdmission = captureBudget.ReserveAuthorityProof(
                        checked(8192L + 64L * inventoryCaptureSlots))
                        ?? throw new InvalidOperationException(
                            "Capture snapshot admission requires owned storage.");
                    // The context and slot count are reread after each budget call and readiness
                    // check, so a change between them becomes a Conflict at its own diagnostic
                    // point.
                    if (!CaptureBindingFact(
                        ref diagnostic,
                        CaptureContextCurrent(backend, view)))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.SnapshotBinding,
                            TemplatePlacementStatus.Conflict);
                    }
                    if (!_inventories.TryGetSlotCount(
                        actor,
                        out int capturedSlots) ||
                        capturedSlots != inventoryCaptureSlots)
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.SnapshotSlots,
                            TemplatePlacementStatus.Conflict);
                    }
                }
                // Readiness is checked in both modes, and capture mode then rereads the binding
                // and the slot count.
                if (!_backend.IsReady)
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.BackendReady,
                        TemplatePlacementStatus.NotReady);
                }
                if (captureBudget != null)
                {
                    if (!CaptureBindingFact(
                        ref diagnostic,
                        CaptureContextCurrent(backend, view)))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.ReadyBinding,
                            TemplatePlacementStatus.Conflict);
                    }
                    if (!_inventories.TryGetSlotCount(
                        actor,
                        out int readySlots) ||
                        readySlots != inventoryCaptureSlots)
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.ReadySlots,
                            TemplatePlacementStatus.Conflict);
                    }
                }
                if (!_inventories.TryGetSnapshot(
                    actor,
                    out inventory))
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.InventorySnapshot,
                        TemplatePlacementStatus.NotReady);
                }
                diagnostic.HasInventory = true;
                diagnostic.InventoryRevision = inventory.Revision;
                diagnostic.SelectedSlot = inventory.SelectedHotbarSlot;
                // Both the caller's inventory revision and selected slot must match the live
                // snapshot; a stale request is a Conflict.
                if (inventory.Revision != inventoryRevision ||
                    selectedSlot != inventory.SelectedHotbarSlot)
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.InventorySelection,
                        TemplatePlacementStatus.Conflict);
                }
                ItemStack selected = inventory.GetSlot(selectedSlot);
                if (selected.IsEmpty ||
                    !_catalog.TryGet(
                        selected.Item,
                        out VoxelTemplateUseDefinition use))
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.SelectedItem,
                        TemplatePlacementStatus.Invalid);
                }
                if (captureBudget != null)
                {
                    // For example, a preparation model of 96256 bytes with 36 slots reserves 96256
                    // - 10496 = 85760 bytes here, so the two reservations together cover the model
                    // size.
                    long temporaryPlanBytes = CapturePreparationModelBytes(
                        use.Footprint,
                        inventoryCaptureSlots);
                    planStorage = captureBudget.ReserveAuthorityProof(
                        checked(temporaryPlanBytes -
                            (8192L + 64L * inventoryCaptureSlots)))
                        ?? throw new InvalidOperationException(
                            "Capture plan admission requires owned storage.");
                    if (!_backend.IsReady)
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.PlanBackendReady,
                            TemplatePlacementStatus.Conflict);
                    }
                    if (!CaptureBindingFact(
                        ref diagnostic,
                        CaptureContextCurrent(backend, view)))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.PlanBinding,
                            TemplatePlacementStatus.Conflict);
                    }
                    if (!_inventories.TryGetSlotCount(
                        actor,
                        out int afterSlots) ||
                        afterSlots != inventoryCaptureSlots)
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.PlanSlots,
                            TemplatePlacementStatus.Conflict);
                    }
                    // A second snapshot must match the first slot by slot, which ties the plan to
                    // an inventory that did not change during the reservations.
                    if (!_inventories.TryGetSnapshot(
                        actor,
                        out actorInventory) ||
                        !SameCaptureInventory(
                            inventory,
                            actorInventory))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.PlanInventory,
                            TemplatePlacementStatus.Conflict);
                    }
                }
                bool creative = _creative(actor);
                if (!InRange(actor, anchor, use.Range))
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.Range,
                        TemplatePlacementStatus.Invalid);
                }
                // Planning reads the live view. A failed plan is a Conflict, with the planner
                // status kept in the diagnostic.
                VoxelTemplatePlanStatus planStatus =
                    VoxelTemplatePlacement.TryPlan(
                        _view,
                        _layout,
                        use.Footprint,
                        anchor,
                        turns,
                        out plan);
                diagnostic.HasPlannerStatus = true;
                diagnostic.PlannerStatus = planStatus;
                if (planStatus != VoxelTemplatePlanStatus.Success)
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.Planner,
                        TemplatePlacementStatus.Conflict);
                }
                if (!plan.IsCurrent(_revisions))
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.PlanRevision,
                        TemplatePlacementStatus.Conflict);
                }
                // Creative actors pay nothing, so the material map stays empty and the exchange
                // list has no stacks.
                materials = new Dictionary<ContentHandle, int>();
                if (!creative)
                {
                    foreach (var material in plan.Materials)
                    {
                        materials.Add(material.Key, material.Value);
                    }
                    // A consumed blueprint adds one of the selected item. For example, plan
                    // materials {stone: 20} with blueprint item B give {stone: 20, B: 1}; if B
                    // were already a material with count 3, it becomes 4.
                    if (use.ConsumeBlueprint)
                    {
                        materials[selected.Item] =
                            materials.TryGetValue(
                                selected.Item,
                                out int blueprintUses)
                            ? checked(blueprintUses + 1)
                            : 1;
                    }
                }
                additions = new List<ItemStack>();
                var materialPairs =
                    new KeyValuePair<ContentHandle, int>
                    [materials.Count];
                ((ICollection<
                    KeyValuePair<ContentHandle, int>>)materials)
                    .CopyTo(materialPairs, 0);
                // Sorted by handle value, so equal materials always produce the same stack list
                // whatever the dictionary order.
                Array.Sort(materialPairs, (left, right) =>
                    left.Key.Value.CompareTo(right.Key.Value));
                foreach (var material in materialPairs)
                {
                    int remaining = material.Value;
                    // Each stack holds at most 65535 items. For example, 140000 becomes stacks of
                    // 65535, 65535 and 8930.
                    while (remaining > 0)
                    {
                        var quantity = (ushort)Math.Min(
                            remaining,
                            65535);
                        additions.Add(new ItemStack(
                            material.Key,
                            quantity));
                        remaining -= quantity;
                    }
                }
                // The exchange is prepared against the caller's inventory revision. NoFreeSlot
                // maps to InventoryFull and any other error maps to Conflict.
                bool exchanged = _inventories.TryPrepareExchange(
                    actor,
                    inventoryRevision,
                    additions,
                    out exchange,
                    out InventoryMutationError error);
                diagnostic.HasExchangeError = true;
                diagnostic.ExchangeError = error;
                if (!exchanged)
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.InventoryExchange,
                        error == InventoryMutationError.NoFreeSlot
                            ? TemplatePlacementStatus.InventoryFull
                            : TemplatePlacementStatus.Conflict);
                }
                // Range, creative status, reads and revisions are checked again after the
                // exchange, now as Conflict rather than Invalid, because they held a moment
                // earlier.
                if (!InRange(
                    actor,
                    anchor,
                    use.Range))
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.FinalRange,
                        TemplatePlacementStatus.Conflict);
                }
                if (_creative(actor) != creative)
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.FinalCreative,
                        TemplatePlacementStatus.Conflict);
                }
                if (CaptureReadFact(
                    ref diagnostic,
                    TemplateCapturePoint.FinalReadValidation,
                    plan.ValidateReads(_view)) !=
                    VoxelTemplatePlanStatus.Success)
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.FinalReadValidation,
                        TemplatePlacementStatus.Conflict);
                }
                if (!plan.IsCurrent(_revisions))
                {
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.FinalRevision,
                        TemplatePlacementStatus.Conflict);
                }
                // Revision admission uses a lease from the revision store when the backend takes
                // one or when capturing; otherwise it uses a plain mutation scope wrapped as
                // RevisionAdmission. Reads and revisions are revalidated after a lease is taken.
                var revisionAdmissionBackend =
                    _backend
                        as IVoxelTemplateRevisionAdmissionBackend;
                ChunkRevisionStore.TemplateMutationLease revisionAdmission =
                    null;
                if (revisionAdmissionBackend != null ||
                    captureBudget != null)
                {
                    if (!_revisions.TryReserveTemplateMutation(
                        out revisionAdmission))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.RevisionAdmission,
                            TemplatePlacementStatus.NotReady);
                    }
                    revisionScope = revisionAdmission;
                    if (CaptureReadFact(
                        ref diagnostic,
                        TemplateCapturePoint.RevisionReadValidation,
                        plan.ValidateReads(_view)) !=
                        VoxelTemplatePlanStatus.Success)
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.RevisionReadValidation,
                            TemplatePlacementStatus.Conflict);
                    }
                    if (!plan.IsCurrent(_revisions))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.RevisionCurrent,
                            TemplatePlacementStatus.Conflict);
                    }
                }
                else
                {
                    // The plain scope is wrapped so that the finally block and the placement
                    // release it the same way as a lease.
                    ChunkRevisionStore.MutationScope guard =
                        _revisions.EnterMutation();
                    if (!guard.IsEntered)
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.RevisionAdmission,
                            TemplatePlacementStatus.NotReady);
                    }
                    revisionScope = new RevisionAdmission(guard);
                }
                // Capture mode stops here. After the final binding, range, creative, read and
                // revision checks, the pending capture takes the exchange, reservation, admission
                // and both budget reservations; no native mutation or receipt is made.
                if (captureBudget != null)
                {
                    if (!CaptureBindingFact(
                        ref diagnostic,
                        CaptureContextCurrent(backend, view)))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.CaptureBinding,
                            TemplatePlacementStatus.Conflict);
                    }
                    if (!InRange(
                        actor,
                        anchor,
                        use.Range))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.CaptureRange,
                            TemplatePlacementStatus.Conflict);
                    }
                    if (_creative(actor) != creative)
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.CaptureCreative,
                            TemplatePlacementStatus.Conflict);
                    }
                    if (CaptureReadFact(
                        ref diagnostic,
                        TemplateCapturePoint.CaptureReadValidation,
                        plan.ValidateReads(view)) !=
                        VoxelTemplatePlanStatus.Success)
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.CaptureReadValidation,
                            TemplatePlacementStatus.Conflict);
                    }
                    if (!plan.IsCurrent(_revisions))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.CaptureRevision,
                            TemplatePlacementStatus.Conflict);
                    }
                    if (!CaptureBindingFact(
                        ref diagnostic,
                        CaptureContextCurrent(backend, view)))
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint.CaptureBindingAfterRead,
                            TemplatePlacementStatus.Conflict);
                    }
                    pending = new PendingTemplateCapture(
                        this,
                        actor,
                        sequence,
                        anchor,
                        turns,
                        creative,
                        use,
                        plan,
                        exchange,
                        reservation,
                        revisionScope,
                        captureAdmission,
                        planStorage,
                        backend,
                        view,
                        captureBudget);
                    exchange = null;
                    reservation = null;
                    revisionScope = null;
                    captureAdmission = null;
                    planStorage = null;
                    return CaptureDecision(
                        ref diagnostic,
                        TemplateCapturePoint.Prepared,
                        TemplatePlacementStatus.Prepared);
                }
                // When the backend is also a proof budget, fingerprints and images are produced
                // before native preparation. Otherwise the native mutation is prepared now, before
                // a receipt id is allocated.
                var proofBudget =
                    _backend as IVoxelAuthorityProofBudget;
                if (proofBudget == null)
                {
                    VoxelBackendResult prepareResult =
                        revisionAdmissionBackend == null
                        ? _backend.TryPrepareTemplate(
                            plan,
                            out native)
                        : revisionAdmissionBackend
                            .TryPrepareTemplate(
                                plan,
                                revisionAdmission,
                                out native);
                    if (!prepareResult.IsSuccess)
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint
                                .BackendPreparation,
                            TemplatePlacementStatus
                                .BackendRejected);
                    }
                    if (native == null)
                    {
                        throw new InvalidOperationException(
                            "Successful template preparation returned no mutation.");
                    }
                }

                // The new receipt id must be valid, differ from the actor and be unused in both
                // ledgers; an allocation that breaks any of these throws.
                EntityId descriptor = _ids.Allocate();
                if (!descriptor.IsValid || descriptor.Equals(actor) ||
                    _receipts.ContainsKey(descriptor) ||
                    _sequences.ContainsKey(descriptor))
                {
                    throw new InvalidOperationException(
                        "Invalid template instance allocation.");
                }

                // Material counts are keyed by their declaration key from the frozen registry, not
                // by handle.
                var declarations = new Dictionary<ContentKey, int>(materials.Count);
                foreach (var material in materials)
                {
                    declarations.Add(
                        _catalog.Content.GetDeclaration(
                            material.Key).Key,
                        material.Value);
                }
                var receipt = new TemplatePlacementReceipt(
                    descriptor,
                    actor,
                    sequence,
                    use.Profile,
                    use.Item,
                    anchor,
                    turns,
                    creative,
                    declarations);
                // The after ledgers are copies with the receipt added and the actor's accepted
                // sequence set to this request. Once Apply installs them, resubmitting the same
                // sequence is a Conflict.
                var afterReceipts = new Dictionary<EntityId, TemplatePlacementReceipt>(
                    _receipts);
                var afterSequences = new Dictionary<EntityId, ulong>(
                    _sequences);
                afterReceipts.Add(receipt.Id, receipt);
                afterSequences[receipt.Actor] = receipt.Sequence;
                // Fingerprints cover the before and after inventories and ledgers together with
                // the owner epoch, and the images keep both sides for later recovery.
                VoxelAuthorityRecoveryWitness proofWitness =
                    default;
                if (proofBudget != null)
                {
                    proofWitness = VoxelTemplateRecoveryFingerprint
                        .CapturePair(
                            exchange.Before,
                            exchange.After,
                            Content,
                            _catalog.ConfigurationHash(),
                            _layout.ChunkEdge,
                            _recoveryOwnerEpoch,
                            _receipts,
                            _sequences,
                            afterReceipts,
                            afterSequences,
                            proofBudget);
                }
                if (proofBudget != null)
                {
                    images = VoxelTemplateRecoveryImages.Create(
                        exchange.Before,
                        exchange.After,
                        _receipts,
                        _sequences,
                        afterReceipts,
                        afterSequences,
                        proofBudget,
                        Content,
                        new VoxelMutationReceiptKey(
                            descriptor,
                            actor,
                            sequence),
                        proofWitness);
                }
                if (proofBudget != null)
                {
                    VoxelBackendResult prepareResult =
                        revisionAdmissionBackend == null
                        ? _backend.TryPrepareTemplate(
                            plan,
                            out native)
                        : revisionAdmissionBackend
                            .TryPrepareTemplate(
                                plan,
                                revisionAdmission,
                                out native);
                    if (!prepareResult.IsSuccess)
                    {
                        return CaptureDecision(
                            ref diagnostic,
                            TemplateCapturePoint
                                .BackendPreparation,
                            TemplatePlacementStatus
                                .BackendRejected);
                    }
                    if (native == null)
                    {
                        throw new InvalidOperationException(
                            "Successful template preparation returned no mutation.");
                    }
                    // A proof-budget backend must return a mutation that supports both durable
                    // recovery and authority witness binding.
                    if (!(native is IVoxelMutationDurableRecovery)
                        || !(native
                            is IVoxelAuthorityWitnessReceiver))
                    {
                        throw new InvalidOperationException(
                            "A proof-budgeted backend must retain both its receipt and semantic authority witness before Apply.");
                    }
                }
                // A durable mutation must return a fresh decision for this exact receipt key: no
                // candidate, no witness, outcome None, and not frozen.
                VoxelDurablePublicationDecision durableRecovery = null;
                if (native is IVoxelMutationDurableRecovery durable)
                {
                    var recoveryReceipt = new VoxelMutationReceiptKey(
                        descriptor,
                        actor,
                        sequence);
                    durableRecovery = durable.BindRecoveryReceipt(
                        recoveryReceipt)
                        ?? throw new InvalidOperationException(
                            "Durable recovery capability returned no decision owner.");
                    VoxelMutationRecoveryEvidence evidence =
                        durableRecovery.Evidence;
                    if (!evidence.Receipt.Equals(
                        recoveryReceipt) ||
                        evidence.Candidate.IsValid ||
                        evidence.AuthorityWitness.IsValid ||
                        evidence.Outcome !=
                            VoxelDurablePublicationOutcome.None ||
                        durableRecovery.IsFrozen)
                    {
                        throw new InvalidOperationException(
                            "Durable recovery must return the exact fresh unconsumed receipt decision before Apply.");
                    }
                }
                // A witness receiver is accepted only together with a durable decision and a valid
                // witness, and the decision must then report exactly that witness.
                if (native is IVoxelAuthorityWitnessReceiver receiver)
                {
                    if (durableRecovery == null ||
                        !proofWitness.IsValid)
                    {
                        throw new NotSupportedException(
                            "Native authority recovery requires budgeted fingerprints before preparation.");
                    }
                    receiver.BindAuthorityWitness(proofWitness);
                    if (!durableRecovery.Evidence.AuthorityWitness.Equals(
                        proofWitness))
                    {
                        throw new InvalidOperationException(
                            "Native recovery did not retain the exact authority witness.");
                    }
                }

                // The placement takes the native mutation, exchange, reservation, admission,
                // images and decision. Nulling the locals keeps the finally block from releasing
                // them.
                prepared = new PreparedTemplatePlacement(
                    this,
                    native,
                    exchange,
                    plan,
                    use,
                    receipt,
                    reservation,
                    revisionScope,
                    afterReceipts,
                    afterSequences,
                    durableRecovery,
                    images);
                images = null;
                native = null;
                exchange = null;
                reservation = null;
                revisionScope = null;
                return CaptureDecision(
                    ref diagnostic,
                    TemplateCapturePoint.Prepared,
                    TemplatePlacementStatus.Prepared);
            }
            finally
            {
                // Releases in order: native mutation, exchange, revision admission, reservation,
                // images, plan storage and snapshot storage. Each sits in a nested finally block,
                // so one failure does not skip the rest.
                inventory = null;
                actorInventory = null;
                plan = null;
                materials = null;
                additions = null;
                try
                {
                    if (native != null)
                    {
                        native.Dispose();
                    }
                }
                finally
                {
                    try
                    {
                        if (exchange != null)
                        {
                            exchange.Dispose();
                        }
                    }
                    finally
                    {
                        exchange = null;
                        try
                        {
                            if (revisionScope != null)
                            {
                                revisionScope.Dispose();
                            }
                        }
                        finally
                        {
                            try
                            {
                                if (reservation != null)
                                {
                                    reservation.Dispose();
                                }
                            }
                            finally
                            {
                                try
                                {
                                    if (images != null)
                                    {
                                        images.Dispose();
                                    }
                                }
                                finally
                                {
                                    try
                                    {
                                        if (planStorage != null)
                                        {
                                            planStorage.Dispose();
                                        }
                                    }
                                    finally
                                    {
                                        if (captureAdmission != null)
                                        {
                                            captureAdmission.Dispose();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when the given pair is still the live pair, shares the content registry and is
        /// bound to the revision store, with no reconciliation, discard or staged adoption pending.
        /// The reference checks are repeated after the binding call.
        /// </summary>
        private bool CaptureContextCurrent(
            IVoxelTemplateTransactionalBackend backend,
            IVoxelTemplateReadView view)
        {
            return ReferenceEquals(_backend, backend) &&
                ReferenceEquals(_view, view) &&
                ReferenceEquals(Content, backend.Content) &&
                ReferenceEquals(Content, view.Content) &&
                backend.IsBoundTo(_revisions) &&
                ReferenceEquals(_backend, backend) &&
                ReferenceEquals(_view, view) &&
                !_requiresReconciliation &&
                !_recoveryDiscarded &&
                !_recoveryAdoptionStaged;
        }

        /// <summary>
        /// Upper bound on the bytes a capture needs while planning. For example, take 10 cells, 2
        /// of them extending the foundation, depth 4, at most 100 planned cells, 3 materials and 36
        /// slots. Then planned = min(100, 18) = 18, scan = min(20, 21) = 20, materials = 4, stacks
        /// = 4 + 19/65535 = 4, and the total is 32768 + 18432 + 20480 + 4096 + 2048 + 18432 =
        /// 96256.
        /// </summary>
        internal static long CapturePreparationModelBytes(
            FrozenVoxelTemplateDefinition footprint,
            int slots)
        {
            if (footprint == null || slots < 1)
            {
                throw new ArgumentException(
                    "Invalid capture sizing facts.");
            }
            long authored = footprint.Cells.Count;
            long foundation = 0L;
            foreach (VoxelTemplateCell cell in footprint.Cells)
            {
                if (cell.ExtendFoundation)
                {
                    foundation++;
                }
            }
            long planned = Math.Min(
                footprint.MaxPlannedCells,
                authored +
                    foundation * footprint.MaxFoundationDepth);
            long scan = Math.Min(
                authored +
                    foundation *
                    (footprint.MaxFoundationDepth + 1L),
                planned + foundation + 1L);
            long materials = footprint.DistinctMaterialCount + 1L;
            long derivedStacks = materials +
                (planned + 1L) / 65535L;
            return checked(32768L + 1024L * planned +
                1024L * scan + 1024L * materials +
                512L * derivedStacks + 512L * slots);
        }

        /// <summary>
        /// Bytes held while a capture is retained, using RetainedCapacity for each dictionary. For
        /// example, 12 writes, 10 reads, 2 read revisions, 3 materials and 36 slots before and
        /// after give 16416 + 768 + 64 + 3700 + 64 + 676 + 64 + 576 + 128 + 2304 = 24760.
        /// </summary>
        internal static long CaptureRetainedModelBytes(
            VoxelTemplatePlan plan,
            int beforeSlots,
            int afterSlots)
        {
            if (plan == null || beforeSlots < 1 || afterSlots < 1)
            {
                throw new ArgumentException(
                    "Invalid retained capture facts.");
            }
            // The layout check runs first, so the sizing constants are used only on a runtime
            // whose layout passed it.
            QualifyRetainedCaptureLayout();
            long reads = RetainedCapacity(plan.Reads.Count);
            long readRevisions = RetainedCapacity(plan.ReadRevisions.Count);
            long materials = RetainedCapacity(plan.Materials.Count);
            return checked(16416L + 64L * plan.Writes.Count +
                64L + 100L * reads +
                64L + 52L * readRevisions +
                64L + 36L * materials +
                128L + 32L * ((long)beforeSlots + afterSlots));
        }

        /// <summary>
        /// Refuses to size retained captures unless the process is 64-bit and the core library's
        /// module identity equals the fixed one. The PendingTemplateCapture fields must also fit a
        /// 256-byte header, and each retained struct and dictionary must have the expected shape.
        /// </summary>
        private static void QualifyRetainedCaptureLayout()
        {
            if (IntPtr.Size != 8 ||
                typeof(object).Assembly.ManifestModule.ModuleVersionId !=
                    new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb"))
            {
                throw new NotSupportedException(
                    "Retained capture runtime layout is unqualified.");
            }
            long header = 16L;
            foreach (FieldInfo field in typeof(PendingTemplateCapture).GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                long size = field.FieldType.IsValueType
                    ? Marshal.SizeOf(field.FieldType)
                    : 8;
                // Value fields count their marshalled size and references count 8 bytes, each
                // rounded up to a multiple of 8. For example, a 4-byte field counts 8 and a
                // 12-byte field counts 16.
                header = checked(header + ((size + 7L) & -8L));
            }
            if (header > 256L)
            {
                throw new NotSupportedException(
                    "Retained pending header exceeds its explicit bound.");
            }
            // Each retained struct is checked against its field count and its byte bound.
            RetainedScalar(typeof(ContentHandle), 1, 4);
            RetainedScalar(typeof(VoxelValue), 1, 4);
            RetainedScalar(typeof(ChunkCoord), 3, 12);
            RetainedScalar(typeof(VoxelAddress), 2, 16);
            RetainedScalar(typeof(VoxelTemplateState), 3, 16);
            RetainedScalar(typeof(VoxelTemplateWrite), 2, 64);
            RetainedScalar(typeof(VoxelTemplateRead), 5, 32);
            RetainedScalar(typeof(ItemStack), 2, 16);
            RetainedDictionary(
                typeof(Dictionary<VoxelAddress, VoxelTemplateRead>),
                typeof(VoxelAddress),
                typeof(VoxelTemplateRead),
                96);
            RetainedDictionary(
                typeof(Dictionary<ChunkCoord, uint>),
                typeof(ChunkCoord),
                typeof(uint),
                48);
            RetainedDictionary(
                typeof(Dictionary<ContentHandle, int>),
                typeof(ContentHandle),
                typeof(int),
                32);
        }

        /// <summary>
        /// A retained struct must be a sequential value type with exactly the given field count, a
        /// marshalled size within the bound, and only value-typed fields.
        /// </summary>
        private static void RetainedScalar(Type type, int fields, int upper)
        {
            const BindingFlags instanceFields =
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (!type.IsValueType ||
                type.StructLayoutAttribute.Value != LayoutKind.Sequential ||
                type.GetFields(instanceFields).Length != fields ||
                Marshal.SizeOf(type) > upper)
            {
                throw new NotSupportedException(
                    "Retained scalar shape is unqualified.");
            }
            foreach (FieldInfo field in type.GetFields(instanceFields))
            {
                if (!field.FieldType.IsValueType)
                {
                    throw new NotSupportedException(
                        "Retained scalar contains references.");
                }
            }
        }

        /// <summary>
        /// Checks that a dictionary type has ten instance fields and an _entries array whose
        /// element holds two int fields followed by the key and value types, and that an entry's
        /// rounded size is within the bound. For example, ChunkCoord at 12 bytes plus uint at 4
        /// gives (16 + 16 + 7) &amp; -8 = 32, within 48.
        /// </summary>
        private static void RetainedDictionary(
            Type type,
            Type key,
            Type value,
            int upper)
        {
            const BindingFlags instanceFields =
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo entries = type.GetField("_entries", instanceFields);
            if (type.GetFields(instanceFields).Length != 10 ||
                entries == null || !entries.FieldType.IsArray)
            {
                throw new NotSupportedException(
                    "Retained dictionary profile is unqualified.");
            }
            FieldInfo[] entryFields =
                entries.FieldType.GetElementType().GetFields(instanceFields);
            if (entryFields.Length != 4 ||
                entryFields[0].FieldType != typeof(int) ||
                entryFields[1].FieldType != typeof(int) ||
                entryFields[2].FieldType != key ||
                entryFields[3].FieldType != value)
            {
                throw new NotSupportedException(
                    "Retained dictionary entry changed.");
            }
            if (((16L + Marshal.SizeOf(key) + Marshal.SizeOf(value) + 7L) & -8L) > upper)
            {
                throw new NotSupportedException(
                    "Retained entry exceeds its bound.");
            }
        }

        /// <summary>
        /// Bound on a dictionary's slot capacity. Counts below zero or above 131073 throw, zero
        /// needs nothing, and otherwise the result is 3 × count + 7. Before returning, it requires
        /// the runtime's hash prime table to grow strictly, each prime at most 3 × (previous + 1) +
        /// 7, until one reaches 131073. For example, 10 entries give 37.
        /// </summary>
        private static long RetainedCapacity(int count)
        {
            if (count < 0 || count > 131073)
            {
                throw new NotSupportedException(
                    "Retained collection exceeds qualified range.");
            }
            if (count == 0)
            {
                return 0L;
            }
            int[] primes = typeof(object).Assembly
                .GetType("System.Collections.HashHelpers")
                ?.GetField(
                    "primes",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(null) as int[];
            if (primes == null)
            {
                throw new NotSupportedException(
                    "Retained prime table is unavailable.");
            }
            int previous = 0;
            bool reached = false;
            foreach (int prime in primes)
            {
                if (prime <= previous ||
                    prime > 3L * (previous + 1L) + 7L)
                {
                    throw new NotSupportedException(
                        "Retained prime bound changed.");
                }
                if (prime >= 131073)
                {
                    reached = true;
                    break;
                }
                previous = prime;
            }
            if (!reached)
            {
                throw new NotSupportedException(
                    "Retained prime range is unqualified.");
            }
            return checked(3L * count + 7L);
        }

        /// <summary>
        /// Requires equal owner, revision, slot counts and selected slot, and then every slot stack
        /// equal; a matching revision alone does not count.
        /// </summary>
        private static bool SameCaptureInventory(
            InventorySnapshot left,
            InventorySnapshot right)
        {
            if (left.Owner != right.Owner ||
                left.Revision != right.Revision ||
                left.SlotCount != right.SlotCount ||
                left.HotbarSlotCount != right.HotbarSlotCount ||
                left.SelectedHotbarSlot != right.SelectedHotbarSlot)
            {
                return false;
            }
            for (int i = 0; i < left.SlotCount; i++)
            {
                if (left.GetSlot(i) != right.GetSlot(i))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the delegate's squared distance against the square of the range; null, NaN,
        /// infinite and negative values fail. For example, range 5 allows up to 25, so 24.5 passes
        /// and 25.01 fails.
        /// </summary>
        private bool InRange(
            EntityId actor,
            VoxelAddress anchor,
            double range)
        {
            double? distance = _distance(actor, anchor);
            return distance is double value &&
                !double.IsNaN(value) && !double.IsInfinity(value) &&
                value >= 0.0 &&
                value <= range * range;
        }

        /// <summary>
        /// Checkpoint of both ledgers with the configuration hash and chunk edge; refused while
        /// reconciliation is pending.
        /// </summary>
        public VoxelTemplateCheckpoint CaptureCheckpoint()
        {
            RequireRecoveryOwnerReadable();
            if (_requiresReconciliation)
            {
                throw new InvalidOperationException(
                    "Uncertain template publication requires verified session recovery.");
            }
            return new VoxelTemplateCheckpoint(
                _catalog.ConfigurationHash(),
                _layout.ChunkEdge,
                _receipts.Values,
                _sequences);
        }

        /// <summary>
        /// Loads a checkpoint into a fresh authority. The mutation scope must be entered, no
        /// reconciliation may be pending and both ledgers must be empty; a null checkpoint is
        /// rejected after those checks.
        /// </summary>
        public void RestoreCheckpoint(
            VoxelTemplateCheckpoint checkpoint,
            ulong reservedEntityHighWaterMark)
        {
            using (var mutation = _mutations.EnterMutation())
            {
                if (!mutation.IsEntered ||
                    _requiresReconciliation ||
                    _receipts.Count != 0 ||
                    _sequences.Count != 0)
                {
                    throw new InvalidOperationException(
                        "Template restore requires a fresh idle authority.");
                }
                if (checkpoint == null)
                {
                    throw new ArgumentNullException(nameof(checkpoint));
                }
                Adopt(checkpoint, reservedEntityHighWaterMark);
            }
        }

        /// <summary>
        /// Replaces the ledgers for a dimension change: a null checkpoint installs empty ledgers,
        /// and any other checkpoint is adopted.
        /// </summary>
        public void ReplaceForDimension(
            VoxelTemplateCheckpoint checkpoint,
            ulong reservedEntityHighWaterMark)
        {
            RequireRecoveryOwnerReadable();
            using (var mutation = _mutations.EnterMutation())
            {
                if (!mutation.IsEntered ||
                    _requiresReconciliation)
                {
                    throw new InvalidOperationException(
                        "Template replacement requires an idle authority.");
                }
                if (checkpoint == null)
                {
                    _receipts =
                        new Dictionary<EntityId, TemplatePlacementReceipt>();
                    _sequences = new Dictionary<EntityId, ulong>();
                    return;
                }
                Adopt(checkpoint, reservedEntityHighWaterMark);
            }
        }

        /// <summary>
        /// Validates the checkpoint policy and every entry into new dictionaries, installing them
        /// only at the end, so any rejection leaves the current ledgers untouched. Duplicate keys
        /// make Dictionary.Add throw ArgumentException.
        /// </summary>
        private void Adopt(
            VoxelTemplateCheckpoint checkpoint,
            ulong reservedEntityHighWaterMark)
        {
            checkpoint.ValidatePolicy(_catalog, _layout);
            var receipts = new Dictionary<EntityId, TemplatePlacementReceipt>();
            var sequences = new Dictionary<EntityId, ulong>();
            foreach (var sequence in checkpoint.Sequences)
            {
                // Every sequence owner must be an entity at or below the reserved high-water mark
                // and must have an inventory.
                if (sequence.Key.Value > reservedEntityHighWaterMark ||
                    !_inventories.TryGetSnapshot(
                        sequence.Key,
                        out _))
                {
                    throw new ArgumentException(
                        "Missing staged template owner or allocator reservation.");
                }
                sequences.Add(sequence.Key, sequence.Value);
            }
            foreach (var receipt in checkpoint.Receipts)
            {
                // A receipt id must be within the reservation and must not own an inventory. It
                // must name a catalog item whose profile matches, and its anchor and turns must
                // yield valid addresses.
                if (receipt.Id.Value > reservedEntityHighWaterMark ||
                    _inventories.TryGetSnapshot(
                        receipt.Id,
                        out _) ||
                    !_catalog.TryGet(
                        receipt.Item,
                        out VoxelTemplateUseDefinition definition) ||
                    definition.Profile != receipt.Profile ||
                    !VoxelTemplatePlacement.HasValidExplicitAddresses(
                        _layout,
                        definition.Footprint,
                        receipt.Anchor,
                        receipt.QuarterTurns))
                {
                    throw new ArgumentException(
                        "Invalid template receipt content/entity reservation.");
                }
                receipts.Add(receipt.Id, receipt);
            }
            _receipts = receipts;
            _sequences = sequences;
        }
    }
}
