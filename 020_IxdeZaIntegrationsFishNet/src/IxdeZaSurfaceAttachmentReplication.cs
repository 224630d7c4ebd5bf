/*
 * Carries surface attachment place and recover commands over FishNet broadcasts. A client sends
 * one command at a time, numbered one past its last accepted sequence. On the server, the route
 * resolves the sender's actor, validates the wire and runs the command against the authority. This
 * component then bumps a revision, sends the issuer its inventory and every client a full
 * snapshot, and replies with a result that carries the owner's last accepted sequence. Clients
 * keep only newer snapshots by revision and an owner cursor, filled from owner state or results,
 * which must exist before anything can be submitted.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// One instance runs in server mode after InitializeServer (authority and route set) or client
    /// mode after InitializeClient (both null). Both modes share the NetworkManager it sits on.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaSurfaceAttachmentReplication : MonoBehaviour
    {
        private NetworkManager _networkManager;
        private IxdeZaFishNetAuthenticator _authenticator;
        private IxdeZaSurfaceAttachmentServerRoute _route;
        private SurfaceAttachmentAuthority _authority;
        /// <summary>
        /// Starts at 1 so the first snapshot a client receives beats its reset revision of 0 in
        /// OnClientSnapshot.
        /// </summary>
        private ulong _serverRevision = 1;
        /// <summary>
        /// Starts at 1 because 0 means "nothing pending" in _pendingRequestId, and Validate rejects
        /// it.
        /// </summary>
        private ulong _nextRequestId = 1;
        /// <summary>
        /// Highest snapshot revision applied on the client; snapshots at or below it are dropped.
        /// </summary>
        private ulong _clientRevision;
        /// <summary>
        /// Set by client session acceptance; while 0, RequireClient blocks submission and
        /// OnClientOwnerState ignores everything.
        /// </summary>
        private ulong _clientActorId;
        /// <summary>
        /// Highest sequence the server reported as accepted for this actor; the next command uses
        /// this plus one.
        /// </summary>
        private ulong _clientLastSequence;
        private ulong _pendingRequestId;
        /// <summary>
        /// Becomes true when owner state or a matching result arrives; submission requires it, so a
        /// fresh session must wait for the server's owner state.
        /// </summary>
        private bool _hasOwnerState;
        private IReadOnlyList<SurfaceAttachmentObject> _clientRows = Array.Empty<SurfaceAttachmentObject>();
        /// <summary>
        /// Keeps OnEnable from registering the broadcast handlers twice.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// Records which authenticator event is hooked, so Unsubscribe removes exactly what
        /// Subscribe added.
        /// </summary>
        private bool _serverSubscribed;
        private bool _clientSubscribed;
        public IReadOnlyList<SurfaceAttachmentObject> ClientAttachments => _clientRows;
        public ulong ClientObserverRevision => _clientRevision;
        public ulong ClientLastAcceptedSequence => _clientLastSequence;
        public bool HasOwnerState => _hasOwnerState;
        public bool HasPendingCommand => _pendingRequestId != 0;
        public event Action<IxdeZaSurfaceAttachmentResultBroadcast> ClientCommandCompleted;
        public event Action<IReadOnlyList<SurfaceAttachmentObject>> ClientAttachmentsChanged;
        /// <summary>
        /// Unsubscribe runs before the fields are replaced because it detaches from whatever
        /// authenticator is currently stored. Subscribe then hooks the server session event, since
        /// the authority is non-null.
        /// </summary>
        public void InitializeServer(
            SurfaceAttachmentAuthority authority,
            IxdeZaSurfaceAttachmentServerRoute route,
            IxdeZaFishNetAuthenticator authenticator)
        {
            Unsubscribe();
            _authority = authority ?? throw new ArgumentNullException(nameof(authority));
            _route = route ?? throw new ArgumentNullException(nameof(route));
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            Subscribe();
        }
        /// <summary>
        /// Clearing the authority and route makes Subscribe hook the client session event, and
        /// makes RequireClient, which rejects a non-null route, allow submission.
        /// </summary>
        public void InitializeClient(IxdeZaFishNetAuthenticator authenticator)
        {
            Unsubscribe();
            _authority = null;
            _route = null;
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            Subscribe();
        }
        /// <summary>
        /// Uses sequence = last accepted + 1; for example, a cursor of 4 sends 5. The returned
        /// request ID matches the RequestId later passed to ClientCommandCompleted. The codec
        /// throws on invalid input before anything is sent, but the request ID has already been
        /// taken from the counter.
        /// </summary>
        public ulong SubmitPlace(
            uint inventoryRevision,
            int selectedSlot,
            VoxelAddress support,
            VoxelHitFace face)
        {
            RequireClient();
            var requestId = NextRequestId();
            var wire = IxdeZaSurfaceAttachmentWireCodec.Place(
                requestId,
                _clientLastSequence + 1,
                inventoryRevision,
                selectedSlot,
                support,
                face);
            BroadcastPending(requestId, wire);
            return requestId;
        }
        public ulong SubmitRecover(
            uint inventoryRevision,
            EntityId attachmentId)
        {
            RequireClient();
            var requestId = NextRequestId();
            var wire = IxdeZaSurfaceAttachmentWireCodec.Recover(
                requestId,
                _clientLastSequence + 1,
                inventoryRevision,
                attachmentId);
            BroadcastPending(requestId, wire);
            return requestId;
        }
        /// <summary>
        /// Throws when there is no started client, in server mode, without a session actor or owner
        /// cursor, while another command awaits its result, or when the sequence cannot advance
        /// past ulong.MaxValue.
        /// </summary>
        private void RequireClient()
        {
            if (_networkManager == null
                || !_networkManager.IsClientStarted
                || _route != null
                || _clientActorId == 0
                || !_hasOwnerState
                || _pendingRequestId != 0
                || _clientLastSequence == ulong.MaxValue)
                throw new InvalidOperationException(
                    "Attachment owner cursor or connected client is unavailable.");
        }
        private void BroadcastPending(
            ulong requestId,
            IxdeZaSurfaceAttachmentCommandBroadcast wire)
        {
            // Set before sending so a result that arrives for this ID is recognised. On a send
            // failure it is cleared again, so HasPendingCommand does not stay true.
            _pendingRequestId = requestId;
            try
            {
                _networkManager.ClientManager.Broadcast(wire);
            }
            catch
            {
                _pendingRequestId = 0;
                throw;
            }
        }
        /// <summary>
        /// Post-increment hands out 1, 2, 3 and so on. In an unchecked context the counter wraps to
        /// 0 after ulong.MaxValue, and the next call throws.
        /// </summary>
        private ulong NextRequestId()
        {
            if (_nextRequestId == 0)
                throw new OverflowException("Attachment request IDs exhausted.");
            return _nextRequestId++;
        }
        private void Awake()
            => _networkManager = GetComponent<NetworkManager>();
        /// <summary>
        /// Server handlers require authentication, so FishNet drops commands and snapshot requests
        /// from unauthenticated connections before they reach this code. Subscribe is repeated
        /// because OnDisable unsubscribed.
        /// </summary>
        private void OnEnable()
        {
            if (_networkManager == null)
                _networkManager = GetComponent<NetworkManager>();
            if (_registered)
                return;
            _networkManager.ServerManager.RegisterBroadcast<
                IxdeZaSurfaceAttachmentCommandBroadcast>(
                OnServerCommand,
                requireAuthentication: true);
            _networkManager.ServerManager.RegisterBroadcast<
                IxdeZaSurfaceAttachmentSnapshotRequestBroadcast>(
                OnServerSnapshotRequest,
                requireAuthentication: true);
            _networkManager.ClientManager.RegisterBroadcast<
                IxdeZaSurfaceAttachmentResultBroadcast>(OnClientResult);
            _networkManager.ClientManager.RegisterBroadcast<
                IxdeZaSurfaceAttachmentSnapshotBroadcast>(OnClientSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<
                IxdeZaSurfaceAttachmentOwnerStateBroadcast>(OnClientOwnerState);
            _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
            _registered = true;
            Subscribe();
        }
        /// <summary>
        /// Besides removing handlers, resets client state; listeners receive an empty attachment
        /// list.
        /// </summary>
        private void OnDisable()
        {
            if (_registered)
            {
                _networkManager.ServerManager.UnregisterBroadcast<
                    IxdeZaSurfaceAttachmentCommandBroadcast>(OnServerCommand);
                _networkManager.ServerManager.UnregisterBroadcast<
                    IxdeZaSurfaceAttachmentSnapshotRequestBroadcast>(OnServerSnapshotRequest);
                _networkManager.ClientManager.UnregisterBroadcast<
                    IxdeZaSurfaceAttachmentResultBroadcast>(OnClientResult);
                _networkManager.ClientManager.UnregisterBroadcast<
                    IxdeZaSurfaceAttachmentSnapshotBroadcast>(OnClientSnapshot);
                _networkManager.ClientManager.UnregisterBroadcast<
                    IxdeZaSurfaceAttachmentOwnerStateBroadcast>(OnClientOwnerState);
                _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
                _registered = false;
            }
            Unsubscribe();
            ResetClient();
        }
        /// <summary>
        /// The owner's last accepted sequence is read after the route has executed, so an accepted
        /// command is already reflected in the result. It is also read independently of the
        /// decision, so rejected commands still report the current cursor.
        /// </summary>
        private void OnServerCommand(
            NetworkConnection connection,
            IxdeZaSurfaceAttachmentCommandBroadcast wire,
            Channel channel)
        {
            // Does nothing unless the instance was initialized as a server.
            if (_route == null || _authority == null || connection == null)
                return;
            var decision = _route.Execute(connection, wire);
            ulong ownerId = 0;
            bool authenticated = _authenticator != null
                && _authenticator.TryGetActor(connection, out ownerId);
            ulong owner = authenticated
                ? _authority.LastAcceptedSequence(new EntityId(ownerId))
                : 0UL;
            if (decision.IsAccepted)
            {
                try
                {
                    // The revision advances only for accepted commands. An overflow here is caught
                    // below, after the authority has already committed the change.
                    if (_serverRevision == ulong.MaxValue)
                        throw new OverflowException("Attachment revisions exhausted.");
                    _serverRevision++;
                    // Updated inventory goes only to the issuing connection; the snapshot below
                    // goes to every client.
                    if (decision.AuthorityResult.Inventory != null)
                        _networkManager.ServerManager.Broadcast(
                            connection,
                            IxdeZaInventoryReplication.ToWire(
                                decision.AuthorityResult.Inventory));
                    PublishSnapshot();
                }
                catch (Exception exception)
                {
                    Debug.LogError(
                        "Attachment committed but publication failed: "
                        + exception.Message,
                        this);
                }
            }
            // OwnerId is 0 when the connection has no actor. AuthorityStatus is -1 when the route
            // rejected the command before the authority ran.
            _networkManager.ServerManager.Broadcast(
                connection,
                new IxdeZaSurfaceAttachmentResultBroadcast
                {
                    RequestId = wire.RequestId,
                    OwnerId = authenticated ? ownerId : 0,
                    LastAcceptedSequence = owner,
                    TransportStatus = (byte)decision.TransportStatus,
                    AuthorityStatus = decision.AuthorityResult == null
                        ? -1
                        : (int)decision.AuthorityResult.Status,
                    Message = decision.Message
                });
        }
        /// <summary>
        /// Sends the whole captured state under the current revision, not a change list.
        /// </summary>
        private void PublishSnapshot()
        {
            var wire = IxdeZaSurfaceAttachmentObserverCodec.ToWire(
                _serverRevision,
                _authority.Capture());
            _networkManager.ServerManager.Broadcast(wire);
        }
        private void OnServerSnapshotRequest(
            NetworkConnection connection,
            IxdeZaSurfaceAttachmentSnapshotRequestBroadcast wire,
            Channel channel)
        {
            // Only connections with an authenticated actor get a reply. The reply is always the
            // full snapshot plus owner state, whatever the request carries.
            if (_authority == null
                || _authenticator == null
                || !_authenticator.TryGetActor(connection, out _))
                return;
            var wire2 = IxdeZaSurfaceAttachmentObserverCodec.ToWire(
                _serverRevision,
                _authority.Capture());
            _networkManager.ServerManager.Broadcast(connection, wire2);
            SendOwnerState(connection);
        }
        /// <summary>
        /// Drops results that do not match the one pending request, including ID 0.
        /// </summary>
        private void OnClientResult(
            IxdeZaSurfaceAttachmentResultBroadcast wire,
            Channel channel)
        {
            if (wire.RequestId == 0 || wire.RequestId != _pendingRequestId)
                return;
            // A result for a different owner is dropped and the command stays pending. The
            // exception is owner 0 with an Unauthenticated status: this ends the command, clears
            // the owner cursor so submissions stop, and asks for a fresh snapshot.
            if (wire.OwnerId != _clientActorId)
            {
                if (wire.OwnerId == 0
                    && wire.TransportStatus
                        == (byte)IxdeZaSurfaceAttachmentTransportStatus.Unauthenticated)
                {
                    _pendingRequestId = 0;
                    _hasOwnerState = false;
                    ClientCommandCompleted?.Invoke(wire);
                    RequestSnapshot();
                }
                return;
            }
            _pendingRequestId = 0;
            // Math.Max keeps the cursor from moving backwards; for example, with a cursor of 7, a
            // result reporting 5 leaves it at 7.
            _clientLastSequence = Math.Max(
                _clientLastSequence,
                wire.LastAcceptedSequence);
            _hasOwnerState = true;
            ClientCommandCompleted?.Invoke(wire);
        }
        private void OnClientOwnerState(
            IxdeZaSurfaceAttachmentOwnerStateBroadcast wire,
            Channel channel)
        {
            // Ignored on a host, whose local server already holds the state. Also ignored before a
            // session actor is known, and for other actors.
            if (_networkManager.IsServerStarted || _clientActorId == 0
                || wire.OwnerId != _clientActorId)
                return;
            // Raises the cursor only; an older report never lowers it.
            _clientLastSequence = Math.Max(
                _clientLastSequence,
                wire.LastAcceptedSequence);
            _hasOwnerState = true;
        }
        private void OnClientSnapshot(
            IxdeZaSurfaceAttachmentSnapshotBroadcast wire,
            Channel channel)
        {
            // Stale and duplicate snapshots are dropped. For example, with revision 3 held, a
            // second 3 is ignored and 4 is applied.
            if (_networkManager.IsServerStarted || wire.Revision <= _clientRevision)
                return;
            try
            {
                // If decoding throws, rows and revision stay as they were and a fresh snapshot is
                // requested.
                var rows = IxdeZaSurfaceAttachmentObserverCodec.FromWire(wire);
                _clientRows = rows;
                _clientRevision = wire.Revision;
                ClientAttachmentsChanged?.Invoke(rows);
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "Attachment snapshot rejected: " + exception.Message,
                    this);
                RequestSnapshot();
            }
        }
        private void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            // Any state other than Started clears the client mirror and its cursor.
            if (args.ConnectionState != LocalConnectionState.Started)
                ResetClient();
        }
        private void ResetClient()
        {
            // Resetting the revision to 0 lets the next snapshot from any server be accepted.
            _clientRevision = 0;
            _clientActorId = _clientLastSequence = _pendingRequestId = 0;
            _hasOwnerState = false;
            _clientRows = Array.Empty<SurfaceAttachmentObject>();
            // Listeners are told the attachments are now empty.
            ClientAttachmentsChanged?.Invoke(_clientRows);
        }
        private void RequestSnapshot()
        {
            // Sends only while the client is started; otherwise the request is silently skipped.
            if (_networkManager != null && _networkManager.IsClientStarted)
                _networkManager.ClientManager.Broadcast(
                    new IxdeZaSurfaceAttachmentSnapshotRequestBroadcast
                    {
                        KnownRevision = _clientRevision
                    });
        }
        /// <summary>
        /// Chooses the server or client session event by whether an authority is set. The flags
        /// stop duplicate handlers when both an Initialize method and OnEnable call this.
        /// </summary>
        private void Subscribe()
        {
            if (_authenticator == null)
                return;
            if (_authority != null && !_serverSubscribed)
            {
                _authenticator.OnServerSessionAccepted += OnServerSessionAccepted;
                _serverSubscribed = true;
            }
            if (_authority == null && !_clientSubscribed)
            {
                _authenticator.OnClientSessionAccepted += OnClientSessionAccepted;
                _clientSubscribed = true;
            }
        }
        private void Unsubscribe()
        {
            if (_authenticator != null && _serverSubscribed)
                _authenticator.OnServerSessionAccepted -= OnServerSessionAccepted;
            if (_authenticator != null && _clientSubscribed)
                _authenticator.OnClientSessionAccepted -= OnClientSessionAccepted;
            // Both flags are cleared even if no authenticator is stored.
            _serverSubscribed = _clientSubscribed = false;
        }
        /// <summary>
        /// A newly accepted session gets the full snapshot and its own owner cursor, which lets
        /// that client start submitting.
        /// </summary>
        private void OnServerSessionAccepted(NetworkConnection connection, ulong actorId)
        {
            if (connection != null && _authority != null)
            {
                _networkManager.ServerManager.Broadcast(
                    connection,
                    IxdeZaSurfaceAttachmentObserverCodec.ToWire(
                        _serverRevision,
                        _authority.Capture()));
                SendOwnerState(connection);
            }
        }
        private void SendOwnerState(NetworkConnection connection)
        {
            // Sends nothing if the connection has no resolvable actor.
            if (_authority == null
                || _authenticator == null
                || !_authenticator.TryGetActor(connection, out var actorId))
                return;
            _networkManager.ServerManager.Broadcast(
                connection,
                new IxdeZaSurfaceAttachmentOwnerStateBroadcast
                {
                    OwnerId = actorId,
                    LastAcceptedSequence = _authority.LastAcceptedSequence(
                        new EntityId(actorId))
                });
        }
        private void OnClientSessionAccepted(ulong actorId, string resumeToken)
        {
            // Reset comes first because it zeroes _clientActorId. Assigning the actor afterwards
            // gives the new session a clean cursor and rows.
            ResetClient();
            _clientActorId = actorId;
            RequestSnapshot();
        }
    }
    /// <summary>
    /// Immutable outcome of one routed command. AuthorityResult is null whenever the route rejected
    /// the command before the authority ran.
    /// </summary>
    public sealed class IxdeZaSurfaceAttachmentServerDecision
    {
        internal IxdeZaSurfaceAttachmentServerDecision(
            ulong requestId,
            IxdeZaSurfaceAttachmentTransportStatus transportStatus,
            InventoryTransactionResult authorityResult,
            string message)
        {
            RequestId = requestId;
            TransportStatus = transportStatus;
            AuthorityResult = authorityResult;
            // A null message is stored as an empty string, so the result broadcast always carries
            // text.
            Message = message ?? string.Empty;
        }
        public ulong RequestId { get; }
        public IxdeZaSurfaceAttachmentTransportStatus TransportStatus { get; }
        public InventoryTransactionResult AuthorityResult { get; }
        public string Message { get; }
        /// <summary>
        /// Accepted only when the command was executed and the authority itself accepted it.
        /// </summary>
        public bool IsAccepted
            => TransportStatus == IxdeZaSurfaceAttachmentTransportStatus.Executed
                && AuthorityResult != null
                && AuthorityResult.IsAccepted;
    }
    public sealed class IxdeZaSurfaceAttachmentServerRoute
    {
        private readonly SurfaceAttachmentAuthority _authority;
        /// <summary>
        /// Returning null or 0 both mean the connection has no actor.
        /// </summary>
        private readonly Func<NetworkConnection, ulong?> _resolveActor;
        private readonly Action<EntityId> _prepareActor;
        public IxdeZaSurfaceAttachmentServerRoute(
            SurfaceAttachmentAuthority authority,
            Func<NetworkConnection, ulong?> resolveActor,
            Action<EntityId> prepareActor)
        {
            _authority = authority ?? throw new ArgumentNullException(nameof(authority));
            _resolveActor = resolveActor ?? throw new ArgumentNullException(nameof(resolveActor));
            _prepareActor = prepareActor ?? throw new ArgumentNullException(nameof(prepareActor));
        }
        /// <summary>
        /// Checks run in a fixed order: connection, actor, wire validation, then the authority. A
        /// failure in the resolver or the authority becomes ServerUnavailable, and a validation
        /// failure becomes Malformed; each failure is returned as a decision instead of thrown.
        /// </summary>
        public IxdeZaSurfaceAttachmentServerDecision Execute(
            NetworkConnection connection,
            IxdeZaSurfaceAttachmentCommandBroadcast wire)
        {
            if (connection == null)
                return Reject(
                    wire.RequestId,
                    IxdeZaSurfaceAttachmentTransportStatus.Unauthenticated,
                    "Attachment connection is unavailable.");
            ulong? actor;
            try
            {
                actor = _resolveActor(connection);
            }
            catch (Exception exception)
            {
                return Reject(
                    wire.RequestId,
                    IxdeZaSurfaceAttachmentTransportStatus.ServerUnavailable,
                    exception.Message);
            }
            if (!actor.HasValue || actor.Value == 0)
                return Reject(
                    wire.RequestId,
                    IxdeZaSurfaceAttachmentTransportStatus.Unauthenticated,
                    "Authenticated attachment actor is unavailable.");
            try
            {
                IxdeZaSurfaceAttachmentWireCodec.Validate(wire);
            }
            catch (ArgumentException exception)
            {
                return Reject(
                    wire.RequestId,
                    IxdeZaSurfaceAttachmentTransportStatus.Malformed,
                    exception.Message);
            }
            var owner = new EntityId(actor.Value);
            try
            {
                // Runs for the owner before the authority command, inside the same try, so its
                // exceptions also become ServerUnavailable.
                _prepareActor(owner);
                // Validate has already limited Kind to Place or Recover, so anything that is not
                // Place is a recovery.
                var result = wire.Kind == (byte)IxdeZaSurfaceAttachmentCommandKind.Place
                    ? _authority.Place(
                        owner,
                        wire.Sequence,
                        wire.ExpectedInventoryRevision,
                        wire.SelectedSlot,
                        IxdeZaSurfaceAttachmentWireCodec.Support(wire),
                        (VoxelHitFace)wire.Face)
                    : _authority.Recover(
                        owner,
                        wire.Sequence,
                        wire.ExpectedInventoryRevision,
                        new EntityId(wire.AttachmentId),
                        false);
                return new IxdeZaSurfaceAttachmentServerDecision(
                    wire.RequestId,
                    IxdeZaSurfaceAttachmentTransportStatus.Executed,
                    result,
                    result.Message);
            }
            catch (Exception exception)
            {
                return Reject(
                    wire.RequestId,
                    IxdeZaSurfaceAttachmentTransportStatus.ServerUnavailable,
                    exception.Message);
            }
        }
        private static IxdeZaSurfaceAttachmentServerDecision Reject(
            ulong requestId,
            IxdeZaSurfaceAttachmentTransportStatus status,
            string message)
            => new IxdeZaSurfaceAttachmentServerDecision(
                requestId,
                status,
                null,
                message);
    }
    /// <summary>
    /// Builds command broadcasts from typed arguments and checks that every field matches its
    /// command kind. Both builders and the server route pass through Validate.
    /// </summary>
    public static class IxdeZaSurfaceAttachmentWireCodec
    {
        /// <summary>
        /// AttachmentId is not set, because Validate requires it to be 0 for placements.
        /// </summary>
        public static IxdeZaSurfaceAttachmentCommandBroadcast Place(
            ulong requestId,
            ulong sequence,
            uint expectedInventoryRevision,
            int selectedSlot,
            VoxelAddress support,
            VoxelHitFace face)
            => Validate(new IxdeZaSurfaceAttachmentCommandBroadcast
            {
                RequestId = requestId,
                Kind = (byte)IxdeZaSurfaceAttachmentCommandKind.Place,
                Sequence = sequence,
                ExpectedInventoryRevision = expectedInventoryRevision,
                SelectedSlot = selectedSlot,
                SupportChunkX = support.Chunk.X,
                SupportChunkY = support.Chunk.Y,
                SupportChunkZ = support.Chunk.Z,
                SupportLocalIndex = support.LocalIndex,
                Face = (byte)face
            });
        /// <summary>
        /// Unused placement fields get the exact sentinels Validate demands for recoveries: slot
        /// -1, local index -1, face 255, and chunk coordinates left at 0.
        /// </summary>
        public static IxdeZaSurfaceAttachmentCommandBroadcast Recover(
            ulong requestId,
            ulong sequence,
            uint expectedInventoryRevision,
            EntityId attachmentId)
            => Validate(new IxdeZaSurfaceAttachmentCommandBroadcast
            {
                RequestId = requestId,
                Kind = (byte)IxdeZaSurfaceAttachmentCommandKind.Recover,
                Sequence = sequence,
                ExpectedInventoryRevision = expectedInventoryRevision,
                SelectedSlot = -1,
                SupportLocalIndex = -1,
                Face = 255,
                AttachmentId = attachmentId.Value
            });
        /// <summary>
        /// Returns the same wire so builders can validate and return in one expression. Throws
        /// ArgumentException on any mismatch.
        /// </summary>
        public static IxdeZaSurfaceAttachmentCommandBroadcast Validate(
            IxdeZaSurfaceAttachmentCommandBroadcast wire)
        {
            if (wire.RequestId == 0 || wire.Sequence == 0)
                throw new ArgumentException(
                    "Attachment request and sequence must be nonzero.",
                    nameof(wire));
            switch ((IxdeZaSurfaceAttachmentCommandKind)wire.Kind)
            {
                case IxdeZaSurfaceAttachmentCommandKind.Place:
                    // A placement needs no attachment ID, a non-negative slot and index, and a
                    // face value of 5 or less.
                    if (wire.AttachmentId != 0 || wire.SelectedSlot < 0
                        || wire.SupportLocalIndex < 0 || wire.Face > 5)
                        throw new ArgumentException(
                            "Invalid attachment placement intent.",
                            nameof(wire));
                    break;
                case IxdeZaSurfaceAttachmentCommandKind.Recover:
                    // A recovery needs a nonzero attachment ID, and every placement field must
                    // hold its sentinel.
                    if (wire.AttachmentId == 0 || wire.SelectedSlot != -1
                        || wire.SupportChunkX != 0 || wire.SupportChunkY != 0
                        || wire.SupportChunkZ != 0 || wire.SupportLocalIndex != -1
                        || wire.Face != 255)
                        throw new ArgumentException(
                            "Invalid attachment recovery intent.",
                            nameof(wire));
                    break;
                default:
                    throw new ArgumentException(
                        "Unknown attachment command kind.",
                        nameof(wire));
            }
            return wire;
        }
        /// <summary>
        /// Validates again before use and rejects recoveries, so the address it returns is always
        /// built from a valid placement.
        /// </summary>
        public static VoxelAddress Support(
            IxdeZaSurfaceAttachmentCommandBroadcast wire)
        {
            Validate(wire);
            if (wire.Kind != (byte)IxdeZaSurfaceAttachmentCommandKind.Place)
                throw new ArgumentException("Recovery has no support address.", nameof(wire));
            return new VoxelAddress(
                new ChunkCoord(
                    wire.SupportChunkX,
                    wire.SupportChunkY,
                    wire.SupportChunkZ),
                wire.SupportLocalIndex);
        }
    }
}
