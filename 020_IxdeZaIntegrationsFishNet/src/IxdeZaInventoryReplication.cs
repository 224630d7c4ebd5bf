/*
 * Carries inventory commands, dropped-item state and per-actor inventory snapshots between a
 * FishNet server and its clients. A client's Submit encodes an IWorldCommand with an increasing
 * request ID. The server's OnServerCommand checks the authenticated actor and per-connection
 * request order, runs the command through ServerInventoryAuthority, then sends voxel batches, drop
 * deltas, the sender's new inventory and a result message. When a session is accepted, the server
 * sends that connection the full drop set and the actor's inventory; clients apply later drop
 * deltas and ask for a full snapshot when one cannot be applied. Whichever of InitializeServer or
 * InitializeClient ran last sets the role, clearing the other role's references; the static
 * ToWire/FromWire pairs convert core types to broadcast structs and back.
 */
using System;
using System.Runtime.CompilerServices;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using IxdeZa.Core.Application;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Must sit on the same GameObject as a NetworkManager, which Awake fetches and which hosts
    /// every broadcast registration below.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaInventoryReplication : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, with a fallback in OnEnable; each network call goes through it.
        /// </summary>
        private NetworkManager _networkManager;
        private IxdeZaFishNetAuthenticator _authenticator;
        private IxdeZaVoxelReplication _voxelReplication;
        /// <summary>
        /// Non-null only in the server role; server handlers check it to decide whether to act.
        /// </summary>
        private ServerInventoryAuthority _serverAuthority;
        /// <summary>
        /// Non-null only in the client role; it also decides whether the client session event is
        /// subscribed.
        /// </summary>
        private DroppedItemStore _clientDrops;
        /// <summary>
        /// Latest inventory accepted for the local actor; its revision never goes down (see
        /// ApplyOwnerActionSnapshot).
        /// </summary>
        private InventorySnapshot _clientInventory;
        /// <summary>
        /// Zero means no accepted client session, and incoming inventory snapshots are then
        /// dropped.
        /// </summary>
        private ulong _clientActorId;
        /// <summary>
        /// Stops handlers from being registered twice across repeated enables.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// Tracks whether the server session event is currently subscribed, so Subscribe never adds
        /// the handler twice and Unsubscribe only removes handlers that were added.
        /// </summary>
        private bool _serverSessionSubscribed;
        private bool _clientSessionSubscribed;

        /// <summary>
        /// Starts at 1 because request ID 0 is refused by ToWire and by the server. After
        /// ulong.MaxValue is handed out, the increment wraps to 0 and Submit throws from then on.
        /// </summary>
        private ulong _nextRequestId = 1UL;
        /// <summary>
        /// Highest accepted request ID per connection. ConditionalWeakTable holds its keys weakly,
        /// so entries do not keep closed connections alive.
        /// </summary>
        private readonly ConditionalWeakTable<NetworkConnection, RequestSequence> _requestSequences =
            new ConditionalWeakTable<NetworkConnection, RequestSequence>();

        private sealed class RequestSequence
        {
            /// <summary>
            /// Starts at 0, so the first valid request (ID 1 or more) is always newer.
            /// </summary>
            public ulong Last;
        }

        /// <summary>
        /// Raised on the server for every command, including rejections and failures.
        /// </summary>
        public event Action<WorldCommandResult> ServerCommandCompleted;
        public event Action<ulong, WorldCommandStatus, string> ClientCommandCompleted;
        /// <summary>
        /// Carries the request ID and a percentage strictly between 0 and 100.
        /// </summary>
        public event Action<ulong, int> ClientMiningProgress;
        public event Action<DroppedItemDelta, DroppedItemApplyStatus> DropDeltaProcessed;
        public event Action<DroppedItemSetSnapshot> DropsReplaced;
        public event Action<InventorySnapshot> InventoryChanged;
        public ulong ClientActorId => _clientActorId;
        public InventorySnapshot ClientInventory => _clientInventory;

        /// <summary>
        /// A null snapshot is ignored. A snapshot with the wrong owner, or one arriving with no
        /// session, throws. A snapshot with a lower revision is dropped silently, while an equal
        /// revision still replaces the current one. Example: with revision 5 held, revision 5 is
        /// applied and raises InventoryChanged, but revision 4 is ignored.
        /// </summary>
        public void ApplyOwnerActionSnapshot(InventorySnapshot snapshot)
        {
            if (snapshot == null) return;
            if (_clientActorId == 0UL || snapshot.Owner.Value != _clientActorId)
                throw new InvalidOperationException(
                    "Owner action inventory does not match the authenticated actor.");
            if (_clientInventory != null && snapshot.Revision < _clientInventory.Revision) return;
            _clientInventory = snapshot;
            InventoryChanged?.Invoke(snapshot);
        }

        public void InitializeServer(
            ServerInventoryAuthority authority,
            IxdeZaFishNetAuthenticator authenticator,
            IxdeZaVoxelReplication voxelReplication)
        {
            // Runs before the fields are replaced, because it removes handlers from whichever
            // authenticator is currently stored.
            UnsubscribeAuthenticator();
            ResetClientSession();
            // Clearing the client store turns off the client drop handlers and the client session
            // subscription.
            _clientDrops = null;
            _serverAuthority = authority ?? throw new ArgumentNullException(nameof(authority));
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _voxelReplication = voxelReplication ?? throw new ArgumentNullException(nameof(voxelReplication));
            // Passes the authority's AllocateActorId as a delegate, so actor IDs handed out at
            // authentication come from the authority.
            _authenticator.ConfigureServerActorAllocator(_serverAuthority.AllocateActorId);
            // Must come after the fields are set: SubscribeAuthenticator only adds the server
            // handler when _serverAuthority is non-null.
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Broadcasts a dropped-item delta to all clients on the reliable channel.
        /// </summary>
        public void BroadcastServerDropDelta(DroppedItemDelta delta)
        {
            if (delta == null) throw new ArgumentNullException(nameof(delta));
            if (_networkManager != null && _networkManager.IsServerStarted)
                _networkManager.ServerManager.Broadcast(ToWire(delta),
                    true, Channel.Reliable);
        }

        /// <summary>
        /// Clearing the server references makes OnServerCommand answer with ExecutionFailed and
        /// makes OnServerSnapshotRequest do nothing.
        /// </summary>
        public void InitializeClient(
            DroppedItemStore drops, IxdeZaFishNetAuthenticator authenticator)
        {
            UnsubscribeAuthenticator();
            ResetClientSession();
            _serverAuthority = null;
            _voxelReplication = null;
            _clientDrops = drops ?? throw new ArgumentNullException(nameof(drops));
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            SubscribeAuthenticator();
        }

        private void Awake() { _networkManager = GetComponent<NetworkManager>(); }

        /// <summary>
        /// Re-registers and re-subscribes after a disable. The authority, store and authenticator
        /// set by Initialize survive OnDisable, so the same role resumes.
        /// </summary>
        private void OnEnable()
        {
            if (_networkManager == null) _networkManager = GetComponent<NetworkManager>();
            RegisterHandlers();
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Also raises InventoryChanged(null) if an inventory was held.
        /// </summary>
        private void OnDisable()
        {
            UnregisterHandlers();
            UnsubscribeAuthenticator();
            ResetClientSession();
        }

        /// <summary>
        /// Sends a client command to the server and returns its request ID.
        /// </summary>
        public ulong Submit(IWorldCommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (_networkManager == null || !_networkManager.IsClientStarted)
                throw new InvalidOperationException(
                    "A connected FishNet client is required.");
            if (_nextRequestId == 0UL)
                throw new OverflowException("Inventory request ID space is exhausted.");
            var id = _nextRequestId++;
            var wire = ToWire(id, command);
            _networkManager.ClientManager.Broadcast(wire, Channel.Reliable);
            return id;
        }

        /// <summary>
        /// Registers server and client handlers together, whatever the role. The true on the server
        /// registrations accepts messages only from authenticated connections. Client handlers
        /// filter by role themselves.
        /// </summary>
        private void RegisterHandlers()
        {
            if (_registered || _networkManager == null) return;
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaInventoryCommandBroadcast>(
                OnServerCommand, true);
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaDroppedItemSnapshotRequestBroadcast>(
                OnServerSnapshotRequest, true);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaInventoryCommandResultBroadcast>(
                OnClientCommandResult);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaDroppedItemDeltaBroadcast>(
                OnClientDropDelta);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaDroppedItemSnapshotBroadcast>(
                OnClientDropSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaInventorySnapshotBroadcast>(
                OnClientInventorySnapshot);
            // Clears the client session whenever the local client leaves the Started state.
            _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
            _registered = true;
        }

        /// <summary>
        /// Mirrors RegisterHandlers exactly; the _registered flag keeps it from running when
        /// nothing was registered.
        /// </summary>
        private void UnregisterHandlers()
        {
            if (!_registered || _networkManager == null) return;
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaInventoryCommandBroadcast>(
                OnServerCommand);
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaDroppedItemSnapshotRequestBroadcast>(
                OnServerSnapshotRequest);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaInventoryCommandResultBroadcast>(
                OnClientCommandResult);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaDroppedItemDeltaBroadcast>(
                OnClientDropDelta);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaDroppedItemSnapshotBroadcast>(
                OnClientDropSnapshot);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaInventorySnapshotBroadcast>(
                OnClientInventorySnapshot);
            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
            _registered = false;
        }

        /// <summary>
        /// Safe to call repeatedly from OnEnable and both Initialize methods; each flag keeps its
        /// handler from being added twice.
        /// </summary>
        private void SubscribeAuthenticator()
        {
            if (_authenticator == null) return;
            if (_serverAuthority != null && !_serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted += OnServerSessionAccepted;
                _serverSessionSubscribed = true;
            }
            if (_clientDrops != null && !_clientSessionSubscribed)
            {
                _authenticator.OnClientSessionAccepted += OnClientSessionAccepted;
                _clientSessionSubscribed = true;
            }
        }

        private void UnsubscribeAuthenticator()
        {
            if (_authenticator != null && _serverSessionSubscribed)
                _authenticator.OnServerSessionAccepted -= OnServerSessionAccepted;
            if (_authenticator != null && _clientSessionSubscribed)
                _authenticator.OnClientSessionAccepted -= OnClientSessionAccepted;
            // Both flags are cleared even when no authenticator is stored, so a later Subscribe
            // against a new authenticator adds fresh handlers.
            _serverSessionSubscribed = false;
            _clientSessionSubscribed = false;
        }

        /// <summary>
        /// Forgets the connection's previous request sequence, so a new session may start again at
        /// request ID 1 without being refused as stale. The drop set is sent before the inventory,
        /// both only to this connection.
        /// </summary>
        private void OnServerSessionAccepted(NetworkConnection connection, ulong actorId)
        {
            _requestSequences.Remove(connection);
            if (_serverAuthority == null) return;
            var inventory = _serverAuthority.EnsureActorInventory(actorId);
            _networkManager.ServerManager.Broadcast(
                connection, ToWire(_serverAuthority.CaptureDrops()), true, Channel.Reliable);
            _networkManager.ServerManager.Broadcast(
                connection, ToWire(inventory), true, Channel.Reliable);
        }

        private void OnClientSessionAccepted(ulong actorId, string resumeToken)
        {
            // Clears any inventory left from a previous actor before the new actor ID is recorded;
            // the reset itself sets the ID to 0.
            ResetClientSession();
            _clientActorId = actorId;
        }

        private void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            if (args.ConnectionState != LocalConnectionState.Started) ResetClientSession();
        }

        /// <summary>
        /// InventoryChanged(null) fires only if an inventory was actually held, so repeated resets
        /// raise no extra events.
        /// </summary>
        private void ResetClientSession()
        {
            bool changed = _clientInventory != null;
            _clientActorId = 0UL;
            _clientInventory = null;
            if (changed) InventoryChanged?.Invoke(null);
        }

        /// <summary>
        /// Every path ends in one result broadcast to the sender. Validation failures and
        /// exceptions become rejections instead of escaping the handler.
        /// </summary>
        private void OnServerCommand(
            NetworkConnection connection, IxdeZaInventoryCommandBroadcast wire, Channel channel)
        {
            WorldCommandResult result;
            DroppedItemDelta dropDelta = null;
            try
            {
                // Throwing here sends the missing-setup case through the catch, so the sender
                // still gets an ExecutionFailed result.
                if (_serverAuthority == null || _authenticator == null || _voxelReplication == null)
                    throw new InvalidOperationException(
                        "Server inventory replication is not initialized.");
                if (!_authenticator.TryGetActor(connection, out ulong actor))
                    result = WorldCommandResult.Reject(0UL,
                        WorldCommandStatus.AuthorizationFailed,
                        "Authenticated actor mapping is unavailable.");
                else
                {
                    // On a connection's first command, GetValue creates a sequence whose Last is
                    // 0.
                    var sequence = _requestSequences.GetValue(
                        connection, c => new RequestSequence());
                    // IDs must strictly increase. Example: with Last at 7, IDs 5 and 7 are
                    // rejected as StaleReplica, while 8 is accepted and Last becomes 8.
                    if (wire.RequestId == 0UL || wire.RequestId <= sequence.Last)
                        result = WorldCommandResult.Reject(0UL,
                            WorldCommandStatus.StaleReplica,
                            "Inventory request was already processed.");
                    else
                    {
                        // Last is recorded before Execute runs, so a request that later throws
                        // still counts as used; resending that ID gets StaleReplica.
                        sequence.Last = wire.RequestId;
                        var decision = _serverAuthority.Execute(actor, FromWire(wire));
                        result = decision.Command;
                        dropDelta = decision.DropDelta;
                    }
                }
            }
            catch (Exception exception)
            {
                result = WorldCommandResult.Reject(0UL,
                    WorldCommandStatus.ExecutionFailed, exception.Message);
            }
            ServerCommandCompleted?.Invoke(result);
            // State is sent only for accepted commands: voxel changes through the voxel
            // replication, the drop delta to every authenticated client, and the new inventory
            // only to the sender.
            if (result.IsAccepted)
            {
                if (result.VoxelDeltaBatch != null)
                    _voxelReplication.BroadcastBatch(result.VoxelDeltaBatch);
                if (dropDelta != null)
                    _networkManager.ServerManager.Broadcast(ToWire(dropDelta),
                        true, Channel.Reliable);
                if (result.Inventory != null)
                    _networkManager.ServerManager.Broadcast(
                        connection, ToWire(result.Inventory), true, Channel.Reliable);
            }
            // Uses the wire's RequestId rather than the result's, because the rejections above are
            // built with ID 0. This lets the client match every reply to its Submit call.
            _networkManager.ServerManager.Broadcast(connection,
                new IxdeZaInventoryCommandResultBroadcast
                {
                    RequestId = wire.RequestId,
                    Accepted = result.IsAccepted,
                    Status = (int)result.Status,
                    MiningProgressPercent = result.MiningProgressPercent,
                    Message = result.Message
                }, true, Channel.Reliable);
        }

        /// <summary>
        /// KnownRevision is not read here. The full drop set is always sent to the requester, and
        /// nothing happens in the client role.
        /// </summary>
        private void OnServerSnapshotRequest(
            NetworkConnection connection,
            IxdeZaDroppedItemSnapshotRequestBroadcast wire,
            Channel channel)
        {
            if (_serverAuthority == null) return;
            _networkManager.ServerManager.Broadcast(connection,
                ToWire(_serverAuthority.CaptureDrops()), true, Channel.Reliable);
        }

        /// <summary>
        /// Example: Applied at 40% raises ClientMiningProgress and then ClientCommandCompleted. At
        /// 0% or 100%, or with any other status, only ClientCommandCompleted fires. A null message
        /// is passed on as an empty string.
        /// </summary>
        private void OnClientCommandResult(
            IxdeZaInventoryCommandResultBroadcast wire, Channel channel)
        {
            if (wire.Status == (int)WorldCommandStatus.Applied &&
                wire.MiningProgressPercent > 0 && wire.MiningProgressPercent < 100)
            {
                ClientMiningProgress?.Invoke(wire.RequestId, wire.MiningProgressPercent);
            }

            ClientCommandCompleted?.Invoke(wire.RequestId,
                (WorldCommandStatus)wire.Status, wire.Message ?? string.Empty);
        }

        /// <summary>
        /// Skipped when this process also runs the server or has no client store.
        /// </summary>
        private void OnClientDropDelta(IxdeZaDroppedItemDeltaBroadcast wire, Channel channel)
        {
            if (_networkManager.IsServerStarted || _clientDrops == null) return;
            DroppedItemDelta delta;
            DroppedItemApplyStatus status;
            try
            {
                delta = FromWire(wire);
                status = _clientDrops.Apply(delta);
            }
            catch
            {
                RequestDropSnapshot();
                return;
            }
            DropDeltaProcessed?.Invoke(delta, status);
            // A missed or conflicting delta is repaired with a full snapshot.
            if (status == DroppedItemApplyStatus.NeedsSnapshot
                || status == DroppedItemApplyStatus.Conflict)
                RequestDropSnapshot();
        }

        /// <summary>
        /// A snapshot replaces the whole client drop set. Decode or apply failures are logged and
        /// not retried here.
        /// </summary>
        private void OnClientDropSnapshot(
            IxdeZaDroppedItemSnapshotBroadcast wire, Channel channel)
        {
            if (_networkManager.IsServerStarted || _clientDrops == null) return;
            try
            {
                var snapshot = FromWire(wire);
                _clientDrops.ApplySnapshot(snapshot);
                DropsReplaced?.Invoke(snapshot);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("IxdeZa drop snapshot was rejected: " + exception.Message,
                    this);
            }
        }

        private void OnClientInventorySnapshot(
            IxdeZaInventorySnapshotBroadcast wire, Channel channel)
        {
            // Skipped when this process also runs the server; dropped when no session has been
            // accepted yet.
            if (_networkManager.IsServerStarted) return;
            if (_clientActorId == 0UL) return;
            if (_clientActorId != 0UL && wire.OwnerId != _clientActorId)
            {
                Debug.LogWarning(
                    "IxdeZa inventory snapshot owner does not match the authenticated actor.",
                    this);
                return;
            }
            // ApplyOwnerActionSnapshot can still throw, for example on missing slots in FromWire;
            // this catch logs the failure rather than letting it escape.
            try { ApplyOwnerActionSnapshot(FromWire(wire)); }
            catch (Exception exception)
            {
                Debug.LogWarning("IxdeZa inventory snapshot was rejected: "
                    + exception.Message, this);
            }
        }

        /// <summary>
        /// Does nothing unless the client is connected and in the client role. The store's revision
        /// is sent as KnownRevision, although OnServerSnapshotRequest above does not read it.
        /// </summary>
        private void RequestDropSnapshot()
        {
            if (_networkManager == null || !_networkManager.IsClientStarted
                || _clientDrops == null) return;
            _networkManager.ClientManager.Broadcast(
                new IxdeZaDroppedItemSnapshotRequestBroadcast
                {
                    KnownRevision = _clientDrops.Revision
                }, Channel.Reliable);
        }

        /// <summary>
        /// Supports four command types. Fields a kind does not use keep their default values.
        /// HotbarSlot is shared: it carries the expected selected slot for a break and the target
        /// slot for a select.
        /// </summary>
        public static IxdeZaInventoryCommandBroadcast ToWire(
            ulong requestId, IWorldCommand command)
        {
            if (requestId == 0UL)
                throw new ArgumentOutOfRangeException(nameof(requestId));
            if (command == null) throw new ArgumentNullException(nameof(command));

            var wire = new IxdeZaInventoryCommandBroadcast { RequestId = requestId };
            switch (command)
            {
                case BreakVoxelToDropCommand breakCommand:
                    // Breaks without inventory preconditions are refused before anything is
                    // encoded.
                    if (!breakCommand.RequiresInventoryMatch)
                        throw new NotSupportedException(
                            "Network voxel break requires inventory preconditions.");
                    // Breaks are always encoded as BreakSelectedVoxel, never as the plain
                    // BreakVoxel kind that FromWire refuses.
                    wire.Kind = (byte)IxdeZaInventoryCommandKind.BreakSelectedVoxel;
                    wire.ExpectedInventoryRevision = breakCommand.ExpectedInventoryRevision;
                    wire.HotbarSlot = breakCommand.ExpectedSelectedHotbarSlot;
                    WriteAddress(ref wire, breakCommand.Address);
                    wire.ExpectedChunkRevision = breakCommand.ExpectedChunkRevision;
                    break;
                case PickupDropCommand pickupCommand:
                    wire.Kind = (byte)IxdeZaInventoryCommandKind.PickupDrop;
                    wire.DropEntityId = pickupCommand.DropEntity.Value;
                    wire.ExpectedDropRevision = pickupCommand.ExpectedDropRevision;
                    wire.ExpectedInventoryRevision = pickupCommand.ExpectedInventoryRevision;
                    break;
                case SelectHotbarSlotCommand selectCommand:
                    wire.Kind = (byte)IxdeZaInventoryCommandKind.SelectHotbar;
                    wire.HotbarSlot = selectCommand.Slot;
                    wire.ExpectedInventoryRevision = selectCommand.ExpectedInventoryRevision;
                    break;
                case PlaceSelectedVoxelCommand placeCommand:
                    wire.Kind = (byte)IxdeZaInventoryCommandKind.PlaceVoxel;
                    WriteAddress(ref wire, placeCommand.Address);
                    wire.ExpectedChunkRevision = placeCommand.ExpectedChunkRevision;
                    wire.ExpectedInventoryRevision = placeCommand.ExpectedInventoryRevision;
                    // The gesture fields are packed individually and rebuilt in the PlaceVoxel
                    // branch of FromWire.
                    wire.PlacementHitFace = (byte)placeCommand.Gesture.HitFace;
                    wire.PlacementLocalHeight = placeCommand.Gesture.QuantizedLocalHeight;
                    wire.PlacementYawQuarterTurns = placeCommand.Gesture.YawQuarterTurns;
                    break;
                default:
                    throw new NotSupportedException(
                        "Unsupported inventory command: " + command.GetType().FullName + ".");
            }
            return wire;
        }

        /// <summary>
        /// The kind byte is cast to the enum without checking. Values outside the listed cases
        /// reach the default branch and throw, which OnServerCommand reports as ExecutionFailed.
        /// </summary>
        public static IWorldCommand FromWire(IxdeZaInventoryCommandBroadcast wire)
        {
            switch ((IxdeZaInventoryCommandKind)wire.Kind)
            {
                // This kind has no inventory revision or slot, so it is refused rather than run
                // without those checks.
                case IxdeZaInventoryCommandKind.BreakVoxel:
                    throw new NotSupportedException(
                        "Legacy voxel break lacks inventory preconditions; update the client.");
                case IxdeZaInventoryCommandKind.BreakSelectedVoxel:
                    return new BreakVoxelToDropCommand(ReadAddress(wire),
                        wire.ExpectedChunkRevision,
                        wire.ExpectedInventoryRevision, wire.HotbarSlot);
                case IxdeZaInventoryCommandKind.PickupDrop:
                    return new PickupDropCommand(new EntityId(wire.DropEntityId),
                        wire.ExpectedDropRevision, wire.ExpectedInventoryRevision);
                case IxdeZaInventoryCommandKind.SelectHotbar:
                    return new SelectHotbarSlotCommand(
                        wire.HotbarSlot,
                        wire.ExpectedInventoryRevision);
                case IxdeZaInventoryCommandKind.PlaceVoxel:
                    return new PlaceSelectedVoxelCommand(ReadAddress(wire),
                        wire.ExpectedChunkRevision, wire.ExpectedInventoryRevision,
                        new VoxelPlacementGesture((VoxelHitFace)wire.PlacementHitFace,
                            wire.PlacementLocalHeight, wire.PlacementYawQuarterTurns));
                default:
                    throw new ArgumentOutOfRangeException(nameof(wire),
                        "Unknown inventory command kind.");
            }
        }

        /// <summary>
        /// Flattens the entity, item, quantity and origin voxel into the fields that FromWire below
        /// reads back.
        /// </summary>
        public static IxdeZaDroppedItemWire ToWire(DroppedItemSnapshot item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            return new IxdeZaDroppedItemWire
            {
                EntityId = item.Entity.Value,
                Revision = item.Revision,
                ItemHandle = item.Stack.Item.Value,
                Quantity = item.Stack.Quantity,
                ChunkX = item.Origin.Chunk.X,
                ChunkY = item.Origin.Chunk.Y,
                ChunkZ = item.Origin.Chunk.Z,
                LocalIndex = item.Origin.LocalIndex
            };
        }

        public static DroppedItemSnapshot FromWire(IxdeZaDroppedItemWire wire)
        {
            var chunk = new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ);
            return new DroppedItemSnapshot(
                new EntityId(wire.EntityId), wire.Revision,
                new ItemStack(new ContentHandle(wire.ItemHandle), wire.Quantity),
                new VoxelAddress(chunk, wire.LocalIndex));
        }

        /// <summary>
        /// The delta's item is required; ToWire(item) throws on a null item.
        /// </summary>
        public static IxdeZaDroppedItemDeltaBroadcast ToWire(
            DroppedItemDelta delta)
        {
            if (delta == null) throw new ArgumentNullException(nameof(delta));
            return new IxdeZaDroppedItemDeltaBroadcast
            {
                BaseRevision = delta.BaseRevision,
                Revision = delta.Revision,
                Kind = (byte)delta.Kind,
                Item = ToWire(delta.Item)
            };
        }

        /// <summary>
        /// Only Added and Removed are accepted. Any other byte throws, which OnClientDropDelta
        /// turns into a snapshot request.
        /// </summary>
        public static DroppedItemDelta FromWire(
            IxdeZaDroppedItemDeltaBroadcast wire)
        {
            var kind = (DroppedItemDeltaKind)wire.Kind;
            if (kind != DroppedItemDeltaKind.Added
                && kind != DroppedItemDeltaKind.Removed)
                throw new ArgumentOutOfRangeException(
                    nameof(wire), "Unknown dropped-item delta kind.");
            return new DroppedItemDelta(wire.BaseRevision, wire.Revision,
                kind, FromWire(wire.Item));
        }

        public static IxdeZaDroppedItemSnapshotBroadcast ToWire(
            DroppedItemSetSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            var items = new IxdeZaDroppedItemWire[snapshot.Items.Count];
            for (int i = 0; i < items.Length; i++) items[i] = ToWire(snapshot.Items[i]);
            return new IxdeZaDroppedItemSnapshotBroadcast
            {
                Revision = snapshot.Revision,
                Items = items
            };
        }

        /// <summary>
        /// A null Items array is read as an empty set, so such a snapshot clears the client's drops
        /// at the given revision.
        /// </summary>
        public static DroppedItemSetSnapshot FromWire(
            IxdeZaDroppedItemSnapshotBroadcast wire)
        {
            var source = wire.Items ?? Array.Empty<IxdeZaDroppedItemWire>();
            var items = new DroppedItemSnapshot[source.Length];
            for (int i = 0; i < source.Length; i++) items[i] = FromWire(source[i]);
            return new DroppedItemSetSnapshot(wire.Revision, items);
        }

        /// <summary>
        /// An empty slot is written as handle 0 with quantity 0; FromWire below reads that pair
        /// back as ItemStack.Empty.
        /// </summary>
        public static IxdeZaInventorySnapshotBroadcast ToWire(InventorySnapshot inventory)
        {
            if (inventory == null) throw new ArgumentNullException(nameof(inventory));
            var slots = new IxdeZaItemStackWire[inventory.SlotCount];
            for (int i = 0; i < slots.Length; i++)
            {
                var stack = inventory.GetSlot(i);
                slots[i] = new IxdeZaItemStackWire
                {
                    ItemHandle = stack.IsEmpty ? 0U : stack.Item.Value,
                    Quantity = stack.IsEmpty ? (ushort)0 : stack.Quantity
                };
            }
            return new IxdeZaInventorySnapshotBroadcast
            {
                OwnerId = inventory.Owner.Value,
                Revision = inventory.Revision,
                HotbarSlotCount = inventory.HotbarSlotCount,
                SelectedHotbarSlot = inventory.SelectedHotbarSlot,
                Slots = slots
            };
        }

        /// <summary>
        /// Unlike the drop snapshot, missing slots throw here. Only a slot with both handle and
        /// quantity 0 becomes Empty. Example: handle 0 with quantity 3 goes to the ItemStack
        /// constructor instead.
        /// </summary>
        public static InventorySnapshot FromWire(IxdeZaInventorySnapshotBroadcast wire)
        {
            var source = wire.Slots
                ?? throw new ArgumentException("Inventory snapshot slots are missing.", nameof(wire));
            var slots = new ItemStack[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                var stack = source[i];
                slots[i] = (stack.ItemHandle == 0U && stack.Quantity == 0)
                    ? ItemStack.Empty
                    : new ItemStack(new ContentHandle(stack.ItemHandle), stack.Quantity);
            }
            return new InventorySnapshot(new EntityId(wire.OwnerId), wire.Revision,
                wire.HotbarSlotCount, wire.SelectedHotbarSlot, slots);
        }

        /// <summary>
        /// Takes the wire by ref so the address fields are written into the caller's value, which
        /// ToWire then returns.
        /// </summary>
        private static void WriteAddress(
            ref IxdeZaInventoryCommandBroadcast wire, VoxelAddress address)
        {
            wire.ChunkX = address.Chunk.X;
            wire.ChunkY = address.Chunk.Y;
            wire.ChunkZ = address.Chunk.Z;
            wire.LocalIndex = address.LocalIndex;
        }

        /// <summary>
        /// The inverse of WriteAddress; it is used by the break and place branches of FromWire.
        /// </summary>
        private static VoxelAddress ReadAddress(IxdeZaInventoryCommandBroadcast wire) =>
            new VoxelAddress(
                new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ), wire.LocalIndex);
    }
}
