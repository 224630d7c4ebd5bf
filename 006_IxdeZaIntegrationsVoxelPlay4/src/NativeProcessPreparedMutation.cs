/*
 * Drives one prepared voxel mutation through a small state machine for a native worker process:
 * prepared (0), applied (1), sealed (2), accepted (3) and closed (4). Every step checks that it
 * runs on the thread and frame that prepared it, and that the backend still considers this
 * mutation current. Apply records evidence in the journal reservation before asking the worker
 * conversation to apply. Acceptance, quarantine and rollback each leave a journal record, and most
 * failures fence the backend instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
namespace IxdeZa.Integrations.VoxelPlay4 {
 public sealed class NativeProcessPreparedMutation : ISealableVoxelMutation,IVoxelMutationRollbackVerification,IVoxelMutationDurableRecovery,IVoxelMutationRecoveryRetention,IVoxelAuthorityWitnessReceiver { NativeProcessVoxelBackend _backend; NativeWorkerPipeChannel.NativeWorkerPreparedConversation _conversation; NativeJournalReservation _reservation; NativeAcceptedImageCache.Publication _publication; NativeChunkImage[] _images; uint[] _revisions,_operationBefore; readonly ulong _generation; readonly int _ownerThread,_ownerFrame; readonly Seal _seal; int _state; bool _disposed,_applyAttempted,_retentionAttempted; IReadOnlyList<NativeChunkImage> _proposalImages;
 public bool IsRollbackVerified { get; private set; }
 /// <summary>
 /// Both bindings are allowed only while the mutation is still unapplied (state 0) and the backend
 /// confirms it with Current(false).
 /// </summary>
 public VoxelDurablePublicationDecision BindRecoveryReceipt(VoxelMutationReceiptKey receipt){if(!OwnerCurrent||_disposed||_state!= 0||!Current(false))throw new InvalidOperationException("Recovery receipt requires the exact current un-applied proxy mutation.");return _reservation.BindRecoveryReceipt(receipt);} public void BindAuthorityWitness(VoxelAuthorityRecoveryWitness witness){if(!OwnerCurrent||_disposed||_state!= 0||!Current(false))throw new InvalidOperationException("Authority witness requires its exact unapplied proxy mutation.");_reservation.BindAuthorityWitness(witness);}
 /// <summary>
 /// Thread and frame come from the stamp, so applying, sealing and accepting must all happen in the
 /// same frame in which the mutation was prepared.
 /// </summary>
 internal NativeProcessPreparedMutation(NativeProcessVoxelBackend backend,NativeWorkerPipeChannel.NativeWorkerPreparedConversation conversation,NativeJournalReservation reservation,NativeAcceptedImageCache.Publication publication,NativeChunkImage[] images,uint[] operationBefore,uint[] revisions,ulong generation,NativeRootExecutionStamp stamp){_backend=backend;_conversation=conversation;_reservation=reservation;_publication=publication;_proposalImages=conversation.AcceptedImages;_images=images;_operationBefore=operationBefore;_revisions=revisions;_generation=generation;_ownerThread=stamp.ThreadId;_ownerFrame=stamp.Frame;_seal=new Seal(this);}
 bool OwnerCurrent=>Thread.CurrentThread.ManagedThreadId==_ownerThread&&Time.frameCount==_ownerFrame;
 bool Current(bool allowAccepted)=>_backend.Current(this,_reservation,_generation,_operationBefore,_revisions,allowAccepted);
 /// <summary>
 /// Reads succeed only in the applied but unsealed state; once sealed or closed they return false
 /// with VoxelValue.Empty.
 /// </summary>
 internal bool TryReadApplied(VoxelAddress address,out VoxelValue value){value=VoxelValue.Empty;return !_disposed&&_state==1&&OwnerCurrent&&Current(true)&&_conversation.IsCurrentUnaccepted&&_publication.TryRead(address,out value);}
 internal bool TryCaptureApplied(ChunkCoord coordinate,out byte[] payload){payload=null;return !_disposed&&_state==1&&OwnerCurrent&&Current(true)&&_conversation.IsCurrentUnaccepted&&_publication.TryCapture(coordinate,out payload);}
 /// <summary>
 /// A foreign thread is rejected without fencing, while every other rejection fences the backend.
 /// </summary>
 public VoxelBackendResult Apply(){if(Thread.CurrentThread.ManagedThreadId!=_ownerThread)return VoxelBackendResult.Reject(VoxelBackendResultCode.Busy,"Foreign proxy mutation thread.");if(_disposed||_state!=0||!OwnerCurrent||!Current(false)){_backend?.Fence();return VoxelBackendResult.Reject(VoxelBackendResultCode.Busy,"Proxy Apply fence rejected.");}
  // Outcome evidence is attempted before the physical Apply request.
  try{_reservation.MarkApplyAttempted();}catch{_backend.Fence();return VoxelBackendResult.Reject(VoxelBackendResultCode.Busy,"Proxy apply evidence admission rejected.");}
  // Set only after the evidence is recorded. RetainUnverifiedBranch depends on it, so a failed
  // TryApply still leads to retention on a later rollback.
  _applyAttempted=true;
  if(!_conversation.TryApply()){_backend.Fence();return VoxelBackendResult.Reject(VoxelBackendResultCode.Busy,"Proxy native Apply was not verified.");}
  _state=1;return VoxelBackendResult.Success();}
 /// <summary>
 /// Moving to state 2 happens only after the worker confirms the seal, and any refusal fences
 /// before throwing.
 /// </summary>
 public IVoxelMutationCompletionSeal PrepareCompletion(){if(!OwnerCurrent||_disposed||_state!=1||!Current(true)||!_conversation.TrySeal()){_backend?.Fence();throw new InvalidOperationException("Proxy completion seal rejected before acceptance.");}_state=2;return _seal;}
 /// <summary>
 /// If Accept throws before reaching state 3, disposing the seal rolls the mutation back.
 /// </summary>
 public void Complete(){using(var seal=PrepareCompletion())seal.Accept();}
 /// <summary>
 /// Rollback counts as verified only when the owner frame, backend currency and the worker rollback
 /// all succeed. Otherwise the backend is fenced.
 /// </summary>
 public void Rollback(){if(Thread.CurrentThread.ManagedThreadId!=_ownerThread)throw new InvalidOperationException("Proxy rollback belongs to its authority thread.");if(_disposed||_state>=3)return;bool ownerCurrent=OwnerCurrent; bool verified=ownerCurrent&&Current(true)&&_conversation.TryRollback();if(!verified)_backend.Fence();
  // Retention runs before the publication is released, so the proposal images are recorded while
  // still held.
  try{if(!verified)RetainUnverifiedBranch();_publication.Release();_conversation.Dispose();
   if(verified)_reservation.RecordVerifiedRollback();
   IsRollbackVerified=verified;return;
  }catch{IsRollbackVerified=false;_backend.Fence();RetainUnverifiedBranch();throw;}finally{_state=4;}}
 /// <summary>
 /// Records at most once, only after an apply attempt, and never over an accepted or quarantined
 /// reservation.
 /// </summary>
 void RetainUnverifiedBranch(){if(_applyAttempted&&!_retentionAttempted&&!_reservation.IsAccepted&&!_reservation.IsQuarantined){_retentionAttempted=true;_reservation.RecordUnverifiedRollback(_proposalImages);}}
 /// <summary>
 /// State becomes 4 and the backend is fenced even if retention throws.
 /// </summary>
 public void RetainUncertainOutcome(){if(Thread.CurrentThread.ManagedThreadId!=_ownerThread)throw new InvalidOperationException("Uncertain retention belongs to the original authority thread.");if(_disposed||_state>=3)return;try{RetainUnverifiedBranch();}finally{_state=4;_backend.Fence();}}
 /// <summary>
 /// Rollback runs first while the fields are still set. The finally block hands the conversation
 /// back to the backend and clears the references.
 /// </summary>
 public void Dispose(){if(Thread.CurrentThread.ManagedThreadId!=_ownerThread)throw new InvalidOperationException("Proxy mutation belongs to its authority thread.");if(_disposed)return;try{if(_state<3)Rollback();_conversation.Dispose();}finally{_disposed=true;_backend.Release(this,_conversation);_backend=null;_conversation=null;_reservation=null;_publication=null;_images=null;_revisions=null;_operationBefore=null;_proposalImages=null;}}
 sealed class Seal:IVoxelMutationCompletionSeal{readonly NativeProcessPreparedMutation _owner;internal Seal(NativeProcessPreparedMutation owner){_owner=owner;}
  /// <summary>
  /// RecordAccepted runs before state 3. If it throws, state stays 2 and the seal's Dispose rolls
  /// back. After state 3, publish or completion failures only fence and are swallowed.
  /// </summary>
  public void Accept(){if(_owner._state==3)return;if(!_owner.OwnerCurrent||_owner._disposed||_owner._state!=2)throw new InvalidOperationException("Proxy Accept requires its current sealed owner.");_owner._reservation.RecordAccepted(_owner._proposalImages);_owner._state=3;try{if(_owner._publication.TryPublish())_owner._backend.PublishAccepted(_owner._images,_owner._revisions);else _owner._backend.Fence();if(!_owner._conversation.TryCompleteAccepted())_owner._backend.Fence();}catch{_owner._backend.Fence();}}
  /// <summary>
  /// Quarantine still publishes the images as accepted, then closes the mutation and fences the
  /// backend.
  /// </summary>
  public void Quarantine(){if(!_owner.OwnerCurrent||_owner._disposed)throw new InvalidOperationException("Proxy quarantine requires its current owner.");if(_owner._state>=3)return;_owner._reservation.RecordQuarantined(_owner._proposalImages);_owner._publication.TryPublish();_owner._backend.PublishAccepted(_owner._images,_owner._revisions);_owner._state=4;_owner._backend.Fence();}
  /// <summary>
  /// Rolls back only an unaccepted, undisposed owner, so disposing after Accept does nothing.
  /// </summary>
  public void Dispose(){if(!_owner._disposed&&_owner._state<3)_owner.Rollback();}}
}}
