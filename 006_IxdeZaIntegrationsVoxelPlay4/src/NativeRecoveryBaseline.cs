/*
 * Captures a validated prepare request and its stage receipt as a reference-counted recovery
 * baseline, issues replay requests through a nonce history, and arms a recovery backend against a
 * pair of baselines. CaptureOwned reserves modeled bytes from the source's storage budget, copies
 * the request's inventories into a new baseline, makes it share the source's nonce history, and
 * returns it wrapped in an owner that holds one storage lease. NativeRecoveryBackendPreparation
 * stages an issuer handoff ticket from the source baseline to the fresh one, optionally enrolls it
 * under an aggregate owner, and revalidates its claim before each step. Most members are pinned to
 * the thread that created their object. NativeRecoveryCoreStagingBinding exposes the armed backend
 * through Core interfaces but rejects every read and write.
 */
using System; using System.Collections.Generic; using System.IO; using System.Threading;
using IxdeZa.Core.Content; using IxdeZa.Core.World;
namespace IxdeZa.Integrations.VoxelPlay4;
/// <summary>
/// Holds array copies of a prepare request's closure, generation order, topologies and saved
/// overlays; a captured baseline owns one and disposes it when its last owner is released.
/// </summary>
internal sealed class NativeRecoveredRequestInventories:IDisposable
{
 internal IxdeZa.Core.Kernel.ChunkCoord[]? Closure;
 internal IxdeZa.Core.Kernel.ChunkCoord[]? Order;
 internal NativeChunkTopology[]? Topologies;
 internal NativeSavedOverlay[]? Overlays;
 internal NativeRecoveredRequestInventories(NativePrepareRequest source)
 {
  // If reading any source list throws, the arrays already allocated are cleared and nulled before
  // the exception propagates.
  try
  {
   Closure=new IxdeZa.Core.Kernel.ChunkCoord[source.Closure.Count];
   Order=new IxdeZa.Core.Kernel.ChunkCoord[source.GenerationOrder.Count];
   Topologies=new NativeChunkTopology[source.Topologies.Count];
   Overlays=new NativeSavedOverlay[source.SavedOverlays.Count];
   for(int i=0;i<Closure.Length;i++)Closure[i]=source.Closure[i];
   for(int i=0;i<Order.Length;i++)Order[i]=source.GenerationOrder[i];
   for(int i=0;i<Topologies.Length;i++)Topologies[i]=source.Topologies[i];
   for(int i=0;i<Overlays.Length;i++)Overlays[i]=source.SavedOverlays[i];
  }
  catch { Dispose();throw; }
 }
 /// <summary>
 /// Safe to call more than once: after the first call every field is null and each clear is
 /// skipped.
 /// </summary>
 public void Dispose()
 {
  if(Closure!=null)Array.Clear(Closure,0,Closure.Length);
  if(Order!=null)Array.Clear(Order,0,Order.Length);
  if(Topologies!=null)Array.Clear(Topologies,0,Topologies.Length);
  if(Overlays!=null)Array.Clear(Overlays,0,Overlays.Length);
  Closure=null;Order=null;Topologies=null;Overlays=null;
 }
}
// Move-only immutable source identity. Holding an owner grants all source reads.
public sealed class NativeRecoveryBaselineOwner:IDisposable
{
 /// <summary>
 /// Becomes null on Dispose; RequireLive treats null as disposed.
 /// </summary>
 private NativeRecoveryBaseline? _baseline;
 private IDisposable? _storage;
 private readonly int _thread=Environment.CurrentManagedThreadId;
 internal NativeRecoveryBaselineOwner(NativeRecoveryBaseline baseline,IDisposable storage)
 {_baseline=baseline;_storage=storage;}
 /// <summary>
 /// Always false.
 /// </summary>
 public bool IsReady => false;
 /// <summary>
 /// True while this baseline's request identity is still the latest one in its nonce history.
 /// </summary>
 public bool IsCurrentAttempt{get{RequireRoot();return RequireLive().IsLatestIdentity();}}
 public NativeRecoveryBaseline Baseline{get{RequireRoot();return RequireLive();}}
 private void RequireRoot()
 {if(Environment.CurrentManagedThreadId!=_thread)throw new InvalidOperationException("Captured baseline data belongs to its root thread.");}
 private NativeRecoveryBaseline RequireLive()
 {return Volatile.Read(ref _baseline)??throw new ObjectDisposedException(nameof(NativeRecoveryBaselineOwner));}
 public void Dispose()
 {
  // Only the call that clears the baseline disposes the storage, so concurrent or repeated Dispose
  // calls release the storage lease at most once.
  if(Interlocked.Exchange(ref _baseline,null)==null)return;
  Interlocked.Exchange(ref _storage,null)?.Dispose();
 }
}
/// <summary>Immutable successful source identity; the issuer retains exactly its latest successful attempt.</summary>
public sealed class NativeRecoveryBaseline
{
 private NativePrepareRequest? _request;
 private readonly int _ownerThread;
 private bool _constructionOwnerReleased;
 private NativeStageReceipt? _historicalStage;
 private NativeArrivalValidationContext? _arrivalContext;
 private readonly object _lifetimeGate=new();
 /// <summary>
 /// Starts at 1 for the construction owner; each RetainStorage adds one, and the baseline tears
 /// down when the count reaches zero.
 /// </summary>
 private int _owners=1;
 private NativeRecoveryNonceHistory? _history;
 private NativeRecoveredRequestInventories? _ownedInventories;
 private IDisposable? _graphMetadata;
 /// <summary>
 /// The replay must own this baseline and carry the identity the shared history records as latest;
 /// a null replay fails the same check.
 /// </summary>
 internal void RequireLatestReplay(NativeReplayRequestOwner replay)
 {
  RequireOwner();
  lock(_lifetimeGate)
  {
   RequireLive();
   if(replay==null||!replay.OwnsBaseline(this)||!_history!.IsLatest(replay.Request.Identity))
    throw new InvalidOperationException("Recovery capture requires this baseline's exact latest owned replay attempt.");
  }
 }
 internal bool IsLatestIdentity(){lock(_lifetimeGate){RequireLive();return _history!.IsLatest(_request!.Identity);}}
 /// <summary>
 /// RequireLatestReplay takes the same gate again; Monitor locks are reentrant, so this does not
 /// block.
 /// </summary>
 private NativeRecoveryNonceHistory RetainLatestHistory(NativeReplayRequestOwner replay)
 {lock(_lifetimeGate){RequireLatestReplay(replay);return _history!.RetainLatest(replay.Request.Identity);}}
 /// <summary>
 /// Locks this baseline before the destination; both baselines must be owned by the current thread
 /// before either gate is taken.
 /// </summary>
 internal NativeRecoveryNonceHistory.IssuerHandoff PrepareBoundIssuerHandoff(NativeReplayRequestOwner replay,NativeRecoveryBaseline destination)
 {
  RequireOwner();
  if(destination==null)throw new ArgumentNullException(nameof(destination));
  destination.RequireOwner();
  lock(_lifetimeGate)
  {
   lock(destination._lifetimeGate)
   {
    RequireBoundIssuerContext(replay,destination);
    return _history!.PrepareIssuerHandoff(_request!.Identity,destination._request!.Identity);
   }
  }
 }
 internal void ValidateBoundIssuerHandoff(NativeRecoveryNonceHistory.IssuerHandoff ticket,
  NativeReplayRequestOwner replay,NativeRecoveryBaseline destination)
 {
  RequireOwner();
  if(ticket==null||destination==null)throw new ArgumentNullException();
  destination.RequireOwner();
  lock(_lifetimeGate)
  {
   lock(destination._lifetimeGate)
   {
    RequireBoundIssuerContext(replay,destination);
    ticket.ValidateFor(_history!,_request!.Identity,destination._request!.Identity);
   }
  }
 }
 /// <summary>
 /// Requires distinct baselines sharing one non-null storage budget and the same history object,
 /// and the destination's request identity must be the replay's identity by reference, which holds
 /// for a baseline captured from that replay.
 /// </summary>
 private void RequireBoundIssuerContext(NativeReplayRequestOwner replay,NativeRecoveryBaseline destination)
 {
  RequireLive();destination.RequireLive();RequireLatestReplay(replay);
  if(ReferenceEquals(this,destination)||StorageBudget is null||
   !ReferenceEquals(StorageBudget,destination.StorageBudget)||
   !ReferenceEquals(_history,destination._history)||
   !ReferenceEquals(replay.Request.Identity,destination._request!.Identity))
   throw new InvalidOperationException("Issuer staging requires the latest replay's live captured baseline in the same paid lineage.");
 }
 /// <summary>
 /// Example: 2 closure chunks, 1 overlay, no declarations, pack keys or bindings gives
 /// 8192+8192+512=16896; profile and capsule keys of 4 and 6 characters add 8 and 12, for 16916.
 /// Any overflow throws OverflowException.
 /// </summary>
 internal static long RecoveredGraphModelBytes(NativePrepareRequest request,NativeArrivalValidationContext context)
 {
  long total=checked(8192L+request.Closure.Count*4096L+
   request.SavedOverlays.Count*512L+request.Recipe.Declarations.Count*512L+
   request.Recipe.ActivePackKeys.Count*256L+context.SolidBindings.Count*512L);
  foreach(var declaration in request.Recipe.Declarations)
   total=checked(total+declaration.Key.Value.Length*2L+128L);
  foreach(var key in request.Recipe.ActivePackKeys)
   total=checked(total+key.Value.Length*2L+128L);
  foreach(var binding in context.SolidBindings)
   total=checked(total+binding.Key.Value.Length*2L+128L);
  return checked(total+request.PublicationProfile.ProfileKey.Value.Length*2L+
   request.Arrival.CapsuleProfileKey.Value.Length*2L);
 }
 /// <summary>
 /// Order matters: the reservation is taken before anything is built, the new baseline is validated
 /// by its constructor, and the replay is checked again just before the owner is created. On any
 /// failure the finally block frees whatever is still held in the locals.
 /// </summary>
 internal static NativeRecoveryBaselineOwner CaptureOwned(NativeRequest actual,NativeStageReceipt receipt,
  NativeRecoveryBaseline source,NativeReplayRequestOwner replay)
 {
  source.RequireLatestReplay(replay);
  var body=(NativePrepareRequest)actual.Body;
  var budget=source.StorageBudget;
  // A baseline without a budget cannot capture, and a failed reservation throws before any copy is
  // made.
  if(budget is null||!budget.TryReserve(RecoveredGraphModelBytes(body,source.ArrivalContext),
   out var metadata))throw new InvalidOperationException("Captured baseline graph capacity is unavailable before construction.");
  NativeRecoveredRequestInventories? graph=null;NativeRecoveryBaseline? captured=null;IDisposable? storage=null;
  try
  {
   graph=new NativeRecoveredRequestInventories(body);
   var copiedBody=NativePrepareRequest.CopyForRecoveredBaseline(body,graph);
   var copiedReceipt=new NativeStageReceipt(receipt.SessionDigest,receipt.RequestSequence,receipt.RequestDigest,
    receipt.RecipeDigest,receipt.OverlaySetDigest,receipt.Closure,receipt.BeforeImages,
    receipt.AfterImages,receipt.Witness,receipt.Arrival);
   captured=new NativeRecoveryBaseline(new NativeRequest(NativeRequestKind.Prepare,actual.SessionDigest,
    actual.Epoch,actual.RequestSequence,actual.TransactionSequence,copiedBody),copiedReceipt,
    source.ArrivalContext,budget);
   // Each local is nulled as ownership moves into the baseline, so the finally block does not
   // dispose it a second time.
   captured._ownedInventories=graph;graph=null;
   captured._graphMetadata=metadata;metadata=null;
   // The constructor gave the captured baseline its own history; it is swapped for the source's
   // retained history so both share one lineage, which RequireBoundIssuerContext checks by
   // reference, and the unused history is released.
   var retainedHistory=source.RetainLatestHistory(replay);
   var discarded=captured._history!;captured._history=retainedHistory;
   discarded.ReleaseOwner();
   storage=captured.RetainStorage();
   source.RequireLatestReplay(replay);
   var owner=new NativeRecoveryBaselineOwner(captured,storage);
   // The count goes 1 to 2 at RetainStorage and back to 1 here, so the lease inside the owner
   // holds the last count and disposing the owner tears the baseline down.
   captured.ReleaseConstructionOwner();captured=null;storage=null;
   return owner;
  }
  finally
  {try{captured?.ReleaseConstructionOwner();}finally
  {try{storage?.Dispose();}finally{try{graph?.Dispose();}finally{metadata?.Dispose();}}}}
 }
 /// <summary>
 /// On the last release the references are dropped, then the inventories, history and metadata
 /// reservation are freed, each in its own finally. After this RequireLive throws for every caller.
 /// </summary>
 private void ReleaseOwnerLocked()
 {
  if(--_owners!=0)return;
  _request=null;_historicalStage=null;_arrivalContext=null;
  var graph=_ownedInventories;_ownedInventories=null;
  var history=_history;_history=null;
  var metadata=_graphMetadata;_graphMetadata=null;
  try{graph?.Dispose();}finally
  {try{history?.ReleaseOwner();}finally{metadata?.Dispose();}}
 }
 /// <summary>
 /// The receipt is validated against the request and context before anything is stored, so a
 /// rejected pair throws InvalidDataException and no history is created.
 /// </summary>
 internal NativeRecoveryBaseline(NativeRequest request,NativeStageReceipt receipt,
  NativeArrivalValidationContext ownContext,NativeStorageBudget? storageBudget=null)
 {
  StorageBudget=storageBudget;
  var result=NativeStageReceiptValidator.Validate(request,receipt,ownContext);
  if(!result.IsSuccess)throw new InvalidDataException("Recovery baseline admission rejected: "+result.Message);
  _request=(NativePrepareRequest)request.Body;
  _historicalStage=receipt;
  _arrivalContext=ownContext;
  _ownerThread=Environment.CurrentManagedThreadId;
  _history=new NativeRecoveryNonceHistory(_request.Identity,StorageBudget);
 }
 public NativeStorageBudget? StorageBudget{get;}
 /// <summary>Retains borrowed immutable graph/image storage.</summary>
 public IDisposable RetainStorage()
 {
  RequireOwner();
  lock(_lifetimeGate)
  {
   RequireLive();
   // Stops the count from overflowing past int.MaxValue.
   if(_owners==int.MaxValue)throw new InvalidOperationException("Baseline owner capacity exhausted.");
   var owners=StorageBudget is null?Array.Empty<IDisposable>():new IDisposable[4];
   try
   {
    if(StorageBudget is not null)
    {
     owners[0]=NativeImageStorageLease.Retain(_historicalStage!.BeforeImages,StorageBudget);
     owners[1]=NativeImageStorageLease.Retain(_historicalStage.AfterImages,StorageBudget);
     owners[2]=NativeImageStorageLease.RetainOverlays(_request!.SavedOverlays,StorageBudget);
     var arrival=_historicalStage.Arrival.QueryEvidence;
     owners[3]=NativeImageStorageLease.RetainBuffers(new[]
     {
      _request.Identity.CanonicalBytesOwned,_request.Recipe.CanonicalBytesOwned,
      _request.Arrival.CanonicalBytesOwned,arrival.SupportOwned,arrival.ClearanceOwned
     },StorageBudget);
    }
    var lease=new StorageOwner(this,owners);
    // Incremented only after every lease is taken, so a failed lease leaves the count unchanged.
    _owners++;
    return lease;
   }
   catch
   {
    // Frees any leases taken before the failure.
    for(int i=0;i<owners.Length;i++)owners[i]?.Dispose();
    throw;
   }
  }
 }
 /// <summary>
 /// The flag makes a repeated call a no-op, so CaptureOwned's finally cannot release the
 /// construction count twice.
 /// </summary>
 internal void ReleaseConstructionOwner()
 {lock(_lifetimeGate){if(_constructionOwnerReleased)return;_constructionOwnerReleased=true;ReleaseOwnerLocked();}}
 private void ReleaseOwner(){lock(_lifetimeGate)ReleaseOwnerLocked();}
 /// <summary>
 /// Lease from RetainStorage; the first Dispose releases one owner count and then the image leases,
 /// even if the release throws, and later calls do nothing.
 /// </summary>
 private sealed class StorageOwner:IDisposable
 {
  private NativeRecoveryBaseline? _baseline;
  private readonly IDisposable[] _owners;
  internal StorageOwner(NativeRecoveryBaseline baseline,IDisposable[] owners)
  {_baseline=baseline;_owners=owners;}
  public void Dispose()
  {
   var baseline=Interlocked.Exchange(ref _baseline,null);if(baseline==null)return;
   try{baseline.ReleaseOwner();}finally
   {for(int i=0;i<_owners.Length;i++){_owners[i]?.Dispose();_owners[i]=null!;}}
  }
 }
 /// <summary>
 /// Each accessor checks liveness under the gate, so reads after the last release throw
 /// ObjectDisposedException.
 /// </summary>
 public NativePrepareRequest Request{get{lock(_lifetimeGate){RequireLive();return _request!;}}}
 public NativeStageReceipt HistoricalStage{get{lock(_lifetimeGate){RequireLive();return _historicalStage!;}}}
 public NativeArrivalValidationContext ArrivalContext{get{lock(_lifetimeGate){RequireLive();return _arrivalContext!;}}}
 /// <summary>
 /// Generated images are the receipt's before images and initial images its after images.
 /// </summary>
 public IReadOnlyList<NativeChunkImage> GeneratedImages{get{lock(_lifetimeGate){RequireLive();return _historicalStage!.BeforeImages;}}}
 public IReadOnlyList<NativeChunkImage> InitialImages{get{lock(_lifetimeGate){RequireLive();return _historicalStage!.AfterImages;}}}
 public ulong LastIssuedEpoch{get{lock(_lifetimeGate){RequireLive();return _history!.LastIssuedEpoch;}}}
 private void RequireOwner()
 {if(Environment.CurrentManagedThreadId!=_ownerThread)throw new InvalidOperationException("Recovery baseline belongs to its root authority thread.");}
 /// <summary>
 /// Called under the gate except from RetainStorage's lock-held path; zero owners means torn down.
 /// </summary>
 private void RequireLive(){if(_owners==0)throw new ObjectDisposedException(nameof(NativeRecoveryBaseline));}
 /// <summary>
 /// Passes no image selection to the shared issue path.
 /// </summary>
 public NativeReplayRequestOwner CreateReplayRequestOwned(Guid nonce,ulong epoch)
  => CreateReplayOwned(nonce,epoch,null);
 public NativeReplayRequestOwner CreateSelectedReplayRequestOwned(Guid nonce,ulong epoch,
  IReadOnlyList<NativeChunkImage> selectedImages)
 {if(selectedImages is null)throw new ArgumentNullException(nameof(selectedImages));
  return CreateReplayOwned(nonce,epoch,selectedImages);}
 /// <summary>
 /// Issuance runs under the gate through the history this baseline may share with others, so the
 /// latest identity reflects every baseline in the lineage.
 /// </summary>
 private NativeReplayRequestOwner CreateReplayOwned(Guid nonce,ulong epoch,
  IReadOnlyList<NativeChunkImage>? selectedImages)
 {RequireOwner();lock(_lifetimeGate){RequireLive();
  return _history!.IssueOwned(this,_request!,nonce,epoch,selectedImages);}}
 /// <summary>
 /// Returns a bare request with no owner object, unlike the owned variants.
 /// </summary>
 public NativePrepareRequest CreateReplayRequest(Guid nonce,ulong epoch)
 {RequireOwner();lock(_lifetimeGate){RequireLive();return _history!.IssueLegacy(_request!,nonce,epoch);}}
}
/// <summary>
/// Arms a worker-backed recovery backend against a source and fresh baseline pair and keeps at most
/// one issuer handoff ticket; disposal releases the channel claim and then the operation and
/// metadata handles.
/// </summary>
public sealed class NativeRecoveryBackendPreparation:IDisposable
{
 private NativeWorkerPipeChannel? _channel;
 private NativeProcessVoxelBackend? _backend;
 private NativeRecoveryBaseline? _source;
 private NativeRecoveryBaseline? _fresh;
 private NativeReplayRequestOwner? _replay;
 private INativeBaselineBoundJournal? _journal;
 private IDisposable? _operation;
 private IDisposable? _metadata;
 private NativeRecoveryCoreStagingBinding? _coreBinding;
 private NativeRecoveryNonceHistory.IssuerHandoff? _issuer;
 private object? _aggregateIssuerOwner;
 private NativeRecoveryNonceHistory.IssuerHandoff? _aggregateIssuer;
 private bool _aggregateIssuerAborting;
 /// <summary>
 /// The ticket must be the currently staged, valid one and only one aggregate owner is allowed;
 /// once enrolled, AbortStagedIssuerHandoff and Dispose refuse until AbortAggregateIssuer runs.
 /// </summary>
 internal void EnrollAggregateIssuer(IDisposable ticket,object owner)
 {
  ValidateStagedIssuerHandoff(ticket);
  if(_aggregateIssuerOwner!=null)throw new InvalidOperationException("Recovery backend already has an aggregate issuer.");
  _issuer!.EnrollAggregate(owner);
  _aggregateIssuer=_issuer;_aggregateIssuerOwner=owner;
 }
 internal void ValidateAggregateIssuer(IDisposable ticket,object owner)
 {RequireCurrentClaim();RequireAggregateIssuer(ticket,owner);_aggregateIssuer!.ValidateAggregate(owner);}
 /// <summary>
 /// Owner and ticket are compared by reference, and the staged ticket must still be the enrolled
 /// one.
 /// </summary>
 private void RequireAggregateIssuer(IDisposable ticket,object owner)
 {
  if(Environment.CurrentManagedThreadId!=_thread)
   throw new InvalidOperationException("Aggregate issuer belongs to its root thread.");
  if(owner is null||!ReferenceEquals(owner,_aggregateIssuerOwner)||!ReferenceEquals(ticket,_aggregateIssuer)||
   !ReferenceEquals(_issuer,_aggregateIssuer))
   throw new InvalidOperationException("Recovery backend lost its exact aggregate issuer ticket.");
 }
 /// <summary>
 /// Fields are cleared only if AbortAggregate returns; a reentrant abort during that call is
 /// rejected by the flag.
 /// </summary>
 internal void AbortAggregateIssuer(IDisposable ticket,object owner)
 {
  RequireAggregateIssuer(ticket,owner);
  if(_aggregateIssuerAborting)throw new InvalidOperationException("Aggregate issuer abort is reentrant.");
  _aggregateIssuerAborting=true;
  try{_aggregateIssuer!.AbortAggregate(owner);_issuer=null;_aggregateIssuer=null;_aggregateIssuerOwner=null;}
  finally{_aggregateIssuerAborting=false;}
 }
 private readonly int _thread=Environment.CurrentManagedThreadId;
 internal NativeRecoveryBackendPreparation(NativeWorkerPipeChannel channel,NativeProcessVoxelBackend backend,
  NativeRecoveryBaseline source,NativeRecoveryBaseline fresh,NativeReplayRequestOwner replay,
  INativeBaselineBoundJournal journal,IDisposable operation,IDisposable metadata)
 {_channel=channel;_backend=backend;_source=source;_fresh=fresh;_replay=replay;_journal=journal;
  _operation=operation;_metadata=metadata;_coreBinding=new NativeRecoveryCoreStagingBinding(this);}
 /// <summary>
 /// Example: count 3 on a 64-bit process gives 8192+512+24+12288=21016 bytes.
 /// </summary>
 internal static long ModelBytes(int count)
    => checked(8192L+512L+3L*IntPtr.Size+count*4096L);
 /// <summary>
 /// Always false.
 /// </summary>
 public bool IsReady => false;
 public NativeProcessVoxelBackend Backend{get{RequireLive();return _backend!;}}
 public IVoxelTemplateTransactionalBackend StagedCoreBackend{get{RequireCurrentClaim();return _coreBinding!;}}
 public IVoxelTemplateReadView StagedCoreReadView{get{RequireCurrentClaim();return _coreBinding!;}}
 private void RequireLive()
 {
  if(Environment.CurrentManagedThreadId!=_thread)throw new InvalidOperationException("Recovery proxy preparation belongs to its original root thread.");
  if(_backend is null)throw new ObjectDisposedException(nameof(NativeRecoveryBackendPreparation));
 }
 /// <summary>
 /// After the channel validates the transcript, the backend must still be bound to the fresh
 /// baseline's budget; a budget-less fresh baseline is not expected here.
 /// </summary>
 public void ValidateTranscript(NativeDeadline deadline)
 {RequireLive();_channel!.ValidateRecoveryBackend(this,_source!,_fresh!,_replay!,_journal!,deadline);
  if(!_backend!.IsBoundToProofBudget(_fresh!.StorageBudget!))
   throw new InvalidOperationException("Provisional backend retired.");}
 /// <summary>
 /// Claim is current when the replay is still the latest attempt, the channel still owns this
 /// preparation and the backend is still bound to the fresh budget.
 /// </summary>
 public void RequireCurrentClaim()
 {RequireLive();_replay!.ValidateLatestAttempt();
  if(!_channel!.OwnsRecoveryBackend(this)||!_backend!.IsBoundToProofBudget(_fresh!.StorageBudget!))
   throw new InvalidOperationException("Provisional proxy/child claim retired.");}
 internal void RequireSupervisorBoundaryClaim(NativeWorkerPipeChannel channel,
  NativeReplayRequestOwner replay)
 {RequireCurrentClaim();if(!ReferenceEquals(_channel,channel)||!ReferenceEquals(_replay,replay))
  throw new InvalidOperationException("Managed supervisor boundary requires this exact proxy/channel/replay claim.");}
 /// <summary>
 /// A disposed ticket is forgotten first; only one live ticket at a time. The claim is checked
 /// again after preparing, and the ticket is disposed if it no longer holds.
 /// </summary>
 public IDisposable StageIssuerHandoff()
 {
  RequireCurrentClaim();
  if(_issuer?.IsDisposed==true)_issuer=null;
  if(_issuer!=null)throw new InvalidOperationException("Issuer staging is already held by this preparation.");
  var ticket=_source!.PrepareBoundIssuerHandoff(_replay!,_fresh!);
  try{RequireCurrentClaim();_issuer=ticket;return ticket;}
  catch{ticket.Dispose();throw;}
 }
 /// <summary>
 /// Validates the ticket against the baselines and then the claim again.
 /// </summary>
 public void ValidateStagedIssuerHandoff(IDisposable ticket)
 {RequireCurrentClaim();if(_issuer?.IsDisposed==true)_issuer=null;
  if(ticket is null||!ReferenceEquals(_issuer,ticket))
   throw new InvalidOperationException("Issuer staging requires this preparation's exact current ticket.");
  _source!.ValidateBoundIssuerHandoff(_issuer!,_replay!,_fresh!);RequireCurrentClaim();}
 /// <summary>
 /// A null or foreign ticket is ignored; an enrolled ticket must go through AbortAggregateIssuer.
 /// </summary>
 public void AbortStagedIssuerHandoff(IDisposable ticket)
 {
  if(Environment.CurrentManagedThreadId!=_thread)throw new InvalidOperationException("Issuer staging abort belongs to its root thread.");
  if(ticket is null||!ReferenceEquals(_issuer,ticket))return;
  if(ReferenceEquals(_aggregateIssuer,ticket))throw new InvalidOperationException("Enrolled issuer ticket requires aggregate abort.");
  _issuer!.Dispose();_issuer=null;
 }
 public void RequireJournal(INativeBaselineBoundJournal journal)
 {RequireLive();if(!ReferenceEquals(_journal,journal))throw new InvalidOperationException("Provisional proxy belongs to another prepared destination journal.");}
 /// <summary>
 /// Refused while enrolled; a second call returns because the backend is already null. Fields are
 /// cleared before the channel release and backend disposal, so a throw there leaves nothing
 /// reusable, and the operation and metadata are still disposed.
 /// </summary>
 public void Dispose()
 {
  if(Environment.CurrentManagedThreadId!=_thread)throw new InvalidOperationException("Recovery proxy disposal belongs to its original root thread.");
  if(_aggregateIssuerOwner!=null)throw new InvalidOperationException("Enrolled recovery backend requires aggregate abort first.");
  var backend=_backend;if(backend is null)return;
  // With no staged ticket the abort returns at once; retiring the binding makes its calls throw
  // ObjectDisposedException.
  AbortStagedIssuerHandoff(_issuer!);_coreBinding!.Retire(this);_coreBinding=null;
  _backend=null;var channel=_channel!;_channel=null;
  _source=null;_fresh=null;_replay=null;_journal=null;
  try{channel.ReleaseRecoveryBackend(this);backend.Dispose();}
  finally{try{Interlocked.Exchange(ref _operation,null)?.Dispose();}finally{Interlocked.Exchange(ref _metadata,null)?.Dispose();}}
 }
}

