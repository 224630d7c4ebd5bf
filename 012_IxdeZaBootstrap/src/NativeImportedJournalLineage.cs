/*
 * Keeps the journal history that crash recovery reads, and checks each step of recovery in order.
 * NativeImportedJournalLineage and NativeResolutionHistoryRow are immutable snapshots of a
 * recovered journal row's publication state, and can be copied and compared field by field.
 * NativeResolutionHistoryStorage holds leases on those rows' chunk images in groups.
 * NativeRecoverySource belongs to one thread and checks the call order: bind the Core authority,
 * select a resolved replay, prepare the revision restore, prepare the journal transfer, then
 * validate Core adoption. Each later step checks, by reference, that the objects from the earlier
 * steps belong to this source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
namespace IxdeZa.Bootstrap {
/// <summary>
/// Keeps a value copy of a recovered row's history; it holds no chunk images, so copying it never
/// fails.
/// </summary>
internal sealed class NativeImportedJournalLineage {
internal NativeImportedJournalLineage(NativeRecoveredJournalRow row) {
SourceSessionDigest=row.SourceSessionDigest;SourceEpoch=row.SourceEpoch;
HistoricalPublication=row.HistoricalPublication;
HistoricalRevisionFinalized=row.HistoricalRevisionFinalized;
HistoricalBeforeImageLineage=row.HistoricalBeforeImageLineage;
HistoricalBeforeImageTransactionId=row.HistoricalBeforeImageTransactionId;
HistoricalEvidence=row.HistoricalEvidence;
HasResolvedOutcome=row.HasResolvedOutcome;ResolvedOutcome=row.ResolvedOutcome;
}
/// <summary>
/// Private copy constructor, used only by Copy; it copies every field one by one.
/// </summary>
NativeImportedJournalLineage(NativeImportedJournalLineage row) {
SourceSessionDigest=row.SourceSessionDigest;SourceEpoch=row.SourceEpoch;
HistoricalPublication=row.HistoricalPublication;
HistoricalRevisionFinalized=row.HistoricalRevisionFinalized;
HistoricalBeforeImageLineage=row.HistoricalBeforeImageLineage;
HistoricalBeforeImageTransactionId=row.HistoricalBeforeImageTransactionId;
HistoricalEvidence=row.HistoricalEvidence;
HasResolvedOutcome=row.HasResolvedOutcome;ResolvedOutcome=row.ResolvedOutcome;
}
public Hash256 SourceSessionDigest{get;}
public ulong SourceEpoch{get;}
public NativeAcceptedPublicationState HistoricalPublication{get;}
public bool HistoricalRevisionFinalized{get;}
public NativeBeforeImageLineage HistoricalBeforeImageLineage{get;}
public ulong HistoricalBeforeImageTransactionId{get;}
public VoxelMutationRecoveryEvidence HistoricalEvidence{get;}
public bool HasResolvedOutcome{get;}
public VoxelDurablePublicationOutcome ResolvedOutcome{get;}
internal NativeImportedJournalLineage Copy(){return new NativeImportedJournalLineage(this);}
/// <summary>
/// Two nulls, or the same instance, count as equal; exactly one null gives false. Otherwise every
/// field must match, and evidence is compared with Equals, not by reference.
/// </summary>
internal static bool Same(NativeImportedJournalLineage a,
NativeImportedJournalLineage b){return ReferenceEquals(a,b)||a!=null&&
b!=null&&a.SourceSessionDigest==b.SourceSessionDigest&&
a.SourceEpoch==b.SourceEpoch&&
a.HistoricalPublication==b.HistoricalPublication&&
a.HistoricalRevisionFinalized==
b.HistoricalRevisionFinalized&&a.HistoricalBeforeImageLineage==
b.HistoricalBeforeImageLineage&&a.HistoricalBeforeImageTransactionId==
b.HistoricalBeforeImageTransactionId&&a.HistoricalEvidence
.Equals(b.HistoricalEvidence)&&a.HasResolvedOutcome==
b.HasResolvedOutcome&&a.ResolvedOutcome==b.ResolvedOutcome;}
}
internal sealed class NativeResolutionHistoryRow {
/// <summary>
/// Accepts only a row with an image and a valid durable receipt, whose outcome has been resolved to
/// Faulted or ContentMismatch. Every other outcome throws. The source digest and epoch come from
/// the identity, not from the row.
/// </summary>
internal NativeResolutionHistoryRow(NativeSessionIdentity identity,NativeAcceptedChunkState row,uint capturedRevision,bool capturedDirty,VoxelDurablePublicationOutcome outcome){if(row?.Image==null||!row.DurableEvidence.Receipt.IsValid||outcome!=VoxelDurablePublicationOutcome.Faulted&&outcome!=VoxelDurablePublicationOutcome.ContentMismatch)throw new InvalidOperationException("Resolved history requires a complete original operation and verified outcome.");SourceSessionDigest=identity.SessionDigest;SourceEpoch=identity.Epoch;TransactionId=row.TransactionId;Coordinate=row.Image.Coordinate;ProposedImage=row.Image;BeforeImage=row.BeforeImage;Revision=row.Revision;CapturedRevision=capturedRevision;CapturedDirty=capturedDirty;BeforeRevision=row.BeforeRevision;BeforeDirty=row.BeforeDirty;HasBeforeState=row.HasBeforeState;HistoricalPublication=row.Publication;HistoricalRevisionFinalized=row.RevisionFinalized;HistoricalBeforeImageLineage=row.BeforeImageLineage;HistoricalBeforeImageTransactionId=row.BeforeImageTransactionId;HistoricalEvidence=row.DurableEvidence;ResolvedOutcome=outcome;}
/// <summary>
/// Copying fails once ClearImages has run, because ProposedImage is then null. A row without images
/// cannot be copied again.
/// </summary>
NativeResolutionHistoryRow(NativeResolutionHistoryRow row){if(row.ProposedImage==null)throw new InvalidOperationException("Historical image owner retired.");SourceSessionDigest=row.SourceSessionDigest;SourceEpoch=row.SourceEpoch;TransactionId=row.TransactionId;Coordinate=row.Coordinate;ProposedImage=row.ProposedImage;BeforeImage=row.BeforeImage;Revision=row.Revision;CapturedRevision=row.CapturedRevision;CapturedDirty=row.CapturedDirty;BeforeRevision=row.BeforeRevision;BeforeDirty=row.BeforeDirty;HasBeforeState=row.HasBeforeState;HistoricalPublication=row.HistoricalPublication;HistoricalRevisionFinalized=row.HistoricalRevisionFinalized;HistoricalBeforeImageLineage=row.HistoricalBeforeImageLineage;HistoricalBeforeImageTransactionId=row.HistoricalBeforeImageTransactionId;HistoricalEvidence=row.HistoricalEvidence;ResolvedOutcome=row.ResolvedOutcome;}
public Hash256 SourceSessionDigest{get;}
public ulong SourceEpoch{get;}
public ulong TransactionId{get;}
public ChunkCoord Coordinate{get;}
public NativeChunkImage ProposedImage{get;private set;}
public NativeChunkImage BeforeImage{get;private set;}
public uint Revision{get;}
public uint CapturedRevision{get;}
public bool CapturedDirty{get;}
public uint BeforeRevision{get;}
public bool BeforeDirty{get;}
public bool HasBeforeState{get;}
public NativeAcceptedPublicationState HistoricalPublication{get;}
public bool HistoricalRevisionFinalized{get;}
public NativeBeforeImageLineage HistoricalBeforeImageLineage{get;}
public ulong HistoricalBeforeImageTransactionId{get;}
public VoxelMutationRecoveryEvidence HistoricalEvidence{get;}
/// <summary>
/// Always true, so this row has the same shape as an imported lineage whose outcome is resolved.
/// </summary>
public bool HasResolvedOutcome=>true;
public VoxelDurablePublicationOutcome ResolvedOutcome{get;}
internal NativeResolutionHistoryRow Copy(){return new NativeResolutionHistoryRow(this);}
/// <summary>
/// Drops the image references; after this, Copy throws and Same only matches rows that were also
/// cleared.
/// </summary>
internal void ClearImages(){ProposedImage=null;BeforeImage=null;}
/// <summary>
/// Images match only if they are the same instance, while evidence uses Equals. A copy made before
/// ClearImages therefore no longer matches the cleared original.
/// </summary>
internal bool Same(NativeResolutionHistoryRow b){return b!=null&&SourceSessionDigest==b.SourceSessionDigest&&SourceEpoch==b.SourceEpoch&&TransactionId==b.TransactionId&&Coordinate==b.Coordinate&&ReferenceEquals(ProposedImage,b.ProposedImage)&&ReferenceEquals(BeforeImage,b.BeforeImage)&&Revision==b.Revision&&CapturedRevision==b.CapturedRevision&&CapturedDirty==b.CapturedDirty&&BeforeRevision==b.BeforeRevision&&BeforeDirty==b.BeforeDirty&&HasBeforeState==b.HasBeforeState&&HistoricalPublication==b.HistoricalPublication&&HistoricalRevisionFinalized==b.HistoricalRevisionFinalized&&HistoricalBeforeImageLineage==b.HistoricalBeforeImageLineage&&HistoricalBeforeImageTransactionId==b.HistoricalBeforeImageTransactionId&&HistoricalEvidence.Equals(b.HistoricalEvidence)&&ResolvedOutcome==b.ResolvedOutcome;}
}
/// <summary>
/// Owns one image storage lease for each group of up to 128 history rows.
/// </summary>
internal sealed class NativeResolutionHistoryStorage:IDisposable {
NativeImageStorageLease[] _owners;
/// <summary>
/// Makes one lease slot per 128 rows, rounding up: a count of 300 gives (300+127)/128 = 3 slots.
/// Acquire must not get more rows than this count.
/// </summary>
internal NativeResolutionHistoryStorage(int count){_owners=new NativeImageStorageLease[checked((int)((count+127L)/128L))];}
/// <summary>
/// Each group of 128 rows becomes one lease. Its buffer holds each row's proposed image, followed
/// by its before image when it has one: 3 rows with one before image give 4 slots. The local
/// buffer's references are cleared whether Retain succeeds or throws. Leases from earlier groups
/// stay in _owners for Dispose.
/// </summary>
internal void Acquire(IReadOnlyList<NativeResolutionHistoryRow> rows,NativeStorageBudget budget){int start=0,owner=0;while(start<rows.Count){int end=Math.Min(rows.Count,start+128),slots=end-start;for(int i=start;i<end;i++)if(rows[i].BeforeImage!=null)slots++;var buffer=new NativeChunkImage[slots];try{int n=0;for(int i=start;i<end;i++){buffer[n++]=rows[i].ProposedImage;if(rows[i].BeforeImage!=null)buffer[n++]=rows[i].BeforeImage;}_owners[owner]=NativeImageStorageLease.Retain(buffer,budget);}finally{Array.Clear(buffer,0,buffer.Length);}start+=128;owner++;}}
/// <summary>
/// Swapping _owners to null first makes a second Dispose do nothing; null slots from a partial
/// Acquire are skipped.
/// </summary>
public void Dispose(){var owners=_owners;_owners=null;if(owners==null)return;for(int i=0;i<owners.Length;i++){owners[i]?.Dispose();owners[i]=null;}}
}
/// <summary>
/// Holds the journal, the accepted snapshot, the revision and metadata tokens, the Core authority
/// lease, and the current restore and transfer. All of these are released only through Dispose or
/// DiscardRevisionRecoveryState.
/// </summary>
internal sealed class NativeRecoverySource:IDisposable {
NativeAcceptanceJournal.RecoveryTransfer _journalTransfer;
NativeAcceptanceJournal _journal; NativeAcceptedState _snapshot; IDisposable _revisions,_metadata;
VoxelAuthorityRecoveryLease _authority; NativeRevisionRecoveryRestore _revisionRestore;
/// <summary>
/// Can run only once, and only before the revision restore is applied; a second call, or one after
/// installation, throws. The selection must belong to this source, and the transfer it returns is
/// kept for later reference checks.
/// </summary>
public NativeAcceptanceJournal.RecoveryTransfer PrepareJournalTransfer(NativeResolvedReplayPlan selection)
{RequireHeld();if(selection==null)throw new ArgumentNullException(nameof(selection));if(_journalTransfer!=null||(_revisionRestore?.IsApplied??false))throw new InvalidOperationException("Prepare journal transfer once, before revision installation.");selection.RequireFor(this);var transfer=_journal.PrepareRecoveryTransfer(this,_snapshot,selection);_journalTransfer=transfer;return transfer;}
/// <summary>
/// Compares by reference against the kept transfer, so a transfer from another source, or one
/// already ended, is rejected.
/// </summary>
internal void RequireJournalTransfer(NativeAcceptanceJournal.RecoveryTransfer transfer){RequireHeld();if(!ReferenceEquals(_journalTransfer,transfer))throw new InvalidOperationException("Journal transfer belongs to another source operation.");}
internal VoxelAuthorityRecoveryState RequireTransferResolution(NativeAcceptanceJournal.RecoveryTransfer transfer,VoxelDurableRecoveryResolution resolution){RequireJournalTransfer(transfer);return RequireCoreResolution(resolution);}
internal bool HasStagedRevisions(NativeAcceptanceJournal.RecoveryTransfer transfer){RequireJournalTransfer(transfer);return _revisionRestore?.IsApplied==true;}
/// <summary>
/// Needs the exact restore object created by PrepareRevisionRestore, and then has the restore check
/// itself against the selection.
/// </summary>
internal void RequireTransferredRevision(NativeAcceptanceJournal.RecoveryTransfer transfer,NativeRevisionRecoveryRestore restore,NativeResolvedReplayPlan selection){RequireJournalTransfer(transfer);if(restore==null||!ReferenceEquals(_revisionRestore,restore))throw new InvalidOperationException("Journal transfer requires its exact source-owned applied revision plan.");restore.ValidateForTransfer(this,selection);}
/// <summary>
/// Checks the staged revision and the resolution before calling the authority, and again after it.
/// If the authority lease or the transfer was swapped during the call, or the staged state or
/// resolution changed, it throws. The Core state returned must equal the selection's chosen Core
/// state.
/// </summary>
public VoxelAuthorityRecoveryState ValidateCoreAdoption(
    NativeResolvedReplayPlan selection,NativeRevisionRecoveryRestore revision,
    VoxelTemplateAuthority.RecoveryRestore core,
    VoxelTemplateAuthority.RecoveryRestore.BackendAdoption adoption,
    IVoxelTemplateTransactionalBackend backend,IVoxelTemplateReadView view){RequireHeld();if(selection==null||revision==null||core==null||adoption==null||backend==null||view==null)throw new ArgumentNullException();VoxelAuthorityRecoveryLease authority=_authority??throw new InvalidOperationException("Core adoption requires this source's original authority lease.");var transfer=_journalTransfer??throw new InvalidOperationException("Core adoption requires this source's current transfer.");transfer.ValidateRevisionStagedFor(this,selection,revision);var expected=selection.SelectedCoreState;var resolution=selection.ResolutionForStagedTransfer(this,transfer);var actual=authority.ValidateResolvedRestoreAdoption(resolution,core,adoption,backend,view);RequireHeld();if(!ReferenceEquals(authority,_authority)||!ReferenceEquals(transfer,_journalTransfer))throw new InvalidOperationException("Core adoption source ownership changed during validation.");transfer.ValidateRevisionStagedFor(this,selection,revision);if(!ReferenceEquals(resolution,selection.ResolutionForStagedTransfer(this,transfer))||!actual.Equals(expected)||!actual.Equals(selection.SelectedCoreState))throw new InvalidOperationException("Core adoption does not match the exact native selected branch.");return actual;}
/// <summary>
/// Checks only the thread, not IsHeld, so a transfer can still end after the source is closed; a
/// transfer that does not match is ignored.
/// </summary>
internal void EndJournalTransfer(NativeAcceptanceJournal.RecoveryTransfer transfer){RequireRoot();if(ReferenceEquals(_journalTransfer,transfer))_journalTransfer=null;}
readonly int _ownerThread=Thread.CurrentThread.ManagedThreadId;
/// <summary>
/// Starts at 1 (held); Dispose sets it to 0 through Interlocked, and IsHeld reads it with Volatile.
/// </summary>
int _held=1;
/// <summary>
/// Counts pointer-sized fields by the platform pointer size: with 8-byte pointers this is 128+56+8
/// = 192.
/// </summary>
internal static readonly long ObjectModelBytes=128L+7*IntPtr.Size+8;
internal NativeRecoverySource(NativeAcceptanceJournal journal,NativeAcceptedState snapshot,
IDisposable revisions,IDisposable metadata){_journal=journal;_snapshot=snapshot;_revisions=revisions;_metadata=metadata;}
internal int RootThreadId=>_ownerThread;internal bool IsHeld=>Volatile.Read(ref _held)!=0;
public NativeAcceptedState Snapshot{get{RequireHeld();return _snapshot;}}
internal NativeAcceptanceJournal Journal{get{RequireHeld();return _journal;}}
internal void RequireBaselineCapture(NativeResolvedReplayPlan selection){RequireBaselineCapturePhase();if(selection==null)throw new ArgumentNullException(nameof(selection));selection.RequireFor(this);}
/// <summary>
/// The baseline capture is allowed only while no revision restore exists and the revision store is
/// not fenced for recovery.
/// </summary>
internal void RequireBaselineCapturePhase(){RequireHeld();if(_revisionRestore!=null||_journal.RevisionStore.IsRecoveryFenced)throw new InvalidOperationException("Capture the destination baseline before any revision restoration/fence.");}
/// <summary>
/// The authority must be bound to this journal's revision store and carry the snapshot's mapping
/// and content hashes. At least one accepted or quarantined row must hold a valid witness for the
/// actor. Binding happens once: a later call with the same authority and actor returns the stored
/// state, and any other pair throws. If the held check fails after freezing, the new lease is
/// disposed.
/// </summary>
public VoxelAuthorityRecoveryState BindAuthorityState(VoxelTemplateAuthority authority,EntityId actor){RequireHeld();if(authority==null||!authority.IsBoundTo(_journal.RevisionStore)||authority.Content.MappingHash!=_snapshot.Identity.MappingHash||authority.Content.ContentHash!=_snapshot.Identity.ContentHash)throw new ArgumentException("Authority recovery must use this source's exact revision store and frozen content.",nameof(authority));bool owned=false;for(int i=0;i<_snapshot.Chunks.Count;i++)owned|=CheckAuthorityOwner(_snapshot.Chunks[i].DurableEvidence,actor,authority.RecoveryOwnerEpoch);for(int i=0;i<_snapshot.QuarantinedChunks.Count;i++)owned|=CheckAuthorityOwner(_snapshot.QuarantinedChunks[i].DurableEvidence,actor,authority.RecoveryOwnerEpoch);if(!owned)throw new InvalidOperationException("No retained authority witness owns this actor; semantic provenance is missing.");if(_authority!=null){if(!_authority.IsFor(authority,actor))throw new InvalidOperationException("Recovery source authority binds once.");return _authority.State;}var lease=authority.FreezeRecoveryState(actor,_snapshot.StorageBudget);try{RequireHeld();_authority=lease;return lease.State;}catch{lease.Dispose();throw;}}
/// <summary>
/// An invalid witness, or a receipt from another actor, only skips the row. A matching actor with
/// another owner epoch throws instead of being skipped.
/// </summary>
static bool CheckAuthorityOwner(VoxelMutationRecoveryEvidence evidence,EntityId actor,Guid epoch){if(!evidence.AuthorityWitness.IsValid||evidence.Receipt.Actor!=actor)return false;if(evidence.AuthorityWitness.OwnerEpoch!=epoch)throw new InvalidOperationException("Recovery must use its exact original Core authority owner epoch.");return true;}
/// <summary>
/// First finds the single transaction whose rows carry the retained receipt, then requires every
/// row in that transaction to carry the same evidence. For example, if rows A and B both have
/// transaction 5 and the retained receipt, the transaction is 5. A third row in transaction 5 with
/// different evidence then throws.
/// </summary>
public VoxelAuthorityRecoveryState CaptureRetainedAuthorityState(bool proposed){RequireHeld();if(_authority==null)throw new InvalidOperationException("Bind the exact original Core authority before reading its retained images.");VoxelMutationRecoveryEvidence retained=_authority.RetainedEvidence;ulong transaction=0;for(int i=0;i<_snapshot.Chunks.Count;i++)MatchRetainedEvidence(_snapshot.Chunks[i].DurableEvidence,_snapshot.Chunks[i].TransactionId,retained,ref transaction);for(int i=0;i<_snapshot.QuarantinedChunks.Count;i++)MatchRetainedEvidence(_snapshot.QuarantinedChunks[i].DurableEvidence,_snapshot.QuarantinedChunks[i].TransactionId,retained,ref transaction);if(transaction==0)throw new InvalidOperationException("No exact native accepted/quarantined transaction owns the retained Core images.");for(int i=0;i<_snapshot.Chunks.Count;i++)if(_snapshot.Chunks[i].TransactionId==transaction&&!_snapshot.Chunks[i].DurableEvidence.Equals(retained))throw new InvalidOperationException("Accepted transaction has inconsistent Core evidence.");for(int i=0;i<_snapshot.QuarantinedChunks.Count;i++)if(_snapshot.QuarantinedChunks[i].TransactionId==transaction&&!_snapshot.QuarantinedChunks[i].DurableEvidence.Equals(retained))throw new InvalidOperationException("Quarantined transaction has inconsistent Core evidence.");return _authority.CaptureRetainedState(proposed);}
/// <summary>
/// Any row with the retained receipt id must have equal evidence and a nonzero transaction, and it
/// must agree with any transaction already found. Rows with other receipts leave the transaction
/// unchanged.
/// </summary>
static void MatchRetainedEvidence(VoxelMutationRecoveryEvidence evidence,ulong rootTransaction,VoxelMutationRecoveryEvidence retained,ref ulong transaction){if(evidence.Receipt.Id==retained.Receipt.Id&&(!evidence.Equals(retained)||rootTransaction==0||transaction!=0&&transaction!=rootTransaction))throw new InvalidOperationException("Retained Core and native data require one exact receipt, candidate, outcome, authority witness and root transaction.");if(evidence.Receipt.Id==retained.Receipt.Id)transaction=rootTransaction;}
/// <summary>
/// Every lifetime call must come from the thread that built the source.
/// </summary>
void RequireRoot(){if(Thread.CurrentThread.ManagedThreadId!=_ownerThread)throw new InvalidOperationException("Recovery source lifetime belongs to its root authority thread.");}
void RequireHeld(){RequireRoot();if(!IsHeld)throw new ObjectDisposedException(nameof(NativeRecoverySource));}
/// <summary>
/// Clears the held flag before anything is released, so later Require calls fail. The revision
/// restore is disposed and the Core restore aborted before ReleaseOwners lets go of the storage
/// they depend on.
/// </summary>
public void Dispose()
{RequireRoot();_journalTransfer?.RequireIndependentDisposal();Interlocked.Exchange(ref _held,0);_revisionRestore?.Dispose();_authority?.AbortRestore();ReleaseOwners();}
/// <summary>
/// The nested finally blocks release the snapshot, authority, metadata and revisions in that order,
/// even if an earlier release throws. The exchanges to null stop a second run from disposing
/// anything twice.
/// </summary>
void ReleaseOwners()
{_journalTransfer?.Dispose();_journal=null;try{_snapshot?.Dispose();}finally{_snapshot=null;try{_authority?.Dispose();}finally{_authority=null;try{Interlocked.Exchange(ref _metadata,null)?.Dispose();}finally{Interlocked.Exchange(ref _revisions,null)?.Dispose();}}}}
/// <summary>
/// Both retained Core states are captured only to check them against the native rows before the
/// inspection opens; their results are discarded.
/// </summary>
public OfflineTemplateRecoveryInspection OpenDurableInspection(OfflineWorldReadySession publisher)
{RequireHeld();if(publisher==null||_authority==null)throw new InvalidOperationException("Bind the original Core owner before durable inspection.");_journal.ValidateSnapshot(_snapshot);CaptureRetainedAuthorityState(false);CaptureRetainedAuthorityState(true);return publisher.OpenTemplateRecovery(_authority,_snapshot.StorageBudget);}
internal VoxelAuthorityRecoveryState RequireResolution(VoxelDurableRecoveryResolution resolution){RequireHeld();_journal.ValidateSnapshot(_snapshot);return RequireCoreResolution(resolution);}
/// <summary>
/// The resolution must be bound to this authority lease and carry its retained evidence. Both
/// retained captures run again so that any change in the native data fails before the resolved
/// state is captured.
/// </summary>
VoxelAuthorityRecoveryState RequireCoreResolution(VoxelDurableRecoveryResolution resolution)
{RequireHeld();if(_authority==null||resolution==null||!resolution.IsBoundTo(_authority)||!resolution.SourceEvidence.Equals(_authority.RetainedEvidence))throw new InvalidOperationException("Native selection requires this exact held Core source and durable evidence.");CaptureRetainedAuthorityState(false);CaptureRetainedAuthorityState(true);return _authority.CaptureResolvedState(resolution);}
public NativeResolvedReplayPlan SelectResolvedReplay(VoxelDurableRecoveryResolution resolution)
{var core=RequireResolution(resolution);return NativeResolvedReplayPlan.Create(this,_journal,_snapshot,resolution,core);}
public VoxelTemplateAuthority.RecoveryRestore PrepareCoreRestore(VoxelDurableRecoveryResolution resolution){RequireResolution(resolution);return _authority.PrepareRestore(resolution);}
/// <summary>
/// Allows only one revision restore at a time. The proof scope is sized at 1536 plus 32 per chunk,
/// so 10 chunks give 1856. Once the restore takes over prepared and scopeOwner, both are set to
/// null so the finally does not dispose them. If a step fails before that, they are disposed in
/// order. The selection is checked again after the store is prepared.
/// </summary>
public NativeRevisionRecoveryRestore PrepareRevisionRestore(NativeResolvedReplayPlan selection){RequireHeld();if(selection==null)throw new ArgumentNullException(nameof(selection));if(_revisionRestore!=null)throw new InvalidOperationException("A source revision restoration is already active.");selection.RequireFor(this);var chunks=selection.Chunks;var scope=_snapshot.StorageBudget.CreateProofScope(1536L+chunks.Count*32L,4,out var scopeOwner);ChunkRevisionStore.RecoveryRestore prepared=null;try{var values=new ChunkRevisionRecoveryValue[chunks.Count];for(int i=0;i<values.Length;i++)values[i]=new ChunkRevisionRecoveryValue(chunks[i].Image.Coordinate,chunks[i].Revision,chunks[i].Dirty);prepared=_journal.RevisionStore.PrepareRecoveryRestore(_revisions,values,scope);selection.RequireFor(this);var restore=new NativeRevisionRecoveryRestore(this,selection,prepared,scopeOwner,scope);_revisionRestore=restore;prepared=null;scopeOwner=null;return restore;}finally{try{prepared?.Dispose();}finally{scopeOwner?.Dispose();}}}
internal void RequireRevisionRestore(NativeRevisionRecoveryRestore restore,NativeResolvedReplayPlan selection){RequireHeld();if(!ReferenceEquals(_revisionRestore,restore))throw new InvalidOperationException("Revision restoration belongs to another source operation.");selection.RequireFor(this);}
/// <summary>
/// An applied restore is valid only if the current journal transfer shows it as staged for the same
/// selection.
/// </summary>
internal void RequireAppliedRevisionRestore(NativeRevisionRecoveryRestore restore,NativeResolvedReplayPlan selection){RequireHeld();if(!ReferenceEquals(_revisionRestore,restore))throw new InvalidOperationException("Applied revision restoration belongs to another source operation.");(_journalTransfer??throw new InvalidOperationException("Applied revision enrollment requires its exact journal transfer.")).ValidateRevisionStagedFor(this,selection,restore);}
/// <summary>
/// Like EndJournalTransfer, this checks only the thread and ignores a restore that does not match.
/// </summary>
internal void EndRevisionRestore(NativeRevisionRecoveryRestore restore){RequireRoot();if(ReferenceEquals(_revisionRestore,restore))_revisionRestore=null;}
/// <summary>
/// Runs only after the source is closed. When a revision restore is still recorded, the journal
/// first drops this source as owner, then the revisions token is disposed and the restore
/// discarded, before the rest is released.
/// </summary>
public void DiscardRevisionRecoveryState(){RequireRoot();if(IsHeld)throw new InvalidOperationException("Close the source and release its store token before terminal revision teardown.");_authority?.AbortRestore();if(_revisionRestore!=null){_journal.DiscardClosedRecoveryOwner(this);Interlocked.Exchange(ref _revisions,null)?.Dispose();_revisionRestore.Discard();}ReleaseOwners();}
/// <summary>
/// Lets the journal confirm it is discarding a closed source that still has a revision restore, the
/// same journal, an owned snapshot tied to that journal and a held authority lease.
/// </summary>
internal void RequireTerminalJournalDiscard(NativeAcceptanceJournal journal){RequireRoot();if(IsHeld||_revisionRestore==null||!ReferenceEquals(_journal,journal)||_snapshot==null||!_snapshot.HasStorageOwnership||!ReferenceEquals(_snapshot.JournalOwner,journal)||_authority==null||!_authority.IsHeld)throw new InvalidOperationException("Terminal journal discard requires its exact closed source, failed revision plan and held Core gates.");}
}
}
