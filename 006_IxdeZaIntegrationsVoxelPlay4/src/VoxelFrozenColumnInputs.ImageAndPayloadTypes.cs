/*
 * Captures VoxelPlay native state into plain snapshot and payload types, and rebuilds the terrain
 * height cache from a captured image through reflection on private fields. BiomeInput copies a
 * biome's zones and tint under its content key. StrataStorageMetadata and ParentHeightMetadata
 * resolve private fields once and throw when a name, declared type, field count or size differs
 * from what the code checks for. ParentHeightTarget uses that metadata in order: Stage builds a
 * new HeightMapCache from a ParentHeightImage and verifies it with RequireImage, Adopt installs it
 * into the environment and terrain generator, and Clear empties it. ParentHeightPaintLease reports
 * the outcome of a paint pass to its owner when disposed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4 {
public sealed partial class VoxelFrozenColumnInputs
{
    /// <summary>
    /// Snapshot of one selected biome under its content key. The zone array is a clone, so later
    /// resizing or replacing entries of biome.zones does not change it.
    /// </summary>
    internal sealed class BiomeInput
    {
        internal readonly ContentKey Key; internal readonly BiomeZone[] Zones; internal readonly Color32 Tint;
        internal BiomeInput(BiomeDefinition biome, IReadOnlyDictionary<BiomeDefinition,ContentKey> keys)
        {
            // Rejects a null biome, a biome absent from keys, and a key whose string form is
            // empty. TryGetValue writes Key directly, so the field is set before the emptiness
            // test reads it.
            if(biome==null||!keys.TryGetValue(biome,out Key)||string.IsNullOrEmpty(Key.ToString())) throw new ArgumentException("Every selected native biome requires a stable content key.");
            if(biome.zones==null) throw new ArgumentException("Native biome zone arrays cannot be null.");
            // The loop below clears biome on each element of the cloned array, so Zones carries no
            // biome reference. An empty zone array yields an empty clone.
            Zones=(BiomeZone[])biome.zones.Clone();
            for(int i=0;i<Zones.Length;i++) Zones[i].biome=null;
            Tint=biome.terrainTintColor;
        }
    }
    internal sealed partial class PaintNumericInstallation
    {
        private sealed partial class NativeContextGraph
        {
            internal NativeContextGraph(WorldDefinition world,bool tint,float width,bool enabled,int? cursor)
            { World=world; Tint=tint; Width=width; Enabled=enabled; Cursor=cursor; }
            /// <summary>
            /// Each array is zeroed before its reference is dropped, including every inner zone
            /// array in Zones, and Default and Codec are nulled. Repeating the call does nothing
            /// more, because each step is skipped once its field is null.
            /// </summary>
            internal void Clear()
            {
                if(Order!=null) { Array.Clear(Order,0,Order.Length); Order=null; }
                if(Zones!=null)
                { foreach(BiomeZone[] z in Zones) if(z!=null) Array.Clear(z,0,z.Length); Array.Clear(Zones,0,Zones.Length); Zones=null; }
                if(Colors!=null) { Array.Clear(Colors,0,Colors.Length); Colors=null; }
                if(Cache!=null) { Array.Clear(Cache,0,Cache.Length); Cache=null; }
                Default=null; Codec=null;
            }
        }
        /// <summary>
        /// Resolves, at type initialization, the private ore field of VoxelPlay4StrataPolicy and
        /// the internal Dictionary fields behind it. A mismatch throws inside the static
        /// initializer, so the first use of this class fails with TypeInitializationException.
        /// </summary>
        private static class StrataStorageMetadata
        {
            /// <summary>
            /// Requires _ores to be declared with exactly the read-only dictionary interface type.
            /// A field of a concrete or derived type fails the exact Type comparison.
            /// </summary>
            private static FieldInfo PolicyField()
            { var f=typeof(VoxelPlay4StrataPolicy).GetField("_ores",BindingFlags.Instance|BindingFlags.NonPublic); if(f==null||f.FieldType!=typeof(IReadOnlyDictionary<VoxelDefinition,(int Y,int BlockType)>)) throw new InvalidOperationException("Pinned Strata dictionary field unavailable."); return f; }
            /// <summary>
            /// Looks up a non-public instance field on the closed Dictionary type by name and
            /// demands its exact declared type, as used for _buckets being int[].
            /// </summary>
            private static FieldInfo DictionaryField(string name,Type expected)
            { var f=typeof(Dictionary<VoxelDefinition,(int Y,int BlockType)>).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic); if(f==null||f.FieldType!=expected) throw new InvalidOperationException("Pinned empty dictionary field unavailable: "+name); return f; }
            private static FieldInfo EntryField()
            {
                var f=typeof(Dictionary<VoxelDefinition,(int Y,int BlockType)>).GetField("_entries",BindingFlags.Instance|BindingFlags.NonPublic); if(f==null||!f.FieldType.IsArray||f.FieldType.GetArrayRank()!=1) throw new InvalidOperationException("Pinned dictionary entry array unavailable.");
                // Accepts only the value-type Entry nested in Dictionary<,>, with int hashCode and
                // next, a VoxelDefinition key and a tuple value. Tuple element names are not part
                // of the runtime type, so (int,int) matches (int Y,int BlockType).
                var e=f.FieldType.GetElementType(); if(e==null||!e.IsValueType||e.Name!="Entry"||e.DeclaringType!=typeof(Dictionary<,>)||e.GetField("hashCode")?.FieldType!=typeof(int)||e.GetField("next")?.FieldType!=typeof(int)||e.GetField("key")?.FieldType!=typeof(VoxelDefinition)||e.GetField("value")?.FieldType!=typeof((int,int))) throw new InvalidOperationException("Pinned dictionary entry shape unsupported."); return f;
            }
            /// <summary>
            /// Static initializers run in textual order, so Ores is resolved and checked before
            /// Buckets and Entries.
            /// </summary>
            internal static readonly FieldInfo Ores=PolicyField(); internal static readonly FieldInfo Buckets=DictionaryField("_buckets",typeof(int[]));
            internal static readonly FieldInfo Entries=EntryField();
        }
        /// <summary>
        /// Pairs one strata ore target voxel with its content key, its frozen descriptor and
        /// integer Min and Max bounds.
        /// </summary>
        private readonly struct StrataOreTargetFact
        {
            internal readonly ContentKey Key; internal readonly VoxelDefinition Target;
            internal readonly VoxelFrozenPrimitiveDefinition Descriptor; internal readonly int Min; internal readonly int Max;
            internal StrataOreTargetFact(ContentKey key,VoxelDefinition target,VoxelFrozenPrimitiveDefinition descriptor,int min,int max)
            { Key=key; Target=target; Descriptor=descriptor; Min=min; Max=max; }
        }
        /// <summary>
        /// Holds the same four fields that EntryField requires of a dictionary entry: hash code,
        /// next-chain index, key and value.
        /// </summary>
        private struct StrataDictionaryEntryModel
        { internal int HashCode,Next; internal VoxelDefinition Key; internal (int Y,int BlockType) Value; }
        private struct SkyStagePayload
        {
            internal VoxelPlay4SkyIslandProfile PendingProfile,OwnedProfile; internal VoxelPlay4SkyIslandPolicy Pending,Adopted;
            internal VoxelFrozenSkyInputs Input; internal ContentKey RockKey,SurfaceKey; internal VoxelDefinition Rock,Surface;
            internal VoxelFrozenPrimitiveDefinition RockDescriptor,SurfaceDescriptor; internal VoxelPlay4ChunkCodec Codec; internal WorldDefinition World;
            internal Hash256 ProfileHash; internal Action<VoxelPlayEnvironment,int,bool> Guard; internal bool Installed,Charged,Detached,Enabled;
        }
    }
    /// <summary>
    /// Wraps the exception that stopped a numeric installation and keeps the partly built
    /// installation in CleanupOwner, so a catch site can still release what was constructed. The
    /// original error becomes the InnerException.
    /// </summary>
    internal sealed class PaintNumericConstructionFailure:Exception
    { internal PaintNumericInstallation CleanupOwner{get;} internal PaintNumericConstructionFailure(Exception error,PaintNumericInstallation owner):base("Numeric installation failed while retaining cleanup ownership.",error){CleanupOwner=owner;} }
    /// <summary>
    /// Locates one height array inside ParentHeightImage.Cells by its starting offset. Stage always
    /// reads 256 cells from Offset and does not consult Length.
    /// </summary>
    internal struct ParentHeightArray { internal int Offset,Length; }
    /// <summary>
    /// Height, Moisture and Mix hold raw float bit patterns that Stage turns back with
    /// Int32BitsToSingle. Primary and Secondary index the role table, and a negative value means no
    /// biome.
    /// </summary>
    internal struct ParentHeightCell { internal int Height,Moisture,Mix,Primary,Secondary; }
    /// <summary>
    /// Index-based image of a height cache: nodes, slots and arrays refer to each other by integer
    /// position, which Stage resolves into objects.
    /// </summary>
    internal sealed class ParentHeightImage
    {
        /// <summary>
        /// As Stage reads them, D is the slot and bucket count, N the node count, A the
        /// height-array count and O the role count. Used, Free, FreeList and Version go into the
        /// matching dictionary fields. Head and Tail are node indexes, with a negative value
        /// meaning null.
        /// </summary>
        internal int D,N,A,C,O,R,Used,Free,FreeList,Version,Max,Head,Tail,Generation; internal long Evictions;
        internal ParentHeightSlot[] Slots; internal int[] Buckets; internal ParentHeightNode[] Nodes; internal ParentHeightArray[] Arrays;
        internal ParentHeightCell[] Cells; internal ParentHeightRole[] Roles; internal bool Closed,DefaultComparer;
        /// <summary>
        /// Marks the image closed first, then zeroes and drops every array so no references survive
        /// through it. The counters keep their values.
        /// </summary>
        internal void Clear()
        { Closed=true;
            if(Slots!=null) Array.Clear(Slots,0,Slots.Length); if(Buckets!=null) Array.Clear(Buckets,0,Buckets.Length);
            if(Nodes!=null) Array.Clear(Nodes,0,Nodes.Length); if(Arrays!=null) Array.Clear(Arrays,0,Arrays.Length);
            if(Cells!=null) Array.Clear(Cells,0,Cells.Length); if(Roles!=null) Array.Clear(Roles,0,Roles.Length);
            Slots=null; Buckets=null; Nodes=null; Arrays=null; Cells=null; Roles=null;
        }
    }
    /// <summary>
    /// Holds the same fields as ParentHeightImage, plus the image it came from and an integer
    /// thread value.
    /// </summary>
    private struct ParentHeightImagePayload
    {
        internal ParentHeightImage Image; internal int Thread;
        internal int D,N,A,C,O,R,Used,Free,FreeList,Version,Max,Head,Tail,Generation; internal long Evictions;
        internal ParentHeightSlot[] Slots; internal int[] Buckets; internal ParentHeightNode[] Nodes; internal ParentHeightArray[] Arrays;
        internal ParentHeightCell[] Cells; internal ParentHeightRole[] Roles; internal bool Closed,DefaultComparer;
    }
    /// <summary>
    /// Holds the same Type and FieldInfo set as ParentHeightMetadata. Its unmanaged size counts
    /// toward the 512-byte budget that Initialize enforces.
    /// </summary>
    private struct ParentHeightMetadataPayload
    {
        internal Type NodeType,MapType,SlotType;
        internal FieldInfo Columns,Head,Tail,Evictions,NodeKey,Heights,Ready,Filling,Previous,Next,Entries,Buckets,Count,FreeCount,FreeList,Version,Comparer,Hash,Chain,Key,Value;
    }
    /// <summary>
    /// Binds the private layout of HeightMapCache, its nested Entry class and the
    /// Dictionary&lt;long,Entry&gt; behind it. Initialize must run before any field here is used,
    /// and it throws at the first mismatch.
    /// </summary>
    private sealed class ParentHeightMetadata
    {
        internal Type NodeType,MapType,SlotType;
        internal FieldInfo Columns,Head,Tail,Evictions,NodeKey,Heights,Ready,Filling,Previous,Next,Entries,Buckets,Count,FreeCount,FreeList,Version,Comparer,Hash,Chain,Key,Value;
        /// <summary>
        /// Finds a public or non-public instance field by name and, when expected is given,
        /// requires that exact declared type. A missing field or a type mismatch throws with the
        /// field name.
        /// </summary>
        private static FieldInfo Exact(Type type,string name,Type expected=null)
        { FieldInfo f=type.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic); if(f==null||(expected!=null&&f.FieldType!=expected)) throw new InvalidOperationException("Qualified parent-cache field changed: "+name); return f; }
        internal void Initialize(int d,int max)
        {
            // Checks the payload sizes before touching the runtime. The native entry payload plus
            // 16 bytes must fit in 64, and the target and metadata payloads plus 32 bytes must fit
            // in 512.
            if(UnsafeUtility.SizeOf<ParentHeightNativeEntryPayload>()+16>64
            || UnsafeUtility.SizeOf<ParentHeightTargetPayload>()+UnsafeUtility.SizeOf<ParentHeightMetadataPayload>()+32>512)
                throw new InvalidOperationException("Parent-cache target holders exceed their fixed paid storage model.");
            // Accepts only the exact Unity version string tested here, a 64-bit process, the Mono
            // runtime, a HeightMapInfo of at most 40 bytes and a HeightMapCache with exactly five
            // instance fields. Anything else throws NotSupportedException.
            if(Application.unityVersion!="6000.6.4f1"||IntPtr.Size!=8||Type.GetType("Mono.Runtime")==null||UnsafeUtility.SizeOf<HeightMapInfo>()>40||typeof(HeightMapCache).GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Length!=5) throw new NotSupportedException("Parent-cache consumer requires qualified Unity6000.6.4f1 Mono.");
            // Entry must be a non-public nested class deriving directly from object, with exactly
            // six instance fields: the key, heights, ready, filling, prev and next fields bound
            // below.
            NodeType=typeof(HeightMapCache).GetNestedType("Entry",BindingFlags.NonPublic); if(NodeType==null||NodeType.BaseType!=typeof(object)||NodeType.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Length!=6) throw new InvalidOperationException("Qualified height-cache Entry class changed.");
            // MapType is the closed dictionary type that the columns field must declare. Columns
            // must also be readonly.
            MapType=typeof(Dictionary<,>).MakeGenericType(typeof(long),NodeType);
            Columns=Exact(typeof(HeightMapCache),"columns",MapType); if(!Columns.IsInitOnly) throw new InvalidOperationException("Qualified readonly columns field changed.");
            Head=Exact(typeof(HeightMapCache),"head",NodeType); Tail=Exact(typeof(HeightMapCache),"tail",NodeType);
            // maxColumns is only checked for presence and type; its value is read later through
            // Cache.MaxColumns.
            Exact(typeof(HeightMapCache),"maxColumns",typeof(int)); Evictions=Exact(typeof(HeightMapCache),"evictions",typeof(long));
            NodeKey=Exact(NodeType,"key",typeof(long)); Heights=Exact(NodeType,"heights",typeof(HeightMapInfo[])); Ready=Exact(NodeType,"ready",typeof(bool)); Filling=Exact(NodeType,"filling",typeof(bool)); Previous=Exact(NodeType,"prev",NodeType); Next=Exact(NodeType,"next",NodeType);
            // The dictionary's _entries must be a single-dimensional array. Its element type
            // becomes SlotType, which must carry exactly the four fields hashCode, next, key and
            // value.
            Entries=Exact(MapType,"_entries"); if(!Entries.FieldType.IsArray||Entries.FieldType.GetArrayRank()!=1) throw new InvalidOperationException("Qualified dictionary slot array changed.");
            SlotType=Entries.FieldType.GetElementType(); Hash=Exact(SlotType,"hashCode",typeof(int)); Chain=Exact(SlotType,"next",typeof(int)); Key=Exact(SlotType,"key",typeof(long)); Value=Exact(SlotType,"value",NodeType);
            if(SlotType.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Length!=4) throw new InvalidOperationException("Qualified dictionary slot fields changed.");
            Buckets=Exact(MapType,"_buckets",typeof(int[])); Count=Exact(MapType,"_count",typeof(int)); FreeCount=Exact(MapType,"_freeCount",typeof(int)); FreeList=Exact(MapType,"_freeList",typeof(int)); Version=Exact(MapType,"_version",typeof(int)); Comparer=Exact(MapType,"_comparer",typeof(IEqualityComparer<long>));
            // Calls UnsafeUtility.SizeOf<T>() by reflection because SlotType is known only at run
            // time, and rejects slots larger than 24 bytes.
            MethodInfo size=typeof(UnsafeUtility).GetMethod("SizeOf",BindingFlags.Public|BindingFlags.Static,null,Type.EmptyTypes,null); if(size==null||(int)size.MakeGenericMethod(SlotType).Invoke(null,null)>24) throw new InvalidOperationException("Qualified dictionary slot stride changed.");
            // Binds HashHelpers.ExpandPrime from the core library so the loop below can replay
            // capacity growth step by step.
            MethodInfo growth=typeof(object).Assembly.GetType("System.Collections.HashHelpers")?.GetMethod("ExpandPrime",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static,null,new[]{typeof(int)},null); if(growth==null||growth.ReturnType!=typeof(int)) throw new InvalidOperationException("Qualified dictionary growth helper unavailable.");
            // Example: d=3 and max=10 give ceiling max(3, 4*10+8)=48. A non-positive d throws
            // before any growth is replayed.
            long ceiling=Math.Max(d,(long)4*max+8); int c=d; if(c<=0) throw new InvalidOperationException("Restored dictionary capacity must be positive.");
            // Each replayed step must strictly increase the capacity and stay at or below ceiling,
            // or the method throws. The final capacity is discarded, and when d already exceeds
            // max the loop does not run.
            while(c<=max) { int n=(int)growth.Invoke(null,new object[]{c}); if(n<=c||n>ceiling) throw new InvalidOperationException("Restored dictionary growth exceeds its paid envelope."); c=n; }
        }
    }
    /// <summary>
    /// Owns a HeightMapCache rebuilt from a ParentHeightImage, together with the staged nodes,
    /// arrays, roles and dictionary storage used to verify it before adoption.
    /// </summary>
    private sealed class ParentHeightTarget
    {
        internal HeightMapCache Cache; internal int Max,RoleCount; internal bool Tint;
        private ParentHeightMetadata _metadata; private object _map; private object[] _nodes;
        /// <summary>
        /// _stamps holds each role's generation from the image and is written into the biomes by
        /// Adopt. _generation is written into the terrain generator.
        /// </summary>
        private HeightMapInfo[][] _arrays; private BiomeDefinition[] _roles; private int[] _stamps; private Array _entries; private int[] _buckets; private int _generation;
        /// <summary>
        /// Builds in dependency order: roles, then height arrays that point at roles, then nodes
        /// that point at arrays and at each other, then slots that point at nodes, then the
        /// dictionary and cache headers. It ends with a full RequireImage check.
        /// </summary>
        internal void Stage(ParentHeightImage p,BiomeDefinition[] order,BiomeDefinition fallback,bool tint)
        {
            // Initialize validates the runtime layout and the growth envelope for p.D and p.Max
            // before any cache is created, so a failure here leaves Cache unassigned.
            Max=p.Max; RoleCount=order.Length; Tint=tint; _generation=p.Generation; _metadata=new ParentHeightMetadata(); _metadata.Initialize(p.D,p.Max);
            Cache=new HeightMapCache(p.Max); _map=_metadata.Columns.GetValue(Cache);
            if(_map==null||_map.GetType()!=_metadata.MapType) throw new InvalidOperationException("Qualified native height dictionary unavailable.");
            // A freshly constructed cache must expose an entries array of exactly the length
            // tested here. That array is replaced wholesale further down.
            Array sink=_metadata.Entries.GetValue(_map) as Array; if(sink==null||sink.Length!=1103) throw new InvalidOperationException("Qualified height-cache constructor backing changed.");
            _nodes=new object[p.N]; _arrays=new HeightMapInfo[p.A][]; _roles=new BiomeDefinition[p.O]; _stamps=new int[p.O];
            // Role slots beyond order.Length take fallback. For example, three biomes in order and
            // p.O of four put fallback at index 3, the shape RequireRoleReferences later expects
            // with the default biome last.
            for(int r=0;r<p.O;r++) { _roles[r]=r<order.Length?order[r]:fallback; _stamps[r]=p.Roles[r].Generation; }
            // Copies 256 cells per array from p.Cells starting at Offset, restoring floats from
            // their exact bits so NaN payloads and negative zero survive. Cell role indexes
            // resolve through _roles, so they must be below p.O.
            for(int a=0;a<p.A;a++) { _arrays[a]=new HeightMapInfo[256]; for(int i=0;i<256;i++) { var cell=p.Cells[p.Arrays[a].Offset+i]; _arrays[a][i]=new HeightMapInfo { height=BitConverter.Int32BitsToSingle(cell.Height),moisture=BitConverter.Int32BitsToSingle(cell.Moisture),biomeMixingWeight=BitConverter.Int32BitsToSingle(cell.Mix),biome=cell.Primary<0?null:_roles[cell.Primary],biomeSecondary=cell.Secondary<0?null:_roles[cell.Secondary] }; } }
            // All nodes are created first, through the non-public constructor, so the linking pass
            // can point at a node at any index, including later ones.
            for(int i=0;i<p.N;i++) _nodes[i]=Activator.CreateInstance(_metadata.NodeType,true);
            for(int i=0;i<p.N;i++) { var src=p.Nodes[i]; var dst=_nodes[i]; _metadata.NodeKey.SetValue(dst,src.Key); _metadata.Heights.SetValue(dst,_arrays[src.Array]); _metadata.Ready.SetValue(dst,src.Ready); _metadata.Filling.SetValue(dst,src.Filling); _metadata.Previous.SetValue(dst,src.Previous<0?null:_nodes[src.Previous]); _metadata.Next.SetValue(dst,src.Next<0?null:_nodes[src.Next]); }
            _entries=Array.CreateInstance(_metadata.SlotType,p.D); _buckets=new int[p.D];
            // Each slot is built as a boxed SlotType value; SetValue changes the boxed copy, and
            // _entries.SetValue then copies it into the array. Buckets also uses p.D as its
            // length, so p.Buckets must hold at least p.D values.
            for(int s=0;s<p.D;s++) { var src=p.Slots[s]; var entry=Activator.CreateInstance(_metadata.SlotType); _metadata.Hash.SetValue(entry,src.Hash); _metadata.Chain.SetValue(entry,src.Next); _metadata.Key.SetValue(entry,src.Key); _metadata.Value.SetValue(entry,src.Node<0?null:_nodes[src.Node]); _entries.SetValue(entry,s); _buckets[s]=p.Buckets[s]; }
            // Replaces the dictionary's storage and counters. The comparer is restored as
            // EqualityComparer<long>.Default or as null, according to DefaultComparer.
            _metadata.Entries.SetValue(_map,_entries); _metadata.Buckets.SetValue(_map,_buckets); _metadata.Count.SetValue(_map,p.Used); _metadata.FreeCount.SetValue(_map,p.Free); _metadata.FreeList.SetValue(_map,p.FreeList); _metadata.Version.SetValue(_map,p.Version); _metadata.Comparer.SetValue(_map,p.DefaultComparer?EqualityComparer<long>.Default:null);
            _metadata.Head.SetValue(Cache,p.Head<0?null:_nodes[p.Head]); _metadata.Tail.SetValue(Cache,p.Tail<0?null:_nodes[p.Tail]); _metadata.Evictions.SetValue(Cache,p.Evictions); RequireImage(p);
        }
        /// <summary>
        /// Re-reads every written field and throws on the first difference: object fields by
        /// reference, counters and keys by value. It relies on the staged references, so it applies
        /// only before Adopt drops them.
        /// </summary>
        internal void RequireImage(ParentHeightImage p)
        {
            var m=_metadata;
            // Checks the header: the identity of the map and of its entries and bucket arrays, the
            // cache's MaxColumns and Evictions, the four dictionary counters, the comparer, and
            // the head and tail nodes.
            if(Cache==null||m.Columns.GetValue(Cache)!=_map||Cache.MaxColumns!=p.Max||Cache.Evictions!=p.Evictions||m.Entries.GetValue(_map)!=_entries||m.Buckets.GetValue(_map)!=_buckets||(int)m.Count.GetValue(_map)!=p.Used||(int)m.FreeCount.GetValue(_map)!=p.Free||(int)m.FreeList.GetValue(_map)!=p.FreeList||(int)m.Version.GetValue(_map)!=p.Version||m.Comparer.GetValue(_map)!=(p.DefaultComparer?EqualityComparer<long>.Default:null)||m.Head.GetValue(Cache)!=(p.Head<0?null:_nodes[p.Head])||m.Tail.GetValue(Cache)!=(p.Tail<0?null:_nodes[p.Tail])) throw new InvalidOperationException("Staged native height-cache header changed.");
            for(int s=0;s<p.D;s++) { var t=p.Slots[s]; var e=_entries.GetValue(s); if((long)m.Key.GetValue(e)!=t.Key||(int)m.Hash.GetValue(e)!=t.Hash||(int)m.Chain.GetValue(e)!=t.Next||m.Value.GetValue(e)!=(t.Node<0?null:_nodes[t.Node])||_buckets[s]!=p.Buckets[s]) throw new InvalidOperationException("Staged native dictionary image changed."); }
            for(int i=0;i<p.N;i++) { var src=p.Nodes[i]; var n=_nodes[i]; if((long)m.NodeKey.GetValue(n)!=src.Key||(bool)m.Ready.GetValue(n)!=src.Ready||(bool)m.Filling.GetValue(n)!=src.Filling||m.Heights.GetValue(n)!=_arrays[src.Array]||m.Previous.GetValue(n)!=(src.Previous<0?null:_nodes[src.Previous])||m.Next.GetValue(n)!=(src.Next<0?null:_nodes[src.Next])) throw new InvalidOperationException("Staged native cache node changed."); }
            // Cells compare by SingleToInt32Bits rather than float equality, so NaN values match
            // their stored bits and 0 and -0 are told apart.
            for(int i=0;i<p.A;i++) for(int j=0;j<256;j++) { var c=p.Cells[p.Arrays[i].Offset+j]; var v=_arrays[i][j]; if(BitConverter.SingleToInt32Bits(v.height)!=c.Height||BitConverter.SingleToInt32Bits(v.moisture)!=c.Moisture||BitConverter.SingleToInt32Bits(v.biomeMixingWeight)!=c.Mix||!ReferenceEquals(v.biome,c.Primary<0?null:_roles[c.Primary])||!ReferenceEquals(v.biomeSecondary,c.Secondary<0?null:_roles[c.Secondary])) throw new InvalidOperationException("Staged native raw height cell changed."); }
        }
        /// <summary>
        /// Hands the staged cache to the environment, sets the terrain generator's generation field
        /// to _generation, and restores each role's biomeGeneration from _stamps.
        /// </summary>
        internal void Adopt(VoxelPlayEnvironment environment,TerrainDefaultGenerator terrain)
        {
            ParentHeightNativeFields.Cache.SetValue(environment,Cache);
            Field(typeof(TerrainDefaultGenerator),"generation").SetValue(terrain,_generation);
            // Null role slots are skipped. The stamps are applied before DropStageReferences
            // clears _stamps.
            for(int i=0;i<_roles.Length;i++) if(_roles[i]!=null) _roles[i].biomeGeneration=_stamps[i];
            // keepRoles is true so RequireRoleReferences still works after adoption. Nodes,
            // arrays, entries and buckets stay reachable through the cache itself.
            DropStageReferences(true);
        }
        /// <summary>
        /// Requires _roles to match world.biomes in order by reference, followed by
        /// world.defaultBiome as one extra last slot. For example, two world biomes need exactly
        /// three roles, and any other count throws.
        /// </summary>
        internal void RequireRoleReferences(WorldDefinition world)
        {
            if(_roles==null||_roles.Length!=world.biomes.Length+1) throw new InvalidOperationException("Captured parent-cache native roles are unavailable.");
            for(int i=0;i<world.biomes.Length;i++) if(!ReferenceEquals(world.biomes[i],_roles[i])) throw new InvalidOperationException("Captured parent-cache ordered native role changed.");
            if(!ReferenceEquals(world.defaultBiome,_roles[_roles.Length-1])) throw new InvalidOperationException("Captured parent-cache default native role changed.");
        }
        /// <summary>
        /// Clears only this object's holders and references, not the node objects or dictionary
        /// arrays that the cache still uses. With keepRoles set, the role table survives.
        /// </summary>
        private void DropStageReferences(bool keepRoles=false)
        { if(_nodes!=null) Array.Clear(_nodes,0,_nodes.Length); if(_arrays!=null) Array.Clear(_arrays,0,_arrays.Length); if(!keepRoles&&_roles!=null) Array.Clear(_roles,0,_roles.Length); if(_stamps!=null) Array.Clear(_stamps,0,_stamps.Length); _nodes=null; _arrays=null; _stamps=null; if(!keepRoles) _roles=null; _entries=null; _buckets=null; _map=null; }
        /// <summary>
        /// Clears the staged height arrays and unlinks the staged nodes, then empties the cache.
        /// Adopt hands the environment this same cache instance, so the environment's cache is
        /// emptied too. Before Stage or after an earlier Clear, Cache and the staged arrays are
        /// null and nothing is touched.
        /// </summary>
        internal void Clear()
        {
            if(_arrays!=null) foreach(HeightMapInfo[] a in _arrays) if(a!=null) Array.Clear(a,0,a.Length);
            if(_nodes!=null) foreach(object n in _nodes) if(n!=null) { _metadata.Heights.SetValue(n,null); _metadata.Previous.SetValue(n,null); _metadata.Next.SetValue(n,null); }
            // After Adopt the staged arrays are gone, so this walk over the cache's current slots
            // is what reaches the nodes. Slots whose value is null are skipped.
            if(Cache!=null) { var map=_metadata.Columns.GetValue(Cache); Array slots=_metadata.Entries.GetValue(map) as Array; if(slots!=null) for(int i=0;i<slots.Length;i++) { var value=_metadata.Value.GetValue(slots.GetValue(i)); if(value!=null) { var h=_metadata.Heights.GetValue(value) as HeightMapInfo[]; if(h!=null) Array.Clear(h,0,h.Length); _metadata.Heights.SetValue(value,null); } } Cache.Clear(); }
            DropStageReferences(); Cache=null; _metadata=null;
        }
    }
    /// <summary>
    /// Scope guard for a parent-height paint pass. Call Complete on success; Dispose then passes
    /// the completion flag to EndParentHeightPaint. A default lease has no owner and does nothing.
    /// </summary>
    internal struct ParentHeightPaintLease:IDisposable
    {
        private PaintNumericInstallation _owner; private bool _complete;
        internal ParentHeightPaintLease(PaintNumericInstallation owner) { _owner=owner; _complete=false; }
        internal void Complete() { _complete=true; }
        /// <summary>
        /// Nulling _owner makes a second Dispose on the same copy do nothing. Being a struct, each
        /// copy keeps its own _owner.
        /// </summary>
        public void Dispose() { if(_owner==null) return; _owner.EndParentHeightPaint(_complete); _owner=null; }
    }
    private struct BeforeChunkPayload
    {
        internal object Chunk,Prepared,Resident,Metadata; internal Vector3d Position; internal bool MayReference,Installed;
        internal object Voxels,Properties,Micro,OwnerHolder,PendingTicket; internal object Codec;
        internal bool Busy,Claimed;
    }
    /// <summary>
    /// Resolves the environment's heightMapCache field and the generator's heightChunkData field
    /// when the class is first used. Adopt writes the new cache through Cache.
    /// </summary>
    private static class ParentHeightNativeFields
    { internal static readonly FieldInfo Cache=Field(typeof(VoxelPlayEnvironment),"heightMapCache"),Central=Field(typeof(TerrainDefaultGenerator),"heightChunkData"); }
    /// <summary>
    /// Overlays a float and an int at offset 0, so writing one and reading the other reinterprets
    /// the same four bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] private struct FloatBits { [FieldOffset(0)] internal float Value; [FieldOffset(0)] internal int Bits; }
}
}
