/*
 * Bridges FishNet broadcasts to dimension-scoped voxel replication on both the server and the
 * client. On the server, incoming command and snapshot-request broadcasts go through the server
 * route, which resolves the sending actor and executes against the router. Each result goes back
 * to the sender, and accepted deltas fan out to per-recipient connections. On the client, Submit
 * and RequestSnapshotRepair stamp the Gate's active scope onto outgoing messages. Incoming
 * admission, result, delta and snapshot broadcasts are checked against that same Gate before any
 * event fires. One of the InitializeServer overloads or InitializeClient must run before traffic
 * arrives: server handlers return early while no route is set, and client delta and snapshot paths
 * reject while replication is null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Application;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// FishNet transport for voxel replication with active dimension scope on wire.
    ///
    /// Client: commands, deltas, snapshots, and command results carry explicit scope.
    /// Ingress is gated by <see cref="DimensionClientScopeGate"/> — only active-scope
    /// traffic reaches replication; stale old-dimension results are dropped without
    /// surfacing as active-scope failures.
    ///
    /// Server: commands execute through <see cref="IxdeZaDimensionVoxelServerRoute"/>;
    /// deltas fan out only to actors whose router scope matches the initiating dimension.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaDimensionVoxelReplication : MonoBehaviour
    {
        /// <summary>
        /// Looked up on the same GameObject in Awake, and again in OnEnable if still null. While it
        /// is null, handler registration is skipped, the client send methods throw, and AdmitClient
        /// returns without sending.
        /// </summary>
        private global::FishNet.Managing.NetworkManager _networkManager;
        /// <summary>
        /// Starts at 1, so request ID 0 is never issued. Submit post-increments it. If it wraps to
        /// 0 after ulong.MaxValue, further submits throw instead of reusing IDs.
        /// </summary>
        private ulong _nextRequestId = 1;
        /// <summary>
        /// Stays null until an InitializeServer overload runs. Both server handlers ignore incoming
        /// broadcasts while it is null.
        /// </summary>
        private IxdeZaDimensionVoxelServerRoute _serverRoute;
        private ChunkReplicationClient _clientReplication;
        /// <summary>
        /// Only the authenticator-based InitializeServer sets this. With the route-only overload it
        /// stays null, and ServerCommandCompleted then reports a default EntityId.
        /// </summary>
        private IxdeZaFishNetAuthenticator _authenticator;
        /// <summary>
        /// Keeps repeated OnEnable/OnDisable cycles from registering or unregistering the handlers
        /// twice.
        /// </summary>
        private bool _registered;

        /// <summary>Active client scope gate. Suspended/closed scope drops ingress until reopened.</summary>
        public DimensionClientScopeGate Gate { get; private set; } = new();

        /// <summary>Server command completion after authoritative execution.</summary>
        public event Action<EntityId, ulong, WorldCommandResult> ServerCommandCompleted;

        /// <summary>
        /// Raised only for results whose wire scope the Gate accepts. The ulong is the ID that
        /// Submit returned for that command.
        /// </summary>
        public event Action<ulong, WorldCommandStatus, string> ClientCommandCompleted;
        /// <summary>
        /// Raised only after ChunkReplicationClient has applied an accepted delta, carrying the
        /// delta's chunk and the apply status.
        /// </summary>
        public event Action<ChunkCoord, DeltaApplyStatus> DeltaProcessed;
        /// <summary>
        /// Raised only after an accepted snapshot has been applied, with the snapshot's chunk and
        /// the apply status.
        /// </summary>
        public event Action<ChunkCoord, SnapshotApplyStatus> SnapshotProcessed;

        /// <summary>
        /// Fired when the client opens ingress for an admitted scope. Consumers should clear
        /// stale voxel work from prior scopes, replay admission state, and request repair.
        /// </summary>
        public event Action<DimensionRouteScope> ClientScopeActivated;

        /// <summary>
        /// Server sends scoped admission for welcome, travel, or replay. Client activates the gate
        /// only inside this window so stale in-flight broadcasts cannot race authentication.
        /// </summary>
        public void AdmitClient(global::FishNet.Connection.NetworkConnection connection, DimensionRouteScope scope)
        {
            // Argument checks come before the server-started check, so bad arguments throw even
            // when no server is running.
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (!scope.IsValid)
            {
                throw new ArgumentException("A valid route scope is required.", nameof(scope));
            }

            // Returns silently on a client-only instance or before the server has started; no
            // admission is sent in that case.
            if (_networkManager == null || !_networkManager.IsServerStarted)
            {
                return;
            }

            var admission = new DimensionAdmissionBroadcast
            {
                Scope = IxdeZaDimensionWireCodec.ToWire(scope)
            };

            // Sent only to this connection on the reliable channel, with the authentication
            // requirement off. The client handler decodes the scope and activates its Gate with
            // it.
            _networkManager.ServerManager.Broadcast(connection, admission, false, global::FishNet.Transporting.Channel.Reliable);
        }

        /// <summary>
        /// Server initialization with authenticator-backed actor / connection resolution.
        /// </summary>
        public void InitializeServer(
            ServerDimensionRouter router,
            IxdeZaFishNetAuthenticator authenticator,
            ServerDimensionContextRegistry registry = null)
        {
            if (router == null)
            {
                throw new ArgumentNullException(nameof(router));
            }

            if (authenticator == null)
            {
                throw new ArgumentNullException(nameof(authenticator));
            }

            _authenticator = authenticator;
            // The actor resolver returns null for connections the authenticator does not know.
            // ExecuteCommand and TryHandleSnapshotRequest treat null or actor 0 as
            // unauthenticated.
            _serverRoute = new IxdeZaDimensionVoxelServerRoute(
                router,
                conn => authenticator.TryGetActor(conn, out ulong actor) ? actor : null,
                actor =>
                {
                    // Maps the actor back to a FishNet client ID. If either this lookup or the
                    // connection lookup fails, the resolver returns null, and PrepareDeltaFanout
                    // skips that recipient.
                    if (!authenticator.TryGetClientIdForActor(actor.Value, out int clientId))
                    {
                        return null;
                    }

                    // Reads _networkManager when the delegate is called, not when it is created,
                    // so it works even if initialization ran before Awake.
                    return _networkManager != null && _networkManager.ServerManager.Clients.TryGetValue(clientId, out var conn)
                        ? conn
                        : null;
                },
                registry);
        }

        /// <summary>Advanced server wiring with explicit resolution delegates.</summary>
        public void InitializeServer(IxdeZaDimensionVoxelServerRoute route)
        {
            // This overload leaves _authenticator untouched, so actor IDs in
            // ServerCommandCompleted come only from a previously set authenticator, if any.
            _serverRoute = route ?? throw new ArgumentNullException(nameof(route));
        }

        /// <summary>
        /// Client initialization with manual gate control (tests / orchestrated admission).
        /// </summary>
        public void InitializeClient(ChunkReplicationClient replication, DimensionClientScopeGate gate = null)
        {
            _clientReplication = replication ?? throw new ArgumentNullException(nameof(replication));
            // When no gate is passed, the current Gate is kept, so existing subscribers and any
            // already-activated scope stay in place.
            if (gate != null)
            {
                Gate = gate;
            }
        }

        private void Awake()
        {
            _networkManager = GetComponent<global::FishNet.Managing.NetworkManager>();
        }

        private void OnEnable()
        {
            if (_networkManager == null)
            {
                _networkManager = GetComponent<global::FishNet.Managing.NetworkManager>();
            }

            // Registers the server and the client handlers together, whichever side is actually
            // running.
            RegisterHandlers();
        }

        private void OnDisable()
        {
            UnregisterHandlers();
        }

        /// <summary>Submits work under the current active client scope.</summary>
        public ulong Submit(VoxelEditCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // Checks run in the order gate, client connection, ID space, so a failed check never
            // consumes a request ID.
            if (!Gate.IsActive)
            {
                throw new InvalidOperationException("Dimension scope gate is suspended or inactive.");
            }

            if (_networkManager == null || !_networkManager.IsClientStarted)
            {
                throw new InvalidOperationException("A connected FishNet client is required.");
            }

            if (_nextRequestId == 0)
            {
                throw new OverflowException("Voxel request ID space is exhausted.");
            }

            // Example: on a fresh component the first call returns 1 and leaves 2 as the next ID.
            ulong requestId = _nextRequestId++;
            // The command is tagged with the scope active at send time. Its result is delivered
            // only if the Gate still accepts that scope when the result arrives.
            DimensionScopedVoxelCommandBroadcast wire = IxdeZaDimensionWireCodec.ToWire(
                Gate.ActiveScope,
                requestId,
                command);
            _networkManager.ClientManager.Broadcast(wire, global::FishNet.Transporting.Channel.Reliable);
            return requestId;
        }

        /// <summary>Requests repair for a chunk under the active scope.</summary>
        public void RequestSnapshotRepair(ChunkCoord chunk, uint knownRevision)
        {
            if (!Gate.IsActive)
            {
                throw new InvalidOperationException("Dimension scope gate is suspended or inactive.");
            }

            if (_networkManager == null || !_networkManager.IsClientStarted)
            {
                throw new InvalidOperationException("A connected FishNet client is required.");
            }

            // knownRevision travels on the wire. The server route answers with the chunk's current
            // revision from its snapshot cache, or with a fresh capture.
            DimensionScopedChunkSnapshotRequestBroadcast wire = IxdeZaDimensionWireCodec.ToWireSnapshotRequest(
                Gate.ActiveScope,
                chunk,
                knownRevision);
            _networkManager.ClientManager.Broadcast(wire, global::FishNet.Transporting.Channel.Reliable);
        }

        private void RegisterHandlers()
        {
            if (_registered || _networkManager == null)
            {
                return;
            }

            // Both server handlers are registered with FishNet's requireAuthentication flag set.
            // Broadcasts from unauthenticated connections therefore never reach them.
            _networkManager.ServerManager.RegisterBroadcast<DimensionScopedVoxelCommandBroadcast>(OnServerVoxelCommand, true);
            _networkManager.ServerManager.RegisterBroadcast<DimensionScopedChunkSnapshotRequestBroadcast>(OnServerSnapshotRequest, true);
            _networkManager.ClientManager.RegisterBroadcast<DimensionAdmissionBroadcast>(OnClientDimensionAdmission);
            _networkManager.ClientManager.RegisterBroadcast<DimensionScopedVoxelCommandResultBroadcast>(OnClientCommandResult);
            _networkManager.ClientManager.RegisterBroadcast<DimensionScopedVoxelDeltaBroadcast>(OnClientVoxelDelta);
            _networkManager.ClientManager.RegisterBroadcast<DimensionScopedChunkSnapshotBroadcast>(OnClientSnapshot);
            _registered = true;
        }

        private void UnregisterHandlers()
        {
            if (!_registered || _networkManager == null)
            {
                return;
            }

            // Removes the same six handlers that RegisterHandlers added, then clears the flag so a
            // later OnEnable can register them again.
            _networkManager.ServerManager.UnregisterBroadcast<DimensionScopedVoxelCommandBroadcast>(OnServerVoxelCommand);
            _networkManager.ServerManager.UnregisterBroadcast<DimensionScopedChunkSnapshotRequestBroadcast>(OnServerSnapshotRequest);
            _networkManager.ClientManager.UnregisterBroadcast<DimensionAdmissionBroadcast>(OnClientDimensionAdmission);
            _networkManager.ClientManager.UnregisterBroadcast<DimensionScopedVoxelCommandResultBroadcast>(OnClientCommandResult);
            _networkManager.ClientManager.UnregisterBroadcast<DimensionScopedVoxelDeltaBroadcast>(OnClientVoxelDelta);
            _networkManager.ClientManager.UnregisterBroadcast<DimensionScopedChunkSnapshotBroadcast>(OnClientSnapshot);
            _registered = false;
        }

        private void OnServerVoxelCommand(
            global::FishNet.Connection.NetworkConnection connection,
            DimensionScopedVoxelCommandBroadcast wire,
            global::FishNet.Transporting.Channel channel)
        {
            if (_serverRoute == null)
            {
                return;
            }

            // For a null or unauthenticated connection, this returns a rejection with a default
            // (invalid) scope and the wire's own request ID.
            WorldCommandResult result = _serverRoute.ExecuteCommand(
                connection,
                wire,
                out DimensionRouteScope executingScope,
                out ulong requestId);

            // The actor is resolved a second time just for the event. If there is no authenticator
            // or no match, a default EntityId is reported.
            EntityId actorId = _authenticator != null && _authenticator.TryGetActor(connection, out ulong actor)
                ? new EntityId(actor)
                : default;
            ServerCommandCompleted?.Invoke(actorId, requestId, result);

            // When execution never got a valid scope, the wire's own scope is echoed back. This
            // lets the sender's Gate still match the rejection to its active scope.
            DimensionScopedVoxelCommandResultBroadcast outWire = IxdeZaDimensionWireCodec.ToWire(
                executingScope.IsValid ? executingScope : IxdeZaDimensionWireCodec.FromWire(wire.Scope),
                requestId,
                result);
            // The result is returned to the sender whether or not it was accepted, before any
            // fanout.
            _networkManager.ServerManager.Broadcast(
                connection,
                outWire,
                false,
                global::FishNet.Transporting.Channel.Reliable);

            // Fanout happens only for accepted results that produced deltas under a valid
            // executing scope.
            if (!result.IsAccepted || result.VoxelDeltas.Count == 0 || !executingScope.IsValid)
            {
                return;
            }

            for (var i = 0; i < result.VoxelDeltas.Count; i++)
            {
                IxdeZa.Core.World.VoxelDelta delta = result.VoxelDeltas[i];
                // The two lists are parallel: fanout[r] goes to recipients[r]. Each message
                // carries that recipient's own scope within the initiating dimension.
                IReadOnlyList<DimensionScopedVoxelDeltaBroadcast> fanout = _serverRoute.PrepareDeltaFanout(
                    executingScope,
                    delta,
                    out var recipients);

                for (var r = 0; r < fanout.Count; r++)
                {
                    _networkManager.ServerManager.Broadcast(
                        recipients[r],
                        fanout[r],
                        false,
                        global::FishNet.Transporting.Channel.Reliable);
                }
            }
        }

        private void OnServerSnapshotRequest(
            global::FishNet.Connection.NetworkConnection connection,
            DimensionScopedChunkSnapshotRequestBroadcast wire,
            global::FishNet.Transporting.Channel channel)
        {
            if (_serverRoute == null)
            {
                return;
            }

            // The request is answered only when the actor's current scope equals the wire scope
            // and the dimension context exists. Otherwise nothing is sent back.
            if (_serverRoute.TryHandleSnapshotRequest(connection, wire, out DimensionScopedChunkSnapshotBroadcast response))
            {
                _networkManager.ServerManager.Broadcast(
                    connection,
                    response,
                    false,
                    global::FishNet.Transporting.Channel.Reliable);
            }
        }

        private void OnClientDimensionAdmission(
            DimensionAdmissionBroadcast wire,
            global::FishNet.Transporting.Channel channel)
        {
            try
            {
                // Decoding and activation sit inside the try. A malformed admission is logged, and
                // ClientScopeActivated is not raised.
                var scope = IxdeZaDimensionWireCodec.FromWire(wire.Scope);
                // The Gate is activated before the event, so subscribers already see the new scope
                // as active when they clear stale work or request repair.
                Gate.Activate(scope);
                ClientScopeActivated?.Invoke(scope);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[IxdeZaDimensionVoxelReplication] Rejected malformed dimension admission broadcast: {ex.Message}");
            }
        }

        private void OnClientCommandResult(
            DimensionScopedVoxelCommandResultBroadcast wire,
            global::FishNet.Transporting.Channel channel)
        {
            // Results are dropped silently when the Gate is inactive, the wire fails to decode, or
            // the scope does not match.
            if (IxdeZaDimensionVoxelClientRoute.TryReceiveCommandResult(Gate, wire, out ulong requestId, out WorldCommandResult result))
            {
                ClientCommandCompleted?.Invoke(requestId, result.Status, result.Message);
            }
        }

        private void OnClientVoxelDelta(
            DimensionScopedVoxelDeltaBroadcast wire,
            global::FishNet.Transporting.Channel channel)
        {
            if (IxdeZaDimensionVoxelClientRoute.TryReceiveDelta(Gate, _clientReplication, wire, out DeltaApplyStatus status))
            {
                // The wire is decoded a second time only to read the chunk coordinate. This line
                // is reached only after TryReceiveDelta has decoded it successfully.
                IxdeZa.Core.World.VoxelDelta delta = IxdeZaDimensionWireCodec.FromWire(wire).Item2;
                DeltaProcessed?.Invoke(delta.Chunk, status);
            }
        }

        private void OnClientSnapshot(
            DimensionScopedChunkSnapshotBroadcast wire,
            global::FishNet.Transporting.Channel channel)
        {
            if (IxdeZaDimensionVoxelClientRoute.TryReceiveSnapshot(Gate, _clientReplication, wire, out SnapshotApplyStatus status))
            {
                // As with deltas, the snapshot is re-decoded only for its chunk coordinate, after
                // TryReceiveSnapshot has already accepted and applied it.
                IxdeZa.Core.Network.ChunkSnapshotEnvelope envelope =
                    IxdeZaDimensionWireCodec.FromWire(wire).Item2;
                SnapshotProcessed?.Invoke(envelope.Chunk, status);
            }
        }
    }
}
