/*
 * Holds a group of chunk members with shared keys and four optional child images (properties,
 * Micro, boundary and light queues), tied to a ring image by a deferred retain count, plus a
 * metadata snapshot struct and layout helpers. Each child is stored twice, in a public field and a
 * private owner field, and the checks compare the pair so a replaced child is caught. Children
 * attach once each, in an order the checks enforce: Micro before a boundary, and a boundary with
 * its lighting configuration before light-queue export. Transfer and disposal follow the resident
 * image: an empty receiver, MoveTo, then closing the source.
 */
using System;
using System.Reflection;
using System.Threading;
using VoxelPlay;
using Unity.Collections.LowLevel.Unsafe;
using L = IxdeZa.Bootstrap.NativeCurrentChunkLayout;

namespace IxdeZa.Bootstrap
{
    /// <summary>Group image: aliases the Ring and owns the member arrays together with the property, Micro,
    /// boundary and light-queue children. Dispose/loan/transfer forms mirror resident Current images and
    /// reject a replaced owner or a foreign thread.</summary>
    internal sealed class NativeRequiredCurrentChunkDataGroupImage:IDisposable
    {
        internal readonly NativeTreeRingImage Ring;
        internal readonly NativeSourceReadDependencyMembership SourceDependencies;
        internal NativeRequiredCurrentMember[] Members;
        internal string[] Keys;
        internal NativeCurrentPropertyImage Properties;
        internal NativeCurrentMicroImage Micro;
        internal NativeCurrentBoundaryImage Boundary;
        internal NativeCurrentLightQueueImage LightQueues;
        /// <summary>
        /// Private owner copies of the four child fields; each attach sets both, and the Require
        /// methods throw if a public field no longer equals its owner.
        /// </summary>
        NativeCurrentLightQueueImage _lightQueuesOwner;
        NativeCurrentBoundaryImage _boundaryOwner;
        NativeCurrentMicroImage _microOwner;
        NativeCurrentPropertyImage _propertiesOwner;
        IDisposable _ticket;
        bool _loan,_closed,_dependent;
        NativeCurrentValueTransfer _receiver;
        readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// As with the resident image, only a group built without a receiver retains the ring;
        /// receivers get the count in MoveTo.
        /// </summary>
        internal NativeRequiredCurrentChunkDataGroupImage(NativeTreeRingImage ring,IDisposable ticket,NativeCurrentValueTransfer receiver=null,NativeSourceReadDependencyMembership sourceDependencies=null)
        {Ring=ring;SourceDependencies=sourceDependencies;_ticket=ticket;_receiver=receiver;if(receiver==null){ring.RetainDeferred();_dependent=true;}}
        /// <summary>
        /// Validates children and the receiver's publication, calls Ring.Check(callback), then
        /// repeats the ownership checks so a change made during that call is caught. Micro must be
        /// present exactly when the receiver's GraphProfile is 2, and when present needs
        /// Ring.WholeTree and the ring's budget.
        /// </summary>
        internal void Check(bool callback)
        {RequireBoundaryOwner();RequireLightQueueOwner();L.Need(!_closed&&_thread==Thread.CurrentThread.ManagedThreadId,"group image closed/foreign thread");L.Need(Properties==_propertiesOwner,"CURRENT property image owner replaced");L.Need(Micro==_microOwner&&(Micro==null||(Ring.WholeTree!=null&&Micro.Budget==Ring.Budget))&&(_receiver==null||(_receiver.GraphProfile==2)==(Micro!=null)),"CURRENT composed image owner/profile changed");_microOwner?.Check();_propertiesOwner?.RequireForTransfer(Ring.Budget);RequireBoundaryOwner();RequireLightQueueOwner();SourceDependencies?.RequireImage(this);if(_receiver!=null)_receiver.RequirePublished();Ring.Check(callback);SourceDependencies?.RequireImage(this);L.Need(Properties==_propertiesOwner,"CURRENT property image owner replaced by callback");L.Need(Micro==_microOwner&&(Micro==null||(Ring.WholeTree!=null&&Micro.Budget==Ring.Budget))&&(_receiver==null||(_receiver.GraphProfile==2)==(Micro!=null)),"CURRENT composed image owner/profile changed");_microOwner?.Check();_propertiesOwner?.RequireForTransfer(Ring.Budget);RequireBoundaryOwner();RequireLightQueueOwner();}
        internal void ExportAndAttachLightQueues(NativeCurrentBoundarySource source)
        {
            // Needs an unborrowed group with Micro, a whole tree, an owned boundary and no queues
            // yet.
            L.Need(!_closed&&!_loan&&LightQueues==null&&_lightQueuesOwner==null&&source!=null&&Boundary!=null&&Boundary==_boundaryOwner&&Micro!=null&&Ring.WholeTree!=null&&Boundary.Budget==Ring.Budget,"CURRENT queue export attachment differs");
            L.Need(Boundary._lightingConfiguration!=null,"CURRENT configuration child is mandatory before queue export");
            source.RequireExport(Boundary);
            // The ring's model end is clamped to the boundary's original end before export, and
            // RequireLightQueueOwner then checks the queues against that end.
            Ring.Models.ClampEnd(Boundary.OriginalEnd);
            _lightQueuesOwner=source.ExportMemberLightQueues();LightQueues=_lightQueuesOwner;RequireLightQueueOwner();
        }
        internal void RequireLightQueueOwner()
        {
            RequireBoundaryOwner();
            // Queues exist exactly when a boundary does and must point at this group's boundary
            // and budget, so after AttachBoundary the next Check fails until
            // ExportAndAttachLightQueues runs.
            L.Need(!_closed&&LightQueues==_lightQueuesOwner&&(Boundary==null)==(LightQueues==null)&&(LightQueues==null||(Micro!=null&&Ring.WholeTree!=null&&LightQueues.Boundary==Boundary&&LightQueues.Budget==Ring.Budget)),"CURRENT queue private owner/ancestry differs");
            _lightQueuesOwner?.RequireParentAllowance(Ring.Budget,Ring.Models.End);
        }
        /// <summary>
        /// Attaches at most once; a non-null boundary needs Micro and a whole tree, so AttachMicro
        /// must come first, while null leaves the group without boundary and queues.
        /// </summary>
        internal void AttachBoundary(NativeCurrentBoundaryImage boundary)
        {L.Need(!_closed&&!_loan&&Boundary==null&&_boundaryOwner==null&&(boundary==null||(Ring.WholeTree!=null&&Micro!=null&&boundary.Budget==Ring.Budget)),"CURRENT boundary attachment differs");Boundary=_boundaryOwner=boundary;}
        internal void RequireBoundaryOwner()
        {L.Need(!_closed&&Boundary==_boundaryOwner&&(Boundary==null||(Micro!=null&&Boundary._lightingConfiguration!=null&&Boundary._lightingConfiguration.Boundary==Boundary&&Boundary.Budget==Ring.Budget)),"CURRENT boundary private owner differs");_boundaryOwner?.Check();}
        /// <summary>
        /// Attaches at most once while unborrowed; null is allowed, a non-null image needs a whole
        /// tree and the ring's budget.
        /// </summary>
        internal void AttachProperties(NativeCurrentPropertyImage properties)
        {L.Need(!_closed&&!_loan&&Properties==null&&_propertiesOwner==null&&(properties==null||(Ring.WholeTree!=null&&properties.Budget==Ring.Budget)),"CURRENT property owner/profile attachment differs");_propertiesOwner=properties;Properties=properties;}
        /// <summary>
        /// Throws unless both public and private fields still hold exactly the given property and
        /// Micro images.
        /// </summary>
        internal void RequireFamilyOwners(NativeCurrentPropertyImage properties,NativeCurrentMicroImage micro)
        {L.Need(!_closed&&Properties==properties&&_propertiesOwner==properties&&Micro==micro&&_microOwner==micro,"CURRENT exact private/public family owners changed");}
        /// <summary>
        /// composed selects the profile: true requires a non-null Micro on the ring's budget with a
        /// whole tree, false requires null.
        /// </summary>
        internal void AttachMicro(NativeCurrentMicroImage micro,bool composed)
        {L.Need(!_closed&&!_loan&&Micro==null&&_microOwner==null&&(composed?micro!=null&&micro.Budget==Ring.Budget&&Ring.WholeTree!=null:micro==null),"CURRENT Micro attachment profile/ledger differs");_microOwner=micro;Micro=micro;}
        internal void Loan(){Check(false);L.Need(!_loan,"group image already borrowed");_loan=true;}
        internal void Return(){_loan=false;}
        /// <summary>
        /// True only for a receiver built for this exact transfer object; a standalone group has no
        /// receiver and returns false.
        /// </summary>
        internal bool IsDependencyReceiver(NativeCurrentValueTransfer capability)
        {
            return _receiver!=null&&_receiver==capability;
        }
        /// <summary>
        /// The receiver shares this group's SourceDependencies and gets no ticket; MoveTo supplies
        /// the rest.
        /// </summary>
        internal NativeRequiredCurrentChunkDataGroupImage NewTransferReceiver(NativeCurrentValueTransfer receiver,NativeTreeRingImage ring){Check(false);L.Need(!_loan&&_dependent,"group image transfer requires exclusive ownership");return new NativeRequiredCurrentChunkDataGroupImage(ring,null,receiver,SourceDependencies);}
        internal void MoveTo(NativeRequiredCurrentChunkDataGroupImage receiver)
        {
            // The receiver's profile must agree with whether Micro is present, the same rule Check
            // applies after the move.
            L.Need(receiver._receiver!=null&&(receiver._receiver.GraphProfile==2)==(Micro!=null),"CURRENT composed receiver profile differs");
            // Source dependencies move before any field, with the receiver ring's models passed
            // along.
            SourceDependencies?.Move(this,receiver,receiver.Ring.Models);
            receiver.Micro=Micro;receiver._microOwner=_microOwner;
            receiver.Boundary=Boundary;receiver._boundaryOwner=_boundaryOwner;
            receiver.LightQueues=LightQueues;receiver._lightQueuesOwner=_lightQueuesOwner;
            receiver.Members=Members;receiver.Keys=Keys;receiver.Properties=Properties;receiver._propertiesOwner=_propertiesOwner;receiver._ticket=_ticket;Ring.ReleaseDeferred();receiver.Ring.AddTransferredDeferred();receiver._dependent=true;
            // Emptied and closed, so a later Dispose of the source only runs the thread and loan
            // test.
            Micro=null;_microOwner=null;Boundary=null;_boundaryOwner=null;Members=null;Keys=null;Properties=null;_propertiesOwner=null;LightQueues=null;_lightQueuesOwner=null;_ticket=null;_dependent=false;_closed=true;
        }
        /// <summary>
        /// Members are cleared one by one, each copy written back to the array and its payload
        /// owner disposed; then source dependencies, light queues, boundary, Micro and properties
        /// are disposed in that order, queues before the boundary they point at, and last the
        /// ticket and ring retain.
        /// </summary>
        public void Dispose()
        {L.Need(_thread==Thread.CurrentThread.ManagedThreadId&&!_loan,"group image remains borrowed/foreign thread");if(_closed)return;if(Members!=null){for(int i=0;i<Members.Length;i++){var m=Members[i];m.Cells=null;m.Payload=null;Members[i]=m;if(m.PayloadOwner!=null){m.PayloadOwner.Dispose();m.PayloadOwner=null;Members[i]=m;}}Members=null;}Keys=null;SourceDependencies?.DisposeOwned(this);LightQueues=null;if(_lightQueuesOwner!=null){_lightQueuesOwner.Dispose();_lightQueuesOwner=null;}Boundary=null;if(_boundaryOwner!=null){_boundaryOwner.Dispose();_boundaryOwner=null;}Micro=null;if(_microOwner!=null){_microOwner.Dispose();_microOwner=null;}Properties=null;if(_propertiesOwner!=null){_propertiesOwner.Dispose();_propertiesOwner=null;}if(_ticket!=null){_ticket.Dispose();_ticket=null;}if(_dependent){Ring.ReleaseDeferred();_dependent=false;}_closed=true;}
    }

