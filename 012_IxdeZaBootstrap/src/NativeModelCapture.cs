/*
 * Builds and checks the bookkeeping for capturing VoxelPlay light sources into native storage, for
 * a prepared recovery destination, and for a portable READY write envelope. A receipt freezes
 * every reference held by a light-source input source, so later calls can prove nothing was
 * swapped. A passive loan holds that source, its receipt and a growing budget reservation, and
 * each RequireCurrent spends one credit of a work buffer sized from the same budget before
 * rescanning. The destination journal is tied to its creating thread and to at most one aggregate
 * owner, which must be aborted before disposal. The envelope checks its array lengths against its
 * header, resolves coordinates to aliases and compares two envelopes field by field.
 */
using System;using System.Collections.Generic;using System.IO;using System.Reflection;using System.Runtime.InteropServices;
using System.Security.Cryptography;using System.Text;using System.Threading;using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;using VoxelPlay;using E=VoxelPlay.VoxelPlayEnvironment;
using K=IxdeZa.Core.Kernel;
namespace IxdeZa.Bootstrap{
 /// <summary>
 /// Immutable record of every reference an input source held when the receipt was made; Require
 /// later proves the source still holds exactly those references.
 /// </summary>
 internal sealed class NativeLightSourceReceipt{
  internal readonly LightSource[][] OriginalBackings;internal readonly LightSource[][] OriginalSnapshots;
  internal readonly NativeLightSourceInputSource Source;internal readonly VoxelPlayEnvironment Environment;internal readonly WorldDefinition World;
  internal readonly IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget Budget;internal readonly IxdeZa.Integrations.VoxelPlay4.NativeDeadline Deadline;
  internal readonly long End;internal readonly object Identity;internal readonly IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation Payment;
  internal readonly VoxelChunk[] Members;internal readonly Vector3d[] Positions;internal readonly Voxel[][] Buffers;
  internal readonly int[] Indices;internal readonly VoxelChunk[] Pool;internal readonly Dictionary<long,CachedChunk> Cache;internal readonly CachedChunk[] Rows;
  internal readonly FieldInfo PoolFI;internal readonly FieldInfo CacheFI;internal readonly List<LightSource>[] Roots;
  internal readonly List<LightSource>[] UniqueLists;
  internal readonly int[] MemberListOrdinals;
  internal readonly LightSource[][] Backings;
  internal readonly LightSource[][] BackingSnapshots;
  internal readonly int[] ListBackingOrdinals;
  internal readonly int[] Counts;
  internal readonly int[] Versions;
  internal readonly LightSource[] Sources;internal readonly NativeLightSourceValue[] Values;
  internal readonly FieldInfo ItemsFI,SizeFI,VersionFI,LastDistanceFI,ComputedDistanceFI,LoadIndexFI;
  /// <summary>
  /// Registers itself as both the current and the original receipt on the source, so Require can
  /// also detect a source that was handed to a different receipt.
  /// </summary>
  internal NativeLightSourceReceipt(NativeLightSourceInputSource s){Source=s;s.Receipt=s.OriginalReceipt=this;
   Environment=s.Environment;World=s.World;Budget=s.Budget;Deadline=s.Deadline;End=s.End;Identity=s.Identity;Payment=s.Payment;Members=s.Members;
   Positions=s.Positions;Buffers=s.Buffers;Indices=s.Indices;Pool=s.Pool;Cache=s.Cache;Rows=s.Rows;PoolFI=s.PoolFI;CacheFI=s.CacheFI;Roots=s.Roots;
   UniqueLists=s.UniqueLists;MemberListOrdinals=s.MemberListOrdinals;Backings=s.Backings;BackingSnapshots=s.BackingSnapshots;ListBackingOrdinals=s.ListBackingOrdinals;
   Counts=s.Counts;Versions=s.Versions;Sources=s.Sources;Values=s.Values;ItemsFI=s.ItemsFI;
   SizeFI=s.SizeFI;VersionFI=s.VersionFI;LastDistanceFI=s.LastDistanceFI;ComputedDistanceFI=s.ComputedDistanceFI;LoadIndexFI=s.LoadIndexFI;
   // Shallow clones of the outer arrays: they keep the identity of each inner array, so replacing
   // an element of s.Backings or s.BackingSnapshots is caught later even though the outer array
   // reference stays the same.
   OriginalBackings=(LightSource[][])s.Backings.Clone();OriginalSnapshots=(LightSource[][])s.BackingSnapshots.Clone();}
  /// <summary>
  /// Fails through Need on the first mismatch; all comparisons are by reference, including the ==
  /// tests on arrays and the object-typed Identity.
  /// </summary>
  internal void Require(NativeLightSourceInputSource s){
   NativeLightSourceInputSource.Need(object.ReferenceEquals(s,Source)&&object.ReferenceEquals(s.Receipt,this)&&object.ReferenceEquals(s.OriginalReceipt,this)&&object.ReferenceEquals(s.Environment,Environment)&&object.ReferenceEquals(s.World,World)&&object.ReferenceEquals(s.Budget,Budget)&&object.ReferenceEquals(s.Deadline,Deadline)
    &&s.End==End&&s.Identity==Identity&&object.ReferenceEquals(s.Payment,Payment)&&s.Members==Members&&s.Positions==Positions&&s.Buffers==Buffers
    &&s.Indices==Indices&&s.Pool==Pool&&object.ReferenceEquals(s.Cache,Cache)&&s.Rows==Rows&&object.ReferenceEquals(s.PoolFI,PoolFI)&&object.ReferenceEquals(s.CacheFI,CacheFI)
    &&s.Roots==Roots&&s.UniqueLists==UniqueLists&&s.MemberListOrdinals==MemberListOrdinals&&s.Backings==Backings&&s.BackingSnapshots==BackingSnapshots&&s.ListBackingOrdinals==ListBackingOrdinals&&s.Counts==Counts&&s.Versions==Versions&&s.Sources==Sources&&s.Values==Values
    &&object.ReferenceEquals(s.ItemsFI,ItemsFI)&&object.ReferenceEquals(s.SizeFI,SizeFI)&&object.ReferenceEquals(s.VersionFI,VersionFI)&&object.ReferenceEquals(s.LastDistanceFI,LastDistanceFI)
    &&object.ReferenceEquals(s.ComputedDistanceFI,ComputedDistanceFI)&&object.ReferenceEquals(s.LoadIndexFI,LoadIndexFI));
   // The length check comes first so that the indexed loop below cannot run past the end of the
   // source's arrays.
   NativeLightSourceInputSource.Need(s.Backings.Length==OriginalBackings.Length&&s.BackingSnapshots.Length==OriginalSnapshots.Length);
   for(int i=0;i<OriginalBackings.Length;i++)NativeLightSourceInputSource.Need(object.ReferenceEquals(s.Backings[i],OriginalBackings[i])&&object.ReferenceEquals(s.BackingSnapshots[i],OriginalSnapshots[i]));}}
 /// <summary>
 /// A single loan of an input source on one thread; the constructor raises source.Loans and Dispose
 /// lowers it once, so Loans counts live passives.
 /// </summary>
 internal sealed class NativeLightSourcePassive:IDisposable{
  private NativeLightSourceInputSource _source;private NativeLightSourceReceipt _receipt;private NativeLightSourceWork _work;
  private IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation _payment;
  private bool _closed;private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
  private NativeLightSourceInputSource _originalSource;private NativeLightSourceReceipt _originalReceipt;private NativeLightSourceWork _originalWork;
  private IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation _originalPayment;
  /// <summary>
  /// The current and original copies of each field start out equal; RequireCurrent checks that they
  /// still match by reference.
  /// </summary>
  internal NativeLightSourcePassive(NativeLightSourceInputSource source,NativeLightSourceReceipt receipt,IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation payment){_source=_originalSource=source;_receipt=_originalReceipt=receipt;_payment=_originalPayment=payment;source.Loans++;}
  /// <summary>
  /// Must run before RequireCurrent, which needs the work; credits is the number of RequireCurrent
  /// calls that work can serve.
  /// </summary>
  internal void Prepare(int credits){_work=_originalWork=NativeLightSourceWork.Create(_originalReceipt.Budget,credits,_originalReceipt.UniqueLists.Length,_originalReceipt.Sources.Length);}
  /// <summary>
  /// Begin runs before the identity check, so every call spends one credit and resets the work
  /// window before the comparison and the Scan.
  /// </summary>
  internal void RequireCurrent(){NativeLightSourceInputSource.Need(_originalWork!=null);
   _originalWork.Begin();
   NativeLightSourceInputSource.Need(!_closed&&_thread==Thread.CurrentThread.ManagedThreadId&&object.ReferenceEquals(_source,_originalSource)&&object.ReferenceEquals(_receipt,_originalReceipt)&&object.ReferenceEquals(_work,_originalWork)&&object.ReferenceEquals(_payment,_originalPayment));
   _originalSource.Scan(_originalReceipt,_originalWork);}
  /// <summary>
  /// Only the creating thread may dispose; a second Dispose returns early because of _closed.
  /// </summary>
  public void Dispose(){
   NativeLightSourceInputSource.Need(_thread==Thread.CurrentThread.ManagedThreadId);if(_closed)return;
   // Disposal order is work, then payment, then the loan count, and each field is cleared once it
   // has been released.
   if(_originalWork!=null){_originalWork.Dispose();_originalWork=null;}
   _work=null;_receipt=_originalReceipt=null;_source=null;
   if(_originalPayment!=null){_originalPayment.Dispose();_originalPayment=null;}
   _payment=null;
   if(_originalSource!=null){_originalSource.Loans--;_originalSource=null;}_closed=true;}}
 /// <summary>
 /// A slotted object buffer backed by a budget reservation: each Begin opens the next fixed-width
 /// window, and Keep fills that window in order.
 /// </summary>
 internal sealed class NativeLightSourceWork:IDisposable{
  private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
  private IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget _budget;
 private IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation _payment;
  /// <summary>
  /// _width is the number of slots per credit; _cursor and _end bound the window opened by the
  /// latest Begin.
  /// </summary>
  private object[] _boxes;private int _cursor,_end,_credits,_width;
  /// <summary>
  /// Only credits is checked to be at least 1; lists or sources of zero still give a window of
  /// width 1.
  /// </summary>
  internal static NativeLightSourceWork Create(IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget budget,int credits,int lists,int sources){if(credits<1||lists<0||sources<0)throw new ArgumentOutOfRangeException("credits");
   // Per credit the width is 1+2*lists+6*sources, so lists=2, sources=3 gives 23 slots, and 4
   // credits give 92. hitBlock adds 16 bytes to the VoxelHitInfo size and rounds up to a multiple
   // of 8; checked arithmetic turns any overflow into an exception.
   int width=checked(1+2*lists+6*sources),height=checked(width*credits);long hitSize=Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<VoxelPlay.VoxelHitInfo>(),hitBlock=checked(16L+hitSize+7L)&~7L;long packet=checked(32L+64L*lists+sources*(2L*hitBlock+128L));
   // One growing reservation covers a fixed 368 bytes, the slot table and one packet per credit,
   // and is taken before any object is allocated.
   IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation payment=budget.ReserveGrowing(checked(368L+NativeLightSourceInputSource.A(8,height)+packet*credits));NativeLightSourceWork value=null;
   // Setting payment to null once value owns it means the catch disposes exactly one owner: the
   // work if it was built, otherwise the bare reservation. If that cleanup throws, the owner
   // travels in NativeModelCaptureCleanupFailure.
   try{value=new NativeLightSourceWork{_budget=budget,_payment=payment,_credits=credits,_width=width};payment=null;value._boxes=new object[height];return value;}catch{IDisposable transfer=(IDisposable)value??payment;try{if(transfer!=null)transfer.Dispose();}catch{throw new NativeModelCaptureCleanupFailure(transfer);}throw;}}
  /// <summary>
  /// Windows are handed out front to back. With 92 slots, width 23 and 4 credits, the first call
  /// leaves 3 credits and opens [0,23), and the next opens [23,46). The call fails once credits
  /// reach zero.
  /// </summary>
  internal void Begin(){NativeLightSourceInputSource.Need(_thread==Thread.CurrentThread.ManagedThreadId&&_boxes!=null&&_credits>0);_credits--;_cursor=checked(_boxes.Length-(_credits+1)*_width);_end=checked(_cursor+_width);_payment.RequireTransferOwner(_budget);}
  /// <summary>
  /// Throws through Need once the current window is full or the work has been disposed.
  /// </summary>
  internal void Keep(object value){NativeLightSourceInputSource.Need(_boxes!=null&&_cursor<_end);_boxes[_cursor++]=value;}
  /// <summary>
  /// Restricted to the creating thread. Repeating it is harmless because the payment is cleared
  /// after its first disposal.
  /// </summary>
  public void Dispose(){NativeLightSourceInputSource.Need(_thread==Thread.CurrentThread.ManagedThreadId);_boxes=null;
   if(_payment!=null){_payment.Dispose();_payment=null;}
   _budget=null;}}
 /// <summary>
 /// Disposes up to three owners in order. Each field is cleared only after its Dispose returns, so
 /// if one throws, that owner and the later ones stay set for another attempt.
 /// </summary>
 internal sealed class NativeModelCaptureCleanup:IDisposable{private IDisposable _first,_second,_third;internal NativeModelCaptureCleanup(IDisposable first,IDisposable second=null,IDisposable third=null){_first=first;_second=second;_third=third;}public void Dispose(){if(_first!=null){_first.Dispose();_first=null;}if(_second!=null){_second.Dispose();_second=null;}if(_third!=null){_third.Dispose();_third=null;}}}
 /// <summary>
 /// Carries the owner whose cleanup threw, so the caller still holds the reservation it could not
 /// release.
 /// </summary>
 internal sealed class NativeModelCaptureCleanupFailure:InvalidOperationException{internal readonly IDisposable CleanupOwner;internal NativeModelCaptureCleanupFailure(IDisposable owner):base("Model factory retains its exact nested paid cleanup ownership."){CleanupOwner=owner;}}
 /// <summary>
 /// Captures the witness at construction, so later changes to the value's Witness do not change
 /// this record.
 /// </summary>
 internal sealed class NativeTargetDerivedGrowthFacts{internal readonly NativeDerivedGrowthValue Identity;internal readonly NativeDerivedGrowthWitness Witness;internal NativeTargetDerivedGrowthFacts(NativeDerivedGrowthValue value){Identity=value;Witness=value.Witness;}}
 /// <summary>
 /// Binds one acceptance journal, replay candidate, source, selection and recovery transfer to its
 /// creating thread and a fixed transaction floor, with optional enrollment of one aggregate owner.
 /// </summary>
 internal sealed class NativePreparedDestinationJournal:IDisposable{
  private NativeAcceptanceJournal _journal;private NativeRecoveryReplayCandidate _candidate;private NativeRecoverySource _source;private NativeResolvedReplayPlan _selection;
  private NativeAcceptanceJournal.RecoveryTransfer _transfer;private readonly ulong _floor;private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
  /// <summary>
  /// The enrolled flags record which half of an aggregate enrollment succeeded, so AbortAggregate
  /// undoes only those halves.
  /// </summary>
  private object _aggregateOwner;private NativeRevisionRecoveryRestore _aggregateRevision;private bool _aggregateTransferEnrolled,_aggregateJournalEnrolled,_aggregateAborting;
  private bool _disposeStarted,_disposing,_transferClaimReleased;
  /// <summary>
  /// A null owner never counts as enrolled, even when no owner is set.
  /// </summary>
  internal bool HasAggregateEnrollment(object owner){RequireThread();return owner!=null&&object.ReferenceEquals(owner,_aggregateOwner);}
  internal void EnrollAggregate(object owner,NativeRevisionRecoveryRestore revision){RequireLive();if(owner==null)throw new ArgumentNullException("owner");
   if(_aggregateOwner!=null)throw new InvalidOperationException("Destination already has an aggregate owner.");
   RequireRevisionStagedBackendContext(_candidate,_source,_selection,revision,_floor);
   // The transfer is enrolled before the journal. If the journal enrollment throws,
   // _aggregateOwner and the transfer flag are already set, so AbortAggregate must still be
   // called.
   _aggregateOwner=owner;_aggregateRevision=revision;_transfer.EnrollAggregate(owner,this,_journal);_aggregateTransferEnrolled=true;_journal.EnrollPreparedAggregate(owner);_aggregateJournalEnrolled=true;}
  internal void ValidateAggregate(object owner){RequireLive();RequireAggregateOwner(owner);if(_aggregateAborting||!_aggregateTransferEnrolled||!_aggregateJournalEnrolled)throw new InvalidOperationException("Destination aggregate enrollment is incomplete or aborting.");
   // Journal and transfer validation run both before and after the staged-context check, so a
   // change made while that check runs is also caught.
   _journal.ValidatePreparedAggregate(owner);_transfer.ValidateAggregate(owner,this);RequireRevisionStagedBackendContext(_candidate,_source,_selection,_aggregateRevision,_floor);_journal.ValidatePreparedAggregate(owner);_transfer.ValidateAggregate(owner,this);}
  internal void RetainAggregate(object owner){ValidateAggregate(owner);_transfer.RetainAggregate(owner,this,_journal);}
  /// <summary>
  /// After disposal or a terminal discard, the journal is null and dispose has started, so the call
  /// returns without doing anything.
  /// </summary>
  internal void CleanupRetainedAggregate(object owner){RequireThread();if(_journal==null&&_disposeStarted)return;RequireAggregateOwner(owner);_transfer.CleanupAggregate(owner,this);}
  internal void DiscardRetainedAggregate(object owner){RequireThread();if(_journal==null&&_disposeStarted)return;RequireAggregateOwner(owner);_transfer.DiscardRetainedDestination(owner,this);}
  /// <summary>
  /// Once the transfer confirms the terminal discard, every reference is dropped and the claim is
  /// marked released. A later Dispose then finds no journal and returns at once.
  /// </summary>
  internal void CompleteTerminalDiscard(object owner,NativeAcceptanceJournal.RecoveryTransfer transfer){RequireAggregateOwner(owner);if(!object.ReferenceEquals(transfer,_transfer))throw new InvalidOperationException("Terminal discard belongs to another transfer.");transfer.RequireCompletedTerminalJournalDiscard(owner,this,_journal);_disposeStarted=true;_transferClaimReleased=true;_journal=null;_transfer=null;_candidate=null;_source=null;_selection=null;_aggregateRevision=null;_aggregateOwner=null;_aggregateTransferEnrolled=false;_aggregateJournalEnrolled=false;}
  private void RequireThread(){if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("Destination journal belongs to its source root.");}
  private void RequireAggregateOwner(object owner){RequireThread();if(owner==null||!object.ReferenceEquals(owner,_aggregateOwner))throw new InvalidOperationException("Destination belongs to another exact aggregate owner.");}
  /// <summary>
  /// The _aggregateAborting flag rejects a nested abort; the finally block resets it even when an
  /// undo step throws.
  /// </summary>
  internal void AbortAggregate(object owner){RequireAggregateOwner(owner);if(_aggregateAborting)throw new InvalidOperationException("Destination aggregate abort is reentrant.");_aggregateAborting=true;
   // Each flag is cleared only after its undo succeeds. If the transfer abort throws, the owner
   // stays set and Dispose keeps refusing.
   try{if(_aggregateTransferEnrolled){_transfer.AbortAggregate(owner,this);_aggregateTransferEnrolled=false;}
    if(_aggregateJournalEnrolled){_journal.AbortPreparedAggregate(owner);_aggregateJournalEnrolled=false;}
    _aggregateRevision=null;_aggregateOwner=null;}finally{_aggregateAborting=false;}}
  internal NativePreparedDestinationJournal(NativeAcceptanceJournal journal,NativeRecoveryReplayCandidate candidate,NativeRecoverySource source,NativeResolvedReplayPlan selection,NativeAcceptanceJournal.RecoveryTransfer transfer,ulong floor){_journal=journal;_candidate=candidate;_source=source;_selection=selection;_transfer=transfer;_floor=floor;}
  /// <summary>
  /// Always false for this type.
  /// </summary>
  public bool IsReady{get{return false;}}
  public ulong RootTransactionFloor{get{RequireLive();return _floor;}}
  public NativeAcceptedState CaptureState(){RequireLive();return _journal.CaptureAcceptedState();}
  /// <summary>
  /// Checks the transfer claim first, then the candidate against the stored source, selection,
  /// transfer, recovery baseline and floor, then the transfer's own restore checks.
  /// </summary>
  public void ValidateBeforeRestore(){RequireLive();_transfer.RequirePreparedClaim(this);_candidate.RequirePreparedDestination(_source,_selection,_transfer,_journal.RecoveryBaseline,_floor);_transfer.ValidateBeforeRestore();}
  internal NativeAcceptanceJournal RequireBackendContext(NativeRecoveryReplayCandidate candidate,NativeRecoverySource source,NativeResolvedReplayPlan selection){RequireLive();if(!object.ReferenceEquals(candidate,_candidate)||!object.ReferenceEquals(source,_source)||!object.ReferenceEquals(selection,_selection))throw new InvalidOperationException("Recovered proxy requires its exact candidate/source/selection destination.");ValidateBeforeRestore();return _journal;}
  internal void RequireCurrentBackendClaim(NativeRecoveryReplayCandidate candidate,NativeRecoverySource source,NativeResolvedReplayPlan selection){RequireLive();if(!object.ReferenceEquals(candidate,_candidate)||!object.ReferenceEquals(source,_source)||!object.ReferenceEquals(selection,_selection))throw new InvalidOperationException("Recovered proxy destination claim changed.");_transfer.RequirePreparedClaim(this);}
  /// <summary>
  /// All three floors (the stored one, the selection's and the transfer's) must equal the given
  /// floor. EnrollAggregate and ValidateAggregate pass the stored floor here.
  /// </summary>
  internal NativeAcceptanceJournal RequireRevisionStagedBackendContext(NativeRecoveryReplayCandidate candidate,NativeRecoverySource source,NativeResolvedReplayPlan selection,NativeRevisionRecoveryRestore restore,ulong floor){RequireCurrentBackendClaim(candidate,source,selection);_transfer.ValidateRevisionStaged(restore);if(_floor!=floor||selection.RootTransactionFloor!=floor||_transfer.RootTransactionFloor!=floor)throw new InvalidOperationException("Staged destination lost its exact logical transaction floor.");return _journal;}
  /// <summary>
  /// The thread is checked before liveness, so a call from another thread gets
  /// InvalidOperationException even after disposal.
  /// </summary>
  private void RequireLive(){if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("Destination journal preparation belongs to its source root.");
   if(_journal==null||_disposeStarted)throw new ObjectDisposedException("NativePreparedDestinationJournal");}
  public void Dispose(){if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("Destination journal disposal belongs to its source root.");
   if(_aggregateOwner!=null)throw new InvalidOperationException("Destination disposal requires aggregate abort first.");
   // If an earlier discard threw, _journal is still set, so a later Dispose tries the discard
   // again. The _disposing flag only blocks reentry from inside the same call.
   NativeAcceptanceJournal journal=_journal;if(journal==null)return;if(_disposing)throw new InvalidOperationException("Destination cleanup is reentrant.");_disposing=true;_disposeStarted=true;
   // _transferClaimReleased is set before the discard runs, so a retry after a failed discard does
   // not end the transfer claim a second time.
   try{if(!_transferClaimReleased){_transfer?.EndPreparedDestination(this);_transferClaimReleased=true;}journal.DiscardPreparedDestination();
    _journal=null;_transfer=null;_candidate=null;_source=null;_selection=null;}finally{_disposing=false;}}}
 internal struct NativeReadyHeader{internal int Version,SelectedAlias,H,L,A,U,K,ReadyRoot,CreateRoot;internal long SelectedHash;
  /// <summary>
  /// Equal only when all ten fields match.
  /// </summary>
  internal bool Same(NativeReadyHeader b){return Version==b.Version&&SelectedAlias==b.SelectedAlias&&H==b.H&&L==b.L&&A==b.A&&U==b.U&&K==b.K&&ReadyRoot==b.ReadyRoot&&CreateRoot==b.CreateRoot&&SelectedHash==b.SelectedHash;}}
 internal struct NativeReadySkip{internal long Hash;internal int Outcome,ListCount,Alias,PoolIndex,Reserved;
  /// <summary>
  /// Equal only when all six fields match.
  /// </summary>
  internal bool Same(NativeReadySkip b){return Hash==b.Hash&&Outcome==b.Outcome&&ListCount==b.ListCount&&Alias==b.Alias&&PoolIndex==b.PoolIndex&&Reserved==b.Reserved;}}
 internal sealed class NativeReadyWriteEnvelope{internal NativeReadyHeader Header;internal NativeReadySkip[] Skip;internal NativeDeferredWriteRow[] Rows;
  internal NativeReadyCell[] Cells;internal NativeReadyMetadata[] Metadata;internal NativeReadyBinding[] Bindings;internal string[] Keys;
  /// <summary>
  /// A null envelope passes without checks. The cell count is 2*L in checked arithmetic, and an
  /// overflow is rethrown as the same InvalidOperationException type that Need throws.
  /// </summary>
  internal static void RequireShape(NativeReadyWriteEnvelope e,int aliases){if(e==null)return;int l;try{l=checked(2*e.Header.L);}catch(OverflowException error){throw new InvalidOperationException("READY write read authority: shape length overflow",error);}NativeReadyHeader h=e.Header;
   // Example: L=200 needs 400 cells and min(256,400)=256 metadata rows, and L=50 needs 100 of
   // each. The alias count must be between 1 and 256, and ReadyRoot may be as low as -2.
   Need(h.Version==1&&h.H>0&&h.L>0&&h.K>0&&aliases>0&&aliases<=256&&h.SelectedAlias>=0&&h.SelectedAlias<aliases&&h.ReadyRoot>=-2&&h.ReadyRoot<aliases&&e.Skip!=null&&e.Skip.Length==h.H&&e.Rows!=null&&e.Rows.Length==h.L&&e.Cells!=null&&e.Cells.Length==l&&e.Metadata!=null&&e.Metadata.Length==Math.Min(256,l)&&e.Bindings!=null&&e.Bindings.Length==h.K&&e.Keys!=null&&e.Keys.Length==h.K&&h.A>=0&&h.A<=l&&h.U>=0&&h.U<=e.Metadata.Length,"shape header/array length mismatch");}
  /// <summary>
  /// Returns the one alias among the first U metadata rows whose fact position matches the
  /// coordinate. An origin of 1 must land on the selected alias, and an origin of 2 must land on a
  /// different one.
  /// </summary>
  internal int ResolveDeclaredAlias(NativeTreeChunkFact[] facts,K.ChunkCoord coordinate,int origin){
   Need(Header.Version==1&&(origin==1||origin==2)&&facts!=null&&facts.Length>0&&facts.Length<=256&&Metadata!=null&&Header.U>=0&&Header.U<=Metadata.Length&&Header.U<=256&&Header.SelectedAlias>=0&&Header.SelectedAlias<facts.Length,"declared coordinate/Origin shape invalid");
   int matches=0,selected=-1;
   // Each row's alias is checked against facts before it is used, so a bad alias throws instead of
   // indexing out of range.
   for(int row=0;row<Header.U;row++){int a=Metadata[row].Alias;Need(a>=0&&a<facts.Length,"declared coordinate/Origin alias out of range");int x,y,z;NativeTreeRingLayout.Coordinates(facts[a].Position,out x,out y,out z);
    if(coordinate.X==x&&coordinate.Y==y&&coordinate.Z==z){matches++;selected=a;}}
   // A row repeated under the same alias counts twice, so duplicates fail just like a missing
   // coordinate.
   Need(matches==1&&(origin==1?selected==Header.SelectedAlias:selected!=Header.SelectedAlias),"declared coordinate/Origin is absent, duplicated or weaker than selected root");
   return selected;}
  /// <summary>
  /// Rounds up to a multiple of 8: 13 becomes 16, and 16 stays 16.
  /// </summary>
  internal static long Align(long value){return checked(value+7L)&~7L;}
  /// <summary>
  /// Sums fixed and per-item byte sizes with q added at the end; for example h=1, l=2, bindings=1
  /// and q=0 give 592.
  /// </summary>
  internal static long Variable(int h,int l,int bindings,long q){return checked(192L+32L*h+20L*l+48L*(2L*l)+24L*Math.Min(256L,2L*l)+32L*bindings+8L*bindings+q);}
  /// <summary>
  /// Smooth is true for any mode other than Disabled, and Valid is always set, so a default-valued
  /// facts struct never equals captured facts.
  /// </summary>
  internal static NativeReadyWriteDefinitionFacts Facts(VoxelDefinition d){return new NativeReadyWriteDefinitionFacts{Index=d.index,Render=(int)d.renderType,Opaque=d.opaque,Height=d.height,Light=d.lightIntensity,AllowsRotation=d.allowsTextureRotation,UsesMicro=d.usesMicroVoxels,Smooth=d.smoothGeometry!=SmoothGeometryMode.Disabled,Valid=true};}
  internal static bool SameFacts(NativeReadyWriteDefinitionFacts a,NativeReadyWriteDefinitionFacts b,bool index=true){return (!index||a.Index==b.Index)&&a.Render==b.Render&&a.Opaque==b.Opaque&&a.Height==b.Height&&a.Light==b.Light&&a.AllowsRotation==b.AllowsRotation&&a.UsesMicro==b.UsesMicro&&a.Smooth==b.Smooth&&a.Valid==b.Valid;}
  internal static bool SameMeta(NativeReadyWriteMetadata a,NativeReadyWriteMetadata b){return a.Alias==b.Alias&&a.Modified==b.Modified&&a.AllowTrees==b.AllowTrees&&a.Above==b.Above&&a.Rebuild==b.Rebuild;}
  internal static NativeReadyWriteMetadata Meta(VoxelChunk c,int alias){return new NativeReadyWriteMetadata{Alias=alias,Modified=c.modified,AllowTrees=c.allowTrees,Above=c.isAboveSurface,Rebuild=c.needsLightmapRebuild};}
  /// <summary>
  /// Indexes 0 and 2 map to the literal keys -1 and -3 without a search. Other indexes are found by
  /// a linear search through the K bindings, or through target when it is given, and the clock is
  /// checked on each step.
  /// </summary>
  internal int Key(int index,VoxelDefinition[] target=null,NativeTreeModelImage clock=null){if(index==0||index==2)return -1-index;for(int i=0;i<Header.K;i++){if(clock!=null)clock.Check(false);if((target==null?Bindings[i].Facts.Index:target[i].index)==index)return i;}throw new InvalidOperationException("READY nonliteral cell has no admitted stable binding.");}
  /// <summary>
  /// Compares the headers and every array length first, so the element loops below can index both
  /// envelopes alike; clock must not be null.
  /// </summary>
  internal void RequireSame(NativeReadyWriteEnvelope b,NativeTreeModelImage clock){Need(b!=null&&Header.Same(b.Header)&&Skip.Length==b.Skip.Length&&Rows.Length==b.Rows.Length&&Cells.Length==b.Cells.Length&&Metadata.Length==b.Metadata.Length&&Bindings.Length==b.Bindings.Length&&Keys.Length==b.Keys.Length,"portable shape/header changed");
   // The clock is checked on every element, so a long comparison can be stopped by the clock's own
   // rule.
   for(int i=0;i<Keys.Length;i++){clock.Check(false);Need(Keys[i]==b.Keys[i]&&SameFacts(Bindings[i].Facts,b.Bindings[i].Facts)&&Bindings[i].Key==b.Bindings[i].Key&&Bindings[i].CachedLight==b.Bindings[i].CachedLight,"binding/key changed");}
   for(int i=0;i<Skip.Length;i++){clock.Check(false);Need(Skip[i].Same(b.Skip[i]),"skip receipt changed");}
   for(int i=0;i<Rows.Length;i++){clock.Check(false);Need(Rows[i].Same(b.Rows[i]),"selected raw row changed");}
   for(int i=0;i<Cells.Length;i++){clock.Check(false);NativeReadyCell x=Cells[i],y=b.Cells[i];
    Need(x.Alias==y.Alias&&x.Index==y.Index&&x.InitialKey==y.InitialKey&&x.ProjectedKey==y.ProjectedKey&&NativeCurrentChunkLayout.RawSame(x.Initial,y.Initial)&&NativeCurrentChunkLayout.RawSame(x.Projected,y.Projected),"projection cell changed");}
   for(int i=0;i<Metadata.Length;i++){clock.Check(false);Need(Metadata[i].Alias==b.Metadata[i].Alias&&SameMeta(Metadata[i].Initial,b.Metadata[i].Initial)&&SameMeta(Metadata[i].Projected,b.Metadata[i].Projected),"projection metadata changed");}}
  /// <summary>
  /// Every failed check in the envelope throws an InvalidOperationException with this shared
  /// prefix.
  /// </summary>
  internal static void Need(bool ok,string message){if(!ok)throw new InvalidOperationException("READY write read authority: "+message);}}
}
