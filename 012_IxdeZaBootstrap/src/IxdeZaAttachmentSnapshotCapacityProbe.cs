/*
 * A command-line-activated Unity probe sends a 4096-row surface attachment snapshot from a FishNet
 * server to a client, checks it on both sides, then forces a client reconnect and checks the
 * snapshot again. At the end it writes a JSON report and quits. Install creates the component only
 * when the report-path argument is present. Update waits for the composition root, checks that the
 * chosen modes fit together and registers the control broadcasts. After that, the Ready,
 * Acknowledged and Reconnect control steps move both peers through phases tracked in _round.
 * Optional modes restore the rows into the real attachment authority and have the client recover
 * rows one at a time, checking the refunds. Finish runs once, records success or failure and ends
 * the process with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Order 100 runs this component's callbacks after components at the default order 0 in the
    /// same frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class IxdeZaAttachmentSnapshotCapacityProbe : MonoBehaviour
    {
        /// <summary>
        /// Values carried in the Step field of the control broadcast: the client sends Ready
        /// (Update writes the literal 1), both peers use Acknowledged, and only the server sends
        /// Reconnect.
        /// </summary>
        private const byte Ready = 1, Acknowledged = 2, Reconnect = 3;
        private IxdeZaNetworkCompositionRoot _root;
        private IxdeZaSurfaceAttachmentReplication _replication;
        private NetworkManager _network;
        /// <summary>
        /// Server side only: the connection being served in the current round. It is null until
        /// Ready arrives and is cleared again after Reconnect is sent, so a second Ready is
        /// accepted only between rounds.
        /// </summary>
        private NetworkConnection _client;
        private IxdeZaFishNetAuthenticator _authenticator;
        private IxdeZaAttachmentCapacityReport _report;
        private string _path;
        /// <summary>
        /// Absolute realtime moment after which Update throws a timeout, which ends the run as a
        /// failure.
        /// </summary>
        private double _deadline;
        private double _requestedAt;
        private bool _readySent;
        private bool _finishing;
        private bool _authorityMode, _mutationMode;
        private bool _repeatMutationMode;
        private bool _sustainedMutationMode;
        private int _soakSeconds;
        /// <summary>
        /// Used only in sustained mode. The command-line option can replace it with a value from 32
        /// to 64.
        /// </summary>
        private int _sustainedRecoveries = 32;
        private bool _mutationSubmitted;
        private bool _mutationResultSeen;
        private bool _mutationSnapshotSeen;
        private bool _mutationAckSent;
        private ulong _mutationRequestId;
        private uint _beforeInventoryRevision;
        private int _beforeItemQuantity;
        private int _initialItemQuantity;
        private int _completedRecoveries;
        private readonly List<double> _mutationRoundTrips = new List<double>();
        /// <summary>
        /// Recoveries the client performs: the sustained count (32 to 64), 2 in repeat mode,
        /// otherwise 1. The report stores 0 here unless mutation mode is on.
        /// </summary>
        private int TargetRecoveries => _sustainedMutationMode ? _sustainedRecoveries : _repeatMutationMode ? 2 : 1;
        private VoxelAddress _mutationSupport, _mutationTarget;
        private VoxelAddress _secondMutationSupport, _secondMutationTarget;
        private VoxelAddress[] _sustainedSupports, _sustainedTargets;
        private double _mutationStartedAt, _firstMutationStartedAt;
        /// <summary>
        /// Phase counter. On the client: 0 waits for the first snapshot, 1 covers the recoveries
        /// and waiting for Reconnect, 2 is reconnecting, 3 means the post-reconnect snapshot has
        /// been seen. On the server: 0 before the first acknowledgement, 1 after Reconnect has been
        /// sent.
        /// </summary>
        private int _round;

        /// <summary>
        /// Runs before the first scene loads. The host is kept inactive while fields are filled,
        /// because Unity delays Awake and Start on an inactive GameObject until it is activated.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void Install()
        {
            // The value is everything after the first '=', and that '=' ends the prefix. So
            // "--ixdeza-attachment-capacity-report=out/r.json" gives "out/r.json", even if the
            // path itself contains '='.
            var argument = Environment.GetCommandLineArgs().FirstOrDefault(value => value.StartsWith("--ixdeza-attachment-capacity-report=", StringComparison.Ordinal));
            if (argument == null) return;
            var host = new GameObject("IxdeZa Attachment Capacity Probe");
            host.SetActive(false);
            DontDestroyOnLoad(host);
            var probe = host.AddComponent<IxdeZaAttachmentSnapshotCapacityProbe>();
            probe._path = argument.Substring(argument.IndexOf('=') + 1);
            // Mode flags must match exactly; a suffix or an attached value disables them.
            probe._authorityMode = Environment.GetCommandLineArgs().Contains("--ixdeza-attachment-capacity-authority");
            probe._mutationMode = Environment.GetCommandLineArgs().Contains("--ixdeza-attachment-capacity-mutation");
            probe._repeatMutationMode = Environment.GetCommandLineArgs().Contains("--ixdeza-attachment-capacity-repeat-mutation");
            probe._sustainedMutationMode = Environment.GetCommandLineArgs().Contains("--ixdeza-attachment-capacity-sustained-mutation");
            var soak = Environment.GetCommandLineArgs().FirstOrDefault(value => value.StartsWith("--ixdeza-attachment-capacity-soak-seconds=", StringComparison.Ordinal));
            if (soak != null)
            {
                // An unparsable or out-of-range value throws here, before SetActive(true), so the
                // host stays inactive and no probe runs.
                if (!int.TryParse(soak.Substring(soak.IndexOf('=') + 1), out var seconds) || seconds < 0 || seconds > 86400)
                    throw new ArgumentException("Capacity soak seconds must be between 0 and 86400.");
                probe._soakSeconds = seconds;
            }
            var recoveries = Environment.GetCommandLineArgs().FirstOrDefault(value => value.StartsWith("--ixdeza-attachment-capacity-recoveries=", StringComparison.Ordinal));
            if (recoveries != null)
            {
                // Below 32 or above 64 is rejected. Without this option the field keeps its
                // default of 32.
                if (!int.TryParse(recoveries.Substring(recoveries.IndexOf('=') + 1), out var value) || value < 32 || value > 64)
                    throw new ArgumentException("Capacity sustained recoveries must be between 32 and 64.");
                probe._sustainedRecoveries = value;
            }
            host.SetActive(true);
        }

        /// <summary>
        /// Sustained runs get 600 seconds plus the soak time (soak 3600 gives 4200 s). Every other
        /// mode gets 180 seconds.
        /// </summary>
        private void Start() => _deadline = Time.realtimeSinceStartupAsDouble + (_sustainedMutationMode ? 600d + _soakSeconds : 180d);

        private void Update()
        {
            if (_finishing) return;
            try
            {
                // Every exception in this method, including this timeout, goes to the catch below
                // and ends the run through Finish(false).
                if (Time.realtimeSinceStartupAsDouble > _deadline) throw new TimeoutException("Attachment capacity snapshot did not complete.");
                if (_root == null)
                {
                    _root = IxdeZaNetworkCompositionRoot.Instance;
                    // The root is polled each frame. Resetting it to null when it is not ready
                    // makes the next frame retry the whole setup block.
                    if (_root == null || !_root.IsReady) { _root = null; return; }
                    _network = _root.NetworkManager;
                    _replication = _network.GetComponent<IxdeZaSurfaceAttachmentReplication>();
                    _authenticator = _network.GetComponent<IxdeZaFishNetAuthenticator>();
                    if (_replication == null) throw new InvalidOperationException("Attachment replication missing.");
                    // The report is created before the mode checks below, so a failure from an
                    // invalid combination is still written with role and pack filled in.
                    _report = new IxdeZaAttachmentCapacityReport { role = _root.IsServer ? "server" : "client", pack = _root.ActivePackId.Value, authorityBacked = _authorityMode, soakSeconds = _soakSeconds, targetRecoveries = _mutationMode ? TargetRecoveries : 0 };
                    // Mode rules: soak needs sustained, mutation needs authority, repeat needs
                    // mutation, and sustained needs authority mutation but excludes repeat.
                    if (_soakSeconds > 0 && !_sustainedMutationMode) throw new InvalidOperationException("Soak requires sustained mutation mode.");
                    if (_mutationMode && !_authorityMode) throw new InvalidOperationException("Capacity mutation requires authority mode.");
                    if (_repeatMutationMode && !_mutationMode) throw new InvalidOperationException("Repeated capacity mutation requires mutation mode.");
                    if (_sustainedMutationMode && (!_mutationMode || !_authorityMode || _repeatMutationMode)) throw new InvalidOperationException("Sustained mutation requires authority mutation without repeat mode.");
                    // The server accepts control broadcasts only from authenticated connections.
                    // The client subscribes to control messages and to attachment list changes.
                    if (_root.IsServer)
                        _network.ServerManager.RegisterBroadcast<IxdeZaAttachmentCapacityControl>(OnServerControl, requireAuthentication: true);
                    else
                    {
                        _network.ClientManager.RegisterBroadcast<IxdeZaAttachmentCapacityControl>(OnClientControl);
                        _replication.ClientAttachmentsChanged += OnClientAttachmentsChanged;
                        if (_mutationMode)
                        {
                            // Recovery results are only needed in mutation mode, where
                            // SubmitMutationWhenReady issues requests that this handler matches by
                            // request id.
                            _replication.ClientCommandCompleted += OnClientMutationCompleted;
                            var movement = _root.GetComponent<IxdeZaNetworkMovementBridge>(); if (movement != null) movement.enabled = false;
                        }
                    }
                }
                // Runs every frame: each authoritative player with a non-zero actor id is placed
                // at a fixed point near the fixture voxels, which PrepareMutationSupport builds
                // from y 520 upward. When there are more than 32 sustained recoveries the fixture
                // rows reach higher, so y becomes 523.5.
                if (_root.IsServer && _mutationMode)
                {
                    foreach (var player in UnityEngine.Object.FindObjectsByType<IxdeZaAuthoritativePlayer>())
                        if (player != null && player.ActorId != 0)
                            player.TryApplyServerAbilityPosition( new Vector3(8.5f, _sustainedMutationMode && TargetRecoveries > 32 ? 523.5f : 520.5f, 6.5f), _network.TimeManager.Tick);
                }
                // The client announces Ready once per round, after the session is connected and
                // some observer revision has arrived. The non-authority reconnect path clears
                // _readySent so this fires again; authority mode never sends a second Ready.
                if (!_root.IsServer && !_readySent && _root.HasConnectedSession && _replication.ClientObserverRevision != 0)
                {
                    // _requestedAt marks the start of the receive timing that
                    // OnClientAttachmentsChanged reports.
                    _readySent = true; _requestedAt = Time.realtimeSinceStartupAsDouble;
                    if (_round == 0) _report.actorId = _root.ClientActorId; else _report.reconnectActorId = _root.ClientActorId;
                    _network.ClientManager.Broadcast(new IxdeZaAttachmentCapacityControl { Step = 1 });
                }
            }
            catch (Exception exception) { Finish(false, exception.ToString()); }
        }

        /// <summary>
        /// Server handler for control steps. Ready builds and sends the snapshot. The first
        /// Acknowledged verifies the recoveries and requests a reconnect. The second Acknowledged
        /// completes the run.
        /// </summary>
        private void OnServerControl(NetworkConnection connection, IxdeZaAttachmentCapacityControl control, Channel _)
        {
            try
            {
                if (connection == null || !connection.IsAuthenticated) throw new InvalidOperationException("Unauthenticated capacity control.");
                // A Ready that arrives while a client is already being served falls through to the
                // final else and fails the run as an unexpected step.
                if (control.Step == Ready && _client == null)
                {
                    if (_authenticator == null || !_authenticator.TryGetActor(connection, out var actorId)) throw new InvalidOperationException("Capacity client actor is unavailable.");
                    // Round 0 records the actor. Round 1 must see the same actor; a different
                    // actor, or any later round, is rejected.
                    if (_round == 0) _report.actorId = actorId;
                    else if (_round == 1 && actorId == _report.actorId) _report.reconnectActorId = actorId;
                    else throw new InvalidOperationException("Capacity reconnect changed actor identity.");
                    _client = connection;
                    // Must run before MakeRows, which reads the supports and targets prepared
                    // here.
                    if (_mutationMode) PrepareMutationSupport();
                    if (_sustainedMutationMode && TargetRecoveries > 32)
                    {
                        // With more than 32 recoveries, the owner's inventory is restored with
                        // TargetRecoveries extra default slots appended and a revision one higher,
                        // then sent to this client. For example, 36 slots and 40 recoveries give
                        // 76 slots.
                        var inventories = Field<InventoryStore>(_root, "_inventories");
                        if (!inventories.TryGetSnapshot(new EntityId(actorId), out var current)) throw new InvalidOperationException("Burst inventory owner is unavailable.");
                        var stacks = new ItemStack[current.SlotCount + TargetRecoveries];
                        Array.Copy(current.CopySlots(), stacks, current.SlotCount);
                        var burst = new InventorySnapshot(current.Owner, current.Revision + 1, current.HotbarSlotCount, current.SelectedHotbarSlot, stacks);
                        inventories.RestoreExact(burst);
                        _network.ServerManager.Broadcast(connection, IxdeZaInventoryReplication.ToWire(burst), true);
                    }
                    // Rows belong to the client's actor in authority mode and to owner id 5
                    // otherwise.
                    var rows = MakeRows(_authorityMode ? actorId : 5UL);
                    if (_authorityMode) RestoreAuthority(actorId, rows);
                    _report.sentRows = rows.Length;
                    // The value 2 matches the revision written to _serverRevision below and the
                    // revision the client expects in round 0.
                    var wire = IxdeZaSurfaceAttachmentObserverCodec.ToWire(2, rows);
                    // The wire message is serialized once into a pooled writer only to measure its
                    // size. A zero length counts as failure, and the writer goes back to the pool
                    // even if that check throws.
                    var probeWriter = WriterPool.Retrieve();
                    try
                    {
                        probeWriter.Write(wire);
                        _report.payloadBytes = probeWriter.Length;
                        if (_report.payloadBytes == 0) throw new InvalidOperationException("FishNet attachment snapshot writer is unavailable.");
                    }
                    finally { probeWriter.Store(); }
                    // Start timestamp for sendMilliseconds, which measures only the local send
                    // calls, not delivery to the client.
                    var stopwatch = Time.realtimeSinceStartupAsDouble;
                    if (_authorityMode)
                    {
                        // Authority mode sets the replication's private revision by reflection and
                        // calls its private publish and owner-state methods. Without authority,
                        // the prebuilt wire goes straight to this connection.
                        typeof(IxdeZaSurfaceAttachmentReplication).GetField("_serverRevision", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(_replication, 2UL);
                        InvokeReplication("PublishSnapshot");
                        InvokeReplication("SendOwnerState", connection);
                    }
                    else _network.ServerManager.Broadcast(connection, wire, true);
                    _report.sendMilliseconds = (Time.realtimeSinceStartupAsDouble - stopwatch) * 1000d;
                }
                else if (control.Step == Acknowledged && (connection == _client || (_authorityMode && _round == 1 && _client == null)))
                {
                    // A failure reported by the client ends the server run with the client's
                    // message.
                    if (!control.Success) { Finish(false, control.Message); return; }
                    if (_round == 0)
                    {
                        if (_mutationMode)
                        {
                            // After all N recoveries, the authority must hold 4096 − N rows,
                            // report owner sequence 1 + N, and contain none of the ids 100000 to
                            // 100000 + N − 1. For N = 2 that means 4094 rows, sequence 3, and ids
                            // 100000 and 100001 gone.
                            var authority = Field<SurfaceAttachmentAuthority>(_root, "_networkAttachmentAuthority");
                            var persisted = authority.Capture();
                            if (persisted.Count != 4096 - TargetRecoveries || (long)authority.LastAcceptedSequence(new EntityId(_report.actorId)) != 1 + TargetRecoveries || persisted.Any(row => row.Id.Value >= 100000 && row.Id.Value < (ulong)(100000 + TargetRecoveries))) throw new InvalidOperationException("Capacity recoveries did not remove expected rows.");
                            _report.mutationAccepted = true; _report.acceptedMutations = TargetRecoveries; _report.mutatedRows = persisted.Count;
                        }
                        // receivedRows is set to the full 4096 here. Clearing _client lets the
                        // next round's Ready or acknowledgement in.
                        _round = 1; _report.receivedRows = 4096;
                        _network.ServerManager.Broadcast(connection, new IxdeZaAttachmentCapacityControl { Step = Reconnect }, true);
                        _client = null;
                    }
                    else
                    {
                        if (_authorityMode)
                        {
                            // In authority mode the reconnected connection must map to the
                            // original actor.
                            if (!_authenticator.TryGetActor(connection, out var actorId) || actorId != _report.actorId) throw new InvalidOperationException("Capacity authority reconnect changed actor.");
                            _report.reconnectActorId = actorId;
                        }
                        // Reconnect figures are derived from the mode, not measured. For N = 32:
                        // 4064 rows and revision 34.
                        _report.reconnectReceivedRows = 4096 - (_mutationMode ? TargetRecoveries : 0); _report.revision = (ulong)(2 + (_mutationMode ? TargetRecoveries : 0)); Finish(true, string.Empty);
                    }
                }
                else throw new InvalidOperationException("Unexpected capacity control step.");
            }
            catch (Exception exception) { Finish(false, exception.ToString()); }
        }

        private void OnClientControl(IxdeZaAttachmentCapacityControl control, Channel _)
        {
            // Ignores every step except Reconnect, and only acts in round 1 while the run is still
            // open.
            if (control.Step != Reconnect || _round != 1 || _finishing) return;
            StartCoroutine(ReconnectClient());
        }

        /// <summary>
        /// Drops the connection and waits up to 10 s for it to stop. It then pauses one second,
        /// reconnects, and waits up to 25 s for the new session to settle; otherwise the run fails.
        /// </summary>
        private IEnumerator ReconnectClient()
        {
            // Authority mode enters round 2 up front, so the next snapshot is handled as the
            // reconnect snapshot. _requestedAt is reset after the pause, so the disconnect time is
            // excluded.
            if (_authorityMode) _round = 2;
            _network.ClientManager.StopConnection(); var until = Time.realtimeSinceStartupAsDouble + 10; while (_network.IsClientStarted && Time.realtimeSinceStartupAsDouble < until) yield return null;
            if (_network.IsClientStarted) { Finish(false, "Capacity client did not disconnect."); yield break; }
            yield return new WaitForSecondsRealtime(1f); if (_authorityMode) _requestedAt = Time.realtimeSinceStartupAsDouble;
            if (!_network.ClientManager.StartConnection(_root.Address, _root.Port)) { Finish(false, "Capacity client transport reconnect failed."); yield break; }
            until = Time.realtimeSinceStartupAsDouble + 25;
            while (Time.realtimeSinceStartupAsDouble < until)
            {
                // In authority mode this loop only waits for OnClientAttachmentsChanged to reach
                // round 3, which hands off to AcknowledgeReconnectedAuthority.
                if (_authorityMode && _round == 3) yield break;
                if (_authorityMode) { yield return null; continue; }
                // Without authority, once the same actor and a snapshot are back, the client
                // enters round 2 and clears _readySent so Update sends Ready again.
                if (_root.HasConnectedSession && _root.ClientActorId == _report.actorId && _replication.ClientObserverRevision != 0) { _round = 2; _readySent = false; yield break; }
                yield return null;
            }
            Finish(false, "Capacity client did not restore actor and initial snapshot after reconnect.");
        }

        /// <summary>
        /// Builds 4096 rows with ids from 100000 up to 104095, all using catalog item 0 on the top
        /// face. The first rows use the prepared supports in mutation modes; every other row sits
        /// on voxel index i of chunk (0, 0, 0).
        /// </summary>
        private SurfaceAttachmentObject[] MakeRows(ulong ownerId)
        {
            var layout = new VoxelGridLayout(16); var rows = new SurfaceAttachmentObject[4096];
            for (var i = 0; i < rows.Length; i++)
            {
                // The conditions are checked in order: in sustained mode the first N rows take the
                // prepared supports; otherwise row 0 takes the mutation support and, in repeat
                // mode, row 1 takes the second support.
                var support = _sustainedMutationMode && i < TargetRecoveries ? _sustainedSupports[i] : _mutationMode && i == 0 ? _mutationSupport : _repeatMutationMode && i == 1 ? _secondMutationSupport : new VoxelAddress(new ChunkCoord(0, 0, 0), i);
                if (!SurfaceAttachmentPlacement.TryGetTarget(layout, support, VoxelHitFace.Top, out var target)) throw new InvalidOperationException("Capacity fixture target invalid.");
                // Each derived target must equal the target prepared for that support, so the rows
                // the client recovers are the ones whose voxels were committed.
                if (_mutationMode && !_sustainedMutationMode && i == 0 && target != _mutationTarget) throw new InvalidOperationException("Mutation target differs from the prepared voxel.");
                if (_repeatMutationMode && !_sustainedMutationMode && i == 1 && target != _secondMutationTarget) throw new InvalidOperationException("Second mutation target differs from the prepared voxel.");
                if (_sustainedMutationMode && i < TargetRecoveries && target != _sustainedTargets[i]) throw new InvalidOperationException("Sustained mutation target differs from the prepared voxel.");
                // The 100000 offset is what the client checks for: after k recoveries it expects
                // ids to start at 100000 + k.
                rows[i] = new SurfaceAttachmentObject(new EntityId((ulong)i + 100000), new EntityId(ownerId), BuiltInSurfaceAttachmentCatalog.Items[0], support, target, VoxelHitFace.Top, SurfaceAttachmentDebit.PlayerInventoryQuantity);
            }
            return rows;
        }

        /// <summary>
        /// Empties the 3×3×3 block of chunks around (8, 520, 9) and marks them populated. It then
        /// resolves fixture supports and targets, writes sample content into the supports with a
        /// single backend commit, records the chunk revision and redraws.
        /// </summary>
        private void PrepareMutationSupport()
        {
            var environment = _root.Environment;
            const int edge = 16;
            for (var dy = -1; dy <= 1; dy++)
                for (var dz = -1; dz <= 1; dz++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var chunk = environment.GetChunkUnpopulated(new VoxelPlay.Vector3d(8f + dx * edge, 520f + dy * edge, 9f + dz * edge));
                        // Every voxel and micro-voxel in each nearby chunk is cleared, so fixture
                        // lookups start from empty chunks.
                        for (var index = 0; index < chunk.voxels.Length; index++) { chunk.voxels[index].Clear(0); chunk.ClearMicroVoxels(index); }
                        chunk.isPopulated = true;
                    }
            if (_sustainedMutationMode)
            {
                _sustainedSupports = new VoxelAddress[TargetRecoveries]; _sustainedTargets = new VoxelAddress[TargetRecoveries];
                var sustainedWrites = new VoxelWrite[TargetRecoveries];
                for (var i = 0; i < TargetRecoveries; i++)
                {
                    // Supports are laid out four per row in x, four rows in z, and a new layer
                    // every 16 supports, two blocks higher. For example, i = 17 gives x 7, z 6, y
                    // 522, with its target at y 523.
                    var x = 6 + i % 4; var z = 6 + i / 4 % 4; var y = 520 + i / 16 * 2;
                    // Any unresolved voxel, or any support outside support 0's chunk, aborts the
                    // run, because all writes are committed to that single chunk.
                    if (!environment.GetVoxelIndex(new VoxelPlay.Vector3d(x + .5, y + .5, z + .5), out var c, out var ci, false) || !_root.TryGetAddress(c, ci, out _sustainedSupports[i])
                        || !environment.GetVoxelIndex(new VoxelPlay.Vector3d(x + .5, y + 1.5, z + .5), out var tc, out var ti, false) || !_root.TryGetAddress(tc, ti, out _sustainedTargets[i]) || (_sustainedSupports[i].Chunk != _sustainedSupports[0].Chunk && i != 0)) throw new InvalidOperationException("Sustained support/target fixture unavailable.");
                    sustainedWrites[i] = new VoxelWrite(_sustainedSupports[i], new VoxelValue(_root.SampleVoxelContent));
                }
                // One commit covers all sustained supports. The chunk revision is then accepted
                // and the chunk redrawn, and the method returns before the non-sustained path.
                var burst = Field<VoxelPlay4Backend>(_root, "_backend").Commit(_sustainedSupports[0].Chunk, sustainedWrites);
                if (!burst.IsSuccess) throw new InvalidOperationException("Sustained support commit failed: " + burst.Message);
                Field<ChunkRevisionStore>(_root, "_chunkRevisions").CommitAccepted(_sustainedSupports[0].Chunk);
                var chunk = _root.GetChunk(_sustainedSupports[0]);
                environment.RegisterChunkChanges(chunk); environment.ChunkRedraw(chunk, true, true, true, true); return;
            }
            // Non-sustained fixture: the support is at (8.5, 520.5, 9.5) and its target is the
            // voxel directly above it.
            if (!environment.GetVoxelIndex(new VoxelPlay.Vector3d(8.5, 520.5, 9.5), out var supportChunk, out var supportIndex, false)
                || !_root.TryGetAddress(supportChunk, supportIndex, out _mutationSupport)
                || !environment.GetVoxelIndex(new VoxelPlay.Vector3d(8.5, 521.5, 9.5), out supportChunk, out var targetIndex, false)
                || !_root.TryGetAddress(supportChunk, targetIndex, out _mutationTarget)) throw new InvalidOperationException("Capacity mutation support/target could not be resolved.");
            // Repeat mode adds a second support one block further along x, with its own target
            // above it.
            if (_repeatMutationMode && (!environment.GetVoxelIndex(new VoxelPlay.Vector3d(9.5, 520.5, 9.5), out supportChunk, out var secondSupportIndex, false)
                || !_root.TryGetAddress(supportChunk, secondSupportIndex, out _secondMutationSupport)
                || !environment.GetVoxelIndex(new VoxelPlay.Vector3d(9.5, 521.5, 9.5), out supportChunk, out var secondTargetIndex, false)
                || !_root.TryGetAddress(supportChunk, secondTargetIndex, out _secondMutationTarget))) throw new InvalidOperationException("Second capacity mutation support/target unavailable.");
            var backend = Field<IxdeZa.Integrations.VoxelPlay4.VoxelPlay4Backend>(_root, "_backend");
            var writes = _repeatMutationMode
                ? new[] { new VoxelWrite(_mutationSupport, new VoxelValue(_root.SampleVoxelContent)), new VoxelWrite(_secondMutationSupport, new VoxelValue(_root.SampleVoxelContent)) }
                : new[] { new VoxelWrite(_mutationSupport, new VoxelValue(_root.SampleVoxelContent)) };
            // Both supports go into one commit on the first support's chunk, so they must share
            // it.
            if (_repeatMutationMode && _secondMutationSupport.Chunk != _mutationSupport.Chunk) throw new InvalidOperationException("Mutation supports must share a chunk for fixture commit.");
            var mutation = backend.Commit(_mutationSupport.Chunk, writes);
            if (!mutation.IsSuccess) throw new InvalidOperationException("Mutation support commit failed: " + mutation.Message);
            Field<ChunkRevisionStore>(_root, "_chunkRevisions").CommitAccepted(_mutationSupport.Chunk);
            environment.RegisterChunkChanges(supportChunk); environment.ChunkRedraw(supportChunk, true, true, true, true);
        }

        /// <summary>
        /// Seeds the empty network attachment authority with the fixture rows through a checkpoint
        /// restore, then records the encoded checkpoint size.
        /// </summary>
        private void RestoreAuthority(ulong actorId, SurfaceAttachmentObject[] rows)
        {
            var authority = Field<SurfaceAttachmentAuthority>(_root, "_networkAttachmentAuthority");
            // Only the concrete in-memory allocator is accepted, because its high-water mark and
            // Reserve are needed below.
            var allocator = Field<IEntityIdAllocator>(authority, "_ids") as EntityIdAllocator ?? throw new InvalidOperationException("Network attachment allocator is not in-memory.");
            var inventories = Field<InventoryStore>(_root, "_inventories");
            // The authority must be empty, no allocated id may reach the first fixture id, and the
            // owner must already have an inventory.
            if (authority.Capture().Count != 0 || allocator.HighWaterMark >= rows[0].Id.Value || !inventories.TryGetSnapshot(new EntityId(actorId), out _)) throw new InvalidOperationException("Authority capacity fixture is not fresh or owner is unstaged.");
            var current = authority.CaptureCheckpoint();
            // Keeps the live configuration hash and chunk edge and starts the owner's accepted
            // sequence at 1. Client checks rely on that value, expecting 1 + completed recoveries.
            var checkpoint = new SurfaceAttachmentCheckpoint(current.ConfigurationHash, current.ChunkEdge, rows,
                new[] { new KeyValuePair<EntityId, ulong>(new EntityId(actorId), 1UL) });
            // Reserving the last fixture id (104095) comes before the restore, which is passed the
            // resulting high-water mark.
            allocator.Reserve(rows[rows.Length - 1].Id); authority.RestoreCheckpoint(checkpoint, allocator.HighWaterMark);
            if (authority.Capture().Count != rows.Length) throw new InvalidOperationException("Authority capacity restore lost rows.");
            _report.checkpointBytes = SurfaceAttachmentCheckpointCodec.Encode(authority.CaptureCheckpoint()).Length;
        }

        /// <summary>
        /// Reads a private instance field declared on the owner's runtime type. A missing field, a
        /// null value or the wrong type all throw MissingFieldException.
        /// </summary>
        private static T Field<T>(object owner, string name) where T : class
            => owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(owner) as T ?? throw new MissingFieldException(owner.GetType().FullName, name);
        /// <summary>
        /// Calls a private replication method by name. A missing method throws, and
        /// MethodInfo.Invoke wraps exceptions from the called method in TargetInvocationException.
        /// </summary>
        private void InvokeReplication(string method, params object[] arguments)
            => (typeof(IxdeZaSurfaceAttachmentReplication).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?? throw new MissingMethodException(typeof(IxdeZaSurfaceAttachmentReplication).FullName, method)).Invoke(_replication, arguments);

        /// <summary>
        /// Client-side check of every delivered attachment list. Its outcome depends on _round: it
        /// records the first snapshot, marks recovery snapshots, or records the reconnect snapshot.
        /// </summary>
        private void OnClientAttachmentsChanged(IReadOnlyList<SurfaceAttachmentObject> rows)
        {
            // Lists that arrive before Ready, after finishing, or empty are ignored.
            if (!_readySent || _finishing || rows.Count == 0) return;
            try
            {
                // Recoveries reflected in this snapshot: 0 in round 0, completed + 1 while
                // recoveries run in round 1, and all N after reconnect. Non-mutation runs always
                // use 0.
                var activeRecoveries = _mutationMode && _round != 0 ? (_round == 1 ? _completedRecoveries + 1 : TargetRecoveries) : 0;
                // Example with N = 2, round 1 and no recovery completed yet: 4095 rows, revision
                // 3, first id 100001.
                var expectedRows = 4096 - activeRecoveries; var expectedRevision = (ulong)(2 + activeRecoveries);
                if (_replication.ClientObserverRevision != expectedRevision || rows.Count != expectedRows) throw new InvalidOperationException("Capacity snapshot revision/count mismatch.");
                for (var i = 0; i < rows.Count; i++)
                {
                    var id = rows[i].Id;
                    // Ids must be contiguous from 100000 + activeRecoveries, so rows are expected
                    // to disappear strictly from the front.
                    if (id.Value != (ulong)(i + 100000 + activeRecoveries) || rows[i].ItemKey != BuiltInSurfaceAttachmentCatalog.Items[0] || (_authorityMode && rows[i].Owner.Value != _report.actorId))
                        throw new InvalidOperationException("Capacity snapshot identity/key mismatch at " + i);
                }
                if (_round == 0)
                {
                    _report.receivedRows = rows.Count; _report.receiveMilliseconds = (Time.realtimeSinceStartupAsDouble - _requestedAt) * 1000d; _round = 1;
                    // In mutation mode the acknowledgement is held back;
                    // WaitForMutationConvergence sends it after the last recovery.
                    if (_mutationMode) { StartCoroutine(SubmitMutationWhenReady()); return; }
                }
                else if (_mutationMode && _round == 1)
                {
                    // Only marks the recovery snapshot for WaitForMutationConvergence; nothing is
                    // acknowledged here.
                    _mutationSnapshotSeen = true; _report.mutatedRows = rows.Count;
                    return;
                }
                else if (_round == 2) { _report.reconnectReceivedRows = rows.Count; _report.reconnectReceiveMilliseconds = (Time.realtimeSinceStartupAsDouble - _requestedAt) * 1000d; _round = 3; }
                else throw new InvalidOperationException("Capacity snapshot arrived in the wrong phase.");
                _report.revision = _replication.ClientObserverRevision;
                // Authority mode must wait for owner state and inventory after reconnect before
                // acknowledging. Otherwise the acknowledgement goes out now, and round 3 ends the
                // client.
                if (_authorityMode && _round == 3) { StartCoroutine(AcknowledgeReconnectedAuthority()); return; }
                _network.ClientManager.Broadcast(new IxdeZaAttachmentCapacityControl { Step = Acknowledged, Success = true });
                if (_round == 3) Finish(true, string.Empty);
            }
            catch (Exception exception)
            {
                // The server receives only the short message, while the local report keeps the
                // full exception text.
                _network.ClientManager.Broadcast(new IxdeZaAttachmentCapacityControl { Step = Acknowledged, Success = false, Message = exception.Message });
                Finish(false, exception.ToString());
            }
        }

        /// <summary>
        /// Starts the next recovery once the owner state is ready. In soak mode, later recoveries
        /// are paced and the live state is checked while the client waits.
        /// </summary>
        private IEnumerator SubmitMutationWhenReady()
        {
            if (_soakSeconds > 0 && _completedRecoveries > 0)
            {
                // Recoveries are spread evenly across the soak. With soak 310 and N 32, recovery 1
                // starts 10 s after the first and recovery 31 starts at 310 s. N − 1 is at least
                // 31 here.
                var next = _firstMutationStartedAt + _soakSeconds * (double)_completedRecoveries / (TargetRecoveries - 1);
                while (Time.realtimeSinceStartupAsDouble < next)
                {
                    try
                    {
                        var inventory = _root.ClientInventory; var observed = _replication.ClientAttachments; var expected = 4096 - _completedRecoveries;
                        // Each second, the live state must match k completed recoveries: sequence
                        // 1 + k, revision 2 + k, 4096 − k rows from 100000 + k up to 104095, no
                        // pending command, and item quantity equal to the initial quantity plus k.
                        if (!_root.HasConnectedSession || _root.ClientActorId != _report.actorId || !_replication.HasOwnerState || _replication.HasPendingCommand || (long)_replication.ClientLastAcceptedSequence != 1 + _completedRecoveries || (long)_replication.ClientObserverRevision != 2 + _completedRecoveries || observed.Count != expected || (long)observed[0].Id.Value != 100000 + _completedRecoveries || observed[expected - 1].Id.Value != 104095 || inventory == null || ItemQuantity(inventory) != _initialItemQuantity + _completedRecoveries)
                            throw new InvalidOperationException("Live soak state diverged between recoveries.");
                        _report.soakChecks++; _report.soakElapsedSeconds = Time.realtimeSinceStartupAsDouble - _firstMutationStartedAt; _report.mutatedRows = expected; _report.revision = _replication.ClientObserverRevision;
                        // Progress goes to a separate ".progress.json" file beside the final
                        // report path, so Finish's file is only written at the end.
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))); File.WriteAllText(_path + ".progress.json", UnityEngine.JsonUtility.ToJson(_report, true));
                    }
                    catch (Exception exception) { Finish(false, exception.ToString()); yield break; }
                    yield return new WaitForSecondsRealtime(1f);
                }
            }
            var until = Time.realtimeSinceStartupAsDouble + 20;
            while (Time.realtimeSinceStartupAsDouble < until)
            {
                var inventory = _root.ClientInventory;
                // The owner cursor must equal 1 + completed with nothing pending before the next
                // request goes out, so recoveries never overlap.
                if (inventory != null && _replication.HasOwnerState && (long)_replication.ClientLastAcceptedSequence == 1 + _completedRecoveries && !_replication.HasPendingCommand)
                {
                    // The revision and quantity taken before the request are the baseline that
                    // convergence measures against; the first recovery also fixes the initial
                    // quantity.
                    _beforeInventoryRevision = inventory.Revision; _beforeItemQuantity = ItemQuantity(inventory);
                    if (_completedRecoveries == 0) _initialItemQuantity = _beforeItemQuantity;
                    _mutationSubmitted = true; _mutationStartedAt = Time.realtimeSinceStartupAsDouble;
                    if (_completedRecoveries == 0) _firstMutationStartedAt = _mutationStartedAt;
                    // Rows are recovered in id order, matching the front-removal check in
                    // OnClientAttachmentsChanged.
                    _mutationRequestId = _replication.SubmitRecover(inventory.Revision, new EntityId(100000UL + (ulong)_completedRecoveries)); StartCoroutine(WaitForMutationConvergence()); yield break;
                }
                yield return null;
            }
            Finish(false, "Capacity mutation owner cursor/inventory did not become ready.");
        }

        private void OnClientMutationCompleted(IxdeZaSurfaceAttachmentResultBroadcast result)
        {
            // Results for other requests, and results arriving after finishing, are ignored.
            if (!_mutationSubmitted || result.RequestId != _mutationRequestId || _finishing) return;
            if (result.TransportStatus != 0 || result.AuthorityStatus != 0) { Finish(false, "Capacity recovery rejected: " + result.Message); return; }
            // A repeated accepted result for the same request is counted only once.
            if (_mutationResultSeen) return;
            _mutationResultSeen = true; _report.mutationAccepted = true; _report.acceptedMutations += 1;
        }

        /// <summary>
        /// Waits up to 25 s for the result, the snapshot, the cursor and the refund of the current
        /// recovery. It then chains the next recovery or sends the final acknowledgement.
        /// </summary>
        private IEnumerator WaitForMutationConvergence()
        {
            var until = Time.realtimeSinceStartupAsDouble + 25;
            while (Time.realtimeSinceStartupAsDouble < until)
            {
                var inventory = _root.ClientInventory;
                // Convergence requires the cursor one past its pre-submit value, and an inventory
                // revision and item quantity each exactly one higher than the baseline.
                if (_mutationResultSeen && _mutationSnapshotSeen && !_mutationAckSent && (long)_replication.ClientLastAcceptedSequence == 2 + _completedRecoveries && inventory != null && inventory.Revision == _beforeInventoryRevision + 1 && ItemQuantity(inventory) == _beforeItemQuantity + 1)
                {
                    _mutationRoundTrips.Add((Time.realtimeSinceStartupAsDouble - _mutationStartedAt) * 1000d); _completedRecoveries++;
                    // More recoveries remain: the per-request flags are reset and the next
                    // submission starts, still in round 1.
                    if (_completedRecoveries < TargetRecoveries) { _mutationSubmitted = _mutationResultSeen = _mutationSnapshotSeen = false; StartCoroutine(SubmitMutationWhenReady()); yield break; }
                    _mutationAckSent = true; _report.inventoryRefunded = true; _report.mutationElapsedMilliseconds = (Time.realtimeSinceStartupAsDouble - _firstMutationStartedAt) * 1000d; _report.soakElapsedSeconds = _report.mutationElapsedMilliseconds / 1000d; _report.mutationRoundTripMilliseconds = _mutationRoundTrips.ToArray();
                    _network.ClientManager.Broadcast(new IxdeZaAttachmentCapacityControl { Step = Acknowledged, Success = true });
                    yield break;
                }
                yield return null;
            }
            Finish(false, "Capacity recovery result, snapshot, cursor or refund did not converge.");
        }

        /// <summary>
        /// Sums quantities over every non-empty stack holding catalog item 0 as resolved by the
        /// root, so split stacks count together.
        /// </summary>
        private int ItemQuantity(InventorySnapshot inventory)
        {
            var item = _root.ResolveContent(BuiltInSurfaceAttachmentCatalog.Items[0]);
            return inventory.CopySlots().Where(stack => !stack.IsEmpty && stack.Item == item).Sum(stack => stack.Quantity);
        }

        private IEnumerator AcknowledgeReconnectedAuthority()
        {
            var until = Time.realtimeSinceStartupAsDouble + 15;
            while (Time.realtimeSinceStartupAsDouble < until)
            {
                // After reconnect, the cursor must read 1 + N (or 1 without mutation). In mutation
                // mode, the quantity must still include all N refunds.
                if (_root.HasConnectedSession && _root.ClientActorId == _report.actorId && _replication.HasOwnerState && (long)_replication.ClientLastAcceptedSequence == 1 + (_mutationMode ? TargetRecoveries : 0) && (!_mutationMode || (_root.ClientInventory != null && ItemQuantity(_root.ClientInventory) == _initialItemQuantity + TargetRecoveries)))
                {
                    _report.reconnectActorId = _root.ClientActorId;
                    _network.ClientManager.Broadcast(new IxdeZaAttachmentCapacityControl { Step = Acknowledged, Success = true });
                    Finish(true, string.Empty);
                    yield break;
                }
                yield return null;
            }
            Finish(false, "Capacity reconnect did not restore actor and owner cursor.");
        }

        /// <summary>
        /// Runs once, on success or failure. It fills a fresh report if setup never got that far,
        /// writes the final JSON to the report path, and quits after one realtime second.
        /// </summary>
        private void Finish(bool success, string failure)
        {
            if (_finishing) return;
            _finishing = true; _report ??= new IxdeZaAttachmentCapacityReport(); _report.complete = true; _report.success = success; _report.failure = failure ?? string.Empty;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))); File.WriteAllText(_path, UnityEngine.JsonUtility.ToJson(_report, true));
            StartCoroutine(Quit(success));
        }

        private static IEnumerator Quit(bool success) { yield return new WaitForSecondsRealtime(1f); UnityEngine.Application.Quit(success ? 0 : 1); }
    }
}
