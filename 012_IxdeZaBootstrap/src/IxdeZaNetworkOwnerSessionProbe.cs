/*
 * Runs only when the command line carries an owner-session report path, and drives a scripted
 * two-client test against a server: a shooter (role 1) and an observer (role 2). Server and
 * clients exchange numbered control broadcasts. Step 1 means ready, 10 means seeded, then shoot,
 * disconnect and resume, replay the first shot's sequence, take a delayed third shot, run the
 * final checks, and step 15 means finish. Update waits for the composition root and reads several
 * of its private fields through reflection. Both sides record shot status, ammunition and
 * inventory revision after each shot and check them against fixed expected sequences. Finish
 * writes the JSON report and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// JsonUtility writes these public fields. The lists start out allocated so that shots can be
    /// appended in order, and so that an empty list still appears in the report.
    /// </summary>
    [Serializable]
    public sealed class IxdeZaOwnerSessionProbeReport
    {
        public bool complete, success, disconnectedCacheCleared, resumedSameActor;
        public string role, pack, failure;
        public ulong actor, otherActor;
        public List<int> shotStatus = new List<int>(), shotAmmunition = new List<int>();
        public List<uint> shotInventoryRevision = new List<uint>();
        public int inventoryPackets, abilityPackets, foreignOwnerPackets, shotResponses;
        public int ammunition, health; public uint inventoryRevision;
    }

    /// <summary>Launcher-owned two-owner resume and shot-isolation observer.</summary>
    [DefaultExecutionOrder(100)]
    public sealed class IxdeZaNetworkOwnerSessionProbe : MonoBehaviour
    {
        private IxdeZaNetworkCompositionRoot _root;
        private NetworkManager _network;
        private IxdeZaFishNetAuthenticator _auth;
        private IxdeZaOwnerSessionProbeReport _report;
        private string _path;
        private byte _role, _phase;
        private double _deadline, _nextAt;
        private bool _finishing, _sentReady;
        private readonly Dictionary<byte, NetworkConnection> _connections = new Dictionary<byte, NetworkConnection>();
        private readonly Dictionary<byte, ulong> _actors = new Dictionary<byte, ulong>();
        private readonly HashSet<byte> _seeded = new HashSet<byte>(), _finished = new HashSet<byte>();
        private ulong _firstSequence;
        private IxdeZaHitscanResultBroadcast? _pending;
        private ContentHandle _shell, _health;

        /// <summary>
        /// Fixed positions for each role: shooter at x 8.5, observer at x 24.5, both at y 520.9 and
        /// z 8.5.
        /// </summary>
        private static Vector3 Position(byte role) => new Vector3(role == 1 ? 8.5f : 24.5f, 520.9f, 8.5f);
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            string[] args = Environment.GetCommandLineArgs();
            string report = args.FirstOrDefault(s => s.StartsWith("--ixdeza-owner-session-report="));
            if (report == null) return;
            GameObject go = new GameObject("IxdeZa Owner Session Probe");
            // The object stays inactive while the component is added, so the path and role are set
            // before the component is enabled.
            go.SetActive(false);
            DontDestroyOnLoad(go);
            IxdeZaNetworkOwnerSessionProbe p = go.AddComponent<IxdeZaNetworkOwnerSessionProbe>();
            p._path = report.Substring(report.IndexOf('=') + 1);
            // Any process without the exact observer argument acts as role 1; on the server the
            // role value is not used in control messages.
            p._role = args.Contains("--ixdeza-owner-session-role=observer") ? (byte)2 : (byte)1;
            go.SetActive(true);
        }
        /// <summary>
        /// A 180-second real-time limit; Update turns overrun into a failed report naming the
        /// current phase.
        /// </summary>
        private void Start() => _deadline = Time.realtimeSinceStartupAsDouble + 180.0;
        private void Update()
        {
            if (_finishing) return;
            try
            {
                if (Time.realtimeSinceStartupAsDouble > _deadline) throw new InvalidOperationException("Owner session timeout at phase " + _phase);
                if (_root == null)
                {
                    _root = IxdeZaNetworkCompositionRoot.Instance;
                    // Clearing _root makes the whole initialization block run again on a later
                    // frame until the root reports ready.
                    if (_root == null || !_root.IsReady) { _root = null; return; }
                    _network = _root.NetworkManager;
                    // Field throws if a private field is missing; the catch below turns that into
                    // a failed report.
                    _auth = Field<IxdeZaFishNetAuthenticator>(_root, "_authenticator");
                    _shell = _root.ResolveContent(BuiltInNativeItemDefinitions.ShotgunShellKey);
                    _health = Field<ActiveWorldPackSet>(_root, "_activePack").CombatProfile.Health;
                    _report = new IxdeZaOwnerSessionProbeReport { role = _root.IsServer ? "server" : (_role == 1 ? "shooter" : "observer"), pack = _root.ActivePackId.Value };
                    if (_root.IsServer)
                    {
                        _network.ServerManager.RegisterBroadcast<IxdeZaOwnerSessionProbeControl>(OnServerControl);
                        _root.HitscanReplication.ServerCommandCompleted += OnServerShot;
                    }
                    else
                    {
                        _network.ClientManager.RegisterBroadcast<IxdeZaOwnerSessionProbeControl>(OnClientControl);
                        _network.ClientManager.RegisterBroadcast<IxdeZaInventorySnapshotBroadcast>(OnInventoryWire);
                        _network.ClientManager.RegisterBroadcast<IxdeZaAbilityActorSnapshotBroadcast>(OnAbilityWire);
                        _root.HitscanReplication.ClientCommandCompleted += OnClientShot;
                    }
                }
                if (_root.IsServer)
                {
                    // Each frame the server forces every registered owner's player back to its
                    // role position, keeping both bodies at fixed points during the test.
                    foreach (IxdeZaAuthoritativePlayer player in UnityEngine.Object.FindObjectsByType<IxdeZaAuthoritativePlayer>())
                        foreach (KeyValuePair<byte, ulong> actor in _actors)
                            if (player.ActorId == actor.Value)
                                player.TryApplyServerAbilityPosition(Position(actor.Key), _network.TimeManager.Tick);
                    return;
                }
                if (!_sentReady)
                {
                    if (!_root.HasConnectedSession || _root.ClientInventory == null || !_root.AbilityReplication.HasClientActorState) return;
                    _report.actor = _root.ClientActorId; _sentReady = true;
                    IxdeZaNetworkMovementBridge bridge = _root.GetComponent<IxdeZaNetworkMovementBridge>();
                    // Disabling the movement bridge and controller stops the clients from sending
                    // their own moves, which would compete with the server's forced positions.
                    if (bridge != null) bridge.enabled = false;
                    if (_root.Controller != null) _root.Controller.enabled = false;
                    Send(1);
                }
                // Phase 10 waits until the seeded state has arrived: shooter 4 shells, observer 9,
                // both at inventory revision 1.
                if (_phase == 10 && Matches(_role == 1 ? 4 : 9, 1)) { _phase = 0; Send(2); }
                if (_phase == 20 && Matches(3, 2))
                {
                    // Matches has already thrown if the cached owner differs, so this compares the
                    // reconnected actor with the one recorded at ready time.
                    if (_root.ClientActorId != _report.actor) throw new InvalidOperationException("Resume changed actor identity.");
                    _report.resumedSameActor = true; _phase = 0; Send(4);
                }
                if (_pending.HasValue)
                {
                    int n = _report.shotStatus.Count;
                    // The first two recorded shots must leave 3 shells at revision 2, and the
                    // third must leave 2 at revision 3. A pending result is held until the
                    // replicated inventory catches up.
                    bool expected = n < 2 ? Matches(3, 2) : Matches(2, 3);
                    if (!expected) return;
                    _report.shotStatus.Add((int)_pending.Value.ShotStatus);
                    _report.shotAmmunition.Add(Ammo(_root.ClientInventory));
                    _report.shotInventoryRevision.Add(_root.ClientInventory.Revision);
                    _pending = null;
                    // After the first shot the client asks for a resume. After the replayed second
                    // it waits 0.5 s before shooting again. After the third it reports done.
                    if (n == 0) Send(3); else if (n == 1) { _phase = 21; _nextAt = Time.realtimeSinceStartupAsDouble + .5; }
                    else Send(5);
                }
                if (_phase == 21 && Time.realtimeSinceStartupAsDouble >= _nextAt) { _phase = 0; Shoot(); }
            }
            catch (Exception e) { Finish(false, e.ToString()); }
        }
        private void OnServerControl(NetworkConnection c, IxdeZaOwnerSessionProbeControl m, Channel ch)
        {
            try
            {
                // Each control message must come from a connection the authenticator maps to an
                // actor and must carry role 1 or 2.
                if (!_auth.TryGetActor(c, out ulong a) || (m.Role != 1 && m.Role != 2)) throw new InvalidOperationException("Invalid probe session.");
                if (m.Step == 1)
                {
                    // Rejects a second ready message for a role, and one actor claiming both
                    // roles.
                    if (_actors.ContainsKey(m.Role) || _actors.Values.Contains(a)) throw new InvalidOperationException("Duplicate probe owner.");
                    _actors.Add(m.Role, a); _connections.Add(m.Role, c);
                    if (_actors.Count != 2) return;
                    _report.actor = _actors[1]; _report.otherActor = _actors[2];
                    // Seeding waits until both owners are registered, then both clients are told
                    // to start verifying.
                    Seed(); SendTo(1, 10); SendTo(2, 10); return;
                }
                if (!_actors.TryGetValue(m.Role, out ulong expected) || expected != a) throw new InvalidOperationException("Control changed owner identity.");
                // Replacing the stored connection lets later SendTo calls reach the shooter after
                // it reconnects.
                _connections[m.Role] = c;
                // The first shot is ordered only after both clients have confirmed the seeded
                // state.
                if (m.Step == 2) { _seeded.Add(m.Role); if (_seeded.Count == 2) SendTo(1, 11); }
                else if (m.Step == 3 && m.Role == 1) SendTo(1, 12);
                else if (m.Step == 4 && m.Role == 1) { _report.resumedSameActor = true; SendTo(1, 13); }
                else if (m.Step == 5 && m.Role == 1) { SendTo(1, 14); SendTo(2, 14); }
                else if (m.Step == 6)
                {
                    _finished.Add(m.Role);
                    if (_finished.Count == 2)
                    {
                        // Expected server-side outcomes per shot: statuses 0, 2, 0; shells 3, 3,
                        // 2; revisions 2, 2, 3. The replayed second shot must leave ammunition and
                        // revision unchanged.
                        if (!_report.resumedSameActor || !_report.shotStatus.SequenceEqual(new[] { 0,2,0 }) || !_report.shotAmmunition.SequenceEqual(new[] { 3,3,2 }) || !_report.shotInventoryRevision.SequenceEqual(new uint[] { 2,2,3 })) throw new InvalidOperationException("Server shot/resume outcomes differ.");
                        // The observer's server inventory must still be 9 shells at revision 1,
                        // showing that no shot touched it.
                        if (!Field<InventoryStore>(_root, "_inventories").TryGetSnapshot(new EntityId(_actors[2]), out InventorySnapshot observer)
                            || Ammo(observer) != 9 || observer.Revision != 1) throw new InvalidOperationException("Observer inventory changed on server.");
                        Finish(true, "");
                    }
                }
                else throw new InvalidOperationException("Unexpected control step " + m.Step);
            }
            catch (Exception e) { Finish(false, e.ToString()); }
        }
        private void Seed()
        {
            VoxelPlayEnvironment env = _root.Environment;
            for (int x = 0; x < 2; x++) for (int z = 0; z < 2; z++)
            {
                // Prepares four chunks sampled at x and z of 8 and 24 and height 520, matching the
                // fixed positions. Every voxel and micro-voxel is cleared and each chunk is marked
                // populated.
                VoxelChunk chunk = env.GetChunkUnpopulated(new Vector3(x * 16 + 8, 520, z * 16 + 8));
                for (int v = 0; v < chunk.voxels.Length; v++) { chunk.voxels[v].Clear(0); chunk.ClearMicroVoxels(v); }
                chunk.isPopulated = true;
            }
            InventoryStore inventories = Field<InventoryStore>(_root, "_inventories"); AbilityAuthority abilities = Field<AbilityAuthority>(_root, "_abilityAuthority");
            var ranged = BuiltInNativeItemDefinitions.RangedItems.Single(r => r.Kind == BuiltInNativeItemDefinitions.RangedKind.Tube);
            foreach (KeyValuePair<byte, ulong> pair in _actors)
            {
                EntityId id = new EntityId(pair.Value); InventorySnapshot current = _root.ServerInventoryAuthority.EnsureActorInventory(pair.Value);
                // Seeding assumes inventories no one has written yet; RestoreExact then sets
                // revision 1 directly.
                if (current.Revision != 0) throw new InvalidOperationException("Expected fresh owner inventory.");
                // Slot 0 gets the tube ranged item and slot 1 gets shells: 4 for the shooter, 9
                // for the observer.
                ItemStack[] slots = new ItemStack[current.SlotCount]; slots[0] = new ItemStack(_root.ResolveContent(ranged.ItemKey), 1); slots[1] = new ItemStack(_shell, (ushort)(pair.Key == 1 ? 4 : 9));
                InventorySnapshot seeded = new InventorySnapshot(id, 1, current.HotbarSlotCount, 0, slots);
                inventories.RestoreExact(seeded);
                AbilityActorRuntimeSnapshot character;
                // Direct damage of 8 to the shooter and 16 to the observer gives each owner
                // distinct health. Matches expects 92 and 84.
                if (!abilities.TryGetActor(id, out character) || !abilities.TryApplyDirectDamage(id, character.AbilityState.Revision, _health, pair.Key == 1 ? 8 : 16, out AbilityActorRuntimeSnapshot _, out _)) throw new InvalidOperationException("Could not arrange distinct owner health.");
                // Each owner's seeded inventory is sent only to that owner's connection.
                _network.ServerManager.Broadcast(_connections[pair.Key], IxdeZaInventoryReplication.ToWire(seeded), true);
            }
            _root.AbilityReplication.PublishServerStateChanges();
        }
        private void OnClientControl(IxdeZaOwnerSessionProbeControl m, Channel ch)
        {
            try
            {
                // Step 15 carries the server's final verdict and ends the client with it.
                if (m.Step == 15) { Finish(m.Success, m.Message); return; }
                if (m.Step == 10) _phase = 10;
                else if (m.Step == 11 && _role == 1) Shoot();
                else if (m.Step == 12 && _role == 1) StartCoroutine(Resume());
                else if (m.Step == 13 && _role == 1)
                {
                    InventorySnapshot i = _root.ClientInventory;
                    // Resubmits a command with the first shot's stored sequence at the current
                    // revision and slot; the server must answer it with status 2 without spending
                    // ammunition.
                    _root.HitscanReplication.Submit(new HitscanItemCommand(new AbilityVector(0,0,1), i.Revision, i.SelectedHotbarSlot, _firstSequence));
                }
                else if (m.Step == 14)
                {
                    // The shooter must end at 2 shells, revision 3, with three shot responses, a
                    // cleared cache and a resumed actor. The observer must end at 9 shells,
                    // revision 1, with no shot responses. Both must have seen their own inventory
                    // and ability packets and no foreign ones.
                    if (!Matches(_role == 1 ? 2 : 9, _role == 1 ? 3u : 1u) || _report.foreignOwnerPackets != 0 || _report.inventoryPackets == 0 || _report.abilityPackets == 0 || (_role == 1 && (!_report.disconnectedCacheCleared || !_report.resumedSameActor || _report.shotResponses != 3)) || (_role != 1 && _report.shotResponses != 0)) throw new InvalidOperationException("Final owner isolation check failed.");
                    Send(6);
                }
                else throw new InvalidOperationException("Unexpected server step " + m.Step);
            }
            catch (Exception e) { Finish(false, e.ToString()); }
        }
        private IEnumerator Resume()
        {
            _network.ClientManager.StopConnection(); double until = Time.realtimeSinceStartupAsDouble + 10;
            while (_network.IsClientStarted && Time.realtimeSinceStartupAsDouble < until) yield return null;
            yield return null;
            _report.disconnectedCacheCleared = (!_root.HasConnectedSession && _root.ClientActorId == 0 && _root.ClientInventory == null && !_root.AbilityReplication.HasClientActorState);
            if (!_report.disconnectedCacheCleared) { Finish(false, "Client cache survived transport disconnect."); yield break; }
            // A one-second pause before reconnecting; phase 20 makes Update verify the resumed
            // state.
            yield return new WaitForSecondsRealtime(1f);
            _phase = 20;
            if (!_network.ClientManager.StartConnection(_root.Address, _root.Port)) Finish(false, "Transport rejected reconnect.");
        }
        private void Shoot()
        {
            if (_root.TryUseSelectedNetworkHitscan(Vector3.forward) != IxdeZaItemUseInput.EntityUseStatus.Accepted) throw new InvalidOperationException("Production shot submission failed.");
            // Reads the private sequence counter after the first accepted shot and keeps one less
            // than it as that shot's sequence for the later replay.
            if (_report.shotStatus.Count == 0) _firstSequence = Field<ulong>(_root, "_nextHitscanSequence") - 1;
        }
        private void OnClientShot(ulong request, IxdeZaHitscanResultBroadcast result)
        {
            // Every response is counted, including any the observer receives, which the final
            // check requires to be zero.
            _report.shotResponses++; bool empty = _report.shotStatus.Count == 1;
            // The response is tested against the shot about to be recorded. With one shot recorded
            // it is the replay, which must have status 2. Otherwise it needs status 0, hit kind 1
            // and zero damage.
            if (_role != 1 || _pending.HasValue || result.TransportStatus != (byte)IxdeZaHitscanTransportStatus.Accepted || !result.HasAuthorityResult || result.ShotStatus != (empty ? 2 : 0) || (!empty && (result.HitKind != 1 || result.ActualDamage != 0))) { Finish(false, "Unexpected owner shot response: " + JsonUtility.ToJson(result)); return; }
            _pending = result;
        }
        private void OnServerShot(EntityId actor, HitscanCommandDecision decision)
        {
            if (!_actors.TryGetValue(1, out ulong id) || actor.Value != id) { Finish(false, "A shot executed for the wrong owner."); return; }
            // Records the shooter's server inventory after each executed command, in the same
            // order the client records its own.
            Field<InventoryStore>(_root, "_inventories").TryGetSnapshot(actor, out InventorySnapshot snapshot);
            _report.shotStatus.Add((int)decision.Shot.Status); _report.shotAmmunition.Add(Ammo(snapshot)); _report.shotInventoryRevision.Add(snapshot.Revision);
        }
        /// <summary>
        /// Any inventory packet for another actor fails the run at once.
        /// </summary>
        private void OnInventoryWire(IxdeZaInventorySnapshotBroadcast w, Channel ch) { _report.inventoryPackets++; if (w.OwnerId != _root.ClientActorId) { _report.foreignOwnerPackets++; Finish(false, "Foreign inventory reached client."); } }
        private void OnAbilityWire(IxdeZaAbilityActorSnapshotBroadcast w, Channel ch) { _report.abilityPackets++; if (w.ActorState.ActorId != _root.ClientActorId) { _report.foreignOwnerPackets++; Finish(false, "Foreign owner ability state reached client."); } }
        private bool Matches(int ammunition, uint revision)
        {
            if (!_root.HasConnectedSession || !_root.AbilityReplication.HasClientActorState || _root.ClientInventory == null) return false;
            InventorySnapshot inventory = _root.ClientInventory; IxdeZaAbilityActorSnapshotWire actor = _root.AbilityReplication.ClientActorState;
            // A cache that switches owner mid-run is treated as a failure, not as a mismatch to
            // wait out.
            if (inventory.Owner.Value != _report.actor || actor.ActorId != _report.actor) throw new InvalidOperationException("Client cache owner changed.");
            actor.TryGetResource(_health, out int health); _report.ammunition = Ammo(inventory); _report.inventoryRevision = inventory.Revision; _report.health = health;
            // Returns true only when shells, revision and the role's arranged health all match. As
            // a side effect it copies the observed values into the report.
            return _report.ammunition == ammunition && inventory.Revision == revision && health == (_role == 1 ? 92 : 84);
        }
        /// <summary>
        /// Totals shell quantities across all slots, so seeded slot 1 with 4 shells gives 4.
        /// </summary>
        private int Ammo(InventorySnapshot inventory) => inventory.Slots.Where(s => s.Item == _shell).Sum(s => s.Quantity);
        private void Send(byte step) => _network.ClientManager.Broadcast(new IxdeZaOwnerSessionProbeControl { Step = step, Role = _role });
        private void SendTo(byte role, byte step) => _network.ServerManager.Broadcast(_connections[role], new IxdeZaOwnerSessionProbeControl { Step = step, Success = true });
        /// <summary>
        /// Reads a private instance field by name; a missing field gives null from GetField and
        /// then an exception.
        /// </summary>
        private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        private void Finish(bool success, string failure)
        {
            // Later failures cannot overwrite the first outcome, and Update stops once finishing
            // starts.
            if (_finishing) return; _finishing = true;
            if (_report == null) { _report = new IxdeZaOwnerSessionProbeReport(); }
            _report.complete = true; _report.success = success; _report.failure = failure;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))); File.WriteAllText(_path, JsonUtility.ToJson(_report, true));
            // The server relays the verdict to every active client as step 15, so all processes
            // exit with the same result.
            if (_root != null && _root.IsServer) foreach (NetworkConnection c in _connections.Values) if (c != null && c.IsActive) _network.ServerManager.Broadcast(c, new IxdeZaOwnerSessionProbeControl { Step = 15, Success = success, Message = failure });
            StartCoroutine(Quit(success));
        }
        /// <summary>
        /// The one-second delay gives the step-15 broadcasts time to go out before the process
        /// exits.
        /// </summary>
        private IEnumerator Quit(bool success) { yield return new WaitForSecondsRealtime(1f); Application.Quit(success ? 0 : 1); }
    }
}
