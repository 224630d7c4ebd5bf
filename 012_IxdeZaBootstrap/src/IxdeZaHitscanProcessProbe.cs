/*
 * End-to-end check of networked hitscan shots, run as a real server process and a real client
 * process. It is installed only when the report argument is given. The client drives four stages
 * with control broadcasts: a hit, a replay of the first command's sequence, a shot blocked by a
 * placed wall voxel, and a miss. The server builds the fixture, records each decision it completes
 * and compares the recorded lists at stage 4. Each process writes its JSON report and exits with
 * code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Serialized with JsonUtility into the report file; each list gains one entry per recorded
    /// shot, in shot order.
    /// </summary>
    [Serializable]
    public sealed class IxdeZaHitscanProbeReport
    {
        public bool complete, success;
        public string role, failure;
        public ulong actor, target;
        public bool targetStateReplicated;
        public string inputMode;
        public bool osInputReady, osInputObserved, osInputApplicationFocused;
        public int mousePressedEvents;
        public string pack;
        public bool ownerStateReplicated;
        public int ownerHealth;
        public uint ownerRevision;
        public int ownerHudHealth, ownerHudManaMaximum;
        public List<int> ammunition = new List<int>(), status = new List<int>(),
            hitKind = new List<int>(), damage = new List<int>();
        public List<uint> inventoryRevision = new List<uint>();
    }

    /// <summary>
    /// Order 100 runs Update and LateUpdate after default-order scripts in the same frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class IxdeZaNetworkHitscanProcessProbe : MonoBehaviour
    {
        /// <summary>
        /// Feet position the actor is pinned to; the shot origin is 1.35 above it, matching the
        /// camera offset in LateUpdate.
        /// </summary>
        static readonly Vector3 Source = new(8.5f, 520.9f, 8.5f);
        IxdeZaNetworkCompositionRoot _root;
        NetworkManager _network;
        IxdeZaHitscanProbeReport _report;
        string _path;
        double _deadline, _nextAt;
        /// <summary>
        /// Client stage: 0 waits for the server, 1 is the hit, 2 the replay, 3 the wall and 4 the
        /// miss. The server never changes it, so a server timeout reports stage 0.
        /// </summary>
        byte _stage;
        /// <summary>
        /// _waiting is set once a shot is sent, so only one is in flight; _finishing makes Finish
        /// and Update run once.
        /// </summary>
        bool _registered, _waiting, _finishing;
        Vector3 _aim;
        /// <summary>
        /// Sequence number of the stage-1 command, resent unchanged at stage 2.
        /// </summary>
        ulong _firstSequence;
        /// <summary>
        /// Result accepted by OnClientShot, held until the replicated inventory catches up with it.
        /// </summary>
        IxdeZaHitscanResultBroadcast? _pending;
        NetworkConnection _connection;
        IxdeZaAuthoritativePlayer _player;
        VoxelPlay.VoxelChunk _wall;
        int _wallIndex;
        bool _osInput;
        string _readyPath;
        int _focusFrames;
        IxdeZaItemUseInput _itemInput;
        bool _survival;

        /// <summary>
        /// Runs after the first scene loads. The object stays inactive while fields are set, so
        /// Start sees _osInput already filled in.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            var path = Environment.GetCommandLineArgs().FirstOrDefault(s =>
                s.StartsWith("--ixdeza-hitscan-probe-report="));
            if (path == null) return;
            var host = new GameObject("IxdeZa Hitscan Process Probe");
            host.SetActive(false);
            DontDestroyOnLoad(host);
            var probe = host.AddComponent<IxdeZaNetworkHitscanProcessProbe>();
            // Everything after the first '=' is the path, so a path that contains '=' stays whole.
            probe._path = path[(path.IndexOf('=') + 1)..];
            probe._osInput = Environment.GetCommandLineArgs().Contains("--ixdeza-hitscan-probe-input=os");
            var ready = Environment.GetCommandLineArgs().FirstOrDefault(
                s => s.StartsWith("--ixdeza-hitscan-probe-ready="));
            probe._readyPath = ready?[(ready.IndexOf('=') + 1)..];
            host.SetActive(true);
        }

        void Start()
        {
            // Hard limit of 180 real seconds; Update throws once it passes, and that reaches
            // Finish(false).
            _deadline = Time.realtimeSinceStartupAsDouble + 180;
            if (_osInput) InputSystem.onEvent += ObserveMouse;
        }

        void OnDestroy()
        {
            InputSystem.onEvent -= ObserveMouse;
        }

        /// <summary>
        /// Counts right-button presses only during stage 1 of OS-input runs, as proof that a real
        /// mouse event arrived.
        /// </summary>
        void ObserveMouse(InputEventPtr input, InputDevice device)
        {
            if (_report == null || _stage != 1 || device is not Mouse mouse ||
                !(input.IsA<StateEvent>() || input.IsA<DeltaStateEvent>())) return;
            if (mouse.rightButton.ReadValueFromEvent(input, out float value) && value > .5f)
                _report.mousePressedEvents++;
        }

        /// <summary>
        /// Exceptions from any step end the run through Finish(false) with the full exception text.
        /// </summary>
        void Update()
        {
            if (_finishing) return;
            try
            {
                if (Time.realtimeSinceStartupAsDouble > _deadline)
                    throw new InvalidOperationException("Hitscan probe timed out at stage " + _stage);
                // Waits for a ready composition root, then fixes role and pack and hooks the
                // broadcast and shot handlers once.
                if (_root == null)
                {
                    _root = IxdeZaNetworkCompositionRoot.Instance;
                    if (_root == null || !_root.IsReady) { _root = null; return; }
                    _network = _root.NetworkManager;
                    _survival = _root.ActivePackId == BuiltInWorldPackIds.Survival;
                    if (_survival && _osInput)
                        throw new InvalidOperationException("Survival probe currently supports direct input only.");
                    _report = new IxdeZaHitscanProbeReport { role = _root.IsServer ? "server" : "client", inputMode = _osInput ? "os" : "direct", pack = _survival ? "survival" : "isekai" };
                    if (_root.IsServer)
                    {
                        _network.ServerManager.RegisterBroadcast<IxdeZaHitscanProbeControl>(OnServerControl, true);
                        _root.HitscanReplication.ServerCommandCompleted += OnServerShot;
                    }
                    else
                    {
                        _network.ClientManager.RegisterBroadcast<IxdeZaHitscanProbeControl>(OnClientControl);
                        _root.HitscanReplication.ClientCommandCompleted += OnClientShot;
                    }
                }
                if (_root.IsServer)
                {
                    // The server re-pins the player's authoritative position every tick, so
                    // movement cannot shift the shot origin.
                    if (_player) _player.TryApplyServerAbilityPosition(Source, _network.TimeManager.Tick);
                    return;
                }
                if (!_registered)
                {
                    // Stage 1 is requested only after actor id, inventory and actor state have
                    // reached the client.
                    if (_root.ClientActorId == 0 || _root.ClientInventory == null ||
                        !_root.AbilityReplication.HasClientActorState) return;
                    _report.actor = _root.ClientActorId;
                    _registered = true;
                    SendControl(1);
                    return;
                }
                if (_pending.HasValue)
                {
                    var result = _pending.Value;
                    // Starting from 4 shells, the hit uses one (3), the replay uses none (3), the
                    // wall shot uses one (2) and the miss one (1).
                    int expected = _stage <= 2 ? 3 : _stage == 3 ? 2 : 1;
                    if (Ammo(_root.ClientInventory) != expected) return;
                    // A nonzero revision in the result must also match, so the recorded revision
                    // is the post-shot inventory.
                    if (result.InventoryRevision != 0 &&
                        _root.ClientInventory.Revision != result.InventoryRevision) return;
                    if (_stage == 1 && !_survival)
                    {
                        // Isekai: waits until the hit target's replicated snapshot reaches the
                        // revision the result reported.
                        var wireTarget = default(IxdeZaAbilityTargetSnapshotWire);
                        if (!_root.AbilityReplication.TryGetClientTarget(result.TargetId, out wireTarget) ||
                            wireTarget.Revision != result.TargetRevision) return;
                        _report.targetStateReplicated = true;
                        _report.target = result.TargetId;
                    }
                    if (_stage == 1 && _survival)
                    {
                        // Survival: Setup dealt 8 damage, so the owner must show 92 at revision 1,
                        // and the HUD 92 of 100 with no mana.
                        var wire = _root.AbilityReplication.ClientActorState;
                        var health = Field<ActiveWorldPackSet>(_root, "_activePack").CombatProfile.Health;
                        if (!wire.TryGetResource(health, out int current) || current != 92 ||
                            wire.Revision != 1) return;
                        _report.ownerStateReplicated = true;
                        _report.ownerHealth = current;
                        _report.ownerRevision = wire.Revision;
                        if (_root.ClientTrackedStat != 0)
                            throw new InvalidOperationException("Survival exposed an Isekai tracked resource.");
                        var frame = _root.CapturePlayerUiSnapshot();
                        _report.ownerHudHealth = frame.Health.Current;
                        _report.ownerHudManaMaximum = frame.Mana.Maximum;
                        if (frame.Health.Current != 92 || frame.Health.Maximum != 100 ||
                            frame.Mana.Maximum != 0) throw new InvalidOperationException("Survival HUD differs from authoritative combat health.");
                    }
                    Record(result.ShotStatus, result.HitKind, result.ActualDamage, _root.ClientInventory);
                    _pending = null; _waiting = false; _nextAt = Time.realtimeSinceStartupAsDouble + .35;
                    // Stage 1 moves to the replay without a server round trip; later stages ask
                    // the server to set up the next one.
                    if (_stage == 1) _stage = 2;
                    else if (_stage == 2) { _stage = 0; SendControl(2); }
                    else if (_stage == 3) { _stage = 0; SendControl(3); }
                    else { _stage = 0; SendControl(4); }
                    return;
                }
                // Waits 0.35 s after each result before firing the next shot.
                if (_waiting || _stage == 0 || Time.realtimeSinceStartupAsDouble < _nextAt) return;
                // In OS mode the first shot must come from the real mouse, through item input.
                if (_osInput && _stage == 1) return;
                _waiting = true;
                if (_stage == 2)
                {
                    var inventory = _root.ClientInventory;
                    // Replay: a raw command with the current inventory revision and slot but the
                    // first shot's sequence, expected to be refused as status 2.
                    _root.HitscanReplication.Submit(new HitscanItemCommand(
                        new AbilityVector(_aim.x, _aim.y, _aim.z), inventory.Revision,
                        inventory.SelectedHotbarSlot, _firstSequence));
                }
                else
                {
                    if (_root.TryUseSelectedNetworkHitscan(_aim) !=
                        IxdeZaItemUseInput.EntityUseStatus.Accepted)
                        throw new InvalidOperationException("Production client did not submit shot.");
                    // The production path has already advanced the private counter, so the
                    // sequence just used is one below it.
                    if (_stage == 1) _firstSequence = Field<ulong>(_root, "_nextHitscanSequence") - 1;
                }
            }
            catch (Exception error) { Finish(false, error.ToString()); }
        }

        /// <summary>
        /// Server side of each stage. Only authenticated connections are accepted. Stages 1 to 3
        /// arrange the world and echo back the stage and aim; stage 4 judges the run.
        /// </summary>
        void OnServerControl(NetworkConnection connection, IxdeZaHitscanProbeControl message, FishNet.Transporting.Channel channel)
        {
            try
            {
                if (!Field<IxdeZaFishNetAuthenticator>(_root, "_authenticator")
                        .TryGetActor(connection, out ulong actor))
                    throw new InvalidOperationException("Probe connection is not authenticated.");
                _connection = connection; _report.actor = actor;
                if (message.Stage == 1)
                {
                    Setup(new EntityId(actor));
                    // Aim from the eye (Source + 1.35 up) to (14.5, 521.15, 8.5): direction (6,
                    // -1.1, 0) normalized, which crosses the wall cell at x 11.5.
                    _aim = (new Vector3(14.5f, 521.15f, 8.5f) - (Source + Vector3.up * 1.35f)).normalized;
                }
                else if (message.Stage == 2)
                    _wall.voxels[_wallIndex].Set(_root.SampleVoxelDefinition, _root.SampleVoxelDefinition.tintColor);
                else if (message.Stage == 3)
                {
                    _wall.voxels[_wallIndex].Clear(0);
                    _aim = Vector3.forward;
                }
                else if (message.Stage == 4)
                {
                    // Expected server lists, in order hit, replay, wall, miss. Only the hit does
                    // damage: 7 in Isekai, 0 in Survival.
                    bool ok = _report.ammunition.SequenceEqual(new[] { 3, 3, 2, 1 }) &&
                              _report.damage.SequenceEqual(new[] { _survival ? 0 : 7, 0, 0, 0 }) &&
                              _report.status.SequenceEqual(new[] { 0, 2, 0, 0 }) &&
                              _report.hitKind.SequenceEqual(new[] { _survival ? 1 : 3, 0, 2, 1 });
                    Finish(ok, ok ? "" : "Server outcomes differ from hit/replay/world/miss contract.");
                    return;
                }
                _network.ServerManager.Broadcast(connection, new IxdeZaHitscanProbeControl { Stage = message.Stage, Success = true, X = _aim.x, Y = _aim.y, Z = _aim.z }, true);
            }
            catch (Exception error) { Finish(false, error.ToString()); }
        }

        /// <summary>
        /// Builds the fixture for one actor. Exactly one matching player must exist, or Single
        /// throws. Slot 0 gets the hitscan weapon and slot 1 gets 4 rounds, at the prior revision +
        /// 1 with slot 0 selected.
        /// </summary>
        void Setup(EntityId actor)
        {
            _player = FindObjectsByType<IxdeZaAuthoritativePlayer>()
                .Single(p => p.ActorId == actor.Value);
            var inventories = Field<InventoryStore>(_root, "_inventories");
            var prior = _root.ServerInventoryAuthority.EnsureActorInventory(actor.Value);
            var ranged = BuiltInNativeItemDefinitions.RangedItems.Single(r => r.Kind == BuiltInNativeItemDefinitions.RangedKind.Hitscan);
            var slots = new ItemStack[prior.SlotCount];
            slots[0] = new(_root.ResolveContent(ranged.ItemKey), 1);
            slots[1] = new(_root.ResolveContent(ranged.AmmunitionKey), 4);
            var snapshot = new InventorySnapshot(actor, prior.Revision + 1, prior.HotbarSlotCount, 0, slots);
            inventories.RestoreExact(snapshot);
            var environment = _root.Environment;
            // Clears every voxel in the four chunks centred at x and z 8 and 24 near y 520 and
            // marks them populated, so only the later wall voxel can block.
            for (int x = 0; x < 2; x++) for (int z = 0; z < 2; z++)
            {
                var chunk = environment.GetChunkUnpopulated((VoxelPlay.Vector3d)
                    new Vector3(x * 16 + 8, 520, z * 16 + 8));
                for (int i = 0; i < chunk.voxels.Length; i++) { chunk.voxels[i].Clear(0); chunk.ClearMicroVoxels(i); }
                chunk.isPopulated = true;
            }
            // Remembers the chunk and index of the cell between source and target; stages 2 and 3
            // fill and clear it.
            environment.GetVoxelIndex(new VoxelPlay.Vector3d(11.5, 521.5, 8.5), out _wall, out _wallIndex, true);
            var ability = Field<AbilityAuthority>(_root, "_abilityAuthority");
            if (_survival)
            {
                var health = Field<ActiveWorldPackSet>(_root, "_activePack").CombatProfile.Health;
                // Survival has no creature target, so 8 direct damage to the owner is the
                // replicated state checked on the client.
                if (!ability.TryGetActor(actor, out var before) ||
                    !ability.TryApplyDirectDamage(actor, before.AbilityState.Revision, health, 8,
                        out var after, out int dealt) || dealt != 8)
                    throw new InvalidOperationException("Could not arrange owner health replication fixture.");
                after.TryGetResource(health, out _report.ownerHealth);
                _report.ownerRevision = after.AbilityState.Revision;
            }
            else
            {
                // Isekai: exactly one RoadMimic must exist; it is moved to (14.5, 520, 8.5), on
                // the aim line.
                var target = _root.CreatureAuthority.CaptureSnapshots()
                    .Single(c => c.CreatureKey == BuiltInWorldPackIds.RoadMimicCreature);
                _report.target = target.EntityId.Value;
                if (!ability.TrySynchronizePosition(target.EntityId,
                        new AbilityVector(14.5f, 520, 8.5f), out _))
                    throw new InvalidOperationException("Could not arrange authoritative target.");
            }
            if (!_player.TryApplyServerAbilityPosition(Source, _network.TimeManager.Tick))
                throw new InvalidOperationException("Could not arrange authoritative source.");
            // Sends the rebuilt inventory to the client, since RestoreExact changed only the
            // server store.
            _network.ServerManager.Broadcast(_connection, IxdeZaInventoryReplication.ToWire(snapshot), true);
        }

        /// <summary>
        /// Maps server stages to client stages: 1→1, 2→3 (wall), 3→4 (miss). Stage 4 carries the
        /// verdict and ends the client run.
        /// </summary>
        void OnClientControl(IxdeZaHitscanProbeControl message, FishNet.Transporting.Channel channel)
        {
            if (message.Stage == 4) { Finish(message.Success, message.Message); return; }
            _aim = new Vector3(message.X, message.Y, message.Z);
            _stage = message.Stage == 1 ? (byte)1 : message.Stage == 2 ? (byte)3 : (byte)4;
            // Disables the movement bridge and, except in OS mode, the first-person controller, so
            // neither moves the player during the run.
            var snapshots = _root.GetComponent<IxdeZaNetworkMovementBridge>();
            if (snapshots) snapshots.enabled = false;
            var controller = Field<VoxelPlay.VoxelPlayFirstPersonController>(_root, "_controller");
            if (controller)
            {
                controller.enabled = _osInput;
                if (_osInput) controller.isFlying = true;
            }
        }

        /// <summary>
        /// OS mode only, before the first shot: each frame it pins controller, camera and target so
        /// a real click aims at the creature, and writes the ready file.
        /// </summary>
        void LateUpdate()
        {
            if (!_osInput || _finishing || _root == null || _root.IsServer || _stage != 1 ||
                _pending.HasValue) return;
            var controller = _root.Controller;
            var camera = _root.Environment.cameraMain;
            var target = _root.CreatureScene?.Actors.FirstOrDefault(v =>
                v && v.CreatureKey == BuiltInWorldPackIds.RoadMimicCreature);
            if (_itemInput == null) _itemInput = FindAnyObjectByType<IxdeZaItemUseInput>();
            var gameplayHud = _itemInput?.GetComponent<IxdeZaGameplayHud>();
            if (!controller || !camera || !target || !_itemInput || gameplayHud == null ||
                gameplayHud.GameplayInputSuppressed ||
                _root.Environment.input == null || !_root.Environment.input.enabled) return;
            controller.MoveTo(Source);
            target.transform.position = new Vector3(14.5f, 520, 8.5f);
            var rotation = Quaternion.LookRotation(_aim);
            controller.transform.rotation = Quaternion.Euler(0, rotation.eulerAngles.y, 0);
            camera.transform.position = Source + Vector3.up * 1.35f;
            camera.transform.rotation = rotation;
            controller.UpdateLook();
            Physics.SyncTransforms();
            bool focused = Application.isFocused && _root.Environment.input.focused;
            // Counts consecutive focused frames; focused=true is written once focus has lasted
            // four frames.
            _focusFrames = focused ? _focusFrames + 1 : 0;
            if (string.IsNullOrWhiteSpace(_readyPath))
            {
                Finish(false, "Missing OS-input ready path.");
                return;
            }
            string body = "targetId=" + target.EntityId.Value +
                Environment.NewLine + "processId=" + global::System.Diagnostics.Process.GetCurrentProcess().Id +
                Environment.NewLine + "focused=" + (_focusFrames >= 4 ? "true" : "false") + Environment.NewLine;
            // The file is written on the first frame, on the frame focus reaches four, and on each
            // unfocused frame, not on every frame.
            if (!_report.osInputReady || _focusFrames == 4 || !focused)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_readyPath))!);
                File.WriteAllText(_readyPath, body);
            }
            _report.osInputReady = true;
        }

        /// <summary>
        /// Checks each client result against its stage: replay must be ShotStatus 2; other stages
        /// ShotStatus 0 with the stage's hit kind, and damage only on the Isekai hit.
        /// </summary>
        void OnClientShot(ulong request, IxdeZaHitscanResultBroadcast result)
        {
            if (_osInput && _stage == 1)
            {
                _report.osInputApplicationFocused = Application.isFocused;
                // The OS shot counts only if a press was seen and item input last targeted the
                // same entity the server hit.
                _report.osInputObserved = _report.osInputReady && _report.mousePressedEvents > 0 &&
                    _itemInput != null && _itemInput.LastTargetKind == IxdeZaItemUseInput.TargetKind.Entity &&
                    _itemInput.LastTargetEntity.Value == result.TargetId;
                if (!_report.osInputObserved || !_report.osInputApplicationFocused)
                { Finish(false, "First shot did not traverse focused OS mouse and item input for the expected target."); return; }
                _firstSequence = Field<ulong>(_root, "_nextHitscanSequence") - 1;
            }
            bool miss = _stage == 2;
            int status = _stage == 1 ? (_survival ? 1 : 3) : _stage == 3 ? 2 : 1;
            if (result.TransportStatus != (byte)IxdeZaHitscanTransportStatus.Accepted ||
                !result.HasAuthorityResult || (miss ? result.ShotStatus != 2 :
                    result.ShotStatus != 0 || result.HitKind != status) ||
                result.ActualDamage != (_stage == 1 && !_survival ? 7 : 0))
            { Finish(false, "Unexpected response at stage " + _stage + ": " + JsonUtility.ToJson(result)); return; }
            _pending = result;
        }

        /// <summary>
        /// Server-side record of each completed command with the actor's inventory afterwards;
        /// these lists are judged at stage 4.
        /// </summary>
        void OnServerShot(EntityId actor, HitscanCommandDecision decision)
        {
            Field<InventoryStore>(_root, "_inventories").TryGetSnapshot(actor, out var inventory);
            Record((byte)decision.Shot.Status, (byte)decision.Shot.Hit.Kind, decision.Shot.ActualDamage, inventory);
        }

        /// <summary>
        /// Sums shell quantities over all slots; a null inventory gives -1, which never matches an
        /// expected count.
        /// </summary>
        int Ammo(InventorySnapshot inventory)
        {
            return inventory == null ? -1 : inventory.Slots
                .Where(s => s.Item == _root.ResolveContent(BuiltInNativeItemDefinitions.ShotgunShellKey))
                .Sum(s => s.Quantity);
        }

        void Record(byte status, byte kind, int damage, InventorySnapshot inventory)
        {
            _report.status.Add(status); _report.hitKind.Add(kind);
            _report.damage.Add(damage); _report.ammunition.Add(Ammo(inventory));
            _report.inventoryRevision.Add(inventory.Revision);
        }

        void SendControl(byte stage)
        {
            _network.ClientManager.Broadcast(new IxdeZaHitscanProbeControl { Stage = stage });
        }

        /// <summary>
        /// Reads a private instance field by name; if the name is absent, GetField returns null and
        /// the call throws.
        /// </summary>
        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name,
                global::System.Reflection.BindingFlags.Instance |
                global::System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Only the first call counts. A report is created if none exists yet, e.g. a timeout
        /// before the root was ready. The server also forwards the verdict to the client.
        /// </summary>
        void Finish(bool success, string failure)
        {
            if (_finishing) return;
            _finishing = true;
            _report ??= new IxdeZaHitscanProbeReport();
            _report.complete = true; _report.success = success; _report.failure = failure;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonUtility.ToJson(_report, true));
            if (_root != null && _root.IsServer && _connection != null)
                _network.ServerManager.Broadcast(_connection, new IxdeZaHitscanProbeControl
                { Stage = 4, Success = success, Message = failure }, true);
            StartCoroutine(Quit(success));
        }

        /// <summary>
        /// Waits one real-time second, which leaves time for the final broadcast, then exits with 0
        /// on success or 1 on failure.
        /// </summary>
        IEnumerator Quit(bool success)
        {
            yield return new WaitForSecondsRealtime(1);
            Application.Quit(success ? 0 : 1);
        }
    }
}
