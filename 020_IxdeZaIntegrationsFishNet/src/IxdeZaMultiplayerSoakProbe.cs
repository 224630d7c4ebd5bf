/*
 * Runs a headless multiplayer soak test of voxel replication over FishNet, and it activates only
 * when the command line names a soak role. One server process and two to eight client processes
 * work on a single voxel. The server tells client-a to submit edits that alternate between create
 * and remove, and it checks each client's reported revision and content against its own
 * authoritative state. A phase machine on the server covers a first edit, a forced disconnect of
 * client-b, an edit that client-b misses, a reconnect and a snapshot repair, then a timed loop of
 * edits and periodic reconnects, and finally a completion round. Every process samples CPU, memory
 * and allocations, writes a JSON report, and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using UnityEngine;
using Unity.Profiling;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.World;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Integrations.FishNet
{
    public sealed partial class IxdeZaMultiplayerSoakProbe : MonoBehaviour
    {
        /// <summary>
        /// Action codes that the server sends to clients in control broadcasts. An abort reuses
        /// ControlComplete with Abort set, so clients check Abort before they read the action.
        /// </summary>
        private const byte ControlExecute = 1; private const byte ControlDisconnect = 2; private const byte ControlComplete = 3;
        /// <summary>
        /// Status kinds that clients broadcast to the server. Every kind carries the client's
        /// current revision and content. Registration also binds the role to its connection, and
        /// only Final fills the final-result table.
        /// </summary>
        private const byte StatusRegistration = 1; private const byte StatusDeltaApplied = 2; private const byte StatusDeltaGap = 3; private const byte StatusSnapshotApplied = 4; private const byte StatusFinal = 5;
        /// <summary>
        /// Client role names follow the ClientRole pattern, so client-a and client-b equal
        /// ClientRole(0) and ClientRole(1). Code that iterates over ExpectedClients reaches them
        /// through that helper.
        /// </summary>
        private const string ServerRole = "server"; private const string ClientARole = "client-a"; private const string ClientBRole = "client-b";
        /// <summary>
        /// The Initial phases run once before the soak. The Soak phases then cycle Soak →
        /// WaitingForDisconnect → MissedEdit → WaitingForReconnect → RepairTrigger →
        /// WaitingForRepair → Soak until the deadline, followed by WaitingForFinalReports.
        /// </summary>
        private enum ServerPhase { WaitingForClients, InitialBreak, InitialWaitingForSync, InitialWaitingForDisconnect, InitialMissedEdit, InitialWaitingForReconnect, InitialRepairTrigger, InitialWaitingForRepair, Soak, SoakWaitingForDisconnect, SoakMissedEdit, SoakWaitingForReconnect, SoakRepairTrigger, SoakWaitingForRepair, WaitingForFinalReports }
        /// <summary>
        /// Every command targets voxel index 0 of chunk (0,0,0). Delta and snapshot events for any
        /// other chunk are ignored on clients.
        /// </summary>
        private static readonly ChunkCoord TargetChunk = new ChunkCoord(0, 0, 0);
        private static readonly VoxelAddress TargetAddress = new VoxelAddress(TargetChunk, 0);
        /// <summary>
        /// ComposeNetwork fills these per role. The server gets _host, and clients get
        /// _clientRevisionStore instead, so the authoritative-revision helpers are valid only on
        /// the server.
        /// </summary>
        private IxdeZaMultiplayerSoakProbe.SoakProbeOptions _options; private NetworkManager _networkManager; private IxdeZaFishNetAuthenticator _authenticator; private IxdeZaVoxelReplication _replication;
        private IxdeZaMultiplayerSoakProbe.SoakVoxelBackend _backend; private OfflineWorldHost _host; private ChunkRevisionStore _clientRevisionStore; private ContentHandle _voxelContent; private SessionCompatibility _compatibility;
        /// <summary>
        /// Keyed by role string. Entries in _connections are added on registration and removed when
        /// a connection stops. The last reported revisions and contents stay after a disconnect,
        /// which is why synchronisation also requires a live connection entry.
        /// </summary>
        private readonly Dictionary<string, NetworkConnection> _connections = new Dictionary<string, NetworkConnection>(StringComparer.Ordinal); private readonly Dictionary<string, uint> _clientRevisions = new Dictionary<string, uint>(StringComparer.Ordinal);
        private readonly Dictionary<string, uint> _clientContents = new Dictionary<string, uint>(StringComparer.Ordinal); private readonly Dictionary<string, bool> _finalResults = new Dictionary<string, bool>(StringComparer.Ordinal);
        private IxdeZaMultiplayerSoakProbe.ServerPhase _serverPhase;
        /// <summary>
        /// Times are in realtimeSinceStartup seconds. _soakStartedAt stays 0 until BeginSoak, and
        /// the allocation sampler and report use that as "the soak never started".
        /// </summary>
        private Process _process; private TimeSpan _startCpu; private double _processStartedAt, _globalDeadline; private double _soakStartedAt, _soakDeadline, _nextEditAt, _nextReconnectAt, _finalDeadline; private long _peakWorkingSetBytes, _peakManagedHeapBytes; private double _nextSampleAt;
        private ProfilerRecorder _gcAllocatedRecorder; private uint _soakStartNetworkTick; private long _lastMainThreadAllocatedBytes, _allocationSamples, _gcAllocatedBytes, _peakGcAllocatedBytesPerFrame;
        private int _acceptedCommands, _rejectedCommands, _appliedDeltas, _revisionGaps, _snapshotRepairs, _reconnects, _mismatchRejections, _acceptedSessions;
        /// <summary>
        /// _commandInFlight keeps at most one execute control outstanding. _finished makes Fail and
        /// Finish run only once. _completing stops a client from reconnecting after it has sent its
        /// final report.
        /// </summary>
        private bool _commandInFlight, _finishRequested, _reconnectCoroutineRunning, _configureCompatibleOnReconnect, _completing, _finished;

        /// <summary>
        /// Returns without effect when no valid role argument is present. Malformed option values
        /// make TryParse throw here instead. The root stays inactive while the component is added,
        /// so _options is already assigned when Start runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Install()
        {
            if (!IxdeZaMultiplayerSoakProbe.SoakProbeOptions.TryParse(System.Environment.GetCommandLineArgs(), out var options)) return;
            var root = new GameObject("IxdeZa Multiplayer Soak Probe"); root.SetActive(false); DontDestroyOnLoad(root);
            root.AddComponent<IxdeZaMultiplayerSoakProbe>()._options = options; root.SetActive(true);
        }
        /// <summary>
        /// The global deadline adds 180 s of slack to the startup timeout plus the soak duration;
        /// with the defaults that is 180 + 1800 + 180 = 2160 s after start. Any exception while
        /// composing or starting the network goes through Fail, which writes a failing report and
        /// quits with code 1.
        /// </summary>
        private void Start() { try { _process = Process.GetCurrentProcess(); _startCpu = _process.TotalProcessorTime; _processStartedAt = Time.realtimeSinceStartupAsDouble; _globalDeadline = _processStartedAt + _options.StartupTimeoutSeconds + _options.DurationSeconds + 180d; _nextSampleAt = _processStartedAt; _gcAllocatedRecorder = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default); Application.runInBackground = true; Application.targetFrameRate = 60; ComposeNetwork(); StartConnection(); } catch (Exception exception) { Fail(exception.GetType().Name + ": " + exception.Message); } }
        /// <summary>
        /// Process memory is sampled once per second, but allocations are sampled every frame. The
        /// global timeout is checked before any server logic runs. Clients have no per-frame logic
        /// and act only on broadcasts.
        /// </summary>
        private void Update() { if (_finished) return; double now = Time.realtimeSinceStartupAsDouble; if (now >= _nextSampleAt) { SampleProcess(); _nextSampleAt = now + 1d; } SampleAllocations(); if (now >= _globalDeadline) { Fail("Global soak timeout expired."); return; } if (_options.Role == ServerRole) UpdateServer(now); }

        private void ComposeNetwork()
        {
            // The registry declares exactly one voxel key, which is resolved here into the handle
            // that every create edit uses.
            var registry = BuildContent(); _voxelContent = registry.Resolve(ContentKey.Parse("ixdeza:m2_soak_voxel")); var mapping = Hash256.Compute(Encoding.UTF8.GetBytes("ixdeza:m2-soak-pack-v1"));
            _compatibility = new SessionCompatibility(new NetworkProtocolVersion(2, 6), ContentKey.Parse("ixdeza:foundation"), SemanticVersion.Parse("1.0.0"), mapping, registry.MappingHash, registry.ContentHash);
            _backend = new IxdeZaMultiplayerSoakProbe.SoakVoxelBackend(IxdeZaMultiplayerSoakProbe.TargetAddress, _voxelContent);
            if (_options.Role == ServerRole) _host = new OfflineWorldHost(registry, _backend, 256); else _clientRevisionStore = new ChunkRevisionStore();
            // The topology object stays inactive while Tugboat, the authenticator and replication
            // are configured, and is activated only after all handlers are wired.
            var topology = new GameObject("IxdeZa FishNet Soak Topology"); topology.SetActive(false); DontDestroyOnLoad(topology); var tugboat = topology.AddComponent<Tugboat>(); tugboat.SetPort(_options.Port); tugboat.SetClientAddress(_options.Address);
            // With MismatchFirst set, the first handshake uses a compatibility that differs only
            // in its content hash, so the server rejects it. OnClientHandshakeCompleted then
            // reconnects with the real value. The option defaults to true only for client-b.
            _authenticator = topology.AddComponent<IxdeZaFishNetAuthenticator>(); var authCompatibility = _options.MismatchFirst ? CreateMismatch(_compatibility) : _compatibility; _authenticator.Configure(authCompatibility);
            _replication = topology.AddComponent<IxdeZaVoxelReplication>(); _networkManager = topology.GetComponent<NetworkManager>(); _networkManager.SpawnablePrefabs = ScriptableObject.CreateInstance<SinglePrefabObjects>();
            // The server's command-completion event drives the phase machine. Clients report
            // applied deltas, gaps and snapshots back to the server through the subscribed
            // handlers.
            if (_options.Role == ServerRole) { _replication.InitializeServer(new ServerVoxelAuthority(_host), _compatibility, registry); _replication.ServerCommandCompleted += OnServerCommandCompleted; }
            else { _replication.InitializeClient(new ChunkReplicationClient(_compatibility, _backend, _clientRevisionStore), registry); _replication.ClientCommandCompleted += OnClientCommandCompleted; _replication.DeltaProcessed += OnClientDeltaProcessed; _replication.SnapshotProcessed += OnClientSnapshotProcessed; _authenticator.OnClientHandshakeCompleted += OnClientHandshakeCompleted; _authenticator.OnClientSessionAccepted += OnClientSessionAccepted; }
            // Headless auto-start is turned off, so the server starts only through the explicit
            // StartConnection call.
            topology.SetActive(true); _networkManager.ServerManager.SetStartOnHeadless(false);
            if (_options.Role == ServerRole) { _networkManager.ServerManager.RegisterBroadcast<IxdeZaSoakStatusBroadcast>(OnServerStatus); _networkManager.ServerManager.OnRemoteConnectionState += OnRemoteConnectionState; _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.WaitingForClients; }
            else _networkManager.ClientManager.RegisterBroadcast<IxdeZaSoakControlBroadcast>(OnClientControl);
        }
        /// <summary>
        /// When the transport refuses to start, the exception goes to Start's catch and the run
        /// fails.
        /// </summary>
        private void StartConnection() { bool started = _options.Role == ServerRole ? _networkManager.ServerManager.StartConnection() : _networkManager.ClientManager.StartConnection(_options.Address, _options.Port); if (!started) throw new InvalidOperationException("FishNet transport refused to start."); Debug.Log($"IxdeZa M2 soak {_options.Role} started on {_options.Address}:{_options.Port}.", this); }

        /// <summary>
        /// Only Soak and WaitingForFinalReports do any per-frame work. Every other phase advances
        /// only from network callbacks.
        /// </summary>
        private void UpdateServer(double now)
        {
            if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.Soak)
            {
                // Once the deadline passes, the finish request stays set. Finalization waits until
                // no command is in flight and every client is in sync, so it can run past the soak
                // deadline, bounded only by the global deadline.
                if (now >= _soakDeadline) _finishRequested = true;
                if (_finishRequested) { if (!_commandInFlight && AreClientsSynchronized()) BeginFinalization(); return; }
                // When a reconnect is due, it takes priority over the next edit, but only when
                // client-b already matches the authoritative revision and content.
                if (!_commandInFlight && now >= _nextReconnectAt && IsClientSynchronized(ClientBRole)) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.SoakWaitingForDisconnect; SendControl(ClientBRole, new IxdeZaSoakControlBroadcast { Action = ControlDisconnect }); }
                else if (!_commandInFlight && now >= _nextEditAt) SendNextCommand();
            }
            else if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.WaitingForFinalReports && now >= _finalDeadline) Fail("Timed out waiting for final client reports.");
        }
        /// <summary>
        /// Every status first records the role's revision and content. Registration maps the
        /// connection and advances the phase: all clients in starts the first edit, and client-b
        /// re-registering triggers the repair edit. Any other status with Success false fails the
        /// run. A snapshot from client-b that leaves it in sync either starts the soak or resumes
        /// it with fresh timers. Final reports are collected until all have arrived. Any status
        /// received in InitialWaitingForSync can trigger client-b's first disconnect. Roles that
        /// are not client roles are ignored.
        /// </summary>
        private void OnServerStatus(NetworkConnection connection, IxdeZaSoakStatusBroadcast status, Channel channel) { if (!IsClientRole(status.Role)) return; _clientRevisions[status.Role] = status.Revision; _clientContents[status.Role] = status.ContentHandle; if (status.Kind == StatusRegistration) { _connections[status.Role] = connection; _mismatchRejections = Math.Max(_mismatchRejections, status.MismatchRejections); if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.WaitingForClients && HasAllClients()) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.InitialBreak; SendNextCommand(); } else if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.InitialWaitingForReconnect && status.Role == ClientBRole) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.InitialRepairTrigger; SendNextCommand(); } else if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.SoakWaitingForReconnect && status.Role == ClientBRole) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.SoakRepairTrigger; SendNextCommand(); } return; } if (!status.Success) { Fail(status.Role + ": " + status.Message); return; } if (status.Kind == StatusSnapshotApplied && status.Role == ClientBRole) { if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.InitialWaitingForRepair && IsClientSynchronized(ClientBRole)) BeginSoak(); else if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.SoakWaitingForRepair && IsClientSynchronized(ClientBRole)) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.Soak; _nextReconnectAt = Time.realtimeSinceStartupAsDouble + _options.ReconnectIntervalSeconds; _nextEditAt = Time.realtimeSinceStartupAsDouble + _options.EditIntervalSeconds; } } if (status.Kind == StatusFinal) { _finalResults[status.Role] = status.Success; if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.WaitingForFinalReports && HasAllFinalReports()) CompleteServer(); } if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.InitialWaitingForSync && AreClientsSynchronized()) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.InitialWaitingForDisconnect; SendControl(ClientBRole, new IxdeZaSoakControlBroadcast { Action = ControlDisconnect }); } }
        /// <summary>
        /// Reacts only to Stopped states of registered connections. A stopped client-b in a
        /// waiting-for-disconnect phase triggers the edit it is meant to miss. Removing any other
        /// client makes later controls sent to it fail the run.
        /// </summary>
        private void OnRemoteConnectionState(NetworkConnection connection, RemoteConnectionStateArgs args) { if (args.ConnectionState != RemoteConnectionState.Stopped) return; string role = FindRole(connection.ClientId); if (role == null) return; _connections.Remove(role); if (role != ClientBRole) return; if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.InitialWaitingForDisconnect) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.InitialMissedEdit; SendNextCommand(); } else if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.SoakWaitingForDisconnect) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.SoakMissedEdit; SendNextCommand(); } }
        /// <summary>
        /// Each completion clears the in-flight flag. A rejected result, or an accepted one with no
        /// voxel deltas, fails the run. In Soak, the next edit is timed from this completion, so
        /// with the default 0.05 s interval it goes out 50 ms after the previous edit finishes.
        /// </summary>
        private void OnServerCommandCompleted(WorldCommandResult result) { _commandInFlight = false; if (!result.IsAccepted || result.VoxelDeltas.Count == 0) { _rejectedCommands++; Fail("Authoritative command rejected: " + result.Status + ": " + result.Message); return; } _acceptedCommands++; if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.InitialBreak) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.InitialWaitingForSync; } else if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.InitialMissedEdit) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.InitialWaitingForReconnect; TryTriggerRepairAfterReconnect(soak: false); } else if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.InitialRepairTrigger) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.InitialWaitingForRepair; } else if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.Soak) { _nextEditAt = Time.realtimeSinceStartupAsDouble + _options.EditIntervalSeconds; } else if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.SoakMissedEdit) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.SoakWaitingForReconnect; TryTriggerRepairAfterReconnect(soak: true); } else if (_serverPhase == IxdeZaMultiplayerSoakProbe.ServerPhase.SoakRepairTrigger) { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.SoakWaitingForRepair; } }
        /// <summary>
        /// Covers the case where client-b re-registered before the missed edit completed. When
        /// client-b is not yet connected, its later registration in OnServerStatus triggers the
        /// repair instead.
        /// </summary>
        private void TryTriggerRepairAfterReconnect(bool soak) { if (!_connections.ContainsKey(ClientBRole)) return; _serverPhase = soak ? IxdeZaMultiplayerSoakProbe.ServerPhase.SoakRepairTrigger : IxdeZaMultiplayerSoakProbe.ServerPhase.InitialRepairTrigger; SendNextCommand(); }
        /// <summary>
        /// The server's backend state decides the operation: an empty voxel gets a create carrying
        /// the soak content, and an occupied one gets a remove. ExpectedRevision is the current
        /// authoritative revision. Commands always go to client-a, one at a time.
        /// </summary>
        private void SendNextCommand() { if (_commandInFlight) return; uint expected = GetAuthoritativeRevision(); bool create = _backend.CurrentContentHandle == 0u; var control = new IxdeZaSoakControlBroadcast { Action = ControlExecute, Operation = create ? (byte)VoxelEditOperation.CreateVoxel : (byte)VoxelEditOperation.RemoveVoxel, ExpectedRevision = expected, ContentHandle = create ? _voxelContent.Value : 0u }; _commandInFlight = true; SendControl(ClientARole, control); }
        /// <summary>
        /// A missing, inactive or unauthenticated connection clears the in-flight flag and fails
        /// the run rather than dropping the control.
        /// </summary>
        private void SendControl(string role, IxdeZaSoakControlBroadcast control) { if (!_connections.TryGetValue(role, out var connection) || !connection.IsActive || !connection.IsAuthenticated) { _commandInFlight = false; Fail("Client connection is unavailable: " + role); return; } _networkManager.ServerManager.Broadcast(connection, control); }
        /// <summary>
        /// Resets the allocation baselines and the recorder, and stores the network tick, so the
        /// reported allocation and tick metrics cover only the steady state. The first edit is due
        /// immediately, and the first reconnect after one reconnect interval.
        /// </summary>
        private void BeginSoak() { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.Soak; _soakStartedAt = Time.realtimeSinceStartupAsDouble; _soakDeadline = _soakStartedAt + _options.DurationSeconds; _nextEditAt = _soakStartedAt; _nextReconnectAt = _soakStartedAt + _options.ReconnectIntervalSeconds; _soakStartNetworkTick = _networkManager.TimeManager.LocalTick; _lastMainThreadAllocatedBytes = GC.GetAllocatedBytesForCurrentThread(); _allocationSamples = 0L; _gcAllocatedBytes = 0L; _peakGcAllocatedBytesPerFrame = 0L; if (_gcAllocatedRecorder.Valid) _gcAllocatedRecorder.Reset(); Debug.Log($"IxdeZa process soak entered steady state for {_options.DurationSeconds:0.###} seconds with {_options.ExpectedClients} clients.", this); }
        /// <summary>
        /// Clients get 30 s to report. The control carries the authoritative revision and content
        /// for each client to compare against. The loop stops early when a send has already failed
        /// the run.
        /// </summary>
        private void BeginFinalization() { _serverPhase = IxdeZaMultiplayerSoakProbe.ServerPhase.WaitingForFinalReports; _finalDeadline = Time.realtimeSinceStartupAsDouble + 30d; uint revision = GetAuthoritativeRevision(); uint content = _backend.CurrentContentHandle; var control = new IxdeZaSoakControlBroadcast { Action = ControlComplete, ExpectedRevision = revision, ContentHandle = content }; for (int index = 0; index < _options.ExpectedClients; index++) { SendControl(ClientRole(index), control); if (_finished) return; } }
        /// <summary>
        /// Succeeds only when every expected client reported true and the server's own content
        /// matches the parity rule for its revision.
        /// </summary>
        private void CompleteServer() { bool clients = true; for (int index = 0; index < _options.ExpectedClients; index++) clients &= _finalResults.TryGetValue(ClientRole(index), out bool result) && result; var targetContent = _backend.CurrentContentHandle == GetExpectedContentFromRevision(GetAuthoritativeRevision()); if (!clients || !targetContent) { Fail("Final convergence validation failed."); return; } Finish(true, true, string.Empty); }

        /// <summary>
        /// Accepted handshakes need nothing here. Only the first rejection of a MismatchFirst
        /// client is expected; any other rejection fails the run. The reconnect is queued before
        /// the transport is stopped, so the coroutine can wait for the stop to finish.
        /// </summary>
        private void OnClientHandshakeCompleted(HandshakeDecision decision) { if (decision.Accepted) return; _mismatchRejections++; if (!_options.MismatchFirst || _mismatchRejections != 1) { Fail("Handshake rejected: " + decision.Rejection + ": " + decision.Message); return; } QueueReconnect(configureCompatible: true); if (_networkManager.ClientManager.Started && !_networkManager.ClientManager.StopConnection()) Fail("Client mismatch reconnect could not stop the rejected transport."); }
        /// <summary>
        /// The first accepted session is the initial join, and each later one is counted as a
        /// reconnect. Registration goes through a coroutine because the client may not be in the
        /// started state yet.
        /// </summary>
        private void OnClientSessionAccepted(ulong actorId, string resumeToken) { if (_acceptedSessions > 0) _reconnects++; _acceptedSessions++; StartCoroutine(SendRegistrationWhenReady()); }
        /// <summary>
        /// Polls once per frame for up to 10 s before sending the registration status.
        /// </summary>
        private IEnumerator SendRegistrationWhenReady() { double deadline = Time.realtimeSinceStartupAsDouble + 10d; while (!_networkManager.IsClientStarted && Time.realtimeSinceStartupAsDouble < deadline) yield return null; if (!_networkManager.IsClientStarted) Fail("Client authentication did not reach started state."); else SendClientStatus(StatusRegistration, true, string.Empty); }
        /// <summary>
        /// Ignored once the client is completing. The compatibility request is OR-ed in so a
        /// pending reconfigure is kept, and only one reconnect coroutine runs at a time.
        /// </summary>
        private void QueueReconnect(bool configureCompatible) { if (_completing) return; _configureCompatibleOnReconnect |= configureCompatible; if (!_reconnectCoroutineRunning) StartCoroutine(ReconnectClient()); }
        /// <summary>
        /// Waits up to 10 s for the transport to stop, then pauses 0.75 s, checks _completing
        /// again, applies the real compatibility at most once, and starts the connection again.
        /// </summary>
        private IEnumerator ReconnectClient() { _reconnectCoroutineRunning = true; double stopDeadline = Time.realtimeSinceStartupAsDouble + 10d; while (_networkManager.ClientManager.Started && Time.realtimeSinceStartupAsDouble < stopDeadline) yield return null; if (_networkManager.ClientManager.Started) { _reconnectCoroutineRunning = false; Fail("Client transport did not stop before reconnect timeout."); yield break; } yield return new WaitForSecondsRealtime(0.75f); if (_completing) { _reconnectCoroutineRunning = false; yield break; } if (_configureCompatibleOnReconnect) { _authenticator.Configure(_compatibility); _configureCompatibleOnReconnect = false; } bool started = _networkManager.ClientManager.StartConnection(_options.Address, _options.Port); _reconnectCoroutineRunning = false; if (!started) Fail("Client reconnect was rejected by the transport."); }
        /// <summary>
        /// Abort is checked first because aborts reuse the completion action code. Execute attaches
        /// content only to creates. Disconnect queues the reconnect before it stops the transport.
        /// </summary>
        private void OnClientControl(IxdeZaSoakControlBroadcast control, Channel channel) { if (control.Abort) { Fail("Server aborted: " + control.Message); return; } if (control.Action == ControlExecute) { try { var operation = (VoxelEditOperation)control.Operation; var content = operation == VoxelEditOperation.CreateVoxel ? new ContentHandle(control.ContentHandle) : ContentHandle.Invalid; _replication.Submit(new VoxelEditCommand(operation, TargetAddress, content, control.ExpectedRevision)); } catch (Exception exception) { Fail("Submit failed: " + exception.Message); } return; } if (control.Action == ControlDisconnect) { QueueReconnect(configureCompatible: false); if (!_networkManager.ClientManager.StopConnection()) Fail("Client disconnect request failed."); return; } if (control.Action == ControlComplete) CompleteClient(control.ExpectedRevision, control.ContentHandle); }
        /// <summary>
        /// Only client-a receives execute controls, so only its command counters change. Any
        /// rejection fails the run.
        /// </summary>
        private void OnClientCommandCompleted(ulong requestId, WorldCommandStatus status, string message) { if (status == WorldCommandStatus.Applied) { _acceptedCommands++; return; } _rejectedCommands++; Fail("Client command rejected: " + status + ": " + message); }
        /// <summary>
        /// A revision gap is counted and reported as a successful status; the server then waits for
        /// the snapshot repair. Any delta status other than Applied or RevisionGap fails the run.
        /// </summary>
        private void OnClientDeltaProcessed(ChunkCoord chunk, DeltaApplyStatus status) { if (chunk != IxdeZaMultiplayerSoakProbe.TargetChunk) return; if (status == DeltaApplyStatus.Applied) { _appliedDeltas++; SendClientStatus(StatusDeltaApplied, true, string.Empty); } else if (status == DeltaApplyStatus.RevisionGap) { _revisionGaps++; SendClientStatus(StatusDeltaGap, true, string.Empty); } else Fail("Client backend rejected a voxel delta."); }
        private void OnClientSnapshotProcessed(ChunkCoord chunk, SnapshotApplyStatus status) { if (chunk != IxdeZaMultiplayerSoakProbe.TargetChunk) return; if (status != SnapshotApplyStatus.Applied) { Fail("Snapshot repair failed: " + status); return; } _snapshotRepairs++; SendClientStatus(StatusSnapshotApplied, true, string.Empty); }
        /// <summary>
        /// Does nothing while the client is not started, such as during a reconnect, so statuses
        /// raised then are never sent. Every status carries the current revision and content, which
        /// the server uses in its sync checks.
        /// </summary>
        private void SendClientStatus(byte kind, bool success, string message) { if (_networkManager == null || !_networkManager.IsClientStarted) return; _networkManager.ClientManager.Broadcast(new IxdeZaSoakStatusBroadcast { Kind = kind, Role = _options.Role, Success = success, Message = message ?? string.Empty, Revision = GetClientRevision(), ContentHandle = _backend.CurrentContentHandle, Reconnects = _reconnects, Repairs = _snapshotRepairs, MismatchRejections = _mismatchRejections }); }
        /// <summary>
        /// Sets _completing so that no further reconnect starts, then quits 1.5 s later instead of
        /// at once, leaving frames for the final status broadcast to go out.
        /// </summary>
        private void CompleteClient(uint expectedRevision, uint expectedContent) { uint revision = GetClientRevision(); uint content = _backend.CurrentContentHandle; bool ok = revision == expectedRevision && content == expectedContent; string message = ok ? string.Empty : $"Expected revision/content {expectedRevision}/{expectedContent}; received {revision}/{content}."; SendClientStatus(StatusFinal, ok, message); _completing = true; Finish(ok, true, message, 1.5f); }

        /// <summary>
        /// These helpers check roles client-a onward, one per expected client, so three clients
        /// means client-a to client-c.
        /// </summary>
        private bool HasAllClients() { for (int index = 0; index < _options.ExpectedClients; index++) if (!_connections.ContainsKey(ClientRole(index))) return false; return true; }
        private bool HasAllFinalReports() { for (int index = 0; index < _options.ExpectedClients; index++) if (!_finalResults.ContainsKey(ClientRole(index))) return false; return true; }
        private bool AreClientsSynchronized() { for (int index = 0; index < _options.ExpectedClients; index++) if (!IsClientSynchronized(ClientRole(index))) return false; return true; }
        /// <summary>
        /// A client counts as in sync only while it is connected and its last reported revision and
        /// content both equal the server's current values.
        /// </summary>
        private bool IsClientSynchronized(string role) { return _connections.ContainsKey(role) && _clientRevisions.TryGetValue(role, out uint revision) && _clientContents.TryGetValue(role, out uint content) && revision == GetAuthoritativeRevision() && content == _backend.CurrentContentHandle; }
        /// <summary>
        /// Linear search by ClientId. Returns null for a connection that never registered a role.
        /// </summary>
        private string FindRole(int clientId) { foreach (var pair in _connections) if (pair.Value.ClientId == clientId) return pair.Key; return null; }
        /// <summary>
        /// Valid only on the server, because _host is null in client processes.
        /// </summary>
        private uint GetAuthoritativeRevision() => _host.Revisions.GetRevision(TargetChunk);
        /// <summary>
        /// Yields 0 on the server, where no client revision store exists.
        /// </summary>
        private uint GetClientRevision() => _clientRevisionStore?.GetRevision(TargetChunk) ?? 0u;
        /// <summary>
        /// Even revisions should hold the soak voxel and odd ones should be empty; for example,
        /// revision 4 expects the voxel handle and revision 5 expects 0.
        /// </summary>
        private uint GetExpectedContentFromRevision(uint revision) => revision % 2u == 0u ? _voxelContent.Value : 0u;
        /// <summary>
        /// Index 0 gives "client-a" and index 7 gives "client-h".
        /// </summary>
        private static string ClientRole(int index) => "client-" + (char)('a' + index);
        /// <summary>
        /// Accepts exactly "client-a" through "client-h", matching the limit of 2 to 8 expected
        /// clients.
        /// </summary>
        private static bool IsClientRole(string role) => role != null && role.Length == ClientARole.Length && role.StartsWith("client-", StringComparison.Ordinal) && role[role.Length - 1] >= 'a' && role[role.Length - 1] <= 'h';

        /// <summary>
        /// Sampling exceptions are swallowed, so a failed read never ends the run.
        /// </summary>
        private void SampleProcess() { try { _process.Refresh(); _peakWorkingSetBytes = Math.Max(_peakWorkingSetBytes, _process.WorkingSet64); _peakManagedHeapBytes = Math.Max(_peakManagedHeapBytes, GC.GetTotalMemory(false)); } catch { } }
        /// <summary>
        /// Does nothing before the soak starts. Each frame counts the larger of the main-thread
        /// allocation delta and the profiler's per-frame value; for example, 12,000 thread bytes
        /// against 8,000 recorded bytes adds 12,000.
        /// </summary>
        private void SampleAllocations() { if (_soakStartedAt <= 0d) return; long threadAllocated = GC.GetAllocatedBytesForCurrentThread(); long threadDelta = Math.Max(0L, threadAllocated - _lastMainThreadAllocatedBytes); _lastMainThreadAllocatedBytes = threadAllocated; long frameDelta = _gcAllocatedRecorder.Valid && _gcAllocatedRecorder.Count > 0 ? Math.Max(0L, _gcAllocatedRecorder.LastValue) : 0L; long bytesThisFrame = Math.Max(threadDelta, frameDelta); _allocationSamples++; _gcAllocatedBytes += bytesThisFrame; _peakGcAllocatedBytesPerFrame = Math.Max(_peakGcAllocatedBytesPerFrame, bytesThisFrame); }
        /// <summary>
        /// The server first sends an abort to every active client connection, then finishes. The
        /// _finished guard makes repeated failures harmless.
        /// </summary>
        private void Fail(string failure) { if (_finished) return; if (_options.Role == ServerRole && _networkManager != null && _networkManager.IsServerStarted) { for (int index = 0; index < _options.ExpectedClients; index++) { string role = ClientRole(index); if (_connections.TryGetValue(role, out NetworkConnection connection) && connection.IsActive) _networkManager.ServerManager.Broadcast(connection, new IxdeZaSoakControlBroadcast { Action = ControlComplete, Abort = true, Message = failure }); } } Finish(false, false, failure); }
        /// <summary>
        /// Runs once. The report is written before the recorder is disposed. Success exits with 0
        /// and failure with 1, after a delay when one is given.
        /// </summary>
        private void Finish(bool success, bool complete, string failure, float quitDelay = 0f) { if (_finished) return; _finished = true; SampleProcess(); WriteReport(success, complete, failure); if (_gcAllocatedRecorder.Valid) _gcAllocatedRecorder.Dispose(); Debug.Log(success ? "IxdeZa M2 soak completed." : "IxdeZa M2 soak failed: " + failure, this); if (quitDelay > 0f) StartCoroutine(QuitAfterDelay(success ? 0 : 1, quitDelay)); else Application.Quit(success ? 0 : 1); }
        private IEnumerator QuitAfterDelay(int exitCode, float seconds) { yield return new WaitForSecondsRealtime(seconds); Application.Quit(exitCode); }
        /// <summary>
        /// Process time has a floor of 1 ms, and soak time is clipped at the soak deadline. CPU
        /// percent is averaged over all cores; for example, 120 CPU seconds over 60 s on 4 cores
        /// gives 50%. Payload bytes per second use the whole process lifetime, not the soak.
        /// Counters come from the server or client side depending on role.
        /// </summary>
        private void WriteReport(bool success, bool complete, string failure) { double finished = Time.realtimeSinceStartupAsDouble; double processSeconds = Math.Max(0.001d, finished - _processStartedAt); double soakSeconds = _soakStartedAt <= 0d ? 0d : Math.Max(0d, Math.Min(finished, _soakDeadline) - _soakStartedAt); TimeSpan cpuSpan = _process == null ? TimeSpan.Zero : _process.TotalProcessorTime - _startCpu; var metrics = _replication?.Metrics ?? default; bool server = _options.Role == ServerRole; ulong sentMessages = server ? metrics.ServerSentMessages : metrics.ClientSentMessages; ulong receivedMessages = server ? metrics.ServerReceivedMessages : metrics.ClientReceivedMessages; ulong sentBytes = server ? metrics.ServerSentPayloadBytes : metrics.ClientSentPayloadBytes; ulong receivedBytes = server ? metrics.ServerReceivedPayloadBytes : metrics.ClientReceivedPayloadBytes; uint finalRevision = server ? (_host == null ? 0u : GetAuthoritativeRevision()) : GetClientRevision(); uint soakNetworkTicks = _soakStartedAt <= 0d || _networkManager == null ? 0u : _networkManager.TimeManager.LocalTick - _soakStartNetworkTick; double soakDenominator = Math.Max(0.001d, soakSeconds); var report = new IxdeZaSoakProcessReport { success = success, complete = complete, role = _options.Role, failure = failure ?? string.Empty, timestampUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), processId = _process?.Id ?? 0, port = _options.Port, configuredClients = _options.ExpectedClients, configuredDurationSeconds = _options.DurationSeconds, soakDurationSeconds = soakSeconds, processDurationSeconds = processSeconds, acceptedCommands = _acceptedCommands, rejectedCommands = _rejectedCommands, appliedDeltas = _appliedDeltas, revisionGaps = _revisionGaps, snapshotRepairs = _snapshotRepairs, reconnects = _reconnects, mismatchRejections = _mismatchRejections, finalRevision = finalRevision, finalContentHandle = _backend?.CurrentContentHandle ?? 0u, peakWorkingSetBytes = _peakWorkingSetBytes, peakManagedHeapBytes = _peakManagedHeapBytes, cpuSeconds = cpuSpan.TotalSeconds, averageCpuPercent = cpuSpan.TotalSeconds / processSeconds / Math.Max(1, Environment.ProcessorCount) * 100d, networkTicks = soakNetworkTicks, configuredTickRate = _networkManager?.TimeManager.TickRate ?? 0, networkTicksPerSecond = soakNetworkTicks / soakDenominator, allocationSamples = _allocationSamples, gcAllocatedBytes = _gcAllocatedBytes, peakGcAllocatedBytesPerFrame = _peakGcAllocatedBytesPerFrame, gcAllocatedBytesPerSecond = _gcAllocatedBytes / soakDenominator, protocolSentMessages = sentMessages, protocolReceivedMessages = receivedMessages, protocolSentPayloadBytes = sentBytes, protocolReceivedPayloadBytes = receivedBytes, protocolPayloadBytesPerSecond = (sentBytes + receivedBytes) / processSeconds }; string directory = Path.GetDirectoryName(_options.ReportPath); if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory); File.WriteAllText(_options.ReportPath, JsonUtility.ToJson(report, true), Encoding.UTF8); }
        /// <summary>
        /// Declares a single voxel whose hash is computed from its key text, and freezes the
        /// registry.
        /// </summary>
        private static FrozenContentRegistry BuildContent() { var builder = new ContentRegistryBuilder(); var key = ContentKey.Parse("ixdeza:m2_soak_voxel"); builder.Declare(new ContentDeclaration(key, ContentKind.Voxel, 1, Hash256.Compute(Encoding.UTF8.GetBytes(key.Value)))); return builder.BuildAndFreeze(); }
        /// <summary>
        /// Copies every argument except the last, which ComposeNetwork fills with the registry
        /// content hash, so the handshake differs from the real one in that one value.
        /// </summary>
        private static SessionCompatibility CreateMismatch(SessionCompatibility compatibility) => new SessionCompatibility(compatibility.Protocol, compatibility.GamePackId, compatibility.GamePackVersion, compatibility.PackSetHash, compatibility.MappingHash, Hash256.Compute(Encoding.UTF8.GetBytes("ixdeza:m2-intentional-mismatch")));

        private sealed partial class SoakVoxelBackend : IVoxelBackend
        {
            /// <summary>
            /// Holds one voxel value for one address, set from the initial content in the
            /// constructor.
            /// </summary>
            private readonly VoxelAddress _address; private VoxelValue _value;
            public SoakVoxelBackend(VoxelAddress address, ContentHandle initialContent) { _address = address; _value = new VoxelValue(initialContent); }
            public bool IsReady => true;
            /// <summary>
            /// An empty value reports handle 0, which SendNextCommand reads as "create next".
            /// </summary>
            public uint CurrentContentHandle => _value.IsEmpty ? 0u : _value.Content.Value;
            /// <summary>
            /// Always outputs the stored value, but returns true only for the configured address.
            /// </summary>
            public bool TryRead(VoxelAddress address, out VoxelValue value) { value = _value; return address.Equals(_address); }
        }

        private sealed class SoakProbeOptions
        {
            /// <summary>
            /// Defaults when no argument overrides them: two clients, localhost, port 7770, a
            /// 30-minute soak, 50 ms between edits, and a reconnect every 300 s.
            /// </summary>
            public int ExpectedClients = 2;
            public string Role, Address = "127.0.0.1", ReportPath; public ushort Port = 7770; public double DurationSeconds = 1800d, EditIntervalSeconds = .05d, ReconnectIntervalSeconds = 300d, StartupTimeoutSeconds = 180d; public bool MismatchFirst;
            private const string RolePrefix = "--ixdeza-network-soak-role="; private const string AddressPrefix = "--ixdeza-network-soak-address="; private const string PortPrefix = "--ixdeza-network-soak-port="; private const string DurationPrefix = "--ixdeza-network-soak-duration-seconds="; private const string EditIntervalPrefix = "--ixdeza-network-soak-edit-interval-ms="; private const string ReconnectIntervalPrefix = "--ixdeza-network-soak-reconnect-interval-seconds="; private const string StartupTimeoutPrefix = "--ixdeza-network-soak-startup-timeout-seconds="; private const string MismatchFirstPrefix = "--ixdeza-network-soak-mismatch-first="; private const string ReportPrefix = "--ixdeza-network-soak-report="; private const string ExpectedClientsPrefix = "--ixdeza-network-soak-expected-clients=";
            /// <summary>
            /// Returns false when the role argument is missing or invalid, and throws
            /// ArgumentException for malformed values. The edit interval is given in milliseconds,
            /// so 20 becomes 0.02 s. MismatchFirst defaults to true only for client-b. Without a
            /// report argument, the report goes under the persistent data path, named after the
            /// role.
            /// </summary>
            public static bool TryParse(string[] arguments, out IxdeZaMultiplayerSoakProbe.SoakProbeOptions options) { options = null; string role = Find(arguments, RolePrefix); if (!IsRole(role)) return false; var parsed = new IxdeZaMultiplayerSoakProbe.SoakProbeOptions { Role = role }; string address = Find(arguments, AddressPrefix); if (!string.IsNullOrWhiteSpace(address)) parsed.Address = address; string port = Find(arguments, PortPrefix); if (!string.IsNullOrEmpty(port) && (!ushort.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out parsed.Port) || parsed.Port == 0)) throw new ArgumentException("Invalid network soak port."); parsed.DurationSeconds = ParsePositive(arguments, DurationPrefix, parsed.DurationSeconds); parsed.EditIntervalSeconds = ParsePositive(arguments, EditIntervalPrefix, parsed.EditIntervalSeconds * 1000d) / 1000d; parsed.ReconnectIntervalSeconds = ParsePositive(arguments, ReconnectIntervalPrefix, parsed.ReconnectIntervalSeconds); parsed.StartupTimeoutSeconds = ParsePositive(arguments, StartupTimeoutPrefix, parsed.StartupTimeoutSeconds); parsed.ExpectedClients = ParseExpectedClients(arguments, ExpectedClientsPrefix, parsed.ExpectedClients); string mismatch = Find(arguments, MismatchFirstPrefix); parsed.MismatchFirst = !string.IsNullOrEmpty(mismatch) ? bool.Parse(mismatch) : role == ClientBRole; string report = Find(arguments, ReportPrefix); parsed.ReportPath = string.IsNullOrWhiteSpace(report) ? Path.Combine(Application.persistentDataPath, "IxdeZa", "M2", role + ".json") : Path.GetFullPath(report); options = parsed; return true; }
            /// <summary>
            /// A missing argument keeps the fallback. A value that does not parse, or is zero or
            /// negative, throws.
            /// </summary>
            private static double ParsePositive(string[] arguments, string prefix, double fallback) { string raw = Find(arguments, prefix); if (string.IsNullOrEmpty(raw)) return fallback; if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || value <= 0d) throw new ArgumentException("Invalid positive number for " + prefix); return value; }
            /// <summary>
            /// Accepts only plain digits between 2 and 8 inclusive.
            /// </summary>
            private static int ParseExpectedClients(string[] arguments, string prefix, int fallback) { string raw = Find(arguments, prefix); if (string.IsNullOrEmpty(raw)) return fallback; if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < 2 || value > 8) throw new ArgumentException("Expected clients must be between 2 and 8."); return value; }
            /// <summary>
            /// The first argument whose prefix matches wins. The prefix comparison ignores case,
            /// but the returned value keeps its original case.
            /// </summary>
            private static string Find(string[] arguments, string prefix) { foreach (string argument in arguments) if (argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return argument.Substring(prefix.Length); return null; }
            private static bool IsRole(string role) => role == ServerRole || IxdeZaMultiplayerSoakProbe.IsClientRole(role);
        }
    }
}
