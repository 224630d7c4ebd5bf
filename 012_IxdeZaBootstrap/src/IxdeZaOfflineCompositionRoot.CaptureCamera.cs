/*
 * Runs three groups of work for the composition root. First, it services a posted canonical paint
 * witness request: one native generation call inside a template-root scene mutation, with the
 * request's Active flag deferring any cancel-time disable or teardown until the call unwinds.
 * Second, it runs an input-polled capture kit: hide the UI, fly a free camera, set or hold the
 * hour, cycle a weather override, and record or play camera paths saved per slot and dimension.
 * Third, it sorts catalog voxels into trunk, leaf and bamboo sets and uses them to fell a tree
 * whose support is broken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxdeZa.Bootstrap {
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView {
        /// <summary>
        /// Returns if no request is posted or a service call is already running on it. Finishes a
        /// request that is already terminal or cancelled. Otherwise it makes one attempt, which
        /// ends in one of three ways: waiting (the request stays posted for a later call), success,
        /// or failure stored in request.Failure. The last two mark the request terminal.
        /// </summary>
        private void ServiceCanonicalPaintWitness() {
            var request = _canonicalPaintRequest;
            if (request == null || request.Active) return;
            if (request.Terminal || request.Canceled) { FinishCanonicalPaintWitness(request); return; }
            request.BeginServiceFrame();
            request.Active = true;
            // waiting keeps the request non-terminal. entered means the mutation depth was raised
            // and must be lowered once. scoped means the terrain paint scope is installed and must
            // be cleared.
            bool waiting = false, entered = false, scoped = false;
            try {
                // If any Require or Check call throws, the catch below stores the exception as
                // request.Failure. Because waiting is still false, the request then becomes
                // terminal.
                request.RequireCurrent();
                request.CheckOriginalDeadline();
                request.RequireCurrent();
                // The attempt is put off, not failed, while vegetation is still pending, or while
                // another enrollment owner or scene mutation holds the template root.
                if (request.WaitingForVegetation && !request.TryObservePendingVegetation()) { waiting = true; }
                else if (_templateAgentEnrollmentOwner != null || _templateRootSceneMutationDepth != 0) { waiting = true; }
                else {
                    // The depth is raised only after PrepareCall and exclusive admission succeed,
                    // and entered is set right away so the outer finally exits the mutation
                    // exactly once.
                    request.PrepareCall();
                    request.RequireExclusiveAdmission();
                    _templateRootSceneMutationDepth++;
                    entered = true;
                    request.Generating = true;
                    // The paint scope is installed only around InvokeNativeCreate, and the inner
                    // finally removes it even when that call throws.
                    request.Terrain.InstallCanonicalPaintScope(request);
                    scoped = true;
                    try {
                        request.InvokeNativeCreate();
                        // A native call that returns without the paint entry is turned into a
                        // failure by the catch below.
                        if (!request.PaintCompleted) throw new InvalidOperationException("Native generation returned without the requested paint entry.");
                        // The deadline, currency and shared expiry are checked again after
                        // generation, so time spent inside the native call can still fail the
                        // request.
                        request.CheckOriginalDeadline();
                        request.RequireCurrent();
                        request.CheckSharedExpiry();
                    } finally {
                        if (scoped) { request.Terrain.ClearCanonicalPaintScope(request); scoped = false; }
                    }
                }
            } catch (Exception exception) { request.Failure = exception; }
            finally {
                // Cleanup order: stop generating, leave the mutation, clear Active, then mark
                // terminal unless the attempt was only waiting.
                request.Generating = false;
                if (entered) ExitTemplateRootSceneMutation();
                request.Active = false;
                if (!waiting) request.Terminal = true;
            }
            // A waiting request is kept for later unless it was cancelled or a disable or teardown
            // has been deferred meanwhile; in those cases it is finished now.
            if (waiting && !request.Canceled && !_canonicalPaintDeferredDisable && !_canonicalPaintDeferredTeardown) return;
            FinishCanonicalPaintWitness(request);
        }

        private void FinishCanonicalPaintWitness(CanonicalPaintWitnessRequest request) {
            request.Finish();
        }

        /// <summary>
        /// Cancels the posted request. If a service call is in flight or a post is under way, it
        /// records a deferred teardown and returns true so the caller holds off. Otherwise it
        /// finishes the request and returns false. It also returns false when no request exists.
        /// </summary>
        private bool CloseCanonicalPaintWitness() {
            var request = _canonicalPaintRequest;
            if (request == null) return false;
            request.Cancel();
            if (request.Active || _canonicalPaintPosting) { _canonicalPaintDeferredTeardown = true; return true; }
            request.Finish();
            return false;
        }

        /// <summary>
        /// Same shape as CloseCanonicalPaintWitness, but it records a deferred flight disable
        /// instead of a deferred teardown.
        /// </summary>
        private bool DeferCanonicalPaintDisable() {
            var request = _canonicalPaintRequest;
            if (request == null) return false;
            request.Cancel();
            if (request.Active || _canonicalPaintPosting) { _canonicalPaintDeferredDisable = true; return true; }
            request.Finish();
            return false;
        }

        /// <summary>
        /// Carries out a postponed flight disable inside an invalidating scene mutation. If
        /// TrySetCreativeFlightCore throws, the mutation is still exited but the flag stays set, so
        /// a later call tries again.
        /// </summary>
        private void RetireDeferredCanonicalDisable() {
            if (!_canonicalPaintDeferredDisable) return;
            EnterInvalidatingTemplateRootSceneMutation();
            try { TrySetCreativeFlightCore(false); }
            finally { ExitTemplateRootSceneMutation(); }
            _canonicalPaintDeferredDisable = false;
        }

        /// <summary>
        /// Carries out a postponed world teardown. The persistence lease is released even if
        /// TeardownRuntime throws, but the flag is cleared only when teardown completes.
        /// </summary>
        private void RetireDeferredCanonicalWorld() {
            if (!_canonicalPaintDeferredTeardown) return;
            DismissInteractiveShell();
            try { TeardownRuntime(); }
            finally { ReleasePersistenceLease(); }
            _canonicalPaintDeferredTeardown = false;
        }

        internal CanonicalPaintWitnessRequest PostCanonicalSingleCreateWitness(ChunkCoord coordinate, NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation) {
            return PostCanonicalPaintCore(coordinate, budget, deadline, cancellation, false, false, false, true);
        }

        public bool IsCaptureCameraActive { get { return _cineActive; } }

        // Capture kit: F10 hides the UI, F11 free camera, F12 cycles the weather,
        // [ ] step the hour (Shift for larger steps), \ holds it.
        private void ServiceCaptureKit() {
            // The whole kit is inert unless IxdeZaCaptureKit.Enabled is set.
            if (!IxdeZaCaptureKit.Enabled) return;
            // A fault in the kit is logged and the free camera released.
            try { ServiceCaptureKitCore(); } catch (Exception exception) { Debug.LogWarning("IXDEZA_CAPTURE fault: " + exception); if (_cineActive) ExitCaptureCamera(); }
        }

        private void ServiceCaptureKitCore() {
            // Ready requires the world to be initialized with a controller and no travel veil or
            // arrival hold. Losing readiness, or story input taking over, forces the free camera
            // out before any key is read.
            bool ready = IsReady && environment != null && environment.initialized && controller != null && !_travelVeilActive && !_travelArrivalHoldActive;
            if (_cineActive && (!ready || _playerUi != null && _playerUi.IsStoryInputCaptured)) ExitCaptureCamera();
            // The hour from the environment variable and the hidden-UI rescan run even when no
            // keyboard is present.
            ApplyCaptureHourOnEntry(ready);
            ServiceCaptureHiddenUi();
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            if (keyboard.f10Key.wasPressedThisFrame) SetCaptureUiHidden(!_captureUiHidden);
            // Leaving the free camera is always allowed. Entering it needs readiness and gameplay
            // input that is not suppressed.
            if (keyboard.f11Key.wasPressedThisFrame) { if (_cineActive) ExitCaptureCamera(); else if (ready && (_playerUi == null || !_playerUi.GameplayInputSuppressed)) EnterCaptureCamera(); }
            if (ready && HasDayClock) {
                // Brackets move the clock by half an hour, or by two hours with Shift.
                float step = shift ? 2f : 0.5f;
                if (keyboard.leftBracketKey.wasPressedThisFrame) SetCaptureHour(IxdeZaCaptureKit.StepHour(environment.GetTimeOfDay(), -step));
                if (keyboard.rightBracketKey.wasPressedThisFrame) SetCaptureHour(IxdeZaCaptureKit.StepHour(environment.GetTimeOfDay(), step));
                // Toggling the hold captures the current hour as the value to pin.
                if (keyboard.backslashKey.wasPressedThisFrame) { _captureHoldTime = !_captureHoldTime; _captureHeldHour = environment.GetTimeOfDay(); _statusMessage = _captureHoldTime ? "Quay phim: giữ giờ " + HourText(_captureHeldHour) + "." : "Quay phim: giờ chạy lại."; }
                // The held hour is written back on each call, so the clock cannot move while the
                // hold is on.
                if (_captureHoldTime) environment.SetTimeOfDay(_captureHeldHour, -1f);
            }
            // F12 stays active in the free camera.
            if (ready && keyboard.f12Key.wasPressedThisFrame && _atmosphere != null) {
                // A negative index clears the override so the scheduled weather returns. A
                // non-negative index is cast to WeatherKind as the forced weather.
                _captureWeather = IxdeZaCaptureKit.NextWeather(_captureWeather, 4);
                _atmosphere.Override = _captureWeather >= 0 ? (WeatherKind?)_captureWeather : null;
                _statusMessage = "Quay phim: thời tiết " + (_captureWeather < 0 ? "theo lịch" : ((WeatherKind)_captureWeather).ToString()) + ".";
            }
            if (_cineActive) ServiceCaptureCamera(keyboard, ctrl, shift);
        }

        /// <summary>
        /// Hiding sets the scan time to zero so the scan runs at once. Showing re-enables only the
        /// canvases this kit disabled and recorded, so canvases turned off elsewhere stay off.
        /// </summary>
        private void SetCaptureUiHidden(bool hidden) {
            _captureUiHidden = hidden;
            if (hidden) { _captureNextCanvasScan = 0f; ServiceCaptureHiddenUi(); return; }
            foreach (var canvas in _captureHiddenCanvases) if (canvas != null) canvas.enabled = true;
            _captureHiddenCanvases.Clear();
        }

        // While the UI is hidden, root screen canvases are rescanned every 0.5 s.
        private void ServiceCaptureHiddenUi() {
            if (!_captureUiHidden || Time.unscaledTime < _captureNextCanvasScan) return;
            _captureNextCanvasScan = Time.unscaledTime + 0.5f;
            foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)) {
                // Only enabled root screen canvases are disabled and recorded; world-space ones
                // stay visible. Canvases created after hiding are caught at the next rescan.
                if (canvas == null || !canvas.enabled || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) continue;
                canvas.enabled = false;
                _captureHiddenCanvases.Add(canvas);
            }
        }

        // IXDEZA_TIME is applied on the first ready frame per dimension only.
        private void ApplyCaptureHourOnEntry(bool ready) {
            if (!ready || !HasDayClock) return;
            string dimension = ActiveDimension.ToString();
            // The dimension is marked as applied even when IXDEZA_TIME is missing or does not
            // parse, so a later manual hour is never overwritten in that dimension.
            if (dimension == _captureTimeAppliedFor) return;
            _captureTimeAppliedFor = dimension;
            float hour;
            if (IxdeZaCaptureKit.TryParseHour(System.Environment.GetEnvironmentVariable("IXDEZA_TIME"), out hour)) SetCaptureHour(hour);
        }

        /// <summary>
        /// Updating the held hour as well means a running hold continues from the newly chosen
        /// hour.
        /// </summary>
        private void SetCaptureHour(float hour) {
            environment.SetTimeOfDay(hour, -1f);
            _captureHeldHour = hour;
            _statusMessage = "Quay phim: " + HourText(hour) + (_captureHoldTime ? " (giữ giờ)." : ".");
        }

        private static string HourText(float hour) {
            // Converts a fractional hour to total minutes wrapped at a day: 13.75 gives 825
            // minutes and shows "13:45", while 24.0 gives 1440 % 1440 = 0 and shows "00:00".
            int minutes = Mathf.RoundToInt(hour * 60f) % 1440;
            return (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
        }

        /// <summary>
        /// Prefers the environment's camera over Camera.main and does nothing if neither exists or
        /// the scene mutation cannot be entered. It saves the parent and local pose for
        /// ExitCaptureCamera, then detaches the camera while keeping its world pose.
        /// </summary>
        private void EnterCaptureCamera() {
            var main = environment.cameraMain != null ? environment.cameraMain : Camera.main;
            if (main == null) return;
            if (!TryEnterTemplateRootSceneMutation()) return;
            try {
                _cineCamera = main.transform;
                _cineCameraParent = _cineCamera.parent;
                _cineSavedLocalPosition = _cineCamera.localPosition;
                _cineSavedLocalRotation = _cineCamera.localRotation;
                // Detaching must not rewrite the saved camera-local values.
                _cineCamera.SetParent(null, true);
                _cinePosition = _cineTarget = _cineCamera.position;
                var euler = _cineCamera.eulerAngles;
                _cineYaw = _cineTargetYaw = euler.y;
                // DeltaAngle maps Unity's 0–360 pitch into ±180, so 350° becomes -10° and fits the
                // ±89° clamp used in flight.
                _cinePitch = _cineTargetPitch = Mathf.DeltaAngle(0f, euler.x);
                _cineActive = true;
                _cinePlaying = false;
            } finally { ExitTemplateRootSceneMutation(); }
            // Authoring input is captured for as long as the free camera is active, and the path
            // for the current slot is loaded.
            _playerUi?.SetAuthoringInputCaptured(true);
            LoadCapturePath(_cineSlot);
            _statusMessage = "Quay phim: camera tự do. Enter thêm điểm, P bay đường " + _cineSlot + " (" + _cinePath.Count + " điểm), F11 trở lại.";
        }

        private void ExitCaptureCamera() {
            if (!_cineActive) return;
            _cineActive = false;
            _cinePlaying = false;
            if (_cineCamera != null) {
                // The camera is reparented without keeping its world pose and then gets its saved
                // local values, so it sits exactly where it was relative to the character rig.
                _cineCamera.SetParent(_cineCameraParent, false);
                _cineCamera.localPosition = _cineSavedLocalPosition;
                _cineCamera.localRotation = _cineSavedLocalRotation;
            }
            _cineCamera = null;
            _cineCameraParent = null;
            _playerUi?.SetAuthoringInputCaptured(false);
            _statusMessage = "Quay phim: camera về nhân vật.";
        }

        // WASD plane, Space/E up, Q/Ctrl down; mouse look; scroll speed;
        // Alt slow, Shift fast. 1..9 pick the recorded flight, Enter adds a key,
        // Backspace removes one (Ctrl clears), P flies the whole path, Esc leaves.
        private void ServiceCaptureCamera(Keyboard keyboard, bool ctrl, bool shift) {
            // If the camera object has been destroyed, the free camera is released.
            if (_cineCamera == null) { ExitCaptureCamera(); return; }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // Clamping dt to 0.1 s keeps a long frame hitch from throwing the camera far along its
            // path.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (keyboard.escapeKey.wasPressedThisFrame) { ExitCaptureCamera(); return; }
            // Relies on Digit1 through Digit9 being consecutive in the Key enum. Choosing a slot
            // stops playback and loads that slot's file.
            for (int slot = 1; slot <= 9; slot++) if (keyboard[(Key)((int)Key.Digit1 + slot - 1)].wasPressedThisFrame) {
                _cineSlot = slot; _cinePlaying = false; LoadCapturePath(slot);
                _statusMessage = "Quay phim: đường " + slot + ", " + _cinePath.Count + " điểm.";
            }
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) {
                var look = _cineCamera.rotation;
                var spot = _cineCamera.position;
                // Each key stores the world position and the rotation quaternion as seven floats,
                // and every edit is saved at once.
                _cinePath.Add(new IxdeZaCaptureKit.Key(spot.x, spot.y, spot.z, look.x, look.y, look.z, look.w));
                SaveCapturePath();
                _statusMessage = "Quay phim: điểm " + _cinePath.Count + " của đường " + _cineSlot + ".";
            }
            if (keyboard.backspaceKey.wasPressedThisFrame) {
                // Ctrl+Backspace clears the whole path; plain Backspace drops only the newest key.
                if (ctrl) _cinePath.Clear(); else _cinePath.RemoveLast();
                SaveCapturePath();
                _statusMessage = "Quay phim: đường " + _cineSlot + " còn " + _cinePath.Count + " điểm.";
            }
            var mouse = Mouse.current;
            float scroll = mouse != null ? mouse.scroll.ReadValue().y : 0f;
            // Each scroll notch scales speed by 1.25 within 0.5–60 m/s, so 10 becomes 12.5 going
            // up and 8 going down.
            if (scroll > 0.01f) _cineSpeed = Mathf.Min(60f, _cineSpeed * 1.25f);
            if (scroll < -0.01f) _cineSpeed = Mathf.Max(0.5f, _cineSpeed / 1.25f);
            if (Mathf.Abs(scroll) > 0.01f) _statusMessage = "Quay phim: tốc độ " + _cineSpeed.ToString("0.0") + " m/s.";
            if (keyboard.pKey.wasPressedThisFrame) {
                // Playback starts only with at least two keys; pressing P during playback stops
                // it. The clock starts at -1 and sampling clamps it to zero, so the camera holds
                // on the first key for about one second before moving.
                _cinePlaying = !_cinePlaying && _cinePath.Count >= 2;
                _cinePlayClock = -1f;
                _statusMessage = _cinePlaying ? "Quay phim: bay đường " + _cineSlot + ", " + _cinePath.Duration(_cineSpeed).ToString("0.0") + " giây." : (_cinePath.Count < 2 ? "Quay phim: đường cần ít nhất 2 điểm." : "Quay phim: dừng bay.");
            }
            if (_cinePlaying) {
                _cinePlayClock += dt;
                var keySample = _cinePath.Sample(Mathf.Max(0f, _cinePlayClock), _cineSpeed);
                var atPlace = new Vector3(keySample.X, keySample.Y, keySample.Z);
                var atLook = new Quaternion(keySample.Qx, keySample.Qy, keySample.Qz, keySample.Qw);
                _cineCamera.SetPositionAndRotation(atPlace, atLook);
                // The free-fly targets are synced to each sampled pose, so when playback ends
                // manual flight resumes from there without easing back.
                _cinePosition = _cineTarget = atPlace;
                var watched = atLook.eulerAngles;
                _cineTargetYaw = _cineYaw = watched.y;
                _cineTargetPitch = _cinePitch = Mathf.DeltaAngle(0f, watched.x);
                if (_cinePlayClock >= _cinePath.Duration(_cineSpeed)) { _cinePlaying = false; _statusMessage = "Quay phim: hết đường."; }
                // Returning here skips mouse look and key movement while a path plays.
                return;
            }
            if (mouse != null) {
                var delta = mouse.delta.ReadValue();
                _cineTargetYaw += delta.x * 0.08f;
                // 0.08 degrees per mouse unit. Clamping pitch to ±89° stops the view from flipping
                // over the vertical.
                _cineTargetPitch = Mathf.Clamp(_cineTargetPitch - delta.y * 0.08f, -89f, 89f);
            }
            // Exponential easing that does not depend on frame rate: when dt equals CineTurnEase,
            // the angle covers about 63% of the remaining gap.
            float turn = 1f - Mathf.Exp(-dt / CineTurnEase);
            _cineYaw = Mathf.LerpAngle(_cineYaw, _cineTargetYaw, turn);
            _cinePitch = Mathf.Lerp(_cinePitch, _cineTargetPitch, turn);
            var rotation = Quaternion.Euler(_cinePitch, _cineYaw, 0f);
            var planar = Vector3.zero;
            if (keyboard.wKey.isPressed) planar += Vector3.forward;
            if (keyboard.sKey.isPressed) planar += Vector3.back;
            if (keyboard.dKey.isPressed) planar += Vector3.right;
            if (keyboard.aKey.isPressed) planar += Vector3.left;
            var vertical = Vector3.zero;
            if (keyboard.eKey.isPressed || keyboard.spaceKey.isPressed) vertical += Vector3.up;
            if (keyboard.qKey.isPressed || ctrl) vertical += Vector3.down;
            // Shift triples speed and Alt quarters it; holding both gives 0.75 times the base
            // speed.
            float speed = _cineSpeed * (shift ? 3f : 1f) * (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed ? 0.25f : 1f);
            // Planar movement follows the target yaw and pitch rather than the smoothed ones, so W
            // flies where the mouse points. ClampMagnitude keeps diagonals from being faster. The
            // vertical input stays in world axes.
            var wish = Quaternion.Euler(_cineTargetPitch, _cineTargetYaw, 0f) * Vector3.ClampMagnitude(planar, 1f);
            _cineTarget += (wish + vertical) * (speed * dt);
            _cinePosition = Vector3.Lerp(_cinePosition, _cineTarget, 1f - Mathf.Exp(-dt / CineMoveEase));
            _cineCamera.SetPositionAndRotation(_cinePosition, rotation);
        }

        // Per-world slot files: the dimension name is part of the file name.
        private string CapturePathFile(int slot) {
            return Path.Combine(Path.Combine(UnityEngine.Application.persistentDataPath, "CapturePaths"), "path-" + slot + "-" + IxdeZaCaptureKit.SafeName(ActiveDimension.ToString()) + ".txt");
        }

        private void LoadCapturePath(int slot) {
            // The path is reset before the file check, so a missing or unreadable file yields an
            // empty path. That empty path replaces the file on the next save. The loaded dimension
            // is recorded for SaveCapturePath.
            _cinePath = new IxdeZaCaptureKit.CameraPath();
            _cinePathWorld = ActiveDimension.ToString();
            var file = CapturePathFile(slot);
            if (!File.Exists(file)) return;
            IxdeZaCaptureKit.CameraPath parsed;
            if (IxdeZaCaptureKit.TryParse(File.ReadAllText(file), out parsed)) _cinePath = parsed; else Debug.LogWarning("IXDEZA_CAPTURE unreadable path file " + file);
        }

        private void SaveCapturePath() {
            // Edits made after the dimension changes are not written, so they cannot land in
            // another world's file.
            if (_cinePathWorld != ActiveDimension.ToString()) return; // path belongs to another world
            var file = CapturePathFile(_cineSlot);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, IxdeZaCaptureKit.Format(_cinePath));
            Debug.Log("IXDEZA_CAPTURE path saved " + file + " keys=" + _cinePath.Count);
        }

        // Catalog sweep: tree trunks and leaves, bamboo canes, and fragile
        // vegetation (vines excluded).
        private void CollectGrowingThings(List<ContentHandle> fragileFlora) {
            // Handles run from 1 through Count. When _content is null, the three sets are left
            // empty and fragileFlora is not changed.
            _treeTrunks.Clear(); _treeLeaves.Clear(); _bambooCanes.Clear();
            if (_content == null) return;
            // Seeding the set from the caller's list stops a handle that is already present from
            // being appended twice.
            var floraSet = new HashSet<ContentHandle>(fragileFlora);
            for (uint i = 1; i <= (uint)_content.Count; i++) {
                var handle = new ContentHandle(i);
                string key = _content.GetDeclaration(handle).Key.Value;
                if (!key.Contains(":voxel/")) continue;
                // Flora is checked on its own, so a vegetation key can also fall into a tree or
                // bamboo set. For the other sets the first matching rule wins: a trees key with
                // "bark", "trunk" or a "log" ending is a trunk before any "leaves" test.
                bool flora = key.Contains("/vegetation/") && !key.Contains("vine");
                bool tree = key.Contains("/trees/");
                if (flora && floraSet.Add(handle)) fragileFlora.Add(handle);
                if (tree && (key.Contains("bark") || key.Contains("trunk") || key.EndsWith("log"))) _treeTrunks.Add(handle);
                else if (tree && key.Contains("leaves")) _treeLeaves.Add(handle);
                else if (key.EndsWith("maple_log")) _treeTrunks.Add(handle);
                else if (key.EndsWith("maple_leaf") || key.EndsWith("bamboo_leaf")) _treeLeaves.Add(handle);
                else if (key.EndsWith("bamboo_culm") || key.EndsWith("bamboo_culm_tip")) _bambooCanes.Add(handle);
            }
        }

        // A trunk just above a broken block: fell the whole connected trunk and
        // its leaves up to three blocks out. A trunk touching anything other than
        // leaves or fragile vegetation stays standing.
        private bool TryFellUnsupportedTree(VoxelAddress broken) {
            // Returns true without writing anything when there are no trunk types, no coordinator,
            // no block above, or the block above is not a trunk.
            if (_treeTrunks.Count == 0 || _environmentCoordinator == null) return true;
            var layout = _environmentCoordinator.DynamicSimulation.Layout;
            VoxelAddress above = default;
            if (!layout.TryStepAbove(broken, out above)) return true;
            VoxelValue value;
            if (!VoxelCallers.TryRead(above, out value) || value.IsEmpty || !_treeTrunks.Contains(value.Content)) return true;
            var log = new List<VoxelAddress>();
            var logSet = new HashSet<VoxelAddress> { above };
            var pending = new Queue<VoxelAddress>();
            pending.Enqueue(above);
            // Breadth-first walk over connected trunk blocks. It stops with true and no writes
            // once the trunk exceeds TreeFellLimit, or when any trunk touches a non-empty block
            // that is neither leaf nor fragile flora, for example stone beside the trunk.
            while (pending.Count > 0) {
                var at = pending.Dequeue();
                log.Add(at);
                if (log.Count > TreeFellLimit) return true;
                foreach (var next in Neighbours(layout, at)) {
                    // Adding to logSet before reading means each address is read at most once;
                    // unreadable or empty neighbours are skipped.
                    if (!logSet.Add(next) || !VoxelCallers.TryRead(next, out value) || value.IsEmpty) continue;
                    if (_treeTrunks.Contains(value.Content)) pending.Enqueue(next);
                    else if (!_treeLeaves.Contains(value.Content) && !IsFragileFlora(value.Content)) return true; // attached to other blocks
                }
            }
            var plan = new List<VoxelWrite>();
            var leafSet = new HashSet<VoxelAddress>();
            // Every trunk block in the walk is cleared.
            foreach (var address in log) plan.Add(new VoxelWrite(address, VoxelValue.Empty));
            var skirt = new HashSet<VoxelAddress>(log);
            var frontier = new List<VoxelAddress>(log);
            // Clears leaves out to three rings from the trunk, growing only through leaves. The
            // skirt set starts with the trunk blocks so they are never queued twice.
            for (int ring = 0; ring < 3 && frontier.Count > 0; ring++) {
                var next = new List<VoxelAddress>();
                foreach (var at in frontier) foreach (var neighbour in Neighbours(layout, at)) {
                    if (!skirt.Add(neighbour) || !VoxelCallers.TryRead(neighbour, out value) || value.IsEmpty || !_treeLeaves.Contains(value.Content)) continue;
                    plan.Add(new VoxelWrite(neighbour, VoxelValue.Empty));
                    leafSet.Add(neighbour);
                    next.Add(neighbour);
                    if (plan.Count > 1600) break;
                }
                frontier = next;
            }
            Debug.Log("IXDEZA_TREE_FELLED logs=" + log.Count + " leaves=" + leafSet.Count + " at=" + above);
            _statusMessage = "Cây đổ: " + log.Count + " khúc gỗ rơi xuống.";
            // The leaf addresses are passed apart from the full write plan, and the result of
            // ApplyEnvironmentalWrites becomes this method's result.
            return ApplyEnvironmentalWrites(plan, leafSet);
        }

        private bool IsFragileFlora(ContentHandle content) {
            // With no fragile-flora set built yet, nothing counts as fragile.
            return _fragileFloraSet != null && _fragileFloraSet.Contains(content);
        }
    }
}
