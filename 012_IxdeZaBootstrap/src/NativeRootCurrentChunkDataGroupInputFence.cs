/*
 * Captures a sorted group of voxel chunks from a VoxelPlay environment for one template plan,
 * snapshots each chunk's raw voxels into 4096-cell arrays tagged with key aliases, and later
 * exports the group as a NativeRequiredCurrentChunkDataGroupImage with codec-encoded payloads.
 * Capture builds the member set from the plan's read revisions plus an optional producer
 * destination, orientation operands and source read dependencies, and RequireCoreMembership proves
 * that set exactly. RequireCurrent re-reads every chunk and compares it with the snapshot, and
 * most steps call Passive, so all calls must stay on the constructing thread within one Unity
 * frame. Optional property, micro and boundary sources follow the graph profile, and
 * GraphFamilyFacts keeps receipts of their exported images. Once a codec exists, disposal needs a
 * retirement proof, and it releases storage, leases and parent loans.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
namespace IxdeZa.Bootstrap {
internal sealed partial class NativeRootCurrentChunkDataGroupInputFence : IDisposable {
    /// <summary>
    /// Receipt of the property, micro, boundary and light-queue exports attached to one exported
    /// image. Capture takes passive leases and copies the image values. RequireCurrent later proves
    /// that the fence, the image, the leases and those values are unchanged. Clear releases
    /// everything exactly once.
    /// </summary>
    internal sealed class GraphFamilyFacts {
        /// <summary>
        /// The four leases come from the sources' PreparePassiveExport calls. Each one stays null
        /// when its source is absent for the profile.
        /// </summary>
        NativeRootCurrentChunkDataGroupInputFence _source; NativeRequiredCurrentChunkDataGroupImage _image; NativeCurrentPropertySource _propertySource; NativeCurrentMicroSource _microSource; NativeCurrentPropertyImage _propertyImage; NativeCurrentMicroImage _microImage; NativeCurrentPropertySource.PassiveExportLease _propertyLease; NativeCurrentMicroSource.PassiveExportLease _microLease; NativeCurrentBoundarySource.PassiveLease _boundaryLease; NativeCurrentBoundarySource.LightQueueSource.PassiveLease _queueLease;
        /// <summary>
        /// _payment is the growing reservation handed over by PrepareFamilyTransferFacts. From then
        /// on this object owns it and disposes it in Clear.
        /// </summary>
        NativeCurrentPropertyValues _propertyReceipt; NativeCurrentMicroValues _microReceipt; NativeStorageBudget _budget; NativeStorageBudget.GrowingReservation _payment;
        /// <summary>
        /// _profile is copied from the fence's _graphProfile: 1 means properties only, 2 means
        /// properties plus micro and boundary. _failedScope holds the cleanup owner from a lease
        /// whose preparation failed, so Clear can dispose it.
        /// </summary>
        readonly int _profile; bool _closed; VoxelPlayEnvironment _environment; WorldDefinition _world; IxdeZaPackRuntimeBindings _bindings; FrozenContentRegistry _content; bool _captured; IDisposable _failedScope; readonly int _thread=System.Threading.Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Only stores references. Nothing is read or leased until Capture runs, so RequireCurrent
        /// and RequireCredits fail until then because _captured is false.
        /// </summary>
        internal GraphFamilyFacts(NativeRootCurrentChunkDataGroupInputFence source, NativeRequiredCurrentChunkDataGroupImage image, NativeStorageBudget.GrowingReservation payment) { _source=source;_image=image;_budget=source._budget;_payment=payment;_profile=source._graphProfile; }
        /// <summary>
        /// Estimates an instance's managed size as a 16-byte header plus 8 bytes per declared
        /// instance field. It accepts only types that derive directly from object, have exactly the
        /// expected field count, and whose value-type fields are int, bool or long. For example, 23
        /// fields give 16+23*8=200 bytes. The reflected array is cleared in finally, even when a
        /// check throws.
        /// </summary>
        static long Managed(Type type,int count) { if(type.BaseType!=typeof(object)) throw new NotSupportedException("CURRENT family receipt base chain changed.");FieldInfo[] fields=type.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly);try{if(fields.Length!=count) throw new NotSupportedException("CURRENT family receipt field count changed.");long bytes=16L;foreach(FieldInfo field in fields){if(field.GetType().FullName!="System.Reflection.RuntimeFieldInfo"||field.Name.Length>64||field.FieldType.IsPointer||(field.FieldType.IsValueType&&field.FieldType!=typeof(int)&&field.FieldType!=typeof(bool)&&field.FieldType!=typeof(long))) throw new NotSupportedException("CURRENT family receipt inline/descriptor profile changed.");bytes=checked(bytes+8L);}return bytes;}finally{Array.Clear(fields,0,fields.Length);}}        
        /// <summary>
        /// Bounds the receipt, the property copy and the micro copy together: 200 + (16+8*8=80) +
        /// (16+17*8=152) = 432 bytes, which must not exceed 512. A change in any of the field
        /// counts makes Managed throw first.
        /// </summary>
        internal static void Qualify() { if(checked(Managed(typeof(GraphFamilyFacts),23)+Managed(typeof(NativeCurrentPropertyValues),8)+Managed(typeof(NativeCurrentMicroValues),17))>512L) throw new NotSupportedException("CURRENT family receipt managed/payment bound exceeded."); }
        /// <summary>
        /// Order matters here. The fence is checked with Passive before its context is copied, and
        /// that context becomes the baseline RequireCurrent compares against.
        /// </summary>
        internal void Capture() { ThreadOnly();_source.Passive();_environment=_source._source;_world=_source._world;_bindings=_source._bindings;_content=_source._ringImage.Models.Content;_propertySource=_source._properties;_microSource=_source._micro;_propertyImage=_image.Properties;_microImage=_image.Micro;
                    // Profile 2 needs both micro source and micro image. Profile 1 needs no micro
                    // but a property source. In both cases the property source and property image
                    // must be present or absent together.
                    Need((_profile==2?_microSource!=null&&_microImage!=null:(_profile==1&&_microSource==null&&_microImage==null&&_propertySource!=null))&&_propertySource==null==(_propertyImage==null));
                    // A lease that fails with NativeModelCaptureCleanupFailure leaves its cleanup
                    // owner in _failedScope before the rethrow. Leases already taken stay in their
                    // fields for Clear. Boundary and light-queue leases exist only when the fence
                    // has a boundary source, which Need ties to profile 2. Receipts are copied
                    // last, and only then is _captured set.
                    _image.RequireFamilyOwners(_propertyImage,_microImage);try{if(_propertySource!=null)_propertyLease=_propertySource.PreparePassiveExport(_propertyImage,6);if(_microSource!=null)_microLease=_microSource.PreparePassiveExport(_microImage,6);Need(_profile==2==(_source._boundary!=null)&&(_profile==2)==(_image.Boundary!=null));if(_source._boundary!=null){_boundaryLease=_source._boundary.PreparePassiveExport(_image.Boundary,6);_image.RequireLightQueueOwner();_queueLease=_source._boundary.PrepareLightQueueExport(_image.LightQueues,6);}}catch(NativeModelCaptureCleanupFailure failure){_failedScope=failure.CleanupOwner;throw;}if(_propertyImage!=null)_propertyReceipt=PropertyReceipt(_propertyImage);if(_microImage!=null)_microReceipt=MicroReceipt(_microImage);_captured=true; }
        /// <summary>
        /// Receipts may only be used on the thread that constructed them. The thread id is read in
        /// the field initializer.
        /// </summary>
        void ThreadOnly() { if(_thread!=System.Threading.Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("CURRENT family receipt foreign thread."); }
        /// <summary>
        /// Every structural mismatch in the receipt surfaces as the same InvalidOperationException.
        /// </summary>
        static void Need(bool valid) { if(!valid)throw new InvalidOperationException("CURRENT composed family receipt/profile changed."); }
        /// <summary>
        /// First it checks identity: same fence, image and profile, and the fence still points back
        /// to this receipt with the same environment, world, bindings, content, budget and sources.
        /// Then the payment owner, the image's family owners and the copied image values are
        /// checked. After that each lease checks its parent context, then its own currency, and the
        /// light-queue lease is checked against the fence's current boundary and the image's light
        /// queues.
        /// </summary>
        internal void RequireCurrent(NativeRootCurrentChunkDataGroupInputFence source,NativeRequiredCurrentChunkDataGroupImage image,int profile) { ThreadOnly();Need(!_closed&&_captured&&source==_source&&image==_image&&profile==_profile&&(profile==1||profile==2));Need(source._familyFacts==this&&source._graphProfile==_profile&&source._source==_environment&&source._world==_world&&source._bindings==_bindings&&source._ringImage.Models.Content==_content&&source._budget==_budget&&source._properties==_propertySource&&source._micro==_microSource);_payment.RequireTransferOwner(_budget);image.RequireFamilyOwners(_propertyImage,_microImage);if(_propertyImage!=null)PropertySame(_propertyImage,_propertyReceipt);if(_microImage!=null)MicroSame(_microImage,_microReceipt);_propertyLease?.RequireParentContext(_environment,_world,_budget,_bindings,_profile==2);_microLease?.RequireParentContext(_environment,_world,_budget,_bindings,_content);image.RequireBoundaryOwner();image.RequireLightQueueOwner();_boundaryLease?.RequireParent(source._boundary,image.Boundary);_propertyLease?.RequireCurrent();_microLease?.RequireCurrent();_boundaryLease?.RequireCurrent();_queueLease?.RequireCurrent(source._boundary,image.LightQueues); }
        /// <summary>
        /// Copies each property-image field into a fresh object. PropertySame later compares every
        /// field with ==, so reassigning any field on the image is detected.
        /// </summary>
        static NativeCurrentPropertyValues PropertyReceipt(NativeCurrentPropertyValues source)=>new NativeCurrentPropertyValues{Version=source.Version,Containers=source.Containers,Buckets=source.Buckets,Entries=source.Entries,EntryKinds=source.EntryKinds,Keys=source.Keys,Strings=source.Strings,MemberRoots=source.MemberRoots};
        /// <summary>
        /// Same snapshot for the micro image, covering all seventeen value fields.
        /// </summary>
        static NativeCurrentMicroValues MicroReceipt(NativeCurrentMicroValues source)=>new NativeCurrentMicroValues{Version=source.Version,SyncCount=source.SyncCount,MemberRoots=source.MemberRoots,MemberFlags=source.MemberFlags,Maps=source.Maps,Entries=source.Entries,Instances=source.Instances,Prototypes=source.Prototypes,Sides=source.Sides,Lists=source.Lists,Integers=source.Integers,Words=source.Words,Vertices=source.Vertices,UVs=source.UVs,Colors=source.Colors,Bytes=source.Bytes,DefinitionKeys=source.DefinitionKeys};
        static void PropertySame(NativeCurrentPropertyValues source,NativeCurrentPropertyValues expected) { Need(source.Version==expected.Version&&source.Containers==expected.Containers&&source.Buckets==expected.Buckets&&source.Entries==expected.Entries&&source.EntryKinds==expected.EntryKinds&&source.Keys==expected.Keys&&source.Strings==expected.Strings&&source.MemberRoots==expected.MemberRoots); }
        static void MicroSame(NativeCurrentMicroValues source,NativeCurrentMicroValues expected) { Need(source!=null&&source.Version==expected.Version&&source.SyncCount==expected.SyncCount&&source.MemberRoots==expected.MemberRoots&&source.MemberFlags==expected.MemberFlags&&source.Maps==expected.Maps&&source.Entries==expected.Entries&&source.Instances==expected.Instances&&source.Prototypes==expected.Prototypes&&source.Sides==expected.Sides&&source.Lists==expected.Lists&&source.Integers==expected.Integers&&source.Words==expected.Words&&source.Vertices==expected.Vertices&&source.UVs==expected.UVs&&source.Colors==expected.Colors&&source.Bytes==expected.Bytes&&source.DefinitionKeys==expected.DefinitionKeys); }
        /// <summary>
        /// Exposes the profile fixed at construction: 1 or 2 after a successful Capture.
        /// </summary>
        internal int Profile { get { return _profile; } }
        /// <summary>
        /// Becomes true only at the end of Clear. ClearFamilyTransferFacts uses it to treat an
        /// already cleared receipt as done.
        /// </summary>
        internal bool Closed { get { return _closed; } }
        /// <summary>
        /// Passes the same minimum to every lease that exists. A lease absent for the profile is
        /// skipped.
        /// </summary>
        internal void RequireCredits(int minimum) { ThreadOnly();Need(!_closed&&_captured);_propertyLease?.RequireCredits(minimum);_microLease?.RequireCredits(minimum);_boundaryLease?.RequireCredits(minimum);_queueLease?.RequireCredits(minimum); }
        /// <summary>
        /// Returns at once when already closed, so a second call releases nothing. Otherwise it
        /// drops all references, then disposes the leases (light queue before boundary), any
        /// failed-preparation owner, and finally the payment.
        /// </summary>
        internal void Clear() { ThreadOnly();if(_closed)return;_captured=false;_source=null;_image=null;_propertySource=null;_microSource=null;_propertyImage=null;_microImage=null;_propertyReceipt=null;_microReceipt=null;_environment=null;_world=null;_bindings=null;_content=null;if(_propertyLease!=null){_propertyLease.Dispose();_propertyLease=null;}if(_microLease!=null){_microLease.Dispose();_microLease=null;}if(_queueLease!=null){_queueLease.Dispose();_queueLease=null;}if(_boundaryLease!=null){_boundaryLease.Dispose();_boundaryLease=null;}if(_failedScope!=null){_failedScope.Dispose();_failedScope=null;}if(_payment!=null){_payment.Dispose();_payment=null;}_budget=null;_closed=true; }
    }
    /// <summary>
    /// Thrown when cleanup after a failed capture or export itself fails. The inner
    /// AggregateException holds the original error first and the cleanup error second, and
    /// CleanupOwner is the object whose Dispose threw.
    /// </summary>
    internal sealed class CaptureCleanupFailure : InvalidOperationException {
        internal readonly IDisposable CleanupOwner;
        internal CaptureCleanupFailure(Exception error,Exception cleanup,IDisposable owner) : base("Required CURRENT group retains exact cleanup ownership.",new AggregateException(error,cleanup)){ CleanupOwner=owner; }
    }
    /// <summary>
    /// One Core read edge from the plan: a chunk coordinate and the revision that was read.
    /// Qualify-style checks require its size to be 16 bytes.
    /// </summary>
    struct CoreReadAuthority { internal ChunkCoord Coordinate; internal uint Revision; }
    /// <summary>
    /// Snapshot of plan.ReadRevisions. It is filled only in producer or source-dependency mode;
    /// when it stays null, RequireCoreMembership applies the legacy rule that every member has
    /// Origin 0.
    /// </summary>
    NativeRootCurrentChunkDataGroupInputFence.CoreReadAuthority[] _coreAuthority;
    /// <summary>
    /// Set by PrepareFamilyTransferFacts after export. While it is non-null, RequireCurrent and
    /// RequireTransferredValues delegate the family checks to it.
    /// </summary>
    GraphFamilyFacts _familyFacts;
    /// <summary>
    /// Origin records why a chunk is in the group: 0 for a Core read, 1 for the producer
    /// destination, 2 for an orientation-only operand, 3 for a source read dependency. Cells
    /// parallels Native one-to-one with key aliases. Empty is true when every voxel has typeIndex
    /// 0.
    /// </summary>
    struct SourceMember { internal ChunkCoord Coordinate; internal uint Revision; internal int Alias, Origin; internal VoxelChunk Chunk; internal Voxel[] Native; internal NativeCurrentCell[] Cells; internal Vector3d Position; internal NativeCurrentMetadata Metadata; internal bool Empty; }
    /// <summary>
    /// _source is the VoxelPlay environment being captured, not a source object of the family.
    /// </summary>
    VoxelPlayEnvironment _source; WorldDefinition _world; NativeRootModelInputFence _models; NativeRootTreeRingInputFence _ring; NativeTreeRingImage _ringImage;
    NativeRequiredCurrentChunkDataGroupImage _exportedImage; NativeStorageBudget _budget; NativeStorageBudget.GrowingReservation _storage; IxdeZaPackRuntimeBindings _bindings;
    /// <summary>
    /// _nativeKeys maps a native voxel definition index to its content key string. _keys lists the
    /// distinct keys in first-seen order, and _keyCount is how many are in use.
    /// </summary>
    VoxelDefinition[] _definitions; int _definitionCount, _flags; SourceMember[] _members; string[] _keys; int _keyCount; Dictionary<int,string> _nativeKeys;
    /// <summary>
    /// Both values are fixed at construction. Passive rejects any later call from another thread or
    /// another Unity frame.
    /// </summary>
    readonly int _thread=Thread.CurrentThread.ManagedThreadId, _frame=Time.frameCount;
    /// <summary>
    /// _keyAliases maps a key string to its ushort position in _keys. _codecToken is the object
    /// passed to CreateOwnedPaint and again to CloseOwnedPaintBindings. _codecConstructionCleanup
    /// is a single slot shared by codec, dependency and family construction failures.
    /// </summary>
    Dictionary<string,ushort> _keyAliases; VoxelPlay4ChunkCodec _codec; object _codecToken; IDisposable _codecLoan; IDisposable _codecConstructionCleanup; NativeWorkerRetirementProof _proof; NativeCurrentPropertySource _properties; int _graphProfile; NativeCurrentMicroSource _micro; NativeCurrentBoundarySource _boundary;
    /// <summary>
    /// _modelLoan and _ringLoan record retained deferred sources that Dispose must return. _retired
    /// records that a retirement proof was accepted, and _exported that
    /// ExportRequiredCurrentChunkData has succeeded.
    /// </summary>
    bool _modelLoan,_ringLoan,_closed,_retired,_exported;
    NativeSourceReadDependencyMembership _sourceDependencies;
    /// <summary>
    /// Thin forwarders to the family sources' capture entry points, each taking the member chunks
    /// in group order.
    /// </summary>
    internal static NativeCurrentBoundarySource CaptureMemberBoundary(VoxelPlayEnvironment environment,VoxelChunk[] members,NativeStorageBudget budget,NativeDeadline deadline)=>NativeCurrentBoundarySource.Capture(environment,members,budget,deadline);
    internal static NativeCurrentBoundarySource CaptureMemberLightQueues(VoxelPlayEnvironment env,VoxelChunk[] members,NativeStorageBudget budget,NativeDeadline deadline)=>NativeCurrentBoundarySource.CaptureWithLightQueues(env,members,budget,deadline);
    internal static NativeCurrentBoundarySource CaptureMemberLightingConfiguration(VoxelPlayEnvironment env,VoxelChunk[] members,NativeStorageBudget budget,NativeDeadline deadline)=>NativeCurrentBoundarySource.CaptureWithLightingConfiguration(env,members,budget,deadline);
    internal static NativeCurrentMicroSource CaptureMemberMicro(VoxelChunk[] members,IxdeZaPackRuntimeBindings bindings,FrozenContentRegistry content,NativeStorageBudget budget,NativeDeadline deadline)=>NativeCurrentMicroSource.Capture(members,bindings,content,budget,deadline);
    internal static NativeCurrentPropertySource CaptureMemberProperties(VoxelChunk[] members,VoxelPlay4PropertyBinding[] bindings,NativeStorageBudget budget,NativeDeadline deadline)=>NativeCurrentPropertySource.Capture(members,bindings,budget,deadline);
    internal static NativeEmissionLookupSource CaptureMemberEmissionLookup(VoxelPlayEnvironment env,VoxelChunk[] members,IxdeZaPackRuntimeBindings bindings,FrozenContentRegistry content,NativeStorageBudget budget,NativeDeadline deadline)=>NativeEmissionLookupSource.Capture(env,members,bindings,content,budget,deadline);
    internal static NativeLightSourceInputSource CaptureMemberLightSourceInputs(VoxelPlayEnvironment env,VoxelChunk[] members,NativeStorageBudget budget,NativeDeadline deadline)=>NativeLightSourceInputSource.Capture(env,members,budget,deadline);
    /// <summary>
    /// Copies the plan's Core read edges into a fixed array. The paid bound 4464+16*count must stay
    /// at or below 8192, which allows at most 233 edges: 233 gives exactly 8192, while 234 gives
    /// 8208 and throws.
    /// </summary>
    void CaptureCoreAuthority(VoxelTemplatePlan plan) { int count=plan.ReadRevisions.Count; if(UnsafeUtility.SizeOf<CoreReadAuthority>()!=16||checked(4464L+16L*count)>8192)throw new NotSupportedException("Producer Core-authority vector exceeds paid source setup.");
 // Counts are checked while copying and again afterwards, so growth or shrinkage of the plan
 // during enumeration is caught. The second pass then requires each live edge to match exactly one
 // copied pair.
 _coreAuthority=new CoreReadAuthority[count];int ordinal=0;foreach(KeyValuePair<ChunkCoord,uint> edge in plan.ReadRevisions){Passive();if(ordinal==count)throw new InvalidOperationException("Core authority grew during capture.");_coreAuthority[ordinal++]=new CoreReadAuthority{Coordinate=edge.Key,Revision=edge.Value};}if(ordinal!=count||plan.ReadRevisions.Count!=count)throw new InvalidOperationException("Core authority count changed during capture.");foreach(KeyValuePair<ChunkCoord,uint> edge in plan.ReadRevisions){int seen=0;foreach(CoreReadAuthority authority in _coreAuthority)if(authority.Coordinate==edge.Key&&authority.Revision==edge.Value)seen++;if(seen!=1)throw new InvalidOperationException("Core coordinate/revision authority set changed during capture.");}}
    /// <summary>
    /// Counts the distinct ring operand coordinates that are neither plan reads nor the group
    /// destination coordinate. These become Origin-2 members. An image with no operands contributes
    /// none.
    /// </summary>
    int OrientationExtraCount(VoxelTemplatePlan plan,NativeTreeRingImage image) { int count=0,operands=image.OperandCount;if(operands==0)return 0;
 // Validates the operand shape only when there is neither a whole tree nor a ready write.
 // Orientation or growth must then be enabled. Growth needs consistent reach counts and at most
 // two orientation reads; without growth there may be at most two operands, one per orientation
 // read.
 if(image.WholeTree==null&&image.ReadyWrite==null&&(!image.OrientationHeader.Enabled&&!image.GrowthHeader.Enabled||operands<0||(image.GrowthHeader.Enabled&&(image.GrowthReads==null||image.GrowthHeader.ReachedCount<0||image.GrowthHeader.ReachedCount>image.GrowthReads.Length||image.OrientationHeader.Count<0||image.OrientationHeader.Count>2||(image.OrientationHeader.Count>0&&(image.OrientationReads==null||image.OrientationReads.Length!=image.OrientationHeader.Count)))||(!image.GrowthHeader.Enabled&&(image.OrientationReads==null||operands>2||operands!=image.OrientationReads.Length)))))throw new InvalidOperationException("Orientation CURRENT union shape changed.");
 // A coordinate is counted only at its first operand index, found by rescanning earlier operands.
 // For example, operands A, B, A with B already a plan read count as 1.
 for(int i=0;i<operands;i++){Passive();ChunkCoord c=image.OperandCoordinate(i);if(plan.ReadRevisions.ContainsKey(c)||c==image.GroupDestination.Coordinate)continue;bool prior=false;for(int prev=0;prev<i;prev++){Passive();prior|=image.OperandCoordinate(prev)==c;}if(!prior)count++;}return count; }
    /// <summary>
    /// Walks the operands in the same order and with the same filters as OrientationExtraCount and
    /// returns the ordinal-th counted coordinate. Ordinals 0 up to count-1 therefore always line up
    /// with that count.
    /// </summary>
    ChunkCoord OrientationExtra(VoxelTemplatePlan plan,NativeTreeRingImage image,int ordinal) { for(int i=0;i<image.OperandCount;i++){Passive();ChunkCoord c=image.OperandCoordinate(i);if(plan.ReadRevisions.ContainsKey(c)||c==image.GroupDestination.Coordinate)continue;bool prior=false;for(int prev=0;prev<i;prev++){Passive();prior|=image.OperandCoordinate(prev)==c;}if(!prior&&ordinal--==0)return c;}throw new InvalidOperationException("Orientation union ordinal unavailable."); }
    /// <summary>
    /// Counts dependency coordinates that no plan read, enabled destination or ring operand already
    /// covers. These become Origin-3 members; without dependencies the count is 0.
    /// </summary>
    int SourceExtraCount(VoxelTemplatePlan plan,NativeTreeRingImage image) { if(_sourceDependencies==null)return 0;int count=0;for(int ordinal=0;ordinal<_sourceDependencies.Count;ordinal++){ChunkCoord coordinate=_sourceDependencies.Coordinate(ordinal);bool present=plan.ReadRevisions.ContainsKey(coordinate)||(image.GroupDestination.Enabled&&image.GroupDestination.Coordinate==coordinate);for(int operand=0;operand<image.OperandCount;operand++)present|=image.OperandCoordinate(operand)==coordinate;if(!present)count++;}return count; }
    /// <summary>
    /// Proves that the captured member set matches the authorities exactly. Without Core authority,
    /// every member must be Origin 0.
    /// </summary>
    void RequireCoreMembership() { if(_members==null)throw new InvalidOperationException("Required CURRENT membership unavailable.");if(_coreAuthority==null){foreach(SourceMember member in _members)if(member.Origin!=0)throw new InvalidOperationException("Legacy CURRENT member has producer authority.");return;}
 // In producer or dependency mode, an enabled destination or a dependency set must exist to
 // explain any non-Core members.
 NativeNextVegetationDestination destination=_ringImage.GroupDestination;if(!destination.Enabled&&_sourceDependencies==null)throw new InvalidOperationException("Producer CURRENT destination witness unavailable.");
 // Every Core edge must appear as exactly one Origin-0 member with the same coordinate and
 // revision. It also records whether the destination is itself a Core coordinate.
 _sourceDependencies?.RequireSource(_source,_ringImage,_budget);int core=0,producer=0,orientation=0,sourceDependency=0,overlap=0;bool coreDestination=false;foreach(CoreReadAuthority authority in _coreAuthority){Passive();int count=0;foreach(SourceMember member in _members)if(member.Origin==0&&member.Coordinate==authority.Coordinate&&member.Revision==authority.Revision)count++;if(count!=1)throw new InvalidOperationException("Required CURRENT exact Core coordinate/revision set changed.");if(destination.Enabled&&authority.Coordinate==destination.Coordinate)coreDestination=true;}
 // Per-member rules: Core members must match one edge. Producer members must be the revision-0
 // destination with its alias. Orientation members must be real operands not covered by Core.
 // Dependency members must be paid dependencies outside Core, destination and operands. Any other
 // origin throws.
 foreach(SourceMember member in _members){Passive();if(member.Origin==0){int exact=0;foreach(CoreReadAuthority authority in _coreAuthority)if(member.Coordinate==authority.Coordinate&&member.Revision==authority.Revision)exact++;if(exact!=1)throw new InvalidOperationException("Required CURRENT introduced foreign Core authority.");core++;}
  else if(member.Origin==1){if(member.Revision!=0||member.Coordinate!=destination.Coordinate||member.Alias!=destination.Alias)throw new InvalidOperationException("ProducerOnly member is not exact NON-Core revision0 destination.");producer++;}
  else if(member.Origin==2){if((_ringImage.WholeTree==null&&_ringImage.ReadyWrite==null&&!_ringImage.OrientationHeader.Enabled&&!_ringImage.GrowthHeader.Enabled)||member.Revision!=0||member.Coordinate==destination.Coordinate)throw new InvalidOperationException("OrientationOnly is not exact NON-Core revision0 authority.");foreach(CoreReadAuthority authority in _coreAuthority)if(authority.Coordinate==member.Coordinate)throw new InvalidOperationException("Orientation replaced Core authority.");bool actual=false;for(int operand=0;operand<_ringImage.OperandCount;operand++){Passive();if(_ringImage.OperandCoordinate(operand)==member.Coordinate&&_ringImage.OperandAlias(operand)==member.Alias)actual=true;}if(!actual)throw new InvalidOperationException("OrientationOnly coordinate is not actually reached.");orientation++;}
  else if(member.Origin==3){if(_sourceDependencies==null||member.Revision!=0||!_sourceDependencies.Contains(member.Coordinate,member.Alias))throw new InvalidOperationException("SourceReadDependency lacks exact paid membership.");foreach(CoreReadAuthority authority in _coreAuthority)if(authority.Coordinate==member.Coordinate)throw new InvalidOperationException("Source dependency replaced Core authority.");if(destination.Enabled&&member.Coordinate==destination.Coordinate)throw new InvalidOperationException("Source dependency replaced producer authority.");for(int operand=0;operand<_ringImage.OperandCount;operand++)if(_ringImage.OperandCoordinate(operand)==member.Coordinate)throw new InvalidOperationException("Source dependency replaced operand authority.");sourceDependency++;}
  else { throw new InvalidOperationException("Unknown CURRENT member Origin."); }
  // Any member at an enabled destination coordinate, of any origin, must carry the destination
  // alias. Such members are counted as overlap, and exactly one is allowed.
  if(destination.Enabled&&member.Coordinate==destination.Coordinate){if(member.Alias!=destination.Alias)throw new InvalidOperationException("Producer/Core overlap alias changed.");overlap++;}}
 // Each operand's coordinate and alias must match exactly one member. The expected orientation
 // count includes first occurrences not covered by the destination or a Core coordinate.
 int expectedOrientation=0;for(int operand=0;operand<_ringImage.OperandCount;operand++){Passive();ChunkCoord coordinate=_ringImage.OperandCoordinate(operand);int alias=_ringImage.OperandAlias(operand);int matches=0;foreach(SourceMember member in _members){Passive();if(member.Coordinate==coordinate&&member.Alias==alias)matches++;}if(matches!=1)throw new InvalidOperationException("Reached orientation member missing/duplicated.");bool covered=coordinate==destination.Coordinate;foreach(CoreReadAuthority authority in _coreAuthority){Passive();covered|=authority.Coordinate==coordinate;}bool prior=false;for(int scan=0;scan<operand;scan++){Passive();prior|=_ringImage.OperandCoordinate(scan)==coordinate;}if(!covered&&!prior)expectedOrientation++;}
 // This equality rules out an orientation member that does not correspond to an uncovered operand
 // coordinate.
 if(orientation!=expectedOrientation)throw new InvalidOperationException("Orientation exact-set cardinality changed.");
 // Each dependency's coordinate and alias must match exactly one member. Only those matched by an
 // Origin-3 member count toward the expected dependency total.
 int expectedSourceDependency=0;if(_sourceDependencies!=null)for(int ordinal=0;ordinal<_sourceDependencies.Count;ordinal++){int matches=0;ChunkCoord coordinate=_sourceDependencies.Coordinate(ordinal);int alias=_sourceDependencies.Alias(ordinal);foreach(SourceMember member in _members)if(member.Coordinate==coordinate&&member.Alias==alias){matches++;if(member.Origin==3)expectedSourceDependency++;}if(matches!=1)throw new InvalidOperationException("Source dependency exact union coverage differs.");}
 // Example: 3 Core edges, a destination outside Core and 1 orientation extra give 5 members,
 // producer=1 and overlap=1. If the destination is a Core coordinate, producer must be 0 while
 // overlap is still 1.
 if(core==_coreAuthority.Length&&producer==(!destination.Enabled||coreDestination?0:1)&&overlap==(destination.Enabled?1:0)&&sourceDependency==expectedSourceDependency&&_members.Length==core+producer+orientation+sourceDependency)return;throw new InvalidOperationException("Required CURRENT Core cardinality/producer union changed."); }
    /// <summary>
    /// Allowed once per exported image, on the fence thread, for profile 2 with micro or profile 1
    /// with properties. The 16384-byte reservation moves into the receipt before Capture, so on
    /// failure Clear disposes it. Only a reservation that never moved is disposed here. A failing
    /// cleanup becomes NativeModelCaptureCleanupFailure naming this fence.
    /// </summary>
    internal GraphFamilyFacts PrepareFamilyTransferFacts(NativeRequiredCurrentChunkDataGroupImage image){NativeCurrentChunkLayout.Need(_thread==Thread.CurrentThread.ManagedThreadId&&((_graphProfile==2&&_micro!=null)||(_graphProfile==1&&_properties!=null))&&_familyFacts==null&&object.ReferenceEquals(image,_exportedImage),"CURRENT composed family preparation profile differs");NativeStorageBudget.GrowingReservation payment=_budget.ReserveGrowing(16384);try{GraphFamilyFacts.Qualify();_familyFacts=new GraphFamilyFacts(this,image,payment);payment=null;_familyFacts.Capture();return _familyFacts;}catch{try{if(_familyFacts!=null){_familyFacts.Clear();_familyFacts=null;}payment?.Dispose();}catch{throw new NativeModelCaptureCleanupFailure(this);}throw;}}
    /// <summary>
    /// A receipt that is already closed and detached is accepted silently. Otherwise it must be the
    /// current receipt, and it is cleared and detached.
    /// </summary>
    internal void ClearFamilyTransferFacts(GraphFamilyFacts facts){NativeCurrentChunkLayout.Need(_thread==Thread.CurrentThread.ManagedThreadId&&facts!=null,"CURRENT composed family cleanup thread/owner differs");if(_familyFacts==null&&facts.Closed)return;NativeCurrentChunkLayout.Need(ReferenceEquals(_familyFacts,facts),"CURRENT composed family cleanup owner differs");facts.Clear();_familyFacts=null;}
    /// <summary>
    /// Source budget for n members, v bindings and u UTF-8 key bytes. For n=1, v=10, u=100 it gives
    /// 65584+224+106496+5120+400=177824. Capture reserves the 65584 base first and adds the
    /// remainder.
    /// </summary>
    internal static long SourceBytes(int n,int v,long u) { return checked(65584L + 224L*n + 106496L*n + 512L*v + 4L*u); }
    /// <summary>
    /// Image budget for n members, k distinct keys and u key bytes. For n=1, k=2, u=20 it gives
    /// 65664+192+65536+1024+80=132496.
    /// </summary>
    internal static long ImageBytes(int n,int k,long u) { return checked(65664L + 192L*n + 65536L*n + 512L*k + 4L*u); }
    /// <summary>
    /// Checks layout assumptions before any capture: 36 declared instance fields on this class
    /// (nested types excluded), record sizes of 104, 80 and 28 bytes, and the key-map entry
    /// strides.
    /// </summary>
    internal static void Qualify() { NativeCurrentChunkLayout.Qualify();FieldInfo[] fields=typeof(NativeRootCurrentChunkDataGroupInputFence).GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly);try{if(fields.Length!=36)throw new NotSupportedException("CURRENT group source wrapper field count changed.");}finally{Array.Clear(fields,0,fields.Length);}if(UnsafeUtility.SizeOf<SourceMember>()!=104||UnsafeUtility.SizeOf<NativeRequiredCurrentMember>()!=80||UnsafeUtility.SizeOf<NativeCurrentMetadata>()!=28)throw new NotSupportedException("Required CURRENT group record storage is unqualified.");QualifyMap(typeof(Dictionary<int,string>));QualifyMap(typeof(Dictionary<string,ushort>)); }
    /// <summary>
    /// Reads the Dictionary's private _entries array type and requires its element size, measured
    /// by UnsafeUtility.SizeOf through reflection, to be at most 32 bytes. A missing field throws.
    /// </summary>
    static void QualifyMap(Type type){FieldInfo entries=type.GetField("_entries",BindingFlags.Instance|BindingFlags.NonPublic);MethodInfo sizeOf=typeof(UnsafeUtility).GetMethod("SizeOf",BindingFlags.Public|BindingFlags.Static,null,Type.EmptyTypes,null);if(entries==null||(int)sizeOf.MakeGenericMethod(entries.FieldType.GetElementType()).Invoke(null,null)>32)throw new NotSupportedException("Required CURRENT key-map entry stride changed.");}
    /// <summary>
    /// Limits bindings to 0..65535 and requires the runtime's hash prime for that count to stay
    /// within 3*count+7. For 10 bindings the bound is 37.
    /// </summary>
    static void QualifyCapacity(int count){if(count<0||count>65535)throw new InvalidOperationException("Required CURRENT binding cardinality exceeds profile.");MethodInfo prime=typeof(object).Assembly.GetType("System.Collections.HashHelpers").GetMethod("GetPrime",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);if(prime==null||(int)prime.Invoke(null,new object[]{count})>checked(3*count+7))throw new NotSupportedException("Required CURRENT key-map prime capacity exceeds paid bound.");}
 /// <summary>
 /// Plain required group: no producer destination, no property or graph profile.
 /// </summary>
 internal static NativeRootCurrentChunkDataGroupInputFence CaptureForRequiredCurrentChunkDataGroupImage(VoxelPlayEnvironment source,NativeRootModelInputFence models,NativeRootTreeRingInputFence ring,NativeTreeRingImage image,VoxelTemplatePlan borrowedPlan,NativeStorageBudget budget,NativeDeadline deadline,long end) => Capture(source,models,ring,image,borrowedPlan,budget,deadline,end,false);
 /// <summary>
 /// Producer mode: the image's group destination must be enabled and joins the group.
 /// </summary>
 internal static NativeRootCurrentChunkDataGroupInputFence CaptureForRequiredCurrentChunkDataGroupWithNextVegetationDestination(VoxelPlayEnvironment source,NativeRootModelInputFence models,NativeRootTreeRingInputFence ring,NativeTreeRingImage image,VoxelTemplatePlan borrowedPlan,NativeStorageBudget budget,NativeDeadline deadline,long end) => Capture(source,models,ring,image,borrowedPlan,budget,deadline,end,true);
 /// <summary>
 /// Producer mode with the property profile, which requires a whole-tree image.
 /// </summary>
 internal static NativeRootCurrentChunkDataGroupInputFence CaptureForRequiredCurrentChunkDataGroupWithWholeTreeProperties(VoxelPlayEnvironment source,NativeRootModelInputFence models,NativeRootTreeRingInputFence ring,NativeTreeRingImage image,VoxelTemplatePlan borrowedPlan,NativeStorageBudget budget,NativeDeadline deadline,long end) => Capture(source,models,ring,image,borrowedPlan,budget,deadline,end,true,true);
 /// <summary>
 /// Producer and property mode with graph profile 2, which adds micro and lighting boundary
 /// sources.
 /// </summary>
 internal static NativeRootCurrentChunkDataGroupInputFence CaptureForRequiredCurrentChunkDataGroupWithWholeTreePhysicalGraphs(VoxelPlayEnvironment source,NativeRootModelInputFence models,NativeRootTreeRingInputFence ring,NativeTreeRingImage image,VoxelTemplatePlan borrowedPlan,NativeStorageBudget budget,NativeDeadline deadline,long end) => Capture(source,models,ring,image,borrowedPlan,budget,deadline,end,true,true,2);
 /// <summary>
 /// Non-producer capture extended with source read dependencies. The directory and capability must
 /// be supplied together.
 /// </summary>
 internal static NativeRootCurrentChunkDataGroupInputFence CaptureForRequiredCurrentChunkDataGroupWithSourceReadDependencies(VoxelPlayEnvironment source,NativeRootModelInputFence models,NativeRootTreeRingInputFence ring,NativeTreeRingImage image,VoxelTemplatePlan plan,NativeTemplatePotentialReadDirectory directory,NativeCurrentValueTransfer capability,NativeStorageBudget budget,NativeDeadline deadline,long end) => Capture(source,models,ring,image,plan,budget,deadline,end,false,false,0,directory,capability);
 static NativeRootCurrentChunkDataGroupInputFence Capture(VoxelPlayEnvironment source,NativeRootModelInputFence models,NativeRootTreeRingInputFence ring,NativeTreeRingImage image,VoxelTemplatePlan borrowedPlan,NativeStorageBudget budget,NativeDeadline deadline,long end,bool producer,bool propertyProfile=false,int graphProfile=0,NativeTemplatePotentialReadDirectory sourceDirectory=null,NativeCurrentValueTransfer sourceCapability=null) {
  // Graph profile 2 is only valid together with producer and property mode. Any other nonzero
  // profile throws before any allocation.
  if(graphProfile!=0&&(graphProfile!=2||!producer||!propertyProfile))throw new InvalidOperationException("CURRENT composed source graph profile differs.");if(source==null||models==null||ring==null||image==null||borrowedPlan==null||budget==null||deadline==null)throw new ArgumentNullException();
  // The base reservation moves into the new fence at once, so later failures are cleaned up by
  // disposing the fence. The group count basis = Core + destination (when outside Core) +
  // orientation extras + dependency extras must be within 1..256. The reservation then grows to
  // SourceBytes. Members are filled in order: Core reads as Origin 0, the destination as Origin 1,
  // orientation extras as Origin 2.
  NativeCurrentChunkLayout.Need(ReferenceEquals(image.Budget,budget)&&ReferenceEquals(image.Models.Deadline,deadline),"required CURRENT parent budget/deadline differs");NativeCurrentChunkLayout.Need(!propertyProfile||image.WholeTree!=null,"CURRENT property profile requires exact wholeTREE parents");NativeRootCurrentChunkDataGroupInputFence result=null;NativeStorageBudget.GrowingReservation retainedStorage=null;try{retainedStorage=budget.ReserveGrowing(65584);result=new NativeRootCurrentChunkDataGroupInputFence{_source=source,_world=source.world,_models=models,_ring=ring,_ringImage=image,_budget=budget,_storage=retainedStorage,_graphProfile=graphProfile==2?2:(propertyProfile?1:0)};retainedStorage=null;image.Models.ClampEnd(end);image.Check(true);Qualify();IxdeZaPackRuntimeBindings bindings=models.RequireDeferredBindings(source.world);QualifyCapacity(bindings.VoxelBindings.Count);NativeCurrentChunkLayout.Need(producer==image.GroupDestination.Enabled,"required CURRENT producer mode differs");bool destinationCore=false;int orientationOnly=0,sourceDependencyOnly=0,basis;long nativeKeyBytes=0;if(sourceDirectory!=null||sourceCapability!=null){if(sourceDirectory==null||sourceCapability==null)throw new InvalidOperationException("Incomplete source dependency capture capability.");try{result._sourceDependencies=NativeSourceReadDependencyMembership.Capture(source,image,borrowedPlan,sourceDirectory,sourceCapability,budget,result);}catch(NativeSourceReadDependencyMembership.ConstructionFailure dependencyFailure){result._codecConstructionCleanup=dependencyFailure.CleanupOwner;throw;}}int core=borrowedPlan.ReadRevisions.Count;destinationCore=producer&&borrowedPlan.ReadRevisions.ContainsKey(image.GroupDestination.Coordinate);orientationOnly=result.OrientationExtraCount(borrowedPlan,image);sourceDependencyOnly=result.SourceExtraCount(borrowedPlan,image);basis=checked(core+(producer&&!destinationCore?1:0)+orientationOnly+sourceDependencyOnly);NativeCurrentChunkLayout.Need(basis>0&&!(basis>256),"required CURRENT group count outside finite manifest");if(producer||result._sourceDependencies!=null)result.CaptureCoreAuthority(borrowedPlan);foreach(VoxelPlay4Binding binding in bindings.VoxelBindings){result.Passive();nativeKeyBytes=checked(nativeKeyBytes+Encoding.UTF8.GetByteCount(image.Models.Content.GetDeclaration(binding.Content).Key.Value));}result._storage.Add(checked(SourceBytes(basis,bindings.VoxelBindings.Count,nativeKeyBytes)-65584L));result._bindings=bindings;result._definitions=source.voxelDefinitions;result._definitionCount=source.voxelDefinitionsCount;result._flags=NativeCurrentChunkLayout.Flags(source);NativeCurrentChunkLayout.Need(result._definitions!=null&&result._definitionCount>=0&&result._definitionCount<=result._definitions.Length,"required CURRENT native definition registry shape");result._members=new SourceMember[basis];int accepted=0;foreach(KeyValuePair<ChunkCoord,uint> edge in borrowedPlan.ReadRevisions)result._members[accepted++]=new SourceMember{Coordinate=edge.Key,Revision=edge.Value};if(producer&&!destinationCore)result._members[accepted++]=new SourceMember{Coordinate=image.GroupDestination.Coordinate,Revision=0,Origin=1};for(int extra=0;extra<orientationOnly;extra++)result._members[accepted++]=new SourceMember{Coordinate=result.OrientationExtra(borrowedPlan,image,extra),Revision=0,Origin=2};
 // A dependency becomes an Origin-3 member only if no member accepted so far already has its
 // coordinate. It keeps the alias supplied by the dependency set.
 if(result._sourceDependencies!=null)for(int ordinal=0;ordinal<result._sourceDependencies.Count;ordinal++){ChunkCoord coordinate=result._sourceDependencies.Coordinate(ordinal);bool exists=false;for(int i=0;i<accepted;i++)exists|=result._members[i].Coordinate==coordinate;if(!exists)result._members[accepted++]=new SourceMember{Coordinate=coordinate,Revision=0,Origin=3,Alias=result._sourceDependencies.Alias(ordinal)};}
 // Insertion sort by coordinate. Group order is therefore independent of dictionary enumeration
 // order.
 NativeCurrentChunkLayout.Need(accepted==basis,"required CURRENT core/producer union count changed");for(int populated=1;populated<basis;populated++){SourceMember member=result._members[populated];int insert=populated-1;for(;insert>=0&&result._members[insert].Coordinate.CompareTo(member.Coordinate)>0;insert--){result.Passive();result._members[insert+1]=result._members[insert];}result._members[insert+1]=member;}
 // A strictly ascending order rejects duplicate coordinates. Aliases are resolved in this order:
 // dependency alias, whole-tree alias for non-Core members, ready-write alias, orientation, next
 // vegetation, then the required alias for Core. Each resolved chunk is then checked against the
 // profile and snapshotted.
 for(int ordinal=0;ordinal<basis;ordinal++){result.Passive();SourceMember member=result._members[ordinal];NativeCurrentChunkLayout.Need(ordinal==0||result._members[ordinal-1].Coordinate.CompareTo(member.Coordinate)<0,"duplicate required CURRENT coordinate");member.Alias=member.Origin==3?member.Alias:(image.WholeTree!=null&&member.Origin!=0?ring.RequireWholeTreeAlias(source,models,image,member.Coordinate,member.Origin):(image.ReadyWrite!=null&&member.Origin!=0?ring.RequireReadyCurrentAlias(source,models,image,member.Coordinate,member.Origin):(member.Origin==2?ring.RequireOrientationCurrentAlias(source,models,image,member.Coordinate):(member.Origin==1?ring.RequireNextVegetationCurrentAlias(source,models,image,member.Coordinate):ring.RequireRequiredCurrentAlias(source,models,image,member.Coordinate)))));member.Chunk=ring.RequireCurrentDataAlias(source,models,image,member.Alias);RequireProfile(member.Chunk,propertyProfile,graphProfile==2);member.Native=member.Chunk.voxels;member.Position=member.Chunk.position;member.Metadata=new NativeCurrentMetadata(member.Chunk);result._members[ordinal]=member;}result.RequireCoreMembership();result._nativeKeys=new Dictionary<int,string>(bindings.VoxelBindings.Count);result._keyAliases=new Dictionary<string,ushort>(bindings.VoxelBindings.Count,StringComparer.Ordinal);result._keys=new string[bindings.VoxelBindings.Count];
 // Builds the index-to-key map. Indices 0 to 2 are always skipped, and index 3 is kept only when
 // it is the whole-tree default binding. Definitions no longer at their registry index are
 // skipped. A repeated index must name the same key.
 foreach(VoxelPlay4Binding binding in bindings.VoxelBindings){result.Passive();VoxelDefinition definition=binding.Definition;if(definition==null)throw new InvalidOperationException("Required CURRENT binding destroyed.");int index=definition.index;if(index<=3&&(image.WholeTree==null||image.Models.DefaultBinding==null||image.Models.DefaultBinding.Version!=1||index<=2||index!=image.Models.DefaultBinding.SourceIndex||!ReferenceEquals(source.defaultVoxel,definition)||image.Models.Content.GetDeclaration(binding.Content).Key!=image.Models.DefaultBinding.Key))continue;if(index>=result._definitionCount||!ReferenceEquals(result._definitions[index],definition))continue;ContentDeclaration declaration=image.Models.Content.GetDeclaration(binding.Content);NativeCurrentChunkLayout.Need(declaration.Kind==ContentKind.Voxel,"required CURRENT non-voxel binding");string key;if(result._nativeKeys.TryGetValue(index,out key)){NativeCurrentChunkLayout.Need(key==declaration.Key.Value,"required CURRENT ambiguous binding");continue;}result._nativeKeys.Add(index,declaration.Key.Value);}
 // typeIndex 0 and 2 get alias 65535 and no key. Other types get an alias in first-seen order
 // across all members. A chunk with only type-2 voxels is non-empty but has no key, so it is
 // rejected.
 for(int ordinal=0;ordinal<basis;ordinal++){result.Passive();SourceMember member=result._members[ordinal];member.Cells=new NativeCurrentCell[4096];member.Empty=true;bool key=false;for(int cell=0;cell<member.Cells.Length;cell++){result.Passive();Voxel value=member.Native[cell];ushort alias=65535;if(value.typeIndex!=0)member.Empty=false;if(value.typeIndex!=0&&value.typeIndex!=2){string nativeKey=result.SourceKey(value.typeIndex);key=true;if(!result._keyAliases.TryGetValue(nativeKey,out alias)){NativeCurrentChunkLayout.Need(result._keyCount<65535,"required CURRENT key union too large");alias=checked((ushort)result._keyCount);result._keyAliases.Add(nativeKey,alias);result._keys[result._keyCount++]=nativeKey;}}member.Cells[cell]=new NativeCurrentCell{Value=value,Key=alias};}NativeCurrentChunkLayout.Need(member.Empty||key,"required CURRENT member unsupported reserved-only shape");result._members[ordinal]=member;}
 // Parent loans are retained and flagged before the codec is created, so Dispose returns them. A
 // codec construction failure leaves its cleanup owner behind. Properties are captured only if
 // some member actually has voxelsProperties. The temporary chunk and binding arrays are cleared
 // in finally.
 models.RetainDeferredSource(source.world);result._modelLoan=true;ring.RetainDeferredSource(source,models,image);result._ringLoan=true;result._codecToken=new object();try{result._codec=VoxelPlay4ChunkCodec.CreateOwnedPaint(image.Models.Content,bindings.VoxelBindings,bindings.PropertyBindings,budget,result._codecToken);}catch(VoxelPlay4ChunkCodec.OwnedPaintConstructionFailure codecFailure){result._codecConstructionCleanup=codecFailure.CleanupOwner;throw;}result._codecLoan=result._codec.BorrowOwnedPaintBindings();if(propertyProfile){bool properties=false;foreach(SourceMember member in result._members)properties|=member.Chunk.voxelsProperties!=null;if(properties){result._storage.Add(checked(64L+8L*result._members.Length+16L*bindings.PropertyBindings.Count));VoxelChunk[] chunks=new VoxelChunk[result._members.Length];VoxelPlay4PropertyBinding[] bindingArray=new VoxelPlay4PropertyBinding[bindings.PropertyBindings.Count];try{for(int i=0;i<chunks.Length;i++)chunks[i]=result._members[i].Chunk;for(int i=0;i<bindingArray.Length;i++)bindingArray[i]=bindings.PropertyBindings[i];try{result._properties=graphProfile==2?NativeCurrentPropertySource.CaptureForComposedMicro(chunks,bindingArray,budget,deadline):CaptureMemberProperties(chunks,bindingArray,budget,deadline);}catch(NativeModelCaptureCleanupFailure propertyFailure){result.AdoptFamilyConstructionFailure(propertyFailure.CleanupOwner);throw;}}finally{Array.Clear(chunks,0,chunks.Length);Array.Clear(bindingArray,0,bindingArray.Length);}}}
 // Profile 2 adds micro and lighting-boundary sources over the same member order. Their
 // construction failures are adopted into the shared cleanup slot.
 if(graphProfile==2){result._storage.Add(checked(32L+8L*result._members.Length));VoxelChunk[] chunks=new VoxelChunk[result._members.Length];try{for(int i=0;i<chunks.Length;i++)chunks[i]=result._members[i].Chunk;try{result._micro=CaptureMemberMicro(chunks,bindings,image.Models.Content,budget,deadline);result._boundary=CaptureMemberLightingConfiguration(source,chunks,budget,deadline);}catch(NativeModelCaptureCleanupFailure microFailure){result.AdoptFamilyConstructionFailure(microFailure.CleanupOwner);throw;}}finally{Array.Clear(chunks,0,chunks.Length);}}
 // On failure the fence is disposed, or only the base reservation if the fence was never built. If
 // the codec already exists, Dispose refuses without a retirement proof, and the error is reported
 // as CaptureCleanupFailure with the fence as owner.
 image.Check(true);result.RequireCurrent(source);return result;}catch(Exception failure){IDisposable cleanup=(IDisposable)result??(IDisposable)retainedStorage;if(cleanup!=null)try{cleanup.Dispose();}catch(Exception cleanupFailure){throw new CaptureCleanupFailure(failure,cleanupFailure,cleanup);}throw;}
 }
    /// <summary>
    /// The cleanup slot is shared with codec and dependency construction, so it must still be empty
    /// when a family failure is adopted.
    /// </summary>
    void AdoptFamilyConstructionFailure(IDisposable cleanup){NativeCurrentChunkLayout.Need(cleanup!=null&&_codecConstructionCleanup==null,"CURRENT family construction cleanup slot is occupied");_codecConstructionCleanup=cleanup;}
    /// <summary>
    /// Members must be populated, non-cloud, non-persisted chunks with exactly 4096 voxels.
    /// Property arrays are allowed only in the property profile, and micro voxels only in the micro
    /// profile.
    /// </summary>
    static void RequireProfile(VoxelChunk chunk,bool properties=false,bool micro=false) { if(chunk==null||!chunk.isPopulated||chunk.isCloud||chunk.persisted||(!micro&&chunk.usesMicroVoxels)||(!properties&&chunk.voxelsProperties!=null)||(!micro&&chunk.microVoxels!=null)||chunk.voxels==null||chunk.voxels.Length!=4096)throw new InvalidOperationException("required CURRENT member unsupported physical profile"); }
    /// <summary>
    /// Guard used throughout: the fence must be open, on its thread and in its capture frame, and
    /// the ring image must pass its passive check.
    /// </summary>
    void Passive() { NativeCurrentChunkLayout.Need(!_closed&&_thread==Thread.CurrentThread.ManagedThreadId&&_frame==Time.frameCount,"required CURRENT source frame/thread changed");_ringImage.Check(false); }
    /// <summary>
    /// Resolves a native type index to its content key. Reserved indices are rejected unless they
    /// are the whole-tree default, and the definition at that index must still report the same
    /// index.
    /// </summary>
    string SourceKey(ushort type) { string key;NativeCurrentChunkLayout.Need((type>3||IsWholeTreeDefault(type))&&type<_definitionCount&&_nativeKeys.TryGetValue(type,out key),"required CURRENT native index is unbound");VoxelDefinition definition=_definitions[type];NativeCurrentChunkLayout.Need(definition!=null&&definition.index==type,"required CURRENT definition/index changed");return _nativeKeys[type]; }
    internal void RequireCurrent(VoxelPlayEnvironment source) {
        // The environment, world, definition array, count and flags must all be the ones captured.
        Passive();NativeCurrentChunkLayout.Need(ReferenceEquals(source,_source)&&source!=null&&source.initialized&&ReferenceEquals(source.world,_world)&&ReferenceEquals(source.voxelDefinitions,_definitions)&&source.voxelDefinitionsCount==_definitionCount&&NativeCurrentChunkLayout.Flags(source)==_flags,"required CURRENT source context changed");
        // Parents are checked before the members, and membership is re-proven before any chunk is
        // re-read.
        _models.RequireCurrent(_world,_bindings);_ring.RequireCurrent(source);RequireCoreMembership();if(_codec!=null)_codec.RequireInitializedPaintSourceBindings(source,_ringImage.Models.Content);
        // Each member must still resolve to the same chunk object, position, voxel array and
        // metadata. Every cell must be raw-identical, and non-reserved cells must still map to the
        // same key string. Family sources are then checked, through the receipt when one exists.
        for(int ordinal=0;ordinal<_members.Length;ordinal++){Passive();SourceMember member=_members[ordinal];RequireProfile(member.Chunk,_graphProfile>0&&_properties!=null,_graphProfile==2);NativeCurrentChunkLayout.Need(ReferenceEquals(member.Chunk,_ring.RequireCurrentDataAlias(source,_models,_ringImage,member.Alias))&&member.Chunk.position==member.Position&&ReferenceEquals(member.Chunk.voxels,member.Native)&&member.Metadata.Matches(member.Chunk,false),"required CURRENT physical member drift");bool empty=true;for(int cell=0;cell<member.Cells.Length;cell++){Passive();Voxel value=member.Native[cell];if(value.typeIndex!=0)empty=false;NativeCurrentCell expected=member.Cells[cell];NativeCurrentChunkLayout.Need(NativeCurrentChunkLayout.RawSame(value,expected.Value)&&(expected.Key==65535?(value.typeIndex==0||value.typeIndex==2):(expected.Key<_keyCount&&SourceKey(value.typeIndex)==_keys[expected.Key])),"required CURRENT raw/key changed");}NativeCurrentChunkLayout.Need(empty==member.Empty,"required CURRENT empty profile changed");}if(_familyFacts!=null)_familyFacts.RequireCurrent(this,_exportedImage,_graphProfile);else{_properties?.RequireCurrent();_micro?.RequireCurrent();_boundary?.RequireCurrent(source);}Passive(); }
    /// <summary>
    /// With Core authority, only Core edges are compared with the store, since other origins read
    /// revision 0. In legacy mode every member must be Origin 0 and is compared.
    /// </summary>
    internal void RequireReadRevisions(ChunkRevisionStore revisions) { RequireCoreMembership();if(_coreAuthority!=null){foreach(CoreReadAuthority authority in _coreAuthority){Passive();NativeCurrentChunkLayout.Need(revisions.GetRevision(authority.Coordinate)==authority.Revision,"required CURRENT Core revision changed after borrow");}return;}foreach(SourceMember member in _members){Passive();NativeCurrentChunkLayout.Need(member.Origin==0&&revisions.GetRevision(member.Coordinate)==member.Revision,"required CURRENT revision changed after borrow");}}
    internal NativeRequiredCurrentChunkDataGroupImage ExportRequiredCurrentChunkData() {
        // Allowed once. Storage is ImageBytes plus 8192 when a next-plant destination is enabled,
        // and the image takes ownership of it on construction. Dependencies move to the image,
        // then the families are attached. Each member gets cloned cells and a payload that
        // includes properties or micro voxels only when the image holds them. The source and image
        // are verified again before the export is marked done.
        NativeCurrentChunkLayout.Need(!_closed&&!_exported,"required CURRENT export closed/already consumed");_ringImage.Check(true);RequireCurrent(_source);long keyBytes=0;for(int i=0;i<_keyCount;i++)keyBytes=checked(keyBytes+Encoding.UTF8.GetByteCount(_keys[i]));IDisposable imageStorage=_budget.ReserveAuthorityProof(ImageBytes(_members.Length,_keyCount,keyBytes)+(_ringImage.NextPlantDestination.Enabled?8192:0));NativeRequiredCurrentChunkDataGroupImage image=null;try{image=new NativeRequiredCurrentChunkDataGroupImage(_ringImage,imageStorage,null,_sourceDependencies);imageStorage=null;_sourceDependencies?.Move(this,image,_ringImage.Models);image.AttachProperties(ExportMemberProperties());image.AttachMicro(ExportMemberMicro(),_graphProfile==2);image.AttachBoundary(_boundary?.ExportMemberBoundary());if(_boundary!=null)image.ExportAndAttachLightQueues(_boundary);image.Members=new NativeRequiredCurrentMember[_members.Length];image.Keys=new string[_keyCount];Array.Copy(_keys,image.Keys,_keyCount);for(int ordinal=0;ordinal<_members.Length;ordinal++){Passive();SourceMember source=_members[ordinal];image.Members[ordinal]=new NativeRequiredCurrentMember{Coordinate=source.Coordinate,Revision=source.Revision,Alias=source.Alias,Origin=source.Origin,Metadata=source.Metadata,Cells=(NativeCurrentCell[])source.Cells.Clone()};ref NativeRequiredCurrentMember member=ref image.Members[ordinal];member.Payload=_codec.EncodeOwnedFence(source.Native,image.Properties==null?null:source.Chunk.voxelsProperties,image.Micro==null?null:source.Chunk.microVoxels,_budget,out image.Members[ordinal].PayloadOwner);}image.Check(true);RequireCurrent(_source);image.Check(false);_exported=true;_exportedImage=image;return image;}catch(Exception exportFailure){IDisposable exportCleanup=image==null?(IDisposable)imageStorage:image;if(exportCleanup!=null)try{exportCleanup.Dispose();}catch(Exception cleanupFailure){throw new CaptureCleanupFailure(exportFailure,cleanupFailure,exportCleanup);}throw;}}
    /// <summary>
    /// Returns null when no micro source was captured. Passive still runs first.
    /// </summary>
    internal NativeCurrentMicroImage ExportMemberMicro(){Passive();return _micro?.ExportMemberMicro();}
    /// <summary>
    /// Returns null when no property source was captured.
    /// </summary>
    internal NativeCurrentPropertyImage ExportMemberProperties(){Passive();return _properties?.ExportMemberProperties();}
    /// <summary>
    /// Checks an image after transfer: it must be this fence's exported image, its profile
    /// attachments must match the sources, and either the receipt or the absence of family owners
    /// must be proven. All keys and every member's fields and 4096 cells must equal the snapshot.
    /// </summary>
    internal void RequireTransferredValues(NativeRequiredCurrentChunkDataGroupImage image) { NativeCurrentChunkLayout.Need(object.ReferenceEquals(image,_exportedImage)&&image.Members!=null&&image.Members.Length==_members.Length&&image.Keys!=null&&image.Keys.Length==_keyCount,"required CURRENT exported group changed");RequireCoreMembership();image.RequireLightQueueOwner();NativeCurrentChunkLayout.Need((_graphProfile==2)==(image.LightQueues!=null),"CURRENT queue exported profile differs");NativeCurrentChunkLayout.Need((_graphProfile==2)==(image.Boundary!=null)&&(_boundary==null)==(image.Boundary==null),"CURRENT boundary profile differs");NativeCurrentChunkLayout.Need((_graphProfile==2)==(image.Micro!=null)&&(_micro==null)==(image.Micro==null),"CURRENT composed exported profile differs");NativeCurrentChunkLayout.Need((_properties==null)==(image.Properties==null),"CURRENT exported property profile changed");if(_familyFacts!=null)_familyFacts.RequireCurrent(this,image,_graphProfile);else{NativeCurrentChunkLayout.Need(_graphProfile!=2&&_properties==null,"CURRENT passive family receipt missing");image.RequireFamilyOwners(null,null);}for(int i=0;i<_keyCount;i++){Passive();NativeCurrentChunkLayout.Need(image.Keys[i]==_keys[i],"required CURRENT key union changed");}for(int ordinal=0;ordinal<_members.Length;ordinal++){SourceMember source=_members[ordinal];NativeRequiredCurrentMember member=image.Members[ordinal];Passive();NativeCurrentChunkLayout.Need(member.Coordinate==source.Coordinate&&member.Revision==source.Revision&&member.Alias==source.Alias&&member.Origin==source.Origin&&member.Metadata.Equals(source.Metadata)&&member.Cells!=null&&member.Cells.Length==4096&&member.Payload!=null&&member.PayloadOwner!=null,"required CURRENT member values changed");for(int cell=0;cell<4096;cell++){Passive();NativeCurrentChunkLayout.Need(member.Cells[cell].Key==source.Cells[cell].Key&&NativeCurrentChunkLayout.RawSame(member.Cells[cell].Value,source.Cells[cell].Value),"required CURRENT portable cells changed");}} }
    internal void RequireTransferParents(NativeRootModelInputFence models,NativeRootTreeRingInputFence ring,NativeTreeRingImage image,NativeRequiredCurrentChunkDataGroupImage group,out int modelBorrows,out int ringBorrows) {
        // Allowed only after export, with the same parents and image. The out values report 1 for
        // each parent loan still held and 0 otherwise.
        NativeCurrentChunkLayout.Need(!_closed&&_thread==Thread.CurrentThread.ManagedThreadId&&_exported&&ReferenceEquals(_models,models)&&ReferenceEquals(_ring,ring)&&ReferenceEquals(_ringImage,image)&&ReferenceEquals(_exportedImage,group),"required CURRENT transfer issuer changed");modelBorrows=_modelLoan?1:0;ringBorrows=_ringLoan?1:0;
    }
    /// <summary>
    /// Reports held loans without any thread or state checks.
    /// </summary>
    internal void RequirePartialRetirementParents(out int models,out int rings){models=_modelLoan?1:0;rings=_ringLoan?1:0;}
    /// <summary>
    /// True while a codec exists and no proof has been accepted, which is exactly when Dispose
    /// would refuse.
    /// </summary>
    internal bool RequiresRetirementProof { get { return _codec!=null&&!_retired; } }
    /// <summary>
    /// The first call verifies that the proof retired this environment and keeps it. A retry must
    /// pass the same proof. Both paths then dispose.
    /// </summary>
    internal void RetireSource(NativeWorkerRetirementProof proof) { NativeCurrentChunkLayout.Need(proof!=null&&_thread==Thread.CurrentThread.ManagedThreadId,"required CURRENT source proof missing/thread");if(!_retired){proof.RequireRetired(_source);_proof=proof;_retired=true;}else NativeCurrentChunkLayout.Need(ReferenceEquals(proof,_proof),"required CURRENT retry proof differs");Dispose();}
    /// <summary>
    /// Releases in order: receipt, family sources retired with the proof, codec loan before codec,
    /// construction cleanup, dependencies, storage, then the ring loan before the model loan. A
    /// second call finds every owner already null and releases nothing.
    /// </summary>
    public void Dispose() { NativeCurrentChunkLayout.Need(_thread==Thread.CurrentThread.ManagedThreadId&&(_codec==null||_retired),"required CURRENT source codec needs exact native death");if(_familyFacts!=null){_familyFacts.Clear();_familyFacts=null;}if(_boundary!=null){_boundary.RetireSource(_proof);_boundary.Dispose();_boundary=null;}if(_micro!=null){_micro.RetireSource(_proof);_micro.Dispose();_micro=null;}if(_properties!=null){_properties.RetireSource(_proof);_properties.Dispose();_properties=null;}if(_codecLoan!=null){_codecLoan.Dispose();_codecLoan=null;}if(_codec!=null){_codec.CloseOwnedPaintBindings(_codecToken);_codec=null;}if(_codecConstructionCleanup!=null){_codecConstructionCleanup.Dispose();_codecConstructionCleanup=null;}_sourceDependencies?.DisposeOwned(this);_sourceDependencies=null;_closed=true;_source=null;_world=null;_bindings=null;_definitions=null;_members=null;_coreAuthority=null;_keys=null;_nativeKeys=null;_keyAliases=null;_exportedImage=null;_codecToken=null;if(_storage!=null){_storage.Dispose();_storage=null;}if(_ringLoan){_ring.ReturnDeferredSource();_ringLoan=false;}if(_modelLoan){_models.ReturnDeferredSource();_modelLoan=false;}_models=null;_ring=null;_ringImage=null;_budget=null;_proof=null; }
}}
