/*
 * Builds a SHA-256 fingerprint over cave-generation settings, per-entry mask placements and their
 * 4096-cell mask bitmaps, and enforces fixed size limits on the structures involved.
 * VoxelFrozenCavesInputs carries the captured settings, and Hash writes them in a fixed order
 * through Writer, followed by the entry placements and then the bitmaps. Writer serializes each
 * value as little-endian bytes into a 4096-byte buffer that is fed to SHA256 whenever it fills.
 * The Require methods and RetainedBytes throw rather than return false when a limit is exceeded.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
namespace IxdeZa.Integrations.VoxelPlay4{
/// <summary>
/// Hash writes each entry as the three Origin coordinates followed by AliasId.
/// </summary>
internal readonly struct VoxelFrozenCavesMask{internal Vector3Int Origin{get;}internal int AliasId{get;}internal VoxelFrozenCavesMask(Vector3Int origin,int aliasId){Origin=origin;AliasId=aliasId;}}
internal readonly struct VoxelFrozenCavesInputs{
internal bool PolicyPresent{get;}internal string ProfileIdentity{get;}internal string ProfileConfigHash{get;}
/// <summary>
/// These three settings are carried as raw 64-bit patterns and hashed as 8 bytes each.
/// </summary>
internal long SpawnProbabilityBits{get;}internal long LinearityBits{get;}internal long VerticalityBits{get;}
internal int MinLength{get;}internal int MaxLength{get;}internal int SurfaceOffset{get;}internal int MinimumCover{get;}
internal int HorizontalReach{get;}internal int VerticalReach{get;}internal int Radius{get;}
/// <summary>
/// Hash writes a presence flag before SavedSeed and writes the value only when it exists, so a
/// missing seed and a seed of zero give different digests.
/// </summary>
internal uint CandidateIdentity{get;}internal bool WorldBound{get;}internal int? SavedSeed{get;}
internal int SavedWaterLevel{get;}internal int WorldSeed{get;}internal int WaterLevel{get;}internal bool Infinite{get;}
internal Vector3 Center{get;}internal Vector3 Extents{get;}internal string NumericDigest{get;}
internal VoxelFrozenCavesInputs(bool present,string identity,string profileHash,long spawn,long linearity,long verticality,
int min,int max,int offset,int cover,int horizontal,int vertical,int radius,uint candidate,bool bound,
int? savedSeed,int savedWater,int seed,int water,bool infinite,Vector3 center,Vector3 extents,string numeric)
{
PolicyPresent=present;ProfileIdentity=identity;ProfileConfigHash=profileHash;
SpawnProbabilityBits=spawn;LinearityBits=linearity;VerticalityBits=verticality;
MinLength=min;MaxLength=max;SurfaceOffset=offset;MinimumCover=cover;HorizontalReach=horizontal;VerticalReach=vertical;Radius=radius;
CandidateIdentity=candidate;WorldBound=bound;SavedSeed=savedSeed;SavedWaterLevel=savedWater;WorldSeed=seed;WaterLevel=water;Infinite=infinite;
Center=center;Extents=extents;NumericDigest=numeric;
}
/// <summary>
/// The struct is readonly, so this returns a new copy that differs only in ProfileIdentity.
/// </summary>
internal VoxelFrozenCavesInputs WithIdentity(string identity)=>new VoxelFrozenCavesInputs(PolicyPresent,identity,ProfileConfigHash,
SpawnProbabilityBits,LinearityBits,VerticalityBits,MinLength,MaxLength,SurfaceOffset,MinimumCover,HorizontalReach,VerticalReach,Radius,
CandidateIdentity,WorldBound,SavedSeed,SavedWaterLevel,WorldSeed,WaterLevel,Infinite,Center,Extents,NumericDigest);}
internal static class VoxelFrozenCavesImage{
internal static void RequireStorageModel(){
// Checks that bool is one byte, that the pointer size is 4 or 8, that a mask plus one pointer and
// three pointers plus 16 bytes each fit in 64 bytes, and that the inputs struct is at most 512
// bytes.
if(UnsafeUtility.SizeOf<bool>()!=1||UnsafeUtility.SizeOf<VoxelFrozenCavesMask>()+IntPtr.Size>64||
(IntPtr.Size!=4&&IntPtr.Size!=8)||3*IntPtr.Size+16>64||UnsafeUtility.SizeOf<VoxelFrozenCavesInputs>()>512)
throw new InvalidOperationException("Caves image exceeds the admitted managed storage model.");}
internal static void RequireRoleStorage<T>() where T:struct{RequireStorageModel();
// For example, a 60-byte T passes (60+4=64), while a 61-byte T throws.
if(UnsafeUtility.SizeOf<T>()+4>64)throw new InvalidOperationException("Caves role/pin exceeds its admitted stride.");}
internal static long RetainedBytes(int count,int unique){RequireStorageModel();
if(count<0||count>64||unique<0||unique>count)throw new InvalidOperationException("Caves image count exceeds finite bounds.");
// With count=10 and unique=3 the result is 65536+640+12480=78656; 4160 per unique mask is one
// 4096-cell bitmap plus 64 bytes.
return checked(65536L+(long)64*count+(long)4160*unique);}
internal static string Hash(VoxelFrozenCavesInputs input,int count,int unique,Func<int,VoxelFrozenCavesMask> entry,Func<int,int,bool> bit){
using(Writer w=new Writer()){
// The leading tag strings and version number come first in the stream, so changing any of them
// changes every digest.
w.Text("IxdeZa.POST-native-Init.CavesInputs.v1");w.Int(1);w.Int(input.PolicyPresent?1:0);w.Text("native-2d-cave-mask-v2");w.Text("bounded-cardinal-tunnels-v1");
w.Text(input.ProfileIdentity);w.Text(input.ProfileConfigHash);
w.Long(input.SpawnProbabilityBits);w.Long(input.LinearityBits);w.Long(input.VerticalityBits);
w.Int(input.MinLength);w.Int(input.MaxLength);w.Int(input.SurfaceOffset);w.Int(input.MinimumCover);
w.Int(input.HorizontalReach);w.Int(input.VerticalReach);w.Int(input.Radius);w.Int((int)input.CandidateIdentity);
w.Int(input.WorldBound?1:0);w.Int(input.SavedSeed.HasValue?1:0);if(input.SavedSeed.HasValue)w.Int(input.SavedSeed.Value);w.Int(input.SavedWaterLevel);
w.Int(input.WorldSeed);w.Int(input.WaterLevel);w.Int(input.Infinite?1:0);w.Point(input.Center);w.Point(input.Extents);w.Text(input.NumericDigest);
w.Int(count);w.Int(unique);
// The entry callback is called once for each index from 0 to count-1, in order.
for(int i=0;i<count;i++){var e=entry(i);w.Int(e.Origin.x);w.Int(e.Origin.y);w.Int(e.Origin.z);w.Int(e.AliasId);}
// Each unique mask adds exactly 4096 bytes, one 0 or 1 per cell, so bit is called unique*4096
// times.
for(int mask=0;mask<unique;mask++)for(int cell=0;cell<4096;cell++)w.Byte(bit(mask,cell)?(byte)1:(byte)0);
return w.Finish();}}
sealed class Writer:IDisposable{
/// <summary>
/// The encoder writes no byte-order mark and throws on invalid UTF-16 rather than substituting
/// characters.
/// </summary>
readonly SHA256 _hash=SHA256.Create();readonly System.Text.UTF8Encoding _encoding=new System.Text.UTF8Encoding(false,true);readonly byte[] _buffer=new byte[4096];int _used;
internal void Byte(byte value){if(_used==_buffer.Length)Flush();_buffer[_used++]=value;}
/// <summary>
/// Writes the low byte first, so 0x01020304 becomes 04 03 02 01.
/// </summary>
internal void Int(int value){for(int i=0;i<4;i++)Byte(unchecked((byte)(value>>(i*8))));}
internal void Long(long value){for(int i=0;i<8;i++)Byte(unchecked((byte)(value>>(i*8))));}
internal void Point(Vector3 value){Int(BitConverter.SingleToInt32Bits(value.x));Int(BitConverter.SingleToInt32Bits(value.y));Int(BitConverter.SingleToInt32Bits(value.z));}
/// <summary>
/// A null string is written as length -1, which keeps it distinct from an empty string (length 0).
/// </summary>
internal void Text(string value){if(value==null){Int(-1);return;}int bytes=_encoding.GetByteCount(value);if(bytes>512)throw new InvalidOperationException("Caves image text exceeds its finite encoding bound.");
// Text is capped at 512 bytes, well under the 4096-byte buffer, so after one flush the encoded
// text always fits.
Int(bytes);if(_buffer.Length-_used<bytes)Flush();_used+=_encoding.GetBytes(value,0,value.Length,_buffer,_used);}
/// <summary>
/// The hash consumes the buffered bytes here, which lets the same buffer be reused from index zero.
/// </summary>
void Flush(){if(_used>0)_hash.TransformBlock(_buffer,0,_used,_buffer,0);_used=0;}
/// <summary>
/// Returns the 32-byte digest as 64 lowercase hex characters with no separators.
/// </summary>
internal string Finish(){Flush();_hash.TransformFinalBlock(_buffer,0,0);return BitConverter.ToString(_hash.Hash).Replace("-","").ToLowerInvariant();}
public void Dispose(){_hash.Dispose();}}
}
}
