/*
 * Defines the capture state for a whole-tree source and two small immutable records for tree rows
 * and chunk facts. NativeTreeRingRow compares rows by chunk and model index plus two positions.
 * NativeTreeChunkFact records a chunk's position and tree permission when it is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using VoxelPlay;
using IxdeZa.Core.Kernel;
namespace IxdeZa.Bootstrap{
/// <summary>
/// Clear empties the Fields array in place before dropping it, so any other holder of the same
/// array sees null entries. It then disposes QualReceipt, SourceReceipt and PrefixReceipt in that
/// order, nulling each. The int counters are left unchanged.
/// </summary>
internal sealed class NativeWholeTreeSource{internal NativeWholeTreeEnvelope Envelope;internal IDisposable SourceReceipt,QualReceipt,PrefixReceipt;internal int[] CacheStamps;internal long[] CacheHashes;internal VoxelChunk[] CacheChunks,CacheSnapshot;internal byte[] Lookup;internal FieldInfo[] Fields;internal NativeRootSeedInputs SeedBorrow;internal object Creation;internal Queue<long> Ready;internal long[] ReadyBacking;internal int CacheStamp,LookupVersion,DefinitionVersion,CreationVersion,ReadyVersion,ReadyHead,ReadyTail,ReadyCount;internal void Clear(){Envelope=null;CacheStamps=null;CacheHashes=null;CacheChunks=null;CacheSnapshot=null;Lookup=null;SeedBorrow=null;Creation=null;Ready=null;ReadyBacking=null;if(Fields!=null)Array.Clear(Fields,0,Fields.Length);Fields=null;if(QualReceipt!=null){QualReceipt.Dispose();QualReceipt=null;}if(SourceReceipt!=null){SourceReceipt.Dispose();SourceReceipt=null;}if(PrefixReceipt!=null){PrefixReceipt.Dispose();PrefixReceipt=null;}}}
/// <summary>
/// Same requires equal Chunk and Model, and compares both positions through
/// NativeTreeRingLayout.Same rather than with ==.
/// </summary>
internal readonly struct NativeTreeRingRow{internal readonly int Chunk,Model;internal readonly Vector3d Original,Root;internal NativeTreeRingRow(int chunk,int model,Vector3d original,Vector3d root){Chunk=chunk;Model=model;Original=original;Root=root;}internal bool Same(NativeTreeRingRow other){return Chunk==other.Chunk&&Model==other.Model&&NativeTreeRingLayout.Same(Original,other.Original)&&NativeTreeRingLayout.Same(Root,other.Root);}}
/// <summary>
/// Reads position and allowTrees once, in the constructor, so the fact reflects the chunk at
/// construction time.
/// </summary>
internal readonly struct NativeTreeChunkFact{internal readonly Vector3d Position;internal readonly bool AllowTrees;internal NativeTreeChunkFact(VoxelChunk chunk){Position=chunk.position;AllowTrees=chunk.allowTrees;}}
}
