/*
 * Runs an end-to-end multiplayer check of thrown timed projectiles, but only when the process is
 * started with a report-path argument. The same component runs on the server, on an owner client
 * and on an observer client. When the owner joins, the server builds a fixture: two grenades,
 * cleared chunks, one wall voxel and the player pinned at a fixed source. The owner throws once,
 * then resubmits the same command sequence, which must be rejected without spending a grenade. The
 * server keeps the composition root disabled from the accepted launch until the observer reports
 * the live projectile, then waits for the projectile to retire and for the observer to reconnect.
 * Roles coordinate through control broadcasts whose Stage byte names the step, and each role
 * writes a JSON report and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;
namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Runs after scripts with a lower execution order, so the position writes made in Update land
    /// after theirs in the same frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class IxdeZaNetworkTimedProjectileProcessProbe : MonoBehaviour
    {
        /// <summary>
        /// Stays null until the composition root reports ready. Update uses null here as its "not
        /// yet initialised" test.
        /// </summary>
        private IxdeZaNetworkCompositionRoot _root;
        private NetworkManager _network;
        /// <summary>
        /// Collects every check result, and Finish writes it to _path as JSON. It is created in
        /// Update once the root is ready, or by Finish if the run fails earlier.
        /// </summary>
        private IxdeZaTimedProjectileProbeReport _report;
        /// <summary>
        /// Report path from the command line. The sibling files (.ready, .active and the
        /// screenshots) use it as a prefix.
        /// </summary>
        private string _path;
        /// <summary>
        /// Lower-cased client role. "observer" takes the late-joiner path and any other value
        /// follows the owner path. The server ignores it and records "server".
        /// </summary>
        private string _probeRole = "owner";
        /// <summary>
        /// The point where the owner's authoritative position is pinned and around which Setup
        /// clears chunks.
        /// </summary>
        private static readonly UnityEngine.Vector3 Source =
            new UnityEngine.Vector3(8.5f, 520.9f, 8.5f);
        /// <summary>
        /// Real-time limit set in Start. Passing it fails the run, and the message includes the
        /// current stage.
        /// </summary>
        private double _deadline;
        /// <summary>
        /// Throw direction. The client replaces it with the aim the server sends in its Stage 1
        /// reply.
        /// </summary>
        private UnityEngine.Vector3 _aim = UnityEngine.Vector3.right;
        private bool _registered;
        /// <summary>
        /// Command sequence read just before the first throw, so the stage 2 replay submits that
        /// same value.
        /// </summary>
        private ulong _firstSequence = 1;
        private bool _finishing;
        private bool _waitingLifecycle;
        private bool _observerReconnectStarted;
        /// <summary>
        /// True while OnServerCompleted holds the root disabled after an accepted launch. Stage 11
        /// or Finish re-enables the root and clears this flag.
        /// </summary>
        private bool _serverRuntimeHeld;
        /// <summary>
        /// Counts snapshot-change events on the observer. ReconnectObserver compares it with the
        /// count saved before disconnecting to detect a snapshot that arrived after reconnect.
        /// </summary>
        private int _observerSnapshotCount;
        private int _observerSnapshotCountBeforeReconnect;
        /// <summary>
        /// The owner client's local step. It is 1 after the server acknowledged setup, 5 while
        /// waiting for an interactive click, 2 when the replay is due, and 0 before setup and while
        /// a server result is pending.
        /// </summary>
        private byte _stage;
        private bool _interactiveInput;
        private bool _checkAttachmentReservations;
        /// <summary>
        /// Server-side targets for the final Stage 4 result. The observer connection is taken again
        /// from the stage 13 message after reconnect.
        /// </summary>
        private NetworkConnection _ownerConnection;
        private NetworkConnection _observerConnection;
        private IxdeZaAuthoritativePlayer _player;

        /// <summary>
        /// Runs before the first scene loads and creates nothing without the report-path argument.
        /// The host starts inactive, so every field below is set before the component's Awake,
        /// OnEnable and Start run on activation. DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            string path = Environment.GetCommandLineArgs().FirstOrDefault(value =>
                value.StartsWith(
                    "--ixdeza-timed-projectile-probe-report=",
                    StringComparison.Ordinal));
            if (path == null) return;
            GameObject host = new GameObject(
                "IxdeZa Timed Projectile Process Probe");
            host.SetActive(false);
            DontDestroyOnLoad(host);
            IxdeZaNetworkTimedProjectileProcessProbe probe =
                host.AddComponent<IxdeZaNetworkTimedProjectileProcessProbe>();
            // Keeps everything after the first '='. For example
            // "--ixdeza-timed-projectile-probe-report=out/r.json" gives "out/r.json", and any
            // later '=' stays in the path.
            probe._path = path.Substring(path.IndexOf('=') + 1);
            string role = Environment.GetCommandLineArgs().FirstOrDefault(value =>
                value.StartsWith(
                    "--ixdeza-timed-projectile-probe-role=",
                    StringComparison.Ordinal));
            if (role != null) {
                probe._probeRole = role
                    .Substring(role.IndexOf('=') + 1)
                    .Trim()
                    .ToLowerInvariant();
            }
            // These two flags must match an argument exactly, so a suffixed form does not enable
            // them.
            probe._interactiveInput = Environment.GetCommandLineArgs().Contains(
                "--ixdeza-timed-projectile-interactive");
            probe._checkAttachmentReservations = Environment.GetCommandLineArgs().Contains(
                "--ixdeza-timed-projectile-check-attachment-reservations");
            host.SetActive(true);
        }

        private void Start()
        {
            _deadline = Time.realtimeSinceStartupAsDouble + 180;
        }

        private void Update()
        {
            // Once Finish has started, later frames do nothing while Quit waits.
            if (_finishing) return;
            // Any exception in a step, including the timeout, ends the run as a failure through
            // Finish.
            try {
                if (Time.realtimeSinceStartupAsDouble > _deadline) {
                    throw new InvalidOperationException(
                        "Timed-projectile process probe timed out at stage " + _stage + ".");
                }
                // Polls each frame until the root exists and is ready. A root that is not ready is
                // dropped so the next frame tries again.
                if (_root == null) {
                    _root = IxdeZaNetworkCompositionRoot.Instance;
                    if (_root == null || !_root.IsReady) {
                        _root = null;
                        return;
                    }
                    _network = _root.NetworkManager;
                    // Any pack id other than Survival is recorded as "isekai".
                    _report = new IxdeZaTimedProjectileProbeReport {
                        interactiveInput = _interactiveInput,
                        role = _root.IsServer ? "server" : _probeRole,
                        pack = _root.ActivePackId == BuiltInWorldPackIds.Survival
                            ? "survival"
                            : "isekai"
                    };
                    if (_root.TimedProjectileReplication == null) {
                        throw new InvalidOperationException(
                            "Production timed-projectile replication is unavailable.");
                    }
                    // Handlers are registered once, right after the root becomes ready. The true
                    // argument to the server registration makes FishNet require an authenticated
                    // client.
                    if (_root.IsServer) {
                        _network.ServerManager.RegisterBroadcast<IxdeZaTimedProjectileProbeControl>(
                            OnServerControl, true);
                        _root.TimedProjectileReplication.ServerCommandCompleted += OnServerCompleted;
                    } else {
                        _network.ClientManager.RegisterBroadcast<IxdeZaTimedProjectileProbeControl>(
                            OnClientControl);
                        _root.TimedProjectileReplication.ClientCommandCompleted += OnClientCompleted;
                        _root.TimedProjectileReplication.ClientObserverSnapshotChanged +=
                            OnClientObserverSnapshotChanged;
                        _root.TimedProjectileReplication.ClientDetonationCommitted +=
                            OnClientDetonationCommitted;
                    }
                }
                // Server side. Every frame after Setup, it re-pins the owner's authoritative
                // position to Source, then checks whether the projectile has retired.
                if (_root.IsServer) {
                    if (_player != null) {
                        _player.TryApplyServerAbilityPosition(
                            Source, _network.TimeManager.Tick);
                    }
                    // Checked only after the owner reported the rejected replay (stage 3). An
                    // empty capture from the authority means the projectile is gone. With
                    // reservation checks on, the read must now return false (clear), the
                    // counterpart of the null required while the projectile is live in stage 11.
                    if (_waitingLifecycle && Field<TimedProjectileItemAuthority>(
                            _root, "_networkTimedProjectileAuthority").CaptureProjectiles().Count == 0)
                    {
                        if (_checkAttachmentReservations) {
                            _report.attachmentReservationClearRetired =
                                ReadAttachmentReservation() == false;
                            if (!_report.attachmentReservationClearRetired) {
                                throw new InvalidOperationException(
                                    "Retired projectile did not restore attachment clearance.");
                            }
                        }
                        _report.lifecycleRetired = true;
                        _waitingLifecycle = false;
                        TryFinishServer();
                    }
                    return;
                }
                // The client registers once its actor id, inventory and ability actor state all
                // exist. Observers send stage 10 and owners send stage 1, and the server's reply
                // reaches OnClientControl.
                if (!_registered) {
                    if (_root.ClientActorId == 0 || _root.ClientInventory == null ||
                        !_root.AbilityReplication.HasClientActorState) return;
                    _report.actor = _root.ClientActorId;
                    _registered = true;
                    _network.ClientManager.Broadcast(new IxdeZaTimedProjectileProbeControl {
                        Stage = _probeRole == "observer" ? (byte)10 : (byte)1
                    }, Channel.Reliable);
                    return;
                }
                // Observers do all further work in the snapshot and detonation callbacks.
                if (_probeRole == "observer") return;
                // Interactive mode, after the ready marker exists. Keeps the controller at Source
                // and records right-button presses, focus and the held item's use state for the
                // checks in OnClientCompleted and Finish.
                if (_interactiveInput && _report.inputReady) {
                    if (_root.Controller != null) {
                        _root.Controller.transform.position = Source;
                    }
                    if (Mouse.current != null &&
                        Mouse.current.rightButton.wasPressedThisFrame)
                    {
                        _report.mouseObserved = true;
                        _report.mousePresses++;
                        _report.focusedAtInput = Application.isFocused;
                    }
                    IxdeZaHeldItemPresentation presentation =
                        FindAnyObjectByType<IxdeZaHeldItemPresentation>();
                    if (presentation != null && presentation.IsUsing) {
                        _report.throwMotionSeen = true;
                    }
                }
                // Stage 1 waits for the server's two-grenade inventory to arrive. The private next
                // sequence is read before the throw so the later replay can reuse it.
                if (_stage == 1 && Quantity(_root.ClientInventory) == 2) {
                    _firstSequence = Field<ulong>(
                        _root, "_nextTimedProjectileSequence");
                    if (_interactiveInput) {
                        IxdeZaGameplayHud hud =
                            FindAnyObjectByType<IxdeZaGameplayHud>();
                        IxdeZaHeldItemPresentation presentation = hud == null
                            ? null
                            : hud.GetComponent<IxdeZaHeldItemPresentation>();
                        // Returns and retries next frame until the HUD, held-item visual,
                        // controller and camera all exist and gameplay input is not suppressed.
                        if (hud == null || hud.GameplayInputSuppressed ||
                            presentation == null || presentation.Visual == null ||
                            _root.Controller == null ||
                            _root.Environment.cameraMain == null) return;
                        _root.Controller.transform.position = Source;
                        _root.Controller.transform.rotation =
                            UnityEngine.Quaternion.LookRotation(
                                _aim, UnityEngine.Vector3.up);
                        _root.Environment.cameraMain.transform.rotation =
                            UnityEngine.Quaternion.LookRotation(
                                _aim, UnityEngine.Vector3.up);
                        // Stage 5 matches neither branch, so Update stays idle until the user's
                        // click produces a result in OnClientCompleted.
                        _stage = 5;
                        _report.inputReady = true;
                        // Creates the report directory if needed, then writes the .ready marker
                        // and a screenshot beside the report.
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                        File.WriteAllText(_path + ".ready",
                            "Right click once in the focused game to throw the selected grenade.");
                        ScreenCapture.CaptureScreenshot(_path + ".ready.png");
                    } else {
                        // Reset to 0 before dispatch so no later frame throws again while the
                        // result is pending.
                        _stage = 0;
                        IxdeZaItemUseInput.EntityUseStatus status =
                            _root.TryUseSelectedNetworkTimedProjectile(_aim);
                        if (status != IxdeZaItemUseInput.EntityUseStatus.Accepted) {
                            throw new InvalidOperationException(
                                "Production selected-item throw dispatch rejected the fixture.");
                        }
                    }
                } else if (_stage == 2 && Quantity(_root.ClientInventory) == 1) {
                    InventorySnapshot inventory = _root.ClientInventory;
                    _stage = 0;
                    _root.TimedProjectileReplication.Submit(
                        new TimedProjectileItemCommand(
                            new AbilityVector(_aim.x, _aim.y, _aim.z),
                            inventory.Revision,
                            inventory.SelectedHotbarSlot,
                            _firstSequence));
                }
            }
            catch (Exception ex) {
                Finish(false, ex.ToString());
            }
        }

        /// <summary>
        /// Server handler keyed by Stage: 1 owner joined, 10 observer joined, 11 observer saw the
        /// live projectile, 3 owner's replay was rejected, 13 observer reconnected. Other stages
        /// are ignored, and any exception ends the server run.
        /// </summary>
        private void OnServerControl(NetworkConnection connection,
            IxdeZaTimedProjectileProbeControl message, Channel channel)
        {
            try {
                if (message.Stage == 1) {
                    ulong actor;
                    // The actor comes from the private authenticator, not from the message, so the
                    // connection must already map to an authenticated actor.
                    if (!Field<IxdeZaFishNetAuthenticator>(
                            _root, "_authenticator").TryGetActor(connection, out actor))
                    {
                        throw new InvalidOperationException(
                            "Timed-projectile probe connection is not authenticated.");
                    }
                    _ownerConnection = connection;
                    _report.actor = actor;
                    // Setup broadcasts the fixture inventory before this acknowledgement, which
                    // carries the aim, is sent.
                    Setup(new EntityId(actor));
                    _network.ServerManager.Broadcast(connection,
                        new IxdeZaTimedProjectileProbeControl {
                            Stage = 1, Success = true,
                            AimX = _aim.x, AimY = _aim.y, AimZ = _aim.z
                        }, true, Channel.Reliable);
                } else if (message.Stage == 10) {
                    ulong actor;
                    if (!Field<IxdeZaFishNetAuthenticator>(
                            _root, "_authenticator").TryGetActor(connection, out actor))
                    {
                        throw new InvalidOperationException(
                            "Timed-projectile observer connection is not authenticated.");
                    }
                    _observerConnection = connection;
                    _network.ServerManager.Broadcast(connection,
                        new IxdeZaTimedProjectileProbeControl {
                            Stage = 10, Success = true
                        }, true, Channel.Reliable);
                } else if (message.Stage == 11) {
                    // Stage 11 carries the observer's view of the projectile, and both identity
                    // fields must be set.
                    if (message.InstanceId == 0 || string.IsNullOrWhiteSpace(
                            message.ItemKey))
                    {
                        throw new InvalidOperationException(
                            "Observer active-projectile report is incomplete.");
                    }
                    _report.activeSeen = true;
                    _report.instanceId = message.InstanceId;
                    _report.itemKey = message.ItemKey;
                    // While the authority still tracks the projectile, the reservation read must
                    // be null, meaning unknown rather than clear.
                    if (_checkAttachmentReservations) {
                        TimedProjectileItemAuthority authority =
                            Field<TimedProjectileItemAuthority>(
                                _root, "_networkTimedProjectileAuthority");
                        if (authority.CaptureProjectiles().Count == 0) {
                            throw new InvalidOperationException(
                                "Attachment reservation probe missed the active projectile.");
                        }
                        _report.attachmentReservationUnknownActive =
                            ReadAttachmentReservation() == null;
                        if (!_report.attachmentReservationUnknownActive) {
                            throw new InvalidOperationException(
                                "Active projectile did not fail-close attachment clearance.");
                        }
                    }
                    // Re-enables the root held since the accepted launch, so its Unity update
                    // callbacks resume.
                    if (_serverRuntimeHeld) {
                        _root.enabled = true;
                        _serverRuntimeHeld = false;
                    }
                    TryFinishServer();
                } else if (message.Stage == 3) {
                    _waitingLifecycle = true;
                } else if (message.Stage == 13) {
                    // Stores the observer's post-reconnect connection. Success carries whether the
                    // observer kept its actor id across the reconnect.
                    _observerConnection = connection;
                    _report.retiredSeen = true;
                    _report.reconnectSnapshotSeen = true;
                    _report.resumeActorPreserved = message.Success;
                    TryFinishServer();
                }
            }
            catch (Exception ex) {
                Finish(false, ex.ToString());
            }
        }

        /// <summary>
        /// Builds the server fixture for the owner actor and is called only from stage 1. Anything
        /// that throws here ends the run through the caller's catch.
        /// </summary>
        private void Setup(EntityId actor)
        {
            // Single throws if no player, or more than one, has this actor id.
            _player = FindObjectsByType<IxdeZaAuthoritativePlayer>().Single(
                player => player.ActorId == actor.Value);
            InventoryStore inventories = Field<InventoryStore>(_root, "_inventories");
            InventorySnapshot current = _root.ServerInventoryAuthority.EnsureActorInventory(actor.Value);
            var rifle = BuiltInNativeItemDefinitions.RangedItems.Single(
                item => item.Kind == BuiltInNativeItemDefinitions.RangedKind.Grenade);
            // Only slot 0 is filled, with two grenades. The revision is one past the current
            // snapshot's, and the exact restore replaces the stored inventory.
            var slots = new ItemStack[current.SlotCount];
            slots[0] = new ItemStack(_root.ResolveContent(rifle.ItemKey), 2);
            var inventory = new InventorySnapshot(actor, current.Revision + 1, current.HotbarSlotCount, 0, slots);
            inventories.RestoreExact(inventory);
            VoxelPlayEnvironment env = _root.Environment;
            // Clears 3×5×3 = 45 chunks in 16-unit steps around Source. x runs from -1 to 3, so the
            // cleared space reaches further along +x, the default aim. Every voxel and micro-voxel
            // is emptied and each chunk is marked populated.
            const int size = 16;
            for (int y = -1; y <= 1; y++)
                for (int x = -1; x <= 3; x++)
                    for (int z = -1; z <= 1; z++) {
                        VoxelChunk chunk = env.GetChunkUnpopulated(new Vector3d(
                            Source.x + x * size, Source.y + y * size, Source.z + z * size));
                        for (int i = 0; i < chunk.voxels.Length; i++) {
                            chunk.voxels[i].Clear(0);
                            chunk.ClearMicroVoxels(i);
                        }
                        chunk.isPopulated = true;
                    }
            CreatureInteractionAuthority creatures = _root.CreatureAuthority;
            AbilityAuthority abilities = Field<AbilityAuthority>(
                _root, "_abilityAuthority");
            // Moves creatures to x = 48, 51, 54, … at y 520 and z 48, away from Source. This is
            // skipped when there is no creature authority.
            if (creatures != null) {
                int index = 0;
                foreach (CreatureInteractionSnapshot creature in creatures.CaptureSnapshots()) {
                    AbilityActorRuntimeSnapshot runtime;
                    abilities.TrySynchronizePosition(creature.EntityId,
                        new AbilityVector(48 + index * 3, 520, 48), out runtime);
                    index++;
                }
            }
            // Places one solid sample voxel 3 units along +x and 1.6 units above Source.
            env.GetVoxelIndex(new Vector3d(11.5, 522.5, 8.5), out VoxelChunk wallChunk,
                out int voxel, true);
            wallChunk.voxels[voxel].Set(_root.SampleVoxelDefinition,
                _root.SampleVoxelDefinition.tintColor);
            // A rejected position ends the run, because every later check assumes the owner stands
            // at Source.
            if (!_player.TryApplyServerAbilityPosition(Source, _network.TimeManager.Tick)) {
                throw new InvalidOperationException("Could not arrange authoritative projectile source.");
            }
            // Sends the fixture inventory to the owner so its client reaches quantity 2 and stage
            // 1 can start.
            _network.ServerManager.Broadcast(_ownerConnection,
                IxdeZaInventoryReplication.ToWire(inventory), true, Channel.Reliable);
        }

        /// <summary>
        /// Stage 4 is the server's final verdict and ends every client. The observer needs nothing
        /// from its stage 10 acknowledgement. The owner takes the server's aim, enters stage 1 and
        /// disables the root's movement bridge if one exists.
        /// </summary>
        private void OnClientControl(IxdeZaTimedProjectileProbeControl message, Channel channel)
        {
            if (message.Stage == 4) {
                Finish(message.Success, message.Message);
                return;
            }
            if (message.Stage == 10 && _probeRole == "observer") return;
            if (message.Stage != 1 || !message.Success) return;
            _aim = new UnityEngine.Vector3(message.AimX, message.AimY, message.AimZ);
            _stage = 1;
            IxdeZaNetworkMovementBridge movement =
                _root.GetComponent<IxdeZaNetworkMovementBridge>();
            if (movement != null) movement.enabled = false;
        }

        /// <summary>
        /// Observer only. The first non-empty snapshot must hold exactly one projectile (Single
        /// throws otherwise), owned by another actor. The observer must hold zero grenades, and a
        /// null inventory gives -1 and also fails. The first empty snapshot after that marks
        /// retirement and starts the reconnect once.
        /// </summary>
        private void OnClientObserverSnapshotChanged(
            System.Collections.Generic.IReadOnlyDictionary<ulong,
                IxdeZaTimedProjectileObserverWire> projectiles)
        {
            if (_probeRole != "observer" || _finishing) return;
            try {
                _observerSnapshotCount++;
                if (!_report.activeSeen && projectiles.Count > 0) {
                    IxdeZaTimedProjectileObserverWire projectile =
                        projectiles.Values.Single();
                    if (projectile.OwnerId == _root.ClientActorId) {
                        throw new InvalidOperationException(
                            "Late observer unexpectedly owns the projectile.");
                    }
                    _report.activeSeen = true;
                    _report.instanceId = projectile.InstanceId;
                    _report.itemKey = projectile.ItemKey;
                    _report.observerInventoryQuantity = Quantity(_root.ClientInventory);
                    if (_report.observerInventoryQuantity != 0) {
                        throw new InvalidOperationException(
                            "Owner grenade inventory leaked into observer session.");
                    }
                    StartCoroutine(VerifyObservedVisual(projectile));
                } else if (_report.activeSeen && !_report.retiredSeen &&
                           projectiles.Count == 0)
                {
                    _report.retiredSeen = true;
                    if (!_observerReconnectStarted)
                        StartCoroutine(ReconnectObserver());
                }
            }
            catch (Exception ex) {
                Finish(false, ex.ToString());
            }
        }

        /// <summary>
        /// Waits one frame, then requires exactly one received and one presented detonation and no
        /// remaining projection before disconnecting. If the presentation is missing, the presented
        /// count reads as 0 and the check fails.
        /// </summary>
        private IEnumerator ReconnectObserver()
        {
            _observerReconnectStarted = true;
            yield return null;
            IxdeZaTimedProjectilePresentation presentation =
                Field<IxdeZaTimedProjectilePresentation>(
                    _root, "_networkTimedProjectilePresentation");
            _report.presentedDetonations = presentation?.PlayedDetonationCount ?? 0;
            if (_report.detonationEvents != 1 || _report.presentedDetonations != 1) {
                Finish(false,
                    "Observer must receive and present exactly one committed detonation before reconnect.");
                yield break;
            }
            _report.retiredVisualCleared = presentation == null || presentation.Count == 0;
            if (!_report.retiredVisualCleared) {
                Finish(false, "Retired projectile projection remained visible.");
                yield break;
            }
            ulong actorBefore = _root.ClientActorId;
            _observerSnapshotCountBeforeReconnect = _observerSnapshotCount;
            // Waits up to 10 s for the client to stop, then 1 s more, then reconnects to the
            // root's address and port.
            _network.ClientManager.StopConnection();
            double until = Time.realtimeSinceStartupAsDouble + 10;
            while (_network.IsClientStarted && Time.realtimeSinceStartupAsDouble < until)
                yield return null;
            yield return new WaitForSecondsRealtime(1);
            if (!_network.ClientManager.StartConnection(_root.Address, _root.Port)) {
                Finish(false, "Observer transport rejected reconnect.");
                yield break;
            }
            // Gives the new session 15 s to have an actor id and deliver at least one snapshot
            // after the reconnect.
            until = Time.realtimeSinceStartupAsDouble + 15;
            while (Time.realtimeSinceStartupAsDouble < until) {
                if (_root.HasConnectedSession && _root.ClientActorId != 0 &&
                    _observerSnapshotCount > _observerSnapshotCountBeforeReconnect)
                {
                    _report.resumeActorPreserved = _root.ClientActorId == actorBefore;
                    _report.reconnectSnapshotSeen = true;
                    // The snapshot that arrives after reconnect must hold no observed projectiles.
                    if (_root.TimedProjectileReplication.ClientObservedProjectiles.Count != 0) {
                        Finish(false, "Retired projectile resurrected after observer reconnect.");
                        yield break;
                    }
                    presentation = Field<IxdeZaTimedProjectilePresentation>(
                        _root, "_networkTimedProjectilePresentation");
                    // After reconnect the presentation must be empty with a played-detonation
                    // count of 0, and the event count must still be 1, so the retired detonation
                    // was not delivered or played again.
                    _report.reconnectVisualCleared =
                        (presentation == null ||
                         (presentation.Count == 0 &&
                          presentation.PlayedDetonationCount == 0)) &&
                        _report.detonationEvents == 1;
                    if (!_report.reconnectVisualCleared) {
                        Finish(false, "Retired projectile visual resurrected after reconnect.");
                        yield break;
                    }
                    // Stage 13 tells the server the reconnect checks passed. Success reports
                    // whether the actor id matched the one before disconnecting.
                    _network.ClientManager.Broadcast(
                        new IxdeZaTimedProjectileProbeControl {
                            Stage = 13,
                            Success = _report.resumeActorPreserved
                        }, Channel.Reliable);
                    yield break;
                }
                yield return null;
            }
            Finish(false, "Observer reconnect did not receive a current empty projectile snapshot.");
        }

        /// <summary>
        /// Polls up to 10 s for this instance's projection. It must be active and within 0.001
        /// units of the wire position. It must have at least one mesh renderer and no colliders or
        /// MonoBehaviours in its hierarchy. Stage 11 then reports the instance and item key to the
        /// server.
        /// </summary>
        private IEnumerator VerifyObservedVisual(
            IxdeZaTimedProjectileObserverWire projectile)
        {
            double until = Time.realtimeSinceStartupAsDouble + 10;
            while (Time.realtimeSinceStartupAsDouble < until) {
                GameObject visual = Field<IxdeZaTimedProjectilePresentation>(
                    _root, "_networkTimedProjectilePresentation")?.GetVisual(
                        projectile.InstanceId);
                if (visual != null && visual.activeInHierarchy) {
                    UnityEngine.Vector3 expected = new UnityEngine.Vector3(
                        (float)projectile.PositionX,
                        (float)projectile.PositionY,
                        (float)projectile.PositionZ);
                    _report.activeVisualSeen =
                        UnityEngine.Vector3.Distance(visual.transform.position,
                            expected) < 0.001f &&
                        visual.GetComponentsInChildren<UnityEngine.MeshRenderer>().Length > 0 &&
                        visual.GetComponentsInChildren<UnityEngine.Collider>().Length == 0 &&
                        visual.GetComponentsInChildren<UnityEngine.MonoBehaviour>().Length == 0;
                    if (!_report.activeVisualSeen) {
                        Finish(false,
                            "Observer projection differs from authoritative position or contains gameplay components.");
                        yield break;
                    }
                    _network.ClientManager.Broadcast(
                        new IxdeZaTimedProjectileProbeControl {
                            Stage = 11,
                            InstanceId = projectile.InstanceId,
                            ItemKey = projectile.ItemKey
                        }, Channel.Reliable);
                    yield break;
                }
                yield return null;
            }
            Finish(false, "Observer did not create the projectile projection.");
        }

        /// <summary>
        /// Counts committed detonations for the known instance. The owner learns the id from its
        /// accepted result and the observer from its first snapshot. Any other id, or a detonation
        /// before the report exists, fails the run.
        /// </summary>
        private void OnClientDetonationCommitted(
            IxdeZaTimedProjectileDetonationBroadcast outcome)
        {
            if (_report == null || outcome.InstanceId != _report.instanceId) {
                Finish(false, "Detonation event has an unexpected projectile identity.");
                return;
            }
            _report.detonationEvents++;
        }

        /// <summary>
        /// The server finishes only when retirement, the observer's active report and its reconnect
        /// report have all arrived. Whichever arrives last triggers this.
        /// </summary>
        private void TryFinishServer()
        {
            if (_root == null || !_root.IsServer || !_report.lifecycleRetired ||
                !_report.activeSeen || !_report.reconnectSnapshotSeen) return;
            // OnServerCompleted must have recorded statuses exactly 0 then 2 and grenade
            // quantities 1 then 1, so the replay spent nothing. The run also needs a projectile
            // identity and a preserved actor.
            bool solo = _report.status.SequenceEqual(new[] { 0, 2 }) &&
                _report.quantity.SequenceEqual(new[] { 1, 1 }) &&
                _report.instanceId != 0 &&
                !string.IsNullOrWhiteSpace(_report.itemKey) &&
                _report.resumeActorPreserved;
            Finish(solo, solo ? string.Empty :
                "Server launch/observer/reconnect outcomes differ from contract.");
        }

        /// <summary>
        /// Owner results. The first must be accepted with a non-zero instance, and interactive runs
        /// must also show exactly one focused press. Each later result must be rejected as
        /// InvalidRequest with zero instance and revision, after which stage 3 tells the server.
        /// </summary>
        private void OnClientCompleted(ulong requestId, IxdeZaTimedProjectileResultBroadcast result)
        {
            try {
                if (result.TransportStatus != (byte)IxdeZaTimedProjectileTransportStatus.Accepted ||
                    !result.HasAuthorityResult) {
                    throw new InvalidOperationException(
                        "Timed-projectile transport failed: " + result.Message);
                }
                var launchStatus = (TimedProjectileItemStatus)result.LaunchStatus;
                // An empty status list marks the first result.
                if (_report.status.Count == 0) {
                    if (launchStatus != TimedProjectileItemStatus.Accepted ||
                        result.InstanceId == 0) {
                        throw new InvalidOperationException(
                            "First timed-projectile launch was not accepted.");
                    }
                    if (_interactiveInput &&
                        (!_report.mouseObserved || !_report.focusedAtInput ||
                         _report.mousePresses != 1)) {
                        throw new InvalidOperationException(
                            "Accepted throw was not preceded by exactly one focused mouse press.");
                    }
                    if (_interactiveInput) ScreenCapture.CaptureScreenshot(
                        _path + ".accepted.png");
                    _report.instanceId = result.InstanceId;
                    _report.status.Add((int)launchStatus);
                    _report.inventoryRevision.Add(result.InventoryRevision);
                    // The replay is deferred until the owner's inventory shows one grenade.
                    StartCoroutine(WaitForClientInventoryThenReplay());
                    return;
                }
                if (launchStatus != TimedProjectileItemStatus.InvalidRequest ||
                    result.InstanceId != 0 || result.InventoryRevision != 0) {
                    throw new InvalidOperationException(
                        "Timed-projectile replay did not fail closed.");
                }
                _report.status.Add((int)launchStatus);
                // On the client the quantity list ends as 1 from the wait, then the count after
                // the rejected replay.
                _report.quantity.Add(Quantity(_root.ClientInventory));
                _report.inventoryRevision.Add(_root.ClientInventory.Revision);
                _network.ClientManager.Broadcast(
                    new IxdeZaTimedProjectileProbeControl { Stage = 3 }, Channel.Reliable);
            }
            catch (Exception ex) {
                Finish(false, ex.ToString());
            }
        }

        /// <summary>
        /// Waits up to 10 s for the inventory snapshot after the accepted throw, then sets stage 2
        /// so Update submits the replay.
        /// </summary>
        private IEnumerator WaitForClientInventoryThenReplay()
        {
            double until = Time.realtimeSinceStartupAsDouble + 10;
            while (Time.realtimeSinceStartupAsDouble < until)
            {
                if (Quantity(_root.ClientInventory) == 1)
                {
                    _report.quantity.Add(1);
                    _stage = 2;
                    yield break;
                }
                yield return null;
            }
            Finish(false, "Accepted timed-projectile inventory snapshot did not reach owner client.");
        }

        /// <summary>
        /// Records every server decision that has a launch: its status, the actor's grenade count
        /// (-1 without a snapshot) and the revision (0 without).
        /// </summary>
        private void OnServerCompleted(EntityId actor, TimedProjectileCommandDecision decision)
        {
            if (decision?.Launch == null) return;
            InventoryStore inventories = Field<InventoryStore>(_root, "_inventories");
            inventories.TryGetSnapshot(actor, out InventorySnapshot inventory);
            _report.status.Add((int)decision.Launch.Status);
            _report.quantity.Add(Quantity(inventory));
            _report.inventoryRevision.Add(inventory?.Revision ?? 0);
            if (decision.Launch.Projectile != null) {
                _report.instanceId = decision.Launch.Projectile.InstanceId;
                if (decision.Launch.Status == TimedProjectileItemStatus.Accepted) {
                    // An accepted launch disables the root and holds it until stage 11 or Finish.
                    // The instance id is also written to the .active file beside the report.
                    _root.enabled = false;
                    _serverRuntimeHeld = true;
                    File.WriteAllText(_path + ".active", decision.Launch.Projectile.InstanceId.ToString());
                }
            }
        }

        /// <summary>
        /// Returns -1 for a null inventory, which differs from zero grenades. Otherwise it sums
        /// every stack whose item equals the grenade handle; for example, stacks of 2 and 0 give 2.
        /// </summary>
        private int Quantity(InventorySnapshot inventory)
        {
            if (inventory == null) return -1;
            ContentHandle grenade = _root.ResolveContent(
                BuiltInNativeItemDefinitions.RangedItems.Single(
                    item => item.Kind == BuiltInNativeItemDefinitions.RangedKind.Grenade).ItemKey);
            return inventory.Slots.Where(stack => stack.Item == grenade).Sum(stack => stack.Quantity);
        }

        /// <summary>
        /// Reads a private instance field declared on the owner's runtime type. A missing field
        /// leads to a NullReferenceException and a wrong type to an InvalidCastException; callers
        /// with a try block turn either into a failed run.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Invokes the root's private reservation reader for one fixed cell. Callers treat null as
        /// unknown and false as clear. If the method does not exist, this throws explicitly.
        /// </summary>
        private bool? ReadAttachmentReservation()
        {
            MethodBase method = (MethodBase)typeof(IxdeZaNetworkCompositionRoot)
                .GetMethod("ReadNetworkAttachmentReservations",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            if (method == null) {
                throw new MissingMethodException(
                    "IxdeZaNetworkCompositionRoot", "ReadNetworkAttachmentReservations");
            }
            VoxelAddress cell = new VoxelAddress(
                new ChunkCoord(100, 32, 100), 0);
            return (bool?)method.Invoke(_root, new object[] { cell });
        }

        /// <summary>
        /// Only the first call takes effect. On the owner client, extra interactive and detonation
        /// checks can turn success into failure. Any held root is re-enabled, and the JSON report
        /// is written.
        /// </summary>
        private void Finish(bool success, string failure)
        {
            if (_finishing) return;
            _finishing = true;
            if (_report == null) _report = new IxdeZaTimedProjectileProbeReport();
            _report.complete = true;
            _report.success = success;
            _report.failure = failure ?? string.Empty;
            if (_root != null && !_root.IsServer && _probeRole == "owner") {
                _report.presentedDetonations = Field<IxdeZaTimedProjectilePresentation>(
                    _root, "_networkTimedProjectilePresentation")?.PlayedDetonationCount ?? 0;
                if (success && _interactiveInput &&
                    (!_report.inputReady || !_report.mouseObserved ||
                     !_report.focusedAtInput || _report.mousePresses != 1 ||
                     !_report.throwMotionSeen)) {
                    success = _report.success = false;
                    _report.failure =
                        "Interactive throw requires one focused mouse press and held-item throw motion.";
                }
                if (success &&
                    (_report.detonationEvents != 1 || _report.presentedDetonations != 1)) {
                    success = _report.success = false;
                    _report.failure = "Owner did not receive/present exactly one detonation.";
                }
            }
            if (_serverRuntimeHeld && _root != null) {
                _root.enabled = true;
                _serverRuntimeHeld = false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, JsonUtility.ToJson(_report, true));
            // The server relays its verdict as Stage 4 to both clients, using the failure text as
            // passed in.
            if (_root != null && _root.IsServer) {
                var control = new IxdeZaTimedProjectileProbeControl {
                    Stage = 4, Success = success, Message = failure ?? string.Empty
                };
                if (_ownerConnection != null) {
                    _network.ServerManager.Broadcast(_ownerConnection, control, true, Channel.Reliable);
                }
                if (_observerConnection != null) {
                    _network.ServerManager.Broadcast(_observerConnection, control,
                        true, Channel.Reliable);
                }
            }
            StartCoroutine(Quit(success));
        }

        /// <summary>
        /// Waits one real-time second, unaffected by timeScale, then quits with exit code 0 on
        /// success and 1 otherwise.
        /// </summary>
        private static IEnumerator Quit(bool success)
        {
            yield return new WaitForSecondsRealtime(1);
            Application.Quit(success ? 0 : 1);
        }
    }
}