    /// <summary>
    /// Snapshot of a VoxelChunk's state flags, signatures, version and timestamp, compared or
    /// written back later.
    /// </summary>
    internal struct NativeCurrentMetadata
    {
        internal bool Populated,Modified,Cloud,Trees,Above,Micro,Smooth,Persisted,Light;
        internal int Signature, SmoothSignature, Version, Timestamp;
        internal NativeCurrentMetadata(VoxelChunk c){Populated=c.isPopulated;Modified=c.modified;Cloud=c.isCloud;Trees=c.allowTrees;Above=c.isAboveSurface;Micro=c.usesMicroVoxels;Smooth=c.hasSmoothCandidate;Persisted=c.persisted;Light=c.needsLightmapRebuild;Signature=c.voxelSignature;SmoothSignature=c.smoothVoxelSignature;Version=c.contentVersion;Timestamp=c.modifiedTimestamp;}
        /// <summary>
        /// With adapted set, both signatures must be -1, which is what Publish writes; every other
        /// field must equal the snapshot.
        /// </summary>
        internal bool Matches(VoxelChunk c,bool adapted=false){return Populated==c.isPopulated&&Modified==c.modified&&Cloud==c.isCloud&&Trees==c.allowTrees&&Above==c.isAboveSurface&&Micro==c.usesMicroVoxels&&Smooth==c.hasSmoothCandidate&&Persisted==c.persisted&&Light==c.needsLightmapRebuild&&(adapted?-1:Signature)==c.voxelSignature&&(adapted?-1:SmoothSignature)==c.smoothVoxelSignature&&Version==c.contentVersion&&Timestamp==c.modifiedTimestamp;}
        /// <summary>
        /// Signatures are reset to -1 rather than restored, and isPopulated is written last, after
        /// the other fields.
        /// </summary>
        internal void Publish(VoxelChunk c){c.modified=Modified;c.isCloud=Cloud;c.allowTrees=Trees;c.isAboveSurface=Above;c.usesMicroVoxels=Micro;c.hasSmoothCandidate=Smooth;c.persisted=Persisted;c.needsLightmapRebuild=Light;c.voxelSignature=-1;c.smoothVoxelSignature=-1;c.contentVersion=Version;c.modifiedTimestamp=Timestamp;c.isPopulated=Populated;}
    }

