/*
 * Replicates ability commands and their results between a FishNet server and its clients. On the
 * server, authenticated command broadcasts are decoded and run by an ability authority, and the
 * sender always gets a result. Decisions that carry effects then go to every client as sequenced
 * event batches, and changed actor and target snapshots follow. On the client, Submit and
 * SubmitLoadoutSlot send commands stamped with the revisions last seen, and incoming results,
 * snapshots and batches update local caches and raise events. InitializeServer or InitializeClient
 * picks the role, because whether a server authority is set decides which authenticator event is
 * hooked. Revision and sequence counters drop stale, unchanged or replayed data.
 */
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Server;
using FishNet.Transporting;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Awake and OnEnable fetch the NetworkManager from the same GameObject with GetComponent, and
    /// every broadcast handler is registered through it.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaAbilityReplication : MonoBehaviour
    {
        /// <summary>
        /// Holds one entry per authenticated connection, keyed by FishNet ClientId. Each entry
        /// stores the actor bound at acceptance and the revision last sent to that connection, so
        /// PublishChangedActorStates resends a snapshot only when the revision moves.
        /// </summary>
        private readonly Dictionary<int, ServerSession> _serverSessions = new Dictionary<int, ServerSession>();
        /// <summary>
        /// Holds the revision last included in the shared target feed for each actor. It is not
        /// reset when a session is accepted, so a new connection gets the full list directly from
        /// SendTargetSnapshots instead.
        /// </summary>
        private readonly Dictionary<EntityId, uint> _lastBroadcastTargetRevisions = new Dictionary<EntityId, uint>();
        /// <summary>
        /// Client cache of target snapshots keyed by actor id. An entry is replaced only by a
        /// snapshot with an equal or higher revision.
        /// </summary>
        private readonly Dictionary<ulong, IxdeZaAbilityTargetSnapshotWire> _clientTargets = new Dictionary<ulong, IxdeZaAbilityTargetSnapshotWire>();
        /// <summary>
        /// Reused buffer that collects dead session keys during the foreach, because the dictionary
        /// cannot be modified while it is being enumerated.
        /// </summary>
        private readonly List<int> _staleSessionIds = new List<int>();
        private NetworkManager _networkManager;
        private IxdeZaFishNetAuthenticator _authenticator;
        private AbilityAuthority _serverAuthority;
        private AbilityLoadoutStore _serverLoadoutStore;
        /// <summary>
        /// Server callback that creates or looks up the runtime actor for an authenticated id and
        /// returns its snapshot.
        /// </summary>
        private Func<EntityId, AbilityActorRuntimeSnapshot> _ensureServerActor;
        private Func<ulong> _serverTick;
        /// <summary>
        /// Starts at 1. Submit refuses to send once the counter has wrapped to 0, so 0 is never
        /// handed out as a request id.
        /// </summary>
        private ulong _nextRequestId = 1ul;
        /// <summary>
        /// Starts at 1 and is checked for wrap to 0 the same way. Clients drop any batch with
        /// sequence 0.
        /// </summary>
        private ulong _nextEventSequence = 1ul;
        private ulong _clientActorId;
        /// <summary>
        /// Highest event batch sequence the client has accepted. Batches at or below it are dropped
        /// as replays.
        /// </summary>
        private ulong _lastClientEventSequence;
        /// <summary>
        /// Latest server tick the client has seen, paired with the unscaled time it was seen.
        /// EstimateServerTick extrapolates from this pair.
        /// </summary>
        private ulong _lastObservedServerTick;
        private double _lastObservedServerTickAt;
        private IxdeZaAbilityActorSnapshotWire _clientActorState;
        /// <summary>
        /// A default snapshot struct cannot be told apart from a real one, so this flag marks
        /// whether _clientActorState has been validated and applied.
        /// </summary>
        private bool _hasClientActorState;
        private bool _registered;
        private bool _serverSessionSubscribed;
        private bool _clientSessionSubscribed;

        public event Action<ulong, IxdeZaReplicatedAbilityResult> ClientCommandCompleted;
        public event Action<IxdeZaAbilityActorSnapshotWire> ClientActorStateChanged;
        public event Action<IxdeZaAbilityTargetSnapshotWire> ClientTargetStateChanged;
        public event Action<IxdeZaAbilityEventBatchBroadcast> ClientEventBatchReceived;
        public event Action<AbilityAuthorityDecision> ServerDecisionCommitted;

        public ulong ClientActorId => _clientActorId;
        public bool HasClientActorState => _hasClientActorState;
        public IxdeZaAbilityActorSnapshotWire ClientActorState => _clientActorState;

        /// <summary>
        /// Actor id 0 never matches, even if a snapshot was stored under it.
        /// </summary>
        public bool TryGetClientTarget(ulong actorId, out IxdeZaAbilityTargetSnapshotWire target)
        {
            if (actorId != 0ul && _clientTargets.TryGetValue(actorId, out target))
                return true;
            target = default;
            return false;
        }

        /// <summary>
        /// Extrapolates from the last observed tick. Example: tick 1000 seen 0.25 s ago at 60
        /// ticks/s gives 1000 + floor(15.0) = 1015. Returns 0 until a tick has been observed. The
        /// checked addition throws on overflow instead of wrapping.
        /// </summary>
        public ulong EstimateServerTick(uint ticksPerSecond)
        {
            if (ticksPerSecond == 0u)
                throw new ArgumentOutOfRangeException(nameof(ticksPerSecond));
            if (_lastObservedServerTick == 0ul)
                return 0ul;
            // Clamped to zero so a clock reading earlier than the stored time never lowers the
            // estimate.
            double elapsed = Math.Max(0d, Time.unscaledTimeAsDouble - _lastObservedServerTickAt);
            return checked(_lastObservedServerTick + (ulong)Math.Floor(elapsed * ticksPerSecond));
        }

        /// <summary>
        /// Returns false with identity modifiers on a client, where no authority is set, or for
        /// actor id 0.
        /// </summary>
        public bool TryGetServerActorModifiers(ulong actorId, out AbilityActorModifiers modifiers)
        {
            if (actorId == 0ul || _serverAuthority == null)
            {
                modifiers = AbilityActorModifiers.Identity;
                return false;
            }
            return _serverAuthority.TryGetActorModifiers(new EntityId(actorId), out modifiers);
        }

        /// <summary>
        /// Pushes an externally driven position into the server authority so ability checks use it.
        /// Returns false on a client or for actor id 0.
        /// </summary>
        public bool TrySynchronizeServerActorPosition(ulong actorId, Vector3 position)
        {
            if (actorId == 0ul || _serverAuthority == null)
                return false;
            return _serverAuthority.TrySynchronizePosition(
                new EntityId(actorId),
                new AbilityVector(position.x, position.y, position.z),
                out _);
        }

        /// <summary>
        /// Switches this component to the server role. The authority, authenticator, actor factory
        /// and tick source are required, while the loadout store is optional and only used when
        /// decoding slot commands.
        /// </summary>
        public void InitializeServer(
            AbilityAuthority authority,
            IxdeZaFishNetAuthenticator authenticator,
            Func<EntityId, AbilityActorRuntimeSnapshot> ensureActor,
            Func<ulong> serverTick,
            AbilityLoadoutStore loadoutStore = null)
        {
            // Must run before _authenticator is replaced, because UnsubscribeAuthenticator
            // detaches handlers from whichever authenticator is stored at that moment.
            UnsubscribeAuthenticator();
            ResetClientSession();
            _serverAuthority = authority ?? throw new ArgumentNullException(nameof(authority));
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _ensureServerActor = ensureActor ?? throw new ArgumentNullException(nameof(ensureActor));
            _serverTick = serverTick ?? throw new ArgumentNullException(nameof(serverTick));
            _serverLoadoutStore = loadoutStore;
            // _serverAuthority is now non-null, so only the server session event gets hooked.
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Switches to the client role. Clearing every server field makes SubscribeAuthenticator
        /// hook the client event, and makes server-side handlers treat the authority as
        /// unavailable.
        /// </summary>
        public void InitializeClient(IxdeZaFishNetAuthenticator authenticator)
        {
            UnsubscribeAuthenticator();
            ResetClientSession();
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _serverAuthority = null;
            _ensureServerActor = null;
            _serverTick = null;
            _serverLoadoutStore = null;
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Wraps a valid authored ability handle in an invocation and forwards it to the main
        /// Submit overload.
        /// </summary>
        public ulong Submit(ContentHandle ability, AbilityTarget target, uint expectedTargetRevision = 0u)
        {
            if (!ability.IsValid)
                throw new ArgumentException("Ability handle must be valid.", nameof(ability));
            return Submit(AbilityInvocation.Authored(ability), target, expectedTargetRevision);
        }

        /// <summary>
        /// Sends an authored cast for the local actor and returns its request id. That id comes
        /// back in the result's RequestId and in ClientCommandCompleted. A session must be accepted
        /// and an actor snapshot received first. Formula casts are rejected here and have to go
        /// through loadout slots.
        /// </summary>
        public ulong Submit(AbilityInvocation invocation, AbilityTarget target, uint expectedTargetRevision = 0u)
        {
            if (!invocation.IsAuthored)
                throw new InvalidOperationException(
                    "Formula casts must be submitted through SubmitLoadoutSlot.");
            if (_networkManager == null || !_networkManager.IsClientStarted || _clientActorId == 0ul || !_hasClientActorState)
                throw new InvalidOperationException("An authenticated FishNet client with an ability snapshot is required.");
            if (!target.IsValid)
                throw new ArgumentException("Ability target must be valid.", nameof(target));
            if (_nextRequestId == 0ul)
                throw new OverflowException("Ability request ID space is exhausted.");

            uint selfRevision = _clientActorState.Revision;
            // A Self target is the caster, so its own current revision is required. Other targets
            // use the caller's value, which defaults to 0.
            uint requiredTargetRevision = target.Mode == AbilityTargetMode.Self ? selfRevision : expectedTargetRevision;
            var command = new AbilityCommand(
                2,
                new EntityId(_clientActorId),
                invocation,
                target,
                selfRevision,
                requiredTargetRevision);
            // The id is taken only after every check passes, so a rejected call does not use up an
            // id.
            ulong requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(
                IxdeZaAbilityWireCodec.ToWire(requestId, command),
                Channel.Reliable);
            return requestId;
        }

        /// <summary>
        /// Sends a cast by loadout slot index instead of an invocation. The server resolves the
        /// slot in FromWire using its loadout store. Only slots 0 through 5 are accepted. The
        /// preconditions and revision rules match Submit.
        /// </summary>
        public ulong SubmitLoadoutSlot(
            byte loadoutSlot,
            AbilityTarget target,
            uint expectedTargetRevision = 0u)
        {
            if (_networkManager == null || !_networkManager.IsClientStarted || _clientActorId == 0ul || !_hasClientActorState)
                throw new InvalidOperationException(
                    "An authenticated FishNet client with an ability snapshot is required.");
            if (!target.IsValid)
                throw new ArgumentException("Ability target must be valid.", nameof(target));
            if (loadoutSlot >= 6)
                throw new ArgumentOutOfRangeException(nameof(loadoutSlot));
            if (_nextRequestId == 0ul)
                throw new OverflowException("Ability request ID space is exhausted.");

            uint selfRevision = _clientActorState.Revision;
            uint requiredTargetRevision = target.Mode == AbilityTargetMode.Self ? selfRevision : expectedTargetRevision;
            ulong requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(
                IxdeZaAbilityWireCodec.ToLoadoutSlotWire(
                    requestId,
                    loadoutSlot,
                    target,
                    selfRevision,
                    requiredTargetRevision),
                Channel.Reliable);
            return requestId;
        }

        /// <summary>
        /// Has no effect without a server authority. Advancing to the tick can complete casts, so
        /// their decisions are published first and the changed actor and target states after.
        /// </summary>
        public void AdvanceServer(ulong serverTick)
        {
            if (_serverAuthority == null)
                return;
            var decisions = _serverAuthority.AdvanceTo(serverTick);
            PublishDecisionEvents(decisions);
            PublishChangedActorStates();
        }

        /// <summary>
        /// Publishes a step executed outside OnServerCommand. It uses the same order as
        /// OnServerCommand: completed casts, then the requesting decision, then state snapshots.
        /// </summary>
        public void PublishServerAuthorityStep(AbilityAuthorityStep step)
        {
            if (step == null)
                throw new ArgumentNullException(nameof(step));
            if (_serverAuthority == null || _networkManager == null || !_networkManager.IsServerStarted)
                throw new InvalidOperationException("An active server ability authority is required.");

            PublishDecisionEvents(step.CompletedCasts);
            PublishDecisionEvents(new[] { step.Request });
            PublishChangedActorStates();
        }

        /// <summary>
        /// Sends only the snapshots whose revisions changed. No decision events are published.
        /// </summary>
        public void PublishServerStateChanges()
        {
            if (_serverAuthority == null || _networkManager == null || !_networkManager.IsServerStarted)
                throw new InvalidOperationException("An active server ability authority is required.");
            PublishChangedActorStates();
        }

        private void Awake()
        {
            _networkManager = GetComponent<NetworkManager>();
        }

        /// <summary>
        /// Handlers and the authenticator subscription are set up again on every enable. The flags
        /// make repeated calls harmless.
        /// </summary>
        private void OnEnable()
        {
            if (_networkManager == null)
                _networkManager = GetComponent<NetworkManager>();
            RegisterHandlers();
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Drops every session and cache. The request and event counters are kept, so ids keep
        /// rising across a disable and enable.
        /// </summary>
        private void OnDisable()
        {
            UnregisterHandlers();
            UnsubscribeAuthenticator();
            _serverSessions.Clear();
            _lastBroadcastTargetRevisions.Clear();
            _clientTargets.Clear();
            ResetClientSession();
        }

        private void RegisterHandlers()
        {
            if (_registered || _networkManager == null)
                return;
            // Server commands from unauthenticated connections are refused by FishNet before
            // reaching OnServerCommand.
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaAbilityCommandBroadcast>(OnServerCommand, requireAuthentication: true);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaAbilityResultBroadcast>(OnClientResult);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaAbilityActorSnapshotBroadcast>(OnClientActorSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaAbilityTargetSnapshotBroadcast>(OnClientTargetSnapshots);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaAbilityEventBatchBroadcast>(OnClientEventBatch);
            // Lets a client disconnect or stop clear the local session state.
            _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
            _registered = true;
        }

        private void UnregisterHandlers()
        {
            if (!_registered || _networkManager == null)
                return;
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaAbilityCommandBroadcast>(OnServerCommand);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaAbilityResultBroadcast>(OnClientResult);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaAbilityActorSnapshotBroadcast>(OnClientActorSnapshot);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaAbilityTargetSnapshotBroadcast>(OnClientTargetSnapshots);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaAbilityEventBatchBroadcast>(OnClientEventBatch);
            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
            _registered = false;
        }

        /// <summary>
        /// The role is inferred from _serverAuthority. A server hooks session acceptance on the
        /// server side, and a client hooks it on the client side.
        /// </summary>
        private void SubscribeAuthenticator()
        {
            if (_authenticator == null)
                return;
            if (_serverAuthority != null && !_serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted += OnServerSessionAccepted;
                _serverSessionSubscribed = true;
            }
            if (_serverAuthority == null && !_clientSessionSubscribed)
            {
                _authenticator.OnClientSessionAccepted += OnClientSessionAccepted;
                _clientSessionSubscribed = true;
            }
        }

        /// <summary>
        /// Both flags are reset even when no authenticator is set, so a later subscribe starts from
        /// a clean state.
        /// </summary>
        private void UnsubscribeAuthenticator()
        {
            if (_authenticator != null && _serverSessionSubscribed)
                _authenticator.OnServerSessionAccepted -= OnServerSessionAccepted;
            if (_authenticator != null && _clientSessionSubscribed)
                _authenticator.OnClientSessionAccepted -= OnClientSessionAccepted;
            _serverSessionSubscribed = false;
            _clientSessionSubscribed = false;
        }

        /// <summary>
        /// Runs when the authenticator accepts a connection. It ensures the actor exists and
        /// records the session with the actor's current revision already marked as sent. It then
        /// sends that actor snapshot and the full target list to the new connection, and broadcasts
        /// any target changes to everyone, such as a newly created actor. A repeated acceptance for
        /// the same ClientId replaces the earlier session.
        /// </summary>
        private void OnServerSessionAccepted(NetworkConnection connection, ulong actorIdValue)
        {
            if (_serverAuthority == null || connection == null)
                return;
            var actor = new EntityId(actorIdValue);
            AbilityActorRuntimeSnapshot snapshot = _ensureServerActor(actor);
            _serverSessions[connection.ClientId] = new ServerSession
            {
                Connection = connection,
                Actor = actor,
                LastSentRevision = snapshot.AbilityState.Revision
            };
            SendActorSnapshot(connection, snapshot);
            SendTargetSnapshots(connection, _serverAuthority.CaptureActors());
            PublishChangedTargetStates();
        }

        /// <summary>
        /// Clears any earlier session before recording the new actor id. Commands stay blocked
        /// until an actor snapshot arrives and sets _hasClientActorState.
        /// </summary>
        private void OnClientSessionAccepted(ulong actorId, string resumeToken)
        {
            ResetClientSession();
            _clientActorId = actorId;
        }

        private void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            // Any state other than Started clears the session, which blocks Submit until the next
            // acceptance.
            if (args.ConnectionState != LocalConnectionState.Started)
                ResetClientSession();
        }

        /// <summary>
        /// Clears only client-side data. Server sessions, target revisions and the request and
        /// event counters are left alone.
        /// </summary>
        private void ResetClientSession()
        {
            _clientActorId = 0ul;
            _hasClientActorState = false;
            _clientActorState = default;
            _clientTargets.Clear();
            _lastObservedServerTick = 0ul;
            _lastObservedServerTickAt = 0d;
            _lastClientEventSequence = 0ul;
        }

        /// <summary>
        /// Handles one client command and always replies to the sender with its request id.
        /// transportStatus records the reason for a failure before the throw. Any other exception,
        /// from decoding or execution, is reported as Malformed. Even on a failure the reply tries
        /// to include the actor's current state, so the client can resynchronise its revisions.
        /// </summary>
        private void OnServerCommand(
            NetworkConnection connection,
            IxdeZaAbilityCommandBroadcast wire,
            Channel channel)
        {
            var transportStatus = IxdeZaAbilityTransportStatus.Accepted;
            AbilityAuthorityDecision decision = null;
            AbilityActorRuntimeSnapshot responseActorState = null;
            try
            {
                if (_serverAuthority == null || _ensureServerActor == null || _serverTick == null)
                {
                    transportStatus = IxdeZaAbilityTransportStatus.ServerUnavailable;
                    throw new InvalidOperationException("Ability authority is unavailable.");
                }
                if (_authenticator == null || !_authenticator.TryGetActor(connection, out ulong actorValue))
                {
                    transportStatus = IxdeZaAbilityTransportStatus.Unauthenticated;
                    throw new InvalidOperationException("Authenticated ability actor mapping is unavailable.");
                }

                var actor = new EntityId(actorValue);
                // The actor is created or looked up before decoding, so the authority already
                // knows it when the command runs.
                _ensureServerActor(actor);
                AbilityCommand command = IxdeZaAbilityWireCodec.FromWire(
                    wire,
                    actor,
                    _serverLoadoutStore);
                // Runs the command at the server tick read from the callback at this moment.
                AbilityAuthorityStep step = _serverAuthority.Execute(command, _serverTick());
                decision = step.Request;
                responseActorState = decision.ActorState;

                // Completed casts are published before the requesting cast result
                // to preserve the server execution order.
                PublishDecisionEvents(step.CompletedCasts);
                PublishDecisionEvents(new[] { decision });
            }
            catch (Exception exception)
            {
                if (transportStatus == IxdeZaAbilityTransportStatus.Accepted)
                    transportStatus = IxdeZaAbilityTransportStatus.Malformed;
                // The failure may have happened before responseActorState was set, so the actor's
                // current state is looked up again for the reply.
                if (_authenticator != null &&
                    _authenticator.TryGetActor(connection, out ulong fallbackActorValue) &&
                    _serverAuthority != null)
                    _serverAuthority.TryGetActor(new EntityId(fallbackActorValue), out responseActorState);
                Debug.LogWarning("IxdeZa ability command was rejected: " + exception.Message, this);
            }

            // The reply goes only to the sender. HasAuthorityResult is false when the command
            // failed before the authority produced a decision, and Result is then left as a
            // default value.
            _networkManager.ServerManager.Broadcast(
                connection,
                new IxdeZaAbilityResultBroadcast
                {
                    RequestId = wire.RequestId,
                    TransportStatus = (byte)transportStatus,
                    HasAuthorityResult = decision != null,
                    Result = decision != null ? IxdeZaAbilityWireCodec.ToWire(decision.Result) : default,
                    ActorState = IxdeZaAbilityWireCodec.ToWire(responseActorState)
                },
                requireAuthentication: true,
                Channel.Reliable);
            // Records the revision just sent in the reply, so PublishChangedActorStates does not
            // send the same snapshot to this connection again.
            if (responseActorState != null &&
                connection != null &&
                _serverSessions.TryGetValue(connection.ClientId, out ServerSession session))
            {
                session.LastSentRevision = responseActorState.AbilityState.Revision;
            }
            PublishChangedActorStates();
        }

        /// <summary>
        /// Ignored until a client session has been accepted. Any validation failure is logged, and
        /// no event is raised in that case.
        /// </summary>
        private void OnClientResult(IxdeZaAbilityResultBroadcast wire, Channel channel)
        {
            if (_clientActorId == 0ul)
                return;
            try
            {
                var transportStatus = (IxdeZaAbilityTransportStatus)wire.TransportStatus;
                // The status arrives as a raw byte, so values outside the enum are rejected.
                if (!Enum.IsDefined(typeof(IxdeZaAbilityTransportStatus), transportStatus))
                    throw new ArgumentOutOfRangeException(nameof(wire), "Unknown ability transport status.");
                if (wire.HasAuthorityResult && wire.Result.ActorId != _clientActorId)
                    throw new InvalidOperationException("Ability result actor does not match the authenticated client.");
                // An actor state with ActorId 0 counts as absent and is skipped.
                if (wire.ActorState.ActorId != 0ul)
                    ApplyClientActorState(wire.ActorState);
                if (wire.HasAuthorityResult)
                    ObserveServerTick(wire.Result.ServerTick);
                // Raised for rejected commands too. Callers use the transport status and
                // HasAuthorityResult to tell the outcomes apart.
                ClientCommandCompleted?.Invoke(
                    wire.RequestId,
                    new IxdeZaReplicatedAbilityResult(
                        transportStatus,
                        wire.HasAuthorityResult,
                        wire.Result,
                        wire.ActorState));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("IxdeZa ability result was rejected: " + exception.Message, this);
            }
        }

        /// <summary>
        /// Applies an actor snapshot pushed by the server. Validation failures are logged and the
        /// current state is kept.
        /// </summary>
        private void OnClientActorSnapshot(IxdeZaAbilityActorSnapshotBroadcast wire, Channel channel)
        {
            if (_clientActorId == 0ul)
                return;
            // In listen-host mode the local authority is the source of actor
            // state, so a snapshot echoed back over the network is ignored.
            if (_networkManager.IsServerStarted)
                return;
            try
            {
                ApplyClientActorState(wire.ActorState);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("IxdeZa ability actor snapshot was rejected: " + exception.Message, this);
            }
        }

        /// <summary>
        /// Applies the target feed as one batch. Every entry is validated and checked for duplicate
        /// actors before any is stored, so one bad entry rejects the whole batch with nothing
        /// partly applied.
        /// </summary>
        private void OnClientTargetSnapshots(IxdeZaAbilityTargetSnapshotBroadcast wire, Channel channel)
        {
            if (_clientActorId == 0ul)
                return;
            // Listen-host already owns the real state through its own authority.
            if (_networkManager.IsServerStarted)
                return;
            try
            {
                var targets = wire.Targets ?? Array.Empty<IxdeZaAbilityTargetSnapshotWire>();
                var actorIds = new HashSet<ulong>();
                for (int index = 0; index < targets.Length; index++)
                {
                    IxdeZaAbilityTargetSnapshotWire target = targets[index];
                    IxdeZaAbilityWireCodec.ValidateTargetSnapshot(target);
                    if (!actorIds.Add(target.ActorId))
                        throw new InvalidOperationException("Ability target feed contains a duplicate actor.");
                }
                // An equal revision still replaces the entry and raises the event, so a full
                // resend after acceptance refreshes the cache.
                for (int index = 0; index < targets.Length; index++)
                {
                    IxdeZaAbilityTargetSnapshotWire target = targets[index];
                    if (!_clientTargets.TryGetValue(target.ActorId, out IxdeZaAbilityTargetSnapshotWire current) ||
                        target.Revision >= current.Revision)
                    {
                        _clientTargets[target.ActorId] = target;
                        ClientTargetStateChanged?.Invoke(target);
                    }
                }
                // The tick is observed only after the batch has passed validation and been
                // applied.
                ObserveServerTick(wire.ServerTick);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("IxdeZa ability target snapshot was rejected: " + exception.Message, this);
            }
        }

        /// <summary>
        /// Accepts only batches with a sequence above the last one accepted, so replays and
        /// out-of-order batches are dropped. Each effect must have exactly one identity shape and a
        /// non-zero source actor. If any effect fails, the whole batch is dropped and the sequence
        /// is not advanced.
        /// </summary>
        private void OnClientEventBatch(IxdeZaAbilityEventBatchBroadcast wire, Channel channel)
        {
            if (_clientActorId == 0ul)
                return;
            if (wire.Sequence == 0ul || wire.Sequence <= _lastClientEventSequence)
                return;
            var decisions = wire.Decisions ?? Array.Empty<IxdeZaAbilityDecisionWire>();
            for (int decisionIndex = 0; decisionIndex < decisions.Length; decisionIndex++)
            {
                var effects = decisions[decisionIndex].Effects ?? Array.Empty<IxdeZaAbilityEffectEventWire>();
                for (int effectIndex = 0; effectIndex < effects.Length; effectIndex++)
                {
                    IxdeZaAbilityEffectEventWire effect = effects[effectIndex];
                    // Authored shape: an ability handle and an effect handle are set, the formula
                    // fields are zero, and the operation index is ushort.MaxValue.
                    bool authored = effect.IsAuthored &&
                                    effect.AbilityHandle != 0u &&
                                    effect.FormulaId == 0ul &&
                                    effect.FormulaRevision == 0u &&
                                    effect.FormulaOperationIndex == ushort.MaxValue &&
                                    effect.EffectHandle != 0u;
                    // Formula shape: the exact opposite of the authored shape in every field.
                    bool formula = !effect.IsAuthored &&
                                   effect.AbilityHandle == 0u &&
                                   effect.FormulaId != 0ul &&
                                   effect.FormulaRevision != 0u &&
                                   effect.FormulaOperationIndex != ushort.MaxValue &&
                                   effect.EffectHandle == 0u;
                    if ((!authored && !formula) || effect.SourceActorId == 0ul)
                    {
                        Debug.LogWarning("IxdeZa ability event batch contained an invalid effect identity.", this);
                        return;
                    }
                }
            }
            _lastClientEventSequence = wire.Sequence;
            ClientEventBatchReceived?.Invoke(wire);
        }

        /// <summary>
        /// Validates the snapshot against the local actor id and throws on mismatch, which the
        /// callers catch. A lower revision is ignored, while an equal revision replaces the stored
        /// state and raises the event again.
        /// </summary>
        private void ApplyClientActorState(IxdeZaAbilityActorSnapshotWire snapshot)
        {
            IxdeZaAbilityWireCodec.ValidateActorSnapshot(snapshot, new EntityId(_clientActorId));
            if (_hasClientActorState && snapshot.Revision < _clientActorState.Revision)
                return;
            _clientActorState = snapshot;
            _hasClientActorState = true;
            ClientActorStateChanged?.Invoke(snapshot);
        }

        /// <summary>
        /// Runs on the server only. It drops null decisions and decisions without effects. Local
        /// subscribers get each remaining decision first, and a failing subscriber is logged
        /// without stopping the rest. Then one reliable batch goes to all authenticated clients.
        /// Example: three decisions where one has no effects yields a single batch of two.
        /// </summary>
        private void PublishDecisionEvents(IEnumerable<AbilityAuthorityDecision> decisions)
        {
            if (_networkManager == null || !_networkManager.IsServerStarted || decisions == null)
                return;
            var eventDecisions = new List<AbilityAuthorityDecision>();
            foreach (AbilityAuthorityDecision decision in decisions)
            {
                if (decision == null || decision.Effects.Count == 0)
                    continue;
                eventDecisions.Add(decision);
            }
            for (int index = 0; index < eventDecisions.Count; index++)
            {
                try
                {
                    ServerDecisionCommitted?.Invoke(eventDecisions[index]);
                }
                catch (Exception exception)
                {
                    Debug.LogError("A server ability decision consumer failed: " + exception.Message, this);
                }
            }
            if (eventDecisions.Count == 0)
                return;
            var wireDecisions = new IxdeZaAbilityDecisionWire[eventDecisions.Count];
            for (int index = 0; index < eventDecisions.Count; index++)
                wireDecisions[index] = IxdeZaAbilityWireCodec.ToWire(eventDecisions[index]);
            // This throw happens after local subscribers have already been notified of the
            // decisions.
            if (_nextEventSequence == 0ul)
                throw new OverflowException("Ability event sequence space is exhausted.");
            _networkManager.ServerManager.Broadcast(new IxdeZaAbilityEventBatchBroadcast
            {
                Sequence = _nextEventSequence++,
                Decisions = wireDecisions
            }, true, Channel.Reliable);
        }

        /// <summary>
        /// Sends each live session its actor snapshot when the revision differs from the one last
        /// sent, using a not-equal check rather than greater-than. Sessions whose connection is
        /// null or inactive are removed afterwards. The shared target feed is refreshed last.
        /// </summary>
        private void PublishChangedActorStates()
        {
            if (_serverAuthority == null || _networkManager == null || !_networkManager.IsServerStarted)
                return;
            _staleSessionIds.Clear();
            foreach (KeyValuePair<int, ServerSession> pair in _serverSessions)
            {
                ServerSession session = pair.Value;
                if (session.Connection == null || !session.Connection.IsActive)
                {
                    _staleSessionIds.Add(pair.Key);
                    continue;
                }
                if (!_serverAuthority.TryGetActor(session.Actor, out AbilityActorRuntimeSnapshot snapshot) ||
                    snapshot.AbilityState.Revision == session.LastSentRevision)
                {
                    continue;
                }
                SendActorSnapshot(session.Connection, snapshot);
                session.LastSentRevision = snapshot.AbilityState.Revision;
            }
            for (int index = 0; index < _staleSessionIds.Count; index++)
                _serverSessions.Remove(_staleSessionIds[index]);
            PublishChangedTargetStates();
        }

        /// <summary>
        /// Compares every actor's revision with the one last broadcast and sends only the changed
        /// actors, in one batch to all authenticated clients. An actor seen for the first time
        /// counts as changed.
        /// </summary>
        private void PublishChangedTargetStates()
        {
            if (_serverAuthority == null || _serverTick == null || _networkManager == null || !_networkManager.IsServerStarted)
                return;
            IReadOnlyList<AbilityActorRuntimeSnapshot> snapshots = _serverAuthority.CaptureActors();
            var changed = new List<AbilityActorRuntimeSnapshot>(snapshots.Count);
            for (int index = 0; index < snapshots.Count; index++)
            {
                AbilityActorRuntimeSnapshot snapshot = snapshots[index];
                if (!_lastBroadcastTargetRevisions.TryGetValue(
                        snapshot.AbilityState.Actor,
                        out uint previous) ||
                    previous != snapshot.AbilityState.Revision)
                {
                    changed.Add(snapshot);
                }
            }
            if (changed.Count == 0)
                return;
            var wire = new IxdeZaAbilityTargetSnapshotWire[changed.Count];
            for (int index = 0; index < changed.Count; index++)
                wire[index] = IxdeZaAbilityWireCodec.ToTargetWire(changed[index]);
            _networkManager.ServerManager.Broadcast(new IxdeZaAbilityTargetSnapshotBroadcast
            {
                ServerTick = _serverTick(),
                Targets = wire
            }, true, Channel.Reliable);
            // The recorded revisions are updated only after the broadcast call, so a throw from
            // encoding or sending leaves them marked as unsent.
            for (int index = 0; index < changed.Count; index++)
            {
                _lastBroadcastTargetRevisions[changed[index].AbilityState.Actor] =
                    changed[index].AbilityState.Revision;
            }
        }

        /// <summary>
        /// Sends every given snapshot to one connection with no change filtering.
        /// _lastBroadcastTargetRevisions is not updated.
        /// </summary>
        private void SendTargetSnapshots(
            NetworkConnection connection,
            IReadOnlyList<AbilityActorRuntimeSnapshot> snapshots)
        {
            if (connection == null || snapshots == null || _serverTick == null)
                return;
            var wire = new IxdeZaAbilityTargetSnapshotWire[snapshots.Count];
            for (int index = 0; index < snapshots.Count; index++)
                wire[index] = IxdeZaAbilityWireCodec.ToTargetWire(snapshots[index]);
            _networkManager.ServerManager.Broadcast(
                connection,
                new IxdeZaAbilityTargetSnapshotBroadcast
                {
                    ServerTick = _serverTick(),
                    Targets = wire
                },
                true,
                Channel.Reliable);
        }

        /// <summary>
        /// The observed tick never moves backwards. An equal tick still refreshes the timestamp,
        /// which keeps EstimateServerTick from drifting ahead.
        /// </summary>
        private void ObserveServerTick(ulong serverTick)
        {
            if (serverTick < _lastObservedServerTick)
                return;
            _lastObservedServerTick = serverTick;
            _lastObservedServerTickAt = Time.unscaledTimeAsDouble;
        }

        private void SendActorSnapshot(NetworkConnection connection, AbilityActorRuntimeSnapshot snapshot)
        {
            _networkManager.ServerManager.Broadcast(
                connection,
                new IxdeZaAbilityActorSnapshotBroadcast
                {
                    ActorState = IxdeZaAbilityWireCodec.ToWire(snapshot)
                },
                requireAuthentication: true,
                Channel.Reliable);
        }

        /// <summary>
        /// A class rather than a struct, so LastSentRevision can be updated through the reference
        /// taken from the dictionary without storing the entry again.
        /// </summary>
        private sealed class ServerSession
        {
            public NetworkConnection Connection;
            public EntityId Actor;
            public uint LastSentRevision;
        }
    }
}
