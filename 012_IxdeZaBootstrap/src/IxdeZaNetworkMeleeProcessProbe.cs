/*
 * Runs a two-process melee check over the production network stack whenever the process is started
 * with a probe role argument. A server instance and a client instance exchange probe status and
 * control broadcasts. The server seeds a Sword and a Mace into the client actor's inventory. The
 * client then makes a Sword attack, replays the first Sword's sequence, makes a second Sword
 * attack and then a Mace attack against a road mimic creature, moving through a phase enum from
 * Update and from melee result callbacks. The server separately tallies its own four melee
 * decisions for that actor. Each side writes a JSON report and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Order 100 makes Update and LateUpdate here run after components left at the default order 0
    /// in each frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class IxdeZaNetworkMeleeProcessProbe : MonoBehaviour
    {
        /// <summary>
        /// Immutable view of the probe's command-line settings, built only through TryParse. The
        /// role argument decides whether the probe runs at all; every other malformed value throws
        /// instead of being ignored.
        /// </summary>
        private readonly struct ProbeOptions
        {
            private const string RolePrefix = "--ixdeza-network-melee-probe-role=";
            private const string ReportPrefix = "--ixdeza-network-melee-probe-report=";
            private const string TimeoutPrefix = "--ixdeza-network-melee-probe-timeout-seconds=";
            private const string InputPrefix = "--ixdeza-network-melee-probe-input=";
            private const string ReadyPrefix = "--ixdeza-network-melee-probe-ready=";
            private const string ArrangePrefix = "--ixdeza-network-melee-probe-arrange-position=";
            public ProbeOptions(
                string role,
                string reportPath,
                int timeoutSeconds,
                string inputMode,
                string readyPath,
                bool arrangePosition)
            {
                Role = role;
                ReportPath = reportPath;
                TimeoutSeconds = timeoutSeconds;
                InputMode = inputMode;
                ReadyPath = readyPath;
                ArrangePosition = arrangePosition;
            }

            public string Role { get; }
            public string ReportPath { get; }
            public int TimeoutSeconds { get; }
            public string InputMode { get; }
            public string ReadyPath { get; }
            public bool ArrangePosition { get; }

            /// <summary>
            /// Returns false with default options when no role argument is present, which is how a
            /// normal game launch skips the probe. Once a role is given, an invalid role, a missing
            /// report path, a bad timeout, input mode or arrange flag, or an OS-mode client without
            /// a ready path throws ArgumentException rather than returning false.
            /// </summary>
            public static bool TryParse(string[] args, out ProbeOptions options)
            {
                options = default;
                string role = Read(args, RolePrefix);
                if (string.IsNullOrWhiteSpace(role)) return false;
                // Role and input mode are trimmed and lower-cased before comparison, so "--…-role=
                // Server " selects the server role.
                role = role.Trim().ToLowerInvariant();
                if (role != "server" && role != "client")
                    throw new ArgumentException("Network melee probe role must be server or client.");
                string report = Read(args, ReportPrefix);
                if (string.IsNullOrWhiteSpace(report))
                    throw new ArgumentException("Network melee probe report path is required.");
                // The timeout defaults to 180 seconds. NumberStyles.None accepts digits only, so
                // "45" parses, while "+45", " 45" or "4.5" fail, and so does any value outside
                // 10..600. For example, "5" parses but is below 10 and throws.
                int timeout = 180;
                string timeoutText = Read(args, TimeoutPrefix);
                if (!string.IsNullOrWhiteSpace(timeoutText) && (!int.TryParse(
                        timeoutText,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out timeout) || timeout < 10 || timeout > 600))
                    throw new ArgumentException(
                        "Network melee probe timeout must be 10..600 seconds.");
                // A missing or blank input mode means "direct", where the probe calls the melee
                // API itself; "os" waits for real mouse and keyboard input delivered to the
                // focused window.
                string inputMode = Read(args, InputPrefix);
                inputMode = string.IsNullOrWhiteSpace(inputMode)
                    ? "direct"
                    : inputMode.Trim().ToLowerInvariant();
                if (inputMode != "direct" && inputMode != "os")
                    throw new ArgumentException(
                        "Network melee probe input must be direct or os.");
                string readyPath = Read(args, ReadyPrefix);
                // The arrange flag goes through bool.TryParse, so "true" or "False" are accepted
                // case-insensitively, and an absent flag leaves arrangement off.
                string arrangeText = Read(args, ArrangePrefix);
                bool arrangePosition = false;
                if (!string.IsNullOrWhiteSpace(arrangeText) &&
                    !bool.TryParse(arrangeText, out arrangePosition))
                    throw new ArgumentException(
                        "Melee probe arrange-position must be true or false.");
                // Only an OS-mode client needs the ready path, because that is where marker files
                // are written for whatever delivers the clicks. A server or a direct-mode client
                // may omit it and gets an empty ready path.
                if (role == "client" && inputMode == "os" &&
                    string.IsNullOrWhiteSpace(readyPath))
                    throw new ArgumentException(
                        "OS-delivered network melee probe requires a ready marker path.");
                // Both paths are made absolute against the current working directory here, so
                // later writes do not depend on any later change of directory.
                options = new ProbeOptions(
                    role,
                    Path.GetFullPath(report),
                    timeout,
                    inputMode,
                    string.IsNullOrWhiteSpace(readyPath)
                        ? string.Empty
                        : Path.GetFullPath(readyPath),
                    arrangePosition);
                return true;
            }

            /// <summary>
            /// Scans the arguments in order and returns the text after the first argument whose
            /// start matches the prefix ignoring case, or an empty string when none does. For
            /// example, "--IXDEZA-network-melee-probe-role=client" yields "client", and a second
            /// role argument later in the list is never read.
            /// </summary>
            private static string Read(string[] args, string prefix)
            {
                for (int index = 0; index < args.Length; index++)
                    if (args[index].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return args[index].Substring(prefix.Length);
                return string.Empty;
            }
        }

        /// <summary>
        /// Status kinds travel from client to server in IxdeZaMeleeProbeStatusBroadcast; control
        /// actions travel from server to client in IxdeZaMeleeProbeControlBroadcast. Both sides
        /// compare against these same byte values.
        /// </summary>
        private const byte StatusRegister = 1;
        private const byte StatusComplete = 2;
        private const byte ControlStart = 1;
        private const byte ControlFinish = 2;
        /// <summary>
        /// The client expects the Sword in hotbar slot 0 and the Mace in slot 1 after seeding. The
        /// server also uses the two keys to look up use ranges when arranging the player's
        /// position.
        /// </summary>
        private const string SwordKey = "ixdeza:item/vp/worlds/earth/items/weapons/sword";
        private const string MaceKey = "ixdeza:item/vp/worlds/earth/items/tools/mace";
        /// <summary>
        /// Client phases in the order the run visits them. Phases with Os in the name belong to OS
        /// input mode only; the others are used in direct mode, and the replay and second Sword
        /// phases are used in both.
        /// </summary>
        private enum ClientPhase
        {
            None,
            WaitingForStart,
            WaitingForSeed,
            WaitingForFirstSword,
            WaitingForOsFirstSword,
            WaitingForFirstRevision,
            WaitingForReplay,
            WaitingForSwordCooldown,
            WaitingForSecondSword,
            WaitingForSecondRevision,
            WaitingForMaceSelection,
            WaitingForMaceCooldown,
            WaitingForMace,
            WaitingForOsMace,
            WaitingForFinish
        }

        /// <summary>
        /// Set by Install before the component is activated, and read by every callback afterwards.
        /// </summary>
        private ProbeOptions _options;
        private IxdeZaNetworkCompositionRoot _root;
        private NetworkManager _networkManager;
        /// <summary>
        /// Shared by both roles; each side fills in the fields it observes and serializes the whole
        /// object in WriteReport.
        /// </summary>
        private IxdeZaNetworkMeleeProbeReport _report;
        /// <summary>
        /// Server only: the connection that registered, used to send Start and, from Finish, the
        /// final verdict.
        /// </summary>
        private NetworkConnection _clientConnection;
        /// <summary>
        /// The road mimic creature picked on the client, or reported by the server from its
        /// decisions.
        /// </summary>
        private EntityId _target;
        private ClientPhase _clientPhase;
        /// <summary>
        /// Both values use realtimeSinceStartupAsDouble seconds; the deadline is the start time
        /// plus the parsed timeout and is checked in InitializeProbe and Update.
        /// </summary>
        private double _startedAt;
        private double _deadline;
        /// <summary>
        /// Earliest time for the next attack after a 0.25 second cooldown, used by the two cooldown
        /// phases.
        /// </summary>
        private double _nextActionAt;
        /// <summary>
        /// Sequence number used by the first Sword attack. It is submitted again on purpose to
        /// provoke a replay rejection.
        /// </summary>
        private ulong _firstSequence;
        /// <summary>
        /// Request IDs from the melee replication layer, used to match results to the attacks that
        /// sent them. The first Sword attack and the OS-mode Mace attack are not matched by ID.
        /// </summary>
        private ulong _replayRequestId;
        private ulong _secondSwordRequestId;
        private ulong _maceRequestId;
        /// <summary>
        /// Server-side count of melee decisions for the registered actor. Values 1 to 4 map to
        /// Sword, replay, second Sword and Mace.
        /// </summary>
        private int _serverDecisionCount;
        private bool _registered;
        /// <summary>
        /// Once true, Finish has run: handlers and per-frame logic stop, and Update only waits for
        /// the delayed quit.
        /// </summary>
        private bool _finishing;
        private IxdeZaItemUseInput _itemUseInput;
        /// <summary>
        /// Consecutive LateUpdate frames in which the OS click setup stayed aligned and the camera
        /// stayed still; reset whenever either check fails.
        /// </summary>
        private int _focusedReadyFrames;
        private bool _focusedReadyPublished;
        /// <summary>
        /// Set only when input mode is os and the exact os-mace flag is present; the Mace selection
        /// and click then also come from real input.
        /// </summary>
        private bool _osMace;
        /// <summary>
        /// Time the current stable streak began, and the camera position seen in the previous
        /// LateUpdate, used together to require half a second without movement.
        /// </summary>
        private double _readySince;
        private Vector3 _readyCameraPosition;
        /// <summary>
        /// When set, Finish waits 15 seconds, until _quitAt, before quitting so that the on-screen
        /// result stays visible.
        /// </summary>
        private bool _holdResult;
        private double _quitAt;
        private GUIStyle _instructionStyle;

        /// <summary>
        /// Runs after the first scene loads. It creates the probe object only when TryParse finds a
        /// role, so ordinary launches create nothing.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (!ProbeOptions.TryParse(Environment.GetCommandLineArgs(), out ProbeOptions options))
                return;
            GameObject go = new GameObject("IxdeZa Network Melee Process Probe");
            // The object stays inactive while the component is added, so the component's lifecycle
            // cannot begin before _options is assigned. DontDestroyOnLoad keeps the probe alive
            // across scene changes during the run.
            go.SetActive(false);
            DontDestroyOnLoad(go);
            go.AddComponent<IxdeZaNetworkMeleeProcessProbe>()._options = options;
            go.SetActive(true);
        }

        private void Start()
        {
            // These two flags must match an argument exactly and case-sensitively, unlike the
            // prefixed options, which match ignoring case. The os-mace flag has no effect unless
            // input mode is os.
            _osMace = _options.InputMode == "os" &&
                Environment.GetCommandLineArgs().Contains("--ixdeza-network-melee-probe-os-mace");
            _holdResult = Environment.GetCommandLineArgs().Contains(
                "--ixdeza-network-melee-probe-hold-result");
            _startedAt = Time.realtimeSinceStartupAsDouble;
            _deadline = _startedAt + _options.TimeoutSeconds;
            // The report starts with identity fields only; results are added as the run goes, and
            // the closing fields are filled in by Finish.
            _report = new IxdeZaNetworkMeleeProbeReport
            {
                role = _options.Role,
                inputMode = _options.InputMode,
                processId = Process.GetCurrentProcess().Id,
                timestampUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            };
            // Only an OS-mode client hooks raw input events, for the counts it checks later.
            // OnDestroy removes the handler.
            if (_options.Role == "client" && _options.InputMode == "os")
                InputSystem.onEvent += ObserveMouseEvent;
            StartCoroutine(InitializeProbe());
        }

        /// <summary>
        /// Counts raw keyboard and mouse state events for the report before they change device
        /// state. Mouse events are counted even before a phase needs them, and the Mace check later
        /// relies on the total of left-button presses.
        /// </summary>
        private void ObserveMouseEvent(
            InputEventPtr inputEvent,
            InputDevice device)
        {
            // Counts every keyboard state event in which the 2 key reads above 0.5, so a key held
            // across several events adds more than once. That is why this count is kept separately
            // from the per-frame maceHotbarKeyPresses.
            if (_report != null && !_finishing && device is Keyboard keyboard &&
                (inputEvent.IsA<StateEvent>() || inputEvent.IsA<DeltaStateEvent>()))
            {
                _report.keyboardStateEvents++;
                if (keyboard.digit2Key.ReadValueFromEvent(inputEvent, out float digitValue) &&
                    digitValue > 0.5f)
                    _report.rawDigit2PressEvents++;
            }
            if (_report == null || _finishing ||
                !(device is Mouse mouse) ||
                !(inputEvent.IsA<StateEvent>() || inputEvent.IsA<DeltaStateEvent>()))
                return;
            _report.mouseStateEvents++;
            // Counts an event only when it reports the left button down while the mouse's current
            // state still has it up. One physical press is therefore counted once. For example,
            // with a Sword click and then a Mace click, mousePressedEvents reaches 2.
            if (!mouse.leftButton.ReadValueFromEvent(inputEvent, out float value) ||
                value <= 0.5f || mouse.leftButton.isPressed)
                return;
            _report.mousePressedEvents++;
            if (Application.isFocused)
                _report.focusedMousePressedEvents++;
        }

        private void OnDestroy() => InputSystem.onEvent -= ObserveMouseEvent;

        /// <summary>
        /// Polls once per frame until the network composition root exists and reports ready,
        /// failing once the deadline passes. It then checks the Isekai pack and the melee and
        /// ability replication parts before registering handlers.
        /// </summary>
        private IEnumerator InitializeProbe()
        {
            while (IxdeZaNetworkCompositionRoot.Instance == null ||
                !IxdeZaNetworkCompositionRoot.Instance.IsReady)
            {
                if (Time.realtimeSinceStartupAsDouble >= _deadline)
                {
                    Fail("Production network composition did not become ready.");
                    yield break;
                }
                yield return null;
            }
            _root = IxdeZaNetworkCompositionRoot.Instance;
            _networkManager = _root.NetworkManager;
            _report.port = _root.Port;
            if (_root.ActivePackId != BuiltInWorldPackIds.Isekai)
            {
                Fail("Melee process probe requires the Isekai pack.");
                yield break;
            }
            if (_networkManager == null || _root.MeleeReplication == null ||
                _root.AbilityReplication == null)
            {
                Fail("Production melee network composition is unavailable.");
                yield break;
            }
            RegisterHandlers();
        }

        /// <summary>
        /// After Finish, Update only handles the delayed quit. Before that, it counts OS-mode
        /// input, applies the deadline, and, on the client, advances the phase machine. Nothing
        /// else runs until InitializeProbe has set _root.
        /// </summary>
        private void Update()
        {
            if (_finishing)
            {
                // Clearing _holdResult first keeps the quit request from being sent again on later
                // frames.
                if (_holdResult && Time.realtimeSinceStartupAsDouble >= _quitAt)
                {
                    _holdResult = false;
                    Debug.Log("IXDEZA_NETWORK_MELEE_PROBE EXIT_REQUESTED");
                    Application.Quit(_report.success ? 0 : 1);
                }
                return;
            }
            if (_root == null) return;
            if (_options.Role == "client" && _options.InputMode == "os")
            {
                // The hotbar 2 key is counted only during Mace selection and while the window has
                // focus. The WaitingForMaceSelection step later requires this count to be exactly
                // 1.
                if (_osMace && _clientPhase == ClientPhase.WaitingForMaceSelection &&
                    Application.isFocused &&
                    (Keyboard.current?.digit2Key.wasPressedThisFrame ?? false))
                    _report.maceHotbarKeyPresses++;
                var mouse = Mouse.current;
                if (mouse?.leftButton.wasPressedThisFrame ?? false) _report.mouseDownFrames++;
                if (mouse?.leftButton.wasReleasedThisFrame ?? false) _report.mouseUpFrames++;
            }
            if (Time.realtimeSinceStartupAsDouble >= _deadline)
            {
                Fail("Melee process probe timeout expired.");
                return;
            }
            if (_options.Role == "client") UpdateClient();
        }

        /// <summary>
        /// Draws a step-by-step instruction box for the person or tool making OS-mode input. It
        /// shows nothing on the server or in direct mode.
        /// </summary>
        private void OnGUI()
        {
            if (_report == null || _options.Role != "client" || _options.InputMode != "os") return;
            // The style is created lazily inside OnGUI because GUI.skin can only be read during a
            // GUI call.
            _instructionStyle ??= new GUIStyle(GUI.skin.box)
            {
                fontSize = 20,
                wordWrap = true,
                alignment = TextAnchor.MiddleCenter
            };
            string text = "Đang chuẩn bị / kiểm tra tự động. Chưa bấm phím hoặc chuột.";
            // After Finish the box shows the pass or fail result and the failure text. During the
            // OS Sword step the text depends on the selected slot and on whether readiness was
            // published, so the reader knows when a click is expected.
            if (_finishing)
                text = (_report.success ? "ĐẠT" : "CHƯA ĐẠT: " + _report.failure) +
                    (_holdResult
                        ? "\nGiữ kết quả 15 giây trước khi thoát. Không thao tác thêm."
                        : "\nĐang thoát bài thử.");
            else if (_clientPhase == ClientPhase.WaitingForOsFirstSword)
                text = _root?.ClientInventory?.SelectedHotbarSlot != 0
                    ? "Bước 1: Nhấn 1 để chọn Sword. Chưa đánh khi đang cầm Mace."
                    : (_focusedReadyPublished
                        ? "Bước 1: Bấm chuột trái MỘT lần với Sword. Chưa nhấn 2."
                        : "Bước 1: Giữ Sword, chờ mục tiêu sẵn sàng. Chưa bấm chuột.");
            else if (_clientPhase == ClientPhase.WaitingForMaceSelection && _osMace)
                text = "Bước 2: Nhấn phím 2 hàng trên MỘT lần. Chưa bấm chuột.";
            else if (_clientPhase == ClientPhase.WaitingForOsMace)
                text = _focusedReadyPublished
                    ? "Bước 3: Bấm chuột trái MỘT lần với Mace. Sau đó chờ kết quả."
                    : "Bước 3: Đã chọn Mace, chờ mục tiêu sẵn sàng. Chưa bấm chuột.";
            // The box is 100 pixels tall at x 20 and y 170 and spans the screen width minus 40,
            // never narrower than 200. On a 1920-pixel screen it is 1880 wide.
            GUI.Box(
                new Rect(
                    20f,
                    170f,
                    Mathf.Max(200, Screen.width - 40),
                    100f),
                text,
                _instructionStyle);
        }

        /// <summary>
        /// Registers the handlers for one side only, after checking that the root's actual role
        /// matches the requested role. _registered is set only on success, so a role mismatch fails
        /// the run without registering anything.
        /// </summary>
        private void RegisterHandlers()
        {
            if (_registered) return;
            if (_options.Role == "server")
            {
                if (!_root.IsServer)
                {
                    Fail("Probe server requires the production server role.");
                    return;
                }
                _networkManager.ServerManager.RegisterBroadcast<
                    IxdeZaMeleeProbeStatusBroadcast>(OnServerStatus, true);
                // The server learns results from its own melee authority events, not from the
                // client, so its verdict in OnServerStatus does not rest only on the client's
                // report.
                _root.MeleeReplication.ServerCommandCompleted += OnServerMeleeDecision;
            }
            else
            {
                if (_root.IsServer)
                {
                    Fail("Probe client requires the production client role.");
                    return;
                }
                _networkManager.ClientManager.RegisterBroadcast<
                    IxdeZaMeleeProbeControlBroadcast>(OnClientControl);
                _root.MeleeReplication.ClientCommandCompleted += OnClientMeleeResult;
            }
            _registered = true;
        }

        /// <summary>
        /// Client phase machine driven by Update. Phases that wait for a network result simply fall
        /// through here; OnClientMeleeResult and OnClientControl advance those.
        /// </summary>
        private void UpdateClient()
        {
            if (_root == null || _networkManager == null ||
                _networkManager.ClientManager == null || _report == null)
                return;
            // In the OS Sword phase the attack comes from a real click through the item use input,
            // so nothing is submitted here. LateUpdate keeps publishing readiness instead.
            if (_clientPhase == ClientPhase.WaitingForOsFirstSword) return;
            // Registration waits for a connected session, a non-zero actor ID and a replicated
            // inventory. It is sent once, and the client then waits for the server's Start
            // control.
            if (_clientPhase == ClientPhase.None)
            {
                ulong actor = _root.ClientActorId;
                InventorySnapshot startInventory = _root.ClientInventory;
                if (!_root.HasConnectedSession || actor == 0 || startInventory == null) return;
                _report.actorId = actor;
                _networkManager.ClientManager.Broadcast(
                    new IxdeZaMeleeProbeStatusBroadcast
                    {
                        Kind = StatusRegister,
                        ActorId = actor,
                        Success = true,
                        Message = string.Empty
                    },
                    FishNet.Transporting.Channel.Reliable);
                _clientPhase = ClientPhase.WaitingForStart;
                return;
            }
            // Waits until the seeded inventory and the target creature have both replicated. OS
            // mode waits again until the camera can be aimed at the target and the ready marker is
            // written.
            if (_clientPhase == ClientPhase.WaitingForSeed)
            {
                if (!TryResolveClientTarget(out _target) || !HasExpectedItem(0, SwordKey) ||
                    !HasExpectedItem(1, MaceKey))
                    return;
                _report.targetId = _target.Value;
                if (_options.InputMode == "os")
                {
                    if (!TryPrepareOsInputClick())
                        return;
                    _clientPhase = ClientPhase.WaitingForOsFirstSword;
                    return;
                }
                if (_root.TryUseSelectedNetworkMelee(_target) !=
                    IxdeZaItemUseInput.EntityUseStatus.Accepted)
                {
                    Fail("First Sword request was not submitted.");
                    return;
                }
                // The composition root advanced its private sequence counter while submitting, so
                // the value just below it is the sequence this attack used.
                _firstSequence = ReadLastNetworkMeleeSequence();
                _clientPhase = ClientPhase.WaitingForFirstSword;
                return;
            }
            // Waits until the replicated target revision equals the revision reported by the first
            // Sword result. It then submits a raw command that reuses _firstSequence with the
            // current inventory revision and slot, and this request is expected to be rejected as
            // a replay.
            if (_clientPhase == ClientPhase.WaitingForFirstRevision)
            {
                if (!TryGetTargetRevision(out uint firstRevision) ||
                    firstRevision != _report.firstTargetRevision) return;
                InventorySnapshot inventory = _root.ClientInventory;
                _replayRequestId = _root.MeleeReplication.Submit(
                    new MeleeItemCommand(
                        _target,
                        firstRevision,
                        inventory.Revision,
                        inventory.SelectedHotbarSlot,
                        _firstSequence));
                _clientPhase = ClientPhase.WaitingForReplay;
                return;
            }
            // Second Sword attack through the normal selected-item path, taken only after the 0.25
            // second cooldown set when the replay rejection arrived.
            if (_clientPhase == ClientPhase.WaitingForSwordCooldown &&
                Time.realtimeSinceStartupAsDouble >= _nextActionAt)
            {
                if (_root.TryUseSelectedNetworkMelee(_target) !=
                    IxdeZaItemUseInput.EntityUseStatus.Accepted)
                {
                    Fail("Second Sword request was not submitted.");
                    return;
                }
                _secondSwordRequestId = ReadLastNetworkMeleeRequestId();
                _clientPhase = ClientPhase.WaitingForSecondSword;
                return;
            }
            // Waits until the client's replicated target revision catches up with the second Sword
            // result before changing the weapon.
            if (_clientPhase == ClientPhase.WaitingForSecondRevision)
            {
                if (!TryGetTargetRevision(out uint secondRevision) ||
                    secondRevision != _report.finalTargetRevision) return;
                // With OS Mace selection, a ".mace-select" file beside the ready marker asks for
                // the real key 2 press instead of selecting the slot through the API.
                if (_osMace)
                {
                    File.WriteAllText(
                        _options.ReadyPath + ".mace-select",
                        "Press hotbar key 2 once in the focused game.");
                }
                else if (!_root.TrySelectHotbar(1))
                {
                    Fail("Mace hotbar selection was not submitted.");
                    return;
                }
                _clientPhase = ClientPhase.WaitingForMaceSelection;
                return;
            }
            // Moves on only once the replicated inventory shows slot 1 selected and holding the
            // Mace, so the server has already applied the selection.
            if (_clientPhase == ClientPhase.WaitingForMaceSelection)
            {
                InventorySnapshot inventory = _root.ClientInventory;
                if (inventory == null || inventory.SelectedHotbarSlot != 1 ||
                    !HasExpectedItem(1, MaceKey)) return;
                if (_osMace)
                {
                    // Exactly one focused key 2 press is allowed. Zero means the selection came
                    // from somewhere else, and more than one means extra presses.
                    if (_report.maceHotbarKeyPresses != 1)
                    {
                        Fail("Mace selection requires one focused hotbar key 2 press.");
                        return;
                    }
                    _report.maceOsSelectionObserved = true;
                }
                _nextActionAt = Time.realtimeSinceStartupAsDouble + 0.25;
                _clientPhase = ClientPhase.WaitingForMaceCooldown;
                return;
            }
            // After the cooldown, OS Mace mode clears the readiness state so that a fresh, stable
            // aim must be published before the second real click.
            if (_clientPhase == ClientPhase.WaitingForMaceCooldown &&
                Time.realtimeSinceStartupAsDouble >= _nextActionAt)
            {
                if (_osMace)
                {
                    _focusedReadyFrames = 0;
                    _focusedReadyPublished = false;
                    _clientPhase = ClientPhase.WaitingForOsMace;
                    return;
                }
                if (_root.TryUseSelectedNetworkMelee(_target) !=
                    IxdeZaItemUseInput.EntityUseStatus.Accepted)
                {
                    Fail("Mace request was not submitted.");
                    return;
                }
                _maceRequestId = ReadLastNetworkMeleeRequestId();
                _clientPhase = ClientPhase.WaitingForMace;
            }
        }

        /// <summary>
        /// Server handler for client status. Registration seeds the inventory and sends Start.
        /// Completion compares the client's verdict with the server's own decisions and ends the
        /// run.
        /// </summary>
        private void OnServerStatus(
            NetworkConnection connection,
            IxdeZaMeleeProbeStatusBroadcast status,
            FishNet.Transporting.Channel channel)
        {
            if (_finishing || connection == null) return;
            if (status.Kind == StatusRegister)
            {
                if (status.ActorId == 0)
                {
                    Fail("Client registration did not contain an actor ID.");
                    return;
                }
                // The connection is stored before seeding so that, if seeding or arranging throws,
                // Fail's call to Finish can still send the failure to this client.
                _clientConnection = connection;
                _report.actorId = status.ActorId;
                try
                {
                    // Order matters: the inventory is seeded and the player optionally moved
                    // before the inventory snapshot goes out, and Start is sent last. The client's
                    // WaitingForSeed checks then wait only for replication.
                    InventorySnapshot inventory = SeedMeleeInventory(new EntityId(status.ActorId));
                    if (_options.ArrangePosition)
                        ArrangeCombatPosition(new EntityId(status.ActorId));
                    _networkManager.ServerManager.Broadcast(
                        connection,
                        IxdeZaInventoryReplication.ToWire(inventory),
                        true,
                        FishNet.Transporting.Channel.Reliable);
                    _networkManager.ServerManager.Broadcast(
                        connection,
                        new IxdeZaMeleeProbeControlBroadcast
                        {
                            Action = ControlStart,
                            Success = true,
                            Message = string.Empty
                        },
                        true,
                        FishNet.Transporting.Channel.Reliable);
                }
                catch (Exception exception)
                {
                    Fail("Could not seed melee inventory: " + exception.Message);
                }
                return;
            }
            if (status.Kind == StatusComplete)
            {
                // The run passes only if the client reported success and the server saw exactly
                // four decisions: Sword accepted with damage 8, a replay rejected, a second Sword
                // with 8, and the Mace with 5. The target revision must also have risen between
                // the first and last hits.
                bool success = status.Success && _serverDecisionCount == 4 &&
                    _report.swordAccepted && _report.swordDamage == 8 &&
                    _report.replayRejected && _report.secondSwordAccepted &&
                    _report.secondSwordDamage == 8 && _report.maceAccepted &&
                    _report.maceDamage == 5 &&
                    _report.finalTargetRevision > _report.firstTargetRevision;
                Finish(
                    success,
                    success
                        ? string.Empty
                        : "Server melee decisions did not match Sword/replay/Sword/Mace.");
            }
        }

        /// <summary>
        /// Ignores decisions for other actors and decisions without a melee part. Before
        /// registration _report.actorId is 0, so only an actor with ID 0 could be counted.
        /// </summary>
        private void OnServerMeleeDecision(EntityId actor, MeleeCommandDecision decision)
        {
            if (_finishing || actor.Value != _report.actorId || decision?.Melee == null)
                return;
            MeleeItemDecision melee = decision.Melee;
            _serverDecisionCount++;
            // Diagnostics are logged only when the first decision is not accepted, which is the
            // case where positioning or line of sight usually needs inspecting.
            if (_serverDecisionCount == 1 && melee.Status != MeleeItemStatus.Accepted)
                LogFirstServerDecisionDiagnostics(actor, melee);
            if (melee.Target != null) _report.targetId = melee.Target.AbilityState.Actor.Value;
            // Decisions are matched by arrival order, not by request ID. A fifth or later decision
            // still raises the count but records nothing, and the completion check then fails
            // because the count is not 4.
            switch (_serverDecisionCount)
            {
                case 1:
                    _report.swordAccepted = melee.Status == MeleeItemStatus.Accepted;
                    _report.swordDamage = melee.ActualDamage;
                    _report.firstTargetRevision = melee.Target?.AbilityState.Revision ?? 0;
                    break;
                case 2:
                    // A replay counts only when both the ReplayedSequence status and a message
                    // containing "replayed" in any case are present.
                    _report.replayRejected = melee.Status == MeleeItemStatus.ReplayedSequence &&
                        (melee.Message ?? string.Empty).IndexOf(
                            "replayed",
                            StringComparison.OrdinalIgnoreCase) >= 0;
                    break;
                case 3:
                    _report.secondSwordAccepted = melee.Status == MeleeItemStatus.Accepted;
                    _report.secondSwordDamage = melee.ActualDamage;
                    _report.finalTargetRevision = melee.Target?.AbilityState.Revision ?? 0;
                    break;
                case 4:
                    _report.maceAccepted = melee.Status == MeleeItemStatus.Accepted;
                    _report.maceDamage = melee.ActualDamage;
                    // The Mace decision keeps the second Sword's revision if it carries no target,
                    // so the check that the revision rose still compares against the latest known
                    // value.
                    _report.finalTargetRevision = melee.Target?.AbilityState.Revision ??
                        _report.finalTargetRevision;
                    break;
            }
        }

        /// <summary>
        /// Logs why the first server decision was not accepted: actor positions, distance, whether
        /// the target is legal, line of sight, every physics collider on the path, the first solid
        /// voxel sample and a voxel ray result. Any exception, such as First finding no road mimic,
        /// is logged as a warning and not rethrown.
        /// </summary>
        private void LogFirstServerDecisionDiagnostics(
            EntityId actor,
            MeleeItemDecision melee)
        {
            try
            {
                CreatureInteractionSnapshot target = _root.CreatureAuthority.CaptureSnapshots()
                    .First(snapshot =>
                        snapshot.CreatureKey == BuiltInWorldPackIds.RoadMimicCreature);
                // Private authorities are reached by reflection. Null-conditional access turns a
                // missing field into null, which leads to the "diagnostics unavailable" warning
                // instead of an exception.
                AbilityAuthority abilities = typeof(IxdeZaAbilityReplication)
                    .GetField("_serverAuthority", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(_root.AbilityReplication) as AbilityAuthority;
                MeleeItemAuthority authority = typeof(IxdeZaNetworkCompositionRoot)
                    .GetField("_meleeAuthority", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(_root) as MeleeItemAuthority;
                IMeleeWorldQuery world = typeof(MeleeItemAuthority)
                    .GetField("_world", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(authority) as IMeleeWorldQuery;
                if (abilities == null || world == null ||
                    !abilities.TryGetActor(actor, out AbilityActorRuntimeSnapshot sourceActor) ||
                    !abilities.TryGetActor(target.EntityId, out AbilityActorRuntimeSnapshot targetActor))
                {
                    Debug.LogWarning(
                        "IXDEZA_NETWORK_MELEE_PROBE diagnostics unavailable.");
                    return;
                }
                // Straight-line distance between the authoritative actor positions, logged with
                // three decimals. For example, deltas (2, 0, 1.5) give 2.500.
                double deltaX = sourceActor.Position.X - targetActor.Position.X;
                double deltaY = sourceActor.Position.Y - targetActor.Position.Y;
                double deltaZ = sourceActor.Position.Z - targetActor.Position.Z;
                double distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
                bool legal = world.IsLegalTarget(actor, target.EntityId);
                bool los = world.HasLineOfSight(
                    actor,
                    sourceActor.Position,
                    target.EntityId,
                    targetActor.Position);
                // Both ray ends are raised 1.35 units above the actor positions, so the physics
                // and voxel probes start and end at the same height above each actor.
                Vector3 start = new Vector3(
                    (float)sourceActor.Position.X,
                    (float)sourceActor.Position.Y + 1.35f,
                    (float)sourceActor.Position.Z);
                Vector3 end = new Vector3(
                    (float)targetActor.Position.X,
                    (float)targetActor.Position.Y + 1.35f,
                    (float)targetActor.Position.Z);
                Vector3 direction = end - start;
                foreach (RaycastHit hit in Physics.RaycastAll(
                    start,
                    direction.normalized,
                    direction.magnitude,
                    ~0,
                    QueryTriggerInteraction.Ignore))
                {
                    Debug.LogWarning(
                        "IXDEZA_MELEE_LOS collider=" + hit.collider.name +
                        " parent=" + hit.collider.transform.parent?.name +
                        " point=" + hit.point + " distance=" + hit.distance);
                }
                // Samples about every 0.25 units along the path, skipping both ends. A path of
                // length 2.6 gives sampleCount ceil(10.4) = 11, so steps 1 to 10 are tested. Only
                // the first colliding sample is described before the loop breaks.
                int sampleCount = Mathf.Max(1, Mathf.CeilToInt(direction.magnitude / 0.25f));
                for (int step = 1; step < sampleCount; step++)
                {
                    Vector3 sample = Vector3.Lerp(start, end, step / (float)sampleCount);
                    if (_root.Environment == null ||
                        !_root.Environment.CheckCollision(sample)) continue;
                    Debug.LogWarning(
                        "IXDEZA_MELEE_LOS voxel sample=" + sample + " step=" +
                        step + "/" + sampleCount);
                    if (!_root.Environment.GetVoxelIndex(
                            sample,
                            out VoxelChunk chunk,
                            out int voxelIndex,
                            false))
                        break;
                    Voxel voxel = chunk.voxels[voxelIndex];
                    VoxelDefinition definition = _root.Environment.GetVoxelDefinition(
                        voxel.typeIndex);
                    bool hasMicro = chunk.microVoxels != null &&
                        chunk.microVoxels.TryGetValue(voxelIndex, out _);
                    Debug.LogWarning(
                        "IXDEZA_MELEE_LOS definition=" + definition?.name +
                        " renderType=" + definition?.renderType +
                        " solid=" + definition?.isSolid +
                        " micro=" + hasMicro.ToString() + " center=" +
                        _root.Environment.GetVoxelPosition(chunk, voxelIndex));
                    break;
                }
                // A separate voxel ray over the same path is logged as one boolean, alongside the
                // per-sample findings.
                bool voxelHit = _root.Environment != null &&
                    _root.Environment.RayCast(
                        start,
                        direction.normalized,
                        out VoxelHitInfo voxelHitInfo,
                        direction.magnitude);
                Debug.LogWarning(
                    "IXDEZA_MELEE_LOS voxelRayHit=" + voxelHit);
                Debug.LogWarning(
                    "IXDEZA_NETWORK_MELEE_PROBE first-decision status=" + melee.Status +
                    " message=" + (melee.Message ?? string.Empty) +
                    " source=(" + sourceActor.Position.X + "," +
                    sourceActor.Position.Y + "," + sourceActor.Position.Z +
                    ") target=(" + targetActor.Position.X + "," +
                    targetActor.Position.Y + "," + targetActor.Position.Z +
                    ") distance=" + distance.ToString("F3", CultureInfo.InvariantCulture) +
                    " legal=" + legal + " los=" + los);
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "IXDEZA_NETWORK_MELEE_PROBE diagnostics failed: " +
                    exception.Message);
            }
        }

        /// <summary>
        /// Server-side move of the player to a clear spot within reach of both weapons, used only
        /// when the arrange flag is set. Single and the reflection casts throw if the player, the
        /// creature or a field is missing or ambiguous, and OnServerStatus turns that into a
        /// failure.
        /// </summary>
        private void ArrangeCombatPosition(EntityId actor)
        {
            IxdeZaAuthoritativePlayer player = FindObjectsByType<IxdeZaAuthoritativePlayer>()
                .Single(value => value.ActorId == actor.Value);
            CreatureInteractionSnapshot target = _root.CreatureAuthority.CaptureSnapshots().Single(
                value => value.CreatureKey == BuiltInWorldPackIds.RoadMimicCreature);
            AbilityAuthority abilities = (AbilityAuthority)typeof(IxdeZaAbilityReplication)
                .GetField("_serverAuthority", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(_root.AbilityReplication);
            MeleeItemAuthority authority = (MeleeItemAuthority)typeof(IxdeZaNetworkCompositionRoot)
                .GetField("_meleeAuthority", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(_root);
            IMeleeWorldQuery world = (IMeleeWorldQuery)typeof(MeleeItemAuthority)
                .GetField("_world", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(authority);
            if (!abilities.TryGetActor(target.EntityId, out AbilityActorRuntimeSnapshot targetActor))
                throw new InvalidOperationException("Probe target position is unavailable.");
            Vector3 targetPosition = new Vector3(
                (float)targetActor.Position.X,
                (float)targetActor.Position.Y,
                (float)targetActor.Position.Z);
            // The smaller of the two weapons' use ranges is used, so any position accepted here is
            // in range for both the Sword and the Mace.
            double useRange = Math.Min(
                BuiltInNativeItemDefinitions.GetUseRange(
                    ContentKey.Parse(SwordKey),
                    5d),
                BuiltInNativeItemDefinitions.GetUseRange(
                    ContentKey.Parse(MaceKey),
                    5d));
            // Tries 16 points on a 2.5-unit circle around the target, 22.5 degrees apart.
            // Candidate 0 lies 2.5 units toward -z and candidate 4 lies 2.5 units toward +x. The
            // first candidate that passes every check is used.
            for (int candidate = 0; candidate < 16; candidate++)
            {
                float angle = candidate * Mathf.PI / 8f;
                Vector3 candidatePosition = targetPosition + new Vector3(
                    Mathf.Sin(angle),
                    0f,
                    -Mathf.Cos(angle)) * 2.5f;
                // Each candidate's height comes from the environment's spawn height query, using
                // the target's height plus 0.9 as the starting hint.
                candidatePosition.y = _root.Environment.GetSpawnCenterY(
                    candidatePosition.x,
                    candidatePosition.z,
                    0.9f,
                    targetPosition.y + 0.9f);
                if (Vector3.Distance(candidatePosition, targetPosition) > useRange)
                    continue;
                bool blocked = false;
                // Twelve clearance samples: four corners 0.35 units out on x and z, each at
                // heights -0.8, 0 and +0.8 around the candidate. A collision at any sample rejects
                // the candidate.
                for (int xSample = 0; xSample < 4; xSample++)
                for (int ySample = 0; ySample < 3; ySample++)
                {
                    Vector3 sample = candidatePosition + new Vector3(
                        ((xSample % 2) == 0 ? -1 : 1) * 0.35f,
                        -0.8f + ySample * 0.8f,
                        (xSample < 2 ? -1 : 1) * 0.35f);
                    blocked |= _root.Environment.CheckCollision(sample);
                }
                // A candidate also needs line of sight from the same world query the melee
                // authority uses, and the player must accept the server position at the current
                // tick. A refusal moves on to the next point.
                if (blocked ||
                    !world.HasLineOfSight(
                        actor,
                        new AbilityVector(
                            candidatePosition.x,
                            candidatePosition.y,
                            candidatePosition.z),
                        target.EntityId,
                        targetActor.Position) ||
                    !player.TryApplyServerAbilityPosition(
                        candidatePosition,
                        _networkManager.TimeManager.Tick))
                    continue;
                _report.arrangedPosition = true;
                _report.combatPosition = candidatePosition;
                Debug.Log(
                    "IXDEZA_MELEE_PROBE arranged combat position=" +
                    candidatePosition +
                    "; server relocation fixture, not manual movement.");
                return;
            }
            // When no candidate qualifies, arrangement throws; line of sight is not relaxed.
            throw new InvalidOperationException(
                "No clear, in-range probe position was found; LOS remains enforced.");
        }

        /// <summary>
        /// Start moves the client into WaitingForSeed unless the server sent a failure. Finish ends
        /// the client with the server's verdict and message.
        /// </summary>
        private void OnClientControl(
            IxdeZaMeleeProbeControlBroadcast control,
            FishNet.Transporting.Channel channel)
        {
            if (_finishing) return;
            if (control.Action == ControlStart)
            {
                if (!control.Success)
                {
                    Fail(control.Message);
                    return;
                }
                _clientPhase = ClientPhase.WaitingForSeed;
            }
            else if (control.Action == ControlFinish)
                Finish(control.Success, control.Message);
        }

        /// <summary>
        /// Any result that was not delivered or lacks an authority result fails the run at once.
        /// Otherwise the current phase decides which attack the result belongs to.
        /// </summary>
        private void OnClientMeleeResult(
            ulong requestId,
            IxdeZaReplicatedMeleeResult result)
        {
            if (_finishing) return;
            if (result.TransportStatus != IxdeZaMeleeTransportStatus.Delivered ||
                !result.HasAuthorityResult)
            {
                Fail(
                    "Melee result transport failed: " +
                    result.TransportStatus + ".");
                return;
            }
            // The first Sword result is taken without checking its request ID. In OS mode the
            // checks below prove it came from a focused click on the expected creature.
            if (_clientPhase is ClientPhase.WaitingForFirstSword or ClientPhase.WaitingForOsFirstSword)
            {
                if (_clientPhase == ClientPhase.WaitingForOsFirstSword)
                {
                    // The item use input must have sent its last use at the expected creature
                    // entity, showing that the click went through the normal gameplay input path.
                    if (_itemUseInput == null ||
                        _itemUseInput.LastTargetKind != IxdeZaItemUseInput.TargetKind.Entity ||
                        _itemUseInput.LastTargetEntity != _target)
                    {
                        Fail("OS-delivered click did not pass through "
                            + "IxdeZaItemUseInput for the expected entity.");
                        return;
                    }
                    if (!Application.isFocused ||
                        _root.Environment == null ||
                        _root.Environment.input == null ||
                        !_root.Environment.input.enabled ||
                        !_root.Environment.input.focused)
                    {
                        Fail("OS-delivered click was observed while the player application was not focused.");
                        return;
                    }
                    _report.osInputObserved = true;
                    _report.osInputApplicationFocused = true;
                    // In OS mode the sequence is read only now, since the attack was submitted by
                    // the input path and not by UpdateClient.
                    _firstSequence = ReadLastNetworkMeleeSequence();
                }
                _report.swordAccepted = result.MeleeStatus == MeleeItemStatus.Accepted;
                _report.swordDamage = result.ActualDamage;
                _report.firstTargetRevision = result.TargetRevision;
                // Sword damage must be exactly 8. The first revision recorded here is what
                // WaitingForFirstRevision waits for before the replay.
                if (!_report.swordAccepted || _report.swordDamage != 8)
                {
                    Fail(
                        "First Sword result did not apply authored damage 8: status=" +
                        result.MeleeStatus + ", damage=" + result.ActualDamage +
                        ", message=" + (result.Message ?? string.Empty));
                    return;
                }
                _clientPhase = ClientPhase.WaitingForFirstRevision;
                return;
            }
            if (_clientPhase == ClientPhase.WaitingForReplay)
            {
                // Results for other requests are ignored here; only the raw replay command's
                // result is checked.
                if (requestId != _replayRequestId) return;
                _report.replayRejected = result.MeleeStatus ==
                        MeleeItemStatus.ReplayedSequence &&
                    (result.Message ?? string.Empty).IndexOf(
                        "replayed",
                        StringComparison.OrdinalIgnoreCase) >= 0;
                if (!_report.replayRejected)
                {
                    Fail("Replayed melee sequence was not rejected.");
                    return;
                }
                _nextActionAt = Time.realtimeSinceStartupAsDouble + 0.25;
                _clientPhase = ClientPhase.WaitingForSwordCooldown;
                return;
            }
            if (_clientPhase == ClientPhase.WaitingForSecondSword)
            {
                if (requestId != _secondSwordRequestId) return;
                _report.secondSwordAccepted = result.MeleeStatus == MeleeItemStatus.Accepted;
                _report.secondSwordDamage = result.ActualDamage;
                _report.finalTargetRevision = result.TargetRevision;
                if (!_report.secondSwordAccepted || _report.secondSwordDamage != 8)
                {
                    Fail("Second Sword result did not apply authored damage 8.");
                    return;
                }
                _clientPhase = ClientPhase.WaitingForSecondRevision;
                return;
            }
            if (_clientPhase is ClientPhase.WaitingForMace or ClientPhase.WaitingForOsMace)
            {
                if (_clientPhase == ClientPhase.WaitingForOsMace)
                {
                    // The OS Mace check requires the observed key 2 selection, exactly two focused
                    // left-button presses in total (the Sword click and this one), a focused
                    // window, slot 1 still selected, and an entity-targeted use of the same
                    // creature.
                    if (!_report.maceOsSelectionObserved || _report.mousePressedEvents != 2 ||
                        _report.focusedMousePressedEvents != 2 || !Application.isFocused ||
                        _itemUseInput == null ||
                        _itemUseInput.LastTargetEntity != _target ||
                        _itemUseInput.LastTargetKind !=
                            IxdeZaItemUseInput.TargetKind.Entity ||
                        _root.ClientInventory.SelectedHotbarSlot != 1)
                    {
                        Fail("Mace requires focused OS selection and a second entity-targeted OS click.");
                        return;
                    }
                    _report.maceOsInputObserved = true;
                }
                else if (requestId != _maceRequestId) return;
                _report.maceAccepted = result.MeleeStatus == MeleeItemStatus.Accepted;
                _report.maceDamage = result.ActualDamage;
                _report.finalTargetRevision = result.TargetRevision;
                // The client judges only the Mace result here and reports it to the server. The
                // final verdict then comes back in the Finish control.
                bool success = _report.maceAccepted && _report.maceDamage == 5;
                _networkManager.ClientManager.Broadcast(
                    new IxdeZaMeleeProbeStatusBroadcast
                    {
                        Kind = StatusComplete,
                        ActorId = _report.actorId,
                        Success = success,
                        Message = success
                            ? string.Empty
                            : "Mace result mismatch: status=" + result.MeleeStatus +
                                ", damage=" + result.ActualDamage + ", message=" +
                                (result.Message ?? string.Empty)
                    },
                    FishNet.Transporting.Channel.Reliable);
                _clientPhase = ClientPhase.WaitingForFinish;
            }
        }

        /// <summary>
        /// Readiness is published from LateUpdate during the two OS click phases, after the frame's
        /// other updates have moved the camera.
        /// </summary>
        private void LateUpdate()
        {
            if (_finishing || _options.Role != "client" || _options.InputMode != "os" ||
                _root == null || _report == null) return;
            if (_clientPhase is ClientPhase.WaitingForOsFirstSword or ClientPhase.WaitingForOsMace)
                PublishOsInputFocusReady();
        }

        /// <summary>
        /// Aims the player at the target and returns true only if the centre-screen ray, within the
        /// current weapon's use range, hits the target creature's collider with no voxel in front
        /// of it. When publishReady is set, it also writes the ready marker and sets osInputReady.
        /// </summary>
        private bool TryPrepareOsInputClick(
            bool focused = false,
            bool publishReady = true)
        {
            if (_options.InputMode != "os") return false;
            if (string.IsNullOrWhiteSpace(_options.ReadyPath))
            {
                Fail("OS-delivered melee probe requires a ready marker path.");
                return false;
            }
            // These checks return false without failing, so callers simply try again on a later
            // frame until the environment, controller and item use input are all available.
            if (_root.Environment == null ||
                _root.Controller == null ||
                _root.Environment.input == null ||
                !_root.Environment.input.enabled)
                return false;
            _itemUseInput ??= FindAnyObjectByType<IxdeZaItemUseInput>();
            if (_itemUseInput == null || !_itemUseInput.isActiveAndEnabled) return false;
            IsekaiCreatureActorView target = _root.CreatureScene?.Actors
                .FirstOrDefault(actor => actor != null && actor.EntityId == _target);
            if (target == null) return false;
            Collider targetCollider = target.GetComponentInChildren<Collider>();
            Camera camera = _root.Environment.cameraMain;
            if (targetCollider == null || camera == null) return false;
            Vector3 targetDirection =
                targetCollider.bounds.center - camera.transform.position;
            if (targetDirection.sqrMagnitude < 0.001f) return false;
            // The look direction is split into yaw on the controller and pitch on the camera's
            // local rotation.
            Quaternion targetRotation =
                Quaternion.LookRotation(targetDirection.normalized, Vector3.up);
            _root.Controller.transform.rotation =
                Quaternion.Euler(0f, targetRotation.eulerAngles.y, 0f);
            camera.transform.localRotation =
                Quaternion.Euler(targetRotation.eulerAngles.x, 0f, 0f);
            // The view and crosshair are refreshed and transforms synced to physics, so the
            // raycast below sees the new aim in the same frame.
            _root.Controller.UpdateLook();
            _root.Controller.ForceUpdateCrosshair(3);
            Physics.SyncTransforms();
            double useRange = BuiltInNativeItemDefinitions.GetUseRange(
                ContentKey.Parse(
                    _clientPhase == ClientPhase.WaitingForOsMace ? MaceKey : SwordKey),
                5d);
            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // Fails when nothing is hit, or when the hit is a voxel (a chunk with a valid voxel
            // index), so the click would not land on terrain.
            if (!_root.Environment.RayCast(
                    ray.origin,
                    ray.direction,
                    out VoxelHitInfo hit,
                    Mathf.Max(0.1f, (float)useRange),
                    0,
                    ColliderTypes.All,
                    (int)_root.Controller.crosshairHitLayerMask,
                    false,
                    false,
                    IgnoreWaterOption.None) || hit.chunk != null && hit.voxelIndex >= 0)
                return false;
            IsekaiCreatureActorView hitTarget =
                hit.collider == null
                    ? null
                    : hit.collider.GetComponentInParent<IsekaiCreatureActorView>();
            if (hitTarget == null || hitTarget.EntityId != _target) return false;
            // The marker written here, in WaitingForSeed, has ready=false;
            // PublishOsInputFocusReady rewrites it with ready=true once the aim has held steady.
            if (publishReady)
            {
                WriteOsInputReadyMarker(focused);
                _report.osInputReady = true;
                Debug.Log(
                    "IXDEZA_NETWORK_MELEE_PROBE OS_INPUT_READY target=" +
                    _target.Value.ToString(CultureInfo.InvariantCulture));
            }
            return true;
        }

        /// <summary>
        /// Publishes ready=true only after the aim holds on the target while the window and voxel
        /// input have focus and the camera stays still. If alignment is lost after publishing, it
        /// rewrites the marker with ready=false and counts an invalidation.
        /// </summary>
        private void PublishOsInputFocusReady()
        {
            // Nothing runs until the first marker exists. After the Sword click has been observed,
            // the method runs again only in the Mace phase.
            if (!_report.osInputReady || (_report.osInputObserved &&
                    _clientPhase != ClientPhase.WaitingForOsMace))
                return;
            bool focused = Application.isFocused &&
                _root.Environment != null &&
                _root.Environment.input != null &&
                _root.Environment.input.enabled &&
                _root.Environment.input.focused;
            bool aligned = focused && TryPrepareOsInputClick(focused: true, publishReady: false);
            Vector3 cameraPosition = _root.Environment?.cameraMain == null
                ? Vector3.zero
                : _root.Environment.cameraMain.transform.position;
            // The camera counts as still if it moved no more than 0.01 units (squared distance
            // 0.0001) since the previous LateUpdate. Aiming changes rotation only, so this
            // measures position.
            bool stable = (cameraPosition - _readyCameraPosition).sqrMagnitude <= 0.0001f;
            _readyCameraPosition = cameraPosition;
            // Any failed frame restarts both the frame count and the half-second timer. A marker
            // is rewritten only if it had already said ready.
            if (!aligned || !stable)
            {
                _focusedReadyFrames = 0;
                _readySince = Time.realtimeSinceStartupAsDouble;
                if (_focusedReadyPublished)
                {
                    _report.readinessInvalidations++;
                    WriteOsInputReadyMarker(focused, false);
                }
                _focusedReadyPublished = false;
                return;
            }
            // Give the OS cursor and input binding several stable update/exit frames.
            if (++_focusedReadyFrames < 4 ||
                Time.realtimeSinceStartupAsDouble - _readySince < 0.5) return;
            // ready=true is written once per streak, at the fourth stable frame and at least 0.5
            // seconds after the streak began.
            if (!_focusedReadyPublished)
                WriteOsInputReadyMarker(true, true);
            _focusedReadyPublished = true;
        }

        /// <summary>
        /// Writes four key=value lines: target ID, process ID, focused and ready. During the OS
        /// Mace phase the file gets a ".mace" suffix, so the Sword and Mace markers are separate
        /// files. The folder is created if needed.
        /// </summary>
        private void WriteOsInputReadyMarker(bool focused, bool ready = false)
        {
            string directory = Path.GetDirectoryName(_options.ReadyPath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(
                _options.ReadyPath + (_clientPhase == ClientPhase.WaitingForOsMace ? ".mace" : string.Empty),
                "targetId=" +
                    _target.Value.ToString(CultureInfo.InvariantCulture) +
                    Environment.NewLine +
                    "processId=" + _report.processId.ToString(CultureInfo.InvariantCulture) +
                    Environment.NewLine +
                    "focused=" + (focused ? "true" : "false") +
                    Environment.NewLine +
                    "ready=" + (ready ? "true" : "false") +
                    Environment.NewLine);
        }

        /// <summary>
        /// Server-side seeding. It reaches the authoritative inventory store by reflection, makes
        /// sure the actor has an inventory, and adds one Sword and then one Mace. Any failure
        /// throws for OnServerStatus to report.
        /// </summary>
        private InventorySnapshot SeedMeleeInventory(EntityId actor)
        {
            InventoryStore store = typeof(IxdeZaNetworkCompositionRoot)
                .GetField("_inventories", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(_root) as InventoryStore;
            if (store == null)
                throw new InvalidOperationException(
                    "Authoritative inventory store is unavailable.");
            InventorySnapshot inventory =
                _root.ServerInventoryAuthority.EnsureActorInventory(actor.Value);
            ContentHandle sword = _root.ResolveContent(ContentKey.Parse(SwordKey));
            ContentHandle mace = _root.ResolveContent(ContentKey.Parse(MaceKey));
            // Each add is given the revision returned by the previous step, so the Mace add builds
            // on the inventory produced by the Sword add.
            if (!store.TryAdd(
                    actor,
                    inventory.Revision,
                    new ItemStack(sword, 1),
                    1,
                    out inventory,
                    out var error))
                throw new InvalidOperationException("Sword seed failed: " + error + ".");
            if (!store.TryAdd(
                    actor,
                    inventory.Revision,
                    new ItemStack(mace, 1),
                    1,
                    out inventory,
                    out error))
                throw new InvalidOperationException("Mace seed failed: " + error + ".");
            return inventory;
        }

        /// <summary>
        /// Picks the first road mimic creature view with a valid entity ID, and only once its
        /// ability target snapshot has replicated to this client, so later revision reads can
        /// succeed.
        /// </summary>
        private bool TryResolveClientTarget(out EntityId target)
        {
            target = default;
            IsekaiCreatureSceneController scene = _root.CreatureScene;
            if (scene == null) return false;
            IsekaiCreatureActorView snapshot = scene.Actors
                .FirstOrDefault(actor =>
                    actor != null &&
                    actor.CreatureKey == BuiltInWorldPackIds.RoadMimicCreature);
            if (snapshot == null || !snapshot.EntityId.IsValid ||
                !_root.AbilityReplication.TryGetClientTarget(
                    snapshot.EntityId.Value,
                    out IxdeZaAbilityTargetSnapshotWire _)) return false;
            target = snapshot.EntityId;
            return true;
        }

        /// <summary>
        /// Reads the replicated revision of the selected target, or returns false with 0 when no
        /// snapshot exists yet.
        /// </summary>
        private bool TryGetTargetRevision(out uint revision)
        {
            if (_root.AbilityReplication.TryGetClientTarget(
                    _target.Value,
                    out IxdeZaAbilityTargetSnapshotWire wire))
            {
                revision = wire.Revision;
                return true;
            }
            revision = 0;
            return false;
        }

        /// <summary>
        /// True only when the slot index is within range, the slot is not empty, and its item
        /// resolves to the same content handle as the given key.
        /// </summary>
        private bool HasExpectedItem(int slot, string key)
        {
            InventorySnapshot inventory = _root.ClientInventory;
            if (inventory == null || slot < 0 || slot >= inventory.SlotCount) return false;
            ItemStack stack = inventory.GetSlot(slot);
            return !stack.IsEmpty &&
                _root.ResolveContent(ContentKey.Parse(key)) == stack.Item;
        }

        /// <summary>
        /// Reads the root's private next-sequence counter and returns the value just below it, the
        /// one most recently used. For example, next 5 returns 4. A value of 0 or 1 throws, as does
        /// a missing field.
        /// </summary>
        private ulong ReadLastNetworkMeleeSequence()
        {
            FieldInfo field = typeof(IxdeZaNetworkCompositionRoot).GetField(
                "_nextNetworkMeleeSequence",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new InvalidOperationException(
                    "Network melee sequence field is unavailable.");
            ulong next = (ulong)field.GetValue(_root);
            if (next <= 1)
                throw new InvalidOperationException(
                    "Network melee sequence was not advanced.");
            return next - 1;
        }

        /// <summary>
        /// Same rule for the melee replication's next request ID: next 8 returns 7, the ID of the
        /// request just submitted.
        /// </summary>
        private ulong ReadLastNetworkMeleeRequestId()
        {
            FieldInfo field = typeof(IxdeZaMeleeReplication).GetField(
                "_nextRequestId",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new InvalidOperationException(
                    "Network melee request ID field is unavailable.");
            ulong next = (ulong)field.GetValue(_root.MeleeReplication);
            if (next <= 1)
                throw new InvalidOperationException(
                    "Network melee request ID was not advanced.");
            return next - 1;
        }

        /// <summary>
        /// Runs only once. It completes the report with timing, input and HUD details and writes
        /// it. The server also forwards the verdict to the registered client. The process then
        /// quits with 0 on success or 1 on failure, or waits 15 seconds first when holding the
        /// result.
        /// </summary>
        private void Finish(bool success, string message)
        {
            if (_finishing) return;
            _finishing = true;
            _report.success = success;
            _report.complete = true;
            _report.failure = success ? string.Empty : message ?? string.Empty;
            _report.elapsedSeconds = Time.realtimeSinceStartupAsDouble - _startedAt;
            _report.inputUpdateMode = InputSystem.settings.updateMode.ToString();
            _report.mouseDevice = Mouse.current == null
                ? "none"
                : Mouse.current.description.ToString();
            _report.clientPhase = _clientPhase.ToString();
            // The last input target is recorded as kind:entity, or "unavailable" if no item use
            // input was ever found, to help explain failures in OS mode.
            _report.lastInputTarget = _itemUseInput == null
                ? "unavailable"
                : _itemUseInput.LastTargetKind + ":" +
                    _itemUseInput.LastTargetEntity.Value.ToString(CultureInfo.InvariantCulture);
            // The HUD is looked up on the item use input's object. Without it, suppression is
            // reported as false.
            UI.IxdeZaGameplayHud hud = _itemUseInput?.GetComponent<UI.IxdeZaGameplayHud>();
            _report.gameplayInputSuppressed = hud != null && hud.GameplayInputSuppressed;
            WriteReport();
            if (_options.Role == "server" && _clientConnection != null)
                _networkManager.ServerManager.Broadcast(
                    _clientConnection,
                    new IxdeZaMeleeProbeControlBroadcast
                    {
                        Action = ControlFinish,
                        Success = success,
                        Message = _report.failure
                    },
                    true,
                    FishNet.Transporting.Channel.Reliable);
            if (_holdResult)
            {
                _quitAt = Time.realtimeSinceStartupAsDouble + 15.0;
                Debug.Log("IXDEZA_NETWORK_MELEE_PROBE RESULT_HOLD_STARTED seconds=15");
                return;
            }
            Application.Quit(success ? 0 : 1);
        }

        /// <summary>
        /// Logs a tagged error line with the role, then finishes as a failure. Later failures after
        /// the first are ignored.
        /// </summary>
        private void Fail(string message)
        {
            if (_finishing) return;
            Debug.LogError(
                "IXDEZA_NETWORK_MELEE_PROBE FAIL role=" + _options.Role +
                " reason=" + message);
            Finish(false, message);
        }

        /// <summary>
        /// Writes the report as indented JSON from JsonUtility, creating the target folder first
        /// and replacing any earlier file.
        /// </summary>
        private void WriteReport()
        {
            string directory = Path.GetDirectoryName(_options.ReportPath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(_options.ReportPath, JsonUtility.ToJson(_report, true));
        }
    }
}