    internal static class NativeCurrentChunkLayout
    {
        internal const long Book=66048L, Old=172224L;
        /// <summary>
        /// Checked arithmetic, so overflow throws instead of wrapping; SourceBytes(1,10) is
        /// 172224+512+40 = 172776.
        /// </summary>
        internal static long SourceBytes(int v,long u) => checked(Old+512L*v+4L*u);
        /// <summary>
        /// ImageBytes(2,10) is 131232+1024+40 = 132296.
        /// </summary>
        internal static long ImageBytes(int k,long u) => checked(131232L+512L*k+4L*u);
        /// <summary>
        /// Shared precondition helper: each failed rule throws InvalidOperationException carrying
        /// this prefix and the reason.
        /// </summary>
        internal static void Need(bool value,string reason){if(!value)throw new InvalidOperationException("CURRENT chunk data: "+reason);}
        /// <summary>Exact ten-byte voxel size and qualified voxel field set.</summary>
        internal static void Qualify()
        {
            NativeTreeRingLayout.Qualify();
            // The ring layout is qualified first; Voxel must then be exactly ten bytes, and the
            // cell and metadata structs must fit 16 and 64 bytes.
            Need(UnsafeUtility.SizeOf<Voxel>()==10&&UnsafeUtility.SizeOf<NativeCurrentCell>()<=16&&UnsafeUtility.SizeOf<NativeCurrentMetadata>()<=64,"native/portable metadata stride is unsupported");
            // Reflection must find exactly eight instance fields, each a named channel of the
            // expected type; any other field fails.
            var f=typeof(Voxel).GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);Need(f.Length==8,"unknown voxel channels");
            foreach(var field in f)Need(field.Name=="typeIndex"&&field.FieldType==typeof(ushort)||field.FieldType==typeof(byte)&&(field.Name=="opaque"||field.Name=="light"||field.Name=="torchLight"||field.Name=="red"||field.Name=="green"||field.Name=="blue"||field.Name=="_flags"),"unqualified voxel field");
        }
        /// <summary>
        /// Compares each channel, reading the flags through GetFlags.
        /// </summary>
        internal static bool RawSame(Voxel a,Voxel b)=>a.typeIndex==b.typeIndex&&a.opaque==b.opaque&&a.light==b.light&&a.torchLight==b.torchLight&&a.red==b.red&&a.green==b.green&&a.blue==b.blue&&a.GetFlags()==b.GetFlags();
        /// <summary>The only accepted reachability: truly null and unpersisted.  Do not accept a materialized empty graph.</summary>
        internal static void NullGraphs(VoxelChunk chunk){Need(chunk!=null&&chunk.voxels!=null&&chunk.voxels.Length==4096&&chunk.voxelsProperties==null&&chunk.microVoxels==null&&!chunk.usesMicroVoxels&&!chunk.isCloud&&!chunk.persisted,"requires ordinary UNPERSISTED physical-null property/micro graph");}
        /// <summary>Framework execution policy flags.</summary>
        internal static int Flags(VoxelPlayEnvironment s){return (s.enabled?1:0)|(s.enableGeneration?2:0)|(s.generateAroundCamera?4:0)|(s.multiThreadGeneration?8:0)|(s.enableTrees?16:0)|(s.enableVegetation?32:0)|(s.enableOres?64:0)|(s.enableDetailGenerators?128:0)|(s.executePendingTasks?256:0)|(s.serverMode?512:0)|(s.applicationIsPlaying?1024:0);}
    }
}
