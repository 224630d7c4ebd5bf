/*
 * Handles what happens after a block edit and runs the player's creative-mode tools: removing
 * plants and unsupported leaf clusters, checks on what may be placed on plants, a hurt sound when
 * health drops, the dialogue canvas, creative block edits with autosave, damage immunity, flight,
 * and picking the aimed-at block into the inventory. A creative edit prepares a transaction,
 * applies it, publishes it, completes it, then marks the world unsaved, plays sound and effects,
 * and passes the change to the environment coordinator, whose follow-up writes are applied too.
 * Flight state lives in _creativeFlightActive. Flight entry points wrap their Core versions
 * between entering and exiting a template-root scene mutation. Autosave and hurt-sound detection
 * poll state that is kept between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Bootstrap.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// After the cell at broken changes, removes the stack of ground plants or bamboo canes
        /// directly above it. It then checks every leaf cluster touching the removed column and
        /// empties the clusters that cannot reach a leaf-holding voxel. All removals are applied in
        /// one ApplyEnvironmentalWrites call.
        /// </summary>
        private void DropUnsupportedGrowth(VoxelAddress broken)
        {
            // Without the coordinator's layout or the VoxelPlay environment nothing can be read or
            // stepped, so nothing is dropped.
            if (_environmentCoordinator == null || environment == null) return;
            var layout = _environmentCoordinator.DynamicSimulation.Layout;
            var drops = new List<VoxelWrite>();
            // Marks which of the dropped cells were leaves, so ApplyEnvironmentalWrites gets them
            // as a separate set from the other cleared cells.
            var spilledLeaves = new HashSet<VoxelAddress>();
            // Phá gốc thân xong là phá luôn cả ngọn.
            var trunk = new List<VoxelAddress> { broken };
            var last = broken;
            // The climb only happens when the broken cell is now empty; otherwise the trunk is
            // just that cell and only the leaf check runs.
            if (IsEmptyCell(broken))
            {
                // trunk starts with one entry, so at most TreeFellLimit cells above are cleared:
                // with a limit of 3 the counts 1, 2 and 3 each allow one more step, ending at four
                // entries. The climb also stops at the first cell that is neither plant nor cane,
                // or where the layout has no cell above.
                while (trunk.Count <= TreeFellLimit && layout.TryStepAbove(last, out var up)
                    && (IsGroundPlantAt(up) || IsBambooCaneAt(up)))
                {
                    drops.Add(new VoxelWrite(up, VoxelValue.Empty));
                    trunk.Add(up);
                    last = up;
                }
            }
            // Rồi mới tìm các cụm lá quanh đoạn bị chặt không còn nối với gỗ.
            var orphaned = new HashSet<VoxelAddress>();
            // Neighbours of adjacent trunk cells overlap, so a seed can appear more than once; the
            // check below skips repeats.
            var seeds = new List<VoxelAddress>();
            foreach (var cell in trunk)
            {
                foreach (var n in Neighbours(layout, cell)) seeds.Add(n);
            }
            // Cụm lá không chạm tới gỗ trong vài bước thì rụng.
            foreach (var seed in seeds)
            {
                // Seeds inside a cluster that was already explored, or that are not leaves, start
                // no new search.
                if (orphaned.Contains(seed) || !IsLeafAt(seed)) continue;
                var component = new List<VoxelAddress>();
                // Trunk cells start out visited, so the search never walks back into the removed
                // column.
                var visited = new HashSet<VoxelAddress>(trunk) { seed };
                var frontier = new List<VoxelAddress> { seed };
                var sawTrunk = false;
                const int MaxComponent = 600;
                const int MaxDepth = 6;
                // Breadth-first search by layers: depths 0 through MaxDepth give at most seven
                // layers of leaves. The search ends early once support is seen.
                for (var depth = 0; depth <= MaxDepth && frontier.Count > 0 && !sawTrunk; depth++)
                {
                    var next = new List<VoxelAddress>();
                    foreach (var cell in frontier)
                    {
                        component.Add(cell);
                        foreach (var n in Neighbours(layout, cell))
                        {
                            // HashSet.Add returns false for cells already seen, so each cell is
                            // looked at once per search.
                            if (!visited.Add(n)) continue;
                            // Unreadable or empty cells neither extend the cluster nor support it.
                            if (!VoxelCallers.TryRead(n, out var value) || value.IsEmpty) continue;
                            // Leaves extend the search; a voxel for which HoldsLeaves is true
                            // counts as support; any other content is ignored.
                            if (_treeLeaves.Contains(value.Content)) next.Add(n);
                            else if (HoldsLeaves(value.Content)) { sawTrunk = true; break; }
                        }
                        // Also leaves the frontier loop, so the search ends as soon as any support
                        // is found.
                        if (sawTrunk) break;
                    }
                    frontier = next;
                    // A cluster larger than 600 cells is treated as supported, so very large
                    // canopies are never dropped.
                    if (component.Count > MaxComponent) { sawTrunk = true; break; }
                }
                // Every explored cell is recorded here, supported or not, so later seeds in the
                // same cluster are skipped.
                foreach (var cell in component) orphaned.Add(cell);
                // Leaves drop only when the cluster was fully explored without support. If the
                // depth limit ends the search while frontier still holds cells, the cluster stays.
                if (!sawTrunk && frontier.Count == 0)
                {
                    foreach (var cell in component)
                    {
                        drops.Add(new VoxelWrite(cell, VoxelValue.Empty));
                        spilledLeaves.Add(cell);
                    }
                }
            }
            // No plants above and no orphaned clusters: nothing to write or log.
            if (drops.Count == 0) return;
            Debug.Log("IXDEZA_GROWTH_UNSUPPORTED cells=" + drops.Count + " leaves=" + spilledLeaves.Count + " at=" + broken);
            ApplyEnvironmentalWrites(drops, spilledLeaves);
        }

        /// <summary>
        /// Reads through VoxelCallers first. When that read fails, it asks VoxelPlay directly,
        /// sampling the centre of the integer cell (+0.5 on each axis).
        /// </summary>
        private bool IsEmptyCell(VoxelAddress address)
        {
            if (VoxelCallers.TryRead(address, out var value)) return value.IsEmpty;
            var cell = CellOf(address);
            return environment.IsEmptyAtPosition(new Vector3d(cell.x + 0.5, cell.y + 0.5, cell.z + 0.5));
        }

        /// <summary>
        /// False when no cane contents are registered, the read fails, or the cell is empty.
        /// </summary>
        private bool IsBambooCaneAt(VoxelAddress address)
        {
            return _bambooCanes.Count > 0 && VoxelCallers.TryRead(address, out var value)
                && !value.IsEmpty && _bambooCanes.Contains(value.Content);
        }
        private bool IsLeafAt(VoxelAddress address)
        {
            return VoxelCallers.TryRead(address, out var value) && !value.IsEmpty && _treeLeaves.Contains(value.Content);
        }

        /// <summary>
        /// Readable cells count as ground plants when they hold fragile flora. Otherwise the
        /// VoxelPlay definition is used: vegetation or cross-rendered cutout counts, but never when
        /// the voxel also holds water.
        /// </summary>
        private bool IsGroundPlantAt(VoxelAddress address)
        {
            if (VoxelCallers.TryRead(address, out var value))
            {
                return !value.IsEmpty && IsFragileFlora(value.Content);
            }
            var cell = CellOf(address);
            var voxel = environment.GetVoxel(new Vector3d(cell.x + 0.5, cell.y + 0.5, cell.z + 0.5), false, false);
            var definition = voxel.hasContent ? voxel.type : null;
            if (definition != null && (definition.isVegetation || definition.renderType == RenderType.CutoutCross)) return !voxel.hasWater;
            return false;
        }

        /// Tự hỏi: BỘ NÀY có sản xuất ra lá không?
        private bool HoldsLeaves(ContentHandle content)
        {
            // Trunk contents answer true at once. Every other answer is worked out from the
            // content key once and then cached in _holdsLeaves per handle.
            if (_treeTrunks.Contains(content)) return true;
            if (_holdsLeaves.TryGetValue(content, out var held)) return held;
            var key = _content.GetDeclaration(content).Key.Value;
            // A content counts only if it is a growth voxel by the village blueprints, is not
            // fragile flora, has no "leaves" in its key and does not end in "_leaf".
            held = !IsFragileFlora(content) && IsekaiVillageBlueprints.IsGrowthVoxel(key)
                && !key.Contains("leaves") && !key.EndsWith("_leaf", StringComparison.Ordinal);
            _holdsLeaves.Add(content, held);
            return held;
        }

        /// Checks the cell below the target: nothing is placed on fragile flora,
        /// and a held plant needs real ground below it, not air or leaves.
        private bool CheckPlantGround(VoxelAddress address)
        {
            // When the flora set or the coordinator is missing, or the layout has no cell below,
            // placement is allowed without checks.
            if (_fragileFloraSet == null || _environmentCoordinator == null) return true;
            var coord = _environmentCoordinator.DynamicSimulation.Layout;
            if (!coord.TryStepBelow(address, out var below)) return true;
            // The read result is kept because the held-plant check below only rejects when the
            // cell below was actually readable.
            bool readSucceeded = VoxelCallers.TryRead(below, out var belowValue);
            if (readSucceeded && !belowValue.IsEmpty && IsFragileFlora(belowValue.Content))
            {
                SetRejectedStatus("Không thể đặt lên cỏ cây: cây cỏ không đỡ được gì.");
                return false;
            }
            // This second rule applies only when the selected hotbar stack places a fragile-flora
            // voxel. Such a plant is rejected over an empty cell or over leaves.
            if (_inventory != null && _itemBlockCatalog != null)
            {
                var held = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
                if (!held.IsEmpty
                    && _itemBlockCatalog.TryGetByItem(held.Item, out var heldBinding)
                    && IsFragileFlora(heldBinding.Voxel)
                    && readSucceeded && (belowValue.IsEmpty || _treeLeaves.Contains(belowValue.Content)))
                {
                    SetRejectedStatus("Cây cần đặt trên đất.");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Null until EnsureCombatAudio first adds the component, and it stays null in batch mode.
        /// </summary>
        public IxdeZaCombatAudio CombatAudio => _combatAudio;

        private IxdeZaCombatAudio EnsureCombatAudio()
        {
            // In batch mode no component is added, so callers receive null and use ?. on it.
            if (_combatAudio == null && !Application.isBatchMode)
            {
                _combatAudio = gameObject.AddComponent<IxdeZaCombatAudio>();
            }
            return _combatAudio;
        }

        /// <summary>
        /// Polls the local actor's health and plays a hurt sound when it fell since the previous
        /// call. A reading of -1 means there is no baseline yet.
        /// </summary>
        private void ServiceCombatAudio()
        {
            if (!IsReady || _activePack?.CombatProfile == null || _abilityAuthority == null
                || IsTravelArrivalHeld
                || !_abilityAuthority.TryGetResourceValue(
                    _actor, _activePack.CombatProfile.Health, out var health))
            {
                // Resetting the baseline here makes the next valid reading become the new baseline
                // instead of sounding as damage.
                _combatAudioHealth = -1;
                return;
            }
            if (_combatAudioActor != _actor)
            {
                // Runtime mới: không phát "chịu đòn" từ mốc của ván cũ.
                _combatAudioActor = _actor;
                _combatAudioHealth = -1;
            }
            var previous = _combatAudioHealth;
            _combatAudioHealth = health;
            // The first reading after a reset, or any unchanged or higher health, plays nothing.
            if (previous < 0 || health >= previous) return;
            // Cường độ = tỷ lệ máu rơi, không phải mức thiệt hại thô.
            float maximum;
            var resource = _abilityAuthority.TryGetResourceDefinition(
                _activePack.CombatProfile.Health, out var healthDefinition);
            // Example: with a defined maximum of 100 and health going from 80 to 60, the intensity
            // is 20/100 = 0.2. With no usable definition the previous value is used instead, so
            // the same drop gives 20/80 = 0.25.
            maximum = resource && healthDefinition.Maximum > 0
                ? healthDefinition.Maximum : Mathf.Max(1, previous);
            EnsureCombatAudio()?.PlayTaken((previous - health) / maximum);
        }

        /// <summary>
        /// Marks combat for the music first, then plays the blow sound at the hit position, varied
        /// by whether it was fatal.
        /// </summary>
        private void PlayBlowDealt(Vector3 at, bool fatal)
        {
            NoteMusicCombat();
            EnsureCombatAudio()?.PlayDealt(at, fatal);
        }

        // ====================================================================
        // Khung hội thoại (giao diện thống nhất)
        //
        // Canvas RIÊNG, tách khỏi PlayerWorldUi: đây là khung giao diện DÙNG CHUNG
        // cho mọi lúc đối thoại.
        // ====================================================================
        private IxdeZaUiDialogueView CreateConversationView(string hostName, out GameObject host)
        {
            // Builds a screen-overlay canvas as a child of this object and puts the dialogue view
            // on it. It then switches the player UI into conversation mode and frees the cursor.
            // The caller keeps the returned host and must pass it to EndConversationView.
            host = new GameObject(
                hostName,
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            host.transform.SetParent(transform, false);
            var canvas = host.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting cao để luôn nằm trên HUD.
            canvas.sortingOrder = 20011;
            var scaler = host.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // A 1280x720 reference with a match of 0.5 weighs width and height equally when
            // scaling to other screen sizes.
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = 0.5f;
            var view = IxdeZaUiDialogueView.Create(host.transform);
            // Chặn thao tác thế giới trong lúc đối thoại.
            _playerUi?.SetStoryInputCaptured(true);
            _playerUi?.SetConversationMode(true);
            // Free the cursor so the dialogue can be clicked.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return view;
        }

        private void EndConversationView(GameObject host)
        {
            // Destroys the given canvas. The UI flags are cleared only when neither _dialogueBox
            // nor _talkBox is still set.
            if (host != null) Destroy(host);
            // Còn hội thoại khác mở thì nó vẫn giữ cờ.
            if (_dialogueBox != null || _talkBox != null) return;
            _playerUi?.SetConversationMode(false);
            _playerUi?.SetStoryInputCaptured(false);
        }

        private bool HasCreativeBuildAuthority(EntityId actor, CreativeOperation operation)
        {
            // Only the local actor, and only place or break operations, are checked. The check
            // runs against _selectedGameplayMode, while immunity and flight use the identity
            // session's mode.
            return actor == _actor && HasCreativeInventoryAuthority()
                && (operation == CreativeOperation.PlaceVoxel || operation == CreativeOperation.BreakVoxel)
                && CreativeModePolicy.Evaluate(_selectedGameplayMode, CreativeCapabilities.ReservedMask, operation)
                    == CreativeModeDecision.Allow;
        }

        public bool HasUnsavedCreativeEdits => _creativeEditsUnsaved;

        private void NoteUnsavedCreativeEdit()
        {
            // Real time, so a changed Time.timeScale does not affect the autosave delays. The
            // first edit of an unsaved batch stamps its start; every edit stamps the last-edit
            // time.
            var now = Time.realtimeSinceStartup;
            if (!_creativeEditsUnsaved) _creativeFirstUnsavedAt = now;
            _creativeEditsUnsaved = true;
            _creativeLastEditAt = now;
        }

        private void ServiceCreativeAutosave()
        {
            // Saves once edits have been quiet for 10 s, or 60 s after the first unsaved edit,
            // whichever comes first. Example: edits every 2 s from t=0 save at t=60; stopping at
            // t=5 saves at t=15.
            if (!_creativeEditsUnsaved || !IsReady || _saveAndQuitPending) return;
            var now = Time.realtimeSinceStartup;
            // _creativeAutosaveNotBefore holds the retry time set after a failed save.
            if (now < _creativeAutosaveNotBefore) return;
            if (now - _creativeLastEditAt < 10f
                && now - _creativeFirstUnsavedAt < 60f)
            {
                return;
            }
            // Thất bại giữ trạng thái cũ và thử lại sau backoff.
            var previousStatus = _statusMessage;
            var previousNotification = _playerNotification;
            if (SaveNow())
            {
                _statusMessage = "Đã tự lưu phần xây dựng, generation " + SaveGeneration + ".";
            }
            else
            {
                // A failed save puts back the status and notification that SaveNow may have
                // replaced, and waits 10 s before trying again.
                _statusMessage = previousStatus;
                _playerNotification = previousNotification;
                _creativeAutosaveNotBefore = now + 10f;
            }
        }

        private bool TryCreativeVoxelEdit(
            VoxelAddress address,
            CreativeOperation operation,
            VoxelPlacementGesture gesture)
        {
            // The inventory mutation must start first; it supplies the inventory snapshot and the
            // voxel revision used when publishing.
            if (_creativeVoxelTransactions == null
                || !TryBeginCreativeInventoryMutation(
                    operation,
                    out var inventorySnapshot,
                    out var voxelRevision,
                    out var rejectionStatus))
            {
                return false;
            }
            if (!CheckGenerationHealth()) return false;
            if (HasGenerationWorkInProgress())
            {
                SetRejectedStatus("Đang hoàn tất sinh công trình; hãy thử đặt hoặc phá lại sau.");
                return false;
            }
            // The block commit builds on the committed inventory, as the inventory commit does.
            if (inventorySnapshot.Revision != _identitySession.CommittedInventoryRevision && !SaveNow()) return false;
            // The block sound is captured before the edit so it still describes the cell and the
            // held item as they were.
            var blockSound = _blockAudio.Capture(
                _backend, address, inventorySnapshot, _itemBlockCatalog,
                operation == CreativeOperation.PlaceVoxel);
            // Chụp voxel TRƯỚC khi apply để hiệu ứng vỡ có dữ liệu của ô vừa phá.
            var voxelVfxSnapshot = operation == CreativeOperation.BreakVoxel && _voxelVfx != null
                ? _voxelVfx.Capture(address)
                : default(IxdeZaVoxelVfx.Snapshot);
            // Tells the catch block whether the world had already been changed when an exception
            // was thrown.
            var mutationApplied = false;
            try
            {
                // The chunk revision from before the edit is given both to the prepare call and to
                // the publish step.
                var voxelRevisionBeforeEdit = _chunkRevisions.GetRevision(address.Chunk);
                var preparation = operation == CreativeOperation.PlaceVoxel
                    ? _creativeVoxelTransactions.PrepareCreativePlacement(
                        _actor,
                        address,
                        voxelRevisionBeforeEdit,
                        inventorySnapshot.Revision,
                        gesture,
                        out var preparedMutation)
                    : _creativeVoxelTransactions.PrepareCreativeBreak(
                        _actor,
                        address,
                        voxelRevisionBeforeEdit,
                        inventorySnapshot.Revision,
                        out preparedMutation);
                if (!preparation.IsAccepted)
                {
                    SetRejectedStatus(preparation.Message);
                    return false;
                }

                // The using block disposes the prepared mutation on every path out, including
                // rejection and failed publishing.
                using (preparedMutation)
                {
                    var result = preparedMutation.Apply();
                    if (!result.IsAccepted)
                    {
                        SetRejectedStatus(result.Message);
                        return false;
                    }
                    // The applied edit is published as its own generation before it completes.
                    if (!TryPublishCreativeBlockEdit(address, operation, voxelRevision,
                            voxelRevisionBeforeEdit, preparedMutation)) return false;

                    preparedMutation.Complete();
                    mutationApplied = true;
                }

                NoteUnsavedCreativeEdit();
                if (operation == CreativeOperation.BreakVoxel)
                {
                    ForgetCropAt(address);
                }
                // Placement text says the item count is unchanged, since creative placement does
                // not use up the stack.
                _statusMessage = operation == CreativeOperation.PlaceVoxel
                    ? "Đã đặt voxel sáng tạo, giữ nguyên số lượng item."
                    : "Đã phá voxel sáng tạo.";
                if (mutationApplied)
                {
                    _blockAudio.Play(blockSound);
                }
                if (mutationApplied && operation == CreativeOperation.BreakVoxel)
                {
                    if (_voxelVfx != null)
                    {
                        _voxelVfx.Break(voxelVfxSnapshot);
                    }
                }
                else if (mutationApplied)
                {
                    _voxelVfx?.Place(address);
                }
                // The environment coordinator reacts to the change. If it returns follow-up writes
                // and applying them fails, the call reports failure although the block edit is
                // already committed.
                if (mutationApplied && _environmentCoordinator != null
                    && _environmentCoordinator.OnVoxelChanged(
                        address, out var environmentalWrites, (uint)CurrentAbilityTick)
                    && !ApplyEnvironmentalWrites(environmentalWrites)) return false;
                return true;
            }
            catch (Exception exception)
            {
                var message = "Thao tác xây dựng sáng tạo thất bại: "
                    + exception.GetType().Name + ": " + exception.Message;
                // A failure after the commit, or without an admitted session, goes through
                // FailRuntimeStartup; an earlier failure only sets a rejection status.
                if (mutationApplied || _identitySession == null || !_identitySession.IsAdmitted)
                    FailRuntimeStartup(message, -1);
                else
                    SetRejectedStatus(message);
                return false;
            }
        }

        /// <summary>
        /// Immunity covers only the local actor's health resource, needs creative inventory
        /// authority, and is granted when the session mode's policy allows TemporaryImmunity.
        /// </summary>
        private bool IsCreativeDamageImmune(EntityId target, ContentHandle resource)
        {
            if (!isActiveAndEnabled || target != _actor || !HasCreativeInventoryAuthority()
                || _activePack?.CombatProfile == null || resource != _activePack.CombatProfile.Health)
            {
                return false;
            }
            return CreativeModePolicy.Evaluate(
                _identitySession.Mode,
                CreativeCapabilities.ReservedMask,
                CreativeOperation.TemporaryImmunity) == CreativeModeDecision.Allow;
        }

        /// <summary>
        /// When the template-root scene mutation cannot be entered, the controls are left as they
        /// are.
        /// </summary>
        private void UpdateCreativeFlightControls(bool enabled)
        {
            if (!TryEnterTemplateRootSceneMutation()) return;
            try { UpdateCreativeFlightControlsCore(enabled); }
            finally { ExitTemplateRootSceneMutation(); }
        }

        /// <summary>
        /// When the environment's input object changes, flight input on the old one is turned off
        /// before switching, so it does not stay on.
        /// </summary>
        private void UpdateCreativeFlightControlsCore(bool enabled)
        {
            var input = environment != null
                ? environment.input as VoxelPlay4PlayerInput
                : null;
            if (_creativeFlightInput != input)
            {
                _creativeFlightInput?.SetFlightInputEnabled(false);
                _creativeFlightInput = input;
            }
            _creativeFlightInput?.SetFlightInputEnabled(enabled);
        }

        /// <summary>
        /// If the paint disable is deferred, flight is not torn down here. Otherwise the
        /// invalidating enter is used, which unlike the Try form has no result that could skip the
        /// teardown.
        /// </summary>
        private void OnDisable()
        {
            CloseTemplateSourceRequests();
            if (DeferCanonicalPaintDisable()) return;
            EnterInvalidatingTemplateRootSceneMutation();
            try { TrySetCreativeFlightCore(false); }
            finally { ExitTemplateRootSceneMutation(); }
        }

        public bool SupportsCreativeFlight
            => isActiveAndEnabled
                && HasCreativeInventoryAuthority()
                && CreativeModePolicy.Evaluate(
                    _identitySession.Mode,
                    CreativeCapabilities.ReservedMask,
                    CreativeOperation.Fly) == CreativeModeDecision.Allow;

        /// <summary>
        /// Needs an enabled VoxelPlay controller without third-party control or free-camera mode,
        /// colliders on, and an enabled CharacterController that detects collisions. With
        /// allowUiPause, a controller disabled while the UI has captured input still counts.
        /// </summary>
        private bool HasCreativeFlightMotor(bool allowUiPause = false)
        {
            bool uiPaused = allowUiPause && _playerUi != null && _playerUi.InputCaptured;
            if (controller == null || (!controller.enabled && !uiPaused)
                || controller.useThirdPartyController || controller.freeCamMode
                || environment == null || !environment.enableColliders)
            {
                return false;
            }
            var motor = controller.GetComponent<CharacterController>();
            return motor != null && motor.enabled && motor.detectCollisions;
        }

        public bool TrySetCreativeFlight(bool flying)
        {
            if (!TryEnterTemplateRootSceneMutation()) return false;
            try { return TrySetCreativeFlightCore(flying); }
            finally { ExitTemplateRootSceneMutation(); }
        }

        /// <summary>
        /// Turning off always disables flight input, even when flight was not on, but returns true
        /// only when flight was actually active.
        /// </summary>
        private bool TrySetCreativeFlightCore(bool flying)
        {
            if (!flying)
            {
                UpdateCreativeFlightControlsCore(false);
                if (!_creativeFlightActive || controller == null) return false;
                controller.isFlying = false;
                _creativeFlightActive = false;
                return true;
            }
            // Turning on is refused when policy forbids flight, a creative publication is pending,
            // there is no usable motor, or the UI is suppressing gameplay input.
            if (!SupportsCreativeFlight || HasPendingCreativePublication
                || !HasCreativeFlightMotor()
                || (_playerUi != null && _playerUi.GameplayInputSuppressed)) return false;
            controller.isFlying = true;
            _creativeFlightActive = true;
            UpdateCreativeFlightControlsCore(true);
            return true;
        }

        private void MaintainCreativeFlight()
        {
            if (!TryEnterTemplateRootSceneMutation()) return;
            try
            {
                // The UI-paused motor is accepted here, so opening a menu does not cancel flight.
                if (_creativeFlightActive
                    && (!SupportsCreativeFlight || HasPendingCreativePublication
                        || !HasCreativeFlightMotor(true)))
                {
                    TrySetCreativeFlightCore(false);
                }
                // Flight input stays off while the motor is only UI-paused or input is suppressed,
                // even though flight itself stays active.
                UpdateCreativeFlightControlsCore(
                    _creativeFlightActive && HasCreativeFlightMotor()
                    && (_playerUi == null || !_playerUi.GameplayInputSuppressed));
            }
            finally { ExitTemplateRootSceneMutation(); }
        }

        /// <summary>
        /// Falls back to the label "F" when the player UI or its bindings are missing.
        /// </summary>
        private string FlightKeyLabel => _playerUi != null && _playerUi.InputBindings != null
            ? _playerUi.InputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.ToggleFlight)
            : "F";

        private void HandleCreativeFlightInput()
        {
            var keyboard = Keyboard.current;
            // Without bindings the F key is read directly; with no keyboard nothing happens.
            var pressedKey = keyboard != null && _playerUi != null && _playerUi.InputBindings != null
                ? _playerUi.InputBindings.WasPressed(IxdeZaGameplayInputAction.ToggleFlight, keyboard)
                : keyboard != null && keyboard.fKey.wasPressedThisFrame;
            if (!pressedKey || environment?.input == null || !environment.input.enabled
                || !environment.input.focused
                || (_playerUi != null && _playerUi.GameplayInputSuppressed))
            {
                return;
            }
            // The status text changes only when the toggle succeeded.
            if (TrySetCreativeFlight(!_creativeFlightActive))
            {
                _statusMessage = _creativeFlightActive
                    ? "Bay sáng tạo: " + FlightKeyLabel + " bật/tắt, Space lên, Ctrl xuống; E mở túi."
                    : "Đã tắt bay sáng tạo.";
            }
        }

        private void HandleCreativePickInput()
        {
            // The middle mouse button picks a block, and only while the controller and the
            // environment input are enabled, focused and not suppressed.
            if (Mouse.current?.middleButton.wasPressedThisFrame != true || controller == null
                || !controller.enabled || environment?.input == null
                || !environment.input.enabled || !environment.input.focused
                || (_playerUi != null && _playerUi.GameplayInputSuppressed))
            {
                return;
            }
            TryPickCreativeBlock();
        }

        /// <summary>
        /// Tries a direct block-to-item mapping first. For a shape piece it uses the block of the
        /// item the piece drops; otherwise it tries the door transition for Pick, then maps that
        /// voxel.
        /// </summary>
        internal bool TryResolveCreativePickItem(ContentHandle voxel, out ContentKey item)
        {
            item = default;
            // Rejects a missing registry, invalid handles, handles whose value exceeds the content
            // count, and declarations that are not voxels.
            if (_content == null || !voxel.IsValid || voxel.Value > (ulong)_content.Count
                || _content.GetDeclaration(voxel).Kind != ContentKind.Voxel)
            {
                return false;
            }
            var resolved = CreativeBlockPickResolver.Resolve(
                _content.GetDeclaration(voxel).Key, _content, _itemBlockCatalog, _itemCatalog);
            if (resolved.IsResolved)
            {
                item = resolved.ItemKey;
                return true;
            }

            // Mảnh tạo hình: lấy khối của item rơi ra; nếu không, thử chuyển trạng thái cửa.
            var targetVoxel = default(ContentHandle);
            // The shape catalog is used only when it was built for this same content registry.
            if (_shapePlacementCatalog != null && _shapePlacementCatalog.Content == _content
                && _shapePlacementCatalog.TryGetDrop(voxel, out var shapeDrop)
                && _itemBlockCatalog.TryGetByItem(shapeDrop.Item, out var shapeBinding))
            {
                targetVoxel = shapeBinding.Voxel;
            }
            else if (_doorTransitions != null)
            {
                _doorTransitions.TryResolve(
                    voxel,
                    VoxelInteractionAction.Pick,
                    out targetVoxel);
            }

            // When neither fallback produced a usable voxel, no item is picked.
            if (!targetVoxel.IsValid
                || targetVoxel.Value > (ulong)_content.Count)
            {
                return false;
            }
            resolved = CreativeBlockPickResolver.Resolve(
                _content.GetDeclaration(targetVoxel).Key, _content, _itemBlockCatalog, _itemCatalog);
            if (!resolved.IsResolved) return false;
            item = resolved.ItemKey;
            return true;
        }

        public bool TryPickCreativeBlock()
        {
            if (RejectPendingCreativePublication() || !HasCreativeInventoryAuthority()
                || CreativeModePolicy.Evaluate(
                    _selectedGameplayMode,
                    CreativeCapabilities.ReservedMask,
                    CreativeOperation.PickBlock) != CreativeModeDecision.Allow
                || (_playerUi != null && _playerUi.GameplayInputSuppressed))
            {
                return false;
            }
            if (!CheckGenerationHealth()) return false;
            if (HasGenerationWorkInProgress()) return false;
            if (environment?.cameraMain == null || controller == null)
            {
                return false;
            }
            // Casts from the centre of the viewport up to 5 units, against voxels only, using the
            // controller's crosshair layer mask.
            var ray = environment.cameraMain.ViewportPointToRay(new Vector3(0.5f, 0.5f));
            if (!environment.RayCast(
                    ray.origin,
                    ray.direction,
                    out var hit,
                    5f,
                    0,
                    ColliderTypes.OnlyVoxels,
                    controller.crosshairHitLayerMask)
                || hit.chunk == null
                || !TryGetAddress(hit.chunk, hit.voxelIndex, out var address))
            {
                return false;
            }
            // The squared distance limit of 25 keeps picks within 5 units of the actor's own
            // position, not only of the camera.
            if (IxdeZaVoxelToolUse.DistanceSquared(
                        environment, ResolveVoxelActorPosition(_actor), address) is not double distanceSquared
                || distanceSquared > 25d
                || !VoxelCallers.TryRead(address, out var targetVoxel)
                || targetVoxel.IsEmpty
                || !TryResolveCreativePickItem(targetVoxel.Content, out var pickedItem))
            {
                SetRejectedStatus("Không thể chọn vật phẩm từ khối đang ngắm.");
                return false;
            }
            // 4294967292 is uint.MaxValue minus 3, so a pick is refused when fewer than three
            // increments remain before the revision wraps.
            if (_inventory.Revision > 4294967292u)
            {
                SetRejectedStatus("Không thể chọn khối: revision túi đồ đã cạn.");
                return false;
            }
            var targetItem = _content.Resolve(pickedItem);
            var targetSlot = FindCreativePickSlot(targetItem);
            // When the item is nowhere in the inventory, one is granted, and the search and the
            // authority check run again.
            if (targetSlot < 0)
            {
                if (GrantCreativeItem(pickedItem, 1) != IxdeZaPlayerUiSubmissionStatus.Accepted)
                {
                    return false;
                }
                targetSlot = FindCreativePickSlot(targetItem);
                if (targetSlot < 0 || !HasCreativeInventoryAuthority())
                {
                    return false;
                }
            }
            // Hotbar slots have indices below HotbarSlotCount; a hotbar hit is simply selected,
            // and any other slot's whole stack is moved into the selected hotbar slot.
            if (targetSlot < _inventory.HotbarSlotCount)
            {
                return TrySelectHotbar(targetSlot);
            }
            var targetStack = _inventory.GetSlot(targetSlot);
            return TryMoveInventoryStack(
                _inventory.Revision,
                targetSlot,
                _inventory.SelectedHotbarSlot,
                targetStack.Quantity);
        }

        /// <summary>
        /// Returns the lowest-index slot holding the item, so hotbar slots win over other slots; -1
        /// when none matches.
        /// </summary>
        private int FindCreativePickSlot(ContentHandle item)
        {
            for (var slot = 0; slot < _inventory.SlotCount; slot++)
            {
                if (!_inventory.GetSlot(slot).IsEmpty
                    && _inventory.GetSlot(slot).Item == item)
                {
                    return slot;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the first landmark generator among the world's detail generators, or null when
        /// there is none.
        /// </summary>
        private IsekaiLandmarkGenerator FindFirstLandmarkGenerator()
        {
            foreach (var generator in environment.world.detailGenerators)
            {
                if (generator is IsekaiLandmarkGenerator landmark)
                {
                    return landmark;
                }
            }
            return null;
        }

        /// <summary>
        /// True only when every listed x column is ready at the given z and y; an empty array gives
        /// true.
        /// </summary>
        private static bool AreAllColumnsReady(
            VoxelPlay4CreatureSpawnSurface surface,
            int[] xs,
            int z,
            int y)
        {
            for (var index = 0; index < xs.Length; index++)
            {
                if (!surface.IsReady(xs[index], z, y)) return false;
            }
            return true;
        }

        /// <summary>
        /// Route blocks are ignored. Other blocks count with a 3-cell margin, inclusive: a block
        /// spanning x 10..20 covers x 7..23.
        /// </summary>
        private static bool IsInsideNonRouteLandmark(
            IsekaiLandmarkGenerator landmark,
            int x,
            int z)
        {
            foreach (var block in landmark.GenerationPlan)
            {
                if (block.IsRoute) continue;
                if (x >= block.MinX - 3 && x <= block.MaxX + 3
                    && z >= block.MinZ - 3 && z <= block.MaxZ + 3)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
