/*
 * Wraps the root voxel and template backends so that every use is checked against the creating
 * thread, an unfenced chunk revision store and an unchanged revision binding. The template binding
 * holds at most one read-only reservation binding and re-validates it through the bootstrap owner
 * whenever a read batch opens. The voxel binding forwards reads, commits, proposals, snapshot
 * restores and occupancy reads to a single target that implements all of them. It refuses with a
 * state-conflict result when fenced and with a rejection when a write address is warded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    internal sealed class RootTemplateCallerBinding : IVoxelTemplateReadView, IVoxelTemplateReadBatchProvider
    {
        private readonly IVoxelTemplateRevisionAdmissionBackend _backend;
        private readonly IVoxelTemplateReadView _view;
        private readonly IVoxelTemplateReadBatchProvider _batches;
        private readonly ChunkRevisionStore _revisions;
        private readonly FrozenContentRegistry _content;
        /// <summary>
        /// Captured during construction; RequireThread throws on any other thread, so even TryRead
        /// throws there instead of returning false.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private bool _retired;
        private Integrations.VoxelPlay4.NativeRootReadOnlyReservationBinding? _readOnlyBinding;
        internal readonly Func<VoxelAddress,bool?>? OriginalReservationReader;
        internal readonly Func<IDisposable>? OriginalBatchFactory;

        internal RootTemplateCallerBinding(IVoxelTemplateTransactionalBackend backend,IVoxelTemplateReadView view,ChunkRevisionStore revisions,Func<VoxelAddress,bool?>? originalReservationReader=null,Func<IDisposable>? originalBatchFactory=null)
        {
            if(backend is null||view is null||revisions is null)throw new ArgumentNullException();
            // The backend and the view are cast to the richer interfaces they must also implement;
            // a failed cast leaves null and is rejected below.
            _backend=backend as IVoxelTemplateRevisionAdmissionBackend;_batches=view as IVoxelTemplateReadBatchProvider;_view=view;_revisions=revisions;_content=backend.Content;
            OriginalReservationReader=originalReservationReader;OriginalBatchFactory=originalBatchFactory;
            // Backend and view must share the very same content registry instance; equal content
            // is not enough.
            if(_backend is null||_batches is null||_content is null||!ReferenceEquals(_content,view.Content))throw new ArgumentException("Initial root template view requires exact frozen content, revision and physical batching capabilities.");
            if(!CanUse())throw new InvalidOperationException("Initial root template view is fenced or belongs to another revision store.");
        }
        private void RequireThread(){if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("Root template view belongs to its authority thread.");}
        /// <summary>
        /// Checked on every use: retirement, recovery fencing, the backend's binding to this
        /// revision store, and content identity across the backend and the view.
        /// </summary>
        private bool CanUse(){RequireThread();return !_retired&&!_revisions.IsRecoveryFenced&&_backend.IsBoundTo(_revisions)&&ReferenceEquals(_content,_backend.Content)&&ReferenceEquals(_content,_view.Content);}
        /// <summary>
        /// Invalidates the reservation binding before marking the binding retired; nothing clears
        /// the flag, so retirement is permanent.
        /// </summary>
        internal void Retire(){RequireThread();_readOnlyBinding?.Invalidate();_retired=true;}

        internal void BindReadOnlyReservation(Integrations.VoxelPlay4.NativeRootReadOnlyReservationBinding binding)
        {
            RequireCurrent();
            // Only one reservation window can be bound at a time; it must be released before
            // another is bound.
            if(_readOnlyBinding is not null)throw new InvalidOperationException("Root reservation window already bound.");
            binding.RequireCaller(this,OriginalBatchFactory);
            _readOnlyBinding=binding;
        }
        internal void ReleaseReadOnlyReservation(Integrations.VoxelPlay4.NativeRootReadOnlyReservationBinding binding)
        {
            RequireThread();
            // Releasing when nothing is bound does nothing, but releasing a different binding
            // throws.
            if(_readOnlyBinding is null)return;
            if(!ReferenceEquals(_readOnlyBinding,binding))throw new InvalidOperationException("Root reservation window differs.");
            _readOnlyBinding=null;
        }
        private void RequireCurrent(){if(!CanUse())throw new InvalidOperationException("Root template physical read context is not current.");}
        internal IVoxelTemplateRevisionAdmissionBackend Backend{get{RequireCurrent();return _backend;}}
        internal bool IsBoundTo(ChunkRevisionStore revisions)=>ReferenceEquals(_revisions,revisions)&&CanUse();
        public FrozenContentRegistry Content{get{RequireCurrent();return _content;}}
        /// <summary>
        /// Returns false with a default state when the context is fenced or retired, rather than
        /// throwing.
        /// </summary>
        public bool TryRead(VoxelAddress address,out VoxelTemplateRead state){state=default;return CanUse()&&_view.TryRead(address,out state);}

        public IDisposable BeginTemplateReadBatch()
        {
            // The current reservation binding is invalidated before the physical batch opens, and
            // it is armed again only after every check below passes.
            RequireCurrent();var binding=_readOnlyBinding;binding?.Invalidate();var batch=_batches.BeginTemplateReadBatch();
            // Any failure disposes the newly opened batch and rethrows, so the caller never
            // receives an unchecked batch.
            try
            {
                if(binding is not null)
                {
                    binding.RequireCaller(this,OriginalBatchFactory);
                    // Catches a binding that was released or replaced while the batch was opening.
                    if(!ReferenceEquals(binding,_readOnlyBinding))throw new InvalidOperationException("Root reservation window changed during batch admission.");
                    // The owner cast throws if the binding's owner is not the offline composition
                    // root, and RequireBatch runs again after the owner's validation before
                    // arming.
                    binding.RequireBatch(this,OriginalBatchFactory,batch);RequireCurrent();
                    ((IxdeZaOfflineCompositionRoot)binding.BootstrapOwner).ValidateReadOnlyReservationBatch(binding,this);
                    binding.RequireBatch(this,OriginalBatchFactory,batch);
                    binding.ArmForBatch(batch);
                }
                return batch;
            }
            catch{batch?.Dispose();throw;}
        }

    }

    /// <summary>
    /// Guards voxel writes and snapshot operations for one target and one revision store. It has no
    /// retirement, so it stays usable while the store is unfenced and the target stays bound.
    /// </summary>
    internal sealed class RootVoxelCallerBinding :
        ITransactionalVoxelBackend, IVoxelPayloadProposalBackend, IChunkSnapshotRestoreBackend, IChunkSnapshotTargetLoader, IMicroVoxelOccupancyBackend
    {
        private readonly IVoxelBackend _target;
        private readonly ChunkRevisionStore _revisions;
        private readonly ITransactionalVoxelBackend _transactional;
        private readonly IVoxelPayloadProposalBackend _proposals;
        private readonly IChunkSnapshotRestoreBackend _snapshots;
        private readonly IChunkSnapshotTargetLoader _loader;
        private readonly IMicroVoxelOccupancyBackend _micro;
        private readonly IVoxelTemplateTransactionalBackend _revisionBinding;
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>Ward gate for voxel writes (<see cref="IRootVoxelWriteWard"/>); <c>null</c> disarms the
        /// gate and writes pass straight through to the target.</summary>
        internal IRootVoxelWriteWard? Ward { get; set; }
        /// <summary>Rejection text for writes refused by the ward.</summary>
        internal const string WardRejectionMessage = "Target lies inside a warded region.";

        internal RootVoxelCallerBinding(IVoxelBackend target,ChunkRevisionStore revisions)
        {
            if(target is null||revisions is null)throw new ArgumentNullException();
            _target=target;_revisions=revisions;
            _transactional=target as ITransactionalVoxelBackend;
            _proposals=target as IVoxelPayloadProposalBackend;
            _snapshots=target as IChunkSnapshotRestoreBackend;
            _loader=target as IChunkSnapshotTargetLoader;
            _micro=target as IMicroVoxelOccupancyBackend;
            _revisionBinding=target as IVoxelTemplateTransactionalBackend;
            // All six capability interfaces are required up front, so later forwarding calls never
            // face a null capability.
            if(_transactional is null||_proposals is null||_snapshots is null||_loader is null||_micro is null||_revisionBinding is null)
                throw new ArgumentException("Initial root voxel caller binding requires the complete existing capability set.",nameof(target));
            if(!CanUse())throw new InvalidOperationException("Initial root voxel caller target is not bound to its exact unfenced revision store.");
        }
        internal bool IsFor(IVoxelBackend target,ChunkRevisionStore revisions)=>ReferenceEquals(_target,target)&&ReferenceEquals(_revisions,revisions);
        /// <summary>
        /// A thread mismatch throws; fencing or a lost binding only makes this return false, which
        /// the result-returning methods turn into the Closed result.
        /// </summary>
        private bool CanUse(){if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("Root voxel caller binding belongs to its authority thread.");return !_revisions.IsRecoveryFenced&&_revisionBinding.IsBoundTo(_revisions);}
        private static VoxelBackendResult Closed()=>VoxelBackendResult.Reject(VoxelBackendResultCode.StateConflict,"Root voxel caller target is fenced or its revision binding changed.");
        public bool IsReady=>CanUse()&&_target.IsReady;
        public bool TryRead(VoxelAddress address,out VoxelValue value){value=default;return CanUse()&&_target.TryRead(address,out value);}
        /// <summary>
        /// The fence check comes before the ward check, so a fenced store reports StateConflict
        /// even for warded writes.
        /// </summary>
        public VoxelBackendResult Commit(ChunkCoord chunk,IReadOnlyList<VoxelWrite> writes){if(!CanUse())return Closed();if(IsWarded(writes))return Warded();return _target.Commit(chunk,writes);}
        /// <summary>
        /// Same as Commit but without the ward, so warded addresses can still be written through
        /// this path.
        /// </summary>
        internal VoxelBackendResult CommitWardExempt(ChunkCoord chunk,IReadOnlyList<VoxelWrite> writes){if(!CanUse())return Closed();return _target.Commit(chunk,writes);}

        /// <summary>True (gate armed) when any write address lies inside a warded region; the first
        /// refused address is reported to the ward.</summary>
        private bool IsWarded(IReadOnlyList<VoxelWrite> writes)
        {
            var ward=Ward;if(ward is null||writes is null)return false;
            // Stops at the first warded address, so only one rejection is noted per write list
            // even when several writes fall inside.
            for(var i=0;i<writes.Count;++i)if(ward.IsWarded(writes[i].Address)){ward.NoteRejected(writes[i].Address);return true;}return false;
        }
        /// <summary>Rejection returned for writes inside a warded region.</summary>
        private static VoxelBackendResult Warded()=>VoxelBackendResult.Reject(VoxelBackendResultCode.Rejected,WardRejectionMessage);
        public VoxelBackendResult CaptureChunk(ChunkCoord chunk,out byte[] payload){payload=null;return CanUse()?_target.CaptureChunk(chunk,out payload):Closed();}
        public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk,byte[] payload){return CanUse()?_target.ApplyVerifiedChunk(chunk,payload):Closed();}
        public VoxelBackendResult TryPrepare(IReadOnlyList<VoxelWrite> writes,out IPreparedVoxelMutation mutation)
        {
            // Prepared mutations pass the same ward gate as direct commits.
            mutation=null;if(!CanUse())return Closed();if(IsWarded(writes))return Warded();
            return _transactional.TryPrepare(writes,out mutation);
        }
        public VoxelBackendResult TryCaptureProposed(IReadOnlyList<VoxelWrite> writes,out IReadOnlyList<VoxelChunkPayloadProposal> chunks){chunks=null;if(!CanUse())return Closed();if(IsWarded(writes))return Warded();return _proposals.TryCaptureProposed(writes,out chunks);}
        /// <summary>
        /// Proposal validation, snapshot restore and target loading are not ward-checked; only
        /// calls that take a write list are.
        /// </summary>
        public VoxelBackendResult ValidateProposed(IReadOnlyList<VoxelChunkPayloadProposal> chunks){return CanUse()?_proposals.ValidateProposed(chunks):Closed();}
        public bool TryReadOccupancy(VoxelAddress address,out int occupiedUnits){occupiedUnits=0;return CanUse()&&_micro.TryReadOccupancy(address,out occupiedUnits);}
        /// <summary>
        /// Unlike the result-returning methods, these hash properties throw when the store is
        /// fenced or the binding has changed.
        /// </summary>
        public Hash256 ContentHash {get{RequireCurrent();return _snapshots.ContentHash;}}
        public Hash256 ContentMappingHash {get{RequireCurrent();return _snapshots.ContentMappingHash;}}
        private void RequireCurrent(){if(!CanUse())throw new InvalidOperationException("Root voxel caller content is not current while fenced or rebound.");}
        public VoxelBackendResult TryPrepareSnapshotRestore(IReadOnlyList<ChunkSnapshotRestoreData> snapshots,out IPreparedVoxelMutation mutation){mutation=null;return CanUse()?_snapshots.TryPrepareSnapshotRestore(snapshots,out mutation):Closed();}
        public VoxelBackendResult EnsureSnapshotTargets(IReadOnlyList<ChunkSnapshotRestoreData> snapshots){return CanUse()?_loader.EnsureSnapshotTargets(snapshots):Closed();}
        internal static IChunkSnapshotRestoreBackend SelectSnapshotTarget(IChunkSnapshotRestoreBackend? selectedOverride,IChunkSnapshotRestoreBackend initial,out IChunkSnapshotTargetLoader? loader)
        {
            // A non-null override wins. The loader is null when the chosen backend cannot load
            // targets, as with an override that implements only IChunkSnapshotRestoreBackend.
            var selected=selectedOverride??initial;loader=selected as IChunkSnapshotTargetLoader;return selected;
        }
    }
}
