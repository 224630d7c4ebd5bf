/*
 * Resolves reflection handles once, during type initialisation, to nonpublic VoxelPlayEnvironment
 * fields and to Queue<long> internals. A field that is missing, static or not a runtime field
 * throws NotSupportedException. Qualify rejects non-64-bit processes and envelope types whose
 * unmanaged sizes or estimated managed layouts exceed fixed byte bounds. The NativeWholeTreeWork
 * helpers fill a NativeWholeTreeEnvelope. During capture they look up or append metadata and cell
 * entries, advancing Header.U and Header.A. On a non-capture pass the same lookups must find
 * existing entries or throw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections.LowLevel.Unsafe;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
	internal static class NativeWholeTreeLayout
	{
		const BindingFlags F=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
		internal static readonly FieldInfo Stamp=Field(typeof(VoxelPlayEnvironment),"treeResolveCacheStamp");
		internal static readonly FieldInfo Stamps=Field(typeof(VoxelPlayEnvironment),"treeResolveCacheStamps");
		internal static readonly FieldInfo Hashes=Field(typeof(VoxelPlayEnvironment),"treeResolveCacheHashes");
		internal static readonly FieldInfo Chunks=Field(typeof(VoxelPlayEnvironment),"treeResolveCacheChunks");
		internal static readonly FieldInfo Lookup=Field(typeof(VoxelPlayEnvironment),"lightIntensityByType");
		internal static readonly FieldInfo LookupVersion=Field(typeof(VoxelPlayEnvironment),"lightIntensityLookupVersion");
		internal static readonly FieldInfo DefinitionVersion=Field(typeof(VoxelPlayEnvironment),"voxelDefinitionsVersion");
		internal static readonly FieldInfo Before=Field(typeof(VoxelPlayEnvironment),"OnTreeBeforeCreate");
		internal static readonly FieldInfo After=Field(typeof(VoxelPlayEnvironment),"OnTreeAfterCreate");
		internal static readonly FieldInfo Defer=Field(typeof(VoxelPlayEnvironment),"treePlacementDeferOverflow");
		internal static readonly FieldInfo Creation=Field(typeof(VoxelPlayEnvironment),"pendingDeferredVoxelWriteChunks");
		internal static readonly FieldInfo Ready=Field(typeof(VoxelPlayEnvironment),"readyDeferredVoxelWriteHashes");
		internal static readonly FieldInfo ReadyArray=Field(typeof(Queue<long>),"_array");
		internal static readonly FieldInfo ReadyHead=Field(typeof(Queue<long>),"_head");
		internal static readonly FieldInfo ReadyTail=Field(typeof(Queue<long>),"_tail");
		internal static readonly FieldInfo ReadyCount=Field(typeof(Queue<long>),"_size");
		internal static readonly FieldInfo ReadyVersion=Field(typeof(Queue<long>),"_version");
		/// <summary>
		/// These are looked up on the declared type of the pending creation field, whatever
		/// collection type that is.
		/// </summary>
		internal static readonly FieldInfo CreationCount=Field(Creation.FieldType,"_size");
		internal static readonly FieldInfo CreationVersion=Field(Creation.FieldType,"_version");
		static FieldInfo Field(Type owner,string name)
		{
			// Names longer than 64 characters are also rejected.
			var f=owner.GetField(name,F);if(f==null||f.IsStatic||f.GetType().FullName!="System.Reflection.RuntimeFieldInfo"||name.Length>64)throw new NotSupportedException("TREE unsupported runtime field: "+name);
			return f;
		}
		/// <summary>
		/// Unboxes directly, so a field that is not an int throws InvalidCastException.
		/// </summary>
		internal static int Int(FieldInfo f,object o){return(int)f.GetValue(o);}
		internal static void Qualify(bool target)
		{
			if(IntPtr.Size!=8||UnsafeUtility.SizeOf<NativeWholeTreeHeader>()>112||UnsafeUtility.SizeOf<NativeWholeTreeSkip>()>24||UnsafeUtility.SizeOf<NativeWholeTreeRead>()>32||UnsafeUtility.SizeOf<NativeWholeTreeCache>()>16||UnsafeUtility.SizeOf<NativeTreeBitRow>()>16||UnsafeUtility.SizeOf<NativeTreeBitResult>()>128||UnsafeUtility.SizeOf<NativeReadyCell>()>48||UnsafeUtility.SizeOf<NativeReadyMetadata>()>24||UnsafeUtility.SizeOf<NativeReadyBinding>()>32)throw new NotSupportedException("TREE unpriced value stride.");
			// Each type's expected declared field count and byte ceiling, which Check verifies.
			Check(typeof(NativeWholeTreeEnvelope),8,192);Check(typeof(NativeWholeTreeHeader),20,112);Check(typeof(NativeWholeTreeSkip),6,24);Check(typeof(NativeWholeTreeRead),8,32);Check(typeof(NativeWholeTreeCache),3,16);
		}
		internal static void Check(Type type,int count,int size)
		{
			// DeclaredOnly keeps inherited fields out of the count.
			var fields=type.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);if(fields.Length!=count)throw new NotSupportedException("TREE closed field count changed: "+type.Name);
			// Reference types start at 16 bytes, and each field is aligned to min(size, 8) before
			// its size is added; for an int followed by a long, 16 goes to 20, then aligns to 24
			// and adds 8 for 32. Any field type not listed throws.
			int bytes=type.IsValueType?0:16;foreach(var f in fields){if(f.Name.Length>64||f.GetType().FullName!="System.Reflection.RuntimeFieldInfo")throw new NotSupportedException("TREE descriptor profile changed.");var t=f.FieldType;int s=!t.IsValueType?8:t==typeof(bool)||t==typeof(byte)?1:t==typeof(int)||t==typeof(uint)?4:t==typeof(long)||t==typeof(ContentKey)?8:t==typeof(Vector3d)?24:t==typeof(NativeWholeTreeHeader)?UnsafeUtility.SizeOf<NativeWholeTreeHeader>():0;if(s==0)throw new NotSupportedException("TREE unknown inline holder type.");bytes=checked((bytes+Math.Min(s,8)-1)/Math.Min(s,8)*Math.Min(s,8)+s);}if(((bytes+7)&~7)>size)throw new NotSupportedException("TREE actual holder layout exceeds paid bound.");Array.Clear(fields,0,fields.Length);
		}
	}

	internal static partial class NativeWholeTreeWork
	{
		static int Alias(VoxelChunk[] aliases,VoxelChunk chunk,NativeTreeModelImage clock)
		{
			// Chunks match by reference, not by value.
			for(int i=0;i<aliases.Length;i++){clock.Check(false);if(ReferenceEquals(aliases[i],chunk))return i;}
			throw new InvalidOperationException("TREE read authority: undeclared physical alias");
		}
		static int Meta(NativeWholeTreeEnvelope e,int alias,VoxelChunk chunk,bool capture,NativeTreeModelImage clock)
		{
			for(int i=0;i<e.Header.U;i++){clock.Check(false);if(e.Metadata[i].Alias==alias)return i;}
			// A new entry is allowed only during capture with a free slot, and only for a
			// populated chunk that is not cloud or persisted and has no micro-voxel or property
			// data.
			NativeWholeTreeEnvelope.Need(capture&&e.Header.U<e.Metadata.Length&&chunk.isPopulated&&!chunk.isCloud&&!chunk.persisted&&!chunk.usesMicroVoxels&&(object)chunk.microVoxels==null&&(object)chunk.voxelsProperties==null,"INCOMPLETE unsupported CURRENT physical metadata");
			// Initial and Projected start equal, and U's value before the increment becomes the
			// new slot.
			int n=e.Header.U++;var m=NativeReadyWriteEnvelope.Meta(chunk,alias);e.Metadata[n]=new NativeReadyMetadata{Alias=alias,Initial=m,Projected=m};return n;
		}
		static int Cell(NativeWholeTreeEnvelope e,int alias,int index,VoxelChunk chunk,bool capture,VoxelDefinition[] definitions,NativeTreeModelImage clock)
		{
			for(int i=0;i<e.Header.A;i++){clock.Check(false);if(e.Cells[i].Alias==alias&&e.Cells[i].Index==index)return i;}
			NativeWholeTreeEnvelope.Need(capture&&e.Header.A<e.Cells.Length&&chunk.voxels!=null&&chunk.voxels.Length==4096,"new/missing cell dependency after capture");
			// The key comes from Key, so type indices 0 to 2 store negative literal keys.
			int n=e.Header.A++;var v=chunk.voxels[index];int key=e.Key(v.typeIndex,definitions,clock);e.Cells[n]=new NativeReadyCell{Alias=alias,Index=index,Initial=v,Projected=v,InitialKey=key,ProjectedKey=key};return n;
		}
		static int Stable(NativeWholeTreeEnvelope e,ContentKey key,NativeTreeModelImage clock)
		{
			// Searches by the key's string Value; an unknown key throws.
			for(int i=0;i<e.Header.K;i++){clock.Check(false);if(e.Keys[i]==key.Value)return i;}
			throw new InvalidOperationException("TREE read authority: bit/default key unbound");
		}
		/// <summary>
		/// Follows the same slot convention as Key: with definitions null, the binding's stored
		/// index selects from env.voxelDefinitions.
		/// </summary>
		static VoxelDefinition Definition(NativeWholeTreeEnvelope e,int key,VoxelPlayEnvironment env,VoxelDefinition[] definitions){return definitions==null?env.voxelDefinitions[e.Bindings[key].Facts.Index]:definitions[key];}
		static void SaveRead(NativeWholeTreeEnvelope e,int b,NativeWholeTreeRead read,bool capture)
		{
			// Capture records the read, and any later pass must reproduce it exactly.
			if(capture)e.Reads[b]=read;else NativeWholeTreeEnvelope.Need(e.Reads[b].Same(read),"child ordered branch/physical alias differs");
		}
	}
}
