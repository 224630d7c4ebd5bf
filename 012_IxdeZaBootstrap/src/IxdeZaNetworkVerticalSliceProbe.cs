/*
 * Runs a two-process network test of mining voxels with tools, and starts only when the process
 * gets a --ixdeza-tool-probe-report argument. The server and the client each run this component.
 * The client asks for step N with a control broadcast. The server sets its fake clock, the tool
 * inventory and the target voxel for that step, then echoes the control back. The client submits
 * the planned break command once its inventory revision matches. Each side checks the command
 * result against the expected status and progress, and the server also checks revision, drop and
 * tool counts. Any exception, mismatch or the 180-second deadline ends the run: both sides write a
 * JSON report and quit with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet.Transporting;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Record of a vertical-slice run: the process role, the target chunk and cell, whether break,
    /// pickup and place were accepted, and the final revision, drop and inventory counts. Its
    /// fields are public so JsonUtility can serialize them.
    /// </summary>
    [Serializable]
    public sealed class IxdeZaNetworkVerticalSliceReport
    {
        public bool success, complete;
        public string role, failure, timestampUtc;
        public int processId, port;
        public ulong actorId;
        public int chunkX, chunkY, chunkZ, localIndex;
        public bool breakAccepted, pickupAccepted, placeAccepted, observedReplicatedDrop;
        public uint initialRevision, finalRevision, finalVoxelContent;
        public int finalDropCount, finalDropViewCount, finalResolvedDropViewCount;
        public ushort finalItemQuantity;
        public uint finalInventoryRevision;
        public double elapsedSeconds;
    }

    [Serializable]
    public sealed class IxdeZaToolProbeReport
    {
        public bool complete, success;
        public string role;
        public string failure;
        public string pack;
        public ulong actor;
        public bool serverStarted, clientStarted, clientAuthenticated, inventoryReady;
        public bool networkActive;
        public uint localTick;
        public double elapsed;
        public int serverConnections;
        /// <summary>
        /// Fixed text written into every report to state what the run covers.
        /// </summary>
        public string scope = "Authenticated inventory wire commands; controlled server clock and fixture inventory/voxels; no OS input or timing benchmark.";
        /// <summary>
        /// These per-step lists are appended in step order by the result handlers. On the server,
        /// status.Count is also the only step number OnServerControl will accept next.
        /// </summary>
        public List<int> status = new List<int>();
        public List<int> progress = new List<int>();
        public List<uint> inventoryRevision = new List<uint>();
        public List<uint> chunkRevision = new List<uint>();
        public List<int> drops = new List<int>();
        public List<string> cases = new List<string>();
        public List<string> connectionEvents = new List<string>();
    }

    public sealed class IxdeZaNetworkToolProcessProbe : MonoBehaviour
    {
        /// <summary>
        /// Fixed position for the authoritative actor. The server re-applies it every frame and at
        /// each step, so the fixture cell is always approached from the same spot.
        /// </summary>
        private static readonly Vector3 Source = new Vector3(8.5f, 520.9f, 8.5f);
        private static readonly ContentKey Stone = ContentKey.Parse("built_in:voxel/stone/block");
        private static readonly ContentKey Gems = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxeloregems");
        private static readonly ContentKey Soil = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/rainforest/voxelrainforestdirt");
        /// <summary>
        /// Test picks a catalog row and a target (test / 3 is the row, test % 3 is the target).
        /// Kind picks the action: 0 is a normal hit, 1 replays the last wire request, 2 and 3 are
        /// expected to be rejected for the tool, and 4 resubmits the last command. Hit is the
        /// 1-based hit number.
        /// </summary>
        private readonly struct MiningStep
        {
            public readonly int Test, Kind, Hit;
            public MiningStep(int test, int kind, int hit) { Test = test; Kind = kind; Hit = hit; }
        }
        /// <summary>
        /// Built once when the class loads, from the current catalog and durability profile.
        /// </summary>
        private static readonly List<MiningStep> Steps = BuildSteps();
        private IxdeZaToolProbeReport _report = new IxdeZaToolProbeReport();
        private IxdeZaNetworkCompositionRoot _root;
        private FishNet.Managing.NetworkManager _network; private IxdeZaInventoryReplication _replication; private FishNet.Connection.NetworkConnection _connection;
        /// <summary>
        /// _now is the time handed to the server's tool-use clock. _deadline limits the whole run.
        /// _nextDiagnostic schedules the periodic diagnostic file.
        /// </summary>
        private IxdeZaAuthoritativePlayer _player; private VoxelAddress _address; private string _path; private double _deadline, _now, _nextDiagnostic;
        /// <summary>
        /// The _before fields snapshot server state when a step is set up, so OnServerResult can
        /// check the exact change the command caused.
        /// </summary>
        private int _step; private bool _registered, _waiting, _finishing; private uint _beforeChunk, _beforeInventory;
        private int _beforeDrops;
        private BreakVoxelToDropCommand _previous;
        /// <summary>
        /// _pending holds the server's setup reply until the client inventory catches up.
        /// _lastRequest and _previous keep the last kind-0 hit so that kind-1 and kind-4 steps can
        /// replay it.
        /// </summary>
        private IxdeZaToolProbeControl? _pending; private ulong _lastRequest; private int _lastProgress;
        private static int StepCount { get { return Steps.Count; } }
        /// <summary>
        /// Cycles targets by test: 0 gives stone, 1 soil, 2 gems, and 3 starts again at stone with
        /// the next catalog row.
        /// </summary>
        private static ContentKey Target(int test) { return test % 3 == 0 ? Stone : (test % 3 == 1 ? Soil : Gems); }
        private static int Damage(int test)
        {
            // Damage per hit is 1 when the row's Voxels list contains the target key and 4
            // otherwise.
            return BuiltInToolUseCatalog.Rows[test / 3].Voxels.Any(v => v.Key == Target(test)) ? 1 : 4;
        }
        /// <summary>
        /// Ceiling division gives the number of hits needed. For example, durability 10 and damage
        /// 4 give (10 + 4 - 1) / 4 = 3 hits.
        /// </summary>
        private static int Hits(int test) { return (BuiltInMiningProfile.Durability(Target(test)) + Damage(test) - 1) / Damage(test); }
        /// <summary>
        /// Each test adds Hits + 4 steps: hit 1, then kinds 1, 2 and 3, then hits 2 through Hits,
        /// then kind 4. With Hits = 3 the order is h1, k1, k2, k3, h2, h3, k4.
        /// </summary>
        private static List<MiningStep> BuildSteps()
        {
            var result = new List<MiningStep>();
            for (int t = 0; t < BuiltInToolUseCatalog.Rows.Count * 3; t++)
            {
                result.Add(new MiningStep(t, 0, 1)); result.Add(new MiningStep(t, 1, 1)); result.Add(new MiningStep(t, 2, 1)); result.Add(new MiningStep(t, 3, 1));
                for (int h = 2; h <= Hits(t); h++) result.Add(new MiningStep(t, 0, h));
                result.Add(new MiningStep(t, 4, Hits(t)));
            }
            return result;
        }
        /// <summary>
        /// Kinds 1 and 4 expect TargetNotFound and kinds 2 and 3 expect ToolRequirementMissing. A
        /// kind-0 hit is Applied only on the final hit and Coalesced before that.
        /// </summary>
        private static WorldCommandStatus Expected(MiningStep step)
        {
            return step.Kind == 1 || step.Kind == 4 ? WorldCommandStatus.TargetNotFound :
                step.Kind == 2 || step.Kind == 3 ? WorldCommandStatus.ToolRequirementMissing :
                step.Hit == Hits(step.Test) ? WorldCommandStatus.Applied : WorldCommandStatus.Coalesced;
        }
        /// <summary>
        /// Only coalesced hits report progress, as an integer percentage of durability. With damage
        /// 4 and durability 10, hit 1 gives 40 and hit 2 gives 80; the Applied third hit expects 0.
        /// </summary>
        private static int ExpectedProgress(MiningStep step)
        {
            return Expected(step) != WorldCommandStatus.Coalesced ? 0 :
                step.Hit * Damage(step.Test) * 100 / BuiltInMiningProfile.Durability(Target(step.Test));
        }
        /// <summary>
        /// Runs before the first scene loads and does nothing unless the report-path argument is
        /// present.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            string path = System.Linq.Enumerable.FirstOrDefault(Environment.GetCommandLineArgs(), s => s.StartsWith("--ixdeza-tool-probe-report=", StringComparison.Ordinal));
            if (path == null) return;
            var probe = new GameObject("IxdeZa Tool Process Probe");
            // The object stays inactive while the component is added, so _path is already set when
            // the component becomes active. Everything after the first '=' is used as the report
            // path, and DontDestroyOnLoad keeps the probe alive across scene loads.
            probe.SetActive(false); DontDestroyOnLoad(probe); probe.AddComponent<IxdeZaNetworkToolProcessProbe>()._path = path.Substring(path.IndexOf('=') + 1);
            probe.SetActive(true);
        }

        /// <summary>
        /// Allows 180 real-time seconds for the whole run. Update turns an overrun into a failed
        /// report.
        /// </summary>
        private void Start() { _deadline = Time.realtimeSinceStartupAsDouble + 180d; }

        private void Update()
        {
            if (_finishing) return;
            try
            {
                // The exception is caught below and reported through Finish, which records the
                // step that was stalled.
                if (Time.realtimeSinceStartupAsDouble > _deadline) throw new TimeoutException("Tool probe step " + _step);
                if (_root == null) _root = IxdeZaNetworkCompositionRoot.Instance;
                if (_root == null || !_root.IsReady) return;
                // One-time wiring, done only after the composition root reports ready. Private
                // collaborators are reached by reflection through Field.
                if (!_registered)
                {
                    _network = _root.NetworkManager; _replication = Field<IxdeZaInventoryReplication>(_root, "_inventoryReplication");
                    _report.role = _root.IsServer ? "server" : "client";
                    // First throws if no --ixdeza-pack argument exists, and that ends the run as a
                    // failure. Split keeps only the text between the first and second '='.
                    _report.pack = Environment.GetCommandLineArgs().First(s => s.StartsWith("--ixdeza-pack=", StringComparison.Ordinal)).Split('=')[1];
                    _network.ClientManager.OnClientConnectionState += args => RecordConnection("client:" + args.ConnectionState);
                    _network.ServerManager.OnServerConnectionState += args => RecordConnection("server:" + args.ConnectionState);
                    _network.ServerManager.OnRemoteConnectionState += (connection, args) => RecordConnection("remote:" + args.ConnectionState + ":client=" + connection.ClientId);
                    var authenticator = Field<IxdeZaFishNetAuthenticator>(_root, "_authenticator");
                    authenticator.OnClientHandshakeCompleted += decision => RecordConnection("handshake:" + decision.Accepted + ":" + decision.Rejection + ":" + decision.Message);
                    authenticator.OnServerSessionAccepted += (connection, actor) => RecordConnection("admitted:client=" + connection.ClientId + ":actor=" + actor);
                    // The fixture chunk is cleared on both roles, so the target address resolves
                    // the same way in each process.
                    RecordConnection("probe-registered"); PrepareChunk();
                    if (_root.IsServer)
                    {
                        // The true argument makes the server accept control broadcasts only from
                        // authenticated connections.
                        _network.ServerManager.RegisterBroadcast<IxdeZaToolProbeControl>(OnServerControl, true);
                        _replication.ServerCommandCompleted += OnServerResult;
                        var commands = Field<object>(_root.ServerInventoryAuthority, "_commands");
                        IDictionary handlers = Field<IDictionary>(commands, "_handlers");
                        // Follows private fields from the BreakVoxelToDropCommand handler down to
                        // the tool-use authority. Its _clock is then replaced, so cooldowns are
                        // measured against _now instead of real time.
                        VoxelToolUseAuthority toolUse = Field<VoxelToolUseAuthority>(Field<object>(Field<object>(handlers[typeof(BreakVoxelToDropCommand)], "_handler"), "_transactions"), "_toolUseAuthority");
                        var clock = toolUse.GetType().GetField("_clock", BindingFlags.Instance | BindingFlags.NonPublic);
                        clock.SetValue(toolUse, (Func<double>)(() => _now));
                    }
                    else
                    {
                        _network.ClientManager.RegisterBroadcast<IxdeZaToolProbeControl>(OnClientControl);
                        _replication.ClientCommandCompleted += OnClientResult;
                        _replication.ClientMiningProgress += (request, percent) => _lastProgress = percent;
                        IxdeZaNetworkMovementBridge movement = _root.GetComponent<IxdeZaNetworkMovementBridge>();
                        // Local movement and the controller are disabled on the client, so only
                        // the server-pinned position applies during the test.
                        if (movement != null) movement.enabled = false;
                        if (_root.Controller != null) _root.Controller.enabled = false;
                    }
                    _registered = true;
                }
                // _nextDiagnostic starts at zero, so the first diagnostic is written on the first
                // ready frame and then every 5 seconds.
                if (Time.realtimeSinceStartupAsDouble >= _nextDiagnostic) { WriteDiagnostic(); _nextDiagnostic = Time.realtimeSinceStartupAsDouble + 5d; }
                if (_root.IsServer)
                {
                    // Re-pins the actor every server frame; failing to pin ends the run.
                    if (_player != null && !_player.TryApplyServerAbilityPosition(Source, _network.TimeManager.Tick)) throw new InvalidOperationException("Cannot pin authoritative actor.");
                    return;
                }
                if (_pending.HasValue)
                {
                    IxdeZaToolProbeControl c = _pending.Value;
                    // Waits until the client holds the snapshot revision the server sent with this
                    // control, so the command is built against the fixture inventory.
                    if (_root.ClientInventory == null || _root.ClientInventory.Revision != c.InventoryRevision) return;
                    _pending = null;
                    var planned = Steps[c.Step];
                    _lastProgress = 0;
                    if (planned.Kind == 1)
                    {
                        // Re-sends the earlier wire request with its original request id instead
                        // of creating a new one.
                        _network.ClientManager.Broadcast(IxdeZaInventoryReplication.ToWire(_lastRequest, _previous), Channel.Reliable);
                    }
                    else if (planned.Kind == 4) _replication.Submit(_previous);
                    else
                    {
                        // Uses the chunk revision, inventory revision and selected slot the server
                        // reported at setup.
                        var next = new BreakVoxelToDropCommand(_address, c.ChunkRevision, c.InventoryRevision, c.Slot);
                        ulong request = _replication.Submit(next);
                        // Only kind-0 hits are remembered as the command to replay.
                        if (planned.Kind == 0) { _previous = next; _lastRequest = request; }
                    }
                }
                else if (!_waiting && _root.ClientActorId != 0 && _root.ClientInventory != null)
                {
                    _report.actor = _root.ClientActorId;
                    _waiting = true;
                    _network.ClientManager.Broadcast(new IxdeZaToolProbeControl { Step = _step }, Channel.Reliable);
                }
            }
            catch (Exception exception) { Finish(false, exception.ToString()); }
        }

        private void RecordConnection(string value)
        {
            // Each event is prefixed with real-time seconds in invariant format, for example
            // "12.345:client:Started".
            _report.connectionEvents.Add(Time.realtimeSinceStartupAsDouble.ToString("F3", CultureInfo.InvariantCulture) + ":" + value);
            Debug.Log("[IxdeZa tool probe] " + value);
        }

        private void WriteDiagnostic()
        {
            if (_network == null) return;
            _report.serverStarted = _network.ServerManager.Started;
            _report.clientStarted = _network.ClientManager.Started;
            _report.clientAuthenticated = _network.ClientManager.Connection != null && _network.ClientManager.Connection.IsAuthenticated;
            _report.serverConnections = _network.ServerManager.Clients.Count;
            _report.networkActive = _network.isActiveAndEnabled;
            _report.localTick = _network.TimeManager.LocalTick;
            _report.inventoryReady = _root.ClientInventory != null;
            _report.elapsed = Time.realtimeSinceStartupAsDouble;
            // Creates the report's directory first, because the diagnostics file sits next to the
            // report path.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            System.IO.File.WriteAllText(_path + ".diagnostics.json", JsonUtility.ToJson(_report, true));
        }

        private void PrepareChunk()
        {
            VoxelChunk c = _root.Environment.GetChunkUnpopulated(new Vector3(8f, 520f, 8f));
            // Empties every voxel and micro-voxel in the chunk around the fixture and marks the
            // chunk populated.
            for (int i = 0; i < c.voxels.Length; i++) { c.voxels[i].Clear(0); c.ClearMicroVoxels(i); }
            c.isPopulated = true;
            // GetVoxelIndex reassigns c to the chunk holding the target point, and TryGetAddress
            // converts that cell into the network address every step uses.
            if (!_root.Environment.GetVoxelIndex(new Vector3d(9.5d, 521.5d, 8.5d), out c, out int i2, false) || !_root.TryGetAddress(c, i2, out _address)) throw new InvalidOperationException("Missing fixture cell.");
        }

        private void OnServerControl(FishNet.Connection.NetworkConnection connection, IxdeZaToolProbeControl control, Channel channel)
        {
            if (_finishing) return;
            try
            {
                var authenticator = Field<IxdeZaFishNetAuthenticator>(_root, "_authenticator");
                if (!authenticator.TryGetActor(connection, out ulong actor)) throw new InvalidOperationException("Unauthenticated fixture.");
                // Steps must arrive in order. The next valid step equals the number of results the
                // server has already recorded.
                if (control.Step != _report.status.Count) throw new InvalidOperationException("Out-of-order fixture step.");
                _connection = connection; _report.actor = actor;
                // A control for one past the last step means every step passed on the server.
                if (control.Step == StepCount) { Finish(true, string.Empty); return; }
                _step = control.Step; MiningStep planned = Steps[_step]; int test = planned.Test;
                BuiltInToolUseRow row = BuiltInToolUseCatalog.Rows[test / 3]; ContentKey target = Target(test); double cooldown = 0.4d;
                // Each test starts 100 seconds after the previous one, so earlier cooldowns have
                // expired. Hit h runs at (h - 1) * 0.4 + 0.001 * h, just past the 0.4 s cooldown.
                // For test 0: hit 1 at 100.001, kind 1 at 100.01, kind 2 at 100.1, kind 3 at
                // 100.2, hit 2 at 100.402. Kind 4 comes 0.1 s after the last hit's slot.
                _now = 100d + test * 100d + (planned.Kind == 1 ? 0.01d : planned.Kind == 2 ? 0.1d : planned.Kind == 3 ? 0.2d : planned.Kind == 4 ? Hits(test) * cooldown + 0.1d : (planned.Hit - 1) * cooldown + 0.001d * planned.Hit);
                // Single throws unless exactly one authoritative player carries this actor id, and
                // that ends the run.
                if (_player == null) _player = UnityEngine.Object.FindObjectsByType<IxdeZaAuthoritativePlayer>().Single(p => p.ActorId == actor);
                if (!_player.TryApplyServerAbilityPosition(Source, _network.TimeManager.Tick)) throw new InvalidOperationException("Cannot position actor.");
                var inventory = _root.ServerInventoryAuthority.EnsureActorInventory(actor);
                // Every kind except 1 and 4 gets fresh tools in slot 0 (this row's tool) and slot
                // 1 (the next row's tool, wrapping around to the first row). Kind 2 selects slot
                // 1, the others slot 0. The revision rises by one so the client can detect the new
                // snapshot.
                if (planned.Kind != 1 && planned.Kind != 4)
                {
                    var slots = new ItemStack[inventory.SlotCount]; slots[0] = new ItemStack(_root.ResolveContent(row.ItemKey), 1);
                    slots[1] = new ItemStack(_root.ResolveContent(BuiltInToolUseCatalog.Rows[(test / 3 + 1) % BuiltInToolUseCatalog.Rows.Count].ItemKey), 1);
                    inventory = new InventorySnapshot(new EntityId(actor), inventory.Revision + 1, inventory.HotbarSlotCount, planned.Kind == 2 ? 1 : 0, slots);
                    Field<InventoryStore>(_root, "_inventories").RestoreExact(inventory);
                }
                // The target voxel is written only before the first hit of a test, so later hits
                // keep working on the same voxel until it breaks.
                if (planned.Kind == 0 && planned.Hit == 1)
                {
                    VoxelBackendResult voxel = Field<VoxelPlay4Backend>(_root, "_backend").Commit(_address.Chunk, new[] { new VoxelWrite(_address, new VoxelValue(_root.ResolveContent(target))) });
                    if (!voxel.IsSuccess) throw new InvalidOperationException(voxel.Message);
                    Field<ChunkRevisionStore>(_root, "_chunkRevisions").CommitAccepted(_address.Chunk);
                }
                // These baselines are taken after setup, so the inventory and voxel writes above
                // are not counted as changes made by the command.
                _beforeChunk = _root.GetChunkRevision(_address); _beforeInventory = inventory.Revision; _beforeDrops = Field<DroppedItemStore>(_root, "_drops").Count;
                // The snapshot goes out before the control, so the client can match revisions
                // before submitting.
                _network.ServerManager.Broadcast(connection, IxdeZaInventoryReplication.ToWire(inventory), true, Channel.Reliable);
                _network.ServerManager.Broadcast(connection, new IxdeZaToolProbeControl { Step = _step, ChunkRevision = _beforeChunk, InventoryRevision = inventory.Revision, Slot = inventory.SelectedHotbarSlot }, true, Channel.Reliable);
                _report.cases.Add(row.ItemKey.Value + " / " + target.Value + " / kind=" + planned.Kind + " / hit=" + planned.Hit + " / cooldown=" + cooldown.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception exception) { Finish(false, exception.ToString()); }
        }

        private void OnServerResult(WorldCommandResult result)
        {
            if (_finishing) return;
            try
            {
                MiningStep planned = Steps[_step];
                bool accepted = Expected(planned) == WorldCommandStatus.Applied;
                // Any status or progress that differs from the plan ends the run with the step
                // number and the server's message.
                if (result.Status != Expected(planned) || result.MiningProgressPercent != ExpectedProgress(planned)) throw new InvalidOperationException("Unexpected mining step " + _step + ": " + result.Status + " " + result.Message);
                _report.progress.Add(result.MiningProgressPercent);
                var inventory = _root.ServerInventoryAuthority.EnsureActorInventory(_report.actor); uint now = _root.GetChunkRevision(_address); int drops = Field<DroppedItemStore>(_root, "_drops").Count;
                // Only an Applied break may raise the chunk revision and the drop count, each by
                // exactly one. The inventory revision and both tool quantities must stay unchanged
                // in every case.
                if (now != _beforeChunk + (accepted ? 1u : 0u) || drops != _beforeDrops + (accepted ? 1 : 0) || inventory.Revision != _beforeInventory || inventory.Slots[0].Quantity != 1 || inventory.Slots[1].Quantity != 1) throw new InvalidOperationException("Revision/drop/tool conservation failed at " + _step);
                // The status is appended only after all checks pass, which also advances the step
                // the server will accept next.
                _report.status.Add((int)result.Status); _report.inventoryRevision.Add(inventory.Revision); _report.chunkRevision.Add(now); _report.drops.Add(drops);
            }
            catch (Exception exception) { Finish(false, exception.ToString()); }
        }

        private void OnClientControl(IxdeZaToolProbeControl control, Channel channel)
        {
            // The final control carries the server's outcome, which the client copies into its own
            // report.
            if (control.Step == StepCount) { Finish(control.Success, control.Message); return; }
            if (control.Step != _step) { Finish(false, "Unexpected client control step."); return; }
            _pending = control;
        }

        /// <summary>
        /// The client checks only status and the last progress value it received. Passing advances
        /// _step and clears _waiting, so Update requests the next setup.
        /// </summary>
        private void OnClientResult(ulong request, WorldCommandStatus status, string message)
        {
            if (_finishing) return;
            MiningStep planned = Steps[_step];
            if (status != Expected(planned) || _lastProgress != ExpectedProgress(planned)) { Finish(false, "Unexpected mining outcome: " + status + " progress=" + _lastProgress + " " + message); return; }
            _report.progress.Add(_lastProgress); _report.status.Add((int)status); _report.inventoryRevision.Add(_root.ClientInventory.Revision); _report.drops.Add(Field<DroppedItemStore>(_root, "_drops").Count);
            _step++;
            _waiting = false;
        }
        /// <summary>
        /// Reads a non-public instance field declared on the owner's runtime type. An unknown name
        /// produces a null FieldInfo, whose GetValue call throws.
        /// </summary>
        private static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner); }

        /// <summary>
        /// Runs at most once. It writes the final report and, on the server, passes the result to
        /// the connected client before quitting.
        /// </summary>
        private void Finish(bool success, string failure)
        {
            if (_finishing) return;
            _finishing = true; _report.complete = true; _report.success = success; _report.failure = failure;
            WriteDiagnostic();
            File.WriteAllText(_path, JsonUtility.ToJson(_report, true));
            if (_root != null && _root.IsServer && _connection != null) _network.ServerManager.Broadcast(_connection, new IxdeZaToolProbeControl { Step = StepCount, Success = success, Message = failure }, true, Channel.Reliable);
            StartCoroutine(Quit(success));
        }
        /// <summary>
        /// Quits after one real-time second so frames still run after the final broadcast. The exit
        /// code is 0 on success and 1 on failure.
        /// </summary>
        private IEnumerator Quit(bool success) { yield return new WaitForSecondsRealtime(1f); Application.Quit(success ? 0 : 1); }
    }
}
