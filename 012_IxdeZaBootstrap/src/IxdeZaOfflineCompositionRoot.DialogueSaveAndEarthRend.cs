/*
 * Runs several per-frame services of the offline composition root: the creative design-marker
 * extraction, modal dialogue sequences, standard and background autosaves, dropped-item views and
 * the earth-rend spell. The dialogue members share one reading, view, box and callback set by
 * OpenDialogue; AdvanceDialogue, SkipDialogue and CloseDialogue consume and clear them. Autosave
 * scheduling lives in _standardAutosaveAt and _backgroundSave; a started background save is
 * completed later by ServiceBackgroundSave, or synchronously by DrainBackgroundSave. Dimension
 * adoption, drop-view sync and drop merging share the _dropScratch list and clear it before use.
 * An earth-rend cast aims, collects breakable cells, charges mana, writes the voxels and then
 * applies the follow-on effects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        // Creative design marker: Ctrl+Shift+F8 grants the marker; while it is
        // equipped, Enter opens the extraction panel, Escape closes it or
        // cancels a drag, and Ctrl+Z / Ctrl+Y undo and redo the selection.
        private void TickDesignExtraction() { if (_designExtraction == null) return; var kb = Keyboard.current; if (kb != null && kb.f8Key.wasPressedThisFrame && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed) && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed) && !_playerUi.GameplayInputSuppressed) TryGrantDesignMarker(); _designExtraction.Tick(); if (!HasDesignMarkerEquipped || (_designPanelContext != null && _designPanelContext != ReadDesignContext())) CloseDesignExtractionPanel(); if (HasDesignMarkerEquipped && !_designPanel.IsOpen) _designEditing = true; if (kb != null && HasDesignMarkerEquipped) { if (_designPanel.IsOpen && kb.escapeKey.wasPressedThisFrame) CloseDesignExtractionPanel(); else if (_designDragButton >= 0 && kb.escapeKey.wasPressedThisFrame) CancelDesignDrag(); else if (!_designPanel.IsOpen && !_playerUi.GameplayInputSuppressed && kb.enterKey.wasPressedThisFrame) OpenDesignExtractionPanel(); else if (_designEditing && !_designPanel.IsOpen && !_playerUi.GameplayInputSuppressed && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed)) { if (kb.zKey.wasPressedThisFrame || kb.yKey.wasPressedThisFrame) CancelDesignDrag(); bool changed = kb.zKey.wasPressedThisFrame ? _designExtraction.TryUndoSelection() : kb.yKey.wasPressedThisFrame && _designExtraction.TryRedoSelection(); if (changed) RefreshDesignMaskPresentation(); } } TickDesignDrag(); Vector3Int? previewCell = null; if (HasDesignMarkerEquipped && !_playerUi.GameplayInputSuppressed && environment.input != null && environment.input.enabled && environment.input.focused && TryGetDesignRayCell(out Vector3Int rayCell)) previewCell = rayCell; _designSelectionView.Present(_designExtraction.First, _designExtraction.Second, previewCell, previewCell.HasValue && _designExtraction.IsIncluded(previewCell.Value), null); _designSelectionView.PresentIncludedCells(_designIncludedPreview);
            // The drag box is drawn only while a drag button is held and the drag is valid;
            // otherwise both ends are null. The last argument flags button 1.
            _designSelectionView.PresentDrag(_designDragButton >= 0 && _designDragValid ? _designDragStart : (Vector3Int?)null, _designDragButton >= 0 && _designDragValid ? _designDragEnd : (Vector3Int?)null, _designDragButton == 1);
            // Panel contents are pushed only while the panel is open, so a closed panel does no
            // presentation work each frame.
            if (_designPanel.IsOpen) { _designPanel.Present(_designExtraction.First, _designExtraction.Second, _designExtraction.Status, _designExtraction.IsExporting); _designPanel.PresentSelection(_designEditing, _designExtraction.IncludedCellCount, _designExtraction.ExcludedCellCount, _designExtraction.SelectionUndoCount, _designExtraction.SelectionRedoCount); } }

        /// <summary>
        /// Tears down the design extraction. The panel is closed first, while _designExtraction
        /// still exists, and only then is the extraction disposed and the panel and selection view
        /// destroyed.
        /// </summary>
        private void DisposeDesignExtraction()
        {
            CloseDesignExtractionPanel();
            _designExtraction?.Dispose(); _designExtraction = null;
            if (_designPanel != null) Destroy(_designPanel.gameObject);
            if (_designSelectionView != null) Destroy(_designSelectionView);
            // Clears the cached design context and sets both corner-frame slots back to -1, so a
            // later extraction starts with no remembered corners.
            _designPanel = null; _designSelectionView = null; _designContext = null; _designContextWorld = null; _designContextDimension = default; _designCornerFrame[0] = _designCornerFrame[1] = -1;
        }

        /// <summary>
        /// A dialogue counts as open exactly while its box object exists; CloseDialogue clears the
        /// box before anything else runs.
        /// </summary>
        public bool IsDialogueOpen => _dialogueBox != null;
        /// <summary>
        /// Reports false when no dialogue is open; otherwise it scans every line of the current
        /// sequence for the speaker.
        /// </summary>
        private bool DialogueHasSpeaker(ContentKey speaker)
        {
            if (_dialogueReading == null) return false;
            foreach (var line in _dialogueReading.Sequence.Lines) if (line.Speaker == speaker) return true;
            return false;
        }
        /// <summary>Index of the current dialogue line, or -1 when no dialogue is open.</summary>
        public int DialogueLineIndex => _dialogueReading == null ? -1 : _dialogueReading.Index;
        /// <summary>
        /// Gives the default key when no dialogue is open.
        /// </summary>
        public ContentKey DialogueSequenceKey => _dialogueReading == null ? default : _dialogueReading.Sequence.Key;
        public IxdeZaUiDialogueView DialogueView => _dialogueView;
        /// <summary>
        /// Opens a dialogue only when none is open, so dialogues never stack, and ignores a null
        /// sequence. The optional read callback runs only if the reading is finished when the
        /// dialogue closes. The skip button is shown only for sequences with more than one line.
        /// </summary>
        private void OpenDialogue(WorldDialogueSequence sequence, Func<ContentKey, string> speakerName, Action read = null, Func<ContentKey, string> speakerRole = null)
        {
            if (sequence == null || _dialogueBox != null) return;
            _dialogueReading = new WorldDialogueReading(sequence);
            _dialogueSpeakerName = speakerName; _dialogueSpeakerRole = speakerRole;
            _dialogueRead = read;
            _dialogueView = CreateConversationView("IxdeZa Dialogue Box", out _dialogueBox);
            _dialogueView.SkipVisible = sequence.Count > 1;
            // The bool that AdvanceDialogue returns is discarded here, because the view only needs
            // the side effect.
            _dialogueView.Advanced += () => AdvanceDialogue();
            _dialogueView.SkipRequested += SkipDialogue;
            ShowDialogueLine();
            Debug.Log("IXDEZA_DIALOGUE opened sequence=" + sequence.Key + " lines=" + sequence.Count);
        }
        /// <summary>
        /// Fills the view from the reading's current line. If there is no name resolver, or it
        /// returns null or empty, the raw speaker key value is shown instead. The role may stay
        /// null.
        /// </summary>
        private void ShowDialogueLine()
        {
            var line = _dialogueReading.Current;
            var speaker = _dialogueSpeakerName == null ? null : _dialogueSpeakerName(line.Speaker);
            var role = _dialogueSpeakerRole == null ? null : _dialogueSpeakerRole(line.Speaker);
            _dialogueView.SetSpeaker(string.IsNullOrEmpty(speaker) ? line.Speaker.Value : speaker, role);
            _dialogueView.ShowLine(line.Text, false);
        }
        /// <summary>Shows the next line, or closes the dialogue after the last one.</summary>
        public bool AdvanceDialogue()
        {
            if (_dialogueBox == null) return false;
            if (_dialogueReading.Advance()) ShowDialogueLine();
            else CloseDialogue();
            return true;
        }
        public void SkipDialogue()
        {
            if (_dialogueBox == null) return;
            // Calls Advance until it returns false. This leaves the reading exactly where
            // AdvanceDialogue would close it, so skipping matches pressing advance through every
            // line.
            while (_dialogueReading.Advance()) { }
            Debug.Log("IXDEZA_DIALOGUE skipped sequence=" + _dialogueReading.Sequence.Key);
            CloseDialogue();
        }
        /// <summary>
        /// Does nothing when no dialogue is open. It logs how far the reading got before clearing
        /// the state.
        /// </summary>
        public void CloseDialogue()
        {
            if (_dialogueBox == null) return;
            Debug.Log("IXDEZA_DIALOGUE closed sequence=" + _dialogueReading.Sequence.Key + " read=" + _dialogueReading.Index);
            // Completion and the callback are captured before the fields are cleared, because they
            // are needed after the reset.
            bool complete = _dialogueReading.IsFinished; var read = _dialogueRead;
            // All dialogue state is cleared before the view ends and before the read callback
            // runs. Because _dialogueBox is already null, the callback can open a new dialogue
            // without OpenDialogue rejecting it.
            var box = _dialogueBox; _dialogueBox = null; _dialogueView = null; _dialogueReading = null; _dialogueSpeakerName = _dialogueSpeakerRole = null; _dialogueRead = null;
            EndConversationView(box);
            if (complete && read != null) read();
        }
        private void ServiceDialogue()
        {
        }

        /// <summary>
        /// Switches drop, attachment, template and crop state to the dimension just entered. It
        /// uses a copy of the session's committed ability image and the session's entity high-water
        /// mark. Any exception is turned into a failure message holding the exception type and
        /// message, and the method returns false.
        /// </summary>
        private bool TryAdoptDimensionState(WorldSaveImage entered, out string failure)
        {
            failure = null;
            try
            {
                // The 16-cell grid matches the 16-per-axis chunk arithmetic used by the drop-view
                // positioning below.
                AbilitySaveImage ability = _identitySession.CopyCommittedAbility(); ulong nextEntity = _identitySession.EntityHighWaterMark; VoxelGridLayout grid = new VoxelGridLayout(16);
                // Without saved drops, an empty snapshot is used that keeps the current drop
                // revision. Otherwise the saved drops are restored in a staged step against the
                // content, the item catalog, the entity mark and the ability's actors, and a
                // snapshot of the result is taken.
                DroppedItemSetSnapshot drops = ability.Drops == null ? new DroppedItemSetSnapshot(_drops.Revision, Array.Empty<DroppedItemSnapshot>()) : IxdeZa.Core.Persistence.DroppedItemPersistence.StageRestore(ability.Drops, _content, _itemCatalog, grid, nextEntity, ability.Actors.Select(actor => actor.Actor)).CaptureSnapshot();
                // The keys are copied into the scratch list first, so each view removal runs
                // outside the enumeration of _dropViews. Every existing drop view is removed
                // before the new snapshot is applied.
                _dropScratch.Clear(); foreach (var id in _dropViews.Keys) _dropScratch.Add(id); foreach (var id in _dropScratch) RemoveDropViewCore(id); _dropScratch.Clear();
                // Setting the sync time to 0 lets the next SynchronizePersistedDropViewsCore call
                // pass its throttle at once and spawn views for the new drops.
                _drops.ApplySnapshot(drops); _nextDropViewSync = 0f;
                _surfaceAttachmentAuthority?.ReplaceForDimension(ability.Attachments, nextEntity);
                _templateAuthority?.ReplaceForDimension(ability.Templates, nextEntity);
                // Crops come from the entered save image. The cached village field farming is
                // dropped with the old dimension's crops.
                if (_farmingAuthority != null) { _farmingAuthority.Load(entered.Crops); _villageFieldFarming = null; }
                return true;
            }
            catch (Exception e) { failure = "Không nạp được trạng thái của thế giới vừa đến: " + e.GetType().Name + ": " + e.Message; return false; }
        }
        /// <summary>
        /// Removes a crop only when one exists at the address.
        /// </summary>
        private void ForgetCropAt(VoxelAddress address) { if (_farmingAuthority != null && _farmingAuthority.TryGetCrop(address, out _)) _farmingAuthority.TryRemoveCrop(address); }
        /// <summary>
        /// After any completed save, the next standard autosave is pushed 120 s out, and the frame
        /// is recorded for the save-on-quit check.
        /// </summary>
        private void NoteGenerationSaved()
        {
            _standardAutosaveAt = Time.realtimeSinceStartup + 120f;
            _lastSavedFrame = Time.frameCount;
        }
        /// <summary>
        /// Runs only for a launched, ready Standard-mode world that is not already saving to quit.
        /// A negative timestamp means the timer is unarmed, so the first qualifying call only arms
        /// it 120 s ahead.
        /// </summary>
        private void ServiceStandardAutosave()
        {
            if (!_identityLaunchKind.HasValue || _selectedGameplayMode != WorldGameplayMode.Standard || !IsReady || _saveAndQuitPending) return;
            float now = Time.realtimeSinceStartup; if (_standardAutosaveAt < 0f) { _standardAutosaveAt = now + 120f; return; }
            // Example: armed at t=100 s, nothing happens until t=220 s.
            if (now < _standardAutosaveAt) return;
            // Retry shortly while travel, summoning or a dialogue is in progress.
            if (IsTravelArrivalHeld || IsSummoningDialogOpen || _dialogueBox != null) { _standardAutosaveAt = now + 10f; return; }
            // The timer is not moved here; NoteGenerationSaved re-arms it once the pending save
            // completes.
            if (_backgroundSave != null) return; // Completing the background save re-arms the interval.
            if (_templateSourceRequest != null) { _standardAutosaveAt = now + 10f; return; }
            // The autosave keeps the status message and notification shown before it.
            string before = _statusMessage; IxdeZaUiMessage beforeNotification = _playerNotification;
            // The earlier status message and notification are restored on both outcomes. Success
            // waits 120 s for the next autosave and failure retries after 10 s, so a save at t=220
            // s is next tried at 340 s or at 230 s.
            if (SaveNow(true))
            {
                _statusMessage = before; _playerNotification = beforeNotification;
                _standardAutosaveAt = now + 120f;
            }
            else { _statusMessage = before; _playerNotification = beforeNotification; _standardAutosaveAt = now + 10f; }
        }

        /// <summary>Whether a background save is still pending.</summary>
        public bool IsBackgroundSavePending => _backgroundSave != null;

        /// <summary>Main-thread time of the last background save completion (ms).</summary>
        public double LastBackgroundSaveInstallMs { get; private set; }

        /// <summary>Completes a pending background save on the main thread; a
        /// failure drops it and reports a runtime failure.</summary>
        private void ServiceBackgroundSave()
        {
            // With no pending save there is nothing to complete.
            if (_backgroundSave == null) return;
            // A pending save is dropped without completion once the session is gone or no longer
            // admitted.
            if (_identitySession == null || !_identitySession.IsAdmitted) { _backgroundSave = null; return; }
            try
            {
                var installClock = Stopwatch.StartNew();
                // A false result means the save is not ready yet. It stays pending and is tried
                // again on the next call.
                if (!_identitySession.TryCompleteBackgroundSave(_backgroundSave, out ulong generation)) return;
                // The timing covers only the main-thread completion call of a save that completed.
                LastBackgroundSaveInstallMs = installClock.Elapsed.TotalMilliseconds;
                _backgroundSave = null;
                // The new generation is recorded, and NoteGenerationSaved re-arms the standard
                // autosave timer.
                SaveGeneration = generation; NoteGenerationSaved();
                _statusMessage = "Đã tự lưu, generation " + SaveGeneration + ".";
            }
            catch (Exception e)
            {
                // An exception clears the pending save, so DrainBackgroundSave stops waiting, and
                // reports a runtime failure with -1.
                _backgroundSave = null; string failure = "Tự lưu thất bại: " + e.GetType().Name + ": " + e.Message;
                Debug.LogWarning(failure, this); FailRuntimeStartup(failure, -1);
            }
        }

        /// <summary>
        /// Returns the session only after any background save has been completed or abandoned.
        /// </summary>
        private OfflineWorldReadySession DrainedSession()
        {
            DrainBackgroundSave();
            return _identitySession;
        }

        /// <summary>
        /// Blocks the calling thread and polls ServiceBackgroundSave about once per millisecond. It
        /// returns as soon as the pending save is cleared, whether through completion, session loss
        /// or an exception.
        /// </summary>
        private void DrainBackgroundSave()
        {
            var clock = Stopwatch.StartNew();
            while (_backgroundSave != null)
            {
                ServiceBackgroundSave();
                if (_backgroundSave == null) return;
                // After 60000 ms the save is abandoned and a runtime failure is reported, instead
                // of waiting forever.
                if (clock.ElapsedMilliseconds > 60000)
                {
                    _backgroundSave = null;
                    FailRuntimeStartup("Tự lưu không hoàn tất sau 60 giây.", -1);
                    return;
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Saves once more on quit, but only for a launched, ready world whose session is still
        /// admitted.
        /// </summary>
        private void OnApplicationQuit()
        {
            // A save that finished in the last couple of frames is not repeated.
            if (!_identityLaunchKind.HasValue || !IsReady || _identitySession == null || !_identitySession.IsAdmitted) return;
            // Example: a save recorded at frame 100 suppresses the quit save through frame 102; at
            // frame 103 a new save runs.
            if (_lastSavedFrame >= 0 && Time.frameCount - _lastSavedFrame <= 2) return;
            // A refused save is only logged, with the current status message attached.
            if (!SaveNow()) Debug.LogWarning("IXDEZA_SAVE_ON_QUIT_REFUSED " + _statusMessage);
        }

        /// <summary>
        /// The sync runs only if the template-root scene mutation guard can be entered. The guard
        /// is released in finally, even when the core throws.
        /// </summary>
        private void SynchronizePersistedDropViews() { if (!TryEnterTemplateRootSceneMutation()) return; try { SynchronizePersistedDropViewsCore(); } finally { ExitTemplateRootSceneMutation(); } }
        /// <summary>
        /// Throttled to once per 0.25 s of unscaled time. Views whose drop no longer exists in the
        /// store are removed first, and then each stored drop is given a view or loses it,
        /// depending on whether its voxel's chunk is loaded.
        /// </summary>
        private void SynchronizePersistedDropViewsCore()
        {
            if (_drops == null || environment == null || !environment.initialized || Time.unscaledTime < _nextDropViewSync)
            {
                return;
            }
            _nextDropViewSync = Time.unscaledTime + 0.25f;
            _dropScratch.Clear();
            foreach (EntityId entity in _dropViews.Keys)
            {
                if (!_drops.TryGet(entity, out _)) _dropScratch.Add(entity);
            }
            foreach (EntityId entity in _dropScratch) RemoveDropView(entity);
            foreach (DroppedItemSnapshot drop in _drops.CaptureAll())
            {
                // LocalIndex encodes x as index % 16, z as (index / 16) % 16 and y as index / 256,
                // and 0.5 is added to reach the cell center. Example: chunk (1,0,-1) with index
                // 300 gives x=16+12+0.5=28.5, y=0+1+0.5=1.5 and z=-16+2+0.5=-13.5.
                VoxelAddress a = drop.Origin;
                double x = a.Chunk.X * 16d + (a.LocalIndex % 16) + 0.5d;
                double y = a.Chunk.Y * 16d + (a.LocalIndex / (16 * 16)) + 0.5d;
                double z = a.Chunk.Z * 16d + ((a.LocalIndex / 16) % 16) + 0.5d;
                // Drops at 32768 or more on any axis get no view; any existing view is removed.
                if (Math.Abs(x) >= 32768d || Math.Abs(y) >= 32768d || Math.Abs(z) >= 32768d)
                {
                    RemoveDropView(drop.Entity);
                    continue;
                }
                // A view is removed when the drop's chunk is missing, not populated or inactive in
                // the hierarchy. A view is spawned only when none exists, and existing views are
                // left in place.
                if (!environment.GetVoxelIndex(new Vector3d(x, y, z), out var chunk, out var index, false) || chunk == null || !chunk.isPopulated || !chunk.gameObject.activeInHierarchy)
                {
                    RemoveDropView(drop.Entity);
                }
                else if (!_dropViews.ContainsKey(drop.Entity))
                {
                    SpawnDropView(drop.Entity, chunk, index);
                }
            }
        }

        // Nearby drops of the same item merge up to the item's stack cap.
        private void MergeNearbyDrops() { if (!TryEnterTemplateRootSceneMutation()) return; try { MergeNearbyDropsCore(); } finally { ExitTemplateRootSceneMutation(); } }
        /// <summary>
        /// Throttled to once per 0.4 s and skipped with fewer than two views. Drop ids are copied
        /// into the scratch list, and each drop is compared only with the drops after it.
        /// </summary>
        private void MergeNearbyDropsCore()
        {
            if (_drops == null || _dropViews.Count < 2 || Time.unscaledTime < _nextDropMergeCheck)
                return;
            _nextDropMergeCheck = Time.unscaledTime + 0.4f;
            _dropScratch.Clear();
            foreach (EntityId id in _dropViews.Keys) _dropScratch.Add(id);
            for (int i = 0; i < _dropScratch.Count; i++)
            {
                EntityId first = _dropScratch[i];
                if (!_dropViews.TryGetValue(first, out DropViewState state) || state.View == null
                    || !_drops.TryGet(first, out DroppedItemSnapshot drop))
                    continue;
                ushort capacity = StructureClearanceMaxRise;
                ItemCatalogEntry entry = default;
                if (_itemCatalog != null && _itemCatalog.TryGet(drop.Stack.Item, ref entry))
                    capacity = entry.MaximumStack;
                // Drops that are already at capacity are never merge targets.
                if (drop.Stack.Quantity >= capacity)
                    continue;
                Vector3 p = state.View.transform.position;
                for (int j = i + 1; j < _dropScratch.Count; j++)
                {
                    EntityId second = _dropScratch[j];
                    if (!_dropViews.TryGetValue(second, out DropViewState otherView) || otherView.View == null
                        || !_drops.TryGet(second, out DroppedItemSnapshot other)
                        || other.Stack.Item != drop.Stack.Item)
                        continue;
                    Vector3 q = otherView.View.transform.position;
                    // Squared distance is compared with 1.6 squared, which is 2.56, so only drops
                    // within 1.6 units merge.
                    if ((p - q).sqrMagnitude > 1.6f * 1.6f)
                        continue;
                    DroppedItemSnapshot destination = default, remainder = default;
                    // The merge goes into the first drop. A null remainder means the second drop
                    // was fully absorbed and its view is removed; otherwise the second view shows
                    // what is left.
                    if (!_drops.TryMerge(first, second, capacity, out destination, out remainder))
                        continue;
                    IxdeZaDropVisual.UpdateQuantity(state.View, destination.Stack.Quantity);
                    // Keeping the merged snapshot makes later candidates, and the capacity check,
                    // use the updated quantity. The inner loop stops once the first drop is full.
                    drop = destination;
                    if (remainder == null)
                        RemoveDropView(second);
                    else
                        IxdeZaDropVisual.UpdateQuantity(otherView.View, remainder.Stack.Quantity);
                    if (drop.Stack.Quantity >= capacity)
                        break;
                }
            }
        }

        /// <summary>Earth-rend bookkeeping: blocks broken by Địa phá this session.</summary>
        public int EarthRendBroken { get; private set; }
        /// <summary>Display label of the earth-rend key; N when no bindings are available.</summary>
        private string EarthRendKeyLabel => _playerUi == null || _playerUi.InputBindings == null ? "N" : _playerUi.InputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.SkillSlot3);
        /// <summary>Casts the earth-rend when its bound key is pressed.</summary>
        private void ServiceEarthRend()
        {
            // Acts only on the frame the SkillSlot3 binding is pressed. It does nothing while
            // gameplay input is suppressed or a dialogue is open.
            var keyboard = Keyboard.current;
            if (keyboard == null || _playerUi == null || _playerUi.InputBindings == null) return;
            if (!_playerUi.InputBindings.WasPressed(IxdeZaGameplayInputAction.SkillSlot3, keyboard)) return;
            if (_playerUi.GameplayInputSuppressed || IsDialogueOpen) return;
            TryCastEarthRend();
        }

        /// <summary>Cast Địa phá at the voxel under the camera ray.</summary>
        public bool TryCastEarthRend()
        {
            // Checks run in order: pending creative publication, magic allowed, stun, cooldown,
            // mana, then aim. Most rejections set a status message; those from stun, a failed mana
            // lookup, a failed mana charge or a failed write return false without one.
            if (RejectPendingCreativePublication()) return false;
            if (!MagicEyeAllowed) { SetRejectedStatus("Địa phá chỉ dùng được ở nơi có ma tố, sau khi đã được triệu hồi."); return false; }
            if (IsPlayerStunned) return false;
            float readyIn = _earthRendReadyAt - Time.time;
            // Cooldown uses scaled Time.time and rounds up, so 2.3 s left reads as 3 seconds.
            if (readyIn > 0f) { SetRejectedStatus("Địa phá đang hồi: còn " + Mathf.CeilToInt(readyIn) + " giây."); return false; }
            ContentHandle mana = default;
            if (_abilityAuthority == null || _content == null || !_content.TryResolve(BuiltInWorldPackIds.Mana, ref mana) || !_abilityAuthority.TryGetResourceValue(_actor, mana, out int pool)) return false;
            // The cast needs at least 20 mana in the actor's pool.
            if (pool < 20) { SetRejectedStatus("Không đủ pháp lực cho Địa phá (cần " + 20 + ")."); return false; }
            if (!TryAimEarthRend(out Vector3Int cell, out Vector3 point)) { SetRejectedStatus("Địa phá cần một khối trong tâm ngắm (trong " + Mathf.RoundToInt(20f) + " m)."); return false; }
            var writes = new List<VoxelWrite>(); var written = new HashSet<VoxelAddress>();
            // The offsets in IsekaiEarthRend.Cells are applied around the aimed cell, and only
            // cells that pass CanRend are written as empty.
            foreach (var offset in IsekaiEarthRend.Cells)
            {
                int wx = cell.x + offset.Item1, wy = cell.y + offset.Item2, wz = cell.z + offset.Item3;
                if (!CanRend(wx, wy, wz, out VoxelAddress address)) continue;
                writes.Add(new VoxelWrite(address, VoxelValue.Empty)); written.Add(address);
            }
            // Mana is charged only after at least one cell is known to be breakable.
            if (writes.Count == 0) { SetRejectedStatus("Khối này không thể phá bằng Địa phá."); return false; }
            if (!_abilityAuthority.TryApplyResourceDelta(_actor, mana, -20, out _, out _)) return false;
            if (!ApplyEnvironmentalWrites(writes, written)) return false;
            // The 6 s cooldown and the broken-block count are updated only after the voxel writes
            // succeed.
            _earthRendReadyAt = Time.time + 6f;
            EarthRendBroken += writes.Count;
            // Follow-on effects run per broken cell, first trees and then growth, before the
            // strike and the visual at the impact point.
            foreach (var broken in writes) TryFellUnsupportedTree(broken.Address);
            foreach (var carrier in writes) DropUnsupportedGrowth(carrier.Address);
            StrikeInEarthRend(point);
            PresentEarthRend(point);
            NoteHeroTrialCast();
            // The remaining mana shown is the pool read before the charge minus 20.
            _statusMessage = "Địa phá: " + writes.Count + " khối vỡ vụn; pháp lực còn " + (pool - 20) + ".";
            Debug.Log("IXDEZA_EARTH_REND cells=" + writes.Count + " at=" + cell);
            return true;
        }

        /// <summary>Voxel cell under the crosshair, within spell range.</summary>
        private bool TryAimEarthRend(out Vector3Int cell, out Vector3 point)
        {
            cell = default; point = default;
            var camera = SpellCamera;
            if (camera == null || environment == null || controller == null) return false;
            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
            VoxelHitInfo info = default;
            if (!environment.RayCast(ray.origin, ray.direction, ref info, 20f, 0,
                    ColliderTypes.IgnorePlayer, controller.crosshairHitLayerMask)
                || info.chunk == null) return false;
            // Flooring the voxel center gives the integer cell, also for negatives: a center of
            // -3.5 gives cell -4.
            cell = new Vector3Int(
                (int)Math.Floor(info.voxelCenter.x), (int)Math.Floor(info.voxelCenter.y),
                (int)Math.Floor(info.voxelCenter.z));
            point = new Vector3((float)info.point.x, (float)info.point.y, (float)info.point.z);
            return true;
        }

        /// <summary>A cell can be rent when it holds a solid, breakable,
        /// unwarded voxel that the world still records as filled.</summary>
        private bool CanRend(int x, int y, int z, out VoxelAddress address)
        {
            // The address is set first, so the out value is filled even when the cell is rejected.
            address = StructureWorldAddress(x, y, z);
            var voxel = environment.GetVoxel(
                new Vector3d(x + 0.5, y + 0.5, z + 0.5), false, false);
            // The voxel is sampled at the cell center. Empty and water-holding voxels are
            // rejected.
            if (!voxel.hasContent || voxel.hasWater) return false;
            var type = voxel.type;
            // A voxel type with resistance 0 or 255 cannot be rent.
            if (type == null || type.resistancePoints == 0 || type.resistancePoints == 255) return false;
            if (IsStructureWarded(address)) return false;
            // Besides the scene voxel, the world's voxel record must also hold a non-empty value
            // at the address.
            return VoxelCallers.TryRead(address, out VoxelValue value) && !value.IsEmpty;
        }

        /// <summary>Earth-rend knocks back beasts and hurts figures within its
        /// radius of the impact point, attributed to the player.</summary>
        private void StrikeInEarthRend(Vector3 point)
        {
            const float StrikeRadius = 2.6f;
            if (_wildlife != null)
            {
                var animals = _wildlife.Animals;
                for (int i = animals.Count - 1; i >= 0; i--)
                {
                    var beast = animals[i];
                    if (beast == null || beast.Dead || beast.Root == null) continue;
                    var away = beast.Root.position - point;
                    if (away.magnitude > StrikeRadius) continue;
                    _wildlife.Land(beast, away, 4,
                        OpeningWalkSeconds, 4f, out _);
                }
            }
            // The loop runs over a copy of _figures, so it is unaffected if HurtFigure changes the
            // collection.
            foreach (var figure in _figures.ToArray())
            {
                if (figure == null || figure.Fainted) continue;
                if ((figure.transform.position - point).magnitude > StrikeRadius) continue;
                HurtFigure(figure, IxdeZa.Packs.Isekai.Runtime.IsekaiFigureCombat.PlayerBlowOnPerson(4), point, true);
            }
        }
    }
}
