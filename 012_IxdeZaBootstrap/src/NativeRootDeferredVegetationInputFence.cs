/*
 * Copies VoxelPlay's deferred vegetation state into a NativeDeferredGraph while the borrowed
 * tree-ring image stays live. It then exports a portable copy once as a
 * NativeDeferredVegetationImage, sealed when meant for a combined transfer. Capture precounts the
 * source, pays the budget in two reservations, and passes Passive as a callback, so every step
 * runs on the constructing thread in the capture frame. The exported image holds its own ticket
 * and ring hold and can move them to a transfer receiver. The fence keeps its graph, payments and
 * model and ring loans until Dispose.
 */
using System;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;
namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Owns an exported graph, its optional portable seal and a budget ticket. Built without a
    /// receiver, it takes a deferred hold on its ring at once. A transfer receiver takes none until
    /// MoveTo adds a transferred hold, and its Check also requires the receiver to be published.
    /// </summary>
    sealed class NativeDeferredVegetationImage : IDisposable
    {
        internal readonly NativeTreeRingImage Ring;
        internal NativeDeferredGraph Graph;
        IDisposable _ticket;
        NativeCurrentValueTransfer _receiver;
        internal NativeDeferredGraph.PortableSeal _seal;
        bool _loan, _closed,_dependent;
        readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        internal NativeDeferredVegetationImage(NativeTreeRingImage ring,IDisposable ticket,
            NativeCurrentValueTransfer receiver=null){Ring=ring;_ticket=ticket;_receiver=receiver;
            if(receiver==null){ring.RetainDeferred();_dependent=true;}}
        internal void Check(bool callback){if(_closed||_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Deferred image is closed or foreign-thread.");
            if(_receiver!=null)_receiver.RequirePublished();Ring.Check(callback);}
        /// <summary>
        /// Marks the single target holding this image; Dispose throws until Return clears the mark.
        /// </summary>
        internal void Loan(){Check(false);if(_loan)throw new InvalidOperationException(
            "Deferred image already has a target.");_loan=true;}
        internal void Return(){_loan=false;}
        internal IDisposable TransferTicket{get{return _ticket;}}
        /// <summary>
        /// Only an unloaned image that holds its ring and has a seal may hand off. Export sets the
        /// seal only on the combined-transfer path.
        /// </summary>
        internal NativeDeferredVegetationImage NewTransferReceiver(
            NativeCurrentValueTransfer owner,NativeTreeRingImage ring){
            Check(false);
            if(_loan||!_dependent||_seal==null)throw new InvalidOperationException(
                "Deferred transfer requires sealed exclusive image.");
            return new NativeDeferredVegetationImage(ring,null,owner);
        }
        /// <summary>
        /// Hands the graph, seal and ticket to the receiver and swaps this ring's hold for a
        /// transferred hold on the receiver's ring. It then closes this image, so a later Dispose
        /// here releases nothing.
        /// </summary>
        internal void MoveTo(NativeDeferredVegetationImage receiver){
            receiver.Graph=Graph;receiver._seal=_seal;receiver._ticket=_ticket;
            Ring.ReleaseDeferred();receiver.Ring.AddTransferredDeferred();
            receiver._dependent=true;
            Graph=null;_seal=null;_ticket=null;_dependent=false;_closed=true;
        }
        /// <summary>
        /// Runs only on the owner thread and never while loaned, even when closed. Otherwise it
        /// clears the graph and seal, disposes the ticket and drops the ring hold once.
        /// </summary>
        public void Dispose(){
            if(_thread!=Thread.CurrentThread.ManagedThreadId||_loan)throw new InvalidOperationException("Deferred image retains an owned target/foreign thread.");
            if(_closed)return;
            if(Graph!=null){Graph.Clear();Graph=null;}
            if(_seal!=null){_seal.Clear();_seal=null;}
            if(_ticket!=null){_ticket.Dispose();_ticket=null;}
            if(_dependent){Ring.ReleaseDeferred();_dependent=false;}_closed=true;}
    }

    /// Captures the deferred vegetation source while the borrowed tree-ring image is live.
    /// It rechecks the borrowed model/ring authority beside every scalar, reserves a bounded
    /// authority proof, then captures only precounted source collections. Disposing it
    /// releases loans and tickets.
    sealed class NativeRootDeferredVegetationInputFence : IDisposable
    {
        VoxelPlayEnvironment _source;WorldDefinition _world;VoxelDefinition[] _definitions;
        int _definitionCount, _flags;IxdeZaPackRuntimeBindings _bindings;
        NativeRootModelInputFence _models;NativeRootTreeRingInputFence _ring;
        NativeTreeRingImage _image;NativeStorageBudget _budget;NativeDeferredGraph _graph;
        IDisposable _metadata,_ticket;bool _closed,_exported,_modelLoan,_ringLoan;
        NativeDeferredVegetationImage _exportedImage;
        readonly int _thread=Thread.CurrentThread.ManagedThreadId,_frame=Time.frameCount;
        /// <summary>
        /// Packs eleven environment switches into bits 1 to 1024 for a single compare. For example,
        /// enabled, enableTrees and applicationIsPlaying alone give 1 + 16 + 1024 = 1041.
        /// </summary>
        static int Flags(VoxelPlayEnvironment source){return (source.enabled?1:0)|(source.enableGeneration?2:0)|(source.generateAroundCamera?4:0)|(source.multiThreadGeneration?8:0)|(source.enableTrees?16:0)|(source.enableVegetation?32:0)|(source.enableOres?64:0)|(source.enableDetailGenerators?128:0)|(source.executePendingTasks?256:0)|(source.serverMode?512:0)|(source.applicationIsPlaying?1024:0);}
        internal static NativeRootDeferredVegetationInputFence CaptureForDeferredVegetationImage(
            VoxelPlayEnvironment source,NativeRootModelInputFence models,
            NativeRootTreeRingInputFence ring,NativeTreeRingImage ringImage,
            NativeStorageBudget budget,NativeDeadline originalDeadline,long sharedCeiling)
        {
            if(source==null||models==null||ring==null||ringImage==null||budget==null||
                originalDeadline==null||!ReferenceEquals(ringImage.Budget,budget)||
                !ReferenceEquals(ringImage.Models.Deadline,originalDeadline))
                throw new InvalidOperationException(
                    "Deferred source requires its exact existing model/ring/budget/deadline authority.");
            ringImage.Models.ClampEnd(sharedCeiling);ringImage.Check(true);
            // The fixed first reservation moves into the fence, and metadata is nulled so only the
            // fence's Dispose releases it.
            IDisposable metadata=budget.ReserveAuthorityProof(131072L);
            NativeRootDeferredVegetationInputFence f=null;
            try{
                f=new NativeRootDeferredVegetationInputFence {_metadata=metadata,
                    _source=source,_models=models,_ring=ring,_image=ringImage,_budget=budget};metadata=null;
                NativeDeferredVegetationLayout.Qualify();ring.RequireDeferredAuthority(source,models,ringImage);
                f._world=source.world;f._definitions=source.voxelDefinitions;
                f._definitionCount=source.voxelDefinitionsCount;f._flags=Flags(source);
                f._bindings=models.RequireDeferredBindings(source.world);
                models.RetainDeferredSource(source.world);f._modelLoan=true;
                ring.RetainDeferredSource(source,models,ringImage);f._ringLoan=true;
                // Counting comes before the second reservation, which tops up to counts.Source.
                // For example, 150000 source bytes would reserve 150000 - 131072 = 18928 more, all
                // before the graph is captured from those counts.
                NativeDeferredCounts counts=NativeDeferredGraph.Precount(source,f._bindings,
                    ringImage.Models.Content,f.Passive,false,true);
                long sourceBytes=counts.Source(f._bindings.VoxelBindings.Count);
                f._ticket=budget.ReserveAuthorityProof(checked(sourceBytes-131072L));
                f._graph=NativeDeferredGraph.Capture(source,f._bindings,
                    ringImage.Models.Content,counts,ring.ResolveDeferredAlias,f.Passive,false);
                ringImage.Check(true);f.RequireCurrent(source);f.Passive();
                NativeRootDeferredVegetationInputFence r=f;f=null;return r;
            }catch(Exception error){
                // Disposes the fence if it was built, which returns whatever loans were flagged,
                // otherwise only the fixed reservation. A throwing cleanup is wrapped together
                // with the original error.
                if(f!=null){try{f.Dispose();}catch(Exception cleanup){throw new CaptureCleanupFailure(error,cleanup,f);}}
                else if(metadata!=null){var owner=metadata;metadata=null;
                    try{owner.Dispose();}catch(Exception cleanup){
                    throw new CaptureCleanupFailure(error,cleanup,owner);}}
                throw;
            }
        }
        /// <summary>
        /// Lifetime guard; it is also handed as a callback to Precount, Capture and PortableCopy.
        /// </summary>
        void Passive(){if(_closed||_thread!=Thread.CurrentThread.ManagedThreadId||
            _frame!=Time.frameCount)throw new InvalidOperationException("Deferred source lifetime/frame changed.");
            _image.Check(false);}
        /// <summary>
        /// Recheck: environment, world, definitions, count and flags must be unchanged, both
        /// parents still current, and the graph still matching the source.
        /// </summary>
        internal void RequireCurrent(VoxelPlayEnvironment source){Passive();
            NativeDeferredLayout.Need(ReferenceEquals(source,_source)&&source!=null&&
                source.initialized&&ReferenceEquals(source.world,_world)&&
                ReferenceEquals(source.voxelDefinitions,_definitions)&&
                source.voxelDefinitionsCount==_definitionCount&&Flags(source)==_flags,
                "source context/producer flags changed");_models.RequireCurrent(_world,_bindings);
            _ring.RequireCurrent(source);_graph.RequireSource(source);Passive();}
        internal NativeDeferredVegetationImage ExportDeferredVegetation(){
            return Export(false);
        }

        internal NativeDeferredVegetationImage ExportForCombinedTransfer(){
            return Export(true);
        }

        /// <summary>
        /// Single-use export. It reserves the graph's ImageBytes, which the image then owns, and
        /// fills the image with a portable copy, sealed when seal is true. Rechecks after copying
        /// confirm the source is unchanged before the export is marked consumed.
        /// </summary>
        NativeDeferredVegetationImage Export(bool seal){
            if(_closed||_exported)throw new InvalidOperationException(
                "Deferred export is closed/already consumed.");
            _image.Check(true);RequireCurrent(_source);
            IDisposable budget=_budget.ReserveAuthorityProof(_graph.ImageBytes);
            NativeDeferredVegetationImage image=null;
            try{
                image=new NativeDeferredVegetationImage(_image,budget,null);budget=null;
                image.Graph=_graph.PortableCopy(Passive);
                if(seal)image._seal=image.Graph.SealPortable();
                image.Check(true);RequireCurrent(_source);image.Check(false);
                _exported=true;_exportedImage=image;NativeDeferredVegetationImage result=image;
                image = null;return result;
            }catch(Exception error){
                var cleanup=image!=null?(IDisposable)image:budget;
                if(cleanup!=null)try{cleanup.Dispose();}catch(Exception cleanupError){
                    throw new CaptureCleanupFailure(error,cleanupError,cleanup);}
                throw;
            }
        }
        /// <summary>
        /// Combined transfer needs the export done, the exact parents, both loans, and the same
        /// image on the same ring. That image's graph must still match the live one under its seal.
        /// </summary>
        internal void RequireCombinedTransfer(NativeRootModelInputFence models,
            NativeRootTreeRingInputFence ring,NativeTreeRingImage ringImage,
            NativeDeferredVegetationImage image)
        {
            NativeDeferredLayout.Need(!_closed&&_exported&&ReferenceEquals(_models,models)&&
                ReferenceEquals(_ring,ring)&&ReferenceEquals(_image,ringImage)&&_modelLoan&&
                _ringLoan&&ReferenceEquals(_exportedImage,image)&&image!=null&&
                ReferenceEquals(image.Ring,ringImage),"combined deferred exact issuer changed");
            image.Check(false);
            _graph.RequirePortable(image.Graph,image._seal,null);
        }
        internal NativeDeferredGraph TransferGraph{get{return _graph;}}
        /// <summary>
        /// Hands out the two reservations after the budget confirms each is an exact reservation.
        /// The fence keeps both references, so its Dispose still disposes them.
        /// </summary>
        internal void CombinedPayments(NativeStorageBudget budget,
            out IDisposable metadata,out IDisposable source){
            NativeDeferredLayout.Need(ReferenceEquals(_budget,budget),
                "combined source payment ledger changed");
            metadata=_metadata;source=_ticket;budget.RequireExactReservation(metadata);
            budget.RequireExactReservation(source);
        }
        internal void RequirePayments(IDisposable metadata,IDisposable source){
            NativeDeferredLayout.Need(ReferenceEquals(_metadata,metadata)&&
                ReferenceEquals(_ticket,source),"combined qualified source payments changed");
        }
        internal void SourceLoans(out int models,out int rings){models=_modelLoan?1:0;rings=_ringLoan?1:0;}
        /// <summary>
        /// Closes first so any later Passive fails. Then it clears the graph, releases the source
        /// ticket before the fixed reservation, and returns the ring loan before the model loan.
        /// </summary>
        public void Dispose(){
            if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Deferred source belongs to its owner thread.");
            _closed=true;
            if(_graph!=null){_graph.Clear();_graph=null;}
            _source=null;_world=null;_definitions=null;_bindings=null;_image=null;_exportedImage=null;
            if(_ticket!=null){_ticket.Dispose();_ticket=null;}
            if(_metadata!=null){_metadata.Dispose();_metadata=null;}
            if(_ringLoan){_ring.ReturnDeferredSource();_ringLoan=false;}
            if(_modelLoan){_models.ReturnDeferredSource();_modelLoan=false;}
            _ring=null;_models=null;_budget=null;
        }
        /// <summary>
        /// Carries the original and cleanup errors together with the object whose cleanup failed.
        /// </summary>
        internal sealed class CaptureCleanupFailure : InvalidOperationException {
            internal readonly IDisposable CleanupOwner;
            internal CaptureCleanupFailure(Exception error,Exception cleanup,
                IDisposable owner):base("Deferred source capture retains its paid cleanup and any acquired exact parent loans.",new AggregateException(error,cleanup)){CleanupOwner=owner;}
        }
    }
}
