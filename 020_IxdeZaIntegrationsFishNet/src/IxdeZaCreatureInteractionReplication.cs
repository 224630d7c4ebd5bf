/*
 * Connects the core creature interaction authority to FishNet broadcasts, on the server side and
 * on the client side. On the server, each inbound command, owner action or attribute intent is
 * mapped to an authenticated actor through the authenticator. It is then run through the injected
 * authority or delegates, and the result is sent back reliably to the requesting connection only.
 * On the client, requests go out with IDs from a shared counter, and incoming results and
 * snapshots update a local creature cache, a progression snapshot and a tracked stat value,
 * raising events as they change. The role comes from configuration: InitializeServer sets an
 * authority, which makes SubscribeAuthenticator listen for server session acceptance; without one
 * it listens for client session acceptance. The static ToWire/FromWire pairs convert core types to
 * and from wire structs, and the conversions use an ID or owner of 0 to mean "absent".
 */
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Server;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Server-authored creature interaction replication. FishNet carries connection/channel traffic
    /// while action execution remains in the core interaction authority.
    /// </summary>
    [UnityEngine.DisallowMultipleComponent]
    [UnityEngine.RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaCreatureInteractionReplication : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Cap checked by EnsureProgressionCollectionBounds, in both progression conversions, on
        /// the mastery, knowledge and title lists; a count of exactly 1024 passes and 1025 throws.
        /// </summary>
        public const int MaximumProgressionCollectionEntries = 1024;
        /// <summary>
        /// Raised only after a command result passes the actor check and its snapshot and
        /// progression are applied; rejected results log a warning instead.
        /// </summary>
        public event Action<CreatureInteractionExecutionResult> ClientCommandCompleted;
        /// <summary>
        /// Raised for every snapshot ApplyClientSnapshot accepts, including each entry of a full
        /// snapshot replacement; not raised when the incoming revision is older than the cached
        /// one.
        /// </summary>
        public event Action<CreatureInteractionSnapshot> CreatureSnapshotChanged;
        /// <summary>
        /// Raised after command, progression, owner action or attribute results replace
        /// _clientProgression, always with the stored value rather than the raw wire data.
        /// </summary>
        public event Action<ProgressionSnapshot> ProgressionChanged;
        /// <summary>
        /// Carries the echoed request ID, so owner action callers can match it with the value
        /// SubmitOwnerAction returned.
        /// </summary>
        public event Action<ulong, IxdeZaOwnerActionExecutionResult> ClientOwnerActionCompleted;
        /// <summary>
        /// Raised after ProgressionChanged, with the progression that the attribute client state
        /// produced from the result.
        /// </summary>
        public event Action<IxdeZaAttributeResultWire, ProgressionSnapshot> ClientAttributeCompleted;

        /// <summary>
        /// Stays 0 until OnClientSessionAccepted runs; the Submit methods refuse to send while it
        /// is 0.
        /// </summary>
        public ulong ClientActorId => _clientActorId;
        public int ClientCreatureCount => _clientCreatures.Count;
        public int ClientTrackedStat => _clientTrackedStat;
        public ProgressionSnapshot ClientProgression => _clientProgression;

        /// <summary>
        /// Fetched from the same GameObject, which RequireComponent guarantees has a
        /// NetworkManager.
        /// </summary>
        NetworkManager _networkManager;
        IxdeZaFishNetAuthenticator _authenticator;
        CreatureInteractionAuthority _serverAuthority;
        /// <summary>
        /// Returns the actor's current progression; it is used at session start, before and after
        /// command execution, for attribute intents and as a fallback.
        /// </summary>
        Func<EntityId, ProgressionSnapshot> _ensureProgression;
        /// <summary>
        /// Runs after every command execution, whatever its status; a null return makes
        /// OnServerCommand read the progression again through _ensureProgression.
        /// </summary>
        Func<EntityId, CreatureInteractionExecutionResult, QuestProgressionResult?> _applyProgression;
        Func<EntityId, IxdeZaOwnerActionRequest, IxdeZaOwnerActionExecutionResult> _executeOwnerAction;
        /// <summary>
        /// Optional; when this or _retrainAttributes is null, ProcessAttributeMutation answers that
        /// action kind with UnsupportedAction.
        /// </summary>
        AllocateAttributeHandler _allocateAttribute;
        RetrainAttributesHandler _retrainAttributes;
        /// <summary>
        /// Built only by InitializeServer, so it is null on an instance configured only as a
        /// client.
        /// </summary>
        IxdeZaAttributeIntentProcessor _attributeIntentProcessor;
        /// <summary>
        /// Client-side attribute bookkeeping for the authenticated actor; InitializeClient clears
        /// it and several paths rebuild it lazily from _clientProgression.
        /// </summary>
        IxdeZaAttributeClientState _clientAttributeState;
        ContentKey _trackedStatKey;
        /// <summary>
        /// Latest progression accepted on the client; before authentication it holds whichever
        /// snapshot had the highest revision so far.
        /// </summary>
        ProgressionSnapshot _clientProgression;
        ulong _clientActorId;
        int _clientTrackedStat;
        /// <summary>
        /// Starts at 1 so that 0 is never issued. It is shared by all three submit methods, and
        /// when it wraps to 0 in unchecked arithmetic further submits throw instead of reusing IDs.
        /// </summary>
        ulong _nextRequestId = 1;
        /// <summary>
        /// Client cache keyed by entity ID; entries are replaced only through ApplyClientSnapshot,
        /// and a full snapshot broadcast clears it first.
        /// </summary>
        readonly Dictionary<EntityId, CreatureInteractionSnapshot> _clientCreatures =
            new Dictionary<EntityId, CreatureInteractionSnapshot>();
        /// <summary>
        /// Keeps repeated OnEnable calls from registering the broadcast handlers twice.
        /// </summary>
        bool _registered;
        /// <summary>
        /// These two flags record which session event is currently hooked, so
        /// SubscribeAuthenticator and UnsubscribeAuthenticator can each be called more than once.
        /// </summary>
        bool _serverSessionSubscribed;
        bool _clientSessionSubscribed;

        /// <summary>
        /// Configures an explicitly composed server interaction authority.
        /// </summary>
        public void InitializeServer(
            CreatureInteractionAuthority authority,
            IxdeZaFishNetAuthenticator authenticator,
            ContentKey trackedStatKey,
            Func<EntityId, ProgressionSnapshot> ensureProgression,
            Func<EntityId, CreatureInteractionExecutionResult, QuestProgressionResult?> applyProgression,
            Func<EntityId, IxdeZaOwnerActionRequest, IxdeZaOwnerActionExecutionResult> executeOwnerAction = null,
            AllocateAttributeHandler allocateAttribute = null,
            RetrainAttributesHandler retrainAttributes = null)
        {
            // Runs before anything else, so an invalid key leaves the previous configuration and
            // subscriptions untouched.
            if (!trackedStatKey.IsValid) throw new ArgumentException("Tracked stat key must be valid.", nameof(trackedStatKey));
            // Drops the existing session subscription first; because _serverAuthority is set
            // below, the final SubscribeAuthenticator hooks the server session event rather than
            // the client one.
            UnsubscribeAuthenticator();
            _serverAuthority = authority ?? throw new ArgumentNullException(nameof(authority));
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _trackedStatKey = trackedStatKey;
            _ensureProgression = ensureProgression ?? throw new ArgumentNullException(nameof(ensureProgression));
            _applyProgression = applyProgression ?? throw new ArgumentNullException(nameof(applyProgression));
            _executeOwnerAction = executeOwnerAction;
            _allocateAttribute = allocateAttribute;
            _retrainAttributes = retrainAttributes;
            // The processor receives a lambda that reads the _ensureProgression field at call
            // time, and uses ProcessAttributeMutation to carry out allocations and retrains.
            _attributeIntentProcessor = new IxdeZaAttributeIntentProcessor(
                owner => _ensureProgression(owner), ProcessAttributeMutation);
            SubscribeAuthenticator();
        }

        /// <summary>Publishes a server-validated snapshot to every authenticated client.</summary>
        public void BroadcastServerCreatureState(CreatureInteractionSnapshot snapshot)
        {
            // Snapshots without a valid entity are dropped silently, since ToWire would turn them
            // into a default wire value anyway.
            if (!snapshot.EntityId.IsValid) return;
            // When the server is not running, for example on a pure client, the call does nothing.
            if (_networkManager != null && _networkManager.IsServerStarted)
            {
                _networkManager.ServerManager.Broadcast(new IxdeZaCreatureStateBroadcast
                {
                    Creature = ToWire(snapshot)
                }, channel: global::FishNet.Transporting.Channel.Reliable);
            }
        }

        /// <summary>Activates client result consumption after an authenticated FishNet session.</summary>
        public void InitializeClient(IxdeZaFishNetAuthenticator authenticator)
        {
            // Leaves _serverAuthority as it is; client session handling is only subscribed when
            // this component has no server authority configured.
            UnsubscribeAuthenticator();
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            // Cleared so that the next accepted session builds attribute state for its own actor
            // ID.
            _clientAttributeState = null;
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Exact lookup in the client cache; it misses until a snapshot or state broadcast has
        /// delivered the entity.
        /// </summary>
        public bool TryGetClientSnapshot(EntityId entityId, out CreatureInteractionSnapshot snapshot)
            => _clientCreatures.TryGetValue(entityId, out snapshot);

        /// <summary>Finds the first matching typed creature instance in the replicated snapshot.</summary>
        public bool TryFindClientCreature(ContentKey creatureKey, out CreatureInteractionSnapshot snapshot)
        {
            // Linear scan over dictionary values; Dictionary enumeration order is unspecified, so
            // when several entities share a creature key, any of them may be returned.
            foreach (var candidate in _clientCreatures.Values)
            {
                if (candidate.CreatureKey != creatureKey) continue;
                snapshot = candidate;
                return true;
            }

            snapshot = default;
            return false;
        }

        /// <summary>Sends one typed intent to the server and returns its client correlation ID.</summary>
        public ulong Submit(EntityId targetId, int expectedRevision, ContentKey actionKey)
        {
            // These argument checks repeat those in the static command ToWire, so a bad argument
            // is reported before a request ID is used up.
            if (!targetId.IsValid) throw new ArgumentException("Target ID must be valid.", nameof(targetId));
            if (expectedRevision < 0) throw new ArgumentOutOfRangeException(nameof(expectedRevision));
            if (!actionKey.IsValid) throw new ArgumentException("Action key must be valid.", nameof(actionKey));
            // Sending needs a started client and a nonzero actor ID, which only
            // OnClientSessionAccepted sets.
            if (_networkManager == null || !_networkManager.IsClientStarted || _clientActorId == 0)
                throw new InvalidOperationException("An authenticated FishNet client is required.");
            // A counter of 0 means the ulong space wrapped after issuing ulong.MaxValue.
            if (_nextRequestId == 0) throw new OverflowException("Creature interaction request ID space is exhausted.");
            // The server echoes this ID in the result broadcast's RequestId.
            ulong requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(ToWire(requestId, targetId, expectedRevision, actionKey));
            return requestId;
        }

        public ulong SubmitOwnerAction(IxdeZaOwnerActionRequest request)
        {
            if (_networkManager == null || !_networkManager.IsClientStarted || _clientActorId == 0)
                throw new InvalidOperationException("An authenticated FishNet client is required.");
            // The exhaustion check runs before the kind check, so a bad kind still leaves the
            // counter unchanged.
            if (_nextRequestId == 0) throw new OverflowException("Owner action request ID space is exhausted.");
            // Only the four kinds accepted by IsOwnerActionKind may be sent; the server applies
            // the same whitelist to the byte it receives.
            if (!IsOwnerActionKind(request.Kind)) throw new ArgumentOutOfRangeException(nameof(request));
            ulong requestId = _nextRequestId++;
            // No channel is passed, so FishNet's default for client broadcasts applies; the kind
            // travels as a single byte.
            _networkManager.ClientManager.Broadcast(new IxdeZaOwnerActionCommandBroadcast
            {
                RequestId = requestId,
                Kind = (byte)request.Kind,
                ExpectedInventoryRevision = request.ExpectedInventoryRevision,
                ExpectedProgressionRevision = request.ExpectedProgressionRevision,
                TargetId = request.TargetId.Value
            });
            return requestId;
        }

        public ulong SubmitAttributeIntent(IxdeZaAttributeIntentWire intent)
        {
            if (_networkManager == null || !_networkManager.IsClientStarted || _clientActorId == 0)
                throw new InvalidOperationException("An authenticated FishNet client is required.");
            // A caller may fill RequestId itself; only 0 draws from the shared counter, and a
            // caller's own value is sent without being checked against IDs issued here.
            if (intent.RequestId == 0)
            {
                if (_nextRequestId == 0) throw new OverflowException("Attribute intent request ID space is exhausted.");
                intent.RequestId = _nextRequestId++;
            }
            _networkManager.ClientManager.Broadcast(intent);
            // Returns the ID that was actually sent, whether the caller supplied it or it came
            // from the counter.
            return intent.RequestId;
        }

        /// <summary>
        /// Caches the required NetworkManager before OnEnable registers handlers on it.
        /// </summary>
        void Awake() => _networkManager = GetComponent<NetworkManager>();

        void OnEnable()
        {
            // Fetches the manager again when the cached reference is missing, so registration does
            // not silently skip.
            if (_networkManager == null) _networkManager = GetComponent<NetworkManager>();
            // Server and client handlers are registered regardless of role; the client handlers
            // return early on a running server where needed.
            RegisterHandlers();
            // Restores the session subscription dropped by OnDisable, using whichever
            // authenticator and mode were last configured.
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Detaches handlers and session events, but keeps the cached actor ID, creatures and
        /// progression for a later OnEnable.
        /// </summary>
        void OnDisable()
        {
            UnregisterHandlers();
            UnsubscribeAuthenticator();
        }

        /// <summary>
        /// Registers three server-side inbound message types and six client-side result and
        /// snapshot types; every call here has a matching removal in UnregisterHandlers.
        /// </summary>
        void RegisterHandlers()
        {
            if (_registered || _networkManager == null) return;
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaCreatureInteractionCommandBroadcast>(OnServerCommand);
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaOwnerActionCommandBroadcast>(OnServerOwnerAction);
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaAttributeIntentWire>(OnServerAttributeIntent);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaCreatureInteractionResultBroadcast>(OnClientCommandResult);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaCreatureSnapshotBroadcast>(OnClientCreatureSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaCreatureStateBroadcast>(OnClientCreatureState);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaProgressionSnapshotBroadcast>(OnClientProgressionSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaOwnerActionResultBroadcast>(OnClientOwnerActionResult);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaAttributeResultWire>(OnClientAttributeResult);
            _registered = true;
        }

        /// <summary>
        /// Mirrors RegisterHandlers exactly; if a message type is added in one list but not the
        /// other, its handler stays registered after disable.
        /// </summary>
        void UnregisterHandlers()
        {
            if (!_registered || _networkManager == null) return;
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaCreatureInteractionCommandBroadcast>(OnServerCommand);
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaOwnerActionCommandBroadcast>(OnServerOwnerAction);
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaAttributeIntentWire>(OnServerAttributeIntent);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaCreatureInteractionResultBroadcast>(OnClientCommandResult);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaCreatureSnapshotBroadcast>(OnClientCreatureSnapshot);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaCreatureStateBroadcast>(OnClientCreatureState);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaProgressionSnapshotBroadcast>(OnClientProgressionSnapshot);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaOwnerActionResultBroadcast>(OnClientOwnerActionResult);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaAttributeResultWire>(OnClientAttributeResult);
            _registered = false;
        }

        /// <summary>
        /// The mode depends on _serverAuthority: a host with an authority hooks only the server
        /// event, so its _clientActorId stays 0 and client-side owner checks are skipped.
        /// </summary>
        void SubscribeAuthenticator()
        {
            if (_authenticator == null) return;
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
        /// The flags are reset even when no authenticator is set, so the next
        /// SubscribeAuthenticator starts clean.
        /// </summary>
        void UnsubscribeAuthenticator()
        {
            if (_authenticator != null && _serverSessionSubscribed)
                _authenticator.OnServerSessionAccepted -= OnServerSessionAccepted;
            if (_authenticator != null && _clientSessionSubscribed)
                _authenticator.OnClientSessionAccepted -= OnClientSessionAccepted;
            _serverSessionSubscribed = false;
            _clientSessionSubscribed = false;
        }

        /// <summary>
        /// Runs per accepted connection: it registers the actor with the authority, then sends only
        /// that connection the full creature list and its own progression plus tracked stat, both
        /// reliably.
        /// </summary>
        void OnServerSessionAccepted(NetworkConnection connection, ulong actorIdValue)
        {
            if (_serverAuthority == null) return;
            var actor = new EntityId(actorIdValue);
            // The actor is registered before its progression, snapshots and stat are read for the
            // initial sync.
            _serverAuthority.RegisterActor(actor);
            var progression = _ensureProgression(actor);
            _networkManager.ServerManager.Broadcast(connection, ToWire(_serverAuthority.CaptureSnapshots()),
                channel: global::FishNet.Transporting.Channel.Reliable);
            _networkManager.ServerManager.Broadcast(connection, new IxdeZaProgressionSnapshotBroadcast
            {
                Progression = ToWire(progression),
                TrackedStatValue = _serverAuthority.GetActorStat(actor, _trackedStatKey)
            }, channel: global::FishNet.Transporting.Channel.Reliable);
        }

        /// <summary>
        /// Client-side counterpart: it records the actor and builds fresh attribute state, seeding
        /// it with any progression that arrived before authentication.
        /// </summary>
        void OnClientSessionAccepted(ulong actorId, string resumeToken)
        {
            _clientActorId = actorId;
            _clientAttributeState = new IxdeZaAttributeClientState(new EntityId(actorId));
            // A progression stored before authentication was kept without an owner check, so this
            // apply lets the attribute state accept or refuse it for the new actor.
            if (_clientProgression != null) _clientAttributeState.TryApplyProgressionSnapshot(_clientProgression);
        }

        /// <summary>
        /// Flow: map the connection to an actor, parse the target and action, execute through the
        /// authority, apply progression, read the tracked stat, then reply to the sender and, on
        /// success, broadcast the new creature state to all clients.
        /// </summary>
        void OnServerCommand(NetworkConnection connection, IxdeZaCreatureInteractionCommandBroadcast wire,
            global::FishNet.Transporting.Channel channel)
        {
            // Declared outside the try so the catch block can build a rejection from whatever had
            // been resolved before the failure.
            EntityId actor = default, target = default;
            ContentKey actionKey = default;
            CreatureInteractionExecutionResult result;
            ProgressionSnapshot progression = null;
            QuestProgressionResult? progressionResult = null;
            int trackedStat = 0;
            try
            {
                // A connection with no authenticated actor mapping is turned into an InvalidIntent
                // reply instead of being dropped.
                if (_serverAuthority == null || _authenticator == null || !_authenticator.TryGetActor(connection, out ulong actorIdValue))
                    throw new InvalidOperationException("Authenticated actor mapping is unavailable.");
                actor = new EntityId(actorIdValue);
                // A wire target of 0 becomes the default (invalid) EntityId; the authority decides
                // how to answer that.
                target = wire.TargetId == 0 ? default : new EntityId(wire.TargetId);
                // Parse can throw on a malformed key, which also ends in an InvalidIntent reply.
                actionKey = ContentKey.Parse(wire.ActionKey);
                // Read before execution; if Execute or a later step throws, this pre-execution
                // progression is what the rejection carries.
                progression = _ensureProgression(actor);
                result = _serverAuthority.Execute(actor, target, wire.ExpectedRevision, actionKey);
                progressionResult = _applyProgression(actor, result);
                // For example, when _applyProgression returns null for a failed action, the reply
                // carries a fresh progression read instead.
                progression = progressionResult?.Snapshot ?? _ensureProgression(actor);
                trackedStat = _serverAuthority.GetActorStat(actor, _trackedStatKey);
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the injected delegates, is reported as
                // InvalidIntent together with the target's current snapshot when it can be found,
                // so the client can resync.
                var snapshot = default(CreatureInteractionSnapshot);
                if (_serverAuthority != null && wire.TargetId != 0)
                    _serverAuthority.TryGetSnapshot(new EntityId(wire.TargetId), out snapshot);
                result = new CreatureInteractionExecutionResult(
                    CreatureInteractionExecutionStatus.InvalidIntent, actor, actionKey, snapshot, default);
                UnityEngine.Debug.LogWarning($"IxdeZa creature interaction request was rejected: {ex.Message}", this);
            }

            // The reply goes only to the requesting connection and echoes the client's RequestId;
            // trackedStat stays 0 on rejection.
            _networkManager.ServerManager.Broadcast(connection, ToWire(wire.RequestId, result, trackedStat, progressionResult, progression),
                channel: global::FishNet.Transporting.Channel.Reliable);
            // Other clients learn of the change only through this broadcast, so the requester
            // receives the same snapshot both in its result and here.
            if (result.Status == CreatureInteractionExecutionStatus.Success && result.Snapshot.EntityId.IsValid)
            {
                _networkManager.ServerManager.Broadcast(new IxdeZaCreatureStateBroadcast
                {
                    Creature = ToWire(result.Snapshot)
                }, channel: global::FishNet.Transporting.Channel.Reliable);
            }
        }

        /// <summary>
        /// Rejects request ID 0, a missing executor or an unmapped connection before the wire kind
        /// is even decoded.
        /// </summary>
        void OnServerOwnerAction(NetworkConnection connection, IxdeZaOwnerActionCommandBroadcast wire,
            global::FishNet.Transporting.Channel channel)
        {
            IxdeZaOwnerActionExecutionResult result;
            try
            {
                if (wire.RequestId == 0 || _executeOwnerAction == null || _authenticator == null ||
                    !_authenticator.TryGetActor(connection, out ulong actorIdValue))
                    throw new InvalidOperationException("Authenticated owner action mapping is unavailable.");
                // The kind arrives as a raw byte, so it is checked against the four known kinds
                // after the cast.
                var action = (IxdeZaOwnerActionKind)wire.Kind;
                if (!IsOwnerActionKind(action)) throw new ArgumentOutOfRangeException(nameof(wire), "Unknown owner action kind.");
                result = _executeOwnerAction(new EntityId(actorIdValue),
                    new IxdeZaOwnerActionRequest(action, wire.ExpectedInventoryRevision,
                        wire.ExpectedProgressionRevision,
                        wire.TargetId == 0 ? default : new EntityId(wire.TargetId)));
            }
            catch (Exception ex)
            {
                // Status 255 is the rejection marker; the client recognises it and keeps its last
                // tracked stat value.
                result = new IxdeZaOwnerActionExecutionResult(255, null, null, 0);
                UnityEngine.Debug.LogWarning($"IxdeZa owner action request was rejected: {ex.Message}", this);
            }
            // A null inventory or progression becomes a default wire value whose OwnerId of 0 the
            // client reads as "absent".
            _networkManager.ServerManager.Broadcast(connection, new IxdeZaOwnerActionResultBroadcast
            {
                RequestId = wire.RequestId,
                Status = result.Status,
                Inventory = result.Inventory == null ? default : IxdeZaInventoryReplication.ToWire(result.Inventory),
                Progression = ToWire(result.Progression),
                TrackedStatValue = result.TrackedStatValue
            }, channel: global::FishNet.Transporting.Channel.Reliable);
        }

        /// <summary>
        /// All decoding and owner checks run inside one try; any failure logs a warning and
        /// suppresses ClientCommandCompleted.
        /// </summary>
        void OnClientCommandResult(IxdeZaCreatureInteractionResultBroadcast wire, global::FishNet.Transporting.Channel channel)
        {
            CreatureInteractionExecutionResult result;
            try
            {
                result = FromWire(wire);
                // The owner check applies only after client authentication; with _clientActorId 0,
                // for example on a host, any actor is accepted.
                if (_clientActorId != 0 && (!result.ActorId.IsValid || result.ActorId.Value != _clientActorId))
                    throw new InvalidOperationException("Creature interaction result actor does not match the authenticated actor.");
                ProgressionSnapshot progression = null;
                // An OwnerId of 0 means the server sent no progression with this result.
                if (wire.Progression.OwnerId != 0)
                {
                    progression = FromWire(wire.Progression);
                    if (_clientActorId != 0 && progression.Owner.Value != _clientActorId)
                        throw new InvalidOperationException("Progression owner does not match the authenticated actor.");
                }
                // The snapshot and tracked stat are applied before the progression; if the
                // progression is then refused, they stay applied but the completion event is not
                // raised.
                if (result.Snapshot.EntityId.IsValid) ApplyClientSnapshot(result.Snapshot);
                _clientTrackedStat = wire.TrackedStatValue;
                if (progression != null)
                {
                    if (!TryApplyClientProgression(progression))
                        throw new InvalidOperationException("Progression result is malformed or belongs to another owner.");
                    ProgressionChanged?.Invoke(_clientProgression);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"IxdeZa creature interaction result was rejected: {ex.Message}", this);
                return;
            }
            ClientCommandCompleted?.Invoke(result);
        }

        /// <summary>
        /// Skipped on a running server so that a host's own sync broadcasts do not replace its
        /// cache; otherwise the whole list replaces the cache.
        /// </summary>
        void OnClientCreatureSnapshot(IxdeZaCreatureSnapshotBroadcast wire, global::FishNet.Transporting.Channel channel)
        {
            if (_networkManager.IsServerStarted) return;
            try
            {
                _clientCreatures.Clear();
                // A null array counts as empty, which leaves the cache empty.
                foreach (var item in wire.Creatures ?? Array.Empty<IxdeZaCreatureSnapshotWire>())
                {
                    var snapshot = FromWire(item);
                    // The cache was just cleared, so a hit here can only come from a repeated ID
                    // inside this same message.
                    if (_clientCreatures.ContainsKey(snapshot.EntityId))
                        throw new InvalidOperationException("Creature snapshot contains a duplicate entity ID.");
                    ApplyClientSnapshot(snapshot);
                }
            }
            catch (Exception ex)
            {
                // Any bad entry empties the whole cache rather than leaving a partial list,
                // although events already raised for earlier entries stand.
                _clientCreatures.Clear();
                UnityEngine.Debug.LogWarning($"IxdeZa creature snapshot was rejected: {ex.Message}", this);
            }
        }

        /// <summary>
        /// Single-creature upsert from the server-wide broadcast, subject to the revision check in
        /// ApplyClientSnapshot.
        /// </summary>
        void OnClientCreatureState(IxdeZaCreatureStateBroadcast wire, global::FishNet.Transporting.Channel channel)
        {
            if (_networkManager.IsServerStarted) return;
            try { ApplyClientSnapshot(FromWire(wire.Creature)); }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"IxdeZa creature state was rejected: {ex.Message}", this);
            }
        }

        void OnClientProgressionSnapshot(IxdeZaProgressionSnapshotBroadcast wire, global::FishNet.Transporting.Channel channel)
        {
            // Skipped on a running server, matching the creature snapshot handler.
            if (_networkManager.IsServerStarted) return;
            try
            {
                // An OwnerId of 0 yields null, and the checks below then reject the message.
                var progression = FromWire(wire.Progression);
                if (_clientActorId != 0 && progression.Owner.Value != _clientActorId)
                    throw new InvalidOperationException("Progression owner does not match the authenticated actor.");
                if (!TryApplyClientProgression(progression))
                    throw new InvalidOperationException("Progression snapshot is malformed or belongs to another owner.");
                // Updated only after the progression is accepted, so a refused snapshot leaves the
                // tracked stat unchanged.
                _clientTrackedStat = wire.TrackedStatValue;
                ProgressionChanged?.Invoke(_clientProgression);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"IxdeZa progression snapshot was rejected: {ex.Message}", this);
            }
        }

        /// <summary>
        /// Unlike the snapshot handlers, this one has no server check; inventory and progression
        /// are each optional, marked absent by OwnerId 0.
        /// </summary>
        void OnClientOwnerActionResult(IxdeZaOwnerActionResultBroadcast wire, global::FishNet.Transporting.Channel channel)
        {
            try
            {
                var inventory = wire.Inventory.OwnerId == 0 ? null : IxdeZaInventoryReplication.FromWire(wire.Inventory);
                var progression = wire.Progression.OwnerId == 0 ? null : FromWire(wire.Progression);
                // Either part owned by another actor rejects the whole result; before
                // authentication no owner check applies.
                if (_clientActorId != 0 && ((inventory != null && inventory.Owner.Value != _clientActorId) ||
                    (progression != null && progression.Owner.Value != _clientActorId)))
                    throw new InvalidOperationException("Owner action result does not match the authenticated actor.");
                // On a 255 rejection the last tracked stat is kept, and the event below reports
                // that previous value.
                if (wire.Status != 255) _clientTrackedStat = wire.TrackedStatValue;
                if (progression != null)
                {
                    if (!TryApplyClientProgression(progression))
                        throw new InvalidOperationException("Owner action progression is malformed or belongs to another owner.");
                    ProgressionChanged?.Invoke(_clientProgression);
                }
                // The inventory is only handed to listeners; this component does not store it.
                ClientOwnerActionCompleted?.Invoke(wire.RequestId,
                    new IxdeZaOwnerActionExecutionResult(wire.Status, inventory, progression, _clientTrackedStat));
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"IxdeZa owner action result was rejected: {ex.Message}", this);
            }
        }

        /// <summary>
        /// Every intent gets a reply: when actor mapping fails, owner stays default and the router
        /// still builds a rejection result for the connection.
        /// </summary>
        void OnServerAttributeIntent(NetworkConnection connection, IxdeZaAttributeIntentWire wire,
            global::FishNet.Transporting.Channel channel)
        {
            EntityId owner = default;
            try
            {
                if (_authenticator == null || !_authenticator.TryGetActor(connection, out ulong actorId))
                    throw new InvalidOperationException("Authenticated attribute owner mapping is unavailable.");
                owner = new EntityId(actorId);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"IxdeZa attribute intent was rejected: {ex.Message}", this);
            }
            // CaptureServerProgression is passed so the router can attach current progression
            // without any exception escaping.
            var result = IxdeZaAttributeServerIntentRouter.Process(
                owner, wire, _attributeIntentProcessor, CaptureServerProgression);
            _networkManager.ServerManager.Broadcast(connection, result, channel: global::FishNet.Transporting.Channel.Reliable);
        }

        /// <summary>
        /// Chooses between the allocate and retrain delegates by the intent kind; a kind whose
        /// delegate is null, or any other kind, falls through to UnsupportedAction.
        /// </summary>
        bool ProcessAttributeMutation(EntityId owner, IxdeZaAttributeIntentWire intent,
            out ProgressionSnapshot snapshot, out ProgressionMutationError error)
        {
            var action = (IxdeZaAttributeActionKind)intent.Kind;
            // int.MaxValue is passed as the maximum rank, so no rank cap is applied at this layer.
            if (action == IxdeZaAttributeActionKind.Allocate && _allocateAttribute != null)
                return _allocateAttribute(owner, intent.ExpectedRevision,
                    new ContentHandle(intent.AttributeHandle), intent.Amount, int.MaxValue, out snapshot, out error);
            if (action == IxdeZaAttributeActionKind.Retrain && _retrainAttributes != null)
                return _retrainAttributes(owner, intent.ExpectedRevision, out snapshot, out error);
            // The rejection still carries the owner's current progression, or null when no
            // progression delegate was configured.
            snapshot = _ensureProgression?.Invoke(owner);
            error = ProgressionMutationError.UnsupportedAction;
            return false;
        }

        /// <summary>
        /// Requires an authenticated actor, builds attribute state lazily if InitializeClient
        /// cleared it, and then lets that state validate the result.
        /// </summary>
        void OnClientAttributeResult(IxdeZaAttributeResultWire wire, global::FishNet.Transporting.Channel channel)
        {
            try
            {
                if (_clientActorId == 0) throw new InvalidOperationException("Authenticated actor mapping is unavailable.");
                if (_clientAttributeState == null)
                {
                    _clientAttributeState = new IxdeZaAttributeClientState(new EntityId(_clientActorId));
                    if (_clientProgression != null) _clientAttributeState.TryApplyProgressionSnapshot(_clientProgression);
                }
                if (!_clientAttributeState.TryApplyAttributeResult(wire))
                    throw new InvalidOperationException("Attribute result is malformed or belongs to another owner.");
                // The attribute state's snapshot becomes the stored progression, which keeps the
                // two in step for later progression snapshots.
                _clientProgression = _clientAttributeState.Snapshot;
                ProgressionChanged?.Invoke(_clientProgression);
                ClientAttributeCompleted?.Invoke(wire, _clientProgression);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"IxdeZa attribute result was rejected: {ex.Message}", this);
            }
        }

        /// <summary>
        /// Returns null for an invalid owner or a failing delegate, so the router can still answer
        /// without progression data.
        /// </summary>
        ProgressionSnapshot CaptureServerProgression(EntityId owner)
        {
            if (!owner.IsValid || _ensureProgression == null) return null;
            try { return _ensureProgression(owner); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Before authentication, it accepts any owner and keeps the newer-or-equal revision;
        /// afterwards, ordering and validation are left to the attribute client state.
        /// </summary>
        bool TryApplyClientProgression(ProgressionSnapshot progression)
        {
            // A null progression or another actor's progression is refused, and the callers turn
            // that refusal into a warning.
            if (progression == null || (_clientActorId != 0 && progression.Owner.Value != _clientActorId)) return false;
            if (_clientActorId == 0)
            {
                // With stored revision 5, an incoming revision 4 is ignored yet still returns
                // true; an incoming 5 or 6 replaces the stored snapshot.
                if (_clientProgression == null || progression.Revision >= _clientProgression.Revision)
                    _clientProgression = progression;
                return true;
            }
            // Built lazily for the case where a progression arrives after authentication but
            // InitializeClient had cleared the state.
            if (_clientAttributeState == null)
            {
                _clientAttributeState = new IxdeZaAttributeClientState(new EntityId(_clientActorId));
                if (_clientProgression != null) _clientAttributeState.TryApplyProgressionSnapshot(_clientProgression);
            }
            // The stored value is taken from the attribute state rather than from the argument, so
            // both always hold the same snapshot.
            if (!_clientAttributeState.TryApplyProgressionSnapshot(progression)) return false;
            _clientProgression = _clientAttributeState.Snapshot;
            return true;
        }

        /// <summary>
        /// Drops only strictly older revisions: with cached revision 3, an incoming 2 is ignored,
        /// while 3 or 4 replaces it and raises CreatureSnapshotChanged.
        /// </summary>
        void ApplyClientSnapshot(CreatureInteractionSnapshot snapshot)
        {
            if (_clientCreatures.TryGetValue(snapshot.EntityId, out var current) && snapshot.Revision < current.Revision)
                return;
            _clientCreatures[snapshot.EntityId] = snapshot;
            CreatureSnapshotChanged?.Invoke(snapshot);
        }

        /// <summary>
        /// Whitelist shared by SubmitOwnerAction and the server handler; any other enum value,
        /// including one cast from an unknown byte, is refused.
        /// </summary>
        static bool IsOwnerActionKind(IxdeZaOwnerActionKind kind)
            => kind == IxdeZaOwnerActionKind.Craft || kind == IxdeZaOwnerActionKind.TurnIn ||
               kind == IxdeZaOwnerActionKind.FormBond || kind == IxdeZaOwnerActionKind.Meditate;

        /// <summary>
        /// Builds the command wire and rejects request ID 0, so a command on the wire always
        /// carries an ID the client can correlate.
        /// </summary>
        public static IxdeZaCreatureInteractionCommandBroadcast ToWire(
            ulong requestId, EntityId targetId, int expectedRevision, ContentKey actionKey)
        {
            if (requestId == 0) throw new ArgumentOutOfRangeException(nameof(requestId));
            if (!targetId.IsValid) throw new ArgumentException("Target ID must be valid.", nameof(targetId));
            if (expectedRevision < 0) throw new ArgumentOutOfRangeException(nameof(expectedRevision));
            if (!actionKey.IsValid) throw new ArgumentException("Action key must be valid.", nameof(actionKey));
            return new IxdeZaCreatureInteractionCommandBroadcast
            {
                RequestId = requestId,
                TargetId = targetId.Value,
                ExpectedRevision = expectedRevision,
                ActionKey = actionKey.Value
            };
        }

        /// <summary>
        /// An invalid entity becomes the default wire value with EntityId 0, which FromWire maps
        /// back to the default snapshot.
        /// </summary>
        public static IxdeZaCreatureSnapshotWire ToWire(CreatureInteractionSnapshot snapshot)
        {
            if (!snapshot.EntityId.IsValid) return default;
            return new IxdeZaCreatureSnapshotWire
            {
                EntityId = snapshot.EntityId.Value,
                CreatureKey = snapshot.CreatureKey.Value,
                Corruption = snapshot.Corruption,
                Revision = snapshot.Revision,
                Resolution = (byte)snapshot.Resolution,
                BondEligible = snapshot.BondEligible
            };
        }

        /// <summary>
        /// Throws on an unknown resolution byte, negative corruption or revision, or a key that
        /// fails to parse; all client callers catch these exceptions and log them.
        /// </summary>
        public static CreatureInteractionSnapshot FromWire(IxdeZaCreatureSnapshotWire wire)
        {
            // EntityId 0 is the "no snapshot" marker written by ToWire, so it decodes to the
            // default snapshot without further checks.
            if (wire.EntityId == 0) return default;
            var resolution = (CreatureInteractionResolution)wire.Resolution;
            if (resolution != CreatureInteractionResolution.None &&
                resolution != CreatureInteractionResolution.Blessed &&
                resolution != CreatureInteractionResolution.Corrupted)
                throw new ArgumentOutOfRangeException(nameof(wire), "Unknown creature resolution.");
            if (wire.Corruption < 0 || wire.Revision < 0) throw new ArgumentOutOfRangeException(nameof(wire));
            return new CreatureInteractionSnapshot(new EntityId(wire.EntityId), ContentKey.Parse(wire.CreatureKey),
                wire.Corruption, wire.Revision, resolution, wire.BondEligible);
        }

        /// <summary>
        /// Converts element by element in the same order; an entry without a valid entity becomes a
        /// default wire entry with EntityId 0.
        /// </summary>
        public static IxdeZaCreatureSnapshotBroadcast ToWire(
            IReadOnlyList<CreatureInteractionSnapshot> snapshots)
        {
            if (snapshots == null) throw new ArgumentNullException(nameof(snapshots));
            var wire = new IxdeZaCreatureSnapshotWire[snapshots.Count];
            for (int i = 0; i < wire.Length; i++) wire[i] = ToWire(snapshots[i]);
            return new IxdeZaCreatureSnapshotBroadcast { Creatures = wire };
        }

        /// <summary>
        /// Null becomes a default wire value whose OwnerId 0 means "absent". The size limits are
        /// checked before any array is allocated.
        /// </summary>
        public static IxdeZaProgressionSnapshotWire ToWire(ProgressionSnapshot snapshot)
        {
            if (snapshot == null) return default;
            EnsureProgressionCollectionBounds(snapshot.Masteries.Count, nameof(snapshot.Masteries));
            EnsureProgressionCollectionBounds(snapshot.Knowledge.Count, nameof(snapshot.Knowledge));
            EnsureProgressionCollectionBounds(snapshot.Titles.Count, nameof(snapshot.Titles));
            var quests = new IxdeZaQuestProgressWire[snapshot.Quests.Count];
            // The outcome handle is copied for every quest, including active ones, where FromWire
            // ignores it.
            for (int i = 0; i < quests.Length; i++) {
                var quest = snapshot.Quests[i];
                quests[i] = new IxdeZaQuestProgressWire {
                    QuestHandle = quest.Quest.Value,
                    Status = (byte)quest.Status,
                    OutcomeHandle = quest.Outcome.Value
                };
            }
            var techniques = new uint[snapshot.Techniques.Count];
            for (int i = 0; i < techniques.Length; i++) techniques[i] = snapshot.Techniques[i].Value;
            var reputations = new IxdeZaReputationWire[snapshot.Reputations.Count];
            for (int i = 0; i < reputations.Length; i++)
                reputations[i] = new IxdeZaReputationWire
                {
                    FactionHandle = snapshot.Reputations[i].Faction.Value,
                    Value = snapshot.Reputations[i].Value
                };
            var bonds = new IxdeZaBondWire[snapshot.Bonds.Count];
            for (int i = 0; i < bonds.Length; i++)
                bonds[i] = new IxdeZaBondWire
                {
                    CreatureHandle = snapshot.Bonds[i].Creature.Value,
                    Affinity = snapshot.Bonds[i].Affinity
                };
            var attributes = new IxdeZaAttributeAllocationWire[snapshot.Attributes.Count];
            for (int i = 0; i < attributes.Length; i++)
                attributes[i] = new IxdeZaAttributeAllocationWire
                {
                    AttributeHandle = snapshot.Attributes[i].Attribute.Value,
                    Rank = snapshot.Attributes[i].Rank
                };
            var masteries = new IxdeZaMasteryWire[snapshot.Masteries.Count];
            for (int i = 0; i < masteries.Length; i++)
                masteries[i] = new IxdeZaMasteryWire
                {
                    Handle = snapshot.Masteries[i].Mastery.Value,
                    Experience = snapshot.Masteries[i].Experience,
                    Level = snapshot.Masteries[i].Level
                };
            var knowledge = new uint[snapshot.Knowledge.Count];
            for (int i = 0; i < knowledge.Length; i++) knowledge[i] = snapshot.Knowledge[i].Value;
            var titles = new uint[snapshot.Titles.Count];
            for (int i = 0; i < titles.Length; i++) titles[i] = snapshot.Titles[i].Value;
            return new IxdeZaProgressionSnapshotWire
            {
                OwnerId = snapshot.Owner.Value,
                Revision = snapshot.Revision,
                Quests = quests,
                TechniqueHandles = techniques,
                Reputations = reputations,
                Bonds = bonds,
                UnspentAttributePoints = snapshot.UnspentAttributePoints,
                Attributes = attributes,
                Masteries = masteries,
                Knowledge = knowledge,
                Titles = titles
            };
        }

        /// <summary>
        /// OwnerId 0 decodes to null. Null arrays count as empty, and the size limits run on the
        /// arrays as received, before any entries are built.
        /// </summary>
        public static ProgressionSnapshot FromWire(IxdeZaProgressionSnapshotWire wire)
        {
            if (wire.OwnerId == 0) return null;
            var masteriesWire = wire.Masteries ?? Array.Empty<IxdeZaMasteryWire>();
            var knowledgeWire = wire.Knowledge ?? Array.Empty<uint>();
            var titlesWire = wire.Titles ?? Array.Empty<uint>();
            EnsureProgressionCollectionBounds(masteriesWire.Length, nameof(wire.Masteries));
            EnsureProgressionCollectionBounds(knowledgeWire.Length, nameof(wire.Knowledge));
            EnsureProgressionCollectionBounds(titlesWire.Length, nameof(wire.Titles));
            var questSource = wire.Quests ?? Array.Empty<IxdeZaQuestProgressWire>();
            var quests = new QuestProgressEntry[questSource.Length];
            for (int i = 0; i < quests.Length; i++) {
                var questHandle = new ContentHandle(questSource[i].QuestHandle);
                var status = (QuestProgressStatus)questSource[i].Status;
                // Only Active, ReadyToTurnIn and Resolved are accepted; any other status byte
                // throws, so one bad quest rejects the whole snapshot.
                quests[i] = status switch {
                    QuestProgressStatus.Active => QuestProgressEntry.Active(questHandle),
                    QuestProgressStatus.ReadyToTurnIn => QuestProgressEntry.ReadyToTurnIn(
                        questHandle, new ContentHandle(questSource[i].OutcomeHandle)),
                    QuestProgressStatus.Resolved => QuestProgressEntry.Resolved(
                        questHandle, new ContentHandle(questSource[i].OutcomeHandle)),
                    _ => throw new ArgumentOutOfRangeException(nameof(wire), "Unknown quest progress status.")
                };
            }
            var techniqueSource = wire.TechniqueHandles ?? Array.Empty<uint>();
            var techniques = new ContentHandle[techniqueSource.Length];
            for (int i = 0; i < techniques.Length; i++) techniques[i] = new ContentHandle(techniqueSource[i]);
            var reputationSource = wire.Reputations ?? Array.Empty<IxdeZaReputationWire>();
            var reputations = new ReputationEntry[reputationSource.Length];
            for (int i = 0; i < reputations.Length; i++)
                reputations[i] = new ReputationEntry(new ContentHandle(reputationSource[i].FactionHandle),
                    reputationSource[i].Value);
            var bondsSource = wire.Bonds ?? Array.Empty<IxdeZaBondWire>();
            var bonds = new BondEntry[bondsSource.Length];
            for (int i = 0; i < bonds.Length; i++)
                bonds[i] = new BondEntry(new ContentHandle(bondsSource[i].CreatureHandle), bondsSource[i].Affinity);
            var attributesSource = wire.Attributes ?? Array.Empty<IxdeZaAttributeAllocationWire>();
            var attributes = new AttributeAllocationEntry[attributesSource.Length];
            for (int i = 0; i < attributes.Length; i++)
                attributes[i] = new AttributeAllocationEntry(new ContentHandle(attributesSource[i].AttributeHandle),
                    attributesSource[i].Rank);
            var masteries = new MasteryEntry[masteriesWire.Length];
            for (int i = 0; i < masteries.Length; i++)
                masteries[i] = new MasteryEntry(new ContentHandle(masteriesWire[i].Handle),
                    masteriesWire[i].Experience, masteriesWire[i].Level);
            var knowledge = new ContentHandle[knowledgeWire.Length];
            for (int i = 0; i < knowledge.Length; i++) knowledge[i] = new ContentHandle(knowledgeWire[i]);
            var titles = new ContentHandle[titlesWire.Length];
            for (int i = 0; i < titles.Length; i++) titles[i] = new ContentHandle(titlesWire[i]);
            return new ProgressionSnapshot(new EntityId(wire.OwnerId), wire.Revision, quests, techniques,
                reputations, bonds, wire.UnspentAttributePoints, attributes, masteries, knowledge, titles);
        }

        /// <summary>
        /// Reports the offending collection name and count in the exception so a rejected snapshot
        /// can be traced.
        /// </summary>
        static void EnsureProgressionCollectionBounds(int count, string collectionName)
        {
            if (count > MaximumProgressionCollectionEntries)
                throw new ArgumentOutOfRangeException(collectionName, count,
                    $"Progression collection cannot exceed {MaximumProgressionCollectionEntries} entries.");
        }

        /// <summary>
        /// Server result encoder. HasResourceResult is true only when the resource result has a
        /// valid action key, and ProgressionStatus is 0 when no progression result exists.
        /// </summary>
        static IxdeZaCreatureInteractionResultBroadcast ToWire(ulong requestId,
            CreatureInteractionExecutionResult result, int trackedStat,
            QuestProgressionResult? progressionResult, ProgressionSnapshot progression)
        {
            var resource = result.ResourceResult;
            return new IxdeZaCreatureInteractionResultBroadcast
            {
                RequestId = requestId,
                Status = (int)result.Status,
                ActorId = result.ActorId.Value,
                ActionKey = result.ActionKey.Value,
                Snapshot = ToWire(result.Snapshot),
                HasResourceResult = resource.ActionKey.IsValid,
                ResourceStatus = (int)resource.Status,
                ResourceStatKey = resource.StatKey.Value,
                ResourcePreviousValue = resource.PreviousValue,
                ResourceCurrentValue = resource.CurrentValue,
                TrackedStatValue = trackedStat,
                HasProgressionResult = progressionResult.HasValue,
                ProgressionStatus = progressionResult.HasValue ? (int)progressionResult.Value.Status : 0,
                Progression = ToWire(progression)
            };
        }

        /// <summary>
        /// Client result decoder: blank keys become default keys, an actor ID of 0 becomes an
        /// invalid EntityId, and the resource result is rebuilt only when its flag is set.
        /// </summary>
        static CreatureInteractionExecutionResult FromWire(IxdeZaCreatureInteractionResultBroadcast wire)
        {
            var actionKey = string.IsNullOrWhiteSpace(wire.ActionKey) ? default : ContentKey.Parse(wire.ActionKey);
            var resourceStat = string.IsNullOrWhiteSpace(wire.ResourceStatKey) ? default
                : ContentKey.Parse(wire.ResourceStatKey);
            // The wire has no separate resource action key, so the outer action key is reused for
            // it.
            var resource = !wire.HasResourceResult ? default : new WorldActionExecutionResult(
                (WorldActionExecutionStatus)wire.ResourceStatus, actionKey, resourceStat,
                wire.ResourcePreviousValue, wire.ResourceCurrentValue);
            var actor = wire.ActorId == 0 ? default : new EntityId(wire.ActorId);
            // The int status is narrowed to a byte before the enum cast, so only its low eight
            // bits reach the result.
            return new CreatureInteractionExecutionResult((CreatureInteractionExecutionStatus)(byte)wire.Status,
                actor, actionKey, FromWire(wire.Snapshot), resource);
        }

        /// <summary>
        /// Allocation callback; it returns success and supplies the resulting snapshot or an error,
        /// and ProcessAttributeMutation always passes int.MaxValue as maximumRank.
        /// </summary>
        public delegate bool AllocateAttributeHandler(EntityId owner, uint expectedRevision, ContentHandle attribute,
            int amount, int maximumRank, out ProgressionSnapshot snapshot, out ProgressionMutationError error);

        /// <summary>
        /// Retrain callback; it is checked against the expected progression revision the client
        /// sent and returns a snapshot or an error like the allocation delegate.
        /// </summary>
        public delegate bool RetrainAttributesHandler(EntityId owner, uint expectedRevision,
            out ProgressionSnapshot snapshot, out ProgressionMutationError error);
    }
}
