/*
 * Captures world and terrain generator settings, compares them with live objects by exact bit
 * pattern, and writes them back. A TerrainDefaultGenerator subclass computes height and moisture
 * with each enabled Random step temporarily replaced by a Constant step.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;
using VoxelPlay;
namespace IxdeZa.Integrations.VoxelPlay4{
internal readonly struct VoxelFrozenPaintInitializationContext{
internal readonly int Seed,WaterLevel;internal readonly bool Infinite,AddWater;internal readonly Vector3 Center,Extents;internal readonly Vector3Int GroundOffset;internal readonly float MinHeight,MaxHeight;
internal VoxelFrozenPaintInitializationContext(VoxelFrozenSkyInputs sky,int water,bool addWater,Vector3Int offset,float minHeight,float maxHeight){
Seed=sky.Seed;Infinite=sky.Infinite;Center=sky.Center;Extents=sky.Extents;WaterLevel=water;AddWater=addWater;GroundOffset=offset;MinHeight=minHeight;MaxHeight=maxHeight;}
/// <summary>
/// Comparing bit patterns means -0.0 and 0.0 differ, while identical NaNs match.
/// </summary>
static bool Bits(float a,float b){return BitConverter.SingleToInt32Bits(a)==BitConverter.SingleToInt32Bits(b);}
static bool Bits(Vector3 a,Vector3 b){return Bits(a.x,b.x)&&Bits(a.y,b.y)&&Bits(a.z,b.z);}
/// <summary>
/// Returns false if either argument is null.
/// </summary>
internal bool Matches(WorldDefinition world,TerrainDefaultGenerator terrain){
return world!=null&&terrain!=null&&world.seed==Seed&&world.infinite==Infinite&&Bits(world.center,Center)&&Bits(world.extents,Extents)&&
terrain.waterLevel==WaterLevel&&terrain.addWater==AddWater&&terrain.groundOffset==GroundOffset&&Bits(terrain.minHeight,MinHeight)&&Bits(terrain.maxHeight,MaxHeight);}
internal void Apply(WorldDefinition world,TerrainDefaultGenerator terrain){
// Every field that Matches compares is written here except the seed. Both arguments must be
// non-null.
world.infinite=Infinite;world.center=Center;world.extents=Extents;terrain.waterLevel=WaterLevel;terrain.addWater=AddWater;terrain.groundOffset=GroundOffset;terrain.minHeight=MinHeight;terrain.maxHeight=MaxHeight;}}
internal sealed class VoxelFrozenColumn2DQuery:TerrainDefaultGenerator{
public override void GetHeightAndMoisture(double x,double z,out float altitude,out float moisture){
// When there is no enabled Random step, the base calculation runs unchanged.
StepData[] original=Steps;bool hasColumn=false;foreach(StepData step in original)if(step.enabled&&step.operation==TerrainStepType.Random){hasColumn=true;break;}
if(!hasColumn){base.GetHeightAndMoisture(x,z,out altitude,out moisture);return;}
StepData[] altered=(StepData[])original.Clone();
// Each Random step becomes a Constant whose value comes from WorldRand at the position shifted by
// groundOffset.
for(int i=0;i<altered.Length;i++)if(altered[i].enabled&&altered[i].operation==TerrainStepType.Random){altered[i].operation=TerrainStepType.Constant;altered[i].param=WorldRand.GetValueNoState(x-groundOffset.x,z-groundOffset.z);}
// The finally block restores the original steps even if the base call throws.
try{Steps=altered;base.GetHeightAndMoisture(x,z,out altitude,out moisture);}finally{Steps=original;}}}}
