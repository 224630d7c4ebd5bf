/*
 * Runs a scripted two-client door test over FishNet and writes the outcome as a JSON report, and
 * it is installed only when a report path is given on the command line. The same component runs on
 * the server and on each client. The server holds the authoritative door and answers numbered
 * control steps, and each client replies once its replicated voxel state matches the expected
 * content, revision and orientation. The steps go in this order: ready, chunk preparation,
 * snapshot, initial open, late-join check, close, a stale-revision race, then an observer
 * reconnect. With the reservation flag set, the server also checks attachment reservation results
 * before finishing. Any exception or timeout ends the run through Finish, which also tells the
 * clients the result and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Packs.BuiltIn;
using FishNet.Connection;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Runs after components with the default execution order, so the composition root it reads
    /// each frame has already done its own Update work for that frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class IxdeZaNetworkDoorProcessProbe : MonoBehaviour
    {
        /// <summary>
        /// Role bytes are sent inside every control message, and the server uses them as keys for
        /// its per-role dictionaries.
        /// </summary>
        private const byte ActorRole = 1;
        private const byte ObserverRole = 2;
        /// <summary>
        /// Step bytes of the control protocol. Step 14 has no named constant: the server sends it
        /// to the actor after the race, and the actor sends it back once it has checked the final
        /// state.
        /// </summary>
        private const byte Ready = 1, PrepareChunk = 2, ChunkPrepared = 3, RequestSnapshot = 4, InitialOpenDone = 5;
        private const byte LateJoinDone = 6, CloseNow = 7, CloseDone = 8, RaceNow = 9, RaceDone = 10;
        private const byte ReconnectNow = 11, ReconnectDone = 12, OsInputDone = 13, FinishStep = 15;
        /// <summary>
        /// Server-side last connection seen for each role. Each incoming message overwrites its
        /// entry, so an observer that reconnects is reached on its new connection.
        /// </summary>
        private readonly Dictionary<byte, NetworkConnection> _connections = new();
        /// <summary>
        /// Server-side authenticated actor id for each role. TryFinishServer requires two entries
        /// with distinct values.
        /// </summary>
        private readonly Dictionary<byte, ulong> _actors = new();
        /// <summary>
        /// Race results keyed by role, so a repeated RaceDone from one client replaces its earlier
        /// status instead of counting twice.
        /// </summary>
        private readonly Dictionary<byte, int> _raceStatuses = new();
        /// <summary>
        /// Roles that have reported their final step. The server finishes only when both roles are
        /// present.
        /// </summary>
        private readonly HashSet<byte> _finalRoles = new();
        private IxdeZaNetworkCompositionRoot _root;
        private FishNet.Managing.NetworkManager _network;
        private IxdeZaFishNetAuthenticator _auth;
        private IxdeZaVoxelReplication _voxel;
        private IxdeZaDoorNetworkProbeReport _report;
        /// <summary>
        /// File paths from the command line. Every one except _path falls back to an empty string,
        /// and code that uses them skips empty or whitespace values.
        /// </summary>
        private string _path, _signalPath, _osReadyPath, _osCaptureDirectory;
        private byte _role;
        /// <summary>
        /// _pendingReconnect is set just before the observer reconnects, so that Update and
        /// OnSnapshotProcessed handle the new session instead of the original flow.
        /// </summary>
        private bool _finishing, _readySent, _pendingReconnect, _osInputMode, _osInputPrepared, _checkAttachmentReservations;
        /// <summary>
        /// Absolute real-time limit for the whole run, checked in Update.
        /// </summary>
        private double _deadline;
        /// <summary>
        /// The door cell. It is resolved on the server in ArrangeServerDoor and on clients in
        /// PrepareClientChunk. Until then its LocalIndex of zero is read as "not yet resolved".
        /// </summary>
        private VoxelAddress _address;
        private ContentHandle _closed, _open;
        /// <summary>
        /// Expected revision and action of the command in flight. OnClientCommandCompleted uses the
        /// pair to tell the initial open (Open at revision 1), the close, and the race (Open at
        /// revision 3) apart.
        /// </summary>
        private uint _expectedRevision;
        private VoxelInteractionAction _pendingAction = default(VoxelInteractionAction);
        /// <summary>
        /// Actor id from the first connected session. After a reconnect the client must get the
        /// same id back.
        /// </summary>
        private ulong _originalActor;
        /// <summary>
        /// Runs before the first scene loads and does nothing unless the report-path argument is
        /// present. That means the probe exists only in processes launched for this test.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] private static void Install()
        {
            var args = Environment.GetCommandLineArgs();
            // Each option is found by its prefix, and its value is everything after the first '='
            // sign.
            var arg = args.FirstOrDefault(value => value.StartsWith("--ixdeza-door-network-report=",StringComparison.Ordinal));
            if(arg==null) return;
            // The object stays inactive while its fields are set, so Start, and with it the
            // deadline, runs only after the probe is configured. DontDestroyOnLoad keeps it alive
            // across scene loads.
            var go=new GameObject("IxdeZa Door Network Probe"); go.SetActive(false); DontDestroyOnLoad(go);
            var probe=go.AddComponent<IxdeZaNetworkDoorProcessProbe>(); probe._path=arg.Substring(arg.IndexOf('=')+1);
            var signal=args.FirstOrDefault(value=>value.StartsWith("--ixdeza-door-network-signal=",StringComparison.Ordinal));
            probe._signalPath=signal==null?string.Empty:signal.Substring(signal.IndexOf('=')+1);
            // Bare flags must match exactly, so any other value after "input=" leaves direct mode
            // on.
            probe._osInputMode=args.Contains("--ixdeza-door-network-input=os");
            probe._checkAttachmentReservations=args.Contains("--ixdeza-door-network-check-attachment-reservations");
            var ready=args.FirstOrDefault(value=>value.StartsWith("--ixdeza-door-network-os-ready=",StringComparison.Ordinal));
            probe._osReadyPath=ready==null?string.Empty:ready.Substring(ready.IndexOf('=')+1);
            var captures=args.FirstOrDefault(value=>value.StartsWith("--ixdeza-door-network-os-captures=",StringComparison.Ordinal));
            probe._osCaptureDirectory=captures==null?string.Empty:captures.Substring(captures.IndexOf('=')+1);
            // Any role argument other than the exact observer value makes this process the actor.
            // Whether it acts as server is decided later from the composition root.
            probe._role=args.Contains("--ixdeza-door-network-role=observer")?ObserverRole:ActorRole; go.SetActive(true);
        }
        /// <summary>
        /// Gives the whole scenario 180 seconds of real time. Separate coroutines use their own
        /// shorter limits.
        /// </summary>
        private void Start()=>_deadline=Time.realtimeSinceStartupAsDouble+180;
        private void Update()
        {
            // After Finish starts, Update stops doing work while the quit coroutine runs.
            if(_finishing)return;
            try
            {
                // A timeout is thrown so that it reaches the same catch block, and the same
                // failure report, as every other error.
                if(Time.realtimeSinceStartupAsDouble>_deadline)throw new InvalidOperationException("Door network probe timeout.");
                if(_root==null)
                {
                    _root=IxdeZaNetworkCompositionRoot.Instance;
                    // Waits each frame until the composition root exists and reports ready. A
                    // half-ready root is dropped so that this setup block runs again.
                    if(_root==null||!_root.IsReady){_root=null;return;}
                    // Private collaborators of the root are read by field name through Field,
                    // which throws if a field is absent.
                    _network=_root.NetworkManager; _auth=Field<IxdeZaFishNetAuthenticator>(_root,"_authenticator"); _voxel=Field<IxdeZaVoxelReplication>(_root,"_voxelReplication");
                    // Only the first built-in door entry is used. Its closed and open keys are
                    // resolved to the content handles that every state check compares against.
                    var door=BuiltInDoorContentCatalog.Doors[0]; _closed=_root.ResolveContent(door.ClosedKey); _open=_root.ResolveContent(door.OpenKey);
                    _report=new()
                    {
                        role=_root.IsServer?"server":_role==ActorRole?"actor":"observer", pack=_root.ActivePackId.Value,
                        inputMode=_osInputMode?"os":"direct"
                    };
                    // The server listens for control messages. The extra true argument to
                    // RegisterBroadcast is passed here and not on the client side.
                    if(_root.IsServer)_network.ServerManager.RegisterBroadcast<IxdeZaDoorNetworkProbeControl>(OnServerControl,true);
                    else
                    {
                        // Clients listen for server steps and for replication events. The
                        // replication events drive the scenario forward once state has arrived.
                        _network.ClientManager.RegisterBroadcast<IxdeZaDoorNetworkProbeControl>(OnClientControl);
                        _voxel.ClientCommandCompleted+=OnClientCommandCompleted;
                        _voxel.DeltaProcessed+=OnDeltaProcessed;
                        _voxel.SnapshotProcessed+=OnSnapshotProcessed;
                    }
                }
                if(_root.IsServer)
                {
                    // Every frame, each player with a nonzero actor id is placed at (8.5, 520.5,
                    // 6.5), two units along -z from the door cell centre at (8.5, 520.5, 8.5).
                    // This keeps the actors' positions fixed relative to the door.
                    foreach(var player in FindObjectsByType<IxdeZaAuthoritativePlayer>())
                        if(player!=null&&player.ActorId!=0)player.TryApplyServerAbilityPosition(new(8.5f,520.5f,6.5f),_network.TimeManager.Tick);
                }
                else
                {
                    // In OS-input mode a real right-click is recorded, together with whether the
                    // window had focus at that moment. ReportOsInputAfterReplication later
                    // requires both.
                    if(_osInputMode&&Mouse.current!=null&&Mouse.current.rightButton.wasPressedThisFrame)
                    {
                        _report.osInputObserved=true;
                        _report.osInputApplicationFocused=Application.isFocused;
                    }
                    // Ready is sent only once per process, on the first session that has an actor
                    // id.
                    if(!_readySent&&_root.HasConnectedSession&&_root.ClientActorId!=0)
                    {
                        _originalActor=_root.ClientActorId; _report.actor=_originalActor; _readySent=true;
                        // In OS-input mode the character controller stays enabled and only the
                        // movement bridge is turned off.
                        DisableClientMovement(!_osInputMode); Send(Ready);
                    }
                    // After the observer reconnects, the new session is detected here. The chunk
                    // is prepared again and a fresh snapshot is requested, and OnSnapshotProcessed
                    // then takes its reconnect branch.
                    if(_pendingReconnect&&_root.HasConnectedSession&&_root.ClientActorId!=0)
                    {
                        // The reconnected session must authenticate as the same actor it had
                        // before it disconnected.
                        if(_root.ClientActorId!=_originalActor)throw new InvalidOperationException("Reconnect changed authenticated actor identity.");
                        _pendingReconnect=false; _report.reconnected=true; DisableClientMovement(true); PrepareClientChunk(); RequestChunkSnapshot(0);
                    }
                }
            }
            catch(Exception failure){Finish(false,failure.ToString());}
        }
        /// <summary>
        /// Server side of the protocol. Each client step is checked and answered with the next
        /// step, and the state checks happen at the points where authority must already hold a
        /// given revision.
        /// </summary>
        private void OnServerControl(NetworkConnection connection,IxdeZaDoorNetworkProbeControl message,Channel channel)
        {
            try
            {
                // Messages from a connection with no authenticated actor, or with a role other
                // than actor or observer, fail the whole run.
                if(!_auth.TryGetActor(connection,out var actor)||(message.Role!=ActorRole&&message.Role!=ObserverRole))
                    throw new InvalidOperationException("Door probe control came from an unauthenticated session.");
                _connections[message.Role]=connection; _actors[message.Role]=actor;
                if(message.Step==Ready)
                {
                    // The door is arranged once, on the first Ready from the actor. Later Ready
                    // messages, including the observer's, just move on to chunk preparation.
                    if(message.Role==ActorRole&&_address.LocalIndex==0)ArrangeServerDoor();
                    SendTo(message.Role,PrepareChunk); return;
                }
                if(message.Step==ChunkPrepared){SendTo(message.Role,RequestSnapshot);return;}
                // After the initial open, authority must hold the open door at revision 2.
                if(message.Step==InitialOpenDone&&message.Role==ActorRole)
                {
                    VerifyServerState(_open,2);
                    // If a signal path was given, the text "ready" is written to it, and its
                    // directory is created first.
                    if(!string.IsNullOrWhiteSpace(_signalPath))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_signalPath)));
                        File.WriteAllText(_signalPath,"ready");
                    }
                    return;
                }
                // In OS-input mode the run ends successfully after the initial open, with a report
                // built from the server's own state.
                if(message.Step==OsInputDone&&message.Role==ActorRole&&_osInputMode)
                {
                    VerifyServerState(_open,2); _report.actor=actor; _report.finalRevision=2;
                    _report.finalContentKey=BuiltInDoorContentCatalog.Doors[0].OpenKey.Value; Finish(true,string.Empty); return;
                }
                // The observer's late-join snapshot showed the open door, so the actor is told to
                // close it.
                if(message.Step==LateJoinDone&&message.Role==ObserverRole){_report.lateJoinSnapshot=true;_report.otherActor=actor;SendTo(ActorRole,CloseNow);return;}
                // The close must have moved authority to the closed door at revision 3. Both
                // clients then race to open it at that same revision.
                if(message.Step==CloseDone&&message.Role==ActorRole)
                {
                    VerifyServerState(_closed,3);
                    SendTo(ActorRole,RaceNow);
                    SendTo(ObserverRole,RaceNow);
                    return;
                }
                if(message.Step==RaceDone)
                {
                    // Both race results are needed. Exactly one submit of the stale revision-3
                    // open must succeed, which gives revision 4, and the other must get a
                    // Conflict.
                    _raceStatuses[message.Role]=message.Status;
                    if(_raceStatuses.Count<2)return;
                    int accepted=_raceStatuses.Values.Count(status=>status==(int)WorldCommandStatus.Succeeded),
                        conflict=_raceStatuses.Values.Count(status=>status==(int)WorldCommandStatus.Conflict);
                    if(accepted!=1||conflict!=1)throw new InvalidOperationException("Stale door race did not produce exactly one accepted and one conflict result.");
                    VerifyServerState(_open,4); _report.staleRace=true; _report.acceptedRaceResponses=accepted; _report.conflictRaceResponses=conflict;
                    // The actor gets step 14 to check the final state, while the observer is sent
                    // off to reconnect.
                    SendTo(ActorRole,14);
                    SendTo(ObserverRole,ReconnectNow);
                    return;
                }
                // Each final report adds its role and tries to finish. The server finishes once
                // both roles have reported, in whichever order they arrive.
                if(message.Step==ReconnectDone&&message.Role==ObserverRole){_report.reconnected=true;_report.reconnectSnapshot=true;_finalRoles.Add(ObserverRole);TryFinishServer();return;}
                if(message.Step==14&&message.Role==ActorRole){_finalRoles.Add(ActorRole);TryFinishServer();return;}
                throw new InvalidOperationException("Unexpected door probe control step "+message.Step+".");
            }
            catch(Exception failure){Finish(false,failure.ToString());}
        }
        /// <summary>
        /// Builds the server fixture. The 3x3x3 chunks around (8, 520, 8) are emptied and the door
        /// is placed closed at revision 1 with texture rotation 1, which every later state check
        /// requires.
        /// </summary>
        private void ArrangeServerDoor()
        {
            var environment=_root.Environment; const int resolution=16;
            // Each of the 27 surrounding chunks has its voxels and micro-voxels cleared and is
            // marked populated, so the fixture does not depend on generated terrain.
            for(int chunkY=-1;chunkY<=1;chunkY++)for(int chunkZ=-1;chunkZ<=1;chunkZ++)for(int chunkX=-1;chunkX<=1;chunkX++)
            {
                var fixture=environment.GetChunkUnpopulated(new Vector3(8+chunkX*resolution,520+chunkY*resolution,8+chunkZ*resolution));
                for(int i=0;i<fixture.voxels.Length;i++){fixture.voxels[i].Clear(0);fixture.ClearMicroVoxels(i);}
                fixture.isPopulated=true;
            }
            var chunk=environment.GetChunkUnpopulated(new Vector3(8,520,8));
            // The cell containing (8.5, 520.5, 8.5) becomes the door address, and the chunk
            // variable is replaced by the chunk that GetVoxelIndex returns.
            if(!environment.GetVoxelIndex(new Vector3d(8.5,520.5,8.5),out chunk,out var local,false)
                || !_root.TryGetAddress(chunk,local,out _address))
                throw new InvalidOperationException("Door probe could not resolve its fixture cell.");
            var backend=Field<IxdeZa.Integrations.VoxelPlay4.VoxelPlay4Backend>(_root,"_backend");
            var revisions=Field<ChunkRevisionStore>(_root,"_chunkRevisions");
            // The closed door is committed through the backend first, and only then are rotation,
            // change registration and redraw applied to the engine chunk.
            var stored=backend.Commit(_address.Chunk,new[]{new VoxelWrite(_address,new VoxelValue(_closed))}); if(!stored.IsSuccess)throw new InvalidOperationException(stored.Message);
            // The accepted revision must come out as 1, because clients check for the closed door
            // at revision 1 before they send the first open.
            chunk.voxels[local].SetTextureRotation(1); environment.RegisterChunkChanges(chunk); environment.ChunkRedraw(chunk,true,true,true,true); if(revisions.CommitAccepted(_address.Chunk)!=1)throw new InvalidOperationException("Door probe expected initial chunk revision 1.");
        }
        /// <summary>
        /// Client side of the protocol. Each server step starts a local action, and the reply is
        /// sent either directly or from the replication callbacks.
        /// </summary>
        private void OnClientControl(IxdeZaDoorNetworkProbeControl message,Channel channel)
        {
            try
            {
                // A finish step from the server carries its result and message. The client writes
                // its own report with them and quits.
                if(message.Step==FinishStep){Finish(message.Success,message.Message);return;}
                if(message.Step==PrepareChunk){PrepareClientChunk();Send(ChunkPrepared);return;}
                if(message.Step==RequestSnapshot){RequestChunkSnapshot(0);return;}
                // Only the actor closes the door, submitting against the open state at revision 2.
                if(message.Step==CloseNow&&_role==ActorRole){SubmitInteraction(2,_open,VoxelInteractionAction.Close);return;}
                // Both clients submit the same open at revision 3, so whichever arrives second is
                // stale.
                if(message.Step==RaceNow){SubmitInteraction(3,_closed,VoxelInteractionAction.Open);return;}
                if(message.Step==14&&_role==ActorRole){VerifyClientState(_open,4,true);Send(14);return;}
                // Only the observer reconnects. The reconnect runs as a coroutine so that
                // disconnect and reconnect can span several frames.
                if(message.Step==ReconnectNow&&_role==ObserverRole){StartCoroutine(Reconnect());return;}
                throw new InvalidOperationException("Unexpected server door probe step "+message.Step+".");
            }
            catch(Exception failure){Finish(false,failure.ToString());}
        }
        /// <summary>
        /// Handles server responses to this client's commands. The pending action and expected
        /// revision decide which scenario step the response belongs to.
        /// </summary>
        private void OnClientCommandCompleted(ulong requestId,WorldCommandStatus status,string message)
        {
            try
            {
                // Every response is counted, including ones that match no branch. OS-input mode
                // uses this count to prove that a single command was sent.
                _report.commandResponses++;
                // Initial open at revision 1: it must succeed, and then the client waits for
                // revision 2 to arrive before reporting.
                if(_pendingAction==VoxelInteractionAction.Open&&_expectedRevision==1)
                {
                    if(status!=WorldCommandStatus.Succeeded)throw new InvalidOperationException("Initial open was rejected: "+message);
                    _pendingAction=default(VoxelInteractionAction);
                    if(_osInputMode)StartCoroutine(ReportOsInputAfterReplication());
                    else StartCoroutine(ReportStateAfterReplication(_open,2,InitialOpenDone,"Initial open was accepted but replicated state revision 2 did not arrive."));
                }
                else if(_pendingAction==VoxelInteractionAction.Close)
                {
                    if(status!=WorldCommandStatus.Succeeded)throw new InvalidOperationException("Close was rejected: "+message);
                    _pendingAction=default(VoxelInteractionAction);
                    StartCoroutine(ReportStateAfterReplication(_closed,3,CloseDone,"Close was accepted but replicated state revision 3 did not arrive."));
                }
                else if(_pendingAction==VoxelInteractionAction.Open&&_expectedRevision==3)
                {
                    // The race open at revision 3 accepts either Succeeded or Conflict. Which one
                    // this client got is passed to the server, which checks the pair.
                    if(status!=WorldCommandStatus.Succeeded&&status!=WorldCommandStatus.Conflict)
                        throw new InvalidOperationException("Race returned unexpected status "+status+": "+message);
                    int raceStatus=(int)status; _pendingAction=default(VoxelInteractionAction);
                    StartCoroutine(ReportRaceAfterReplication(raceStatus));
                }
            }
            catch(Exception failure){Finish(false,failure.ToString());}
        }
        /// <summary>
        /// Polls every frame for up to 10 real-time seconds for the expected content, revision and
        /// rotation 1. It sends the step once they match and fails the run if they never do.
        /// </summary>
        private IEnumerator ReportStateAfterReplication(ContentHandle expected,uint revision,byte step,string failure)
        {
            double until=Time.realtimeSinceStartupAsDouble+10;
            while(Time.realtimeSinceStartupAsDouble<until)
            {
                if(TryClientState(expected,revision,true)){Send(step);yield break;}
                yield return null;
            }
            Finish(false,failure);
        }
        /// <summary>
        /// Even the client that got a Conflict must end up seeing the open door at revision 4
        /// before it reports its status.
        /// </summary>
        private IEnumerator ReportRaceAfterReplication(int status)
        {
            double until=Time.realtimeSinceStartupAsDouble+10;
            while(Time.realtimeSinceStartupAsDouble<until)
            {
                if(TryClientState(_open,4,true)){Send(RaceDone,status);yield break;}
                yield return null;
            }
            Finish(false,"Race result arrived but replicated open state revision 4 did not.");
        }
        /// <summary>
        /// Snapshot results for any chunk other than the door chunk, or arriving before the address
        /// is resolved, are ignored.
        /// </summary>
        private void OnSnapshotProcessed(ChunkCoord chunk,SnapshotApplyStatus status)
        {
            if(_address.LocalIndex==0||chunk!=_address.Chunk)return; _report.snapshotResponses++;
            try
            {
                if(status!=SnapshotApplyStatus.Applied)throw new InvalidOperationException("Door snapshot apply failed: "+status);
                // While a reconnect is still pending, snapshots are skipped. The flag is cleared
                // in Update when the new session appears.
                if(_pendingReconnect)return;
                // After a reconnect the observer must receive the final open state at revision 4.
                if(_report.reconnected)
                {
                    VerifyClientState(_open,4,true); _report.reconnectSnapshot=true; Send(ReconnectDone);
                }
                else if(_role==ActorRole)
                {
                    VerifyClientState(_closed,1,true);
                    // In OS-input mode the prompt setup starts only once, even if more snapshots
                    // arrive. In direct mode the actor submits the open straight away.
                    if(_osInputMode)
                    {
                        if(_osInputPrepared)return;
                        _osInputPrepared=true; StartCoroutine(PrepareOsInput());
                    }
                    else SubmitInteraction(1,_closed,VoxelInteractionAction.Open);
                }
                else
                {
                    // The observer joins after the initial open, so its first snapshot must
                    // already show the open door at revision 2.
                    VerifyClientState(_open,2,true); _report.lateJoinSnapshot=true; Send(LateJoinDone);
                }
            }catch(Exception failure){Finish(false,failure.ToString());}
        }
        /// <summary>
        /// Counts delta events for the door chunk and records whether the observer applied one.
        /// </summary>
        private void OnDeltaProcessed(ChunkCoord chunk,DeltaApplyStatus status)
        {
            if(_address.LocalIndex==0||chunk!=_address.Chunk)return; _report.deltaResponses++;
            if(_role==ObserverRole&&status==DeltaApplyStatus.Applied)_report.observerDelta=true;
        }
        /// <summary>
        /// Records the expected revision and action before submitting, so the completion callback
        /// can match the response.
        /// </summary>
        private void SubmitInteraction(uint revision,ContentHandle content,VoxelInteractionAction action)
        {
            _expectedRevision=revision;_pendingAction=action;
            _voxel.Submit(new VoxelStateInteractionCommand(_address,revision,content,action));
        }
        /// <summary>
        /// Empties the client's copy of the door chunk and marks it populated, then resolves the
        /// same door cell as the server. This gives the snapshot a known empty base.
        /// </summary>
        private void PrepareClientChunk()
        {
            var environment=_root.Environment; var chunk=environment.GetChunkUnpopulated(new Vector3(8,520,8));
            for(int i=0;i<chunk.voxels.Length;i++){chunk.voxels[i].Clear(0);chunk.ClearMicroVoxels(i);} chunk.isPopulated=true;
            if(!environment.GetVoxelIndex(new Vector3d(8.5,520.5,8.5),out chunk,out var local,false)
                || !_root.TryGetAddress(chunk,local,out _address))
                throw new InvalidOperationException("Client door probe could not resolve fixture cell.");
        }
        /// <summary>
        /// Asks the server for the door chunk with known revision 0, both on first join and after a
        /// reconnect.
        /// </summary>
        private void RequestChunkSnapshot(uint knownRevision)
        {
            _network.ClientManager.Broadcast(new IxdeZaChunkSnapshotRequestBroadcast{ChunkX=_address.Chunk.X,ChunkY=_address.Chunk.Y,ChunkZ=_address.Chunk.Z,KnownRevision=knownRevision},Channel.Reliable);
        }
        /// <summary>
        /// Stops the client, waits up to 10 seconds for it to report stopped and then one more
        /// second. It then starts again with the root's address and port.
        /// </summary>
        private IEnumerator Reconnect()
        {
            _network.ClientManager.StopConnection(); double until=Time.realtimeSinceStartupAsDouble+10;
            while(_network.IsClientStarted&&Time.realtimeSinceStartupAsDouble<until)yield return null;
            // The pending flag is set before StartConnection, so Update can pick up the new
            // session on any frame after this.
            yield return new WaitForSecondsRealtime(1); _pendingReconnect=true;
            if(!_network.ClientManager.StartConnection(_root.Address,_root.Port))Finish(false,"Door observer reconnect request was rejected by transport.");
        }
        /// <summary>
        /// Returns false unless the voxel reads back non-empty with the expected content and the
        /// chunk revision equals the given value. With rotation requested, the engine voxel must
        /// also have texture rotation 1.
        /// </summary>
        private bool TryClientState(ContentHandle expected,uint revision,bool rotation)
        {
            if(!_root.TryReadVoxel(_address,out var value)||value.IsEmpty||value.Content!=expected||_root.GetChunkRevision(_address)!=revision)return false;
            if(!rotation)return true;
            var chunk=_root.GetChunk(_address); return chunk!=null&&chunk.voxels[_address.LocalIndex].GetTextureRotation()==1;
        }
        private void VerifyClientState(ContentHandle expected,uint revision,bool rotation)
        {
            if(!TryClientState(expected,revision,rotation))throw new InvalidOperationException("Client door state/revision/orientation did not match expected network state.");
        }
        /// <summary>
        /// Server-side check. It always requires rotation 1, so any interaction that reset the
        /// door's orientation fails the run.
        /// </summary>
        private void VerifyServerState(ContentHandle expected,uint revision)
        {
            if(!_root.TryReadVoxel(_address,out var value)||value.IsEmpty||value.Content!=expected||_root.GetChunkRevision(_address)!=revision)throw new InvalidOperationException("Server door state or revision did not match expected authority state.");
            var chunk=_root.GetChunk(_address); if(chunk==null||chunk.voxels[_address.LocalIndex].GetTextureRotation()!=1)throw new InvalidOperationException("Server door orientation changed during network interaction.");
        }
        /// <summary>
        /// Finishes the server run once both roles have reported. It first checks authority at
        /// revision 4 and that the two clients were distinct actors.
        /// </summary>
        private void TryFinishServer()
        {
            if(_finalRoles.Count!=2)return;
            VerifyServerState(_open,4);
            if(_actors.Count!=2||_actors[ActorRole]==_actors[ObserverRole])throw new InvalidOperationException("Door probe clients did not have distinct authenticated actors.");
            _report.actor=_actors[ActorRole];_report.otherActor=_actors[ObserverRole];_report.finalRevision=4;
            _report.finalContentKey=BuiltInDoorContentCatalog.Doors[0].OpenKey.Value;
            // The optional reservation checks call a private root method that returns a nullable
            // bool. In these checks, false means the cell is clear, true means it is reserved, and
            // null means unknown.
            if(_checkAttachmentReservations)
            {
                var method=typeof(IxdeZaNetworkCompositionRoot).GetMethod("ReadNetworkAttachmentReservations",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)
                    ?? throw new MissingMethodException(nameof(IxdeZaNetworkCompositionRoot),"ReadNetworkAttachmentReservations");
                // Local index 0 of chunk (100, 32, 100) is used as a cell that is expected to be
                // clear.
                var origin=new VoxelAddress(new ChunkCoord(100,32,100),0);
                var result=(bool?)method.Invoke(_root,new object[]{origin});
                _report.attachmentReservationChecked=true;
                // Anything other than false fails. The diagnostic string records connection,
                // spawner, player and controller counts for the failure message.
                _report.attachmentReservationClear=result==false;
                if(!_report.attachmentReservationClear)
                {
                    var spawner=Field<IxdeZaOwnedPlayerSpawner>(_root,"_ownedPlayerSpawner");
                    var players=FindObjectsByType<IxdeZaAuthoritativePlayer>(FindObjectsInactive.Include);
                    _report.attachmentReservationDiagnostic=
                        $"result={result?.ToString()??"unknown"}; "+
                        $"connections={_network.ServerManager.Clients.Count}; "+
                        $"spawner={spawner.SpawnedPlayerCount}; players={players.Length}; "+
                        $"spawned={players.Count(player=>player!=null&&player.IsSpawned)}; "+
                        $"controller={(_root.Controller==null?"absent":"present")}";
                    throw new InvalidOperationException("Attachment reservation callback did not resolve a clear cell with live clients: "+_report.attachmentReservationDiagnostic);
                }
                // Single throws unless exactly one spawned player has the actor's id. The cell at
                // that player's position must then read as reserved.
                var actor=FindObjectsByType<IxdeZaAuthoritativePlayer>()
                    .Single(player=>player.ActorId==_actors[ActorRole]&&player.IsSpawned);
                var actorPosition=actor.transform.position;
                if(!_root.Environment.GetVoxelIndex(new Vector3d(actorPosition.x,actorPosition.y,actorPosition.z),out var actorChunk,out var actorLocal,false)
                   || !_root.TryGetAddress(actorChunk,actorLocal,out var occupied))
                    throw new InvalidOperationException("Door probe could not resolve the actor occupancy cell.");
                _report.attachmentReservationOccupied=(bool?)method.Invoke(_root,new object[]{occupied})==true;
                if(!_report.attachmentReservationOccupied)throw new InvalidOperationException("Attachment reservation callback did not reserve the live actor cell.");
                // The drop and creature checks come first, and the projectile check follows only
                // when the root has a creature authority.
                VerifyDynamicAttachmentReservations(method,origin);
                if(_root.CreatureAuthority!=null)
                    VerifyAbilityProjectileAttachmentReservation(method,origin,actor.transform.position);
                // An ability actor is registered under a fixed id with default arguments. The
                // reservation read for the clear origin must then come back null, meaning unknown
                // rather than clear.
                Field<AbilityAuthority>(_root,"_abilityAuthority").RegisterActor(new EntityId(0xFFFFFFFFFFFFFFFD),default,null,null,0);
                _report.attachmentUnmappedAbilityActorUnknown=(bool?)method.Invoke(_root,new object[]{origin})==null;
                if(!_report.attachmentUnmappedAbilityActorUnknown)
                    throw new InvalidOperationException("Unmapped ability actor did not fail-close attachment clearance.");
            }
            Finish(true,string.Empty);
        }
        /// <summary>
        /// Checks reservations for a dropped item and, when creatures exist, for a creature proxy.
        /// Each change of state is undone, and the read must then return to its earlier value.
        /// </summary>
        private void VerifyDynamicAttachmentReservations(System.Reflection.MethodInfo method,VoxelAddress origin)
        {
            // Read invokes the private reservation method for one cell and returns its nullable
            // result unchanged.
            bool? Read(VoxelAddress cell)=>(bool?)method.Invoke(_root,new object[]{cell});
            var catalog=Field<FrozenItemCatalog>(_root,"_itemCatalog");
            if(catalog.Items.Count==0)throw new InvalidOperationException("Attachment probe has no registered item.");
            var stack=new ItemStack(catalog.Items[0].Item,1); var dropId=new EntityId(0xFFFFFFFFFFFFFFFE);
            var drops=_root.Drops; DroppedItemError removeError=default;
            // The fixed drop id must not already exist, and a spawn must be preparable at the
            // origin, before anything is changed.
            if(drops.TryGet(dropId,out var existing)||!drops.TryPrepareSpawn(dropId,stack,origin,out var prepared))
                throw new InvalidOperationException("Attachment probe could not prepare its isolated drop.");
            // While the prepared spawn is still open the origin must read unknown. Once the using
            // block disposes it, the origin must read clear again.
            using(prepared){_report.attachmentPreparedUnknown=Read(origin)==null;}
            if(!_report.attachmentPreparedUnknown||Read(origin)!=false)throw new InvalidOperationException("Prepared drop did not fail closed and restore clearance.");
            drops.Spawn(dropId,stack,origin);
            try
            {
                // Adding 256 moves one cell up in y within a 16x16x16 chunk. For origin local 0
                // that gives local 256, the cell just above.
                var above=new VoxelAddress(origin.Chunk,origin.LocalIndex+256);
                _report.attachmentDropOccupied=Read(origin)==true;
                _report.attachmentDropAboveOccupied=Read(above)==true;
                if(!_report.attachmentDropOccupied||!_report.attachmentDropAboveOccupied)
                    throw new InvalidOperationException("Live drop did not reserve origin and above cells.");
            }
            finally
            {
                // The drop is removed in finally, so it is gone even when the occupancy check
                // throws.
                if(!drops.TryRemove(dropId,0,ref existing,ref removeError))throw new InvalidOperationException("Attachment probe could not remove its isolated drop.");
            }
            _report.attachmentDropCleared=Read(origin)==false;
            if(!_report.attachmentDropCleared)throw new InvalidOperationException("Removed drop did not restore clearance.");

            // Without a creature authority the check ends here. With one, the first creature
            // snapshot must have a valid id and a collision proxy.
            if(_root.CreatureAuthority==null)return;
            var creature=_root.CreatureAuthority.CaptureSnapshots().FirstOrDefault();
            if(!creature.EntityId.IsValid)throw new InvalidOperationException("Isekai probe has no authoritative creature.");
            var collisions=Field<Dictionary<EntityId,Packs.Isekai.IsekaiCreatureCollisionProxy>>(_root,"_creatureCollisions");
            if(!collisions.TryGetValue(creature.EntityId,out var proxy)||proxy==null)
                throw new InvalidOperationException("Isekai probe has no matching collision proxy.");
            var proxyPosition=proxy.transform.position; var proxyCell=AddressFromPosition(proxyPosition);
            _report.attachmentCreatureOccupied=Read(proxyCell)==true;
            try
            {
                // Moving the proxy one unit along x makes it disagree with authority, and the cell
                // must then read unknown. The position is always restored in finally.
                proxy.transform.position=proxyPosition+Vector3.right;
                _report.attachmentCreatureMismatchUnknown=Read(proxyCell)==null;
            }
            finally{proxy.transform.position=proxyPosition;}
            // After restoring the proxy, its cell must read reserved again.
            if(!_report.attachmentCreatureOccupied||!_report.attachmentCreatureMismatchUnknown||Read(proxyCell)!=true)
                throw new InvalidOperationException("Creature occupancy or authority/proxy mismatch guard failed.");
        }
        /// <summary>
        /// Converts a world position to a chunk and a local index in 16-cube chunks, with local
        /// index x + z*16 + y*256. For example, (8.5, 520.5, 6.5) gives chunk (0, 32, 0) and local
        /// 8 + 96 + 8*256 = 2152. Flooring before dividing keeps negative coordinates right: x = -1
        /// maps to chunk -1, local x 15.
        /// </summary>
        private static VoxelAddress AddressFromPosition(Vector3 position)
        {
            const int resolution=16; int x=Mathf.FloorToInt(position.x),y=Mathf.FloorToInt(position.y),z=Mathf.FloorToInt(position.z);
            int chunkX=Mathf.FloorToInt(x/(float)resolution),chunkY=Mathf.FloorToInt(y/(float)resolution),chunkZ=Mathf.FloorToInt(z/(float)resolution);
            return new VoxelAddress(new ChunkCoord(chunkX,chunkY,chunkZ),x-chunkX*resolution+(z-chunkZ*resolution)*resolution+(y-chunkY*resolution)*resolution*resolution);
        }
        /// <summary>
        /// Casts an Ember Bolt for the actor and checks the clear cell twice. It must read unknown
        /// while the projectile is live and clear again once the projectile has retired.
        /// </summary>
        private void VerifyAbilityProjectileAttachmentReservation(System.Reflection.MethodInfo method,VoxelAddress clearCell,Vector3 actorPosition)
        {
            var actor=new EntityId(_actors[ActorRole]);
            var progressions=Field<ProgressionStore>(_root,"_progressions");
            var abilities=Field<Packs.Isekai.IsekaiAbilityRuntime>(_root,"_isekaiAbilities");
            var projectiles=Field<IxdeZaAbilityProjectileRuntime>(_root,"_abilityProjectiles");
            // The actor needs a progression snapshot and ability state, and no projectile may
            // already be active, so the count checks below refer only to this cast.
            if(!progressions.TryGetSnapshot(actor,out var progression)
                || !abilities.Authority.TryGetActor(actor,out var state)
                || projectiles.ActiveCount!=0)
                throw new InvalidOperationException("Isekai ability projectile probe actor is unavailable.");
            // The cast is aimed along +x and uses the current progression and ability revisions
            // and the current network tick.
            var cast=abilities.CastEmberBolt(actor,new AbilityVector(1,0,0),
                progression.Revision,state.AbilityState.Revision,(ulong)_network.TimeManager.Tick);
            if(cast.Status!=Packs.Isekai.IsekaiAbilityCastStatus.Committed||cast.AuthorityStep?.Request==null)
                throw new InvalidOperationException("Isekai Ember Bolt probe cast failed: "+cast.Status);
            var effect=cast.AuthorityStep.Request.Effects.Single(row=>row.Family==AbilityEffectFamily.Projectile);
            // The single projectile effect is spawned 1.4 units above the actor, and exactly one
            // projectile must then be active.
            if(!projectiles.TrySpawn(effect,actorPosition+Vector3.up*1.4f)||projectiles.ActiveCount!=1)
                throw new InvalidOperationException("Committed Ember Bolt did not enter the server projectile runtime.");
            _report.attachmentAbilityProjectileUnknownActive=
                (bool?)method.Invoke(_root,new object[]{clearCell})==null;
            // Advancing to the effect's start tick plus its duration, with no targets, must retire
            // the projectile before the clear cell is read again.
            projectiles.AdvanceTo(effect.ServerTick+effect.DurationTicks,Array.Empty<IxdeZaAbilityProjectileTarget>(),null);
            _report.attachmentAbilityProjectileClearRetired=projectiles.ActiveCount==0
                && (bool?)method.Invoke(_root,new object[]{clearCell})==false;
            if(!_report.attachmentAbilityProjectileUnknownActive||!_report.attachmentAbilityProjectileClearRetired)
                throw new InvalidOperationException("Ability projectile attachment reservation gate failed.");
        }
        /// <summary>
        /// Gets the actor ready for a real mouse click. The camera is aimed at the door until the
        /// HUD shows an actionable Open prompt, then the pending command is set up and the ready
        /// file is written. The limit is 20 seconds.
        /// </summary>
        private IEnumerator PrepareOsInput()
        {
            var movement=_root.GetComponent<IxdeZaNetworkMovementBridge>();
            if(movement!=null)movement.enabled=false;
            Vector3 doorCenter=_root.Environment.GetVoxelPosition(_root.GetChunk(_address),_address.LocalIndex);
            var view=_root.Environment.cameraMain!=null?_root.Environment.cameraMain.transform:null;
            double until=Time.realtimeSinceStartupAsDouble+20;
            while(Time.realtimeSinceStartupAsDouble<until)
            {
                if(view!=null)
                {
                    // The camera is re-aimed every frame and the controller is turned to the
                    // camera's yaw, so the targeting ray stays on the door.
                    view.rotation=Quaternion.LookRotation((doorCenter-view.position).normalized,Vector3.up);
                    if(_root.Controller!=null)_root.Controller.transform.rotation=Quaternion.Euler(0,view.eulerAngles.y,0);
                }
                var snapshot=_root.CapturePlayerUiSnapshot();
                var hud=FindAnyObjectByType<IxdeZa.UI.IxdeZaGameplayHud>();
                // Readiness needs window focus, a HUD that is not capturing input, and a snapshot
                // target that is the door with an actionable Trigger and the Open prompt.
                if(Application.isFocused&&hud!=null&&!hud.InputCaptured&&snapshot!=null&&snapshot.Target.HasTarget
                   &&snapshot.Target.Actionable&&snapshot.Target.PrimaryAction==IxdeZa.UI.IxdeZaTargetPrimaryActionKind.Trigger
                   &&snapshot.Target.NameKey==BuiltInLocalizationKeys.TargetDoor
                   &&snapshot.Target.PromptKey==BuiltInLocalizationKeys.ActionOpenDoor)
                {
                    // A prompt that the snapshot reports but the HUD does not yet show counts as
                    // not ready, and the loop tries again next frame.
                    _report.promptOpenVisible=hud.IsTargetPromptVisible(BuiltInLocalizationKeys.ActionOpenDoor);
                    if(!_report.promptOpenVisible){yield return null;continue;}
                    // Expecting Open at revision 1 lets the response to the click take the
                    // initial-open branch of OnClientCommandCompleted.
                    _report.osInputReady=true; _expectedRevision=1; _pendingAction=VoxelInteractionAction.Open;
                    if(!string.IsNullOrWhiteSpace(_osCaptureDirectory))
                    {
                        Directory.CreateDirectory(_osCaptureDirectory);
                        _report.closedScreenshot=Path.Combine(_osCaptureDirectory,"door-closed-open-prompt.png");
                        yield return CaptureScreenshot(_report.closedScreenshot);
                    }
                    if(!string.IsNullOrWhiteSpace(_osReadyPath))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_osReadyPath)));File.WriteAllText(_osReadyPath,"ready");
                    }
                    yield break;
                }
                yield return null;
            }
            Finish(false,"Door OS-input probe never reached focused actionable Open prompt readiness.");
        }
        /// <summary>
        /// After the open is accepted, this waits up to 15 seconds for revision 2, the Close
        /// prompt, accepted feedback in the HUD and exactly one command response. It then records
        /// screenshot evidence and reports OsInputDone.
        /// </summary>
        private IEnumerator ReportOsInputAfterReplication()
        {
            double until=Time.realtimeSinceStartupAsDouble+15;
            while(Time.realtimeSinceStartupAsDouble<until)
            {
                if(!TryClientState(_open,2,true)){yield return null;continue;}
                var snapshot=_root.CapturePlayerUiSnapshot();
                var hud=FindAnyObjectByType<IxdeZa.UI.IxdeZaGameplayHud>();
                if(snapshot==null||hud==null||!snapshot.Target.HasTarget
                   ||snapshot.Target.NameKey!=BuiltInLocalizationKeys.TargetDoor
                   ||snapshot.Target.PromptKey!=BuiltInLocalizationKeys.ActionCloseDoor)
                { yield return null; continue; }
                _report.promptCloseVisible=hud.IsTargetPromptVisible(BuiltInLocalizationKeys.ActionCloseDoor);
                // The HUD's feedback key is read from a private field. If the field is missing,
                // accepted feedback counts as not visible.
                var feedback=typeof(IxdeZa.UI.IxdeZaGameplayHud).GetField("_submissionFeedbackKey",
                    System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
                _report.acceptedFeedbackVisible=feedback!=null&&BuiltInLocalizationKeys.SubmissionAccepted.Equals(feedback.GetValue(hud));
                // A count of exactly one response is taken as proof that the click sent only one
                // command.
                _report.duplicateDispatchPrevented=_report.commandResponses==1;
                if(!_report.osInputObserved||!_report.osInputApplicationFocused||!_report.promptCloseVisible
                   ||!_report.acceptedFeedbackVisible||!_report.duplicateDispatchPrevented){yield return null;continue;}
                if(!string.IsNullOrWhiteSpace(_osCaptureDirectory))
                {
                    Directory.CreateDirectory(_osCaptureDirectory);
                    _report.openScreenshot=Path.Combine(_osCaptureDirectory,"door-open-close-prompt.png");
                    yield return CaptureScreenshot(_report.openScreenshot);
                }
                // Everything is checked again after the screenshot, so the evidence shows the
                // state that was reported.
                if(!TryClientState(_open,2,true)||!hud.IsTargetPromptVisible(BuiltInLocalizationKeys.ActionCloseDoor)
                   ||_report.commandResponses!=1)
                {Finish(false,"Door state or rendered Close prompt changed during the evidence capture.");yield break;}
                Send(OsInputDone); yield break;
            }
            Finish(false,"Door OS-input command was accepted but replicated state/prompt/input evidence did not settle.");
        }
        /// <summary>
        /// Waits for the end of the frame so the rendered image is complete, then captures to an
        /// absolute path. It then waits half a second before going on.
        /// </summary>
        private static IEnumerator CaptureScreenshot(string path)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.GetFullPath(path));
            yield return new WaitForSecondsRealtime(.5f);
        }
        /// <summary>
        /// Always turns off the movement bridge. The character controller is turned off too unless
        /// the caller passes false.
        /// </summary>
        private void DisableClientMovement(bool disableController=true)
        {
            var movement=_root.GetComponent<IxdeZaNetworkMovementBridge>();
            if(movement!=null)movement.enabled=false;
            if(disableController&&_root.Controller!=null)_root.Controller.enabled=false;
        }
        /// <summary>
        /// Client-to-server message carrying this client's role, with an optional status used by
        /// RaceDone.
        /// </summary>
        private void Send(byte step,int status=0)=>_network.ClientManager.Broadcast(new IxdeZaDoorNetworkProbeControl{Step=step,Role=_role,Status=status},Channel.Reliable);
        /// <summary>
        /// Server-to-client message sent to the stored connection for a role. It throws if that
        /// role has not yet sent a message.
        /// </summary>
        private void SendTo(byte role,byte step)=>_network.ServerManager.Broadcast(_connections[role],new IxdeZaDoorNetworkProbeControl{Step=step,Role=role,Success=true});
        /// <summary>
        /// Reads a private instance field by name. It throws MissingFieldException when the field
        /// is absent, null or not of type T.
        /// </summary>
        private static T Field<T>(object owner,string name)where T:class=>owner.GetType().GetField(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)?.GetValue(owner) as T??throw new MissingFieldException(owner.GetType().FullName,name);
        /// <summary>
        /// Runs at most once. It writes the indented JSON report, creating a report if setup never
        /// ran, then tells each active client the result and quits.
        /// </summary>
        private void Finish(bool success,string failure)
        {
            if(_finishing)return;_finishing=true;
            if(_report==null)_report=new IxdeZaDoorNetworkProbeReport();
            _report.complete=true;_report.success=success;_report.failure=failure??string.Empty;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path,JsonUtility.ToJson(_report,true));
            // Distinct stops a client that has connections stored under both roles from getting
            // the finish message twice.
            if(_root!=null&&_root.IsServer)foreach(var connection in _connections.Values.Distinct())
                if(connection!=null&&connection.IsActive)_network.ServerManager.Broadcast(connection,new IxdeZaDoorNetworkProbeControl{Step=FinishStep,Success=success,Message=failure??string.Empty});
            StartCoroutine(Quit(success));
        }
        /// <summary>
        /// The one-second real-time delay leaves time to deliver the finish broadcasts. A
        /// successful run exits with code 0 and a failed one with code 1.
        /// </summary>
        private IEnumerator Quit(bool success){yield return new WaitForSecondsRealtime(1);Application.Quit(success?0:1);}
    }
}
