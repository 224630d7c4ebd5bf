/*
 * Carries hitscan item commands from a client to the server's authority and returns the outcome.
 * Submit encodes a command with a fresh request ID and sends it. The server handler takes the
 * actor from the authenticator, never from the message. It advances the simulation to the server
 * tick, executes the command, publishes resulting state on a hit, and answers every non-zero
 * request with a result carrying the same ID. The client handler decodes results and raises
 * ClientCommandCompleted. InitializeServer wires the authority delegates, and InitializeClient
 * clears them, so a client-only instance answers commands with ServerUnavailable.
 */
using System;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using IxdeZa.Core.Application;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// FishNet submit/complete client with server-owned actor and tick resolution.
    /// The client supplies only deterministic intent, never actor identity or authority.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaHitscanReplication : MonoBehaviour
    {
        public event Action<EntityId, HitscanCommandDecision> ServerCommandCompleted;
        public event Action<ulong, IxdeZaHitscanResultBroadcast> ClientCommandCompleted;

        private NetworkManager _networkManager;
        private IxdeZaFishNetAuthenticator _authenticator;
        /// <summary>
        /// Starts at 1 because the server drops request ID 0.
        /// </summary>
        private ulong _nextRequestId = 1;
        private HitscanItemCommandHandler _serverHandler;
        private Action<EntityId> _prepareServerActor;
        private Func<ulong> _serverTick;
        private Action<ulong> _advanceServer;
        private Action _publishServerStateChanges;
        /// <summary>
        /// Prevents registering or unregistering the handlers twice across enable cycles.
        /// </summary>
        private bool _registered;

        public void InitializeServer(
            HitscanItemCommandHandler handler,
            IxdeZaFishNetAuthenticator authenticator,
            Action<EntityId> prepareActor,
            Func<ulong> serverTick,
            Action<ulong> advanceServer,
            Action publishServerStateChanges)
        {
            _serverHandler = handler ?? throw new ArgumentNullException(nameof(handler));
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _prepareServerActor = prepareActor ?? throw new ArgumentNullException(nameof(prepareActor));
            _serverTick = serverTick ?? throw new ArgumentNullException(nameof(serverTick));
            _advanceServer = advanceServer ?? throw new ArgumentNullException(nameof(advanceServer));
            _publishServerStateChanges = publishServerStateChanges ?? throw new ArgumentNullException(nameof(publishServerStateChanges));
        }

        public void InitializeClient(IxdeZaFishNetAuthenticator authenticator)
        {
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _serverHandler = null;
            _prepareServerActor = null;
            _serverTick = null;
            _advanceServer = null;
            _publishServerStateChanges = null;
        }

        /// <summary>
        /// Returns the ID that the matching ClientCommandCompleted will carry. IDs count up from 1;
        /// after ulong.MaxValue the counter wraps to 0, and further submits throw.
        /// </summary>
        public ulong Submit(HitscanItemCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            if (_networkManager == null || !_networkManager.IsClientStarted)
            {
                throw new InvalidOperationException("A connected FishNet client is required.");
            }
            if (_nextRequestId == 0)
            {
                throw new OverflowException("Hitscan request ID space is exhausted.");
            }
            var requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(
                IxdeZaHitscanWireCodec.ToWire(requestId, command),
                Channel.Reliable);
            return requestId;
        }

        private void Awake()
        {
            _networkManager = GetComponent<NetworkManager>();
        }

        private void OnEnable()
        {
            if (_networkManager == null)
            {
                _networkManager = GetComponent<NetworkManager>();
            }
            RegisterHandlers();
        }

        private void OnDisable()
        {
            UnregisterHandlers();
        }

        private void RegisterHandlers()
        {
            if (_registered || _networkManager == null)
            {
                return;
            }
            // FishNet delivers commands only from connections that completed the handshake;
            // results are received on the client side.
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaHitscanCommandBroadcast>(OnServerCommand, requireAuthentication: true);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaHitscanResultBroadcast>(OnClientResult);
            _registered = true;
        }

        private void UnregisterHandlers()
        {
            if (!_registered || _networkManager == null)
            {
                return;
            }
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaHitscanCommandBroadcast>(OnServerCommand);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaHitscanResultBroadcast>(OnClientResult);
            _registered = false;
        }

        private void OnServerCommand(
            NetworkConnection connection,
            IxdeZaHitscanCommandBroadcast wire,
            Channel channel)
        {
            // A zero request ID is logged and dropped without any result broadcast.
            if (wire.RequestId == 0)
            {
                Debug.LogWarning("IxdeZa hitscan command was rejected: request ID must be non-zero.", this);
                return;
            }

            // transport is reassigned before each stage, so an exception reports the stage that
            // failed. An exception from FromWire leaves Malformed, while one from the tick,
            // advance, prepare or execute calls leaves ServerUnavailable.
            var transport = IxdeZaHitscanTransportStatus.ServerUnavailable;
            HitscanCommandDecision decision = null;
            string detail = string.Empty;
            EntityId actorId = default;
            try
            {
                if (_serverHandler == null || _serverTick == null || _advanceServer == null || _prepareServerActor == null || _publishServerStateChanges == null)
                {
                    transport = IxdeZaHitscanTransportStatus.ServerUnavailable;
                    throw new InvalidOperationException("Hitscan authority is unavailable.");
                }
                if (_authenticator == null || !_authenticator.TryGetActor(connection, out var rawActor))
                {
                    transport = IxdeZaHitscanTransportStatus.Unauthenticated;
                    throw new InvalidOperationException("Authenticated hitscan actor mapping is unavailable.");
                }
                actorId = new EntityId(rawActor);

                // Malformed formats and out-of-range scalar values are integration rejections.
                transport = IxdeZaHitscanTransportStatus.Malformed;
                var command = IxdeZaHitscanWireCodec.FromWire(wire);

                transport = IxdeZaHitscanTransportStatus.ServerUnavailable;
                // The tick is read once, and the same value drives both the advance and the
                // execution.
                var tick = _serverTick();
                _advanceServer(tick);
                _prepareServerActor(actorId);
                // The actor ID in the context comes from the authenticator mapping, not from the
                // wire data.
                decision = _serverHandler.Execute(
                    wire.RequestId,
                    new WorldCommandContext(actorId.Value, true),
                    command,
                    tick);
                // A decision without a Shot leaves transport as ServerUnavailable, but the
                // decision is still non-null and is passed to observers and to the result encoder.
                if (decision.Shot == null)
                {
                    throw new InvalidOperationException("Hitscan authority returned no decision.");
                }
                transport = IxdeZaHitscanTransportStatus.Accepted;
            }
            catch (Exception exception)
            {
                detail = exception.Message;
                Debug.LogWarning("IxdeZa hitscan command was rejected: " + exception.Message, this);
            }

            // Inventory and world state are published only for hits. Publication failures are
            // logged without changing transport, so the client still sees Accepted.
            if (decision?.Shot?.Status == HitscanItemStatus.Hit)
            {
                try
                {
                    _networkManager.ServerManager.Broadcast(
                        connection,
                        IxdeZaInventoryReplication.ToWire(decision.Shot.Inventory),
                        requireAuthentication: true);
                    _publishServerStateChanges();
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("IxdeZa hitscan state publication failed after commit: " + exception.Message, this);
                }
            }
            // Observers run only when an actor was resolved and a decision exists. Their
            // exceptions are logged, so the result broadcast below still goes out.
            if (actorId.IsValid && decision != null)
            {
                try
                {
                    ServerCommandCompleted?.Invoke(actorId, decision);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("Hitscan completion observer failed: " + exception.Message, this);
                }
            }
            // Each non-zero request gets one result carrying the transport status, the decision
            // (possibly null), and any exception message as detail.
            _networkManager.ServerManager.Broadcast(
                connection,
                IxdeZaHitscanWireCodec.ToWire(wire.RequestId, transport, decision, detail),
                requireAuthentication: true);
        }

        private void OnClientResult(
            IxdeZaHitscanResultBroadcast wire,
            Channel channel)
        {
            try
            {
                // A result that fails to decode is logged, and ClientCommandCompleted is not
                // raised for its request ID.
                var result = IxdeZaHitscanWireCodec.FromWire(wire);
                ClientCommandCompleted?.Invoke(wire.RequestId, result);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("IxdeZa hitscan result was rejected: " + exception.Message, this);
            }
        }
    }
}
