/*
 * Holds, outside any Unity object, the native source fences and exported images that a chunk
 * capture produces, together with the root, controller, environment and transfer they were bound
 * to. The capture methods fill the fence and image fields. StageTransfer then moves values into
 * the NativeCurrentValueTransfer, or EndCapture abandons them, and either call makes the handle
 * terminal. ShutdownForRoot, BeginRetirementAfterRootDestruction or ObserveRetirementProof record
 * a worker retirement proof. Pump is polled afterwards: it disposes sources and images in
 * dependency order, waits while a source still needs a proof, then releases the ticket and
 * transfer. The file also defines a write-lookup witness that packs a chunk coordinate into a
 * 64-bit hash.
 */
using System;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZaOfflineCompositionRoot=IxdeZa.Bootstrap.IxdeZaOfflineCompositionRoot;

namespace IxdeZa.Bootstrap
{
    // App-side non-UnityEngine.Object token. One thread owns it. It carries the
    // validated stable chunk witness and current source parents across scene
    // unload, then retires scheduler work and source borrows in dependency order.
    internal sealed partial class NativeRootSourceRetirementHandle
    {
        private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        private readonly object _token=new object();
        /// <summary>
        /// Weak references keep the handle from holding the root or controller alive across unload;
        /// ShutdownExact passes the controller only if it is still reachable.
        /// </summary>
        private WeakReference _root,_controller;
        private VoxelPlayEnvironment _environment;
        private WorldDefinition _world;
        private VoxelChunk _requested;
        private Vector3d _requestedPosition;
        private NativeRootCurrentChunkDataInputFence _source;
        private NativeRootModelInputFence _models;
        private NativeRootTreeRingInputFence _ring;
        private NativeTreeModelImage _modelImage;
        private NativeTreeRingImage _ringImage;
        private NativeCurrentChunkDataImage _currentImage;
        private NativeRootCurrentChunkDataGroupInputFence _groupSource;
        private NativeRequiredCurrentChunkDataGroupImage _groupImage;
        private NativeRootDeferredVoxelWriteInputFence _writeSource;
        private NativeRootDeferredVegetationInputFence _vegetationSource;
        private NativeDeferredVoxelWriteImage _writeImage;
        private NativeDeferredVegetationImage _vegetationImage;
        private NativeCurrentValueTransfer _transfer;
        private IxdeZaOfflineCompositionRoot.RootSourceReadDependencyPermit _rootSourcePermit;
        /// <summary>
        /// _ticket comes from the constructor and is released on the final Pump pass; _earlyCleanup
        /// holds a cleanup owner taken from a capture failure and is disposed during the drain.
        /// </summary>
        private IDisposable _ticket,_earlyCleanup;
        /// <summary>
        /// Set by ShutdownExact or ObserveRetirementProof; Pump requires it before retiring any
        /// source that demands a proof.
        /// </summary>
        private NativeWorkerRetirementProof _proof;
        /// <summary>
        /// _terminal blocks further model capture and gates Pump; _detached records that a ring or
        /// tree clock was already retired so EndCapture does not retire one twice; _drained and
        /// _closed mark the two halves of Pump as done.
        /// </summary>
        private bool _detached,_joined,_drained,_closed,_terminal;
        /// <summary>
        /// Set to 1 when the lifecycle shutdown in ShutdownExact throws.
        /// </summary>
        private byte _failure;
        /// <summary>
        /// Accepted once, only when non-null and only when a transfer exists that asks for root
        /// source read dependencies; any other case throws.
        /// </summary>
        internal void AttachRootSourcePermit(IxdeZaOfflineCompositionRoot.RootSourceReadDependencyPermit permit)
        {
            ThreadOnly();
            if(_rootSourcePermit!=null||permit==null||_transfer?.RequiresRootSourceReadDependencies!=true)
                throw new InvalidOperationException("Root source dependency handle stage differs.");
            _rootSourcePermit=permit;
        }
        internal object Token{get{return _token;}}
        internal bool RequiresReadManifest{get;}
        internal bool RequiresCurrentGroup{get;}
        internal bool RequiresDeferredData=>_transfer?.IsCombined==true;
        internal NativeRootSourceRetirementHandle(IxdeZaOfflineCompositionRoot root,
            VoxelChunk requested,IDisposable ticket,
            bool requiredReadManifest=false,
            NativeCurrentValueTransfer transfer=null)
        {
            // A required-group transfer forces RequiresReadManifest on even when the caller passed
            // false. root must be non-null because its Controller and Environment are read
            // directly, and BindSource runs last, after every field is set.
            RequiresCurrentGroup=transfer?.IsRequiredGroup==true;
            RequiresReadManifest=requiredReadManifest||RequiresCurrentGroup;
            _transfer=transfer;_ticket=ticket;_root=new WeakReference(root);
            _controller=new WeakReference(root.Controller);
            _environment=root.Environment;_world=_environment.world;_requested=requested;
            _requestedPosition=requested==null?default(Vector3d):requested.position;
            transfer?.BindSource();}
        private void ThreadOnly()
        {if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Source retirement belongs to its owner thread.");}
        internal NativeRootModelInputFence CaptureModels(WorldDefinition world,IxdeZaPackRuntimeBindings bindings,
            IxdeZa.Core.Content.FrozenContentRegistry content,NativeStorageBudget budget,NativeDeadline deadline)
        {
            // Requires a non-terminal handle with no models captured yet and the very world
            // instance recorded at construction.
            ThreadOnly();NativeCurrentChunkLayout.Need(!_terminal&&_models==null&&(object)world==(object)_world,
                "retirement model capture context changed");
            try{
                // A whole-tree transfer captures with the default binding against the environment;
                // otherwise only the world is used.
                _models=_transfer?.RequiresWholeTree==true
                    ?NativeRootModelInputFence.CaptureForTreeModelImageWithDefaultBinding(
                        _environment,world,bindings,content,budget,deadline,long.MaxValue)
                    :NativeRootModelInputFence.CaptureForTreeModelImage(
                        world,bindings,content,budget,deadline,long.MaxValue);
                // The image is stored before return so Pump disposes it; a model cleanup failure
                // parks its cleanup owner in _earlyCleanup for Pump before rethrowing.
                _modelImage=_models.ExportTreeModels();return _models;
            }catch(NativeModelCaptureCleanupFailure failure){
                _earlyCleanup=failure.CleanupOwner;throw;}
        }
        internal void CaptureCurrent(NativeStorageBudget budget,NativeDeadline deadline,VoxelTemplatePlan borrowedPlan=null)
        {CaptureCurrentCore(budget,deadline,borrowedPlan,null);}
        /// <summary>
        /// Both growth entry points reject a null seed or a transfer lacking the matching flag
        /// before CaptureCurrentCore runs.
        /// </summary>
        internal void CaptureCurrentWithNativeGrowth(NativeStorageBudget budget,NativeDeadline deadline,
            VoxelTemplatePlan borrowedPlan,NativeRootSeedInputs seed)
        {
            if(_transfer?.RequiresNativeGrowth!=true||seed==null)
                throw new InvalidOperationException("Native growth requires exact profile2 source seed borrow.");
            CaptureCurrentCore(budget,deadline,borrowedPlan,seed);
        }
        internal void CaptureCurrentWithWholeTree(NativeStorageBudget budget,NativeDeadline deadline,
            VoxelTemplatePlan borrowedPlan,NativeRootSeedInputs seed)
        {
            if(_transfer?.RequiresWholeTree!=true||seed==null)
                throw new InvalidOperationException("WholeTREE requires exact original source seed borrow.");
            CaptureCurrentCore(budget,deadline,borrowedPlan,seed);
        }
        /// <summary>
        /// Captures the deferred-write source, then the deferred-vegetation source, each bounded by
        /// the model image's End. _models, _ring, _ringImage and _modelImage must already be set.
        /// </summary>
        private void CaptureDeferredData(NativeStorageBudget budget,NativeDeadline deadline)
        {
            try{_writeSource=NativeRootDeferredVoxelWriteInputFence.CaptureForDeferredVoxelWriteImage(
                    _environment,_models,_ring,_ringImage,budget,deadline,_modelImage.End);
                _writeImage=_writeSource.ExportForCombinedTransfer();
            }catch(NativeRootDeferredVoxelWriteInputFence.CaptureCleanupFailure f){
                // A cleanup failure hands back the fence, the image or another owner; each goes
                // into the field Pump already drains, or into _earlyCleanup, so the partial stage
                // is released later.
                if(f.CleanupOwner is NativeRootDeferredVoxelWriteInputFence fence)_writeSource=fence;
                else if(f.CleanupOwner is NativeDeferredVoxelWriteImage image)_writeImage=image;
                else _earlyCleanup=f.CleanupOwner;
                throw;}
            try{_vegetationSource=NativeRootDeferredVegetationInputFence.CaptureForDeferredVegetationImage(
                    _environment,_models,_ring,_ringImage,budget,deadline,_modelImage.End);
                _vegetationImage=_vegetationSource.ExportForCombinedTransfer();
            }catch(NativeRootDeferredVegetationInputFence.CaptureCleanupFailure f){
                if(f.CleanupOwner is NativeRootDeferredVegetationInputFence fence)_vegetationSource=fence;
                else if(f.CleanupOwner is NativeDeferredVegetationImage image)_vegetationImage=image;
                else _earlyCleanup=f.CleanupOwner;
                throw;}
            // Seal the sole whole-envelope value coordinate before exposing the
            // only public required-group image path. Transfer merely reuses it.
            _writeSource.RequireReadyWriteEnvelope(_writeImage);
            // The transfer receives all five images together only after the write envelope check
            // passes.
            _transfer.PrepareRequiredGroupWithDeferredData(_modelImage,_ringImage,_groupImage,_writeImage,_vegetationImage);
        }
        /// <summary>
        /// Adds up the model and ring parent loans reported by whichever of the group,
        /// deferred-write and deferred-vegetation sources exist; absent ones add zero.
        /// </summary>
        private void SourceLoans(out int models,out int rings)
        {
            models=0;rings=0;
            if(_groupSource!=null){
                _groupSource.RequirePartialRetirementParents(out int gm,out int gr);models+=gm;rings+=gr;}
            if(_writeSource!=null){_writeSource.SourceLoans(out int m,out int r);models+=m;rings+=r;}
            if(_vegetationSource!=null){_vegetationSource.SourceLoans(out int m,out int r);models+=m;rings+=r;}
        }
        internal void ValidateCurrent()
        {ThreadOnly();if(_source!=null)_source.RequireCurrent(_environment);if(_groupSource!=null)_groupSource.RequireCurrent(_environment);
            _writeSource?.RequireCurrent(_environment);_vegetationSource?.RequireCurrent(_environment);}
        internal void ValidateGroupRevisions(ChunkRevisionStore revisions)
        {ThreadOnly();_groupSource?.RequireReadRevisions(revisions);}
        internal VoxelPlayEnvironment TransferEnvironment{get{return _environment;}}
        internal void DropRequestSeedBorrow(){ThreadOnly();_ring?.DetachWholeTreeSeedBorrow();}
        internal NativeTreeModelImage TransferModels{get{return _modelImage;}}
        internal NativeTreeRingImage TransferRing{get{return _ringImage;}}
        internal NativeRootTreeRingInputFence TransferRingSource{get{return _ring;}}
        internal NativeRootCurrentChunkDataGroupInputFence TransferGroupSource{get{return _groupSource;}}
        internal NativeCurrentChunkDataImage TransferCurrent{get{return _currentImage;}}
        internal NativeRequiredCurrentChunkDataGroupImage TransferGroup{get{return _groupImage;}}
        /// <summary>
        /// Runs Check(true) on the group image when a current group is required and on the single
        /// current image otherwise.
        /// </summary>
        internal void TransferFinalClock()
        {
            ThreadOnly();
            if(RequiresCurrentGroup){
                _groupImage.Check(true);
            }else{
                _currentImage.Check(true);
            }
        }
        /// <summary>
        /// Validates parents and values and checks the image clock, then proceeds in fixed order:
        /// final expiry, a second clock check, BeginMove, ring clock retirement, seed-borrow
        /// detach, terminal flags, MoveValues.
        /// </summary>
        internal void StageTransfer()
        {
            ThreadOnly();
            int dm,dr;
            if(RequiresCurrentGroup){
                // dm and dr receive the model and ring parent counts that are later passed to the
                // ring clock retirement.
                _groupSource.RequireTransferParents(_models,_ring,_ringImage,_groupImage,out dm,out dr);
                _groupSource.RequireTransferredValues(_groupImage);
                _groupImage.Check(false);
            }else{
                _source.RequireTransferParents(_models,_ring,_ringImage,_currentImage,out dm,out dr);
                _source.RequireTransferredValues(_currentImage);
                _currentImage.Check(false);
            }
            _models.RequireTransferredTreeValues(_modelImage);_ring.RequireTransferredValues(_ringImage);
            if(RequiresDeferredData){
                _writeSource.RequireReadyWriteEnvelope(_writeImage);
                _writeSource.RequireCombinedTransfer(_models,_ring,_ringImage,_writeImage);
                _vegetationSource.RequireCombinedTransfer(_models,_ring,_ringImage,_vegetationImage);
                // On the combined path dm and dr are replaced by the SourceLoans totals, which
                // must be exactly 3 each; for example 3 model loans with 2 ring loans throws.
                SourceLoans(out dm,out dr);NativeDeferredLayout.Need(dm==3&&dr==3,
                    "combined successful source loans must be exactly3");
                _ringImage.RequireCombinedTransfer();
            }else _ringImage.RequireTransfer();
            // The final expiry is the model image's End, the same bound the deferred captures
            // used.
            _transfer.SetFinalExpiry(_modelImage.End);
            if(RequiresCurrentGroup)_groupImage.Check(false);
            else _currentImage.Check(false);
            _transfer.BeginMove();
            if(RequiresDeferredData)_ring.RetireClockForCombinedTransfer(_models,_ringImage,_modelImage,dm,dr);
            else _ring.RetireClockForTransfer(_models,_ringImage,_modelImage,dm,dr);
            // The flags are set before MoveValues, so a throw from MoveValues still leaves the
            // handle terminal with its clocks marked retired.
            _ring.DetachWholeTreeSeedBorrow();_ring.DetachNativeGrowthSeedBorrow();_requested=null;
            _detached=true;_terminal=true;
            _transfer.MoveValues();
        }
        /// <summary>
        /// Ends capture without a completed move. With a transfer, it quarantines the transfer and,
        /// unless already detached, retires exactly one clock. Without a transfer, it retires the
        /// ring clock for the root when both images exist. Every path makes the handle terminal so
        /// Pump can drain it.
        /// </summary>
        internal void EndCapture()
        {
            ThreadOnly();
            _requested=null;_rootSourcePermit=null;
            if(_transfer!=null){_transfer.Quarantine();
                // Combined capture retires only the tree clock, passing the summed model loans and
                // one ring parent if a ring image exists, else zero.
                if(!_detached&&RequiresDeferredData){
                    SourceLoans(out int ggm,out int ggr);
                    if(_modelImage!=null)_models.RetireTreeClock(_modelImage,ggm,
                        _ringImage!=null?1:0);
                    else _models?.RetireUnexportedTreeClock();
                    _detached=true;
                }
                // Preference order is group source with group image, then current source with
                // current image, then a bare model image, else the unexported tree clock.
                if(!_detached){
                    if(_groupSource!=null&&_groupImage!=null){
                        _groupSource.RequireTransferParents(_models,_ring,_ringImage,_groupImage,out int gm,out int gr);
                        _ring.RetireClockForTransfer(_models,_ringImage,_modelImage,gm,gr);
                    }else if(_source!=null&&_currentImage!=null){
                        _source.RequireTransferParents(_models,_ring,_ringImage,_currentImage,out int cm,out int cr);
                        _ring.RetireClockForTransfer(_models,_ringImage,_modelImage,cm,cr);
                    }else if(_modelImage!=null){
                        // gm comes from the current source's root retirement parents or the
                        // group's partial parents, and stays zero when neither exists.
                        int gm=0,gr=0;
                        if(_source!=null)_source.RequireRootRetirementParents(_models,_ring,_ringImage,out gm,out gr);
                        if(_groupSource!=null)_groupSource.RequirePartialRetirementParents(out gm,out gr);
                        _models.RetireTreeClock(_modelImage,gm,_ringImage!=null?1:0);
                    }else _models?.RetireUnexportedTreeClock();
                    _detached=true;
                }
                _terminal=true;return;
            }
            // A handle already detached by StageTransfer only needs the terminal flag.
            if(_detached){_terminal=true;return;}
            if(_ringImage!=null&&_modelImage!=null){
                int gm=0,gr=0;
                if(_source!=null)_source.RequireRootRetirementParents(_models,_ring,_ringImage,out gm,out gr);
                _ring.RetireClockForRoot(_models,_ringImage,_modelImage,gm,gr);
            }else if(_modelImage!=null){
                _models.RetireTreeClock(_modelImage,0,0);
            }else _models?.RetireUnexportedTreeClock();
            _requested=null;_detached=true;_terminal=true;
        }
        /// <summary>
        /// Proceeds only for the same root object, token and environment recorded at construction.
        /// </summary>
        internal void ShutdownForRoot(IxdeZaOfflineCompositionRoot root)
        {
            ThreadOnly();
            NativeCurrentChunkLayout.Need(_root?.Target==(object)root&&root.SourceRetirementToken==_token
                &&(object)root.Environment==(object)_environment,
                "retirement Root/environment/token changed");
            ShutdownExact();
        }

        private void ShutdownExact()
        {
            // After a join, a repeated call only confirms the environment has lost its world and
            // is no longer initialized.
            if(_joined){
                NativeCurrentChunkLayout.Need(_environment!=null&&(object)_environment.world==null&&!_environment.initialized,
                    "joined environment was rebound");return;}
            // Before joining, the environment must still hold the world captured at construction;
            // the controller is null if its weak target was collected.
            NativeCurrentChunkLayout.Need(_environment!=null&&_environment.world==(object)_world,
                "source environment/world was rebound or destroyed without proof");
            try{VoxelPlayFirstPersonController controller=_controller?.Target as VoxelPlayFirstPersonController;
                NativeWorkerRetirementProof p=VoxelPlay4SceneLifecycle.ShutdownBeforeSceneUnloadWithControllerProof(
                    _environment,controller);
                _proof=p;_joined=true;
            }catch{_failure=1;
                throw;}
        }
        // Test/application completion witness after a caller has independently
        // observed the same Root/token as actually terminal/destroyed.
        internal void BeginRetirementAfterRootDestruction()
        {
            ThreadOnly();
            // A root still reachable by reference must carry this handle's token; the next check
            // uses the type's own == and must see null.
            IxdeZaOfflineCompositionRoot root=_root?.Target as IxdeZaOfflineCompositionRoot;
            if((object)root!=null)
                NativeCurrentChunkLayout.Need(root.SourceRetirementToken==_token,
                    "caller Root lifecycle token changed");
            NativeCurrentChunkLayout.Need(root==null,
                "caller shutdown is only available after actual Root destruction");
            ShutdownExact();
        }
        /// <summary>
        /// The proof must report retired for this environment, and if one is already stored it must
        /// be the same instance.
        /// </summary>
        internal void ObserveRetirementProof(NativeWorkerRetirementProof proof)
        {ThreadOnly();
            NativeCurrentChunkLayout.Need(proof!=null,"missing source proof");
            proof.RequireRetired(_environment);
            if(_proof!=null)NativeCurrentChunkLayout.Need(_proof==(object)proof,"foreign retirement proof identity");
            _proof=proof;_joined=true;}
        /// <summary>
        /// Returns true once closed and false before terminal. A source needing a proof makes it
        /// return false while unjoined or while _environment is still set; already retired fields
        /// are null, so the next call resumes where this one stopped.
        /// </summary>
        internal bool Pump()
        {
            ThreadOnly();
            if(_closed)return true;
            if(!_terminal)return false;
            if(!_drained){
                if(RequiresDeferredData&&(_writeSource!=null||_vegetationSource!=null)){
                    // Both writer children retire only after their one composite
                    // join proof.
                    if(!_joined||_environment!=null)return false;
                    // Vegetation retires before writes, and both before the group and current
                    // sources.
                    NativeCurrentChunkLayout.Need(_proof!=null,
                        "combined deferred source died without exact proof");_proof.RequireRetired(_environment);
                    if(_vegetationSource!=null){_vegetationSource.Dispose();_vegetationSource=null;}
                    if(_writeSource!=null){_writeSource.Dispose();_writeSource=null;}
                }
                if(_groupSource!=null){
                    if(_groupSource.RequiresRetirementProof){
                        if(!_joined||_environment!=null)return false;
                        NativeCurrentChunkLayout.Need(_proof!=null,"group source died without observed exact join");
                        _proof.RequireRetired(_environment);
                        _groupSource.RetireSource(_proof);
                    }else _groupSource.Dispose();
                    _groupSource=null;
                }
                if(_source!=null){
                    if(_source.RequiresRetirementProof){
                        if(!_joined||_environment!=null)return false;
                        NativeCurrentChunkLayout.Need(_proof!=null,"source died without an observed exact join");
                        _proof.RequireRetired(_environment);
                        _source.RetireSource(_proof);
                    }
                    else _source.Dispose();
                    _source=null;
                }
                // After the sources come the early cleanup owner, the ring and model fences, then
                // every image, each nulled to prevent a second release.
                if(_earlyCleanup!=null){_earlyCleanup.Dispose();_earlyCleanup=null;}
                if(_ring!=null){_ring.Dispose();_ring=null;}
                if(_models!=null){_models.Dispose();_models=null;}
                if(_vegetationImage!=null){_vegetationImage.Dispose();_vegetationImage=null;}
                if(_writeImage!=null){_writeImage.Dispose();_writeImage=null;}
                if(_currentImage!=null){_currentImage.Dispose();_currentImage=null;}
                if(_groupImage!=null){_groupImage.Dispose();_groupImage=null;}
                if(_ringImage!=null){_ringImage.Dispose();_ringImage=null;}
                if(_modelImage!=null){_modelImage.Dispose();_modelImage=null;}
                _environment=null;_world=null;_requested=null;_root=null;_controller=null;_proof=null;
                _drained=true;
            }
            // Each of these references is cleared before the next step, and _closed short-circuits
            // all later calls.
            if(_ticket!=null){_ticket.Dispose();_ticket=null;}
            if(_transfer!=null){_transfer.SourceReleased();_transfer=null;}
            IxdeZaOfflineCompositionRoot.CompleteSourceRetirement(this);
            _closed=true;return true;
        }
        // Exact validated facts used only by the caller's stage helper.
        internal sealed class CombinedFacts
        {
            private NativeRootSourceRetirementHandle _handle;
            private NativeRootDeferredVoxelWriteInputFence _writes;
            private NativeRootDeferredVegetationInputFence _vegetation;
            private NativeDeferredVoxelWriteImage _writeImage;
            private NativeDeferredVegetationImage _vegetationImage;
            private IDisposable _wm,_ws,_wi,_vm,_vs,_vi;
            private NativeDeferredGraph _wSourceGraph,_vSourceGraph,_wImageGraph,_vImageGraph;
            private NativeDeferredGraph.PortableSeal _wSeal,_vSeal;
            internal CombinedFacts(NativeRootSourceRetirementHandle handle)
            {_handle=handle;}
            /// <summary>
            /// Snapshots the deferred-write and vegetation sources and images with their payments,
            /// tickets, graphs and seals. Both image tickets must match exact reservations in this
            /// budget, and all four handle fields must already be set.
            /// </summary>
            internal void Capture(NativeStorageBudget budget)
            {
                _writes=_handle._writeSource;_vegetation=_handle._vegetationSource;
                _writeImage=_handle._writeImage;_vegetationImage=_handle._vegetationImage;
                _writes.CombinedPayments(budget,out _wm,out _ws);
                _vegetation.CombinedPayments(budget,out _vm,out _vs);
                _wi=_writeImage.TransferTicket;_vi=_vegetationImage.TransferTicket;
                _wSourceGraph=_writes.TransferGraph;_vSourceGraph=_vegetation.TransferGraph;
                _wImageGraph=_writeImage.Graph;_vImageGraph=_vegetationImage.Graph;
                _wSeal=_writeImage._seal;_vSeal=_vegetationImage._seal;
                budget.RequireExactReservation(_wi);budget.RequireExactReservation(_vi);
            }
            /// <summary>
            /// Fails unless every snapshot is still the identical instance on the handle and its
            /// children, and both payment pairs still verify.
            /// </summary>
            internal void RequireCurrent()
            {
                NativeDeferredLayout.Need(ReferenceEquals(_writes,_handle._writeSource)
                    &&ReferenceEquals(_vegetation,_handle._vegetationSource)
                    &&ReferenceEquals(_writeImage,_handle._writeImage)
                    &&ReferenceEquals(_vegetationImage,_handle._vegetationImage),
                    "combined qualified source/image owner changed");
                NativeDeferredLayout.Need(ReferenceEquals(_writes.TransferGraph,_wSourceGraph)
                    &&ReferenceEquals(_vegetation.TransferGraph,_vSourceGraph)
                    &&ReferenceEquals(_writeImage.Graph,_wImageGraph)
                    &&ReferenceEquals(_vegetationImage.Graph,_vImageGraph)
                    &&ReferenceEquals(_writeImage._seal,_wSeal)
                    &&ReferenceEquals(_vegetationImage._seal,_vSeal),
                    "combined prepared source/portable graph or seal identity changed");
                _writes.RequirePayments(_wm,_ws);_vegetation.RequirePayments(_vm,_vs);
                NativeDeferredLayout.Need(ReferenceEquals(_writeImage.TransferTicket,_wi)
                    &&ReferenceEquals(_vegetationImage.TransferTicket,_vi),
                    "combined qualified image ticket changed");
            }
            // Prevent a retired handle/qualified source from pinning budget tickets or a
            // written portable image forever after token-only runner cleanup.
            internal void Clear()
            {_handle=null;_writes=null;_vegetation=null;_writeImage=null;_vegetationImage=null;
                _wm=_ws=_wi=_vm=_vs=_vi=null;_wSourceGraph=_vSourceGraph=_wImageGraph=_vImageGraph=null;
                _wSeal=_vSeal=null;}
        }
    }
    internal struct NativeConditionalWriteLookup
    {
        internal bool Enabled;internal long Hash;internal ChunkCoord Coordinate;
        internal int VoxelIndex,State;
        /// <summary>
        /// Compares every field, even on disabled lookups, so two disabled witnesses with different
        /// leftover fields differ.
        /// </summary>
        internal bool Same(NativeConditionalWriteLookup other)
        {return Enabled==other.Enabled&&Hash==other.Hash&&Coordinate.Equals(other.Coordinate)
            &&VoxelIndex==other.VoxelIndex&&State==other.State;}
        internal void RequireShape()
        {if(!Enabled)return;
            // && binds tighter than ||, so this throws when State is neither 0 nor 1, when Hash
            // does not decode to Coordinate, or when the ring hash of the chunk centre differs
            // from Hash.
            if(State!=0
                &&State!=1
                ||!Coordinate.Equals(Decode(Hash))||NativeTreeRingLayout.Hash(Center(Coordinate))!=Hash)
                throw new InvalidOperationException(
                    "Conditional WRITE lookup witness has an invalid native hash/state.");}
        /// <summary>
        /// Reads a biased 24-bit X from bits 40–63, a 16-bit Y from bits 24–39 and a 24-bit Z from
        /// bits 0–23; 0x8000008000800000 decodes to (0,0,0) and 0x8000018000800000 to (1,0,0).
        /// </summary>
        internal static ChunkCoord Decode(long hash)
        {ulong u=unchecked((ulong)hash);return new ChunkCoord((int)((u>>40)&0xffffff)-0x800000,
            (int)((u>>24)&0xffff)-0x8000,(int)(u&0xffffff)-0x800000);}
        /// <summary>
        /// Centre of a 16-unit chunk: coordinate (1,-1,0) maps to (24,-8,8).
        /// </summary>
        internal static Vector3d Center(ChunkCoord c)
        {return new Vector3d(c.X*16d+8d,c.Y*16d+8d,c.Z*16d+8d);}
    }
}
