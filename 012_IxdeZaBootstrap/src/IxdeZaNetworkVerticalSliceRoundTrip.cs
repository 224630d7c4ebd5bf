/*
 * Runs a scripted break, pickup and place round trip across three processes: one server and two
 * clients, each started with a role argument. The server drives a phase machine and sends control
 * broadcasts to the clients that have registered. Client A submits each command through the
 * composition root and reports its outcome. Both clients answer state queries with snapshots of
 * their local voxel, drop and inventory view. The server moves to the next step only when its
 * authoritative state and both clients' snapshots for the current query sequence match that step's
 * expected values. Each role writes a JSON report and quits with exit code 0 on success or 1 on
 * failure, all within one shared deadline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Drives and validates the production voxel-to-inventory round trip across
    /// a FishNet server and two clients. The probe submits commands
    /// only through the composed game services, never by mutating authorities or
    /// destroying authoritative world state from the client.
    /// </summary>
    public sealed class IxdeZaNetworkVerticalSliceProbe : MonoBehaviour
    {
        /// <summary>
        /// Action codes carried from server to clients in the control broadcast. Client A echoes 1
        /// to 3 back in its command statuses. Zero never names an action, so _pendingClientAction
        /// uses it to mean that nothing is pending.
        /// </summary>
        private const byte ControlBreak = 1;
        private const byte ControlPickup = 2;
        private const byte ControlPlace = 3;
        private const byte ControlQuery = 4;
        private const byte ControlComplete = 5;
        private const byte ControlAbort = 6;
        /// <summary>
        /// Status kinds on client-to-server broadcasts. A role's registration must arrive before
        /// the server accepts command or state statuses from it.
        /// </summary>
        private const byte StatusRegistration = 1;
        private const byte StatusCommand = 2;
        private const byte StatusState = 3;
        /// <summary>
        /// Role strings compared ordinally. The command-line value is lowercased before it is
        /// checked against them.
        /// </summary>
        private const string ServerRole = "server";
        private const string ClientARole = "client-a";
        private const string ClientBRole = "client-b";

        /// <summary>
        /// Immutable options parsed from the process command line, each read from an argument of
        /// the form prefix=value.
        /// </summary>
        private sealed class VerticalSliceProbeOptions
        {
            private const string RolePrefix = "--ixdeza-network-vertical-slice-role=";
            private const string ReportPrefix = "--ixdeza-network-vertical-slice-report=";
            private const string TimeoutPrefix = "--ixdeza-network-vertical-slice-timeout-seconds=";

            private VerticalSliceProbeOptions(string role, string reportPath, double timeoutSeconds)
            {
                Role = role;
                ReportPath = reportPath;
                TimeoutSeconds = timeoutSeconds;
            }

            public string Role { get; }
            public string ReportPath { get; }
            public double TimeoutSeconds { get; }

            /// <summary>
            /// Returns false only when the role argument is absent or blank, which means the probe
            /// is not installed at all. A role that is present but unknown, a missing report path,
            /// or a bad timeout throws instead. For example, a timeout of "30" yields 30 seconds,
            /// an absent timeout yields the 180 default, and "5" or "abc" throws.
            /// </summary>
            public static bool TryParse(string[] arguments, out VerticalSliceProbeOptions options)
            {
                options = null;
                string role = GetArgument(arguments, RolePrefix);
                if (string.IsNullOrWhiteSpace(role))
                {
                    return false;
                }

                // Lowercasing lets "Server" or "CLIENT-A" match the lowercase role constants.
                role = role.ToLowerInvariant();
                if (role != ServerRole && role != ClientARole && role != ClientBRole)
                {
                    throw new ArgumentException(
                        "Vertical-slice role must be server, client-a, or client-b.");
                }

                string report = GetArgument(arguments, ReportPrefix);
                if (string.IsNullOrWhiteSpace(report))
                {
                    throw new ArgumentException("Vertical-slice report path is required.");
                }

                double timeout = 180.0;
                string rawTimeout = GetArgument(arguments, TimeoutPrefix);
                if (!string.IsNullOrWhiteSpace(rawTimeout))
                {
                    // The invariant culture makes "12.5" parse the same on every machine locale.
                    if (!double.TryParse(
                            rawTimeout,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out timeout) || timeout < 10.0)
                    {
                        throw new ArgumentException(
                            "Vertical-slice timeout must be at least 10 seconds.");
                    }
                }

                options = new VerticalSliceProbeOptions(role, report, timeout);
                return true;
            }

            /// <summary>
            /// Scans in order and returns the text after the first argument that starts with the
            /// prefix. The '=' belongs to the prefix, so it is not part of the value. When nothing
            /// matches it returns an empty string, which callers treat as missing.
            /// </summary>
            private static string GetArgument(string[] arguments, string prefix)
            {
                for (int i = 0; i < arguments.Length; i++)
                {
                    string value = arguments[i];
                    if (value.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        return value.Substring(prefix.Length);
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Command phases wait for client A's command status, delivered through OnServerStatus.
        /// State phases poll both clients from Update until validation passes.
        /// </summary>
        private enum ServerPhase
        {
            WaitingForClients,
            WaitingForBreakCommand,
            WaitingForBreakState,
            WaitingForPickupCommand,
            WaitingForPickupState,
            WaitingForPlaceCommand,
            WaitingForPlaceState,
        }

        /// <summary>
        /// Maps each role to the connection from its latest registration. Later statuses under that
        /// role are accepted only from the same ClientId.
        /// </summary>
        private readonly Dictionary<string, NetworkConnection> _connections =
            new Dictionary<string, NetworkConnection>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the latest state snapshot per role for the current query sequence. It is cleared
        /// whenever a new query starts.
        /// </summary>
        private readonly Dictionary<string, IxdeZaVerticalSliceStatusBroadcast> _states =
            new Dictionary<string, IxdeZaVerticalSliceStatusBroadcast>(StringComparer.Ordinal);

        private VerticalSliceProbeOptions _options;
        private IxdeZaNetworkCompositionRoot _root;
        private NetworkManager _networkManager;
        private IxdeZaNetworkVerticalSliceReport _report;
        private ServerPhase _serverPhase;
        /// <summary>
        /// On the server this is chosen in BeginBreak and copied into every control broadcast. On
        /// clients it is overwritten from each received control, so both sides read the same voxel.
        /// </summary>
        private VoxelAddress _targetAddress;
        private EntityId _dropEntity;
        /// <summary>
        /// Incremented once per state query. State replies that carry any other sequence are
        /// dropped, so stale replies from an earlier phase never satisfy a later validation.
        /// </summary>
        private uint _querySequence;
        /// <summary>
        /// The action client A has submitted and is waiting to hear back about.
        /// </summary>
        private byte _pendingClientAction;
        private double _startedAt;
        /// <summary>
        /// Absolute real-time limit, computed once in Start from the configured timeout.
        /// </summary>
        private double _deadline;
        /// <summary>
        /// Earliest real time at which the server may resend state queries.
        /// </summary>
        private double _nextQueryAt;
        private bool _registeredHandlers;
        private bool _registrationSent;
        /// <summary>
        /// One-way latch set by every completion path. It guarantees a single report write and
        /// makes later callbacks no-ops.
        /// </summary>
        private bool _finishing;

        /// <summary>
        /// Runs once after the first scene loads. Without a role argument TryParse returns false
        /// and nothing is created. DontDestroyOnLoad keeps the probe alive across later scene
        /// loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (!VerticalSliceProbeOptions.TryParse(
                    Environment.GetCommandLineArgs(),
                    out VerticalSliceProbeOptions options))
            {
                return;
            }

            // Disable the object while attaching so the component cannot receive
            // a completed Awake and an early Start before its options exist.
            GameObject host = new GameObject("IxdeZa Network Vertical Slice Probe");
            host.SetActive(false);
            DontDestroyOnLoad(host);
            IxdeZaNetworkVerticalSliceProbe probe =
                host.AddComponent<IxdeZaNetworkVerticalSliceProbe>();
            probe._options = options;
            host.SetActive(true);
        }

        /// <summary>
        /// The deadline is measured from here on the real-time clock, so Time.timeScale does not
        /// stretch it. The report's identity fields are filled before anything can fail, so a
        /// failure report still names its role and process.
        /// </summary>
        private void Start()
        {
            _startedAt = Time.realtimeSinceStartupAsDouble;
            _deadline = _startedAt + _options.TimeoutSeconds;
            _report = new IxdeZaNetworkVerticalSliceReport
            {
                role = _options.Role,
                processId = System.Diagnostics.Process.GetCurrentProcess().Id,
                timestampUtc =
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            };
            StartCoroutine(InitializeProbe());
        }

        /// <summary>
        /// Polls once per frame until the composition root exists and reports ready, then binds to
        /// it. Update does nothing while _root is null, so no phase logic runs before this
        /// finishes. There is no yield between assigning _root and registering handlers, so the
        /// next Update never finds _root set with handlers missing.
        /// </summary>
        private IEnumerator InitializeProbe()
        {
            while (IxdeZaNetworkCompositionRoot.Instance == null ||
                   !IxdeZaNetworkCompositionRoot.Instance.IsReady)
            {
                // Update checks the deadline only after _root is set, so this loop enforces the
                // deadline while waiting.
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
            if (_networkManager == null)
            {
                Fail("Production network manager is unavailable.");
                yield break;
            }

            if (_options.Role == ServerRole)
            {
                // The process's network role must agree with the probe role. Otherwise the probe
                // would drive or answer from the wrong side.
                if (!_root.IsServer)
                {
                    Fail("Probe server requires the production server role.");
                    yield break;
                }

                // The true argument is FishNet's requireAuthentication flag, so only statuses from
                // authenticated clients reach OnServerStatus.
                _networkManager.ServerManager.RegisterBroadcast<IxdeZaVerticalSliceStatusBroadcast>(
                    OnServerStatus,
                    true);
                _serverPhase = ServerPhase.WaitingForClients;
            }
            else
            {
                if (_root.IsServer)
                {
                    Fail("Probe client requires the production client role.");
                    yield break;
                }

                _networkManager.ClientManager.RegisterBroadcast<
                    IxdeZaVerticalSliceControlBroadcast>(OnClientControl);
                // Both clients subscribe, but only one with a nonzero _pendingClientAction
                // forwards a result. In practice that is client A, the only client sent commands.
                _root.ClientCommandCompleted += OnClientCommandCompleted;
            }

            _registeredHandlers = true;
        }

        private void Update()
        {
            if (_finishing || _root == null)
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            if (now >= _deadline)
            {
                // On clients _serverPhase is never assigned, so it stays at its default of
                // WaitingForClients in this message.
                Fail("Vertical-slice probe timeout expired in phase " + _serverPhase + ".");
                return;
            }

            if (_options.Role == ServerRole)
            {
                UpdateServer(now);
            }
            else
            {
                UpdateClient();
            }
        }

        /// <summary>
        /// Runs every frame on clients. It records a fully replicated, visible drop when one is
        /// seen, then sends registration exactly once.
        /// </summary>
        private void UpdateClient()
        {
            // Needs exactly one replicated drop, one active view and one resolved view at the same
            // time, the same condition CaptureClientStatus uses.
            if (_root.Drops != null && _root.Drops.Count == 1 &&
                _root.ActiveDropViewCount == 1 && _root.ResolvedDropViewCount == 1)
            {
                _report.observedReplicatedDrop = true;
            }

            if (_registrationSent || !_root.HasConnectedSession ||
                _root.ClientInventory == null)
            {
                return;
            }

            // Registration is deliberately delayed until the client inventory
            // snapshot exists.
            _report.actorId = _root.ClientActorId;
            // Registration carries action 0 and sequence 0. The server reads only its role and its
            // connection.
            SendClientStatus(
                StatusRegistration,
                0,
                0,
                true,
                string.Empty,
                WorldCommandStatus.Applied);
            _registrationSent = true;
        }

        /// <summary>
        /// The command phases have no case here. They advance only when HandleClientCommandStatus
        /// receives client A's result. Each state phase validates every frame and resends queries
        /// at most every half second until validation passes.
        /// </summary>
        private void UpdateServer(double now)
        {
            switch (_serverPhase)
            {
                case ServerPhase.WaitingForClients:
                    if (!_connections.ContainsKey(ClientARole) ||
                        !_connections.ContainsKey(ClientBRole))
                    {
                        return;
                    }

                    // Both roles must have registered, because every later step sends to a
                    // registered connection and the break goes to client A.
                    BeginBreak();
                    break;

                case ServerPhase.WaitingForBreakState:
                    if (TryValidateBreakState())
                    {
                        BeginPickup();
                    }
                    else
                    {
                        QueryClientsWhenDue(now);
                    }
                    break;

                case ServerPhase.WaitingForPickupState:
                    if (TryValidatePickupState())
                    {
                        BeginPlace();
                    }
                    else
                    {
                        QueryClientsWhenDue(now);
                    }
                    break;

                case ServerPhase.WaitingForPlaceState:
                    if (TryValidatePlaceState())
                    {
                        CompleteServer();
                    }
                    else
                    {
                        QueryClientsWhenDue(now);
                    }
                    break;
            }
        }

        /// <summary>
        /// Chooses the target voxel and checks it really holds SampleVoxel content. It records the
        /// address and the chunk revision as the baseline for every later check, then asks client A
        /// to break it.
        /// </summary>
        private void BeginBreak()
        {
            if (!_root.TryFindSampleVoxel(out VoxelChunk chunk, out int localIndex) ||
                !_root.TryGetAddress(chunk, localIndex, out _targetAddress))
            {
                Fail("No generated SampleVoxel was found for the network vertical slice.");
                return;
            }

            if (!_root.TryReadVoxel(_targetAddress, out VoxelValue voxel) ||
                voxel.Content != _root.SampleVoxelContent)
            {
                Fail("The selected server voxel is not the expected SampleVoxel content.");
                return;
            }

            // The drop set must start empty, so the later check for exactly one drop can only be
            // met by this break.
            if (_root.Drops.Count != 0)
            {
                Fail("The authoritative drop set was not empty before the break command.");
                return;
            }

            _report.chunkX = _targetAddress.Chunk.X;
            _report.chunkY = _targetAddress.Chunk.Y;
            _report.chunkZ = _targetAddress.Chunk.Z;
            _report.localIndex = _targetAddress.LocalIndex;
            // Later expectations derive from this value. For example, with 7 here, break and
            // pickup expect 8 and place expects 9.
            _report.initialRevision = _root.GetChunkRevision(_targetAddress);
            SendControl(
                ClientARole,
                ControlBreak,
                0,
                EntityId.Invalid,
                true,
                string.Empty);
            _serverPhase = ServerPhase.WaitingForBreakCommand;
        }

        private void BeginPickup()
        {
            // Takes the first authoritative drop and sends its entity id, so client A picks up the
            // same entity the server validated.
            if (!_root.TryGetFirstDrop(out DroppedItemSnapshot drop))
            {
                Fail("Authoritative break state has no drop to pick up.");
                return;
            }

            _dropEntity = drop.Entity;
            SendControl(
                ClientARole,
                ControlPickup,
                0,
                _dropEntity,
                true,
                string.Empty);
            _serverPhase = ServerPhase.WaitingForPickupCommand;
        }

        /// <summary>
        /// Sends place for the same _targetAddress that was broken, with no entity.
        /// </summary>
        private void BeginPlace()
        {
            SendControl(
                ClientARole,
                ControlPlace,
                0,
                EntityId.Invalid,
                true,
                string.Empty);
            _serverPhase = ServerPhase.WaitingForPlaceCommand;
        }

        /// <summary>
        /// Clears old snapshots and bumps the sequence, so only replies to this query can count.
        /// Throwing on wrap keeps the query sequence from ever being 0. Resetting _nextQueryAt
        /// makes the first query go out immediately instead of waiting for the throttle.
        /// </summary>
        private void BeginStateQuery(ServerPhase nextPhase)
        {
            _states.Clear();
            _querySequence++;
            if (_querySequence == 0)
            {
                throw new OverflowException("Vertical-slice query sequence exhausted.");
            }

            _serverPhase = nextPhase;
            _nextQueryAt = 0.0;
            QueryClientsWhenDue(Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>
        /// Sends the current sequence to both clients. Their replies arrive asynchronously into
        /// _states through OnServerStatus. For example, a query at t=12.0 sets the next allowed
        /// time to 12.5, so an Update at 12.3 sends nothing.
        /// </summary>
        private void QueryClientsWhenDue(double now)
        {
            if (now < _nextQueryAt)
            {
                return;
            }

            SendControl(
                ClientARole,
                ControlQuery,
                _querySequence,
                EntityId.Invalid,
                true,
                string.Empty);
            SendControl(
                ClientBRole,
                ControlQuery,
                _querySequence,
                EntityId.Invalid,
                true,
                string.Empty);
            _nextQueryAt = now + 0.5;
        }

        /// <summary>
        /// After a break the server must show revision initial+1, an empty voxel (content 0) and
        /// one drop. Each client must match the revision and empty voxel, report one drop, one
        /// active view and one resolved view, and report zero items.
        /// </summary>
        private bool TryValidateBreakState()
        {
            if (!TryGetClientStates(out var clientA, out var clientB))
            {
                return false;
            }

            // checked makes an initial revision of uint.MaxValue throw instead of wrapping to 0.
            uint expectedRevision = checked(_report.initialRevision + 1U);
            bool serverStateMatches;
            // An unreadable server voxel counts as not yet matching, so polling continues until
            // the deadline.
            if (!TryReadServerState(out uint serverRevision, out uint serverContent, out int serverDrops))
            {
                return false;
            }

            serverStateMatches = serverRevision == expectedRevision &&
                serverContent == 0 && serverDrops == 1;

            bool clientsMatch =
                IsClientState(clientA, expectedRevision, 0, 1, 1, 1, 0) &&
                IsClientState(clientB, expectedRevision, 0, 1, 1, 1, 0);
            if (!serverStateMatches || !clientsMatch)
            {
                return false;
            }

            // Set here because both clients have just reported a single resolved drop view.
            _report.observedReplicatedDrop = true;
            return true;
        }

        /// <summary>
        /// Pickup leaves the chunk unchanged, so the revision stays at initial+1. The drop must be
        /// gone on every side. Client A's actor must hold exactly one sample item in the server
        /// inventory and on client A, while client B reports zero.
        /// </summary>
        private bool TryValidatePickupState()
        {
            if (!TryGetClientStates(out var clientA, out var clientB))
            {
                return false;
            }

            uint expectedRevision = checked(_report.initialRevision + 1U);
            bool serverStateMatches;
            if (!TryReadServerState(out uint serverRevision, out uint serverContent, out int serverDrops))
            {
                return false;
            }

            // The actor id comes from client A's own reported status. The server inventory is
            // checked for the actor client A says it controls.
            ushort serverQuantity = GetServerItemQuantity(clientA.ActorId);
            serverStateMatches = serverRevision == expectedRevision &&
                serverContent == 0 && serverDrops == 0 && serverQuantity == 1;

            bool clientsMatch =
                IsClientState(clientA, expectedRevision, 0, 0, 0, 0, 1) &&
                IsClientState(clientB, expectedRevision, 0, 0, 0, 0, 0);
            return serverStateMatches && clientsMatch;
        }

        /// <summary>
        /// Place must write the chunk again, giving revision initial+2. It must restore the
        /// SampleVoxel content value and use up the picked-up item. For example, with initial
        /// revision 7 the expected revision is 9.
        /// </summary>
        private bool TryValidatePlaceState()
        {
            if (!TryGetClientStates(out var clientA, out var clientB))
            {
                return false;
            }

            uint expectedRevision = checked(_report.initialRevision + 2U);
            uint expectedContent = _root.SampleVoxelContent.Value;
            bool serverStateMatches;
            if (!TryReadServerState(out uint serverRevision, out uint serverContent, out int serverDrops))
            {
                return false;
            }

            ushort serverQuantity = GetServerItemQuantity(clientA.ActorId);
            serverStateMatches = serverRevision == expectedRevision &&
                serverContent == expectedContent &&
                serverDrops == 0 &&
                serverQuantity == 0;

            bool clientsMatch =
                IsClientState(clientA, expectedRevision, expectedContent, 0, 0, 0, 0) &&
                IsClientState(clientB, expectedRevision, expectedContent, 0, 0, 0, 0);
            return serverStateMatches && clientsMatch;
        }

        /// <summary>
        /// True only when both clients have a stored snapshot for the current query sequence. One
        /// missing reply keeps the phase waiting.
        /// </summary>
        private bool TryGetClientStates(
            out IxdeZaVerticalSliceStatusBroadcast clientA,
            out IxdeZaVerticalSliceStatusBroadcast clientB)
        {
            clientA = default;
            clientB = default;
            if (!_states.TryGetValue(ClientARole, out clientA) ||
                !_states.TryGetValue(ClientBRole, out clientB))
            {
                return false;
            }

            return clientA.Sequence == _querySequence &&
                clientB.Sequence == _querySequence;
        }

        /// <summary>
        /// Exact equality on all six fields. A client one revision behind, or still showing a drop
        /// view, fails and is queried again.
        /// </summary>
        private static bool IsClientState(
            IxdeZaVerticalSliceStatusBroadcast state,
            uint revision,
            uint content,
            int drops,
            int dropViews,
            int resolvedDropViews,
            ushort itemQuantity)
        {
            return state.ChunkRevision == revision &&
                state.VoxelContent == content &&
                state.DropCount == drops &&
                state.DropViewCount == dropViews &&
                state.ResolvedDropViewCount == resolvedDropViews &&
                state.ItemQuantity == itemQuantity;
        }

        /// <summary>
        /// Content 0 stands for an empty voxel, which the validations compare against. Returns
        /// false only when the voxel cannot be read. Revision and drop count are filled in even
        /// then.
        /// </summary>
        private bool TryReadServerState(
            out uint revision,
            out uint content,
            out int drops)
        {
            revision = _root.GetChunkRevision(_targetAddress);
            drops = _root.Drops.Count;
            content = 0;
            if (!_root.TryReadVoxel(_targetAddress, out VoxelValue voxel))
            {
                return false;
            }

            if (!voxel.IsEmpty)
            {
                content = voxel.Content.Value;
            }

            return true;
        }

        /// <summary>
        /// Sums every slot holding SampleItemContent, so an item split across stacks still counts.
        /// For example, two slots with one each give 2. Returns 0 when there is no inventory
        /// authority or the actor has no inventory. The checked cast throws if the sum exceeds
        /// ushort.MaxValue.
        /// </summary>
        private ushort GetServerItemQuantity(ulong actorId)
        {
            if (_root.ServerInventoryAuthority == null ||
                !_root.ServerInventoryAuthority.TryGetInventory(
                    actorId,
                    out InventorySnapshot snapshot))
            {
                return 0;
            }

            ushort quantity = 0;
            for (int i = 0; i < snapshot.SlotCount; i++)
            {
                ItemStack stack = snapshot.GetSlot(i);
                if (stack.Item == _root.SampleItemContent)
                {
                    quantity = checked((ushort)(quantity + stack.Quantity));
                }
            }

            return quantity;
        }

        /// <summary>
        /// Filters incoming statuses in order. Nothing is accepted after finishing or from an
        /// unknown role. Registration binds the role to its connection. Any other kind must come
        /// from the registered connection's ClientId. Command statuses are taken only from client
        /// A. State statuses are kept only for the current query sequence.
        /// </summary>
        private void OnServerStatus(
            NetworkConnection connection,
            IxdeZaVerticalSliceStatusBroadcast status,
            Channel channel)
        {
            if (_finishing || connection == null ||
                (status.Role != ClientARole && status.Role != ClientBRole))
            {
                return;
            }

            if (status.Kind == StatusRegistration)
            {
                // A repeated registration replaces the earlier connection. Statuses from the old
                // ClientId are then ignored.
                _connections[status.Role] = connection;
                return;
            }

            if (!_connections.TryGetValue(status.Role, out NetworkConnection expected) ||
                expected.ClientId != connection.ClientId)
            {
                return;
            }

            if (status.Kind == StatusCommand && status.Role == ClientARole)
            {
                HandleClientCommandStatus(status);
                return;
            }

            if (status.Kind == StatusState && status.Sequence == _querySequence)
            {
                _states[status.Role] = status;
            }
        }

        /// <summary>
        /// Any rejected or failed command ends the whole run. A success advances only if its action
        /// matches the phase waiting for it. For example, a second break success arriving after
        /// pickup was sent is ignored.
        /// </summary>
        private void HandleClientCommandStatus(IxdeZaVerticalSliceStatusBroadcast status)
        {
            if (!status.Success ||
                status.CommandStatus != (int)WorldCommandStatus.Applied)
            {
                Fail("Client A command failed: " + status.Message);
                return;
            }

            if (_serverPhase == ServerPhase.WaitingForBreakCommand &&
                status.Action == ControlBreak)
            {
                _report.breakAccepted = true;
                BeginStateQuery(ServerPhase.WaitingForBreakState);
            }
            else if (_serverPhase == ServerPhase.WaitingForPickupCommand &&
                     status.Action == ControlPickup)
            {
                _report.pickupAccepted = true;
                BeginStateQuery(ServerPhase.WaitingForPickupState);
            }
            else if (_serverPhase == ServerPhase.WaitingForPlaceCommand &&
                     status.Action == ControlPlace)
            {
                _report.placeAccepted = true;
                BeginStateQuery(ServerPhase.WaitingForPlaceState);
            }
        }

        /// <summary>
        /// Every control overwrites _targetAddress with the server's coordinates, so commands,
        /// query replies and the final report all read the voxel the server chose. A query is
        /// answered at once with a state snapshot echoing its sequence. Complete and Abort end the
        /// client. Other actions are submitted and answered later through OnClientCommandCompleted.
        /// </summary>
        private void OnClientControl(
            IxdeZaVerticalSliceControlBroadcast control,
            Channel channel)
        {
            if (_finishing)
            {
                return;
            }

            _targetAddress = new VoxelAddress(
                new ChunkCoord(control.ChunkX, control.ChunkY, control.ChunkZ),
                control.LocalIndex);
            if (control.Action == ControlQuery)
            {
                SendClientStatus(
                    StatusState,
                    control.Action,
                    control.Sequence,
                    true,
                    string.Empty,
                    WorldCommandStatus.Applied);
                return;
            }

            if (control.Action == ControlComplete)
            {
                CompleteClient(control.Success, control.Message);
                return;
            }

            if (control.Action == ControlAbort)
            {
                CompleteClient(false, control.Message);
                return;
            }

            // Recorded before submitting, so OnClientCommandCompleted can pair the result with
            // this action.
            _pendingClientAction = control.Action;
            bool submitted;
            if (control.Action == ControlBreak)
            {
                submitted = _root.TryBreak(_targetAddress);
            }
            else if (control.Action == ControlPickup)
            {
                // The drop id travels as its raw value and is wrapped back into an EntityId here.
                submitted = _root.TryPickup(new EntityId(control.DropEntity));
            }
            else if (control.Action == ControlPlace)
            {
                submitted = _root.TryPlace(_targetAddress);
            }
            else
            {
                submitted = false;
            }

            // A submission refused on the spot is reported as Rejected with the root's status
            // message. The server then fails the run.
            if (!submitted)
            {
                // Clearing the pending action first stops a later completion event from sending a
                // second status for the same action.
                byte completedAction = _pendingClientAction;
                _pendingClientAction = 0;
                SendClientStatus(
                    StatusCommand,
                    completedAction,
                    0,
                    false,
                    _root.StatusMessage,
                    WorldCommandStatus.Rejected);
            }
        }

        /// <summary>
        /// Ignored when nothing is pending, as on client B. It turns the command result into a
        /// command status, and success means exactly Applied.
        /// </summary>
        private void OnClientCommandCompleted(
            ulong requestId,
            WorldCommandStatus status,
            string message)
        {
            if (_pendingClientAction == 0)
            {
                return;
            }

            byte completedAction = _pendingClientAction;
            _pendingClientAction = 0;
            SendClientStatus(
                StatusCommand,
                completedAction,
                0,
                status == WorldCommandStatus.Applied,
                message,
                status);
        }

        /// <summary>
        /// Targets one registered role. An unregistered role fails the run. Each control carries
        /// the current target address, even a query or completion, because clients overwrite their
        /// own address from it.
        /// </summary>
        private void SendControl(
            string role,
            byte action,
            uint sequence,
            EntityId dropEntity,
            bool success,
            string message)
        {
            if (!_connections.TryGetValue(role, out NetworkConnection connection))
            {
                Fail("Missing registered connection for " + role + ".");
                return;
            }

            // The true argument is FishNet's requireAuthentication flag. The reliable channel
            // keeps action and status messages from being lost.
            _networkManager.ServerManager.Broadcast(
                connection,
                new IxdeZaVerticalSliceControlBroadcast
                {
                    Action = action,
                    Sequence = sequence,
                    ChunkX = _targetAddress.Chunk.X,
                    ChunkY = _targetAddress.Chunk.Y,
                    ChunkZ = _targetAddress.Chunk.Z,
                    LocalIndex = _targetAddress.LocalIndex,
                    DropEntity = dropEntity.Value,
                    Success = success,
                    Message = message ?? string.Empty,
                },
                true,
                Channel.Reliable);
        }

        /// <summary>
        /// Builds a fresh snapshot of the local view at send time and broadcasts it to the server
        /// on the reliable channel.
        /// </summary>
        private void SendClientStatus(
            byte kind,
            byte action,
            uint sequence,
            bool success,
            string message,
            WorldCommandStatus commandStatus)
        {
            IxdeZaVerticalSliceStatusBroadcast status =
                CaptureClientStatus(
                    kind,
                    action,
                    sequence,
                    success,
                    message,
                    commandStatus);
            _networkManager.ClientManager.Broadcast(status, Channel.Reliable);
        }

        /// <summary>
        /// Reads this client's own view of the target voxel and its drops, views and inventory. A
        /// negative LocalIndex skips the voxel read, leaving revision and content at 0. Content
        /// stays 0 for an empty voxel, matching the server's encoding. When the root is missing,
        /// every field falls back to zero.
        /// </summary>
        private IxdeZaVerticalSliceStatusBroadcast CaptureClientStatus(
            byte kind,
            byte action,
            uint sequence,
            bool success,
            string message,
            WorldCommandStatus commandStatus)
        {
            uint revision = 0;
            uint content = 0;
            if (_root != null && _targetAddress.LocalIndex >= 0)
            {
                revision = _root.GetChunkRevision(_targetAddress);
                if (_root.TryReadVoxel(_targetAddress, out VoxelValue voxel) &&
                    !voxel.IsEmpty)
                {
                    content = voxel.Content.Value;
                }
            }

            var inventory = _root == null ? null : _root.ClientInventory;
            // Records an observed replicated drop under the same condition UpdateClient uses, so a
            // drop seen only at the moment of a reply still counts.
            if (_root != null && _root.Drops != null && _root.Drops.Count == 1 &&
                _root.ActiveDropViewCount == 1 && _root.ResolvedDropViewCount == 1)
            {
                _report.observedReplicatedDrop = true;
            }

            return new IxdeZaVerticalSliceStatusBroadcast
            {
                Kind = kind,
                Action = action,
                Sequence = sequence,
                Role = _options.Role,
                Success = success,
                Message = message ?? string.Empty,
                CommandStatus = (int)commandStatus,
                ActorId = _root == null ? 0UL : _root.ClientActorId,
                ChunkRevision = revision,
                VoxelContent = content,
                DropCount = _root == null || _root.Drops == null ? 0 : _root.Drops.Count,
                DropViewCount = _root == null ? 0 : _root.ActiveDropViewCount,
                ResolvedDropViewCount = _root == null ? 0 : _root.ResolvedDropViewCount,
                ItemQuantity = _root == null ? (ushort)0 : _root.GetClientItemQuantity(),
                InventoryRevision = inventory == null ? 0U : inventory.Revision,
            };
        }

        /// <summary>
        /// Captures the final server view before telling the clients to finish. Quitting happens
        /// only after QuitAfterDelay's real-time wait.
        /// </summary>
        private void CompleteServer()
        {
            if (_finishing)
            {
                return;
            }

            _finishing = true;
            _report.success = true;
            _report.complete = true;
            CaptureFinalServerReport();
            SendControl(ClientARole, ControlComplete, _querySequence, EntityId.Invalid, true, string.Empty);
            SendControl(ClientBRole, ControlComplete, _querySequence, EntityId.Invalid, true, string.Empty);
            WriteReport();
            StartCoroutine(QuitAfterDelay(0));
        }

        /// <summary>
        /// A client only marks itself complete when the server reported success. The failure text
        /// is kept only on failure, and the exit code follows the outcome.
        /// </summary>
        private void CompleteClient(bool success, string message)
        {
            if (_finishing)
            {
                return;
            }

            _finishing = true;
            _report.success = success;
            _report.complete = success;
            _report.failure = success ? string.Empty : (message ?? string.Empty);
            CaptureFinalClientReport();
            WriteReport();
            StartCoroutine(QuitAfterDelay(success ? 0 : 1));
        }

        /// <summary>
        /// Terminal failure for any role, guarded by the _finishing latch. Because of the latch, a
        /// nested Fail raised while aborting returns at once. The server also records its view and
        /// tells any registered clients to abort. A client with a root records its local view.
        /// </summary>
        private void Fail(string message)
        {
            if (_finishing)
            {
                return;
            }

            _finishing = true;
            _report.success = false;
            _report.complete = false;
            _report.failure = message ?? string.Empty;
            if (_root != null && _root.IsServer)
            {
                CaptureFinalServerReport();
                BroadcastAbort(_report.failure);
            }
            else if (_root != null)
            {
                CaptureFinalClientReport();
            }

            WriteReport();
            Debug.LogError(
                "IXDEZA_NETWORK_VERTICAL_SLICE FAIL role=" +
                _options.Role + " reason=" + _report.failure,
                this);
            StartCoroutine(QuitAfterDelay(1));
        }

        /// <summary>
        /// Sends only to roles already registered, so SendControl never reaches its
        /// missing-connection failure from here.
        /// </summary>
        private void BroadcastAbort(string message)
        {
            if (_connections.ContainsKey(ClientARole))
            {
                SendControl(
                    ClientARole,
                    ControlAbort,
                    _querySequence,
                    EntityId.Invalid,
                    false,
                    message);
            }
            if (_connections.ContainsKey(ClientBRole))
            {
                SendControl(
                    ClientBRole,
                    ControlAbort,
                    _querySequence,
                    EntityId.Invalid,
                    false,
                    message);
            }
        }

        /// <summary>
        /// The actor id comes from client A's last stored state and is 0 if none arrived.
        /// finalVoxelContent is assigned only when the voxel is readable and not empty.
        /// </summary>
        private void CaptureFinalServerReport()
        {
            _report.actorId = _states.TryGetValue(ClientARole, out var clientA)
                ? clientA.ActorId
                : 0UL;
            if (_root == null)
            {
                return;
            }

            _report.finalRevision = _root.GetChunkRevision(_targetAddress);
            if (_root.TryReadVoxel(_targetAddress, out VoxelValue voxel) && !voxel.IsEmpty)
            {
                _report.finalVoxelContent = voxel.Content.Value;
            }
            _report.finalDropCount = _root.Drops == null ? 0 : _root.Drops.Count;
            _report.finalItemQuantity = GetServerItemQuantity(_report.actorId);
        }

        /// <summary>
        /// A client records the target address itself, because on clients only controls set it and
        /// BeginBreak writes it only into the server's report.
        /// </summary>
        private void CaptureFinalClientReport()
        {
            if (_root == null)
            {
                return;
            }

            _report.actorId = _root.ClientActorId;
            _report.chunkX = _targetAddress.Chunk.X;
            _report.chunkY = _targetAddress.Chunk.Y;
            _report.chunkZ = _targetAddress.Chunk.Z;
            _report.localIndex = _targetAddress.LocalIndex;
            _report.finalRevision = _root.GetChunkRevision(_targetAddress);
            if (_root.TryReadVoxel(_targetAddress, out VoxelValue voxel) && !voxel.IsEmpty)
            {
                _report.finalVoxelContent = voxel.Content.Value;
            }
            _report.finalDropCount = _root.Drops == null ? 0 : _root.Drops.Count;
            _report.finalDropViewCount = _root.ActiveDropViewCount;
            _report.finalResolvedDropViewCount = _root.ResolvedDropViewCount;
            _report.finalItemQuantity = _root.GetClientItemQuantity();
            _report.finalInventoryRevision = _root.ClientInventory == null
                ? 0U
                : _root.ClientInventory.Revision;
        }

        /// <summary>
        /// Resolves a relative report path against the process's current directory and creates
        /// missing directories. It then overwrites the file with indented JSON. PASS is logged only
        /// for successful reports, because Fail logs its own error line.
        /// </summary>
        private void WriteReport()
        {
            _report.elapsedSeconds = Time.realtimeSinceStartupAsDouble - _startedAt;
            string fullPath = Path.GetFullPath(_options.ReportPath);
            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(fullPath, JsonUtility.ToJson(_report, true));
            if (_report.success)
            {
                Debug.Log(
                    "IXDEZA_NETWORK_VERTICAL_SLICE PASS role=" + _options.Role,
                    this);
            }
        }

        /// <summary>
        /// Waits 0.75 seconds on the real-time clock, unaffected by timeScale, before quitting. In
        /// the Unity editor Application.Quit has no effect.
        /// </summary>
        private IEnumerator QuitAfterDelay(int exitCode)
        {
            yield return new WaitForSecondsRealtime(0.75f);
            Application.Quit(exitCode);
        }

        /// <summary>
        /// Unregisters only what InitializeProbe registered. It does nothing if initialization
        /// never got that far or the network manager is gone.
        /// </summary>
        private void OnDestroy()
        {
            if (!_registeredHandlers || _networkManager == null)
            {
                return;
            }

            if (_options.Role == ServerRole)
            {
                _networkManager.ServerManager.UnregisterBroadcast<
                    IxdeZaVerticalSliceStatusBroadcast>(OnServerStatus);
            }
            else
            {
                _networkManager.ClientManager.UnregisterBroadcast<
                    IxdeZaVerticalSliceControlBroadcast>(OnClientControl);
                if (_root != null)
                {
                    _root.ClientCommandCompleted -= OnClientCommandCompleted;
                }
            }
        }
    }
}
