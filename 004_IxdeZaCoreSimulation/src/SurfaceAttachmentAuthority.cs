/*
 * Tracks surface attachments by target voxel and changes them only through guarded transactions.
 * Place consumes one selected hotbar item, unless the actor is creative, and adds an attachment.
 * Recover refunds a consumed item to its owner and removes the attachment. RetireUnsupported and
 * SweepUnsupported remove attachments whose support face is gone, dropping consumed items into a
 * DroppedItemStore. Each change is worked out on copies, checked again after any callback, and
 * then committed by swapping in new dictionaries. Because installed dictionaries are never changed
 * in place, Capture, the sweep enumerator and checkpoints can rely on their reference identity.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    public sealed class SurfaceAttachmentAuthority
    {
        /// <summary>
        /// Live inventories; transactions read snapshots from here and commit by restoring a whole
        /// snapshot.
        /// </summary>
        private readonly InventoryStore _inventories;
        private readonly IEntityIdAllocator _ids;
        private readonly FrozenSurfaceAttachmentCatalog _catalog;
        private readonly ISurfaceAttachmentReadView _view;
        private readonly VoxelGridLayout _layout;
        /// <summary>
        /// Returns a squared distance from actor to cell, or null when none is known; callers
        /// compare it with Range squared.
        /// </summary>
        private readonly Func<EntityId, VoxelAddress, double?> _distance;
        private readonly Func<EntityId, bool> _creative;
        /// <summary>
        /// Shared gate: every public mutator enters it first and refuses or throws when it reports
        /// mutations reserved.
        /// </summary>
        private readonly StoreMutationReservation _mutations = new StoreMutationReservation();
        /// <summary>
        /// Optional; when null, Recover is refused, and so is retiring any attachment whose item
        /// was consumed.
        /// </summary>
        private readonly FrozenItemCatalog _recoveryItems;
        /// <summary>
        /// Copy-on-write: a commit assigns a new dictionary and never edits the one already
        /// installed, so a reference change means the contents changed.
        /// </summary>
        private Dictionary<VoxelAddress, SurfaceAttachmentObject> _objects =
            new Dictionary<VoxelAddress, SurfaceAttachmentObject>();
        /// <summary>
        /// Highest accepted sequence per actor; a new request must be strictly greater.
        /// </summary>
        private Dictionary<EntityId, ulong> _sequences = new Dictionary<EntityId, ulong>();
        /// <summary>
        /// Reentrancy flag, set while a transaction or support read is running so that callbacks
        /// cannot start a nested change.
        /// </summary>
        private bool _executing;
        /// <summary>
        /// Enumerator kept between sweeps so scanning resumes where the last call stopped; null
        /// means the next sweep starts over.
        /// </summary>
        private IEnumerator<SurfaceAttachmentObject> _sweepRows;
        private bool _hasSweepTick;
        private ulong _lastSweepTick;

        public SurfaceAttachmentAuthority(InventoryStore inventories, IEntityIdAllocator ids,
            FrozenSurfaceAttachmentCatalog catalog, ISurfaceAttachmentReadView view,
            VoxelGridLayout layout, Func<EntityId, VoxelAddress, double?> distanceSquared,
            Func<EntityId, bool> creativeAuthorization, FrozenItemCatalog recoveryItems = null)
        {
            _inventories = inventories ?? throw new ArgumentNullException(nameof(inventories));
            _ids = ids ?? throw new ArgumentNullException(nameof(ids));
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _layout = layout ?? throw new ArgumentNullException(nameof(layout));
            _distance = distanceSquared ?? throw new ArgumentNullException(nameof(distanceSquared));
            _creative = creativeAuthorization ?? throw new ArgumentNullException(nameof(creativeAuthorization));
            _recoveryItems = recoveryItems;
        }

        /// <summary>
        /// Cache for Capture, valid only while _capturedObjects is the same instance as _objects.
        /// </summary>
        private IReadOnlyList<SurfaceAttachmentObject> _capturedRows;
        private Dictionary<VoxelAddress, SurfaceAttachmentObject> _capturedObjects;

        /// <summary>
        /// Rebuilds the sorted list only when _objects has been swapped since the last call;
        /// otherwise it returns the cached read-only list, ordered by Id.
        /// </summary>
        public IReadOnlyList<SurfaceAttachmentObject> Capture()
        {
            if (!ReferenceEquals(_capturedObjects, _objects))
            {
                var rows = new SurfaceAttachmentObject[_objects.Count];
                _objects.Values.CopyTo(rows, 0);
                Array.Sort(rows, (left, right) => left.Id.CompareTo(right.Id));
                _capturedRows = Array.AsReadOnly(rows);
                _capturedObjects = _objects;
            }
            return _capturedRows;
        }

        /// <summary>
        /// Binding is by reference identity, not by equal contents.
        /// </summary>
        public bool IsBoundTo(InventoryStore inventories) => ReferenceEquals(_inventories, inventories);
        public bool IsBoundTo(InventoryStore inventories, IEntityIdAllocator entities)
            => ReferenceEquals(_inventories, inventories) && ReferenceEquals(_ids, entities);
        /// <summary>
        /// Unknown actors report 0, which is why a sequence of 0 is always rejected.
        /// </summary>
        public ulong LastAcceptedSequence(EntityId actor) =>
            _sequences.TryGetValue(actor, out ulong last) ? last : 0UL;

        public bool TryReserveMutations(out IDisposable reservation) =>
            _mutations.TryReserve(out reservation);

        /// <summary>
        /// Entry point that checks the gate and the reentrancy flag, then runs PlaceCore with
        /// _executing set. The flag is cleared in finally even if PlaceCore throws.
        /// </summary>
        public InventoryTransactionResult Place(EntityId actor, ulong sequence, uint inventoryRevision,
            int selectedSlot, VoxelAddress support, VoxelHitFace face)
        {
            using (var mutation = _mutations.EnterMutation())
            {
                if (!mutation.IsEntered)
                {
                    return Reject(InventoryTransactionStatus.NotReady,
                        "Attachment mutations are reserved.");
                }
                if (_executing)
                {
                    return Reject(InventoryTransactionStatus.Conflict, "Reentrant placement.");
                }
                _executing = true;
                try
                {
                    return PlaceCore(actor, sequence, inventoryRevision, selectedSlot, support, face);
                }
                finally { _executing = false; }
            }
        }

        private InventoryTransactionResult PlaceCore(EntityId actor, ulong sequence,
            uint revision, int slot, VoxelAddress support, VoxelHitFace face)
        {
            // Checks run from cheap identity checks to callbacks; every rejection returns before
            // any state is touched.
            if (!actor.IsValid || sequence == 0) return Reject(InventoryTransactionStatus.Invalid, "Invalid actor/sequence.");
            if (_sequences.TryGetValue(actor, out ulong last) && sequence <= last) return Reject(InventoryTransactionStatus.Conflict, "Stale placement sequence.");
            if (!_inventories.TryGetSnapshot(actor, out InventorySnapshot snapshot)) return Reject(InventoryTransactionStatus.NotFound, "Inventory missing.");
            // The caller must quote the current revision and selected slot, so a request built on
            // an older inventory view fails.
            if (snapshot.Revision != revision || slot != snapshot.SelectedHotbarSlot) return Reject(InventoryTransactionStatus.Conflict, "Inventory selection changed.");
            ItemStack selected = snapshot.GetSlot(slot);
            if (selected.IsEmpty || !_catalog.TryGet(selected.Item, out SurfaceAttachmentDefinition definition)) return Reject(InventoryTransactionStatus.Invalid, "Selected item cannot attach.");
            double? distance = _distance(actor, support);
            // Range is compared squared: with Range 5 the limit is 25, so 24.0 passes and 26.0
            // fails. A null, NaN or negative distance is also refused.
            if (!distance.HasValue || double.IsNaN(distance.Value) || distance.Value < 0 ||
                distance.Value > definition.Range * definition.Range)
                return Reject(InventoryTransactionStatus.Invalid, "Actor or target out of range.");

            bool creative = _creative(actor);
            // Removal runs on a scratch store seeded from the snapshot, so the live inventory
            // stays unchanged until commit.
            var inventory = new InventoryStore();
            inventory.RestoreExact(snapshot);
            // In creative mode nothing is removed and the commit writes the unchanged snapshot
            // back.
            InventorySnapshot consumed = snapshot;
            if (!creative && !inventory.TryRemoveFromSlot(actor, revision, slot, selected.Item, 1, out consumed, out _))
                return Reject(InventoryTransactionStatus.Conflict, "Cannot consume selected item.");

            var prepared = default(SurfaceAttachmentPlan);
            if (SurfaceAttachmentPlacement.TryPlan(_view, _layout, support, face,
                definition.Faces, ref prepared) != AttachmentPlacementStatus.Ready ||
                _objects.ContainsKey(prepared.Target))
                return Reject(InventoryTransactionStatus.BackendRejected, "Attachment position unavailable.");
            // The new ID must not collide with the actor or with any existing attachment ID.
            EntityId id = _ids.Allocate();
            if (!id.IsValid || id == actor || HasAttachmentId(id))
                return Reject(InventoryTransactionStatus.BackendRejected, "Allocator returned an invalid/duplicate ID.");
            // Support may change during callback-owned allocation; re-check before commit.
            if (SurfaceAttachmentPlacement.TryPlan(_view, _layout, support, face,
                definition.Faces, ref prepared) != AttachmentPlacementStatus.Ready ||
                _objects.ContainsKey(prepared.Target))
                return Reject(InventoryTransactionStatus.BackendRejected, "Attachment support changed.");
            // Allocation and planning may run outside code, so the live inventory is re-read and
            // must still match revision, slot and stack exactly.
            if (!_inventories.TryGetSnapshot(actor, out InventorySnapshot liveInventory) ||
                liveInventory.Revision != revision || liveInventory.SelectedHotbarSlot != slot ||
                liveInventory.GetSlot(slot) != selected)
                return Reject(InventoryTransactionStatus.Conflict, "Inventory changed during preparation.");

            // New maps are built first and assigned last, so a throw before the assignments leaves
            // the old state whole.
            var next = new Dictionary<VoxelAddress, SurfaceAttachmentObject>(_objects)
            {
                [prepared.Target] = new SurfaceAttachmentObject(id, actor, definition.ItemKey,
                    prepared, creative ? SurfaceAttachmentDebit.NotConsumed : SurfaceAttachmentDebit.Consumed)
            };
            // The sequence is recorded only on success; a rejected request can be retried with the
            // same sequence.
            var sequences = new Dictionary<EntityId, ulong>(_sequences) { [actor] = sequence };
            var accepted = InventoryTransactionResult.Accept(null, default, consumed);
            _inventories.RestoreExact(consumed);
            _objects = next;
            _sequences = sequences;
            return accepted;
        }

        /// <summary>
        /// Linear scan, because _objects is keyed by target voxel, not by ID.
        /// </summary>
        private SurfaceAttachmentObject FindAttachmentRow(EntityId objectId)
        {
            foreach (var candidate in _objects.Values)
            {
                if (candidate.Id == objectId) return candidate;
            }
            return null;
        }
        private bool HasAttachmentId(EntityId id) => FindAttachmentRow(id) != null;
        private static InventoryTransactionResult Reject(InventoryTransactionStatus status, string reason)
            => InventoryTransactionResult.Reject(status, reason, null);

        /// <summary>
        /// Not gated by the mutation gate; it only refuses while a transaction is running.
        /// </summary>
        public SurfaceAttachmentCheckpoint CaptureCheckpoint()
        {
            if (_executing) throw new InvalidOperationException("Capture requires an idle authority.");
            return new SurfaceAttachmentCheckpoint(_catalog.ConfigurationHash(), _layout.ChunkEdge,
                _objects.Values, _sequences);
        }

        /// <summary>
        /// Allowed only into an empty authority; use ReplaceForDimension to overwrite existing
        /// contents.
        /// </summary>
        public void RestoreCheckpoint(SurfaceAttachmentCheckpoint checkpoint, ulong reservedEntityHighWaterMark)
        {
            using (var mutation = _mutations.EnterMutation())
            {
                if (!mutation.IsEntered)
                {
                    throw new InvalidOperationException("Attachment mutations are reserved.");
                }
                if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));
                if (_executing || _objects.Count != 0 || _sequences.Count != 0)
                {
                    throw new InvalidOperationException("Restore requires a fresh, idle authority.");
                }
                Adopt(checkpoint, reservedEntityHighWaterMark);
            }
        }

        /// <summary>
        /// A null checkpoint clears all attachments and sequences; otherwise Adopt validates and
        /// installs the checkpoint.
        /// </summary>
        public void ReplaceForDimension(SurfaceAttachmentCheckpoint checkpoint, ulong reservedEntityHighWaterMark)
        {
            using (var mutation = _mutations.EnterMutation())
            {
                if (!mutation.IsEntered)
                {
                    throw new InvalidOperationException("Attachment mutations are reserved.");
                }
                if (_executing) throw new InvalidOperationException("Replacement requires an idle authority.");
                if (checkpoint != null) { Adopt(checkpoint, reservedEntityHighWaterMark); return; }
                _objects = new Dictionary<VoxelAddress, SurfaceAttachmentObject>();
                _sequences = new Dictionary<EntityId, ulong>();
            }
        }

        /// <summary>
        /// Validates everything into fresh maps and assigns them only at the end, so a throw leaves
        /// the current state as it was.
        /// </summary>
        private void Adopt(SurfaceAttachmentCheckpoint checkpoint, ulong reservedEntityHighWaterMark)
        {
            // A checkpoint is accepted only under the same catalog configuration hash and chunk
            // edge it was captured with.
            if (checkpoint.ConfigurationHash != _catalog.ConfigurationHash() ||
                checkpoint.ChunkEdge != _layout.ChunkEdge)
                throw new ArgumentException("Attachment policy/grid configuration changed.", nameof(checkpoint));
            var sequences = new Dictionary<EntityId, ulong>();
            foreach (var pair in checkpoint.Sequences)
            {
                // Each sequence owner must lie within the allocator reservation and have a staged
                // inventory.
                if (pair.Key.Value > reservedEntityHighWaterMark ||
                    !_inventories.TryGetSnapshot(pair.Key, out _))
                    throw new ArgumentException("Missing staged owner or allocator reservation.", nameof(checkpoint));
                sequences.Add(pair.Key, pair.Value);
            }
            var objects = new Dictionary<VoxelAddress, SurfaceAttachmentObject>();
            foreach (var row in checkpoint.Objects)
            {
                // Attachment IDs must be reserved but must not belong to an inventory owner. Their
                // face must be allowed by the definition's face mask; face 2, for example, tests
                // bit 1 << 2 = 4.
                if (row.Id.Value > reservedEntityHighWaterMark || _inventories.TryGetSnapshot(row.Id, out _) ||
                    !_catalog.TryGet(row.ItemKey, out var row_definition) ||
                    ((byte)row_definition.Faces & (byte)(1 << (int)row.Face)) == 0)
                {
                    throw new ArgumentException("Invalid attachment content/entity reservation.", nameof(checkpoint));
                }
                // Two rows with the same target make Dictionary.Add throw ArgumentException.
                objects.Add(row.Target, row);
            }
            _objects = objects;
            _sequences = sequences;
        }

        /// <summary>
        /// Same gate and reentrancy pattern as Place. With requireUnsupported, recovery succeeds
        /// only once the support face is gone.
        /// </summary>
        public InventoryTransactionResult Recover(EntityId actor, ulong sequence, uint inventoryRevision,
            EntityId objectId, bool requireUnsupported = false)
        {
            using (var mutation = _mutations.EnterMutation())
            {
                if (!mutation.IsEntered)
                {
                    return Reject(InventoryTransactionStatus.NotReady,
                        "Attachment mutations are reserved.");
                }
                if (_executing) return Reject(InventoryTransactionStatus.Conflict, "Reentrant attachment transaction.");
                _executing = true;
                try { return RecoverCore(actor, sequence, inventoryRevision, objectId, requireUnsupported); }
                finally { _executing = false; }
            }
        }

        private InventoryTransactionResult RecoverCore(EntityId actor, ulong sequence, uint revision,
            EntityId objectId, bool requireUnsupported = false)
        {
            if (!actor.IsValid || !objectId.IsValid || sequence == 0)
                return Reject(InventoryTransactionStatus.Invalid, "Invalid recovery identity/sequence.");
            if (_sequences.TryGetValue(actor, out ulong last) && sequence <= last)
                return Reject(InventoryTransactionStatus.Conflict, "Stale attachment sequence.");
            var row = FindAttachmentRow(objectId);
            if (row == null) return Reject(InventoryTransactionStatus.NotFound, "Attachment missing.");
            // Only the owner may recover, and only when it is known whether the item was consumed.
            if (row.Owner != actor || row.Debit == SurfaceAttachmentDebit.Unknown)
                return Reject(InventoryTransactionStatus.Invalid, "Owner or debit provenance unavailable.");
            if (!_inventories.TryGetSnapshot(actor, out InventorySnapshot snapshot))
                return Reject(InventoryTransactionStatus.NotFound, "Inventory missing.");
            if (snapshot.Revision != revision) return Reject(InventoryTransactionStatus.Conflict, "Inventory changed.");
            // The refund stack needs the item resolved through the catalog and an entry in the
            // recovery item catalog for its maximum stack size.
            if (!_catalog.TryGet(row.ItemKey, out SurfaceAttachmentDefinition definition) ||
                _recoveryItems == null || !_catalog.TryResolve(row.ItemKey, out ContentHandle stackItem) ||
                !_recoveryItems.TryGet(stackItem, out ItemCatalogEntry entry))
                return Reject(InventoryTransactionStatus.Invalid, "Recovery item policy unavailable.");
            double? distance = _distance(actor, row.Support);
            if (!distance.HasValue || double.IsNaN(distance.Value) || distance.Value < 0 ||
                distance.Value > definition.Range * definition.Range)
                return Reject(InventoryTransactionStatus.Invalid, "Actor or attachment out of range.");

            var inventory = new InventoryStore();
            inventory.RestoreExact(snapshot);
            InventorySnapshot next = snapshot;
            // A refund is computed only for consumed items; creative placements are removed with
            // no item returned.
            if (row.Debit == SurfaceAttachmentDebit.Consumed &&
                !inventory.TryAdd(actor, revision, new ItemStack(stackItem, 1),
                    entry.MaximumStack, out next, out _))
                return Reject(InventoryTransactionStatus.BackendRejected, "Refund cannot fit; attachment retained.");

            // Support is read after the refund check and before the live inventory re-check, since
            // the read may call out.
            if (!TryReadSupport(row.Support, out var supportFaces) ||
                requireUnsupported && (supportFaces & (AttachmentFaces)(1 << (int)row.Face)) != 0)
                return Reject(InventoryTransactionStatus.BackendRejected, "Support state unavailable or still supported.");
            // Recovery does not depend on a selected slot, so the whole inventory is compared with
            // the snapshot it started from.
            if (!_inventories.TryGetSnapshot(actor, out InventorySnapshot liveInventory) ||
                liveInventory.Revision != revision ||
                liveInventory.SelectedHotbarSlot != snapshot.SelectedHotbarSlot ||
                liveInventory.HotbarSlotCount != snapshot.HotbarSlotCount ||
                !SlotsEqual(liveInventory.Slots, snapshot.Slots))
            {
                return Reject(InventoryTransactionStatus.Conflict, "Inventory changed during recovery.");
            }
            var objects = new Dictionary<VoxelAddress, SurfaceAttachmentObject>(_objects);
            objects.Remove(row.Target);
            var sequences = new Dictionary<EntityId, ulong>(_sequences) { [actor] = sequence };
            var accepted = InventoryTransactionResult.Accept(null, default, next);
            _inventories.RestoreExact(next);
            _objects = objects;
            _sequences = sequences;
            return accepted;
        }

        /// <summary>
        /// Element-wise comparison with the stack type's != operator; the same instance counts as
        /// equal, and a null list or a length mismatch does not.
        /// </summary>
        private static bool SlotsEqual(IReadOnlyList<ItemStack> left, IReadOnlyList<ItemStack> right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.Count != right.Count) return false;
            for (int index = 0; index < left.Count; index++) if (left[index] != right[index]) return false;
            return true;
        }

        /// <summary>
        /// maximumDropCount is checked only after the gate is entered; a reserved gate returns
        /// NotReady even when the count is invalid.
        /// </summary>
        public InventoryTransactionResult RetireUnsupported(EntityId objectId, DroppedItemStore drops, int maximumDropCount = int.MaxValue)
        {
            using (var mutation = _mutations.EnterMutation())
            {
                if (!mutation.IsEntered)
                {
                    return Reject(InventoryTransactionStatus.NotReady,
                        "Attachment mutations are reserved.");
                }
                if (maximumDropCount <= 0) throw new ArgumentOutOfRangeException(nameof(maximumDropCount));
                if (_executing) return Reject(InventoryTransactionStatus.Conflict, "Reentrant attachment transaction.");
                _executing = true;
                try { return RetireUnsupportedCore(FindAttachmentRow(objectId), drops, maximumDropCount); }
                finally { _executing = false; }
            }
        }
        /// <summary>
        /// Shared by RetireUnsupported and the sweep; the caller must already have set _executing.
        /// Unlike Place and Recover, it records no sequence.
        /// </summary>
        private InventoryTransactionResult RetireUnsupportedCore(SurfaceAttachmentObject row, DroppedItemStore drops, int maximumDropCount)
        {
            if (row == null) return Reject(InventoryTransactionStatus.NotFound, "Attachment missing.");
            if (row.Debit == SurfaceAttachmentDebit.Unknown)
                return Reject(InventoryTransactionStatus.Invalid, "Debit provenance unavailable.");
            if (!IsKnownUnsupported(row))
                return Reject(InventoryTransactionStatus.BackendRejected, "Support unavailable or still supported.");

            var objects = new Dictionary<VoxelAddress, SurfaceAttachmentObject>(_objects);
            objects.Remove(row.Target);
            // Creative placements are removed outright, with no drop and no ID allocated.
            if (row.Debit == SurfaceAttachmentDebit.NotConsumed)
            {
                var accepted = InventoryTransactionResult.Accept(null, default, null);
                _objects = objects; return accepted;
            }
            // Refused when the store already holds a prepared spawn, is at capacity, or has a
            // revision at ulong.MaxValue, or when the item cannot be resolved for a drop.
            if (drops == null || drops.HasPreparedSpawn || drops.Count >= maximumDropCount ||
                drops.Revision == ulong.MaxValue || _recoveryItems == null ||
                !_catalog.TryResolve(row.ItemKey, out var item) ||
                !_recoveryItems.TryGet(item, out var entry))
                return Reject(InventoryTransactionStatus.BackendRejected, "Drop store or item policy unavailable.");
            // Allocated before preparation; if any later step fails, the allocated ID goes unused.
            EntityId dropId = _ids.Allocate();
            if (!dropId.IsValid || dropId == row.Owner || HasAttachmentId(dropId))
                return Reject(InventoryTransactionStatus.Conflict, "Drop identity collision.");
            // The allocator callback may replace records or reserve/consume IDs; prepare only now.
            if (drops.Count >= maximumDropCount)
                return Reject(InventoryTransactionStatus.BackendRejected, "Drop capacity changed during allocation.");
            // The drop spawns at the attachment's own target voxel.
            if (!drops.TryPrepareSpawn(dropId, new ItemStack(item, 1), row.Target,
                out var prepared))
                return Reject(InventoryTransactionStatus.BackendRejected, "Drop preparation rejected.");
            // Disposing the prepared spawn on an early return discards it. On success it is
            // applied and completed before the attachment map is swapped.
            using (prepared)
            {
                if (!IsKnownUnsupported(row))
                    return Reject(InventoryTransactionStatus.BackendRejected, "Support changed during retirement.");
                var accepted = InventoryTransactionResult.Accept(null, dropId, null);
                prepared.Apply(); prepared.Complete(); _objects = objects; return accepted;
            }
        }

        /// <summary>
        /// Unsupported means the support cell was read and its bit for the attachment's face is
        /// clear; a failed read never counts as unsupported.
        /// </summary>
        private bool IsKnownUnsupported(SurfaceAttachmentObject row) =>
            TryReadSupport(row.Support, out var faces) && ((byte)faces & (1 << (int)row.Face)) == 0;

        /// <summary>
        /// Read-only, but it sets _executing during the read so that a view calling back cannot
        /// start a transaction; while busy it reports Unavailable.
        /// </summary>
        public SurfaceAttachmentSupportState CheckSupport(EntityId objectId)
        {
            if (_executing) return SurfaceAttachmentSupportState.Unavailable;
            var row = FindAttachmentRow(objectId);
            if (row == null) return SurfaceAttachmentSupportState.NotFound;
            _executing = true;
            try
            {
                if (!TryReadSupport(row.Support, out var faces)) return SurfaceAttachmentSupportState.Unavailable;
                return ((byte)faces & (1 << (int)row.Face)) != 0
                    ? SurfaceAttachmentSupportState.Still
                    : SurfaceAttachmentSupportState.Unsupported;
            }
            finally { _executing = false; }
        }

        /// <summary>
        /// Uses the dedicated support read when the view offers it. A value with bit 6 or 7 set is
        /// treated as a failed read.
        /// </summary>
        private bool TryReadSupport(VoxelAddress cell, out AttachmentFaces faces)
        {
            bool read = _view is ISurfaceAttachmentSupportReadView support
                ? support.TryReadSupport(cell, out faces)
                : _view.TryRead(cell, out faces, out _);
            return read && ((byte)faces & 0xC0) == 0;
        }

        /// <summary>
        /// Budgeted pass over attachments that retires the unsupported ones. It scans at most
        /// scanBudget rows and stops early once retirementBudget unsupported rows have been found,
        /// whether or not they could be retired.
        /// </summary>
        public SurfaceAttachmentSweepResult SweepUnsupported(ulong tick, DroppedItemStore drops,
            int scanBudget, int retirementBudget, int maximumDropCount, int maximumPopulation)
        {
            using (var mutation = _mutations.EnterMutation())
            {
                if (!mutation.IsEntered) return default;
                if (drops == null) throw new ArgumentNullException(nameof(drops));
                // An invalid value in any of the four limits is reported under the scanBudget
                // parameter name.
                if (scanBudget <= 0 || retirementBudget <= 0 || maximumDropCount <= 0 || maximumPopulation <= 0)
                    throw new ArgumentOutOfRangeException(nameof(scanBudget));
                // Ticks must strictly increase. The tick is recorded before the prepared-spawn and
                // population checks, so a sweep skipped by those checks still uses up its tick.
                if (_executing || (_hasSweepTick && tick <= _lastSweepTick)) return default;
                _hasSweepTick = true; _lastSweepTick = tick;
                if (drops.HasPreparedSpawn || _objects.Count > maximumPopulation) return default;
                _executing = true;
                int scanned = 0, unsupported = 0, retired = 0;
                try
                {
                    // The enumerator walks the dictionary that was installed when it was created.
                    // Commits swap in new maps instead of editing it, so it stays valid, and rows
                    // added later are first seen after it is exhausted and recreated. With 10 rows
                    // and scanBudget 4, calls scan 4, 4 and 2 rows, and the next call starts
                    // again.
                    _sweepRows ??= _objects.Values.GetEnumerator();
                    while (scanned < scanBudget && unsupported < retirementBudget)
                    {
                        if (!_sweepRows.MoveNext())
                        {
                            _sweepRows.Dispose();
                            _sweepRows = null;
                            break;
                        }
                        scanned++;
                        var row = _sweepRows.Current;
                        // Skips rows already removed or replaced since the enumerator began. It
                        // also skips rows with unknown debit, and consumed rows when the drop
                        // store is full; creative rows are still retired in that case.
                        if (!_objects.TryGetValue(row.Target, out var live) || !ReferenceEquals(row, live) ||
                            row.Debit == SurfaceAttachmentDebit.Unknown ||
                            row.Debit == SurfaceAttachmentDebit.Consumed && drops.Count >= maximumDropCount)
                        { continue; }
                        if (!IsKnownUnsupported(row)) continue;
                        unsupported++;
                        if (RetireUnsupportedCore(row, drops, maximumDropCount).IsAccepted) retired++;
                    }
                    return new SurfaceAttachmentSweepResult(scanned, unsupported, retired);
                }
                finally { _executing = false; }
            }
        }
    }
}
