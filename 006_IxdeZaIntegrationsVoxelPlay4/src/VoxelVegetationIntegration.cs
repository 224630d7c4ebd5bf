/*
 * Uses reflection to confirm that VoxelPlayEnvironment's private vegetation request ring has an
 * expected layout, then reads its backing array and validates cursors. The layout constructor
 * checks field names, exact types, the field count and a 48-byte row size on a 64-bit process. Any
 * mismatch throws InvalidOperationException.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using IxdeZa.Core.Content;
using UnityEngine;
using VoxelPlay;
namespace IxdeZa.Integrations.VoxelPlay4{
internal readonly struct NativeVegetationRingRow {
internal readonly Vector3d Position; internal readonly ContentKey Key; internal readonly int Alias, GrowRemaining, GrowDirection; internal readonly bool AllowModified;
internal NativeVegetationRingRow(Vector3d position,ContentKey key,int alias,int remaining,int direction,bool modified){Position=position;Key=key;Alias=alias;GrowRemaining=remaining;GrowDirection=direction;AllowModified=modified;}
/// <summary>
/// Positions are compared by bit pattern, so -0.0 and 0.0 differ and identical NaNs match.
/// </summary>
internal bool Same(NativeVegetationRingRow other){return BitConverter.DoubleToInt64Bits(Position.x)==BitConverter.DoubleToInt64Bits(other.Position.x)&&BitConverter.DoubleToInt64Bits(Position.y)==BitConverter.DoubleToInt64Bits(other.Position.y)&&BitConverter.DoubleToInt64Bits(Position.z)==BitConverter.DoubleToInt64Bits(other.Position.z)&&Key==other.Key&&Alias==other.Alias&&GrowRemaining==other.GrowRemaining&&GrowDirection==other.GrowDirection&&AllowModified==other.AllowModified;}}
internal sealed class NativeVegetationRingLayout {
/// <summary>
/// ReadArray requires the backing array length to equal this capacity exactly.
/// </summary>
internal const int Capacity=20000;
internal readonly Type RowType; internal readonly FieldInfo Array,First,Last,Position,Definition,Remaining,Direction,Modified,MainThread;
/// <summary>
/// SizeOf is invoked through reflection because RowType is known only at runtime. The constructor
/// requires a 64-bit process, a 48-byte native row and a portable row of at most 64 bytes.
/// </summary>
internal NativeVegetationRingLayout(){ RowType=typeof(VoxelPlayEnvironment).GetNestedType("VegetationRequest", BindingFlags.NonPublic); if(RowType==null||!RowType.IsValueType||!RowType.IsLayoutSequential||RowType.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Length!=5) throw new InvalidOperationException("Pinned vegetation request layout changed."); Position=Exact(RowType,"position",typeof(Vector3d)); Definition=Exact(RowType,"vd",typeof(VoxelDefinition)); Remaining=Exact(RowType,"growRemaining",typeof(int)); Direction=Exact(RowType,"growDirection",typeof(int)); Modified=Exact(RowType,"allowModified",typeof(bool)); Array=Exact(typeof(VoxelPlayEnvironment),"vegetationRequests",RowType.MakeArrayType()); First=Exact(typeof(VoxelPlayEnvironment),"vegetationRequestFirst",typeof(int)); Last=Exact(typeof(VoxelPlayEnvironment),"vegetationRequestLast",typeof(int)); MainThread=Exact(typeof(VoxelPlayEnvironment),"mainThread",typeof(Thread)); MethodInfo u=typeof(UnsafeUtility).GetMethod("SizeOf",BindingFlags.Public|BindingFlags.Static,null,Type.EmptyTypes,null); if(IntPtr.Size!=8||u==null||(int)u.MakeGenericMethod(RowType).Invoke(null,null)!=48||UnsafeUtility.SizeOf<NativeVegetationRingRow>()>64) throw new InvalidOperationException("Vegetation ring requires its qualified 64-bit 48-byte native and <=64-byte portable row layout."); }
/// <summary>
/// Fields must be instance fields of exactly the given type and must not be readonly.
/// </summary>
static FieldInfo Exact(Type type,string name,Type fieldType){FieldInfo f=type.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);if(f==null||f.FieldType!=fieldType||f.IsStatic||f.IsInitOnly) throw new InvalidOperationException("Pinned vegetation field changed: "+name);return f;}
internal System.Array ReadArray(VoxelPlayEnvironment environment){System.Array raw=Array.GetValue(environment)as System.Array;if(raw==null||raw.GetType()!=RowType.MakeArrayType()||raw.Length!=Capacity)throw new InvalidOperationException("Pinned vegetation backing array changed.");return raw;}
/// <summary>
/// Cursors must lie between -1 and Capacity-1, and count between 0 and 1048576.
/// </summary>
internal void CheckHeader(int first,int last,int count){if(first<-1||first>=Capacity||last<-1||last>=Capacity||count<0||count>1048576)throw new InvalidOperationException("Native vegetation cursors/count exceed the bounded raw contract.");}
/// <summary>
/// first==last means the ring is empty. With first=-1 and last=4, slots 0 to 4 are active. With
/// first=19998 and last=2, total is 4 and slots 19999, 0, 1 and 2 are active, while slot 19998 (rel
/// 0) is not.
/// </summary>
internal bool Active(int slot,int first,int last){if(first==last)return false;int total=first<0?last+1:(last-first+Capacity)%Capacity;int rel=first<0?slot+1:(slot-first+Capacity)%Capacity;return rel>0&&rel<=total;}}
}
