/*
 * Builds a live copy of a micro-voxel dictionary graph for an initialized VoxelPlay environment
 * from a validated image, then keeps checking it. Prepare copies the image into expected values.
 * Construct allocates the native objects, clones the leaf arrays, and links lists, prototypes,
 * instances and dictionary internals together by alias ordinal, partly through reflection on
 * private fields. The prepared object exposes Maps and MemberFlags and lets callers re-check the
 * image, a logical chunk or the whole graph against the expected values. Steps run through
 * Passive, which pins the owner thread, the owned child world, the storage ledger and a deadline,
 * and allocations are charged to a growing reservation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Single-use holder created by Prepare, checked through the Require methods, and ended by
    /// Release and then Dispose; once _closed or _released is set, every Passive call throws.
    /// </summary>
    internal sealed class NativeCurrentMicroPrepared : IDisposable
    {
        /// <summary>
        /// Captured on the thread that runs Prepare; ThreadOnly compares against it, so every
        /// member must run on that same thread.
        /// </summary>
        readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Indexed by member number; an entry is null when that member's root is negative,
        /// otherwise it aliases one of the rebuilt dictionaries in the native directories.
        /// </summary>
        internal Dictionary<int,MicroVoxels>[] Maps;
        /// <summary>
        /// Cloned from the expected values; RequireCurrentCore throws if any flag later differs
        /// from them.
        /// </summary>
        internal bool[] MemberFlags;
        VoxelPlayEnvironment _child;
        WorldDefinition _world;
        NativeStorageBudget.GrowingReservation _storage;
        NativeCurrentMicroValues _expected;
        NativeMicroSourceDirectories _native;
        /// <summary>
        /// Effective deadline, the earlier of the image's end and the shared deadline expiry,
        /// passed to every tick and comparison.
        /// </summary>
        long _end;
        bool _released;
        bool _closed;
        NativeStorageBudget _budget;
        VoxelDefinition[] _definitionTable;
        int _definitionCount;
        int _definitionVersion;
        /// <summary>
        /// Prepaid passes still available; PreparePassiveCurrent only grants new credits when this
        /// is zero.
        /// </summary>
        int _passiveCredits;
        /// <summary>
        /// True only while RequireCurrentPrepaid is inside its core check; RequirePrepaidPass
        /// throws outside that window.
        /// </summary>
        bool _passivePass;

        /// <summary>
        /// The image is checked both before and after it is compared with the expected copy.
        /// </summary>
        internal void RequireImage(NativeCurrentMicroImage image)
        {
            Passive();
            if(image==null) throw new InvalidOperationException("CURRENT Micro descriptor missing.");
            image.Check();
            NativeMicroValueCopy.RequireSame(image,_expected,_end);
            image.Check();
        }

        /// <summary>
        /// Verifies that a logical chunk image holds exactly the cells of one member's expected
        /// map. Each chained entry must match one logical cell by voxel index, in header, key,
        /// grid, palette and color indices, and the row total must equal the logical cell count. A
        /// negative root means no rows, so only a logical image with no cells passes.
        /// </summary>
        internal void RequireLogical(int member, IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec.StableChunkImage logical)
        {
            Passive();
            var e=_expected; if(logical==null||member<0||member>=e.MemberRoots.Length) throw new InvalidOperationException("CURRENT Micro logical member invalid.");
            int root=e.MemberRoots[member], rows=0;
            if(root>=0)
            {
                var map=e.Maps[root];
                if(map.BucketAlias>=0)
                {
                    int[] buckets=e.Integers[map.BucketAlias]; NativeMicroEntryValue[] entries=e.Entries[map.EntryAlias];
                    for(int b=0;b<buckets.Length;b++)
                    {
                        // Bucket values are one-based entry indices: 0 becomes -1 and ends the
                        // walk, and each entry's Next continues the chain until -1. For example, a
                        // bucket value of 3 starts at entries[2].
                        int at=buckets[b]-1;
                        while(at!=-1)
                        {
                            Passive();
                            var entry=entries[at];
                            var micro=e.Instances[entry.MicroAlias];
                            int matches=-1;
                            // Scans every logical cell rather than stopping at the first match, so
                            // a second cell with the same voxel index throws.
                            for(int m=0;m<logical.Micro.Count;m++)
                            {
                                Passive();
                                if(logical.Micro[m].VoxelIndex==entry.Key)
                                {
                                    if(matches>=0) throw new InvalidOperationException("CURRENT Micro logical cell duplicated.");
                                    matches=m;
                                }
                            }
                            if(matches<0) throw new InvalidOperationException("CURRENT Micro logical cell missing.");
                            var cell=logical.Micro[matches];
                            // Layout must lie in 0 to 2 and height in 0 to 16. The logical cell
                            // must have a secondary key exactly when the expected definition index
                            // is non-negative, and that key must equal the stored key ordinally.
                            if(micro.Layout<0||micro.Layout>2||micro.Height<0||micro.Height>16||cell.Layout!=micro.Layout||cell.SecondaryHeight!=micro.Height||cell.Count!=micro.Count||cell.HasSecondary!=(micro.DefinitionKey>=0)||(cell.HasSecondary&&!string.Equals(cell.SecondaryKey.Value,e.DefinitionKeys[micro.DefinitionKey],StringComparison.Ordinal))) throw new InvalidOperationException("CURRENT Micro canonical header/key differs.");
                            ulong[] want=e.Words[micro.GridAlias];
                            if(cell.Grid==null||cell.Grid.Length!=want.Length) throw new InvalidOperationException("CURRENT Micro logical grid shape differs.");
                            for(int g=0;g<want.Length;g++) { Passive(); if(cell.Grid[g]!=want[g]) throw new InvalidOperationException("CURRENT Micro logical grid differs."); }
                            Color32[] colors=micro.PaletteAlias<0?null:e.Colors[micro.PaletteAlias];
                            int count=colors==null?0:colors.Length;
                            if(count>255||cell.Palette==null||cell.Palette.Length!=count) throw new InvalidOperationException("CURRENT Micro logical palette differs.");
                            for(int p=0;p<count;p++) { Passive();
                                var wanted=colors[p]; var actual=cell.Palette[p]; if(wanted.r!=actual.r||wanted.g!=actual.g||wanted.b!=actual.b||wanted.a!=actual.a) throw new InvalidOperationException("CURRENT Micro logical color differs."); }
                            byte[] indices=micro.ColorAlias<0?null:e.Bytes[micro.ColorAlias];
                            // With an empty palette, both index arrays must be empty or absent;
                            // with a palette, the expected array must hold exactly 4096 indices
                            // and the logical array must have the same length.
                            if(cell.ColorIndices==null||count==0&&(cell.ColorIndices.Length!=0||(indices!=null&&indices.Length!=0))||count>0&&(indices==null||indices.Length!=4096||cell.ColorIndices.Length!=indices.Length)) throw new InvalidOperationException("CURRENT Micro canonical color-index shape differs.");
                            // Indices are compared position by position, and only when a palette
                            // exists.
                            if(count>0) for(int i=0;i<indices.Length;i++) { Passive(); if(indices[i]>count||indices[i]!=cell.ColorIndices[i]) throw new InvalidOperationException("CURRENT Micro logical color index differs."); }
                            rows++; at=entries[at].Next;
                        }
                    }
                }
            }
            // Each chained entry consumed one distinct logical cell, so a count mismatch here
            // means the logical image has cells that the map lacks.
            if(logical.Micro.Count!=rows) throw new InvalidOperationException("CURRENT Micro logical row cardinality differs.");
        }

        /// <summary>
        /// Charges a list header plus eight bytes per slot before presizing; for a count of 10 that
        /// is 32+80=112 bytes, and an overflowing size throws from the checked arithmetic.
        /// </summary>
        void Capacity<T>(List<T> list,int count) { _storage.Add(checked(32L+8L*count)); list.Capacity=count; }
        /// <summary>
        /// A negative ordinal encodes an absent reference and yields null; any other ordinal must
        /// exist in the list.
        /// </summary>
        static T At<T>(List<T> list,int ordinal) where T:class => ordinal<0 ? null : list[ordinal];
        /// <summary>
        /// Rebuilds the graph in two phases. First every array, list, instance, prototype and
        /// dictionary is allocated so each alias ordinal has a target, then the objects are linked
        /// through those ordinals. Linking before allocation would index past the end of the
        /// directory lists.
        /// </summary>
        void Construct(IxdeZaPackRuntimeBindings bindings,FrozenContentRegistry content)
        {
            var v=_expected; var n=_native;
            _storage.Add(2016L);
            Capacity(n.Maps,v.Maps.Length); Capacity(n.Entries,v.Entries.Length); Capacity(n.Instances,v.Instances.Length); Capacity(n.Prototypes,v.Prototypes.Length);
            Capacity(n.Sides,v.Sides.Length); Capacity(n.Lists,v.Lists.Length); Capacity(n.Integers,v.Integers.Length); Capacity(n.Words,v.Words.Length);
            Capacity(n.Vertices,v.Vertices.Length); Capacity(n.UVs,v.UVs.Length); Capacity(n.Colors,v.Colors.Length); Capacity(n.Bytes,v.Bytes.Length);
            Capacity((List<object>)n.Syncs,v.SyncCount); Capacity(n.Definitions,v.DefinitionKeys.Length);
            // Each expected key must resolve to exactly one voxel binding whose definition is
            // owned by this world and registered at its own index above 2, and no two keys may
            // resolve to the same definition.
            for(int d=0;d<v.DefinitionKeys.Length;d++)
            {
                Passive();
                VoxelDefinition def=null;
                foreach(var binding in bindings.VoxelBindings)
                {
                    Passive();
                    var declaration=content.GetDeclaration(binding.Content); var key=declaration.Key;
                    if(String.Equals(key.Value,v.DefinitionKeys[d],StringComparison.Ordinal))
                    {
                        if(def!=null||declaration.Kind!=ContentKind.Voxel) throw new InvalidOperationException("CURRENT Micro child key is ambiguous."); def=binding.Definition;
                        if(def==null||!VoxelPlay4RuntimeWorldOwnership.Owns(_world,def)||def.index<=2||def.index>=_definitionCount||def.index>=_definitionTable.Length||!ReferenceEquals(_definitionTable[def.index],def)) throw new InvalidOperationException("CURRENT Micro child definition is not owned/registered.");
                    }
                }
                if(def==null) throw new InvalidOperationException("CURRENT Micro child stable definition missing.");
                for(int seen=0;seen<n.Definitions.Count;seen++) { Passive(); if(ReferenceEquals(def,n.Definitions[seen])) throw new InvalidOperationException("CURRENT Micro keys alias one child definition."); }
                n.Definitions.Add(def);
            }
            // Leaf arrays are cloned and charged a header plus element size times length; for
            // example, an int array of 100 costs 32+400 bytes. The rebuilt lists later point
            // straight at these clones.
            foreach(var x in v.Integers) { Passive();_storage.Add(checked(32L+4L*unchecked(x.Length)));n.Integers.Add((int[])x.Clone()); }
            foreach(var x in v.Words) { Passive();_storage.Add(checked(32L+8L*unchecked(x.Length)));n.Words.Add((ulong[])x.Clone()); }
            foreach(var x in v.Vertices) { Passive();_storage.Add(checked(32L+12L*unchecked(x.Length)));n.Vertices.Add((Vector3[])x.Clone()); }
            foreach(var x in v.UVs) { Passive();_storage.Add(checked(32L+8L*unchecked(x.Length)));n.UVs.Add((Vector2[])x.Clone()); }
            foreach(var x in v.Colors) { Passive();_storage.Add(checked(32L+4L*unchecked(x.Length)));n.Colors.Add((Color32[])x.Clone()); }
            foreach(var x in v.Bytes) { Passive();_storage.Add(checked(32L+unchecked(x.Length)));n.Bytes.Add((byte[])x.Clone()); }
            // Fresh objects serve as the sync roots that lists and dictionaries reference by
            // alias.
            for(int i=0;i<v.SyncCount;i++) { Passive();_storage.Add(32L);n.Syncs.Add(new object()); }
            for(int i=0;i<v.Lists.Length;i++)
            {
                Passive();_storage.Add(48L);int kind=v.Lists[i].Kind;
                // Kind 0 builds a Vector3 list, kind 1 a Vector2 list, and any other kind a
                // Color32 list; the same mapping picks the reflected fields below.
                if(kind==0)n.Lists.Add(new List<Vector3>()); else if(kind==1)n.Lists.Add(new List<Vector2>()); else n.Lists.Add(new List<Color32>());
            }
            for(int i=0;i<v.Instances.Length;i++) { Passive();_storage.Add(640L);n.Instances.Add(new MicroVoxels()); }
            for(int i=0;i<v.Prototypes.Length;i++) { Passive();_storage.Add(1216L);n.Prototypes.Add(new MicroVoxelsPrototype()); }
            foreach(var x in v.Sides) { Passive();_storage.Add(checked(32L+24L*unchecked(x.Length)));n.Sides.Add(new MicroVoxelsPrototype.SideVertexData[x.Length]); }
            foreach(var x in v.Entries) { Passive();_storage.Add(checked(32L+24L*unchecked(x.Length)));n.Entries.Add(Array.CreateInstance(NativeCurrentMicroLayout.EntryType,x.Length)); }
            for(int i=0;i<v.Maps.Length;i++) { Passive();_storage.Add(96L);n.Maps.Add(new Dictionary<int,MicroVoxels>()); }
            // Sets each list's private items array, size, version and sync root by reflection, so
            // the list wraps the cloned array itself rather than a copy.
            for(int i=0;i<v.Lists.Length;i++)
            {
                Passive();_storage.Add(128L);var source=v.Lists[i]; var target=n.Lists[i];int kind=source.Kind;
                (kind==1?NativeCurrentMicroLayout.V2Items:kind==0?NativeCurrentMicroLayout.V3Items:NativeCurrentMicroLayout.ColorItems).SetValue(target,kind==1?(object)n.UVs[source.ArrayAlias]:kind==0?(object)n.Vertices[source.ArrayAlias]:n.Colors[source.ArrayAlias]);
                (kind==1?NativeCurrentMicroLayout.V2Size:kind==0?NativeCurrentMicroLayout.V3Size:NativeCurrentMicroLayout.ColorSize).SetValue(target,source.Size);
                (kind==1?NativeCurrentMicroLayout.V2Version:kind==0?NativeCurrentMicroLayout.V3Version:NativeCurrentMicroLayout.ColorVersion).SetValue(target,source.Version);
                (kind==1?NativeCurrentMicroLayout.V2Sync:kind==0?NativeCurrentMicroLayout.V3Sync:NativeCurrentMicroLayout.ColorSync).SetValue(target,At(n.Syncs,source.SyncAlias));
            }
            // Side vertex data refer to lists by alias; the casts throw if an alias points at a
            // list of another element kind.
            for(int i=0;i<v.Sides.Length;i++) for(int j=0;j<v.Sides[i].Length;j++) { Passive();var s=v.Sides[i][j]; n.Sides[i][j]=new MicroVoxelsPrototype.SideVertexData{vertices=(List<Vector3>)At(n.Lists,s.Vertices),uvs=(List<Vector2>)At(n.Lists,s.UVs),colors=(List<Color32>)At(n.Lists,s.Colors)}; }
            // Flag bit 1 sets hasColors and bit 2 sets isSlab; the slab limits are narrowed to
            // bytes.
            for(int i=0;i<v.Prototypes.Length;i++) { Passive();var p=v.Prototypes[i]; var target=n.Prototypes[i]; target.sidesVertexData=At(n.Sides,p.SideAlias);target.faceHashes=At(n.Words,p.FaceHashAlias);target.hasColors=(p.Flags&1)!=0;target.isSlab=(p.Flags&2)!=0;target.slabMinY=(byte)p.MinY;target.slabMaxY=(byte)p.MaxY;
                // Bounds are stored as raw 32-bit patterns, and each float is restored from its
                // exact bit pattern.
                target.bounds=new Bounds{center=new Vector3(BitConverter.Int32BitsToSingle(p.CenterX),BitConverter.Int32BitsToSingle(p.CenterY),BitConverter.Int32BitsToSingle(p.CenterZ)),extents=new Vector3(BitConverter.Int32BitsToSingle(p.ExtentX),BitConverter.Int32BitsToSingle(p.ExtentY),BitConverter.Int32BitsToSingle(p.ExtentZ))};
            }
            // Instance flag bits 1, 2 and 4 set needsMeshDataUpdate, isShared and placedInCell; a
            // negative alias leaves the prototype, secondary type, grid, palette or color indices
            // null.
            for(int i=0;i<v.Instances.Length;i++) { Passive();var x=v.Instances[i]; var target=n.Instances[i]; target.prototype=At(n.Prototypes,x.PrototypeAlias);target.secondaryType=At(n.Definitions,x.DefinitionKey);target.layout=(MicroVoxelLayout)x.Layout;target.secondaryTypeHeight=x.Height;target.needsMeshDataUpdate=(x.Flags&1)!=0;target.isShared=(x.Flags&2)!=0;target.placedInCell=(x.Flags&4)!=0;target.gridData=At(n.Words,x.GridAlias);target.palette=At(n.Colors,x.PaletteAlias);target.colorIndices=At(n.Bytes,x.ColorAlias);target.count=x.Count; }
            for(int i=0;i<v.Entries.Length;i++)
            {
                for(int j=0;j<v.Entries[i].Length;j++)
                {
                    // If the entry type is a struct, GetValue yields a boxed copy: the fields are
                    // set on that box and SetValue writes it back. Without the write-back, the
                    // array element would stay unchanged.
                    Passive();_storage.Add(256L);var boxed=n.Entries[i].GetValue(j); var source=v.Entries[i][j];
                    try
                    {
                        NativeCurrentMicroLayout.EntryHash.SetValue(boxed,source.Hash);
                        NativeCurrentMicroLayout.EntryNext.SetValue(boxed,source.Next);
                        NativeCurrentMicroLayout.EntryKey.SetValue(boxed,source.Key);
                        NativeCurrentMicroLayout.EntryValue.SetValue(boxed,At(n.Instances,source.MicroAlias));
                        n.Entries[i].SetValue(boxed,j);
                    }
                    finally { boxed=null; }
                }
            }
            for(int i=0;i<v.Maps.Length;i++)
            {
                Passive();_storage.Add(256L);var target=n.Maps[i]; var source=v.Maps[i];
                // Writes buckets, entries, count, free list, version and sync root straight into
                // each dictionary's private fields, so lookups use the reproduced hash layout
                // without rehashing.
                NativeCurrentMicroLayout.Buckets.SetValue(target,At(n.Integers,source.BucketAlias));NativeCurrentMicroLayout.Entries.SetValue(target,At(n.Entries,source.EntryAlias));NativeCurrentMicroLayout.Count.SetValue(target,source.Count);
                NativeCurrentMicroLayout.FreeList.SetValue(target,source.FreeList);NativeCurrentMicroLayout.FreeCount.SetValue(target,source.FreeCount);NativeCurrentMicroLayout.Version.SetValue(target,source.Version);NativeCurrentMicroLayout.Sync.SetValue(target,At(n.Syncs,source.SyncAlias));
                // Reading Keys or Values creates the dictionary's cached view when the source
                // recorded one; each view is charged 32 bytes.
                if(source.KeyView!=0) { _storage.Add(32L);_=target.Keys; } if(source.ValueView!=0) { _storage.Add(32L);_=target.Values; }
            }
            // Nine bytes per member cover one map reference and one flag; for 4 members the charge
            // is 64+36=100 bytes.
            _storage.Add(checked(64L+9L*unchecked(v.MemberRoots.Length)));
            Maps=new Dictionary<int,MicroVoxels>[v.MemberRoots.Length]; MemberFlags=(bool[])v.MemberFlags.Clone();
            for(int i=0;i<Maps.Length;i++) { Passive();Maps[i]=At(n.Maps,v.MemberRoots[i]); }
        }
        /// <summary>
        /// The steps run in a fixed order: validate and copy the image under the deadline,
        /// construct the graph, compare the image again to confirm it did not change meanwhile, and
        /// run a full current check before returning.
        /// </summary>
        internal static NativeCurrentMicroPrepared Prepare(VoxelPlayEnvironment child,NativeCurrentMicroImage image,IxdeZaPackRuntimeBindings bindings,FrozenContentRegistry content,NativeStorageBudget budget,NativeDeadline deadline)
        {
            // The image must carry this very budget instance, so all charges land on one ledger.
            if(image==null||budget==null||!ReferenceEquals(image.Budget,budget)) throw new InvalidOperationException("CURRENT Micro target requires its exact image ledger.");
            image.Check(); if(child==null||!child.initialized||child.world==null||!VoxelPlay4RuntimeWorldOwnership.Owns(child.world,child)||bindings==null||content==null||deadline==null) throw new ArgumentException("CURRENT Micro target requires genuine initialized owned context.");
            // Until the target takes the reservation, a failure disposes storage directly; after
            // the handover, storage is nulled so cleanup goes through the target alone.
            var storage=budget.ReserveGrowing(65536L); NativeCurrentMicroPrepared target=null;
            try
            {
                target=new NativeCurrentMicroPrepared{_storage=storage,_budget=budget,_child=child,_world=child.world};storage=null;
                NativeMicroTargetLayout.Qualify();
                // The effective end is the earlier of the image's own end and the shared deadline
                // expiry, measured in stopwatch ticks.
                target._end=Math.Min(image.OriginalEnd,deadline.CaptureSharedExpiry(Stopwatch.GetTimestamp,Stopwatch.Frequency));image.Check();
                target._definitionTable=child.voxelDefinitions;target._definitionCount=child.voxelDefinitionsCount;target._storage.Add(32L);
                // Snapshots the definition table reference, count and version; RequireCurrentCore
                // throws if any of them later changes.
                target._definitionVersion=NativeCurrentMicroLayout.Integer(NativeMicroTargetLayout.DefinitionVersion,child);
                target.Passive();
                NativeMicroValueCopy.Validate(image,target._end,target._storage);target._expected=NativeMicroValueCopy.Copy(image,target._end,target._storage);target._storage.Add(448L);target._native=new NativeMicroSourceDirectories();
                target.Construct(bindings,content);NativeMicroValueCopy.RequireSame(image,target._expected,target._end);image.Check();
                target.RequireCurrent();
                return target;
            }
            catch { IDisposable failure=target??(IDisposable)storage;try{if(target!=null){target._released=true;target.DropFailed();} storage?.Dispose();}catch{throw new NativeModelCaptureCleanupFailure(failure);}throw; }
        }
        void ThreadOnly() { if(_thread!=Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("CURRENT Micro target belongs to its owner thread."); }
        /// <summary>
        /// Guard run before most steps and inside every loop. It checks the owner thread, the open
        /// state, that the same initialized child and world are still owned together, and the
        /// ledger's transfer owner, then ticks the deadline against _end.
        /// </summary>
        void Passive()
        {
            ThreadOnly();
            if(_closed||_released||_child==null||!_child.initialized||_world==null||!ReferenceEquals(_child.world,_world)||!VoxelPlay4RuntimeWorldOwnership.Owns(_world,_child)) throw new InvalidOperationException("CURRENT Micro owned child changed.");
            _storage.RequireTransferOwner(_budget); NativeMicroGraph.Tick(_end);
        }
        /// <summary>
        /// Charges 32 bytes per call, then runs the full check with the graph comparison billed to
        /// storage.
        /// </summary>
        internal void RequireCurrent() { Passive(); _storage.Add(32L); RequireCurrentCore(false); }
        /// <summary>
        /// Prepays a number of later passes by charging (32 + the graph's box bytes) times passes
        /// at once; for example, 1000 box bytes over 3 passes costs 3096. Credits are only granted
        /// when none remain.
        /// </summary>
        internal void PreparePassiveCurrent(int passes)
        {
            Passive();
            if(passes<=0||_passiveCredits!=0) throw new InvalidOperationException("CURRENT Micro target passive credit admission invalid.");
            _storage.Add(checked((32L+NativeMicroGraph.BoxBytes(_native))*passes)); _passiveCredits=passes;
        }
        /// <summary>
        /// Charges nothing to storage. The credit is spent before the check runs, so a failing pass
        /// still uses it up.
        /// </summary>
        internal void RequireCurrentPrepaid()
        {
            ThreadOnly(); if(_passiveCredits<=0) throw new InvalidOperationException("CURRENT Micro target passive credit exhausted.");
            _passiveCredits--;_passivePass=true;try { RequireCurrentCore(true); } finally { _passivePass=false; }
        }
        /// <summary>
        /// Accepts a caller only during a prepaid pass, and only with this target's own directories
        /// and expected values.
        /// </summary>
        internal void RequirePrepaidPass(NativeMicroSourceDirectories native,NativeCurrentMicroValues expected)
        { ThreadOnly(); if(!_passivePass||!ReferenceEquals(native,_native)||!ReferenceEquals(expected,_expected)) throw new InvalidOperationException("CURRENT Micro target passive owner mismatch."); }
        /// <summary>
        /// Checks in order: the definition table is the same array with the same count and version,
        /// each resolved secondary definition is still registered at its index, the graph matches
        /// the expected values, and each member map and flag still matches its expected root.
        /// </summary>
        void RequireCurrentCore(bool prepaid)
        {
            Passive();
            if(!ReferenceEquals(_child.voxelDefinitions,_definitionTable)||_child.voxelDefinitionsCount!=_definitionCount||NativeCurrentMicroLayout.Integer(NativeMicroTargetLayout.DefinitionVersion,_child)!=_definitionVersion) throw new InvalidOperationException("CURRENT Micro child definition table changed.");
            for(int i=0;i<_native.Definitions.Count;i++) { Passive();var def=_native.Definitions[i]; if(def==null||!VoxelPlay4RuntimeWorldOwnership.Owns(_world,def)||def.index<=2||def.index>=_definitionCount||def.index>=_definitionTable.Length||!ReferenceEquals(_definitionTable[def.index],def)) throw new InvalidOperationException("CURRENT Micro child secondary definition changed."); }
            if(prepaid)NativeMicroGraph.RequirePrepaid(_native,_expected,_end,this);else NativeMicroGraph.Require(_native,_expected,_end,_storage);
            if(Maps==null||MemberFlags==null||Maps.Length!=_expected.MemberRoots.Length||MemberFlags.Length!=Maps.Length) throw new InvalidOperationException("CURRENT Micro target roots changed.");
            for(int i=0;i<Maps.Length;i++) { Passive();int root=_expected.MemberRoots[i]; if(!ReferenceEquals(Maps[i],root<0?null:_native.Maps[root])||MemberFlags[i]!=_expected.MemberFlags[i]) throw new InvalidOperationException("CURRENT Micro target member alias/flag changed."); }
        }
        /// <summary>
        /// Drops every reference, disposes the reservation and marks the target closed; both failed
        /// preparation and Release end here.
        /// </summary>
        void DropFailed() { if(Maps!=null)Array.Clear(Maps,0,Maps.Length);Maps=null;MemberFlags=null;_native?.Clear();_native=null;_expected=null;_definitionTable=null;_child=null;_world=null;if(_storage!=null){_storage.Dispose();_storage=null;} _budget=null;_closed=true; }
        /// <summary>
        /// Requires a retirement proof for the child before any state is dropped.
        /// </summary>
        internal void Release(NativeWorkerRetirementProof proof)
        {
            ThreadOnly(); if(proof==null) throw new ArgumentNullException(nameof(proof)); proof.RequireRetired(_child);
            if(_child!=null||_world!=null) throw new InvalidOperationException("CURRENT Micro child remains natively live.");
            _released=true;DropFailed();
        }
        /// <summary>
        /// Disposing after Release does nothing, because DropFailed already closed the target;
        /// disposing an unreleased target throws instead of refunding.
        /// </summary>
        public void Dispose() { ThreadOnly(); if(_closed)return; if(!_released)throw new InvalidOperationException("CURRENT Micro target requires exact native death before refund."); DropFailed(); }
    }
    /// <summary>
    /// Reflection checks that the prepared target depends on.
    /// </summary>
    internal static class NativeMicroTargetLayout
    {
        /// <summary>
        /// Resolved once when the type is first used; a lookup failure surfaces at that point.
        /// </summary>
        internal static readonly FieldInfo DefinitionVersion=GetVersion();
        static FieldInfo GetVersion()
        {
            var f=typeof(VoxelPlayEnvironment).GetField("voxelDefinitionsVersion",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
            // Accepts only an instance int field backed by the runtime's own FieldInfo
            // implementation.
            if(f==null||f.IsStatic||f.FieldType!=typeof(int)||f.GetType().FullName!="System.Reflection.RuntimeFieldInfo") throw new NotSupportedException("CURRENT Micro definition version field unsupported.");
            return f;
        }
        /// <summary>
        /// Confirms the shared layout, then checks that this type's field metadata fits within the
        /// 65536-byte reservation that Prepare makes.
        /// </summary>
        internal static void Qualify()
        {
            int inherited=NativeCurrentMicroLayout.Qualify();
            var fields=typeof(NativeCurrentMicroPrepared).GetFields(BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.DeclaredOnly);
            try
            {
                // Each inherited or declared field costs 288 bytes, plus a fixed 15520. With 17
                // declared fields, at most 156 inherited ones fit: 173*288+15520=65344 passes,
                // while 174*288+15520=65632 exceeds the limit.
                if(checked((inherited+unchecked(fields.Length))*288L+8352L+2048L+4096L+1024L)>65536L) throw new NotSupportedException("CURRENT Micro target metadata quote exceeded.");
                // The class declares exactly 17 instance fields; adding or removing one fails this
                // check until the count is updated.
                if(fields.Length!=17) throw new NotSupportedException("CURRENT Micro target closed field count changed.");
                foreach(var field in fields)
                    if(field.GetType().FullName!="System.Reflection.RuntimeFieldInfo"||field.Name.Length>64) throw new NotSupportedException("CURRENT Micro target field wrapper unsupported.");
            }
            finally { Array.Clear(fields,0,fields.Length); }
        }
    }
}
