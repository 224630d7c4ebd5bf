/*
 * Carries ability formula edit, equip and delete commands from a FishNet client to the server, and
 * sends results and owner snapshots back to the one connection involved. On the server,
 * InitializeServer builds an owner authority session. When the authenticator accepts a session,
 * that connection gets its actor's owner snapshot, and each incoming command is resolved to the
 * connection's authenticated actor before the session processes it. On the client,
 * InitializeClient creates an owner cache that hands out request ids and must accept each result
 * or snapshot before the matching event is raised. Broadcast handlers are registered in OnEnable
 * and removed in OnDisable, and two flags track the authenticator subscriptions so each event
 * handler is attached at most once.
 */
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Owner-scoped formula authoring transport. Source snapshots are directed at the owning connection; server never broadcasts one actor's templates.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaAbilityFormulaReplication : MonoBehaviour
    {
        /// <summary>
        /// Taken from the same GameObject, which RequireComponent guarantees has a NetworkManager;
        /// null until Awake or OnEnable runs.
        /// </summary>
        private NetworkManager _networkManager;
        /// <summary>
        /// Maps server connections to actor ids and raises the session accepted events this
        /// component listens to.
        /// </summary>
        private IxdeZaFishNetAuthenticator _authenticator;
        private AbilityFormulaAuthority _formulaAuthority;
        private AbilityLoadoutStore _loadoutStore;
        /// <summary>
        /// Fallback request counter, used only when there is no owner cache. It starts at 1; once
        /// it returns ulong.MaxValue, the increment wraps it to 0 in C#'s default unchecked
        /// context, and the next allocation throws.
        /// </summary>
        private ulong _nextRequestId = 1;
        /// <summary>
        /// Actor id accepted for this client. Zero makes every Submit method throw and every client
        /// receive handler drop its message.
        /// </summary>
        private ulong _clientActorId;
        /// <summary>
        /// Keeps RegisterHandlers from registering the broadcast handlers a second time while they
        /// are already registered.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// Non-null only after InitializeServer; RegisterHandlers uses its presence to choose
        /// between the server and client session events.
        /// </summary>
        private IxdeZaFormulaOwnerAuthoritySession _ownerSession;
        /// <summary>
        /// Client-side state that allocates request ids, matches results to pending requests and
        /// applies owner snapshots.
        /// </summary>
        private IxdeZaFormulaOwnerClientCache _ownerCache;
        /// <summary>
        /// Records whether OnServerSessionAccepted is currently attached, so it is removed only
        /// when attached and added only once.
        /// </summary>
        private bool _serverSessionSubscribed;
        /// <summary>
        /// Same role as the server flag, but for OnClientSessionAccepted.
        /// </summary>
        private bool _clientSessionSubscribed;
        /// <summary>
        /// These optional providers may be null; they are stored and handed to the owner session
        /// when it is built.
        /// </summary>
        private Func<EntityId, ProgressionSnapshot> _ensureProgression;
        private Func<EntityId, FormulaCompileContext> _compileContextProvider;
        private Func<EntityId, bool> _inCombatProvider;
        private Func<EntityId, FormulaPreparationContext> _preparationContextProvider;

        /// <summary>
        /// Raised only after the owner cache has matched the result's request id and applied its
        /// snapshot.
        /// </summary>
        public event Action<ulong, IxdeZaFormulaEditResultBroadcast> FormulaEditCompleted;
        public event Action<ulong, IxdeZaFormulaEquipResultBroadcast> FormulaEquipCompleted;

        public ulong ClientActorId => _clientActorId;
        public IxdeZaFormulaOwnerClientCache OwnerCache => _ownerCache;

        /// <summary>
        /// Raised before the per-formula FormulaSnapshotReceived events for the same owner
        /// snapshot.
        /// </summary>
        public event Action<IxdeZaFormulaOwnerSnapshotBroadcast> FormulaOwnerSnapshotReceived;

        /// <summary>
        /// Prefers the owner cache so request ids and pending-request tracking come from one place;
        /// the local counter covers the case where no cache exists.
        /// </summary>
        private ulong AllocateRequestId()
        {
            if (_ownerCache != null) return _ownerCache.BeginRequest();
            if (_nextRequestId == 0) throw new OverflowException("Request ID space exhausted.");
            var id = _nextRequestId; _nextRequestId++; return id;
        }

        /// <summary>
        /// Switches this component into server mode. Handlers from any earlier setup are detached
        /// first, so a replaced authenticator no longer calls into this instance.
        /// </summary>
        public void InitializeServer(
            AbilityFormulaAuthority formulaAuthority,
            AbilityLoadoutStore loadoutStore,
            IxdeZaFishNetAuthenticator authenticator,
            Func<EntityId, ProgressionSnapshot> ensureProgression = null,
            Func<EntityId, FormulaCompileContext> compileContextProvider = null,
            Func<EntityId, bool> inCombatProvider = null,
            Func<AbilityFormulaBlueprint, bool> sourceCellValidator = null,
            Func<EntityId, FormulaPreparationContext> preparationContextProvider = null)
        {
            if (_authenticator != null && _clientSessionSubscribed)
            {
                _authenticator.OnClientSessionAccepted -= OnClientSessionAccepted;
            }

            if (_authenticator != null && _serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted -= OnServerSessionAccepted;
            }

            _clientSessionSubscribed = false;
            _serverSessionSubscribed = false;

            // The authority and authenticator are mandatory; loadoutStore and all providers may be
            // null.
            _formulaAuthority = formulaAuthority ?? throw new ArgumentNullException(nameof(formulaAuthority));
            _loadoutStore = loadoutStore;
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _ensureProgression = ensureProgression;
            _compileContextProvider = compileContextProvider;
            _inCombatProvider = inCombatProvider;
            _preparationContextProvider = preparationContextProvider;
            // sourceCellValidator is not stored on this component; it reaches only the session.
            _ownerSession = new IxdeZaFormulaOwnerAuthoritySession(
                _formulaAuthority,
                _loadoutStore,
                _ensureProgression,
                _compileContextProvider,
                _inCombatProvider,
                sourceCellValidator,
                _preparationContextProvider);
            // Both flags were cleared above, so this always attaches to the new authenticator.
            // Each accepted connection then receives its owner snapshot.
            if (_authenticator != null && !_serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted += OnServerSessionAccepted;
                _serverSessionSubscribed = true;
            }
        }

        /// <summary>
        /// Switches this component into client mode. Clearing _ownerSession is what makes
        /// RegisterHandlers choose the client event after a later re-enable.
        /// </summary>
        public void InitializeClient(IxdeZaFishNetAuthenticator authenticator)
        {
            if (_authenticator != null && _serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted -= OnServerSessionAccepted;
            }

            if (_authenticator != null && _clientSessionSubscribed)
            {
                _authenticator.OnClientSessionAccepted -= OnClientSessionAccepted;
            }

            _serverSessionSubscribed = false;
            _clientSessionSubscribed = false;

            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _authenticator.OnClientSessionAccepted += OnClientSessionAccepted;
            _clientSessionSubscribed = true;
            _formulaAuthority = null;
            _loadoutStore = null;
            _ownerSession = null;
            _preparationContextProvider = null;
            // A fresh cache replaces any earlier one, so requests pending before this call are no
            // longer tracked.
            _ownerCache = new IxdeZaFormulaOwnerClientCache();
        }

        /// <summary>
        /// Runs on the client once authentication succeeds. It records the actor id that gates all
        /// sends and receives, then tells the cache a reconnect has begun.
        /// </summary>
        private void OnClientSessionAccepted(ulong actorId, string resumeToken)
        {
            _clientActorId = actorId;
            if (_ownerCache == null) _ownerCache = new IxdeZaFormulaOwnerClientCache();
            _ownerCache.BeginReconnect();
        }

        /// <summary>
        /// Pushes the actor's owner snapshot only to the newly accepted connection. It does nothing
        /// before InitializeServer, or before the NetworkManager is found.
        /// </summary>
        private void OnServerSessionAccepted(NetworkConnection connection, ulong actorId)
        {
            if (_ownerSession == null || connection == null || _networkManager == null)
            {
                return;
            }

            // The true argument is FishNet's requireAuthenticated flag; Reliable keeps snapshots
            // from being dropped.
            _networkManager.ServerManager.Broadcast(connection,
                _ownerSession.CaptureOwnerSnapshot(new EntityId(actorId)), true, Channel.Reliable);
        }

        /// <summary>
        /// Raised once for each formula that decodes successfully, whether it arrives alone or
        /// inside an owner snapshot.
        /// </summary>
        public event Action<AbilityFormulaBlueprint> FormulaSnapshotReceived;

        /// <summary>
        /// Drops snapshots that arrive before authentication. Decoding is tied to this client's
        /// actor, and a snapshot that fails to decode is ignored without an event.
        /// </summary>
        private void OnClientFormulaSourceSnapshot(IxdeZaFormulaSourceSnapshotBroadcast wire, Channel channel)
        {
            if (_clientActorId == 0) return;
            if (IxdeZaFormulaWireCodec.TryDecodeSnapshot(wire, new EntityId(_clientActorId), out var blueprint))
                FormulaSnapshotReceived?.Invoke(blueprint);
        }

        /// <summary>
        /// The owner event and the per-formula events fire only if the cache accepts the snapshot
        /// for this actor.
        /// </summary>
        private void OnClientFormulaOwnerSnapshot(IxdeZaFormulaOwnerSnapshotBroadcast wire, Channel channel)
        {
            if (_clientActorId == 0 || _ownerCache == null) return;
            if (_ownerCache.TryApplyOwnerSnapshot(wire, new EntityId(_clientActorId)))
            {
                FormulaOwnerSnapshotReceived?.Invoke(wire);
                // Route each formula through the public snapshot event.
                foreach (var formulaSnapshot in wire.Formulas ?? Array.Empty<IxdeZaFormulaSourceSnapshotBroadcast>())
                {
                    // A null Formulas array is treated as empty. Formulas that fail to decode are
                    // skipped while the rest are still raised.
                    if (IxdeZaFormulaWireCodec.TryDecodeSnapshot(formulaSnapshot, new EntityId(_clientActorId), out var blueprint))
                        FormulaSnapshotReceived?.Invoke(blueprint);
                }
            }
        }

        /// <summary>
        /// Server-only send of one formula's source. The connection's authenticated actor must own
        /// the blueprint; for example, actor 7 sending a formula owned by 9 throws, and nothing is
        /// sent.
        /// </summary>
        public void SendFormulaSnapshot(NetworkConnection connection, AbilityFormulaBlueprint blueprint)
        {
            if (_networkManager == null || !_networkManager.IsServerStarted)
            {
                throw new InvalidOperationException("FishNet server is required to send snapshots.");
            }

            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (blueprint == null)
            {
                throw new ArgumentNullException(nameof(blueprint));
            }

            if (_authenticator == null || !_authenticator.TryGetActor(connection, out var authenticatedActorId))
            {
                throw new InvalidOperationException("Unauthenticated formula actor.");
            }

            if (authenticatedActorId != blueprint.Owner.Value)
            {
                throw new InvalidOperationException(
                    $"Formula source snapshot cannot be sent to non-owner connection (actor: {authenticatedActorId}, owner: {blueprint.Owner.Value}).");
            }

            // A null DisplayName is sent as empty. SourceTemplateKey is null when
            // HasSourceTemplate is false.
            var cells = IxdeZaFormulaWireCodec.EncodeCells(blueprint.Cells);
            _networkManager.ServerManager.Broadcast(connection, new IxdeZaFormulaSourceSnapshotBroadcast
            {
                FormulaId = blueprint.Id.Value,
                FormulaRevision = blueprint.Revision,
                DisplayName = blueprint.DisplayName ?? string.Empty,
                Cells = cells,
                HasSourceTemplate = blueprint.SourceTemplateKey.HasValue,
                SourceTemplateKey = blueprint.SourceTemplateKey.HasValue ? blueprint.SourceTemplateKey.Value.Value : null
            }, true, Channel.Reliable);
        }

        /// <summary>
        /// Edit without a source template key.
        /// </summary>
        public ulong SubmitEdit(
            AbilityFormulaId formulaId,
            uint expectedRevision,
            uint expectedProgressionRevision,
            string displayName,
            IReadOnlyList<AbilityFormulaCell> cells)
        {
            return SubmitEdit(formulaId, expectedRevision, expectedProgressionRevision, displayName, cells, null);
        }

        /// <summary>
        /// Returns the request id that later arrives with FormulaEditCompleted, so callers can
        /// match the reply to their call. The expected revisions are passed through for the server
        /// session to check.
        /// </summary>
        public ulong SubmitEdit(
            AbilityFormulaId formulaId,
            uint expectedRevision,
            uint expectedProgressionRevision,
            string displayName,
            IReadOnlyList<AbilityFormulaCell> cells,
            ContentKey? sourceTemplateKey)
        {
            // All three conditions are needed: the NetworkManager found, the client started, and
            // the actor accepted through OnClientSessionAccepted.
            if (_networkManager == null || !_networkManager.IsClientStarted || _clientActorId == 0)
            {
                throw new InvalidOperationException("Authenticated FishNet client is required.");
            }

            // The id is allocated before sending, so the cache can recognise the result when it
            // arrives.
            var requestId = AllocateRequestId();
            var wire = IxdeZaFormulaWireCodec.EncodeCells(cells);
            _networkManager.ClientManager.Broadcast(new IxdeZaFormulaEditCommandBroadcast
            {
                RequestId = requestId,
                FormulaId = formulaId.Value,
                ExpectedFormulaRevision = expectedRevision,
                ExpectedProgressionRevision = expectedProgressionRevision,
                DisplayName = displayName ?? string.Empty,
                Cells = wire,
                HasSourceTemplate = sourceTemplateKey.HasValue,
                SourceTemplateKey = sourceTemplateKey.HasValue ? sourceTemplateKey.Value.Value : null
            }, Channel.Reliable);
            return requestId;
        }

        /// <summary>
        /// Equip that passes 0 as the expected progression revision.
        /// </summary>
        public ulong SubmitEquip(AbilityFormulaId formulaId, uint formulaRevision, byte slot, FormulaPreparationContext context, uint expectedLoadoutRevision)
        {
            return SubmitEquip(formulaId, formulaRevision, slot, context, expectedLoadoutRevision, 0);
        }

        /// <summary>
        /// Returns the request id that comes back with FormulaEquipCompleted.
        /// </summary>
        public ulong SubmitEquip(AbilityFormulaId formulaId, uint formulaRevision, byte slot, FormulaPreparationContext context, uint expectedLoadoutRevision, uint expectedProgressionRevision)
        {
            if (_networkManager == null || !_networkManager.IsClientStarted || _clientActorId == 0)
            {
                throw new InvalidOperationException("Authenticated FishNet client is required.");
            }

            var requestId = AllocateRequestId();
            // The preparation context enum is narrowed to a byte for the wire.
            _networkManager.ClientManager.Broadcast(new IxdeZaFormulaEquipCommandBroadcast
            {
                RequestId = requestId,
                FormulaId = formulaId.Value,
                FormulaRevision = formulaRevision,
                Slot = slot,
                PreparationContext = (byte)context,
                ExpectedLoadoutRevision = expectedLoadoutRevision,
                ExpectedProgressionRevision = expectedProgressionRevision
            }, Channel.Reliable);
            return requestId;
        }

        /// <summary>
        /// Returns the request id. If the server rejects a delete before processing it, the reply
        /// is an edit result, so that reply comes through FormulaEditCompleted.
        /// </summary>
        public ulong SubmitDelete(AbilityFormulaId formulaId, uint formulaRevision, uint expectedProgressionRevision)
        {
            if (_networkManager == null || !_networkManager.IsClientStarted || _clientActorId == 0)
            {
                throw new InvalidOperationException("Authenticated FishNet client is required.");
            }

            var requestId = AllocateRequestId();
            _networkManager.ClientManager.Broadcast(new IxdeZaFormulaDeleteCommandBroadcast
            {
                RequestId = requestId,
                FormulaId = formulaId.Value,
                FormulaRevision = formulaRevision,
                ExpectedProgressionRevision = expectedProgressionRevision
            }, Channel.Reliable);
            return requestId;
        }

        /// <summary>
        /// Caches the required NetworkManager before any enable callback uses it.
        /// </summary>
        private void Awake()
        {
            _networkManager = GetComponent<NetworkManager>();
        }

        /// <summary>
        /// Looks up the manager again in case OnEnable runs without it set, then registers all
        /// handlers.
        /// </summary>
        private void OnEnable()
        {
            if (_networkManager == null)
            {
                _networkManager = GetComponent<NetworkManager>();
            }

            RegisterHandlers();
        }

        /// <summary>
        /// Removes handlers so a disabled component stops reacting to network traffic and
        /// authenticator events.
        /// </summary>
        private void OnDisable()
        {
            UnregisterHandlers();
        }

        /// <summary>
        /// Server and client broadcast handlers are registered together, whatever the mode. Before
        /// either Initialize call, _authenticator is null, so only the broadcasts are registered
        /// and the Initialize call subscribes later.
        /// </summary>
        private void RegisterHandlers()
        {
            if (_registered || _networkManager == null)
            {
                return;
            }

            // Server mode is recognised by an existing owner session; client mode by its absence.
            if (_authenticator != null && _ownerSession != null && !_serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted += OnServerSessionAccepted;
                _serverSessionSubscribed = true;
            }

            if (_authenticator != null && _ownerSession == null && !_clientSessionSubscribed)
            {
                _authenticator.OnClientSessionAccepted += OnClientSessionAccepted;
                _clientSessionSubscribed = true;
            }

            _networkManager.ServerManager.RegisterBroadcast<IxdeZaFormulaEditCommandBroadcast>(OnServerFormulaEdit);
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaFormulaDeleteCommandBroadcast>(OnServerFormulaDelete);
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaFormulaEquipCommandBroadcast>(OnServerFormulaEquip);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaFormulaEditResultBroadcast>(OnClientFormulaEditResult);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaFormulaEquipResultBroadcast>(OnClientFormulaEquipResult);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaFormulaSourceSnapshotBroadcast>(OnClientFormulaSourceSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaFormulaOwnerSnapshotBroadcast>(OnClientFormulaOwnerSnapshot);
            _registered = true;
        }

        /// <summary>
        /// Broadcast handlers are removed only if they were registered. Authenticator handlers are
        /// removed only if their flags are set.
        /// </summary>
        private void UnregisterHandlers()
        {
            if (_registered && _networkManager != null)
            {
                _networkManager.ServerManager.UnregisterBroadcast<IxdeZaFormulaEditCommandBroadcast>(OnServerFormulaEdit);
                _networkManager.ServerManager.UnregisterBroadcast<IxdeZaFormulaDeleteCommandBroadcast>(OnServerFormulaDelete);
                _networkManager.ServerManager.UnregisterBroadcast<IxdeZaFormulaEquipCommandBroadcast>(OnServerFormulaEquip);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaFormulaEditResultBroadcast>(OnClientFormulaEditResult);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaFormulaEquipResultBroadcast>(OnClientFormulaEquipResult);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaFormulaSourceSnapshotBroadcast>(OnClientFormulaSourceSnapshot);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaFormulaOwnerSnapshotBroadcast>(OnClientFormulaOwnerSnapshot);
            }

            if (_authenticator != null && _serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted -= OnServerSessionAccepted;
            }

            if (_authenticator != null && _clientSessionSubscribed)
            {
                _authenticator.OnClientSessionAccepted -= OnClientSessionAccepted;
            }

            // Clearing the flags lets the next OnEnable re-subscribe through RegisterHandlers.
            _serverSessionSubscribed = false;
            _clientSessionSubscribed = false;
            _registered = false;
        }

        /// <summary>
        /// The actor always comes from the connection's authentication, never from the message.
        /// Commands on a server that is not initialized, or from unauthenticated connections, are
        /// rejected.
        /// </summary>
        private void OnServerFormulaEdit(NetworkConnection connection, IxdeZaFormulaEditCommandBroadcast wire, Channel channel)
        {
            if (_ownerSession == null || _authenticator == null ||
                !_authenticator.TryGetActor(connection, out var authenticatedActorId))
            {
                // The rejection echoes RequestId so the client cache can match it. TransportStatus
                // 2 and UnknownFormula are the fixed values for this path.
                _networkManager.ServerManager.Broadcast(connection, new IxdeZaFormulaEditResultBroadcast
                {
                    RequestId = wire.RequestId,
                    TransportStatus = 2,
                    Error = FormulaAuthorityError.UnknownFormula
                }, true, Channel.Reliable);
                return;
            }

            var result = _ownerSession.ProcessEdit(
                new EntityId(authenticatedActorId),
                wire);

            // The session's result goes back only to the sender, on the reliable channel.
            _networkManager.ServerManager.Broadcast(connection, result, true, Channel.Reliable);
        }

        /// <summary>
        /// Same gate as edits. The rejection reply uses the edit result type.
        /// </summary>
        private void OnServerFormulaDelete(NetworkConnection connection, IxdeZaFormulaDeleteCommandBroadcast wire, Channel channel)
        {
            if (_ownerSession == null || _authenticator == null ||
                !_authenticator.TryGetActor(connection, out var authenticatedActorId))
            {
                _networkManager.ServerManager.Broadcast(connection, new IxdeZaFormulaEditResultBroadcast
                {
                    RequestId = wire.RequestId,
                    TransportStatus = 2,
                    Error = FormulaAuthorityError.UnknownFormula
                }, true, Channel.Reliable);
                return;
            }

            // Deletes are processed for the authenticated actor only.
            var result = _ownerSession.ProcessDelete(new EntityId(authenticatedActorId), wire);

            _networkManager.ServerManager.Broadcast(connection, result, true, Channel.Reliable);
        }

        /// <summary>
        /// Same gate as edits, but the rejection also echoes the requested slot.
        /// </summary>
        private void OnServerFormulaEquip(NetworkConnection connection, IxdeZaFormulaEquipCommandBroadcast wire, Channel channel)
        {
            if (_ownerSession == null || _authenticator == null ||
                !_authenticator.TryGetActor(connection, out var authenticatedActorId))
            {
                _networkManager.ServerManager.Broadcast(connection, new IxdeZaFormulaEquipResultBroadcast
                {
                    RequestId = wire.RequestId,
                    Slot = wire.Slot,
                    TransportStatus = 2,
                    Error = FormulaAuthorityError.UnknownFormula
                }, true, Channel.Reliable);
                return;
            }

            var result = _ownerSession.ProcessEquip(
                new EntityId(authenticatedActorId),
                wire);

            _networkManager.ServerManager.Broadcast(connection, result, true, Channel.Reliable);
        }

        /// <summary>
        /// Unmatched or late results are dropped silently. The event fires only after the cache
        /// completes the request and applies its snapshot for this actor.
        /// </summary>
        private void OnClientFormulaEditResult(IxdeZaFormulaEditResultBroadcast wire, Channel channel)
        {
            if (_ownerCache == null || _clientActorId == 0 || !_ownerCache.TryCompleteRequestAndApply(wire.RequestId, wire.OwnerSnapshot, new EntityId(_clientActorId))) return;
            FormulaEditCompleted?.Invoke(wire.RequestId, wire);
        }

        /// <summary>
        /// Mirrors the edit result path for equip results.
        /// </summary>
        private void OnClientFormulaEquipResult(IxdeZaFormulaEquipResultBroadcast wire, Channel channel)
        {
            if (_ownerCache == null || _clientActorId == 0 || !_ownerCache.TryCompleteRequestAndApply(wire.RequestId, wire.OwnerSnapshot, new EntityId(_clientActorId))) return;
            FormulaEquipCompleted?.Invoke(wire.RequestId, wire);
        }
    }
}
