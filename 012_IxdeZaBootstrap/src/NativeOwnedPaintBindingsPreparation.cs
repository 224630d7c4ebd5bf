/*
 * Stages native-owned VoxelPlay data into one child environment as a chain of installations, each
 * admitted only when the prior stage exists and the image uses the same budget, deadline and
 * content instances. Prepare comes first, then tree models before initialization, then the tree
 * ring, then single or grouped current chunk data, then immediate vegetation once a group is
 * installed, and deferred vegetation or voxel writes last. Each stage reserves budget proof before
 * or while constructing its installation object, and ownership of that reservation passes into the
 * installation through Retain. Any install failure sets _retiring and rethrows wrapped in
 * PreparationFailure, so later stages see a retiring owner.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using LongChunkDict = System.Collections.Concurrent.ConcurrentDictionary<long, VoxelPlay.VoxelChunk>;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;
using VP4 = VoxelPlay;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeOwnedPaintBindingsPreparation
    {
        private NativeOwnedPaintBindingsPreparation.CurrentChunkDataInstallation _currentChunkDataInstallation;
        /// <summary>
        /// Holds the single-chunk construction reservation only between ReserveAuthorityProof and
        /// Retain; it is set back to null once the installation owns the reservation.
        /// </summary>
        private IDisposable _currentChunkConstructionCleanup;
        private NativeOwnedPaintBindingsPreparation.CurrentChunkDataGroupInstallation _currentChunkDataGroupInstallation;
        /// <summary>
        /// Group counterpart of _currentChunkConstructionCleanup: it holds the group reservation
        /// until the group installation retains it.
        /// </summary>
        private IDisposable _currentGroupConstructionCleanup;
        private NativeOwnedPaintBindingsPreparation.DeferredVegetationInstallation _deferredVegetationInstallation;
        private NativeOwnedPaintBindingsPreparation.DeferredVoxelWriteInstallation _deferredVoxelWriteInstallation;
        private NativeOwnedPaintBindingsPreparation.TreeModelInstallation _modelInstallation;
        private NativeOwnedPaintBindingsPreparation.TreeRingInstallation _treeRingInstallation;
        /// <summary>
        /// Holds the 512-byte conditional-lookup reservation until the tree ring installation takes
        /// it. A non-null value blocks a second conditional admission.
        /// </summary>
        private IDisposable _conditionalWriteLookupAdmission;
        private const int Limit = 4096;
        private VP4.VoxelPlayEnvironment _child;
        private VP4.WorldDefinition _world;
        private VP4.TerrainDefaultGenerator _terrain;
        private NativeStorageBudget _budget;
        private NativeDeadline _deadline;
        /// <summary>
        /// The 131072-byte reservation made in Prepare, owned by this instance after construction.
        /// </summary>
        private IDisposable _scratch;
        private IDisposable _retained;
        private VP4.VoxelDefinition[] _sources;
        private VP4.VoxelDefinition[] _clones;
        private VP4.VoxelDefinition[] _more;
        private Dictionary<VP4.VoxelDefinition, VP4.VoxelDefinition> _map;
        private List<Array> _arrays;
        private VoxelPlay4Binding[] _bindingRows;
        private VP4.ItemDefinition[] _itemRows;
        private VoxelPlay4PropertyBinding[] _propertyRows;
        private IxdeZaPackRuntimeBindings _bindings;
        private FrozenContentRegistry _content;
        private VoxelPlay4ChunkCodec _codec;
        private object _codecToken;
        private IDisposable _codecConstructionCleanup;
        private bool _codecClaimed;
        /// <summary>
        /// Narrowed by InstallTreeModels to the earlier of its current value and the model image
        /// end.
        /// </summary>
        private long _end;
        private bool _prepared;
        private bool _started;
        private bool _initialized;
        private bool _ready;
        private bool _assetWork;
        /// <summary>
        /// Set on every install or prepare failure path before the exception leaves.
        /// </summary>
        private bool _retiring;
        private bool _closed;
        /// <summary>
        /// Parallel to _clones; on a failed Prepare after asset work, only clones whose flag is
        /// false are destroyed.
        /// </summary>
        private bool[] _registered;
        private bool _hasHistoricalInitialization;
        private VoxelFrozenPaintInitializationContext _historicalInitialization;
        /// <summary>
        /// Static pass-through to NativeCurrentBoundaryPrepared.Prepare with the same arguments.
        /// </summary>
        internal static NativeCurrentBoundaryPrepared PrepareMemberBoundary(VP4.VoxelPlayEnvironment child, NativeCurrentBoundaryImage image, VoxelPlay.VoxelChunk[] members, NativeStorageBudget budget, NativeDeadline deadline) { return NativeCurrentBoundaryPrepared.Prepare(child, image, members, budget, deadline); }
        /// <summary>
        /// Static pass-through to the lighting-configuration variant, which also takes the light
        /// queue image.
        /// </summary>
        internal static NativeCurrentBoundaryPrepared PrepareMemberLightingConfiguration(VP4.VoxelPlayEnvironment child, NativeCurrentBoundaryImage boundary, NativeCurrentLightQueueImage queues, VoxelPlay.VoxelChunk[] members, NativeStorageBudget budget, NativeDeadline deadline) { return NativeCurrentBoundaryPrepared.PrepareConfiguration(child, boundary, queues, members, budget, deadline); }
        /// <summary>
        /// Installs one deferred chunk from a current chunk data image. It requires a ready owner,
        /// no single or group installation yet, and a tree ring built from this image's ring with
        /// the same budget, deadline and content by reference.
        /// </summary>
        internal void InstallCurrentChunkData(NativeCurrentChunkDataImage image)
        {
            RequireContext();
            NativeCurrentChunkLayout.Need(_ready && image != null && _currentChunkDataInstallation == null && _currentChunkDataGroupInstallation == null && _treeRingInstallation != null && _treeRingInstallation.UsesImage(image.Ring) && ReferenceEquals(image.Ring.Budget, _budget) && ReferenceEquals(image.Ring.Models.Deadline, _deadline) && ReferenceEquals(image.Ring.Models.Content, _content), "resident adoption requires the exact initialized genuine ring child");
            // Full check first; the lighter Check(false) runs later as the callback inside
            // RequireVirgin.
            image.Check(true);
            NativeCurrentChunkLayout.Qualify();
            _treeRingInstallation.RequireCurrent();
            // The alias resolves through the ring to its deferred chunk; a target that is already
            // populated is rejected below.
            var chunk = _treeRingInstallation.ResolveDeferredChunk(image.Alias);
            NativeCurrentChunkLayout.NullGraphs(chunk);
            NativeCurrentChunkLayout.Need(!chunk.isPopulated, "OLD target is already populated");
            CurrentPathWitness.RequireVirgin(_child, () => { image.Check(false); });
            // Fixed construction reservation for one chunk.
            var construction = _budget.ReserveAuthorityProof(238272L);
            _currentChunkConstructionCleanup = construction;
            // Retain takes over the reservation before the cleanup field is cleared. If the
            // constructor throws first, the field still references the reservation. On failure,
            // decoded scratch is dropped; if that drop also throws, both exceptions are wrapped
            // together.
            try { _currentChunkDataInstallation = new CurrentChunkDataInstallation(this, image, chunk); _currentChunkDataInstallation.Retain(construction); _currentChunkConstructionCleanup = null; _currentChunkDataInstallation.Install(); }
            catch (Exception exception) { _retiring = true; try { _currentChunkDataInstallation?.DropDecodedScratch(); } catch (Exception cleanup) { throw new PreparationFailure(new AggregateException(exception, cleanup), this); } throw new PreparationFailure(exception, this); }
        }
        /// <summary>
        /// Installs a group of 1 to 256 deferred chunks at once. Optional families (properties,
        /// micro, boundary with queues) and the ready-write and whole-tree envelopes are
        /// snapshotted first, then re-compared by reference at each later stage, so a holder
        /// swapped between steps aborts admission.
        /// </summary>
        internal void InstallRequiredCurrentChunkDataGroup(NativeRequiredCurrentChunkDataGroupImage image)
        {
            RequireContext();
            // Snapshots are taken null-tolerantly so the Need below can report a null image
            // instead of throwing on dereference.
            var properties = image == null ? null : image.Properties; var micro = image == null ? null : image.Micro; var boundary = image == null ? null : image.Boundary; var queues = image == null ? null : image.LightQueues; var configuration = boundary == null ? null : boundary._lightingConfiguration;
            NativeCurrentChunkLayout.Need(_ready && image != null && _currentChunkDataInstallation == null && _currentChunkDataGroupInstallation == null && _treeRingInstallation != null && _treeRingInstallation.UsesImage(image.Ring) && ReferenceEquals(image.Ring.Budget, _budget) && ReferenceEquals(image.Ring.Models.Deadline, _deadline) && ReferenceEquals(image.Ring.Models.Content, _content), "group adoption requires exact genuine ring child/mode");
            RequireInactiveCurrentQueues(image);
            // A property descriptor is only accepted alongside a whole-tree envelope and charged
            // to this owner's budget.
            NativeCurrentChunkLayout.Need(image.Properties == null || (image.Ring.WholeTree != null && ReferenceEquals(image.Properties.Budget, _budget)), "CURRENT property descriptor requires exact wholeTREE/shared ledger");
            if (image.Properties != null) image.Properties.Check(); if (image.Micro != null) image.Micro.Check();
            // The envelope shape is validated against the ring chunk count, using 0 when Chunks is
            // null. Each whole-tree member is captured for the identity comparison before target
            // effects.
            var destination = image.Ring.GroupDestination; var header = image.Ring.GrowthHeader; var growth = image.Ring.DerivedGrowth; var wholeTree = image.Ring.WholeTree; NativeWholeTreeEnvelope.RequireShape(wholeTree, image.Ring.Chunks == null ? 0 : image.Ring.Chunks.Length); var wholeHeader = wholeTree == null ? default : wholeTree.Header; var wholeSkip = wholeTree == null ? null : wholeTree.Skip; var wholeReads = wholeTree == null ? null : wholeTree.Reads; var wholeCells = wholeTree == null ? null : wholeTree.Cells; var wholeMetadata = wholeTree == null ? null : wholeTree.Metadata; var wholeBindings = wholeTree == null ? null : wholeTree.Bindings; var wholeKeys = wholeTree == null ? null : wholeTree.Keys; var wholeCache = wholeTree == null ? null : wholeTree.Cache;
            // The ready-write envelope is captured the same way, for the re-check inside the try
            // block.
            NativeReadyWriteEnvelope ready = image.Ring.ReadyWrite; NativeReadyWriteEnvelope.RequireShape(ready, image.Ring.Chunks == null ? 0 : image.Ring.Chunks.Length); NativeReadyHeader readyHeader = ready == null ? default : ready.Header; NativeReadySkip[] readySkip = ready == null ? null : ready.Skip; NativeDeferredWriteRow[] readyRows = ready == null ? null : ready.Rows; NativeReadyCell[] readyCells = ready == null ? null : ready.Cells; NativeReadyMetadata[] readyMetadata = ready == null ? null : ready.Metadata; NativeReadyBinding[] readyBindings = ready == null ? null : ready.Bindings; string[] readyKeys = ready == null ? null : ready.Keys;
            image.Check(true); RequireInactiveCurrentQueues(image);
            // Fails if any optional family holder was replaced during the preceding validation
            // calls.
            NativeCurrentChunkLayout.Need(ReferenceEquals(properties,image.Properties)&&ReferenceEquals(micro,image.Micro)&&ReferenceEquals(boundary,image.Boundary)&&ReferenceEquals(queues,image.LightQueues)&&ReferenceEquals(configuration,image.Boundary==null?null:image.Boundary._lightingConfiguration),"CURRENT physical family owner changed at target admission");
            NativeCurrentChunkLayout.Need(ReferenceEquals(growth,image.Ring.DerivedGrowth),"native growth holder changed at target admission");
            NativeCurrentChunkLayout.Need(header.Same(image.Ring.GrowthHeader),"growth witness changed at target admission");
            NativeCurrentChunkLayout.Need(destination.Same(image.Ring.GroupDestination),"group producer witness changed at target admission");
            NativeRootCurrentChunkDataGroupInputFence.Qualify(); CurrentChunkDataGroupInstallation.Qualify();
            // Member count must be 1..256 and key count at most 65535.
            NativeCurrentChunkLayout.Need(image.Members != null && image.Members.Length > 0 && image.Members.Length <= 256 && image.Keys != null && image.Keys.Length <= 0xffff, "group image shape");
            _treeRingInstallation.RequireCurrent(); CurrentPathWitness.RequireVirgin(_child, () => { image.Check(false); });
            // For each member, the alias resolves to an unpopulated chunk and the chunk position
            // must equal the member coordinate exactly.
            for (int i = 0; i < image.Members.Length; i++)
            {
                image.Check(false);
                var member=image.Members[i]; VoxelPlay.VoxelChunk chunk=_treeRingInstallation.ResolveDeferredChunk(member.Alias); NativeCurrentChunkLayout.NullGraphs(chunk); NativeCurrentChunkLayout.Need(!chunk.isPopulated,"group OLD member already populated");
                // Each member is compared pairwise with every earlier one. A repeat of either the
                // alias or the coordinate fails, so 256 members cost 32640 comparisons.
                for(int j=0;j<i;j++){ NativeCurrentChunkLayout.Need(member.Alias!=image.Members[j].Alias && member.Coordinate!=image.Members[j].Coordinate,"group duplicate physical member"); }
                int x,y,z; NativeTreeRingLayout.Coordinates(chunk.position,out x,out y,out z); NativeCurrentChunkLayout.Need(x==member.Coordinate.X && y==member.Coordinate.Y && z==member.Coordinate.Z,"group target coordinate differs from exact alias");
            }
            NativeReadyWriteEnvelope.RequireShape(image.Ring.ReadyWrite, image.Ring.Chunks == null ? 0 : image.Ring.Chunks.Length);
            // Construction bytes are summed with checked arithmetic, so overflow throws before
            // anything is reserved. For 1 member, 1 ring chunk, 0 keys, all headers disabled and
            // no growth, the sum is 66072+264+32+4+32+172224 = 238628. ReadyTargetBytes and
            // WholeTreeTargetBytes are added on top. An enabled growth header adds 4128 plus 64
            // per potential.
            long construction=checked(
                checked(
                    checked(
                        checked(
                            checked(66072L + 264L * (uint)image.Members.Length
                                + 32L + 4L * (uint)image.Ring.Chunks.Length + 32L + 8L * (uint)image.Keys.Length
                                + 172224L * (uint)image.Members.Length)
                            + (destination.Enabled?8192:0))
                        + (image.Ring.OrientationHeader.Enabled?2048:0))
                    + (header.Enabled?checked(4128L + 64L*header.Potential):0L))
                + (growth!=null?8192:0) + CurrentChunkDataGroupInstallation.ReadyTargetBytes(image.Ring) + CurrentChunkDataGroupInstallation.WholeTreeTargetBytes(image.Ring));
            var constructionScope=_budget.ReserveAuthorityProof(construction);
            // The group reservation is held in a field until Retain; after a failure before that
            // point, the field still references it.
            _currentGroupConstructionCleanup=constructionScope;
            try{
                // Identities are re-checked after reserving, since the reservation and earlier
                // calls ran between the snapshot and the construction.
                NativeCurrentChunkLayout.Need(ReferenceEquals(properties,image.Properties)&&ReferenceEquals(micro,image.Micro)&&ReferenceEquals(boundary,image.Boundary)&&ReferenceEquals(queues,image.LightQueues)&&ReferenceEquals(configuration,image.Boundary==null?null:image.Boundary._lightingConfiguration),"CURRENT physical family owner changed before target effects");
                NativeReadyWriteEnvelope.Need(ReferenceEquals(ready,image.Ring.ReadyWrite)&&(ready==null||(readyHeader.Same(ready.Header)&&ReferenceEquals(readySkip,ready.Skip)&&ReferenceEquals(readyRows,ready.Rows)&&ReferenceEquals(readyCells,ready.Cells)&&ReferenceEquals(readyMetadata,ready.Metadata)&&ReferenceEquals(readyBindings,ready.Bindings)&&ReferenceEquals(readyKeys,ready.Keys))),"target admission envelope identity/header changed");
                NativeWholeTreeEnvelope.Need(ReferenceEquals(wholeTree,image.Ring.WholeTree)&&(wholeTree==null||(wholeHeader.Same(wholeTree.Header)&&ReferenceEquals(wholeSkip,wholeTree.Skip)&&ReferenceEquals(wholeReads,wholeTree.Reads)&&ReferenceEquals(wholeCells,wholeTree.Cells)&&ReferenceEquals(wholeMetadata,wholeTree.Metadata)&&ReferenceEquals(wholeBindings,wholeTree.Bindings)&&ReferenceEquals(wholeKeys,wholeTree.Keys)&&ReferenceEquals(wholeCache,wholeTree.Cache))),"target admission wholeTREE identity/header changed");
                // Queue inactivity is checked before construction and again after Retain,
                // immediately before Install.
                RequireInactiveCurrentQueues(image);
                _currentChunkDataGroupInstallation=new CurrentChunkDataGroupInstallation(this,image,destination,header,growth);
                _currentChunkDataGroupInstallation.Retain(constructionScope);
                _currentGroupConstructionCleanup=null;
                RequireInactiveCurrentQueues(image);
                _currentChunkDataGroupInstallation.Install();
            }
            catch(Exception exception){_retiring=true;try{_currentChunkDataGroupInstallation?.DropDecodedScratch();}catch(Exception cleanup){throw new PreparationFailure(new AggregateException(exception,cleanup),this);} throw new PreparationFailure(exception,this);}
        }
        /// <summary>
        /// Requires Micro, Boundary and LightQueues to be all present or all absent. When queues
        /// are present, the configuration is preflighted and the child must be initialized and own
        /// this world. The child must also be inactive in the hierarchy, disabled, and running
        /// neither pending tasks nor multithreaded generation.
        /// </summary>
        void RequireInactiveCurrentQueues(NativeRequiredCurrentChunkDataGroupImage image)
        {
            image.RequireLightQueueOwner(); NativeCurrentChunkLayout.Need((image.Micro==null)==(image.Boundary==null) && (image.Boundary==null)==(image.LightQueues==null),"CURRENT Micro/boundary/queue profile differs");
            if(image.LightQueues==null) return; NativeCurrentBoundaryPrepared.PreflightConfiguration(_child,image.Boundary,image.LightQueues,_budget); NativeCurrentChunkLayout.Need(_child!=null&&_child.initialized&&_world!=null&&ReferenceEquals(_child.world,_world)&&VoxelPlay4RuntimeWorldOwnership.Owns(_world,_child)&&!_child.gameObject.activeInHierarchy&&!_child.enabled&&!_child.executePendingTasks&&!_child.multiThreadGeneration,"CURRENT queue staging requires a genuinely inactive owned child; automatic suspension is unsupported");
        }
        /// <summary>
        /// Pins the layout of the group installation class by reflection before qualifying it.
        /// </summary>
        internal static void QualifyOrientationTarget()
        {
            var fields=typeof(CurrentChunkDataGroupInstallation).GetFields(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
            try{
                // Exactly 32 declared instance fields are expected.
                if(fields.Length!=32)throw new NotSupportedException("Orientation target wrapper field count changed.");
                // The only inline value-type fields allowed are int, bool and the three vegetation
                // header or destination types; reference-type fields are not restricted here.
                foreach(var field in fields)if(field.FieldType.IsValueType&&field.FieldType!=typeof(int)&&field.FieldType!=typeof(bool)&&field.FieldType!=typeof(NativeNextVegetationDestination)&&field.FieldType!=typeof(NativeVegetationOrientationHeader)&&field.FieldType!=typeof(NativeExplicitVegetationGrowthHeader))throw new NotSupportedException("Orientation target wrapper inline shape changed.");
                CurrentChunkDataGroupInstallation.Qualify();
            }
            finally{Array.Clear(fields,0,fields.Length);fields=null;}
        }
        /// <summary>
        /// Installs deferred vegetation over the completed tree ring. It is allowed once per owner
        /// and shares the ring identity gate with the chunk installs.
        /// </summary>
        internal void InstallDeferredVegetation(NativeDeferredVegetationImage image)
        {
            RequireContext();
            if (!_ready || image == null || _deferredVegetationInstallation != null || _treeRingInstallation == null || !_treeRingInstallation.UsesImage(image.Ring) || !ReferenceEquals(image.Ring.Budget, _budget) || !ReferenceEquals(image.Ring.Models.Deadline, _deadline) || !ReferenceEquals(image.Ring.Models.Content, _content)) throw new InvalidOperationException("Deferred hydration requires the exact completed genuine owned tree-ring child.");
            // Only a vegetation-profile graph is accepted here; the write path takes the opposite
            // profile.
            NativeDeferredLayout.Need(image.Graph != null && image.Graph.Vegetation, "vegetation image has wrong closed profile");
            image.Check(true); _treeRingInstallation.RequireCurrent(); CheckExpiry(); NativeDeferredVegetationLayout.Qualify();
            // The counts are taken before reserving, because counts.Old is added to the graph
            // target bytes sized by the voxel binding count.
            var counts = NativeDeferredGraph.Precount(_child, _bindings, _content, () => { image.Check(false); }, true, true);
            var installation = new DeferredVegetationInstallation(this, image);
            var reservation = _budget.ReserveAuthorityProof(checked(image.Graph.TargetBytes(_bindings.VoxelBindings.Count) + counts.Old));
            // The installation is stored before Retain, so it already occupies its slot if Install
            // later fails.
            _deferredVegetationInstallation=installation; installation.Retain(reservation);
            try { installation.Install(counts); } catch (Exception exception) { _retiring = true; throw new PreparationFailure(exception, this); }
        }
        /// <summary>
        /// Installs deferred voxel writes, the non-vegetation profile, under the same ring gate as
        /// deferred vegetation.
        /// </summary>
        internal void InstallDeferredVoxelWrites(NativeDeferredVoxelWriteImage image)
        {
            RequireContext();
            if (!_ready || image == null || _deferredVoxelWriteInstallation != null || _treeRingInstallation == null || !_treeRingInstallation.UsesImage(image.Ring) || !ReferenceEquals(image.Ring.Budget, _budget) || !ReferenceEquals(image.Ring.Models.Deadline, _deadline) || !ReferenceEquals(image.Ring.Models.Content, _content)) throw new InvalidOperationException("Deferred hydration requires the exact completed genuine owned tree-ring child.");
            NativeDeferredLayout.Need(image.Graph != null && !image.Graph.Vegetation, "write image has wrong closed profile");
            // When a group installation exists, the write graph must match that group's ready
            // graph for this ring.
            image.Check(true); if(_currentChunkDataGroupInstallation!=null)_currentChunkDataGroupInstallation.RequireReadyGraph(image.Graph,image.Ring); _treeRingInstallation.RequireCurrent(); CheckExpiry(); NativeDeferredLayout.Qualify();
            var counts = NativeDeferredGraph.Precount(_child, _bindings, _content, () => { image.Check(false); }, true, false);
            var installation = new DeferredVoxelWriteInstallation(this, image);
            var reservation = _budget.ReserveAuthorityProof(checked(image.Graph.TargetBytes(_bindings.VoxelBindings.Count) + counts.Old));
            _deferredVoxelWriteInstallation=installation; installation.Retain(reservation);
            try { installation.Install(counts); } catch (Exception exception) { _retiring = true; throw new PreparationFailure(exception, this); }
        }
        internal static NativeCurrentMicroPrepared PrepareMemberMicro(VP4.VoxelPlayEnvironment child, NativeCurrentMicroImage image, IxdeZaPackRuntimeBindings bindings, FrozenContentRegistry content, NativeStorageBudget budget, NativeDeadline deadline) { return NativeCurrentMicroPrepared.Prepare(child, image, bindings, content, budget, deadline); }
        internal static NativePreparedMemberProperties PrepareMemberProperties(VP4.VoxelPlayEnvironment child, NativeCurrentPropertyImage image, VoxelPlay4PropertyBinding[] bindings, NativeStorageBudget budget, NativeDeadline deadline) { return NativePreparedMemberProperties.Create(child, image, bindings, budget, deadline); }
        /// <summary>
        /// Before model installation, this reports the raw deadline state. Afterwards it lets the
        /// model installation observe the deadline and reports not expired.
        /// </summary>
        bool OriginalDeadlineExpired()
        {
            if(_modelInstallation==null)return _deadline.IsExpired;
            _modelInstallation.ObserveDeadline();return false;
        }
        /// <summary>
        /// Installs tree models while the owner is prepared but not yet initialized, using the same
        /// budget, content and deadline instances.
        /// </summary>
        internal void InstallTreeModels(NativeTreeModelImage image)
        {
            RequireBeforeInitialization();
            if (!_prepared || _modelInstallation != null || image == null || !ReferenceEquals(image.Budget,_budget) || !ReferenceEquals(image.Content,_content) || !ReferenceEquals(image.Deadline,_deadline)) throw new InvalidOperationException("Tree models require the same original paid frozen prepared child.");
            // The pre-initialization state is re-checked after image validation. _end becomes the
            // earlier end: with _end 500 and image.End 300 it becomes 300, and the image is
            // clamped to it.
            image.Check(true); RequireBeforeInitialization(); _end=Math.Min(_end,image.End); image.ClampEnd(_end);
            CheckExpiry(); _modelInstallation=new TreeModelInstallation(this,image);
            try { _modelInstallation.Install(); }
            catch (Exception exception) { _retiring=true; _modelInstallation.DestroyUnregistered(); throw new PreparationFailure(exception,this); }
        }
        /// <summary>
        /// Installs the ring's immediate vegetation. It requires the exact immediate image of the
        /// current ring, an installed group, no deferred installs yet and no retiring.
        /// </summary>
        internal void InstallImmediateVegetationRing(NativeTreeRingImage image)
        {
            RequireContext();
            if(!_ready||_retiring||image==null||_treeRingInstallation==null||!ReferenceEquals(image,_treeRingInstallation.ImmediateImage)||!ReferenceEquals(image.Budget,_budget)||!ReferenceEquals(image.Models.Deadline,_deadline)||_currentChunkDataGroupInstallation==null||_deferredVoxelWriteInstallation!=null||_deferredVegetationInstallation!=null)throw new InvalidOperationException("Immediate vegetation requires SAME completed CURRENT group before deferred installation.");
            _currentChunkDataGroupInstallation.RequireInstalled();
            try{_treeRingInstallation.InstallImmediateVegetationRing();}catch(Exception exception){_retiring=true;throw new PreparationFailure(exception,this);}
        }
        /// <summary>
        /// Rounds up to a multiple of 8 with checked arithmetic: 17 becomes 24 and 24 stays 24.
        /// </summary>
        private static int AlignedPathRuntime(int bytes){return checked(bytes+7)&~7;}
        /// <summary>
        /// Reads a named instance field from the runtime type of value through
        /// NativeTreeRingLayout.Field.
        /// </summary>
        private static object PathRuntimeRead(object value,string name){return NativeTreeRingLayout.Field(value.GetType(),name).GetValue(value);}
        /// <summary>
        /// Masks the hash sign bit, then takes it modulo buckets and then modulo locks. For key 10,
        /// the long hash is 10; with 31 buckets and 4 locks, the result is 10 % 31 = 10, then 10 %
        /// 4 = 2.
        /// </summary>
        internal static int KnownEmptyPathStripe(long key,int buckets,int locks){return((key.GetHashCode()&int.MaxValue)%buckets)%locks;}
        /// <summary>
        /// Qualifies the concurrent dictionary internals before they are read by reflection. The
        /// runtime platform, Unity version, 64-bit pointers, corelib module id and version, exact
        /// dictionary type and default comparer must all match, or it throws.
        /// </summary>
        internal static void QualifyKnownEmptyPathRuntime(object dictionary,object table,out FieldInfo keyField,out FieldInfo valueField,out FieldInfo hashField,out FieldInfo nextField)
        {
            var core=typeof(object).Assembly;Version version=core.GetName().Version;
            if(Application.platform!=RuntimePlatform.LinuxEditor||Application.unityVersion!="6000.6.4f1"||IntPtr.Size!=8||core.ManifestModule.ModuleVersionId!=new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb")||version!=new Version(4,0,0,0)||dictionary.GetType()!=typeof(ConcurrentDictionary<long,VoxelPlay.VoxelChunk>)||PathRuntimeRead(dictionary,"_comparer")!=(object)EqualityComparer<long>.Default)
                throw new InvalidOperationException("TREE pathfinding growth requires its qualified Unity6000.6.4f1 Linux Mono corelib/default comparer.");
            // The Mono display name comes from a non-public static method; a missing method yields
            // null and fails the check below.
            var mono=core.GetType("Mono.Runtime");var displayName=mono==null?null:mono.GetMethod("GetDisplayName",BindingFlags.Static|BindingFlags.NonPublic)?.Invoke(null,null)as string;
            if(displayName==null||!displayName.StartsWith("6.13.0 ",StringComparison.Ordinal)||displayName.IndexOf("dd5ec1c",StringComparison.OrdinalIgnoreCase)<0)throw new InvalidOperationException("TREE pathfinding growth Mono object-header profile is unqualified.");
            // The node type is taken from the element type of the table's _buckets array.
            Array buckets=PathRuntimeRead(table,"_buckets")as Array;Type node=buckets==null?null:buckets.GetType().GetElementType();Type tables=table.GetType();
            // The node must derive directly from object and have 4 instance fields; the tables
            // type must derive from object and have 3.
            var nodeFlags=node==null?null:node.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);if(node==null||node.BaseType!=typeof(object)||nodeFlags.Length!=4||tables.BaseType!=typeof(object)||tables.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Length!=3)throw new InvalidOperationException("TREE pathfinding Node/Tables field shape changed.");
            keyField=NativeTreeRingLayout.Field(node,"_key");valueField=NativeTreeRingLayout.Field(node,"_value");hashField=NativeTreeRingLayout.Field(node,"_hashcode");nextField=NativeTreeRingLayout.Field(node,"_next");
            // Field types must form a linked node of long key, chunk value, int hash and next
            // node. The payload sizes and 8-aligned object sizes must also fit the fixed limits:
            // node payload at most 32, table payload exactly 24, aligned sizes within 64 or 32.
            if(keyField.FieldType!=typeof(long)||valueField.FieldType!=typeof(VoxelPlay.VoxelChunk)||hashField.FieldType!=typeof(int)||nextField.FieldType!=node||NativeTreeRingLayout.Field(tables,"_buckets").FieldType!=node.MakeArrayType()||NativeTreeRingLayout.Field(tables,"_locks").FieldType!=typeof(object[])||NativeTreeRingLayout.Field(tables,"_countPerLock").FieldType!=typeof(int[])||UnsafeUtility.SizeOf<PathNodePayload>()>32||UnsafeUtility.SizeOf<PathTablePayload>()!=24||AlignedPathRuntime(16+UnsafeUtility.SizeOf<PathNodePayload>())>64||AlignedPathRuntime(16+UnsafeUtility.SizeOf<PathTablePayload>())>64||AlignedPathRuntime(16)>32||AlignedPathRuntime(24)>32)
                throw new InvalidOperationException("TREE pathfinding managed payload/header/alignment exceeds its paid layout.");
        }
        /// <summary>
        /// Installs the tree ring over a completed model installation built from this image's
        /// models. An enabled conditional write lookup takes a separate admission path.
        /// </summary>
        internal void InstallTreeRing(NativeTreeRingImage image)
        {
            RequireContext();if(!_ready||_treeRingInstallation!=null||image==null||!ReferenceEquals(image.Budget,_budget)||!ReferenceEquals(image.Models.Deadline,_deadline)||_modelInstallation==null||!_modelInstallation.UsesImage(image.Models))throw new InvalidOperationException("TREE hydration requires the same completed owned model preparation.");
            if(image.ConditionalWriteLookup.Enabled){InstallTreeRingWithConditionalWriteLookup(image);return;}
            // Preflight runs before TargetBytes is reserved; the installation is stored only after
            // the reservation succeeds.
            image.Check(true);_modelInstallation.RequireCurrent();CheckExpiry();var installation=new TreeRingInstallation(this,image);installation.Preflight();var reservation=_budget.ReserveAuthorityProof(installation.TargetBytes());_treeRingInstallation=installation;installation.Retain(reservation);
            try{installation.Install();}catch(Exception exception){_retiring=true;throw new PreparationFailure(exception,this);}
        }
        /// <summary>
        /// Reserves a 512-byte admission proof for the lookup witness before the ring exists, then
        /// hands it to the ring along with the witness.
        /// </summary>
        void InstallTreeRingWithConditionalWriteLookup(NativeTreeRingImage image)
        {
            var witness=image.ConditionalWriteLookup;witness.RequireShape();
            if(_conditionalWriteLookupAdmission!=null)throw new InvalidOperationException("Conditional WRITE lookup target admission is already owned.");
            _conditionalWriteLookupAdmission=_budget.ReserveAuthorityProof(512L);
            try{
                // The captured witness must still equal the image's current witness after the
                // reservation.
                if(!witness.Same(image.ConditionalWriteLookup))throw new InvalidOperationException("Conditional WRITE lookup witness changed during target admission.");
                image.Check(true);_modelInstallation.RequireCurrent();CheckExpiry();
                // Here the ring is stored before Preflight and the target reservation, unlike the
                // plain path. The admission field is cleared only after the ring retains it.
                _treeRingInstallation=new TreeRingInstallation(this,image);_treeRingInstallation.RetainConditionalWriteLookup(_conditionalWriteLookupAdmission,witness);_conditionalWriteLookupAdmission=null;_treeRingInstallation.Preflight();_treeRingInstallation.Retain(_budget.ReserveAuthorityProof(_treeRingInstallation.TargetBytes()));_treeRingInstallation.Install();
            }catch(Exception exception){_retiring=true;throw new PreparationFailure(exception,this);}
        }
        /// <summary>
        /// Creates a prepared owner. Budget, deadline, bindings and content must be non-null; child
        /// may be null, which leaves the world null.
        /// </summary>
        internal static NativeOwnedPaintBindingsPreparation Prepare(VP4.VoxelPlayEnvironment child,IxdeZaPackRuntimeBindings bindings,FrozenContentRegistry content,NativeStorageBudget budget,NativeDeadline deadline)
        {
            if(budget==null||deadline==null||bindings==null||content==null)throw new ArgumentNullException();
            // A fixed scratch reservation; the local is nulled once the instance holds it, so the
            // finally block disposes it only if construction never took it.
            var scratch=budget.ReserveAuthorityProof(131072L);NativeOwnedPaintBindingsPreparation owned=null;
            try{owned=new NativeOwnedPaintBindingsPreparation(){_child=child,_world=child==null?null:child.world,_budget=budget,_deadline=deadline,_scratch=scratch};scratch=null;owned.PrepareCore(bindings,content);return owned;}
            catch(Exception exception){if(owned!=null){owned._retiring=true;if(!owned._assetWork){owned._child=null;owned._world=null;owned._terrain=null;try{owned.Release(null);}catch(Exception cleanup){throw new PreparationFailure(new AggregateException(exception,cleanup),owned);}throw;}if(owned._clones!=null)for(int i=0;i<owned._clones.Length;i++)if(!owned._registered[i] && owned._clones[i]!=null){UnityEngine.Object.DestroyImmediate(owned._clones[i]);owned._clones[i]=null;}throw new PreparationFailure(exception,owned);}throw;}
            finally{if(scratch!=null)scratch.Dispose();}
        }
        /// <summary>
        /// Compares the stored managed thread id with the calling thread and throws on mismatch.
        /// </summary>
        void RequireThread(){if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Owned paint preparation belongs to its native owner thread.");}
    }
}
