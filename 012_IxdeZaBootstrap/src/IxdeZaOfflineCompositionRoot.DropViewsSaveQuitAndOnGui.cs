/*
 * Runs the offline runtime's item drops, its hold on the VoxelPlay character controller, its ways
 * of leaving a session, and its diagnostic and player UI. Each frame, drop views are stepped from
 * a snapshot of their keys, and a drop is picked up once it is old enough and close enough to the
 * player. Controller flags are recorded before IxdeZa overrides them, and they are written back
 * only after configuration has actually happened. Save-and-quit, return-to-menu, playtest reset
 * and startup failure share _saveAndQuitPending, IsReady, _runtimeAttemptEpoch and the persistence
 * lease. Each of them tears down the runtime and releases the lease before reloading a scene or
 * exiting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;
using FishNet.Component.Spawning;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Syncs views with persisted drops and merges nearby ones. Then, for each view, it steps
        /// the drop's physics, turns it toward the camera and may pick it up.
        /// </summary>
        private void UpdateDropViewsCore()
        {
            SynchronizePersistedDropViews();
            MergeNearbyDrops();
            // Synchronization and merging still run without a controller; only physics and pickup
            // need the player.
            if (controller == null)
                return;
            // Keys are copied first so the loop never enumerates _dropViews directly. The
            // TryGetValue below skips entries that are gone by the time their turn comes.
            _dropScratch.Clear();
            foreach (EntityId entity in _dropViews.Keys)
                _dropScratch.Add(entity);
            float deltaTime = Time.deltaTime;
            Camera cameraMain = environment != null ? environment.cameraMain : null;

            for (int index = 0; index < _dropScratch.Count; index++)
            {
                EntityId entity = _dropScratch[index];
                DropViewState state;
                // The Unity null check also skips views whose GameObject has already been
                // destroyed.
                if (!_dropViews.TryGetValue(entity, out state) || state.View == null)
                    continue;

                // Grounded state, vertical velocity and base height are passed by ref, so the
                // physics step can update them across frames.
                IxdeZaDropVisual.UpdateDropPhysics(
                    state.View.transform,
                    ref state.IsGrounded,
                    ref state.VelocityY,
                    ref state.BaseY,
                    state.SpawnTime,
                    environment,
                    deltaTime);
                IxdeZaDropVisual.FaceCamera(state.View, cameraMain);

                Vector3 dropPosition = state.View.transform.position;
                // A drop younger than 0.35 s cannot be picked up, so a freshly spawned item is not
                // collected in the same instant.
                if (Time.time - state.SpawnTime < 0.35f)
                    continue;
                Vector3 delta = controller.transform.position - dropPosition;
                // 2.25 is 1.5 squared, so pickup needs the player within 1.5 units without a
                // square root. An offset of (1, 0, 1) gives 2 and triggers pickup; (1.2, 0, 1)
                // gives 2.44 and does not.
                if (delta.sqrMagnitude <= 2.25f)
                    TryPickup(entity);
            }
        }
        /// <summary>
        /// Removal happens only if the template-root mutation scope can be entered; otherwise the
        /// view stays. The scope is exited in finally even if removal throws.
        /// </summary>
        private void RemoveDropView(EntityId dropEntity)
        {
            if (!TryEnterTemplateRootSceneMutation()) return;
            try { RemoveDropViewCore(dropEntity); }
            finally { ExitTemplateRootSceneMutation(); }
        }

        /// <summary>
        /// Unknown ids are ignored. The entry is removed from the map before its GameObject is
        /// destroyed.
        /// </summary>
        private void RemoveDropViewCore(EntityId dropEntity)
        {
            if (!_dropViews.TryGetValue(dropEntity, out DropViewState state))
                return;

            _dropViews.Remove(dropEntity);
            if (state.View != null)
                UnityEngine.Object.Destroy(state.View);
        }
        /// <summary>
        /// Runs once per configuration, guarded by _controllerConfigured. Each overridden
        /// controller flag is recorded first so RestoreController can write it back.
        /// </summary>
        private void ConfigureController()
        {
            if (controller == null || _controllerConfigured)
                return;

            _previousManageAttack = controller.manageAttack;
            _previousManageBuild = controller.manageBuild;
            _previousManageSelectVoxel = controller.manageSelectVoxel;
            _previousManageFly = controller.manageFly;
            _previousFreeCam = controller.freeCamMode;
            _previousStartOnFlat = controller.startOnFlat;
            // The village spawn applies only to a non-server Isekai1 session. If the environment
            // is not initialized yet, the spawn waits for OnInitialized, and the handler
            // unsubscribes itself.
            if (environment != null && !environment.isServerMode && _selectedPack == IxdeZaBuiltInPack.Isekai1)
            {
                // Keep VoxelPlay off Flat and move the player to the home village
                // once the environment is initialized.
                controller.startOnFlat = false;
                if (environment.initialized)
                    ApplyResolvedVillageSpawn();
                else
                    environment.OnInitialized += ApplyResolvedVillageSpawn;
            }

            // IxdeZa owns player interaction.
            controller.manageAttack = false;
            controller.manageBuild = false;
            controller.manageSelectVoxel = false;
            // Flight is not managed by VoxelPlay.
            controller.manageFly = false;
            controller.SetFreeCamMode(false);
            controller.isFlying = false;

            // The crosshair mask and water option are recorded just before they are overridden.
            _previousCrosshairHitLayerMask = controller.crosshairHitLayerMask;
            _previousCrosshairIgnoreWater = controller.ignoreWater;
            // Crosshair raycasts ignore water everywhere and skip the
            // Ignore Raycast layer.
            controller.ignoreWater = IgnoreWaterOption.Everywhere;
            // NameToLayer returns -1 when the layer is missing, and the guard skips the mask
            // change in that case. For layer 2, the bit 1<<2 = 4 is cleared from the mask.
            int ignoreRaycastLayerNumber = LayerMask.NameToLayer("Ignore Raycast");
            if (ignoreRaycastLayerNumber >= 0)
                controller.crosshairHitLayerMask &= ~(1 << ignoreRaycastLayerNumber);

            // Set last, so RestoreController only writes back values that were actually recorded.
            _controllerConfigured = true;
        }
        /// <summary>
        /// Can run directly or as the OnInitialized handler; it unsubscribes first so it fires
        /// once. It moves the player to the approach point's x and z. With terrain at 40 and a
        /// character height of 1.8, y becomes 40 + 0.9 + 0.1 = 41.0.
        /// </summary>
        private void ApplyResolvedVillageSpawn()
        {
            EnterInvalidatingTemplateRootSceneMutation();
            try
            {
                if (environment != null)
                    environment.OnInitialized -= ApplyResolvedVillageSpawn;
                // Nothing moves when the controller is gone, the pack has changed, or no
                // home-village approach resolves.
                if (controller == null
                    || _selectedPack != IxdeZaBuiltInPack.Isekai1
                    || !TryGetHomeVillageApproach(out Vector3 spawn))
                    return;

                Vector3 position = controller.transform.position;
                position.x = spawn.x;
                position.z = spawn.z;
                float terrainHeight = environment != null ? environment.GetTerrainHeight(position) : 0f;
                // A terrain height of zero or less keeps the player's current y.
                if (terrainHeight > 0f)
                    position.y = terrainHeight + controller.GetCharacterHeight() * 0.5f + 0.1f;
                controller.transform.position = position;
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }
        /// <summary>
        /// The health bridge is released and the spawn handler is unsubscribed even when the
        /// controller was never configured. Only the flag write-back depends on
        /// _controllerConfigured.
        /// </summary>
        private void RestoreController()
        {
            ReleaseNativeHealthBridge();
            if (environment != null)
                environment.OnInitialized -= ApplyResolvedVillageSpawn;
            if (controller == null || !_controllerConfigured)
                return;

            controller.manageAttack = _previousManageAttack;
            controller.manageBuild = _previousManageBuild;
            controller.manageSelectVoxel = _previousManageSelectVoxel;
            // Creative flight is turned off while IxdeZa still manages flight, before manageFly is
            // handed back.
            TrySetCreativeFlight(false);
            controller.manageFly = _previousManageFly;
            controller.SetFreeCamMode(_previousFreeCam);
            controller.startOnFlat = _previousStartOnFlat;
            controller.crosshairHitLayerMask = _previousCrosshairHitLayerMask;
            controller.ignoreWater = _previousCrosshairIgnoreWater;
            _controllerConfigured = false;
        }
        private void SetRejectedStatus(string message)
        {
            // A null or empty message is replaced by a fixed default rejection text.
            _statusMessage = string.IsNullOrEmpty(message) ? "Yêu cầu bị từ chối." : message;
        }
        /// <summary>
        /// A repeated request while an exit is pending only shows the pending notice again and
        /// returns true, without a second save. A failed save returns false and leaves the session
        /// running.
        /// </summary>
        public bool SaveAndQuit()
        {
            Debug.Log("[IxdeZa Exit] Save-and-quit requested.");
            if (_saveAndQuitPending)
            {
                _playerNotification = new IxdeZaUiMessage(
                    BuiltInLocalizationKeys.SaveAndQuitPending,
                    IxdeZaUiMessageSeverity.Info);
                return true;
            }

            if (!SaveNow())
            {
                Debug.LogWarning("[IxdeZa Exit] Save rejected: " + _statusMessage);
                return false;
            }

            Debug.Log("[IxdeZa Exit] Save committed, generation " + SaveGeneration + ".");
            _statusMessage = "Đã lưu generation " + SaveGeneration + "; đang thoát an toàn.";
            _playerNotification = new IxdeZaUiMessage(
                BuiltInLocalizationKeys.SaveAndQuitPending,
                IxdeZaUiMessageSeverity.Info);
            // Set before the coroutine starts, so later quit or return-to-menu requests take their
            // pending paths.
            _saveAndQuitPending = true;
            // Capture the live world for the menu backdrop, then exit.
            StartCoroutine(CaptureThenExit());
            return true;
        }
        /// <summary>
        /// The backdrop capture finishes completely before shutdown is requested.
        /// </summary>
        private IEnumerator CaptureThenExit()
        {
            yield return CaptureMenuBackdrop();
            yield return ExitAfterPlayerUiFrame();
        }
        /// <summary>
        /// Does nothing without a world slot or player UI. Active Crosshair objects under the view
        /// camera are hidden and the voxel highlight is turned off so neither appears in the
        /// captured image.
        /// </summary>
        private IEnumerator CaptureMenuBackdrop()
        {
            if (string.IsNullOrEmpty(_lastInteractiveWorldSlot)) yield break;
            if (_playerUi == null) yield break;
            List<GameObject> crosshairs = new List<GameObject>();
            // Prefers the camera under the controller and falls back to Camera.main.
            Camera viewCamera = controller != null ? controller.GetComponentInChildren<Camera>() : Camera.main;
            if (viewCamera != null)
                foreach (Transform child in viewCamera.GetComponentsInChildren<Transform>())
                    if (child.name == "Crosshair" && child.gameObject.activeSelf)
                    {
                        child.gameObject.SetActive(false);
                        crosshairs.Add(child.gameObject);
                    }
            if (environment != null) environment.VoxelHighlight(false);
            // The player UI's canvases are passed to the capture. The finally block re-enables
            // every hidden crosshair that still exists, even if the capture throws.
            try { yield return IxdeZaMenuBackdrop.Capture(_lastInteractiveWorldSlot, _playerUi.GetComponentsInChildren<Canvas>()); }
            finally
            {
                foreach (GameObject crosshair in crosshairs)
                    if (crosshair != null) crosshair.SetActive(true);
            }
        }
        /// <summary>
        /// Drops the bool result so the call fits the plain callback passed to
        /// ConfigureSharedWorld.
        /// </summary>
        private void RequestReturnToMenu() { SaveAndReturnToMenu(); }

        /// <summary>Save the runtime-owned authority, then return to the IxdeZa
        /// main menu after releasing the exclusive world lease.
        /// The menu shell observes the committed state after Unity reloads.</summary>
        public bool SaveAndReturnToMenu()
        {
            // Refused while any exit is pending or the runtime is not ready.
            if (_saveAndQuitPending || !IsReady)
                return false;
            // On a failed save the player sees a rejection message and stays in the world.
            if (!SaveNow())
            {
                _playerUi?.ShowInteractionFeedback(
                    BuiltInLocalizationKeys.SubmissionRejected,
                    IxdeZaUiMessageSeverity.Error);
                return false;
            }
            _saveAndQuitPending = true;
            _statusMessage = "Đã lưu, đang về menu.";
            StartCoroutine(ReturnToMenuAfterPlayerUiFrame());
            return true;
        }
        /// <summary>
        /// Waits one frame, captures the backdrop, then tears down. IsReady and the epoch change
        /// before teardown so late work from this attempt is ignored. The lease is released even if
        /// teardown throws.
        /// </summary>
        private IEnumerator ReturnToMenuAfterPlayerUiFrame()
        {
            yield return null;
            yield return CaptureMenuBackdrop();
            // Resolved before teardown and stored in the recovery record that the reloaded scene
            // uses.
            string catalogRoot = ResolveWorldCatalogRoot();
            IsReady = false;
            _runtimeAttemptEpoch++;
            try { TeardownRuntime(); }
            finally { ReleasePersistenceLease(); }
            // A null message means the menu reopens without showing an error.
            _pendingInteractiveRecovery =
                new InteractiveWorldRecovery(catalogRoot, null);
            DismissInteractiveShell();
            VoxelPlay4SceneLifecycle.ShutdownBeforeSceneUnload(environment, controller);
            SceneManager.LoadScene(SceneManager.GetActiveScene().name, LoadSceneMode.Single);
        }
        /// <summary>
        /// The one-frame wait lets the player UI draw once before the exit request with code 0.
        /// </summary>
        private static IEnumerator ExitAfterPlayerUiFrame()
        {
            yield return null;
            Debug.Log("[IxdeZa Exit] Requesting application shutdown.");
            IxdeZaApplicationExit.Request(0);
        }
        /// <summary>
        /// Needs two presses. The first, or any press after the window ends, opens a 5-second
        /// window and returns false. Pressing at t=100 arms until 105; pressing again at 103
        /// resets, while pressing at 106 re-arms until 111.
        /// </summary>
        public bool RequestNewPlaytestReset()
        {
            if (!IsReady || string.IsNullOrWhiteSpace(_saveBasePath))
                return false;
            if (_identityLaunchKind.HasValue)
            {
                SetRejectedStatus("Identity-aware Standard worlds do not support the legacy playtest reset action.");
                return false;
            }

            // Unscaled time keeps the window independent of Time.timeScale.
            double now = Time.unscaledTimeAsDouble;
            if (now > _resetConfirmationUntil)
            {
                _resetConfirmationUntil = now + 5d;
                _statusMessage = "Nhấn Ctrl+F9 lần nữa trong 5 giây để xóa save playtest và bắt đầu mới.";
                return false;
            }

            try
            {
                // Read before teardown, so it reflects whether a prepared world was still owned
                // when reset was requested. In that case VoxelPlay shutdown is skipped.
                bool requestedBeforeBeginPlay = _ownedPreparedWorld != null;
                TeardownRuntime();
                // Files are deleted while the runtime still holds its lease, then the lease is
                // released.
                DeleteOwnedPlaytestSaveSet();
                ReleasePersistenceLease();
                _resetConfirmationUntil = 0d;
                IsReady = false;
                if (!requestedBeforeBeginPlay)
                    VoxelPlay4SceneLifecycle.ShutdownBeforeSceneUnload(
                        environment,
                        controller);
                // Loads the scene named IxdeZa rather than reloading the active scene.
                SceneManager.LoadScene("IxdeZa", LoadSceneMode.Single);
                return true;
            }
            catch (Exception exception)
            {
                // Any failing step is reported through Fail and returns false; earlier steps are
                // not undone.
                Fail("Không thể reset playtest: " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }
        /// <summary>
        /// Canonicalizes the base path and lists the manifest plus the world, inventory,
        /// progression and ability files for slots 0 and 1. Each path comes with .bak and .tmp
        /// variants, giving (1 + 2 × 4) × 3 = 27 paths. Throws when the base path is blank.
        /// </summary>
        public static IReadOnlyList<string> GetPlaytestSavePaths(string basePath)
        {
            if (string.IsNullOrWhiteSpace(basePath))
                throw new ArgumentException("Save base path is required.", nameof(basePath));
            string canonicalBase = Path.GetFullPath(basePath);

            List<string> paths = new List<string>();
            AddAtomicPaths(paths, WorldSaveGenerationCoordinator.GetManifestPath(canonicalBase));
            for (byte slot = 0; slot < 2; slot++)
            {
                AddAtomicPaths(paths, WorldSaveGenerationCoordinator.GetWorldSlotPath(canonicalBase, slot));
                AddAtomicPaths(paths, WorldSaveGenerationCoordinator.GetInventorySlotPath(canonicalBase, slot));
                AddAtomicPaths(paths, WorldSaveGenerationCoordinator.GetProgressionSlotPath(canonicalBase, slot));
                AddAtomicPaths(paths, WorldSaveGenerationCoordinator.GetAbilitySlotPath(canonicalBase, slot));
            }

            return paths.AsReadOnly();
        }
        /// <summary>
        /// Acquires an exclusive lease itself, deletes under the lease's current path, and disposes
        /// the lease through using.
        /// </summary>
        public static void DeletePlaytestSaveSet(string basePath)
        {
            using (ExclusiveWorldPathLease directAttempt = ExclusiveWorldPathLease.Acquire(basePath))
                DeletePlaytestSaveSetUnderLease(directAttempt.CurrentPath);
        }
        /// <summary>
        /// Requires the runtime's own lease and throws InvalidOperationException without it.
        /// </summary>
        private void DeleteOwnedPlaytestSaveSet()
        {
            if (_persistenceLease == null)
                throw new InvalidOperationException("The offline runtime does not own its persistence lease.");
            DeletePlaytestSaveSetUnderLease(_persistenceLease.CurrentPath);
        }
        /// <summary>
        /// The family guard check runs before any deletion. Missing files are skipped.
        /// </summary>
        private static void DeletePlaytestSaveSetUnderLease(string canonicalBasePath)
        {
            SaveFamilyGuard familyGuard = new SaveFamilyGuard(new SystemAtomicFileSystem());
            familyGuard.ThrowIfLegacyAccessIsUnsafe(canonicalBasePath);
            IReadOnlyList<string> paths = GetPlaytestSavePaths(canonicalBasePath);
            for (int index = 0; index < paths.Count; index++)
                if (File.Exists(paths[index]))
                    File.Delete(paths[index]);
        }
        /// <summary>
        /// True as soon as any of the 27 coordinated paths exists.
        /// </summary>
        private static bool HasCoordinatedSaveArtifacts(string canonicalBasePath)
        {
            IReadOnlyList<string> paths = GetPlaytestSavePaths(canonicalBasePath);
            for (int index = 0; index < paths.Count; index++)
                if (File.Exists(paths[index]))
                    return true;
            return false;
        }
        /// <summary>
        /// The message states the files were left unchanged and points to the New Playtest reset.
        /// The detail is appended at the end.
        /// </summary>
        private static InvalidOperationException CreateSaveRecoveryException(
            string detail,
            Exception innerException = null)
        {
            return new InvalidOperationException(
                "Saved profile recovery failed. Coordinated save files were left unchanged; use the explicit New Playtest reset action to start fresh. " + detail,
                innerException);
        }
        /// <summary>
        /// Adds the live path and its .bak and .tmp siblings, in that order.
        /// </summary>
        private static void AddAtomicPaths(List<string> paths, string currentPath)
        {
            paths.Add(currentPath);
            paths.Add(currentPath + ".bak");
            paths.Add(currentPath + ".tmp");
        }
        /// <summary>
        /// The first check applies to identity launches: stage locks, mastery shortfalls and
        /// out-of-scope targets get one locked text. After that, an authority step's status is
        /// formatted. Otherwise, lock and mastery causes get a commission hint, and any other
        /// status is shown by name.
        /// </summary>
        private void SetAbilityRejectedStatus(string abilityName, IsekaiAbilityCastResult result)
        {
            if ((result.Status == IsekaiAbilityCastStatus.LockedByStage ||
                 result.Status == IsekaiAbilityCastStatus.InsufficientMastery ||
                 (result.AuthorityStep != null && result.AuthorityStep.Request.Result.Status == AbilityResultStatus.TargetOutsideScope))
                && _identityLaunchKind.HasValue)
            {
                SetRejectedStatus(abilityName + ": Phép này chưa mở khóa.");
                return;
            }
            if (result.AuthorityStep != null)
            {
                SetRejectedStatus(abilityName + ": " +
                    IxdeZaIsekaiAbilityHud.FormatRejection(result.AuthorityStep.Request.Result.Status));
                return;
            }
            string detail = result.Status == IsekaiAbilityCastStatus.LockedByStage ||
                            result.Status == IsekaiAbilityCastStatus.InsufficientMastery
                ? "Phép chưa mở khóa; hãy hoàn thành và báo cáo commission công hội."
                : "Không thể thi triển: " + result.Status + ".";
            SetRejectedStatus(abilityName + ": " + detail);
        }
        /// <summary>
        /// Always returns true. Identity launches only set the message. Other launches save and
        /// append the generation; if SaveNow returns false, the message is not written here.
        /// </summary>
        private bool CompleteAcceptedAction(string message)
        {
            if (_identityLaunchKind.HasValue)
            {
                _statusMessage = message;
                return true;
            }

            if (SaveNow())
                _statusMessage = message + " Đã lưu generation " + SaveGeneration + ".";
            return true;
        }
        /// <summary>
        /// Returns true and sets a rejection only for identity launches of Isekai1. Callers stop on
        /// true.
        /// </summary>
        private bool RejectUnavailableIdentityCreatureGameplay()
        {
            if (!_identityLaunchKind.HasValue || _selectedPack != IxdeZaBuiltInPack.Isekai1)
                return false;
            SetRejectedStatus("Nhiệm vụ công hội chưa hỗ trợ trong phiên này.");
            return true;
        }
        /// <summary>
        /// A blank detail yields the base message alone. Otherwise line breaks become spaces and
        /// the text is cut to 420 characters plus "...", so a 500-character detail becomes 423
        /// characters.
        /// </summary>
        private static string BuildInteractiveWorldFailureMessage(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail))
                return InteractiveWorldFailureMessage;
            string sanitized = detail.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (sanitized.Length > 420)
                sanitized = sanitized.Substring(0, 420) + "...";
            return InteractiveWorldFailureMessage + "\nChi tiết: " + sanitized;
        }
        /// <summary>
        /// During an interactive launch the shell shows a launch failure; otherwise it shows a
        /// fatal error. With no shell, only the status and the log are updated.
        /// </summary>
        private void Fail(string message)
        {
            _statusMessage = message;
            if (_interactiveOfflineLaunchInFlight)
                _launchShell?.ShowWorldLaunchFailure(BuildInteractiveWorldFailureMessage(message));
            else
                _launchShell?.ShowFatalError(message);
            Debug.LogError(
                    "IxdeZa offline runtime failed: " + message,
                    this);
        }
        /// <summary>
        /// An epoch of -1 always proceeds. A stale epoch, such as 3 while the current epoch is 4,
        /// returns without doing anything. The nested finally blocks run teardown, lease release,
        /// flag clearing and disabling even if an earlier step throws.
        /// </summary>
        private void FailRuntimeStartup(string message, int attemptEpoch = -1)
        {
            if (attemptEpoch >= 0 && attemptEpoch != _runtimeAttemptEpoch)
                return;
            // Captured before the finally chain clears _interactiveOfflineLaunchInFlight.
            bool interactiveLaunch = _interactiveOfflineLaunchInFlight
                && _launchShell != null;
            string catalogRoot = ResolveWorldCatalogRoot();
            IsReady = false;
            _runtimeAttemptEpoch++;
            try
            {
                // Advancing the epoch makes every late operation, callback or
                // coroutine completion of this attempt a no-op.
                Fail(message);
            }
            finally
            {
                try
                {
                    TeardownRuntime();
                }
                finally
                {
                    try
                    {
                        ReleasePersistenceLease();
                    }
                    finally
                    {
                        _interactiveOfflineLaunchInFlight = false;
                        // A disabled MonoBehaviour no longer receives Update or OnGUI calls.
                        enabled = false;
                    }
                }
            }
            // A non-interactive failure leaves the scene loaded with this component disabled.
            if (!interactiveLaunch)
                return;
            _pendingInteractiveRecovery = new InteractiveWorldRecovery(
                catalogRoot,
                BuildInteractiveWorldFailureMessage(message));
            DismissInteractiveShell();
            VoxelPlay4SceneLifecycle.ShutdownBeforeSceneUnload(environment, controller);
            // Reload the template in-process, as Back to Menu does.
            SceneManager.LoadScene(
                SceneManager.GetActiveScene().name,
                LoadSceneMode.Single);
        }
        /// <summary>
        /// The field is cleared before Dispose, so a repeated call or a throwing Dispose never
        /// leaves the old lease referenced.
        /// </summary>
        private void ReleasePersistenceLease()
        {
            ExclusiveWorldPathLease lease =
                _persistenceLease;
            _persistenceLease = null;
            if (lease == null) return;
            lease.Dispose();
        }
        /// <summary>
        /// Implements IHotbarView by keeping the latest model.
        /// </summary>
        public void Render(HotbarViewModel model)
        {
            // Stored for the diagnostic OnGUI hotbar.
            _hotbarModel = model;
        }
        /// <summary>
        /// Draws only when developer diagnostics are on: the status box, a guild box, the ability
        /// HUD, then the hotbar.
        /// </summary>
        private void OnGUI()
        {
            if (!IxdeZaDeveloperDiagnostics.Enabled)
                return;
            GUI.Box(
                new Rect(12, 12, Mathf.Min(Screen.width - 24f, 610), StructureSiteMaxSpread),
                _statusMessage);
            if (_guildGameplay != null)
                GUI.Box(
                    new Rect(
                        12,
                        122f,
                        Mathf.Min(Screen.width - 24f, 610),
                        56),
                    BuildGuildHud(_inventory, Progression));

            if (_abilityAuthority != null && _activePack != null &&
                _abilityAuthority.TryGetActor(
                    _actor,
                    out AbilityActorRuntimeSnapshot abilityState))
            {
                // Self-targeting text is the default. A current creature target replaces it with
                // that target's id and ability revision, or with a notice when the creature has no
                // ability actor.
                string target = "Mục tiêu phép: bản thân (offline training)";
                if (_creatureScene != null && _creatureScene.CurrentTarget != null)
                {
                    EntityId targetEntity = _creatureScene.CurrentTarget.EntityId;
                    target = _abilityAuthority.TryGetActor(
                        targetEntity,
                        out AbilityActorRuntimeSnapshot targetState)
                        ? "Mục tiêu phép: " + targetEntity +
                          " | Rev " + targetState.AbilityState.Revision
                        : "Mục tiêu phép: sinh vật không nhận phép người-chơi";
                }

                IxdeZaIsekaiAbilityHud.Draw(
                    IxdeZaIsekaiAbilityHud.Build(
                        _activePack,
                        abilityState,
                        _content.Resolve(
                            BuiltInWorldPackIds.Mana),
                        _content.Resolve(BuiltInWorldPackIds.Health),
                        CurrentAbilityTick,
                        target),
                    AbilityTicksPerSecond);
            }

            if (_hotbarModel == null)
                return;

            // Slots are centered near the bottom. With 9 slots, the width is 9 × 58 = 522; on a
            // 1920-pixel screen, left is 699 and top is the screen height minus 64.
            float slotWidth = 54f;
            float gap = 4f;
            float totalWidth = _hotbarModel.Slots.Count * (slotWidth + gap);
            float left = (Screen.width - totalWidth) * 0.5f;
            float top = Screen.height - 48f - 16f;
            Color previousColor = GUI.color;
            for (int index = 0; index < _hotbarModel.Slots.Count; index++)
            {
                HotbarSlotView slot = _hotbarModel.Slots[index];
                // The selected slot is tinted gold. GUI.color is shared state, so it is restored
                // after the loop.
                GUI.color = slot.IsSelected ? new Color(1f, 0.82f, 0.25f, 1f) : Color.white;
                // Empty slots show "-" instead of a quantity.
                string quantity = slot.IsEmpty ? "-" : slot.Quantity.ToString();
                GUI.Box(
                    new Rect(
                        left + index * (slotWidth + gap),
                        top,
                        54f,
                        48f),
                    (index + 1) + "\n" + quantity);
            }
            GUI.color = previousColor;
        }
        /// <summary>
        /// Creates the HUD once, skipping batch mode and null-graphics runs. It loads settings from
        /// PlayerPrefs and wires the UI's callbacks to this runtime's actions. The callbacks read
        /// Inventory and IsReady each time they run, so they never see stale values.
        /// </summary>
        private void CreatePlayerUiIfSupported()
        {
            // Batch-mode and headless runs get no player UI.
            if (_playerUi != null ||
                Application.isBatchMode ||
                SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                return;
            IxdeZaClientSettingsRepository settingsRepository =
                new IxdeZaClientSettingsRepository(
                    new PlayerPrefsIxdeZaClientSettingsStore());
            IxdeZaClientSettings playerSettings = settingsRepository.Load();
            _playerUi = IxdeZaGameplayHud.Create(
                new IxdeZaOfflinePlayerUiSession(this),
                _activePack,
                playerSettings,
                transform,
                settingsRepository,
                itemKey => IxdeZaItemPalette.LoadIcon(_content, itemKey),
                new IxdeZaItemCatalogProjection(
                    _itemCatalog,
                    _content,
                    _itemBlockCatalog,
                    itemKey => IxdeZaItemPalette.LoadDisplayName(
                        _content,
                        itemKey,
                        playerSettings.Locale == LocaleId.Parse("vi-VN")),
                    null));
            // The waypoint needs a controller and a resolved guild entrance, and it falls back to
            // the controller transform without a main camera. It points at the commission board
            // when ConfigureGuildCommissionBoard has already found one.
            if (controller != null &&
                IxdeZaWorldSelection.TryGetIsekaiGuildEntrance(
                    environment,
                    out Vector3 guildEntrance))
                _playerUi.ConfigureGuildWaypoint(
                    controller.transform,
                    environment != null && environment.cameraMain != null
                        ? environment.cameraMain.transform
                        : controller.transform,
                    guildEntrance,
                    _hasGuildCommissionBoard
                        ? _guildCommissionBoardPosition
                        : guildEntrance);
            IxdeZaHeldItemPresentation.Attach(
                _playerUi,
                environment.cameraMain,
                _content,
                () => Inventory,
                () => IsReady,
                key => IxdeZaItemPalette.FindRuntimeNativeItem(
                    _packBindings?.NativeItems,
                    key));
            IxdeZaItemUseInput.AttachSemantic(
                _playerUi, controller, environment,
                _content,
                _itemBlockCatalog,
                () => Inventory,
                () => IsReady,
                TryUseSelectedMelee,
                TryUseSelectedHitscan,
                TryUseSelectedTimedProjectile,
                TryRecoverAimedAttachment,
                TryUseSelectedTemplatePointerAction,
                TryHandleDesignMarkerClick,
                () => IsDesignMarkerSelected,
                () => TryEatSelectedItem() || TryDrinkAlongView());
            // `E` first consumes the item in the active slot; only when that
            // fails does it try to drink from the water in view.
            IxdeZaItemUseInput itemUseInput =
                _playerUi.GetComponent<IxdeZaItemUseInput>();
            // Water drinking is also bound directly as the item-use input's OpenWaterDrink action.
            if (itemUseInput != null)
                itemUseInput.OpenWaterDrink = TryDrinkAlongView;
            BindWildlifeStrike();
            if (_identityLaunchKind.HasValue &&
                _selectedPack == IxdeZaBuiltInPack.Isekai1)
            {
                _playerUi.ConfigureSharedWorld(
                    DescribeNextStep,
                    () => _statusMessage,
                    RequestReturnToMenu);
                ConfigureQuestJournal();
            }
            _playerUi.gameObject.AddComponent<IxdeZaTemplatePreview>().Bind(this);
            IxdeZaVoxelPlacementGhost.Attach(
                _playerUi,
                new OfflinePlacementGhostContext(this));
            _playerUi.InputCaptureChanged += HandlePlayerUiInputCaptureChanged;
            RefreshStatusTitle();
            _playerUi.ClientSettingsChanged += ApplyPlayerClientSettings;
            // Called after subscribing so the initial settings apply immediately.
            ApplyPlayerClientSettings(playerSettings);
            InitializeDesignExtraction();
        }
        /// <summary>
        /// Stores whether a commission board was found and its position, for the waypoint target.
        /// </summary>
        private void ConfigureGuildCommissionBoard()
        {
            _hasGuildCommissionBoard =
                IxdeZaWorldSelection.TryGetIsekaiGuildCommissionBoard(
                    environment,
                    out _guildCommissionBoardPosition);
        }
        /// <summary>
        /// While the UI captures input, VoxelPlay input is told and the controller is disabled;
        /// releasing capture re-enables the controller.
        /// </summary>
        private void HandlePlayerUiInputCaptureChanged(bool captured)
        {
            EnterInvalidatingTemplateRootSceneMutation();
            try
            {
                if (environment != null)
                    if (environment.input is VoxelPlay4PlayerInput input)
                        input.SetUiCaptured(captured);
                if (controller != null)
                    controller.enabled = !captured;
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }
    }

}
