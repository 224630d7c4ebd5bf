/*
 * Prepares and then installs a new set of face-neighbour links and flag bytes for up to 256
 * VoxelPlay chunks, working from a captured boundary image. PrepareCore validates the environment
 * and members, charges the storage budget, and snapshots each member's pool slot, cache row,
 * buffer, flags and six edges beside the planned ones. Typed and RequireCurrent then re-check that
 * snapshot before each step: against the old state until install, and against the planned state
 * after it. Optional nested targets stage light-queue roots and four lighting settings, using
 * per-step intent markers and prepaid credits. Release and Dispose check retirement proofs and
 * commit states before they drop references and refund the budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap {
/// <summary>
/// Tied to the thread that constructed it. Every check compares against that thread's id, so all
/// calls must come from that thread. Per-member arrays are indexed by member ordinal i, and
/// per-edge arrays are indexed by 6*i+side.
/// </summary>
sealed class NativeCurrentBoundaryPrepared : IDisposable {
  VoxelPlayEnvironment _child;WorldDefinition _world;
  NativeCurrentBoundaryImage _image;object _identity;
  NativeStorageBudget _budget;
  NativeStorageBudget.GrowingReservation _payment;
  /// <summary>
  /// _oldEdges holds each member's edges as captured. _prepared holds the edges that install will
  /// write, with null where the image ordinal is -1. _pool and _cache are the environment's own
  /// collections, read through reflection.
  /// </summary>
  VoxelChunk[] _members,_oldEdges,_prepared,_pool;
  Voxel[][] _buffers,_installedBuffers;
  CachedChunk[] _cacheRows;
  Dictionary<long,CachedChunk> _cache;
  FieldInfo _poolField,_cacheField;
  Vector3d[] _positions;
  int[] _indices,_ordinals;
  /// <summary>
  /// _committed[i] is 0 until CommitMember starts on member i. It is 1 while that member's edges
  /// and flags are being written, and 2 once both are written. Release and Dispose accept different
  /// live states depending on this value.
  /// </summary>
  byte[] _oldFlags,_flags,_committed;
  Vector3d[] _imageCoordinates;
  int[] _imageEdges;
  byte[] _imageFlags;
  /// <summary>
  /// A Stopwatch timestamp: the earlier of the image's original end and the deadline's shared
  /// expiry. Typed rejects every operation once it has passed.
  /// </summary>
  long _end;
  NativeWorkerRetirementProof _proof;
  /// <summary>
  /// Prepaid check count set by PreparePassiveCurrent; each RequireCurrentPrepaid consumes one.
  /// </summary>
  int _credits;
  bool _installed,_loan,_released,_closed;
  LightQueueTarget _lightQueues;
  LightingConfigurationPrepared _lightingConfiguration;
  readonly int _thread=Thread.CurrentThread.ManagedThreadId;
  /// <summary>
  /// Budget charge for the arrays PrepareCore allocates per member. It covers four 8-byte-element
  /// arrays of n (members, buffers, installed buffers, cache rows), the 24-byte positions, two 6n
  /// edge arrays, the n indices, the 6n ordinals and three byte arrays, on top of a fixed 49152.
  /// checked turns an overflowing total into an exception rather than an undercharge.
  /// </summary>
  internal static long Bytes(int n){
    return checked(49152L+4L*NativeBoundaryLayout.ArrayBytes(8,n)+
      NativeBoundaryLayout.ArrayBytes(24,n)+2L*NativeBoundaryLayout.ArrayBytes(8,6*n)+
      NativeBoundaryLayout.ArrayBytes(4,n)+NativeBoundaryLayout.ArrayBytes(4,6*n)+
      3L*NativeBoundaryLayout.ArrayBytes(1,n));
  }
  /// <summary>
  /// Entry point for a boundary without light queues. An image that carries a lighting
  /// configuration is rejected here because queues is null.
  /// </summary>
  internal static NativeCurrentBoundaryPrepared Prepare(
    VoxelPlayEnvironment child,NativeCurrentBoundaryImage image,VoxelChunk[] members,
    NativeStorageBudget budget,NativeDeadline deadline){
    return PrepareCore(child,image,members,budget,deadline,null);
  }
  /// <summary>
  /// Order matters: the payment is reserved before the instance exists, then handed to it. From
  /// that point, disposing the instance is the only refund path.
  /// </summary>
  static NativeCurrentBoundaryPrepared PrepareCore(
    VoxelPlayEnvironment child,NativeCurrentBoundaryImage image,VoxelChunk[] members,
    NativeStorageBudget budget,NativeDeadline deadline,NativeCurrentLightQueueImage queues){
    // At most 256 members, and at least one.
    if(child==null||!child.initialized||child.world==null||image==null||budget==null||
       deadline==null||members==null||members.Length==0||members.Length>256)
      throw new ArgumentException("CURRENT boundary target context missing.");
    image.Check();
    if(image._lightingConfiguration!=null&&queues==null)
      throw new NotSupportedException("INCOMPLETE CURRENT lighting configuration target staging is not implemented.");
    NativeBoundaryLayout.Need(ReferenceEquals(image.Budget,budget));
    WorldDefinition world=child.world;
    // Takes the earlier of the two expiries, so neither the image's original window nor the
    // caller's deadline can be exceeded.
    long end=Math.Min(image.OriginalEnd,
      deadline.CaptureSharedExpiry(Stopwatch.GetTimestamp,Stopwatch.Frequency));
    if(Stopwatch.GetTimestamp()>=end)
      throw new TimeoutException("CURRENT boundary original target expiry elapsed.");
    // The queues argument is only non-null on the PrepareConfiguration path, which runs these same
    // checks before calling in.
    if(queues!=null){
      NativeBoundaryLayout.Need(ReferenceEquals(child.world,world));
      PreflightConfiguration(child,image,queues,budget);
      RequireNullLightSourceMembers(members);
    }
    // If anything later throws, the catch block disposes this reservation, or the instance that
    // now owns it.
    var payment=budget.ReserveGrowing(Bytes(members.Length));
    NativeCurrentBoundaryPrepared p=null;
    try{
      NativeBoundaryLayout.Qualify();
      int n=members.Length;
      NativeBoundaryLayout.Need(image.MemberCoordinates.Length==n&&
        image.MemberEdges.Length==6*n&&image.MemberFlags.Length==n);
      p=new NativeCurrentBoundaryPrepared{_child=child,_world=child.world,_image=image,
        _identity=image.Identity,_budget=budget,_payment=payment,_end=end};
      // Ownership of the reservation has moved to p. Clearing the local stops the catch block from
      // disposing it a second time.
      payment=null;
      p._members=(VoxelChunk[])members.Clone();
      p._buffers=new Voxel[n][];p._installedBuffers=new Voxel[n][];
      p._committed=new byte[n];
      p._positions=(Vector3d[])image.MemberCoordinates.Clone();
      p._ordinals=(int[])image.MemberEdges.Clone();
      p._flags=(byte[])image.MemberFlags.Clone();
      p._oldFlags=new byte[n];
      p._oldEdges=new VoxelChunk[6*n];p._prepared=new VoxelChunk[6*n];
      p._cacheRows=new CachedChunk[n];p._indices=new int[n];
      p._imageCoordinates=image.MemberCoordinates;
      p._imageEdges=image.MemberEdges;p._imageFlags=image.MemberFlags;
      p._poolField=NativeBoundaryLayout.ContextField("chunksPool",typeof(VoxelChunk[]));
      p._cacheField=NativeBoundaryLayout.ContextField("cachedChunks",
        typeof(Dictionary<long,CachedChunk>));
      p._pool=(VoxelChunk[])p._poolField.GetValue(child);
      p._cache=(Dictionary<long,CachedChunk>)p._cacheField.GetValue(child);
      NativeBoundaryLayout.Need(VoxelPlay4RuntimeWorldOwnership.Owns(p._world,child));
      NativeBoundaryLayout.Need(p._cache!=null&&
        ReferenceEquals(p._cache.Comparer,EqualityComparer<long>.Default));
      // For each member, this loop records its current buffer, pool index, flags, cache row and
      // edges, and resolves its planned edges. Every later check compares against these values.
      for(int i=0;i<n;i++){
        VoxelChunk member=p._members[i];
        NativeBoundaryLayout.Need(member!=null);
        // Quadratic duplicate check, which the 256-member cap keeps small. A repeated chunk would
        // make two slots describe the same object.
        for(int j=0;j<i;j++)NativeBoundaryLayout.Need(!ReferenceEquals(member,p._members[j]));
        NativeTreeRingLayout.RequireMember(child,member,p._positions[i],member.voxels);
        if(image._lightingConfiguration!=null)
          NativeBoundaryLayout.Need(member.lightSources==null);
        p._buffers[i]=member.voxels;
        p._indices[i]=member.poolIndex;
        p._oldFlags[i]=NativeBoundaryLayout.Flags(member);
        // The cache row is looked up by the hash of the image position. Typed later requires the
        // same row object, and that the row points back at the member.
        NativeBoundaryLayout.Need(p._cache.TryGetValue(
          NativeTreeRingLayout.Hash(p._positions[i]),out p._cacheRows[i]));
        // Only the low three flag bits may be set, so each planned flag byte is in 0..7.
        NativeBoundaryLayout.Need((p._flags[i]&~7)==0);
        for(int side=0;side<6;side++){
          int k=6*i+side;int ordinal=p._ordinals[k];
          // Ordinal -1 means no neighbour on that side. Otherwise the target member must be
          // adjacent on that side. For example, member 2 with ordinal 0 on side 3 stores member 0
          // at _prepared[15].
          NativeBoundaryLayout.Need(ordinal>=-1&&ordinal<n&&(ordinal==-1||
            NativeBoundaryLayout.Adjacent(p._positions[i],p._positions[ordinal],side)));
          p._oldEdges[k]=NativeBoundaryLayout.Edge(member,side);
          p._prepared[k]=ordinal==-1?null:p._members[ordinal];
        }
      }
      // The image loan is taken last, so any failure before this point leaves nothing to return.
      // Dispose returns it only if _loan is set.
      image.Loan();p._loan=true;
      p.RequireCurrent();
      return p;
    }catch{
      IDisposable owner=p;
      if(p==null)owner=payment;
      try{if(owner!=null)owner.Dispose();}catch{throw new NativeModelCaptureCleanupFailure(owner);}
      throw;
    }
  }
  /// <summary>
  /// Full consistency check. With installed false, every member must still show its original
  /// buffer, flags and edges. With installed true, it must show the installed buffer, planned flags
  /// and planned edges. Pool slot, cache row and image arrays must match the captured ones in both
  /// cases.
  /// </summary>
  void Typed(bool installed){
    NativeBoundaryLayout.Need(!_closed&&!_released&&
      _thread==Thread.CurrentThread.ManagedThreadId&&_child!=null&&_child.initialized&&
      _world!=null&&ReferenceEquals(_child.world,_world));
    _payment.RequireTransferOwner(_budget);
    _image.Check();
    NativeBoundaryLayout.Need(_image.Identity==_identity);
    // Pool and cache are re-read through reflection, so replacing either collection in the
    // environment fails here.
    NativeBoundaryLayout.Need(VoxelPlay4RuntimeWorldOwnership.Owns(_world,_child)&&
      _poolField.GetValue(_child)==_pool&&_cacheField.GetValue(_child)==_cache&&
      ReferenceEquals(_cache.Comparer,EqualityComparer<long>.Default));
    if(Stopwatch.GetTimestamp()>=_end)
      throw new TimeoutException("CURRENT boundary target original expiry elapsed.");
    NativeBoundaryLayout.Need(_imageCoordinates==_image.MemberCoordinates&&
      _imageEdges==_image.MemberEdges&&_imageFlags==_image.MemberFlags);
    // Each member must still sit at its recorded pool index, hold its recorded position, and be
    // the chunk in the cache row captured for that position.
    for(int i=0;i<_members.Length;i++){
      VoxelChunk member=_members[i];int index=_indices[i];
      if(_image._lightingConfiguration!=null)
        NativeBoundaryLayout.Need(member!=null&&member.lightSources==null);
      CachedChunk row;
      NativeBoundaryLayout.Need(member!=null&&member.poolIndex==index&&index>=0&&
        index<_pool.Length&&ReferenceEquals(_pool[index],member)&&
        NativeTreeRingLayout.Same(member.position,_positions[i])&&
        member.voxels==(installed?_installedBuffers[i]:_buffers[i])&&
        _cache.TryGetValue(NativeTreeRingLayout.Hash(_positions[i]),out row)&&
        ReferenceEquals(row,_cacheRows[i])&&ReferenceEquals(row.chunk,member));
      NativeBoundaryLayout.Need(NativeTreeRingLayout.Same(_imageCoordinates[i],_positions[i])&&
        _imageFlags[i]==_flags[i]&&
        NativeBoundaryLayout.Flags(member)==(installed?_flags[i]:_oldFlags[i]));
      for(int side=0;side<6;side++){
        int k=6*i+side;
        NativeBoundaryLayout.Need(_imageEdges[k]==_ordinals[k]&&ReferenceEquals(
          NativeBoundaryLayout.Edge(member,side),installed?_prepared[k]:_oldEdges[k]));
      }
    }
  }
  /// <summary>
  /// Typed plus a fresh read of the pool and cache through NativeTreeRingLayout, a per-member
  /// RequireMember, and an ordinary light-queue scan when queues exist.
  /// </summary>
  internal void RequireCurrent(){
    Typed(_installed);
    NativeBoundaryLayout.Need(_pool==NativeTreeRingLayout.Pool(_child)&&
      ReferenceEquals(_cache,NativeTreeRingLayout.Cache(_child)));
    for(int i=0;i<_members.Length;i++)
      NativeTreeRingLayout.RequireMember(_child,_members[i],_positions[i],
        _installed?_installedBuffers[i]:_buffers[i]);
    _lightQueues?.RequireOrdinary();
  }
  /// <summary>
  /// Allowed only before install and only once: _credits must be zero. When light queues exist, the
  /// same count is forwarded to them, and on that path the queues must already be staged.
  /// </summary>
  internal void PreparePassiveCurrent(int credits){
    RequireCurrent();
    NativeBoundaryLayout.Need(!_installed&&_credits==0&&credits>0);
    _credits=credits;
    _lightQueues?.PrepareCredits(credits);
  }
  /// <summary>
  /// Consumes one credit before checking, so a failed check still uses up its credit. Runs the
  /// prepaid queue scan instead of a full RequireCurrent.
  /// </summary>
  internal void RequireCurrentPrepaid(){
    NativeBoundaryLayout.Need(_credits>0);
    _credits--;
    _lightQueues?.RequirePrepaid();
    Typed(_installed);
  }
  internal void RequireImage(NativeCurrentBoundaryImage image){
    NativeBoundaryLayout.Need(ReferenceEquals(image,_image));
    _image.Check();
  }
  /// <summary>
  /// Writes one member's planned state. State 1 is set before the six edges and the flags are
  /// written, and state 2 after. An interruption therefore leaves state 1, which Release treats as
  /// a mix of old and planned values.
  /// </summary>
  internal void CommitMember(int member,Voxel[] installedBuffer){
    _installedBuffers[member]=installedBuffer;
    _committed[member]=1;
    for(int side=0;side<6;side++)
      NativeBoundaryLayout.Edge(_members[member],side,_prepared[6*member+side]);
    NativeBoundaryLayout.Flags(_members[member],_flags[member]);
    _committed[member]=2;
  }
  /// <summary>
  /// Only sets the flag. Typed and Dispose then use the installed checks, so it should follow the
  /// last CommitMember.
  /// </summary>
  internal void CompleteInstall(){
    _installed=true;
  }
  /// <summary>
  /// Uses exactly two credits. The first check runs against the old state before any member is
  /// committed. The second runs against the installed state after CompleteInstall.
  /// </summary>
  internal void Install(){
    RequireCurrent();
    PreparePassiveCurrent(2);
    RequireCurrentPrepaid();
    // The installed buffer is each member's own current buffer, so only edges and flags change on
    // this path.
    for(int i=0;i<_members.Length;i++)CommitMember(i,_buffers[i]);
    CompleteInstall();
    RequireCurrentPrepaid();
  }
  internal void RequireInstalled(){
    NativeBoundaryLayout.Need(_installed);
    Typed(true);
    _lightQueues?.RequireOrdinary();
  }
  /// <summary>
  /// A second call must pass the same proof. It only re-checks the nested targets' retirement, so
  /// it is safe to repeat.
  /// </summary>
  internal void Release(NativeWorkerRetirementProof proof){
    NativeBoundaryLayout.Need(_thread==Thread.CurrentThread.ManagedThreadId&&proof!=null);
    if(_released){
      NativeBoundaryLayout.Need(ReferenceEquals(proof,_proof));
      _lightQueues?.Retire(proof);
      _lightingConfiguration?.Retire(proof);
      return;
    }
    proof.RequireRetired(_child);
    // The proof must already have left the environment and world references cleared on this
    // object.
    NativeBoundaryLayout.Need(_child==null&&_world==null);
    _lightQueues?.Retire(proof);
    _lightingConfiguration?.Retire(proof);
    if(_members!=null){
      foreach(VoxelChunk member in _members)NativeBoundaryLayout.Need(member==null);
      for(int i=0;i<_members.Length;i++){
        VoxelChunk member=_members[i];
        if(ReferenceEquals(member,null))continue;
        byte state=_committed[i];
        // Buffer rules by commit state: at state 0 the buffer may be original, at state 2 it may
        // be installed, and at state 1 either. A null buffer is always accepted.
        NativeBoundaryLayout.Need(member.voxels==null||
          (member.voxels==_buffers[i]&&state!=2)||
          (member.voxels==_installedBuffers[i]&&state!=0));
        byte flags=NativeBoundaryLayout.Flags(member);
        // Flags must be the old value at state 0 and the planned value at state 2. At state 1
        // either is accepted, because CommitMember writes flags after edges.
        NativeBoundaryLayout.Need(flags==(state==0?_oldFlags[i]:_flags[i])||
          state==1&&flags==_oldFlags[i]);
        for(int side=0;side<6;side++){
          VoxelChunk edge=NativeBoundaryLayout.Edge(member,side);
          int k=6*i+side;
          NativeBoundaryLayout.Need(ReferenceEquals(edge,null)||
            (state!=2&&ReferenceEquals(edge,_oldEdges[k]))||
            (state!=0&&ReferenceEquals(edge,_prepared[k])));
        }
      }
      // After validation, every edge of each remaining member is cleared, so no link to a
      // neighbour survives release.
      foreach(VoxelChunk member in _members)
        if(!ReferenceEquals(member,null))
          for(int side=0;side<6;side++)NativeBoundaryLayout.Edge(member,side,null);
    }
    _proof=proof;
    _released=true;
  }
  /// <summary>
  /// Refuses to dispose an installed target that has not been released. Repeat calls after the
  /// first return early.
  /// </summary>
  public void Dispose(){
    NativeBoundaryLayout.Need(_thread==Thread.CurrentThread.ManagedThreadId&&
      (!_installed||_released));
    if(_closed)return;
    // Without a release, no member may have begun committing, since a partial write cannot be
    // reverted here.
    if(!_released&&_committed!=null)
      foreach(byte state in _committed)NativeBoundaryLayout.Need(state==0);
    _lightQueues?.RequireRefundSentinel();
    _lightingConfiguration?.Dispose();
    _lightQueues?.Dispose();
    _child=null;_world=null;
    _pool=null;_members=_oldEdges=_prepared=null;
    _buffers=_installedBuffers=null;_cacheRows=null;_cache=null;
    _poolField=_cacheField=null;_positions=_imageCoordinates=null;
    _imageEdges=null;_indices=_ordinals=null;
    _committed=null;_imageFlags=_flags=_oldFlags=null;
    // The image loan is returned before the payment is refunded. The light-queue sentinel is
    // checked again right before the refund.
    if(_loan){_image.Return();_loan=false;}
    _image=null;_identity=null;
    if(_payment!=null){
      _lightQueues?.RequireRefundSentinel();
      _payment.Dispose();_payment=null;
    }
    if(_lightQueues!=null){_lightQueues.FinishRefund();_lightQueues=null;}
    if(_lightingConfiguration!=null){_lightingConfiguration.Finish();_lightingConfiguration=null;}
    _budget=null;_proof=null;_closed=true;
  }
  /// <summary>
  /// Builds the light-queue target before install, charging its metadata as a separate growing
  /// reservation. The reservation moves into the target as soon as the target exists, as in
  /// PrepareCore.
  /// </summary>
  internal void PrepareMemberLightQueues(NativeCurrentLightQueueImage image){
    NativeBoundaryLayout.Need(!_installed&&_lightQueues==null);
    RequireCurrent();
    var payment=_budget.ReserveGrowing(LightQueueTarget.Metadata);
    try{
      LightQueueTarget.Qualify();
      _lightQueues=new LightQueueTarget(this,payment);
      payment=null;
      _lightQueues.Prepare(image);
    }catch{
      try{
        if(_lightQueues!=null){_lightQueues.Dispose();_lightQueues=null;}
        else payment?.Dispose();
      }catch{
        IDisposable owner=this;
        if(_lightQueues==null)owner=payment;
        throw new NativeModelCaptureCleanupFailure(owner);
      }
      throw;
    }
  }
  internal void RequireMemberLightQueueImage(NativeCurrentLightQueueImage image){
    NativeBoundaryLayout.Need(_lightQueues!=null&&ReferenceEquals(_lightQueues._image,image));
    image.Check();
  }
  internal void StageMemberLightQueues(){
    NativeBoundaryLayout.Need(_lightQueues!=null);
    _lightQueues.Stage();
  }
  /// <summary>
  /// Both preparation paths require the members to carry no light sources. This check repeats
  /// PrepareCore's count limits, so it can run before PrepareCore.
  /// </summary>
  static void RequireNullLightSourceMembers(VoxelChunk[] members){
    NativeBoundaryLayout.Need(members!=null&&members.Length!=0&&members.Length<=256);
    foreach(VoxelChunk member in members)
      NativeBoundaryLayout.Need(member!=null&&member.lightSources==null);
  }
  /// <summary>
  /// The environment must be idle: its GameObject inactive in the hierarchy, the component
  /// disabled, and no pending tasks or multithreaded generation. The queue image must belong to
  /// this boundary image with the same budget, identity and original end. The recorded play state
  /// and effective lighting role must match the current ones.
  /// </summary>
  internal static void PreflightConfiguration(
    VoxelPlayEnvironment child,NativeCurrentBoundaryImage image,
    NativeCurrentLightQueueImage queues,NativeStorageBudget budget){
    NativeBoundaryLayout.Need(child!=null&&child.initialized&&child.world!=null&&
      VoxelPlay4RuntimeWorldOwnership.Owns(child.world,child)&&
      !((Component)child).gameObject.activeInHierarchy&&!((Behaviour)child).enabled&&
      !child.executePendingTasks&&!child.multiThreadGeneration);
    image.Check();
    NativeBoundaryLayout.Need(ReferenceEquals(image.Budget,budget)&&
      image._lightingConfiguration!=null);
    image._lightingConfiguration.Check();
    queues.Check();
    NativeBoundaryLayout.Need(ReferenceEquals(queues.Boundary,image)&&
      ReferenceEquals(queues.Budget,budget)&&queues.Identity==image.Identity&&
      queues.OriginalEnd==image.OriginalEnd);
    NativeLightingConfigurationFacts facts=image._lightingConfiguration.Facts;
    NativeBoundaryLayout.Need(facts.Playing==child.applicationIsPlaying&&
      NativeLightingConfigurationLayout.Effective(facts.EditorRole,facts.Playing,facts.GI)==
      NativeLightingConfigurationLayout.Effective(NativeLightingConfigurationLayout.EditorRole,
        child.applicationIsPlaying,facts.GI));
  }
  /// <summary>
  /// Order: preflight, core preparation with queues, lighting configuration attach, then
  /// light-queue preparation. The returned object then expects StageMemberLightingConfiguration
  /// before credits are prepared.
  /// </summary>
  internal static NativeCurrentBoundaryPrepared PrepareConfiguration(
    VoxelPlayEnvironment child,NativeCurrentBoundaryImage image,
    NativeCurrentLightQueueImage queues,VoxelChunk[] members,
    NativeStorageBudget budget,NativeDeadline deadline){
    if(child==null||image==null||queues==null||members==null||budget==null||deadline==null)
      throw new ArgumentException("Composite lighting configuration context missing.");
    PreflightConfiguration(child,image,queues,budget);
    RequireNullLightSourceMembers(members);
    NativeCurrentBoundaryPrepared prepared=null;
    try{
      prepared=PrepareCore(child,image,members,budget,deadline,queues);
      LightingConfigurationPrepared.Attach(prepared);
      prepared.PrepareMemberLightQueues(queues);
      return prepared;
    }catch(Exception e){
      var failure=e as NativeModelCaptureCleanupFailure;
      IDisposable owner=prepared;
      if(failure!=null)owner=new NativeModelCaptureCleanup(failure.CleanupOwner,prepared,null);
      try{if(owner!=null)owner.Dispose();}catch{throw new NativeModelCaptureCleanupFailure(owner);}
      throw;
    }
  }
  internal void RequireMemberLightingConfigurationImage(NativeLightingConfigurationImage image){
    NativeBoundaryLayout.Need(_lightingConfiguration!=null);
    _lightingConfiguration.RequireImage(image);
  }
  /// <summary>
  /// Queue roots are written before the four lighting settings. PreflightStage checks the queue
  /// context first so that nothing is written if that check fails.
  /// </summary>
  internal void StageMemberLightingConfiguration(){
    NativeBoundaryLayout.Need(_lightingConfiguration!=null&&_lightQueues!=null);
    _lightingConfiguration.PreflightStage();
    _lightQueues.Stage();
    _lightingConfiguration.Stage();
  }
  /// <summary>
  /// Owns the old and new light-queue graphs for the members, and swaps four root fields on the
  /// environment. _intent records per-root progress: 0 is untouched, 1 is writing, 2 is written.
  /// </summary>
  internal sealed class LightQueueTarget : IDisposable {
    /// <summary>
    /// Fixed metadata charge reserved by PrepareMemberLightQueues before this object is created.
    /// </summary>
    internal const long Metadata=81920L;
    internal NativeCurrentBoundaryPrepared _parent;
    internal NativeCurrentLightQueueImage _image;
    internal NativeLightQueueReceipt _imageReceipt,_valuesReceipt;
    internal NativeLightQueueValues _values;
    internal NativeLightQueueLayout _layout;
    internal NativeLightQueueLayoutReceipt _layoutReceipt;
    internal NativeLightQueueGraph _old,_new;
    internal NativeStorageBudget.GrowingReservation _payment;
    internal NativeLightQueueWork _work;
    internal byte[] _intent;
    internal LightQueueContext _context;
    LightQueueGraphs _originals;
    internal GameObject _host;
    internal Transform[] _ancestors;
    internal bool[] _active;
    NativeWorkerRetirementProof _proof;
    readonly VoxelPlayEnvironment _nativeOwner;
    readonly WorldDefinition _nativeWorld;
    bool _loan,_retired,_staged;
    internal LightQueueTarget(
      NativeCurrentBoundaryPrepared parent,
      NativeStorageBudget.GrowingReservation payment){
      _payment=payment;
      _parent=parent;
      _nativeOwner=parent._child;
      _nativeWorld=parent._world;
    }
    /// <summary>
    /// Checks through reflection that the three nested types still declare only reference, int,
    /// long or bool fields with short names. The total must come to 71 fields: 3*16 + 8*71 = 616
    /// bytes, within the 1024 limit.
    /// </summary>
    internal static void Qualify(){
      NativeLightQueueLayout.QualifyManaged();
      int fields=0;long bytes=0;
      foreach(var type in new[] {
        typeof(LightQueueTarget),
        typeof(LightQueueContext),
        typeof(LightQueueGraphs)}){
        var fs=type.GetFields(
          BindingFlags.Instance|BindingFlags.Public|
          BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
        try{
          fields=checked(fields+fs.Length);
          bytes=checked(bytes+16+8L*fs.Length);
          foreach(var f in fs){
            if(f.GetType().FullName!="System.Reflection.RuntimeFieldInfo"||
               f.Name.Length>64||f.FieldType.IsPointer||
               (f.FieldType.IsValueType&&f.FieldType!=typeof(int)&&
                f.FieldType!=typeof(long)&&f.FieldType!=typeof(bool)))
              throw new NotSupportedException("CURRENT target queue metadata profile changed.");
          }
        }finally{Array.Clear(fs,0,fs.Length);}
      }
      if(fields!=71||fields>72||bytes>1024)
        throw new NotSupportedException("CURRENT target queue metadata quote exceeded.");
    }
    /// <summary>
    /// Each step's receipt or charge is taken before later steps depend on it. Values are copied
    /// into this target's payment, and 128 bytes are charged for the intent array. The old graph
    /// captures the current roots and the new graph is built from the copied values. The graph
    /// snapshot and the image loan come last.
    /// </summary>
    internal void Prepare(NativeCurrentLightQueueImage image){
      NativeBoundaryLayout.Need(image!=null&&image.Budget==_parent._budget);
      _parent.RequireImage(image.Boundary);
      // The queue image must fit within the parent's budget and expiry.
      image.RequireParentAllowance(_parent._budget,_parent._end);
      _context=new LightQueueContext(_parent);
      _image=image;_layout=NativeLightQueueLayout.Create();
      _layoutReceipt=new NativeLightQueueLayoutReceipt(_layout);
      _imageReceipt=new NativeLightQueueReceipt(image.Values);
      image.Values.RequireShape(_parent._members.Length);
      _values=image.Values.Copy(_payment);
      _valuesReceipt=new NativeLightQueueReceipt(_values);
      _payment.Add(128L);
      _intent=new byte[4];CaptureHierarchy();RequireContext();
      _old=new NativeLightQueueGraph(_nativeOwner,_layout,_layoutReceipt);
      _old.Capture(_parent._members,_parent._budget,_payment);
      _new=new NativeLightQueueGraph(_nativeOwner,_layout,_layoutReceipt);
      _new.Build(_values,_parent._members,_parent._budget,_payment);
      _originals=new LightQueueGraphs(this);
      image.Loan();_loan=true;RequireOrdinary();
    }
    /// <summary>
    /// Walks from the environment's transform to the root twice. The first pass counts levels and
    /// charges 256 bytes each plus the two arrays. The second records each transform and its
    /// activeSelf.
    /// </summary>
    void CaptureHierarchy(){
      _host=((Component)_nativeOwner).gameObject;
      int n=0;for(Transform t=((Component)_nativeOwner).transform;t!=null;t=t.parent){
        _payment.Add(256L);n=checked(n+1);
      }
      _payment.Add(checked(NativeBoundaryLayout.ArrayBytes(8,n)+
        NativeBoundaryLayout.ArrayBytes(1,n)));
      _ancestors=new Transform[n];_active=new bool[n];int i=0;
      for(Transform t=((Component)_nativeOwner).transform;t!=null;t=t.parent){
        NativeBoundaryLayout.Need(i<n);_ancestors[i]=t;
        _active[i]=((Component)t).gameObject.activeSelf;i++;
      }
      NativeBoundaryLayout.Need(i==n);
    }
    /// <summary>
    /// Re-checks the context snapshot and parent state, and that the environment is still idle. The
    /// ancestor chain must be unchanged, link by link, with every activeSelf as recorded. Lighting
    /// configuration is checked too unless configuration is false.
    /// </summary>
    void RequireContext(bool configuration=true){
      _originals?.Require(this);_context.Require(_parent);
      NativeBoundaryLayout.Need(_parent._lightQueues==this);
      _parent.Typed(_parent._installed);_payment.RequireTransferOwner(_parent._budget);
      NativeBoundaryLayout.Need(_nativeOwner!=null&&_nativeWorld!=null&&
        VoxelPlay4RuntimeWorldOwnership.Owns(_nativeWorld,_nativeOwner)&&
        ReferenceEquals(((Component)_nativeOwner).gameObject,_host)&&!_host.activeInHierarchy&&
        !((Behaviour)_nativeOwner).enabled&&!_nativeOwner.executePendingTasks&&
        !_nativeOwner.multiThreadGeneration);
      NativeBoundaryLayout.Need(_ancestors!=null&&_ancestors.Length!=0&&
        ReferenceEquals(((Component)_nativeOwner).transform,_ancestors[0]));
      for(int i=0;i<_ancestors.Length;i++)
        NativeBoundaryLayout.Need(_ancestors[i]!=null&&
          ReferenceEquals(_ancestors[i].parent,i+1<_ancestors.Length?_ancestors[i+1]:null)&&
          ((Component)_ancestors[i]).gameObject.activeSelf==_active[i]);
      _layoutReceipt.Require(_layout);_parent.RequireImage(_image.Boundary);
      _image.RequireParentAllowance(_parent._budget,_parent._end);
      _imageReceipt.Require(_image.Values);_valuesReceipt.Require(_values);
      _values.Same(_image.Values);
      if(configuration)_parent._lightingConfiguration?.RequireBody();
    }
    /// <summary>
    /// Used by the configuration's own preflight. It skips the configuration body check, which that
    /// preflight has just run.
    /// </summary>
    internal void RequireConfigurationContext(
      NativeCurrentBoundaryPrepared.LightingConfigurationPrepared expected){
      NativeBoundaryLayout.Need(_parent._lightingConfiguration==expected);
      RequireContext(false);
    }
    /// <summary>
    /// Scans both graphs. The last argument is true for the old graph before staging and for the
    /// new graph after it.
    /// </summary>
    void Scan(NativeLightQueueWork work) {
      NativeBoundaryLayout.Need(_originals!=null);
      _originals.Require(this);RequireContext();_values.Same(_new.Snapshot);
      _old.Scan(
        _parent._members,
        work,
        false,
        !_staged);
      _new.Scan(
        _parent._members,
        work,
        false,
        _staged);
    }
    /// <summary>
    /// A one-credit combined work item, begun and scanned within the using block so it is disposed
    /// straight away.
    /// </summary>
    internal void RequireOrdinary(){
      using(var w=NativeLightQueueWork.Combined(
        _parent._budget,_old.Snapshot,_new.Snapshot,1)){
        w.Begin();
        Scan(w);
      }
    }
    /// <summary>
    /// Requires all four intents at 0 before any write. Each root's intent goes to 1 before the
    /// reflective set and to 2 after it is read back. A failure part-way leaves the marker showing
    /// which root was affected, and Dispose then refuses unless the target was retired.
    /// </summary>
    internal void Stage(){
      NativeBoundaryLayout.Need(_originals!=null);
      _originals.Require(this);
      NativeBoundaryLayout.Need(!_staged&&_intent!=null);
      for(int i=0;i<4;i++)NativeBoundaryLayout.Need(_intent[i]==0);
      RequireOrdinary();
      for(int i=0;i<4;i++){
        _intent[i]=1;
        _layout.Roots[i].SetValue(_nativeOwner,_new.Root(i));
        NativeBoundaryLayout.Need(_layout.Roots[i].GetValue(_nativeOwner)==
          _new.Root(i));
        _intent[i]=2;
      }
      _staged=true;RequireOrdinary();
    }
    /// <summary>
    /// Only after staging and only once. Credits are also admitted on the lighting configuration,
    /// and one shared work item is attached to the graph snapshot.
    /// </summary>
    internal void PrepareCredits(int credits){
      NativeBoundaryLayout.Need(_originals!=null);
      _originals.Require(this);
      NativeBoundaryLayout.Need(_staged&&_work==null);_context.AdmitConfiguration(credits);
      _work=NativeLightQueueWork.Combined(
        _parent._budget,_old.Snapshot,_new.Snapshot,credits);
      _originals.AttachWork(this,_work);
    }
    /// <summary>
    /// BeginCredit debits the configuration and begins the shared work before the scan.
    /// </summary>
    internal void RequirePrepaid() {
      NativeBoundaryLayout.Need(_originals!=null);
      _originals.BeginCredit(this);Scan(_work);
    }
    /// <summary>
    /// The proof must clear the native owner and world references. It must also show the roots
    /// dead, and it must be the same proof on any repeat call.
    /// </summary>
    internal void Retire(NativeWorkerRetirementProof proof){
      _originals?.Require(this);
      NativeBoundaryLayout.Need(proof!=null);
      if(_proof!=null)NativeBoundaryLayout.Need(ReferenceEquals(_proof,proof));
      proof.RequireRetired(_nativeOwner);
      NativeBoundaryLayout.Need(_nativeOwner==null&&_nativeWorld==null);
      _layoutReceipt.Require(_layout);
      NativeLightQueueGraph.RequireDeadRoots(_nativeOwner,_layout);
      _proof=proof;_retired=true;
    }
    internal void RequireRefundSentinel(){
      if(!_retired)return;
      _proof.RequireRetired(_nativeOwner);
      _layoutReceipt.Require(_layout);
      NativeLightQueueGraph.RequireDeadRoots(_nativeOwner,_layout);
    }
    /// <summary>
    /// A staged root with no retirement blocks disposal. After retirement, the budget refund is
    /// left to FinishRefund, which the parent calls.
    /// </summary>
    public void Dispose(){
      NativeBoundaryLayout.Need(_parent._thread==Thread.CurrentThread.ManagedThreadId);
      _originals?.Require(this);
      if(!_retired&&_intent!=null)
        for(int i=0;i<4;i++)NativeBoundaryLayout.Need(_intent[i]==0);
      RequireRefundSentinel();
      if(_work!=null){_work.Dispose();_work=null;}
      _old?.Drop();_new?.Drop();_old=_new=null;
      _originals=null;
      _values=null;_valuesReceipt=null;_imageReceipt=null;_context=null;
      _ancestors=null;_active=null;_host=null;_intent=null;
      if(_loan){_image.Return();_loan=false;}
      _image=null;
      if(!_retired)FinishRefund();
    }
    internal void FinishRefund(){
      RequireRefundSentinel();
      if(_payment!=null){_payment.Dispose();_payment=null;}
      _layout=null;_layoutReceipt=null;_proof=null;
    }
  }
  /// <summary>
  /// Copy of every parent reference taken when the queue target is prepared. Require fails if any
  /// parent field has since been replaced.
  /// </summary>
  internal sealed class LightQueueContext {
    NativeCurrentBoundaryPrepared _parent;
    LightingConfigurationPrepared _configuration;
    VoxelPlayEnvironment _child;WorldDefinition _world;
    NativeCurrentBoundaryImage _image;object _identity;
    NativeStorageBudget _budget;
    NativeStorageBudget.GrowingReservation _payment;
    VoxelChunk[] _members,_oldEdges,_prepared,_pool;
    Voxel[][] _buffers,_installedBuffers;
    CachedChunk[] _rows;
    Dictionary<long,CachedChunk> _cache;
    FieldInfo _poolField,_cacheField;
    Vector3d[] _positions,_imageCoordinates;
    int[] _indices,_ordinals,_imageEdges;
    byte[] _oldFlags,_flags,_committed,_imageFlags;
    long _end;
    internal void AdmitConfiguration(int credits){
      _configuration?.Admit(credits);
    }
    internal void DebitConfiguration(){
      _configuration?.Debit();
    }
    internal LightQueueContext(NativeCurrentBoundaryPrepared p){
      _parent=p;_configuration=p._lightingConfiguration;_child=p._child;_world=p._world;_image=p._image;
      _identity=p._identity;_budget=p._budget;_payment=p._payment;
      _members=p._members;_oldEdges=p._oldEdges;_prepared=p._prepared;_pool=p._pool;
      _buffers=p._buffers;_installedBuffers=p._installedBuffers;_rows=p._cacheRows;
      _cache=p._cache;_poolField=p._poolField;_cacheField=p._cacheField;
      _positions=p._positions;_indices=p._indices;_ordinals=p._ordinals;
      _oldFlags=p._oldFlags;_flags=p._flags;_committed=p._committed;
      _imageCoordinates=p._imageCoordinates;_imageEdges=p._imageEdges;_imageFlags=p._imageFlags;_end=p._end;
    }
    internal void Require(NativeCurrentBoundaryPrepared p){
      NativeBoundaryLayout.Need(ReferenceEquals(p._lightingConfiguration,
        _configuration)&&
        ReferenceEquals(p,_parent)&&ReferenceEquals(p._child,_child)&&ReferenceEquals(p._world,_world)&&
        ReferenceEquals(p._image,_image)&&p._identity==_identity&&ReferenceEquals(p._budget,_budget)&&
        ReferenceEquals(p._payment,_payment)&&p._members==_members&&p._oldEdges==_oldEdges&&
        p._prepared==_prepared&&p._pool==_pool&&p._buffers==_buffers&&
        p._installedBuffers==_installedBuffers&&p._cacheRows==_rows&&
        ReferenceEquals(p._cache,_cache)&&ReferenceEquals(p._poolField,_poolField)&&
        ReferenceEquals(p._cacheField,_cacheField)&&p._positions==_positions&&
        p._indices==_indices&&p._ordinals==_ordinals&&p._oldFlags==_oldFlags&&
        p._flags==_flags&&p._committed==_committed&&p._imageCoordinates==_imageCoordinates&&
        p._imageEdges==_imageEdges&&p._imageFlags==_imageFlags&&p._end==_end);
    }
  }
  /// <summary>
  /// Copy of the queue target's references, including each graph's snapshot and receipt. It also
  /// records the work item once AttachWork runs, so every later Require checks that item too.
  /// </summary>
  internal sealed class LightQueueGraphs {
    LightQueueTarget _owner;
    NativeLightQueueGraph _old,_new;
    NativeLightQueueValues _oldSnapshot,_newSnapshot,_values;
    NativeLightQueueReceipt _oldReceipt,_newReceipt,_imageReceipt,_valuesReceipt;
    NativeCurrentLightQueueImage _image;
    NativeStorageBudget.GrowingReservation _payment;
    NativeLightQueueLayout _layout;
    NativeLightQueueLayoutReceipt _layoutReceipt;
    LightQueueContext _context;
    byte[] _intent;
    Transform[] _ancestors;bool[] _active;GameObject _host;
    NativeLightQueueWork _work;
    internal LightQueueGraphs(LightQueueTarget t){
      _owner=t;_old=t._old;_new=t._new;_oldSnapshot=t._old.Snapshot;
      _newSnapshot=t._new.Snapshot;_oldReceipt=t._old.Receipt;
      _newReceipt=t._new.Receipt;_values=t._values;
      _imageReceipt=t._imageReceipt;_valuesReceipt=t._valuesReceipt;
      _image=t._image;_payment=t._payment;_layout=t._layout;
      _layoutReceipt=t._layoutReceipt;_context=t._context;_intent=t._intent;
      _ancestors=t._ancestors;_active=t._active;_host=t._host;
    }
    internal void Require(LightQueueTarget t){
      NativeBoundaryLayout.Need(ReferenceEquals(t,_owner)&&
        ReferenceEquals(t._old,_old)&&ReferenceEquals(t._new,_new)&&
        ReferenceEquals(t._old.Snapshot,_oldSnapshot)&&
        ReferenceEquals(t._new.Snapshot,_newSnapshot)&&
        ReferenceEquals(t._old.Receipt,_oldReceipt)&&
        ReferenceEquals(t._new.Receipt,_newReceipt)&&
        ReferenceEquals(t._values,_values)&&
        ReferenceEquals(t._imageReceipt,_imageReceipt)&&
        ReferenceEquals(t._valuesReceipt,_valuesReceipt)&&
        ReferenceEquals(t._image,_image)&&ReferenceEquals(t._payment,_payment)&&
        ReferenceEquals(t._layout,_layout)&&ReferenceEquals(t._layoutReceipt,_layoutReceipt)&&
        ReferenceEquals(t._context,_context)&&t._intent==_intent&&
        t._ancestors==_ancestors&&t._active==_active&&
        ReferenceEquals(t._host,_host)&&ReferenceEquals(t._work,_work));
    }
    internal void AttachWork(LightQueueTarget t,NativeLightQueueWork work){
      NativeBoundaryLayout.Need(_work==null&&ReferenceEquals(t._work,work));
      _work=work;
    }
    /// <summary>
    /// The configuration is debited before the work check, so each prepaid scan consumes a
    /// configuration credit as well.
    /// </summary>
    internal void BeginCredit(LightQueueTarget t){
      _context.DebitConfiguration();
      NativeBoundaryLayout.Need(_work!=null);
      _work.Begin();Require(t);
    }
  }
  /// <summary>
  /// Writes four lighting settings (global illumination plus sun, underground and torch
  /// attenuation) from the image's facts. _intentMask bits 1, 2, 4 and 8 mark which have been
  /// written.
  /// </summary>
  internal sealed class LightingConfigurationPrepared : IDisposable {
    /// <summary>
    /// Fixed snapshot of the configuration target and its parent's identity, environment and world.
    /// Require fails if any of them have changed.
    /// </summary>
    internal sealed class LightingConfigurationReceipt {
      internal readonly LightingConfigurationPrepared Owner;
      internal readonly NativeCurrentBoundaryPrepared Parent;
      internal readonly NativeLightingConfigurationImage Image;
      internal readonly NativeLightingConfigurationFacts ImageFacts;
      internal readonly NativeLightingConfigurationFacts OldFacts, NewFacts;
      internal readonly NativeStorageBudget.GrowingReservation Payment;
      internal readonly object Identity;
      internal readonly VoxelPlayEnvironment Environment;
      internal readonly WorldDefinition World;
      internal LightingConfigurationReceipt(
          LightingConfigurationPrepared t) {
        Owner = t;Parent = t._parent;Image = t._image;
        ImageFacts = t._image.Facts;
        OldFacts = t._oldFacts;NewFacts = t._newFacts;Payment = t._payment;
        Identity = t._parent._identity;Environment = t._parent._child;
        World = t._parent._world;
      }
      internal void Require(LightingConfigurationPrepared t) {
        NativeBoundaryLayout.Need(
          ReferenceEquals(t, Owner) && ReferenceEquals(t._parent, Parent) &&
          ReferenceEquals(Parent._lightingConfiguration, t) &&
          ReferenceEquals(t._image, Image) &&
          ReferenceEquals(Image.Facts, ImageFacts) &&
          ReferenceEquals(t._oldFacts, OldFacts) &&
          ReferenceEquals(t._newFacts, NewFacts) &&
          ReferenceEquals(t._payment, Payment) &&
          Parent._identity == Identity && Image.Identity == Identity &&
          ReferenceEquals(Parent._child, Environment) &&
          ReferenceEquals(Parent._world, World));
      }
    }
    NativeCurrentBoundaryPrepared _parent;
    NativeLightingConfigurationImage _image;
    NativeLightingConfigurationFacts _oldFacts, _newFacts;
    NativeStorageBudget.GrowingReservation _payment;
    LightingConfigurationReceipt _originals;
    int _intentMask;bool _staged,_released,_closed;
    NativeWorkerRetirementProof _proof;
    int _credits;bool _admitted;
    readonly int _thread=Thread.CurrentThread.ManagedThreadId;
    LightingConfigurationPrepared(
      NativeCurrentBoundaryPrepared parent,
      NativeStorageBudget.GrowingReservation payment) {
      _parent=parent;_payment=payment;
      _image=parent._image._lightingConfiguration;
    }
    /// <summary>
    /// The two types must declare exactly 24 fields, giving 2*16 + 8*24 = 224 bytes. Static fields
    /// are included in the count.
    /// </summary>
    internal static void Qualify() {
      int tuple = 0; long bytes = 0;
      foreach (Type type in new[] {
        typeof(LightingConfigurationPrepared),
        typeof(LightingConfigurationReceipt)}) {
        var fs = type.GetFields(BindingFlags.Instance|BindingFlags.Public|
          BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly);
        try {
          tuple += fs.Length; bytes += 16 + 8L * fs.Length;
          foreach (var f in fs)
            if (f.GetType().FullName != "System.Reflection.RuntimeFieldInfo" ||
                f.Name.Length > 64 || f.FieldType.IsPointer ||
                (f.FieldType.IsValueType && f.FieldType != typeof(bool) &&
                 f.FieldType != typeof(int) && f.FieldType != typeof(long)))
              throw new NotSupportedException("Configuration target field profile changed.");
        } finally { System.Array.Clear(fs, 0, fs.Length); }
      }
      if (tuple != 24 || bytes != 224)
        throw new NotSupportedException("Configuration target exact metadata changed.");
    }
    /// <summary>
    /// Reserves 28800 bytes first. Old facts are read from the live environment and new facts
    /// copied from the image. The receipt is taken last, so RequireBody checks the finished
    /// snapshot.
    /// </summary>
    internal static void Attach(NativeCurrentBoundaryPrepared parent) {
      var p = parent._budget.ReserveGrowing(28800L);
      try {
        Qualify();
        parent._lightingConfiguration = new LightingConfigurationPrepared(parent,p);
        p = null;
        var t = parent._lightingConfiguration;
        t._oldFacts = new NativeLightingConfigurationFacts(parent._child);
        t._newFacts = new NativeLightingConfigurationFacts(t._image.Facts);
        t._originals = new LightingConfigurationReceipt(t);
        t.RequireBody();
      } catch {
        try{if(p!=null)p.Dispose();}catch{throw new NativeModelCaptureCleanupFailure(p);}
        throw;
      }
    }
    internal void RequireImage(NativeLightingConfigurationImage image) {
      NativeBoundaryLayout.Need(ReferenceEquals(image, _image) &&_originals!=null);
      _originals.Require(this);image.Check();
    }
    /// <summary>
    /// Allowed once, with a positive count, after staging.
    /// </summary>
    internal void Admit(int credits) {
      NativeBoundaryLayout.Need(!_admitted && credits > 0 && _staged);
      _admitted = true; _credits = credits;
    }
    internal void Debit() {
      NativeBoundaryLayout.Need(_admitted && _credits > 0); _credits--;
    }
    /// <summary>
    /// Each live setting must equal the new fact if its intent bit is set, and the old fact
    /// otherwise. For example, after bits 1 and 2 only, GI and sun must hold new values and
    /// underground and torch old ones.
    /// </summary>
    internal void RequireBody() {
      NativeBoundaryLayout.Need(!_closed && !_released && _thread == Thread.CurrentThread.ManagedThreadId && _originals != null);
      _originals.Require(this); _payment.RequireTransferOwner(_image.Budget); _image.Check();
      NativeBoundaryLayout.Need(_newFacts.Same(_image.Facts));
      VoxelPlayEnvironment child = _originals.Environment;
      WorldDefinition world = _originals.World;
      NativeBoundaryLayout.Need(child != null && world != null &&
        ReferenceEquals(child.world, world) &&
        child.applicationIsPlaying == _newFacts.Playing &&
        NativeLightingConfigurationLayout.Effective(_newFacts.EditorRole, _newFacts.Playing,_newFacts.GI) ==
        NativeLightingConfigurationLayout.Effective(NativeLightingConfigurationLayout.EditorRole,child.applicationIsPlaying,_newFacts.GI));
      NativeBoundaryLayout.Need(child.globalIllumination == (((_intentMask & 1) != 0) ? _newFacts.GI : _oldFacts.GI) &&
        world.lightSunAttenuation == (((_intentMask & 2) != 0) ? _newFacts.Sun : _oldFacts.Sun) &&
        world.lightSunAttenUnderground == (((_intentMask & 4) != 0) ? _newFacts.Underground : _oldFacts.Underground) &&
        world.lightTorchAttenuation == (((_intentMask & 8) != 0) ? _newFacts.Torch : _oldFacts.Torch));
    }
    /// <summary>
    /// Requires nothing written yet, the body consistent, and the queue context matching this
    /// configuration.
    /// </summary>
    internal void PreflightStage() {
      NativeBoundaryLayout.Need(!_staged && _intentMask == 0);
      RequireBody();_parent._lightQueues.RequireConfigurationContext(this);
    }
    /// <summary>
    /// Each bit is set before its write, so a throw between steps leaves RequireBody expecting the
    /// value being written.
    /// </summary>
    internal void Stage() {
      PreflightStage();
      VoxelPlayEnvironment child = _originals.Environment; WorldDefinition world = _originals.World;
      _intentMask |= 1; child.globalIllumination = _newFacts.GI;
      _intentMask |= 2; world.lightSunAttenuation = _newFacts.Sun;
      _intentMask |= 4; world.lightSunAttenUnderground = _newFacts.Underground;
      _intentMask |= 8; world.lightTorchAttenuation = _newFacts.Torch;
      _staged = true; RequireBody();
    }
    /// <summary>
    /// If _originals is already gone, this only repeats queue retirement with the same proof.
    /// Otherwise the proof must clear the environment and world, and the queue refund sentinel must
    /// hold.
    /// </summary>
    internal void Retire(NativeWorkerRetirementProof proof) {
      NativeBoundaryLayout.Need(proof != null && (_proof == null || ReferenceEquals(_proof, proof)));
      if (_originals == null) {
        NativeBoundaryLayout.Need(_released && ReferenceEquals(_proof, proof) && _parent._lightQueues != null);
        _parent._lightQueues.Retire(proof);return;
      }
      proof.RequireRetired(_originals.Environment);
      NativeBoundaryLayout.Need(_originals.Environment == null && _originals.World == null);
      _parent._lightQueues?.RequireRefundSentinel();
      _proof = proof; _released = true;
    }
    /// <summary>
    /// Disposal is refused while any setting is written but not released. After release, queue
    /// retirement and the refund sentinel are re-checked before the payment is refunded.
    /// </summary>
    public void Dispose() {
      NativeBoundaryLayout.Need(_thread == Thread.CurrentThread.ManagedThreadId && (_intentMask == 0 || _released));
      if (_released) {
        NativeBoundaryLayout.Need(_parent._lightQueues != null);
        _parent._lightQueues.Retire(_proof);
        _parent._lightQueues.RequireRefundSentinel();
        if (_originals != null) {
          _proof.RequireRetired(_originals.Environment);
          NativeBoundaryLayout.Need(_originals.Environment == null && _originals.World == null);
        }
      }
      _originals = null;_oldFacts = _newFacts = null;_image = null;
      if (_payment != null) { _payment.Dispose(); _payment = null; }
      _closed = true;
    }
    /// <summary>
    /// Called by the parent after it disposes this object, to drop the remaining references
    /// including the parent.
    /// </summary>
    internal void Finish() {
      _originals = null;_oldFacts = _newFacts = null;_image = null;_parent = null;_proof = null;
    }
  }
}
}
