/*
 * Holds underground biome zones, each defined by Y and moisture ranges plus a biome index, inside
 * a context that records the world seed and a seed-context hash.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;
using VoxelPlay;
namespace IxdeZa.Integrations.VoxelPlay4{
internal readonly struct VoxelFrozenUndergroundZone{
internal readonly float YMin,YMax,MoistureMin,MoistureMax;internal readonly int BiomeIndex;
internal VoxelFrozenUndergroundZone(float yMin,float yMax,float moistureMin,float moistureMax,int biomeIndex){YMin=yMin;YMax=yMax;MoistureMin=moistureMin;MoistureMax=moistureMax;BiomeIndex=biomeIndex;}}
internal readonly struct VoxelFrozenNativeBiomeContext{
internal readonly bool IsPresent,Enabled;internal readonly int WorldSeed;internal readonly string SeedContextHash;private readonly VoxelFrozenUndergroundZone[] _entries;
internal VoxelFrozenNativeBiomeContext(bool enabled,int worldSeed,string seedContextHash,VoxelFrozenUndergroundZone[] entries){
// Null entries are rejected, so IsPresent is true only for constructed values and false for
// default(struct). The caller's array is stored directly, not copied.
if(entries==null)throw new ArgumentNullException("entries");IsPresent=true;Enabled=enabled;WorldSeed=worldSeed;SeedContextHash=seedContextHash;_entries=entries;}
/// <summary>
/// Count is 0 for a default value. EntryAt relies on the array's own bounds check.
/// </summary>
internal int Count=>_entries==null?0:_entries.Length;internal VoxelFrozenUndergroundZone EntryAt(int index)=>_entries[index];}}
