/*
 * Checks by reflection that the runtime and the VoxelPlay vegetation request row have the exact
 * shape this code reads, and throws NotSupportedException on any mismatch. Prepare resolves eight
 * FieldInfo handles in a fixed index order. Read then uses those indices to turn a boxed request
 * row into a NativeDeferredVegetationRow. QualifySourceOwner prices the fields of
 * NativeRootTreeRingInputFence, and Header bounds the raw queue header values.
 */
using System;
using System.Reflection;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using VoxelPlay;
namespace IxdeZa.Bootstrap{internal static class NativeImmediateVegetationLayout{internal const int Capacity=20000;
/// <summary>
/// The fence type must have exactly 74 declared instance fields. The estimate starts at 16 and adds
/// 8 per field, plus 32 for a NativeNextVegetationDestination and 64 for a lookup or write row.
/// Reference fields cost only 8. Any other value type besides int, bool and long throws. With 74
/// plain fields the total is 608, so two 64-byte fields and one 32-byte field reach exactly 768,
/// and anything more throws.
/// </summary>
internal static void QualifySourceOwner(){FieldInfo[] fields=typeof(NativeRootTreeRingInputFence).GetFields(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);if(fields.Length!=74)throw new NotSupportedException("Immediate vegetation source field count differs from74.");int size=16; foreach(FieldInfo f in fields){if(f.Name.Length>64||(f.FieldType.IsValueType&&f.FieldType!=typeof(int)&&f.FieldType!=typeof(bool)&&f.FieldType!=typeof(long)&&f.FieldType!=typeof(NativeConditionalWriteLookup)&&f.FieldType!=typeof(NativeDeferredWriteRow)&&f.FieldType!=typeof(NativeNextVegetationDestination)))throw new NotSupportedException("Immediate vegetation source wrapper has an unpriced field.");size+=8;if(f.FieldType==typeof(NativeNextVegetationDestination))size+=32;if(f.FieldType==typeof(NativeConditionalWriteLookup)||f.FieldType==typeof(NativeDeferredWriteRow))size+=64;} if(size>768)throw new NotSupportedException("Immediate vegetation source wrapper exceeds768."); Array.Clear(fields,0,fields.Length);fields=null;}
/// <summary>
/// The returned array's order is the contract with Read: 0 to 2 are the environment's request
/// array, first index and last index; 3 to 7 are the row's position, vd, growRemaining,
/// growDirection and allowModified. The row must be a value type with five instance fields and a
/// size of 48 per NativeDeferredLayout.Size. Each handle must be a RuntimeFieldInfo with a name of
/// at most 64 characters.
/// </summary>
internal static FieldInfo[] Prepare(){if(UnityEngine.Application.unityVersion!="6000.6.4f1"||UnityEngine.Application.platform!=RuntimePlatform.LinuxEditor||IntPtr.Size!=8||typeof(object).Assembly.ManifestModule.ModuleVersionId!=new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb"))throw new NotSupportedException("Immediate vegetation runtime is unqualified.");Type row=typeof(VoxelPlayEnvironment).GetNestedType("VegetationRequest",BindingFlags.NonPublic);FieldInfo[] f=new FieldInfo[8];f[0]=NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment),"vegetationRequests");f[1]=NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment),"vegetationRequestFirst");f[2]=NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment),"vegetationRequestLast");f[3]=NativeTreeRingLayout.Field(row,"position");f[4]=NativeTreeRingLayout.Field(row,"vd");f[5]=NativeTreeRingLayout.Field(row,"growRemaining");f[6]=NativeTreeRingLayout.Field(row,"growDirection");f[7]=NativeTreeRingLayout.Field(row,"allowModified");if(row==null||!row.IsValueType||row.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Length!=5||NativeDeferredLayout.Size(row)!=48||f[0].FieldType!=row.MakeArrayType()||f[1].FieldType!=typeof(int)||f[2].FieldType!=typeof(int)||f[3].FieldType!=typeof(Vector3d)||f[4].FieldType!=typeof(VoxelDefinition)||f[5].FieldType!=typeof(int)||f[6].FieldType!=typeof(int)||f[7].FieldType!=typeof(bool)||UnsafeUtility.SizeOf<NativeDeferredVegetationRow>()>64)throw new NotSupportedException("Immediate vegetation row/layout exceeds paid48/64 bounds.");foreach(FieldInfo x in f)if(x.Name.Length>64||x.GetType().FullName!="System.Reflection.RuntimeFieldInfo")throw new NotSupportedException("Immediate vegetation descriptor profile changed.");return f;}
/// <summary>
/// Reads only indices 3, 5, 6 and 7, unboxing each with a cast that throws if the field type
/// differs. Key comes from the caller rather than from the vd field at index 4.
/// </summary>
internal static NativeDeferredVegetationRow Read(object row,int key,FieldInfo[] f){return new NativeDeferredVegetationRow{Position=(Vector3d)f[3].GetValue(row),Key=key,Remaining=(int)f[5].GetValue(row),Direction=(int)f[6].GetValue(row),Modified=(bool)f[7].GetValue(row)};}
/// <summary>
/// first and last must lie in -1..Capacity-1, so 19999 passes and 20000 throws. count must lie in
/// 0..1048576.
/// </summary>
internal static void Header(int first,int last,int count){if(first<-1||first>=Capacity||last<-1||last>=Capacity||count<0||count>1048576)throw new InvalidOperationException("Immediate vegetation raw header outside qualified bounds.");}}
}
