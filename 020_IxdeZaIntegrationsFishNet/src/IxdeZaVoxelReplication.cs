/*
 * Bridges a voxel world to FishNet broadcasts for both the server and the client side. A client
 * submits edits or state interactions. The server runs them through its authority, replies only to
 * the sender, and broadcasts any resulting deltas to authenticated clients. A client applies
 * incoming deltas by revision. When one fails, it asks the server for snapshots of the affected
 * chunks and queues later batches until those snapshots apply. It disconnects if that recovery
 * times out, overflows a bound or receives a mismatched reply. InitializeServer or
 * InitializeClient must supply the world objects before messages arrive, since handlers only
 * register while the component is enabled, and every send and receive updates the traffic counters
 * behind Metrics.
 */
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.FishNet
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaVoxelReplication : MonoBehaviour
    {
        /// <summary>
        /// Holds at most this many batches while a repair is pending; ProcessClientBatch
        /// disconnects when the 129th would be queued.
        /// </summary>
        private const int MaximumDeferredBatches = 128;
        /// <summary>
        /// Batches that arrived during a repair, replayed in arrival order by OnClientSnapshotBatch
        /// once the snapshots apply.
        /// </summary>
        private readonly Queue<Core.World.VoxelDeltaBatch> _deferredVoxelBatches = new Queue<Core.World.VoxelDeltaBatch>();
        /// <summary>
        /// Shared by the server and client codec paths; whichever of InitializeServer or
        /// InitializeClient ran last decides it.
        /// </summary>
        private Core.Content.FrozenContentRegistry _batchContent;
        /// <summary>
        /// Sorted, duplicate-free chunks being repaired; a non-null value marks a repair as in
        /// progress and makes new batches queue instead of applying.
        /// </summary>
        private ChunkCoord[] _batchRepairTargets;
        /// <summary>
        /// Request id of the latest repair attempt; replies carrying any other id are ignored.
        /// </summary>
        private ulong _batchRepairId;
        /// <summary>
        /// Starts at 1 so 0 is never issued; after the ulong range wraps to 0, further repairs fail
        /// instead of reusing ids.
        /// </summary>
        private ulong _nextBatchRepairId = 1;
        /// <summary>
        /// Absolute deadline on Time.realtimeSinceStartup, set once per repair and checked by
        /// Update.
        /// </summary>
        private float _batchRepairDeadline;
        /// <summary>
        /// Counts requests for the current repair, including re-requests after the target set
        /// widens.
        /// </summary>
        private int _batchRepairAttempts;
        /// <summary>
        /// Called from RegisterHandlers, so these batch handlers share its single registered flag.
        /// </summary>
        private void RegisterBatchHandlers() {
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaVoxelDeltaBatchBroadcast>(OnClientVoxelBatch);
            // Snapshot batch requests are accepted only from authenticated connections, like the
            // other server-side handlers.
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaVoxelSnapshotBatchRequest>(OnServerSnapshotBatchRequest, requireAuthentication: true);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaVoxelSnapshotBatchBroadcast>(OnClientSnapshotBatch);
        }
        private void UnregisterBatchHandlers() {
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaVoxelDeltaBatchBroadcast>(OnClientVoxelBatch);
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaVoxelSnapshotBatchRequest>(OnServerSnapshotBatchRequest);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaVoxelSnapshotBatchBroadcast>(OnClientSnapshotBatch);
        }

        /// <summary>
        /// Sends one encoded batch to every client; the metric assumes each authenticated client is
        /// a recipient.
        /// </summary>
        public void BroadcastBatch(Core.World.VoxelDeltaBatch batch) {
            if (_networkManager == null || !_networkManager.IsServerStarted) {
                throw new InvalidOperationException("A running FishNet server is required.");
            }
            IxdeZaVoxelDeltaBatchBroadcast wire = IxdeZaVoxelBatchCodec.ToWire(batch, _batchContent);
            RecordServerSent(IxdeZaVoxelBatchCodec.Size(wire), GetAuthenticatedClientCount());
            _networkManager.ServerManager.Broadcast(wire);
        }

        /// <summary>
        /// Size is recorded before any filtering, so dropped batches still count as received.
        /// </summary>
        private void OnClientVoxelBatch(IxdeZaVoxelDeltaBatchBroadcast wire, Channel channel) {
            RecordClientReceived(IxdeZaVoxelBatchCodec.Size(wire));
            // When this process also runs the server, client-side application is skipped; without
            // a replication client there is nowhere to apply.
            if (_networkManager.IsServerStarted || _clientReplication == null) {
                return;
            }
            // Any decode failure disconnects rather than starting a repair.
            try {
                ProcessClientBatch(IxdeZaVoxelBatchCodec.FromWire(wire, _batchContent));
            }
            catch (Exception exception) {
                FailBatchRecovery("Invalid voxel batch: " + exception.Message);
            }
        }

        /// <summary>
        /// Entry point for single deltas, batches and queued batches. It queues during a repair,
        /// drops fully stale batches, and otherwise applies the batch and starts a repair on any
        /// status other than Applied.
        /// </summary>
        private void ProcessClientBatch(Core.World.VoxelDeltaBatch batch) {
            // During a repair, chunks may be replaced by snapshots, so the batch waits to be
            // replayed on top of them afterwards.
            if (_batchRepairTargets != null) {
                if (_deferredVoxelBatches.Count >= MaximumDeferredBatches) {
                    FailBatchRecovery("Voxel recovery queue exceeded its bound.");
                    return;
                }
                _deferredVoxelBatches.Enqueue(batch);
                return;
            }
            // A batch is stale only if no delta is newer than the local chunk. Example: local
            // revision 5 and deltas at 4 and 5 are dropped, but a single delta at 6 makes the
            // whole batch apply.
            bool stale = true;
            for (int index = 0; index < batch.Deltas.Count; index++) {
                Core.World.VoxelDelta delta = batch.Deltas[index];
                if (_clientReplication.GetRevision(delta.Chunk) < delta.Revision) {
                    stale = false; break;
                }
            }
            // Stale batches return before DeltaProcessed, so listeners hear nothing about them.
            if (stale) return;
            Core.Network.DeltaApplyStatus status = _clientReplication.ApplyBatch(batch);
            if (status != Core.Network.DeltaApplyStatus.Applied) {
                // Every chunk the batch touched is repaired, not only the one that failed;
                // duplicates are removed in BeginBatchRepair.
                ChunkCoord[] chunks = new ChunkCoord[batch.Deltas.Count];
                for (int index = 0; index < batch.Deltas.Count; index++) chunks[index] = batch.Deltas[index].Chunk;
                BeginBatchRepair(chunks);
            }
            // Fires after the repair request has already been sent, and gives every delta the
            // batch's single status.
            foreach (Core.World.VoxelDelta delta in batch.Deltas) DeltaProcessed?.Invoke(delta.Chunk, status);
        }

        /// <summary>
        /// Starts a new repair over the given chunks. A second repair while one is pending is
        /// treated as unrecoverable and disconnects.
        /// </summary>
        private void BeginBatchRepair(ChunkCoord[] chunks) {
            if (_batchRepairTargets != null) {
                FailBatchRecovery("An invalid delta arrived during connected-edit recovery.");
                return;
            }
            if (_nextBatchRepairId == 0) {
                FailBatchRecovery("Voxel repair ID space exhausted.");
                return;
            }
            // Deduplicates and sorts so the reply can later be compared element by element.
            // Example: chunks B, A, B become the targets A, B.
            HashSet<ChunkCoord> unique = new HashSet<ChunkCoord>(chunks);
            _batchRepairTargets = new ChunkCoord[unique.Count];
            unique.CopyTo(_batchRepairTargets);
            Array.Sort(_batchRepairTargets);
            // The 15-second window covers every retry of this repair, since RequestBatchRepair
            // does not extend it.
            _batchRepairDeadline = UnityEngine.Time.realtimeSinceStartup + 15f;
            _batchRepairAttempts = 0;
            // Called last so the targets, deadline and attempt count are in place before the
            // request goes out.
            RequestBatchRepair();
        }

        /// <summary>
        /// Sends one snapshot request for all current targets under a fresh id.
        /// </summary>
        private void RequestBatchRepair() {
            // The pre-increment lets eight attempts through: the ninth call raises the count to 9
            // and disconnects.
            if (_nextBatchRepairId == 0 || ++_batchRepairAttempts > 8) {
                FailBatchRecovery("Voxel recovery retry bound reached.");
                return;
            }
            // Issuing a new id on each attempt makes replies to earlier attempts fail the id check
            // in OnClientSnapshotBatch.
            _batchRepairId = _nextBatchRepairId++;
            IxdeZaChunkSnapshotRequestBroadcast[] chunks =
                new IxdeZaChunkSnapshotRequestBroadcast[_batchRepairTargets.Length];
            for (int index = 0; index < _batchRepairTargets.Length; index++) {
                ChunkCoord coord = _batchRepairTargets[index];
                // KnownRevision carries the client's current revision for each target chunk.
                chunks[index] = new IxdeZaChunkSnapshotRequestBroadcast {
                    ChunkX = coord.X, ChunkY = coord.Y, ChunkZ = coord.Z,
                    KnownRevision = _clientReplication.GetRevision(coord)
                };
            }
            IxdeZaVoxelSnapshotBatchRequest request = new IxdeZaVoxelSnapshotBatchRequest {
                RequestId = _batchRepairId, Chunks = chunks
            };
            // Estimated size grows linearly with the chunk count. Example: 3 chunks record 12 + 16
            // × 3 = 60 bytes.
            RecordClientSent(12UL + 16UL * (ulong)request.Chunks.Length);
            _networkManager.ClientManager.Broadcast(request);
        }

        /// <summary>
        /// Answers a client's repair request with snapshots of every listed chunk, or with an error
        /// and no chunks.
        /// </summary>
        private void OnServerSnapshotBatchRequest(NetworkConnection connection, IxdeZaVoxelSnapshotBatchRequest wire, Channel channel) {
            // A null chunk list is counted as zero chunks, so the estimate is 12 bytes.
            RecordServerReceived(12UL + 16UL * (ulong)(wire.Chunks?.Length ?? 0));
            // These requests are dropped with no reply, so the client waits until its 15-second
            // deadline disconnects it. The conditions are an uninitialized server, request id 0,
            // or a chunk list that is null, empty or longer than 64.
            if (_serverAuthority == null || _compatibility == null
                || wire.RequestId == 0 || wire.Chunks == null
                || wire.Chunks.Length == 0 || wire.Chunks.Length > 64) return;
            IxdeZaVoxelSnapshotBatchBroadcast response = new IxdeZaVoxelSnapshotBatchBroadcast {
                RequestId = wire.RequestId, Error = string.Empty
            };
            try {
                // Tracks coordinates already seen; a repeated one fails the whole request instead
                // of sending the chunk twice.
                HashSet<ChunkCoord> unique = new HashSet<ChunkCoord>();
                List<IxdeZaChunkSnapshotBroadcast> snapshots = new List<IxdeZaChunkSnapshotBroadcast>();
                long payloadBytes = 0;
                foreach (IxdeZaChunkSnapshotRequestBroadcast request in wire.Chunks) {
                    ChunkCoord coord = new ChunkCoord(request.ChunkX, request.ChunkY, request.ChunkZ);
                    if (!unique.Add(coord)) throw new ArgumentException("Duplicate snapshot target.");
                    ChunkSnapshotEnvelope snapshot = _serverAuthority.CaptureSnapshot(
                        coord, _compatibility, ChunkPayloadFlags.None);
                    // The running total is checked after each capture, so the request fails as
                    // soon as the sum of payloads passes 64 MiB.
                    payloadBytes += snapshot.PayloadLength;
                    if (payloadBytes > 64L * 1024L * 1024L)
                        throw new InvalidOperationException("Snapshot batch exceeds its payload bound.");
                    snapshots.Add(ToWire(snapshot));
                }
                response.Chunks = snapshots.ToArray();
            }
            catch (Exception exception) {
                // On any failure the reply holds no snapshots but still carries the request id, so
                // the client can match it and fail at once.
                response.Chunks = Array.Empty<IxdeZaChunkSnapshotBroadcast>();
                response.Error = exception.Message;
            }
            // Sent only to the requesting connection, so the metric counts one recipient.
            RecordServerSent(SnapshotBatchSize(response), 1);
            _networkManager.ServerManager.Broadcast(connection, response);
        }

        /// <summary>
        /// Completes a pending repair after checking that the reply covers exactly the requested
        /// chunks.
        /// </summary>
        private void OnClientSnapshotBatch(IxdeZaVoxelSnapshotBatchBroadcast wire, Channel channel) {
            RecordClientReceived(SnapshotBatchSize(wire));
            // Replies are ignored in host mode, when no repair is pending, or when they belong to
            // an earlier attempt.
            if (_networkManager.IsServerStarted || _clientReplication == null
                || _batchRepairTargets == null || wire.RequestId != _batchRepairId) return;
            try {
                // A server-side error becomes an exception here, so the catch below turns it into
                // a disconnect.
                if (!string.IsNullOrEmpty(wire.Error)) throw new InvalidOperationException(wire.Error);
                if (wire.Chunks == null || wire.Chunks.Length != _batchRepairTargets.Length)
                    throw new ArgumentException("Incomplete or oversized snapshot batch.");
                // Before any decoding, the payloads are summed on the client to enforce the same
                // 64 MiB bound the server uses.
                long payloadBytes = 0;
                for (int index = 0; index < wire.Chunks.Length; index++)
                    payloadBytes += wire.Chunks[index].Payload?.Length ?? 0;
                if (payloadBytes > 64L * 1024L * 1024L)
                    throw new ArgumentException("Incomplete or oversized snapshot batch.");
                ChunkSnapshotEnvelope[] snapshots = new ChunkSnapshotEnvelope[wire.Chunks.Length];
                ChunkCoord[] actual = new ChunkCoord[wire.Chunks.Length];
                for (int index = 0; index < wire.Chunks.Length; index++) {
                    snapshots[index] = IxdeZaVoxelBatchCodec.DecodeSnapshot(wire.Chunks[index]);
                    actual[index] = snapshots[index].Chunk;
                }
                // Sorting the decoded coordinates matches the ordering applied to the targets in
                // BeginBatchRepair, so equal sets compare equal element by element.
                Array.Sort(actual);
                bool matches = actual.Length == _batchRepairTargets.Length;
                if (matches) for (int index = 0; index < actual.Length; index++) {
                    if (actual[index] != _batchRepairTargets[index]) { matches = false; break; }
                }
                if (!matches) throw new ArgumentException("Snapshot batch does not match the requested chunks.");
                // The codec derives a target set from the current targets and the queued batches.
                // A set of different length replaces the targets and is requested again, which
                // discards these snapshots.
                ChunkCoord[] expanded = IxdeZaVoxelBatchCodec.ExpandRepairTargets(
                    _batchRepairTargets, _deferredVoxelBatches);
                // This re-request counts toward the eight-attempt limit and keeps the original
                // deadline.
                if (expanded.Length != _batchRepairTargets.Length) { _batchRepairTargets = expanded; RequestBatchRepair(); return; }
                // All snapshots are applied as one batch; any status other than Applied
                // disconnects.
                SnapshotApplyStatus status = _clientReplication.ApplySnapshotBatch(snapshots);
                if (status != SnapshotApplyStatus.Applied) throw new InvalidOperationException("Snapshot batch rejected: " + status);
                // Cleared before events and replay, so ProcessClientBatch applies queued batches
                // instead of re-queuing them.
                _batchRepairTargets = null;
                foreach (ChunkSnapshotEnvelope snapshot in snapshots) SnapshotProcessed?.Invoke(snapshot.Chunk, status);
                // Replay stops early if a queued batch starts a new repair, leaving the remaining
                // batches queued for that repair.
                while (_batchRepairTargets == null && _deferredVoxelBatches.Count > 0)
                    ProcessClientBatch(_deferredVoxelBatches.Dequeue());
            }
            catch (Exception exception) { FailBatchRecovery("Voxel snapshot recovery failed: " + exception.Message); }
        }

        /// <summary>
        /// Polled every frame; only a pending repair past its deadline disconnects.
        /// </summary>
        private void Update() {
            if (_batchRepairTargets != null && UnityEngine.Time.realtimeSinceStartup >= _batchRepairDeadline)
                FailBatchRecovery("Voxel snapshot recovery timed out.");
        }

        /// <summary>
        /// Every recovery failure ends here, logging the reason, clearing recovery state, then
        /// stopping the client connection.
        /// </summary>
        private void FailBatchRecovery(string reason) {
            Debug.LogWarning("IxdeZa disconnected to avoid a partial world state. " + reason, this);
            ResetBatchRecovery();
            _networkManager.ClientManager.StopConnection();
        }

        /// <summary>
        /// Drops pending targets and queued batches without touching the connection; it is also
        /// used on disable and on client initialization.
        /// </summary>
        private void ResetBatchRecovery() {
            _batchRepairTargets = null;
            _deferredVoxelBatches.Clear();
        }

        /// <summary>
        /// Estimates a snapshot batch's size as a fixed 16 plus the UTF-8 length of the error plus
        /// each snapshot's size. Example: error "x" with no chunks gives 17.
        /// </summary>
        private static ulong SnapshotBatchSize(IxdeZaVoxelSnapshotBatchBroadcast wire) {
            ulong size = 16UL + (ulong)System.Text.Encoding.UTF8.GetByteCount(wire.Error ?? string.Empty);
            IxdeZaChunkSnapshotBroadcast[] chunks = wire.Chunks;
            if (chunks != null) for (int index = 0; index < chunks.Length; index++) size += IxdeZaVoxelWireSize.Snapshot(chunks[index]);
            return size;
        }

        public event Action<WorldCommandResult> ServerCommandCompleted;
        public event Action<ulong, WorldCommandStatus, string> ClientCommandCompleted;
        public event Action<ChunkCoord, DeltaApplyStatus> DeltaProcessed;
        public event Action<ChunkCoord, SnapshotApplyStatus> SnapshotProcessed;
        /// <summary>
        /// Builds a new value from the counters on each read, so callers hold a copy that does not
        /// update.
        /// </summary>
        public IxdeZaReplicationMetrics Metrics => new IxdeZaReplicationMetrics(
            _clientSentMessages, _clientReceivedMessages, _serverSentMessages, _serverReceivedMessages,
            _clientSentPayloadBytes, _clientReceivedPayloadBytes, _serverSentPayloadBytes, _serverReceivedPayloadBytes);
        private NetworkManager _networkManager;
        private ServerVoxelAuthority _serverAuthority;
        private VoxelStateInteractionCommandHandler _stateInteractionHandler;
        /// <summary>
        /// Maps a connection to the actor id used for state interactions; null or 0 means the
        /// session is rejected.
        /// </summary>
        private Func<NetworkConnection, ulong?> _stateInteractionActorResolver;
        private SessionCompatibility _compatibility;
        private ChunkReplicationClient _clientReplication;
        private bool _registered;
        /// <summary>
        /// Starts at 1 because the wire codecs treat request id 0 as invalid; once it wraps to 0,
        /// Submit throws.
        /// </summary>
        private ulong _nextRequestId = 1;
        private ulong _clientSentMessages;
        private ulong _clientReceivedMessages;
        private ulong _serverSentMessages;
        private ulong _serverReceivedMessages;
        private ulong _clientSentPayloadBytes;
        private ulong _clientReceivedPayloadBytes;
        private ulong _serverSentPayloadBytes;
        private ulong _serverReceivedPayloadBytes;

        /// <summary>
        /// Must run before edits or snapshot requests arrive, otherwise the server handlers reject
        /// edits or drop requests.
        /// </summary>
        public void InitializeServer(
            ServerVoxelAuthority authority,
            SessionCompatibility compatibility,
            FrozenContentRegistry content = null) {
            _serverAuthority = authority ?? throw new ArgumentNullException(nameof(authority));
            _compatibility = compatibility ?? throw new ArgumentNullException(nameof(compatibility));
            _batchContent = content;
        }
        /// <summary>
        /// Optional; without it every state interaction is rejected as ValidationFailed.
        /// </summary>
        public void InitializeStateInteractionServer(
            VoxelStateInteractionCommandHandler handler,
            Func<NetworkConnection, ulong?> actorResolver) {
            _stateInteractionHandler = handler
                ?? throw new ArgumentNullException(nameof(handler));
            _stateInteractionActorResolver = actorResolver
                ?? throw new ArgumentNullException(nameof(actorResolver));
        }

        /// <summary>
        /// Also clears any pending recovery, so a replacement replication client never inherits
        /// another's repair.
        /// </summary>
        public void InitializeClient(ChunkReplicationClient replication,
            FrozenContentRegistry content = null) {
            _clientReplication = replication ?? throw new ArgumentNullException(nameof(replication));
            _batchContent = content;
            ResetBatchRecovery();
        }

        private void Awake() { _networkManager = GetComponent<NetworkManager>(); }
        /// <summary>
        /// Refetches the manager if needed, then registers; the _registered flag makes repeated
        /// enables harmless.
        /// </summary>
        private void OnEnable() { if (_networkManager == null) _networkManager = GetComponent<NetworkManager>(); RegisterHandlers(); }
        /// <summary>
        /// Disabling drops pending recovery without disconnecting, and unregisters so no further
        /// messages reach this component.
        /// </summary>
        private void OnDisable() { UnregisterHandlers(); ResetBatchRecovery(); }

        /// <summary>
        /// Returns the request id that ClientCommandCompleted will later report for this edit.
        /// </summary>
        public ulong Submit(VoxelEditCommand command) {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (!_networkManager.IsClientStarted) throw new InvalidOperationException("A connected FishNet client is required.");
            // Id space exhaustion is reported to the caller here, not as a disconnect.
            if (_nextRequestId == 0) throw new OverflowException("Voxel request ID space is exhausted.");
            ulong requestId = _nextRequestId++;
            IxdeZaVoxelCommandBroadcast wire = new IxdeZaVoxelCommandBroadcast {
                RequestId = requestId,
                ChunkX = command.Address.Chunk.X,
                ChunkY = command.Address.Chunk.Y,
                ChunkZ = command.Address.Chunk.Z,
                LocalIndex = command.Address.LocalIndex,
                Operation = (byte)command.Operation,
                ContentHandle = command.Content.Value,
                ExpectedRevision = command.ExpectedRevision
            };
            RecordClientSent(IxdeZaVoxelWireSize.Command(wire));
            _networkManager.ClientManager.Broadcast(wire);
            return requestId;
        }

        /// <summary>
        /// Same id sequence as edit submissions, so edit and interaction ids never collide within
        /// one client.
        /// </summary>
        public ulong Submit(VoxelStateInteractionCommand command) {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (!_networkManager.IsClientStarted) throw new InvalidOperationException("A connected FishNet client is required.");
            if (_nextRequestId == 0) throw new OverflowException("Voxel request ID space is exhausted.");
            ulong requestId = _nextRequestId++;
            IxdeZaVoxelStateInteractionBroadcast wire = ToWire(requestId, command);
            RecordClientSent(IxdeZaVoxelWireSize.StateInteraction(wire));
            _networkManager.ClientManager.Broadcast(wire);
            return requestId;
        }

        /// <summary>
        /// Registers both server and client handlers on the same manager, so one component serves
        /// dedicated servers, clients and hosts.
        /// </summary>
        private void RegisterHandlers() {
            if (_registered || _networkManager == null) return;
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaVoxelCommandBroadcast>(OnServerVoxelCommand, requireAuthentication: true);
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaVoxelStateInteractionBroadcast>(OnServerVoxelStateInteraction, requireAuthentication: true);
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaChunkSnapshotRequestBroadcast>(OnServerSnapshotRequest, requireAuthentication: true);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaVoxelCommandResultBroadcast>(OnClientCommandResult);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaVoxelDeltaBroadcast>(OnClientVoxelDelta);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaChunkSnapshotBroadcast>(OnClientSnapshot);
            RegisterBatchHandlers();
            _registered = true;
        }

        private void UnregisterHandlers() {
            if (!_registered || _networkManager == null) return;
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaVoxelCommandBroadcast>(OnServerVoxelCommand);
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaVoxelStateInteractionBroadcast>(OnServerVoxelStateInteraction);
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaChunkSnapshotRequestBroadcast>(OnServerSnapshotRequest);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaVoxelCommandResultBroadcast>(OnClientCommandResult);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaVoxelDeltaBroadcast>(OnClientVoxelDelta);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaChunkSnapshotBroadcast>(OnClientSnapshot);
            UnregisterBatchHandlers();
            _registered = false;
        }

        /// <summary>
        /// Runs an edit for the sending connection. The result goes to the sender only; accepted
        /// deltas go to every client.
        /// </summary>
        private void OnServerVoxelCommand(NetworkConnection connection, IxdeZaVoxelCommandBroadcast wire, Channel channel) {
            RecordServerReceived(IxdeZaVoxelWireSize.Command(wire));
            WorldCommandResult result;
            try {
                if (_serverAuthority == null) throw new InvalidOperationException("Server voxel authority is not initialized.");
                ChunkCoord chunk = new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ);
                VoxelEditOperation operation = ParseOperation(wire.Operation);
                // Content is read only for Place; a Break always carries ContentHandle.Invalid
                // whatever the wire holds.
                ContentHandle content = operation == VoxelEditOperation.Place ? new ContentHandle(wire.ContentHandle) : ContentHandle.Invalid;
                VoxelEditCommand command = new VoxelEditCommand(operation, new VoxelAddress(chunk, wire.LocalIndex), content, wire.ExpectedRevision);
                // Actor ids are the connection id plus one. Example: client 0 acts as actor 1. A
                // negative id overflows the checked cast and becomes a ValidationFailed rejection.
                ulong actorId = checked((ulong)connection.ClientId + 1UL);
                result = _serverAuthority.Execute(actorId, command);
            }
            catch (Exception exception) { result = WorldCommandResult.Reject(0, WorldCommandStatus.ValidationFailed, exception.Message); }
            ServerCommandCompleted?.Invoke(result);
            // An accepted result with no deltas is still sent with Accepted false and the result's
            // own status, and nothing is broadcast.
            if (!result.IsAccepted || result.VoxelDeltas.Count == 0) {
                IxdeZaVoxelCommandResultBroadcast rejection = new IxdeZaVoxelCommandResultBroadcast {
                    RequestId = wire.RequestId,
                    Accepted = false,
                    Status = (int)result.Status,
                    Message = result.Message
                };
                RecordServerSent(IxdeZaVoxelWireSize.CommandResult(rejection), 1);
                _networkManager.ServerManager.Broadcast(connection, rejection);
                return;
            }
            IxdeZaVoxelCommandResultBroadcast acceptance = new IxdeZaVoxelCommandResultBroadcast {
                RequestId = wire.RequestId,
                Accepted = true,
                Status = (int)WorldCommandStatus.Accepted,
                Message = string.Empty
            };
            RecordServerSent(IxdeZaVoxelWireSize.CommandResult(acceptance), 1);
            _networkManager.ServerManager.Broadcast(connection, acceptance);
            // One delta goes out as a single delta message and more as a batch. Clients handle
            // both through ProcessClientBatch.
            if (result.VoxelDeltaBatch.Count == 1) BroadcastDelta(result.VoxelDelta); else BroadcastBatch(result.VoxelDeltaBatch);
        }
        /// <summary>
        /// Runs a state interaction through the separate handler; unlike edits, the reply mirrors
        /// the result's accepted flag directly.
        /// </summary>
        private void OnServerVoxelStateInteraction(
            NetworkConnection connection,
            IxdeZaVoxelStateInteractionBroadcast wire,
            Channel channel) {
            RecordServerReceived(IxdeZaVoxelWireSize.StateInteraction(wire));
            WorldCommandResult result;
            try {
                if (_stateInteractionHandler == null)
                    throw new InvalidOperationException(
                        "Server voxel interaction authority is not initialized.");
                if (_stateInteractionActorResolver == null)
                    throw new InvalidOperationException(
                        "Server voxel interaction actor resolver is not initialized.");
                VoxelStateInteractionCommand command = FromWire(wire);
                ulong? actorId = _stateInteractionActorResolver(connection);
                // Actor 0 is treated like an unresolved connection and rejected as Unauthorized
                // without reaching the handler.
                result = actorId == null || actorId.Value == 0
                    ? WorldCommandResult.Reject(
                        wire.RequestId,
                        WorldCommandStatus.Unauthorized,
                        "Voxel interaction session is not authenticated.")
                    : _stateInteractionHandler.Execute(
                        wire.RequestId,
                        new WorldCommandContext(actorId.Value, true),
                        command);
            } catch (Exception exception) {
                result = WorldCommandResult.Reject(
                    wire.RequestId,
                    WorldCommandStatus.ValidationFailed,
                    exception.Message);
            }
            ServerCommandCompleted?.Invoke(result);
            IxdeZaVoxelCommandResultBroadcast resultWire =
                new IxdeZaVoxelCommandResultBroadcast {
                    RequestId = wire.RequestId,
                    Accepted = result.IsAccepted,
                    Status = (int)result.Status,
                    Message = result.Message
                };
            RecordServerSent(IxdeZaVoxelWireSize.CommandResult(resultWire), 1);
            _networkManager.ServerManager.Broadcast(connection, resultWire);
            // Deltas are broadcast only after the sender has received its result.
            if (!result.IsAccepted || result.VoxelDeltas.Count == 0) return;
            if (result.VoxelDeltaBatch.Count == 1)
                BroadcastDelta(result.VoxelDelta);
            else
                BroadcastBatch(result.VoxelDeltaBatch);
        }
        /// <summary>
        /// Encodes an interaction for sending; FromWire on the server reverses it.
        /// </summary>
        public static IxdeZaVoxelStateInteractionBroadcast ToWire(
            ulong requestId,
            VoxelStateInteractionCommand command) {
            if (requestId == 0)
                throw new ArgumentOutOfRangeException(nameof(requestId));
            if (command == null) throw new ArgumentNullException(nameof(command));
            return new IxdeZaVoxelStateInteractionBroadcast {
                RequestId = requestId,
                ChunkX = command.Address.Chunk.X,
                ChunkY = command.Address.Chunk.Y,
                ChunkZ = command.Address.Chunk.Z,
                LocalIndex = command.Address.LocalIndex,
                ExpectedRevision = command.ExpectedChunkRevision,
                ExpectedContentHandle = command.ExpectedContent.Value,
                Action = (byte)command.Action
            };
        }

        /// <summary>
        /// Checks the request id, action and expected content, so malformed interactions throw and
        /// are rejected by the caller.
        /// </summary>
        public static VoxelStateInteractionCommand FromWire(
            IxdeZaVoxelStateInteractionBroadcast wire) {
            if (wire.RequestId == 0)
                throw new ArgumentOutOfRangeException(nameof(wire));
            if (!Enum.IsDefined(typeof(VoxelInteractionAction), wire.Action))
                throw new ArgumentOutOfRangeException(nameof(wire));
            if (wire.ExpectedContentHandle == 0)
                throw new ArgumentException(
                    "Expected voxel content is invalid.",
                    nameof(wire));
            ContentHandle expectedContent =
                new ContentHandle(wire.ExpectedContentHandle);
            return new VoxelStateInteractionCommand(
                new VoxelAddress(
                    new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ),
                    wire.LocalIndex),
                wire.ExpectedRevision,
                expectedContent,
                (VoxelInteractionAction)wire.Action);
        }

        /// <summary>
        /// Encodes one delta and sends it to all clients; an empty voxel is written as content 0.
        /// </summary>
        public void BroadcastDelta(Core.World.VoxelDelta delta) {
            if (delta == null) throw new ArgumentNullException(nameof(delta));
            if (_networkManager == null || !_networkManager.IsServerStarted) throw new InvalidOperationException("A running FishNet server is required.");
            IxdeZaVoxelWriteWire[] writes = new IxdeZaVoxelWriteWire[delta.Writes.Count];
            for (int i = 0; i < writes.Length; i++) {
                Core.World.VoxelWrite write = delta.Writes[i];
                writes[i] = new IxdeZaVoxelWriteWire { LocalIndex = write.Address.LocalIndex, ContentHandle = write.Value.IsEmpty ? 0U : write.Value.Content.Value };
            }
            IxdeZaVoxelDeltaBroadcast wire = new IxdeZaVoxelDeltaBroadcast {
                ChunkX = delta.Chunk.X, ChunkY = delta.Chunk.Y, ChunkZ = delta.Chunk.Z,
                BaseRevision = delta.BaseRevision, Revision = delta.Revision, Writes = writes
            };
            RecordServerSent(IxdeZaVoxelWireSize.Delta(wire), GetAuthenticatedClientCount());
            _networkManager.ServerManager.Broadcast(wire);
        }

        /// <summary>
        /// Forwards every result to listeners, including results for requests this client did not
        /// track; a null message becomes an empty string.
        /// </summary>
        private void OnClientCommandResult(IxdeZaVoxelCommandResultBroadcast wire, Channel channel) {
            RecordClientReceived(IxdeZaVoxelWireSize.CommandResult(wire));
            ClientCommandCompleted?.Invoke(wire.RequestId, (WorldCommandStatus)wire.Status, wire.Message ?? string.Empty);
        }

        /// <summary>
        /// Decodes a single delta into a one-element batch, so it follows the same stale, queue and
        /// repair rules as batches.
        /// </summary>
        private void OnClientVoxelDelta(IxdeZaVoxelDeltaBroadcast wire, Channel channel) {
            RecordClientReceived(IxdeZaVoxelWireSize.Delta(wire));
            if (_networkManager.IsServerStarted) return;
            if (_clientReplication == null) return;
            ChunkCoord chunk = new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ);
            try {
                var wires = wire.Writes ?? Array.Empty<IxdeZaVoxelWriteWire>();
                // An empty write list counts as malformed and takes the repair path below.
                if (wires.Length == 0) throw new InvalidOperationException("Voxel delta contains no writes.");
                Core.World.VoxelWrite[] writes = new Core.World.VoxelWrite[wires.Length];
                for (int i = 0; i < wires.Length; i++) {
                    IxdeZaVoxelWriteWire write = wires[i];
                    // Content 0 decodes back to an empty voxel, mirroring BroadcastDelta.
                    Core.World.VoxelValue value = write.ContentHandle == 0 ? Core.World.VoxelValue.Empty : new Core.World.VoxelValue(new ContentHandle(write.ContentHandle));
                    writes[i] = new Core.World.VoxelWrite(new VoxelAddress(chunk, write.LocalIndex), value);
                }
                Core.World.VoxelDelta delta = new Core.World.VoxelDelta(chunk, wire.BaseRevision, wire.Revision, writes);
                ProcessClientBatch(new Core.World.VoxelDeltaBatch(new[] { delta }));
            }
            catch {
                DeltaProcessed?.Invoke(chunk, DeltaApplyStatus.MalformedDelta);
                BeginBatchRepair(new[] { chunk });
            }
        }

        /// <summary>
        /// Sends a single-chunk request; the reply arrives through OnClientSnapshot, separately
        /// from batch repair.
        /// </summary>
        public void RequestSnapshot(ChunkCoord chunk, uint knownRevision) {
            IxdeZaChunkSnapshotRequestBroadcast wire = new IxdeZaChunkSnapshotRequestBroadcast {
                ChunkX = chunk.X, ChunkY = chunk.Y, ChunkZ = chunk.Z, KnownRevision = knownRevision
            };
            RecordClientSent(IxdeZaVoxelWireSize.SnapshotRequest(wire));
            _networkManager.ClientManager.Broadcast(wire);
        }

        /// <summary>
        /// Answers with one snapshot to the requester; failures are only logged on the server and
        /// no reply is sent.
        /// </summary>
        private void OnServerSnapshotRequest(NetworkConnection connection, IxdeZaChunkSnapshotRequestBroadcast wire, Channel channel) {
            RecordServerReceived(IxdeZaVoxelWireSize.SnapshotRequest(wire));
            if (_serverAuthority == null || _compatibility == null) return;
            ChunkCoord chunk = new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ);
            try {
                ChunkSnapshotEnvelope snapshot = _serverAuthority.CaptureSnapshot(chunk, _compatibility, ChunkPayloadFlags.None);
                IxdeZaChunkSnapshotBroadcast response = ToWire(snapshot);
                RecordServerSent(IxdeZaVoxelWireSize.Snapshot(response), 1);
                _networkManager.ServerManager.Broadcast(connection, response);
            }
            catch (Exception exception) { Debug.LogWarning($"IxdeZa snapshot repair failed for {chunk}: {exception.Message}", this); }
        }

        /// <summary>
        /// Applies a standalone snapshot, but ignores it while a batch repair is pending so the
        /// repaired chunks change only through the batch reply.
        /// </summary>
        private void OnClientSnapshot(IxdeZaChunkSnapshotBroadcast wire, Channel channel) {
            RecordClientReceived(IxdeZaVoxelWireSize.Snapshot(wire));
            if (_networkManager.IsServerStarted || _clientReplication == null || _batchRepairTargets != null) return;
            ChunkCoord chunk = new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ);
            SnapshotApplyStatus status;
            try {
                ChunkSnapshotEnvelope snapshot = new ChunkSnapshotEnvelope(
                    wire.SchemaVersion, chunk, wire.Revision,
                    Hash256.Parse(wire.PackSetHash), Hash256.Parse(wire.MappingHash), Hash256.Parse(wire.ContentHash),
                    (ChunkPayloadFlags)wire.Flags, wire.DeclaredPayloadLength, Hash256.Parse(wire.DeclaredPayloadHash), wire.Payload);
                status = _clientReplication.Apply(snapshot);
            }
            catch { status = SnapshotApplyStatus.Corrupt; }
            SnapshotProcessed?.Invoke(chunk, status);
        }

        /// <summary>
        /// Hashes travel as strings and are parsed back on the client; the payload is taken through
        /// CopyPayload.
        /// </summary>
        public static IxdeZaChunkSnapshotBroadcast ToWire(ChunkSnapshotEnvelope snapshot) {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            return new IxdeZaChunkSnapshotBroadcast {
                SchemaVersion = snapshot.SchemaVersion, ChunkX = snapshot.Chunk.X, ChunkY = snapshot.Chunk.Y, ChunkZ = snapshot.Chunk.Z,
                Revision = snapshot.Revision, PackSetHash = snapshot.PackSetHash.ToString(), MappingHash = snapshot.MappingHash.ToString(), ContentHash = snapshot.ContentHash.ToString(),
                Flags = (ushort)snapshot.Flags, DeclaredPayloadLength = snapshot.PayloadLength, DeclaredPayloadHash = snapshot.PayloadHash.ToString(), Payload = snapshot.CopyPayload()
            };
        }

        /// <summary>
        /// Any byte other than 0 or 1 throws, which the edit handler turns into a ValidationFailed
        /// rejection.
        /// </summary>
        private static VoxelEditOperation ParseOperation(byte value) =>
            value switch { 0 => VoxelEditOperation.Break, 1 => VoxelEditOperation.Place, _ => throw new ArgumentOutOfRangeException(nameof(value), "Unknown voxel edit operation.") };

        /// <summary>
        /// Used only for metrics, as the number of recipients of a full broadcast.
        /// </summary>
        private int GetAuthenticatedClientCount() {
            int count = 0;
            foreach (NetworkConnection client in _networkManager.ServerManager.Clients.Values)
                if (client.IsAuthenticated) count++;
            return count;
        }
        private void RecordClientSent(ulong bytes) { _clientSentMessages++; _clientSentPayloadBytes += bytes; }
        private void RecordClientReceived(ulong bytes) { _clientReceivedMessages++; _clientReceivedPayloadBytes += bytes; }
        /// <summary>
        /// Counts one message per recipient. Example: a 200-byte delta to 3 clients adds 3 messages
        /// and 600 bytes, while 0 recipients adds nothing.
        /// </summary>
        private void RecordServerSent(ulong bytes, int recipients) {
            if (recipients <= 0) return;
            _serverSentMessages += (ulong)recipients;
            _serverSentPayloadBytes += bytes * (ulong)recipients;
        }
        private void RecordServerReceived(ulong bytes) { _serverReceivedMessages++; _serverReceivedPayloadBytes += bytes; }
    }
}
