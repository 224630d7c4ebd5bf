/*
 * Tracks, for each WorldDefinition, the Unity objects and teardown callbacks tied to a runtime
 * world, and runs that teardown once. Creators register objects through Own or OwnClone and
 * callbacks through OnRelease. A pool preload owner and an initial mesher owner can each be
 * installed once per world, and they receive join and dispose notices from scene shutdown. Release
 * tears everything down in order and removes the world's entry, after which RequireReleaseComplete
 * passes. Both tables hold their keys weakly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using U=UnityEngine;
using VoxelPlay;
namespace IxdeZa.Integrations.VoxelPlay4{
// Ownership is strong from creator registration until the owning world closes.
public static class VoxelPlay4RuntimeWorldOwnership{
 /// <summary>
 /// ReleaseStarted stays set once teardown begins and blocks all new registration. ReleaseActive is
 /// true only while Release runs and blocks re-entry.
 /// </summary>
 sealed class Ownership{
  public bool ReleaseStarted,ReleaseActive;internal NativeRootPoolPreload PoolPreload;internal NativeRootInitialMesherConstruction InitialMesher;
  public readonly HashSet<UnityEngine.Object>Objects=new HashSet<UnityEngine.Object>();
  public readonly List<Action>Detach=new List<Action>();
 }
 /// <summary>
 /// Records the asset a clone came from, and holds its owning world weakly.
 /// </summary>
 sealed class Source{public UnityEngine.Object Asset;public WeakReference<WorldDefinition>Owner;}
 static readonly ConditionalWeakTable<WorldDefinition,Ownership>Worlds=new ConditionalWeakTable<WorldDefinition,Ownership>();
 static readonly ConditionalWeakTable<UnityEngine.Object,Source>Sources=new ConditionalWeakTable<UnityEngine.Object,Source>();
 public static void OwnClone(WorldDefinition world,UnityEngine.Object clone,UnityEngine.Object source){
  if(world==null)throw new ArgumentNullException("world");if(source==null)throw new ArgumentNullException("source");if(clone==null)throw new ArgumentNullException("clone");if(clone==source||clone.GetType()!=source.GetType())throw new ArgumentException("A distinct same-type clone is required.");
  // GetSourceOrSelf maps a recorded clone to its recorded asset. For example, cloning B, itself
  // recorded as a clone of A, records A.
  var asset=GetSourceOrSelf(source);if(asset==clone)throw new ArgumentException("Clone provenance cannot form a cycle.");
  // An already recorded clone may be registered again only with the same asset and the same
  // still-living owner world.
  Source old;if(Sources.TryGetValue(clone,out old)&&(old.Asset!=asset||!old.Owner.TryGetTarget(out var oldOwner)||oldOwner!=world))throw new InvalidOperationException("Clone provenance or owner cannot be rebound.");
  // GetValue keeps an existing Source entry, so a repeated valid call changes nothing, because the
  // set in Own ignores duplicates.
  Own(world,clone);Sources.GetValue(clone,_=>new Source{Asset=asset,Owner=new WeakReference<WorldDefinition>(world)});
 }
 public static UnityEngine.Object GetSourceOrSelf(UnityEngine.Object value){
  Source result;return value!=null&&Sources.TryGetValue(value,out result)?result.Asset:value;
 }
 public static void Own(WorldDefinition world,UnityEngine.Object createdObject){
  if(world==null)throw new ArgumentNullException("world");if(createdObject==null)throw new ArgumentNullException("createdObject");
  var o=Worlds.GetValue(world,_=>new Ownership());
  // Registration is refused once Release has begun, even if that release stopped part-way.
  if(o.ReleaseStarted)throw new InvalidOperationException("Runtime world ownership is closing.");
  o.Objects.Add(createdObject);
 }
 internal static bool Owns(WorldDefinition world,UnityEngine.Object value){Ownership o;return world!=null&&value!=null&&Worlds.TryGetValue(world,out o)&&o.Objects.Contains(value);}
 internal static void RequireGenerationOpen(WorldDefinition world){
  Ownership o;if(world==null||!Worlds.TryGetValue(world,out o)||o.ReleaseStarted||o.ReleaseActive)throw new InvalidOperationException("Runtime world generation ownership is unavailable or closing.");
 }
 internal static void RequireInitialMesherAvailable(WorldDefinition world){
  RequireGenerationOpen(world);
  if(!Worlds.TryGetValue(world,out var ownership)||ownership.InitialMesher!=null)throw new InvalidOperationException("Initial mesher construction owner already exists.");
 }
 internal static void InstallInitialMesher(WorldDefinition world,NativeRootInitialMesherConstruction owner){
  // RequireInitialMesherAvailable has already proved the entry exists, so the TryGetValue result
  // is not checked here.
  RequireInitialMesherAvailable(world);Worlds.TryGetValue(world,out var ownership);ownership.InitialMesher=owner;
 }
 internal static NativeStorageBudget RequireInitialMesherBudget(VoxelPlayEnvironment environment){
  Ownership ownership;if(environment==null||environment.world==null||!Worlds.TryGetValue(environment.world,out ownership)||ownership.ReleaseStarted||ownership.InitialMesher==null)throw new InvalidOperationException("Initial mesher world ledger is unavailable.");
  return ownership.InitialMesher.RequireBudget(environment);
 }
 internal static bool HasPoolPreload(WorldDefinition world){Ownership ownership;return !ReferenceEquals(world,null)&&Worlds.TryGetValue(world,out ownership)&&ownership.PoolPreload!=null;}
 internal static void RequirePoolPreloadAvailable(WorldDefinition world){
  Ownership ownership;if(world==null||!Worlds.TryGetValue(world,out ownership)||ownership.ReleaseStarted||ownership.PoolPreload!=null)throw new InvalidOperationException("Pool preload world ownership is unavailable.");
 }
 internal static void InstallPoolPreload(WorldDefinition world,NativeRootPoolPreload owner){
  RequirePoolPreloadAvailable(world);Worlds.TryGetValue(world,out var ownership);ownership.PoolPreload=owner;
 }
 internal static void ObserveNativeDisposed(VoxelPlayEnvironment environment,WorldDefinition world){
  Ownership ownership;if(!ReferenceEquals(world,null)&&Worlds.TryGetValue(world,out ownership)){ownership.PoolPreload?.ObserveNativeDisposed(environment,world);ownership.InitialMesher?.ObserveNativeDisposed(environment,world);}
 }
 internal static void JoinOwnedColumnWorkersBeforeNativeDispose(VoxelPlayEnvironment environment,WorldDefinition world){
  // Only the pool preload owner is asked to join column workers. The initial mesher is notified
  // only in ObserveNativeDisposed.
  Ownership ownership;if(!ReferenceEquals(world,null)&&Worlds.TryGetValue(world,out ownership))ownership.PoolPreload?.JoinColumnWorkersBeforeNativeDispose(environment,world);
 }
 public static void OnRelease(WorldDefinition world,Action detach){
  if(world==null)throw new ArgumentNullException("world");if(detach==null)throw new ArgumentNullException("detach");
  var o=Worlds.GetValue(world,_=>new Ownership());if(o.ReleaseStarted)throw new InvalidOperationException("Runtime world ownership is closing.");
  o.Detach.Add(detach);
 }
 internal static void RequireReleaseComplete(WorldDefinition world){
  // The entry is removed only at the end of a successful Release. A registered world here means
  // release never ran or stopped part-way.
  if(!ReferenceEquals(world,null)&&Worlds.TryGetValue(world,out _))throw new System.InvalidOperationException("Runtime world release remains pending.");
 }
 public static void Release(WorldDefinition world){
  if(ReferenceEquals(world,null)||!Worlds.TryGetValue(world,out var ownership))return;
  // A nested call made during teardown returns at once.
  if(ownership.ReleaseActive)return;
  ownership.ReleaseStarted=ownership.ReleaseActive=true;
  try {
  // Teardown order is pool preload, initial mesher, detach callbacks in registration order, then
  // owned objects. Each callback is removed only after it returns, so one that throws stays first
  // and runs again on retry. ReleaseActive is reset in finally so that a retry is allowed.
  if(ownership.PoolPreload!=null){ownership.PoolPreload.Release();ownership.PoolPreload=null;}
  if(ownership.InitialMesher!=null){ownership.InitialMesher.Dispose();ownership.InitialMesher=null;}
  while(ownership.Detach.Count>0){ownership.Detach[0]();ownership.Detach.RemoveAt(0);}
  while(ownership.Objects.Count>0){
   // Takes an arbitrary element on each pass, because the set cannot be modified while it is being
   // enumerated.
   UnityEngine.Object item;using(var e=ownership.Objects.GetEnumerator()){if(!e.MoveNext())throw new InvalidOperationException("Runtime world object inventory changed.");item=e.Current;}
   if(item!=null){
    if(item is IsekaiLandmarkGenerator landmark)landmark.CancelPendingGeneration();
    // In play mode Destroy is deferred to the end of the frame. Outside play mode DestroyImmediate
    // is used.
    if(UnityEngine.Application.isPlaying)UnityEngine.Object.Destroy(item);else UnityEngine.Object.DestroyImmediate(item);
   }
   // ReferenceEquals is needed because an already destroyed Unity object compares equal to null
   // yet is still a real key. Removal from Objects happens for every item, so the loop always
   // shrinks.
   if(!ReferenceEquals(item,null))Sources.Remove(item);
   ownership.Objects.Remove(item);
  }
  Worlds.Remove(world);
  } finally{ownership.ReleaseActive=false;}
 }
}
}
