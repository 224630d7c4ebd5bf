/*
 * Captures a same-frame snapshot of a voxel environment's deferred voxel writes and hands it out
 * once as a separately owned image. CaptureForDeferredVoxelWriteImage first checks that the model
 * fence, ring fence, ring image, budget and deadline belong together. It then takes one loan on
 * each fence, reserves budget and builds the graph. Export copies that graph into a
 * NativeDeferredVoxelWriteImage that has its own reservation and its own ring retain. Both types
 * are bound to the creating thread, and the fence is also bound to its creating frame; a sealed
 * export can later move its graph, seal and reservation into a receiver through MoveTo.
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
    /// Owns one exported deferred graph, its optional seal and its budget reservation. _dependent
    /// marks that it holds a deferred retain on Ring, which Dispose or MoveTo must release.
    /// </summary>
    sealed class NativeDeferredVoxelWriteImage:IDisposable
    {
        internal readonly NativeTreeRingImage Ring;internal NativeDeferredGraph Graph;IDisposable _ticket;NativeCurrentValueTransfer _receiver;internal NativeDeferredGraph.PortableSeal _seal;
        /// <summary>
        /// _loan allows at most one outstanding target. _thread pins every check and Dispose to the
        /// thread that constructed the image.
        /// </summary>
        bool _loan,_closed,_dependent;readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Without a receiver the image retains the ring at once. A transfer receiver starts
        /// non-dependent and gets its retain only when MoveTo counts a transferred deferred on its
        /// ring.
        /// </summary>
        internal NativeDeferredVoxelWriteImage(NativeTreeRingImage ring,IDisposable ticket,NativeCurrentValueTransfer receiver=null)
        {Ring=ring;_ticket=ticket;_receiver=receiver;if(receiver==null){ring.RetainDeferred();_dependent=true;}}
        /// <summary>
        /// A receiver image also fails here until its owning transfer is published.
        /// </summary>
        internal void Check(bool callback)
        {if(_closed||_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Deferred image is closed or foreign-thread.");_receiver?.RequirePublished();Ring.Check(callback);}
        internal void Loan(){Check(false);if(_loan)throw new InvalidOperationException("Deferred image already has a target.");_loan=true;}
        internal void Return(){_loan=false;}
        internal IDisposable TransferTicket{get{return _ticket;}}
        /// <summary>
        /// Only an unloaned, sealed image that still holds its ring retain can create a receiver.
        /// The receiver gets no ticket, so nothing is paid twice before MoveTo hands the ticket
        /// over.
        /// </summary>
        internal NativeDeferredVoxelWriteImage NewTransferReceiver(NativeCurrentValueTransfer owner,NativeTreeRingImage ring)
        {Check(false);if(_loan||!_dependent||_seal==null)throw new InvalidOperationException("Deferred transfer requires sealed exclusive image.");return new NativeDeferredVoxelWriteImage(ring,null,owner);}
        /// <summary>
        /// The receiver takes the graph, seal and ticket, and the deferred count moves from this
        /// ring to the receiver's. This image ends closed and empty, so its later Dispose releases
        /// nothing.
        /// </summary>
        internal void MoveTo(NativeDeferredVoxelWriteImage receiver)
        {receiver.Graph=Graph;receiver._seal=_seal;receiver._ticket=_ticket;Ring.ReleaseDeferred();receiver.Ring.AddTransferredDeferred();receiver._dependent=true;Graph=null;_seal=null;_ticket=null;_dependent=false;_closed=true;}
        public void Dispose()
        {
            // The thread and loan checks run before the closed check, so even a closed image
            // throws while a target is loaned or when called from another thread.
            if(_thread!=Thread.CurrentThread.ManagedThreadId||_loan)throw new InvalidOperationException("Deferred image retains an owned target/foreign thread.");
            if(_closed)return;
            if(Graph!=null){Graph.Clear();Graph=null;}if(_seal!=null){_seal.Clear();_seal=null;}
            if(_ticket!=null){_ticket.Dispose();_ticket=null;}if(_dependent){Ring.ReleaseDeferred();_dependent=false;}_closed=true;
        }
    }
    sealed class NativeRootDeferredVoxelWriteInputFence:IDisposable
    {
        VoxelPlayEnvironment _source;WorldDefinition _world;VoxelDefinition[] _definitions;int _definitionCount,_flags;IxdeZaPackRuntimeBindings _bindings;NativeRootModelInputFence _models;NativeRootTreeRingInputFence _ring;NativeTreeRingImage _image;NativeStorageBudget _budget;
        /// <summary>
        /// The loan flags let Dispose return each loan exactly once. _exportedImage lets
        /// RequireCombinedTransfer accept only the image this fence exported.
        /// </summary>
        NativeDeferredGraph _graph;IDisposable _metadata,_ticket;bool _closed,_exported,_modelLoan,_ringLoan;NativeDeferredVoxelWriteImage _exportedImage;
        /// <summary>
        /// _frame ties the fence to the frame it was created in, and Passive fails in any later
        /// frame.
        /// </summary>
        readonly int _thread=Thread.CurrentThread.ManagedThreadId,_frame=Time.frameCount;
        /// <summary>
        /// Packs eleven producer switches into bits 0 to 10. For example, enabled plus enableTrees
        /// gives 1|16 = 17, so toggling any switch changes the value RequireCurrent compares.
        /// </summary>
        static int Flags(VoxelPlayEnvironment source)
        {return(source.enabled?1:0)|(source.enableGeneration?2:0)|(source.generateAroundCamera?4:0)|(source.multiThreadGeneration?8:0)|(source.enableTrees?16:0)
            |(source.enableVegetation?32:0)|(source.enableOres?64:0)|(source.enableDetailGenerators?128:0)|(source.executePendingTasks?256:0)|(source.serverMode?512:0)|(source.applicationIsPlaying?1024:0);}
        internal static NativeRootDeferredVoxelWriteInputFence CaptureForDeferredVoxelWriteImage(
            VoxelPlayEnvironment source,NativeRootModelInputFence models,NativeRootTreeRingInputFence ring,NativeTreeRingImage ringImage,NativeStorageBudget budget,
            NativeDeadline originalDeadline,long sharedCeiling)
        {
            // Budget and deadline are matched by reference, so only the ring image's own ledger
            // and deadline are accepted.
            if(source==null||models==null||ring==null||ringImage==null||budget==null||originalDeadline==null||!ReferenceEquals(ringImage.Budget,budget)||!ReferenceEquals(ringImage.Models.Deadline,originalDeadline))
                throw new InvalidOperationException("Deferred source requires its exact existing model/ring/budget/deadline authority.");
            ringImage.Models.ClampEnd(sharedCeiling);ringImage.Check(true);
            // A fixed metadata reservation is taken first; the later source ticket pays only the
            // image size beyond it.
            IDisposable metadata=budget.ReserveAuthorityProof(131072L);
            NativeRootDeferredVoxelWriteInputFence result=null;
            // Nulling metadata as soon as the result owns it keeps the catch from disposing the
            // reservation twice.
            try{result=new NativeRootDeferredVoxelWriteInputFence(){_metadata=metadata,_source=source,_models=models,_ring=ring,_image=ringImage,_budget=budget};metadata=null;
                NativeDeferredLayout.Qualify();ring.RequireDeferredAuthority(source,models,ringImage);result._world=source.world;result._definitions=source.voxelDefinitions;result._definitionCount=source.voxelDefinitionsCount;result._flags=Flags(source);
                // Each loan flag is set right after its loan is taken, so if capture fails between
                // them, Dispose returns only the loans that exist.
                result._bindings=models.RequireDeferredBindings(source.world);models.RetainDeferredSource(source.world);result._modelLoan=true;ring.RetainDeferredSource(source,models,ringImage);result._ringLoan=true;
                NativeDeferredCounts counts=NativeDeferredGraph.Precount(source,result._bindings,ringImage.Models.Content,result.Passive,false,false);
                // counts.Source gives the full image size, and the metadata already paid is
                // subtracted from it. The checked subtraction throws OverflowException instead of
                // wrapping.
                long image=counts.Source(result._bindings.VoxelBindings.Count);result._ticket=budget.ReserveAuthorityProof(checked(image-131072L));
                // Passive is passed in, so the graph can recheck thread and frame while it is
                // being built.
                result._graph=NativeDeferredGraph.Capture(source,result._bindings,ringImage.Models.Content,counts,ring.ResolveDeferredAlias,result.Passive,false);
                // The result is moved to a local and nulled before returning, so the catch never
                // disposes a fence that was already handed out.
                ringImage.Check(true);result.RequireCurrent(source);result.Passive();NativeRootDeferredVoxelWriteInputFence output=result;result=null;return output;
            }
            catch(Exception error)
            {
                // Disposing the result releases metadata, ticket and loans together. If that
                // cleanup throws, both errors travel in CaptureCleanupFailure along with the
                // object that still owns them.
                if(result!=null){try{result.Dispose();}catch(Exception cleanup){throw new CaptureCleanupFailure(error,cleanup,result);}}
                else if(metadata!=null){IDisposable acquired=metadata;metadata=null;try{acquired.Dispose();}catch(Exception cleanup){throw new CaptureCleanupFailure(error,cleanup,acquired);}}
                throw;
            }
        }
        /// <summary>
        /// CleanupOwner is the object whose cleanup failed and which still holds what it reserved.
        /// </summary>
        internal sealed class CaptureCleanupFailure:InvalidOperationException
        {
            internal readonly IDisposable CleanupOwner;internal CaptureCleanupFailure(Exception error,Exception cleanup,IDisposable owner):base("Deferred source capture retains its paid cleanup and any acquired exact parent loans.",new AggregateException(error,cleanup)){CleanupOwner=owner;}
        }
        void Passive(){if(_closed||_thread!=Thread.CurrentThread.ManagedThreadId||_frame!=Time.frameCount)throw new InvalidOperationException("Deferred source lifetime/frame changed.");_image.Check(false);}
        /// <summary>
        /// Passive runs both before and after the nested model, ring and graph checks, so a close
        /// or frame change during those checks is still caught.
        /// </summary>
        internal void RequireCurrent(VoxelPlayEnvironment source)
        {Passive();NativeDeferredLayout.Need(ReferenceEquals(source,_source)&&source!=null&&source.initialized&&ReferenceEquals(source.world,_world)&&ReferenceEquals(source.voxelDefinitions,_definitions)&&source.voxelDefinitionsCount==_definitionCount&&Flags(source)==_flags,"source context/producer flags changed");_models.RequireCurrent(_world,_bindings);_ring.RequireCurrent(source);_graph.RequireSource(source);Passive();}
        internal NativeDeferredVoxelWriteImage ExportDeferredVoxelWrites(){return Export(false);}
        internal NativeDeferredVoxelWriteImage ExportForCombinedTransfer(){return Export(true);}
        /// <summary>
        /// With a whole-tree source, both graphs must carry the whole-tree proof. With a ready
        /// source, both must also pass the ready-graph check. With neither, nothing is checked.
        /// </summary>
        internal void RequireReadyWriteEnvelope(NativeDeferredVoxelWriteImage image)
        {
            if(_ring.WholeTreeSource!=null){NativeWholeTreeGraphProof.Require(_graph);NativeWholeTreeGraphProof.Require(image.Graph);}
            if(_ring.ReadySource==null)return;
            _ring.RequireReadyGraph(_graph);_ring.RequireReadyGraph(image.Graph);
        }
        /// <summary>
        /// Export is one-shot: _exported stays set after success, so a second call throws.
        /// </summary>
        NativeDeferredVoxelWriteImage Export(bool seal)
        {
            if(_closed||_exported)throw new InvalidOperationException("Deferred export is closed/already consumed.");
            _image.Check(true);RequireCurrent(_source);IDisposable ticket=_budget.ReserveAuthorityProof(_graph.ImageBytes);NativeDeferredVoxelWriteImage receiver=null;
            try
            {
                // Once the receiver owns the ticket, ticket is nulled. On failure the catch then
                // disposes the receiver, which frees the ticket, instead of disposing the ticket
                // directly.
                receiver=new NativeDeferredVoxelWriteImage(_image,ticket);ticket=null;receiver.Graph=_graph.PortableCopy(Passive);if(seal)receiver._seal=receiver.Graph.SealPortable();receiver.Check(true);
                RequireCurrent(_source);receiver.Check(false);_exported=true;_exportedImage=receiver;NativeDeferredVoxelWriteImage output=receiver;receiver=null;return output;
            }
            catch(Exception error){IDisposable paid=receiver!=null?(IDisposable)receiver:ticket;if(paid!=null){try{paid.Dispose();}catch(Exception cleanup){throw new CaptureCleanupFailure(error,cleanup,paid);}} throw;}
        }
        internal void RequireCombinedTransfer(NativeRootModelInputFence models,NativeRootTreeRingInputFence ring,NativeTreeRingImage ringImage,NativeDeferredVoxelWriteImage image)
        {
            // Every participant must be the exact instance this fence captured or exported, and
            // both loans must still be held.
            NativeDeferredLayout.Need(!_closed&&_exported&&ReferenceEquals(_models,models)&&ReferenceEquals(_ring,ring)&&ReferenceEquals(_image,ringImage)&&_modelLoan&&_ringLoan&&ReferenceEquals(_exportedImage,image)&&image!=null&&ReferenceEquals(image.Ring,ringImage),"combined deferred exact issuer changed");
            image.Check(false);_graph.RequirePortable(image.Graph,image._seal,null);
        }
        internal NativeDeferredGraph TransferGraph{get{return _graph;}}
        /// <summary>
        /// Returns the reservations this fence still holds in its fields, after the budget confirms
        /// each is an exact reservation on it. Dispose still releases them.
        /// </summary>
        internal void CombinedPayments(NativeStorageBudget budget,out IDisposable metadata,out IDisposable source)
        {NativeDeferredLayout.Need(ReferenceEquals(_budget,budget),"combined source payment ledger changed");metadata=_metadata;source=_ticket;budget.RequireExactReservation(metadata);budget.RequireExactReservation(source);}
        internal void RequirePayments(IDisposable metadata,IDisposable source){NativeDeferredLayout.Need(ReferenceEquals(_metadata,metadata)&&ReferenceEquals(_ticket,source),"combined qualified source payments changed");}
        internal void SourceLoans(out int models,out int rings){models=_modelLoan?1:0;rings=_ringLoan?1:0;}
        public void Dispose()
        {
            // Only the owning thread may dispose. There is no closed check, but the nulled fields
            // and cleared flags make a second call release nothing.
            if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Deferred source belongs to its owner thread.");
            _closed=true;if(_graph!=null){_graph.Clear();_graph=null;}_source=null;_world=null;_definitions=null;_bindings=null;_image=null;_exportedImage=null;
            // The exported image is only dereferenced and keeps its own reservation and ring
            // retain. Loans are returned ring first, then models, which is the reverse of capture
            // order.
            if(_ticket!=null){_ticket.Dispose();_ticket=null;}if(_metadata!=null){_metadata.Dispose();_metadata=null;}if(_ringLoan){_ring.ReturnDeferredSource();_ringLoan=false;}
            if(_modelLoan){_models.ReturnDeferredSource();_modelLoan=false;}_ring=null;_models=null;_budget=null;
        }
    }
}
