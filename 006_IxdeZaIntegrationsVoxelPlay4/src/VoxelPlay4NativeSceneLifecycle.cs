/*
 * Tears down a VoxelPlay environment and the runtime world it owns, in a fixed order, before a
 * scene unloads. Every public entry leads into ShutdownBeforeSceneUnloadObserved. That method
 * joins background column workers and stops callers, then disposes native data, then releases the
 * world's entry in VoxelPlay4RuntimeWorldOwnership and clears environment.world. The proof
 * variants return a NativeWorkerRetirementProof for the same environment, which can later confirm
 * that Unity destroyed it.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Simulation;
using VoxelPlay;
namespace IxdeZa.Integrations.VoxelPlay4{
/// <summary>A witness that the exact owned world finished Unity disposal.</summary>
public sealed class NativeWorkerRetirementProof{
 readonly VoxelPlayEnvironment _environment;
 internal NativeWorkerRetirementProof(VoxelPlayEnvironment environment){_environment=environment;}
 internal void RequireRetired(VoxelPlayEnvironment expected){
  // Passes only when the stored reference is the expected one and is not a C# null, yet Unity's
  // overloaded equality reports it as null, which is true once the object has been destroyed. An
  // environment that is only disposed still fails this check.
  if(!ReferenceEquals(_environment,expected)||ReferenceEquals(_environment,null)||_environment!=null)
   throw new InvalidOperationException("The exact joined native world must finish Unity destruction.");
 }
}
/// <summary>Closes a live scene-owned native world before scene detach can release worker data.</summary>
public static class VoxelPlay4SceneLifecycle{
 public static NativeWorkerRetirementProof ShutdownBeforeSceneUnloadWithProof(VoxelPlayEnvironment environment){
  return ShutdownBeforeSceneUnloadWithObservedProof(environment,null);
 }

 public static NativeWorkerRetirementProof ShutdownBeforeSceneUnloadWithControllerProof(VoxelPlayEnvironment environment,VoxelPlayFirstPersonController controller){
  if(environment==null)throw new ArgumentNullException("environment");
  ShutdownBeforeSceneUnloadObserved(environment,controller,null);
  return new NativeWorkerRetirementProof(environment);
 }

 public static NativeWorkerRetirementProof ShutdownBeforeSceneUnloadWithObservedProof(VoxelPlayEnvironment environment,Action nativeWorkersJoined){
  if(environment==null)throw new ArgumentNullException("environment");
  ShutdownBeforeSceneUnloadObserved(environment,null,nativeWorkersJoined);
  return new NativeWorkerRetirementProof(environment);
 }

 public static void ShutdownBeforeSceneUnload(VoxelPlayEnvironment environment,VoxelPlayFirstPersonController controller=null){
  // Returns early for a null environment, or one that has no world and is not initialized. The
  // proof variants reject a null environment instead.
  if(environment==null||(ReferenceEquals(environment.world,null)&&!environment.initialized))return;
  ShutdownBeforeSceneUnloadObserved(environment,controller,null);
 }

 public static void ShutdownBeforeSceneUnloadObserved(VoxelPlayEnvironment environment,VoxelPlayFirstPersonController controller,Action nativeWorkersJoined){
  if(environment==null)return;
  var ownedWorld=environment.world;
  // The workers are joined first, while the captured world and its native data are still intact.
  VoxelPlay4RuntimeWorldOwnership.JoinOwnedColumnWorkersBeforeNativeDispose(environment,ownedWorld);
  var columnWorker=ownedWorld==null?null:ownedWorld.terrainGenerator as VoxelPlay4WaterAwareTerrain3DGenerator;
  if(!ReferenceEquals(columnWorker,null))columnWorker.JoinBoundedColumnBeforeNativeDispose(environment,ownedWorld);
  VoxelAuthoredTreeRuntime authoredTrees;
  if(VoxelAuthoredTreeRuntime.TryGet(environment,out authoredTrees))authoredTrees.AbortNativeInitialization();
  if(!ReferenceEquals(controller,null)){
   // The reference check catches any non-null reference, and the Unity null check skips a
   // destroyed controller. Alias retirement for the spawn-aware subtype still runs in both cases.
   if(controller!=null){controller.enabled=false;controller.StopAllCoroutines();}
   var spawnAware=controller as VoxelPlay4SpawnAwareFirstPersonController;if(!ReferenceEquals(spawnAware,null))spawnAware.RetireNativeWorldHitAliases(environment);
  }
  environment.enabled=false;environment.StopAllCoroutines();
  if(environment.currentCamera!=null){
   var lights=environment.currentCamera.GetComponent<VoxelPlay.GPULighting.VoxelPlayLightManager>();if(lights!=null)lights.enabled=false;
  }
  environment.initialized=false;environment.DisposeAll(false);
  // The world must still be the captured one after DisposeAll. Otherwise the release below would
  // target a different world than the data just freed.
  if(!ReferenceEquals(environment.world,ownedWorld))throw new InvalidOperationException("Native shutdown world identity changed.");
  VoxelPlay4RuntimeWorldOwnership.ObserveNativeDisposed(environment,ownedWorld);
  // The finally block releases ownership and clears environment.world even if the callback throws,
  // and the callback's exception still propagates. RequireReleaseComplete throws when Release left
  // the world registered.
  try{if(nativeWorkersJoined!=null)nativeWorkersJoined();}
  finally{
   VoxelPlay4RuntimeWorldOwnership.Release(ownedWorld);VoxelPlay4RuntimeWorldOwnership.RequireReleaseComplete(ownedWorld);
   if(!ReferenceEquals(environment.world,ownedWorld))throw new InvalidOperationException("Owned-world release rebound the native environment.");
   environment.world=null;
  }
 }
}
}