/// <summary>Unpublishable Core-shaped handle for template staging while a recovery proxy is being armed.</summary>
internal sealed class NativeRecoveryCoreStagingBinding:IVoxelTemplateTransactionalBackend,IVoxelTemplateReadView,
 IVoxelAuthorityProofBudget,IVoxelAuthorityProofBudgetBinding
{
 /// <summary>
 /// Null once retired.
 /// </summary>
 private NativeRecoveryBackendPreparation? _owner;
 internal NativeRecoveryCoreStagingBinding(NativeRecoveryBackendPreparation owner)
 {_owner=owner;}
 /// <summary>
 /// Every exposed operation goes through here, so each call rechecks the owner's current claim.
 /// </summary>
 private NativeProcessVoxelBackend Current()
 {var owner=_owner;if(owner is null)throw new ObjectDisposedException(nameof(NativeRecoveryCoreStagingBinding));
  owner.RequireCurrentClaim();return owner.Backend;}
 /// <summary>
 /// Only the preparation that created the binding can retire it.
 /// </summary>
 internal void Retire(NativeRecoveryBackendPreparation owner)
 {if(ReferenceEquals(_owner,owner))_owner=null;}
 public FrozenContentRegistry Content=>Current().RecoveryContent;
 public bool IsReady=>false;
 /// <summary>
 /// ObjectDisposedException derives from InvalidOperationException, so a retired binding or lost
 /// claim reports false instead of throwing.
 /// </summary>
 public bool IsBoundTo(ChunkRevisionStore revisions)
 {try{return Current().IsBoundToRecoveryStore(revisions);}catch(InvalidOperationException){return false;}}
 public bool IsBoundToProofBudget(IVoxelAuthorityProofBudget budget)
 {try{return Current().IsBoundToProofBudget(budget);}catch(InvalidOperationException){return false;}}
 /// <summary>
 /// Not wrapped: claim failures propagate to the caller.
 /// </summary>
 public IDisposable ReserveAuthorityProof(long modeledBytes)
  => Current().ReserveAuthorityProof(modeledBytes);
 /// <summary>
 /// Reads always report no value.
 /// </summary>
 public bool TryRead(IxdeZa.Core.Kernel.VoxelAddress address,out VoxelValue value){value=default;return false;}
 public bool TryRead(IxdeZa.Core.Kernel.VoxelAddress address,out VoxelTemplateRead state){state=default;return false;}
 /// <summary>
 /// Every mutation returns this rejection and leaves its out parameter null.
 /// </summary>
 private static VoxelBackendResult Closed()
  => VoxelBackendResult.Reject(VoxelBackendResultCode.Rejected,"Recovery Core binding is staging-only.");
 public VoxelBackendResult Commit(IxdeZa.Core.Kernel.ChunkCoord chunk,IReadOnlyList<VoxelWrite> writes)
  => Closed();
 public VoxelBackendResult ApplyVerifiedChunk(IxdeZa.Core.Kernel.ChunkCoord chunk,byte[] payload)
  => Closed();
 public VoxelBackendResult CaptureChunk(IxdeZa.Core.Kernel.ChunkCoord chunk,out byte[] payload)
 {payload=null!;return Closed();}
 public VoxelBackendResult TryPrepareTemplate(VoxelTemplatePlan plan,out IPreparedVoxelMutation mutation)
 {mutation=null!;return Closed();}
}
