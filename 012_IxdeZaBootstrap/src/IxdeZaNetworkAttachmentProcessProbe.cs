/*
 * Runs a command-line-driven, multi-process check of networked surface attachments. One server and
 * two clients (an actor and an observer) each carry this component and step through a shared
 * script by exchanging IxdeZaAttachmentProbeControl broadcasts. The server builds a voxel fixture
 * and an inventory. The actor places an attachment and then recovers it, and the observer confirms
 * each change, optionally after travelling far enough for chunks to be recycled and visuals
 * rebuilt. The server moves to the next step (recover, next cycle, reconnect, finish) only once
 * the acknowledgement flags for the current cycle are set. Results build up in one report that is
 * written as JSON at the end, and the process then quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using VoxelPlay;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;
namespace IxdeZa.Bootstrap {
    /// <summary>
    /// Order 100 places this component's Update and LateUpdate after components left at the default
    /// order 0 within each frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class IxdeZaNetworkAttachmentProcessProbe : MonoBehaviour {
        /// <summary>
        /// Roles and steps share small byte values but travel in different wire fields: Actor and
        /// Observer go in Role, the rest in Step. So Actor and Ready both being 1 is not a clash.
        /// One cycle runs Ready, Setup, Placed and ObservedPlace, optionally BeginMovement and
        /// MovementCompleted, then Recover, Recovered and ObservedRecovery. It ends with either
        /// NextCycle and NextCycleReady, or ReconnectActor and Reconnected, and finally FinishStep.
        /// </summary>
        private const byte Actor = 1, Observer = 2, Ready = 1, Setup = 2, Placed = 3,
            ObservedPlace = 4, Recover = 5, Recovered = 6, ObservedRecovery = 7,
            ReconnectActor = 8, Reconnected = 9, FinishStep = 10,
            MovementCompleted = 11, BeginMovement = 12, NextCycle = 13, NextCycleReady = 14;
        /// <summary>
        /// Wired lazily in Update once the composition root reports ready; the three replication
        /// and auth objects are pulled from the root's private fields.
        /// </summary>
        private IxdeZaNetworkCompositionRoot _root; private NetworkManager _network; private IxdeZaFishNetAuthenticator _auth;
        private IxdeZaSurfaceAttachmentReplication _attachments; private IxdeZaVoxelReplication _voxels;
        /// <summary>
        /// Server-side only: the connections recorded from each role's Ready message, used to
        /// address Setup, Recover, NextCycle and the final FinishStep.
        /// </summary>
        private IxdeZaAttachmentProbeReport _report; private NetworkConnection _actorConnection, _observerConnection;
        /// <summary>
        /// The *Ack flags are server-side acknowledgements for the current cycle and are cleared by
        /// ResetCycle. _readySent fires the client's Ready only once. _finishing makes Update, the
        /// observer handler and most coroutines stop after Finish has run.
        /// </summary>
        private string _path; private byte _role; private bool _readySent, _fixtureReady, _placedAck, _observedPlaceAck, _recoveredAck, _observedRecoveryAck, _finishing;
        /// <summary>
        /// _placeSubmitted and _recoverSubmitted tell OnClientAttachmentResult which command a
        /// result belongs to. _reconnectRequested stops TryFinishServer from saving or advancing
        /// again after the last cycle.
        /// </summary>
        private bool _placeSubmitted, _recoverSubmitted, _reconnectRequested, _osInputMode, _osMovementMode, _movementAck;
        private Vector3 _movementOrigin; private IxdeZaPlayerCadenceProbe _movementCadence;
        /// <summary>
        /// _cycles is the requested cycle count (1..4, checked in Install), _cycle is the
        /// zero-based current cycle advanced by ResetCycle, and _movementDistance is the outward
        /// distance in metres the OS movement stage must reach.
        /// </summary>
        private int _cycles = 1, _movementDistance = 2, _cycle;
        /// <summary>
        /// Distinct 16-metre grid cells touched during the movement stage; its count is checked on
        /// the server against the requested distance.
        /// </summary>
        private readonly HashSet<Vector3Int> _movementCells = new HashSet<Vector3Int>();
        /// <summary>
        /// Next realtime at which TrackOsMovement writes its progress file and trace line, giving
        /// about one write per second.
        /// </summary>
        private double _movementProgressAt;
        private bool _observerVisualMode, _observerNaturalRecycleMode;
        private bool _naturalSupportMode;
        private bool _capacityMode;
        private bool _multiRegionMode;
        private bool _frameMetrics, _releaseFrames;
        private readonly List<IxdeZaAttachmentFrameWindow> _frameWindows = new List<IxdeZaAttachmentFrameWindow>();
        /// <summary>
        /// Indexed by region 0..15 of the multi-region layout. They hold the pooled chunk object
        /// that contained each region's first support on the first region pass, its position at
        /// that time, and whether that object has since been seen at a different position.
        /// </summary>
        private readonly VoxelChunk[] _regionChunks = new VoxelChunk[16];
        private readonly Vector3d[] _regionPositions = new Vector3d[16];
        private readonly bool[] _regionRecycled = new bool[16];
        /// <summary>
        /// First-pass visual objects keyed by attachment id, so the second region pass can require
        /// every visual to be a newly built object rather than the one seen before.
        /// </summary>
        private readonly Dictionary<ulong, GameObject> _regionFirstVisuals = new Dictionary<ulong, GameObject>();
        /// <summary>
        /// With full capacity there are 4095 background rows; adding the one primary row gives
        /// 4096, the total that frame metrics require.
        /// </summary>
        private int BackgroundCount { get { return _capacityMode ? 4095 : 0; } }
        /// <summary>
        /// The owner's last accepted sequence before this cycle's place. Capacity mode seeds the
        /// owner at 1 in the restored checkpoint, and each cycle uses two sequences (place, then
        /// recover). Example: capacity at cycle 2 gives 1 + 4 = 5, so place must reach 6 and
        /// recover 7; without capacity, cycle 0 gives 0, then 1 and 2.
        /// </summary>
        private ulong InitialSequence { get { return (_capacityMode ? 1UL : 0UL) + (ulong)(2 * _cycle); } }
        private IxdeZaPlayerCadenceProbe _travelCadence;
        /// <summary>
        /// Owner id shared by all background rows, resolved on the first ValidateBackground call; 0
        /// means not yet resolved.
        /// </summary>
        private ulong _backgroundOwner;
        private bool _allocationProfile;
        /// <summary>
        /// Markers that label the control, injected-allocation and steady frames inside the binary
        /// profiler log written by CaptureAllocationProfile.
        /// </summary>
        private static readonly ProfilerMarker AllocationControl = new ProfilerMarker("IxdeZa.Allocation.Control");
        private static readonly ProfilerMarker AllocationInjection = new ProfilerMarker("IxdeZa.Allocation.Injection");
        private static readonly ProfilerMarker AllocationSteady = new ProfilerMarker("IxdeZa.Allocation.SteadyFrame");
        /// <summary>
        /// Realtime wait used twice in MeasureFrameWindow: before allocation calibration and again
        /// before frame sampling begins.
        /// </summary>
        private const double AllocationCalibrationSeconds = 3d;
        /// <summary>
        /// Creates the probe only when a report path argument is present. The object stays inactive
        /// while its fields are filled, so Unity does not call Start until configuration is
        /// complete. Flag arguments are matched as whole, exact elements by LINQ Contains, while
        /// the value-carrying arguments are found by prefix. Any invalid combination throws before
        /// SetActive(true), so the probe never runs and Finish never writes a report.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Install() {
            var cmd = Environment.GetCommandLineArgs();
            var report = cmd.FirstOrDefault(a => a.StartsWith("--ixdeza-attachment-network-report=", StringComparison.OrdinalIgnoreCase));
            if (report == null) return;
            var go = new GameObject("IxdeZa Attachment Network Probe");
            go.SetActive(false);
            DontDestroyOnLoad(go);
            var p = go.AddComponent<IxdeZaNetworkAttachmentProcessProbe>();
            // The report path is everything after the first '=', so a path that itself contains
            // '=' is kept intact.
            p._path = report.Substring(report.IndexOf('=') + 1);
            // GetFullPath resolves a relative report path against the process working directory
            // before its folder is created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p._path)));
            // The server process is not detected here: it keeps Actor unless the observer flag is
            // given, and Update labels the report "server" from _root.IsServer instead.
            p._role = cmd.Contains("--ixdeza-attachment-network-role=observer") ? Observer : Actor;
            // OS input and observer visual modes apply only to client processes of the matching
            // role, never to the server process.
            p._osInputMode = cmd.Contains("--ixdeza-attachment-network-input=os")
                && p._role == Actor && !cmd.Contains("--ixdeza-network-role=server");
            p._observerVisualMode = cmd.Contains("--ixdeza-attachment-network-observer-visual")
                && p._role == Observer && !cmd.Contains("--ixdeza-network-role=server");
            p._observerNaturalRecycleMode = p._observerVisualMode
                && cmd.Contains("--ixdeza-attachment-network-observer-natural-recycle");
            p._naturalSupportMode = cmd.Contains("--ixdeza-attachment-network-natural-support");
            p._capacityMode = cmd.Contains("--ixdeza-attachment-network-full-capacity");
            p._multiRegionMode = cmd.Contains("--ixdeza-attachment-network-multi-region");
            p._frameMetrics = cmd.Contains("--ixdeza-attachment-network-frame-metrics");
            p._releaseFrames = cmd.Contains("--ixdeza-attachment-network-release-frames");
            p._allocationProfile = cmd.Contains("--ixdeza-attachment-network-allocation-profile");
            // Allocation profiling needs frame metrics, must not be combined with release frames,
            // and needs a development build.
            if (p._allocationProfile
                && (!p._frameMetrics || p._releaseFrames || !UnityEngine.Debug.isDebugBuild))
            {
                throw new ArgumentException("Allocation profile requires Development frame metrics.");
            }
            p._osMovementMode = cmd.Contains("--ixdeza-attachment-network-os-movement");
            // Later occurrences override earlier ones; a non-numeric value makes int.Parse throw
            // and aborts Install.
            foreach (string arg in cmd)
            {
                if (arg.StartsWith("--ixdeza-attachment-network-cycles=", StringComparison.Ordinal))
                    p._cycles = int.Parse(arg.Substring(arg.IndexOf('=') + 1));
                if (arg.StartsWith("--ixdeza-attachment-network-move-distance=", StringComparison.Ordinal))
                    p._movementDistance = int.Parse(arg.Substring(arg.IndexOf('=') + 1));
            }
            // Only the default of one cycle and two metres is allowed without OS movement;
            // anything else needs the OS movement flag, 1..4 cycles and 2..64 metres.
            if (p._cycles < 1 || p._cycles > 4 || p._movementDistance < 2 || p._movementDistance > 64
                || ((p._cycles != 1 || p._movementDistance != 2) && !p._osMovementMode))
                throw new ArgumentException("Travel cycles require OS movement, 1..4 cycles and 2..64 metres.");
            // The remaining checks form a dependency chain. Frame metrics need multi-region, which
            // needs full capacity, which needs natural support. Release frames need frame metrics.
            // OS movement needs natural support, excludes frame metrics, and on an actor client
            // needs OS input.
            if (p._osMovementMode && (!p._naturalSupportMode || p._frameMetrics))
                throw new ArgumentException("OS movement requires natural support and separate actor focus (no observer frame metrics).");
            if (p._osMovementMode && p._role == Actor
                && !cmd.Contains("--ixdeza-network-role=server") && !p._osInputMode)
                throw new ArgumentException("OS movement actor requires OS input.");
            if (p._releaseFrames && !p._frameMetrics) throw new ArgumentException("Release frames require frame metrics.");
            if (p._frameMetrics && !p._multiRegionMode) throw new ArgumentException("Frame metrics require multi-region coverage.");
            if (p._multiRegionMode && !p._capacityMode) throw new ArgumentException("Multi-region travel requires full capacity.");
            if (p._capacityMode && !p._naturalSupportMode) throw new ArgumentException("Full-capacity travel requires natural support mode.");
            // Optional file that LateUpdate and TrackOsMovement overwrite with stage markers; an
            // empty path turns off the stage 1/2 markers in LateUpdate.
            string osReady = cmd.FirstOrDefault(a => a.StartsWith("--ixdeza-attachment-network-os-ready=", StringComparison.OrdinalIgnoreCase));
            p._osReadyPath = osReady == null ? string.Empty : osReady.Substring(osReady.IndexOf('=') + 1);
            go.SetActive(true);
        }
        private void Start() {
            // Timeout budget in realtime seconds: 1500 for natural support or observer natural
            // recycle, 300 for OS input, otherwise 180. Passing it makes Update fail the run.
            _deadline = Time.realtimeSinceStartupAsDouble + ((_naturalSupportMode || _observerNaturalRecycleMode) ? 1500 : (_osInputMode ? 300.0 : 180));
        }
        private void Update() {
            if (_finishing) return;
            // Cadence probes are ticked every frame while they exist; they are null outside the
            // travel and movement windows they measure.
            _travelCadence?.Tick(); _movementCadence?.Tick();
            try {
                // Thrown exceptions here, including the timeout, are turned into Finish(false,
                // ...) by the catch at the end of Update.
                if (Time.realtimeSinceStartupAsDouble > _deadline) throw new InvalidOperationException("Attachment process probe timed out.");
                // Runs only until a ready root is found; _root is reset to null so this block is
                // retried each frame until IsReady is true.
                if (_root == null) {
                    _root = IxdeZaNetworkCompositionRoot.Instance;
                    if (_root == null || !_root.IsReady) { _root = null; return; }
                    // In a finite world with natural support, the fixture sits 32 above the
                    // terrain at the fixture column, clamped to stay 24 inside the world's
                    // vertical bounds.
                    if (_naturalSupportMode && !_root.Environment.world.infinite) {
                        WorldDefinition world = _root.Environment.world;
                        float groundY = Mathf.Clamp(_root.Environment.GetTerrainHeight(8.5, 9.5, true) + 32,
                            world.center.y - world.extents.y + 24, world.center.y + world.extents.y - 24);
                        // Snaps to 8 above a multiple of 16, like the default 520. Example:
                        // groundY 100 gives floor(92 / 16) = 5, so 5 * 16 + 8 = 88.
                        _fixtureY = Mathf.Floor((groundY - 8) / 16) * 16 + 8;
                    }
                    _network = _root.NetworkManager;
                    // Field throws MissingFieldException if the root has no such private field,
                    // which ends the run through the catch.
                    _auth = Field<IxdeZaFishNetAuthenticator>(_root, "_authenticator");
                    _attachments = Field<IxdeZaSurfaceAttachmentReplication>(_root, "_networkAttachmentReplication");
                    _voxels = Field<IxdeZaVoxelReplication>(_root, "_voxelReplication");
                    _report = new IxdeZaAttachmentProbeReport {
                        role = _root.IsServer ? "server" : (_role == Actor ? "actor" : "observer"),
                        pack = _root.ActivePackId.Value, fixtureSupportY = _fixtureY,
                        itemKey = BuiltInSurfaceAttachmentCatalog.Items[0].Value
                    };
                    _report.requestedMovementDistance = _movementDistance;
                    // The server handler is registered with requireAuthentication set to true;
                    // clients instead listen for control messages and for attachment results,
                    // attachment snapshots and chunk snapshots.
                    if (_root.IsServer) _network.ServerManager.RegisterBroadcast<IxdeZaAttachmentProbeControl>(OnServerControl, true);
                    else {
                        _network.ClientManager.RegisterBroadcast<IxdeZaAttachmentProbeControl>(OnClientControl);
                        _attachments.ClientCommandCompleted += OnClientAttachmentResult;
                        _attachments.ClientAttachmentsChanged += OnClientAttachmentsChanged;
                        _voxels.SnapshotProcessed += OnClientChunkSnapshot;
                    }
                }
                if (_root.IsServer) {
                    // Each frame the server pins every spawned player with an actor id to a fixed
                    // point 3 m along -z from the support column. In capacity mode this waits
                    // until the fixture exists. The actor is exempt only between the place
                    // acknowledgement and the movement acknowledgement in OS movement mode, when
                    // its distance from the origin is tracked instead.
                    foreach (IxdeZaAuthoritativePlayer player in FindObjectsByType<IxdeZaAuthoritativePlayer>()) {
                        if (player != null && player.ActorId != 0 && (!_capacityMode || _fixtureReady)) {
                            if (_osMovementMode && _placedAck && !_movementAck && player.ActorId == _report.actorId) {
                                _report.movementMaxDistance = Mathf.Max(_report.movementMaxDistance,
                                    Vector3.Distance(player.transform.position, _movementOrigin));
                                _report.movementReturnDistance = Vector3.Distance(player.transform.position, _movementOrigin);
                                TrackMovementCell(player.transform.position);
                            } else
                                player.TryApplyServerAbilityPosition(
                                    new Vector3(8.5f, _fixtureY + 0.5f, 6.5f), _network.TimeManager.Tick);
                        }
                    }
                    // The fixture is built exactly once, after both roles have sent Ready and the
                    // spawner reports two spawned players; Setup then goes to both clients.
                    if (!_fixtureReady && _actorConnection != null && _observerConnection != null
                        && Field<IxdeZaOwnedPlayerSpawner>(_root, "_ownedPlayerSpawner").SpawnedPlayerCount == 2) {
                        PrepareServerFixture(); _fixtureReady = true;
                        SendTo(_actorConnection, Setup); SendTo(_observerConnection, Setup);
                    }
                } else {
                    // A client announces itself once it has a connected session and owner state.
                    // ownerCursor records whether the owner's accepted sequence started at zero.
                    if (!_readySent && _root.HasConnectedSession && _attachments.HasOwnerState) {
                        _readySent = true;
                        _report.ownerCursor = _attachments.ClientLastAcceptedSequence == 0;
                        _report.actorId = _root.ClientActorId;
                        IxdeZaNetworkMovementBridge bridge = _root.GetComponent<IxdeZaNetworkMovementBridge>();
                        // The movement bridge is switched off on every client. In observer visual
                        // mode it is also unbound and removed from the root's private slot through
                        // reflection, and a missing member throws instead of being skipped.
                        if (bridge != null) bridge.enabled = false;
                        if (_observerVisualMode && bridge != null) {
                            var unbind = typeof(IxdeZaNetworkMovementBridge).GetMethod("Unbind",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            if (unbind == null) throw new MissingMethodException("IxdeZaNetworkMovementBridge.Unbind");
                            var bridgeSlot = typeof(IxdeZaNetworkCompositionRoot).GetField("_networkMovement",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            if (bridgeSlot == null) throw new MissingFieldException("IxdeZaNetworkCompositionRoot._networkMovement");
                            unbind.Invoke(bridge, null);
                            bridgeSlot.SetValue(_root, null);
                        }
                        // The first-person controller is disabled unless OS input or observer
                        // visual mode needs it.
                        if (!_osInputMode && !_observerVisualMode && _root.Controller != null) _root.Controller.enabled = false;
                        // A capacity visual observer delays Ready until its world and controller
                        // have finished spawning.
                        if (_capacityMode && _observerVisualMode) StartCoroutine(AnnounceSpawnedObserver());
                        else Send(Ready);
                    }
                    // Re-aimed every frame during the place and recover stages so the crosshair
                    // stays on the fixture.
                    if (_osInputMode && (_osStage == 1 || _osStage == 2)) AimOsClient();
                }
            } catch (Exception e) { Finish(false, e.ToString()); }
        }
        /// <summary>
        /// Flies the controller to 3 m along -z from the support and puts the camera 2.2 m above
        /// the support. In stage 1 the camera looks at the support cell; in stage 2 it looks 0.51 m
        /// above it, at the attachment. Forcing the crosshair update and syncing transforms lets
        /// the crosshair raycast use the new pose in the same frame.
        /// </summary>
        private void AimOsClient() {
            VoxelPlayFirstPersonController controller = _root.Controller;
            Camera camera = _root.Environment.cameraMain;
            if (controller == null || camera == null) return;
            VoxelChunk chunk = _root.GetChunk(_support);
            if (chunk == null) return;
            Vector3 position = _root.Environment.GetVoxelPosition(chunk, _support.LocalIndex);
            controller.isFlying = true;
            controller.MoveTo(position + Vector3.back * 3f);
            Vector3 focus = _osStage == 1 ? position : position + Vector3.up * 0.51f;
            camera.transform.position = position + Vector3.up * 2.2f;
            camera.transform.rotation = Quaternion.LookRotation((focus - camera.transform.position).normalized);
            controller.ForceUpdateCrosshair(3);
            Physics.SyncTransforms();
        }
        /// <summary>
        /// Waits up to 90 seconds for initial loading to finish and an enabled controller, then
        /// sends Ready; otherwise fails with the state it saw.
        /// </summary>
        private IEnumerator AnnounceSpawnedObserver() {
            double until = Time.realtimeSinceStartupAsDouble + 90;
            while (Time.realtimeSinceStartupAsDouble < until) {
                if (_root.Environment.initialLoadingComplete && _root.Controller != null && _root.Controller.enabled) {
                    Send(Ready);
                    yield break;
                }
                yield return null;
            }
            Finish(false, "Capacity observer initial spawn did not settle: loading=" + _root.Environment.initialLoadingComplete +
                ", controller=" + (_root.Controller != null && _root.Controller.enabled));
        }
        /// <summary>
        /// OS stages: 0 idle, 1 waiting for the place click, 2 waiting for the recover click, 3
        /// moving out, 4 moving back, 5 movement done.
        /// </summary>
        private int _osStage;
        private string _osReadyPath;
        private string _lastMarker;
        /// <summary>
        /// Support cell and the cell directly above it where the attachment goes; filled by
        /// PrepareServerFixture on the server and PrepareClientChunk on clients.
        /// </summary>
        private VoxelAddress _support, _target;
        private double _deadline;
        private float _fixtureY = 520f;
        /// <summary>
        /// Publishes a small text marker describing the OS input stage. It counts mouse presses and
        /// records whether each one happened while focused. The presses are not turned into
        /// commands here; they only mark the place or recover as submitted so the next result is
        /// attributed correctly.
        /// </summary>
        private void LateUpdate() {
            if (!_osInputMode || _root == null || _osStage == 0 || _finishing) return;
            // Focus needs application focus plus VoxelPlay's input component being present,
            // enabled and focused.
            bool focused = Application.isFocused && _root.Environment.input != null
                && _root.Environment.input.enabled && _root.Environment.input.focused;
            if (_osStage >= 3) {
                TrackOsMovement(focused);
                return;
            }
            if (_osStage == 1 && (Mouse.current?.rightButton.wasPressedThisFrame ?? false)) {
                _report.osRightPresses++; _report.osRightFocused |= focused; _placeSubmitted = true;
            }
            if (_osStage == 2 && (Mouse.current?.leftButton.wasPressedThisFrame ?? false)) {
                _report.osLeftPresses++; _report.osLeftFocused |= focused; _recoverSubmitted = true;
            }
            IxdeZaGameplayHud hud = FindAnyObjectByType<IxdeZaGameplayHud>();
            var presentation = typeof(IxdeZaNetworkCompositionRoot).GetField(
                "_networkAttachmentPresentation", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic)?.GetValue(_root) as IxdeZaSurfaceAttachmentPresentation;
            // Recover aiming checks that the primary row's visual exists and is active with the
            // expected row count. Place aiming checks that the controller's crosshair hit resolves
            // to exactly the support cell.
            bool aimed = _osStage == 2
                ? presentation != null
                    && _attachments.ClientAttachments.Count == BackgroundCount + 1
                    && presentation.GetVisual(PrimaryRow(_attachments.ClientAttachments).Id)?.activeInHierarchy == true
                : _root.Controller != null && _root.Controller.crosshairOnBlock
                    && _root.Controller.crosshairHitInfo.chunk != null
                    && _root.TryGetAddress(_root.Controller.crosshairHitInfo.chunk,
                    _root.Controller.crosshairHitInfo.voxelIndex, out VoxelAddress aimCell) && aimCell == _support;
            // Reported as focused=true only when every precondition for a click holds: focus, HUD
            // not suppressing gameplay input, aimed, owner state known and no command pending.
            bool ready = focused && hud != null && !hud.GameplayInputSuppressed && aimed && _attachments.HasOwnerState && !_attachments.HasPendingCommand;
            string marker = "stage=" + (_osStage == 1 ? "place" : "recover") + "\nfocused=" + (ready ? "true" : "false") +
                "\nappFocus=" + Application.isFocused + "\naimed=" + aimed + "\nrightPresses=" + _report.osRightPresses + "\nleftPresses=" + _report.osLeftPresses + "\ncycle=" + (_cycle + 1) + "\n";
            // The file is rewritten only when the marker text changes, and never when no ready
            // path was given.
            if (marker == _lastMarker || string.IsNullOrWhiteSpace(_osReadyPath)) return;
            _lastMarker = marker; File.WriteAllText(_osReadyPath, marker);
        }
        /// <summary>
        /// Movement stages 3 to 5. D-key frames push the stage from move-out to move-back, and
        /// A-key frames from move-back to move-done. Distance is measured from the client
        /// controller to the origin captured at BeginMovement. Progress JSON is overwritten and a
        /// trace line appended about once per second.
        /// </summary>
        private void TrackOsMovement(bool focused) {
            try {
                bool right = Keyboard.current?.dKey.isPressed ?? false;
                bool left = Keyboard.current?.aKey.isPressed ?? false;
                if (focused && right) _report.osMoveRightFrames++;
                if (focused && left) _report.osMoveLeftFrames++;
                float distance = Vector3.Distance(_root.Controller.transform.position, _movementOrigin);
                _report.movementMaxDistance = Mathf.Max(_report.movementMaxDistance, distance);
                _report.movementReturnDistance = distance;
                TrackMovementCell(_root.Environment.currentAnchorPos);
                if (Time.realtimeSinceStartupAsDouble >= _movementProgressAt) {
                    _movementProgressAt = Time.realtimeSinceStartupAsDouble + 1;
                    _report.movementOrigin = _movementOrigin;
                    _report.movementPosition = _root.Controller.transform.position;
                    _report.movementCameraEuler = _root.Environment.cameraMain.transform.eulerAngles;
                    _report.movementFlySpeed = _root.Controller.flySpeed;
                    File.WriteAllText(_path + ".movement-progress.json", JsonUtility.ToJson(_report, true));
                    File.AppendAllText(_path + ".movement-trace.jsonl", JsonUtility.ToJson(new MovementTrace {
                        seconds = Time.realtimeSinceStartupAsDouble, cycle = _cycle + 1, stage = _osStage,
                        position = _report.movementPosition, cameraEuler = _report.movementCameraEuler,
                        flySpeed = _report.movementFlySpeed, rejected = _report.movementRejected,
                        rejection = _report.movementLastRejection
                    }) + "\n");
                }
                // Example with distance 2: stage 3 becomes 4 once the controller is at least 2 m
                // out and at least 10 focused D frames were counted. Stage 4 becomes 5 once it is
                // back within 0.2 m with at least 10 focused A frames.
                if (_osStage == 3 && distance >= _movementDistance && _report.osMoveRightFrames >= 10) _osStage = 4;
                if (_osStage == 4 && distance <= 0.2f && _report.osMoveLeftFrames >= 10) _osStage = 5;
                string marker = "stage=" + (_osStage == 3 ? "move-out" : (_osStage == 4 ? "move-back" : "move-done")) +
                    "\nfocused=" + (focused ? "true" : "false") + "\ncycle=" + (_cycle + 1) + "\n";
                if (marker != _lastMarker) { _lastMarker = marker; File.WriteAllText(_osReadyPath, marker); }
                // Completion waits until both keys are released. It then needs focus and an end
                // point within 0.6 m, closes the cadence probe and reports MovementCompleted to
                // the server.
                if (_osStage == 5 && !right && !left) {
                    if (!focused || distance > 0.6f) throw new InvalidOperationException("OS movement did not settle at the starting position.");
                    _report.movementCadence = _movementCadence.Complete(); _movementCadence = null;
                    _report.osMovementCompleted = true;
                    _osStage = 0; Send(MovementCompleted);
                }
            } catch (Exception e) { Finish(false, e.ToString()); }
        }
        /// <summary>
        /// Floors each axis divided by 16. Example: (17.2, -0.5, 31.9) maps to cell (1, -1, 1).
        /// </summary>
        private void TrackMovementCell(Vector3 position) {
            _movementCells.Add(new Vector3Int(Mathf.FloorToInt(position.x / 16), Mathf.FloorToInt(position.y / 16), Mathf.FloorToInt(position.z / 16)));
            _report.movementChunkCells = _movementCells.Count;
        }
        /// <summary>
        /// Per-cycle report files use the one-based cycle number, e.g. .cycle-1.json for _cycle 0.
        /// </summary>
        private void SaveCycle() { _report.completedCycles = _cycle + 1; File.WriteAllText(_path + ".cycle-" + (_cycle + 1) + ".json", JsonUtility.ToJson(_report, true)); }
        /// <summary>
        /// Advances to the next cycle and clears every per-cycle flag and report field. Cumulative
        /// counters such as response and snapshot counts, the actor id and the background owner are
        /// kept.
        /// </summary>
        private void ResetCycle() {
            _cycle++; _placedAck = _observedPlaceAck = _recoveredAck = _observedRecoveryAck = false;
            _placeSubmitted = _recoverSubmitted = _movementAck = false;
            _report.placed = _report.recovered = false; _report.inventoryDebited = _report.inventoryRefunded = false;
            _report.targetOccupied = _report.targetCleared = false; _report.osRightFocused = _report.osLeftFocused = false;
            _report.observerPlaced = _report.observerRecovered = false;
            _report.movementMaxDistance = _report.movementReturnDistance = 0;
            _report.osMoveRightFrames = _report.osMoveLeftFrames = 0; _report.movementAccepted = _report.movementRejected = 0;
            _report.osMovementCompleted = false; _report.movementCadence = null; _movementCells.Clear(); _report.movementChunkCells = 0;
            _osStage = 0; _lastMarker = null;
        }
        /// <summary>
        /// Builds the server fixture. It empties the 3×3×3 block of chunks around the fixture,
        /// commits one sample voxel as the support, and records the chunk revision. It then gives
        /// the actor exactly one attachment item in slot 0 and, in capacity mode, seeds the
        /// background rows.
        /// </summary>
        private void PrepareServerFixture() {
            VoxelPlayEnvironment environment = _root.Environment; int size = 16; VoxelChunk chunk;
            for (int oy = -1; oy <= 1; oy++) for (int oz = -1; oz <= 1; oz++) for (int ox = -1; ox <= 1; ox++) {
                chunk = environment.GetChunkUnpopulated(new Vector3(8 + ox * size, _fixtureY + oy * size, 9 + oz * size));
                for (int i = 0; i < chunk.voxels.Length; i++) { chunk.voxels[i].Clear(0); chunk.ClearMicroVoxels(i); }
                chunk.isPopulated = true;
            }
            // Support is the cell at the fixture height and target the cell one metre above; both
            // must map to addresses or the fixture is abandoned.
            if (!environment.GetVoxelIndex(new Vector3d(8.5, _fixtureY + 0.5, 9.5), out chunk, out int index, false) || !_root.TryGetAddress(chunk, index, out _support)
                || !environment.GetVoxelIndex(new Vector3d(8.5, _fixtureY + 1.5, 9.5), out chunk, out index, false) || !_root.TryGetAddress(chunk, index, out _target)) throw new InvalidOperationException("Attachment probe support/target could not be resolved.");
            // The commit goes through the backend directly, then the revision store and the
            // environment are told, so the change is registered and redrawn.
            VoxelBackendResult result = Field<VoxelPlay4Backend>(_root, "_backend").Commit(_support.Chunk, new[] { new VoxelWrite(_support, new VoxelValue(_root.SampleVoxelContent)) });
            if (!result.IsSuccess) throw new InvalidOperationException("Support commit failed: " + result.Message);
            Field<ChunkRevisionStore>(_root, "_chunkRevisions").CommitAccepted(_support.Chunk);
            environment.RegisterChunkChanges(chunk); environment.ChunkRedraw(chunk, true, true, true, true);
            var owner = new EntityId(_report.actorId);
            InventoryStore inventories = Field<InventoryStore>(_root, "_inventories");
            if (!inventories.TryGetSnapshot(owner, out InventorySnapshot current)) throw new InvalidOperationException("Actor inventory is unavailable.");
            var slots = current.CopySlots();
            slots[0] = new ItemStack(_root.ResolveContent(BuiltInSurfaceAttachmentCatalog.Items[0]), 1);
            // The inventory revision rises by one; checked arithmetic throws on overflow instead
            // of wrapping to zero.
            var restored = new InventorySnapshot(owner, checked(current.Revision + 1u), current.HotbarSlotCount, 0, slots);
            inventories.RestoreExact(restored);
            // Only the actor's connection receives the new inventory snapshot.
            _network.ServerManager.Broadcast(_actorConnection, IxdeZaInventoryReplication.ToWire(restored), true);
            if (_capacityMode) PrepareCapacityBackground(owner);
        }
        /// <summary>
        /// Deterministic layout: the same owner always yields the same 4095 rows, so the server can
        /// seed them and every process can rebuild and compare them. Ids are 100000 + i, all on the
        /// PositiveY face.
        /// </summary>
        private SurfaceAttachmentObject[] BackgroundRows(EntityId owner) {
            var rows = new SurfaceAttachmentObject[4095];
            var layout = new VoxelGridLayout(16);
            VoxelAddress target = default;
            for (int i = 0; i < rows.Length; i++) {
                int local = i % 2048;
                // Rows 0..2047 go to chunk X 5 and the rest to X 6. The index steps 512 per 256
                // rows, filling every other 256-index block. Example: i = 300 gives 12 + 512 + 32
                // = 556; i = 2050 gives index 2 in the second chunk.
                int x = local % 16 + local / 256 * 2 * 256 + local / 16 % 16 * 16;
                var support = new VoxelAddress(new ChunkCoord(5 + i / 2048, Mathf.FloorToInt(_fixtureY / 16), 5), x);
                if (_multiRegionMode) {
                    int region = i / 256, slot = i % 256;
                    // Multi-region puts 256 rows per region in a 4×4 grid of chunks 6 apart, at
                    // indices 2048..2303. Example: i = 4094 is region 15, slot 254, chunk (8, y,
                    // 8), index 14 + 2048 + 240 = 2302. Region 15 therefore holds only 255 rows.
                    support = new VoxelAddress(new ChunkCoord(-10 + 6 * (region % 4), Mathf.FloorToInt(_fixtureY / 16), -10 + 6 * (region / 4)),
                        slot % 16 + 2048 + slot / 16 * 16);
                }
                if (!SurfaceAttachmentPlacement.TryGetTarget(layout, support, VoxelHitFace.PositiveY, out target)) throw new InvalidOperationException("Background attachment target unavailable.");
                rows[i] = new SurfaceAttachmentObject(new EntityId((ulong)(100000 + i)), owner, BuiltInSurfaceAttachmentCatalog.Items[0], support, target, VoxelHitFace.PositiveY, SurfaceAttachmentDebit.ActorInventoryItem);
            }
            return rows;
        }
        /// <summary>
        /// Background supports are written chunk by chunk: each chunk is emptied, then all its
        /// supports are committed as one write batch and redrawn.
        /// </summary>
        private void PrepareCapacityBackground(EntityId owner) {
            SurfaceAttachmentObject[] rows = BackgroundRows(owner);
            VoxelPlayEnvironment environment = _root.Environment;
            VoxelPlay4Backend backend = Field<VoxelPlay4Backend>(_root, "_backend");
            foreach (IGrouping<ChunkCoord, SurfaceAttachmentObject> group in rows.GroupBy(row => row.Support.Chunk)) {
                ChunkCoord coord = group.Key; int size = 16;
                VoxelChunk chunk = environment.GetChunkUnpopulated(new Vector3(coord.X * size + size / 2f, coord.Y * size + size / 2f, coord.Z * size + size / 2f));
                for (int i = 0; i < chunk.voxels.Length; i++) { chunk.voxels[i].Clear(0); chunk.ClearMicroVoxels(i); }
                chunk.isPopulated = true;
                VoxelBackendResult result = backend.Commit(coord, group.Select(row => new VoxelWrite(row.Support, new VoxelValue(_root.SampleVoxelContent))).ToArray());
                if (!result.IsSuccess) throw new InvalidOperationException("Background support commit failed: " + result.Message);
                Field<ChunkRevisionStore>(_root, "_chunkRevisions").CommitAccepted(coord);
                environment.RegisterChunkChanges(chunk); environment.ChunkRedraw(chunk, true, true, true, true);
            }
            SurfaceAttachmentAuthority authority = Field<SurfaceAttachmentAuthority>(_root, "_networkAttachmentAuthority");
            // Seeding needs an authority with no rows and an allocator whose high-water mark is
            // still below 100000, so background ids cannot overlap ids already handed out.
            if (!(Field<IEntityIdAllocator>(authority, "_ids") is EntityIdAllocator allocator) || allocator.HighWaterMark >= 100000 || authority.Capture().Count != 0)
                throw new InvalidOperationException("Capacity travel requires fresh authority.");
            SurfaceAttachmentCheckpoint empty = authority.CaptureCheckpoint();
            // The highest background id is reserved first, and the resulting high-water mark is
            // passed to the checkpoint restore together with the rows and the owner's starting
            // sequence.
            allocator.Reserve(rows[rows.Length - 1].Id);
            authority.RestoreCheckpoint(new SurfaceAttachmentCheckpoint(empty.ConfigurationHash, empty.ChunkEdge,
                rows, new[] { new KeyValuePair<EntityId, ulong>(owner, InitialSequence) }), allocator.HighWaterMark);
            var revision = typeof(IxdeZaSurfaceAttachmentReplication).GetField("_serverRevision",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Server revision is forced to 2 before the snapshot is published and the actor's
            // owner state is sent through private methods. Finish later expects 2 + 2 per cycle,
            // e.g. 4 after one cycle.
            revision.SetValue(_attachments, 2UL);
            var publish = typeof(IxdeZaSurfaceAttachmentReplication).GetMethod("PublishSnapshot",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var owner_state = typeof(IxdeZaSurfaceAttachmentReplication).GetMethod("SendOwnerState",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            publish.Invoke(_attachments, null); owner_state.Invoke(_attachments, new object[] { _actorConnection });
            _report.backgroundRows = BackgroundCount;
        }
        /// <summary>
        /// Single throws when the primary row is missing or duplicated; callers turn that into a
        /// failed run.
        /// </summary>
        private SurfaceAttachmentObject PrimaryRow(IReadOnlyList<SurfaceAttachmentObject> rows) {
            return rows.Single(row => row.Support == _support && row.Target == _target);
        }
        /// <summary>
        /// Capacity-only check that rows hold exactly the expected background (plus the primary
        /// when placed). It compares field by field at positions 0..4094, so rows must keep the
        /// background first and in BackgroundRows order. The server and the actor use their own
        /// actor id as owner; the observer takes the owner of the first row.
        /// </summary>
        private void ValidateBackground(IReadOnlyList<SurfaceAttachmentObject> rows, bool placed) {
            if (!_capacityMode) return;
            if (rows.Count != BackgroundCount + (placed ? 1 : 0)) throw new InvalidOperationException("Capacity travel attachment count diverged.");
            if (_backgroundOwner == 0) _backgroundOwner = _root.IsServer || _role == Actor ? _report.actorId : rows[0].Owner.Value;
            if (placed && PrimaryRow(rows).Owner.Value != _backgroundOwner) throw new InvalidOperationException("Capacity primary/background ownership differs.");
            SurfaceAttachmentObject[] expected = BackgroundRows(new EntityId(_backgroundOwner));
            for (int i = 0; i < expected.Length; i++) {
                SurfaceAttachmentObject actual = rows[i], wanted = expected[i];
                if (actual.Id != wanted.Id || actual.Owner != wanted.Owner || actual.ItemKey != wanted.ItemKey || actual.Support != wanted.Support || actual.Target != wanted.Target || actual.Face != wanted.Face || actual.Debit != wanted.Debit)
                    throw new InvalidOperationException("Capacity background identity/geometry diverged at " + i);
            }
            _report.backgroundRows = BackgroundCount; _report.peakRows = Math.Max(_report.peakRows, rows.Count); _report.backgroundChecks++;
        }
        /// <summary>
        /// Server side of the script. Every control message must come from an authenticated actor.
        /// Ready messages record each role's connection; any other message must arrive on the
        /// connection recorded for its role and must match one of the expected steps, or the run
        /// fails.
        /// </summary>
        private void OnServerControl(NetworkConnection connection, IxdeZaAttachmentProbeControl wire, Channel channel) {
            try {
                if (!_auth.TryGetActor(connection, out ulong actor) || actor == 0) throw new InvalidOperationException("Unauthenticated attachment probe control.");
                if (wire.Step == Ready) {
                    if (wire.Role == Actor) { _actorConnection = connection; _report.actorId = actor; }
                    else if (wire.Role == Observer) _observerConnection = connection;
                    else throw new InvalidOperationException("Unknown attachment probe role.");
                    return;
                }
                // Reconnect is handled before the connection check because the reconnected actor
                // arrives on a new connection; it is accepted only after ReconnectActor was sent
                // and for the same actor id.
                if (wire.Step == Reconnected && wire.Role == Actor && _reconnectRequested && actor == _report.actorId) {
                    _actorConnection = connection; _report.actorReconnected = _report.reconnectSnapshot = true; Finish(true, string.Empty); return;
                }
                if ((wire.Role == Actor && connection != _actorConnection) || (wire.Role == Observer && connection != _observerConnection)) throw new InvalidOperationException("Attachment probe role changed connection.");
                if (wire.Step == Placed && wire.Role == Actor) {
                    _placedAck = true; VerifyPlaced();
                    if (_osMovementMode) {
                        // The movement origin is the server-side player position at the moment the
                        // place is acknowledged.
                        _movementOrigin = FindObjectsByType<IxdeZaAuthoritativePlayer>().Single(player => player.ActorId == _report.actorId).transform.position;
                        SendTo(_actorConnection, BeginMovement);
                    }
                    TrySendRecover(); return;
                }
                // NextCycleReady is honoured only after at least one cycle completed, and relays
                // NextCycle to the actor.
                if (wire.Step == NextCycleReady && wire.Role == Observer && _cycle > 0) { SendTo(_actorConnection, NextCycle); return; }
                if (wire.Step == MovementCompleted && wire.Role == Actor && _osMovementMode && _placedAck && !_movementAck) {
                    Vector3 actorPosition = FindObjectsByType<IxdeZaAuthoritativePlayer>()
                        .Single(player => player.ActorId == _report.actorId).transform.position;
                    _report.movementReturnDistance = Vector3.Distance(actorPosition, _movementOrigin);
                    // Needs the server to have seen the actor get within 0.5 m of the requested
                    // distance, return within 0.6 m, and touch at least max(1, distance / 16)
                    // cells; e.g. 64 m needs 4 cells.
                    if (_report.movementMaxDistance < _movementDistance - 0.5f || _report.movementReturnDistance > 0.6f
                        || _report.movementChunkCells < Mathf.Max(1, _movementDistance / 16))
                        throw new InvalidOperationException("Server did not observe the OS movement round trip.");
                    _movementAck = _report.osMovementCompleted = true;
                    TrySendRecover(); return;
                }
                if (wire.Step == ObservedPlace && wire.Role == Observer) { _observedPlaceAck = true; TrySendRecover(); return; }
                if (wire.Step == Recovered && wire.Role == Actor) { _recoveredAck = true; VerifyRecovered(); TryFinishServer(); return; }
                if (wire.Step == ObservedRecovery && wire.Role == Observer) { _observedRecoveryAck = true; TryFinishServer(); return; }
                throw new InvalidOperationException("Unexpected attachment probe step " + wire.Step);
            } catch (Exception e) { Finish(false, e.ToString()); }
        }
        /// <summary>
        /// Checks the authority after the place: the primary row's owner, item and cells, sequence
        /// InitialSequence + 1, an empty slot 0, and a reserved target cell.
        /// </summary>
        private void VerifyPlaced() {
            SurfaceAttachmentAuthority authority = Field<SurfaceAttachmentAuthority>(_root, "_networkAttachmentAuthority");
            ValidateBackground(authority.Capture(), true);
            SurfaceAttachmentObject row = PrimaryRow(authority.Capture());
            if (row.Owner.Value != _report.actorId || row.ItemKey != BuiltInSurfaceAttachmentCatalog.Items[0] || row.Support != _support || row.Target != _target || authority.LastAcceptedSequence(row.Owner) != InitialSequence + 1)
                throw new InvalidOperationException("Accepted attachment identity or geometry differs from the fixture.");
            _report.attachmentId = row.Id.Value; _report.placed = true; _report.lastSequence = InitialSequence + 1;
            _report.inventoryDebited = Quantity(row.Owner) == 0;
            _report.targetOccupied = ReadReservation(_target) == true;
            if (!_report.inventoryDebited || !_report.targetOccupied) throw new InvalidOperationException("Attachment debit or target reservation was not committed.");
        }
        /// <summary>
        /// Checks the authority after recovery: only background rows left, sequence InitialSequence
        /// + 2, one item back in slot 0, and the target reservation cleared. On failure the message
        /// lists players, drops, support voxel and reservation state.
        /// </summary>
        private void VerifyRecovered() {
            SurfaceAttachmentAuthority authority = Field<SurfaceAttachmentAuthority>(_root, "_networkAttachmentAuthority");
            ValidateBackground(authority.Capture(), false);
            if (authority.Capture().Count != BackgroundCount || authority.LastAcceptedSequence(new EntityId(_report.actorId)) != InitialSequence + 2)
                throw new InvalidOperationException("Attachment recovery was not committed exactly once.");
            _report.lastSequence = InitialSequence + 2; _report.recovered = true;
            _report.inventoryRefunded = Quantity(new EntityId(_report.actorId)) == 1; _report.targetCleared = ReadReservation(_target) == false;
            if (!_report.inventoryRefunded || !_report.targetCleared) {
                string players = string.Join(",", FindObjectsByType<IxdeZaAuthoritativePlayer>()
                    .Where(player => player != null && player.NetworkManager == _network)
                    .Select(player => player.ActorId + "@" + player.transform.position));
                string drops = string.Join(",", Field<DroppedItemStore>(_root, "_drops").CaptureAll()
                    .Select(drop => drop.Entity + "@" + drop.Origin));
                bool supportReadable = _root.TryReadVoxel(_support, out VoxelValue supportValue);
                throw new InvalidOperationException("Attachment refund or target clearance failed: players=" + players +
                    ", drops=" + drops + ", supportReadable=" + supportReadable + ", supportContent=" +
                    (supportReadable ? supportValue.Content.ToString() : "missing") + ", attachments=" +
                    authority.Capture().Count + ", target=" + _target + ", reservation=" + ReadReservation(_target));
            }
        }
        /// <summary>
        /// Reads only slot 0 of the owner's inventory; an empty stack counts as quantity 0.
        /// </summary>
        private ushort Quantity(EntityId owner) { Field<InventoryStore>(_root, "_inventories").TryGetSnapshot(owner, out InventorySnapshot snapshot); ItemStack stack = snapshot.GetSlot(0); return stack.IsEmpty ? (ushort)0 : stack.Quantity; }
        /// <summary>
        /// Calls the root's private reservation reader. A null result matches neither == true nor
        /// == false, so callers treat it as failure in both directions.
        /// </summary>
        private bool? ReadReservation(VoxelAddress cell) {
            var method = typeof(IxdeZaNetworkCompositionRoot).GetMethod(
                "ReadNetworkAttachmentReservations",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return (bool?)method.Invoke(_root, new object[] { cell });
        }
        /// <summary>
        /// Recover is sent only when the actor's place and the observer's sighting are both
        /// acknowledged and, in OS movement mode, the movement round trip as well.
        /// </summary>
        private void TrySendRecover() {
            if (_placedAck && _observedPlaceAck) {
                if (!_osMovementMode || _movementAck) SendTo(_actorConnection, Recover);
            }
        }
        /// <summary>
        /// Completes a cycle once both recovery acknowledgements exist. It saves the cycle file,
        /// then either starts the next cycle through the observer or, after the last cycle, asks
        /// the actor to reconnect.
        /// </summary>
        private void TryFinishServer() {
            if (!_recoveredAck || !_observedRecoveryAck) return;
            _report.observerPlaced = _observedPlaceAck; _report.observerRecovered = _observedRecoveryAck;
            if (_reconnectRequested) return;
            SaveCycle();
            if (_cycle + 1 < _cycles) { ResetCycle(); SendTo(_observerConnection, NextCycle); return; }
            _reconnectRequested = true; SendTo(_actorConnection, ReconnectActor);
        }
        /// <summary>
        /// Client side of the script. FinishStep ends this process with the server's verdict; any
        /// step not expected for this role throws and fails the run.
        /// </summary>
        private void OnClientControl(IxdeZaAttachmentProbeControl wire, Channel channel) {
            try {
                if (wire.Step == FinishStep) { Finish(wire.Success, wire.Message); return; }
                // NextCycle is ignored after the last cycle. The observer answers with
                // NextCycleReady, and the actor waits to enter OS place stage 1, since extra
                // cycles only exist with OS movement.
                if (wire.Step == NextCycle && _cycle + 1 < _cycles) {
                    ResetCycle(); if (_role == Observer) Send(NextCycleReady); else StartCoroutine(WaitAndPrepareOsPlace()); return;
                }
                if (wire.Step == BeginMovement && _osMovementMode && _role == Actor) {
                    _movementOrigin = _root.Controller.transform.position;
                    _root.Controller.isFlying = true;
                    // Fly speed 2 sets the pace of the movement stage, which the OS driver
                    // controls with the D and A keys.
                    _root.Controller.flySpeed = 2;
                    IxdeZaAuthoritativePlayer movementPlayer = FindObjectsByType<IxdeZaAuthoritativePlayer>()
                        .Single(player => player.IsOwner && player.ActorId == _report.actorId);
                    // Position and rejection handlers are added only in cycle 0, so later cycles
                    // do not stack duplicate subscriptions; they count only while the stage is 3
                    // or above.
                    if (_cycle == 0) movementPlayer.AuthoritativePositionApplied += (position, sequence, tick) => {
                        if (_osStage >= 3) _report.movementAccepted++;
                    };
                    if (_cycle == 0) movementPlayer.MovementRejected += (reason, position, sequence) => {
                        if (_osStage >= 3) { _report.movementRejected++; _report.movementLastRejection = reason.ToString(); }
                    };
                    _movementCadence = new IxdeZaPlayerCadenceProbe("os-movement-round-trip");
                    _osStage = 3;
                    return;
                }
                // Setup prepares the local fixture chunk and asks for chunk snapshots. In capacity
                // mode it asks for every background chunk first; the owner passed to
                // BackgroundRows does not change chunk coordinates. The support chunk is requested
                // last.
                if (wire.Step == Setup) {
                    _fixtureReady = true; PrepareClientChunk();
                    if (_capacityMode) {
                        foreach (ChunkCoord chunk in BackgroundRows(new EntityId(1)).Select(row => row.Support.Chunk).Distinct())
                            _network.ClientManager.Broadcast(new IxdeZaChunkSnapshotRequestBroadcast { ChunkX = chunk.X, ChunkY = chunk.Y, ChunkZ = chunk.Z });
                    }
                    _network.ClientManager.Broadcast(new IxdeZaChunkSnapshotRequestBroadcast { ChunkX = _support.Chunk.X, ChunkY = _support.Chunk.Y, ChunkZ = _support.Chunk.Z });
                    return;
                }
                // Before recovery the actor's cached primary id and sequence must be unchanged. OS
                // input mode hands the click to stage 2; otherwise the recover command is sent
                // directly.
                if (wire.Step == Recover && _role == Actor) {
                    SurfaceAttachmentObject row = PrimaryRow(_attachments.ClientAttachments);
                    if (row.Id.Value != _report.attachmentId || _attachments.ClientLastAcceptedSequence != InitialSequence + 1) throw new InvalidOperationException("Actor attachment cursor/ID changed before recovery.");
                    if (_osInputMode) { _osStage = 2; _lastMarker = null; return; }
                    _recoverSubmitted = true; _attachments.SubmitRecover(_root.ClientInventory.Revision, row.Id); return;
                }
                if (wire.Step == ReconnectActor && _role == Actor) { StartCoroutine(ReconnectActorSession()); return; }
                throw new InvalidOperationException("Unexpected client attachment step " + wire.Step);
            } catch (Exception e) { Finish(false, e.ToString()); }
        }
        /// <summary>
        /// Empties only the central fixture chunk locally and resolves the same support and target
        /// cells as the server; the support content arrives later by snapshot.
        /// </summary>
        private void PrepareClientChunk() {
            VoxelPlayEnvironment environment = _root.Environment;
            VoxelChunk chunk = environment.GetChunkUnpopulated(new Vector3(8, _fixtureY, 9));
            for (int i = 0; i < chunk.voxels.Length; i++) { chunk.voxels[i].Clear(0); chunk.ClearMicroVoxels(i); }
            chunk.isPopulated = true;
            if (!environment.GetVoxelIndex(new Vector3d(8.5, _fixtureY + 0.5, 9.5), out chunk, out int index, false) || !_root.TryGetAddress(chunk, index, out _support) || !environment.GetVoxelIndex(new Vector3d(8.5, _fixtureY + 1.5, 9.5), out chunk, out index, false) || !_root.TryGetAddress(chunk, index, out _target)) throw new InvalidOperationException("Client attachment fixture cell unavailable.");
        }
        /// <summary>
        /// Drops the client connection, waits up to 10 s for it to stop plus one more second, then
        /// reconnects to the root's address. It then waits up to 20 s for the same actor id,
        /// sequence InitialSequence + 2, a nonzero observer revision, background-only rows and one
        /// item in slot 0.
        /// </summary>
        private IEnumerator ReconnectActorSession() {
            ulong originalActor = _report.actorId; _network.ClientManager.StopConnection();
            double until = Time.realtimeSinceStartupAsDouble + 10; while (_network.IsClientStarted && Time.realtimeSinceStartupAsDouble < until) yield return null;
            yield return new WaitForSecondsRealtime(1);
            if (!_network.ClientManager.StartConnection(_root.Address, _root.Port)) { Finish(false, "Attachment actor reconnect was rejected by transport."); yield break; }
            until = Time.realtimeSinceStartupAsDouble + 20;
            while (Time.realtimeSinceStartupAsDouble < until) {
                InventorySnapshot inventory = _root.ClientInventory;
                if (_root.HasConnectedSession && _root.ClientActorId == originalActor && _attachments.HasOwnerState
                    && _attachments.ClientLastAcceptedSequence == InitialSequence + 2
                    && _attachments.ClientObserverRevision != 0 && _attachments.ClientAttachments.Count == BackgroundCount
                    && inventory != null && inventory.GetSlot(0).Quantity == 1)
                {
                    _report.actorReconnected = _report.reconnectSnapshot = true; _report.lastSequence = InitialSequence + 2; Send(Reconnected); yield break;
                }
                yield return null;
            }
            Finish(false, "Attachment actor reconnect did not restore actor, cursor, inventory and empty snapshot.");
        }
        /// <summary>
        /// Reacts only to the support chunk after Setup: the applied snapshot must carry the sample
        /// voxel. The actor then starts its place, either through OS stage 1 or by sending the
        /// command directly.
        /// </summary>
        private void OnClientChunkSnapshot(ChunkCoord chunk, SnapshotApplyStatus status) {
            if (!_fixtureReady || chunk != _support.Chunk) return;
            try {
                if (status != SnapshotApplyStatus.Applied || !_root.TryReadVoxel(_support, out VoxelValue value) || value.Content != _root.SampleVoxelContent) throw new InvalidOperationException("Attachment support snapshot did not apply.");
                if (_role == Actor && !_placeSubmitted)
                    if (_osInputMode) StartCoroutine(WaitAndPrepareOsPlace());
                    else StartCoroutine(WaitAndSubmitPlace());
            } catch (Exception e) { Finish(false, e.ToString()); }
        }
        /// <summary>
        /// Waits up to 15 s for the attachment item in slot 0, owner state and no pending command.
        /// In capacity mode the full background and sequence InitialSequence must be present too.
        /// It then submits the place from slot 0 on the support's top face.
        /// </summary>
        private IEnumerator WaitAndSubmitPlace() {
            double until = Time.realtimeSinceStartupAsDouble + 15;
            while (Time.realtimeSinceStartupAsDouble < until) {
                if (_placeSubmitted) yield break;
                InventorySnapshot inventory = _root.ClientInventory;
                if (inventory != null && inventory.GetSlot(0).Item == _root.ResolveContent(BuiltInSurfaceAttachmentCatalog.Items[0]) && _attachments.HasOwnerState && !_attachments.HasPendingCommand
                    && (!_capacityMode || (_attachments.ClientAttachments.Count == BackgroundCount && _attachments.ClientLastAcceptedSequence == InitialSequence)))
                { _placeSubmitted = true; _attachments.SubmitPlace(inventory.Revision, 0, _support, VoxelHitFace.PositiveY); yield break; }
                yield return null;
            }
            Finish(false, "Actor did not receive attachment inventory/owner cursor.");
        }
        /// <summary>
        /// Waits up to 20 s for the item, owner state, no pending command and an enabled
        /// controller, then moves to stage 1 and clears the marker so it is rewritten.
        /// </summary>
        private IEnumerator WaitAndPrepareOsPlace() {
            double until = Time.realtimeSinceStartupAsDouble + 20;
            while (Time.realtimeSinceStartupAsDouble < until) {
                InventorySnapshot inventory = _root.ClientInventory;
                if (inventory != null && inventory.GetSlot(0).Item == _root.ResolveContent(BuiltInSurfaceAttachmentCatalog.Items[0])
                    && _attachments.HasOwnerState && !_attachments.HasPendingCommand && _root.Controller != null && _root.Controller.enabled)
                {
                    _osStage = 1; _lastMarker = null; yield break;
                }
                yield return null;
            }
            Finish(false, "OS actor did not receive inventory, owner cursor or controller.");
        }
        /// <summary>
        /// Any rejection fails the run. Otherwise the submitted flags decide whether this was the
        /// place or the recovery, the stage resets to idle, and the client waits for its replicated
        /// state to agree.
        /// </summary>
        private void OnClientAttachmentResult(IxdeZaSurfaceAttachmentResultBroadcast wire) {
            try {
                if (wire.TransportStatus != 0 || wire.AuthorityStatus != 0) throw new InvalidOperationException("Attachment command rejected: " + wire.Message);
                if (_placeSubmitted && !_recoverSubmitted) { _osStage = 0; _report.placeResponses++; StartCoroutine(WaitForActorState(true)); }
                else if (_recoverSubmitted) { _osStage = 0; _report.recoverResponses++; StartCoroutine(WaitForActorState(false)); }
                else throw new InvalidOperationException("Unexpected attachment result.");
            } catch (Exception e) { Finish(false, e.ToString()); }
        }
        /// <summary>
        /// Polls up to 15 s for the row count, inventory and sequence expected after a place (+1)
        /// or a recovery (+2). It then validates the background, records the result and reports
        /// Placed or Recovered. The actor's cycle file is saved on recovery.
        /// </summary>
        private IEnumerator WaitForActorState(bool placed) {
            double until = Time.realtimeSinceStartupAsDouble + 15;
            while (Time.realtimeSinceStartupAsDouble < until) {
                InventorySnapshot inventory = _root.ClientInventory; bool expectedBackground = _attachments.ClientAttachments.Count == BackgroundCount + (placed ? 1 : 0);
                if (inventory != null && expectedBackground && (placed ? (inventory.GetSlot(0).IsEmpty || inventory.GetSlot(0).Quantity == 0) : (!inventory.GetSlot(0).IsEmpty && inventory.GetSlot(0).Quantity == 1)) && _attachments.ClientLastAcceptedSequence == InitialSequence + (placed ? 1UL : 2UL)) {
                    try { ValidateBackground(_attachments.ClientAttachments, placed); } catch (Exception e) { Finish(false, e.ToString()); yield break; }
                    if (placed) { _report.placed = _report.inventoryDebited = true; _report.attachmentId = PrimaryRow(_attachments.ClientAttachments).Id.Value; }
                    else { _report.recovered = _report.inventoryRefunded = true; }
                    _report.lastSequence = _attachments.ClientLastAcceptedSequence;
                    if (!placed) SaveCycle();
                    Send(placed ? Placed : Recovered); yield break;
                }
                yield return null;
            }
            Finish(false, "Owner inventory/snapshot/sequence did not converge after attachment command.");
        }
        /// <summary>
        /// Observer side. A row count of background plus one marks the place and background alone
        /// marks the recovery, each acted on once per cycle. Visual mode checks the visuals first,
        /// with full travel in cycle 0 and an in-place check afterwards.
        /// </summary>
        private void OnClientAttachmentsChanged(IReadOnlyList<SurfaceAttachmentObject> rows) {
            if (!_fixtureReady || _role != Observer || _finishing) return;
            _report.observerSnapshots++;
            if (rows.Count == BackgroundCount + 1 && !_report.observerPlaced) {
                try { ValidateBackground(rows, true); } catch (Exception e) { Finish(false, e.ToString()); return; }
                SurfaceAttachmentObject row = PrimaryRow(rows);
                if (row.ItemKey != BuiltInSurfaceAttachmentCatalog.Items[0] || row.Support != _support || row.Target != _target) { Finish(false, "Observer attachment identity/geometry mismatch."); return; }
                _report.attachmentId = row.Id.Value; _report.observerPlaced = true;
                if (_observerVisualMode) StartCoroutine(_cycle == 0 ? VerifyObserverVisualTravel(row) : VerifyRepeatedVisual(row));
                else Send(ObservedPlace);
            }
            else if (rows.Count == BackgroundCount && _report.observerPlaced && !_report.observerRecovered) {
                try { ValidateBackground(rows, false); } catch (Exception e) { Finish(false, e.ToString()); return; }
                _report.observerRecovered = true;
                if (_observerVisualMode) StartCoroutine(VerifyObserverVisualRemoval());
                else Send(ObservedRecovery);
            }
        }
        /// <summary>
        /// Marks a region as recycled once its recorded pooled chunk object is seen at another
        /// position. The marks stay set, and the method returns true only when all 16 regions have
        /// been marked.
        /// </summary>
        private bool TrackRegionRecycling() {
            for (int i = 0; i < _regionChunks.Length; i++) {
                VoxelChunk chunk = _regionChunks[i]; Vector3d expected = _regionPositions[i];
                if (chunk != null && (chunk.position.x != expected.x || chunk.position.y != expected.y || chunk.position.z != expected.z))
                    _regionRecycled[i] = true;
            }
            _report.regionsRecycled = _regionRecycled.Count(value => value);
            return _report.regionsRecycled == _regionChunks.Length;
        }
        /// <summary>
        /// Counts chunks the environment creates while the observer travels; also used to detect
        /// when chunk activity has gone quiet.
        /// </summary>
        private void OnNativeChunkCreated(VoxelChunk chunk)
        {
            _report.observerNativeChunksCreatedDuringTravel++;
        }

        /// <summary>
        /// One line of the movement trace JSONL file.
        /// </summary>
        [Serializable] private sealed class MovementTrace {
            public double seconds;
            public int cycle, stage, rejected;
            public Vector3 position, cameraEuler;
            public float flySpeed;
            public string rejection;
        }
        /// <summary>
        /// Needs a supported profiler that is not already running. It saves the log settings and
        /// records 4 warm-up frames, 3 pairs of empty-control and 1 MiB injection frames, 4 gap
        /// frames and 120 steady frames. The finally block restores the settings even if the
        /// coroutine is stopped; an empty or missing file fails the run.
        /// </summary>
        private IEnumerator CaptureAllocationProfile(string path)
        {
            if (!Profiler.supported || Profiler.enabled)
            {
                Finish(false, "Allocation capture requires a supported, idle Player profiler.");
                yield break;
            }
            string priorFile = Profiler.logFile; bool priorBinary = Profiler.enableBinaryLog;
            Profiler.GetAreaEnabled(ProfilerArea.CPU);
            try
            {
                Profiler.logFile = path; Profiler.enableBinaryLog = true; Profiler.enabled = true;
                for (int i = 0; i < 4; i++) yield return null;
                for (int i = 0; i < 3; i++)
                {
                    using (AllocationControl.Auto()) { }
                    yield return null;
                    using (AllocationInjection.Auto()) { byte[] large = new byte[1048576]; large[0] = 1; GC.KeepAlive(large); }
                    yield return null;
                }
                for (int i = 0; i < 4; i++) yield return null;
                for (int i = 0; i < 120; i++)
                {
                    using (AllocationSteady.Auto()) { }
                    yield return null;
                }
                yield return null;
            }
            finally
            {
                Profiler.enabled = false; Profiler.enableBinaryLog = priorBinary; Profiler.logFile = priorFile;
            }
            if (!File.Exists(path) || new FileInfo(path).Length == 0) Finish(false, "Allocation profile file was not written.");
        }
        /// <summary>
        /// Points the camera straight down from 8 m above the observer position. It calibrates the
        /// per-frame GC allocation recorder by comparing frames with and without a known payload,
        /// then samples frame times for at least 15 s and 120 frames. Every sampled frame must
        /// still show all expected rows in view, and the camera pose is restored in finally.
        /// </summary>
        private IEnumerator MeasureFrameWindow(IxdeZaSurfaceAttachmentPresentation presentation,
            SurfaceAttachmentObject[] expected, bool restored, Vector3 observer)
        {
            Camera camera = _root.Environment.cameraMain;
            if (camera == null || !camera.enabled || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Finish(false, "Frame metrics require an active graphical camera.");
                yield break;
            }
            Vector3 priorCameraPosition = camera.transform.position;
            Quaternion priorCameraRotation = camera.transform.rotation;
            camera.transform.position = observer + Vector3.up * 8;
            camera.transform.rotation = Quaternion.Euler(90, 0, 0);
            var window = new IxdeZaAttachmentFrameWindow {
                phase = restored ? "steady-after-recycle" : "steady-before-recycle", unity = Application.unityVersion,
                developmentBuild = Debug.isDebugBuild,
                gpu = SystemInfo.graphicsDeviceName, cpu = SystemInfo.processorType,
                graphicsApi = SystemInfo.graphicsDeviceType.ToString(), width = Screen.width,
                height = Screen.height, vSyncCount = QualitySettings.vSyncCount,
                targetFrameRate = Application.targetFrameRate, qualityLevel = QualitySettings.GetQualityLevel(),
                calibrationControlBytes = new long[3], calibrationInjectedBytes = new long[3]
            };
            // The recorder sums all samples within a frame and keeps one value, so LastValue is
            // the latest frame's total GC allocation.
            var recorder = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame",
                1, ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.WrapAroundWhenCapacityReached);
            try {
            yield return new WaitForSecondsRealtime((float)AllocationCalibrationSeconds);
            window.recorderValid = recorder.Valid;
            window.allocationUnit = recorder.Valid ? recorder.UnitType.ToString() : "unavailable";
            bool allocationCalibrated = recorder.Valid && window.allocationUnit == "Bytes";
            for (int i = 0; i < 3; i++)
            {
                yield return null;
                window.calibrationControlBytes[i] = recorder.Valid && recorder.Count > 0 ? recorder.LastValue : -1;
                byte[] payload = new byte[window.calibrationPayloadBytes];
                payload[0] = 1;
                yield return null;
                window.calibrationInjectedBytes[i] = recorder.Valid && recorder.Count > 0 ? recorder.LastValue : -1;
                GC.KeepAlive(payload);
                // Calibration holds only while the recorder is valid, reports Bytes, and each
                // injected frame exceeds its control frame by at least 90% of the payload size.
                allocationCalibrated &= window.calibrationInjectedBytes[i] - window.calibrationControlBytes[i]
                    >= window.calibrationPayloadBytes * 0.9;
                yield return null;
            }
            window.allocationCalibrated = allocationCalibrated;

            double[] frames = new double[20000];
            long[] allocations = new long[frames.Length];
            yield return new WaitForSecondsRealtime((float)AllocationCalibrationSeconds);
            yield return null;
            long wallStart = System.Diagnostics.Stopwatch.GetTimestamp(), previous = wallStart;
            double elapsed = 0;
            // The 20000-slot buffers cap the sample count; sampling stops at 15 s or when they are
            // full, whichever comes first.
            while (elapsed < 15 && window.samples < frames.Length)
            {
                yield return null;
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                frames[window.samples] = (now - previous) * 1000d / System.Diagnostics.Stopwatch.Frequency;
                allocations[window.samples] = allocationCalibrated && recorder.Count > 0 ? recorder.LastValue : -1;
                previous = now;
                elapsed = (double)(now - wallStart) / System.Diagnostics.Stopwatch.Frequency;
                window.samples++;
                if (!Application.isFocused) window.unfocusedFrames++;
                // Each frame needs 32 presentation views, 4096 replicated rows, and every expected
                // visual active, within 0.01 m of its anchor and inside the viewport in front of
                // the camera.
                bool visibleRows = presentation.Count == 32 && _attachments.ClientAttachments.Count == 4096;
                foreach (SurfaceAttachmentObject row in expected)
                {
                    GameObject visual = presentation.GetVisual(row.Id);
                    Vector3 anchor = default;
                    VoxelPlay4SurfaceAttachmentView.TryGetAnchor(row, out anchor);
                    Vector3 viewport = camera.WorldToViewportPoint(anchor);
                    visibleRows &= visual != null && visual.activeInHierarchy
                        && (visual.transform.position - anchor).sqrMagnitude < 0.0001f
                        && viewport.z > 0 && viewport.x > 0 && viewport.x < 1 && viewport.y > 0
                        && viewport.y < 1;
                }
                if (!visibleRows) { Finish(false, "Frame window lost a required visible attachment."); yield break; }
            }
            window.elapsedSeconds = elapsed;
            if (elapsed < 15 || window.samples < 120) { Finish(false, "Frame window duration/sample requirement not met."); yield break; }
            Array.Resize(ref frames, window.samples);
            Array.Resize(ref allocations, window.samples);
            window.frameMilliseconds = frames;
            window.allocationBytes = allocations;
            double[] sorted = (double[])frames.Clone();
            Array.Sort(sorted);
            // Nearest-rank percentiles: index ceil(n × p) - 1 into the sorted times. Example: n =
            // 900 gives indices 449, 854 and 890 for p50, p95 and p99.
            window.p50FrameMs = sorted[(int)Math.Ceiling(window.samples * 0.50) - 1];
            window.p95FrameMs = sorted[(int)Math.Ceiling(window.samples * 0.95) - 1];
            window.p99FrameMs = sorted[(int)Math.Ceiling(window.samples * 0.99) - 1];
            window.maxFrameMs = sorted[sorted.Length - 1];
            long[] sortedAllocations = (long[])allocations.Clone();
            Array.Sort(sortedAllocations);
            window.meanAllocationBytes = allocationCalibrated ? allocations.Average() : -1;
            window.p95AllocationBytes = allocationCalibrated
                ? sortedAllocations[(int)Math.Ceiling(window.samples * 0.95) - 1] : -1;
            // The optional profiler capture runs after sampling, so it does not affect the
            // recorded frame times.
            if (_allocationProfile)
            {
                window.allocationProfilePath = Path.GetFullPath(_path + "." + window.phase + ".raw");
                yield return CaptureAllocationProfile(window.allocationProfilePath);
                if (_finishing) yield break;
            }
            _frameWindows.Add(window);
            _report.frameWindows = _frameWindows.ToArray();
            File.WriteAllText(_path + ".frames.json", JsonUtility.ToJson(_report, true));
            // The screenshot is named by phase, giving separate images before and after recycling.
            ScreenCapture.CaptureScreenshot(_path + "." + window.phase + ".png");
            yield return null;
            } finally
            {
                camera.transform.position = priorCameraPosition; camera.transform.rotation = priorCameraRotation;
                recorder.Dispose();
            }
        }
        /// <summary>
        /// Moves the observer through distant waypoints until the support chunk's pooled object is
        /// seen at another position, or every hop is used. In multi-region mode it also waits for
        /// all 16 regions to be recycled. While away the primary visual must be culled and the
        /// support unreadable, and the replicated row must survive unchanged.
        /// </summary>
        private IEnumerator VerifyObserverNaturalRecycle(SurfaceAttachmentObject row, Vector3 anchor,
            IxdeZaSurfaceAttachmentPresentation presentation)
        {
            _report.observerNaturalRecycleRequested = true;
            // The support chunk is found 0.51 m below the anchor, the cell under the attachment;
            // its position is what later shows the pooled chunk being reused.
            _root.Environment.GetVoxelIndex(new Vector3d(anchor.x, anchor.y - 0.51, anchor.z), out VoxelChunk supportChunk, out int _, false);
            if (supportChunk == null) { Finish(false, "Observer support pool entry unavailable before natural travel."); yield break; }
            Vector3d supportPosition = supportChunk.position;
            _report.observerSupportPoolIndex = supportChunk.poolIndex;
            VoxelPlay4AttachmentReadView reader = new VoxelPlay4AttachmentReadView(
                _root.Environment, _ => null);
            AttachmentFaces supportFaces = default;
            List<Vector3> waypoints = new List<Vector3>();
            WorldDefinition world = _root.Environment.world;
            // A finite world of at least 128 extent on x and z is swept in three height levels on
            // a 96 m grid, 32 m inside the edges, with odd rows reversed into a serpentine.
            // Example: center 0, extent 128 gives x = -96, 0, 96. Other worlds use 40 hops 256 m
            // apart along +x.
            if (world != null && !world.infinite && world.extents.x >= 128 && world.extents.z >= 128)
            {
                for (int level = 0; level < 3; level++)
                {
                    VoxelPlayTerrainGenerator generator = world.terrainGenerator;
                    float terrainDatum = generator != null ? generator.minHeight + generator.groundOffset.y
                        : world.center.y - world.extents.y;
                    float levelY = Mathf.Clamp(level == 0 ? terrainDatum + 32 : (level == 1
                        ? anchor.y + 2 : world.center.y + world.extents.y - 32),
                        world.center.y - world.extents.y + 16, world.center.y + world.extents.y - 16);
                    int rowIndex = 0;
                    for (float z = world.center.z - world.extents.z + 32;
                        z <= world.center.z + world.extents.z - 32; z += 96)
                    {
                        List<float> xs = new List<float>();
                        for (float x = world.center.x - world.extents.x + 32;
                            x <= world.center.x + world.extents.x - 32; x += 96) xs.Add(x);
                        if ((rowIndex & 1) != 0) xs.Reverse();
                        foreach (float x in xs) waypoints.Add(new Vector3(x, levelY, z));
                        rowIndex++;
                    }
                }
            }
            else
                for (int i = 1; i <= 40; i++) waypoints.Add(anchor + Vector3.right * (256 * i) + Vector3.up * 2);
            // Chunk creation is counted only during travel; the finally block unsubscribes even
            // when the coroutine exits early.
            _root.Environment.OnChunkAfterCreate += OnNativeChunkCreated;
            try
            {
                for (int hop = 1; hop <= waypoints.Count; hop++)
                {
                    _report.observerTravelHops = hop;
                    try { ValidateBackground(_attachments.ClientAttachments, true); }
                    catch (Exception e) { Finish(false, e.ToString()); yield break; }
                    if (_capacityMode) File.WriteAllText(_path + ".progress.json", JsonUtility.ToJson(_report, true));
                    Vector3 waypoint = waypoints[hop - 1];
                    _root.Controller.transform.position = waypoint;
                    double recycleUntil = Time.realtimeSinceStartupAsDouble + 15;
                    double lastCreation = Time.realtimeSinceStartupAsDouble;
                    int observedUsed = _root.Environment.chunksUsed, observedCreations = _report.observerNativeChunksCreatedDuringTravel;
                    // Each hop waits up to 15 s. It stops early when recycling is seen (and all
                    // regions, in multi-region mode), or when the anchor is within 16 m of the
                    // waypoint horizontally and no chunk activity happened for 2 s.
                    while (Time.realtimeSinceStartupAsDouble < recycleUntil)
                    {
                        _report.observerVisualCulled |= presentation.GetVisual(row.Id) == null
                            && (_capacityMode || presentation.Count == 0);
                        _report.observerSupportUnavailableAway |= !reader.TryReadSupport(row.Support, out supportFaces);
                        int usedNow = _root.Environment.chunksUsed;
                        if (usedNow != observedUsed
                            || observedCreations != _report.observerNativeChunksCreatedDuringTravel)
                        {
                            observedUsed = usedNow; observedCreations = _report.observerNativeChunksCreatedDuringTravel;
                            lastCreation = Time.realtimeSinceStartupAsDouble;
                        }
                        if (supportChunk.position.x != supportPosition.x || supportChunk.position.y != supportPosition.y
                            || supportChunk.position.z != supportPosition.z)
                        {
                            _report.observerNaturalRecycleObserved = true;
                            _report.observerChunksUsedAtRecycle = usedNow;
                            if (!_multiRegionMode || TrackRegionRecycling()) break;
                        }
                        Vector3d anchorPosition = _root.Environment.currentAnchorPos;
                        if (Math.Abs(anchorPosition.x - waypoint.x) < 16 && Math.Abs(anchorPosition.z - waypoint.z) < 16
                            && Time.realtimeSinceStartupAsDouble - lastCreation >= 2) break;
                        yield return null;
                    }
                    if (_report.observerNaturalRecycleObserved
                        && (!_multiRegionMode || TrackRegionRecycling())) break;
                }
            }
            finally
            {
                _root.Environment.OnChunkAfterCreate -= OnNativeChunkCreated;
            }
            Vector3d anchorAway = _root.Environment.currentAnchorPos;
            _report.observerAnchorAwayX = (float)anchorAway.x;
            _report.observerAnchorAwayZ = (float)anchorAway.z;
            _report.observerSupportActiveAway = supportChunk.gameObject.activeInHierarchy;
            _report.observerSupportPopulatedAway = supportChunk.isPopulated;
            _report.observerSupportModifiedAway = supportChunk.modified;
            _report.observerSupportPersistedAway = supportChunk.persisted;
            _report.observerSupportPinnedAway = supportChunk.cannotBeReused;
            // After travel, every required observation must hold and the primary row must still be
            // present with the same id; otherwise the failure message lists hops, chunk use,
            // anchor and pinning.
            if ((_multiRegionMode && !TrackRegionRecycling())
                || !_report.observerNaturalRecycleObserved || !_report.observerSupportUnavailableAway
                || !_report.observerVisualCulled
                || _attachments.ClientAttachments.Count != BackgroundCount + 1
                || PrimaryRow(_attachments.ClientAttachments).Id != row.Id)
            {
                Finish(false, "Observer natural support recycle did not preserve the remote row: hops=" +
                    _report.observerTravelHops + ", chunksUsed=" + _root.Environment.chunksUsed +
                    ", recycled=" + _report.observerNaturalRecycleObserved +
                    ", culled=" + _report.observerVisualCulled +
                    ", anchor=" + anchorAway.x + "," + anchorAway.z +
                    ", pinned=" + supportChunk.cannotBeReused + ".");
                yield break;
            }
        }
        /// <summary>
        /// Observer check for cycle 0. It waits for spawn and disables the controller so only
        /// MoveTo drives it, flies above the anchor and waits for the visual. It optionally passes
        /// all regions, then travels away until the visual is retired and returns until a new
        /// visual object is built. Natural recycle mode must also report rehydrated replica chunks.
        /// </summary>
        private IEnumerator VerifyObserverVisualTravel(SurfaceAttachmentObject row) {
            Vector3 anchor = default;
            if (!VoxelPlay4SurfaceAttachmentView.TryGetAnchor(row, out anchor)) {
                Finish(false, "Observer attachment anchor is invalid.");
                yield break;
            }
            if (_root.Controller == null) {
                Finish(false, "Observer client controller unavailable; run graphical observer.");
                yield break;
            }
            double readyUntil = Time.realtimeSinceStartupAsDouble + 45;
            while (Time.realtimeSinceStartupAsDouble < readyUntil
                && (!_root.Environment.initialLoadingComplete || !_root.Controller.enabled))
                yield return null;
            if (!_root.Environment.initialLoadingComplete || !_root.Controller.enabled) {
                Finish(false, "Observer VP4 controller spawn did not complete before visual travel: loading="
                    + _root.Environment.initialLoadingComplete + ", enabled=" + _root.Controller.enabled);
                yield break;
            }
            _root.Controller.enabled = false;
            _root.Controller.MoveTo(anchor + Vector3.up * 2);
            double until = Time.realtimeSinceStartupAsDouble + 20;
            IxdeZaSurfaceAttachmentPresentation presentation = null;
            GameObject afterTravel = null;
            while (Time.realtimeSinceStartupAsDouble < until) {
                // The presentation is re-read each frame from the root's private field because it
                // may not exist yet when travel starts.
                presentation = typeof(IxdeZaNetworkCompositionRoot).GetField(
                    "_networkAttachmentPresentation", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)?.GetValue(_root) as IxdeZaSurfaceAttachmentPresentation;
                afterTravel = presentation?.GetVisual(row.Id);
                if (afterTravel != null && afterTravel.activeInHierarchy) break;
                yield return null;
            }
            if (afterTravel == null || !afterTravel.activeInHierarchy) {
                AttachmentFaces supportFaces = default;
                bool supportReadable = new VoxelPlay4AttachmentReadView(_root.Environment,
                    _ => null).TryReadSupport(row.Support, out supportFaces);
                Finish(false, "Observer did not project the network attachment visual: supportReadable="
                    + supportReadable + ", controller=" + _root.Controller.transform.position
                    + ", anchor=" + anchor + ", views=" + (presentation?.Count ?? -1)
                    + ", chunk=" + (_root.GetChunk(row.Support) != null));
                yield break;
            }
            _report.observerVisualPlaced = true;
            if (_multiRegionMode)
            {
                yield return VerifyRegions(presentation, false);
                if (_finishing) yield break;
                _root.Controller.MoveTo(anchor + Vector3.up * 2);
                until = Time.realtimeSinceStartupAsDouble + 20;
                while (presentation.GetVisual(row.Id) == null && Time.realtimeSinceStartupAsDouble < until) yield return null;
                afterTravel = presentation.GetVisual(row.Id);
                if (afterTravel == null) { Finish(false, "Main visual unavailable after region pass."); yield break; }
            }
            if (_observerNaturalRecycleMode)
            {
                if (_releaseFrames) _travelCadence = new IxdeZaPlayerCadenceProbe("native-recycle-travel-and-return");
                yield return VerifyObserverNaturalRecycle(row, anchor, presentation);
                if (_finishing) yield break;
            }
            else
            {
            // Without natural recycle, a single 256 m jump along +x must retire the visual;
            // outside capacity mode all views must be gone as well.
            _root.Controller.MoveTo(anchor + Vector3.right * 256 + Vector3.up * 2);
            until = Time.realtimeSinceStartupAsDouble + 20;
            while (Time.realtimeSinceStartupAsDouble < until
                && (presentation.GetVisual(row.Id) != null || (!_capacityMode && presentation.Count != 0))) yield return null;
            }
            if (presentation.GetVisual(row.Id) != null || (!_capacityMode && presentation.Count != 0)) {
                Finish(false, "Observer did not retire the distant attachment visual: controller=" + _root.Controller.transform.position + ", anchor=" + anchor + ", views=" + presentation.Count);
                yield break;
            }
            _report.observerVisualCulled = true;
            _root.Controller.MoveTo(anchor + Vector3.up * 2);
            until = Time.realtimeSinceStartupAsDouble + 20;
            while (Time.realtimeSinceStartupAsDouble < until) {
                GameObject returned = presentation.GetVisual(row.Id);
                // A returned visual counts only if it is a different object from the one seen
                // before travel, proving it was rebuilt.
                if (returned != null && returned.activeInHierarchy && !ReferenceEquals(returned, afterTravel)) break;
                yield return null;
            }
            GameObject after = presentation.GetVisual(row.Id);
            if (after == null || !after.activeInHierarchy || ReferenceEquals(after, afterTravel)) {
                Finish(false, "Observer did not rebuild the retained attachment visual.");
                yield break;
            }
            _report.observerVisualRestored = true;
            if (_travelCadence != null) {
                try { _report.travelCadence = _travelCadence.Complete(); }
                catch (Exception e) { Finish(false, e.ToString()); yield break; }
                _travelCadence = null;
            }
            if (_multiRegionMode)
            {
                yield return VerifyRegions(presentation, true);
                if (_finishing) yield break;
                _root.Controller.MoveTo(anchor + Vector3.up * 2);
                until = Time.realtimeSinceStartupAsDouble + 20;
                while (presentation.GetVisual(row.Id) == null && Time.realtimeSinceStartupAsDouble < until) yield return null;
                if (presentation.GetVisual(row.Id) == null) { Finish(false, "Main visual unavailable before recovery."); yield break; }
            }
            if (_observerNaturalRecycleMode)
            {
                _report.observerReplicaRehydratedChunks = Field<VoxelPlay4ReplicaChunkLifecycle>(
                    _root, "_clientReplicaLifecycle").RehydratedChunks;
                if (_report.observerReplicaRehydratedChunks == 0)
                {
                    Finish(false, "Observer returned without using the verified replica reload source.");
                    yield break;
                }
            }
            Send(ObservedPlace);
        }
        /// <summary>
        /// Visits each of 16 regions at a 4×4 grid of stations spaced 4 m apart, 2 m above the
        /// region's first anchor. At each station it waits up to 20 s for exactly 32 views that
        /// match the 32 nearest rows (ties broken by id). The first pass records visuals and region
        /// chunks; the second needs rebuilt visuals, and both together must cover all 4095
        /// background ids.
        /// </summary>
        private IEnumerator VerifyRegions(IxdeZaSurfaceAttachmentPresentation presentation, bool restored)
        {
            SurfaceAttachmentObject[] background = BackgroundRows(new EntityId(_backgroundOwner));
            HashSet<ulong> visible = new HashSet<ulong>();
            _report.regionPass = restored ? 2 : 1;
            for (int region = 0; region < 16; region++)
            {
                _report.regionIndex = region;
                // Take(256) yields 255 rows for region 15, which has one row fewer.
                SurfaceAttachmentObject[] rows = background.Skip(region * 256).Take(256).ToArray();
                Vector3 first = default;
                VoxelPlay4SurfaceAttachmentView.TryGetAnchor(rows[0], out first);
                for (int station = 0; station < 16; station++)
                {
                    Vector3 observer = first + new Vector3(1.5f + (station % 4) * 4, 2, 1.5f + (station / 4) * 4);
                    _root.Controller.MoveTo(observer);
                    SurfaceAttachmentObject[] nearest = rows.OrderBy(candidate => {
                        Vector3 anchor = default;
                        VoxelPlay4SurfaceAttachmentView.TryGetAnchor(candidate, out anchor);
                        return (anchor - observer).sqrMagnitude;
                    }).ThenBy(candidate => candidate.Id.Value).Take(32).ToArray();
                    bool matched = false;
                    double until = Time.realtimeSinceStartupAsDouble + 20;
                    do
                    {
                        yield return null;
                        TrackRegionRecycling();
                        matched = presentation.Count == 32 && nearest.All(row => {
                            GameObject visual = presentation.GetVisual(row.Id);
                            Vector3 anchor = default;
                            VoxelPlay4SurfaceAttachmentView.TryGetAnchor(row, out anchor);
                            return visual != null && visual.activeInHierarchy
                                && (visual.transform.position - anchor).sqrMagnitude < 0.0001f
                                && (!restored || !ReferenceEquals(visual, _regionFirstVisuals[row.Id.Value]));
                        });
                    } while (!matched && Time.realtimeSinceStartupAsDouble < until);
                    if (!matched) {
                        Finish(false, "Region visual mismatch: pass=" + _report.regionPass + ", region=" + region + ", tile=" + station + ", views=" + presentation.Count);
                        yield break;
                    }
                    // Frame metrics are measured once per pass, at region 0, station 0.
                    if (_frameMetrics && region == 0 && station == 0)
                    {
                        yield return MeasureFrameWindow(presentation, nearest, restored, observer);
                        if (_finishing) yield break;
                    }
                    foreach (SurfaceAttachmentObject row in nearest)
                    {
                        visible.Add(row.Id.Value);
                        if (!restored && !_regionFirstVisuals.ContainsKey(row.Id.Value))
                            _regionFirstVisuals.Add(row.Id.Value, presentation.GetVisual(row.Id));
                    }
                    _report.regionPoseChecks++;
                }
                // Only the first pass records each region's pooled chunk and its position, the
                // baseline TrackRegionRecycling compares against.
                if (!restored)
                {
                    VoxelChunk chunk = _root.GetChunk(rows[0].Support);
                    if (chunk == null) { Finish(false, "Region support pool entry unavailable."); yield break; }
                    _regionChunks[region] = chunk;
                    _regionPositions[region] = chunk.position;
                }
                if (restored) _report.regionSecondPassVisuals = visible.Count;
                else _report.regionFirstPassVisuals = visible.Count;
                try { ValidateBackground(_attachments.ClientAttachments, true); }
                catch (Exception e) { Finish(false, e.ToString()); yield break; }
                File.WriteAllText(_path + ".progress.json", JsonUtility.ToJson(_report, true));
            }
            if (visible.Count != BackgroundCount)
                Finish(false, "Region path did not cover every background visual: " + visible.Count);
        }
        /// <summary>
        /// Later cycles skip travel: the observer just waits up to 20 s for an active visual within
        /// 0.01 m of the row's anchor.
        /// </summary>
        private IEnumerator VerifyRepeatedVisual(SurfaceAttachmentObject row) {
            Vector3 anchor = default;
            if (!VoxelPlay4SurfaceAttachmentView.TryGetAnchor(row, out anchor)) {
                Finish(false, "Repeated-cycle attachment anchor is invalid.");
                yield break;
            }
            IxdeZaSurfaceAttachmentPresentation presentation = Field<IxdeZaSurfaceAttachmentPresentation>(_root,
                "_networkAttachmentPresentation");
            double until = Time.realtimeSinceStartupAsDouble + 20;
            while (Time.realtimeSinceStartupAsDouble < until) {
                GameObject visual = presentation.GetVisual(row.Id);
                if (visual != null && visual.activeInHierarchy && (visual.transform.position - anchor).sqrMagnitude < 0.0001f) {
                    Send(ObservedPlace); yield break;
                }
                yield return null;
            }
            Finish(false, "Repeated-cycle attachment visual did not appear.");
        }
        /// <summary>
        /// Waits up to 20 s for the recovered attachment's visual to disappear (and, outside
        /// capacity mode, all views), then saves the observer's cycle file and reports
        /// ObservedRecovery.
        /// </summary>
        private IEnumerator VerifyObserverVisualRemoval() {
            IxdeZaSurfaceAttachmentPresentation presentation = Field<IxdeZaSurfaceAttachmentPresentation>(_root,
                "_networkAttachmentPresentation");
            double until = Time.realtimeSinceStartupAsDouble + 20;
            while (Time.realtimeSinceStartupAsDouble < until) {
                if (presentation.GetVisual(new EntityId(_report.attachmentId)) == null
                    && (_capacityMode || presentation.Count == 0)) break;
                yield return null;
            }
            if (presentation.GetVisual(new EntityId(_report.attachmentId)) != null
                || (!_capacityMode && presentation.Count != 0)) {
                Finish(false, "Observer retained a visual after network recovery."); yield break;
            }
            _report.observerVisualRemoved = true; SaveCycle(); Send(ObservedRecovery);
        }
        /// <summary>
        /// Client-to-server message; it carries this process's role so the server can check the
        /// sending connection.
        /// </summary>
        private void Send(byte step) { _network.ClientManager.Broadcast(new IxdeZaAttachmentProbeControl { Step = step, Role = _role }); }
        /// <summary>
        /// Server-to-client message; Role is left unset because clients ignore it, and Success is
        /// always true for ordinary steps.
        /// </summary>
        private void SendTo(NetworkConnection connection, byte step) { _network.ServerManager.Broadcast(connection, new IxdeZaAttachmentProbeControl { Step = step, Success = true }, true); }
        /// <summary>
        /// Reads a non-public instance field declared on the owner's runtime type. A missing field,
        /// a null value or a value of another type all throw MissingFieldException.
        /// </summary>
        private static T Field<T>(object owner, string name) where T : class {
            return owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(owner) as T ?? throw new MissingFieldException(owner.GetType().FullName, name);
        }
        /// <summary>
        /// Runs once per process. A successful capacity run must end with background rows only and
        /// a revision of 2 + 2 per cycle; otherwise success turns into failure. The report is
        /// written, the server forwards the verdict to still-active clients, and the process quits
        /// one second later.
        /// </summary>
        private void Finish(bool success, string failure) {
            if (_finishing) return; _finishing = true;
            if (_report == null) _report = new IxdeZaAttachmentProbeReport();
            if (success && _capacityMode) {
                try {
                    IReadOnlyList<SurfaceAttachmentObject> rows = _root.IsServer
                        ? Field<SurfaceAttachmentAuthority>(_root, "_networkAttachmentAuthority").Capture()
                        : _attachments.ClientAttachments;
                    ValidateBackground(rows, false);
                    _report.finalRows = rows.Count;
                    _report.finalRevision = _root.IsServer
                        ? (ulong)typeof(IxdeZaSurfaceAttachmentReplication).GetField(
                            "_serverRevision", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(_attachments)
                        : _attachments.ClientObserverRevision;
                    if (_report.finalRevision != (ulong)(2 + 2 * _cycles)) throw new InvalidOperationException("Capacity final snapshot revision diverged.");
                } catch (Exception e) { success = false; failure = e.ToString(); }
            }
            _report.complete = true; _report.success = success; _report.failure = failure ?? string.Empty;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, JsonUtility.ToJson(_report, true));
            if (_root != null && _root.IsServer) {
                if (_actorConnection != null && _actorConnection.IsActive) _network.ServerManager.Broadcast(_actorConnection, new IxdeZaAttachmentProbeControl { Step = FinishStep, Success = success, Message = failure }, true);
                if (_observerConnection != null && _observerConnection.IsActive) _network.ServerManager.Broadcast(_observerConnection, new IxdeZaAttachmentProbeControl { Step = FinishStep, Success = success, Message = failure }, true);
            }
            StartCoroutine(Quit(success));
        }
        /// <summary>
        /// Exit code 0 for success and 1 for failure; the one-second delay leaves time for the
        /// FinishStep broadcasts to be sent.
        /// </summary>
        private static IEnumerator Quit(bool success) { yield return new WaitForSecondsRealtime(1); Application.Quit(success ? 0 : 1); }
    }
}
