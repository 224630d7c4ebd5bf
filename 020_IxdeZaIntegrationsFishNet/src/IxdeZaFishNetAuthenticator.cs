/*
 * Gates each FishNet connection on a compatibility handshake and binds accepted connections to a
 * server-side actor ID and a resume token. When the local client starts, it sends a hello with its
 * compatibility and any stored resume token. The server validates the hello, resumes or allocates
 * an actor, replies, and then reports the authentication result to FishNet. Token and actor maps
 * keyed by ClientId are filled on acceptance and cleared when the remote connection stops, at
 * which point the token is reported to the resume store. Compatibility comes from Configure, or
 * otherwise from the serialized fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Authenticating;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Blocking FishNet authenticator for IxdeZa session compatibility.
    /// Core semantics remain in World.Core; this component only maps FishNet lifecycle.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaFishNetAuthenticator : Authenticator
    {
        [SerializeField] private ushort protocolMajor = 2;
        [SerializeField] private ushort protocolMinor;
        [SerializeField] private string gamePackId = "ixdeza:foundation";
        [SerializeField] private string gamePackVersion = "1.0.0";
        [SerializeField] private string packSetHash;
        [SerializeField] private string mappingHash;
        [SerializeField] private string contentHash;
        /// <summary>
        /// Passed to the resume store, together with the current FishNet tick, whenever a hello
        /// carries a resume token.
        /// </summary>
        [SerializeField] private uint reconnectGraceTicks = 1200;

        private readonly SessionResumeStore _resumeStore = new SessionResumeStore();
        /// <summary>
        /// Both maps are keyed by FishNet ClientId and hold entries only for connections whose
        /// hello was accepted.
        /// </summary>
        private readonly Dictionary<int, string> _tokenByConnection = new Dictionary<int, string>();
        private readonly Dictionary<int, ulong> _actorByConnection = new Dictionary<int, ulong>();
        private SessionCompatibility _compatibility;
        /// <summary>
        /// Client side: sent in the next hello and replaced by the token the server returns on
        /// acceptance. An empty value makes the server allocate a new actor.
        /// </summary>
        private string _clientResumeToken = string.Empty;
        /// <summary>
        /// Built-in actor counter, used only when no server allocator is configured. It starts at
        /// 1, and 0 is never returned.
        /// </summary>
        private ulong _nextActorId = 1UL;
        private Func<ulong> _serverActorAllocator;

        public override event Action<NetworkConnection, bool> OnAuthenticationResult;
        public event Action<HandshakeDecision> OnClientHandshakeCompleted;
        public event Action<ulong, string> OnClientSessionAccepted;
        public event Action<NetworkConnection, ulong> OnServerSessionAccepted;
        public event Action<NetworkConnection, ulong> OnServerSessionEnded;

        /// <summary>
        /// Applies authored, resolved session identity at the FishNet boundary before simulation starts.
        /// </summary>
        public void Configure(SessionCompatibility compatibility, string resumeToken = null)
        {
            // Setting this before InitializeOnce stops InitializeOnce from parsing the serialized
            // fields. A later call still replaces what outgoing hellos and server validation use.
            _compatibility = compatibility ?? throw new ArgumentNullException(nameof(compatibility));
            _clientResumeToken = resumeToken ?? string.Empty;
            protocolMajor = compatibility.Protocol.Major;
            protocolMinor = compatibility.Protocol.Minor;
            gamePackId = compatibility.GamePackId.Value;
            gamePackVersion = compatibility.GamePackVersion.ToString();
            packSetHash = compatibility.PackSetHash.ToString();
            mappingHash = compatibility.MappingHash.ToString();
            contentHash = compatibility.ContentHash.ToString();
        }

        /// <summary>
        /// Routes accepted sessions through the server's gameplay hierarchy instead of
        /// allowing authentication to create direct world actors.
        /// </summary>
        public void ConfigureServerActorAllocator(Func<ulong> allocator)
        {
            // Once this is set, every new, non-resumed actor ID comes from this delegate, and a
            // returned 0 is treated as a failure.
            _serverActorAllocator = allocator ?? throw new ArgumentNullException(nameof(allocator));
        }

        public bool TryGetActor(NetworkConnection connection, out ulong actorId)
        {
            actorId = 0UL;
            // A null connection, or one without an accepted hello, yields false with actorId 0.
            return connection != null && _actorByConnection.TryGetValue(connection.ClientId, out actorId);
        }

        public bool TryGetClientIdForActor(ulong actorId, out int clientId)
        {
            // Linear scan over accepted connections that returns the first match; clientId is -1
            // when nothing matches.
            foreach (var pair in _actorByConnection)
            {
                if (pair.Value == actorId)
                {
                    clientId = pair.Key;
                    return true;
                }
            }
            clientId = -1;
            return false;
        }

        public override void InitializeOnce(NetworkManager networkManager)
        {
            base.InitializeOnce(networkManager);
            // Preserve explicitly authored identity for runtime-created components.
            _compatibility = _compatibility ?? ParseSerializedCompatibility();
            // Client and server hooks are both registered, so one component serves either role
            // depending on which side starts.
            NetworkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
            NetworkManager.ServerManager.OnRemoteConnectionState += OnServerConnectionState;
            NetworkManager.ServerManager.RegisterBroadcast<IxdeZaHelloBroadcast>(OnHello, requireAuthentication: false);
            NetworkManager.ClientManager.RegisterBroadcast<IxdeZaHandshakeResponseBroadcast>(OnHandshakeResponse);
        }

        private void OnDestroy()
        {
            // Skips unsubscribing when InitializeOnce never ran, since nothing was registered.
            if (!Initialized || NetworkManager == null)
            {
                return;
            }
            NetworkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
            NetworkManager.ServerManager.OnRemoteConnectionState -= OnServerConnectionState;
            NetworkManager.ServerManager.UnregisterBroadcast<IxdeZaHelloBroadcast>(OnHello);
            NetworkManager.ClientManager.UnregisterBroadcast<IxdeZaHandshakeResponseBroadcast>(OnHandshakeResponse);
        }

        private void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            // Only the transition to Started sends a hello; every other local state is ignored.
            if (args.ConnectionState != LocalConnectionState.Started)
            {
                return;
            }
            NetworkManager.ClientManager.Broadcast(
                ToWire(new SessionHello(_compatibility, _clientResumeToken)),
                Channel.Reliable);
        }

        private void OnHello(
            NetworkConnection connection,
            IxdeZaHelloBroadcast wire,
            Channel channel)
        {
            if (connection.IsAuthenticated)
            {
                // Setup broadcasts are unauthenticated by requirement, so reject repeats
                // explicitly rather than inheriting FishNet's partial-setup connection state.
                connection.Disconnect(immediately: true);
                return;
            }
            HandshakeDecision decision;
            try
            {
                var hello = FromWire(wire);
                decision = SessionHandshakeValidator.Validate(_compatibility, hello);
            }
            catch (Exception exception)
            {
                // Malformed content hashes cross a wire trust boundary; translate exceptions
                // into an explicit rejection instead of routing them to FishNet networking.
                decision = HandshakeDecision.Reject(HandshakeRejectionCode.MalformedHello, exception.Message);
            }
            ulong actorId = 0UL;
            string token = string.Empty;
            // A valid hello that carries a resume token must match a session the store can resume.
            // Without a token, a fresh actor and a new 32-hex-digit token are created and
            // registered.
            if (decision.Accepted)
            {
                if (!string.IsNullOrEmpty(wire.ResumeToken))
                {
                    if (!_resumeStore.TryResume(wire.ResumeToken, NetworkManager.TimeManager.Tick, reconnectGraceTicks, out actorId))
                    {
                        decision = HandshakeDecision.Reject(
                            HandshakeRejectionCode.ResumeNotFound,
                            "Resume token is unknown, active or expired.");
                    }
                    else
                    {
                        token = wire.ResumeToken;
                    }
                }
                else
                {
                    // AllocateActorId throws when the configured allocator returns 0 or the
                    // built-in counter is exhausted.
                    actorId = AllocateActorId();
                    token = Guid.NewGuid().ToString("N");
                    _resumeStore.Register(actorId, token);
                }
            }
            // The mappings are written before the response and the authentication result, so
            // TryGetActor already works inside OnServerSessionAccepted handlers.
            if (decision.Accepted)
            {
                _tokenByConnection[connection.ClientId] = token;
                _actorByConnection[connection.ClientId] = actorId;
            }
            // The reply is sent before FishNet learns the outcome, with requireAuthentication
            // false because the connection is not authenticated yet. A validation rejection
            // carries actor 0 and an empty token, and a failed resume carries an empty token.
            NetworkManager.ServerManager.Broadcast(
                connection,
                new IxdeZaHandshakeResponseBroadcast
                {
                    Accepted = decision.Accepted,
                    RejectionCode = (int)decision.Rejection,
                    Message = decision.Message,
                    ActorId = actorId,
                    ResumeToken = token
                },
                requireAuthentication: false,
                Channel.Reliable);
            if (decision.Accepted)
            {
                // FishNet is told about the success first, and session listeners are notified
                // after it.
                OnAuthenticationResult?.Invoke(connection, true);
                OnServerSessionAccepted?.Invoke(connection, actorId);
                return;
            }
            // Allow the rejection broadcast to reach the client before FishNet tears
            // down the connection. Immediate disconnect can otherwise discard it.
            StartCoroutine(CompleteRejectedAuthentication(connection));
        }

        private IEnumerator CompleteRejectedAuthentication(NetworkConnection connection)
        {
            // A realtime wait keeps the delay independent of Time.timeScale.
            yield return new WaitForSecondsRealtime(0.25f);
            // If the connection has already closed in the meantime, no failure result is reported.
            if (connection != null && connection.IsActive)
            {
                OnAuthenticationResult?.Invoke(connection, false);
            }
        }

        private void OnHandshakeResponse(IxdeZaHandshakeResponseBroadcast response, Channel channel)
        {
            // Client side: rebuilds the decision from the wire fields, casting the integer code
            // back to HandshakeRejectionCode.
            var decision = response.Accepted
                ? HandshakeDecision.Accept()
                : HandshakeDecision.Reject((HandshakeRejectionCode)response.RejectionCode, response.Message);
            if (response.Accepted)
            {
                // Storing the token makes this client's next hello, for example after a reconnect,
                // ask to resume the same actor. OnClientSessionAccepted is raised before
                // OnClientHandshakeCompleted.
                _clientResumeToken = response.ResumeToken ?? string.Empty;
                OnClientSessionAccepted?.Invoke(response.ActorId, _clientResumeToken);
            }
            OnClientHandshakeCompleted?.Invoke(decision);
        }

        private void OnServerConnectionState(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            if (args.ConnectionState != RemoteConnectionState.Stopped)
            {
                return;
            }
            // Session-ended fires only for connections with an accepted hello. It fires before the
            // actor mapping is removed, so handlers can still call TryGetActor.
            if (_actorByConnection.TryGetValue(connection.ClientId, out var actorId))
            {
                OnServerSessionEnded?.Invoke(connection, actorId);
            }
            if (_tokenByConnection.TryGetValue(connection.ClientId, out var token))
            {
                _tokenByConnection.Remove(connection.ClientId);
                // The resume store receives the disconnect tick. A later TryResume is given the
                // tick of the new hello along with reconnectGraceTicks.
                _resumeStore.Disconnect(token, NetworkManager.TimeManager.Tick);
            }
            _actorByConnection.Remove(connection.ClientId);
        }

        private SessionCompatibility ParseSerializedCompatibility()
        {
            // Used only when no compatibility was set through Configure before InitializeOnce.
            return new SessionCompatibility(
                new NetworkProtocolVersion(protocolMajor, protocolMinor),
                ContentKey.Parse(gamePackId),
                SemanticVersion.Parse(gamePackVersion),
                Hash256.Parse(packSetHash),
                Hash256.Parse(mappingHash),
                Hash256.Parse(contentHash));
        }

        private ulong AllocateActorId()
        {
            if (_serverActorAllocator != null)
            {
                var allocated = _serverActorAllocator();
                // 0 stands for "no actor" (TryGetActor's default), so an allocator returning it is
                // rejected.
                if (allocated == 0UL)
                {
                    throw new InvalidOperationException("The configured actor allocator returned an invalid ID.");
                }
                return allocated;
            }

            if (_nextActorId == 0UL)
            {
                throw new OverflowException("Server actor ID space is exhausted.");
            }
            // Post-increment returns the current value. After ulong.MaxValue is handed out, the
            // counter wraps to 0 in the default unchecked context, and the next call throws.
            return _nextActorId++;
        }

        private static IxdeZaHelloBroadcast ToWire(SessionHello hello)
        {
            // Flattens the compatibility into version numbers and strings; FromWire performs the
            // reverse parse on the server.
            var c = hello.Compatibility;
            return new IxdeZaHelloBroadcast
            {
                ProtocolMajor = c.Protocol.Major,
                ProtocolMinor = c.Protocol.Minor,
                GamePackId = c.GamePackId.Value,
                GamePackVersion = c.GamePackVersion.ToString(),
                PackSetHash = c.PackSetHash.ToString(),
                MappingHash = c.MappingHash.ToString(),
                ContentHash = c.ContentHash.ToString(),
                ResumeToken = hello.ResumeToken
            };
        }

        private static SessionHello FromWire(IxdeZaHelloBroadcast wire)
        {
            // Each Parse throws on malformed text, and OnHello turns such exceptions into a
            // MalformedHello rejection.
            return new SessionHello(
                new SessionCompatibility(
                    new NetworkProtocolVersion(wire.ProtocolMajor, wire.ProtocolMinor),
                    ContentKey.Parse(wire.GamePackId),
                    SemanticVersion.Parse(wire.GamePackVersion),
                    Hash256.Parse(wire.PackSetHash),
                    Hash256.Parse(wire.MappingHash),
                    Hash256.Parse(wire.ContentHash)),
                wire.ResumeToken);
        }
    }
}
