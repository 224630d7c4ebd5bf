/*
 * Re-initializes the current terrain generator inside the same world and proves that its
 * observable state is unchanged, returning a JSON snapshot of before/after evidence. It first
 * checks that the environment is the sole, initialized, disabled, synchronous instance and that
 * every detail generator is idle. Then it records the policy attestation, the native generator
 * state and type-specific cave, payload and far/water scratch data. Next it invalidates runtime
 * caches, calls Initialize and re-inits the detail generators. Finally it recaptures everything
 * and throws on any mismatch; static scratch fields it cleared are put back in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap {
public static class IxdeZaNativeStateProbe {
/// <summary>
/// Serialized with JsonUtility, so only public fields are emitted; before/after strings are
/// compared by plain string equality to decide the matched flags.
/// </summary>
[Serializable] public sealed class Snapshot { public int schemaVersion=1; public bool complete; public bool policyMatched; public bool detailBoundaryMatched; public bool terrainInitialized; public bool probeMatched; public int waterLevelBefore; public int waterLevelAfter; public int voxelDefinitionsBefore; public int voxelDefinitionsAfter; public bool hasWaterBefore; public bool hasWaterAfter; public string before; public string after; public string scope="same-world-quiescent-generator-reinit"; public string threadProbe; public string dispatchOutput;
  public string ownedFarBefore; public string ownedFarAfter; public string positiveRecovery; public string layeredCaveBefore; public string layeredCaveAfter; public string layeredPayloadBefore; public string layeredPayloadAfter; public bool layeredPayloadReinitMatched; public bool layeredCaveReinitMatched; public bool layeredCaveMasksRetained; public string ownedFarContinuityBefore; public string ownedFarContinuityAfter; public bool ownedFarReinitMatched;
  public bool ownedFarScratchRetainedAcrossReinit; public bool ownedWaterScratchRecreated;
  /// <summary>
  /// Scenarios this probe does not exercise, carried in every report so a passing result is read
  /// only within this scope.
  /// </summary>
  public string[] unsupported={"environment recreation/cold restore","concurrent generator entry and full micro-voxel meshing","live callback cancellation and publication","cave traversal/random state"}; }
/// <summary>
/// Runs a single destructive re-init cycle; request.order of "reverse" makes every sub-probe walk
/// its samples backward.
/// </summary>
public static string CaptureJson(VoxelPlayEnvironment env,VoxelPlay4ChunkCodec codec,IxdeZaGenerationReferenceCatalog catalog,IxdeZaNativeGenerationBaselineProbe.Request request) {
 // Any failed precondition throws before anything is captured or changed.
 if(env==null||!env.initialized||env.enabled||env.multiThreadGeneration||VoxelPlayEnvironment.instance!=env||catalog==null) throw new InvalidOperationException("State probe requires sole initialized disabled synchronous environment.");
 // A null detailGenerators array counts as empty; each entry yields "TypeFullName:enabled", and
 // any null, busy or pending generator aborts the probe.
 var terrain=env.world.terrainGenerator; if(!terrain.isInitialized) throw new InvalidOperationException("Terrain must already be initialized."); string detailBoundary()=>string.Join("|",(env.world.detailGenerators??Array.Empty<VoxelPlayDetailGenerator>()).Select(d=>{ if(d==null||d.busy||d.pendingDetailChunks.Count!=0||d.pendingWorkCount!=0) throw new InvalidOperationException("Detail callback/producer boundary is not quiescent."); return d.GetType().FullName+":"+d.enabled; }));
 // Terrain3DGenerator is tested first, so any subclass of it goes to the scratch probe; other
 // generator types throw.
 string policy=IxdeZaGenerationPolicyAttestation.CaptureJson(env,catalog.Resolve,request.pack,request.presetKey);string dbStart=detailBoundary(); string nativeState()=>terrain is Terrain3DGenerator s3? IxdeZaNativeScratchProbe.CaptureJson(s3,request.samples,request.order=="reverse") : terrain is TerrainDefaultGenerator a?IxdeZaNativeAquiferProbe.CaptureJson(env,a,codec,request.order=="reverse") : throw new InvalidDataException("Unsupported native state probe generator.");
 var r=new Snapshot(){waterLevelBefore=env.waterLevel,hasWaterBefore=env.hasWater,voxelDefinitionsBefore=env.voxelDefinitionsCount,before=nativeState()}; var owned=terrain as VoxelPlay4WaterAwareTerrain3DGenerator;
 // Samples the owned generator's far surface at each request point, e.g. three samples in reverse
 // give "2:..|1:..|0:..", keeping the original indices.
 string ownedFarContinuity(){ IEnumerable<int> indices=Enumerable.Range(0,request.samples.Length); if(request.order=="reverse") indices=indices.Reverse();
  return string.Join("|",indices.Select(index=>{ var point=request.samples[index]; ((VoxelPlayTerrainGenerator)owned).GetFarChunkSample(point.x,point.z,out float first,out float second);
   if(!float.IsFinite(first)||!float.IsFinite(second)) throw new InvalidDataException("Nonfinite owned far sample around re-init.");
   // Encodes raw float bits as 8 hex digits so equality is bitwise exact; 1.0f becomes 3f800000.
   return index+":"+BitConverter.SingleToInt32Bits(first).ToString("x8")+":"+BitConverter.SingleToInt32Bits(second).ToString("x8"); })); }
 var cavePolicy=terrain as VoxelPlay4LayeredTerrainGenerator;
 Dictionary<Vector3Int,bool[]> expectedMasks=null; VoxelPlay4CavePolicy expectedCavePolicy=null;
 // Both static fields are read for restoration only when an owned generator exists.
 FieldInfo farTlsField=typeof(VoxelPlay4WaterAwareTerrain3DGenerator).GetField("_farSurfaceScratch",BindingFlags.Static|BindingFlags.NonPublic);
 FieldInfo legacyFarField=typeof(Terrain3DGenerator).GetField("farChunkSampleScratch",BindingFlags.Static|BindingFlags.NonPublic);
 object originalFarTls=owned!=null?farTlsField.GetValue(null):null;
 object originalLegacyFar=owned!=null?legacyFarField.GetValue(null):null;
 object refilledFarTls=null; object originalWaterScratch=null; object originalWaterCells=null;
 // The finally clause restores both static scratch fields even when a mismatch throws.
 try {
 // The payload probe receives the cave capture so both describe the same cave state.
 if(cavePolicy!=null && cavePolicy.Caves!=null){ r.layeredCaveBefore=IxdeZaLayeredCaveCacheProbe.CaptureJson(env,cavePolicy,request.order=="reverse"); r.layeredPayloadBefore=IxdeZaLayeredPayloadProbe.CaptureJson(env,cavePolicy,codec,r.layeredCaveBefore,request.order=="reverse"); expectedCavePolicy=cavePolicy.Caves;
  // Copies the mask dictionary so later checks compare the original array references, not a
  // dictionary that Initialize might mutate.
  expectedMasks=new Dictionary<Vector3Int,bool[]>((Dictionary<Vector3Int,bool[]>)typeof(VoxelPlay4CavePolicy).GetField("_masks",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(cavePolicy.Caves)); }
 if(owned!=null){ r.positiveRecovery=IxdeZaPositiveRecoveryProbe.CaptureJson(owned,request.order=="reverse"); r.ownedFarBefore=IxdeZaOwnedFarScratchProbe.CaptureJson(owned,request.samples,request.order=="reverse");
  // Clear only the runtime proof sentinels before the real Initialize;
  // never clear persistent caches/policy/noise/definitions after baseline.
  farTlsField.SetValue(null,null); legacyFarField.SetValue(null,null); r.ownedFarContinuityBefore=ownedFarContinuity(); refilledFarTls=farTlsField.GetValue(null);
  // Instance water buffers are kept to prove that Initialize replaces them with new arrays.
  originalWaterScratch=typeof(VoxelPlay4WaterAwareTerrain3DGenerator).GetField("_waterScratch",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(owned); originalWaterCells=typeof(VoxelPlay4WaterAwareTerrain3DGenerator).GetField("_waterCells",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(owned); }
 // Quiescence is rechecked right before the re-init; caches are invalidated first, then the
 // terrain and after it each detail generator is initialized.
 detailBoundary(); terrain.InvalidateRuntimeCaches(); terrain.Initialize(); foreach(var detail in env.world.detailGenerators??Array.Empty<VoxelPlayDetailGenerator>()) detail.Init(); r.terrainInitialized=terrain.isInitialized;
 if(expectedCavePolicy!=null){ r.layeredCaveAfter=IxdeZaLayeredCaveCacheProbe.CaptureJson(env,cavePolicy,request.order=="reverse"); var masks=(Dictionary<Vector3Int,bool[]>)typeof(VoxelPlay4CavePolicy).GetField("_masks",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(cavePolicy.Caves);
  // Requires the same cave policy object and every original key to map to the identical array;
  // extra keys added afterwards do not fail the check.
  r.layeredCaveMasksRetained=ReferenceEquals(expectedCavePolicy,cavePolicy.Caves)&&expectedMasks.All(pair=>masks.TryGetValue(pair.Key,out var current)&&ReferenceEquals(pair.Value,current));
  r.layeredCaveReinitMatched=r.layeredCaveBefore==r.layeredCaveAfter;
  r.layeredPayloadAfter=IxdeZaLayeredPayloadProbe.CaptureJson(env,cavePolicy,codec,r.layeredCaveAfter,request.order=="reverse");
  // A payload mismatch is reported ahead of a cave-cache mismatch.
  r.layeredPayloadReinitMatched=r.layeredPayloadBefore==r.layeredPayloadAfter; if(!r.layeredPayloadReinitMatched) throw new InvalidDataException("Layered payload changed across same-world generator re-init.");
  if(!r.layeredCaveReinitMatched||!r.layeredCaveMasksRetained) throw new InvalidDataException("Layered cave-cache changed across same-world generator re-init."); }
 // The continuity pass after clearing refilled the static scratch; the re-init must leave that
 // same object in place.
 if(owned!=null){ r.ownedFarContinuityAfter=ownedFarContinuity(); r.ownedFarScratchRetainedAcrossReinit=refilledFarTls!=null && ReferenceEquals(refilledFarTls,farTlsField.GetValue(null));
  var recreatedWaterScratch=typeof(VoxelPlay4WaterAwareTerrain3DGenerator).GetField("_waterScratch",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(owned) as float[];
  var recreatedWaterCells=typeof(VoxelPlay4WaterAwareTerrain3DGenerator).GetField("_waterCells",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(owned) as VoxelDefinition[];
  // Passes only if both buffers are fresh zeroed or null-filled arrays: scratch length equals
  // Steps length and cells hold 4096 entries.
  r.ownedWaterScratchRecreated=originalWaterScratch!=null && originalWaterCells!=null
    && recreatedWaterScratch!=null && recreatedWaterScratch.Length==owned.Steps.Length
    && recreatedWaterScratch.All(v=>v==0f)
    && recreatedWaterCells!=null && recreatedWaterCells.Length==4096
    && recreatedWaterCells.All(v=>v==null)
    && !ReferenceEquals(originalWaterScratch,recreatedWaterScratch)
    && !ReferenceEquals(originalWaterCells,recreatedWaterCells);
  r.ownedFarReinitMatched=r.ownedFarContinuityBefore==r.ownedFarContinuityAfter;
  if(!r.ownedFarReinitMatched || !r.ownedFarScratchRetainedAcrossReinit || !r.ownedWaterScratchRecreated) throw new InvalidDataException("Owned far/water scratch re-init mismatch.");
  r.ownedFarAfter=IxdeZaOwnedFarScratchProbe.CaptureJson(owned,request.samples,request.order=="reverse");
  // Only the report signatures are compared, not the full JSON text.
  if(JsonUtility.FromJson<IxdeZaOwnedFarScratchProbe.Report>(r.ownedFarBefore).signature!=JsonUtility.FromJson<IxdeZaOwnedFarScratchProbe.Report>(r.ownedFarAfter).signature) throw new InvalidDataException("Owned far TLS output changed across re-init."); } r.after=nativeState();
 // Thread and dispatch probes run after the re-init and only for Terrain3DGenerator instances;
 // they do not feed the match checks.
 if(terrain is Terrain3DGenerator s3d){ r.threadProbe=IxdeZaNativeThreadProbe.CaptureJson(s3d,request.samples,request.order=="reverse"); r.dispatchOutput=IxdeZaNativeDispatchOutputProbe.CaptureJson(env,s3d,codec,catalog,request.order=="reverse"); }
 // The policy is recomputed from the same inputs, so any drift in resolved policy fails the string
 // comparison.
 r.detailBoundaryMatched=dbStart==detailBoundary();r.policyMatched=policy==IxdeZaGenerationPolicyAttestation.CaptureJson(env,catalog.Resolve,request.pack,request.presetKey);r.waterLevelAfter=env.waterLevel;r.hasWaterAfter=env.hasWater;r.voxelDefinitionsAfter=env.voxelDefinitionsCount;r.probeMatched=r.before==r.after;
 // The exception message carries the whole serialized snapshot so the differing fields can be
 // inspected.
 if(!r.terrainInitialized||!r.detailBoundaryMatched||!r.policyMatched||!r.probeMatched||r.waterLevelBefore!=r.waterLevelAfter||r.hasWaterBefore!=r.hasWaterAfter||r.voxelDefinitionsBefore!=r.voxelDefinitionsAfter)throw new InvalidDataException("Native same-world re-init observation mismatch: "+JsonUtility.ToJson(r));return JsonUtility.ToJson(r);
 } finally { if(owned!=null) { farTlsField.SetValue(null,originalFarTls); legacyFarField.SetValue(null,originalLegacyFar); } } }
}}
