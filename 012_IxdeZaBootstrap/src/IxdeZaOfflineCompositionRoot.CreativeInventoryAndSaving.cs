/*
 * Runs creative-mode inventory edits (removing items from one slot, emptying the whole inventory)
 * and the manual and background world saves. Each public edit first passes
 * TryBeginCreativeInventoryMutation, which checks the session gates and picks the next operation
 * sequence. It then validates the request and builds a staged snapshot without touching the
 * runtime inventory. CommitCreativeInventoryMutation writes that staged snapshot through the
 * identity session and copies it into the runtime store only when the session reports it
 * published. SaveNow takes one of two paths: an identity-session save, run in the foreground or
 * background, or a save-coordinator save when no identity launch kind is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Core.Network;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot :
        MonoBehaviour, IHotbarView
    {
        #region Creative inventory

        /// <summary>
        /// Removes a quantity of items from one inventory slot as a sequenced creative operation
        /// and commits it together with a full world save.
        /// </summary>
        public IxdeZaPlayerUiSubmissionStatus
            RemoveCreativeItems(int slot, ushort quantity)
        {
            // On failure the out status already carries the reason code, Unavailable,
            // PendingRetry, InvalidGameplayMode or Rejected, and it is returned unchanged.
            if (!TryBeginCreativeInventoryMutation(CreativeOperation.RemoveItems,
                out InventorySnapshot current, out ulong sequence,
                out IxdeZaPlayerUiSubmissionStatus unavailable))
                return unavailable;
            // The slot must lie in [0, SlotCount) of the snapshot, and a zero quantity is refused
            // as a no-op request.
            if (slot < 0 || slot >= current.SlotCount || quantity == 0)
            {
                SetRejectedStatus("Ô hoặc số lượng cần xóa không hợp lệ.");
                return IxdeZaPlayerUiSubmissionStatus.Rejected;
            }
            ItemStack stack = current.GetSlot(slot);
            // Removing more than the stack holds is refused here, so the staged removal below is
            // never asked to go below zero.
            if (stack.IsEmpty || quantity > stack.Quantity)
            {
                SetRejectedStatus("Ô túi đồ không có đủ vật phẩm để xóa.");
                return IxdeZaPlayerUiSubmissionStatus.Rejected;
            }
            // The item must be declared with the Item kind and also be present in the item
            // catalog; failing either check rejects the request.
            ContentDeclaration declaration = _content.GetDeclaration(stack.Item);
            ItemCatalogEntry entry = default;
            if (declaration.Kind != ContentKind.Item || !_itemCatalog.TryGet(stack.Item, ref entry))
            {
                SetRejectedStatus("Vật phẩm trong ô không thuộc catalog đang hoạt động.");
                return IxdeZaPlayerUiSubmissionStatus.Rejected;
            }
            // The removal runs on a fresh store restored from the snapshot, so the runtime
            // _inventories stays untouched until the commit publishes.
            InventoryStore staging = new InventoryStore();
            staging.RestoreExact(current);
            InventorySnapshot staged = default;
            InventoryMutationError error = default;
            // The snapshot revision is passed as the expected revision, so the staging store's
            // revision check runs against the same state that was just validated.
            if (!staging.TryRemoveFromSlot(_actor, current.Revision, slot, stack.Item, quantity,
                out staged, out error))
            {
                SetRejectedStatus("Không thể xóa vật phẩm sáng tạo: " + error + ".");
                return IxdeZaPlayerUiSubmissionStatus.Rejected;
            }
            // The receipt reports what is left in the slot, for example a stack of 10 minus 4
            // gives 6, while removing all 10 empties the slot and reports 0.
            ItemStack remaining = staged.GetSlot(slot);
            ushort remainingQuantity = remaining.IsEmpty ? (ushort)0 : remaining.Quantity;
            // The pre-edit revision becomes the mutation's expected revision, which the commit
            // compares with the session's committed inventory revision.
            CreativeInventoryMutation mutation = CreativeInventoryMutation.RemoveItems(
                _identitySession.Owner, _identitySession.DurableLineage,
                _identitySession.CreativeOperationStreamId, sequence, declaration.Key,
                slot, quantity, current.Revision);
            // The message shows a one-based slot number, so internal slot 0 is reported as slot 1.
            return CommitCreativeInventoryMutation(mutation, staged,
                new CreativeInventoryReceiptResult(staged.Revision, slot, remainingQuantity),
                "Đã xóa " + quantity + " vật phẩm khỏi ô " + (slot + 1) + ".");
        }

        /// <summary>
        /// Clears every slot of the actor's inventory as a sequenced creative operation
        /// and commits it together with a full world save.
        /// </summary>
        public IxdeZaPlayerUiSubmissionStatus
            ClearCreativeInventory()
        {
            if (!TryBeginCreativeInventoryMutation(CreativeOperation.ClearInventory,
                out InventorySnapshot current, out ulong sequence,
                out IxdeZaPlayerUiSubmissionStatus unavailable))
                return unavailable;
            // The scan stops at the first non-empty slot, since one item is enough to make
            // clearing meaningful.
            bool hasItems = false;
            for (int index = 0; index < current.SlotCount; index++)
            {
                if (!current.GetSlot(index).IsEmpty)
                {
                    hasItems = true;
                    break;
                }
            }
            // Clearing an inventory that is already empty is rejected instead of committing an
            // operation that changes nothing.
            if (!hasItems)
            {
                SetRejectedStatus("Túi đồ đã trống.");
                return IxdeZaPlayerUiSubmissionStatus.Rejected;
            }
            // This guard keeps the Revision + 1u below from wrapping past uint.MaxValue.
            if (current.Revision == uint.MaxValue)
            {
                SetRejectedStatus("Revision túi đồ đã cạn.");
                return IxdeZaPlayerUiSubmissionStatus.Rejected;
            }
            // The cleared snapshot is built directly: the revision goes up by one, the hotbar size
            // and selection are kept, and every slot gets a default stack in a new array of the
            // same length.
            InventorySnapshot staged = new InventorySnapshot(current.Owner, current.Revision + 1u,
                current.HotbarSlotCount, current.SelectedHotbarSlot,
                new ItemStack[current.SlotCount]);
            CreativeInventoryMutation mutation = CreativeInventoryMutation.ClearInventory(
                _identitySession.Owner, _identitySession.DurableLineage,
                _identitySession.CreativeOperationStreamId, sequence, current.Revision);
            // The receipt passes -1 as the slot and 0 as the remaining quantity because no single
            // slot is involved.
            return CommitCreativeInventoryMutation(mutation, staged,
                new CreativeInventoryReceiptResult(staged.Revision, -1, 0),
                "Đã xóa toàn bộ túi đồ sáng tạo.");
        }

        /// <summary>
        /// Verifies the active typed launch, session, frozen pack/catalog snapshots, gameplay
        /// mode and inventory authority before a command can influence a durable state transition.
        /// </summary>
        private bool
            TryBeginCreativeInventoryMutation(
                CreativeOperation operation,
                out InventorySnapshot current,
                out ulong sequence,
                out IxdeZaPlayerUiSubmissionStatus unavailable)
        {
            // All out values are set first so every early return leaves them defined, and
            // Unavailable is the default reported for the authority and snapshot failures.
            current = null;
            sequence = 0UL;
            unavailable = IxdeZaPlayerUiSubmissionStatus.Unavailable;
            // A creative publication still pending blocks new edits and is reported as
            // PendingRetry, so the caller can try again.
            if (RejectPendingCreativePublication())
            {
                unavailable = IxdeZaPlayerUiSubmissionStatus.PendingRetry;
                return false;
            }
            if (!HasCreativeInventoryAuthority()) return false;
            // The policy is always asked with every capability granted, so only the selected mode
            // and the operation decide the outcome.
            CreativeModeDecision decision = CreativeModePolicy.Evaluate(_selectedGameplayMode, CreativeCapabilities.All, operation);
            if (decision != CreativeModeDecision.Accepted)
            {
                unavailable = IxdeZaPlayerUiSubmissionStatus.InvalidGameplayMode;
                return false;
            }
            // Projectiles still in flight block the edit, and so do drops that have not been
            // persisted.
            if (_abilityProjectiles != null && _abilityProjectiles.ActiveCount > 0)
            {
                SetRejectedStatus("Hãy chờ phép đang bay kết thúc trước khi thay đổi túi đồ sáng tạo.");
                unavailable = IxdeZaPlayerUiSubmissionStatus.Rejected;
                return false;
            }
            if (HasUnpersistedDrops)
            {
                SetRejectedStatus("Hãy nhặt drop trước khi thay đổi túi đồ sáng tạo.");
                unavailable = IxdeZaPlayerUiSubmissionStatus.Rejected;
                return false;
            }
            // Failing to read the actor's snapshot returns the default Unavailable status.
            if (!_inventories.TryGetSnapshot(_actor, out current)) return false;
            // At ulong.MaxValue there is no next sequence, and this guard also keeps the + 1UL
            // below from wrapping.
            if (_identitySession.CreativeCommittedHighWater == ulong.MaxValue)
            {
                SetRejectedStatus("Operation stream sáng tạo đã cạn sequence.");
                unavailable = IxdeZaPlayerUiSubmissionStatus.Rejected;
                return false;
            }
            // The sequence is one past the committed high-water mark. This method does not advance
            // that mark.
            sequence = _identitySession.CreativeCommittedHighWater + 1UL;
            return true;
        }

        /// <summary>
        /// Authority needs a ready runtime with an admitted identity session whose actor is the
        /// local actor, Creative as both the selected mode and the session mode, and the inventory,
        /// catalog and content services all present.
        /// </summary>
        private bool HasCreativeInventoryAuthority()
        {
            return IsReady &&
                _identityLaunchKind.HasValue &&
                _identitySession != null &&
                _identitySession.IsAdmitted &&
                _selectedGameplayMode == WorldGameplayMode.Creative &&
                _identitySession.Mode == WorldGameplayMode.Creative &&
                _identitySession.Actor == _actor &&
                _inventories != null &&
                _itemCatalog != null &&
                _content != null;
        }

        /// <summary>
        /// Commits the staged inventory through a full identity save and applies it to the
        /// runtime inventory when the session publishes it.
        /// </summary>
        private IxdeZaPlayerUiSubmissionStatus
            CommitCreativeInventoryMutation(
                CreativeInventoryMutation mutation,
                InventorySnapshot staged,
                CreativeInventoryReceiptResult result,
                string successMessage)
        {
            try
            {
                // Any running background save is drained first, so the session's committed
                // revision is current before it is compared below.
                DrainBackgroundSave();
                // When the snapshot revision differs from what the session has committed, a full
                // save runs first so the expected revision can match. If that save fails, the
                // result is Rejected while the session stays admitted and Unavailable otherwise.
                if (mutation.ExpectedInventoryRevision !=
                    _identitySession.CommittedInventoryRevision && !SaveNow())
                {
                    return _identitySession != null &&
                        _identitySession.IsAdmitted ?
                        IxdeZaPlayerUiSubmissionStatus.Rejected :
                        IxdeZaPlayerUiSubmissionStatus.Unavailable;
                }
                // With no ability authority, an empty actor list is used instead of capturing.
                IReadOnlyList<AbilityActorRuntimeSnapshot> actors =
                    _abilityAuthority == null ? Array.Empty<AbilityActorRuntimeSnapshot>() : _abilityAuthority.CaptureActors();
                EnsureIdentityRuntimeAbilityScope(actors, null);
                // An ability capture failure is reported with the projectile-not-ready status and
                // returns Unavailable without committing.
                if (!TryCaptureIdentityAbility(out AbilitySaveImage ability, out string abilityError))
                {
                    SetTimedProjectileSaveNotReadyStatus();
                    return IxdeZaPlayerUiSubmissionStatus.Unavailable;
                }
                // The inventory image is captured from the runtime stores, and the actor's entry
                // is then swapped for the staged snapshot.
                InventorySaveImage inventory = ReplaceIdentityInventory(
                    CaptureIdentityInventory(null), staged);
                WorldSaveCapturePackage capture = _identitySession.PrepareCapture(
                    VoxelCallers, _chunkRevisions,
                    ChunkPayloadFlags.Block | ChunkPayloadFlags.Light, _farmingAuthority);
                OfflineCreativeInventoryCommitResult committed =
                    _identitySession.CommitCreativeInventoryMutation(
                        mutation, capture, inventory, CaptureIdentityProgression(null), ability, _chunkRevisions, result);
                // SaveGeneration follows the session's generation whether or not the mutation was
                // published.
                SaveGeneration = _identitySession.Generation;
                // Only a published commit copies the staged snapshot into the runtime store.
                // Otherwise the view is refreshed from the unchanged runtime inventory.
                if (committed.Published)
                {
                    _inventories.RestoreExact(staged);
                    ApplyInventory(staged);
                }
                else RefreshInventory();
                _statusMessage = successMessage + " Đã lưu generation " +
                    SaveGeneration + ".";
                _playerNotification = new IxdeZaUiMessage(
                    BuiltInLocalizationKeys.SubmissionAccepted,
                    IxdeZaUiMessageSeverity.Info);
                return IxdeZaPlayerUiSubmissionStatus.Accepted;
            }
            catch (Exception exception)
            {
                // Exceptions become a status rather than propagating. A session that exists but is
                // not admitted fails startup, and the return is Unavailable when the session is
                // null or not admitted, Rejected otherwise.
                string reason = "Creative inventory thất bại: " +
                    exception.GetType().Name + ": " + exception.Message;
                IxdeZaAllocatorFailureDiagnostics.NotifyFailure(exception);
                if (_identitySession != null && !_identitySession.IsAdmitted)
                    FailRuntimeStartup(reason, -1);
                else SetRejectedStatus(reason);
                return _identitySession == null || !_identitySession.IsAdmitted ?
                    IxdeZaPlayerUiSubmissionStatus.Unavailable :
                    IxdeZaPlayerUiSubmissionStatus.Rejected;
            }
        }

        /// <summary>
        /// Rebuilds the inventory list in its original order, replacing every entry whose owner
        /// matches the replacement. It throws when no entry matches, and carries the header and
        /// equipment over as they are.
        /// </summary>
        private static InventorySaveImage
            ReplaceIdentityInventory(
                InventorySaveImage image,
                InventorySnapshot replacement)
        {
            List<InventorySnapshot> inventories =
                new List<InventorySnapshot>(image.Inventories.Count);
            bool found = false;
            for (int index = 0; index < image.Inventories.Count; index++)
            {
                InventorySnapshot candidate = image.Inventories[index];
                if (candidate.Owner == replacement.Owner)
                {
                    inventories.Add(replacement);
                    found = true;
                }
                else inventories.Add(candidate);
            }
            if (!found)
                throw new InvalidOperationException("Không tìm thấy inventory owner cần stage.");
            return new InventorySaveImage(image.Header, inventories, image.Equipments);
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true when the drop store has entries
        /// or a prepared spawn, or when any drop views exist, even if _drops is null.
        /// </summary>
        private bool HasUnpersistedDrops =>
            _drops != null && (_drops.Count > 0 || _drops.HasPreparedSpawn) ||
            _dropViews.Count > 0;

        #endregion

        #region Saving

        public bool SaveNow()
        { return SaveNow(false); }

        private bool SaveNow(bool background)
        {
            // A foreground save waits for any background save to finish, while a background
            // request is refused if one is already running.
            if (!background) DrainBackgroundSave();
            else if (_backgroundSave != null) return false;
            if (!CheckGenerationHealth()) return false;
            if (!IsReady) return false;
            if (RejectPendingCreativePublication()) return false;
            if (HasGenerationWorkInProgress())
            {
                SetRejectedStatus("Đang hoàn tất sinh công trình thế giới. Hãy lưu lại sau khi generation hoàn tất.");
                _playerNotification = new IxdeZaUiMessage(
                    BuiltInLocalizationKeys.SubmissionRejected,
                    IxdeZaUiMessageSeverity.Warning);
                return false;
            }
            // An identity launch needs an admitted session, and a launch without an identity kind
            // needs the save coordinator.
            if (_identityLaunchKind.HasValue && (_identitySession == null || !_identitySession.IsAdmitted))
                return false;
            if (!_identityLaunchKind.HasValue && _saveCoordinator == null) return false;
            if (_abilityProjectiles != null && _abilityProjectiles.ActiveCount > 0)
            {
                SetRejectedStatus("Hãy chờ phép đang bay kết thúc trước khi lưu.");
                _playerNotification = new IxdeZaUiMessage(
                    BuiltInLocalizationKeys.SubmissionRejected,
                    IxdeZaUiMessageSeverity.Warning);
                return false;
            }
            // A prepared drop spawn blocks both paths, but other unpersisted drops block only the
            // path without an identity launch kind.
            if (_drops != null && _drops.HasPreparedSpawn ||
                (!_identityLaunchKind.HasValue && HasUnpersistedDrops))
            {
                SetRejectedStatus("Hãy nhặt drop trước khi lưu để không mất entity chưa được persist.");
                _playerNotification = new IxdeZaUiMessage(
                    BuiltInLocalizationKeys.SaveBlockedPendingDrops,
                    IxdeZaUiMessageSeverity.Warning);
                return false;
            }
            try
            {
                if (_identityLaunchKind.HasValue)
                {
                    IReadOnlyList<AbilityActorRuntimeSnapshot> abilityActors =
                        _abilityAuthority == null ? Array.Empty<AbilityActorRuntimeSnapshot>() :
                        _abilityAuthority.CaptureActors();
                    EnsureIdentityRuntimeAbilityScope(
                        abilityActors,
                        null);
                    if (!TryCaptureIdentityAbility(out AbilitySaveImage abilityImage,
                        out string abilityError))
                    {
                        SetTimedProjectileSaveNotReadyStatus();
                        return false;
                    }
                    WorldSaveCapturePackage capture = _identitySession.PrepareCapture(VoxelCallers,
                        _chunkRevisions, ChunkPayloadFlags.Block | ChunkPayloadFlags.Light,
                        _farmingAuthority);
                    // A background save returns true once it has started, not when it finishes.
                    // The handle is kept in _backgroundSave for the drain in later saves, and the
                    // unsaved-edit flag is left set here.
                    if (background)
                    {
                        OfflineWorldReadySession.BackgroundSave saving;
                        if (!_identitySession.TryBeginBackgroundSave(
                            capture,
                            CaptureIdentityInventory(null),
                            CaptureIdentityProgression(null),
                            abilityImage, _chunkRevisions, out saving,
                            gatheringAuthority: _gatheringAuthority)) return false;
                        _backgroundSave = saving;
                        return true;
                    }
                    // The foreground identity save blocks until it returns the new generation,
                    // then clears the unsaved-edit flag and records the generation as saved.
                    SaveGeneration = _identitySession.Save(capture,
                        CaptureIdentityInventory(null), CaptureIdentityProgression(null),
                        abilityImage, _chunkRevisions, gatheringAuthority: _gatheringAuthority);
                    _creativeEditsUnsaved = false;
                    NoteGenerationSaved();
                    _statusMessage = "Đã lưu generation " + SaveGeneration + ".";
                    _playerNotification = new IxdeZaUiMessage(
                        BuiltInLocalizationKeys.SaveCompleted,
                        IxdeZaUiMessageSeverity.Info);
                    return true;
                }
                // Without an identity launch kind, the coordinator overload is chosen by whether
                // an ability authority exists; the longer call also saves formulas, equipment,
                // creatures and agent admission.
                SaveGeneration = _abilityAuthority == null ?
                    _saveCoordinator.Save(_saveBasePath,
                    _activePack.RootManifest.Id, _activePack.RootManifest.Version, _packSetHash,
                    _content, VoxelCallers, _chunkRevisions, _inventories, _progressions,
                    ChunkPayloadFlags.Block | ChunkPayloadFlags.Light, gatheringAuthority: _gatheringAuthority) :
                    _saveCoordinator.Save(_saveBasePath,
                        _activePack.RootManifest.Id, _activePack.RootManifest.Version,
                        _packSetHash, _content, VoxelCallers, _chunkRevisions,
                        _inventories, _progressions, _activePack, _abilityAuthority,
                        CurrentAbilityTick, ChunkPayloadFlags.Block | ChunkPayloadFlags.Light,
                        _formulaAuthority, _formulaLoadoutStore,
                        _equipmentStore, _gatheringAuthority,
                        null, null, null,
                        _creatureAuthority,
                        _actor,
                        CaptureOfflineAgentAdmission(null));
                _creativeEditsUnsaved = false;
                _statusMessage = "Đã lưu generation " + SaveGeneration + ".";
                _playerNotification = new IxdeZaUiMessage(
                    BuiltInLocalizationKeys.SaveCompleted,
                    IxdeZaUiMessageSeverity.Info);
                return true;
            }
            catch (Exception exception)
            {
                // A session that exists but is not admitted fails startup; any other failure is
                // reported to the player and logged as a warning.
                string reason = "Save thất bại: " + exception.GetType().Name +
                    ": " + exception.Message;
                if (_identityLaunchKind.HasValue && _identitySession != null && !_identitySession.IsAdmitted)
                    FailRuntimeStartup(reason, -1);
                else
                {
                    SetRejectedStatus(reason);
                    _playerNotification = new IxdeZaUiMessage(
                        BuiltInLocalizationKeys.SubmissionRejected,
                        IxdeZaUiMessageSeverity.Warning);
                    UnityEngine.Debug.LogWarning(reason, this);
                }
                return false;
            }
        }

        /// <summary>
        /// Shared by the save and commit paths whenever the ability image cannot be captured.
        /// </summary>
        private void SetTimedProjectileSaveNotReadyStatus()
        {
            SetRejectedStatus("Chưa thể lưu vì dữ liệu thế giới cho projectile chưa sẵn sàng. Hãy thử lại sau.");
            _playerNotification = new IxdeZaUiMessage(
                BuiltInLocalizationKeys.SubmissionRejected,
                IxdeZaUiMessageSeverity.Warning);
        }

        /// <summary>
        /// Returns true when any detail generator is an authored design generator with tree inputs.
        /// A null world or a null generator list gives false.
        /// </summary>
        private static bool RequiresProtectedTreeOwner(VoxelPlay.WorldDefinition world)
        {
            if (world == null || world.detailGenerators == null) return false;
            foreach (VoxelPlay.VoxelPlayDetailGenerator generator in world.detailGenerators)
                if (generator is VoxelAuthoredDesignGenerator designs &&
                    designs.TreeInputs != null) return true;
            return false;
        }

        /// <summary>
        /// Finds the one portal whose source and destination dimensions are the swap of the given
        /// portal's; zero or several matches give false with reverse null. For example, with portal
        /// A→B, one B→A candidate is returned, but two B→A candidates yield nothing.
        /// </summary>
        private bool TryFindSingleReversePortal(WorldPortalDefinition portal,
            out WorldPortalDefinition reverse)
        {
            reverse = null;
            foreach (WorldPortalDefinition candidate in _activePack.Portals)
            {
                if (candidate.SourceDimension != portal.DestinationDimension ||
                    candidate.DestinationDimension != portal.SourceDimension) continue;
                // A second match makes the result ambiguous, so the search stops and clears the
                // reverse portal.
                if (reverse != null) { reverse = null; return false; }
                reverse = candidate;
            }
            return reverse != null;
        }

        #endregion
    }
}
